/*
 * Drives the diagnostic tool end to end. App is built on a DiagRun setting and a
 * ProgressEventController, and every event the controller raises is recorded in _seen in arrival
 * order. Events reach _seen only when InvokeAll runs, so each test calls Pump, which also lets
 * WinForms process its message queue, until the expected event shows up or the time limit passes.
 * The tests cover the state sequence and report of a full run, a repeated ProcessExit, an error
 * shown as a message box, and AppForm switching panels after Agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SelviFen.Scripts.App;
using SelviFen.Scripts.App.Controls;
using SelviFen.Scripts.App.Diag.Setting;
using SelviFen.Scripts.App.Event;
using Xunit;

/// <summary>
/// The tool as Program joins it: a setting, the ProgressEventController, App and, for the window,
/// AppForm. The installation folder is made up and holds no AlraNo.exe.
/// </summary>
public class AppTests : IDisposable
{
    readonly DiagRun _run = new DiagRun();
    readonly ProgressEventController _events = new ProgressEventController();
    readonly List<EventArgs> _seen = new List<EventArgs>();

    public AppTests()
    {
        _events.OnEvent += (sender, args) => _seen.Add(args);
    }

    public void Dispose()
    {
        _run.Dispose();
    }

    bool Pump(Func<bool> condition, int seconds = 60)
    {
        // The condition is checked once per 20 ms pass. On timeout Pump returns false, and the
        // calling Assert.True fails.
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            Application.DoEvents();
            _events.InvokeAll();
            if (condition()) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    AppState[] States => _seen.OfType<StateChangedEventArgs>().Select(e => e.State).ToArray();

    [Fact]
    public void RunGoesFromPolicyThroughDiagnoseToDone()
    {
        var app = new App(_run.Setting, _events);
        app.OnLoad();
        app.AgreePolicy();

        Assert.True(Pump(() => States.Contains(AppState.Done)));

        // OnLoad yields the Policy state and AgreePolicy moves on; the exact array means no other
        // state comes between or repeats.
        Assert.Equal(new[] { AppState.Policy, AppState.Diagnose, AppState.Done }, States);
        Assert.Equal(AppState.Done, app.State);
        var progress = _seen.OfType<DiagProgressChangedArgs>().ToArray();
        Assert.NotEmpty(progress);
        // The last progress event must carry 100, the full scale.
        Assert.Equal(100, progress.Last().ProcessCount);
        Assert.Contains(_seen, e => e is DiagProgressStateArgs);
        var result = (string)_seen.OfType<StateChangedEventArgs>().Last().Context;
        // The installation folder has no game executable, so this problem must appear in the
        // result text, which is the Context of the last state event.
        Assert.Contains("[NotFoundProgram] 'AlraNo.exe' could not be found", result);
        Assert.Contains("[UnsupportedOS]", result);
        Assert.Contains("[NotFoundProgram]", File.ReadAllText(Path.Combine(_run.Setting.OutputDirectory, "report.txt")));
        Assert.Contains("Diagnosis LogDmps started.", File.ReadAllText(Path.Combine(_run.Setting.OutputDirectory, "log.txt")));
    }

    [Fact]
    public void ProcessExitDuringTheRunStopsIt()
    {
        var app = new App(_run.Setting, _events);
        app.AgreePolicy();
        Assert.True(Pump(() => _seen.OfType<DiagProgressStateArgs>().Any()));

        // ProcessExit is called twice on purpose; the asserts below expect only one start event
        // and one end event.
        app.ProcessExit();
        app.ProcessExit();
        Assert.True(Pump(() => _seen.OfType<ProcessExitEndEventArgs>().Any()));
        // The pause gives a late duplicate exit event or a Done state time to appear before the
        // final InvokeAll, so the Single and DoesNotContain checks are meaningful.
        Thread.Sleep(500);
        _events.InvokeAll();

        Assert.Single(_seen.OfType<ProcessExitStartEventArgs>());
        Assert.Single(_seen.OfType<ProcessExitEndEventArgs>());
        Assert.DoesNotContain(AppState.Done, States);
        var report = File.ReadAllText(Path.Combine(_run.Setting.OutputDirectory, "report.txt"));
        // The report holds what was written before the exit, with the device line but without the
        // Installed Directory line.
        Assert.Contains("Device ID : ", report);
        Assert.DoesNotContain("Installed Directory", report);
    }

    [Fact]
    public void AnErrorThatEndsTheRunIsShownAsAMessageBox()
    {
        // An existing file where the setting expects a root folder makes the run fail, and that
        // failure must reach the user as an error message box.
        var rootIsAFile = Path.Combine(_run.Root, "file");
        File.WriteAllText(rootIsAFile, "");
        var app = new App(new DiagSetting(rootIsAFile, "out", _run.Setting.ProdDirectory), _events);
        app.AgreePolicy();

        Assert.True(Pump(() => _seen.OfType<MessageBoxEventArgs>().Any()));

        var message = _seen.OfType<MessageBoxEventArgs>().Single();
        Assert.Equal(MessageBoxIcon.Error, message.Icon);
        Assert.False(string.IsNullOrEmpty(message.Message));
    }

    [Fact]
    public void WindowShowsThePolicyThenTheResultAfterAgree()
    {
        var app = new App(_run.Setting, _events);
        using (var form = new AppForm(app, _events))
        {
            form.Show();
            var policy = form.Controls.OfType<PrivacyPolicyPanel>().Single();
            var complete = form.Controls.OfType<CompletePanel>().Single();
            // The policy panel is given 10 s to appear; the later wait for the result panel keeps
            // the default 60 s.
            Assert.True(Pump(() => policy.Visible, 10));

            // Clicking Agree goes through AppForm to the app, the same way a user would trigger
            // it.
            policy.Controls.OfType<Button>().Single(b => b.Text == "Agree").PerformClick();

            Assert.True(Pump(() => complete.Visible));
            Assert.False(policy.Visible);
            Assert.Contains("[NotFoundProgram]", complete.Controls.OfType<TextBox>().Single().Text);
        }
    }
}
