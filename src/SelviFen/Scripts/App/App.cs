using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelviFen.Scripts.App.Diag;
using SelviFen.Scripts.App.Diag.HealthCheck;
using SelviFen.Scripts.App.Diag.Logger;
using SelviFen.Scripts.App.Diag.Processes;
using SelviFen.Scripts.App.Diag.Setting;
using SelviFen.Scripts.App.Event;
using SelviFen.Scripts.App.Report;

namespace SelviFen.Scripts.App
{
    // 앱 상태
    public enum AppState
    {
        /// <summary>
        /// Pages follow this order: Policy, then Diagnose, then Done.
        /// </summary>
        Policy,     // Policy페이지
        Diagnose,   // 진단페이지
        Done,       // 결과페이지
    }

    public enum DNSCheckLogLevel
    {
        INFO,
        WARN,
        ERROR,
    }

    /// <summary>
    /// The tool's model. It runs the diagnoses off the UI thread and talks to the window only by
    /// queueing EventArgs on the ProgressEventController.
    /// </summary>
    public class App : IDisposable
    {
        private const string NoProblemFound = "No problem was found.";

        private readonly DiagSetting _setting;
        private readonly ProgressEventController _events;
        private readonly DiagHelthChart _chart = new DiagHelthChart();
        private readonly DiagReport _report = new DiagReport();
        private readonly DiagLogger _logger = new DiagLogger();
        private readonly DiagProcessFactory _factory = new DiagProcessFactory();
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private readonly ManualResetEventSlim _resumed = new ManualResetEventSlim(true);
        private Task _run = Task.CompletedTask;
        private bool _written;
        private int _exitRequested;

        public AppState State { get; private set; }

        public App(DiagSetting setting, ProgressEventController events)
        {
            _setting = setting;
            _events = events;
            _report.Init(setting.OutputDirectory);
            _logger.Init(setting.OutputDirectory, log => _events.Enqueue(new LogEventArgs(log)));
            implement.Log.Logger = _logger;
            _factory.Init(setting, _chart);
        }

        public void OnLoad()
        {
            SetState(AppState.Policy, null);
        }

        public void AgreePolicy()
        {
            SetState(AppState.Diagnose, null);
            _run = Task.Run(RunAsync);
        }

        /// <summary>
        /// While paused, the run waits before its next diagnosis.
        /// </summary>
        public void Pause()
        {
            _resumed.Reset();
        }

        public void Resume()
        {
            _resumed.Set();
        }

        /// <summary>
        /// Does not block: the run is cancelled, and once the running diagnosis has ended and what
        /// the run gathered is written, ProcessExitEndEventArgs is queued. A second call does
        /// nothing.
        /// </summary>
        public void ProcessExit()
        {
            if (Interlocked.Exchange(ref _exitRequested, 1) == 1)
            {
                return;
            }

            _events.Enqueue(new ProcessExitStartEventArgs());
            _cancellationTokenSource.Cancel();
            _resumed.Set();
            Task.Run(async () =>
            {
                await _run;
                try
                {
                    if (State != AppState.Policy && !_written)
                    {
                        await WriteFilesAsync();
                    }
                }
                catch (Exception e)
                {
                    _logger.LogException(e);
                }
                _events.Enqueue(new ProcessExitEndEventArgs());
            });
        }

        /// <summary>
        /// Opens the output folder with explorer.exe, as on Windows.
        /// </summary>
        public void OpenOutputFolder()
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _setting.OutputDirectory + "\"") { UseShellExecute = false });
        }

        public void Dispose()
        {
            _cancellationTokenSource.Dispose();
            _resumed.Dispose();
        }

        private void SetState(AppState state, object context)
        {
            State = state;
            _events.Enqueue(new StateChangedEventArgs(state, context));
        }

        /// <summary>
        /// Every DiagProcessType in its order that has a diagnosis, each with an equal share of the
        /// progress; then the chart's findings go into the report and the result.
        /// </summary>
        private async Task RunAsync()
        {
            try
            {
                var diags = new List<IDiag>();
                foreach (DiagProcessType type in Enum.GetValues(typeof(DiagProcessType)))
                {
                    if (_factory.TryCreate(type, _report, _logger, OnProgressChanged, OnProgressState, _cancellationTokenSource, out var diag))
                    {
                        diags.Add(diag);
                    }
                }

                const int progressMax = 100;
                for (int i = 0; i < diags.Count; i++)
                {
                    _resumed.Wait();
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    using (var diag = diags[i])
                    {
                        diag.SetProgressData(i * progressMax / diags.Count, (i + 1) * progressMax / diags.Count, progressMax);
                        _logger.Log("Diagnosis " + diag.ProcessType + " started.");
                        await diag.DiagAsync();
                        OnProgressChanged((i + 1) * progressMax / diags.Count, progressMax);
                    }
                }
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                var findings = _chart.GetFindings();
                _report.AppendString(string.Empty);
                _report.AppendString("Result");
                _report.AppendStrings(findings.Length == 0 ? new[] { NoProblemFound } : findings);
                await WriteFilesAsync();

                SetState(AppState.Done, findings.Length == 0 ? NoProblemFound : string.Join("\r\n", findings));
            }
            catch (Exception e)
            {
                _logger.LogException(e);
                _events.Enqueue(new MessageBoxEventArgs(e.Message, MessageBoxIcon.Error));
            }
        }

        private async Task WriteFilesAsync()
        {
            _written = true;
            await _report.WriteFileAsync();
            await _logger.WriteFileAsync();
        }

        private void OnProgressChanged(int processCount, int totalProcessCount)
        {
            _events.Enqueue(new DiagProgressChangedArgs(processCount, totalProcessCount));
        }

        private void OnProgressState(string desc)
        {
            _events.Enqueue(new DiagProgressStateArgs(desc));
        }
    }
}
