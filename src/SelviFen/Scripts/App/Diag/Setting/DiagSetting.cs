/*
 * Holds the diagnostic paths and version string, all fixed at construction. OutputDirectory joins
 * diagRoot and outputFolderName, and CreateDiagPath appends the process type's enum name, so the
 * Installation type maps to OutputDirectory followed by Installation.
 */
using System;
using System.IO;

using SelviFen.Scripts.App.Diag.Processes;

namespace SelviFen.Scripts.App.Diag.Setting
{
    public class DiagSetting
    {
        private const string _version = "1.0.1.4";

        public string Version => _version;

        public readonly string DiagRootDirectory;
        public readonly string OutputDirectory;
        public readonly string OutputFolderName;
        public readonly string ProdDirectory;

        public DiagSetting(string diagRoot, string outputFolderName, string prodDirectory)
        {
            DiagRootDirectory = diagRoot;
            OutputFolderName = outputFolderName;
            // Computed once here, so later code reads a stable value.
            OutputDirectory = Path.Combine(DiagRootDirectory ,OutputFolderName);
            ProdDirectory = prodDirectory;
        }

        public string CreateDiagPath(DiagProcessType processType)
        {
            return Path.Combine(OutputDirectory, processType.ToString());
        }
    }
}
