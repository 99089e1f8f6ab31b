/*
 * Reacts to terminal entries containing #ITIN. A bare command loads the user profile and opens, or
 * brings forward, one shared itinerary window. An entry ending in '#ITIN <address>' instead emails
 * the current booking as HTML without opening any window. The window and its view live in static
 * fields shared by all Handler instances, and the window's Closed handler clears them, disposes
 * the view's browsers and shuts down the logger. Direct send raises Helper.DirectSend for the
 * duration of the send, clears it in a finally block, and takes its display options and template
 * from PluginConfiguration rather than from the UI.
 */
using WelviRio.Common;
using WelviRio.Model;
using WelviRio.Services;
using WelviRio.Views;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Controls.Pnr;
using Travelport.Smartpoint.Core.Common;
using WelviRio.SytavelServiceReference;
using Travelport.Smartpoint.Helpers.UI;
using Travelport.TravelData;
using static System.Net.WebRequestMethods;
using System.Windows;
using Travelport.TravelData.Factory;


namespace WelviRio
{
    internal class Handler
    {
        /// <summary>
        /// Static, so at most one window exists per process; null means no window is open, and both
        /// OpenItineraryWindow and HandlePNRViewerChange branch on it.
        /// </summary>
        private static ISmartDialogWindow spWindow;
        private static ItineraryDisplayView itinWindow;

        /// <summary>
        /// Matches #ITIN anywhere in the entry, case-insensitively, so it also matches the
        /// direct-send form; the stricter directSendRegex is tested only after this one succeeds.
        /// </summary>
        readonly Regex itinRegex = new Regex("#ITIN", RegexOptions.IgnoreCase);
        readonly Regex directSendRegex = new Regex(@"#ITIN (?<emailaddress>[a-zA-Z0-9_\-\.]+@[a-zA-Z0-9_\-\.]+\.[a-zA-Z]{2,5})$", RegexOptions.IgnoreCase);
        public Handler()
        {
            Initialize();
        }
        /// <summary>
        /// async void means callers cannot await this or observe its exceptions, so each awaited
        /// step handles its own failures. e.Handled is set before the first await, so the entry is
        /// marked as consumed while the handler is still running synchronously.
        /// </summary>
        public async void HandleInputCommand(TerminalEventArgs e)
        {
            if (itinRegex.Match(e.TerminalEntry).Success)
            {
                e.Handled = true;
                PluginLogger.Instance.Information("Command acknowledged: {TerminalEntry}", e.TerminalEntry);

                // Check for direct send command with email address
                var directSendMatch = directSendRegex.Match(e.TerminalEntry);
                if (directSendMatch.Success)
                {
                    // DIRECT SEND MODE: Send email to specified address without UI
                    PluginLogger.Instance.Information("Direct send command acknowledged: {TerminalEntry}", e.TerminalEntry);
                    try
                    {
                        // In direct-send mode a profile failure ends the command, because the
                        // feature check below needs the loaded profile.
                        await LoadUserProfile();
                    }
                    catch (Exception ex)
                    {
                        PluginLogger.Instance.Error(ex, "Failed to load user profile");
                        Helper.SendTerminalOutput(Environment.NewLine + "Error loading user profile. Please try again.");
                        PluginLogger.Shutdown();
                        return;
                    }

                    // Check if Itinerary+ feature is allowed
                    if (!UserProfile.FeatureAllowed("direct-send"))
                    {
                        Helper.SendTerminalOutput(Environment.NewLine + "Direct Send feature is available in paid Itinerary+ version only." + "\n" + "You can order Itinerary+ at www.vendor.example/itinerary", false);
                        PluginLogger.Shutdown();
                        return;
                    }

                    string emailAddress = directSendMatch.Groups["emailaddress"].Value;

                    // Show processing message
                    Helper.SendTerminalOutput(Environment.NewLine + "Processing...", false);

                    // Execute headless itinerary send
                    bool success = await ExecuteDirectSendAsync(emailAddress);

                    if (success)
                    {
                        Helper.SendTerminalOutput(Environment.NewLine + "Itinerary sent to " + emailAddress);
                    }
                    else
                    {
                        Helper.SendTerminalOutput(Environment.NewLine + "Failed to send itinerary. Please check the logs.");
                    }

                    // The logger is shut down after both the success and failure outcomes,
                    // matching the two early returns above.
                    PluginLogger.Shutdown();
                }
                else
                {
                    // NORMAL MODE: Open the UI
                    try
                    {
                        await LoadUserProfile();
                    }
                    catch (Exception ex)
                    {
                        // In window mode a profile failure is only logged, and the window still
                        // opens.
                        PluginLogger.Instance.Information("Failed to load user. Error: {ErrorMessage}", ex.Message);
                    }
                    OpenItineraryWindow();
                }
            }
        }

