using System;
using System.IO;

namespace implement
{
    public static class Util
    {
        /// <summary>
        /// fullPath is relativePath under the user's temp folder, whether or not it exists.
        /// </summary>
        public static bool IsExistTempDirectory(string relativePath, out string fullPath)
        {
            fullPath = Path.Combine(Path.GetTempPath(), relativePath);
            return Directory.Exists(fullPath);
        }

        /// <summary>
        /// fullPath is relativePath under the user's profile folder, whether or not it exists.
        /// </summary>
        public static bool IsExistUserDirectory(string relativePath, out string fullPath)
        {
            fullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), relativePath);
            return Directory.Exists(fullPath);
        }
    }
}
