/*
 * Builds a text report about the assemblies loaded in the current AppDomain. RunDiagnostics
 * compares each entry of a fixed name-to-version table with the loaded assembly of that name. It
 * then groups all loaded assemblies by simple name to flag any name loaded more than once, and
 * finally records the executing assembly's name, version and location and the runtime version.
 * Each step catches its own exceptions and records them as errors in the shared DiagnosticReport,
 * so one failing check does not stop the others. The finished report can be written to a new
 * timestamped file or appended to one fixed log file, both in the user's temp directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WelviRio.Common
{
    /// <summary>
    /// Provides assembly diagnostics and version conflict detection
    /// </summary>
    internal static class AssemblyDiagnostics
    {
        /// <summary>
        /// Expected dependency versions
        /// </summary>
        private static readonly Dictionary<string, Version> ExpectedDependencies =
            new Dictionary<string, Version>
            {
                { "Newtonsoft.Json", new Version(13, 0, 2, 0) },
                { "RestSharp", new Version(106, 6, 9, 0) },
                { "System.Net.Http", new Version(4, 3, 4, 0) },
                { "System.Text.Json", new Version(8, 0, 5, 0) },
                { "Microsoft.Web.WebView2.Core", new Version(1, 0, 2957, 106) },
                { "Microsoft.Web.WebView2.Wpf", new Version(1, 0, 2957, 106) },
                { "AWSSDK.Core", new Version(3, 3, 107, 40) },
                { "AWSSDK.CloudWatchLogs", new Version(3, 3, 102, 48) },
                { "AWSSDK.S3", new Version(3, 3, 113, 2) },
                { "AWS.Logger.Core", new Version(1, 6, 0, 0) },
                { "Google.Apis", new Version(1, 60, 0, 0) },
                { "Google.Apis.Auth", new Version(1, 60, 0, 0) },
                { "Google.Apis.Core", new Version(1, 60, 0, 0) },
                { "Google.Apis.Gmail.v1", new Version(1, 60, 0, 2958) },
                { "System.Buffers", new Version(4, 5, 1, 0) },
                { "System.Memory", new Version(4, 5, 5, 0) },
                { "System.Text.Encodings.Web", new Version(8, 0, 0, 0) },
                { "System.Runtime.CompilerServices.Unsafe", new Version(6, 0, 0, 0) },
            };

        /// <summary>
        /// Runs full diagnostics and returns a report
        /// </summary>
        public static DiagnosticReport RunDiagnostics()
        {
            var report = new DiagnosticReport();

            try
            {
                // Get all loaded assemblies
                var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                // The array is a snapshot taken once and passed to every check, so all sections of
                // the report describe the same set of assemblies.
                report.AddInfo($"Total assemblies loaded in AppDomain: {loadedAssemblies.Length}");
                report.AddInfo($"Plugin checking {ExpectedDependencies.Count} critical dependencies");
                report.AddInfo("---");

                // Check expected dependencies
                foreach (var expected in ExpectedDependencies)
                {
                    // Each call adds one entry to the report: an info line, a warning, or an error
                    // if the check itself threw.
                    CheckDependency(report, loadedAssemblies, expected.Key, expected.Value);
                }

                // Check for version conflicts
                DetectVersionConflicts(report, loadedAssemblies);

                // Get plugin assembly info
                AddPluginAssemblyInfo(report);
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the helpers, such as GetAssemblies throwing,
                // since each helper catches its own exceptions; the partial report built so far is
                // still returned.
                report.AddError($"Diagnostics execution failed: {ex.Message}");
            }

            return report;
        }

        /// <summary>
        /// Saves diagnostic report to a file in user's temp directory
        /// </summary>
        public static string SaveDiagnosticReport(DiagnosticReport report)
        {
            // Every call creates a new file named from the local time to the second, e.g. a call
            // at 14:05:09 writes WelviRio_Diagnostics_<yyyyMMdd>_140509.log; two calls in the same
            // second target the same name and the second write replaces the first.
            try
            {
                string tempPath = Path.GetTempPath();
                string fileName = $"WelviRio_Diagnostics_{DateTime.Now:yyyyMMdd_HHmmss}.log";
                string fullPath = Path.Combine(tempPath, fileName);

                File.WriteAllText(fullPath, report.GetFullReport());
                return fullPath;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to save diagnostic report: {ex.Message}");
                // Callers get null instead of an exception when the temp path or the write fails;
                // the message goes only to the debug output.
                return null;
            }
        }

        /// <summary>
        /// Appends diagnostic report to existing log file
        /// </summary>
        public static bool AppendToDiagnosticLog(DiagnosticReport report)
        {
            // Unlike SaveDiagnosticReport, this targets one fixed file name, so successive reports
            // accumulate in it; File.AppendAllText creates the file if it does not exist yet.
            try
            {
                string tempPath = Path.GetTempPath();
                string logFileName = "WelviRio_Diagnostics.log";
                string fullPath = Path.Combine(tempPath, logFileName);

                string separator = new string('=', 80);
                // Each report is preceded by two newlines and framed by an 80-character '=' rule
                // above and below, so entries stay distinguishable in the accumulated file.
                string content = $"\n\n{separator}\n{report.GetFullReport()}\n{separator}\n";

                File.AppendAllText(fullPath, content);
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to append to diagnostic log: {ex.Message}");
                // A failed write is reported only through the false result and the debug output,
                // not by an exception.
                return false;
            }
        }

        // ================================================================
        // PRIVATE HELPER METHODS
        // ================================================================

        private static void CheckDependency(
            DiagnosticReport report,
            Assembly[] loaded,
            string assemblyName,
            Version expectedVersion)
        {
            try
            {
                // The name match ignores case and takes the first loaded assembly with that simple
                // name; if several copies are loaded, only the first is compared here, and
                // DetectVersionConflicts reports all of them.
                var assembly = loaded.FirstOrDefault(a =>
                    a.GetName().Name.Equals(assemblyName, StringComparison.OrdinalIgnoreCase));

                if (assembly == null)
                {
                    // A missing assembly is only informational, because the snapshot reflects just
                    // what has been loaded up to this point.
                    report.AddInfo($"{assemblyName}: Not loaded yet (will load on first use)");
                    return;
                }

                var loadedVersion = assembly.GetName().Version;
                string location = GetAssemblyLocation(assembly);

                // Check versions
                if (loadedVersion.Major != expectedVersion.Major)
                {
                    report.AddWarning(
                        $"{assemblyName}: MAJOR VERSION MISMATCH\n" +
                        $"    Expected: v{expectedVersion}\n" +
                        $"    Loaded:   v{loadedVersion}\n" +
                        $"    Location: {location}\n" +
                        $"    Risk: HIGH - Breaking changes likely");
                }
                else if (loadedVersion.Minor != expectedVersion.Minor)
                {
                    report.AddWarning(
                        $"{assemblyName}: Minor version difference\n" +
                        $"    Expected: v{expectedVersion}\n" +
                        $"    Loaded:   v{loadedVersion}\n" +
                        $"    Location: {location}\n" +
                        $"    Risk: MEDIUM - Possible compatibility issues");
                }
                else if (loadedVersion != expectedVersion)
                {
                    // Version equality compares all four components, so reaching this branch means
                    // only build or revision differ; it is logged as info, not as a warning.
                    report.AddInfo(
                        $"{assemblyName}: Patch version difference (usually safe)\n" +
                        $"    Expected: v{expectedVersion}\n" +
                        $"    Loaded:   v{loadedVersion}\n" +
                        $"    Location: {location}");
                }
                else
                {
                    report.AddInfo($"{assemblyName}: OK - v{loadedVersion} loaded from {location}");
                }
            }
            catch (Exception ex)
            {
                report.AddError($"{assemblyName}: Failed to check dependency - {ex.Message}");
            }
        }

        /// <summary>
        /// Groups by exact simple name, which is case-sensitive, unlike the lookup in
        /// CheckDependency. Every name that appears more than once is reported, listing each copy
        /// with its version and location; assemblies whose name is null or empty are excluded
        /// before grouping.
        /// </summary>
        private static void DetectVersionConflicts(DiagnosticReport report, Assembly[] loaded)
        {
            try
            {
                // The query is lazy and runs when the foreach enumerates it, so exceptions from
                // GetName surface inside the loop and land in this method's catch.
                var duplicates = loaded
                    .Where(a => !string.IsNullOrEmpty(a.GetName().Name))
                    .GroupBy(a => a.GetName().Name)
                    .Where(g => g.Count() > 1);

                int conflictCount = 0;

                foreach (var group in duplicates)
                {
                    // conflictCount counts names with duplicates, not extra copies: a name loaded
                    // three times adds 1.
                    conflictCount++;
                    var versions = string.Join("\n",
                        group.Select(a => $"    v{a.GetName().Version} from {GetAssemblyLocation(a)}"));

                    report.AddWarning(
                        $"MULTIPLE VERSIONS LOADED: {group.Key}\n{versions}");
                }

                // Exactly one summary line follows the per-name warnings, whether or not any
                // duplicates were found.
                if (conflictCount > 0)
                {
                    report.AddInfo($"---\nTotal assemblies with multiple versions: {conflictCount}");
                }
                else
                {
                    report.AddInfo("---\nNo duplicate assembly versions detected");
                }
            }
            catch (Exception ex)
            {
                report.AddError($"Failed to detect version conflicts: {ex.Message}");
            }
        }

        /// <summary>
        /// GetExecutingAssembly returns the assembly containing this code, so these lines describe
        /// the plugin itself; Environment.Version is the runtime (CLR) version, written under a
        /// .NET Framework label.
        /// </summary>
        private static void AddPluginAssemblyInfo(DiagnosticReport report)
        {
            try
            {
                var executingAssembly = Assembly.GetExecutingAssembly();
                var assemblyName = executingAssembly.GetName();

                report.AddInfo("---");
                report.AddInfo($"Plugin Assembly: {assemblyName.Name}");
                report.AddInfo($"Plugin Version: {assemblyName.Version}");
                report.AddInfo($"Plugin Location: {GetAssemblyLocation(executingAssembly)}");
                report.AddInfo($".NET Framework Version: {Environment.Version}");
            }
            catch (Exception ex)
            {
                report.AddError($"Failed to get plugin assembly info: {ex.Message}");
            }
        }

        /// <summary>
        /// Location is empty for assemblies loaded from bytes or generated at runtime, and reading
        /// it can throw for dynamic assemblies; both cases map to a placeholder so a bad location
        /// does not abort the surrounding report line.
        /// </summary>
        private static string GetAssemblyLocation(Assembly assembly)
        {
            try
            {
                return string.IsNullOrEmpty(assembly.Location) ? "[Dynamic/In-Memory]" : assembly.Location;
            }
            catch
            {
                return "[Location unavailable]";
            }
        }
    }
}
