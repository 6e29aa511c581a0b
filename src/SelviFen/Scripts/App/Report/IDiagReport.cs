using System.Threading.Tasks;

namespace SelviFen.Scripts.App.Report
{
    public interface IDiagReport
	{
		void Init(string diagPath);
		/// <summary>
		/// Returns the same report so appends can be chained.
		/// </summary>
		IDiagReport AppendString(string line);
		IDiagReport AppendStrings(params string[] line);
		IDiagReport AppendStringsWithSaperator(string saperator, params string[] lines);
		void Append(IDiagReport report);

		Task WriteFileAsync();
	}
}
