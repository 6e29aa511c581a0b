/*
 * Runs the installation diagnostic on the configured product directory. It checks that the client
 * executable and launcher.json are present, verifies installed files against a signed scheme, then
 * visits every file to find any held open by another process. DiagAsync drives the steps in order:
 * an empty directory setting or a missing executable ends the run early, while a missing
 * launcher.json is only reported. CheckInstallation compares the tree with the verified scheme and
 * passes along the module paths proven by the separately signed manifest from
 * LoadVerifiedSecModules. ReadFileRecursively hands each file to CheckFile, and every finding goes
 * to the shared _report, _chart and _logger fields.
 */
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System;
using launcher.App.Integrity;
using SelviFen.Scripts.App.Diag.Setting;
using implement.Security;
using implement.SecModule;
using System.Linq;
using SelviFen.Scripts.App.Diag.HealthCheck;

namespace SelviFen.Scripts.App.Diag.Processes
{
    public class DiagInstallation : DiagBase
    {
        public override DiagProcessType ProcessType => DiagProcessType.Installation;

        /// <summary>
        /// Each check writes to _report, _chart and _logger rather than throwing, except where
        /// noted below.
        /// </summary>
        public override async Task DiagAsync()
        {
            string fileName;
            string filePath;
            _progressStateHandler?.Invoke("Checking the installation folder...");

            // A blank ProdDirectory only logs an error and returns, so no chart problem is written
            // and none of the later checks run.
            string strInstalledPath = _setting.ProdDirectory;
            if(string.IsNullOrWhiteSpace(strInstalledPath))
            {
                _logger.LogError("Installation path is null or whitespace.");
                return;
            }

            _report.AppendStrings($"Installed Directory: " + strInstalledPath);
            _logger.Log($"Installed Directory: " + strInstalledPath);

            _progressStateHandler?.Invoke("Checking AlraNo client files...");
            {
                _logger.Log("Find root files");
                fileName = "AlraNo.exe";
                filePath = Path.Combine(strInstalledPath, fileName);

                // A missing executable returns immediately, so the launcher, integrity and
                // file-lock checks are all skipped for this run.
                var foundFile = File.Exists(filePath);
                if (foundFile == false)
                {
                    _logger.LogError($"{fileName} is not found at {strInstalledPath}");
                    _report.AppendStrings($"It appears that SelviFen.exe was not executed in the installation directory.");
                    _chart.WriteProblem(DiagHelthProblemType.NotFoundProgram,
                        $"'AlraNo.exe' could not be found in the installation directory. Please delete the {strInstalledPath} folder and run the MSI installer to perform a clean installation.");
                    return;
                }
                _report.AppendStrings($"{fileName} file found.");
            }

            _progressStateHandler?.Invoke("Checking AlraNo launcher...");
            {
                _logger.Log("Find launcher.json");
                fileName = "launcher.json";
                filePath = Path.Combine(strInstalledPath, fileName);
                // Unlike the executable check, a missing launcher.json records a problem but does
                // not stop the diagnostic.
                var launcherJsonExist = File.Exists(filePath);
                if (launcherJsonExist == false)
                {
                    _chart.WriteProblem(DiagHelthProblemType.NotFoundLauncherJson,
                        $"No evidence was found that it was executed through the launcher. The game must be run via the launcher.exe.");
                    _report.AppendStrings($"launcher.jon not found");
                    _logger.LogWarning($"launcher.jon not found");
                }
            }

            _progressStateHandler?.Invoke("Verifying file integrity in the installation folder...");
            // Any exception from CheckInstallation, such as an IO error reading the scheme files,
            // is turned into a FailedToLoadScheme problem, and the lock scan below still runs.
            try
            {
                CheckInstallation(strInstalledPath);
            }
            catch(Exception ex)
            {
                _logger.LogError(ex.ToString());
                _report.AppendStrings($"An exception occurred while verifying the installation. {ex.ToString()}");
                _chart.WriteProblem(DiagHelthProblemType.FailedToLoadScheme,
                    "Could not verify the game files. Please run launcher.exe located in the installation directory.");
            }

            // The lock scan runs whatever the integrity result was; exceptions from listing
            // directories here are not caught inside DiagAsync.
            ReadFileRecursively(strInstalledPath, CheckFile);
        }

