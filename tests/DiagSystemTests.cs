/*
 * Runs the system diagnosis on the host and checks the report against live values; because it
 * reads /proc/cpuinfo, it expects a Linux host.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SelviFen.Scripts.App.Diag.HealthCheck;
using SelviFen.Scripts.App.Diag.Processes;
using Xunit;

public class DiagSystemTests
{
    [Fact]
    public async Task SystemDiagnosisReadsThisMachine()
    {
        using (var run = new DiagRun())
        {
            await run.RunAsync(DiagProcessType.System);

            // Takes the first "model name" line; splitting into at most two parts keeps any colon
            // inside the CPU name.
            var cpuName = File.ReadLines("/proc/cpuinfo").First(l => l.StartsWith("model name")).Split(new[] { ':' }, 2)[1].Trim();
            Assert.Contains("CPU : " + cpuName + " / " + Environment.ProcessorCount + " Cores", run.ReportText);
            Assert.Matches(@"Architecture : (x64|ARM64|x86|ARM)\r?\n", run.ReportText);
            Assert.Matches(@"Memory\r?\nTotal : [1-9][\d.]*GB\r?\nFree : [\d.]+GB Available", run.ReportText);
            // The property count differs between machines, so the test checks only that it is
            // positive.
            var properties = int.Parse(Regex.Match(run.ReportText, @"MO : I found (\d+) properties with 19 queries\.").Groups[1].Value);
            Assert.True(properties > 0);
            Assert.Contains("Dxdiag : A file was generated", run.ReportText);

            var output = run.Setting.CreateDiagPath(DiagProcessType.System);
            Assert.Contains("Processor:", File.ReadAllText(Path.Combine(output, "dxdiag")));
            // The CSV folder must hold exactly these two files; sorting by name makes the
            // comparison independent of listing order.
            Assert.Equal(new[] { "Win32_OperatingSystem.csv", "Win32_Processor.csv" },
                Directory.GetFiles(Path.Combine(output, "CSV")).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains(DiagHelthProblemType.UnsupportedOS, run.ProblemTypes);
        }
    }
}
