using System.IO;
using System.Text;
namespace Core.Utils
{
    /// <summary>
    /// Maps between drive paths (C:\x.exe) and the device paths that Windows gives sessions
    /// (\Device\HarddiskVolume3\x.exe), asking QueryDosDevice about the drive letters.
    /// </summary>
    public static class DevicePathMapper
    {
        private const int MaxPath = 260;

        /// <summary>
        /// Returns null for a device path on no drive.
        /// </summary>
        public static string FromDevicePath(string devicePath)
        {
            for (var letter = 'A'; letter <= 'Z'; letter++)
            {
                var drive = letter + ":";
                var target = QueryDosDevice(drive);
                if (target == null) continue;
                if (devicePath.StartsWith(target + "\\", System.StringComparison.OrdinalIgnoreCase))
                    return drive + devicePath.Substring(target.Length);
            }

            return null;
        }

        /// <summary>
        /// A string that does not start with a drive ("X:") is handed on unchanged, since session
        /// ids are device paths already. Throws FileNotFoundException for a drive that does not exist.
        /// </summary>
        public static string ToDevicePath(string path)
        {
            if (path.Length < 2 || path[1] != ':') return path;

            var drive = path.Substring(0, 2);
            var target = QueryDosDevice(drive);
            if (target == null) throw new FileNotFoundException("No such drive: " + drive, drive);
            return target + path.Substring(2);
        }

        private static string QueryDosDevice(string drive)
        {
            var target = new StringBuilder(MaxPath);
            return NativeMethods.QueryDosDevice(drive, target, target.Capacity) == 0 ? null : target.ToString();
        }
    }
}
