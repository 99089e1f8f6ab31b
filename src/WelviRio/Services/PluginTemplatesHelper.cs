/*
 * Lists and loads itinerary templates from three sources: local HTML files, and a free and a
 * premium folder in an S3 bucket read through AWSS3Communicator. GetPluginTemplateItemsAsync
 * builds the picker list and also refreshes the cached online name lists that IsFreeOnlineTemplate
 * and IsPremiumOnlineTemplate consult. Those two checks return false until one listing call has
 * completed. GetTemplateContentAsync then fetches a template by name and source and turns a miss
 * in any store into FileNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Amazon.S3;
using WelviRio.Model;

namespace WelviRio.Services
{
    public class PluginTemplatesHelper
    {
        /// <summary>
        /// Shared by all callers and replaced wholesale by each listing call, not appended to.
        /// </summary>
        private static List<string> _freeOnlineTemplates = new List<string>();
        private static List<string> _premiumOnlineTemplates = new List<string>();
        private const string PremiumTemplatesFeatureName = "premium-templates";



        /// <summary>
        /// Names are compared ignoring case, so "Basic.HTML" matches a cached "basic.html".
        /// </summary>
        public static bool IsFreeOnlineTemplate(string fileName)
        {
            return _freeOnlineTemplates.Contains(fileName, StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsPremiumOnlineTemplate(string fileName)
        {
            return _premiumOnlineTemplates.Contains(fileName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Legacy method - returns only local template filenames (for backward compatibility)
        /// </summary>
        public static List<string> GetPluginTemplatesList()
        {
            return GetLocalTemplatesList();
        }

        /// <summary>
        /// Returns list of template items from all available sources:
        /// 1. Premium online templates (priority 1, if user has access)
        /// 2. Local templates (priority 2)
        /// 3. Free online templates (priority 3)
        /// </summary>
        public static async Task<List<TemplateListItem>> GetPluginTemplateItemsAsync()
        {
            // Entries are appended premium, then local, then free. The final GroupBy keeps the
            // first entry per file name and source in that order, so one name from two sources
            // appears twice. Its key compares names case-sensitively.
            var items = new List<TemplateListItem>();

            // 1. Premium online templates (always first/highest priority)
            var premiumTemplates = _premiumOnlineTemplates = await GetPremiumOnlineTemplatesAsync();
            // Premium entries are listed even without the premium feature; access is reflected
            // only in IsEnabled.
            foreach (var file in premiumTemplates)
            {
                items.Add(new TemplateListItem
                {
                    FileName = file,
                    Source = TemplateSourceType.PremiumOnline,
                    DisplayName = $"⭐ Premium: {file}",
                    IsEnabled = UserProfile.FeatureAllowed(PremiumTemplatesFeatureName)
                });
            }

            // 2. Local templates (after premium)
            var localTemplates = GetLocalTemplatesList();
            foreach (var file in localTemplates)
            {
                items.Add(new TemplateListItem
                {
                    FileName = file,
                    Source = TemplateSourceType.Local,
                    DisplayName = $"Local: {file}",
                    IsEnabled = true
                });
            }

            // 3. Free online templates (third and last)
            var freeTemplates = _freeOnlineTemplates = await GetFreeOnlineTemplatesAsync();

            // If a listing call throws, the exception propagates and that cache keeps its previous
            // contents. A failure on the free listing comes after the premium cache has already
            // been replaced.
            foreach (var file in freeTemplates)
            {
                items.Add(new TemplateListItem
                {
                    FileName = file,
                    Source = TemplateSourceType.FreeOnline,
                    DisplayName = $"🌐 Free: {file}",
                    IsEnabled = true
                });
            }

            // Distinct by FileName+Source
            return items.GroupBy(i => new { i.FileName, i.Source }).Select(g => g.First()).ToList();
        }



        /// <summary>
        /// Resolves the active template path with the same two-step lookup as HtmlBuilder.BuildHtml
        /// and throws if neither location holds the file.
        /// </summary>
        public static string GetTemplateFile()
        {
            var templateDir = PluginConfiguration.Instance.ItinTemplateDirectory;
            var pluginFolder = PluginFolderHelper.GetPluginFolder();
            var templateFile = Path.Combine(templateDir, PluginConfiguration.Instance.ItinTemplateFile);
            if (!File.Exists(templateFile))
                templateFile = Path.Combine(pluginFolder, PluginConfiguration.Instance.ItinTemplateFile);
            if (!File.Exists(templateFile))
                throw new FileNotFoundException("Could not find HTML template: " + templateFile);
            return templateFile;
        }



        /// <summary>
        /// GetLocalTemplateContent and TryGetFromS3Async both report a miss as null, and each null
        /// becomes a FileNotFoundException asking the user to pick another template.
        /// ConfigureAwait(false) lets the code after an S3 fetch continue off the calling thread.
        /// </summary>
        public static async Task<string> GetTemplateContentAsync(string templateName, TemplateSourceType source)
        {
            if (string.IsNullOrWhiteSpace(templateName)) throw new ArgumentException(nameof(templateName));

            switch (source)
            {
                case TemplateSourceType.Local:
                    string local = GetLocalTemplateContent(templateName);
                    if (local == null)
                        throw new FileNotFoundException(
                            $"Local template '{templateName}' not found.\r\nPlease choose a different template.");
                    return local;

                case TemplateSourceType.FreeOnline:
                    string free = await TryGetFromS3Async(
                            bucket: "src.tripdocs.example",
                            folder: "itin/templates",
                            fileName: templateName)
                        .ConfigureAwait(false);

                    if (free == null)
                        throw new FileNotFoundException(
                            $"Free online template '{templateName}' not found.\r\nPlease choose a different template.");

                    return free;

                case TemplateSourceType.PremiumOnline:
                    // The feature check runs before any download, so without access no request
                    // reaches the premium folder.
                    if (!UserProfile.FeatureAllowed(PremiumTemplatesFeatureName))
                        throw new UnauthorizedAccessException("Premium templates require Itinerary+ subscription.");

                    string premium = await TryGetFromS3Async(
                            bucket: "src.tripdocs.example",
                            folder: "itin/premium-templates",
                            fileName: templateName)
                        .ConfigureAwait(false);

                    if (premium == null)
                        throw new FileNotFoundException(
                            $"Premium online template '{templateName}' not found.\r\nPlease choose a different template.");

                    return premium;

                default:
                    throw new ArgumentException($"Unknown template source: {source}");
            }
        }

        #region Local Template Helpers

        /// <summary>
        /// Returns bare names of top-level *.html files in the configured directory, or in a fixed
        /// install path when none is configured. A missing directory yields an empty list. Unlike
        /// GetLocalTemplateContent, it does not look in the plugin folder.
        /// </summary>
        private static List<string> GetLocalTemplatesList()
        {
            var templateDir = PluginConfiguration.Instance.ItinTemplateDirectory;
            if (string.IsNullOrWhiteSpace(templateDir))
            {
                templateDir = @"C:\Program Files (x86)\Tripdocs Software\SYTAVEL Itinerary SP plugin";
            }
            if (!Directory.Exists(templateDir))
                return new List<string>();

            return Directory.GetFiles(templateDir, "*.html").Select(Path.GetFileName).ToList();
        }

        /// <summary>
        /// Returns null instead of throwing when the file is in neither location, leaving the
        /// message to GetTemplateContentAsync.
        /// </summary>
        private static string GetLocalTemplateContent(string templateName)
        {
            var templateDir = PluginConfiguration.Instance.ItinTemplateDirectory;
            var pluginFolder = PluginFolderHelper.GetPluginFolder();

            // Try configured directory first
            string path = Path.Combine(templateDir, templateName);
            if (!File.Exists(path))
                path = Path.Combine(pluginFolder, templateName);

            if (!File.Exists(path))
                return null; // no exception

            return File.ReadAllText(path);
        }
        #endregion

        #region Online Template Helpers
        /// <summary>
        ///  Gets all free online template HTML files from S3.
        /// </summary>
        /// <returns>List of free online template file names.</returns>
        private static async Task<List<string>> GetFreeOnlineTemplatesAsync()
        {
            // Keeps keys ending in .html in any case and strips each to its last path segment, so
            // "itin/templates/a.html" becomes "a.html".
            var keys = await AWSS3Communicator.ListObjectsInFolderAsync("src.tripdocs.example", "itin/templates");
            return keys.Where(k => k.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                       .Select(Path.GetFileName)
                       .ToList();
        }


        /// <summary>
        /// Premium online templates source.
        /// </summary>
        private static async Task<List<string>> GetPremiumOnlineTemplatesAsync()
        {
            // Same filtering as the free listing, applied to the premium folder.
            var keys = await AWSS3Communicator.ListObjectsInFolderAsync("src.tripdocs.example", "itin/premium-templates");
            return keys.Where(k => k.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                       .Select(Path.GetFileName)
                       .ToList();
        }


        /// <summary>
        /// Returns null for a blank bucket or folder and for a 404 from S3, so callers treat both
        /// as not found. Any other S3 or network error propagates.
        /// </summary>
        private static async Task<string> TryGetFromS3Async(string bucket, string folder, string fileName)
        {
            // Allow blank/null folder cleanly
            if (string.IsNullOrWhiteSpace(bucket) || string.IsNullOrWhiteSpace(folder))
            {
                return null;
            }

            try
            {
                return await AWSS3Communicator.GetTemplateFromFolderAsync(bucket, folder, fileName).ConfigureAwait(false);
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null; // a missing template is not fatal
            }
        }
        #endregion
    }
}
