using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using AwsHtmlToPdf;
using WelviRio.Common;

namespace WelviRio.Services
{
    /// <summary>
    /// Turns the itinerary HTML into a PDF through the html-to-pdf service.
    /// </summary>
    public static class PdfBuilder
    {
        private const string HtmlToPdfServiceUrl = "https://html-to-pdf.tripdocs.example";

        /// <summary>
        /// The PDF goes to the "Itinerary folder" of the settings, or to the temp folder when none is set.
        /// </summary>
        public static string GetPdfFileFullPath(string pdfFileName)
        {
            string folder = string.IsNullOrEmpty(PluginConfiguration.Instance.ItinDirectory) ? Path.GetTempPath() : PluginConfiguration.Instance.ItinDirectory;
            return Path.Combine(folder, pdfFileName + ".pdf");
        }

        /// <summary>
        /// Posts the HTML (Base64 in JSON) and writes the returned PDF (Base64 "content") to pdfFilePath.
        /// Any failure is logged and gives false.
        /// </summary>
        public static bool GeneratePdf(string html, string pdfFilePath)
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(HtmlToPdfServiceUrl);
                webRequest.ContentType = "application/json";
                webRequest.Method = "POST";
                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    new DataContractJsonSerializer(typeof(AwsHtmlToPdfRequest)).WriteObject(requestStream, new AwsHtmlToPdfRequest(html));
                }

                AwsHtmlToPdfResponse response;
                using (WebResponse webResponse = webRequest.GetResponse())
                using (Stream responseStream = webResponse.GetResponseStream())
                {
                    response = (AwsHtmlToPdfResponse)new DataContractJsonSerializer(typeof(AwsHtmlToPdfResponse)).ReadObject(responseStream);
                }

                if (string.IsNullOrEmpty(response.Content))
                {
                    PluginLogger.Instance.Error("PDF service returned no content: {Result}", response.Result);
                    return false;
                }
                File.WriteAllBytes(pdfFilePath, Convert.FromBase64String(response.Content));
                return true;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "Failed to generate PDF {PdfFilePath}", pdfFilePath);
                return false;
            }
        }
    }
}
