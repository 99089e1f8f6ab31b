/*
 * Stands in for the host process in the tests. The static constructor, which runs before any
 * TestHost member is first used, points XDG_CONFIG_HOME at a folder unique to this run and routes
 * default web requests to a proxy on a loopback port. Factory reaches the host's communication
 * factory. SampleBooking makes it the current booking and registers the hotel description screen.
 * Tests call LoadConfiguration to start from defaults and SampleBooking for a booking dated
 * relative to today.
 */
using System;
using System.IO;
using System.Net;
using Travelport.Smartpoint.Helpers.UI;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelviRio.Tests
{
    /// <summary>
    /// Plays the host for the tests: settings in a folder of their own, outside services reached
    /// through a proxy on a closed local port (so nothing leaves this machine), and the booking
    /// file and terminal screens that Smartpoint would supply.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// A new GUID per run gives a folder that no earlier run has used.
        /// </summary>
        public static readonly string SettingsHome = Path.Combine(Path.GetTempPath(), "WelviRio.Tests." + Guid.NewGuid().ToString("N"));

        static TestHost()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", SettingsHome);
            // WebRequest.DefaultWebProxy applies to WebRequest-based calls that set no proxy of
            // their own.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
        }

        /// <summary>
        /// The cast throws InvalidCastException if the host supplies any other factory type.
        /// </summary>
        public static GalileoDesktopFactory Factory => (GalileoDesktopFactory)UIHelper.Instance.CurrentTEControl.Connection.CommunicationFactory;

        /// <summary>
        /// Loads the settings as the itinerary window does, from a fresh settings file.
        /// </summary>
        public static PluginConfiguration LoadConfiguration()
        {
            string configFile = Path.Combine(Services.PluginFolderHelper.GetAppDataFolder(), "WelviRio.config");
            // Deleting first makes Load start from its defaults.
            if (File.Exists(configFile)) File.Delete(configFile);
            PluginConfiguration.Load("WelviRio.config");
            return PluginConfiguration.Instance;
        }

        /// <summary>
        /// Thirty days ahead keeps both flights in the future, which the calendar test needs
        /// because past segments get no event.
        /// </summary>
        public static DateTime FirstFlightDate => DateTime.Today.AddDays(30);

        /// <summary>
        /// Two passengers, two future flights, a hotel, a car, a filed fare for both and a TKNE SSR
        /// for the first passenger; the host screens the plug-in asks for are registered.
        /// </summary>
        public static BookingFile SampleBooking()
        {
            // The title is part of FirstName, which is why the parsed names read "JOHNMR DOE" and
            // "JANEMRS ROE".
            var john = new Person { FirstName = "JOHNMR", LastName = "DOE", PassengerNumber = 1 };
            var jane = new Person { FirstName = "JANEMRS", LastName = "ROE", PassengerNumber = 2 };
            var prague = new Location { Code = "PRG", Name = "VACLAV HAVEL", CityName = "PRAGUE", CountryCode = "CZ", CountryName = "CZECH REPUBLIC", Latitude = 50.1, Longitude = 14.26 };
            var london = new Location { Code = "LHR", Name = "HEATHROW", CityName = "LONDON", CountryCode = "GB", CountryName = "UNITED KINGDOM", Latitude = 51.47, Longitude = -0.45 };
            var carrier = new Vendor { Code = "OK", Name = "CZECH AIRLINES" };
            var outbound = new AirSegment { Id = 1, SegmentNumber = 1, Carrier = carrier, FlightNumber = 620, BookingClass = "Y", SegmentStatusCode = "HK", Origin = prague, Destination = london, StartDateTime = FirstFlightDate.AddHours(7), EndDateTime = FirstFlightDate.AddHours(9) };
            // Segment numbers 1 to 4 are added in that order: outbound, hotel, car, inbound.
            var inbound = new AirSegment { Id = 4, SegmentNumber = 4, Carrier = carrier, FlightNumber = 621, BookingClass = "Y", SegmentStatusCode = "HK", Origin = london, Destination = prague, StartDateTime = FirstFlightDate.AddDays(3).AddHours(10), EndDateTime = FirstFlightDate.AddDays(3).AddHours(13) };

            var booking = new BookingFile { RecordLocator = "ABC123", OwningAgencyName = "EXAMPLE TRAVEL", TicketNumbersExists = true };
            booking.Passengers.Add(john);
            booking.Passengers.Add(jane);
            booking.Segments.Add(outbound);
            booking.Segments.Add(new HotelSegment
            {
                Id = 2, SegmentNumber = 2, Vendor = new Vendor { Description = "HILTON" }, PropertyNumber = "12345", PropertyName = "RIVERSIDE HOTEL",
                PropertyLocation = london, NumberOfNights = 3, NumberOfPersons = 2, NumberOfRooms = 1, StatusCode = "HK", RateAmount = 120m, RateAmountCurrency = "GBP",
                StartDateTime = FirstFlightDate, EndDateTime = FirstFlightDate.AddDays(3)
            });
            booking.Segments.Add(new CarRentalSegment
            {
                Id = 3, SegmentNumber = 3, Vendor = new Vendor { Code = "ZE", Name = "HERTZ", ShortName = "HZ" }, Location = london, ActualPickUpLocation = london,
                LocationCategory = LocationCategory.Terminal, LocationNumber = 1, CarType = new Keyword { Description = "COMPACT" }, SegmentNumberOfCars = 1, SegmentStatus = "HK",
                RateTotal = new CarRate { UnitRateAmount = 45, Currency = new Keyword { Code = "GBP" } }, ApproximateTotalAmount = 135,
                StartDateTime = FirstFlightDate.AddHours(10), EndDateTime = FirstFlightDate.AddDays(3).AddHours(8)
            });
            booking.Segments.Add(inbound);
            // A vendor locator for the carrier, checked in the HTML next to the record locator.
            booking.VendorLocators.Add(new BookingFileVendorLocator { Vendor = carrier, RecordLocator = "XYZ789" });

            // Base 200 plus the 60 tax below gives the total of 260 EUR.
            var fare = new AirFiledFare
            {
                PassengerType = PassengerType.Adult, FilingDate = DateTime.Today, BaseAmount = 200m, BaseAmountCurrency = "EUR", EquivalentAmount = 200m, EquivalentAmountCurrency = "EUR",
                TotalAmount = 260m, TotalAmountCurrency = "EUR", TaxCurrency = "EUR", FareConstruction = "PRG OK LON100.00OK PRG100.00NUC200.00END"
            };
            fare.Passengers.Add(john);
            fare.Passengers.Add(jane);
            fare.Taxes.Add(new AirTax { Code = "CZ", Amount = 60m });
            // Baggage entries use segment numbers 1 and 4, matching the two flights.
            fare.SegmentInformation.Add(new AirFiledFareSegment { SegmentNumber = 1, BaggageAllowance = "1PC" });
            fare.SegmentInformation.Add(new AirFiledFareSegment { SegmentNumber = 4, BaggageAllowance = "1PC" });
            var quote = new AirFiledFareQuote { PlatingCarrier = carrier };
            quote.Fares.Add(fare);
            quote.Segments.Add(outbound);
            quote.Segments.Add(inbound);
            quote.AdditionalPassengerInformation.Add(new AirFiledFarePassenger { Passenger = john });
            quote.AdditionalPassengerInformation.Add(new AirFiledFarePassenger { Passenger = jane });
            booking.FiledFares.Add(quote);

            // The TKNE text is the ticket number followed by C1. It is tied to the outbound flight
            // and the first passenger only.
            var tkne = new BookingFileProgrammaticSsr { Code = "TKNE", StatusCode = "HK", Text = "0641234567890C1", SSRQty = 1, Segment = outbound };
            tkne.Passengers.Add(john);
            booking.ProgrammaticSsrs.Add(tkne);

            Factory.CurrentBookingFile = booking;
            // The key is HOD plus the first flight day as ddMMM in en-US, so month names are
            // English on any machine, plus the property number.
            Factory.RegisterScreen("HOD" + FirstFlightDate.ToString("ddMMM", System.Globalization.CultureInfo.GetCultureInfo("en-US")) + "12345",
                "HOTEL DESCRIPTION", "RIVERSIDE HOTEL",
                "ADDRESS: 1 RIVER STREET                 FROM: 01JAN",
                "LONDON SW1 2AB                          CKIN: 2PM",
                "                                        CKOUT: 11AM");
            return booking;
        }
    }
}
