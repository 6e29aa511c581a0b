using System.IO;
using implement.Compression;

namespace implement.Security
{
    public static class PathGuard
    {
        /// <summary>
        /// resolved is the full path of relative under root. A rooted path, or one that leaves
        /// root, gives false.
        /// </summary>
        public static bool TryResolve(string root, string relative, out string resolved)
        {
            resolved = null;
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative))
            {
                return false;
            }

            var full = Path.GetFullPath(Path.Combine(root, relative.Replace('\\', '/')));
            if (!CompressionUtils.IsInsideFolder(root, full))
            {
                return false;
            }
            resolved = full;
            return true;
        }
    }
}
