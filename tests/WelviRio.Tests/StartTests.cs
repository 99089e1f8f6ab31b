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

            Assert.False(report.HasErrors, string.Join("\n", report.Errors));
            Assert.Contains(report.Info, i => i.StartsWith("Plugin Assembly: WelviRio"));
            Assert.True(AssemblyDiagnostics.AppendToDiagnosticLog(report));
            Assert.Contains(report.GetFullReport().Split('\n')[0].Trim(), File.ReadAllText(Path.Combine(Path.GetTempPath(), "WelviRio_Diagnostics.log")));
        }
    }
}
