/*
 * Sends one itinerary through the Gmail API. It gets an OAuth credential limited to sending, with
 * the token cached in a file store under the user's Personal folder and a browser sign-in when
 * none is cached. It builds a MailMessage with optional calendar and PDF attachments, writes it
 * out as EML text and adds a Bcc header when needed. It then posts the URL-safe Base64 of that
 * text as the raw message. The agent may cancel when the PDF fails, and a success box appears only
 * when Helper.DirectSend is false.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Travelport.Smartpoint.Helpers.UI;
using WelviRio.Common;
using WelviRio.Extensions;
using WelviRio.Model;

namespace WelviRio.Services
{
    /// <summary>
    /// Sends the itinerary through the agent's Gmail account. The sign-in token is kept in the
    /// folder that the settings delete when Gmail is switched off.
    /// </summary>
    public static class GmailSender
    {
        private const string ClientId = "YOUR_GMAIL_CLIENT_ID";
        private const string ClientSecret = "YOUR_GMAIL_CLIENT_SECRET";

        public static async Task SendGmail(string predmetEmailu, string html, string[] addresses, string pdfFileName, EnlargedBookingFile pnr)
        {
            PluginConfiguration config = PluginConfiguration.Instance;
            // FileDataStore treats this path as a folder, whatever its ".json" ending suggests;
            // the true flag makes it a full path rather than one under AppData.
            string tokenFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".credentials/gmail-auth-welvirio.json");
            UserCredential credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
                new[] { GmailService.Scope.GmailSend }, "user", CancellationToken.None, new FileDataStore(tokenFolder, true));

            // Plain-text mode sends the configured fixed body instead of the itinerary, but the
            // PDF is still built from the HTML.
            bool usePlainText = config.PlainTextEmailYes;
            // Gmail sends from the signed-in account whatever the From address says.
            using (MailMessage message = new MailMessage
            {
                From = new MailAddress(config.SmtpSenderAddress != "" ? config.SmtpSenderAddress : config.SmtpBCCAddress),
                Subject = predmetEmailu,
                Body = usePlainText ? config.PlainTextBodyMessage : html,
                IsBodyHtml = !usePlainText
            })
            {
                foreach (string address in addresses)
                {
                    message.To.Add(new MailAddress(address));
                }

                // The test e-mail's empty file has no BookingFile, so it gets no calendar
                // attachment; an empty path from the builder means no file was made.
                if (config.CalendarFileYes && pnr.BookingFile != null)
                {
                    string icalFilePath = CalendarEventBuilder.CreateCalendarEventFile(pnr.BookingFile);
                    if (icalFilePath != "") message.Attachments.Add(new Attachment(icalFilePath));
                }

                string pdfFilePath = PdfBuilder.GetPdfFileFullPath(pdfFileName);
                if (PdfBuilder.GeneratePdf(html, pdfFilePath))
                {
                    // The bytes are read into memory, so the attachment does not keep the PDF file
                    // open.
                    var pdf = new Attachment(new MemoryStream(File.ReadAllBytes(pdfFilePath)), new ContentType("application/pdf"));
                    pdf.ContentDisposition.FileName = pdfFileName + ".pdf";
                    message.Attachments.Add(pdf);
                }
                else if (UIHelper.Instance.ShowMessageBox("Something went wrong with the PDF attachment. Would you like to send itinerary without PDF attachment?", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    // Answering No sends nothing and shows no message.
                    return;
                }

                var eml = new MemoryStream();
                message.ToEMLStream(eml);
                string raw = Encoding.UTF8.GetString(eml.ToArray());
                // A written message carries no Bcc header, so the blind copy is added as one; Gmail
                // delivers it and takes the header out. A copy address that is already a recipient
                // gets no second copy.
                if (config.SmtpBCCAddress != "" && !addresses.Contains(config.SmtpBCCAddress, StringComparer.OrdinalIgnoreCase))
                {
                    raw = "Bcc: " + config.SmtpBCCAddress + "\r\n" + raw;
                }

                var service = new GmailService(new BaseClientService.Initializer { HttpClientInitializer = credential, ApplicationName = "SYTAVEL Itinerary" });
                // Gmail's raw field takes base64url, so '+' and '/' become '-' and '_' and the '='
                // padding is dropped; "me" is the signed-in account.
                await service.Users.Messages.Send(new Message { Raw = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw)).Replace('+', '-').Replace('/', '_').TrimEnd('=') }, "me").ExecuteAsync();
            }

            PluginLogger.Instance.Information("Gmail message sent: {Subject}", predmetEmailu);
            if (!Helper.DirectSend) { UIHelper.Instance.ShowMessageBox("Your message was successfully sent", MessageBoxImage.Information); }
        }
    }
}
