/*
 * Builds the diagnosis for a DiagProcessType. Each one is initialized with the setting and chart
 * given to Init, so Init must come first and every diagnosis it builds shares that one chart. The
 * report, logger, progress handlers and cancellation source come with each TryCreate call.
 */
using System.Threading;
using SelviFen.Scripts.App.Diag.HealthCheck;
using SelviFen.Scripts.App.Diag.Logger;
using SelviFen.Scripts.App.Diag.Setting;
using SelviFen.Scripts.App.Report;

namespace SelviFen.Scripts.App.Diag.Processes
{
    public class DiagProcessFactory : IDiagProcessFactory
    {
        private DiagSetting _setting;
        private DiagHelthChart _chart;

        public void Init(DiagSetting setting, DiagHelthChart chart)
        {
            _setting = setting;
            _chart = chart;
        }

        /// <summary>
        /// Process, Networking and Registry have no diagnosis.
        /// </summary>
        public bool TryCreate(DiagProcessType diagType, IDiagReport report, IDiagLogger logger,
            DiagProgressChangedHandler progressChangedHandler, DiagProgressStateHandler progressStateHandler,
            CancellationTokenSource cancellationTokenSource, out IDiag diag)
        {
            // Only System, Installation and LogDmps build a diagnosis. Any other value sets diag
            // to null and returns false, so the caller can skip that type.
            switch (diagType)
            {
                case DiagProcessType.System:
                    diag = Create<DiagSystem>(report, logger, progressChangedHandler, progressStateHandler, cancellationTokenSource);
                    return true;
                case DiagProcessType.Installation:
                    diag = Create<DiagInstallation>(report, logger, progressChangedHandler, progressStateHandler, cancellationTokenSource);
                    return true;
                case DiagProcessType.LogDmps:
                    diag = Create<DiagLogDmps>(report, logger, progressChangedHandler, progressStateHandler, cancellationTokenSource);
                    return true;
                default:
                    diag = null;
                    return false;
            }
        }

        public IDiag Create<T>(IDiagReport report, IDiagLogger logger,
            DiagProgressChangedHandler progressChangedHandler, DiagProgressStateHandler progressStateHandler,
            CancellationTokenSource cancellationTokenSource) where T : DiagBase, new()
        {
            // The new() constraint lets the factory build any DiagBase with a parameterless
            // constructor. Init then hands it its dependencies and output folder before it is
            // returned.
            var diag = new T();
            diag.Init(_chart, _setting, report, logger, progressChangedHandler, progressStateHandler, cancellationTokenSource);
            return diag;
        }
    }
}
