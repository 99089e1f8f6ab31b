/*
 * Writes a MailMessage out as .eml content. SmtpClient delivers the message into a temporary
 * pickup directory, and the single file it produces is copied to the caller's stream.
 * SaveMailMessage creates or overwrites the target file and hands its stream to ToEMLStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;

namespace WelviRio.Extensions
{
    public static class MailMessageExtensions
    {
        public static void SaveMailMessage(this MailMessage msg, string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Create))
            {
                msg.ToEMLStream(fs);
            }
        }

        public static void ToEMLStream(this MailMessage msg, Stream stream)
        {
            using (var client = new SmtpClient())
            {
                var tempPickupDirectory = System.IO.Path.GetTempPath();
                tempPickupDirectory = System.IO.Path.Combine(tempPickupDirectory, "WelviRio");
                // Clear pickup directory if exists
                if (System.IO.Directory.Exists(tempPickupDirectory))
                    System.IO.Directory.Delete(tempPickupDirectory, true);

                System.IO.Directory.CreateDirectory(tempPickupDirectory);
                
                client.UseDefaultCredentials = true;
                // Pickup-directory delivery writes the message to disk instead of contacting a
                // mail server.
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = tempPickupDirectory;
                client.Send(msg);
                // The folder was emptied first so that the file written by Send is the only one
                // here, and Single() relies on that; any other file count throws.
                string filePath = System.IO.Directory.GetFiles(tempPickupDirectory).Single();

                using (var fs = new FileStream(filePath, FileMode.Open))
                {
                    fs.CopyTo(stream);
                }
            }
        }
    }
}
