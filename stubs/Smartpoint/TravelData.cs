// Stand-in for Travelport.TravelData, the host's booking-file model: only the members the plug-in reads.
// The host (the example program or a test) fills a BookingFile; the typed segment lists are views of Segments.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Travelport.TravelData
{
    /// <summary>
    /// Holds a booking as plain settable properties. AirSegments, HotelSegments and
    /// CarRentalSegments filter Segments by type again on every read and return a new read-only
    /// list, so a segment added to Segments appears on the next read but not in a list taken
    /// earlier. LocationOneLetter takes the first letter of the enum name, so Resort gives "R" and
    /// Other gives "O". GalileoDesktopFactory looks up terminal entries in its registered screens
    /// ignoring case, so "#itin" finds a screen registered as "#ITIN", and a later registration for
    /// the same entry replaces the earlier one.
    /// </summary>
    public enum SegmentType { Air, Hotel, CarRental, Other }

    public enum PassengerType { Adult, Child, Infant, PassengerTypeCode }

    public enum LocationCategory { None, Terminal, City, Resort, Other }

    public class BookingFile
    {
        public string RecordLocator { get; set; }
        public string OwningAgencyName { get; set; }
        public bool TicketNumbersExists { get; set; }
        public List<Segment> Segments { get; } = new List<Segment>();
        public ReadOnlyCollection<AirSegment> AirSegments => Segments.OfType<AirSegment>().ToList().AsReadOnly();
        public ReadOnlyCollection<HotelSegment> HotelSegments => Segments.OfType<HotelSegment>().ToList().AsReadOnly();
        public ReadOnlyCollection<CarRentalSegment> CarRentalSegments => Segments.OfType<CarRentalSegment>().ToList().AsReadOnly();
        public List<Person> Passengers { get; } = new List<Person>();
        public List<AirFiledFareQuote> FiledFares { get; } = new List<AirFiledFareQuote>();
        public List<BookingFileProgrammaticSsr> ProgrammaticSsrs { get; } = new List<BookingFileProgrammaticSsr>();
        public ReadOnlyCollection<BookingFileRemark> InvoiceRemarks { get; set; } = new List<BookingFileRemark>().AsReadOnly();
        public List<BookingFileRemark> ItineraryRemarks { get; } = new List<BookingFileRemark>();
        public List<BookingFileVendorLocator> VendorLocators { get; } = new List<BookingFileVendorLocator>();
        public List<SeatAllocation> SeatAllocations { get; } = new List<SeatAllocation>();
        public int SeatCount => SeatAllocations.Count;
        public List<BookingFileEmailAddress> EmailAddresses { get; } = new List<BookingFileEmailAddress>();
        public List<BookingFilePhoneNumber> PhoneNumbers { get; } = new List<BookingFilePhoneNumber>();
    }

    public class Person
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName => FirstName + " " + LastName;
        /// <summary>
        /// The GDS first-name field already carries the title, e.g. "JOHNMR".
        /// </summary>
        public string FirstNameAndPrefix => FirstName;
        public int PassengerNumber { get; set; }
        public PassengerType PassengerType { get; set; }
        public bool IsGroup { get; set; }
        public List<FrequentFlyerCard> FrequentFlyerCards { get; } = new List<FrequentFlyerCard>();

        public override string ToString()
        {
            return LastName + "/" + FirstName;
        }
    }

    public class FrequentFlyerCard
    {
        public Vendor Airline { get; set; }
        public string Number { get; set; }
    }

    /// <summary>
    /// A carrier, hotel chain or car company.
    /// </summary>
    public class Vendor
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Description { get; set; }
    }

    public class Keyword
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    public class Location
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string CityName { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public abstract class Segment
    {
        public int Id { get; set; }
        public int SegmentNumber { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public abstract SegmentType SegmentType { get; }
    }

    public class AirSegment : Segment
    {
        public override SegmentType SegmentType => SegmentType.Air;
        public Vendor Carrier { get; set; }
        public int FlightNumber { get; set; }
        public string BookingClass { get; set; }
        public Location Origin { get; set; }
        public Location Destination { get; set; }
        public Vendor OperatedBy { get; set; }
        public string OperatingFlightName { get; set; }
        public string SegmentStatusCode { get; set; }
        public AirSegment ConnectingToSegment { get; set; }
        public List<AirSegmentLeg> Legs { get; } = new List<AirSegmentLeg>();
    }

    public class AirSegmentLeg
    {
        public Location Destination { get; set; }
        public string OriginTerminal { get; set; }
        public string DestinationTerminal { get; set; }
        public Equipment Equipment { get; set; }
        public TimeSpan FlightDuration { get; set; }
    }

    public class Equipment
    {
        public string Name { get; set; }
    }

    public class HotelSegment : Segment
    {
        public override SegmentType SegmentType => SegmentType.Hotel;
        public Vendor Vendor { get; set; }
        public string PropertyNumber { get; set; }
        public string PropertyName { get; set; }
        public Location PropertyLocation { get; set; }
        public int NumberOfNights { get; set; }
        public int NumberOfPersons { get; set; }
        public int NumberOfRooms { get; set; }
        public string StatusCode { get; set; }
        public decimal RateAmount { get; set; }
        public string RateAmountCurrency { get; set; }
        public string RateCode { get; set; }
        public string ConfirmationNumber { get; set; }
    }

    public class CarRentalSegment : Segment
    {
        public override SegmentType SegmentType => SegmentType.CarRental;
        public Vendor Vendor { get; set; }
        public Location Location { get; set; }
        public LocationCategory LocationCategory { get; set; }
        public int LocationNumber { get; set; }
        public Location ActualPickUpLocation { get; set; }
        public Location DropLocation { get; set; }
        public Keyword CarType { get; set; }
        public int SegmentNumberOfCars { get; set; }
        public string SegmentStatus { get; set; }
        public CarRate RateTotal { get; set; }
        public double ApproximateTotalAmount { get; set; }
        public string RateCode { get; set; }
        public string ConfirmationNumber { get; set; }
        public List<Keyword> OptionalData { get; } = new List<Keyword>();
    }

    public class CarRate
    {
        public double UnitRateAmount { get; set; }
        public double ExtraMileageRate { get; set; }
        public Keyword Currency { get; set; }
    }

    /// <summary>
    /// Any other segment (tour, surface, passive hotel); SegmentSubtype tells which, e.g. "HTL" or "SUR".
    /// </summary>
    public class OtherSegment : Segment
    {
        public override SegmentType SegmentType => SegmentType.Other;
        public string SegmentSubtype { get; set; }
        public string VendorCode { get; set; }
        public Location StartLocation { get; set; }
        public string Description { get; set; }
        public int NumberOfNights { get; set; }
        public int NumberOfPersons { get; set; }
        public string SegmentStatusCode { get; set; }
    }

    public class AirFiledFareQuote
    {
        public Vendor PlatingCarrier { get; set; }
        public List<Segment> Segments { get; } = new List<Segment>();
        public List<AirFiledFare> Fares { get; } = new List<AirFiledFare>();
        public List<AirFiledFarePassenger> AdditionalPassengerInformation { get; } = new List<AirFiledFarePassenger>();
    }

    public class AirFiledFarePassenger
    {
        public Person Passenger { get; set; }
        public string TicketNumber { get; set; }
    }

    public class AirFiledFare
    {
        public List<Person> Passengers { get; } = new List<Person>();
        public PassengerType PassengerType { get; set; }
        public string SpecificPassengerTypeCode { get; set; }
        public DateTime FilingDate { get; set; }
        public List<AirFiledFareSegment> SegmentInformation { get; } = new List<AirFiledFareSegment>();
        public decimal BaseAmount { get; set; }
        public string BaseAmountCurrency { get; set; }
        public decimal EquivalentAmount { get; set; }
        public string EquivalentAmountCurrency { get; set; }
        public decimal TotalAmount { get; set; }
        public string TotalAmountCurrency { get; set; }
        public List<AirTax> Taxes { get; } = new List<AirTax>();
        public string TaxCurrency { get; set; }
        public string FareConstruction { get; set; }
    }

    public class AirFiledFareSegment
    {
        public int SegmentNumber { get; set; }
        public string BaggageAllowance { get; set; }
    }

    public class AirTax
    {
        public string Code { get; set; }
        public decimal Amount { get; set; }
    }

    public class BookingFileProgrammaticSsr
    {
        public string Code { get; set; }
        public string StatusCode { get; set; }
        public string Text { get; set; }
        public int SSRQty { get; set; }
        public AirSegment Segment { get; set; }
        public List<Person> Passengers { get; } = new List<Person>();
    }

    public class BookingFileRemark
    {
        public string Text { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }

    public class BookingFileVendorLocator
    {
        public Vendor Vendor { get; set; }
        public string RecordLocator { get; set; }
    }

    public class SeatAllocation
    {
        public AirSegment Segment { get; set; }
        public Person Passenger { get; set; }
        public int RowNumber { get; set; }
        public string SeatCode { get; set; }
        public string StatusCode { get; set; }
    }

    public class BookingFileEmailAddress
    {
        public string Address { get; set; }
    }

    public class BookingFilePhoneNumber
    {
        public string PhoneNumber { get; set; }
    }
}

namespace Travelport.TravelData.Helpers
{
    public static class LocationCategoryExtensions
    {
        /// <summary>
        /// The one-letter code of a car rental location category in a GDS entry ("T" terminal, "C" city...), empty when none.
        /// </summary>
        public static string LocationOneLetter(this LocationCategory category)
        {
            return category == LocationCategory.None ? string.Empty : category.ToString().Substring(0, 1);
        }
    }
}

namespace Travelport.TravelData.Factory
{
    /// <summary>
    /// The host's Galileo connection. The booking file is the one the host put in; a terminal entry
    /// answers with the screen lines the host registered for it, or with the bare prompt.
    /// </summary>
    public class GalileoDesktopFactory
    {
        private readonly Dictionary<string, string[]> screens = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public BookingFile CurrentBookingFile { get; set; }

        /// <summary>
        /// Host side: the screen the host answers to an entry.
        /// </summary>
        public void RegisterScreen(string entry, params string[] lines)
        {
            screens[entry] = lines;
        }

        public BookingFile RetrieveCurrentBookingFile()
        {
            return CurrentBookingFile;
        }

        /// <summary>
        /// The booking file with the detail of the given filed fares; the host's file already holds them.
        /// </summary>
        public BookingFile RetrieveCurrentBookingFile(Collection<int> fareIndices)
        {
            return CurrentBookingFile;
        }

        /// <summary>
        /// Fills the segment's legs and equipment from the host; the host's segments already hold them.
        /// </summary>
        public void SetSegmentDetails(AirSegment airSegment)
        {
        }

        public ReadOnlyCollection<string> SendTerminalCommand(string entry, string screenType, string nextPageEntry = "", string endOfScreen = ")>", string screenTitle = "", bool returnAllScreens = false)
        {
            return Array.AsReadOnly(screens.TryGetValue(entry, out string[] lines) ? lines : new[] { ">" });
        }
    }
}
