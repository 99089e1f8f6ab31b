/*
 * Runs a sample booking through ticket enrichment, mapping into an ItinModel and rendering with
 * the local HTML template, then checks the markup that comes out. Each rendering test reloads
 * settings from a fresh file through TestHost. Enlarge registers the service screens before it
 * builds the enlarged file, so those requests get a fixed reply. Render and Hrefs give every test
 * the same template loading, and because Hrefs parses the output with XDocument, those tests also
 * need well-formed markup. The last tests call the parsing helpers directly on hand-built screen
 * lines and remark text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Travelport.TravelData;
using WelviRio.Extensions;
using WelviRio.Model;
using WelviRio.Services;
using Xunit;

namespace WelviRio.Tests
{
    /// <summary>
    /// The path every itinerary takes: EnlargedBookingFile, BookingFileMapper, the Local template, HtmlBuilder.
    /// </summary>
    public class ItineraryTests
    {
        /// <summary>
        /// Reply text that Enlarge registers for both service screens, so any service request made
        /// while the booking is enlarged gets this fixed answer and not what an earlier test
        /// registered.
        /// </summary>
        private const string NoServiceData = " SERVICE DATA NOT AVAILABLE";

        /// <summary>
        /// What EnlargedBookingFileBuilder.GetBookingFileWithFareInfo joins, from the steps that run without WPF.
        /// </summary>
        private static EnlargedBookingFile Enlarge(BookingFile booking)
        {
            TestHost.Factory.RegisterScreen("*SVC1", NoServiceData);
            TestHost.Factory.RegisterScreen("*SVC4", NoServiceData);
            // Passengers built from the filed fare are handed to the TKNE SSR step, so the list
            // passed to EnlargedBookingFile comes out of both steps in that order.
            List<Passenger> passengers = EnlargedBookingFileBuilder.GetTktNbrFromSSRTKNE(booking, EnlargedBookingFileBuilder.GetTktInfoFromFiledFare(booking));
            var ndcInfo = new NDCTicketInfo();
            // The NDC info is parsed from empty text, so none of the booking's remarks feed it;
            // NdcRemarksGivePassengerAndTicketNumbers tests the NDC parsing itself.
            ndcInfo.Parse("");
            return new EnlargedBookingFile(booking, passengers, new TrawysData(), true, EnlargedBookingFileBuilder.GetAddSegInfos(booking), ndcInfo);
        }

        /// <summary>
        /// Loads Template.html from the Local source on every call. A missing template surfaces as
        /// FileNotFoundException from the awaited load.
        /// </summary>
        private static async Task<string> Render(ItinModel itin)
        {
            return HtmlBuilder.BuildHtml(itin, await PluginTemplatesHelper.GetTemplateContentAsync("Template.html", TemplateSourceType.Local));
        }

        private static string[] Hrefs(string html)
        {
            // Collects every href at any depth. XDocument.Parse decodes entities, so raw "&amp;"
            // becomes "&", and raw "&amp;amp;" becomes "&amp;". A parsed href that still holds
            // "&amp;" was therefore escaped twice.
            return XDocument.Parse(html).Descendants().Select(e => (string)e.Attribute("href")).Where(href => href != null).ToArray();
        }

        [Fact]
        public async Task BookingBecomesItineraryHtml()
        {
            TestHost.LoadConfiguration();
            BookingFile booking = TestHost.SampleBooking();
            // Ampersands are added to a hotel name and the agency name so the checks below can
            // find them escaped as "&amp;" in the raw HTML.
            booking.HotelSegments[0].PropertyName += " & SPA";
            booking.OwningAgencyName += " & TOURS";
            // Registers the car location screen, keyed by the car's start date in DDMMM form. Its
            // lines are the only source of the street text that is checked below.
            TestHost.Factory.RegisterScreen("CAD" + booking.CarRentalSegments[0].StartDateTime.ToDDMMMFormat() + "ZELHRT01/32", "HERTZ LHR", "TERMINAL 5", "BATH ROAD", "HOUNSLOW", "TW6 2GA");
            var itin = new ItinModel();
            BookingFileMapper.Map(Enlarge(booking), itin);

            string html = await Render(itin);

            // The fare text "260 EUR" comes from the filed fare in TestHost: 200 base plus 60 tax.
            // The long number is the ticket from the first passenger's TKNE SSR, and both record
            // locators must appear.
            foreach (string text in new[] { "DOE", "JOHN MR", "ROE", "PRAGUE", "LONDON", "620", "621", "RIVERSIDE HOTEL &amp; SPA", "EXAMPLE TRAVEL &amp; TOURS", "1 RIVER STREET", "BATH ROAD", "HERTZ", "COMPACT", "260 EUR", "0641234567890", "ABC123", "XYZ789" })
            {
                Assert.Contains(text, html);
            }
            // \b only matches at a word start, so letters such as GRAPHIC inside a word do not
            // match, while a capitalised word such as PHONE would match and fail the test.
            Assert.DoesNotMatch(new Regex(@"\bPH[A-Z][A-Za-z]+"), html);
            // Overwrites a file with a fixed name in the temp folder on each run, and the test
            // never reads it back.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "WelviRio_test_itinerary.html"), html);
        }

        [Fact]
        public async Task PassengerChoiceKeepsOnlyThatPassengerAndOneByOneRepeatsTheItinerary()
        {
            TestHost.LoadConfiguration();
            BookingFile booking = TestHost.SampleBooking();
            EnlargedBookingFile pnr = Enlarge(booking);

            var onePassenger = new ItinModel();
            // Passengers[1] is the second person, so mapping for that person alone must leave out
            // the first person's given name.
            BookingFileMapper.Map(pnr, onePassenger, booking.Passengers[1]);
            string html = await Render(onePassenger);
            Assert.Contains("ROE", html);
            Assert.DoesNotContain("JOHN", html);

            var oneByOne = new ItinModel();
            BookingFileMapper.MapOneByOne(pnr, oneByOne);
            html = await Render(oneByOne);
            // Mapping one by one repeats the itinerary section once per passenger, so two
            // passengers give two sectionItin ids.
            Assert.Equal(2, Regex.Matches(html, "id=\"sectionItin\"").Count);
            // IndexOf finds the first ROE. If it lies after the last section start, the first copy
            // does not carry the second passenger's name.
            Assert.True(html.IndexOf("ROE", StringComparison.Ordinal) > html.LastIndexOf("id=\"sectionItin\"", StringComparison.Ordinal));
        }

        [Fact]
        public async Task LinksInRepeatedItemsAreEscapedOnce()
        {
            // The id set here must come back in a link's query string as aid=123456.
            TestHost.LoadConfiguration().BookingComAid = "123456";
            BookingFile booking = TestHost.SampleBooking();
            // Removes every hotel segment before mapping, which leaves the flights and the car.
            booking.Segments.RemoveAll(segment => segment is HotelSegment);

            var itin = new ItinModel();
            BookingFileMapper.Map(Enlarge(booking), itin);
            string[] hrefs = Hrefs(await Render(itin));
            Assert.Contains(hrefs, href => href.Contains("?aid=123456&lang="));
            // After parsing, query parameters must be split by a plain "&". A leftover "&amp;"
            // would mean double escaping.
            Assert.DoesNotContain(hrefs, href => href.Contains("&amp;"));

            var oneByOne = new ItinModel();
            BookingFileMapper.MapOneByOne(Enlarge(booking), oneByOne);
            // The one-by-one link carries the record locator and the first passenger's last name
            // as loc and lName.
            Assert.Contains(Hrefs(await Render(oneByOne)), href => href.EndsWith("itinerary?loc=ABC123&lName=DOE"));
        }

        [Fact]
        public async Task SectionSwitchedOffIsGoneAndTheOthersStay()
        {
            TestHost.LoadConfiguration();
            // The switches are set on the model before Map, and the checks show Map keeps them:
            // the fare total and header section disappear, while hotel content and the footer
            // stay.
            var itin = new ItinModel { DisplayFare = false, DisplayHeader = false };
            BookingFileMapper.Map(Enlarge(TestHost.SampleBooking()), itin);

            string html = await Render(itin);

            Assert.DoesNotContain("260 EUR", html);
            Assert.DoesNotContain("id=\"sectionHeader\"", html);
            Assert.Contains("RIVERSIDE HOTEL", html);
            Assert.Contains("id=\"sectionFooter\"", html);
        }

        [Fact]
        public async Task MissingLocalTemplateEndsInFileNotFound()
        {
            TestHost.LoadConfiguration();
            // A template name that is not in the local source makes the load fault with
            // FileNotFoundException, which Assert.ThrowsAsync picks up from the task.
            await Assert.ThrowsAsync<FileNotFoundException>(() => PluginTemplatesHelper.GetTemplateContentAsync("NoSuchTemplate.html", TemplateSourceType.Local));
        }

        [Fact]
        public void TicketScreenGivesPassengerTicketAndCoupons()
        {
            // Worked example: "064 1234 567890" becomes 0641234567890, "DOE/JOHNMR" becomes the
            // name "JOHNMR DOE", "10JAN25" becomes 10 Jan 2025, flight 620 is padded to 0620, and
            // the "1PC" in column 60 becomes the bag text "1PC DOE/JOHNMR".
            string[] screen =
            {
                "TOUR: 123 4567 890123",
                "TKT: 064 1234 567890     NAME: DOE/JOHNMR",
                "ISSUED: 10JAN25          PSEUDO: ABC1",
                "FOP:CASH       PLATING CARRIER:OK",
                "   OPEN OK  620  Y  12JAN PRGLHR  0700 OK ",
                "".PadRight(60) + "1PC",
                ">"
            };

            Passenger passenger = EnlargedBookingFileBuilder.ParseTicketScreenForOnePap(screen);

            Assert.Equal("JOHNMR DOE", passenger.PapName);
            ActiveTicket ticket = Assert.Single(passenger.ActiveTickets);
            Assert.Equal("0641234567890", ticket.ActiveTicketNumber);
            Assert.Equal("OK", ticket.PlatingCarrier);
            Assert.Equal(new DateTime(2025, 1, 10), ticket.TktIssuedOn);
            TktSegment coupon = Assert.Single(ticket.TktSegments);
            Assert.Equal(new[] { "OK", "0620", "12JAN", "PRG", "LHR", "1PC DOE/JOHNMR" }, new[] { coupon.CarrierCode, coupon.FltNbr, coupon.FltDateStr, coupon.Org, coupon.Des, coupon.BagAllowance });

            // With EXCH in place of OPEN on the coupon line, the same screen gives no active
            // ticket.
            screen[4] = "   EXCH OK  620  Y  12JAN PRGLHR  0700 OK ";
            Assert.Empty(EnlargedBookingFileBuilder.ParseTicketScreenForOnePap(screen).ActiveTickets);
        }

        [Fact]
        public void FiledFareAndTkneSsrGiveTicketData()
        {
            TestHost.LoadConfiguration();
            BookingFile booking = TestHost.SampleBooking();

            List<Passenger> fromFare = EnlargedBookingFileBuilder.GetTktInfoFromFiledFare(booking);
            // One passenger per person on the filed fare, in the fare's order, with the given name
            // first.
            Assert.Equal(new[] { "JOHNMR DOE", "JANEMRS ROE" }, fromFare.Select(p => p.PapName));
            TktSegment coupon = fromFare[0].ActiveTickets.Single().TktSegments.First();
            Assert.Equal("0620", coupon.FltNbr);
            Assert.Equal("1PC DOE/JOHNMR", coupon.BagAllowance);
            // Matches today, which is the FilingDate that TestHost gives the fare.
            Assert.Equal(DateTime.Today, coupon.FareQuotedOn);

            List<Passenger> fromSsr = EnlargedBookingFileBuilder.GetTktNbrFromSSRTKNE(booking);
            // Only the first passenger has a TKNE SSR. Its text without the trailing C1 is the
            // ticket number, and the second passenger gets an empty list.
            Assert.Equal(new[] { "0641234567890" }, fromSsr[0].SSRTKNENbrs);
            Assert.Empty(fromSsr[1].SSRTKNENbrs);
        }

        [Fact]
        public void ServiceScreenGivesCo2OfTheTravelClassAndMeal()
        {
            TestHost.LoadConfiguration();
            AirSegment flight = TestHost.SampleBooking().AirSegments[0];
            // The first line holds the flight in a 27-character field followed by a 30-character
            // meal field. The second line gives the CO2 per cabin.
            TestHost.Factory.RegisterScreen("*SVC1",
                "1 OK  620 Y 12JAN PRGLHR".PadRight(27) + "BREAKFAST".PadRight(30),
                "CO2 PER PAX    ECONOMY    123.45 KG  BUSINESS   250.00 KG      TOTAL");

            // The cabin name is matched without regard to case, and the unit comes back
            // lower-cased: "KG" becomes "kg".
            Assert.Equal("123.45 kg", EnlargedBookingFileBuilder.GetCO2AndMealInfo(flight, "economy")["co2"]);
            Assert.Equal("250.00 kg", EnlargedBookingFileBuilder.GetCO2AndMealInfo(flight, "Business")["co2"]);
            // An unknown cabin gives an empty co2 value, but the meal is still read and
            // lower-cased.
            Dictionary<string, string> unknownClass = EnlargedBookingFileBuilder.GetCO2AndMealInfo(flight, "unknown");
            Assert.Equal("", unknownClass["co2"]);
            Assert.Equal("breakfast", unknownClass["meal"]);
        }

        [Fact]
        public void NdcRemarksGivePassengerAndTicketNumbers()
        {
            var ndcInfo = new NDCTicketInfo();
            // Entries are found across the line break. P3.12345 has only five digits and gives no
            // entry.
            ndcInfo.Parse("NDC TKT P1.0571234567890" + Environment.NewLine + "P2.0571234567891 AND P3.12345");

            Assert.Equal(new[] { "1:0571234567890", "2:0571234567891" }, ndcInfo.TicketNumberDetails.Select(t => t.PassengerNumber + ":" + t.TicketNumber));
        }
    }
}
