/*
 * Checks the sending side of the plug-in: a test mail to an in-process SMTP server and the error
 * raised when the port refuses, the password encryption round trip, the calendar file, and the PDF
 * path and failure when the PDF service cannot be reached. Every wait on network work and every
 * socket timeout is bounded by Limit, so a hang fails the test instead of stalling the run.
 * ServeOneMail answers each command line just enough for one mail and hands back what it received.
 * The calendar and PDF tests rely on TestHost for the booking, settings and proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Travelport.TravelData;
using WelviRio.Extensions;
using WelviRio.Services;
using Xunit;

namespace WelviRio.Tests
{
    public class SendingTests
    {
        /// <summary>
        /// Twenty seconds, used both for task waits and for the server's socket timeouts.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

        [Fact]
        public void TestMailReachesTheSmtpServerAndARefusedConnectionIsReported()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The server runs on its own task so it can accept while SendTestEmail connects.
                Task<(List<string> Recipients, string Data)> server = Task.Run(() => ServeOneMail(listener));

                Task send = Task.Run(() => EmailSender.SendTestEmail("WelviRio test subject", "<p>Hello from the test</p>", new[] { "agent@example.com" },
                    "sender@example.com", "127.0.0.1", port.ToString(), false, "", ""));
                Assert.True(send.Wait(Limit), "SendTestEmail did not finish");
                Assert.True(server.Wait(Limit), "the SMTP server did not receive a whole mail");

                // Recipients are kept exactly as written after "RCPT TO:", angle brackets
                // included.
                Assert.Equal(new[] { "<agent@example.com>" }, server.Result.Recipients);
                Assert.Contains("Subject: WelviRio test subject", server.Result.Data);
                Assert.Contains("<p>Hello from the test</p>", server.Result.Data);
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails.
                listener.Stop();
            }

            // Starting and then stopping a listener gives a port that was free a moment ago and
            // now has no listener, so connecting to it is refused.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Task refused = Task.Run(() => EmailSender.SendTestEmail("s", "b", new[] { "agent@example.com" },
                "sender@example.com", "127.0.0.1", closedPort.ToString(), false, "", ""));
            // WaitAny returns 0 when the task ends within Limit and -1 when the wait times out.
            Assert.True(Task.WaitAny(new[] { refused }, Limit) == 0, "SendTestEmail did not give up");
            // Task.Exception is an AggregateException, so its inner exception is what
            // SendTestEmail threw. IsType needs exactly Exception, which holds a fixed message and
            // wraps the underlying error.
            Exception error = Assert.IsType<Exception>(refused.Exception?.InnerException);
            Assert.Equal("Error while sending test mail", error.Message);
            Assert.NotNull(error.InnerException);
        }

        /// <summary>
        /// A minimal SMTP server without AUTH: takes one mail and returns its recipients and data.
        /// </summary>
        private static (List<string> Recipients, string Data) ServeOneMail(TcpListener listener)
        {
            var recipients = new List<string>();
            var data = new StringBuilder();
            using (TcpClient client = listener.AcceptTcpClient())
            {
                // Both timeouts are in milliseconds: 20000.
                client.ReceiveTimeout = client.SendTimeout = (int)Limit.TotalMilliseconds;
                NetworkStream stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 localhost ESMTP test");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The first four characters, upper-cased, form the verb, and a shorter line is
                    // compared whole.
                    string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                    if (verb == "QUIT") { writer.WriteLine("221 bye"); break; }
                    // Takes the text after the first colon, trimmed.
                    if (verb == "RCPT") recipients.Add(line.Substring(line.IndexOf(':') + 1).Trim());
                    if (verb == "DATA")
                    {
                        // After 354 every line up to a lone "." is stored as message data. The
                        // terminating "." itself is not stored.
                        writer.WriteLine("354 go ahead");
                        while ((line = reader.ReadLine()) != null && line != ".") data.AppendLine(line);
                    }
                    writer.WriteLine("250 OK");
                }
            }
            return (recipients, data.ToString());
        }

        [Fact]
        public void SmtpPasswordRoundTripsThroughEncryption()
        {
            // The stored form is Base64, as the decode below shows.
            string stored = "s3cret".ToSecureString().EncryptString();

            Assert.NotEqual("s3cret", stored);
            // Decoding the bytes as UTF-16 must not reveal the plain text.
            Assert.DoesNotContain("s3cret", Encoding.Unicode.GetString(Convert.FromBase64String(stored)));
            Assert.Equal("s3cret", stored.DecryptString().ToInsecureString());
            // An empty stored string decrypts to an empty string.
            Assert.Equal("", "".DecryptString().ToInsecureString());
            Assert.Equal("", "".ToSecureString().EncryptString().DecryptString().ToInsecureString());
        }

        [Fact]
        public void CalendarHasEventsForUpcomingFlightsHotelAndCarOnly()
        {
            TestHost.LoadConfiguration();
            BookingFile booking = TestHost.SampleBooking();
            var oslo = new Location { Code = "OSL", Name = "GARDERMOEN", CityName = "OSLO", CountryCode = "NO", CountryName = "NORWAY" };
            // Adds a fifth flight ten days in the past from a city that appears nowhere else.
            // Neither its airport nor its city may show up in the file.
            booking.Segments.Add(new AirSegment
            {
                Id = 5, SegmentNumber = 5, Carrier = new Vendor { Code = "OK", Name = "CZECH AIRLINES" }, FlightNumber = 700, BookingClass = "Y", SegmentStatusCode = "HK",
                Origin = oslo, Destination = booking.AirSegments[0].Origin, StartDateTime = DateTime.Today.AddDays(-10).AddHours(7), EndDateTime = DateTime.Today.AddDays(-10).AddHours(9)
            });

            string path = CalendarEventBuilder.CreateCalendarEventFile(booking);
            string ics = File.ReadAllText(path);

            // Five events: the two future flights, one for the hotel, and car pick-up and
            // drop-off. The past flight adds none.
            Assert.Equal(5, Regex.Matches(ics, "BEGIN:VEVENT").Count);
            Assert.Contains("Your flight from VACLAV HAVEL to HEATHROW", ics);
            Assert.Contains("Your flight from HEATHROW to VACLAV HAVEL", ics);
            // An event starts at 14:00 local time on the first flight day, written in UTC in the
            // yyyyMMddTHHmmssZ form.
            Assert.Contains("DTSTART:" + TestHost.FirstFlightDate.AddHours(14).ToUniversalTime().ToString("yyyyMMddTHHmmssZ"), ics);
            Assert.Contains("LOCATION:RIVERSIDE HOTEL 1 RIVER STREET", ics);
            Assert.Contains("Your car to pick-up in HEATHROW", ics);
            Assert.Contains("Your car to drop-off in HEATHROW", ics);
            Assert.DoesNotContain("GARDERMOEN", ics);
            Assert.DoesNotContain("OSLO", ics);
        }

        [Fact]
        public void PdfIsNotWrittenWhenTheServiceCannotBeReached()
        {
            PluginConfiguration config = TestHost.LoadConfiguration();
            // A new GUID keeps the name apart from files left by earlier runs.
            string name = "WelviRio.SendingTests." + Guid.NewGuid().ToString("N");

            string path = PdfBuilder.GetPdfFileFullPath(name);
            // With no ItinDirectory set, the PDF path lies in the temp folder.
            Assert.Equal(Path.Combine(Path.GetTempPath(), name + ".pdf"), path);
            // The service cannot be reached through the proxy that TestHost sets, so GeneratePdf
            // returns false and writes no file.
            Assert.False(PdfBuilder.GeneratePdf("<html><body>Itinerary</body></html>", path));
            Assert.False(File.Exists(path));

            config.ItinDirectory = TestHost.SettingsHome;
            try
            {
                Assert.Equal(Path.Combine(TestHost.SettingsHome, name + ".pdf"), PdfBuilder.GetPdfFileFullPath(name));
            }
            finally
            {
                // Restored to empty so the folder change does not outlast this test.
                config.ItinDirectory = "";
            }
        }
    }
}
