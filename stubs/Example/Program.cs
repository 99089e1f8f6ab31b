// Example host, standing in for Smartpoint: it does the host's part and no more. It puts a booking
// in, loads the plug-in, raises the ready event, then hands each line typed on standard input to the
// terminal pre-send event; what the plug-in writes to the terminal appears on standard output.
// Try "#ITIN" (window) or "#ITIN name@domain.com" (direct send).
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Travelport.Smartpoint.Helpers.Core;
using Travelport.Smartpoint.Helpers.UI;
using Travelport.TravelData;
using Travelport.TravelData.Factory;

namespace Example
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Resources["CustomToolbarButton"] = new Style(typeof(Button));

            var terminal = UIHelper.Instance.CurrentTEControl;
            terminal.Connection.HostUserSettings.CurrentPcc = "ABC1";
            terminal.Connection.HostUserSettings.CurrentSession.ActiveArea.SignOnIdentifier = "ZZ";
            ((GalileoDesktopFactory)terminal.Connection.CommunicationFactory).CurrentBookingFile = SampleBooking();

            new WelviRio.Plugin().Execute();
            CoreHelper.Instance.RaiseSmartpointReady();
            Console.WriteLine(">");

            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string entry = line;
                    app.Dispatcher.Invoke(() => CoreHelper.Instance.TerminalCommunication.Send(entry, terminal));
                }
                app.Dispatcher.Invoke(app.Shutdown);
            }) { IsBackground = true }.Start();
            app.Run();
        }

        private static BookingFile SampleBooking()
        {
            var booking = new BookingFile { RecordLocator = "ABC123", OwningAgencyName = "EXAMPLE TRAVEL" };
            booking.Passengers.Add(new Person { FirstName = "JOHNMR", LastName = "DOE", PassengerNumber = 1 });
            booking.Segments.Add(new AirSegment
            {
                Id = 1,
                SegmentNumber = 1,
                Carrier = new Vendor { Code = "OK", Name = "CZECH AIRLINES" },
                FlightNumber = 620,
                BookingClass = "Y",
                SegmentStatusCode = "HK",
                StartDateTime = DateTime.Today.AddDays(30).AddHours(7),
                EndDateTime = DateTime.Today.AddDays(30).AddHours(9),
                Origin = new Location { Code = "PRG", Name = "PRAGUE", CityName = "PRAGUE", CountryCode = "CZ", CountryName = "CZECH REPUBLIC", Latitude = 50.1, Longitude = 14.26 },
                Destination = new Location { Code = "LHR", Name = "HEATHROW", CityName = "LONDON", CountryCode = "GB", CountryName = "UNITED KINGDOM", Latitude = 51.47, Longitude = -0.45 }
            });
            return booking;
        }
    }
}
