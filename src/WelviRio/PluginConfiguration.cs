/*
 * Holds the user-editable itinerary settings: mail server details, display switches for each
 * itinerary section, template and link settings, message texts and a date format. Load makes sure
 * a per-user data folder and an XML file in it exist, passes a table of element names and default
 * texts to EnsureElementsExist, and then parses each element into the static Instance. Save
 * rebuilds the whole file from the current properties in that same folder. SetItemValue lets
 * callers change one property by name. Instance is null until Load has completed.
 */
using WelviRio.Extensions;
using WelviRio.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace WelviRio
{
    public class PluginConfiguration
    {
        // SMTP properties 
        public string SmtpHost { get; set; }
        /// <summary>
        /// Parsed with Convert.ToInt32 on load. The default table seeds "25", and a non-numeric
        /// element makes Load throw FormatException.
        /// </summary>
        public int SmtpPort { get; set; }
        public bool SmtpRequireSsl { get; set; }
        public string SmtpUser { get; set; }
        public string SmtpPassword { get; set; }
        public string SmtpSenderAddress { get; set; }
        public string SmtpBCCAddress { get; set; }

        /// <summary>
        /// These three switches and the display switches below are parsed with Convert.ToBoolean,
        /// so their elements must read "true" or "false".
        /// </summary>
        public bool GmailYes { get; set; }
        public bool OutlookYes { get; set; }
        public bool EmailOtherYes { get; set; }
        public bool DisplayHeader { get; set; }
        public bool DisplayPassengers { get; set; }
        public bool DisplayAirContent { get; set; }
        public bool DisplayBookingClass { get; set; }
        /// <summary>
        /// The only display switch besides DisplayBookingCom whose default is false.
        /// </summary>
        public bool DisplayCO2 { get; set; }
        public bool DisplaySSRTKNE { get; set; }
        public bool DisplaySSR { get; set; }
        public bool DisplayNonAirContent { get; set; }
        public bool DisplayFare { get; set; }
        public bool DisplayFareDetails { get; set; }
        public bool DisplayViewTrip { get; set; }
        public bool DisplayTrawys { get; set; }
        public bool DisplayBookingCom { get; set; }
        public bool DisplayRMK { get; set; }
        public bool DisplayFooter { get; set; }

        public string UrlHeader { get; set; }
        public string UrlFooter { get; set; }
        /// <summary>
        /// Seeded as an empty string in a new file.
        /// </summary>
        public string ItinDirectory { get; set; }
        /// <summary>
        /// Seeded with the plugin folder path as found at load time, not the per-user data folder.
        /// </summary>
        public string ItinTemplateDirectory { get; set; }
        /// <summary>
        /// Seeded as "Template.html".
        /// </summary>
        public string ItinTemplateFile { get; set; }
        /// <summary>
        /// Both source settings are seeded as "Local".
        /// </summary>
        public string ItinTemplateSource { get; set; }
        public string ItinTemplateFilterSource { get; set; }
        public string BookingComUrl { get; set; }
        public string BookingComAid { get; set; }
        public string BookingComLang { get; set; }
        public string BookingComCurrency { get; set; }
        /// <summary>
        /// Not set by the object initializer in Load; assigned afterwards from the dateFormat
        /// element, for example "dd.MM.yyyy" or "MM/dd/yyyy".
        /// </summary>
        public string DateFormat { get; set; }
        /// <summary>
        /// Both message texts are seeded as multi-line text with CRLF line breaks.
        /// </summary>
        public string WhatsAppMessage { get; set; }
        public string PlainTextBodyMessage { get; set; }

        public string TrawysDomain { get; set; }
        public string TrawysLabel { get; set; }

        public bool PlainTextEmailYes { get; set; }
        /// <summary>
        /// Seeded as true, unlike PlainTextEmailYes, which is seeded as false.
        /// </summary>
        public bool CalendarFileYes { get; set; }
        
        /// <summary>
        /// Shared instance replaced on every successful Load. SetItemValue writes into it.
        /// </summary>
        public static PluginConfiguration Instance { get; set; }

        public static void Load(string fileName = "WelviRio.config")
        {
            // Get the plugin folder
            var pluginFolder = PluginFolderHelper.GetPluginFolder();
            
            // Ensure AppData folder exists
            var appDataFolder = PluginFolderHelper.GetAppDataFolder();
            // CreateDirectory does nothing when the folder exists and creates any missing parent
            // folders, so it can run on every load.
            Directory.CreateDirectory(appDataFolder);
            
            // Enforce AppData (userData) path
            string configFilePath = appDataFolder + @"\" + fileName;
            
            // Create the config file if it doesn't exist
            try
            {
                // A brand-new file holds only an empty configuration root. Its settings come from
                // the defaults table passed to EnsureElementsExist before any value is parsed.
                if (!File.Exists(configFilePath))
                {
                    string[] text = new string[] { 
                        "<?xml version='1.0' encoding='utf-8' ?>",
                        "<configuration>",
                        "</configuration>"
                    };
                    File.WriteAllLines(configFilePath, text); 


                }
            }
            catch (Exception ex)
            {
                // The original exception's message is appended to the path; the exception object
                // itself is not kept as an inner exception.
                throw new Exception("Cannot create config file at: " + configFilePath + ex.Message);
            }

            // Read the XML config file
            var config = XDocument.Load(configFilePath);

            // Ensure all required XML elements exist (auto-create missing ones with defaults)
            var requiredElements = new Dictionary<string, string>
            {
                { "displayHeader", "true" },
                { "displayPassengers", "true" },
                { "displayAirContent", "true" },
                { "displayBookingClass", "true" },
                { "displayCO2", "false" },
                { "displaySSRTKNE", "true" },
                { "displaySSR", "true" },
                { "displayNonAirContent", "true" },
                { "displayFare", "true" },
                { "displayFareDetails", "true" },
                { "displayViewTrip", "true" },
                { "displayTrawys", "true" },
                { "displayBookingCom", "false" },
                { "displayRMK", "true" },
                { "displayFooter", "true" },
                { "smtpHost", "" },
                { "smtpPort", "25" },
                { "smtpRequireSsl", "false" },
                { "smtpUser", "" },
                { "smtpPassword", "" },
                { "smtpSenderAddress", "" },
                { "smtpBCCAddress", "" },
                { "gmailYes", "false" },
                { "outlookYes", "false" },
                { "emailOtherYes", "false" },
                { "urlHeader", "https://src.itinerary-vendor.example/itin/logo/Logo-SYTAVEL-Travelport-official-partner-small.png" },
                { "urlFooter", "https://src.itinerary-vendor.example/itin/logo/Logo-SYTAVEL-Travelport-official-partner-small.png" },
                { "itinDirectory", "" },
                { "itinTemplateDirectory", pluginFolder },
                { "itinTemplateFile", "Template.html" },
                { "itinTemplateSource", "Local" },
                { "itinTemplateFilterSource", "Local" },
                { "bookingComUrl", "" },
                { "bookingComAid", "" },
                { "bookingComLang", "" },
                { "bookingComCurrency", "" },
                // A file of an older version keeps its legacy "dateFormatEU" choice as the new key.
                { "dateFormat", config.Root.Element("dateFormatEU") is XElement legacyEU && legacyEU.Value != "true" ? "MM/dd/yyyy" : "dd.MM.yyyy" },
                { "whatsAppMessage", "Dear customer,\r\n\r\nYour electronic ticket is ready! Our agent will attach the ticket file to this conversation.\r\n\r\nWe handle your personal information securely and in compliance with GDPR standards. Your ticket details are stored safely and accessed only to send them to you.\r\n\r\nIf you have any questions or need assistance, please don't hesitate to reach out.\r\n\r\nSafe travels!" },
                { "plainTextBodyMessage", "Dear customer,\r\n\r\nYour electronic ticket is ready! Please see the enclosed itinerary PDF attached to this email.\r\n\r\nWe handle your personal information securely and in compliance with GDPR standards. Your ticket details are stored safely and accessed only to send them to you.\r\n\r\nIf you have any questions or need assistance, please don't hesitate to reach out.\r\n\r\nSafe travels!" },
                { "plainTextEmailYes", "false" },
                { "calendarFileYes", "true" },
                { "trawysDomain", "" },
                { "trawysLabel", "Order additional services from 3,- USD" }
            };

            // The dateFormat default in the table is computed from the document just loaded. A
            // legacy dateFormatEU element with text "false" gives "MM/dd/yyyy", while "true" or no
            // such element gives "dd.MM.yyyy".
            config.EnsureElementsExist(requiredElements);

            // Convert.ToBoolean accepts only "true" or "false", ignoring case and surrounding
            // whitespace, and throws FormatException otherwise. A null string gives false, and
            // Convert.ToInt32 gives 0 for null. A throw anywhere here leaves Instance at its
            // previous value, because the assignment happens only after the whole initializer
            // completes.
            Instance = new PluginConfiguration
            {

                SmtpHost = config.GetElementValue("smtpHost"),
                SmtpPort = Convert.ToInt32(config.GetElementValue("smtpPort")),
                SmtpRequireSsl = Convert.ToBoolean(config.GetElementValue("smtpRequireSsl")),
                SmtpUser = config.GetElementValue("smtpUser"),
                SmtpPassword = config.GetElementValue("smtpPassword"),
                SmtpSenderAddress = config.GetElementValue("smtpSenderAddress"),
                SmtpBCCAddress = config.GetElementValue("smtpBCCAddress"),
                GmailYes = Convert.ToBoolean(config.GetElementValue("gmailYes")),
                OutlookYes = Convert.ToBoolean(config.GetElementValue("outlookYes")),
                EmailOtherYes = Convert.ToBoolean(config.GetElementValue("emailOtherYes")),
                DisplayHeader = Convert.ToBoolean(config.GetElementValue("displayHeader")),
                DisplayPassengers = Convert.ToBoolean(config.GetElementValue("displayPassengers")),
                DisplayAirContent = Convert.ToBoolean(config.GetElementValue("displayAirContent")),
                DisplayBookingClass = Convert.ToBoolean(config.GetElementValue("displayBookingClass")),
                DisplayCO2 = Convert.ToBoolean(config.GetElementValue("displayCO2")),
                DisplaySSRTKNE = Convert.ToBoolean(config.GetElementValue("displaySSRTKNE")),
                DisplaySSR = Convert.ToBoolean(config.GetElementValue("displaySSR")),
                DisplayNonAirContent = Convert.ToBoolean(config.GetElementValue("displayNonAirContent")), 
                DisplayFare = Convert.ToBoolean(config.GetElementValue("displayFare")),
                DisplayFareDetails = Convert.ToBoolean(config.GetElementValue("displayFareDetails")),
                DisplayViewTrip = Convert.ToBoolean(config.GetElementValue("displayViewTrip")),
                DisplayTrawys = Convert.ToBoolean(config.GetElementValue("displayTrawys")),
                DisplayBookingCom = Convert.ToBoolean(config.GetElementValue("displayBookingCom")),
                DisplayRMK = Convert.ToBoolean(config.GetElementValue("displayRMK")),
                DisplayFooter = Convert.ToBoolean(config.GetElementValue("displayFooter")),
                UrlHeader = config.GetElementValue("urlHeader"),
                UrlFooter = config.GetElementValue("urlFooter"),
                ItinDirectory = config.GetElementValue("itinDirectory"),
                ItinTemplateDirectory = config.GetElementValue("itinTemplateDirectory"),
                ItinTemplateFile = config.GetElementValue("itinTemplateFile"),
                ItinTemplateSource = config.GetElementValue("itinTemplateSource"),
                ItinTemplateFilterSource = config.GetElementValue("itinTemplateFilterSource"),
                BookingComUrl = config.GetElementValue("bookingComUrl"),
                BookingComAid = config.GetElementValue("bookingComAid"),
                BookingComLang = config.GetElementValue("bookingComLang"),
                BookingComCurrency = config.GetElementValue("bookingComCurrency"),
                WhatsAppMessage = config.GetElementValue("whatsAppMessage"),
                PlainTextBodyMessage = config.GetElementValue("plainTextBodyMessage"),
                PlainTextEmailYes = Convert.ToBoolean(config.GetElementValue("plainTextEmailYes")),
                CalendarFileYes = Convert.ToBoolean(config.GetElementValue("calendarFileYes")),
                TrawysDomain = config.GetElementValue("trawysDomain"),
                TrawysLabel = config.GetElementValue("trawysLabel")

            };

            // Date format: read new key (seeded above from a legacy "dateFormatEU"); the legacy
            // mapping below only runs if the key cannot be read
            try
            {
                // Runs after Instance is assigned, so a failure in the fallback below escapes Load
                // with the other settings already replaced.
                Instance.DateFormat = config.GetElementValue("dateFormat");
            }
            catch
            {
                // Legacy migration
                string legacy = config.GetElementValue("dateFormatEU");
                // The comparison is exact and case-sensitive. Example: "true" gives "dd.MM.yyyy",
                // while "TRUE", "false" or an empty value give "MM/dd/yyyy".
                Instance.DateFormat = legacy == "true" ? "dd.MM.yyyy" : "MM/dd/yyyy";
            }
        }
        /// <summary>
        /// Resolves to the same per-user data folder Load reads from, so what Save writes under a
        /// name is what the next Load of that name picks up.
        /// </summary>
        private static string GetConfigFilePath(string fileName)
        {
            // Get the AppData folder used for writes
            var appDataFolder = PluginFolderHelper.GetAppDataFolder();
            return Path.Combine(appDataFolder, fileName);
        }
        /// <summary>
        /// Writes a fresh document holding exactly the listed elements, so any other element in the
        /// old file, such as dateFormatEU, is gone after saving. XElement writes booleans as
        /// lowercase "true" or "false", which Convert.ToBoolean reads back, and writes null strings
        /// as empty elements. The data folder must already exist; Load creates it.
        /// </summary>
        public void Save(string fileName = "WelviRio.config")
        {
            var config = new XDocument(
                new XElement("configuration",
                    new XElement("smtpHost", SmtpHost),
                    new XElement("smtpPort", SmtpPort),
                    new XElement("smtpRequireSsl", SmtpRequireSsl),
                    new XElement("smtpUser", SmtpUser),
                    new XElement("smtpPassword", SmtpPassword),
                    new XElement("smtpSenderAddress", SmtpSenderAddress),
                    new XElement("smtpBCCAddress", SmtpBCCAddress),
                    new XElement("gmailYes", GmailYes),
                    new XElement("outlookYes", OutlookYes),
                    new XElement("emailOtherYes", EmailOtherYes),
                    new XElement("displayHeader", DisplayHeader),
                    new XElement("displayPassengers", DisplayPassengers),
                    new XElement("displayAirContent", DisplayAirContent),
                    new XElement("displayBookingClass", DisplayBookingClass),
                    new XElement("displayCO2", DisplayCO2),
                    new XElement("displaySSRTKNE", DisplaySSRTKNE),
                    new XElement("displaySSR", DisplaySSR),
                    new XElement("displayNonAirContent", DisplayNonAirContent),
                    new XElement("displayFare", DisplayFare),
                    new XElement("displayFareDetails", DisplayFareDetails),
                    new XElement("displayViewTrip", DisplayViewTrip),
                    new XElement("displayTrawys", DisplayTrawys),
                    new XElement("displayBookingCom", DisplayBookingCom),
                    new XElement("displayRMK", DisplayRMK),
                    new XElement("displayFooter", DisplayFooter),
                    new XElement("urlHeader", UrlHeader),
                    new XElement("urlFooter", UrlFooter),
                    new XElement("itinDirectory", ItinDirectory),
                    new XElement("itinTemplateDirectory", ItinTemplateDirectory),
                    new XElement("itinTemplateFile", ItinTemplateFile),
                    new XElement("itinTemplateSource", ItinTemplateSource),
                    new XElement("itinTemplateFilterSource", ItinTemplateFilterSource),
                    new XElement("bookingComUrl", BookingComUrl),
                    new XElement("bookingComAid", BookingComAid),
                    new XElement("bookingComLang", BookingComLang),
                    new XElement("bookingComCurrency", BookingComCurrency),
                    new XElement("dateFormat", DateFormat),
                    new XElement("whatsAppMessage", WhatsAppMessage),
                    new XElement("plainTextBodyMessage", PlainTextBodyMessage),
                    new XElement("plainTextEmailYes", PlainTextEmailYes),
                    new XElement("calendarFileYes", CalendarFileYes),
                    new XElement("trawysDomain", TrawysDomain),
                    new XElement("trawysLabel", TrawysLabel)
                )
            );
            // Overwrites the whole file. Passing another fileName leaves the default file that
            // Load reads untouched.
            config.Save(GetConfigFilePath(fileName));
        }

        /// <summary>
        /// Sets the property with exactly this name.
        /// </summary>
        public void SetItemValue(string name, string value)
        {
            // GetProperties returns the public properties, the static Instance included. The name
            // match is exact and case-sensitive, so "smtpPort" matches nothing and the call then
            // changes nothing.
            var properties = this.GetType().GetProperties();

            foreach (var property in properties)
            {
                if (property.Name == name)
                {
                    // Only bool and int values are parsed; every other property type receives the
                    // string as given. Example: ("DisplayFare", "False") stores false, because
                    // bool.Parse ignores case.
                    if(property.PropertyType == typeof(bool))
                    {
                        // bool.Parse and int.Parse throw on text that does not parse.
                        property.SetValue(Instance, bool.Parse(value));
                    }
                    else if (property.PropertyType == typeof(int))
                    {
                        // Example: ("SmtpPort", "587") stores 587, while an empty or non-numeric
                        // value throws.
                        property.SetValue(Instance, int.Parse(value));
                    }
                    else
                    {
                        // The value goes onto the shared Instance, whichever object the method was
                        // called on.
                        property.SetValue(Instance, value);
                    }
                }
            }
        }
    }
}