        /// <summary>
        /// Sets separate flags for mismatched and missing files so that each kind yields at most
        /// one chart problem, however many files are affected.
        /// </summary>
        private void CheckInstallation(string rootDirectory)
        {
            var foundUnauthorized = false;
            var foundMissing = false;

            // Signed Scheme 서명/버전 검증. 실패 시 위반으로 보고한다.
            VerifiedScheme verifiedScheme = null;
            // Stays as the reported reason when either scheme file is absent, because TryVerify is
            // then never called to replace it.
            string schemeReason = "signed scheme cache not found";
            var launcherDir = Path.Combine(rootDirectory, ".launcher");
            var schemePath = Path.Combine(launcherDir, "scheme.json");
            var sigPath = Path.Combine(launcherDir, "scheme.sig");
            // Both scheme.json and scheme.sig must exist under the .launcher subfolder before
            // verification is attempted.
            if (File.Exists(schemePath) && File.Exists(sigPath))
            {
                SchemeVerifier.TryVerify(File.ReadAllBytes(schemePath), File.ReadAllBytes(sigPath),
                    LauncherTrust.SchemeKeys, LauncherTrust.Expect(), out verifiedScheme, out schemeReason);
            }
            // A null scheme means either file was absent or TryVerify did not produce one; one
            // UnverifiedInstallation problem is written and no per-file comparison happens.
            if (verifiedScheme == null)
            {
                _logger.LogWarning("No verified scheme. " + schemeReason);
                _report.AppendStrings($"[Integrity] No verified scheme (" + schemeReason + ")");
                _chart.WriteProblem(DiagHelthProblemType.UnverifiedInstallation,
                    $"The game files could not be verified. Please run launcher.exe located in the installation directory to verify and repair them.");
                return;
            }
            _report.AppendStrings($"[Integrity] Verified scheme {verifiedScheme.Payload.version} (kid {verifiedScheme.Kid}, publishIndex {verifiedScheme.Payload.publishIndex})");

            // SecModule(Attestation/Report Client) 파일은 Scheme 검증 파일이 아니므로 별도 서명 매니페스트로 검증한다.
            var secModules = LoadVerifiedSecModules(rootDirectory);

            // The predicate returns true for a path whose normalized full path is in the verified
            // module set loaded above; each yielded item is a path relative to the root.
            foreach (var relative in implement.Security.PackageVerifier.FindMismatches(rootDirectory, verifiedScheme,
                (relative, fullPath) => secModules.Contains(implement.SecModule.SecModuleFiles.NormalizePath(fullPath))))
            {
                // A relative path that TryResolve rejects becomes an empty string, which
                // File.Exists reports as false, so it is counted as missing.
                var fullPath = implement.Security.PathGuard.TryResolve(rootDirectory, relative, out var resolved) ? resolved : string.Empty;
                // A listed file that still exists did not match the scheme and is reported as
                // Deprecated; one that is absent is reported as Missing.
                if (File.Exists(fullPath))
                {
                    foundUnauthorized = true;
                    _report.AppendStrings($"[Deprecated] " + relative);
                    _logger.Log(relative + " does not match the signed scheme.");
                }
                else
                {
                    foundMissing = true;
                    _report.AppendStrings($"[Missing] " + relative);
                    _logger.Log(relative + " is missing");
                }
            }

            // Written once after the loop, for example ten mismatched files still produce a single
            // FileHashMismatch problem.
            if (foundUnauthorized)
            {
                _chart.WriteProblem(DiagHelthProblemType.FileHashMismatch,
                    $"Some files do not match the expected hash values. A file patch is necessary. Please execute launcher.exe located in the installation directory.");
            }

            if (foundMissing)
            {
                _chart.WriteProblem(DiagHelthProblemType.MissingFile,
                    $"Some files are missing from the installation. A file patch is necessary. Please execute launcher.exe located in the installation directory.");
            }

        }

        // 로컬 SecModule manifest 의 서명을 검증하고 그 manifest 가 보장하는 경로 집합을 돌려준다.
        // 서명 검증 실패 / 캐시 없음 → 빈 집합 ⇒ SecModule 도 deprecated 로 보고한다.
        private HashSet<string> LoadVerifiedSecModules(string rootDirectory)
        {
            // Any exception, for example while reading the manifest, is logged and the method
            // falls through to return an empty set.
            try
            {
                var manifestPath = SecModuleFiles.LocalManifestPath(rootDirectory);
                var sigPath = SecModuleFiles.LocalSigPath(rootDirectory);
                // If either local file is absent an empty set comes back without any report line.
                if (!File.Exists(manifestPath) || !File.Exists(sigPath))
                {
                    return SecModuleFiles.NewPathSet();
                }
                // Paths are collected only when TryVerifySigned succeeds with the fixed arguments
                // given here; otherwise the failure reason is written to the report.
                if (SecModuleFiles.TryVerifySigned(File.ReadAllBytes(manifestPath), File.ReadAllBytes(sigPath),
                        "live", LauncherTrust.SchemeKeys,
                        1794182400L, null, out var manifest, out _, out _, out var reason))
                {
                    return SecModuleFiles.CollectVerifiedPaths(rootDirectory, manifest);
                }
                _report.AppendStrings($"[SecModule] manifest not verified (" + reason + ")");
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
            return SecModuleFiles.NewPathSet();
        }

        /// <summary>
        /// Contains is a substring test on the whole path, so any path with that text anywhere in
        /// it is skipped.
        /// </summary>
        private void CheckFile(string file)
        {
            if(file.Contains("SelviFen.exe"))
            {
                return;
            }

            _logger.Log("Check File " + file);
            // A locked file adds one FileInUse problem per file, so several locked files give
            // several entries.
            var inUse = IsFileLocked(file);
            if(inUse)
            {
                _chart.WriteProblem(DiagHelthProblemType.FileInUse, 
                    $"{Path.GetFileName(file)} is being used by another process. Please close any other applications that might be using this file and try again.");
                _report.AppendStrings($"{Path.GetFileName(file)} is being used by another process.");
                _logger.Log(file + " is being used by another process.");
            }
        }
        /// <summary>
        /// Opening with ReadWrite access and FileShare.None fails while another handle is open; the
        /// stream is closed right away.
        /// </summary>
        private bool IsFileLocked(string path)
        {
            try
            {
                using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }


        /// <summary>
        /// Visits the files of a directory first and then descends into each subdirectory,
        /// depth-first.
        /// </summary>
        private void ReadFileRecursively(string sourceDir, Action<string> onFile)
        {
            foreach (string filePath in Directory.GetFiles(sourceDir))
            {
                try
                {
                    _logger.Log("Copying " + filePath + " file...");
                    // An exception from the callback is logged and the walk moves on to the next
                    // file; errors from GetFiles or GetDirectories are not caught here.
                    onFile?.Invoke(filePath);
                }
                catch (Exception e)
                {
                    _logger.LogException(e);
                }
            }
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                ReadFileRecursively(subDir, onFile);
            }
        }
    }
}
