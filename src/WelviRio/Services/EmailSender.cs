/*
 * Builds and sends itinerary emails over SMTP using plugin configuration. SendEmail can attach a
 * calendar file and a PDF rendered from the same HTML used for the body. It compares the
 * recipients with the configured BCC address. It then sends right away if a PDF is attached, or
 * asks the user whether to send without one. SendTestEmail sends an HTML message with SMTP
 * settings passed in directly and wraps send failures in a new exception.
 */
using System;
using System.Windows;
using System.Net.Mail;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Travelport.Smartpoint.Helpers.UI;
using System.Runtime.CompilerServices;
using Travelport.Smartpoint;
using WelviRio.Common;
using System.Net.Mime;
using System.Net;
using WelviRio.Model;
using WelviRio.Extensions;

namespace WelviRio.Services
{
    public class EmailSender
    {
        public static async Task SendEmail(string predmetEmailu, string html, string[] addresses, PluginConfiguration config, string pdfFileName, EnlargedBookingFile pnr)
        {
            bool usePlainText = config.PlainTextEmailYes;
            // In plain-text mode the configured fixed message replaces the body, but the HTML is
            // still passed to the PDF generator below.
            string emailBody = usePlainText ? config.PlainTextBodyMessage : html;

            MailMessage message = new MailMessage
            {
                From = new MailAddress(config.SmtpSenderAddress),
                Subject = predmetEmailu,
                Body = emailBody,
                IsBodyHtml = !usePlainText
            };

            if (config.CalendarFileYes)
            {
                string icalFilePath = CalendarEventBuilder.CreateCalendarEventFile(pnr.BookingFile);
                PluginLogger.Instance.Information("icalFilePath {IcalFilePath}", icalFilePath);
                // An empty path from the builder means no calendar file was produced, so no
                // calendar attachment is added.
                if (icalFilePath != "")
                {
                    Attachment icalFile = new(icalFilePath);
                    message.Attachments.Add(icalFile);
                }
            }


            string pdfFilePath = PdfBuilder.GetPdfFileFullPath(pdfFileName);
            bool pdfCreated = PdfBuilder.GeneratePdf(html, pdfFilePath);

            if (pdfCreated)
            {
                // The file is read fully into memory and attached from a MemoryStream, so the
                // attachment does not depend on the file staying on disk.
                byte[] pdfBytes = File.ReadAllBytes(pdfFilePath);
                var pdfStream = new MemoryStream(pdfBytes);

                Attachment priloha = new(pdfStream, new ContentType("application/pdf"));
                ContentDisposition disposition = priloha.ContentDisposition;
                // The attachment name is the given name plus an extension, so for example
                // "Itinerary" becomes "Itinerary.pdf".
                disposition.FileName = pdfFileName + ".pdf";
                message.Attachments.Add(priloha);
            }

            foreach (string address in addresses)
            {
                message.To.Add(new MailAddress(address));
            }
            if (config.SmtpBCCAddress != "")
            {
                message.Bcc.Add(new MailAddress(config.SmtpBCCAddress));
                // If any To address equals the BCC address, the user sees an error and the message
                // is disposed without sending. No SMTP client is created in that case.
                if (message.To.Intersect(message.Bcc).Any())
                {
                    UIHelper.Instance.ShowMessageBox("The Copy Address stored in Itinerary configuration cannot be used as adrresee here. Please remove it.", MessageBoxImage.Error);
                    message.Dispose();
                    return;
                }
            }

            using (SmtpClient client = new SmtpClient
            {
                Host = config.SmtpHost,
                Port = config.SmtpPort,
                EnableSsl = config.SmtpRequireSsl,
                Credentials = new NetworkCredential(config.SmtpUser, config.SmtpPassword.DecryptString())
            })
            {
                try
                {
                    // PDF presence is checked by the attachment media type, so when GeneratePdf
                    // reports failure the user gets a Yes/No prompt instead. Answering No sends
                    // nothing.
                    if (message.Attachments.Any(a => a.ContentType.MediaType == "application/pdf"))
                    {
                        client.Send(message);
                        // When Helper.DirectSend is set, the success dialog is not shown.
                        if (!Helper.DirectSend) { UIHelper.Instance.ShowMessageBox("Your message was successfully sent", MessageBoxImage.Information); }
                    }
                    else
                    {
                        MessageBoxResult buttonResult = UIHelper.Instance.ShowMessageBox("Something went wrong with the PDF attachment. Would you like to send itinerary without PDF attachment?", MessageBoxButton.YesNo);
                        if (buttonResult == MessageBoxResult.Yes)
                        {
                            await client.SendMailAsync(message);
                            if (!Helper.DirectSend) { UIHelper.Instance.ShowMessageBox("Your message was successfully sent", MessageBoxImage.Information); }
                        }

                    }
                }
                finally
                {
                    // The message and its attachments are disposed whether sending succeeds or
                    // throws. Exceptions from sending are not caught here and reach the caller.
                    message.Dispose();
                }
            }
        }




        public static void SendTestEmail(string predmetEmailu, string html, string[] addresses, string from, string smtpHost, string smtpPort, bool smtpRequiresSsl, string smtpUser, string smtpPass)
        {
            MailMessage message = new()
            {
                From = new MailAddress(from),
                Subject = predmetEmailu,
                Body = html,
                IsBodyHtml = true
            };

            foreach (string address in addresses)
            {
                message.To.Add(new MailAddress(address));
            }

            using (SmtpClient client = new()
            {
                Host = smtpHost,
                Port = Convert.ToInt32(smtpPort),
                EnableSsl = smtpRequiresSsl,
                Credentials = new NetworkCredential(smtpUser, smtpPass)
            })

            {
                try
                {
                    client.Send(message);
                }
                catch (Exception ex)
                {
                    // Only exceptions from Send are wrapped, with the original kept as the inner
                    // exception.
                    throw new Exception("Error while sending test mail", ex);
                }
            }
        }
    }
}
