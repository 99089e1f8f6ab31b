/*
 * Checks how settings are created, saved and reloaded, that the shipped language and currency
 * lists parse, how versions are compared, and that trip-manager data stays empty when its service
 * cannot be reached. The settings tests start from TestHost.LoadConfiguration, which deletes the
 * settings file and loads it again. Load replaces PluginConfiguration.Instance, so each test reads
 * Instance again after every Load. Files are written and read in the folder that
 * PluginFolderHelper.GetAppDataFolder returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Travelport.Smartpoint.Helpers.UI;
using WelviRio.Extensions;
using WelviRio.Model;
using WelviRio.Services;
using WelviRio.Views;
using Xunit;

namespace WelviRio.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void MissingSettingsFileIsCreatedWithDefaultsAndSavedSettingsLoadBack()
        {
            PluginConfiguration config = TestHost.LoadConfiguration();

            // LoadConfiguration deleted this file first, so its presence shows that Load wrote the
            // defaults.
            Assert.True(File.Exists(Path.Combine(PluginFolderHelper.GetAppDataFolder(), "WelviRio.config")));
            Assert.Equal("dd.MM.yyyy", config.DateFormat);
            Assert.Equal(25, config.SmtpPort);
            Assert.Equal("Template.html", config.ItinTemplateFile);
            Assert.Equal(PluginFolderHelper.GetPluginFolder(), config.ItinTemplateDirectory);
            Assert.False(config.DisplayCO2);
            Assert.True(config.DisplayHeader);
            // Sets a value by key name from a string. Only DisplaySSR changes, and DisplaySSRTKNE
            // keeps its default.
            config.SetItemValue("DisplaySSR", "false");
            Assert.False(config.DisplaySSR);
            Assert.True(config.DisplaySSRTKNE);

            config.SmtpHost = "smtp.example.test";
            config.SmtpPort = 587;
            config.DisplayCO2 = true;
            config.DisplayHeader = false;
            config.DateFormat = "MM/dd/yyyy";
            config.Save();
            // Load with no name reads back what Save wrote, as a new instance.
            PluginConfiguration.Load();

            PluginConfiguration reloaded = PluginConfiguration.Instance;
            Assert.NotSame(config, reloaded);
            Assert.Equal("smtp.example.test", reloaded.SmtpHost);
            Assert.Equal(587, reloaded.SmtpPort);
            Assert.True(reloaded.DisplayCO2);
            Assert.False(reloaded.DisplayHeader);
            Assert.Equal("MM/dd/yyyy", reloaded.DateFormat);
            Assert.Equal("Template.html", reloaded.ItinTemplateFile);
        }

        [Fact]
        public void SettingsFileLackingKeysKeepsItsValuesAndGetsDefaultsForTheRest()
        {
            TestHost.LoadConfiguration();
            // Holds only four keys, with lower-camel element names.
            File.WriteAllText(Path.Combine(PluginFolderHelper.GetAppDataFolder(), "Partial.config"),
                "<?xml version='1.0' encoding='utf-8' ?><configuration><smtpPort>465</smtpPort><displayHeader>false</displayHeader>" +
                "<dateFormat>yyyy-MM-dd</dateFormat><itinTemplateFile>Mine.html</itinTemplateFile></configuration>");

            PluginConfiguration.Load("Partial.config");

            PluginConfiguration config = PluginConfiguration.Instance;
            Assert.Equal(465, config.SmtpPort);
            Assert.False(config.DisplayHeader);
            Assert.Equal("yyyy-MM-dd", config.DateFormat);
            Assert.Equal("Mine.html", config.ItinTemplateFile);
            // Keys missing from the file take the same defaults that a new file gets.
            Assert.True(config.DisplayFooter);
            Assert.False(config.DisplayCO2);
            Assert.Equal("Local", config.ItinTemplateSource);
            Assert.Equal("", config.SmtpHost);

            // A file whose only key is dateFormatEU set to false gives the date format MM/dd/yyyy.
            File.WriteAllText(Path.Combine(PluginFolderHelper.GetAppDataFolder(), "Legacy.config"), "<configuration><dateFormatEU>false</dateFormatEU></configuration>");
            PluginConfiguration.Load("Legacy.config");
            Assert.Equal("MM/dd/yyyy", PluginConfiguration.Instance.DateFormat);
        }

        [Fact]
        public void ShippedLanguageAndCurrencyListsParse()
        {
            string pluginFolder = PluginFolderHelper.GetPluginFolder();
            List<LangCodeItem> languages;
            List<CurrencyCodeItem> currencies;
            using (var r = new StreamReader(pluginFolder + @"\languageCodesList.json"))
                languages = JsonConvert.DeserializeObject<List<LangCodeItem>>(r.ReadToEnd());
            using (var r = new StreamReader(pluginFolder + @"\currencyCodesList.json"))
                currencies = JsonConvert.DeserializeObject<List<CurrencyCodeItem>>(r.ReadToEnd());

            // There must be exactly one "en" entry, and its name must be English.
            Assert.Equal("English", Assert.Single(languages, l => l.code == "en").name);
            Assert.Single(currencies, c => c.code == "USD" && !string.IsNullOrEmpty(c.name));
        }

        [Fact]
        public void LaterPublishedVersionIsNewerAndAnEqualOneIsNot()
        {
            // Each checker gets the running version and the JSON text to compare against.
            var newer = new ItinVersionChecker(new Version(1, 16, 0, 0), "{\"version\": \"1.17.0.0\", \"link\": \"https://example.test/1.17\"}");
            // 1.10 is newer than 1.9 when compared as versions, although "1.10" sorts before "1.9"
            // as a string.
            var newerAsVersionOnly = new ItinVersionChecker(new Version(1, 9, 0, 0), "{\"version\": \"1.10.0.0\", \"link\": \"https://example.test/1.10\"}");
            var equal = new ItinVersionChecker(new Version(1, 16, 0, 0), "{\"version\": \"1.16.0.0\", \"link\": \"https://example.test/1.16\"}");

            Assert.True(newer.LatestVersion.IsNewerVersion);
            Assert.Equal("https://example.test/1.17", newer.LatestVersion.VersionLink);
            Assert.True(newerAsVersionOnly.LatestVersion.IsNewerVersion);
            Assert.Equal("https://example.test/1.10", newerAsVersionOnly.LatestVersion.VersionLink);
            // The same version does not count as newer.
            Assert.False(equal.LatestVersion.IsNewerVersion);
        }

        [Fact]
        public void TripManagerIsNotOfferedWhenTheServiceCannotBeReached()
        {
            var booking = TestHost.SampleBooking();
            TestHost.LoadConfiguration();
            // Sets the PCC and sign-on that the host session reports.
            var settings = UIHelper.Instance.CurrentTEControl.Connection.HostUserSettings;
            settings.CurrentPcc = "ABC1";
            settings.CurrentSession.ActiveArea.SignOnIdentifier = "ZZ";
            var passenger = new Passenger("JOHNMR DOE");
            passenger.ActiveTickets.Add(new ActiveTicket("0641234567890", "OK",
                new List<TktSegment> { new TktSegment("OK", "0620", "Y", TestHost.FirstFlightDate.ToString("ddMMMyy"), "PRG", "LHR", "1PC") }));

            // No service answers through the proxy, so the data says not eligible and the token
            // and link are empty strings, not null.
            TrawysData data = booking.GetTrawysData(new List<Passenger> { passenger });

            Assert.False(data.IsTrawysEligible);
            Assert.Equal("", data.TrawysAuthToken);
            Assert.Equal("", data.TrawysLink);
        }
    }
}
