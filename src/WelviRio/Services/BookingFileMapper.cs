/*
 * Turns a booking file and its extra ticket and segment data into values for an itinerary
 * template. It produces repeaters of passengers, upcoming flights, hotels, cars and fares, plus
 * single placeholders for title, locators, remarks, issue date, links and CO2 total. Map drives
 * the work and calls the helpers below, which mostly return HTML fragments in both a table-row
 * form and a div form. MapOneByOne calls Map once per passenger so each item is filtered to that
 * traveller. Hotel details, car addresses and CO2 lines come from host terminal commands, and SSR
 * and equipment descriptions come from a WCF service.
 */
using WelviRio.SytavelServiceReference;
using WelviRio.Common;
using WelviRio.Extensions;
using WelviRio.Model;
using WelviRio.Properties;
using Google.Apis.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Travelport.TravelData.Helpers; //for the Keybase LocationCategory
using XMLHandler;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using PluginLogger = WelviRio.Common.PluginLogger;
using System.Text.RegularExpressions;
using System.ServiceModel;
using System.Security;

namespace WelviRio.Services
{
    public static class BookingFileMapper
    {
        /// <summary>
        /// Builds one sectionItin repeater item per passenger in booking order and fills each
        /// through Map with that passenger selected, so seats, SSRs, bags, fares and loyalty
        /// numbers inside that item only cover that traveller. Group passengers still get an item
        /// here, but Map leaves its passenger rows empty because it skips group entries.
        /// </summary>
        public static void MapOneByOne(EnlargedBookingFile pnr, ItinModel itin)
        {
            Repeater repeater = itin.AddRepeater("sectionItin");

            foreach (Person p in pnr.BookingFile.Passengers)
            {
                RepeaterItem ri = repeater.AddItem();
                Map(pnr, ri, p);
            }
        }
        /// <summary>
        /// Fills one itinerary item in a fixed order: passenger rows, flight rows, hotel rows, car
        /// rows, fare rows, then single placeholders. With selectedPassenger null everything in the
        /// booking is listed. With a passenger, the passenger list, bag allowances, seats, SSRs and
        /// fares are filtered to them, while the hotel and car loops list every segment regardless.
        /// The only running state across flights is co2Total, which feeds the total and the offset
        /// link at the end.
        /// </summary>
        public static void Map(EnlargedBookingFile pnr, RepeaterItem itin, Person selectedPassenger = null)
        {
            // Getting agency name from template file
            string agencyName = GetAgencyName();

            // Passenger rows: one item per non-group passenger, or only the selected one, with
            // spaced first name, last name, loyalty numbers and ticket numbers.
            Repeater repeaterPaps = itin.AddRepeater("repeaterPap");

            Dictionary<String, String> transferServices = new Dictionary<String, String>();

            // Without the transfer-service feature the dictionary stays empty, and the Count check
            // in the flight loop then skips the transfer markup for every flight.
            if (UserProfile.FeatureAllowed("transfer-service"))
            {
                transferServices = GetTransferServices(pnr.BookingFile);
            }

            foreach (var passenger in pnr.BookingFile.Passengers)
            {
                // tells us if the passenger is a person ie not a group booking => necessary to filter pax info on the first placeholder
                if (passenger.IsGroup) continue;
                // Equals is only consulted when a passenger was selected; with null every
                // non-group passenger passes.
                if (!passenger.Equals(selectedPassenger) && selectedPassenger != null) continue;

                // Filled by the first source below that gives a non-empty string: ticket info
                // matched by name, then NDC ticket details matched by passenger number, then TKNE
                // numbers carried on the name-matched ticket info.
                string papNumEtix = "";
                string papFullName = passenger.FullName;
                try
                {
                    // cannot retrieve papnum if no etix (throws exception)
                    if (pnr.MyIsTicketedPNR && passenger.FullName.Length > 33)
                    {
                        // When FullName is longer than 33 characters the first name is cut by the
                        // excess before matching. Example: a FullName of 36 characters with
                        // FirstName ALEXANDRAMS gives an excess of 3, so ALEXANDR, a space and
                        // LastName are compared. If the excess is greater than FirstName's length,
                        // Substring throws and the catch leaves the field empty.
                        string papFullNameShorten = passenger.FirstName.Substring(0, passenger.FirstName.Length - (passenger.FullName.Length - 33)) + " " + passenger.LastName;
                        // Names are compared with all spaces removed on both sides; every active
                        // ticket number of every matching entry is joined with ' / '.
                        papNumEtix = string.Join(" / ",
                            pnr.PassengerTicketInfo.Where(p => p.PapName.Replace(" ", "") == papFullNameShorten.Replace(" ", "")).SelectMany(t => t.ActiveTickets.Select(a => a.ActiveTicketNumber)));
                    }
                    else if (pnr.MyIsTicketedPNR)
                    {
                        papNumEtix = string.Join(" / ",
                        pnr.PassengerTicketInfo.Where(p => p.PapName.Replace(" ", "") == papFullName.Replace(" ", "")).SelectMany(t => t.ActiveTickets.Select(a => a.ActiveTicketNumber)));
                    }

                    // AA and NDC case, no match between tkt ( low fare finder in AA, no ETS lines )
                    if (papNumEtix == "" && pnr.NDCTicketInfo != null)
                    {
                        // PassengerNumber in the NDC details is converted with Convert.ToInt32, so
                        // a non-numeric value throws and the catch clears the result. Numbers
                        // found here are joined with a comma, not with ' / '.
                        papNumEtix = string.Join(",", pnr.NDCTicketInfo.TicketNumberDetails.Where(td => Convert.ToInt32(td.PassengerNumber) == passenger.PassengerNumber).Select(t => t.TicketNumber));
                    }

                    if (papNumEtix == "")
                    {
                        // Last fallback, also reached for unticketed bookings: the TKNE numbers
                        // stored on the name-matched ticket info.
                        papNumEtix = string.Join(" / ",
                        pnr.PassengerTicketInfo.Where(p => p.PapName.Replace(" ", "") == papFullName.Replace(" ", "")).SelectMany(t => t.SSRTKNENbrs));
                    }
                }
                catch
                {
                    // A failure in any of the lookups above yields an empty ticket number instead
                    // of stopping the mapping.
                    papNumEtix = ""; //no etix or mismatched papfirstname/lastname
                }

                // An infant gets ' - Infant' after the spaced first name, e.g. ANNAMISS becomes
                // ANNA MISS - Infant. Loyalty numbers here are those of this passenger only.
                repeaterPaps.AddItem(
                    new PlaceHolder("PHPaxFirstName", passenger.PassengerType.ToString() == "Infant" ? PapFirstNameWithSpace(passenger.FirstName) + " - " + "Infant" : PapFirstNameWithSpace(passenger.FirstName)),
                    new PlaceHolder("PHPaxLastName", passenger.LastName),
                    new PlaceHolder("PHPaxLoyaltyProgram", GetFFList(pnr.BookingFile, passenger)),
                    new PlaceHolder("PHETNumber", papNumEtix)
                );
            }


            // One item per flight that did not start before today. Besides the values prepared in
            // the loop, the item carries PHArrDate only when arrival falls on another calendar day
            // than departure, PHDepDateDOW as the first three letters of the English day name such
            // as (Mon), PHNbrOfStops as legs minus one or non-stop, terminals from the first leg's
            // origin and the last leg's destination, and seat, TKNE and SSR fragments built per
            // segment number in table and div form.
            Repeater repeater = itin.AddRepeater("repeaterFlight");
            // co2, meal and distance live outside the loop and are overwritten per flight; meal
            // and distance keep an empty string when their feature is off.
            string co2 = "";
            // Sum in kilograms of every parsed per-flight CO2 value, used after the loop for
            // PHCo2Total and the offset link.
            decimal co2Total = new decimal();
            string co2Link = "https://itinerary-service.example";
            string meal = "";
            string distance = "";

            // Any exception while building flight rows is logged with its details and replaced by
            // a plain Exception with a fixed message, which ends the whole Map call.
            try
            {
                SecurityProtocolType current = ServicePointManager.SecurityProtocol;
                foreach (AirSegment flight in pnr.BookingFile.AirSegments)
                {
                    // DateTime.Today is midnight, so a flight later today is kept and one that
                    // started before today is skipped. Example: on 10 May a 06:00 flight of 10 May
                    // is listed, a 23:00 flight of 9 May is not.
                    if (!(flight.StartDateTime >= System.DateTime.Today))
                    {
                        continue;
                    }

                    // BAG ALLOWANCE
                    string bagAllowance = "<span class='tluste'>" + Resources.BAGGAGE_ALLOWANCE + "</span>";
                    // The first entry is the bold header; PHNoHeaderBagInAir later drops exactly
                    // this first entry with Skip(1).
                    List<string> bagAllowances = new List<string> { bagAllowance };
                    // Without a selected passenger the allowances of every ticket in the booking
                    // are collected; with one, only tickets whose name matches that passenger.
                    if (selectedPassenger == null)
                    {
                        foreach (var pap in pnr.PassengerTicketInfo)
                        {
                            foreach (var ticket in pap.ActiveTickets)
                            {
                                foreach (var tktseg in ticket.TktSegments)
                                {
                                    // A ticket segment belongs to this flight when carrier code,
                                    // flight number padded to four digits and the two-digit day of
                                    // month all match; the month takes no part. Example: flight 7
                                    // on the 5th matches FltNbr 0007 with a FltDateStr starting
                                    // with 05.
                                    if (flight.Carrier.Code == tktseg.CarrierCode && flight.FlightNumber.ToString("D4") == tktseg.FltNbr && flight.StartDateTime.Date.Day.ToString("D2").Equals(tktseg.FltDateStr.Substring(0, 2)))
                                    {
                                        string paptype = pnr.BookingFile.Passengers.FirstOrDefault(p => p.FullName.Replace(" ", "") == pap.PapName.Replace(" ", ""))?.PassengerType.ToString();
                                        // Allowance text is HTML-encoded because it goes into
                                        // markup; repeats from several passengers are removed
                                        // later by Distinct.
                                        bagAllowances.Add(WebUtility.HtmlEncode(tktseg.BagAllowance));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Only ticket entries whose name, with spaces removed, equals the selected
                        // passenger's full name contribute here.
                        var curPap = pnr.PassengerTicketInfo.Where(p => p.PapName.Replace(" ", "") == selectedPassenger.FullName.Replace(" ", "")).ToList();
                        if (curPap != null)
                        {
                            foreach (var pap in curPap)
                            {
                                foreach (var ticket in pap.ActiveTickets)
                                {

                                    foreach (var tktseg in ticket.TktSegments)
                                    {
                                        if (flight.Carrier.Code == tktseg.CarrierCode && flight.FlightNumber.ToString("D4") == tktseg.FltNbr && flight.StartDateTime.Date.Day.ToString("D2").Equals(tktseg.FltDateStr.Substring(0, 2)))
                                        {
                                            string paptype = pnr.BookingFile.Passengers.FirstOrDefault(p => p.FullName.Replace(" ", "") == pap.PapName.Replace(" ", ""))?.PassengerType.ToString();
                                            bagAllowances.Add(WebUtility.HtmlEncode(tktseg.BagAllowance));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The baggage policy link is built from the carrier code and is added whether
                    // or not any allowance matched.
                    bagAllowances.Add("<a href='https://viewtrip.travelport.com/baggagepolicy/" + flight.Carrier.Code + "'>" + @Resources.BAGGAGE_POLICY_LINK + "</a>");

                    //ALTERNATIVE BAG ALLOWANCES
                    string bagContainer = "<span class='bag-allowance'>" + @Resources.BAGGAGE_ALLOWANCE + "</span>";
                    // Same matching as above, but each allowance is wrapped in a bag-info span for
                    // the div-based PHDivBagInAir placeholder.
                    List<string> bagContainerAllowances = new List<string> { bagContainer };
                    if (selectedPassenger == null)
                    {
                        foreach (var pap in pnr.PassengerTicketInfo)
                        {
                            foreach (var ticket in pap.ActiveTickets)
                            {
                                foreach (var tktseg in ticket.TktSegments)
                                {
                                    if (flight.Carrier.Code == tktseg.CarrierCode && flight.FlightNumber.ToString("D4") == tktseg.FltNbr && flight.StartDateTime.Date.Day.ToString("D2").Equals(tktseg.FltDateStr.Substring(0, 2)))
                                    {
                                        string bagInfo = "<span class='bag-info'>" + WebUtility.HtmlEncode(tktseg.BagAllowance) + "</span>";
                                        bagContainerAllowances.Add(bagInfo);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        var curPap = pnr.PassengerTicketInfo.Where(p => p.PapName.Replace(" ", "") == selectedPassenger.FullName.Replace(" ", "")).ToList();

                        if (curPap != null)
                        {
                            foreach (var pap in curPap)
                            {
                                foreach (var ticket in pap.ActiveTickets)
                                {
                                    foreach (var tktseg in ticket.TktSegments)
                                    {
                                        if (flight.Carrier.Code == tktseg.CarrierCode && flight.FlightNumber.ToString("D4") == tktseg.FltNbr && flight.StartDateTime.Date.Day.ToString("D2").Equals(tktseg.FltDateStr.Substring(0, 2)))
                                        {
                                            string bagInfo = "<span class='bag-info'>" + WebUtility.HtmlEncode(tktseg.BagAllowance) + "</span>";
                                            bagContainerAllowances.Add(bagInfo);
                                        }
                                    }
                                }
                            }

                        }
                    }
                    string bagLink = "<a class='bag-link' href='https://viewtrip.travelport.com/baggagepolicy/" + flight.Carrier.Code + "'>" + @Resources.BAGGAGE_POLICY_LINK + "</a>";
                    bagContainerAllowances.Add(bagLink);
                    // Distinct keeps the first occurrence in order, so the header stays first and
                    // identical allowances of several passengers appear once.
                    string bagContainerDiv = "<div class='bag-container'>" + string.Join(" ", bagContainerAllowances.Distinct().ToList()) + "</div>";
                    // BOOKING.COM DEEP LINKS
                    Tuple<string, string> bookingComDeepLinks = GetBookingComDeepLinks(pnr.BookingFile, flight);

                    // SEGMENT ADDITIONAL INFORMATION

                    //   CO2EMISSION
                    Tuple<string, string> surSegments = GetSurSegments(pnr.BookingFile, flight);

                    // CO2 text comes from the segment info with the same segment number, trimmed
                    // and lower-cased so a value written as 123.4 KG ends in kg.
                    co2 = pnr.MySegmentInfos.Where(i => i.SegmentNumber == flight.SegmentNumber).Select(co => co.CO2).FirstOrDefault().Trim().ToLower();
                    if (co2 != "")
                    {
                        if (!String.IsNullOrEmpty(co2))
                        {
                            // Trim the last two characters ('kg')
                            IFormatProvider culture = new CultureInfo("en-US");
                            // Strips the last two characters as the unit: 123.4kg becomes 123.4. A
                            // value of two characters or fewer is parsed as it is.
                            string cleaned_co2 = co2.Length > 2 ? co2.Substring(0, co2.Length - 2) : co2;
                            // en-US with NumberStyles.Any accepts thousands separators and a dot
                            // decimal, e.g. 1,234.5 parses to 1234.5. Only parsed values add to
                            // co2Total, while PHCo2 still shows the raw text.
                            if (Decimal.TryParse(cleaned_co2, NumberStyles.Any, culture, out decimal parsed_co2))
                            {
                                co2Total += parsed_co2;
                            }
                            else
                            {
                                // An unparsable value is logged with carrier, flight number and
                                // date and simply left out of the total.
                                PluginLogger.Instance.Warning($"Unable to parse CO2 value '{co2}' for segment {flight.Carrier.Code}{flight.FlightNumber}{flight.StartDateTime.ToShortDateString()}");
                            }
                        }
                    }

                    //   MEAL    
                    if (UserProfile.FeatureAllowed("meal"))
                    {
                        // Meal comes from the segment info with the same segment number;
                        // FirstOrDefault gives null when none has it.
                        meal = pnr.MySegmentInfos.Where(i => i.SegmentNumber == flight.SegmentNumber).Select(m => m.Meal).FirstOrDefault();
                    }

                    //   DISTANCE
                    if (UserProfile.FeatureAllowed("distance"))
                    {
                        // Distance gets ' km' appended to whatever the matching segment info
                        // holds.
                        distance = pnr.MySegmentInfos.Where(i => i.SegmentNumber == flight.SegmentNumber).Select(dis => dis.Distance).FirstOrDefault() + " km";
                    }


                    // TRANSFER SERVICE
                    String transferServicesHtml = "";
                    String transferServicesDiv = "";

                    if (transferServices.Count > 0)
                    {
                        // Prefix compared with the transfer-service keys: carrier, four-digit
                        // flight number, upper-case day and English month, origin code and
                        // destination code. Example: carrier XX, flight 12 on 23 October from AAA
                        // to BBB gives XX001223OCTAAABBB. The format string is assembled as D plus
                        // 4, i.e. D4.
                        string currentSegmentKey =
                            flight.Carrier.Code +
                            flight.FlightNumber.ToString("D" + 4.ToString()) +
                            flight.StartDateTime.ToString("ddMMM", CultureInfo.InvariantCulture).ToUpper() +
                            flight.Origin.Code +
                            flight.Destination.Code;

                        // Keys from GetTransferServices end in a random number, so entries are
                        // picked with StartsWith rather than a dictionary lookup; several matches
                        // are joined by line breaks under a fixed heading row.
                        String matchedValue = string.Join("<br />", transferServices.Where(q => q.Key.StartsWith(currentSegmentKey)).Select(q => q.Value).ToList());
                        transferServicesHtml = "<tr><td colspan='3'><span class='tluste'>Transfer Service</span></td></tr>" + matchedValue;

                        //another version for PHTransferService with div tags:
                        matchedValue = string.Join("</span></div><div class='transfers-row'><span class='transfers-details'>", transferServices.Where(q => q.Key.StartsWith(currentSegmentKey)).Select(q => q.Value).ToList());
                        // Div variant of the same entries: the join string closes one
                        // transfers-row and opens the next, so each matched entry sits in its own
                        // row inside the container.
                        transferServicesDiv = "<div class='transfers-container'>" +
                            "  <div class='transfers-header'>" +
                            "    <span class='transfers-title'>Transfer Service</span>" +
                            "  </div>" +
                            "  <div class='transfers-row'>" +
                            "    <span class='transfers-description'>" +
                              matchedValue +
                            "</span>  </div>" +
                            "</div>";

                    }

                    //STATIC BARCODE
                    String barCodeImgTag = "";
                    // Only do barcode for India passengers
                    if (UserProfile.FeatureAllowed("barcode"))
                    {
                        // A barcode is built only when the feature is on, the flight departs from
                        // a country coded IN and the booking has at least one passenger, because
                        // GetBarCodeImgTag reads Passengers[0] when no passenger is selected.
                        if (
                            flight.Origin.CountryCode == "IN"
                            &&
                            pnr.BookingFile.Passengers.Count() > 0
                           )
                        {
                            barCodeImgTag = GetBarCodeImgTag(pnr, flight, selectedPassenger);
                        }
                    }

                    // ***************************************************************
                    // *****   populating repeaterFlight template with data      *****
                    // ***************************************************************

                    repeater.AddItem(
                        // General data

                        //locations
                        new PlaceHolder("PHOriginCityName", flight.Origin.CityName),
                        new PlaceHolder("PHOrgCityNameAndCountryCode", flight.Origin.CityName + " (" + flight.Origin.CountryCode + ")"),
                        new PlaceHolder("PHDestinationCityName", flight.Destination.CityName),
                        new PlaceHolder("PHDesCityNameAndCountryCode", flight.Destination.CityName + " (" + flight.Destination.CountryCode + ")"),
                        //flight ident
                        new PlaceHolder("PHCarrierCode", flight.Carrier.Code),
                        new PlaceHolder("PHBarCode", barCodeImgTag),
                        new PlaceHolder("PHCarrierLogoImg", GetCarrierLogoImgTagContent(flight.Carrier.Code)),
                        //dates, times
                        new PlaceHolder("PHdate", flight.StartDateTime.ToString(dateFormat, CultureInfo.InvariantCulture)),
                        new PlaceHolder("PHDepDateDOW", "(" + flight.StartDateTime.DayOfWeek.ToString("G").Substring(0, 3) + ")"),
                        new PlaceHolder("PHdeptime", flight.StartDateTime.ToString("HH:mm")),
                        new PlaceHolder("PHairline", flight.Carrier.Name),
                        new PlaceHolder("PHarrtime", flight.EndDateTime.ToString("HH:mm")),
                                  new PlaceHolder("PHArrDate", ""
                                                            + (flight.StartDateTime.ToShortDateString() != flight.EndDateTime.ToShortDateString()
                                                                ? "(" + flight.EndDateTime.ToString(dateFormat, CultureInfo.InvariantCulture) + ")"
                                                                : "")
                                                  ),
                        new PlaceHolder("PHFlightNumber", flight.FlightNumber.ToString()),

                        new PlaceHolder("PHOperatedBy", GetOperatedBy(flight)),
                        //locations (terminals)
                        new PlaceHolder("PHorgcityandcountry", "{0} ({1})", flight.Origin.CityName, flight.Origin.CountryName),
                        new PlaceHolder("PHOriginAirport", flight.Origin.Name),
                        new PlaceHolder("PHorgaptandterminal", "{0} {1}", flight.Origin.Name, flight.Legs.Count > 0 && flight.Legs.First().OriginTerminal != null ? $"(Terminal {flight.Legs.First().OriginTerminal})" : ""),
                        new PlaceHolder("PHDesCityAndCountry", "{0} ({1})", flight.Destination.CityName, flight.Destination.CountryName),
                        new PlaceHolder("PHDestinationAirport", flight.Destination.Name),
                        new PlaceHolder("PHDesAptAndTerminal", "{0} {1}", flight.Destination.Name, flight.Legs.Count > 0 && flight.Legs.Last().DestinationTerminal != null ? $"(Terminal {flight.Legs.Last().DestinationTerminal})" : ""),
                        new PlaceHolder("PHTravelClass", pnr.MySegmentInfos.Where(i => i.SegmentNumber == flight.SegmentNumber).Select(cab => cab.TravelClass).FirstOrDefault()),
                        new PlaceHolder("PHBookingClass", flight.BookingClass),
                        new PlaceHolder("PHNbrOfStops", flight.Legs.Count - 1 > 0 ? (flight.Legs.Count - 1).ToString() : "non-stop"),
                        new PlaceHolder("PHTransferPoints", GetTransferPoints(flight)),
                        new PlaceHolder("PHFlighTime", GetFlightDuration(flight)),
                        new PlaceHolder("PHSegmentStatus", StatusCodeText(flight.SegmentStatusCode)),
                        new PlaceHolder("PHAircraftType", GetAircraftType(flight)),
                        new PlaceHolder("PHSeatsAll", AllSeatsForSegment(pnr.BookingFile, flight.SegmentNumber, selectedPassenger)),
                        new PlaceHolder("PHDivSeatsAll", AllSeatsForSegmentDiv(pnr.BookingFile, flight.SegmentNumber, selectedPassenger)),
                        new PlaceHolder("PHSSRTKNE", SSRTKNEForSegment(pnr, flight.SegmentNumber, selectedPassenger)),
                        new PlaceHolder("PHDivSSRTKNE", SSRTKNEForSegmentDiv(pnr, flight.SegmentNumber, selectedPassenger)),
                        new PlaceHolder("PHSSRAll", AllSSRForSegment(pnr.BookingFile, flight.SegmentNumber, selectedPassenger)),
                        new PlaceHolder("PHDivSSRAll", AllSSRForSegmentDiv(pnr.BookingFile, flight.SegmentNumber, selectedPassenger)),

                        new PlaceHolder("PHBagInAir", string.Join("<br />", bagAllowances.Distinct().ToList())),
                        new PlaceHolder("PHDivBagInAir", bagContainerDiv),
                        new PlaceHolder("PHNoHeaderBagInAir", string.Join("<br />", bagAllowances.Distinct().ToList().Skip(1).ToList())),
                        new PlaceHolder("PHMeal", meal),
                        new PlaceHolder("PHTransferService", transferServicesHtml),
                        new PlaceHolder("PHDivTransferService", transferServicesDiv),
                        new PlaceHolder("PHBookingComDeepLinkBefore", bookingComDeepLinks.Item1),
                        new PlaceHolder("PHBookingComDeepLinkAfter", bookingComDeepLinks.Item2),
                        new PlaceHolder("PHCo2", co2),
                        new PlaceHolder("PHDistance", distance),

                        new PlaceHolder("PHPaxLoyaltyProgramFlightSpecific", GetFFList(pnr.BookingFile, selectedPassenger))
                        );
                }
            }
            catch (Exception err)
            {
                // The logger keeps the original exception; the rethrown one carries only the
                // message.
                PluginLogger.Instance.Error(err, "Error while mapping Air Segment section");
                throw new Exception("Error while mapping Air Segment section");
            }

            // Hotel rows come from two sources: hotel segments below and Other segments whose
            // subtype is HTL.
            Repeater repeaterHotels = itin.AddRepeater("repeaterHotel");
            foreach (var hotel in pnr.BookingFile.HotelSegments)
            {
                // fetching hotel address from the host

                var optionalHotelData = ParseHotelDetails(hotel.StartDateTime, hotel.PropertyNumber);
                // ParseHotelDetails returns an empty dictionary when the host reply is missing or
                // cannot be parsed; filling the four keys with empty strings keeps the indexers
                // below from throwing KeyNotFoundException.
                if (optionalHotelData.Count == 0)
                {
                    optionalHotelData = new Dictionary<String, String> { { "Address1", "" }, { "Address2", "" }, { "CheckInTime", "" }, { "CheckOutTime", "" } };
                }

                // Check-in and check-out times from the host are appended to the dates; the two
                // address lines are HTML-encoded and joined with a line break.
                repeaterHotels.AddItem(
                    new PlaceHolder("PHHotelCityAndName", "{0} {1}", hotel.PropertyName, hotel.PropertyLocation.CityName),
                    new PlaceHolder("PHCheckInDate", hotel.StartDateTime.ToString(dateFormat, CultureInfo.InvariantCulture) + " " + optionalHotelData["CheckInTime"]),
                    new PlaceHolder("PHNumberOfNights", hotel.NumberOfNights.ToString()),
                    new PlaceHolder("PHCheckOutDate", hotel.EndDateTime.ToString(dateFormat, CultureInfo.InvariantCulture) + " " + optionalHotelData["CheckOutTime"]),
                    new PlaceHolder("PHNumberOfPersons", hotel.NumberOfPersons.ToString()),
                    new PlaceHolder("PHHotelChain", hotel.Vendor.Description),
                    new PlaceHolder("PHNumberOfRooms", hotel.NumberOfRooms.ToString()),
                    new PlaceHolder("PHHotelStatus", StatusCodeText(hotel.StatusCode)),
                    new PlaceHolder("PHHotelRate", "{0} {1}", hotel.RateAmount.ToString(), hotel.RateAmountCurrency),
                    new PlaceHolder("PHHotelConfirmationNumber", hotel.ConfirmationNumber),
                    new PlaceHolder("PHRateCodeHotel", hotel.RateCode),
                    new PlaceHolder("PHHotelAddress", WebUtility.HtmlEncode(optionalHotelData["Address1"]) + "<br/>" + WebUtility.HtmlEncode(optionalHotelData["Address2"])),
                    new PlaceHolder("PHHotelCoordinates", "{0} / {1}", "Lat: " + hotel.PropertyLocation.Latitude.ToString(), "Long: " + hotel.PropertyLocation.Longitude.ToString()),
                    new PlaceHolder("PHHotelCity", hotel.PropertyLocation.CityName),
                    new PlaceHolder("PHHotelCountry", hotel.PropertyLocation.CountryName)
                );
            }

            // Other segments with subtype HTL are listed as hotels with the fields such a segment
            // has: city as name, description as address, a fixed rate text and an empty room
            // count.
            foreach (OtherSegment hotel in pnr.BookingFile.Segments.Where(s => s.SegmentType == SegmentType.Other))
            {
                if (hotel.SegmentSubtype != "HTL") continue; ;
                repeaterHotels.AddItem(
                    new PlaceHolder("PHHotelCityAndName", hotel.StartLocation.CityName),
                    new PlaceHolder("PHCheckInDate", hotel.StartDateTime.ToString(dateFormat, CultureInfo.InvariantCulture)),
                    new PlaceHolder("PHNumberOfNights", hotel.NumberOfNights.ToString()),
                    new PlaceHolder("PHCheckOutDate", hotel.EndDateTime.ToString(dateFormat, CultureInfo.InvariantCulture)),
                    new PlaceHolder("PHNumberOfPersons", hotel.NumberOfPersons.ToString()),
                    new PlaceHolder("PHNumberOfRooms", ""),
                    new PlaceHolder("PHHotelStatus", StatusCodeText(hotel.SegmentStatusCode)),
                    new PlaceHolder("PHHotelRate", "rate"),
                    new PlaceHolder("PHHotelAddress", hotel.Description),
                    new PlaceHolder("PHHotelCity", hotel.StartLocation.CityName),
                    new PlaceHolder("PHHotelCountry", hotel.StartLocation.CountryName)
                );
            }

            // One WCF channel is created for all car rows and used only for special equipment
            // descriptions; the factory is closed after the car loop.
            Repeater repeaterCars = itin.AddRepeater("repeaterCar");
            //adding service reference for keyword mapping
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            EndpointAddress endpointAddress = new EndpointAddress("https://itinerary-service.example/SYTAVEL_Service_II/SytavelService.svc");
            ChannelFactory<ISytavelService> channelFactory = new ChannelFactory<ISytavelService>(basicHttpBinding, endpointAddress);
            string token = "YOUR_SERVICE_TOKEN";
            ISytavelService proxy = null;
            proxy = channelFactory.CreateChannel();
            foreach (CarRentalSegment carSegment in pnr.BookingFile.CarRentalSegments)
            {
                // Optional data keyed by code: SQ gives the equipment key sent to the service, NL
                // and NF the driver's last and first name, VN and EV the voucher parts.
                Dictionary<string, string> carOptionalData = GetCarOptionalData(carSegment);

                // The voucher shows VN followed by ' - ' and then EV; a missing code contributes
                // an empty string. Pickup and drop-off addresses each send a terminal command
                // through GetCarRules.
                repeaterCars.AddItem(
                    new PlaceHolder("PHCarRentalCompany", carSegment.Vendor.Name),
                    new PlaceHolder("PHCarPickupDate", carSegment.StartDateTime.ToString(dateFormat, CultureInfo.InvariantCulture)),
                    new PlaceHolder("PHCarPickupTime", carSegment.StartDateTime.ToString("HH:mm")),
                    new PlaceHolder("PHCarDropoffDate", carSegment.EndDateTime.ToString(dateFormat, CultureInfo.InvariantCulture)),
                    new PlaceHolder("PHCarDropoffTime", carSegment.EndDateTime.ToString("HH:mm")),
                    new PlaceHolder("PHCarVendorShortName", carSegment.Vendor.ShortName),
                    new PlaceHolder("PHNumberOfCars", carSegment.SegmentNumberOfCars.ToString()),
                    new PlaceHolder("PHCarRate", GetCarRate(carSegment)),
                    new PlaceHolder("PHApproxTotal", GetCarApproxTotal(carSegment)),
                    new PlaceHolder("PHCarStatus", StatusCodeText(carSegment.SegmentStatus)),
                    new PlaceHolder("PHExtraMileageRate", carSegment.RateTotal.ExtraMileageRate.ToString()),
                    new PlaceHolder("PHCarReference", carSegment.ConfirmationNumber),
                    new PlaceHolder("PHRateCodeCar", carSegment.RateCode),
                    new PlaceHolder("PHCarType", carSegment.CarType.Description),
                    new PlaceHolder("PHSpecialEquipment", carOptionalData.TryGetValue("SQ", out string seqKey) ? proxy.GetCarSpecialEquipmentDescription(seqKey, token) : ""),
                    new PlaceHolder("PHDriverName", "{0} {1}", carOptionalData.TryGetValue("NL", out string nlValue) ? nlValue : "", carOptionalData.TryGetValue("NF", out string nfValue) ? nfValue : ""),
                    new PlaceHolder("PHVoucherNumber", "{0} {1}", carOptionalData.TryGetValue("VN", out string vnValue) ? vnValue + " - " : "", carOptionalData.TryGetValue("EV", out string evValue) ? evValue : ""),
                    new PlaceHolder("PHCarPickupAddress", GetCarLocation(carSegment, "pickup")),
                    new PlaceHolder("PHCarDropoffAddress", GetCarLocation(carSegment, "dropoff")),
                    new PlaceHolder("PHCarPickUpCoordinates", "{0} / {1}", "Lat: " + carSegment.Location.Latitude.ToString(), "Long: " + carSegment.Location.Longitude.ToString())
                );
            }
            channelFactory.Close();
            // One fare row per applicable filed fare; GetCompleteFareInfo returns an empty
            // dictionary when the selected passenger is not on the fare, and the Count check skips
            // those.
            Repeater repeaterFares = itin.AddRepeater("repeaterFare");

            foreach (AirFiledFareQuote fareQuote in pnr.BookingFile.FiledFares)
            {
                foreach (AirFiledFare fare in fareQuote.Fares)
                {
                    Dictionary<string, string> completeFare = GetCompleteFareInfo(fare, selectedPassenger);
                    if (completeFare.Count > 0)
                    {
                        repeaterFares.AddItem(
                            new PlaceHolder("PHPaxFromFare", completeFare["passengers"]),
                            new PlaceHolder("PHPapType", completeFare["paptype"]),
                            new PlaceHolder("PHTotalPrice", completeFare["totalprice"]),
                            new PlaceHolder("PHFarePrice", completeFare["fareprice"]),
                            new PlaceHolder("PHEquivalentFare", completeFare["equivfare"]),
                            new PlaceHolder("PHTaxes", completeFare["taxes"]),
                            new PlaceHolder("PHFareCalculation", completeFare["farecalc"])
                        );
                    }
                }
            }

            try
            {
                // A failure reading either configuration URL is replaced by an exception whose
                // message asks the user to check the settings.
                itin.AddPlaceholder("PHUrlHeader", PluginConfiguration.Instance.UrlHeader);
                itin.AddPlaceholder("PHUrlFooter", PluginConfiguration.Instance.UrlFooter);
            }
            catch
            {
                throw new Exception("Header and/or footer image cannot be accessed. Please check the url in settings (top-right corner).");
            }

            // Two agency names read from the template get a fixed bilingual title; all others use
            // localized resource strings. In both cases the ticket title is chosen when the
            // booking has ticket numbers.
            if (agencyName == "SA" || agencyName == "Dorvozo")
            {
                itin.AddPlaceholder("PHTitle", pnr.BookingFile.TicketNumbersExists ? "ELECTRONIC TICKET / ELEKTRONICKA LETENKA" : "ITINERARY / ITINERAR");
            }
            else
            {
                itin.AddPlaceholder("PHTitle", pnr.BookingFile.TicketNumbersExists ? Resources.ITINERARY_TITLE_ET : Resources.ITINERARY_TITLE_ITIN);
            }
            itin.AddPlaceholder("PHRecLoc", pnr.BookingFile.RecordLocator);
            // Carrier locators are formatted by GetVendorRecLoc; the owning agency name fills the
            // consultant placeholder.
            itin.AddPlaceholder("PHVendorRecLoc", GetVendorRecLoc(pnr.BookingFile));
            itin.AddPlaceholder("PHConsultantName", pnr.BookingFile.OwningAgencyName);
            // ItinRemarksAll gives null when the booking has no remarks, so the placeholder then
            // receives null rather than an empty string.
            itin.AddPlaceholder("PHitineraryRemarks", ItinRemarksAll(pnr.BookingFile));

            // Earliest issue date over every active ticket. With no tickets FirstOrDefault returns
            // DateTime.MinValue, which the check below treats as no date and leaves the
            // placeholder empty.
            DateTime firstDateOfIssueDate = pnr.PassengerTicketInfo.SelectMany(passenger => passenger.ActiveTickets)
                .Where(ticket => ticket.TktIssuedOn is DateTime ? true : true)
                .Select(ticket => ticket.TktIssuedOn)
                .OrderBy(date => date)
                .FirstOrDefault();

            string formattedFirstTktIssueDate = "";

            if (!firstDateOfIssueDate.Equals(DateTime.MinValue))
            {
                DateTime issueDate = pnr.PassengerTicketInfo.SelectMany(passenger => passenger.ActiveTickets)
                .Where(ticket => ticket.TktIssuedOn is DateTime ? true : true)
                .Select(ticket => ticket.TktIssuedOn)
                .OrderBy(date => date)
                .FirstOrDefault();
                // Formatted with the configured dateFormat and invariant culture, like the other
                // dates in the itinerary.
                formattedFirstTktIssueDate = issueDate.ToString(dateFormat, CultureInfo.InvariantCulture);
            }

            itin.AddPlaceholder("PHFirstDateOfIssue", formattedFirstTktIssueDate);

            // ViewTrip link
            if (pnr.BookingFile.Passengers.Count != 0)
            {
                // The query carries the record locator and the first passenger's last name, with =
                // and & written as the HTML entities &#61; and &#38; because the value is placed
                // into markup. Without passengers a bare link is used.
                itin.AddPlaceholder("PHViewTripLink", "https://viewtrip.travelport.com/#!/itinerary?loc&#61;" + pnr.BookingFile.RecordLocator + "&#38;lName&#61;" + pnr.BookingFile.Passengers[0].LastName);
            }
            else
            {
                itin.AddPlaceholder("PHViewTripLink", "https://viewtrip.travelport.com");
            }

            // Trawys link only if available
            if (pnr.TrawysData.IsTrawysEligible) itin.AddPlaceholder("PHTrawysLink", BuildHtmlOfTrawysSection(pnr));
            else itin.AddPlaceholder("PHTrawysLink", "");

            // CO2 Total
            itin.AddPlaceholder("PHCo2Total", co2Total.ToString() + " kg");
            // The offset link is added only when the feature is on and the parsed CO2 values sum
            // to non-zero; otherwise PHCO2OffsetLink is not set at all.
            if (UserProfile.FeatureAllowed("co2-offset"))
            {
                if (co2Total != 0)
                {
                    IFormatProvider culture = new CultureInfo("en-US");

                    // The link takes tonnes: 1250.5 kg becomes 1.2505, written with en-US so the
                    // decimal separator is a dot.
                    decimal co2TotalTons = co2Total / new decimal(1000);
                    string co2TotalStr = co2TotalTons.ToString(culture);
                    co2Link = @"https://sustainabletravel.org/our-work/carbon-offsets/calculate-footprint/offset-by-amount?source=travelport&amp;source-client=travel-agency-x&amp;carbon=" + co2TotalStr;
                    itin.AddPlaceholder("PHCO2OffsetLink", co2Link);
                }
            }
        }

        //GETTING AGENCY NAME FROM TEMPLATE FILE
        private static string GetAgencyName()
        {
            // Reads the element with id sectionAgencyName from the active template file. Any
            // failure, such as a missing element or an unreadable file, yields an empty name, and
            // Map then uses the resource titles.
            string agencyName;
            try
            {
                string file = PluginTemplatesHelper.GetTemplateFile();
                XDocument doc = XDocument.Load(file);
                XElement agencyNameElement = doc.GetElementById("sectionAgencyName");
                agencyName = agencyNameElement.Value;
            }
            catch
            {
                agencyName = "";
            }
            return agencyName;
        }

        /// <summary>
        /// Builds the carrier locator text. A single locator is returned bare. Otherwise each
        /// vendor code maps to its first locator, and only carriers with segments ending today or
        /// later are listed as LOCATOR(CODE). Example: locators L1 for 1A and L2 for XX, current
        /// carriers XX and YY: XX gives L2(XX); 1A is not flown but YY has no locator, so L1 is
        /// appended bare, giving L2(XX) / L1.
        /// </summary>
        private static string GetVendorRecLoc(BookingFile bf)
        {
            string vendorRecLoc;
            // With no locators at all the else branch runs on an empty map and returns an empty
            // string.
            if (bf.VendorLocators.Count == 1)
                vendorRecLoc = bf.VendorLocators.First().RecordLocator;
            else
            {
                List<string> vendorLocators = new List<string>();
                Dictionary<string, string> map = new Dictionary<string, string>();

                foreach (BookingFileVendorLocator bookingFileVendorLocator in bf.VendorLocators)
                {
                    // JQ is replaced by GK in the key, so a JQ locator is listed under GK; the
                    // first locator per key wins.
                    String key = bookingFileVendorLocator.Vendor.Code.Replace("JQ", "GK"); // JQ to GK check for jetstar and scoot
                    if (!map.ContainsKey(key))
                    {
                        map.Add(key, bookingFileVendorLocator.RecordLocator);
                    }
                }

                // Deferred LINQ query, evaluated again at each use below; it compares EndDateTime
                // dates with today.
                var itinAirlinesLate = bf.AirSegments.Where(s => s.EndDateTime.Date >= DateTime.Today.Date)
                    .Select(s => s.Carrier.Code);
                var availableAirlines = map.Keys;
                // missingAirlines holds locator keys with no current flight; otherAirlines holds
                // current carriers without a locator.
                var missingAirlines = availableAirlines.Except(itinAirlinesLate);
                var otherAirlines = itinAirlinesLate.Except(availableAirlines);

                foreach (string key in availableAirlines)
                {
                    if (itinAirlinesLate.Contains(key))
                    {
                        vendorLocators.Add(map[key] + "(" + key + ")");
                    }
                }

                // The 1A locator is appended bare only when 1A itself is not flown and at least
                // one flown carrier lacks its own locator.
                if (missingAirlines.Contains("1A") && otherAirlines.Any())
                {
                    vendorLocators.Add(map["1A"]);
                }

                // Distinct drops repeated entries before joining with ' / '.
                vendorRecLoc = string.Join(" / ", vendorLocators.Distinct());
            }
            return vendorRecLoc;
        }

        /// <summary>
        /// Returns hotel search links as (before, after) for one flight, both empty when no
        /// affiliate id is configured or the booking already has hotel segments. Positions come
        /// from the full AirSegments list, including flights Map skips as past. The first segment
        /// gets a before link, the last gets an after link unless its destination is PRG or VIE,
        /// and a middle segment gets an after link when it has no connection or its connection
        /// leaves on another date.
        /// </summary>
        private static Tuple<string, string> GetBookingComDeepLinks(BookingFile pnr, AirSegment flight)
        {
            if (PluginConfiguration.Instance.BookingComAid == "") return Tuple.Create("", "");
            if (pnr.HotelSegments.Count != 0) return Tuple.Create("", ""); // Skip links in case the recommendation is present

            Tuple<string, string> bookingComDeepLinks = null;
            int airSegmentPosition = pnr.AirSegments.IndexOf(flight);
            //Get deep link before departure
            string linkBefore = "";
            string linkAfter = "";
            BookingComDeepLink bookingComDeepLink = new BookingComDeepLink
            {
                BookingComUrl = PluginConfiguration.Instance.BookingComUrl,
                BookingComAid = PluginConfiguration.Instance.BookingComAid,
                BookingComLang = PluginConfiguration.Instance.BookingComLang,
                BookingComCurrency = PluginConfiguration.Instance.BookingComCurrency
            };

            // Example: departure on 10 May gives check-in 9 May and check-out 10 May, searched
            // around the origin airport. A one-flight trip passes both this test and the
            // last-segment test and gets both links.
            if (airSegmentPosition == 0)        //It's the first segment of the trip, create departure deep link
            {
                bookingComDeepLink.CheckInDate = flight.StartDateTime.AddDays(-1);
                bookingComDeepLink.CheckOutDate = flight.StartDateTime;
                bookingComDeepLink.IataDestinationCode = flight.Origin.Code;
                bookingComDeepLink.SearchAroundAirportOnly = true;
                bookingComDeepLink.DestinationNameOrg = flight.Origin.Name;
                linkBefore = bookingComDeepLink.GetLinkBeforeDeparture();
            }
            // The last segment returns from this branch; every other segment returns from the else
            // branch.
            if (airSegmentPosition == pnr.AirSegments.Count - 1)    //It's the last segment of the trip, create arrival deep link
            {
                // One night after arrival: arriving 12 May gives check-in 12 May and check-out 13
                // May, searched by destination city rather than only around the airport.
                if (flight.Destination.Code != "PRG" && flight.Destination.Code != "VIE")
                {
                    bookingComDeepLink.CheckInDate = flight.EndDateTime;
                    bookingComDeepLink.CheckOutDate = flight.EndDateTime.AddDays(1);
                    bookingComDeepLink.IataDestinationCode = flight.Destination.Code;
                    bookingComDeepLink.SearchAroundAirportOnly = false;
                    bookingComDeepLink.DestinationNameDes = flight.Destination.CityName;
                    linkAfter = bookingComDeepLink.GetLinkAfterArrival();
                }
                bookingComDeepLinks = Tuple.Create(linkBefore, linkAfter);
                return bookingComDeepLinks;
            }
            else
            {
                //It's a connection between 2 flights, create departure deep link if the connection includes day change
                if (flight.ConnectingToSegment != null && flight.ConnectingToSegment.StartDateTime.Date != flight.EndDateTime.Date
                    || flight.ConnectingToSegment == null)
                {
                    // The stay runs from this arrival to the next segment's departure; the search
                    // is limited to the airport when a connecting segment exists and widened to
                    // the city otherwise.
                    AirSegment nextSegment = pnr.AirSegments[airSegmentPosition + 1];
                    bookingComDeepLink.CheckInDate = flight.EndDateTime;
                    bookingComDeepLink.CheckOutDate = nextSegment.StartDateTime;
                    bookingComDeepLink.IataDestinationCode = flight.Destination.Code;
                    bookingComDeepLink.SearchAroundAirportOnly = flight.ConnectingToSegment != null;
                    bookingComDeepLink.DestinationNameDes = flight.Destination.CityName;
                    linkAfter = bookingComDeepLink.GetLinkAfterArrival();
                }
                bookingComDeepLinks = Tuple.Create(linkBefore, linkAfter);
                return bookingComDeepLinks;
            }
        }

        /// <summary>
        /// Wraps the eligible link in a one-cell table. The label comes from configuration only
        /// with the trip-manager-branding feature; otherwise a fixed English label is used.
        /// </summary>
        private static string BuildHtmlOfTrawysSection(EnlargedBookingFile pnr)
        {

            // An extra s=itin parameter is appended with the & already written as &amp; for the
            // HTML output.
            string URL = pnr.TrawysData.TrawysLink + "&amp;s=itin";
            string trawysLabel = UserProfile.FeatureAllowed("trip-manager-branding") ? PluginConfiguration.Instance.TrawysLabel : "Order additional services";

            string result = "<table>\n<tr>\n<td>\n<a href = '" + URL + "'>" + trawysLabel + "</a>\n</td></tr></table>";



            return result;
        }


        //Returns tuple of Type(eg."Hotel") and status code for each segment of interested.
        private static Tuple<string, string> GetSurSegments(BookingFile pnr, AirSegment flight)
        {
            foreach (Segment s in pnr.Segments)
            {
                Type type = s.GetType();
            }
           
            Tuple<string, string> surSegments = null;
            return surSegments;
        }

        /// <summary>
        /// Builds display strings for one filed fare. With no selected passenger all fare
        /// passengers are listed; with one, the fare is used only when that passenger is on it, and
        /// otherwise an empty dictionary is returned. Keys are passengers, paptype, totalprice,
        /// fareprice, equivfare, taxes and farecalc, all read by Map's fare rows.
        /// </summary>
        private static Dictionary<string, string> GetCompleteFareInfo(AirFiledFare fare, object selectedPassenger = null)
        {
            // If passenger is selected build fare of on the selected passengers
            Dictionary<string, string> fareInfo = new Dictionary<string, string>();
            string taxCode = "";
            string fareConstr = "";
            if (selectedPassenger == null || (selectedPassenger != null && fare.Passengers.Contains(selectedPassenger)))
            {
                foreach (AirTax tax in fare.Taxes)
                {
                    // Each tax adds a space, its code and amount, and the tax currency closes the
                    // list. Example: taxes XT 12.5 and YQ 30 in EUR give ' XT12.5 YQ30 EUR'.
                    taxCode = taxCode + " " + tax.Code + tax.Amount.ToString();
                }

                taxCode = taxCode + " " + fare.TaxCurrency;

                fareConstr = fareConstr + " " + fare.FareConstruction;

                if (selectedPassenger != null)
                {
                    Person passenger = fare.Passengers.FirstOrDefault(p => p.Equals(selectedPassenger));
                    if (passenger != null)
                    {
                        // Names are written LAST/FIRST; with a selection only that passenger is
                        // named, e.g. DOE/JOHNMR.
                        fareInfo.Add("passengers", passenger.LastName + "/" + passenger.FirstName);
                    }
                }
                else
                {
                    fareInfo.Add("passengers", string.Join(", ", fare.Passengers.Select(p => p.LastName + "/" + p.FirstName).ToArray()));
                }

                // The passenger type shown is that of the fare's first passenger, whichever
                // passenger is selected.
                fareInfo.Add("paptype", fare.Passengers[0].PassengerType.ToString());
                fareInfo.Add("totalprice", fare.TotalAmount.ToString() + " " + fare.TotalAmountCurrency);
                // When base and total share a currency the base amount is shown; otherwise the
                // equivalent amount with its currency.
                fareInfo.Add("fareprice", fare.BaseAmountCurrency == fare.TotalAmountCurrency ? fare.BaseAmount.ToString() + " " + fare.BaseAmountCurrency : fare.EquivalentAmount.ToString() + " " + fare.EquivalentAmountCurrency);
                fareInfo.Add("equivfare", fare.EquivalentAmount.ToString() + " " + fare.EquivalentAmountCurrency);
                fareInfo.Add("taxes", taxCode);
                fareInfo.Add("farecalc", fareConstr);
            }
            return fareInfo;
        }

        private static string GetOperatedBy(AirSegment flight)
        {
            // Preference order: operating flight name, then operating carrier name, then marketing
            // carrier name; the result goes through UppercaseWords.
            string opBy = flight.OperatingFlightName ?? (flight.OperatedBy?.Name ?? flight.Carrier.Name);
            opBy = Common.Helper.UppercaseWords(opBy);
            return opBy;
        }

        private static string GetAircraftType(AirSegment flight)
        {
            // The first leg's equipment name describes the whole segment; with no legs the text
            // not available is shown.
            string aircraft = "not available";
            if (flight.Legs.Any())
            {
                aircraft = flight.Legs.First().Equipment.Name;
            }

            return aircraft;
        }

        private static string GetFlightDuration(AirSegment segment)
        {
            // Adds up leg flight durations and formats hours and minutes. Example: legs of 2:10
            // and 1:35 give 225 minutes, shown as 03:45.
            double totalMinutes = 0;

            foreach (AirSegmentLeg leg in segment.Legs)
            {
                totalMinutes += leg.FlightDuration.TotalMinutes;
            }

            var t = TimeSpan.FromMinutes(totalMinutes);
            string duration = t.ToString(@"hh\:mm");

            return duration;
        }

        // TicketingStatus for Air Segment
        public static string StatusCodeText(String statusCode)
        {
            // Maps a status code to the text shown for flights, hotels, cars, SSRs and transfers.
            // Every listed code other than RR and HL reads Confirmed; any other code, including
            // null, falls to Unconfirmed.
            switch (statusCode)
            {
                case "HK": return "Confirmed"; //Agreed (ok to send email?)
                case "RR": return "Reconfirmed"; //Reconfirmed
                case "KK": return "Confirmed"; //Agreed (ok to send email?)
                case "TK": return "Confirmed"; //Flight re-timed
                case "AK": return "Confirmed"; //Agreed (ok to send email?)
                case "MK": return "Confirmed"; //Agreed (ok to send email?)
                case "KD": return "Confirmed"; //Agreed (ok to send email?)
                case "HI": return "Confirmed"; //Available
                case "HD": return "Confirmed"; //Available
                case "ZK": return "Confirmed";//Agreed (ok to send email?)
                case "YK": return "Confirmed"; //Available, agreed (ok to send email?)
                case "HL": return "Waitlisted"; //Waitlisted
                default: return "Unconfirmed";
            }
        }

        //Load valid FF carriers and numbers
        public static string GetFFList(BookingFile pnr, Person passenger = null)
        {
            // FF might be defined for other airline that are not in itin. In that case take the FF from pnr for that airline

            // get all AirLineCodes in the segment
            List<string> airlineCodesInItin = pnr.AirSegments.Select(s => s.Carrier.Code).Distinct().ToList();

            // if we have passenger then filter FF Cards for just selected pax otherwise take all
            String FFCarrierNumber = "";
            // Lists frequent flyer cards as ' CODE:NUMBER ' pieces. Cards for carriers flown in
            // the booking come first; cards for other carriers are appended only when some flown
            // carrier has no card. Example: carriers XX and YY with cards XX:1 and ZZ:2 give '
            // XX:1  ZZ:2 '. Without a passenger every passenger's cards are concatenated in
            // booking order.
            if (passenger != null)
            {
                var ffCards = passenger.FrequentFlyerCards.ToList();
                var ffCardsForAirlinesInItin = ffCards.Where(ff => airlineCodesInItin.Contains(ff.Airline.Code)).ToList();
                var ffCardsForAirlinesNotInItin = ffCards.Except(ffCardsForAirlinesInItin).ToList();
                var usedAirlines = ffCardsForAirlinesInItin.Select(f => f.Airline.Code).ToList();
                var airlinesWithMissingFFCards = airlineCodesInItin.Where(a => !usedAirlines.Contains(a)).ToList();
                if (ffCardsForAirlinesNotInItin.Count > 0 && airlinesWithMissingFFCards.Count > 0)
                {
                    ffCardsForAirlinesInItin.AddRange(ffCardsForAirlinesNotInItin);
                }

                foreach (var ffCard in ffCardsForAirlinesInItin)
                {
                    FFCarrierNumber = FFCarrierNumber + " " + ffCard.Airline.Code + ":" + ffCard.Number + " ";
                }
            }
            else
            {
                foreach (Person p in pnr.Passengers)
                {
                    var ffCards = p.FrequentFlyerCards.ToList();
                    var ffCardsForAirlinesInItin = ffCards.Where(ff => airlineCodesInItin.Contains(ff.Airline.Code)).ToList();
                    var ffCardsForAirlinesNotInItin = ffCards.Except(ffCardsForAirlinesInItin).ToList();
                    var usedAirlines = ffCardsForAirlinesInItin.Select(f => f.Airline.Code).ToList();
                    var airlinesWithMissingFFCards = airlineCodesInItin.Where(a => !usedAirlines.Contains(a)).ToList();
                    if (ffCardsForAirlinesNotInItin.Count > 0 && airlinesWithMissingFFCards.Count > 0)
                    {
                        ffCardsForAirlinesInItin.AddRange(ffCardsForAirlinesNotInItin);
                    }

                    foreach (var ffCard in ffCardsForAirlinesInItin)
                    {
                        FFCarrierNumber = FFCarrierNumber + " " + ffCard.Airline.Code + ":" + ffCard.Number + " ";
                    }
                }
            }
            return FFCarrierNumber;
        }

        /// <summary>
        /// Inserts a space before a title glued to the end of a first name, chosen by its last two
        /// letters. Example: JOHNMR becomes JOHN MR, JANEMRS becomes JANE MRS, PETERMSTR becomes
        /// PETER MSTR and ANNAMISS becomes ANNA MISS. Names with no known ending are returned
        /// unchanged.
        /// </summary>
        public static string PapFirstNameWithSpace(string PapFirstName)
        {
            string suffix;
            try
            {
                // For a name shorter than two characters, or null, Substring throws and the whole
                // name becomes the suffix, which matches no case and is returned as it is.
                suffix = PapFirstName.Substring(PapFirstName.Length - 2);
            }
            catch
            {
                suffix = PapFirstName;
            }

            switch (suffix)
            {
                case "MR":
                    return PapFirstName.Substring(0, PapFirstName.Length - 2) + " " + PapFirstName.Substring(PapFirstName.Length - 2);
                case "MS":
                    return PapFirstName.Substring(0, PapFirstName.Length - 2) + " " + PapFirstName.Substring(PapFirstName.Length - 2);
                case "DR":
                    return PapFirstName.Substring(0, PapFirstName.Length - 2) + " " + PapFirstName.Substring(PapFirstName.Length - 2);
                case "SR":
                    return PapFirstName.Substring(0, PapFirstName.Length - 2) + " " + PapFirstName.Substring(PapFirstName.Length - 2);
                case "JR":
                    return PapFirstName.Substring(0, PapFirstName.Length - 2) + " " + PapFirstName.Substring(PapFirstName.Length - 2);
                // RS splits off three characters, so the ending MRS is kept whole.
                case "RS":
                    return PapFirstName.Substring(0, PapFirstName.Length - 3) + " " + PapFirstName.Substring(PapFirstName.Length - 3);
                // TR splits off four characters, so the ending MSTR is kept whole.
                case "TR":
                    return PapFirstName.Substring(0, PapFirstName.Length - 4) + " " + PapFirstName.Substring(PapFirstName.Length - 4);
                // SS splits off four characters when the name ends in MISS and three otherwise.
                case "SS":
                    if ((PapFirstName.Length >= 4 ? PapFirstName.Substring(PapFirstName.Length - 4, 4) : PapFirstName) == "MISS")
                    {
                        return PapFirstName.Substring(0, PapFirstName.Length - 4) + " " + PapFirstName.Substring(PapFirstName.Length - 4);
                    }
                    return PapFirstName.Substring(0, PapFirstName.Length - 3) + " " + PapFirstName.Substring(PapFirstName.Length - 3);
                default:
                    return PapFirstName;
            }
        }

        /// <summary>
        /// Builds table rows of seats for one segment: a header row, then one row per allocation
        /// that is not HX and belongs to the selected passenger, or to anyone when none is
        /// selected. Returns null when the booking has no seats or none match. Example: row 12 with
        /// seat code C for DOE and JOHNMR shows 12C and DOE/JOHN MR.
        /// </summary>
        public static string AllSeatsForSegment(BookingFile pnr, int SegmentNbr, object selectedPassenger = null)
        {
            String seats = null;
            bool hasHeader = false;
            if (pnr.SeatCount == 0)
            {
                return seats;
            }
            foreach (SeatAllocation seat in pnr.SeatAllocations)
            {
                if (seat.Segment.SegmentNumber == SegmentNbr && seat.StatusCode != "HX" && (seat.Passenger.Equals(selectedPassenger) || selectedPassenger == null))
                {
                    if (!hasHeader)
                    {
                        seats = "<tr><td>" + Resources.SEAT + "</td><td>" + Resources.PASSENGER + "</td></tr>";
                        hasHeader = true;
                    }
                    seats = seats + "<tr><td class='tluste'>" + seat.RowNumber.ToString() + WebUtility.HtmlEncode(seat.SeatCode) + "</td><td>" + WebUtility.HtmlEncode(seat.Passenger.LastName) + "/" + WebUtility.HtmlEncode(PapFirstNameWithSpace(seat.Passenger.FirstName)) + "</td></tr>";
                }
            }
            return seats;
        }

        /// <summary>
        /// Div form of the same list. Returns null when the booking has no seats; when seats exist
        /// but none match, the wrapper div is still returned without header or rows.
        /// </summary>
        public static string AllSeatsForSegmentDiv(BookingFile pnr, int SegmentNbr, object selectedPassenger = null)
        {
            String seats = null;
            bool hasHeader = false;
            if (pnr.SeatCount == 0)
            {
                return seats;
            }
            StringBuilder seatsTable = new StringBuilder();
            seatsTable.AppendLine("<!--PHSeatsAllDiv new-->");
            seatsTable.AppendLine("<div class=\"sectionSeating\" id=\"sectionSeating\">");

            foreach (SeatAllocation seat in pnr.SeatAllocations)
            {
                if (seat.Segment.SegmentNumber == SegmentNbr && seat.StatusCode != "HX" && (seat.Passenger.Equals(selectedPassenger) || selectedPassenger == null))
                {
                    if (!hasHeader)
                    {
                        seatsTable.AppendLine("  <div class=\"seating-header\">");
                        seatsTable.AppendLine("    <div class=\"seating-seat\">SEAT</div>");
                        seatsTable.AppendLine("    <div class=\"seating-passenger\">PASSENGER</div>");
                        seatsTable.AppendLine("  </div>");
                        hasHeader = true;
                    }
                    seatsTable.AppendLine("  <div class=\"seating-row\">");
                    seatsTable.AppendLine("    <div class=\"seating-seat bold\">" + seat.RowNumber.ToString() + WebUtility.HtmlEncode(seat.SeatCode) + "</div>");
                    seatsTable.AppendLine("    <div class=\"seating-passenger\">" + WebUtility.HtmlEncode(seat.Passenger.LastName) + "/" + WebUtility.HtmlEncode(PapFirstNameWithSpace(seat.Passenger.FirstName)) + "</div>");
                    seatsTable.AppendLine("  </div>");
                }
            }
            seatsTable.AppendLine("</div>");
            seats = seatsTable.ToString();
            return seats;
        }

        /// <summary>
        /// Lists TKNE SSRs of one segment as ticket and coupon, issue date and passenger. The issue
        /// date comes from an active ticket whose number matches, or, while none matches, from the
        /// fare quote date of a ticket segment with the same origin and destination. Returns null
        /// with no SSRs or no match, and an empty string on any exception.
        /// </summary>
        public static string SSRTKNEForSegment(EnlargedBookingFile pnr, int SegmentNbr, object selectedPassenger = null)
        {
            String SSRTKNE = null;
            // Parsing 01/01/0001 yields DateTime.MinValue in either day/month order; it marks that
            // no ticket has matched yet.
            DateTime matchingTktIssuedOnDate = DateTime.Parse("01/01/0001");                    // for cases with AA low fare finder, non-ETS etix no match for segments 
            String matchingTktIssueDate = "";
            bool hasHeader = false;
            if (pnr.BookingFile.ProgrammaticSsrs.Count == 0)
            {
                return SSRTKNE;
            }
            try
            {
                foreach (BookingFileProgrammaticSsr ssr in pnr.BookingFile.ProgrammaticSsrs)
                {
                    // Only the first passenger of each SSR is compared with the selection.
                    if (ssr.Segment.SegmentNumber == SegmentNbr && ssr.Code == "TKNE" && (ssr.Passengers[0].Equals(selectedPassenger) || selectedPassenger == null))
                    {
                        if (!hasHeader)
                        {
                            SSRTKNE = "<tr class='tluste'><td>" + Resources.TICKET_AND_COUPON_NBR + "</td><td>" + Resources.TICKET_ISSUE_DATE + "</td><td>" + Resources.PASSENGER + "</td></tr>";
                            hasHeader = true;
                        }
                        // Example: text 1112223334445C1 gives ticket 1112223334445 and coupon 1;
                        // the character at index 13 is skipped. Text shorter than 15 characters
                        // throws, and the catch empties the whole result.
                        string ETSNbr = ssr.Text.Substring(0, 13);
                        string ETSCoupon = ssr.Text.Substring(14, 1);
                        matchingTktIssuedOnDate = DateTime.Parse("01/01/0001");
                        matchingTktIssueDate = "";
                        // Every active ticket of every passenger is scanned, not only the SSR
                        // passenger's; the marker and date are reset per SSR so one SSR's match
                        // does not carry over to the next.
                        foreach (var passenger in pnr.PassengerTicketInfo)
                        {
                            foreach (var tkt in passenger.ActiveTickets)
                            {
                                if (tkt.ActiveTicketNumber == null)
                                {
                                    matchingTktIssueDate = "";
                                }
                                else
                                {
                                    if (tkt.ActiveTicketNumber.Length > 13)
                                    {
                                        // A number longer than 13 characters also matches when its
                                        // first 10 characters followed by its characters 14 to 16
                                        // equal the SSR ticket number.
                                        if (tkt.ActiveTicketNumber.Substring(0, 13) == ETSNbr || tkt.ActiveTicketNumber.Substring(0, 10) + tkt.ActiveTicketNumber.Substring(14, 3) == ETSNbr)     // matching bfTicketNbr.substr(0,10).substr(-3) == smsEtkt
                                        {
                                            matchingTktIssuedOnDate = tkt.TktIssuedOn;
                                            matchingTktIssueDate = tkt.TktIssuedOn.ToString(dateFormat, CultureInfo.InvariantCulture);
                                        }
                                    }

                                    else if (tkt.ActiveTicketNumber.Substring(0, 13) == ETSNbr)
                                    {
                                        matchingTktIssuedOnDate = tkt.TktIssuedOn;
                                        matchingTktIssueDate = tkt.TktIssuedOn.ToString(dateFormat, CultureInfo.InvariantCulture);
                                    }

                                    // reset issueondate if ETSNbr match not found (AA low fare finder, non-ETS etix no match for segments)
                                    if (DateTime.Compare(matchingTktIssuedOnDate, DateTime.Parse("01/01/0001")) == 0)
                                    {
                                        // While no ticket has matched, each scanned ticket
                                        // overwrites the date with its fare quote date for a
                                        // segment with the same origin and destination, or empty
                                        // when it has none, so the last ticket scanned decides.
                                        matchingTktIssueDate = tkt.TktSegments.FirstOrDefault(s => s.Org == ssr.Segment.Origin.Code && s.Des == ssr.Segment.Destination.Code)?.FareQuotedOn.ToString(dateFormat, CultureInfo.InvariantCulture) ?? "";
                                    }
                                }
                            }
                        }

                        // The passenger cell holds the first SSR passenger's ToString,
                        // HTML-encoded; a null first passenger gives an empty cell.
                        SSRTKNE = SSRTKNE + "<tr><td>" + WebUtility.HtmlEncode(ETSNbr) + " / " + WebUtility.HtmlEncode(ETSCoupon) + "</td><td>" + matchingTktIssueDate + "</td><td>" + WebUtility.HtmlEncode(ssr.Passengers[0]?.ToString()) + "</td></tr>";
                    }
                }
                return SSRTKNE;
            }
            catch
            {
                // Any parsing or lookup failure drops the whole ticket table for the segment, not
                // just one row.
                return string.Empty;
            }
        }

        /// <summary>
        /// Div form of SSRTKNEForSegment with the same matching. It returns an empty string rather
        /// than null when there are no SSRs, and when SSRs exist but none match it still returns
        /// the empty container div.
        /// </summary>
        public static string SSRTKNEForSegmentDiv(EnlargedBookingFile pnr, int SegmentNbr, object selectedPassenger = null)
        {
            StringBuilder ssrtkneTable = new StringBuilder();
            DateTime matchingTktIssuedOnDate = DateTime.Parse("01/01/0001");                    // for cases with AA low fare finder, non-ETS etix no match for segments 
            String matchingTktIssueDate = "";
            bool hasHeader = false;
            if (pnr.BookingFile.ProgrammaticSsrs.Count == 0)
            {
                return string.Empty;
            }
            try
            {
                ssrtkneTable.AppendLine("<div class=\"ssrtkne-container\">");
                foreach (BookingFileProgrammaticSsr ssr in pnr.BookingFile.ProgrammaticSsrs)
                {
                    if (ssr.Segment.SegmentNumber == SegmentNbr && ssr.Code == "TKNE" && (ssr.Passengers[0].Equals(selectedPassenger) || selectedPassenger == null))
                    {
                        if (!hasHeader)
                        {
                            ssrtkneTable.AppendLine("  <div class=\"ssrtkne-header\">");
                            ssrtkneTable.AppendLine("    <div class=\"ssrtkne-number\">" + Resources.TICKET_AND_COUPON_NBR + "</div>");
                            ssrtkneTable.AppendLine("    <div class=\"ssrtkne-date\">" + Resources.TICKET_ISSUE_DATE + "</div>");
                            ssrtkneTable.AppendLine("    <div class=\"ssrtkne-passenger\">" + Resources.PASSENGER + "</div>");
                            ssrtkneTable.AppendLine("  </div>");
                            hasHeader = true;
                        }
                        string ETSNbr = ssr.Text.Substring(0, 13);
                        string ETSCoupon = ssr.Text.Substring(14, 1);
                        matchingTktIssueDate = "";
                        matchingTktIssuedOnDate = DateTime.Parse("01/01/0001");
                        foreach (var passenger in pnr.PassengerTicketInfo)
                        {
                            foreach (var tkt in passenger.ActiveTickets)
                            {
                                if (tkt.ActiveTicketNumber != null)
                                {
                                    if (tkt.ActiveTicketNumber.Length > 13)
                                    {
                                        if (tkt.ActiveTicketNumber.Substring(0, 13) == ETSNbr || tkt.ActiveTicketNumber.Substring(0, 10) + tkt.ActiveTicketNumber.Substring(14, 3) == ETSNbr)     // matching bfTicketNbr.substr(0,10).substr(-3) == smsEtkt
                                        {
                                            matchingTktIssuedOnDate = tkt.TktIssuedOn;
                                            matchingTktIssueDate = tkt.TktIssuedOn.ToString(dateFormat, CultureInfo.InvariantCulture);
                                        }
                                    }

                                    else if (tkt.ActiveTicketNumber.Substring(0, 13) == ETSNbr)
                                    {
                                        matchingTktIssuedOnDate = tkt.TktIssuedOn;
                                        matchingTktIssueDate = tkt.TktIssuedOn.ToString(dateFormat, CultureInfo.InvariantCulture);
                                    }

                                    // reset issueondate if ETSNbr match not found (AA low fare finder, non-ETS etix no match for segments)
                                    if (matchingTktIssuedOnDate == DateTime.Parse("01/01/0001"))
                                    {
                                        matchingTktIssueDate = tkt.TktSegments.FirstOrDefault(s => s.Org == ssr.Segment.Origin.Code && s.Des == ssr.Segment.Destination.Code)?.FareQuotedOn.ToString(dateFormat, CultureInfo.InvariantCulture) ?? "";
                                    }
                                }
                            }

                        }
                        ssrtkneTable.AppendLine("  <div class=\"ssrtkne-row\">");
                        ssrtkneTable.AppendLine("    <div class=\"ssrtkne-number\">" + WebUtility.HtmlEncode(ETSNbr) + " / " + WebUtility.HtmlEncode(ETSCoupon) + "</div>");
                        ssrtkneTable.AppendLine("    <div class=\"ssrtkne-date\">" + matchingTktIssueDate + "</div>");
                        ssrtkneTable.AppendLine("    <div class=\"ssrtkne-passenger\">" + WebUtility.HtmlEncode(ssr.Passengers[0]?.ToString()) + "</div>");
                        ssrtkneTable.AppendLine("  </div>");
                    }
                }
                ssrtkneTable.AppendLine("</div>");
                return ssrtkneTable.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Lists the other SSRs of one segment, leaving out TKNE, INFT and codes whose characters 1
        /// to 3 read BAG. ASVC entries come first and describe themselves from their text; other
        /// codes are described by the WCF service and skipped when their code occurs in the level-2
        /// codes gathered from ASVC texts. The EMD column appears only with the emds feature.
        /// Returns an empty string when nothing matches or on any failure.
        /// </summary>
        public static string AllSSRForSegment(BookingFile pnr, int SegmentNbr, object selectedPassenger = null)
        {
            // A channel factory is built on each call, so once per flight segment for each of the
            // two forms; the channel is closed on success and the factory aborted on failure.
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            EndpointAddress endpointAddress = new EndpointAddress("https://itinerary-service.example/SYTAVEL_Service_II/SytavelService.svc");
            ChannelFactory<ISytavelService> channelFactory = new ChannelFactory<ISytavelService>(basicHttpBinding, endpointAddress);
            string token = "YOUR_SERVICE_TOKEN";
            ISytavelService proxy = null;
            string ssrCode = "";
            string SSR = "";
            bool hasHeader = false;
            if (pnr.ProgrammaticSsrs.Count == 0)
            {
                return SSR;
            }
            try
            {
                proxy = channelFactory.CreateChannel();
                // OrderBy is stable, so ASVC SSRs move to the front in their original order and
                // fill ssrCode before any other code is checked against it.
                foreach (BookingFileProgrammaticSsr ssr in pnr.ProgrammaticSsrs.OrderBy(s => s.Code == "ASVC" ? 0 : 1))
                {
                    // A code such as XBAG is left out because only characters 1 to 3 are compared
                    // with BAG.
                    if (ssr.Segment.SegmentNumber == SegmentNbr &&
                        ssr.Code != "TKNE" &&
                        ssr.Code != "INFT" &&
                        !ssr.Code.Substring(1, 3).Equals("BAG") &&
                        (ssr.Passengers[0].Equals(selectedPassenger) || selectedPassenger == null))
                    {
                        string quantity = Convert.ToString(ssr.SSRQty);

                        if (!hasHeader)
                        {
                            // The header's EMD column is added only with the emds feature,
                            // matching the five-cell rows written below.
                            if (UserProfile.FeatureAllowed("emds"))
                            {
                                SSR = "<tr class='tluste'><td>" + Resources.SPECIAL_SERVICE_REQUEST + "</td><td>" + Resources.STATUS + "</td><td>QTY</td><td>" + Resources.PASSENGER + "</td><td>" + Resources.EMD_COLUMN_LABEL + "</td></tr>";
                            }
                            else
                            {
                                SSR = "<tr class='tluste'><td>" + Resources.SPECIAL_SERVICE_REQUEST + "</td><td>" + Resources.STATUS + "</td><td>QTY</td><td>" + Resources.PASSENGER + "</td></tr>";
                            }
                            hasHeader = true;
                        }

                        // Example: text AA1/BB2/CCCC/EXTRA SEAT has slashes at 3, 7 and 12 and no
                        // fourth, so sv4 becomes the length; CCCC is added to ssrCode, and EXTRA
                        // SEAT, passed through UppercaseWords and encoded, becomes the
                        // description. A later SSR whose code occurs in ssrCode is then not listed
                        // again.
                        if (ssr.Code == "ASVC")
                        {
                            //CETORSVCB/A/0176.57 EUR/WOW WALLET F053029503
                            // 3 levels:
                            // 1. 7H201
                            // 2. CETORBSD
                            // 3. CETORBISC CHL CAN BBL
                            //
                            // we want to use levels 2. and 3 => check text for string after 2nd '/' and after 3rd '/'

                            // Find the index of the first '/'
                            int sv1 = ssr.Text.IndexOf('/');

                            // Find the index of the second '/' after the first one
                            int sv2 = ssr.Text.IndexOf('/', sv1 + 1);

                            // Find the index of the third '/' after the second one
                            int sv3 = ssr.Text.IndexOf('/', sv2 + 1);

                            // Find the index of the fourth '/' after the third one
                            int sv4 = ssr.Text.IndexOf('/', sv3 + 1);

                            // If the fourth '/' is -1 (not found), set it to the end of the string
                            if (sv4 == -1)
                                sv4 = ssr.Text.Length;


                            // Append the extracted substring after the second '/' to the existing text
                            ssrCode += ssr.Text.Substring(sv2 + 1, sv3 - sv2 - 1);
                            string ASVCdescription = WebUtility.HtmlEncode(Common.Helper.UppercaseWords(ssr.Text.Substring(sv3 + 1, sv4 - sv3 - 1)));
                            // EMD number: the run of digits right after the first /A/, found
                            // case-insensitively. Example: text XX/A/0012.50 EUR gives 0012,
                            // stopping at the dot; without /A/ or digits the cell stays empty.
                            if (UserProfile.FeatureAllowed("emds"))
                            {
                                // GET A/001234 
                                string emdNumber = "";
                                string searchString = "/A/";

                                // Find the index of the search string
                                int index = ssr.Text.IndexOf(searchString, StringComparison.OrdinalIgnoreCase);

                                // If the search string is found, extract the number
                                if (index >= 0)
                                {
                                    // Move the index to the position after the search string
                                    index += searchString.Length;

                                    // Extract the number after the search string
                                    int endIndex = index;
                                    while (endIndex < ssr.Text.Length && char.IsDigit(ssr.Text[endIndex]))
                                        endIndex++;

                                    if (!String.IsNullOrEmpty(ssr.Text.Substring(index, endIndex - index)))
                                    {
                                        emdNumber = ssr.Text.Substring(index, endIndex - index);
                                    }
                                }
                                SSR = SSR + "<tr><td>" + ASVCdescription + "</td><td>" + StatusCodeText(ssr.StatusCode) + "</td><td>" + quantity + "</td><td>" + WebUtility.HtmlEncode(ssr.Passengers[0]?.ToString()) + "</td><td>" + emdNumber + "</td></tr>";
                            }
                            else
                            {
                                SSR = SSR + "<tr><td>" + ASVCdescription + "</td><td>" + StatusCodeText(ssr.StatusCode) + "</td><td>" + quantity + "</td><td>" + WebUtility.HtmlEncode(ssr.Passengers[0]?.ToString()) + "</td></tr>";
                            }
                        }

                        else if (!ssrCode.Contains(ssr.Code))
                        {
                            // CKIN rows show the service description followed by the SSR's own
                            // text; other codes show only the service description.
                            if (ssr.Code == "CKIN")
                            {
                                SSR = SSR + "<tr><td>" + proxy.GetSSRDescription(ssr.Code, token) + ": " + WebUtility.HtmlEncode(ssr.Text) + "</td><td>" + StatusCodeText(ssr.StatusCode) + "</td><td>" + quantity + "</td><td>" + WebUtility.HtmlEncode(ssr.Passengers[0]?.ToString()) + "</td></tr>";
                            }
                            else
                            {
                                SSR = SSR + "<tr><td>" + proxy.GetSSRDescription(ssr.Code, token) + "</td><td>" + StatusCodeText(ssr.StatusCode) + "</td><td>" + quantity + "</td><td>" + WebUtility.HtmlEncode(ssr.Passengers[0]?.ToString()) + "</td></tr>";
                            }
                        }

                    }
                }
                ((ICommunicationObject)proxy).Close();
                return SSR;
            }
            catch (Exception err)
            {
                // Any failure, including a service error, is logged, the factory aborted and an
                // empty string returned so the flight row is still produced.
                PluginLogger.Instance.Error(err, "BookingFileMapper AllSSRForSegment method error");
                channelFactory.Abort();
                return string.Empty;
            }
        }

        /// <summary>
        /// Div form of AllSSRForSegment with the same filter, order and ASVC parsing, but with no
        /// EMD column. It returns an empty string when there are no SSRs, and the empty container
        /// div when SSRs exist but none match.
        /// </summary>
        public static string AllSSRForSegmentDiv(BookingFile pnr, int SegmentNbr, object selectedPassenger = null)
        {
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            EndpointAddress endpointAddress = new EndpointAddress("https://itinerary-service.example/SYTAVEL_Service_II/SytavelService.svc");
            ChannelFactory<ISytavelService> channelFactory = new ChannelFactory<ISytavelService>(basicHttpBinding, endpointAddress);
            string token = "YOUR_SERVICE_TOKEN";
            ISytavelService proxy = null;
            StringBuilder ssrall = new StringBuilder();
            string ssrCode = "";
            bool hasHeader = false;
            if (pnr.ProgrammaticSsrs.Count == 0)
            {
                return string.Empty;
            }
            try
            {
                proxy = channelFactory.CreateChannel();
                ssrall.AppendLine("<div class=\"ssrall-container\">");
                foreach (BookingFileProgrammaticSsr ssr in pnr.ProgrammaticSsrs.OrderBy(s => s.Code == "ASVC" ? 0 : 1))
                {
                    if (ssr.Segment.SegmentNumber == SegmentNbr &&
                        ssr.Code != "TKNE" &&
                        ssr.Code != "INFT" &&
                        !ssr.Code.Substring(1, 3).Equals("BAG") &&
                        (ssr.Passengers[0].Equals(selectedPassenger) || selectedPassenger == null))
                    {
                        string quantity = Convert.ToString(ssr.SSRQty);

                        if (!hasHeader)
                        {
                            ssrall.AppendLine("  <div class=\"ssrall-header\">");
                            ssrall.AppendLine("    <div class=\"ssrall-service\">" + Resources.SPECIAL_SERVICE_REQUEST + "</div>");
                            ssrall.AppendLine("    <div class=\"ssrall-status\">" + Resources.STATUS + "</div>");
                            ssrall.AppendLine("    <div class=\"ssrall-qty\">QTY</div>");
                            ssrall.AppendLine("    <div class=\"ssrall-passenger\">" + Resources.PASSENGER + "</div>");
                            ssrall.AppendLine("  </div>");
                            hasHeader = true;
                        }
                        string ssrDescription = "";
                        if (ssr.Code == "ASVC")
                        {
                            //CETORSVCB/A/0176.57 EUR/WOW WALLET F053029503
                            // 3 levels:
                            // 1. 7H201
                            // 2. CETORBSD
                            // 3. CETORBISC CHL CAN BBL
                            //
                            // we want to use levels 2. and 3 => check text for string after 2nd '/' and after 3rd '/'

                            // Find the index of the first '/'
                            int sv1 = ssr.Text.IndexOf('/');

                            // Find the index of the second '/' after the first one
                            int sv2 = ssr.Text.IndexOf('/', sv1 + 1);

                            // Find the index of the third '/' after the second one
                            int sv3 = ssr.Text.IndexOf('/', sv2 + 1);

                            // Find the index of the fourth '/' after the third one
                            int sv4 = ssr.Text.IndexOf('/', sv3 + 1);

                            // If the fourth '/' is -1 (not found), set it to the end of the string
                            if (sv4 == -1)
                                sv4 = ssr.Text.Length;


                            // Append the extracted substring after the second '/' to the existing text
                            ssrCode += ssr.Text.Substring(sv2 + 1, sv3 - sv2 - 1);
                            ssrDescription = WebUtility.HtmlEncode(Common.Helper.UppercaseWords(ssr.Text.Substring(sv3 + 1, sv4 - sv3 - 1)));
                            
                            ssrall.AppendLine("  <div class=\"ssrall-row\">");
                            ssrall.AppendLine("    <div class=\"ssrall-service\">" + ssrDescription + "</div>");
                            ssrall.AppendLine("    <div class=\"ssrall-status\">" + StatusCodeText(ssr.StatusCode) + "</div>");
                            ssrall.AppendLine("    <div class=\"ssrall-qty\">" + quantity + "</div>");
                            ssrall.AppendLine("    <div class=\"ssrall-passenger\">" + WebUtility.HtmlEncode(ssr.Passengers[0]?.ToString()) + "</div>");
                            ssrall.AppendLine("  </div>");

                        }

                        else if (!ssrCode.Contains(ssr.Code))
                        {
                            if (ssr.Code == "CKIN")
                            {
                                ssrDescription = proxy.GetSSRDescription(ssr.Code, token) + ": " + WebUtility.HtmlEncode(ssr.Text) ;
                            }
                            else
                            {
                                ssrDescription = proxy.GetSSRDescription(ssr.Code, token);
                            }
                            ssrall.AppendLine("  <div class=\"ssrall-row\">");
                            ssrall.AppendLine("    <div class=\"ssrall-service\">" + ssrDescription + "</div>");
                            ssrall.AppendLine("    <div class=\"ssrall-status\">" + StatusCodeText(ssr.StatusCode) + "</div>");
                            ssrall.AppendLine("    <div class=\"ssrall-qty\">" + quantity + "</div>");
                            ssrall.AppendLine("    <div class=\"ssrall-passenger\">" + WebUtility.HtmlEncode(ssr.Passengers[0]?.ToString()) + "</div>");
                            ssrall.AppendLine("  </div>");
                        }
                    }
                }
                ssrall.AppendLine("</div>");
                ((ICommunicationObject)proxy).Close();
                return ssrall.ToString();
            }
            catch (Exception err)
            {
                PluginLogger.Instance.Error(err, "BookingFileMapper AllSSRForSegmentDiv method error");
                channelFactory.Abort();
                return string.Empty;
            }
        }

        /// <summary>
        /// Unit rate with the rate currency code; any exception while reading them yields not
        /// available.
        /// </summary>
        public static string GetCarRate(CarRentalSegment car)
        {
            try
            {
                double rate = car.RateTotal.UnitRateAmount;
                return rate.ToString() + " " + car.RateTotal.Currency.Code;
            }
            catch
            {
                return "not available";
            }
        }

        public static string GetCarApproxTotal(CarRentalSegment car)
        {
            try
            {
                // The approximate total uses the segment's total amount with the rate's currency
                // code; any exception yields not available.
                double approxTot = car.ApproximateTotalAmount;  // correct Budget/AVIS (RateTotal.RateTotalAmount)  === Budget (ApproximateTotalAmount)
                return approxTot.ToString() + " " + car.RateTotal.Currency.Code;
            }
            catch
            {
                return "not available";
            }
        }

        //we could build it from the segment but it would fail sometimes due to structure of the carSegment (where is rental location?)
        public static string GetCarLocation(CarRentalSegment car, string locationType)
        {
            string[] response = GetCarRules(car, locationType).Select(line => WebUtility.HtmlEncode(line?.Replace("&", "AND"))).ToArray();

            int lineCount = response.Count();
            string address = lineCount < 6
                ? string.Join("<br />", response.Skip(1))
                : string.Join("<br />", response, 1, 5);
            // When the only remaining text is the encoded > the address is treated as empty.
            address = address == WebUtility.HtmlEncode(">") ? "" : address;
            return address;
        }

        /// <summary>
        /// Builds and sends the host command that returns a car location's address. Pickup uses
        /// start date, vendor, location code, location category letter and two-digit location
        /// number; drop-off uses end date, vendor and the DO optional data.
        /// </summary>
        public static string[] GetCarRules(CarRentalSegment carSegment, string locationType)
        {
            string command = null;
            if (locationType == "pickup")
            {
                // An empty category letter defaults to T.
                string locCategory = carSegment.LocationCategory.LocationOneLetter() == string.Empty ? "T" : carSegment.LocationCategory.LocationOneLetter();
                // Example: 5 March, vendor ZZ, location ABC, category T and number 3 give
                // CAD05MarZZABCT03/32, since ToDDMMMFormat does not upper-case the month.
                command = "CAD" + carSegment.StartDateTime.ToDDMMMFormat() + carSegment.Vendor.Code + carSegment.Location.Code + locCategory + carSegment.LocationNumber.ToString("00", CultureInfo.InvariantCulture) + "/32";
            }
            else
            {
                        try
                        {
                            // With no DO entry SingleOrDefault returns null and reading
                            // Description throws; with several DO entries SingleOrDefault throws.
                            // Both land in the catch.
                            string doCode = carSegment.OptionalData.SingleOrDefault(d => d.Code == "DO").Description;
                            command = "CAD" + carSegment.EndDateTime.ToDDMMMFormat() + carSegment.Vendor.Code
                                        + doCode + "/32";
                        }
                        catch
                        {
                            // The first element is empty because GetCarLocation drops the first
                            // line, so the second becomes the shown address.
                            return new[] { "", "address not available" };
                        }
            }

            // The reply lines are returned unchanged; GetCarLocation does the trimming and
            // encoding.
            ReadOnlyCollection<string> CRResponse = Helper.GetDesktopFactory().SendTerminalCommand(command, "MR", String.Empty, ")>", String.Empty, true);

            return CRResponse.ToArray();
        }


        /// <summary>
        /// Copies optional data into a dictionary by code; each code must be unique per segment,
        /// since Dictionary.Add throws on a repeated key.
        /// </summary>
        private static Dictionary<string, string> GetCarOptionalData(CarRentalSegment carSegment)
        {
            Dictionary<string, string> carValues = new Dictionary<string, string>();
            foreach (Keyword k in carSegment.OptionalData)
            {
                carValues.Add(k.Code, k.Description);
            }

            return carValues;
        }

        /// <summary>
        /// Extension used for host commands; en-US gives English month names with only the first
        /// letter capitalised, e.g. 5 March gives 05Mar.
        /// </summary>
        public static string ToDDMMMFormat(this DateTime dt)
        {
            CultureInfo cUS = CultureInfo.GetCultureInfo("en-US");
            return dt.ToString("ddMMM", cUS);
        }

        /// <summary>
        /// Asks the host for hotel details and cuts the address and check-in and check-out times
        /// out of fixed reply lines. Returns Address1, Address2, CheckInTime and CheckOutTime, or
        /// an empty dictionary when the reply has fewer than five lines or its markers are missing;
        /// Map puts blanks in that case.
        /// </summary>
        public static Dictionary<String, String> ParseHotelDetails(System.DateTime checkInDate, String propertyID)
        {
            Dictionary<String, String> hotelDetailsDictionary = new Dictionary<String, String>();
            // Host response: line 2 holds ADDRESS: ... FROM:, line 3 holds the rest of the address and CKIN:, line 4 holds CKOUT:

            string propertyCode = int.TryParse(propertyID, out int propertyNumber) ? propertyNumber.ToString().PadLeft(5, '0') : "//" + propertyID;
            // A numeric property id is padded to five digits, otherwise prefixed with //. Example:
            // check-in 23 October and id 123 give HOD23Oct00123; id AB1 gives HOD23Oct//AB1.
            string hodCmd = "HOD" + checkInDate.ToDDMMMFormat() + propertyCode;
            ReadOnlyCollection<String> responseLines = Helper.GetDesktopFactory().SendTerminalCommand(hodCmd, "MR", String.Empty, ")>", String.Empty, true);

            if (responseLines == null || responseLines.Count < 5)
            {
                PluginLogger.Instance.Error("Hotel details not returned from the host");
                return hotelDetailsDictionary;
            }

            String mask2 = responseLines[2];
            String mask3 = responseLines[3];
            String mask4 = responseLines[4];


            // Start offsets are computed before validation; a missing marker gives IndexOf -1 plus
            // the marker length, which the Contains checks below then reject.
            int addressStart = mask2.IndexOf("ADDRESS:") + "ADDRESS:".Length;
            int addressEnd = mask2.LastIndexOf("FROM:");
            int checkInTimeStart = mask3.IndexOf("CKIN:") + "CKIN:".Length;
            int checkOutTimeStart = mask4.IndexOf("CKOUT:") + "CKOUT:".Length;

            // The address must also end at a FROM: marker at or after its start, so a FROM: that
            // only appears before ADDRESS: is refused.
            if (!(mask2.Contains("ADDRESS:") && addressEnd >= addressStart && mask3.Contains("CKIN:") && mask4.Contains("CKOUT:")))
            {
                PluginLogger.Instance.Error("Failed to parse hotel details from the host");
                return hotelDetailsDictionary;
            }

            String address1 = mask2.Substring(addressStart, addressEnd - addressStart).TrimStart();
            String address2 = mask3.Substring(0, checkInTimeStart - "CKIN:".Length).TrimStart();
            String checkInTime = mask3.Substring(checkInTimeStart).Trim(); ;
            String checkOutTime = mask4.Substring(checkOutTimeStart).Trim();

            hotelDetailsDictionary["Address1"] = address1;
            hotelDetailsDictionary["Address2"] = address2;
            hotelDetailsDictionary["CheckInTime"] = checkInTime;
            hotelDetailsDictionary["CheckOutTime"] = checkOutTime;
            return hotelDetailsDictionary;
        }


        //Remarks
        public static String ItinRemarksAll(BookingFile pnr)
        {
            // Concatenates each itinerary remark, with & turned into AND before HTML encoding and
            // a line break after each; null when there are no remarks.
            String itinRemarks = null;
            foreach (BookingFileRemark remark in pnr.ItineraryRemarks)
            {
                itinRemarks = itinRemarks + WebUtility.HtmlEncode(remark.Text?.Replace("&", "AND")) + "<br />";
            }

            return itinRemarks;
        }

        /// <summary>
        /// Lists the intermediate stop cities of a multi-leg segment. Example: legs A to B, B to C
        /// and C to D give (B / C) in city names; a single leg gives an empty string.
        /// </summary>
        public static string GetTransferPoints(AirSegment flight)
        {
            string result = "";
            List<string> transferPoints = new List<string>();
            string separator = " / ";

            if (flight.Legs.Count > 1)
            {
                for (int i = 0; i < (flight.Legs.Count - 1); i++)
                {
                    transferPoints.Add(flight.Legs[i].Destination.CityName);
                }

                result = "(" + string.Join(separator, transferPoints.ToArray()) + ")";
            }

            return result;
        }

        /// <summary>
        /// Collects note content for each entry in ContentPlusDataSource.xml whose comma-separated
        /// TargetCountries share a code with a flight destination country. Items are compared
        /// exactly as split, without trimming; each matching content is followed by a line break.
        /// </summary>
        public static String GetContentPlusNote(BookingFile pnr)
        {
            IList<ContentPlusNote> entries = ContentPlusNote.Load(@"ContentPlusDataSource.xml");
            string result = string.Empty;
            List<String> destinationCountriesinBooking = new List<String>();
            foreach (AirSegment segment in pnr.AirSegments)
            {
                destinationCountriesinBooking.Add(segment.Destination.CountryCode);
            }
            foreach (ContentPlusNote entry in entries)
            {
                if (entry.TargetCountries.Split(',').Intersect(destinationCountriesinBooking).Any())
                {
                    result = result + entry.Content + "<br />";
                }
            }

            return result;
        }

        //****************************
        //get co2 info
        //******************************

        public static string GetCO2Info(AirSegment flight, string travelClass)
        {
            // Sends *SVC with the segment number and reads the first reply line holding both CO2
            // and TOTAL. The travel class is compared case-insensitively with columns 15 to 24 and
            // then 37 to 46, and the value after the match, columns 26 to 36 or 48 to 62, is
            // returned lower-cased. No such line or no class match gives an empty string.
            int segNum = flight.SegmentNumber;
            string command = "*SVC" + segNum;

            ReadOnlyCollection<String> responseLines = Helper.GetDesktopFactory().SendTerminalCommand(command, "MR", String.Empty, ")>", String.Empty, true);

            string[] sourceStr = responseLines.ToArray();

            // Locate CO2 data among the terminal response lines
            string co2 = sourceStr.FirstOrDefault(l => l.Contains("CO2") && l.Contains("TOTAL"));
            if (co2 == null) return "";
            else if (String.Equals(co2.Substring(15, 10).Trim(), travelClass, StringComparison.CurrentCultureIgnoreCase)) return co2.Substring(26, 11).Trim().ToLower();
            else if (String.Equals(co2.Substring(37, 10).Trim(), travelClass, StringComparison.CurrentCultureIgnoreCase)) return co2.Substring(48, 15).Trim().ToLower();
            else return "";
        }

        /// <summary>
        /// Returns an img tag for the carrier logo sized to fit 150 by 70, or an empty string when
        /// the feature is off, no logo URL exists for the carrier, either reported dimension is 1,
        /// or anything throws.
        /// </summary>
        public static string GetCarrierLogoImgTagContent(string carrierCode)
        {
            try
            {
                if (!UserProfile.FeatureAllowed("carrier-logos")) return "";

                string url = UserProfile.CarrierLogos.TryGetValue(carrierCode, out string logoUrl) ? logoUrl : "";
                if (url == "") return "";

                System.Tuple<int, int> dimensions = Common.Helper.GetImgDimensionFromUrl(url);

                decimal width = dimensions.Item1;
                decimal height = dimensions.Item2;

                if (width == 1 || height == 1) return "";

                // Compares the logo's aspect ratio with 150:70. Example: 300 by 100 gives 2
                // divided by 1.43, above 1, so width 150; 200 by 100 gives 1.33 divided by 1.43,
                // below 1, so height 70. A zero height throws on the division and returns an empty
                // string through the catch.
                if (((width / 150) / (height / 70)) > 1)
                {
                    return $"<img src=\"{url}\" width=\"150\" />";
                }
                else
                {
                    return $"<img src=\"{url}\" height=\"70\" />";
                }

            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "BookingFileMapper GetCarrierLogoImgTagContent method error");
                return "";
            }
        }

        /// <summary>
        /// returns a dictionary of transfer service that we should display.
        /// KEY: allows us to tie dictionary item to the segment it belongs to
        /// VALUE: consists of "place with : outboundoptions : date,time,tournumber" and "place wiht : outboundoptions : date,time,tournumber"
        /// if no arrival details (just departure or if tournumber is just "Off" then don't append)
        /// </summary>
        /// <param name="pnr"></param>
        /// OtherSegmentDepartureCode	CDD: Chauffeur drive service on departure
        /// OtherSegmentDepartureCode	CDA: Chauffeur drive service on arrival
        /// OtherSegmentDepartureCode	BSD: Bus service on departure
        /// OtherSegmentDepartureCode	BSA: Bus service on arrival
        /// <returns></returns>
        public static Dictionary<string, string> GetTransferServices(BookingFile pnr)
        {

            // Builds transfer-service rows from Other segments with subtype SUR and vendor EK.
            // Each description is split on /: part 1 is the service code, parts 2 and 3 start the
            // key, and the last part holds a time and service details. A departure service picks
            // up at the detail text and goes to the segment's start location; an arrival service
            // runs the other way.
            System.Random rnd = new Random();

            // Matches a space, four digits followed by HR, a space, and the rest of the text as
            // service detail.
            Regex timeRegex = new Regex(" (?<timestr>\\d{4}HR) (?<servicedetail>.*)");

            Dictionary<string, string> ServicesDictionary = new Dictionary<string, string>();

            if (UserProfile.FeatureAllowed("transfer-service"))
            {
                foreach (OtherSegment s in pnr.Segments.Where(s => s.SegmentType == SegmentType.Other))
                {
                    // We only get data only for Emirates at the moment, UK6? is optional data in air segment in Amadeus
                    if (s.SegmentSubtype == "SUR" && s.VendorCode == "EK")
                    {
                        // PHO BEG YVRNBO DUK.UK6/DIN23OCT/DOUT31OCT/CDD/DGAT/0425HR TER EASY GO 417820447435
                        // PHO YVR
                        // NBO
                        // DIN23OCT
                        // DOUT31OCT
                        // DUK
                        // UK6
                        // CDD
                        // 0425HR
                        // DGAT
                        // TER EASY GO 417820447435

                        // CDD: Chauffeur drive service on departure
                        // CDA: Chauffeur drive service on arrival
                        // BSD: Bus service on departure
                        // BSA: Bus service on arrival



                        string[] parts = s.Description.Split('/');
                        // The time pattern runs on the last /-separated part only; without a match
                        // the time and the detail-derived place stay empty.
                        Match timeMatch = timeRegex.Match(parts[parts.Length - 1]);

                        string arrDep = parts[1];
                        string arrDepFormatted = DecodeTransferService(arrDep);

                        string itinOrgDestCityName = parts[2];
                        string itinDestOrgCityName = parts[3];

                        // Example: 0425HR becomes 04:25 HR.
                        string timeStr = timeMatch.Success ? timeMatch.Groups["timestr"].Value.Substring(0, 2) + ":" + timeMatch.Groups["timestr"].Value.Substring(2, 2) + " " + timeMatch.Groups["timestr"].Value.Substring(4, 2) : "";
                        string PickupPlace = "n/a";
                        string DropoffPlace = "n/a";
                        string status = StatusCodeText(s.SegmentStatusCode);
                        int numberOfServices = s.NumberOfPersons;

                        // Codes other than the four known ones leave both places as n/a.
                        if (arrDep == "CDD" || arrDep == "BSD")
                        {
                            PickupPlace = timeMatch.Success ? timeMatch.Groups["servicedetail"].Value : "";
                            DropoffPlace = s.StartLocation.Name;
                        }
                        else if (arrDep == "CDA" || arrDep == "BSA")
                        {
                            PickupPlace = s.StartLocation.Name;
                            DropoffPlace = timeMatch.Success ? timeMatch.Groups["servicedetail"].Value : "";
                        }

                        // The random suffix keeps keys for the same city pair distinct, so two
                        // services with identical parts can both be stored; Map selects entries by
                        // key prefix.
                        String key = itinOrgDestCityName + itinDestOrgCityName + rnd.Next().ToString();

                        // Each value is a block of table rows: the decoded service name, count and
                        // status, the HTML-encoded pick-up place, time and destination, then a
                        // rule line.
                        string value = "<tr><td colspan='3'>" + arrDepFormatted + "</td></tr><tr>"+
                             String.Format("<td>Services: <span class='tluste'>{0}</span> Status: <span class='tluste'>{1}</span></td>", numberOfServices, status) +
                            "</tr><tr><td>Pick up Place: <span class='tluste'>" + WebUtility.HtmlEncode(PickupPlace) + "</span>   Pick up Time: <span class='tluste'>" + WebUtility.HtmlEncode(timeStr) + "</span>   Destination: <span class='tluste'>" + WebUtility.HtmlEncode(DropoffPlace) +
                            "</span></td></tr><tr><td><hr/></td></tr>";

                        ServicesDictionary.Add(key, value);
                    }
                }
            }


            return ServicesDictionary;
        }

        /// <summary>
        /// Turns a service code into its description; an unknown code gives an empty string, which
        /// leaves the heading row blank.
        /// </summary>
        public static string DecodeTransferService(string serviceCode)
        {
            switch (serviceCode)
            {
                case "YYY":
                    return "POS(point of sale) where the ticket is issued";
                case "CDD":
                    return "Chauffeur drive service on departure";
                case "CDA":
                    return "Chauffeur drive service on arrival";
                case "BSD":
                    return "Bus service on departure";
                case "BSA":
                    return "Bus service on arrival";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Builds an inline PNG barcode for a flight. The JSON payload holds passenger name,
        /// carrier locator, route, carrier, flight number, cabin, date and seat; BarCodeGenerator
        /// renders it to a file that is read back as base64 into a 100-pixel-high img tag.
        /// </summary>
        public static string GetBarCodeImgTag(EnlargedBookingFile pnr, AirSegment segment, Person selectedPassenger = null)
        {
            string barCodeImgTag = "";

            // BARCODE
            // Name

            string barcodePapName;

            // PassengerNumber is used as a 1-based index into Passengers; with no selection or
            // number 0 the first passenger's name is used.
            if (selectedPassenger != null && selectedPassenger.PassengerNumber != 0)
            {
                barcodePapName = pnr.BookingFile.Passengers[selectedPassenger.PassengerNumber - 1].LastName + "/" + pnr.BookingFile.Passengers[selectedPassenger.PassengerNumber - 1].FirstNameAndPrefix;
            }
            else
            {
                barcodePapName = pnr.BookingFile.Passengers[0].LastName + "/" + pnr.BookingFile.Passengers[0].FirstNameAndPrefix;
            }

            string barSeat = "";
            // The seat is filled only for a selected passenger; if several allocations match, the
            // last one wins.
            if (selectedPassenger != null)
            {
                foreach (SeatAllocation seat in pnr.BookingFile.SeatAllocations)
                {
                    if (seat.Segment.SegmentNumber == segment.SegmentNumber && seat.StatusCode != "HX" && (seat.Passenger.Equals(selectedPassenger) || selectedPassenger == null))
                    {
                        barSeat = seat.RowNumber.ToString() + seat.SeatCode;
                    }
                }
            }

            IFormatProvider culture = new CultureInfo("en-US");
            // Date uses ddMMM with en-US, e.g. 23Oct; Compartment is the travel class from the
            // segment info with the same number, or null when there is none.
            var jsonBarCode = new JObject
                {
                    {"Name",barcodePapName},
                    {"Eticket", "TRUE"},
                    {"CarrierRecloc", GetVendorLocatorByAirlineCode(pnr.BookingFile, segment.Carrier.Code)}, // vendorLoc
                    {"From",segment.Origin.Code},
                    {"To",segment.Destination.Code},
                    {"Carrier",segment.Carrier.Code},
                    {"FlightNumber",segment.FlightNumber },
                    { "Compartment", pnr.MySegmentInfos.Where(i => i.SegmentNumber == segment.SegmentNumber).Select(cab => cab.TravelClass).FirstOrDefault() },                                  // eco-económica, pre-premium economy, bus-business
                    {"Date",segment.StartDateTime.ToString("ddMMM", culture)},
                    { "Seat", barSeat}
                };

            var barCodeStr = jsonBarCode.ToString();


            // The generator is disposed after its image file has been read into base64.
            using (BarCodeGenerator bg = new BarCodeGenerator())
            {
                var imgFilePath = bg.GetBarCodeBitmapFilePath(barCodeStr);
                var barCodeImgBase64String = Common.Helper.GetBase64StringForImage(imgFilePath);
                barCodeImgTag = "<img src=\"data:image/png;base64," + barCodeImgBase64String + "\" alt=\"Image\" height=\"100\" />";
            }

            return barCodeImgTag;
        }

        /// <summary>
        /// Same vendor-to-locator map as GetVendorRecLoc, with JQ keys stored as GK and the first
        /// locator per key kept. Returns the locator for the exact carrier code, else the 1A
        /// locator, else an empty string.
        /// </summary>
        private static String GetVendorLocatorByAirlineCode(BookingFile bf, String airlineCode)
        {
            Dictionary<String, String> map = new Dictionary<String, String>();

            foreach (BookingFileVendorLocator bookingFileVendorLocator in bf.VendorLocators)
            {
                String key = bookingFileVendorLocator.Vendor.Code.Replace("JQ", "GK"); // JQ to GK check for jetstar and scoot;
                if (!map.ContainsKey(key))
                {
                    map.Add(key, bookingFileVendorLocator.RecordLocator);
                }
            }

            if (map.ContainsKey(airlineCode)) return map[airlineCode];
            if (map.ContainsKey("1A")) return map["1A"];

            return string.Empty;
        }

        /// <summary>
        /// Static initializer that reads the configured date format once, before the field is first
        /// used; later changes to the configuration are not seen by this class.
        /// </summary>
        public static string dateFormat = PluginConfiguration.Instance.DateFormat;
    }
}
