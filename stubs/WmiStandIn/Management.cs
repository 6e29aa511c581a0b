// Stand-in for Windows' WMI (System.Management), which Mono does not implement. It holds only what
// DiagSystem uses, and answers Win32_Processor and Win32_OperatingSystem from this machine
// (/proc/cpuinfo, /proc/meminfo); every other class gives an empty result.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class PropertyData
    {
        public string Name { get; }
        public object Value { get; }
        public bool IsArray => Value is Array;

        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public class ManagementBaseObject
    {
        private readonly List<PropertyData> _properties;

        internal ManagementBaseObject(List<PropertyData> properties)
        {
            _properties = properties;
        }

        public IEnumerable<PropertyData> Properties => _properties;

        /// <summary>
        /// An absent property name gives null here; System.Management's indexer throws a
        /// ManagementException (not found) instead.
        /// </summary>
        public object this[string propertyName] => _properties.FirstOrDefault(p => p.Name == propertyName)?.Value;
    }

    public class ManagementObject : ManagementBaseObject
    {
        public string Path { get; }

        internal ManagementObject(string path, List<PropertyData> properties) : base(properties)
        {
            Path = path;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        /// <summary>
        /// Only enumeration is offered here, while the library's collection also has Count and
        /// CopyTo and is itself disposable.
        /// </summary>
        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _className;

        /// <summary>
        /// Every property of the class named after FROM is given, whatever the query selects.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
            _className = Regex.Match(queryString, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public ManagementObjectCollection Get()
        {
            var objects = new List<ManagementObject>();
            if (string.Equals(_className, "Win32_Processor", StringComparison.OrdinalIgnoreCase))
            {
                objects.Add(new ManagementObject(@"\\localhost\root\cimv2:Win32_Processor.DeviceID=""CPU0""", new List<PropertyData>
                {
                    new PropertyData("Name", ReadCpuName()),
                    new PropertyData("NumberOfLogicalProcessors", (uint)Environment.ProcessorCount),
                    new PropertyData("Architecture", ArchitectureCode()),
                }));
            }
            else if (string.Equals(_className, "Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                var memInfo = ReadMemInfo();
                objects.Add(new ManagementObject(@"\\localhost\root\cimv2:Win32_OperatingSystem=@", new List<PropertyData>
                {
                    new PropertyData("Caption", RuntimeInformation.OSDescription),
                    new PropertyData("TotalVisibleMemorySize", memInfo["MemTotal"]),
                    new PropertyData("FreePhysicalMemory", memInfo["MemAvailable"]),
                }));
            }
            return new ManagementObjectCollection(objects);
        }

        /// <summary>
        /// Does nothing here; the library's searcher releases its WMI resources on Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        private static string ReadCpuName()
        {
            var line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"));
            return line == null ? RuntimeInformation.OSArchitecture.ToString() : line.Substring(line.IndexOf(':') + 1).Trim();
        }

        /// <summary>
        /// Win32_Processor's codes: 0 x86, 5 ARM, 9 x64, 12 ARM64.
        /// </summary>
        private static ushort ArchitectureCode()
        {
            switch (RuntimeInformation.OSArchitecture)
            {
                case Architecture.X86: return 0;
                case Architecture.Arm: return 5;
                case Architecture.X64: return 9;
                default: return 12;
            }
        }

        /// <summary>
        /// The kilobyte figures of /proc/meminfo by name.
        /// </summary>
        private static Dictionary<string, ulong> ReadMemInfo()
        {
            return File.ReadLines("/proc/meminfo")
                .Select(l => Regex.Match(l, @"^(\w+):\s+(\d+)"))
                .Where(m => m.Success)
                .ToDictionary(m => m.Groups[1].Value, m => ulong.Parse(m.Groups[2].Value));
        }
    }
}
