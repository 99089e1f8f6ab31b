/*
 * Checks that the startup diagnostics report has no errors and is appended to its log, and that
 * logged messages reach the plug-in log with placeholders filled by position. Both logs are
 * fixed-name files in the temp folder, read back as a whole.
 */
using System.IO;
using WelviRio.Common;
using Xunit;

namespace WelviRio.Tests
{
    public class StartTests
    {
        [Fact]
        public void DiagnosticsReportIsAppendedToTheDiagnosticLog()
        {
            DiagnosticReport report = AssemblyDiagnostics.RunDiagnostics();

            // The joined errors become the failure message.
            Assert.False(report.HasErrors, string.Join("\n", report.Errors));
            Assert.Contains(report.Info, i => i.StartsWith("Plugin Assembly: WelviRio"));
            Assert.True(AssemblyDiagnostics.AppendToDiagnosticLog(report));
            // The report's first line must be in the log file after appending.
            Assert.Contains(report.GetFullReport().Split('\n')[0].Trim(), File.ReadAllText(Path.Combine(Path.GetTempPath(), "WelviRio_Diagnostics.log")));
        }

        [Fact]
        public void LoggedMessagesReachTheLogWithPlaceholdersFilledByPosition()
        {
            string marker = System.Guid.NewGuid().ToString("N");

            // Placeholders are filled by position: {User} takes the marker and {Act} takes
            // "print". {Missing} has no argument and stays as text.
            PluginLogger.Instance.Information("{User} did {Act} {Missing}", marker, "print");
            // A null argument is written as "null".
            PluginLogger.Instance.Error("Failed {Id}", (object)null);
            // Shutdown comes before the log file is read.
            PluginLogger.Shutdown();

            string log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "itin-plugin-v15.log"));
            Assert.Contains("[INFO] - " + marker + " did print {Missing}", log);
            Assert.Contains("[ERROR] - Failed null", log);
        }
    }
}
