/*
 * Builds an EnlargedBookingFile for the current booking from GDS retrievals, terminal-command
 * screens and a SOAP itinerary service. GetBookingFileWithFareInfo drives the flow. It
 * re-retrieves the booking with every filed fare index and reads tickets from the *HTE and *TE
 * screens, falling back to filed fares. It then merges SSR TKNE ticket numbers and gathers travel
 * class, CO2, meal and distance for each air segment. Booking retrievals and terminal commands
 * pass through ExecuteGdsWithRetry, which retries only transaction-in-progress failures, sleeping
 * on the calling thread. The class keeps no state between calls apart from its retry constants.
 */
using WelviRio.Model;
using WelviRio.Extensions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Travelport.TravelData;
using Travelport.Smartpoint.Helpers.UI;
using System.Globalization;
using System;
using System.Text.RegularExpressions;
using WelviRio.Common;
using WelviRio.SytavelServiceReference;
using System.ServiceModel;
using System.Net;
using System.Threading;

namespace WelviRio.Services
{
    /// <summary>
    /// Service class for building enlarged booking files from PNR data.
    /// </summary>
    public static class EnlargedBookingFileBuilder
    {
        // Retry delays in milliseconds: 300ms, 400ms, 600ms, 1s, 2s, 3s, 5s
        private static readonly int[] RETRY_DELAYS_MS = new int[] { 300, 400, 600, 1000, 2000, 3000, 5000 };
        private const int MAX_RETRY_ATTEMPTS = 6; // 7 total attempts (initial + 6 retries)

        /// <summary>
        /// Executes a GDS operation with aggressive retry logic for TransactionInProgressException
        /// </summary>
        /// <typeparam name="T">Return type of the operation</typeparam>
        /// <param name="operation">The GDS operation to execute</param>
        /// <param name="operationName">Name of the operation for logging</param>
        /// <returns>Result of the successful operation</returns>
        public static T ExecuteGdsWithRetry<T>(System.Func<T> operation, string operationName)
        {
            // attemptNumber is zero-based. At attemptNumber 0 to 5 a collision sleeps
            // RETRY_DELAYS_MS[attemptNumber] and loops. The seventh try, at attemptNumber 6, is
            // the last. Worst case: 300+400+600+1000+2000+3000 = 7300 ms of sleeping before the
            // final throw.
            int attemptNumber = 0;
            Exception lastException = null;
            DateTime startTime = DateTime.Now;
            
            while (attemptNumber <= MAX_RETRY_ATTEMPTS)
            {
                try
                {
                    // The operation is invoked again on each retry. A lambda that captures
                    // variables sees their current values each time.
                    T result = operation();
                    
                    // Success is logged only when at least one retry happened. The reported
                    // attempt is one-based, so a success after two sleeps logs attempt 3.
                    if (attemptNumber > 0)
                    {
                        TimeSpan duration = DateTime.Now - startTime;
                        PluginLogger.Instance.Warning($"✅ RETRY SUCCESS: {{Operation}} succeeded on attempt {{Attempt}} after {{ElapsedMs}}ms",
                            operationName, attemptNumber + 1, duration.TotalMilliseconds);
                    }
                    
                    return result;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    // The exception type is matched by name or message text, not by a catch
                    // clause. A wrapped exception whose message carries that name is also treated
                    // as a collision.
                    bool isTransactionInProgress = ex.GetType().Name.Contains("TransactionInProgressException") ||
                                                     ex.Message.Contains("TransactionInProgressException");
                    
                    // Any other exception skips both branches and is rethrown at once with its
                    // original stack trace by the bare throw.
                    if (isTransactionInProgress && attemptNumber < MAX_RETRY_ATTEMPTS)
                    {
                        // attemptNumber is below MAX_RETRY_ATTEMPTS here, so the index stays
                        // within the delay table.
                        int delayMs = RETRY_DELAYS_MS[attemptNumber];
                        Thread.Sleep(delayMs);
                        attemptNumber++;
                        continue;
                    }
                    else if (isTransactionInProgress)
                    {
                        // All retries exhausted - log ERROR
                        TimeSpan duration = DateTime.Now - startTime;
                        // Attempts are logged one-based, so exhausting the retries reports 7
                        // attempts.
                        PluginLogger.Instance.Error(ex, $"🚨 TRANSACTION IN PROGRESS ERROR: {{Operation}} FAILED after {{Attempts}} attempts over {{ElapsedMs}}ms. Thread: {{ThreadId}}. Exception: {{ExceptionType}}. This indicates GDS collision with another operation.",
                            operationName, attemptNumber + 1, duration.TotalMilliseconds, Thread.CurrentThread.ManagedThreadId, ex.GetType().FullName);
                    }
                    
                    // Either not a TransactionInProgressException, or we've exhausted all retries
                    throw;
                }
            }
            
            // This should never be reached, but compiler requires it
            throw lastException;
        }

