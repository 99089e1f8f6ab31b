/*
 * Creates a mail item in the local Outlook through COM and fills in subject, body and recipients.
 * It attaches the calendar file and the PDF, then either shows the item for the agent to review or
 * sends it. The body is the configured plain text or the itinerary HTML, while the PDF is always
 * generated from the HTML.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Office.Interop.Outlook;
using Travelport.Smartpoint.Helpers.UI;
using WelviRio.Common;
using WelviRio.Model;

namespace WelviRio.Services
{
    /// <summary>
    /// Sends the itinerary through the Outlook installed on the agent's computer, bound late
    /// through COM; a preview shows the mail in Outlook instead of sending it.
    /// </summary>
    public static class OutlookSender
    {
        public static void SendEmail(string predmetEmailu, string html, string[] addresses, string pdfFileName, EnlargedBookingFile pnr, bool doPreview = false)
        {
            PluginConfiguration config = PluginConfiguration.Instance;
            // The true flag makes GetTypeFromProgID throw when Outlook is not registered, instead
            // of returning null.
            dynamic outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application", true));
            dynamic mail = outlook.CreateItem(OlItemType.olMailItem);

            mail.Subject = predmetEmailu;
            if (config.PlainTextEmailYes) mail.Body = config.PlainTextBodyMessage;
            else mail.HTMLBody = html;
            // Outlook takes the recipients as one semicolon-separated string.
            mail.To = string.Join(";", addresses);
            // The copy address is skipped when it already matches a recipient, ignoring case.
            if (config.SmtpBCCAddress != "" && !addresses.Contains(config.SmtpBCCAddress, StringComparer.OrdinalIgnoreCase))
            {
                mail.BCC = config.SmtpBCCAddress;
            }

            Attachments attachments = mail.Attachments;
            if (config.CalendarFileYes && pnr.BookingFile != null)
            {
                string icalFilePath = CalendarEventBuilder.CreateCalendarEventFile(pnr.BookingFile);
                if (icalFilePath != "") attachments.Add(icalFilePath, OlAttachmentType.olByValue, Type.Missing, Type.Missing);
            }

            string pdfFilePath = PdfBuilder.GetPdfFileFullPath(pdfFileName);
            if (PdfBuilder.GeneratePdf(html, pdfFilePath))
            {
                attachments.Add(pdfFilePath, OlAttachmentType.olByValue, Type.Missing, Type.Missing);
            }
            else if (UIHelper.Instance.ShowMessageBox("Something went wrong with the PDF attachment. Would you like to send itinerary without PDF attachment?", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                // Declining ends here, and the item is neither shown nor sent.
                return;
            }

            if (doPreview)
            {
                // Display(false) opens the item without blocking; a preview logs nothing and shows
                // no success box.
                mail.Display(false);
                return;
            }
            mail.Send();
            PluginLogger.Instance.Information("Outlook message sent: {Subject}", predmetEmailu);
            if (!Helper.DirectSend) { UIHelper.Instance.ShowMessageBox("Your message was successfully sent", MessageBoxImage.Information); }
        }
    }
}
