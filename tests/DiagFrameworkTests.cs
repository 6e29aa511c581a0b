/*
 * Exercises the diagnostic framework through a DiagRun. It covers the LogDmps process, using crash
 * dumps and logs placed in the per-user folders it scans, and the progress scaling in DiagBase. It
 * also covers the factory's refusal of Networking and concurrent writes to DiagReport and
 * DiagLogger. The crash and player-log folders lie outside the run's own folder, so Dispose
 * deletes them along with the run, and every test in the class shares them.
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
using SelviFen.Scripts.App.Report;
using Xunit;

public class DiagFrameworkTests : IDisposable
{
    /// <summary>
    /// These are real per-user locations, not under the run's root; anything left here would affect
    /// later tests, so Dispose removes them recursively.
    /// </summary>
    static readonly string CrashFolder = Path.Combine(Path.GetTempPath(), "QUALATIX Limited", "AlraNo", "Crashes");
    static readonly string PlayerLogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData", "LocalLow", "QUALATIX Limited", "AlraNo");

    readonly DiagRun _run = new DiagRun();

    public void Dispose()
    {
        _run.Dispose();
        foreach (var folder in new[] { CrashFolder, PlayerLogFolder })
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    static string WriteDump(string name)
    {
        Directory.CreateDirectory(CrashFolder);
        var dump = Path.Combine(CrashFolder, name);
        File.WriteAllText(dump, "dump");
        return dump;
    }

    [Fact]
    public async Task LogDmpsCopiesAFreshDumpAndTheLogs()
    {
        WriteDump("fresh.dmp");
        Directory.CreateDirectory(PlayerLogFolder);
        File.WriteAllText(Path.Combine(PlayerLogFolder, "Player.log"), "player");
        File.WriteAllText(Path.Combine(_run.Setting.ProdDirectory, "lnc.log"), "launcher");

        await _run.RunAsync(DiagProcessType.LogDmps);

        // A dump written just now is graded as within a day, and it must be the only problem
        // found.
        Assert.Equal(new[] { DiagHelthProblemType.RecentCrashDumpInDay }, _run.ProblemTypes);
        var output = _run.Setting.CreateDiagPath(DiagProcessType.LogDmps);
        Assert.True(File.Exists(Path.Combine(output, "fresh.dmp")));
        Assert.Equal("player", File.ReadAllText(Path.Combine(output, "Logs", "Player.log")));
        Assert.Equal("launcher", File.ReadAllText(Path.Combine(output, "Logs", "lnc.log")));
        Assert.Contains("1 crashes are detected.", _run.ReportText);
        Assert.Contains("Player.log was copied.", _run.ReportText);
        Assert.Contains("lnc.log was copied.", _run.ReportText);
    }

    [Fact]
    public async Task LogDmpsGradesAnOlderDumpAndReportsAMissingPlayerLogFolder()
    {
        // Back-dating the dump by three days moves it from the day grade to the week grade. No
        // player-log folder is made, so the report must say it is missing.
        File.SetLastWriteTimeUtc(WriteDump("old.dmp"), DateTime.UtcNow.AddDays(-3));

        await _run.RunAsync(DiagProcessType.LogDmps);

        Assert.Equal(new[] { DiagHelthProblemType.RecentCrashDumpInWeek }, _run.ProblemTypes);
        Assert.Contains("The directory of the Unity-Player log does not exist.", _run.ReportText);
    }

    class ProgressProbe : DiagBase
    {
        public override DiagProcessType ProcessType => DiagProcessType.Process;

        public override Task DiagAsync()
        {
            OnProgress(0.5f);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task OnProgressReportsItsShareOfTheWhole()
    {
        var factory = new DiagProcessFactory();
        factory.Init(_run.Setting, _run.Chart);
        int reported = -1, max = -1;
        // The progress callback records the count and total; the other callbacks are null because
        // the probe does not use them.
        var diag = factory.Create<ProgressProbe>(new DiagReport(), new DiagLogger(), (count, total) => { reported = count; max = total; }, null, new CancellationTokenSource());
        // With OnProgress(0.5f), the expected report is 40, that is 20 + 0.5 × (60 − 20), out of a
        // total of 100.
        diag.SetProgressData(20, 60, 100);
        await diag.DiagAsync();
        Assert.Equal(40, reported);
        Assert.Equal(100, max);
    }

    [Fact]
    public void TryCreateRefusesNetworking()
    {
        var factory = new DiagProcessFactory();
        factory.Init(_run.Setting, _run.Chart);
        // Networking gives false and a null diag, not an exception.
        Assert.False(factory.TryCreate(DiagProcessType.Networking, new DiagReport(), new DiagLogger(), null, null, new CancellationTokenSource(), out IDiag diag));
        Assert.Null(diag);
    }

    [Fact]
    public async Task ReportAndLogTakeLinesFromSeveralThreads()
    {
        var report = new DiagReport();
        report.Init(_run.Setting.OutputDirectory);
        var handed = 0;
        var logger = new DiagLogger();
        logger.Init(_run.Setting.OutputDirectory, line => Interlocked.Increment(ref handed));

        // 400 parallel iterations each add one report line and one error entry; the counts below
        // show that none is lost.
        Parallel.For(0, 400, i =>
        {
            report.AppendString("line " + i);
            logger.LogError("entry " + i);
        });
        await report.WriteFileAsync();
        await logger.WriteFileAsync();

        var reportLines = File.ReadAllLines(Path.Combine(_run.Setting.OutputDirectory, DiagReport.FileName));
        var logLines = File.ReadAllLines(Path.Combine(_run.Setting.OutputDirectory, DiagLogger.FileName));
        // Both sides are sorted, since lines from parallel threads arrive in no fixed order.
        Assert.Equal(Enumerable.Range(0, 400).Select(i => "line " + i).OrderBy(s => s), reportLines.OrderBy(s => s));
        Assert.Equal(400, logLines.Count(l => l.Contains("[ERROR] entry ")));
        // The line sink passed to Init must run once per entry, which is why it counts with
        // Interlocked.
        Assert.Equal(400, handed);
    }
}
