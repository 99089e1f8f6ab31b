/*
 * A settings view that loads the plugin's stored configuration into its controls, lets the user
 * edit, test and upload values, and writes them back to the configuration on save. The constructor
 * fills the language and currency lists from two JSON files in the plugin folder and builds the
 * date-format list, adding more formats when a feature flag allows. UserControl_Loaded copies the
 * values of the shared PluginConfiguration.Instance into the controls, and SaveConfiguration
 * validates the input, writes the values back and saves them. Other handlers send test emails with
 * the chosen mailer, pick folders and image files, upload banner images to S3 into the header and
 * footer URL boxes, and check typed URLs and domains. Changes reach the stored configuration only
 * through SaveConfiguration; the one exception is the date-format handler, which sets a static
 * mapper format at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Helpers;
using Travelport.Smartpoint.Helpers.UI;
using Travelport.TravelData;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using WelviRio.Services;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System;
using System.Globalization;
using WelviRio.Model;
using WelviRio.Common;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static WelviRio.Extensions.CryptingExtensions;
using System.Runtime.InteropServices;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Win32;

namespace WelviRio.Views
{
    /// <summary>
    /// Interaction logic for ItineraryConfigMainView.xaml
    /// </summary>
    public partial class ItineraryConfigMainView : UserControl
    {
        /// <summary>
        /// Contains the window that shows this user control.
        /// </summary>
        private readonly ISmartDialogWindow window;

        //Mail text lables
        public string MessageText { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ItineraryConfigMainView"/> class.
        /// </summary>
        /// <param name="window">Passed in parent window</param>
        public ItineraryConfigMainView(ISmartDialogWindow window)
        {
            // Kept so that CloseItinConfigMainView and the finally block of SaveConfiguration can
            // close the hosting dialog.
            this.window = window;
            InitializeComponent();

            // Both JSON files are read synchronously and are not wrapped in a try block here, so a
            // missing file or unreadable JSON makes the constructor throw.
            var langs = ParseLanguagesFromJson();
            cmbBookingComLang.ItemsSource = langs;
            // The list shows each item's name, but SelectedValue is its code. That is why
            // UserControl_Loaded can select an item with a code such as "en", and why
            // SaveConfiguration stores codes.
            cmbBookingComLang.DisplayMemberPath = "name";
            cmbBookingComLang.SelectedValuePath = "code";

            var currencies = ParseCurrenciesFromJson();
            cmbBookingComCurrency.ItemsSource = currencies;
            cmbBookingComCurrency.DisplayMemberPath = "name";
            cmbBookingComCurrency.SelectedValuePath = "code";

            //Banners
            if (UserProfile.FeatureAllowed("banner-upload"))
            { stackBannerUpload.IsEnabled = true; }
            else
            { stackBannerUpload.IsEnabled = false; }

            // Get date format
            var dateFormats = new List<string> { "dd.MM.yyyy", "MM/dd/yyyy" };
            // Without the flag, the list has only the two base formats. If the stored format is
            // one of the five extra ones and the flag is off, SelectedValue matches no item and
            // the box stays empty. SaveConfiguration then keeps the stored format through its null
            // fallback.
            if(UserProfile.FeatureAllowed("date-formats"))
            {
                dateFormats.Add("ddMMMyy");
                dateFormats.Add("dd MMM yyyy");
                dateFormats.Add("dd/MMM/yyyy");
                dateFormats.Add("yyyy.MM.dd");
                dateFormats.Add("yyyy-MM-dd");
            }
            cmbDateFormat.ItemsSource = dateFormats;
            cmbDateFormat.SelectedValue = PluginConfiguration.Instance.DateFormat;


            // Whatsapp message
            txtWhatsAppMessage.Text = PluginConfiguration.Instance.WhatsAppMessage;
            //Text message body
            txtPlainTextBodyMessage.Text = PluginConfiguration.Instance.PlainTextBodyMessage;

            //Trawys
            //control placed in constructor so controls always load with saved data - user doesnt have to change tabs to see data in controls
            txtTrawysLabel.Text = PluginConfiguration.Instance.TrawysLabel;
            // Unlike the other fields, the two Trawys boxes are filled only here and not in
            // UserControl_Loaded, so a reload of the view does not overwrite what the user has
            // typed in them.
            txtTrawysDomain.Text = PluginConfiguration.Instance.TrawysDomain;
        }
        /// <summary>
        /// Called when the pages in plugin are changed.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded more than once, each time the control enters the visual tree.
            // Each run reads the configuration again and replaces any unsaved edits in these
            // controls. If one step throws, the controls after it keep their earlier content and a
            // single error box is shown.
            try
            {
                //Mailer check
                radioGmailYes.IsChecked = PluginConfiguration.Instance.GmailYes;
                radioOutlookYes.IsChecked = PluginConfiguration.Instance.OutlookYes;

                // GetTypeFromProgID returns null when no COM class is registered under that name.
                // Only the enabled state depends on it: the checked state was already set from the
                // stored value, so a stored Outlook choice stays checked even when the button is
                // disabled.
                System.Type outlookType = System.Type.GetTypeFromProgID("Outlook.Application");
                //If outlook.application not installed disable radio button "outlook"
                if (outlookType != null) radioOutlookYes.IsEnabled = true;
                else radioOutlookYes.IsEnabled = false;

                radioEmailOtherYes.IsChecked = PluginConfiguration.Instance.EmailOtherYes;
                //Smtp field data
                //smtpUrl / port / ssl / user /pass
                txtSmtpUrl.Text = PluginConfiguration.Instance.SmtpHost;
                txtSmtpPort.Text = PluginConfiguration.Instance.SmtpPort.ToString();
                chkBoxSmtpSslYes.IsChecked = PluginConfiguration.Instance.SmtpRequireSsl;
                txtSmtpUser.Text = PluginConfiguration.Instance.SmtpUser;
                // The stored password is encrypted. It is decrypted and turned into a plain string
                // only so the PasswordBox can show it. SaveConfiguration does the reverse with
                // ToSecureString and EncryptString.
                passBoxSmtpPass.Password = PluginConfiguration.Instance.SmtpPassword.DecryptString().ToInsecureString();
                txtSmtpSenderAddress.Text = PluginConfiguration.Instance.SmtpSenderAddress;
                txtSmtpBCCAddress.Text = PluginConfiguration.Instance.SmtpBCCAddress;

                //Header and footer banner urls
                txtUrlHeader.Text = PluginConfiguration.Instance.UrlHeader;
                txtUrlFooter.Text = PluginConfiguration.Instance.UrlFooter;

                txtItinDirectory.Text = PluginConfiguration.Instance.ItinDirectory;
                txtTemplateDirectory.Text = PluginConfiguration.Instance.ItinTemplateDirectory;

                // Booking com Affiliate data
                txtBookingComAID.Text = PluginConfiguration.Instance.BookingComAid;
                txtBookingComUrl.Text = PluginConfiguration.Instance.BookingComUrl;

                // Only an empty stored value falls back to "en" or "USD". A null value is not
                // equal to "", so it is passed through and leaves no item selected. The same holds
                // for the currency.
                cmbBookingComLang.SelectedValue = (PluginConfiguration.Instance.BookingComLang != "") ? PluginConfiguration.Instance.BookingComLang : "en";
                cmbBookingComCurrency.SelectedValue = (PluginConfiguration.Instance.BookingComCurrency != "") ? PluginConfiguration.Instance.BookingComCurrency : "USD";

                // Get date format
                cmbDateFormat.SelectedValue = PluginConfiguration.Instance.DateFormat;


                // Whatsapp message
                txtWhatsAppMessage.Text = PluginConfiguration.Instance.WhatsAppMessage;
                //Text message body
                txtPlainTextBodyMessage.Text = PluginConfiguration.Instance.PlainTextBodyMessage;
            }
            catch (Exception ex)
            {
                ShowError("Initialization error", ex);
            }
        }




        /// <summary>
        /// Closes without writing anything, so edits made in this view are dropped. The date format
        /// set by CmbDateFormat_SelectionChanged is the one exception.
        /// </summary>
        private void CloseItinConfigMainView(object sender, RoutedEventArgs e)
        {
            this.window.Close();
        }

        /// <summary>
        /// Order matters here. The Booking.com check and the banner protocol check can return early
        /// and leave the window open for correction. Once the try block is reached, the finally
        /// block closes the window whether saving worked or not.
        /// </summary>
        private void SaveConfiguration(object sender, RoutedEventArgs e) {
            // The affiliate URL is required and checked only when an affiliate ID is filled in.
            // With an empty ID, both checks are skipped.
            if (!string.IsNullOrEmpty(txtBookingComAID.Text)) {
                if (!string.IsNullOrEmpty(txtBookingComUrl.Text)) {
                    var url = txtBookingComUrl.Text.StartsWith("http") ? txtBookingComUrl.Text : "https://" + txtBookingComUrl.Text;


                    try {

                        // A HEAD request asks only for the headers. Any exception counts as an
                        // invalid URL: a scheme that WebRequest cannot handle, a failed name
                        // lookup, or a non-success status, which HttpWebRequest raises as a
                        // WebException. GetResponse blocks the UI thread until it answers or times
                        // out.
                        var webRequest = System.Net.WebRequest.Create(url) as HttpWebRequest;
                        webRequest.Method = "HEAD";

                        var webResponse = webRequest.GetResponse() as HttpWebResponse;
                        webResponse.Close();
                        // If we get here the url was valid:
                    }
                    catch  { // The url was not valid
                        ShowError("Inserted Agency affiliate site url on Booking.com affiliate tab is not valid or does not exist.");

                        return;
                    }

                }
                else
                {
                    ShowInfo("Please insert your Agency affiliate site url on Booking.com affiliate tab");
                    return;
                }
            }

            // Header and footer banner validation
            if (txtUrlHeader.Text.StartsWith("http:") || txtUrlFooter.Text.StartsWith("http:") ) {
                // Only an explicit "http:" prefix stops the save. Empty boxes and URLs with no
                // scheme pass. CheckLinkProtocol only warns, so this is where a plain-http banner
                // URL is actually rejected.
                ShowInfo("Please insert url with https.");
                return;
            }

            try
            {

                PluginConfiguration c = PluginConfiguration.Instance;
                // A return inside the try block still runs the finally block, so the window closes
                // here without saving.
                if (c == null) return;

                c.GmailYes = radioGmailYes.IsChecked.GetValueOrDefault();
                c.OutlookYes = radioOutlookYes.IsChecked.GetValueOrDefault();
                c.EmailOtherYes = radioEmailOtherYes.IsChecked.GetValueOrDefault();
                //Smtp mailer Setting saved
                //Url / port / ssl / user / pass
                c.SmtpHost = txtSmtpUrl.Text;
                // Convert.ToInt32 throws on text that is not a number. That lands in the catch
                // below, and the window still closes. An empty port is stored as 25, the default.
                c.SmtpPort = ((txtSmtpPort.Text != "") ? Convert.ToInt32(txtSmtpPort.Text) : 25);
                c.SmtpRequireSsl = chkBoxSmtpSslYes.IsChecked.GetValueOrDefault();
                c.SmtpUser = txtSmtpUser.Text;
                // The PasswordBox text is encrypted before it is stored, matching the decryption
                // in UserControl_Loaded.
                c.SmtpPassword = passBoxSmtpPass.Password.ToSecureString().EncryptString();
                c.SmtpSenderAddress = txtSmtpSenderAddress.Text;
                c.SmtpBCCAddress = txtSmtpBCCAddress.Text;

                //Urls to save for header and footer banner
                c.UrlHeader = txtUrlHeader.Text;
                c.UrlFooter = txtUrlFooter.Text;
                //Itin Folders
                c.ItinDirectory = txtItinDirectory.Text;
                c.ItinTemplateDirectory = txtTemplateDirectory.Text;

                // Booking com affiliate section
                c.BookingComAid = txtBookingComAID.Text;
                c.BookingComUrl = txtBookingComUrl.Text;
                // With no item selected, these three keep the stored value. The stored values are
                // the codes from SelectedValuePath, not the display names.
                c.BookingComLang = cmbBookingComLang.SelectedValue?.ToString() ?? c.BookingComLang;
                c.BookingComCurrency = cmbBookingComCurrency.SelectedValue?.ToString() ?? c.BookingComCurrency;
                c.DateFormat = cmbDateFormat.SelectedValue?.ToString() ?? c.DateFormat;

                //wahtsapp msg to save
                c.WhatsAppMessage = txtWhatsAppMessage.Text;
                //Text message body
                c.PlainTextBodyMessage = txtPlainTextBodyMessage.Text;

                //Trawys label and Trip manager domain
                c.TrawysLabel = txtTrawysLabel.Text;
                c.TrawysDomain = txtTrawysDomain.Text;

                // Everything above only changes the in-memory singleton. Nothing is persisted
                // until Save is called with this file name.
                c.Save("WelviRio.config");
                ShowInfo("Configuration saved");
            }
            catch (Exception ex)
            {
                // The error is logged and shown, and then the finally block closes the window. The
                // values already assigned stay in the in-memory singleton even though the save
                // failed.
                PluginLogger.Instance.Error(ex, "Error saving configuration");
                ShowError("Error loading HTML", ex);
            }
            finally
            {
                this.window.Close();

            }
        }

        /// <summary>
        /// Sends a test message through whichever mailer is selected, using the current control
        /// values, so settings can be tried before they are saved. The BCC address box is the only
        /// recipient. The button is disabled during the send and turned back on at every exit path,
        /// including the catch.
        /// </summary>
        private async void TestEmail(object sender, RoutedEventArgs e) {

            // An empty booking object is passed to the Gmail and Outlook senders, which take one
            // along with the placeholder PDF name.
            EnlargedBookingFile pnr = new EnlargedBookingFile();

            if (string.IsNullOrEmpty(txtSmtpBCCAddress.Text))
            {
                ShowInfo("Please enter Copy address");
                btnTestSmtp.IsEnabled = true;
                return;
            }

            try
            {
                string emailSubject = "Test Email";
                string emailBody = "Test message";
                string[] testAddress = { txtSmtpBCCAddress.Text };
                string emailSender = txtSmtpSenderAddress.Text;
                bool sslYes = chkBoxSmtpSslYes.IsChecked.GetValueOrDefault();

                btnTestSmtp.IsEnabled = false;

                // The Gmail and Outlook branches check no SMTP fields and show no success message.
                // Only the SMTP branch validates its inputs and reports success.
                if ((bool)radioGmailYes.IsChecked) {

                    // This method called only for testing purposes
                    await GmailSender.SendGmail(emailSubject, emailBody, testAddress, "testpdffilename", pnr);
                    btnTestSmtp.IsEnabled = true;
                }
                else if ((bool)radioOutlookYes.IsChecked)
                {

                    // Called synchronously, so the UI thread waits until this returns.
                    OutlookSender.SendEmail( emailSubject,  emailBody,  testAddress,  "testpdffilename",  pnr, false);
                    btnTestSmtp.IsEnabled = true;
                }
                else {

                    // These checks run in order and stop at the first empty field. The port is
                    // passed on as text and is not parsed here.
                    if (string.IsNullOrEmpty(txtSmtpUrl.Text))
                    {
                        ShowInfo("Please enter Smtp url");
                        btnTestSmtp.IsEnabled = true;
                        return;
                    }

                    if (string.IsNullOrEmpty(txtSmtpPort.Text))
                    {
                        ShowInfo("Please enter Smtp port");
                        btnTestSmtp.IsEnabled = true;
                        return;
                    }

                    if (string.IsNullOrEmpty(txtSmtpUser.Text))
                    {
                        ShowInfo("Please enter Smtp user");
                        btnTestSmtp.IsEnabled = true;
                        return;
                    }

                    if (string.IsNullOrEmpty(passBoxSmtpPass.Password))
                    {
                        ShowInfo("Please enter Smtp password");
                        btnTestSmtp.IsEnabled = true;
                        return;
                    }

                    if (string.IsNullOrEmpty(txtSmtpSenderAddress.Text))
                    {
                        ShowInfo("Please enter Smtp sender address");
                        btnTestSmtp.IsEnabled = true;
                        return;
                    }

                    // The values come straight from the controls, including the plain PasswordBox
                    // text, not from the saved configuration.
                    EmailSender.SendTestEmail(emailSubject, emailBody, testAddress, emailSender, txtSmtpUrl.Text,
                        txtSmtpPort.Text, sslYes, txtSmtpUser.Text, passBoxSmtpPass.Password);


                    btnTestSmtp.IsEnabled = true;
                    ShowInfo("Test message was sucessfuly send");
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "Error sending test email");
                // When there is an inner exception, its full ToString text, with the stack trace,
                // is shown. Otherwise only the outer message is shown.
                ShowError("Error sending test email.\r\n" + ((ex.InnerException != null) ? ex.InnerException.ToString() : ex.Message));
                btnTestSmtp.IsEnabled = true;
            }

        }

        /// <summary>
        /// Opens a dialog that takes the folder path and sets the itinerary folder to the chosen value.
        /// </summary>
        public void BrowseItinDirectory(object sender, RoutedEventArgs e)
        {
            // Comparing the DialogResult name with "OK" treats cancel or close as no change. The
            // chosen path only fills the box; it is stored when SaveConfiguration runs.
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderBrowserDialog.ShowDialog().ToString() == "OK")
            {
                txtItinDirectory.Text = folderBrowserDialog.SelectedPath;
            }
        }
        /// <summary>
        /// Works like BrowseItinDirectory, but for the template folder box.
        /// </summary>
        public void BrowseTemplateDirectory(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderBrowserDialog.ShowDialog().ToString() == "OK")
            {
                txtTemplateDirectory.Text = folderBrowserDialog.SelectedPath;
            }
        }
        /// <summary>
        /// Check if gmail or outlook type of email radio button is selected. Enable or disable the smtp settings controls.
        /// </summary>
        private void chkBoxMailer_Changed(object sender, RoutedEventArgs e)
        {

            // Gmail and Outlook do not use these SMTP fields, so they are disabled. The BCC box is
            // not in either list and stays editable, because TestEmail uses it as the recipient
            // for every mailer.
            if (radioGmailYes.IsChecked.Value || radioOutlookYes.IsChecked.Value)
            {
                txtSmtpUrl.IsEnabled = false;
                txtSmtpPort.IsEnabled = false;
                txtSmtpUser.IsEnabled = false;
                passBoxSmtpPass.IsEnabled = false;
                chkBoxSmtpSslYes.IsEnabled = false;
                txtSmtpSenderAddress.IsEnabled = false;
            }
            // This condition is the exact opposite of the one above, so each change runs only one
            // of the two blocks.
            if (!radioGmailYes.IsChecked.Value && !radioOutlookYes.IsChecked.Value)
            {
                txtSmtpUrl.IsEnabled = true;
                txtSmtpPort.IsEnabled = true;
                txtSmtpUser.IsEnabled = true;
                passBoxSmtpPass.IsEnabled = true;
                chkBoxSmtpSslYes.IsEnabled = true;
                txtSmtpSenderAddress.IsEnabled = true;
            }
        }

        /// <summary>
        /// Hands the event on to DeleteGmailAuthorizationToken, with this view as the sender.
        /// </summary>
        private void deleteGmailAuthToken(object sender, RoutedEventArgs e)
        {
            DeleteGmailAuthorizationToken(this, e);
        }
        private void DeleteGmailAuthorizationToken(object sender, RoutedEventArgs e)
        {
            // SpecialFolder.Personal resolves to the user's Documents folder, so the target is the
            // ".credentials" path under it.
            string userPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            userPath = Path.Combine(userPath, ".credentials/gmail-auth-welvirio.json");

            try
            {
                // The path is deleted as a directory, together with its contents. Any failure,
                // including a path that does not exist, is only logged, and the user sees no
                // message either way.
                Directory.Delete(userPath, true);
            }
            catch (System.Exception ex)
            {
                PluginLogger.Instance.Error(ex, "Failed to delete Gmail authorization token");
            }
        }

        /// <summary>
        /// The Asterisk image shows an information icon, and Hand, used by the ShowError overloads,
        /// shows an error icon.
        /// </summary>
        private static void ShowInfo(string message)
        {
            UIHelper.Instance.ShowMessageBox(message, MessageBoxImage.Asterisk);
        }

        private static void ShowError(string message, Exception ex)
        {
            // Appends the full exception text, stack trace included. With a null exception, only
            // the message and a trailing line break are shown.
            UIHelper.Instance.ShowMessageBox(message + "\r\n" + ((ex != null) ? ex.ToString() : null), MessageBoxImage.Hand);
        }
        private static void ShowError(string message)
        {
            UIHelper.Instance.ShowMessageBox(message, MessageBoxImage.Hand);
        }

        /// <summary>
        /// The empty list is replaced by the deserialized result. The file path is built by adding
        /// a backslash and the file name to the plugin folder. The constructor binds the result
        /// directly as the combo's items.
        /// </summary>
        public List<LangCodeItem> ParseLanguagesFromJson()
        {
            List<LangCodeItem> deserializedItems = new List<LangCodeItem>();

            string pluginFolder = PluginFolderHelper.GetPluginFolder();

            using (StreamReader r = new StreamReader(pluginFolder + @"\languageCodesList.json"))
            {
                string json = r.ReadToEnd();

                deserializedItems = JsonConvert.DeserializeObject<List<LangCodeItem>>(json);
                return deserializedItems;

            }
        }

        /// <summary>
        /// Same steps as ParseLanguagesFromJson, for the currency list file.
        /// </summary>
        public List<CurrencyCodeItem> ParseCurrenciesFromJson()
        {
            List<CurrencyCodeItem> deserializedItems = new List<CurrencyCodeItem>();

            string pluginFolder = PluginFolderHelper.GetPluginFolder();

            using (StreamReader r = new StreamReader(pluginFolder + @"\currencyCodesList.json"))
            {
                string json = r.ReadToEnd();

                deserializedItems = JsonConvert.DeserializeObject<List<CurrencyCodeItem>>(json);
                return deserializedItems;

            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Starts the link's absolute URI as a process so the system opens it outside the view.
            // Setting Handled stops the hyperlink from trying to navigate itself.
            System.Diagnostics.Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        // Check if the url start with https://
        private void CheckLinkProtocol(object sender, RoutedEventArgs e) {

            var txt = sender as TextBox;
            var strUrl = txt.Text;

            if (!strUrl.StartsWith("https://")) {
                ShowInfo("Please always use HTTPS.");            
            }
        }

        // Select and save date format 
        private void CmbDateFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Formatting uses the invariant culture, so month names stay in English. With
            // "yyyy-MM-dd", the label shows today as the four-digit year, month and day joined by
            // hyphens.
            var format = cmbDateFormat.SelectedItem.ToString();
            lblDateFormatExample.Content = "Example: " + DateTime.Today.ToString(format, CultureInfo.InvariantCulture);

            // The static mapper format changes at once, before any save, so it applies for the
            // rest of the session even if the dialog is closed without saving.
            BookingFileMapper.dateFormat = format;
            
        }

        // Show dialog to choose banner image 
        private void ChooseFile(object sender, RoutedEventArgs e)
        {

            // The chosen file path is written into the TextBox that raised the event, so this
            // handler has to be attached to that box.
            var txt = sender as TextBox;

            OpenFileDialog dlg = new OpenFileDialog();

            dlg.FileName = "Image"; // Default file name
            // The filter limits the dialog to the four image extensions that are also listed as
            // defaults.
            dlg.DefaultExt = ".png;.jpg;.jpeg;.gif"; // Default file extension
            dlg.Filter = "Images|*.jpg;*.jpeg;*.png;*.gif"; // Filter files by extension

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                // Open document
                txt.Text = dlg.FileName;

            }
        }

        public static async Task<string> UploadFileToS3(string filePath)
        {
            string fileName = Path.GetFileName(filePath);
            string awsFileName = UserProfile.Instance.UserName + "_" + fileName;
            string objName = "itin/logopaid/" + awsFileName.Replace(" ", "_");

            // Upload File on S3

            try
            {
                // A false result and an exception both end as "", so callers only need to test for
                // the empty string.
                bool result = await AWSS3Communicator.UploadFileAsync("files.banner-host.example", objName, filePath);
                if (result != true)
                {
                    return "";
                }
                return "files.banner-host.example/" + objName;

            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "Failed to upload file to S3");
                return "";
            }

        }
        /// <summary>
        /// The header and footer are handled one after the other and separately, so a failed header
        /// upload does not stop the footer upload. A successful upload only fills the URL box;
        /// SaveConfiguration stores it.
        /// </summary>
        private async void btnUploadBanners_Click(object sender, RoutedEventArgs e)
        {
            if (txtHeaderBannerFilePath.Text != "") {
                try
                {

                    var result = await UploadFileToS3(txtHeaderBannerFilePath.Text);
                    if (result == "")
                    {
                        ShowError("Upload of " + txtHeaderBannerFilePath.Text + " failed.");
                    }
                    else
                    {
                        txtUrlHeader.Text = "https://" + result;

                        ShowInfo("File uploaded: " + result);
                    }
                }
                catch {   // The file not valid
                    // This catch handles exceptions from UploadFileToS3 that happen outside its
                    // own try block. The footer block below has the same catch.
                    ShowError("Upload of " + txtHeaderBannerFilePath.Text + " failed.");
                    
                }
            }

            if (txtFooterBannerFilePath.Text != "")
            {
                try
                {

                    var result = await UploadFileToS3(txtFooterBannerFilePath.Text);
                    if (result == "")
                    {
                        ShowError("Upload of " + txtFooterBannerFilePath.Text + " failed.");
                    }
                    else
                    {
                        txtUrlFooter.Text = "https://" + result;

                        ShowInfo("File uploaded: " + result);
                    }
                }
                catch {   // The file not valid
                    ShowError("Upload of " + txtFooterBannerFilePath.Text + " failed.");
                    
                }
            }

        }

        /// <summary>
        /// Enables the upload button when at least one of the two paths is not empty and points to
        /// an existing file.
        /// </summary>
        private void ValidateFilePath(object sender, RoutedEventArgs e)
        {
            var headerBannerPath = txtHeaderBannerFilePath.Text;
            var footerBannerPath = txtFooterBannerFilePath.Text;

            btnUploadBanners.IsEnabled = (headerBannerPath != "" && File.Exists(headerBannerPath))|| (footerBannerPath != "" && File.Exists(footerBannerPath));
        }

        private void btnTestServicesAccessibility_Click(object sender, RoutedEventArgs e)
        {
            // Runs the URL checks in ServiceAccessibilityChecker. The result is not used here.
            ServiceAccessibilityChecker.CheckUrls();
        }

        private void txtTrawysDomain_LostFocus(object sender, RoutedEventArgs e)
        {
            // The check uses the trimmed text, but the box keeps the untrimmed text, and that is
            // the text SaveConfiguration stores.
            string input = txtTrawysDomain.Text.Trim();

            // Allow empty
            if (string.IsNullOrEmpty(input))
                return;

            // Regex pattern for subdomain without https:// and ending with .tripmanager.com
            var pattern = @"^[a-zA-Z0-9\-]+\.tripmanager\.com$";

            var regex = new Regex(pattern);
            if (!regex.IsMatch(input))
            {
                ShowError("Please enter a valid Trip Manager domain like youragency.tripmanager.com");
            }
        }
    }
}
