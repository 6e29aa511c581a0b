using System;
using System.IO;

namespace implement
{
    /// <summary>
    /// The device ID that the launcher keeps at its V3 path, under the user's local application
    /// data in QUALATIX Limited\AlraNo. Where none is stored yet, a new one is made and stored.
    /// </summary>
    public static class DeviceIdResolver
    {
        public class ResolveLog
        {
            public string V3Path;
        }

        /// <summary>
        /// The path used by the last Resolve.
        /// </summary>
        public static ResolveLog Log { get; private set; }

        public static string Resolve()
        {
            var v3Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QUALATIX Limited", "AlraNo", "deviceid.v3");
            Log = new ResolveLog { V3Path = v3Path };

            if (File.Exists(v3Path))
            {
                var stored = File.ReadAllText(v3Path).Trim();
                if (stored.Length > 0)
                {
                    return stored;
                }
            }

            var deviceId = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(v3Path));
            File.WriteAllText(v3Path, deviceId);
            return deviceId;
        }
    }
}
