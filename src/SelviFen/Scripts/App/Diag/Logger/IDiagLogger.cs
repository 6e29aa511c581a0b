using System;
using System.Threading.Tasks;

namespace SelviFen.Scripts.App.Diag.Logger
{
	public delegate void DiagLogHandler(string log);

	/// <summary>
	/// Declared from least to most severe, so their numeric order matches severity.
	/// </summary>
	public enum DiagLogLevel
	{
		DEBUG,
		INFO,
		WARNING,	//Nonfatal errors
		ERROR,		//Fatal errors
        EXCEPTION,
	}

	public interface IDiagLogger
	{
		void Init(string outputPath, DiagLogHandler onLog);

		void Append(IDiagLogger logger);
		void Log(string log);
		void LogWarning(string error);
		void LogError(string error);
		void LogException(Exception e);

		Task WriteFileAsync();
	}
}
