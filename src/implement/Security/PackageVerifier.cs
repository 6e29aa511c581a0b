using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using launcher.App.Integrity;

namespace implement.Security
{
    public static class PackageVerifier
    {
        /// <summary>
        /// The relative path of each file of the scheme that is missing under root, or differs in
        /// size or SHA-256, or does not resolve inside root. isExempt(relative, fullPath) spares a
        /// file that resolves.
        /// </summary>
        public static IEnumerable<string> FindMismatches(string root, VerifiedScheme scheme, Func<string, string, bool> isExempt)
        {
            foreach (var file in scheme.Payload.files)
            {
                if (!PathGuard.TryResolve(root, file.path, out var fullPath))
                {
                    yield return file.path;
                }
                else if (!isExempt(file.path, fullPath) && !IsSame(fullPath, file))
                {
                    yield return file.path;
                }
            }
        }

        /// <summary>
        /// True when the file exists with the size and SHA-256 of the entry.
        /// </summary>
        internal static bool IsSame(string fullPath, SchemeFile file)
        {
            var info = new FileInfo(fullPath);
            if (!info.Exists || info.Length != file.size)
            {
                return false;
            }

            using (var sha = SHA256.Create())
            using (var stream = info.OpenRead())
            {
                var hex = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                return string.Equals(hex, file.sha256, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
