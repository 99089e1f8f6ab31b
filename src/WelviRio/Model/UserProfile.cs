using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WelviRio.Common;
using WelviRio.Services;

namespace WelviRio.Model
{
    /// <summary>
    /// The licence of the paid Itinerary+ features. The agency file's itinerary token is looked up
    /// in the vendor's profile records; a record holding that token and the agent's PCC gives its
    /// user name, PCCs, features and carrier logos. Without one the agent gets the free profile
    /// "PUBLICUSER", which allows no feature.
    /// </summary>
    public class UserProfile
    {
        private const string ProfileBucket = "src.tripdocs.example";
        private const string ProfileRecordsKey = "itin/users/userprofiles.json";
        private const string PublicUserName = "PUBLICUSER";

        private readonly List<string> features;

        private UserProfile(string userName, List<string> authorizedPCCs, List<string> features)
        {
            UserName = userName;
            AuthorizedPCCs = authorizedPCCs;
            this.features = features;
        }

        /// <summary>
        /// Null until a profile has been loaded.
        /// </summary>
        public static UserProfile Instance { get; private set; }

        /// <summary>
        /// Logo url for each carrier code, from the loaded profile.
        /// </summary>
        public static Dictionary<string, string> CarrierLogos { get; private set; } = new Dictionary<string, string>();

        public string UserName { get; }
        public List<string> AuthorizedPCCs { get; }

        public static bool FeatureAllowed(string name)
        {
            return Instance != null && Instance.features.Contains(name);
        }

        /// <summary>
        /// A lookup that fails throws to the caller, and the profile loaded before stays.
        /// </summary>
        public static async Task Load(string pcc)
        {
            string token = Helper.GetTokenFromAgencyFile().Trim();
            string records = await new AWSS3Communicator().GetS3SelectResponseAsync(ProfileBucket, ProfileRecordsKey, "SELECT * FROM S3Object s");

            foreach (string line in records.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                JObject record = JObject.Parse(line);
                List<string> pccs = record["pccs"]?.ToObject<List<string>>() ?? new List<string>();
                if (token == "" || (string)record["token"] != token || !pccs.Contains(pcc)) continue;

                CarrierLogos = record["carrierLogos"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
                Instance = new UserProfile((string)record["userName"], pccs, record["features"]?.ToObject<List<string>>() ?? new List<string>());
                PluginLogger.Instance.Information("User profile {UserName} loaded for {Pcc}", Instance.UserName, pcc);
                return;
            }

            CarrierLogos = new Dictionary<string, string>();
            Instance = new UserProfile(PublicUserName, new List<string> { pcc }, new List<string>());
            PluginLogger.Instance.Information("No user profile for {Pcc}: free version", pcc);
        }
    }
}
