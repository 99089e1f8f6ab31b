/*
 * Code-behind for a WPF control that renders a booking's itinerary as HTML in one WebView2
 * (browserMain), shows a footer page in a second one (browserFooter), and sends, prints or shares
 * the result. On load it starts browser initialization once, restores the checkbox and
 * template-picker state from PluginConfiguration, and calls InitializePnr. InitializePnr builds
 * pnr and itinModel and triggers ShowTemplateAsync, which merges the model into the chosen
 * template and stores the output in htmlItinerary for SendItinerary. Every browser call waits on
 * browserReadyTcs, so work requested before initialization finishes runs afterwards, and it is
 * skipped once initialization fails or the browsers are disposed. The isInitializing and
 * isApplyingTemplateFilter flags make the change handlers ignore selection changes that the code
 * itself causes.
 */
using WelviRio.Common;
using WelviRio.Model;
using WelviRio.Properties;
using WelviRio.Services;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Helpers.UI;
using Travelport.TravelData;

namespace WelviRio.Views
{
    public partial class ItineraryDisplayView : UserControl
    {
        // Private fields
        private string htmlItinerary;
        /// <summary>
        /// Booking plus fare data from EnlargedBookingFileBuilder, replaced on every InitializePnr;
        /// the code treats null as "no booking" and shows NoPnrUrl.
        /// </summary>
        private EnlargedBookingFile pnr;
        /// <summary>
        /// View model rendered by ShowTemplateAsync; recreated by InitializePnr and by every
        /// passenger change, and its Display flags are copied from configuration before each
        /// render.
        /// </summary>
        private ItinModel itinModel;
        /// <summary>
        /// Items of the passenger drop-down: two synthetic entries whose LastName is exactly "All "
        /// (trailing space) come first, followed by the booking's real passengers; other methods
        /// recognise the synthetic entries by that exact value.
        /// </summary>
        private List<Person> passengers;
        /// <summary>
        /// Null means "all passengers"; ComboBoxPassenger_Changed sets it to null for the synthetic
        /// "All " entries and for entries whose text contains GROUP.
        /// </summary>
        public Person selectedPassenger;
        public string selectedTemplate;
        public string dateFormat;
        public string selectedPhoneNumber;

        // Tracks whether initialization is complete (absorbs post-load SelectionChanged events)
        private bool isInitializing = true;

        // Template source filter (top-row picker)
        private const string TemplateFilterLocal = "Local";
        /// <summary>
        /// Compared case-insensitively with the Tag of the source picker's ComboBoxItems and
        /// persisted as ItinTemplateFilterSource.
        /// </summary>
        private const string TemplateFilterOnline = "Online";
        /// <summary>
        /// Full template list, loaded once during UserControl_Loaded; ApplyTemplateSourceFilter
        /// derives the visible subset from it, so it stays empty until that load finishes.
        /// </summary>
        private List<TemplateListItem> allTemplateItems = new List<TemplateListItem>();
        /// <summary>
        /// True while ApplyTemplateSourceFilter swaps the template list, so
        /// ComboBoxItinTemplate_Changed ignores the selection changes that the swap raises.
        /// </summary>
        private bool isApplyingTemplateFilter = false;

        /// <summary>
        /// Page shown when no model or booking is available, or when the initial load fails.
        /// </summary>
        private const string NoPnrUrl = "https://static.example/itin/nopnr.html";

        // Completed once both browsers are initialized (or faulted when initialization fails)
        private readonly TaskCompletionSource<bool> browserReadyTcs = new TaskCompletionSource<bool>();

        // Constructor
        public ItineraryDisplayView()
        {
            // If a step throws, the steps after it are skipped and the exception is reported in a
            // message box instead of reaching the host.
            try
            {
                PluginConfiguration.Load("WelviRio.config");
                InitializeComponent();
                // The returned task is not awaited, so construction continues while the check
                // runs; the method logs its own exceptions.
                NewerVersionCheck();
                TxtEmail.Focus();
            }
            catch (Exception ex)
            {
                ShowError("Initialization error", ex);
            }
        }

