/*
 * Builds an HTML anchor that opens a Booking.com hotel search for one stay. GetSearchUrl assembles
 * the query string from the properties. The two public link methods wrap that URL with a button
 * image, resource text, a destination name and the formatted check-in and check-out dates. Callers
 * must set the properties first: the constructor only blanks the strings and leaves both dates at
 * DateTime.MinValue.
 */
using WelviRio.Services;
using System;

namespace WelviRio.Model
{
    public class BookingComDeepLink
    {
        public string BookingComUrl { get; set; }
        public string BookingComAid { get; set; }
        public string BookingComLang { get; set; }
        public string BookingComCurrency { get; set; }
        public DateTime CheckInDate { get; set; }
        public DateTime CheckOutDate { get; set; }
        public string IataDestinationCode { get; set; }
        public bool SearchAroundAirportOnly { get; set; }
        public string DestinationNameOrg { get; set; }
        public string DestinationNameDes { get; set; }

        public BookingComDeepLink()
        {
            BookingComUrl = "";
            BookingComAid = "";
            BookingComLang = "";
            BookingComCurrency = "";
            IataDestinationCode = "";
            SearchAroundAirportOnly = false;
            DestinationNameOrg = "";
            DestinationNameDes = "";
        }

        /// <summary>
        /// Fields are joined with "&amp;amp;" rather than "&amp;" because the URL is written into
        /// an href attribute of generated HTML. "dd" and "yyyy-MM" split each date into a two-digit
        /// day and a year-month pair, so the 5th of a month gives checkin_monthday=05. iata_orr=1
        /// is included only when SearchAroundAirportOnly is false; otherwise its slot is an empty
        /// string that Join still separates.
        /// </summary>
        private string GetSearchUrl()
        {
            var fields = new string[]
            {
                "http://" + BookingComUrl + "//searchresults.html?aid=" + BookingComAid,
                "lang=" + BookingComLang,
                "selected_currency=" + BookingComCurrency,
                "checkin_monthday=" + CheckInDate.ToString("dd"),
                "checkin_year_month=" + CheckInDate.ToString("yyyy-MM"),
                "checkout_monthday=" + CheckOutDate.ToString("dd"),
                "checkout_year_month=" + CheckOutDate.ToString("yyyy-MM"),
                "iata=" + IataDestinationCode,
                (SearchAroundAirportOnly) ? "" : "iata_orr=1",
                "do_availability_check=on"
            };
            return string.Join("&amp;", fields);
        }

        /// <summary>
        /// Differs from GetLinkBeforeDeparture only in using DestinationNameDes. Both format dates
        /// with BookingFileMapper.dateFormat under the invariant culture, so the visible text does
        /// not vary with regional settings.
        /// </summary>
        public string GetLinkAfterArrival()
        {
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            var checkInText = CheckInDate.ToString(BookingFileMapper.dateFormat, ic);
            var checkOutText = CheckOutDate.ToString(BookingFileMapper.dateFormat, ic);
            return "<a href='" + GetSearchUrl() + "'><img src='https://src.tripdocs.example/itin/hotel_search_button.png' style='vertical-align:middle; padding:5px;'/>" + Properties.Resources.BOOKING_COM_LINK_TEXT + DestinationNameDes + " " + checkInText + " - " + checkOutText + " *</a>";
        }
        public string GetLinkBeforeDeparture()
        {
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            var checkInText = CheckInDate.ToString(BookingFileMapper.dateFormat, ic);
            var checkOutText = CheckOutDate.ToString(BookingFileMapper.dateFormat, ic);
            return "<a href='" + GetSearchUrl() + "'><img src='https://src.tripdocs.example/itin/hotel_search_button.png' style='vertical-align:middle; padding:5px;'/>" + Properties.Resources.BOOKING_COM_LINK_TEXT + DestinationNameOrg + " " + checkInText + " - " + checkOutText + " *</a>";
        }

    }
}
