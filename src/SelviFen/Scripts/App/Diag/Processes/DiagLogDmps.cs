/*
 * Gathers crash dumps and log files into the diagnostic output folder. DiagAsync runs crash
 * collection first and log collection second. Crash collection mirrors the dump folder tree from
 * the temp directory into _diagRoot, and for each copied file OnCopy decides whether it is a dump,
 * writes an age-based chart problem and says whether to count it. Log collection copies two player
 * logs from the user directory and two launcher logs from ProdDirectory into a Logs folder through
 * CopyFileTo, and reports each copied name.
 */
using implement;
using System.Threading.Tasks;
using System;
using System.Security;
using System.IO;
using System.Linq;
using System.IO.Compression;
using SelviFen.Scripts.App.Diag.HealthCheck;

namespace SelviFen.Scripts.App.Diag.Processes
{
    public class DiagLogDmps : DiagBase
    {
        public override DiagProcessType ProcessType => DiagProcessType.LogDmps;

        public override async Task DiagAsync()
        {
            await CollectCrashesAsync();
            await CollectLogsAsync();
        }

        private async Task CollectCrashesAsync()
        {
            _progressStateHandler?.Invoke("Gathering crash dump files...");
            // When the dump folder is absent this logs an error and returns, so the report gets no
            // crash line at all.
            var dmpFolderExist = Util.IsExistTempDirectory("QUALATIX Limited\\AlraNo\\Crashes", out string dmpFolder);
            if(dmpFolderExist == false)
            {
                _logger.LogError("Failed to find crash dump folder.");
                return;
            }

            // Counts only files that OnCopy accepts, not every file copied; it is passed by
            // reference so the recursive copy can add to it.
            int copiedCount = 0;
            FileCopyRecursively(dmpFolder, _diagRoot, OnCopy, ref copiedCount, true);

            // For example, a folder holding three dumps with readable creation times and one text
            // file reports 3.
            _report.AppendString($"Gathering Unity-Player Crashes. {copiedCount} crashes are detected.");
            await Task.Delay(100);
        }

        public async Task CollectLogsAsync()
        {
            _progressStateHandler?.Invoke("Gathering AlraNo client log files...");

            _report.AppendString("Gathering Unity-Player logs");
            var unityLogFolderExist = Util.IsExistUserDirectory("AppData\\LocalLow\\QUALATIX Limited\\AlraNo", out string unityLogFolder);
            if (unityLogFolderExist == false)
            {
                _report.AppendString("The directory of the Unity-Player log does not exist.");
                _logger.LogError("Failed to find Player-Log folder.");
            }
            else
            {
                var copiedList = CopyFileTo("Logs", unityLogFolder, new string[2] { "Player.log", "Player-prev.log" });
                foreach (var copied in copiedList)
                {
                    _report.AppendString($"{copied} was copied.");
                }
            }

            // Adds an empty report line to separate the player-log section from the launcher-log
            // section.
            _report.AppendString(string.Empty);
            _progressStateHandler?.Invoke("Gathering AlraNo launcher log files...");

            _report.AppendString("Gathering Launcher logs");
            // Checks only that the product directory exists; whether the two log files are there
            // is left to CopyFileTo, whose returned list drives the report lines.
            bool lncLogExist = Directory.Exists(_setting.ProdDirectory);
            if (lncLogExist == false)
            {
                _report.AppendString("The directory of the launcher log does not exist.");
                _logger.LogError("Failed to find lnc.log folder.");
            }
            else
            {
                var copiedList = CopyFileTo("Logs", _setting.ProdDirectory, new string[2] { "lnc.log", "lnc-prev.log" });
                foreach (var copied in copiedList)
                {
                    _report.AppendString($"{copied} was copied.");
                }
            }

            await Task.Delay(100);
        }

        /// <summary>
        /// Called after each successful copy. Files that are not dumps are copied but not counted.
        /// A dump counts only if its creation time can be read.
        /// </summary>
        private bool OnCopy(string file)
        {
            // The text after the last dot is taken as the extension, so "x.dmp" is accepted,
            // "x.dmp.bak" is rejected, and a path with no dot is rejected.
            var paths = file.Split('.');
            if (paths.Length < 2)
            {
                return false;
            }
            else if (paths.Last().StartsWith("dmp", StringComparison.InvariantCultureIgnoreCase) == false)
            {
                return false;
            }

            // Age is the current UTC time minus the source file's UTC creation time, checked from
            // the smallest window up, so only one branch fires.
            var nowTime = DateTime.UtcNow;
            try
            {
                var creationTime = File.GetCreationTimeUtc(file);
                string strTime = creationTime.ToString("s");
                var distance = nowTime - creationTime;
                // For example, a dump created 30 hours ago fails the 24-hour test, passes the
                // 7-day test and is reported as RecentCrashDumpInWeek.
                if (distance <= TimeSpan.FromHours(24))
                {
                    _chart.WriteProblem(DiagHelthProblemType.RecentCrashDumpInDay,
                        "A dump file has been generated within the last 24 hours. Please forward the report to the operator.");
                }
                else if (distance <= TimeSpan.FromDays(7))
                {
                    _chart.WriteProblem(DiagHelthProblemType.RecentCrashDumpInWeek,
                        "A dump file has been generated within the last 7 days. Please forward the report to the operator.");
                }
                else if (distance <= TimeSpan.FromDays(30))
                {
                    _chart.WriteProblem(DiagHelthProblemType.RecentCrashDumpInMonth,
                        "A dump file has been generated within the last 30 days. Please forward the report to the operator.");
                }
                else
                {
                    // Dumps older than 30 days add an examination item instead of a problem.
                    _chart.AddExaminationItems("Crash dump file exists. Please forward the report to the operator.");
                }

                _logger.Log(file + " was copied. created at " + strTime);
                _report.AppendStrings(file, $"{strTime}");

                return true;
            }
            catch (Exception ex)
            {
                // If the creation time cannot be read, the dump has already been copied but is not
                // counted.
                _logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Mirrors the source tree into destinationDir, creating each destination folder only when
        /// one of its files is about to be copied.
        /// </summary>
        public void FileCopyRecursively(string sourceDir, string destinationDir, Func<string, bool> onCopy, ref int copiedCount, bool overwrite = true)
        {
            foreach (string filePath in Directory.GetFiles(sourceDir))
            {
                try
                {
                    _logger.Log("Copying " + filePath + " file...");
                    string destFile = Path.Combine(destinationDir, Path.GetFileName(filePath));
                    if (!Directory.Exists(destinationDir))
                    {
                        Directory.CreateDirectory(destinationDir);
                    }
                    File.Copy(filePath, destFile, overwrite);
                    // onCopy runs only after File.Copy succeeds and receives the source path, not
                    // the copied file's path.
                    if (onCopy(filePath))
                    {
                        copiedCount++;
                    }
                }
                catch (Exception e)
                {
                    _logger.LogException(e);
                }

            }
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                // Each subdirectory keeps its own name under the destination, so relative layout
                // is preserved.
                string newDestinationDir = Path.Combine(destinationDir, Path.GetFileName(subDir));
                FileCopyRecursively(subDir, newDestinationDir, onCopy, ref copiedCount, overwrite);
            }
        }
    }
}