        /// <summary>
        /// Shows either the update link, with a tooltip that lists both versions, or the
        /// installed-version label. Any exception, including a failed lookup, is logged at
        /// Information level and leaves both hidden.
        /// </summary>
        private async Task NewerVersionCheck()
        {
            try
            {
                var vInfo = await ItinVersionChecker.GetLatestVersionInfoAsync();
                if (vInfo.LatestVersion.IsNewerVersion)
                {
                    // A malformed link makes the Uri constructor throw, which goes to the catch
                    // and leaves the update link hidden.
                    var uri = new Uri(vInfo.LatestVersion.VersionLink);
                    hyperlinkDownloadUpdate.NavigateUri = uri;
                    hyperlinkDownloadUpdate.ToolTip = "Installed version: " + vInfo.InstalledVersion.Version.ToString()
                        + "\nLatest version: " + vInfo.LatestVersion.Version.ToString()
                        + "\nClick here and open installation file when it's downloaded.";
                    textBlockUpdateVersionLink.Visibility = Visibility.Visible;
                }
                else
                {
                    lblInstalledVersion.Content = "ver. " + vInfo.InstalledVersion.Version.ToString();
                    lblInstalledVersion.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Information("Version check failed", ex);
            }
        }

        /// <summary>
        /// Initialize both browsers asynchronously.
        /// This prevents UI thread blocking and handles initialization failures gracefully.
        /// </summary>
        private async Task InitializeBrowsersAsync()
        {
            try
            {
                // The environment task is static, so every instance of this control shares one
                // environment and user-data folder.
                var environment = await GetWebViewEnvironmentAsync();
                // Both browsers are awaited one after the other on the same environment; if the
                // first one throws, the footer browser is never initialized.
                await browserMain.EnsureCoreWebView2Async(environment);
                await browserFooter.EnsureCoreWebView2Async(environment);

                // Keep the WebView2 chrome light even when Windows runs in dark mode:
                // guarantees light scrollbars and form controls next to the white itinerary.
                browserMain.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;

                // The footer page opens its links in new windows; route them
                // to the default browser and cancel the WebView's new-window popups.
                browserFooter.CoreWebView2.NewWindowRequested += (s, e) =>
                {
                    // Setting Handled stops WebView2 from opening its own popup window; the URI
                    // goes to the shell instead.
                    e.Handled = true;
                    OpenExternally(e.Uri);
                };

                PluginLogger.Instance.Information("Both browsers initialized successfully");
                // Releases every caller waiting in WaitForBrowsersAsync. TrySetResult is used so
                // that a second completion does not throw.
                browserReadyTcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                // Don't crash the app if initialization fails
                browserReadyTcs.TrySetException(ex);
                // browserReadyTcs is faulted before the rethrow, so waiting callers get false
                // instead of waiting forever, while UserControl_Loaded still receives the
                // exception to report.
                throw;
            }
        }

        // Shared environment with a fixed user-data folder under local application data.
        // Created on first use and recreated when the previous attempt failed.
        private static Task<CoreWebView2Environment> GetWebViewEnvironmentAsync()
        {
            // A task that is still running or has completed successfully is reused; a faulted or
            // canceled one is replaced, so a later control retries creating the environment.
            if (webViewEnvironment == null || webViewEnvironment.IsFaulted || webViewEnvironment.IsCanceled)
            {
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SYTAVEL Travel Systems", "SYTAVEL Itinerary", "WebView2");
                // A null browser folder makes CreateAsync use the installed WebView2 runtime, and
                // the fixed user-data folder keeps cache and profile across runs.
                webViewEnvironment = CoreWebView2Environment.CreateAsync(null, userDataFolder);
            }
            return webViewEnvironment;
        }

        /// <summary>
        /// Returns true only when initialization succeeded and DisposeBrowsers has not run, and
        /// false when it failed. If the control is never loaded, the task stays pending and callers
        /// keep waiting.
        /// </summary>
        private async Task<bool> WaitForBrowsersAsync()
        {
            try
            {
                await browserReadyTcs.Task;
                return !browsersDisposed;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Disposes both WebView2 browsers, for use when the host window closes.
        /// </summary>
        public void DisposeBrowsers()
        {
            // The flag is set before disposing, so pending waiters and the catch filter in
            // UserControl_Loaded treat later failures as shutdown, not as errors.
            browsersDisposed = true;
            browserMain.Dispose();
            browserFooter.Dispose();
        }

        /// <summary>
        /// Does nothing when the browsers are unavailable; no error is shown.
        /// </summary>
        private async Task NavigateAsync(Microsoft.Web.WebView2.Wpf.WebView2 browser, string url)
        {
            if (!await WaitForBrowsersAsync()) return;
            browser.CoreWebView2.Navigate(url);
        }

        // Large previews go through a temp file instead of NavigateToString.
        private async Task ShowHtmlAsync(string html)
        {
            if (!await WaitForBrowsersAsync()) return;

            // The limit is measured in string length, meaning UTF-16 characters: 499,999
            // characters go through NavigateToString, and 500,000 or more go through the temp
            // file.
            const int navigateToStringLimit = 500000;
            if (html.Length < navigateToStringLimit)
            {
                browserMain.NavigateToString(html);
                return;
            }

            // The file name is fixed, so each large preview overwrites the previous one in the
            // user's temp folder.
            string filePath = Path.Combine(Path.GetTempPath(), "WelviRio_preview.html");
            File.WriteAllText(filePath, html, System.Text.Encoding.UTF8);
            browserMain.CoreWebView2.Navigate(new Uri(filePath).AbsoluteUri);
        }

        private static void OpenExternally(string url)
        {
            // UseShellExecute lets the default handler for the URL open it; failures are only
            // logged.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { PluginLogger.Instance.Error(ex, "Cannot open link {Url}", url); }
        }

        // Event handler when UserControl is loaded
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Initialize both browsers exactly once per control instance. Disposal and
                // environment creation are asynchronous, so never allow a second request to
                // start while the first initialization is still pending.
                if (browserInitTask == null)
                    browserInitTask = InitializeBrowsersAsync();
                // A later Loaded event, for example after the control is re-parented, awaits the
                // same task instead of starting a second initialization.
                await browserInitTask;

                // Log browser versions for diagnostics
                LogBrowserVersions();
            }
            catch when (browsersDisposed)
            {
                // Returning here skips the profile and settings setup as well, because the control
                // is being torn down.
                return;
            }
            catch (WebView2RuntimeNotFoundException runtimeEx)
            {
                PluginLogger.Instance.Error(runtimeEx, "WebView2 Runtime not found");
                // The method goes on to the profile and settings setup; browser calls made later
                // return early because browserReadyTcs is faulted.
                ShowErrorString("The itinerary preview needs Microsoft Edge WebView2 Runtime, which is not installed on this computer.\r\n\r\nDownload it from https://go.microsoft.com/fwlink/p/?LinkId=2124703, install it and reopen the Itinerary window.");
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "WebView2 initialization failed");
                ShowError("The itinerary preview could not start.", ex);
            }

            try
            {
                // A null profile skips both branches, so no user name is shown and the footer page
                // is not loaded.
                if (UserProfile.Instance != null)
                {
                    // These two user names select the unlicensed layout: a gray-bordered version
                    // label, the order-form link and the free footer page.
                    if (UserProfile.Instance.UserName == "PUBLICUSER" || UserProfile.Instance.UserName == "Registered User")
                    {
                        lblInstalledVersion.BorderBrush = System.Windows.Media.Brushes.Gray;
                        lblInstalledVersion.BorderThickness = new Thickness(1);
                        lblUserName.Content = UserProfile.Instance.UserName;
                        lblUserName.Visibility = Visibility.Visible;

                        var uri = new Uri("https://form.jotform.com/ORDER_FORM_ID");
                        hyperlinkOrderForm.NavigateUri = uri;
                        hyperlinkOrderForm.ToolTip = "With Itinerary+ you will get support of:"
                            + "\n- Airline logos"
                            + "\n- EK transfer service (SUR segment)"
                            + "\n- Banner storage on our server"
                            + "\n- Direct send"
                            + "\n- Meal and distance";
                        textBlockOrderFormLink.Visibility = Visibility.Visible;

                        // Waits for browser initialization before navigating the footer; if the
                        // browsers are unavailable the call does nothing.
                        await NavigateAsync(browserFooter, "https://static.example/itin/SytavelFooter.html");
                    }
                    else
                    {
                        // Any other user name gets the green version label and the paid footer
                        // page.
                        lblInstalledVersion.Background = System.Windows.Media.Brushes.LightGreen;
                        lblUserName.Content = UserProfile.Instance.UserName;
                        lblUserName.Visibility = Visibility.Visible;

                        await NavigateAsync(browserFooter, "https://static.example/itin/SytavelFooterPaid.html");
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError("User profile load error. Please close Itinerary a try it again.\nPlease verify if you are signed on (SON) to the GDS.", ex);
            }

            try
            {
                // isInitializing is still true (from its initializer until InitializePnr ends), so
                // setting these checkboxes does not make CheckBoxChanged save or re-render.
                ChkHeader.IsChecked = PluginConfiguration.Instance.DisplayHeader;
                ChkPax.IsChecked = PluginConfiguration.Instance.DisplayPassengers;
                ChkAirContent.IsChecked = PluginConfiguration.Instance.DisplayAirContent;
                ChkBookingClass.IsChecked = PluginConfiguration.Instance.DisplayBookingClass;
                ChkCO2.IsChecked = PluginConfiguration.Instance.DisplayCO2;
                ChkSSRTKNE.IsChecked = PluginConfiguration.Instance.DisplaySSRTKNE;
                ChkSSR.IsChecked = PluginConfiguration.Instance.DisplaySSR;
                ChkNonAirContent.IsChecked = PluginConfiguration.Instance.DisplayNonAirContent;
                ChkFare.IsChecked = PluginConfiguration.Instance.DisplayFare;
                ChkFareDetails.IsChecked = PluginConfiguration.Instance.DisplayFareDetails;
                ChkViewTrip.IsChecked = PluginConfiguration.Instance.DisplayViewTrip;
                ChkTrawys.IsChecked = PluginConfiguration.Instance.DisplayTrawys;
                ChkBookingCom.IsChecked = PluginConfiguration.Instance.DisplayBookingCom;
                ChkRMK.IsChecked = PluginConfiguration.Instance.DisplayRMK;
                ChkFooter.IsChecked = PluginConfiguration.Instance.DisplayFooter;
                ComboBoxItinTemplate.DisplayMemberPath = nameof(TemplateListItem.DisplayName);

                // Top-row filter: restore saved Local/Online selection, then load + filter templates.
                SetTemplateSourceSelection(PluginConfiguration.Instance.ItinTemplateFilterSource);
                // The await yields the UI thread; selection handlers stay suppressed because
                // isInitializing is still true.
                allTemplateItems = await PluginTemplatesHelper.GetPluginTemplateItemsAsync();
                // If the saved template is not in the filtered list, this replaces
                // ItinTemplateFile and ItinTemplateSource in memory with the first enabled
                // template.
                ApplyTemplateSourceFilter();

                // Format used for the segment dates in the email subject; it is applied with the
                // invariant culture.
                dateFormat = PluginConfiguration.Instance.DateFormat;

                // Only an empty string disables the Booking.com checkbox, and its checked state is
                // kept; a null value leaves it enabled.
                if (PluginConfiguration.Instance.BookingComAid == "") ChkBookingCom.IsEnabled = false;
                // Fare details cannot be shown without the fare; this change happens during
                // initialization, so it is not saved until the next SaveConfiguration.
                if (!PluginConfiguration.Instance.DisplayFare) ChkFareDetails.IsChecked = false;
                // The preview button is shown only for the Outlook path, the only sender that
                // receives the doPreview flag.
                if (PluginConfiguration.Instance.OutlookYes) BtnPreviewItin.Visibility = Visibility.Visible;
                ChkPlainText.IsChecked = PluginConfiguration.Instance.PlainTextEmailYes;
                // Calendar attachment is a licensed feature: without the license the toggle
                // stays checked and locked.
                if (!UserProfile.FeatureAllowed("calendar-file"))
                {
                    ChkCalendar.IsChecked = true;
                    ChkCalendar.IsEnabled = false;
                }
                else
                {
                    ChkCalendar.IsChecked = PluginConfiguration.Instance.CalendarFileYes;
                    ChkCalendar.IsEnabled = true;
                }

                // isInitializing is cleared only inside InitializePnr, so the change handlers stay
                // inactive until this call runs. Null is passed as the booking file, and the
                // builder's result decides whether a booking is displayed.
                InitializePnr(null);
            }
            catch (Exception ex)
            {
                // Any failure in the settings or booking setup falls back to the no-booking page.
                PluginLogger.Instance.Error(ex, "Error loading initial PNR");
                await NavigateAsync(browserMain, NoPnrUrl);
            }
        }


        /// <summary>
        /// Called by both send buttons, with doPreview true only for the preview button. It checks
        /// inputs in order (addresses, then SMTP settings), builds the subject and file name from
        /// pnr, and sends the HTML from the last render. The finally block re-enables the button
        /// even after an early return.
        /// </summary>
        public async void SendItinerary(bool doPreview)
        {
            try
            {
                BtnSendItin.IsEnabled = false;
                // Only emptiness is checked here; the address text itself is passed on as entered.
                if (string.IsNullOrEmpty(TxtEmail.Text))
                {
                    ShowInfo("Please enter email address");
                    return;
                }


                // SMTP settings are required only when neither Gmail nor Outlook is enabled, and
                // only the first missing value is reported.
                if (!PluginConfiguration.Instance.GmailYes && !PluginConfiguration.Instance.OutlookYes)
                {
                    if (string.IsNullOrEmpty(PluginConfiguration.Instance.SmtpHost)) {
                        ShowInfo("Please enter Smtp url into the configuration (use the gear icon at top-right corner)");
                        return;
                    }
                    if (string.IsNullOrEmpty(PluginConfiguration.Instance.SmtpUser)) {
                        ShowInfo("Please enter Smtp user into the configuration (use the gear icon at top-right corner)");
                        return;
                    }
                    if (string.IsNullOrEmpty(PluginConfiguration.Instance.SmtpPassword)) {
                        ShowInfo("Please enter Smtp password into the configuration (use the gear icon at top-right corner)");
                        return;
                    }
                    if (string.IsNullOrEmpty(PluginConfiguration.Instance.SmtpSenderAddress)) {
                        ShowInfo("Please enter sender email address into the configuration (use the gear icon at top-right corner)");
                        return;
                    }

                }

                selectedPassenger = (Person)ComboBoxPassengers.SelectedItem;
                string[] addresses = TxtEmail.Text.Replace(" ", ";").Replace(",", ";").Split(";".ToCharArray());
                // The subject starts with ELECTRONIC TICKET when the booking has ticket numbers,
                // and with ITINERARY otherwise.
                string predmetMailuItinneboEt = pnr.BookingFile.TicketNumbersExists ? "ELECTRONIC TICKET" : "ITINERARY";
                string predmetMailuPapNameneboRloc;

                // Name part of the subject: a single-passenger booking always uses "Last First", a
                // selected real passenger uses that passenger's name, and an "All " entry or no
                // selection with several passengers uses the record locator.
                if (selectedPassenger != null || pnr.BookingFile.Passengers.Count == 1)
                {
                    if (pnr.BookingFile.Passengers.Count == 1)
                    {
                        predmetMailuPapNameneboRloc = pnr.BookingFile.Passengers.First().LastName + " " + pnr.BookingFile.Passengers.First().FirstName;
                    }

                    else
                    if (selectedPassenger.LastName != "All ")
                    {
                        predmetMailuPapNameneboRloc = selectedPassenger.LastName + " " + selectedPassenger.FirstName;
                    }
                    else
                    {
                        predmetMailuPapNameneboRloc = pnr.BookingFile.RecordLocator;
                    }
                }
                else
                {
                    if (pnr.BookingFile.Passengers.Count == 1)
                    {
                        predmetMailuPapNameneboRloc = pnr.BookingFile.Passengers[0].LastName + " " + pnr.BookingFile.Passengers[0].FirstName;
                    }
                    else
                    {
                        predmetMailuPapNameneboRloc = pnr.BookingFile.RecordLocator;
                    };
                };

                // Only the first segment of each kind is used, formatted with dateFormat in the
                // invariant culture; an empty list gives an empty string.
                string DatumOdletu = pnr.BookingFile.AirSegments.Count() > 0 ? pnr.BookingFile.AirSegments[0].StartDateTime.ToString(dateFormat, CultureInfo.InvariantCulture) : string.Empty;
                string DatumOdjezduCar = pnr.BookingFile.CarRentalSegments.Count() > 0 ? pnr.BookingFile.CarRentalSegments[0].StartDateTime.ToString(dateFormat, CultureInfo.InvariantCulture) : string.Empty;
                string DatumPrijezduHtl = pnr.BookingFile.HotelSegments.Count() > 0 ? pnr.BookingFile.HotelSegments[0].StartDateTime.ToString(dateFormat, CultureInfo.InvariantCulture) : string.Empty;

                string predmetMailuDatum = string.Empty;
                // Priority is air departure, then car pick-up, then hotel arrival; slashes become
                // underscores, so a dd/MM/yyyy format produces dd_MM_yyyy-shaped text.
                if (!string.IsNullOrEmpty(DatumOdletu))
                {
                    predmetMailuDatum = " departure date " + DatumOdletu.Replace("/", "_");
                }
                else
                    if (!string.IsNullOrEmpty(DatumOdjezduCar))
                {
                    predmetMailuDatum = " car pick-up date " + DatumOdjezduCar.Replace("/", "_");
                }
                else
                        if (!string.IsNullOrEmpty(DatumPrijezduHtl))
                {
                    predmetMailuDatum = " hotel arrival date " + DatumPrijezduHtl.Replace("/", "_");
                };

                string predmetMailuOrbixTkt = null;
                // Every invoice remark is scanned and the last matching one wins; the text is
                // taken from its first '#', so "ORBIXTICKET#123" adds " Internal Ticket#123".
                foreach (BookingFileRemark remark in pnr.BookingFile.InvoiceRemarks)
                {
                    if (!string.IsNullOrEmpty(remark.Text))
                    {
                        if (remark.Text.Contains("ORBIXTICKET#"))
                        {
                            predmetMailuOrbixTkt = " Internal Ticket" + remark.Text.Substring(remark.Text.IndexOf("#"));
                        }
                    }
                }

            // Concatenating a null predmetMailuOrbixTkt adds nothing, so subjects without a
            // matching remark simply end after the date part.
            string predmetEmailu = predmetMailuItinneboEt + " for " + predmetMailuPapNameneboRloc + predmetMailuDatum + predmetMailuOrbixTkt;
                // A booking with no passengers replaces the whole subject with the PROPOSAL_TITLE
                // resource.
                if (pnr.BookingFile.Passengers.Count < 1)
            {
                predmetEmailu = WelviRio.Properties.Resources.PROPOSAL_TITLE;
            }
                // Spaces and dots become underscores: "ITINERARY for ABC123" gives
                // "ITINERARY_for_ABC123".
                var pdfFileName = predmetEmailu.Replace(" ", "_").Replace(".", "_");

                // Senders are chosen in the order Gmail, then Outlook, then SMTP; the Outlook call
                // is synchronous and is the only one that receives doPreview.
                if (PluginConfiguration.Instance.GmailYes)
                {
                    await GmailSender.SendGmail(predmetEmailu, htmlItinerary, addresses, pdfFileName, pnr);
                }
                else
                if (PluginConfiguration.Instance.OutlookYes)
                {
                    OutlookSender.SendEmail(predmetEmailu, htmlItinerary, addresses, pdfFileName, pnr, doPreview);
                }
                else
                {
                    await EmailSender.SendEmail(predmetEmailu, htmlItinerary, addresses, PluginConfiguration.Instance, pdfFileName, pnr);
                }
            }
            catch (Exception ex)
            {
                ShowError("Error sending email", ex);
            }
            finally
            {
                // Runs after every outcome, including the validation returns above.
                BtnSendItin.IsEnabled = true;
                TxtEmail.Focus();
            }
        }

        /// <summary>
        /// Opens the browser's own print dialog for whatever browserMain is showing; the button is
        /// disabled until the call returns.
        /// </summary>
        private async void PrintItinerary(object sender, RoutedEventArgs e)
        {
            try
            {
                BtnPrintItin.IsEnabled = false;
                if (!await WaitForBrowsersAsync()) return;
                browserMain.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            }
            catch (Exception ex)
            {
                ShowError("Printing failed", ex);
            }
            finally
            {
                BtnPrintItin.IsEnabled = true;
                TxtEmail.Focus();
            }
        }

        /// <summary>
        /// A leading "00" international prefix is removed before the number is put into the
        /// whatsapp: URL, and the configured message text is URL-escaped. A number shorter than two
        /// characters, including the empty string sent when nothing is selected, makes Substring
        /// throw, which is reported through ShowError.
        /// </summary>
        private void SendWhatsAppMessage(string phoneNumber)
        {
            try
            {
                try
                {
                    BtnSendWhatsApp.IsEnabled = false;
                    string messageText = PluginConfiguration.Instance.WhatsAppMessage;
                    phoneNumber = phoneNumber.Substring(0, 2) == "00" ? phoneNumber.Substring(2) : phoneNumber;
                    var escapedMessage = Uri.EscapeDataString(messageText);
                    string url = "whatsapp://send?phone=" + phoneNumber + "&text=" + escapedMessage;
                    // Relies on a handler being registered for the whatsapp: scheme; if none is,
                    // Process.Start throws into the inner catch.
                    Process.Start(url);
                }
                catch (Exception ex)
                {
                    ShowError("Cannot send WhatsApp", ex);
                }
            }
            finally
            {
                BtnSendWhatsApp.IsEnabled = true;
                TxtEmail.Focus();
            }
        }

        /// <summary>
        /// Entry point for a booking change from the host. A TransactionInProgressException is
        /// recognised by its message text and shown as information; other errors show the full
        /// exception.
        /// </summary>
        public void RefreshItinerary(BookingFile bookingFile)
        {
            try
            {
                InitializePnr(bookingFile);
            }
            catch (Exception ex)
            {
                if  (ex.Message.Contains("TransactionInProgressException")){
                    ShowInfo("Transaction In Progress error. Maybe you are switching PNRs too fast.");

                }else{
                    ShowError("Cannot refresh itinerary", ex);
                }
            }
            finally
            {
                TxtEmail.Focus();
            }
        }

        /// <summary>
        /// Sets isInitializing so that its own drop-down assignments do not trigger the change
        /// handlers, and clears it in the finally block even on failure; exceptions propagate to
        /// the caller.
        /// </summary>
        private void InitializePnr(BookingFile bookingFile)
        {
            isInitializing = true;
            try
            {
                try
                {
                    pnr = EnlargedBookingFileBuilder.GetBookingFileWithFareInfo(bookingFile);
                    passengers = new List<Person>();
                    // Synthetic entries: the handlers match the exact LastName "All ", and the
                    // FirstName text "one by one" selects per-passenger mapping.
                    Person allPassengers = new Person { LastName = "All ", FirstName = " Passengers" };
                    Person allPassengersOneByOne = new Person { LastName = "All ", FirstName = " Passengers (one by one)" };
                    passengers.Add(allPassengers);
                    passengers.Add(allPassengersOneByOne);
                    itinModel = new ItinModel();
                    if (pnr != null)
                    {
                        // Map booking file to ItinModel
                        BookingFileMapper.Map(pnr, itinModel, null);
                        TxtEmail.Text = string.Join(";", pnr.BookingFile.EmailAddresses.Select(a => a.Address)).Replace("//", "@").Replace("..", "_").Replace("--", "_").Replace("./", "-");
                        string[] phoneNumbers = pnr.BookingFile.PhoneNumbers.Select(p => p.PhoneNumber).ToArray();
                        ComboBoxPhoneNumbers.ItemsSource = phoneNumbers;
                        // Selects the first phone number, or nothing when the booking has none.
                        ComboBoxPhoneNumbers.SelectedItem = phoneNumbers?.FirstOrDefault();
                        passengers.AddRange(pnr.BookingFile.Passengers);
                    }
                    else
                    {
                        TxtEmail.Text = "";
                    }
                    ComboBoxPassengers.ItemsSource = passengers;
                    // Index 0 is the plain "All Passengers" entry; its change handler is
                    // suppressed, so the model stays the one mapped above with a null passenger.
                    ComboBoxPassengers.SelectedIndex = 0;
                    ComboBoxPassengers.IsEnabled = true;
                    // The template picker is enabled only when the filtered template list has
                    // entries.
                    ComboBoxItinTemplate.IsEnabled = ComboBoxItinTemplate.Items.Count > 0;
                    // Rendering continues asynchronously after isInitializing is cleared.
                    ShowTemplate();
                }
                catch (Exception)
                {
                    throw;
                }
            }
            finally
            {
                isInitializing = false;
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper for synchronous callers; errors inside the try block of
        /// ShowTemplateAsync are shown by that method itself.
        /// </summary>
        private void ShowTemplate()
        {
            _ = ShowTemplateAsync();
        }

        /// <summary>
        /// Copies the display flags from configuration into itinModel, resolves the template name
        /// and source, fetches the template and merges it with HtmlBuilder. The result is kept in
        /// htmlItinerary, which SendItinerary sends, before it is displayed.
        /// </summary>
        private async Task ShowTemplateAsync()
        {
            if (itinModel == null)
            {
                // Navigate asynchronously without blocking
                await NavigateAsync(browserMain, NoPnrUrl);
                return;
            }

            try
            {
                // update header and footer according to user's choice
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

                // The CO2 offset section is switched on only when the feature is licensed and the
                // model has the PHCO2OffsetLink placeholder.
                if (UserProfile.FeatureAllowed("co2-offset"))
                {
                    if (itinModel.PlaceHolders.Exists(p => p.Id == "PHCO2OffsetLink"))
                        itinModel.DisplayCO2OffSet = true;
                }

                // InitializePnr always creates a model, so a missing booking is handled by this
                // check rather than the null-model check at the top.
                if (pnr == null)
                {
                    await NavigateAsync(browserMain, NoPnrUrl);
                    return;
                }

                string templateName = PluginConfiguration.Instance.ItinTemplateFile;
                // A null source and an unrecognised name both fall back to Local; the parse
                // ignores case.
                string templateSourceStr = PluginConfiguration.Instance.ItinTemplateSource ?? "Local";
                TemplateSourceType templateSource;
                if (!Enum.TryParse(templateSourceStr, true, out templateSource))
                    templateSource = TemplateSourceType.Local;

                // Use ConfigureAwait(true) to preserve synchronization context
                string templateHtml = await PluginTemplatesHelper.GetTemplateContentAsync(templateName, templateSource).ConfigureAwait(true);

                // Stored before display, so a send uses this HTML even if displaying it fails.
                htmlItinerary = HtmlBuilder.BuildHtml(itinModel, templateHtml);

                await ShowHtmlAsync(htmlItinerary);
            }
            catch (Exception ex)
            {
                // Only the exception message is shown here, without the stack trace.
                ShowErrorString("Error loading HTML\r\n\r\n" + ex.Message);
            }
        }


        // Event handlers for CheckBox changes
        private void CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            // Ignores the checkbox changes made while settings are restored; after that, every
            // toggle is saved and triggers a full re-render.
            if (isInitializing) return;
            // Unchecking the fare also clears fare details, matching the rule applied when the
            // settings are loaded.
            if (ChkFare.IsChecked == false) ChkFareDetails.IsChecked = false;
            SaveConfiguration();
            ShowTemplate();
        }

        // --- Template source filter (top row) ---

        private void SetTemplateSourceSelection(string source)
        {
            // Anything other than "Online" (case-insensitive), including null, selects Local.
            string wanted = string.Equals(source, TemplateFilterOnline, StringComparison.OrdinalIgnoreCase)
                ? TemplateFilterOnline
                : TemplateFilterLocal;

            foreach (var obj in ComboBoxTemplateSourcePlaceholder.Items)
            {
                var item = obj as ComboBoxItem;
                if (item != null && string.Equals(item.Tag as string, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    ComboBoxTemplateSourcePlaceholder.SelectedItem = item;
                    return;
                }
            }

            // Used when no item carries the wanted tag.
            ComboBoxTemplateSourcePlaceholder.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns Online only when the selected item's Tag is Online; no selection or any other
        /// tag gives Local.
        /// </summary>
        private string GetSelectedTemplateFilterSource()
        {
            var item = ComboBoxTemplateSourcePlaceholder.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                string tag = item.Tag as string;
                if (string.Equals(tag, TemplateFilterOnline, StringComparison.OrdinalIgnoreCase))
                    return TemplateFilterOnline;
            }
            return TemplateFilterLocal;
        }

        // Filters the itinerary-template drop-down: Local = local templates, Online = free and premium online templates.
        private void ApplyTemplateSourceFilter()
        {
            IEnumerable<TemplateListItem> filtered = allTemplateItems;
            string filterSource = GetSelectedTemplateFilterSource();

            if (string.Equals(filterSource, TemplateFilterOnline, StringComparison.OrdinalIgnoreCase))
            {
                // Online covers both free and premium online templates; the Local branch keeps
                // only Local templates.
                filtered = allTemplateItems.Where(t =>
                    t.Source == TemplateSourceType.FreeOnline ||
                    t.Source == TemplateSourceType.PremiumOnline);
            }
            else
            {
                filtered = allTemplateItems.Where(t => t.Source == TemplateSourceType.Local);
            }

            List<TemplateListItem> templateList = filtered.ToList();

            // Setting ItemsSource and SelectedItem below raises SelectionChanged; this flag makes
            // ComboBoxItinTemplate_Changed ignore it.
            isApplyingTemplateFilter = true;
            try
            {
                ComboBoxItinTemplate.ItemsSource = templateList;

                TemplateSourceType savedTemplateSource;
                if (!Enum.TryParse(PluginConfiguration.Instance.ItinTemplateSource ?? "Local", true, out savedTemplateSource))
                    savedTemplateSource = TemplateSourceType.Local;

                // Restores the saved template by file name (ignoring case) and exact source: a
                // saved Local "Basic.html" is found in the Local list, but not in the Online list,
                // where the fallback below applies.
                TemplateListItem selected = templateList.FirstOrDefault(t =>
                    string.Equals(t.FileName, PluginConfiguration.Instance.ItinTemplateFile, StringComparison.OrdinalIgnoreCase) &&
                    t.Source == savedTemplateSource);

                // Falls back to the first enabled template; an empty list, or one with no enabled
                // entry, leaves nothing selected.
                if (selected == null)
                    selected = templateList.FirstOrDefault(t => t.IsEnabled);

                ComboBoxItinTemplate.SelectedItem = selected;
                ComboBoxItinTemplate.IsEnabled = templateList.Any();

                // Updates the configuration in memory only; it is written to disk by a later
                // SaveConfiguration.
                if (selected != null)
                {
                    PluginConfiguration.Instance.ItinTemplateFile = selected.FileName;
                    PluginConfiguration.Instance.ItinTemplateSource = selected.Source.ToString();
                    selectedTemplate = selected.FileName;
                }
            }
            finally
            {
                isApplyingTemplateFilter = false;
            }
        }

        // Method to save configuration changes
        private void SaveConfiguration()
        {
            // Also skipped during initialization, so restoring the checkboxes never writes the
            // file.
            if (PluginConfiguration.Instance == null) return;
            if (isInitializing) return; // don't save during initialization

            // A null (indeterminate) checkbox state is saved as false.
            PluginConfiguration.Instance.DisplayHeader = ChkHeader.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplayPassengers = ChkPax.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplayAirContent = ChkAirContent.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplayBookingClass = ChkBookingClass.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplayCO2 = ChkCO2.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplaySSRTKNE = ChkSSRTKNE.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplaySSR = ChkSSR.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplayNonAirContent = ChkNonAirContent.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplayFare = ChkFare.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplayFareDetails = ChkFareDetails.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplayViewTrip = ChkViewTrip.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplayTrawys = ChkTrawys.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplayBookingCom = ChkBookingCom.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplayRMK = ChkRMK.IsChecked ?? default(bool);
            PluginConfiguration.Instance.DisplayFooter = ChkFooter.IsChecked ?? default(bool);
            if (ComboBoxItinTemplate.SelectedItem is TemplateListItem selectedTemplateItem)
            {
                PluginConfiguration.Instance.ItinTemplateFile = selectedTemplateItem.FileName;
                PluginConfiguration.Instance.ItinTemplateSource = selectedTemplateItem.Source.ToString();
            }
            // Saves the filter picker's choice, so SetTemplateSourceSelection can restore it on
            // the next load.
            PluginConfiguration.Instance.ItinTemplateFilterSource = GetSelectedTemplateFilterSource();
            PluginConfiguration.Instance.PlainTextEmailYes = ChkPlainText.IsChecked ?? default(bool);
            PluginConfiguration.Instance.CalendarFileYes = ChkCalendar.IsChecked ?? default(bool);
            // Every call rewrites the whole configuration file.
            PluginConfiguration.Instance.Save("WelviRio.config");
        }

        // Static methods for showing messages and handling errors
        private static void ShowInfo(string message)
        {
            UIHelper.Instance.ShowMessageBox(message, MessageBoxImage.Asterisk);
        }

        private static void ShowErrorString(string message)
        {
            UIHelper.Instance.ShowMessageBox(message, MessageBoxImage.Error);
        }

        /// <summary>
        /// Appends the exception's ToString, stack trace included; a null exception leaves only the
        /// message followed by blank lines.
        /// </summary>
        private static void ShowError(string message, Exception ex)
        {
            UIHelper.Instance.ShowMessageBox(message + "\r\n\r\n" + ex?.ToString(), MessageBoxImage.Error);
        }

        /// <summary>
        /// Log detailed browser version information for diagnostics.
        /// Helps identify if app is running old WebView2 runtime or old cached version.
        /// </summary>
        private void LogBrowserVersions()
        {
            // Called only after successful initialization; any failure to read the versions is
            // logged and otherwise ignored.
            try
            {
                var sdkAssembly = typeof(CoreWebView2).Assembly;
                var env = browserMain.CoreWebView2.Environment;

                var versionInfo = "=== Browser Version Diagnostics ===\n" +
                    $"WebView2 SDK Version: {sdkAssembly.GetName().Version}\n" +
                    $"WebView2 SDK Location: {sdkAssembly.Location}\n" +
                    $"WebView2 Runtime Version: {env.BrowserVersionString}\n" +
                    $"User Data Folder: {env.UserDataFolder}\n" +
                    "================================";

                PluginLogger.Instance.Information(versionInfo);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "Failed to log browser versions");
            }
        }

        // Event handler for opening settings
        private void OpenSettings(object sender, RoutedEventArgs e)
        {
            // The dialog is shown modeless with Show, so this control stays usable while it is
            // open.
            ISmartDialogWindow dialogWindow = UIHelper.Instance.CreateNewSmartDialogWindow("CONFIGURATION");
            ItineraryConfigMainView content = new ItineraryConfigMainView(dialogWindow);
            dialogWindow.Content = content;
            dialogWindow.SizeToContent = SizeToContent.WidthAndHeight;
            dialogWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialogWindow.Title = "Configuration";
            // Sets a process-wide environment variable marking the dialog as open.
            Environment.SetEnvironmentVariable("configWindow", "Open");
            dialogWindow.Show();
        }


        // Event handler for ComboBox passenger change
        private void ComboBoxPassenger_Changed(object sender, RoutedEventArgs e)
        {
            // Rebuilds the model for the new choice: GROUP entries and the "All " entries map with
            // a null passenger, and the "one by one" entry uses MapOneByOne. The drop-down is
            // disabled while the model is rebuilt.
            if (isInitializing) return;

            this.ComboBoxPassengers.IsEnabled = false;
            selectedPassenger = (Person)ComboBoxPassengers.SelectedItem;
            bool oneByOne = false;
            if (selectedPassenger != null)
            {
                // Entries whose text contains GROUP are treated like the "All " entries, meaning
                // all passengers.
                if (selectedPassenger.ToString().Contains("GROUP")) { selectedPassenger = null; };
                if (selectedPassenger != null && selectedPassenger.LastName == "All ")
                {
                    oneByOne = selectedPassenger.FirstName.Contains("one by one");
                    selectedPassenger = null;
                }
            }
            itinModel = new ItinModel();
            if (oneByOne)
                BookingFileMapper.MapOneByOne(pnr, itinModel);
            else
                BookingFileMapper.Map(pnr, itinModel, selectedPassenger);

            ShowTemplate();
            // Re-enabled as soon as rendering starts, because ShowTemplate does not wait for it to
            // finish.
            this.ComboBoxPassengers.IsEnabled = true;
        }

        // Event handler for opening about
        private void OpenAbout(object sender, RoutedEventArgs e)
        {
            ISmartDialogWindow dialogWindow = UIHelper.Instance.CreateNewSmartDialogWindow("ABOUT");
            ItineraryAbout content = new ItineraryAbout(dialogWindow);
            dialogWindow.Content = content;
            dialogWindow.SizeToContent = SizeToContent.WidthAndHeight;
            dialogWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialogWindow.Title = WelviRio.Properties.Resources.ABOUT_WINDOW_TITLE;
            // Process-wide marker set when the About dialog opens.
            Environment.SetEnvironmentVariable("aboutWindow", "Open");
            dialogWindow.Show();
        }

        // Top-row filter: switching Local/Online narrows the itinerary-template drop-down below.
        private async void ComboBoxTemplateSource_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Refilters first, because the filter may pick a different template, and then saves so
            // that pick is written to disk; it re-renders only when a template ended up selected.
            if (isInitializing) return;
            ApplyTemplateSourceFilter();
            SaveConfiguration();
            if (ComboBoxItinTemplate.SelectedItem is TemplateListItem)
                await ShowTemplateAsync();
        }

        private async void ComboBoxItinTemplate_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made during initialization and during filter swaps, so only user
            // picks are saved and rendered.
            if (isInitializing || isApplyingTemplateFilter) return;

            var selectedItem = ComboBoxItinTemplate.SelectedItem;
            // For plugin item, store the current plugin itin template
            if (selectedItem is TemplateListItem item)
            {
                // Records the pick in memory before SaveConfiguration writes it.
                PluginConfiguration.Instance.ItinTemplateFile = item.FileName;
                PluginConfiguration.Instance.ItinTemplateSource = item.Source.ToString();
                selectedTemplate = item.FileName;
            }
            SaveConfiguration();
            await ShowTemplateAsync();
        }

        // Method to handle hyperlink navigation
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Handled stops the Hyperlink from navigating by itself; the link is opened externally
            // instead.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Same handling as the other hyperlink, used for the order-form link.
        /// </summary>
        private void Hyperlink_RequestNavigate_OrderForm(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        // Event handler for button click (preview)
        private void BtnPreviewItin_Click(object sender, RoutedEventArgs e)
        {
            // Preview only matters on the Outlook path; the other senders ignore the flag.
            SendItinerary(true);
        }

        // Event handler for button click (send)
        private void BtnSendItin_Click(object sender, RoutedEventArgs e)
        {
            SendItinerary(false);
        }

        // Event handler for button click (send whatsapp)
        private void BtnSendWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            // With no selection an empty string is passed, which SendWhatsAppMessage reports as an
            // error.
            SendWhatsAppMessage(ComboBoxPhoneNumbers.SelectedValue?.ToString() ?? string.Empty);
        }

        // Fields needed for browser initialization
        private static Task<CoreWebView2Environment> webViewEnvironment;
        /// <summary>
        /// Set by DisposeBrowsers; read by WaitForBrowsersAsync and by the catch filter in
        /// UserControl_Loaded.
        /// </summary>
        private bool browsersDisposed;
        /// <summary>
        /// Per-instance initialization task; it is null until the first Loaded event creates it.
        /// </summary>
        private Task browserInitTask;
    }
}