        /// <summary>
        /// Executes the itinerary send operation in headless mode (no UI)
        /// </summary>
        /// <param name="emailAddress">The recipient email address</param>
        /// <returns>True if successful, false otherwise</returns>
        private static async Task<bool> ExecuteDirectSendAsync(string emailAddress)
        {
            // DirectSend is raised before any work and reset in the finally block, so it is
            // cleared whether the send returns or throws. Any exception from configuration, PNR
            // retrieval, template loading, HTML building or sending ends up in the catch and
            // yields false.
            try
            {
                PluginLogger.Instance.Information("DirectSend: Starting headless execution for {EmailAddress}", emailAddress);
                Helper.DirectSend = true;

                // Load configuration
                PluginConfiguration.Load("WelviRio.config");

                // Get the booking file
                var desktopFactory = Helper.GetDesktopFactory();
                // The current booking file is read through ExecuteGdsWithRetry rather than
                // directly, so that helper's retry handling applies to this host call.
                var bookingFile = EnlargedBookingFileBuilder.ExecuteGdsWithRetry(() => desktopFactory.RetrieveCurrentBookingFile(), "DirectSend-GetPNR");

                // A null booking or one without segments ends the send with false before any
                // template or mail work is done.
                if (bookingFile == null || bookingFile.Segments.Count <= 0)
                {
                    PluginLogger.Instance.Warning("DirectSend: No segments found in PNR");
                    return false;
                }

                PluginLogger.Instance.Information("DirectSend: PNR retrieved - {RecordLocator}", bookingFile.RecordLocator);

                // Build the model using existing infrastructure
                EnlargedBookingFile pnr = EnlargedBookingFileBuilder.GetBookingFileWithFareInfo(bookingFile);
                ItinModel itinModel = new ItinModel();

                // Map booking data
                BookingFileMapper.Map(pnr, itinModel);

                // Copy display preferences from PluginConfiguration
                itinModel.DisplayHeader = PluginConfiguration.Instance.DisplayHeader;
                itinModel.DisplayPassengers = PluginConfiguration.Instance.DisplayPassengers;
                itinModel.DisplayAirContent = PluginConfiguration.Instance.DisplayAirContent;
                itinModel.DisplayBookingClass = PluginConfiguration.Instance.DisplayBookingClass;
                itinModel.DisplayCO2 = PluginConfiguration.Instance.DisplayCO2;
                itinModel.DisplaySSRTKNE = PluginConfiguration.Instance.DisplaySSRTKNE;
                itinModel.DisplaySSR = PluginConfiguration.Instance.DisplaySSR;
                itinModel.DisplayNonAirContent = PluginConfiguration.Instance.DisplayNonAirContent;
                itinModel.DisplayFare = PluginConfiguration.Instance.DisplayFare;
                itinModel.DisplayFareDetails = PluginConfiguration.Instance.DisplayFareDetails;
                itinModel.DisplayViewTrip = PluginConfiguration.Instance.DisplayViewTrip;
                itinModel.DisplayTrawys = PluginConfiguration.Instance.DisplayTrawys;
                itinModel.DisplayBookingCom = PluginConfiguration.Instance.DisplayBookingCom;
                itinModel.DisplayRMK = PluginConfiguration.Instance.DisplayRMK;
                itinModel.DisplayFooter = PluginConfiguration.Instance.DisplayFooter;

                // CO2 Offset link display
                if (UserProfile.FeatureAllowed("co2-offset"))
                {
                    // The CO2 offset link is enabled only when the feature is allowed and the
                    // mapped model has a PHCO2OffsetLink placeholder; otherwise DisplayCO2OffSet
                    // keeps its default.
                    if (itinModel.PlaceHolders.Exists(p => p.Id == "PHCO2OffsetLink"))
                        itinModel.DisplayCO2OffSet = true;
                }

                PluginLogger.Instance.Information("DirectSend: ItinModel configured");

                // Get template
                string templateName = PluginConfiguration.Instance.ItinTemplateFile;
                // A missing source defaults to Local, and a name that TryParse rejects also falls
                // back to Local; matching ignores case, so 'premiumonline' parses to
                // PremiumOnline, while 'Remote' becomes Local.
                string templateSourceStr = PluginConfiguration.Instance.ItinTemplateSource ?? "Local";
                if (!Enum.TryParse(templateSourceStr, true, out Model.TemplateSourceType templateSource))
                    templateSource = Model.TemplateSourceType.Local;

                string templateHtml = await PluginTemplatesHelper.GetTemplateContentAsync(templateName, templateSource);
                PluginLogger.Instance.Information("DirectSend: Template loaded - {TemplateName} from {TemplateSource}", templateName, templateSource);

                // Build HTML
                string htmlItinerary = HtmlBuilder.BuildHtml(itinModel, templateHtml);
                PluginLogger.Instance.Information("DirectSend: HTML built successfully");

                // Generate email subject
                string predmetMailuItinneboEt = pnr.BookingFile.TicketNumbersExists ? "ELECTRONIC TICKET" : "ITINERARY";
                // The subject reads '<ELECTRONIC TICKET or ITINERARY> for <name or locator>' plus
                // an optional departure date. The record locator is kept only when the booking has
                // no passengers; otherwise the first passenger's last and first name replace it.
                // Example: an unticketed booking with first passenger SMITH JOHN and no air
                // segments gives 'ITINERARY for SMITH JOHN'.
                string predmetMailuPapNameneboRloc = pnr.BookingFile.RecordLocator;
                if (pnr.BookingFile.Passengers.Count > 0)
                {
                    predmetMailuPapNameneboRloc = pnr.BookingFile.Passengers[0].LastName + " " + pnr.BookingFile.Passengers[0].FirstName;
                }

                string dateFormat = PluginConfiguration.Instance.DateFormat;
                // The date comes from the first air segment, formatted with the configured pattern
                // in the invariant culture; slashes become underscores on the next line, and
                // without air segments the date part is left out.
                string DatumOdletu = pnr.BookingFile.AirSegments.Count() > 0 ? pnr.BookingFile.AirSegments[0].StartDateTime.ToString(dateFormat, System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
                string predmetMailuDatum = !string.IsNullOrEmpty(DatumOdletu) ? " departure date " + DatumOdletu.Replace("/", "_") : "";
                string predmetEmailu = predmetMailuItinneboEt + " for " + predmetMailuPapNameneboRloc + predmetMailuDatum;
                // The attachment name replaces the subject's spaces and dots with underscores,
                // e.g. 'ITINERARY for SMITH JOHN' becomes 'ITINERARY_for_SMITH_JOHN'.
                string pdfFileName = predmetEmailu.Replace(" ", "_").Replace(".", "_");

                // Get recipient address - use the direct send address from command
                string[] addresses = new string[] { emailAddress };

                PluginLogger.Instance.Information("DirectSend: Sending email to {EmailAddress}", emailAddress);

                // Send email based on configured method
                if (PluginConfiguration.Instance.GmailYes)
                {
                    // Exactly one transport is used: Gmail if enabled, else Outlook, else the
                    // generic sender, which also receives the whole configuration. Gmail wins when
                    // both flags are set, and the Outlook call is not awaited.
                    await GmailSender.SendGmail(predmetEmailu, htmlItinerary, addresses, pdfFileName, pnr);
                }
                else if (PluginConfiguration.Instance.OutlookYes)
                {
                    OutlookSender.SendEmail(predmetEmailu, htmlItinerary, addresses, pdfFileName, pnr);
                }
                else
                {
                    await EmailSender.SendEmail(predmetEmailu, htmlItinerary, addresses, PluginConfiguration.Instance, pdfFileName, pnr);
                }

                PluginLogger.Instance.Information("DirectSend: Email sent successfully");
                // Success here means the chosen sender returned without throwing.
                return true;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "DirectSend: Failed to execute headless send");
                return false;
            }
            finally
            {
                Helper.DirectSend = false;
            }
        }
        internal void HandleOutputCommand(TerminalEventArgs e)
        {

        }
        /// <summary>
        /// Refreshes the open window when the displayed booking changes; nothing happens without a
        /// booking or without an open window. The cast relies on OpenItineraryWindow setting the
        /// window's content to an ItineraryDisplayView.
        /// </summary>
        internal void HandlePNRViewerChange(BookingFileDisplayedEventArgs e)
        {
            if (e.BookingFile == null) return;

            if (spWindow == null) return;

            var displayView = (ItineraryDisplayView)spWindow.Content;

            displayView.RefreshItinerary(e.BookingFile);
        }
        /// <summary>
        /// Loads a profile when none exists, or when the current PCC, upper-cased, is not among the
        /// cached profile's AuthorizedPCCs; otherwise the cached profile is reused. Exceptions from
        /// the lookup or from UserProfile.Load propagate to the caller.
        /// </summary>
        public static async Task LoadUserProfile()
        {
            var currPCC = UIHelper.Instance.CurrentTEControl.Connection.HostUserSettings.CurrentPcc.ToUpper();
            if (UserProfile.Instance == null)
            {
                await UserProfile.Load(currPCC);
            }
            else
            {
                if (!UserProfile.Instance.AuthorizedPCCs.Contains(currPCC))
                    await UserProfile.Load(currPCC);
            }
        }
        /// <summary>
        /// Creates the window once and reuses it, so a second call only activates the existing
        /// window. The Closed subscription is what resets the static fields, which lets a new
        /// window be created after the user closes this one.
        /// </summary>
        public static void OpenItineraryWindow()
        {
            if (spWindow == null)
            {
                spWindow = UIHelper.Instance.CreateNewSmartDialogWindow("SIMPLE_TEMPLATE_VIEW");
                itinWindow = new ItineraryDisplayView();
                spWindow.Content = itinWindow;
                spWindow.SizeToContent = SizeToContent.WidthAndHeight;
                spWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                spWindow.Title = WelviRio.Properties.Resources.MAIN_WINDOW_TITLE;
                spWindow.Closed += SpWindow_Closed;
                Environment.SetEnvironmentVariable("itinWindow", "Open");
                spWindow.Show();
            }
            else
            {
                spWindow.Activate();
            }
        }
        /// <summary>
        /// Besides closing the window, clears the direct-send flag and the stored recipient
        /// addresses so neither carries over to the next use.
        /// </summary>
        public static void CloseItineraryWindow()
        {
            spWindow.Close();
            // Reset DirectSend flag when window is closed (e.g., user cancels direct send mode)
            Helper.DirectSend = false;
            Helper.DirectSendEmailsAddresses = "";
        }
        /// <summary>
        /// Unsubscribes first and nulls both static fields so the next OpenItineraryWindow builds a
        /// fresh window; the view's browsers are disposed before the view reference is dropped. The
        /// variable written here is csWindow, not the itinWindow variable set on opening.
        /// </summary>
        private static void SpWindow_Closed(object sender, EventArgs e)
        {
            spWindow.Closed -= SpWindow_Closed;

            // Dispose WebView2 browsers to release COM objects and file locks
            itinWindow?.DisposeBrowsers();

            spWindow = null;
            itinWindow = null;
            Helper.SendTerminalOutput(Environment.NewLine, true);
            Environment.SetEnvironmentVariable("csWindow", "Closed");
            PluginLogger.Shutdown();
        }
        /// <summary>
        /// Sets csWindow to Never Opened each time a Handler is constructed.
        /// </summary>
        private void Initialize()
        {
            Environment.SetEnvironmentVariable("csWindow", "Never Opened");
        }
    }
}
