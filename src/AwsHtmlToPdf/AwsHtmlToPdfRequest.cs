/*
 * Builds the request body for an HTML-to-PDF call. Its "html" member holds the given HTML as
 * Base64 of its UTF-8 bytes, so "<p>" is sent as "PHA+". A null string throws in GetBytes.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace AwsHtmlToPdf
{
    [DataContract]
    internal class AwsHtmlToPdfRequest
    {
        [DataMember(Name = "html")]
        public string Html { get; set; }

        public AwsHtmlToPdfRequest(string html)
        {
            Html = Base64Encode(html);
        }

        public string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }
    }
}
