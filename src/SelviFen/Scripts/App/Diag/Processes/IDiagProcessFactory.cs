using System.Threading;
using SelviFen.Scripts.App.Diag.HealthCheck;
using SelviFen.Scripts.App.Diag.Logger;
using SelviFen.Scripts.App.Diag.Setting;
using SelviFen.Scripts.App.Report;

namespace SelviFen.Scripts.App.Diag.Processes
{
    /// <summary>
    /// Numbering starts at 1, so default(DiagProcessType), which is 0, matches no diagnosis.
    /// </summary>
    public enum DiagProcessType
    {
        System = 1,
        Installation = 2,
        Process = 3,
        Networking = 4,
        LogDmps = 5,
        Registry = 6,
    }

	public delegate void DiagProgressHandler(DiagProcessType diagType, string desc, int processCount, int totalProcessCount);

    public interface IDiagProcessFactory
    {
        void Init(DiagSetting setting, DiagHelthChart chart);
        /// <summary>
        /// Returns false when the type has no diagnosis; diag is then not usable.
        /// </summary>
        bool TryCreate
        (
            DiagProcessType diagType,
            IDiagReport report,
            IDiagLogger logger,
            DiagProgressChangedHandler progressChangedHandler,
            DiagProgressStateHandler progressStateHandler,
            CancellationTokenSource cancellationTokenSource,
            out IDiag diag
        );
        /// <summary>
        /// T must derive from DiagBase and have a public parameterless constructor.
        /// </summary>
        IDiag Create<T>
        (
            IDiagReport report,
            IDiagLogger logger,
            DiagProgressChangedHandler progressChangedHandler,
            DiagProgressStateHandler progressStateHandler,
            CancellationTokenSource cancellationTokenSource
        ) where T : DiagBase, new();
    }
}
