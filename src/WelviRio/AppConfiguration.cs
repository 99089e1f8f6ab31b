/*
 * Reads a single value, the appSettings element, from an XML file in the plugin folder and exposes
 * it through the static Instance. Instance stays null until Load succeeds.
 */
using WelviRio.Extensions;
using WelviRio.Services;
using System.IO;
using System.Xml.Linq;

namespace WelviRio
{
    public class AppConfiguration
    {
        public string appSettings { get; set; }

        public static AppConfiguration Instance { get; set; }

        public static void Load(string fileName = "app.config")
        {
            // Read the XML config file
            var configFilePath = GetConfigFilePath(fileName);
            // A missing file ends Load with FileNotFoundException carrying the full path, so
            // Instance keeps whatever value it had before.
            if (!File.Exists(configFilePath))
                throw new FileNotFoundException($"Could not find config file: {configFilePath}");

            var config = XDocument.Load(configFilePath);

            Instance = new AppConfiguration
            {
                appSettings = config.GetElementValue("appSettings")
            };
        }

        private static string GetConfigFilePath(string fileName)
        {
            // Get the plugin folder
            var pluginFolder = PluginFolderHelper.GetPluginFolder();
            return Path.Combine(pluginFolder, fileName);
        }
    }    
}
