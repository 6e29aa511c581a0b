/*
 * Runs the system part of the diagnostics. It reads hardware and OS facts and writes readable
 * lines to the inherited report and logger. Limit breaches go onto the inherited chart as
 * problems, every property of a fixed list of WMI classes is dumped to per-class CSV files, and
 * dxdiag is asked to write a text report. DiagAsync drives the steps in a fixed order, checks the
 * shared cancellation source after each one, and moves progress from 0.1 to 0.3 to 0.7. Each
 * nested info class takes one snapshot through a static Create, while bulk WMI queries go through
 * MOCollector, which runs each on its own thread and returns a ThreadResult.
 */
namespace SelviFen.Scripts.App.Diag.Processes
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Threading;
    using System.Threading.Tasks;
    using SelviFen.Scripts.App.Diag.HealthCheck;
    using implement;
    using SelviFen.Scripts.App.Diag.Logger;

    public class DiagSystem : DiagBase
    {
        public int TotalTryCount;
        public int TotalSuccessCount;

        /// <summary>
        /// Snapshot of the first processor reported by WMI; the private constructor means instances
        /// only come from Create, so every instance holds queried values.
        /// </summary>
        private class ProcessorInfo
        {
            public string CpuName { get; set; }

            public int LogicalCores { get; set; }

            public int Architecture { get; set; }

            /// <summary>
            /// Maps the numeric architecture code to a label; a code without a case comes out as,
            /// for example, Unknown(7).
            /// </summary>
            public string ArchitectureName
            {
                get
                {
                    switch (Architecture)
                    {
                        case 0:
                            return "x86";
                        case 1:
                            return "MIPS";
                        case 2:
                            return "Alpha";
                        case 3:
                            return "PowerPC";
                        case 5:
                            return "ARM";
                        case 6:
                            return "Itanium";
                        case 9:
                            return "x64";
                        case 12:
                            return "ARM64";
                        default:
                            return string.Format("Unknown({0})", Architecture);
                    }
                }
            }

            public bool IsArm64 => Architecture == 12;

            /// <summary>
            /// Only the codes labelled x86 and x64 count as supported; ARM64 is false here too,
            /// which is why CheckProcessor tests IsArm64 first.
            /// </summary>
            public bool IsSupported => Architecture == 0 || Architecture == 9;

            private ProcessorInfo()
            {
            }

            public static ProcessorInfo Create()
            {
                ProcessorInfo info = new ProcessorInfo();

                using (ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher(
                        "SELECT Name, NumberOfLogicalProcessors, Architecture FROM Win32_Processor"))
                {
                    // Takes only the first Win32_Processor instance, so on machines with several
                    // processor packages the name and logical core count describe one of them.
                    ManagementObject cpu = searcher.Get().Cast<ManagementObject>().FirstOrDefault();

                    info.CpuName = cpu["Name"]?.ToString()?.Trim();
                    info.LogicalCores = Convert.ToInt32(cpu["NumberOfLogicalProcessors"]);

                    // Read as ushort and widened to int so it can be matched by the switch above.
                    info.Architecture = Convert.ToUInt16(cpu["Architecture"]);
                }

                return info;
            }
        }

        /// <summary>
        /// Physical memory snapshot from Win32_OperatingSystem; the GB properties are for display,
        /// while the limit checks compare the raw byte fields.
        /// </summary>
        private class MemoryInfo
        {
            public double TotalMemoryGB { get; set; }

            public double AvailableMemoryGB { get; set; }

            private const long MinMemoryTotalGB = 8L;

            private const long MinMemoryFreeGB = 2L;

            /// <summary>
            /// Byte forms of the GB limits, 8 × 1,073,741,824 and 2 × 1,073,741,824; changing a
            /// limit means changing both its GB constant and its byte constant.
            /// </summary>
            private const long MinMemoryTotalBytes = 8589934592L;

            private const long MinMemoryFreeBytes = 2147483648L;

            public bool NotEnoughTotalMemory => totalBytes < MinMemoryTotalBytes;

            public bool NotEnoughFreeMemory => freeBytes < MinMemoryFreeBytes;

            /// <summary>
            /// Display text for the problem messages built from the GB constants, such as 8GB and
            /// 2GB.
            /// </summary>
            public string MinMemoryTotalGBDisplay = string.Format("{0}GB", MinMemoryTotalGB);

            public string MinMemoryFreeGBDisplay = string.Format("{0}GB", MinMemoryFreeGB);

            long totalBytes;

            long freeBytes;

            private MemoryInfo()
            {
            }

            public static MemoryInfo Create()
            {
                MemoryInfo info = new MemoryInfo();

                using (ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                {
                    ManagementObject os = searcher.Get().Cast<ManagementObject>().FirstOrDefault();

                    // WMI reports both sizes in kilobytes; the unboxing casts expect the values to
                    // arrive as ulong.
                    ulong totalKB = (ulong)os["TotalVisibleMemorySize"];
                    ulong freeKB = (ulong)os["FreePhysicalMemory"];

                    // Example: 16,777,216 KB becomes 17,179,869,184 bytes, which BytesToGB turns
                    // into 16.0 and which passes the 8 GB total check.
                    info.totalBytes = (long)totalKB * 1024L;
                    info.freeBytes = (long)freeKB * 1024L;

                    info.TotalMemoryGB = BytesToGB(info.totalBytes);
                    info.AvailableMemoryGB = BytesToGB(info.freeBytes);
                }

                return info;
            }

            private static double BytesToGB(long bytes)
            {
                // Divides by 1024³, so results are binary gigabytes that match the byte limits
                // above.
                return bytes / 1_073_741_824.0;
            }
        }

        /// <summary>
        /// Free-space snapshot of the system drive; only AvailableFreeSpace in bytes feeds the 2 GB
        /// check, and the GB values are for display.
        /// </summary>
        private class DiskInfo
        {
            public string SystemDrive { get; set; }

            public double DiskTotalGB { get; set; }

            public double DiskFreeGB { get; set; }

            public long AvailableFreeSpace { get; set; }

            private const long MinDiskFreeGB = 2L;

            private const long MinDiskFreeBytes = 2147483648L;

            public bool NotEnoughFreeSpace => AvailableFreeSpace < MinDiskFreeBytes;

            public string MinDiskFreeGBDisplay = string.Format("{0}GB", MinDiskFreeGB);

            private DiskInfo()
            {
            }

            public static DiskInfo Create()
            {
                DiskInfo info = new DiskInfo();

                // The root of the system directory identifies the system drive; C:\ is used when
                // no root can be derived.
                var systemDriveRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";

                // Prefers the ready drive whose root matches the system root, falls back to any
                // ready drive, and throws when none is ready; CheckDisk's catch turns that into a
                // logged exception.
                var system = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && string.Equals(d.RootDirectory.FullName, systemDriveRoot, StringComparison.OrdinalIgnoreCase))
                    ?? DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady)
                    ?? throw new Exception("There is no usable drives.");

                info.SystemDrive = system.Name;
                info.DiskTotalGB = BytesToGB(system.TotalSize);
                info.DiskFreeGB = BytesToGB(system.AvailableFreeSpace);
                // DriveInfo.AvailableFreeSpace is the space usable by the current user, which can
                // be less than the drive's total free space when disk quotas apply.
                info.AvailableFreeSpace = system.AvailableFreeSpace;

                return info;
            }

            private static double BytesToGB(long bytes)
            {
                return bytes / 1_073_741_824.0;
            }
        }

        /// <summary>
        /// Runs one WMI query on a dedicated background thread and lets the async caller poll for
        /// its outcome; CollectMOAsync makes a new instance per query, so its queue only serves
        /// that query.
        /// </summary>
        private class MOCollector
        {
            private readonly CancellationTokenSource _cancellationTokenSource;
            private readonly IDiagLogger _logger;

            public MOCollector(CancellationTokenSource cancellationTokenSource,
                IDiagLogger logger)
            {
                _logger = logger;
                _cancellationTokenSource = cancellationTokenSource;
            }

            /// <summary>
            /// Hand-off point between the worker thread, which enqueues, and CollectAsync, which
            /// dequeues.
            /// </summary>
            readonly ConcurrentQueue<ThreadResult<List<ManagementBaseObject>>> _queue
                = new ConcurrentQueue<ThreadResult<List<ManagementBaseObject>>>();

            /// <summary>
            /// Returns the worker's ThreadResult, or null when cancellation is requested or the
            /// thread is gone without leaving a result.
            /// </summary>
            public async Task<ThreadResult<List<ManagementBaseObject>>>
                CollectAsync(string query)
            {
                Console.WriteLine("CollectAsync " + query);

                ThreadStart run = () => Run(query);

                Thread thread = new Thread(run);
                thread.IsBackground = true;
                thread.Priority = ThreadPriority.AboveNormal;
                // The query runs in a single-threaded apartment of its own, separate from the
                // caller's thread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                ThreadResult<List<ManagementBaseObject>> result = null;
                int aliveCheckCount = 0;

                // Polls every 100 ms instead of blocking, so the awaiting caller stays responsive
                // and cancellation is noticed between polls.
                while (!_queue.TryDequeue(out result))
                {
                    await Task.Delay(100);

                    // A thread that has just died may have enqueued right before ending, so
                    // polling continues with an extra second of waiting on each dead observation;
                    // with the count check, null comes back on the fifth time the thread is seen
                    // dead.
                    if (!thread.IsAlive)
                    {
                        if (aliveCheckCount > 3)
                        {
                            _logger.LogError("Thread terminated, but no result data was received after 3 seconds.");
                            return null;
                        }

                        ++aliveCheckCount;
                        await Task.Delay(1000);
                    }

                    // Cancellation only abandons the wait; the background thread keeps running and
                    // its late result stays in this collector's queue unread.
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        return null;
                    }
                }

                return result;
            }

            /// <summary>
            /// Worker body: each outcome, success or failure, is reported through the queue rather
            /// than thrown, since an exception on this thread would not reach the awaiting caller.
            /// </summary>
            private void Run(string query)
            {

                ManagementObjectSearcher searcher = null;
                try
                {
                    searcher = new ManagementObjectSearcher(query);
                }
                catch (Exception e)
                {
                    // When the constructor throws, this detailed message is queued and the null
                    // check below queues a second one; CollectAsync dequeues only the first.
                    _queue.Enqueue(new ThreadResult<List<ManagementBaseObject>>(
                        string.Format("Failed to create MO Searcher. query : {0}\n{1}", query, e.ToString())));
                }

                if (searcher == null)
                {
                    _queue.Enqueue(new ThreadResult<List<ManagementBaseObject>>("MO Searcher is null"));
                    return;
                }

                try
                {
                    List<ManagementBaseObject> result = new List<ManagementBaseObject>();

                    using (searcher)
                    {
                        // Enumerating Get() runs the query; the objects are gathered into a list
                        // before the searcher is disposed.
                        foreach (ManagementBaseObject mo in searcher.Get())
                        {
                            result.Add(mo);
                        }
                    }

                    _queue.Enqueue(new ThreadResult<List<ManagementBaseObject>>(result));
                }
                catch (Exception e)
                {
                    _queue.Enqueue(new ThreadResult<List<ManagementBaseObject>>(
                        string.Format("Failed to collect mo. query : {0}\n{1}", query, e.ToString())));
                }
            }
        }

        /// <summary>
        /// Outcome carrier: IsDone is true only when built from a result, and the two failure
        /// constructors store text in Error instead.
        /// </summary>
        private class ThreadResult<T>
        {
            public bool IsDone;

            public T Result;

            public string Error;

            public ThreadResult(T result)
            {
                IsDone = true;
                Result = result;
            }

            public ThreadResult(Exception e)
            {
                IsDone = false;
                Error = e.ToString();
            }

            public ThreadResult(string error)
            {
                IsDone = false;
                Error = error;
            }
        }

        /// <summary>
        /// Each WMI class name here becomes one select-all query and one CSV file named after the
        /// class in DiagMOAsync.
        /// </summary>
        static string[] _managementObjectName = new string[]
        {
            "Win32_OperatingSystem",
            "Win32_QuickFixEngineering",            
            "Win32_ComputerSystem",
            "Win32_ComputerSystemProduct",
            "Win32_BIOS",
            "Win32_BaseBoard",
            "Win32_SystemEnclosure",
            
            "Win32_Processor",
            "Win32_PhysicalMemory",      
            "Win32_LogicalDisk",
            "Win32_DiskDrive",
            "Win32_DiskPartition",
            "Win32_Volume",
            "Win32_PageFileUsage",

            "Win32_NetworkAdapter",
            "Win32_NetworkAdapterConfiguration",
            
            "Win32_DesktopMonitor",
            "Win32_VideoController",
            "Win32_SoundDevice",
        };

        public override DiagProcessType ProcessType => DiagProcessType.System;

        /// <summary>
        /// Each check catches its own exceptions, so a failing check only loses its report section;
        /// the blank report line after each step separates sections, and the 20 ms delays yield
        /// between steps.
        /// </summary>
        public override async Task DiagAsync()
        {
            OnProgress(0.1f);
            _progressStateHandler?.Invoke("Gathering device information...");

            // DeviceID
            ReadDeviceId();
            await Task.Delay(20);

            // Cancellation is checked after each step, so a request stops the run before the next
            // section but never interrupts one that is in progress.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            _report.AppendString(string.Empty);

            // OS Version
            ReadOSVersion();
            await Task.Delay(20);

            if (_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            _report.AppendString(string.Empty);

            await CheckProcessor();
            await Task.Delay(20);

            if (_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            _report.AppendString(string.Empty);

            // Total memo
            CheckMemory();
            await Task.Delay(20);

            if (_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            _report.AppendString(string.Empty);

            // Total Disk
            CheckDisk();
            await Task.Delay(20);

            if (_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            _report.AppendString(string.Empty);

            // VRAM
            await CheckVRam();
            await Task.Delay(20);

            if (_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            _report.AppendString(string.Empty);

            _progressStateHandler?.Invoke("Gathering system information...");
            OnProgress(0.3f);

            await DiagMOAsync();

            if (_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            _report.AppendString(string.Empty);
            OnProgress(0.7f);

            // DxDiag
            _progressStateHandler?.Invoke("Gathering DxDiag information...");
            // No cancellation check follows because this is the last step; its file wait alone can
            // add about 30 seconds after dxdiag exits.
            await GenerateDxDiagAsync();

            _report.AppendString(string.Empty);
        }

        /// <summary>
        /// Writes the name, logical core count, architecture and a one-second CPU usage sample; any
        /// failure is logged, and the section keeps whatever lines were already written.
        /// </summary>
        async Task CheckProcessor()
        {
            _logger.Log("Check Processor");
            _report.AppendString("Processor");

            try
            {
                ProcessorInfo info = ProcessorInfo.Create();

                _logger.Log(string.Format("CPU : {0} / {1} Cores", info.CpuName, info.LogicalCores));
                _report.AppendString(string.Format("CPU : {0} / {1} Cores", info.CpuName, info.LogicalCores));

                _logger.Log("Architecture : " + info.ArchitectureName);
                _report.AppendString("Architecture : " + info.ArchitectureName);

                // ARM64 is tested first because IsSupported is also false for it, and it gets its
                // own problem type and message.
                if (info.IsArm64)
                {
                    _chart.WriteProblem(DiagHelthProblemType.Arm64Architecture, "The arm64 architecture is not a formally supported architecture; it can lead to unexpected problems.");
                }
                else if (!info.IsSupported)
                {
                    _chart.WriteProblem(DiagHelthProblemType.UnsupportedArchitecture, info.ArchitectureName + " is that is not supported architecture.");
                }

                using PerformanceCounter cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // The first NextValue of a rate counter has no earlier sample to compare against,
                // so it is discarded and the real reading is taken after a one-second interval.
                cpuCounter.NextValue();
                await Task.Delay(1000);
                var used = cpuCounter.NextValue();

                _logger.Log(string.Format("Cpu usage : {0}", used));
                _report.AppendString(string.Format("Cpu usage : {0}", used));
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        /// <summary>
        /// The two memory checks are independent, so one run can report both problems, for example
        /// with 4 GB total and 1 GB free.
        /// </summary>
        void CheckMemory()
        {
            _logger.Log("Check Memory");
            _report.AppendString("Memory");

            try
            {
                MemoryInfo info = MemoryInfo.Create();

                _logger.Log(string.Format("Total : {0}GB", info.TotalMemoryGB));
                _logger.Log(string.Format("Free : {0}GB Available", info.AvailableMemoryGB));

                _report.AppendString(string.Format("Total : {0}GB", info.TotalMemoryGB));
                _report.AppendString(string.Format("Free : {0}GB Available", info.AvailableMemoryGB));

                if (info.NotEnoughTotalMemory)
                {
                    _chart.WriteProblem(DiagHelthProblemType.LessTotalMemory,
                        "Not enough total memory. " + info.MinMemoryTotalGBDisplay + " or more of memory is recommended.");
                }

                if (info.NotEnoughFreeMemory)
                {
                    _chart.WriteProblem(DiagHelthProblemType.LessAvailableMemory,
                        "Not enough available memory. " + info.MinMemoryFreeGBDisplay + " or more of memory"
                        + " is recommended.");
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        /// <summary>
        /// Flags a problem when less than 2 GB is available to the user; 1.5 GB free is
        /// 1,610,612,736 bytes, which is below 2,147,483,648.
        /// </summary>
        void CheckDisk()
        {
            _logger.Log("Check Disk");
            _report.AppendString("Disk");

            try
            {
                DiskInfo info = DiskInfo.Create();

                _logger.Log(string.Format("Total : {0}GB", info.DiskTotalGB));
                _logger.Log(string.Format("Free : {0}GB Available", info.DiskFreeGB));

                _report.AppendString(string.Format("Total : {0}GB", info.DiskTotalGB));
                _report.AppendString(string.Format("Free : {0}GB Available", info.DiskFreeGB));

                if (info.NotEnoughFreeSpace)
                {
                    _chart.WriteProblem(DiagHelthProblemType.LessAvailableDisk,
                        "Not enough disk space. More than " + info.MinDiskFreeGBDisplay + " of disk space is recommended.");
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        /// <summary>
        /// Reports dedicated video memory in use against the adapter's advertised size, both in MB.
        /// </summary>
        async Task CheckVRam()
        {
            _logger.Log("Check VRam");
            _report.AppendString("VRam");

            try
            {
                long adapterRAM = 0L;
                using (ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        adapterRAM = Convert.ToInt64(obj["AdapterRAM"]);
                    }
                }

                PerformanceCounterCategory performanceCounterCategory =
                    new PerformanceCounterCategory("GPU Adapter Memory");

                string[] instanceNames = performanceCounterCategory.GetInstanceNames();

                float currentUsedVRam = 0f;
                foreach (string name in instanceNames)
                {
                    // Only counter instances whose names contain luid are summed; each reading is
                    // in bytes and is converted to MB before adding.
                    if (name.Contains("luid"))
                    {
                        using (PerformanceCounter performanceCounter =
                            new PerformanceCounter("GPU Adapter Memory", "Dedicated Usage", name))
                        {
                            currentUsedVRam += performanceCounter.NextValue() / 1024f / 1024f;
                        }
                    }
                }

                // The division happens in whole MB before the float conversion; 4,294,967,296
                // bytes gives 4096 MB, while a zero adapter size falls back below.
                float maxVRam = adapterRAM / 1024L / 1024L;

                if (maxVRam <= 0)
                {
                    maxVRam = 3072; // 3G로 지정.
                }

                _logger.Log(string.Format("Current : {0:F1} MB", currentUsedVRam));
                _logger.Log(string.Format("Max : {0:F1} MB", maxVRam));
                // Example: 1536 MB used against a 3072 MB maximum prints Usage : 50.0%.
                _logger.Log(string.Format("Usage : {0:F1}%", currentUsedVRam / maxVRam * 100f));

                _report.AppendString(string.Format("Current : {0:F1} MB", currentUsedVRam));
                _report.AppendString(string.Format("Max : {0:F1} MB", maxVRam));
                _report.AppendString(string.Format("Usage : {0:F1}%", currentUsedVRam / maxVRam * 100f));
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        /// <summary>
        /// The path in parentheses comes from the resolver's Log; when Log is null the parentheses
        /// are left empty.
        /// </summary>
        void ReadDeviceId()
        {
            _logger.Log("Reading Device ID");
            try
            {
                string deviceId = DeviceIdResolver.Resolve();
                var log = DeviceIdResolver.Log;

                _logger.Log("Device ID : " + deviceId + $" ({log?.V3Path})");
                _report.AppendString("Device ID : " + deviceId + $" ({log?.V3Path})");
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        /// <summary>
        /// Supported means the NT platform with major version 10 and build 19043 or later;
        /// 10.0.19045 passes, while 10.0.19041 or 6.3 fail and add an UnsupportedOS problem.
        /// </summary>
        void ReadOSVersion()
        {
            _logger.Log("Reading OS Version");

            try
            {
                OperatingSystem os = Environment.OSVersion;
                string osv = string.Format("{0},{1},{2},{3}", os.Platform, os.Version.Major, os.Version.Minor, os.Version.Build);
                _logger.Log("OS Version : " + osv);

                if (os.Platform == PlatformID.Win32NT
                    && os.Version.Major == 10 && os.Version.Build >= 19043)
                {
                    _report.AppendString("OS Version : " + osv + " Supported");
                    _logger.Log("Supported OS");
                }
                else
                {
                    _report.AppendStrings("OS Version : " + osv + " Unsupported");
                    _logger.LogError("Unsupported OS");

                    _chart.WriteProblem(DiagHelthProblemType.UnsupportedOS, "Please use Windows OS, version 21H1 (build 19043) or newer, running natively" +
                        " on workstation or rack systems without emulation or compatibility layers");
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        /// <summary>
        /// All FullScan tasks start before any is awaited, so the queries run concurrently;
        /// awaiting them in list order then sums their property counts for the summary line.
        /// </summary>
        async Task DiagMOAsync()
        {
            int objectCount = _managementObjectName.Length;
            int totalPropertyCounter = 0;

            List<Task<int>> tasks = new List<Task<int>>();
            for (int i = 0; i < objectCount; i++)
            {
                tasks.Add(FullScan(_managementObjectName[i]));
            }

            for (int i = 0, iMax = tasks.Count; i < iMax; ++i)
            {
                totalPropertyCounter += await tasks[i];
            }

            _report.AppendString(string.Format("MO : I found {0} properties with {1} queries.", totalPropertyCounter, objectCount));
        }

        /// <summary>
        /// Writes one section per object into a CSV named after the class under the CSV folder of
        /// _diagRoot and returns how many property lines were written; an empty or failed query
        /// returns 0 and writes no file.
        /// </summary>
        async Task<int> FullScan(string managementObjectName)
        {
            TextFileBuilder textFile = new TextFileBuilder(managementObjectName + ".csv", Path.Combine(_diagRoot, "CSV"));
            int propertiesCount = 0;

            _logger.Log(managementObjectName);

            var mos = await CollectMOAsync(managementObjectName);
            // Null covers cancellation, a dead collector thread and reported errors, all already
            // logged by CollectMOAsync.
            if (mos == null || mos.Count == 0)
            {
                _logger.LogError(managementObjectName + " > MO Collections was not found");

                return propertiesCount;
            }

            textFile.AppendLine("--------------------------------------");
            textFile.AppendLine(managementObjectName);
            textFile.AppendLine("--------------------------------------");

            foreach (ManagementObject mo in mos)
            {
                List<PropertyData> properties;
                if (!TryGetProperties(managementObjectName, mo, out properties))
                {
                    _logger.LogError(string.Format("{0} > MO > {1} : There is no properties",
                        managementObjectName, mo.Path));
                    continue;
                }

                _logger.Log(string.Format("{0} > MO > {1}", managementObjectName, mo.Path));

                for (int i = 0, iMax = properties.Count; i < iMax; ++i)
                {
                    PropertyData property = properties[i];

                    try
                    {
                        string displayLine;
                        if (TryGetPrepertyDiplay(property, out displayLine))
                        {
                            textFile.AppendLine(displayLine);
                            _logger.Log(managementObjectName + " > Prop > " + displayLine);

                            ++propertiesCount;
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogException(e);
                    }

                    // Yielding after each property and each object lets the other concurrent scans
                    // progress between lines.
                    await Task.Yield();
                }

                textFile.AppendLine(string.Empty);
                await Task.Yield();
            }

            // The file is written once, after every object has been appended.
            await textFile.WriteAsync();

            return propertiesCount;
        }

        /// <summary>
        /// Always returns true: a scalar null prints just the name, an array prints Name : a, b,
        /// with a trailing separator and null for empty elements, and a null array prints only Name
        /// :.
        /// </summary>
        static bool TryGetPrepertyDiplay(PropertyData property, out string displayLine)
        {
            if (!property.IsArray)
            {
                if (property.Value == null)
                {
                    displayLine = property.Name;
                }
                else
                {
                    displayLine = string.Format("{0} : {1}", property.Name, property.Value);
                }

                return true;
            }

            displayLine = property.Name + " : ";

            Array array = property.Value as Array;
            if (array != null)
            {
                foreach (object obj in array)
                {
                    string value = obj?.ToString();
                    if (string.IsNullOrEmpty(value))
                        value = "null";

                    displayLine += value + ", ";
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the property collection into a list so enumeration errors surface here; on
        /// failure properties becomes null and false is returned, and FullScan skips that object.
        /// </summary>
        bool TryGetProperties(string name, ManagementBaseObject mo, out List<PropertyData> properties)
        {
            _logger.Log(name + " > Get Properties");

            properties = new List<PropertyData>();
            try
            {
                foreach (PropertyData prop in mo.Properties)
                {
                    properties.Add(prop);
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.LogException(e);

                properties = null;
                return false;
            }
        }

        /// <summary>
        /// Flattens the collector outcome into the object list on success, or null after
        /// cancellation, a dead thread or a reported error, logging the reason.
        /// </summary>
        async Task<List<ManagementBaseObject>> CollectMOAsync(string managementObjectName)
        {
            string query = "select * from " + managementObjectName;
            _logger.Log(managementObjectName + " > Run query " + query);

            MOCollector collector = new MOCollector(_cancellationTokenSource, _logger);
            ThreadResult<List<ManagementBaseObject>> result = await collector.CollectAsync(query);

            if (result == null)
            {
                _logger.LogWarning("MOCollector returns null.");
                return null;
            }

            if (!result.IsDone)
            {
                // A null or blank Error falls through to the generic message, so a failure is
                // always logged with some text.
                if (!string.IsNullOrWhiteSpace(result.Error))
                {
                    _logger.LogError(result.Error);
                }
                else
                {
                    _logger.LogError("Failed to collect MO with unknwon error");
                }

                return null;
            }

            return result.Result;
        }

        const string DxDiagFileName = "dxdiag";

        /// <summary>
        /// Runs dxdiag with /t to write a text report under the diag root, waits for the process to
        /// exit, then polls until the file shows up.
        /// </summary>
        public async Task GenerateDxDiagAsync()
        {
            if (!Directory.Exists(_diagRoot))
            {
                Directory.CreateDirectory(_diagRoot);
            }

            string filePath = Path.Combine(_diagRoot, DxDiagFileName);

            try
            {
                ProcessStartInfo start = new ProcessStartInfo
                {
                    FileName = "dxdiag.exe",
                    Arguments = "/t \"" + filePath + "\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };

                using (Process proc = new Process { StartInfo = start })
                {
                    // Exited is raised only when EnableRaisingEvents is set, and it is set before
                    // Start; the TaskCompletionSource turns that event into an awaitable task.
                    proc.EnableRaisingEvents = true;

                    TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                    proc.Exited += (s, e) => tcs.SetResult(true);

                    proc.Start();
                    await tcs.Task;
                }

                _logger.Log("dxdiag requested.");
            }
            catch (Exception e)
            {
                // A start failure is only logged; the polling below still runs and reports the
                // file as not generated.
                _logger.Log(string.Format("dxdiag error: {0}", e));
            }

            bool isDxdiagExists = false;
            int iCount = 0;
            // Checks once a second for up to 30 tries; once the file appears, it waits one more
            // second before reporting it as generated.
            while (iCount < 30)
            {
                if (File.Exists(filePath) == false)
                {
                    await Task.Delay(1000);
                    ++iCount;
                    continue;
                }

                await Task.Delay(1000);
                isDxdiagExists = true;

                break;
            }

            _report.AppendString(isDxdiagExists ? "Dxdiag : A file was generated at " + filePath : "Dxdiag : A file was not generated at " + filePath);
            _logger.Log(isDxdiagExists ? "A file dxdiag was generated at " + filePath : "A file dxdiag was not generated at " + filePath);
        }
    }
}
