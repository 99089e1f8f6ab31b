using System;
using System.IO;

namespace WelviRio.Services
{
    public static class PluginFolderHelper
    {
        /// <summary>
        /// The folder of the plug-in assembly, which also holds the templates and the JSON lists.
        /// </summary>
        public static string GetPluginFolder()
        {
            return Path.GetDirectoryName(typeof(PluginFolderHelper).Assembly.Location);
        }

        /// <summary>
        /// The per-user folder of the settings.
        /// </summary>
        public static string GetAppDataFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SYTAVEL Travel Systems", "SYTAVEL Itinerary");
        }
    }
}