        /// <summary>
        /// Builds an enlarged booking file from the current PNR with FareInformation fare indices retrieved.
        /// </summary>
        /// <param name="bookingFile">The current booking file</param>
        /// <returns>Enhanced booking file model, or null if building fails</returns>
        public static EnlargedBookingFile GetBookingFileWithFareInfo(BookingFile bookingFile)
        {
            // The same factory instance both fills a null booking file and performs the
            // fare-indexed retrieval below.
            var factory = Helper.GetDesktopFactory();
            
            // Get or update current booking file
            bookingFile = GetOrUpdateCurrentBookingFile(bookingFile, factory);
            // A booking with no segments yields null, and no GDS retrieval with fare indices is
            // made.
            if (bookingFile.Segments.Count == 0) return null;
            // The fare indices are one-based and cover each filed fare. With 3 filed fares the
            // collection is {1, 2, 3}; with none it is empty.
            Collection<int> fareIndices = new Collection<int>(Enumerable.Range(1, bookingFile.FiledFares.Count()).ToArray());
            // pnr is a fresh retrieval that includes the requested fare data. Later steps use pnr
            // for tickets and SSRs, but the original bookingFile for segment extras and invoice
            // remarks.
            BookingFile pnr = ExecuteGdsWithRetry(
                () => factory.RetrieveCurrentBookingFile(fareIndices),
                "GetBookingFileWithFareInfo-RetrieveWithFareIndices");
            // Update segment details and extract passenger information
            UpdateSegmentDetails(pnr.AirSegments, factory);
            // The ticket screens are read before the ticketed flag is computed. The flag therefore
            // reflects only *HTE or filed-fare data, not SSR TKNE numbers.
            List<Passenger> passengerInfo = GetEnhancedTicketInfo(pnr);
            bool areTicketsIssued = AreTicketsIssued(passengerInfo);
            bool areTicketsWithoutNumbers = AreTicketsWithoutNumbers(passengerInfo);
            // This runs after the ticketed check because an empty list is replaced here by
            // name-only passengers with no active tickets. Doing it first would not change the
            // flag, but it would hide the empty-list case.
            passengerInfo = GetTktNbrFromSSRTKNE(pnr, passengerInfo);
            
            // Get Trawys data if tickets are issued
            TrawysData trawysData = areTicketsIssued ? pnr.GetTrawysData(passengerInfo) : new TrawysData();
            
            // Get additional information
            List<MyAdditionalSegmentInfo> addSegInfos = GetAddSegInfos(bookingFile);
            NDCTicketInfo ndcInfo = ParseNDCInfo(bookingFile.InvoiceRemarks);
            
            // areTicketsWithoutNumbers is computed above but is not part of the returned model.
            return new EnlargedBookingFile(pnr, passengerInfo, trawysData, areTicketsIssued, addSegInfos, ndcInfo);                
        }
        
        /// <summary>
        /// Gets the current booking file or updates it from GDS if needed.
        /// </summary>
        private static BookingFile GetOrUpdateCurrentBookingFile(BookingFile bookingFile, Travelport.TravelData.Factory.GalileoDesktopFactory factory)
        {
            // An existing booking file is returned unchanged. The GDS is queried only when the
            // caller passes null.
            if (bookingFile == null)
            {
                bookingFile = ExecuteGdsWithRetry(
                    () => factory.RetrieveCurrentBookingFile(),
                    "InitializePnr-RetrieveBookingFile");
            }
            return bookingFile;
        }
                
        /// <summary>
        /// Updates segment details for all air segments in the booking.
        /// </summary>
        private static void UpdateSegmentDetails(ReadOnlyCollection<AirSegment> airSegments, Travelport.TravelData.Factory.GalileoDesktopFactory factory)
        {
            // Each air segment is passed to the factory in order, and any exception it throws ends
            // the build.
            foreach (AirSegment airSegment in airSegments)
            {
                factory.SetSegmentDetails(airSegment);
            }
        }
        
        /// <summary>
        /// Determines if any passenger has issued tickets.
        /// </summary>
        private static bool AreTicketsIssued(List<Passenger> passengerInfo)
        {
            // A passenger counts as ticketed when ActiveTickets holds a ticket.
            return passengerInfo.Any(p => p.ActiveTickets != null && p.ActiveTickets.Any());
        }

