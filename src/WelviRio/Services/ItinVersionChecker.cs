/*
 * Fetches the vendor's version JSON over HTTP and compares its "version" with the executing
 * assembly's version. The constructor parses the JSON and builds two VersionInfo values; only the
 * latest one carries the download link and the newer flag. Network and parse errors reach the
 * caller of GetLatestVersionInfoAsync.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace WelviRio.Services
{
    /// <summary>
    /// Compares the installed plug-in with the latest version the vendor publishes as
    /// {"version": "1.17.0.0", "link": "https://..."}.
    /// </summary>
    public class ItinVersionChecker
    {
        private const string PublishedVersionUrl = "https://src.itinerary-vendor.example/itin/version.json";

        internal ItinVersionChecker(Version installedVersion, string publishedVersionJson)
        {
            JObject published = JObject.Parse(publishedVersionJson);
            var latestVersion = new Version((string)published["version"]);
            // The installed entry never counts as newer and has no link.
            InstalledVersion = new VersionInfo(installedVersion, null, false);
            LatestVersion = new VersionInfo(latestVersion, (string)published["link"], latestVersion > installedVersion);
        }

        public VersionInfo InstalledVersion { get; }
        public VersionInfo LatestVersion { get; }

        public static async Task<ItinVersionChecker> GetLatestVersionInfoAsync()
        {
            using (var client = new HttpClient())
            {
                string published = await client.GetStringAsync(PublishedVersionUrl);
                return new ItinVersionChecker(typeof(ItinVersionChecker).Assembly.GetName().Version, published);
            }
        }

        public class VersionInfo
        {
            public VersionInfo(Version version, string versionLink, bool isNewerVersion)
            {
                Version = version;
                VersionLink = versionLink;
                IsNewerVersion = isNewerVersion;
            }

            public Version Version { get; }
            public string VersionLink { get; }
            /// <summary>
            /// True when this version is later than the installed one.
            /// </summary>
            public bool IsNewerVersion { get; }
        }
    }
}
