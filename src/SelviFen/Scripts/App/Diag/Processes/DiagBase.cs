/*
 * Base for each diagnosis. Init stores the run's shared objects and asks the setting for the
 * output folder of its ProcessType. SetProgressData gives it a slice of the whole run's progress.
 * Each subclass's DiagAsync does the work and reports through OnProgress. OnProgress and
 * CopyFileTo read what Init and SetProgressData store, so those must be called first.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SelviFen.Scripts.App.Diag.HealthCheck;
using SelviFen.Scripts.App.Diag.Logger;
using SelviFen.Scripts.App.Diag.Setting;
using SelviFen.Scripts.App.Report;

namespace SelviFen.Scripts.App.Diag.Processes
{
    /// <summary>
    /// What every diagnosis shares: the run's chart, setting, report and log, its output folder
    /// (_diagRoot) and its share of the whole run's progress.
    /// </summary>
    public abstract class DiagBase : IDiag
    {
        protected DiagHelthChart _chart;
        protected DiagSetting _setting;
        protected IDiagReport _report;
        protected IDiagLogger _logger;
        protected DiagProgressChangedHandler _progressChangedHandler;
        protected DiagProgressStateHandler _progressStateHandler;
        protected CancellationTokenSource _cancellationTokenSource;
        protected string _diagRoot;

        /// <summary>
        /// These hold this diagnosis' start and end points and the whole run's maximum. All three
        /// are 0 until SetProgressData, which would make OnProgress report 0 of 0.
        /// </summary>
        private int _progressFrom;
        private int _progressTo;
        private int _progressMax;

        public abstract DiagProcessType ProcessType { get; }

        public IDiagLogger Logger => _logger;
        public IDiagReport Report => _report;

        public void Init(DiagHelthChart helthCheck, DiagSetting setting, IDiagReport report, IDiagLogger logger,
            DiagProgressChangedHandler progressChangedHandler, DiagProgressStateHandler progressStateHandler,
            CancellationTokenSource cancellationTokenSource)
        {
            _chart = helthCheck;
            _setting = setting;
            _report = report;
            _logger = logger;
            _progressChangedHandler = progressChangedHandler;
            _progressStateHandler = progressStateHandler;
            _cancellationTokenSource = cancellationTokenSource;
            // ProcessType is abstract, so this reads the subclass's value; the folder the setting
            // returns for it becomes the root for CopyFileTo.
            _diagRoot = _setting.CreateDiagPath(ProcessType);
        }

        public abstract Task DiagAsync();

        public void SetProgressData(int progressFrom, int progressTo, int progressMax)
        {
            _progressFrom = progressFrom;
            _progressTo = progressTo;
            _progressMax = progressMax;
        }

        /// <summary>
        /// ratio (0 to 1) of this diagnosis, reported as its point of the whole run's progress.
        /// </summary>
        protected void OnProgress(float ratio)
        {
            // Example: from 20 and to 50 with ratio 0.5 gives 20 + 30 * 0.5 = 35 of _progressMax.
            // The cast truncates, so ratio 0.99 adds 29, not 30. A ratio outside 0..1 is not
            // clamped.
            _progressChangedHandler?.Invoke((int)(_progressFrom + (_progressTo - _progressFrom) * ratio), _progressMax);
        }

        /// <summary>
        /// Copies each named file that exists in sourceDir into _diagRoot\folderName, overwriting,
        /// and returns the names it copied.
        /// </summary>
        protected List<string> CopyFileTo(string folderName, string sourceDir, string[] fileNames)
        {
            var copied = new List<string>();
            var targetDir = Path.Combine(_diagRoot, folderName);
            foreach (var fileName in fileNames)
            {
                var source = Path.Combine(sourceDir, fileName);
                // A missing source is skipped. The target folder is created only once a file to
                // copy is found, so a call that copies nothing leaves no empty folder.
                if (!File.Exists(source))
                {
                    continue;
                }
                Directory.CreateDirectory(targetDir);
                File.Copy(source, Path.Combine(targetDir, fileName), true);
                copied.Add(fileName);
            }
            return copied;
        }

        public virtual void Dispose()
        {
        }
    }
}