        /// <summary>
        /// Determines if any active ticket has no ticket number.
        /// </summary>
        private static bool AreTicketsWithoutNumbers(List<Passenger> passengerInfo)
        {
            // True when any active ticket of any passenger has a null ActiveTicketNumber.
            // Passengers whose ActiveTickets is null are skipped rather than throwing.
            return passengerInfo.Any(p => p.ActiveTickets != null && p.ActiveTickets.Any(nbr => nbr.ActiveTicketNumber == null));
        }
        
        /// <summary>
        /// Remarks are joined one per line through their string form, and every '@' becomes '.'
        /// before NDCTicketInfo parses the text. An empty remark collection parses an empty string.
        /// </summary>
        private static NDCTicketInfo ParseNDCInfo(ReadOnlyCollection<BookingFileRemark> invoiceRemarks)
        {
            NDCTicketInfo ndcTicketInfo = new NDCTicketInfo();
            ndcTicketInfo.Parse(String.Join(Environment.NewLine, invoiceRemarks).Replace('@', '.'));
            return ndcTicketInfo;
        }



        /// <summary>
        /// Gets enhanced ticket information including real ticket numbers and last movement dates.
        /// </summary>
        public static List<Passenger> GetEnhancedTicketInfo(BookingFile pnr)
        {
            List<Passenger> passengers = new List<Passenger>();
            // The *HTE entry lists the electronic tickets on the booking. terminalEntry is reused
            // for each *TE/ request below.
            string terminalEntry = "*HTE";
            string tktNbr = "";
            
            // Get ticket information from GDS
            ReadOnlyCollection<string> hteResponse = ExecuteGdsWithRetry(
                () => Helper.GetDesktopFactory().SendTerminalCommand(terminalEntry, "MR", string.Empty, ")>", string.Empty, true),
                "GetEnhancedTicketInfo-SendTerminalCommand-HTE");

            // Each check below looks for text anywhere in the response, so the first matching
            // branch decides how the whole screen is read.
            string[] responseLines = hteResponse.ToArray();

            // Handle GDS environment errors
            if (responseLines.Any(line => line.Contains("UNABLE TO PROCESS ELECTRONIC TICKET DISPLAY")))
            {
                // When the ticket display is unavailable, the whole result comes from the filed
                // fares on pnr.
                passengers = GetTktInfoFromFiledFare(pnr);
            }
            else if (responseLines.Any(line => line.Contains("IGNORE AND RE-ENTER")))
            {
                UIHelper.Instance.ShowMessageBox("Unable to retrieve ticketing data please IGNORE and RE-ENTER using IR command.", System.Windows.MessageBoxImage.Information);
                // The user is told to re-enter, and an empty list is returned. AreTicketsIssued is
                // then false for this build.
                return passengers;
            }
            else if (responseLines.Any(line => line.Contains("ISSUED: ")))
            {
                // An ISSUED line means the GDS showed one ticket directly instead of a list, so
                // the screen is parsed as a single passenger.
                passengers.Add(ParseTicketScreenForOnePap(responseLines));
            }
            else
            {
                // Process individual ticket entries
                foreach (string line in responseLines)
                {
                    // The match is exact, trailing spaces included, so only a line padded to this
                    // width ends the list.
                    if (line == "END OF LIST                                                     ")
                    {
                        break;
                    }
                    else if (line == ">")
                    {
                        break;
                    }
                    else if (line.StartsWith(">*TE0"))
                    {
                        // The 13-character ticket number is read at fixed columns 27 to 39 of the
                        // list line, then requested with *TE/ followed by that number.
                        tktNbr = line.Substring(27, 13);
                        terminalEntry = "*TE/" + tktNbr;
                        
                        ReadOnlyCollection<string> ticketResponse = ExecuteGdsWithRetry(
                            () => Helper.GetDesktopFactory().SendTerminalCommand(terminalEntry, "MR", string.Empty, ")>", string.Empty, true),
                            $"GetEnhancedTicketInfo-SendTerminalCommand-TE-{tktNbr}");
                        string[] ticketLines = ticketResponse.ToArray();
                        // A ticket the GDS cannot find is skipped, and the list loop moves on to
                        // the next line.
                        if (ticketLines.Any(ticketLine => ticketLine.Contains("TICKET NUMBER NOT FOUND")))
                        {
                            continue;
                        }
                        else if (ticketLines.Any(ticketLine => ticketLine.Contains("UNABLE TO PROCESS ELECTRONIC TICKET DISPLAY")))
                        {
                            // If no ticket has been parsed yet, the whole passenger list comes
                            // from the filed fares, and the list is read no further.
                            if (passengers.Count == 0)
                            {
                                passengers = GetTktInfoFromFiledFare(pnr);
                                break;
                            }
                            else
                            {
                                //Check to see if new passenger/s have queue dummy tickets where the new segment number
                                //list will not contain the new itinerary pax.
                                int? oldTktNbrSegCnt = passengers?.FirstOrDefault()?.ActiveTickets?.FirstOrDefault()?.TktSegments?.Count;
                                // When the first passenger has no active ticket, oldTktNbrSegCnt
                                // is null, so the counts differ and the filed fares are used. For
                                // example, 2 ticketed segments against 3 PNR air segments also
                                // switches to filed fares.
                                int? newTktNbrSegCnt = pnr?.AirSegments?.OfType<AirSegment>()?.Count();
                                // The parsed passengers are swapped for filed-fare data only when
                                // the first ticket's segment count differs from the PNR's air
                                // segment count; the list is then read no further.
                                if (oldTktNbrSegCnt != newTktNbrSegCnt)
                                {
                                    passengers = GetTktInfoFromFiledFare(pnr);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // A passenger is added even when its screen shows no active coupon.
                            // That passenger then carries an empty ActiveTickets list.
                            Passenger pap = ParseTicketScreenForOnePap(ticketLines);
                            passengers.Add(pap);
                        }
                    }
                }
            }
            
            return passengers;
        }

        /// <summary>
        /// Parses ticket screen information for an added or displayed or Single passenger.
        /// </summary>
        public static Passenger ParseTicketScreenForOnePap(string[] responseLines)
        {
            // All fields start empty, so a screen missing a line still yields a Passenger with
            // blank values for that part.
            string papName = "";
            string fullName = "";
            string tktNbr = "";
            List<string> lstTktCpns = new List<string>();
            string issuedDate = "";
            string platingCarrier = "";
            List<TktSegment> tktSegments = new List<TktSegment>();
            string lastDateOfMovement = "";
            
            // Regular expressions for parsing ticket information
            string regexSimpleTicket = @"TKT:\s[0-9]{3}\s[0-9]{4}\s[0-9]{6}.*";
            // The conjunction pattern differs by a dash and a three-digit suffix. Both patterns
            // are unanchored but read fixed columns from the start of the line.
            string regexConjunctionTicket = @"TKT:\s[0-9]{3}\s[0-9]{4}\s[0-9]{6}-[0-9]{3}.*";
            string regExSegments = @"\s{3}[A-Z]{4}\s(?<carrier>[\S\d]{2})\s(?<fltNbr>.{4})\s{2}(?<class>[A-Z])\s{2}(?<date>\d{2}[A-Z]{3})\s(?<orgdes>[A-Z]{6})\s{2}\d{4}\s[A-Z]{2}\s";

            // Extract ticket number
            string ticketLine = responseLines.FirstOrDefault(line => Regex.IsMatch(line, regexSimpleTicket));
            if (ticketLine != null)
                tktNbr = ticketLine.Substring(5, 3) + ticketLine.Substring(9, 4) + ticketLine.Substring(14, 6);
            ticketLine = responseLines.FirstOrDefault(line => Regex.IsMatch(line, regexConjunctionTicket));
            // The simple pattern also matches conjunction lines, so this second check runs last
            // and overrides the number. "TKT: 125 1234 567890-891" becomes "1251234567890-891",
            // keeping the dash.
            if (ticketLine != null)
                tktNbr = ticketLine.Substring(5, 3) + ticketLine.Substring(9, 4) + ticketLine.Substring(14, 6) + ticketLine.Substring(20, 4);

            // Extract issued date
            ticketLine = responseLines.FirstOrDefault(line => line.Contains("ISSUED: "));
            if (ticketLine != null)
                issuedDate = ticketLine.Substring(8, 7);
            
            // Extract passenger name
            ticketLine = responseLines.FirstOrDefault(line => line.Contains("NAME: "));
            if (ticketLine != null)
            {
                // The name starts at column 31 with trailing spaces trimmed, and fullName keeps
                // the screen form.
                fullName = ticketLine.Substring(31).TrimEnd(' ');
                bool hasSlash = fullName.IndexOf("/") != -1;
                if (hasSlash)
                {
                    // Only the first slash splits the name. "SMITH/JOHN MR" becomes papName "JOHN
                    // MR SMITH".
                    papName = fullName.Substring(fullName.IndexOf("/") + 1) + " " + fullName.Substring(0, fullName.IndexOf("/"));
                }
                else 
                { 
                    papName = fullName;
                }
            }
            
            // Extract plating carrier
            var platingLine = responseLines.FirstOrDefault(line => line.Contains("PLATING CARRIER:"));
            if (platingLine != null)
                platingCarrier = platingLine.Substring(31, 2);
            
            // Parse flight segments
            for (int i = 0; i < responseLines.Count(); i++)
            {
                string strLine = responseLines[i];
                // The segment pattern accepts any four-letter coupon status, so used or void
                // coupons also become TktSegments, not only active ones.
                Match match = Regex.Match(strLine, regExSegments);

                if (match.Success)
                {
                    string segCarrier = match.Groups["carrier"].Value;
                    // The four-character flight number field is parsed as an integer, which
                    // tolerates surrounding spaces, then padded. " 123" becomes "0123". A
                    // non-numeric field throws FormatException.
                    string segFltNbr = int.Parse(match.Groups["fltNbr"].Value).ToString("D4");
                    string segClass = match.Groups["class"].Value;
                    string segDate = match.Groups["date"].Value;
                    string segOrg = match.Groups["orgdes"].Value.Substring(0, 3);
                    string segDes = match.Groups["orgdes"].Value.Substring(3, 3);
                    // This reads the line after the segment, if there is one.
                    if (i + 1 < responseLines.Length && responseLines[i + 1].Count() >= 63)
                    {
                        // Three characters at columns 60 to 62 of the following line are joined
                        // with fullName. When the next line is shorter, the value from an earlier
                        // segment is reused, because lastDateOfMovement is not reset per segment.
                        lastDateOfMovement = responseLines[i + 1].Substring(60, 3) + " " + fullName;
                    }

                    TktSegment tktSegment = new TktSegment(segCarrier, segFltNbr, segClass, segDate, segOrg, segDes,lastDateOfMovement);
                    tktSegments.Add(tktSegment);
                }
            }
            
            // Create passenger and ticket objects
            Passenger passenger = new Passenger(papName, fullName);
            
            // Check for active ticket markers
            // Track/ticket could be in LFTD or ARPT mode in the ticket screen
            string activeTicketPattern = @"^\s{3}(OPEN|CKIN|ARPT|LFTD)\s[A-Z0-9]{2}";
            // The pattern needs exactly three leading spaces and one of four statuses. A screen
            // with only other statuses adds no ActiveTicket.
            bool isActiveTicket = responseLines.Any(r => Regex.IsMatch(r, activeTicketPattern));
            if (isActiveTicket)
            {
                // If no ISSUED line was found, issuedDate is empty and ParseExact throws
                // FormatException.
                ActiveTicket activeTicket = new ActiveTicket(tktNbr, platingCarrier, DateTime.ParseExact(issuedDate, "ddMMMyy", CultureInfo.InvariantCulture), tktSegments);
                passenger.ActiveTickets.Add(activeTicket);
            }
            
            return passenger;
        }



        /// <summary>
        /// Retrieves real ticket numbers from SSR TKNE entries.
        /// </summary>
        public static List<Passenger> GetTktNbrFromSSRTKNE(BookingFile pnr, List<Passenger> passengers = null)
        {
            // Without parsed passengers, a name-only list is built from the PNR, so SSR numbers
            // can still be attached.
            if (passengers == null || passengers.Count == 0)
            {
                // These passengers have no active tickets, so the caller's ticketed flag has
                // already been computed without them.
                passengers = pnr.Passengers.Select(pap => new Passenger(pap.FullName)).ToList();
            }

            // With no programmatic SSRs, the passenger list is returned unchanged.
            if (pnr.ProgrammaticSsrs.Count == 0)
            {
                return passengers;
            }

            try
            {
                // Every SSR is checked against every passenger, so the work grows with passengers
                // times SSRs.
                foreach (Passenger pap in passengers)
                {
                    foreach (BookingFileProgrammaticSsr ssr in pnr.ProgrammaticSsrs)
                    {
                        ProcessSSRForPassenger(ssr, pap);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "EnlargeBookingFileBuilder GetTktNbrFromSSRTKNE method error");
                // The error is logged here before the exception reaches the caller, so the build
                // stops with no partial result.
                throw ex;
            }

            return passengers;
        }

        /// <summary>
        /// Processes a single SSR for a specific passenger.
        /// </summary>
        private static void ProcessSSRForPassenger(BookingFileProgrammaticSsr ssr, Passenger pap)
        {
            // Only confirmed TKNE SSRs tied to a segment ending after midnight today count. A
            // segment ending later today is kept; one ending earlier is ignored.
            if (ssr.Code != "TKNE" || ssr.StatusCode != "HK" || ssr.Segment == null || ssr.Segment.EndDateTime <= DateTime.Today.Date)
            {
                return;
            }

            // Names are compared with all spaces removed, and only the SSR's first passenger is
            // considered. An SSR with no passengers would throw here.
            if (ssr.Passengers[0].FullName.Replace(" ", "") != pap.PapName.Replace(" ", ""))
            {
                return;
            }

            // Texts shorter than 15 characters are ignored. The first 13 characters are added as
            // the ticket number, with no check for duplicates.
            if (ssr.Text.Length >= 15) // Minimum length for valid TKNE text
            {
                string tktNbr = ssr.Text.Substring(0, 13);
                string conIndicator = ssr.Text.Substring(14, 1);
                pap.SSRTKNENbrs.Add(tktNbr);
            }
        }

        /// <summary>
        /// Get ticket number and last move date of movement from filed fares.
        /// </summary>
        public static List<Passenger> GetTktInfoFromFiledFare(BookingFile pnr)
        {
            List<Passenger> listPassengers = new List<Passenger>();
            // With no filed fares the result is an empty list, not null.
            if (pnr.FiledFares.Count == 0)
            {
                return listPassengers;
            }
            else
            {
                foreach (AirFiledFareQuote ff in pnr.FiledFares)
                {
                    foreach (AirFiledFarePassenger passenger in ff.AdditionalPassengerInformation)
                    {
                        // One Passenger is created per passenger entry of each filed fare quote. A
                        // traveller priced in two quotes appears twice.
                        Passenger pap = new Passenger(passenger.Passenger.FullName);
                        List<TktSegment> tktSegments = new List<TktSegment>();
                        foreach (AirSegment airSegment in ff.Segments.OfType<AirSegment>())
                        {
                            string tktCarrier = airSegment.Carrier.Code;
                            // Flight numbers are zero-padded to four digits, so 85 becomes "0085",
                            // the same form the ticket screen parser produces.
                            string tktFltNbr = airSegment.FlightNumber.ToString("D4");
                            string tktFltClass = airSegment.BookingClass;
                            // The date uses an en-US month abbreviation in mixed case, unlike the
                            // upper-case dates read from ticket screens.
                            string tktFltDate = airSegment.StartDateTime.ToString("ddMMMyy", CultureInfo.GetCultureInfo("en-US"));
                            string tktFltFrom = airSegment.Origin.Code;
                            string tktFltTo = airSegment.Destination.Code;
                            string tktFltLMD = "N/A";
                            // When no filed fare covers the segment for this passenger, the date
                            // stays at the first day of year 1 and tktFltLMD stays "N/A".
                            DateTime tktFiledfareDate = DateTime.Parse("01/01/0001");
                            foreach (AirFiledFareQuote fareQuote in pnr.FiledFares)
                            {
                                foreach (AirFiledFare fare in fareQuote.Fares)
                                {
                                    // Names are joined with ';' and searched as a substring. A
                                    // PapName contained in a longer name also matches.
                                    string strPaps = string.Join(";", fare.Passengers.Select(p => p.FullName).ToArray());
                                    foreach (AirFiledFareSegment airFiledFareSegment in fare.SegmentInformation)
                                    {
                                        // Each fare that covers this segment for the passenger
                                        // overwrites the values. The break leaves only the segment
                                        // loop of the current fare, so the last matching fare
                                        // across all quotes wins.
                                        if (airFiledFareSegment.SegmentNumber == airSegment.SegmentNumber && strPaps.Contains(pap.PapName))
                                        {
                                            string papType = fare.PassengerType.ToString() != "PassengerTypeCode" ? fare.PassengerType.ToString() : GetPapTypeName(fare.SpecificPassengerTypeCode);
                                            // The last-movement text is the baggage allowance
                                            // followed by LAST/FIRST of the quote passenger, not a
                                            // date.
                                            tktFltLMD = airFiledFareSegment.BaggageAllowance + " " + passenger.Passenger.LastName + "/" + passenger.Passenger.FirstName;
                                            tktFiledfareDate = fare.FilingDate.Date;
                                            break;
                                        }
                                    }
                                }
                            }
                            var tktSegment = new TktSegment(tktCarrier, tktFltNbr, tktFltClass, tktFltDate, tktFltFrom, tktFltTo, tktFltLMD, tktFiledfareDate);
                            tktSegments.Add(tktSegment);
                        }
                        // The ticket number and plating carrier come from the filed fare data and
                        // may be null, as the null-conditional operators allow.
                        var activeTicket = new ActiveTicket(passenger?.TicketNumber, ff?.PlatingCarrier?.Code, tktSegments);
                        pap.ActiveTickets.Add(activeTicket);
                        listPassengers.Add(pap);
                    }
                }
            }
            return listPassengers;
        }

        /// <summary>
        /// Maps a specific passenger type code to a readable label. Unrecognised codes are returned
        /// unchanged.
        /// </summary>
        public static string GetPapTypeName(string papTypeCode)
        {
            if (papTypeCode == null)
            {
                return "Passenger type unknown";
            }
            // Codes of three or more characters are matched only on their first three. "CNN"
            // therefore returns "CNN", not "Child".
            if (papTypeCode.Length >= 3)
            {
                switch (papTypeCode.Substring(0, 3))
                {
                    case "STU": return "Student";
                    case "CMA": return "Adult";
                    case "CMP": return "Adult";
                    case "SEA": return "Seaman";
                    case "ITC": return "Adult";
                    default: return papTypeCode;
                }
            }
            // Only one- and two-character codes reach this switch, which looks at the first
            // letter. An empty string throws ArgumentOutOfRangeException here.
            switch (papTypeCode.Substring(0, 1))
            {
                case "C": return "Child";
                case "U": return "Child";
                case "Y": return "Youth";
                case "S": return "Senior";
            }
            return papTypeCode;
        }

        /// <summary>
        /// Retrieves additional flight segment information (class, CO2, meals, distance).
        /// </summary>
        public static List<MyAdditionalSegmentInfo> GetAddSegInfos(BookingFile pnr)
        {
            List<MyAdditionalSegmentInfo> addSegInfos = new List<MyAdditionalSegmentInfo>();
            
            // Segments come from the booking passed in, which in GetBookingFileWithFareInfo is the
            // original bookingFile, not the fare-indexed retrieval.
            foreach (AirSegment airSegment in pnr.AirSegments)
            {
                Dictionary<string, string> travelClasses = GetTravelAndCO2Classes(airSegment);
                // Both keys are always present, because GetTravelAndCO2Classes adds them in its
                // finally block.
                string travelClass = travelClasses["travelClass"];
                string travelClassCO2 = travelClasses["travelClassCO2"];
                
                // Each segment triggers one *SVC terminal command, plus two service calls for
                // segments starting today or later.
                Dictionary<string, string> co2AndMeal = GetCO2AndMealInfo(airSegment, travelClassCO2);
                string co2 = co2AndMeal["co2"];
                string meal = co2AndMeal["meal"];
                
                // The result is in kilometres, rounded with Math.Round's default to-even rule, so
                // 1234.5 becomes 1234.
                double distance = Math.Round(GetDistance(
                    airSegment.Origin.Latitude, airSegment.Origin.Longitude,
                    airSegment.Destination.Latitude, airSegment.Destination.Longitude));
                
                MyAdditionalSegmentInfo info = new MyAdditionalSegmentInfo(
                    airSegment.SegmentNumber, travelClass, co2, meal, distance);
                addSegInfos.Add(info);
            }

            return addSegInfos;
        }

        /// <summary>
        /// Gets travel class information from the service.
        /// </summary>
        public static Dictionary<string, string> GetTravelAndCO2Classes(AirSegment airSegment)
        {
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();
            // A new binding and channel factory are built for each segment, and the factory is
            // aborted in finally on every path.
            BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport)
            {
            };
            var endpointAddress = new System.ServiceModel.EndpointAddress("https://itinerary-service.example/Service/ItineraryService.svc");
            var channelFactory = new ChannelFactory<ISytavelService>(binding, endpointAddress);
            const string auth = "YOUR_SERVICE_AUTH_KEY";
            ISytavelService service = null;
            string travelClass = "unknown";
            // Both values stay "unknown" for past segments and when channel creation fails. They
            // become empty strings when a service call throws.
            string co2TravelClass = "unknown";

            try
            {
                service = channelFactory.CreateChannel();
                SecurityProtocolType sp = ServicePointManager.SecurityProtocol;
                // Segments starting before midnight today are not sent to the service, so they
                // keep "unknown". GetCO2AndMealInfo then leaves their CO2 blank.
                if (airSegment.StartDateTime >= DateTime.Today)
                {
                    try
                    {
                        // The CO2 class name is derived from the travel class returned by the
                        // first call, so the two calls must run in this order.
                        travelClass = service.GetTravelClass(airSegment.BookingClass, airSegment.Carrier.Code, auth);
                        co2TravelClass = service.GetCO2ClassNameFromTravelClass(travelClass, auth);
                    }
                    catch
                    {
                        travelClass = "";
                        co2TravelClass = "";
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "EnlargedBookingFileBuilder GetTravelAndCO2Classes method error");
            }
            finally
            {
                // Adding the keys in finally guarantees callers both entries even after a logged
                // failure.
                keyValuePairs.Add("travelClass", travelClass);
                keyValuePairs.Add("travelClassCO2", co2TravelClass);
                channelFactory.Abort();
            }

            return keyValuePairs;
        }

        /// <summary>
        /// Gets CO2 and meal information from the GDS.
        /// </summary>
        public static Dictionary<string, string> GetCO2AndMealInfo(AirSegment airSegment, string co2TravelClass)
        {
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>()
            {
                { "co2", "" },
                { "meal", ""}
            };

            int segmentNumber = airSegment.SegmentNumber;
            // Segment 2 produces "*SVC2".
            string terminalEntry = "*SVC" + segmentNumber;

            var svcResponse = ExecuteGdsWithRetry(
                () => Helper.GetDesktopFactory().SendTerminalCommand(terminalEntry, "MR", string.Empty, ")>", string.Empty, true),
                $"GetCO2AndMealInfo-SendTerminalCommand-SVC{segmentNumber}");

            var svcLines = svcResponse.ToArray();
            // Contains on the line array checks whole-line equality, so only a line exactly
            // matching this text, leading space included, returns the empty values.
            if (svcLines.Contains(" SERVICE DATA NOT AVAILABLE"))
            {
                return keyValuePairs;
            }

            // The first line containing both CO2 and TOTAL is used. Its fixed columns assume a
            // line of at least 63 characters.
            string co2Line = svcLines.FirstOrDefault(l => l.Contains("CO2") && l.Contains("TOTAL"));
            if (co2Line == null || co2TravelClass == "unknown")
            {
                keyValuePairs["co2"] = "";
            }
            else
            {
                // The line holds two class and value pairs, at columns 15 and 26 and at columns 37
                // and 48. Each is applied only if its class matches, so a match in the second pair
                // overrides the first.
                AddCO2Info(keyValuePairs, co2Line.Substring(15, 10).Trim(), co2Line.Substring(26, 11).Trim().ToLower(), co2TravelClass);
                AddCO2Info(keyValuePairs, co2Line.Substring(37, 10).Trim(), co2Line.Substring(48, 15).Trim().ToLower(), co2TravelClass);
            }

            // When the first line is a segment-number error, there is no meal text. Otherwise the
            // meal is read from columns 27 to 56 of the line padded to that width.
            string mealLine = svcLines[0].Contains("CK SGMT NBR") ? null : svcLines[0];
            keyValuePairs["meal"] = mealLine != null ? mealLine.PadRight(57).Substring(27, 30).Trim().ToLower() : "";

            return keyValuePairs;
        }

        /// <summary>
        /// Adds CO2 information if the class matches.
        /// </summary>
        private static void AddCO2Info(Dictionary<string, string> keyValuePairs, 
            string co2ClassFromLine, string co2Value, string co2TravelClass)
        {
            // Classes are compared ignoring case, under the current culture.
            if (string.Equals(co2ClassFromLine, co2TravelClass, StringComparison.CurrentCultureIgnoreCase))
            {
                // The value is already lower-cased, so a bare unit with no number becomes "0.00
                // kg".
                keyValuePairs["co2"] = (co2Value == "kg") ? "0.00 kg" : co2Value;
            }
        }

        /// <summary>
        /// Calculates distance between two coordinates using Haversine formula.
        /// </summary>
        public static double GetDistance(double lat1, double lon1, double lat2, double lon2)
        {
            // Inputs are in degrees and are converted to radians before the haversine terms are
            // built.
            double dLat = DegreeToRadian(lat2 - lat1);
            double dLon = DegreeToRadian(lon2 - lon1);
            
            double a = (Math.Sin(dLat / 2) * Math.Sin(dLat / 2)) +
                      (Math.Cos(DegreeToRadian(lat1)) * Math.Cos(DegreeToRadian(lat2)) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2));
            
            // Example: from (0, 0) to (0, 1), a is about 7.615e-5 and the angle about 0.017453
            // rad, giving about 111.19 km. Identical points give 0.
            double angle = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            double distance = 6371 * angle; // Earth radius 6371 km
            return distance;
        }

        private static double DegreeToRadian(double angle)
        {
            // 180 degrees gives π, and 90 degrees gives π/2.
            return Math.PI * angle / 180.0;
        }
    }
}
