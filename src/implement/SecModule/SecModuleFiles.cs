using System;
using System.Collections.Generic;
using System.IO;
using implement.Security;
using launcher.App.Integrity;

namespace implement.SecModule
{
    /// <summary>
    /// The content of .launcher/secmodule.json: the SecModule files that a signed manifest vouches
    /// for, apart from the scheme.
    /// </summary>
    public class SecModuleManifest
    {
        public string channel;
        public long issuedAt;
        public List<SchemeFile> files;
    }

    public static class SecModuleFiles
    {
        public static string LocalManifestPath(string root)
        {
            return Path.Combine(root, ".launcher", "secmodule.json");
        }

        public static string LocalSigPath(string root)
        {
            return Path.Combine(root, ".launcher", "secmodule.sig");
        }

        /// <summary>
        /// Paths compare as Windows compares them, ignoring case.
        /// </summary>
        public static HashSet<string> NewPathSet()
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public static string NormalizePath(string path)
        {
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// The same signature check as the scheme's. The manifest is refused when it is on another
        /// channel, was issued (unix seconds) before minIssuedAt, or, when requiredKid is not null,
        /// was signed by another key.
        /// </summary>
        public static bool TryVerifySigned(byte[] manifestBytes, byte[] sig, string channel, IDictionary<string, string> keys,
            long minIssuedAt, string requiredKid, out SecModuleManifest manifest, out string kid, out long issuedAt, out string reason)
        {
            manifest = null;
            issuedAt = 0;
            if (!SchemeVerifier.TryVerifySignature(manifestBytes, sig, keys, out kid, out reason))
            {
                return false;
            }
            if (requiredKid != null && requiredKid != kid)
            {
                reason = "signed by another key (" + kid + ")";
                return false;
            }

            var read = SchemeVerifier.TryRead<SecModuleManifest>(manifestBytes);
            if (read == null || read.files == null)
            {
                reason = "unreadable manifest";
                return false;
            }
            if (read.channel != channel)
            {
                reason = "other channel (" + read.channel + ")";
                return false;
            }
            if (read.issuedAt < minIssuedAt)
            {
                reason = "issued before " + minIssuedAt;
                return false;
            }

            manifest = read;
            issuedAt = read.issuedAt;
            return true;
        }

        /// <summary>
        /// NormalizePath of each manifest file that resolves inside root and matches its size and
        /// SHA-256.
        /// </summary>
        public static HashSet<string> CollectVerifiedPaths(string root, SecModuleManifest manifest)
        {
            var paths = NewPathSet();
            foreach (var file in manifest.files)
            {
                if (PathGuard.TryResolve(root, file.path, out var fullPath) && PackageVerifier.IsSame(fullPath, file))
                {
                    paths.Add(NormalizePath(fullPath));
                }
            }
            return paths;
        }
    }
}
