using SelviFen.Scripts.App.Diag.Logger;

namespace implement
{
    /// <summary>
    /// The log that shared helpers such as CompressionUtils write to: the run's IDiagLogger.
    /// </summary>
    public static class Log
    {
        public static IDiagLogger Logger { get; set; }
    }
}
