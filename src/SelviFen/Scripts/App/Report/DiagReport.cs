using System.Threading.Tasks;
using SelviFen.Scripts.App.Diag;

namespace SelviFen.Scripts.App.Report
{
    /// <summary>
    /// Gathers the report's lines, from any thread, and writes them as report.txt into the folder
    /// given to Init.
    /// </summary>
    public class DiagReport : IDiagReport
    {
        public const string FileName = "report.txt";

        private string _diagPath;
        private readonly TextFileBuilder _text = new TextFileBuilder(FileName, string.Empty);

        public void Init(string diagPath)
        {
            _diagPath = diagPath;
        }

        public IDiagReport AppendString(string line)
        {
            lock (_text)
            {
                _text.AppendLine(line);
            }
            return this;
        }

        public IDiagReport AppendStrings(params string[] line)
        {
            lock (_text)
            {
                foreach (var one in line)
                {
                    _text.AppendLine(one);
                }
            }
            return this;
        }

        /// <summary>
        /// The lines joined by saperator, as one line.
        /// </summary>
        public IDiagReport AppendStringsWithSaperator(string saperator, params string[] lines)
        {
            return AppendString(string.Join(saperator, lines));
        }

        public void Append(IDiagReport report)
        {
            var other = ((DiagReport)report).Snapshot(string.Empty);
            lock (_text)
            {
                _text.Append(other);
            }
        }

        /// <summary>
        /// A failed write is logged to implement.Log.Logger, and the run goes on.
        /// </summary>
        public async Task WriteFileAsync()
        {
            var error = await Snapshot(_diagPath).WriteAsync();
            if (error != null)
            {
                implement.Log.Logger?.LogException(error);
            }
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
