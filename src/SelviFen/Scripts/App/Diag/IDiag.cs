using System;
using System.Threading;
using System.Threading.Tasks;
using SelviFen.Scripts.App.Diag.HealthCheck;
using SelviFen.Scripts.App.Diag.Logger;
using SelviFen.Scripts.App.Diag.Processes;
using SelviFen.Scripts.App.Diag.Setting;
using SelviFen.Scripts.App.Report;

namespace SelviFen.Scripts.App.Diag
{
    // 진단 진행상태 노티
    public delegate void DiagProgressChangedHandler(int processCount, int totalProcessCount);
    public delegate void DiagProgressStateHandler(string desc);

    public interface IDiag : IDisposable
    {
        DiagProcessType ProcessType { get; }

        /// <summary>
        /// Must be called before DiagAsync. The token source comes from the caller, so one source
        /// can cancel several diagnoses.
        /// </summary>
        void Init
        (
            DiagHelthChart helthCheck,
            DiagSetting setting,
            IDiagReport report,
            IDiagLogger logger,
            DiagProgressChangedHandler progressChangedHandler,
            DiagProgressStateHandler progressStateHandler,
            CancellationTokenSource cancellationTokenSource
        );

        IDiagLogger Logger { get; }
        IDiagReport Report { get; }

        /// <summary>
        /// Runs one diagnosis; output goes to the Report and Logger given in Init.
        /// </summary>
        Task DiagAsync();

        void SetProgressData(int progressFrom, int progressTo, int progressMax);
    }
}
