/*
 * Provides tests with a diagnosis harness that cleans up after itself: each instance owns a unique
 * temp folder, a setting that points into it, and one chart that collects problems across every
 * RunAsync call on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelviFen.Scripts.App.Diag;
using SelviFen.Scripts.App.Diag.HealthCheck;
using SelviFen.Scripts.App.Diag.Logger;
using SelviFen.Scripts.App.Diag.Processes;
using SelviFen.Scripts.App.Diag.Setting;
using SelviFen.Scripts.App.Report;

/// <summary>
/// Runs one diagnosis as the program joins it: a setting under a fresh folder, the factory, one
/// chart, report and log; the report is written and read back.
/// </summary>
public sealed class DiagRun : IDisposable
{
    /// <summary>
    /// The "N" GUID format gives 32 hex digits without dashes, which keeps instances in separate
    /// folders.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "selvifen-test-" + Guid.NewGuid().ToString("N"));
    public readonly DiagSetting Setting;
    public readonly DiagHelthChart Chart = new DiagHelthChart();
    public string ReportText;

    public DiagRun(string prodDirectory = null)
    {
        // The game folder defaults to Root/game and is created here; a prodDirectory given from
        // outside Root is not removed by Dispose.
        Setting = new DiagSetting(Path.Combine(Root, "diag"), "out", prodDirectory ?? Path.Combine(Root, "game"));
        Directory.CreateDirectory(Setting.ProdDirectory);
    }

    public DiagHelthProblemType[] ProblemTypes => Chart.Problems.Select(p => p.Key).ToArray();

    /// <summary>
    /// Each call builds a fresh factory, report and logger over the shared setting and chart,
    /// throws if the type has no diagnosis, and reads the report only after WriteFileAsync
    /// completes.
    /// </summary>
    public async Task<DiagRun> RunAsync(DiagProcessType type)
    {
        var factory = new DiagProcessFactory();
        factory.Init(Setting, Chart);
        var report = new DiagReport();
        report.Init(Setting.OutputDirectory);
        var logger = new DiagLogger();
        logger.Init(Setting.OutputDirectory, null);
        if (!factory.TryCreate(type, report, logger, null, null, new CancellationTokenSource(), out IDiag diag))
        {
            throw new InvalidOperationException(type + " has no diagnosis");
        }
        await diag.DiagAsync();
        await report.WriteFileAsync();
        ReportText = File.ReadAllText(Path.Combine(Setting.OutputDirectory, DiagReport.FileName));
        return this;
    }

    public void Dispose()
    {
        // The recursive delete removes the game folder, the outputs and anything else written
        // under Root.
        Directory.Delete(Root, true);
    }
}
