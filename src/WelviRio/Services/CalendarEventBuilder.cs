/*
 * Builds an iCalendar text from a booking file's future air, hotel and car rental segments and
 * writes it to a fixed temp file, returning that path, or an empty string when writing fails. Each
 * segment in the general list is matched by Id to its entry in the typed segment list for that
 * kind. Air and hotel segments give one VEVENT each and car rentals give two, pick-up and
 * drop-off. Every event carries a display alarm one day before its start. Event text is stored by
 * segment index, so the output follows the booking's segment order.
 */
using Travelport.TravelData;
using WelviRio.Common;
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;



namespace WelviRio.Services
{
    /// <summary>
    /// Builds .ics calendar events for Air, Hotel, and Car Rental segments.
    /// </summary>
    class CalendarEventBuilder
    {

        public static string CreateCalendarEventFile(BookingFile pnr) {
            // The VCALENDAR header, the event blocks and the footer are gathered here before the
            // single file write.
            var sb = new StringBuilder();

            // Calendar header
            sb.AppendLine("BEGIN:VCALENDAR");
            sb.AppendLine("PRODID:-//SYTAVEL Systems//Itinerary//EN");
            sb.AppendLine("VERSION:2.0");
            sb.AppendLine("METHOD:PUBLISH");



            // build global timestamps once
            string timeFormat = "yyyyMMddTHHmmssZ";
            // One UTC stamp, in the form eight date digits, a literal T, six time digits and a
            // literal Z, is shared by DTSTAMP, CREATED and LAST-MODIFIED of every event in this
            // run.
            var utcNow = (DateTime.Now).ToUniversalTime();
            string dtstamp = utcNow.ToString(timeFormat);

            // One slot per segment; slots for past or other segment types stay null.
            string[] eventBlocks = new string[pnr.Segments.Count];

            // loop segments
            for (int i = 0; i < pnr.Segments.Count; i++)
            {
                var seg = pnr.Segments[i];
                string segmentType = seg.SegmentType.ToString();

                // Only segments starting after the current local time are included; a flight
                // already underway or past is skipped.
                if (segmentType.Equals("Air", StringComparison.OrdinalIgnoreCase) && seg.StartDateTime > DateTime.Now)
                {

                    // The flight is found by matching Id against the air segment list; its start
                    // and end times set DTSTART and DTEND.
                    var flight = pnr.AirSegments.Select(aseg => aseg).Where(aseg => aseg.Id == seg.Id).FirstOrDefault();
                    DateTime start = flight.StartDateTime;
                    var end = flight.EndDateTime;
                    string depAirport = flight.Origin.Name;
                    string destAirport = flight.Destination.Name;

                    string calDescription = "Your flight from " + depAirport + " to " + destAirport + " scheduled at " + start.ToString() ;
                    string calSummary = "Your flight from " + depAirport + " to " + destAirport + " scheduled " + start.ToString();
                    string calAlert = "Online check-in to your flight from " + depAirport + " should be open.";

                    var evt = new StringBuilder();
                    evt.AppendLine("BEGIN:VEVENT");
                    // Local times are converted to UTC so the Z suffix in the format is correct.
                    evt.AppendLine("DTSTART:" + start.ToUniversalTime().ToString(timeFormat));
                    evt.AppendLine("DTEND:" + end.ToUniversalTime().ToString(timeFormat));
                    evt.AppendLine("DTSTAMP:" + dtstamp);
                    // A new GUID is drawn on each run, so a calendar that imports the file twice
                    // treats the events as different ones.
                    evt.AppendLine("UID:" + Guid.NewGuid().ToString());
                    evt.AppendLine("CREATED:" + dtstamp);
                    evt.AppendLine("DESCRIPTION:" + calDescription);
                    evt.AppendLine("LAST-MODIFIED:" + dtstamp);
                    evt.AppendLine("LOCATION:" + depAirport);
                    evt.AppendLine("SEQUENCE:0");
                    evt.AppendLine("STATUS:CONFIRMED");
                    evt.AppendLine("SUMMARY:" + calSummary);
                    evt.AppendLine("TRANSP:OPAQUE");
                    evt.AppendLine("BEGIN:VALARM");
                    evt.AppendLine("ACTION:DISPLAY");
                    evt.AppendLine("DESCRIPTION:" + calAlert);
                    // Negative one-day duration: the alarm fires 24 hours before DTSTART.
                    evt.AppendLine("TRIGGER:-P1D");
                    evt.AppendLine("END:VALARM");
                    evt.AppendLine("END:VEVENT");
                    eventBlocks[i] = evt.ToString();

                }
                if (segmentType.Equals("Hotel", StringComparison.OrdinalIgnoreCase) && seg.StartDateTime > DateTime.Now) {
                    var hotel = pnr.HotelSegments.Select(hseg => hseg).Where(hseg => hseg.Id == seg.Id).FirstOrDefault();
                    // Hotel details come back as a dictionary; the CheckInTime, CheckOutTime,
                    // Address1 and Address2 entries are read below.
                    var parsedHotelDetails = BookingFileMapper.ParseHotelDetails(hotel.StartDateTime, hotel.PropertyNumber);

                    DateTime checkInTime = Helper.CombineDateAndTime(hotel.StartDateTime, parsedHotelDetails["CheckInTime"]);
                    // Check-out date is the start date plus NumberOfNights, so a three-night stay
                    // starting on day 1 checks out on day 4, at the parsed check-out time.
                    DateTime checkOut = Helper.CombineDateAndTime(hotel.StartDateTime.AddDays(hotel.NumberOfNights), parsedHotelDetails["CheckOutTime"]);

                    string location = hotel.PropertyLocation.Name;
                    string locationData = parsedHotelDetails["Address1"] + "<br />" + parsedHotelDetails["Address2"];

                    // The line break marker between the address lines is removed and runs of
                    // whitespace are collapsed to single spaces, then the hotel name is put in
                    // front.
                    string propertyAddress = hotel.PropertyName + " " + Regex.Replace(locationData.Replace("<br />", ""), @"\s+", " ");

                    string calDescription = "Hotel in " + location + " " + checkInTime.ToString() + ". Check-in and check-out times are approximate. Please verify with your hotel.";
                    string calSummary = "Hotel in " + location + " " + checkInTime.ToString();
                    // Hotel and car alarms get an empty description, unlike the flight alarm.
                    string calAlert = "";

                    var evt = new StringBuilder();
                    evt.AppendLine("BEGIN:VEVENT");
                    evt.AppendLine("DTSTART:" + checkInTime.ToUniversalTime().ToString(timeFormat));
                    evt.AppendLine("DTEND:" + checkOut.ToUniversalTime().ToString(timeFormat));
                    evt.AppendLine("DTSTAMP:" + dtstamp);
                    evt.AppendLine("UID:" + Guid.NewGuid().ToString());
                    evt.AppendLine("CREATED:" + dtstamp);
                    evt.AppendLine("DESCRIPTION:" + calDescription);
                    evt.AppendLine("LAST-MODIFIED:" + dtstamp);
                    evt.AppendLine("LOCATION:" + propertyAddress);
                    evt.AppendLine("SEQUENCE:0");
                    evt.AppendLine("STATUS:CONFIRMED");
                    evt.AppendLine("SUMMARY:" + calSummary);
                    evt.AppendLine("TRANSP:OPAQUE");
                    evt.AppendLine("BEGIN:VALARM");
                    evt.AppendLine("ACTION:DISPLAY");
                    evt.AppendLine("DESCRIPTION:" + calAlert);
                    evt.AppendLine("TRIGGER:-P1D");
                    evt.AppendLine("END:VALARM");
                    evt.AppendLine("END:VEVENT");
                    eventBlocks[i] = evt.ToString();

                }
                if (segmentType.Equals("CarRental", StringComparison.OrdinalIgnoreCase) && seg.StartDateTime > DateTime.Now) {
                    var car = pnr.CarRentalSegments.Select(cseg => cseg).Where(cseg => cseg.Id == seg.Id).FirstOrDefault();

                    DateTime pickup = car.StartDateTime;
                    DateTime dropoff = car.EndDateTime;

                    string pickupLocation = car.ActualPickUpLocation.Name;
                    // When there is no drop location, the drop-off event names the pick-up
                    // location instead.
                    string dropoffLocation = car.DropLocation?.Name ?? pickupLocation;

                    string evt1Desc = "Your car to pick-up in " + pickupLocation + " scheduled at " + pickup.ToString();
                    // Both addresses come from BookingFileMapper and are flattened the same way as
                    // the hotel address.
                    string pickupAddress = Regex.Replace(BookingFileMapper.GetCarLocation(car, "pickup").Replace("<br />", ""), @"\s+", " ");
                    string dropoffAddress = Regex.Replace(BookingFileMapper.GetCarLocation(car, "dropoff").Replace("<br />", ""), @"\s+", " ");

                    string evt1Summary = "Your car to pick-up in " + pickupLocation + " scheduled at " + pickup.ToString();

                    string evt2Desc = "Your car to drop-off in " + dropoffLocation + " scheduled at " + dropoff.ToString();
                    string evt2Summary = "Your car to drop-off in " + dropoffLocation + " scheduled at " + dropoff.ToString();
                    string calAlert = "";

                    var evt = new StringBuilder();

                    evt.AppendLine("BEGIN:VEVENT");
                    evt.AppendLine("DTSTART:" + pickup.ToUniversalTime().ToString(timeFormat));
                    // Pick-up and drop-off are each shown as 30-minute events starting at their
                    // scheduled times.
                    evt.AppendLine("DTEND:" + pickup.AddMinutes(30).ToUniversalTime().ToString(timeFormat));
                    evt.AppendLine("DTSTAMP:" + dtstamp);
                    evt.AppendLine("UID:" + Guid.NewGuid().ToString());
                    evt.AppendLine("CREATED:" + dtstamp);
                    evt.AppendLine("DESCRIPTION:" + evt1Desc);
                    evt.AppendLine("LAST-MODIFIED:" + dtstamp);
                    evt.AppendLine("LOCATION:" + pickupAddress);
                    evt.AppendLine("SEQUENCE:0");
                    evt.AppendLine("STATUS:CONFIRMED");
                    evt.AppendLine("SUMMARY:" + evt1Summary);
                    evt.AppendLine("TRANSP:OPAQUE");
                    evt.AppendLine("BEGIN:VALARM");
                    evt.AppendLine("ACTION:DISPLAY");
                    evt.AppendLine("DESCRIPTION:" + calAlert);
                    evt.AppendLine("TRIGGER:-P1D");
                    evt.AppendLine("END:VALARM");
                    evt.AppendLine("END:VEVENT");

                    // The drop-off event is appended to the same builder, so one segment slot
                    // holds two VEVENT blocks.
                    evt.AppendLine("BEGIN:VEVENT");
                    evt.AppendLine("DTSTART:" + dropoff.ToUniversalTime().ToString(timeFormat));
                    evt.AppendLine("DTEND:" + dropoff.AddMinutes(30).ToUniversalTime().ToString(timeFormat));
                    evt.AppendLine("DTSTAMP:" + dtstamp);
                    evt.AppendLine("UID:" + Guid.NewGuid().ToString());
                    evt.AppendLine("CREATED:" + dtstamp);
                    evt.AppendLine("DESCRIPTION:" + evt2Desc);
                    evt.AppendLine("LAST-MODIFIED:" + dtstamp);
                    evt.AppendLine("LOCATION:" + dropoffAddress);
                    evt.AppendLine("SEQUENCE:0");
                    evt.AppendLine("STATUS:CONFIRMED");
                    evt.AppendLine("SUMMARY:" + evt2Summary);
                    evt.AppendLine("TRANSP:OPAQUE");
                    evt.AppendLine("BEGIN:VALARM");
                    evt.AppendLine("ACTION:DISPLAY");
                    evt.AppendLine("DESCRIPTION:" + calAlert);
                    evt.AppendLine("TRIGGER:-P1D");
                    evt.AppendLine("END:VALARM");
                    evt.AppendLine("END:VEVENT");

                    eventBlocks[i] = evt.ToString();

                }
            }

            // footer
            sb.AppendLine(string.Join(Environment.NewLine, eventBlocks));
            sb.AppendLine("END:VCALENDAR");

            string finalCalendarEvent = sb.ToString();



            try {
                // The file name is fixed, so each call overwrites the previous event.ics in the
                // temp folder.
                string filePath = Path.Combine(Path.GetTempPath(), "event.ics");
                using (var sw = new StreamWriter(filePath)) {
                    sw.Write(finalCalendarEvent);
                    PluginLogger.Instance.Information("Calendar file is ready here: {FilePath}", filePath);
                }
                return filePath;
            }
            catch (Exception e) {
                // A write failure is logged at Information level and reported to the caller only
                // through the empty return value.
                PluginLogger.Instance.Information("Cannot write temp event.ics locally. Error {ErrorMessage}", e.Message);
                return "";
            }


        }


    }
}
