/*
 * Logs timestamped lines at four levels into a shared in-memory buffer that any thread may write
 * to, and passes each line to the handler given to Init. Init should run before WriteFileAsync,
 * since that sets the output folder; a null handler is tolerated. WriteFileAsync writes a snapshot
 * of the buffer, and Append merges another logger's lines into this one.
 */
using System;
using System.Threading.Tasks;

namespace SelviFen.Scripts.App.Diag.Logger
{
    /// <summary>
    /// Gathers the log's lines, from any thread, hands each to the DiagLogHandler given to Init,
    /// and writes them as log.txt into the folder given to Init.
    /// </summary>
    public class DiagLogger : IDiagLogger
    {
        public const string FileName = "log.txt";

        private string _outputPath;
        private DiagLogHandler _onLog;
        private readonly TextFileBuilder _text = new TextFileBuilder(FileName, string.Empty);

        public void Init(string outputPath, DiagLogHandler onLog)
        {
            _outputPath = outputPath;
            _onLog = onLog;
        }

        public void Append(IDiagLogger logger)
        {
            // The cast means logger must be a DiagLogger. Its snapshot is taken under its own lock
            // before this one is taken, so the two locks are never held together.
            var other = ((DiagLogger)logger).Snapshot(string.Empty);
            lock (_text)
            {
                _text.Append(other);
            }
        }

        public void Log(string log)
        {
            Write(DiagLogLevel.INFO, log);
        }

        public void LogWarning(string error)
        {
            Write(DiagLogLevel.WARNING, error);
        }

        public void LogError(string error)
        {
            Write(DiagLogLevel.ERROR, error);
        }

        public void LogException(Exception e)
        {
            Write(DiagLogLevel.EXCEPTION, e.ToString());
        }

        /// <summary>
        /// A failed write goes to the DiagLogHandler, since the file can't hold it.
        /// </summary>
        public async Task WriteFileAsync()
        {
            // Snapshot builds the file under the lock, so the await runs without holding _text and
            // other threads keep logging.
            var error = await Snapshot(_outputPath).WriteAsync();
            if (error != null)
            {
                // This line goes only to the handler, never into _text.
                _onLog?.Invoke(Format(DiagLogLevel.EXCEPTION, error.ToString()));
            }
        }

        private void Write(DiagLogLevel level, string text)
        {
            var line = Format(level, text);
            lock (_text)
            {
                _text.AppendLine(line);
            }
            // The handler runs outside the lock, so a slow handler does not hold up other threads.
            _onLog?.Invoke(line);
        }

        private static string Format(DiagLogLevel level, string text)
        {
            // For example, LogError("disk full") gives the local time, then "[ERROR] disk full".
            return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, text);
        }

        private TextFileBuilder Snapshot(string dir)
        {
            lock (_text)
            {
                return new TextFileBuilder(FileName, dir).Append(_text);
            }
        }
    }
}
