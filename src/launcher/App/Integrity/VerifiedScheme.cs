using System.Collections.Generic;

namespace launcher.App.Integrity
{
    /// <summary>
    /// One file of a scheme or manifest: its path relative to the installation folder, with
    /// forward slashes, its size in bytes and its SHA-256 in hex.
    /// </summary>
    public class SchemeFile
    {
        public string path;
        public long size;
        public string sha256;
    }

    /// <summary>
    /// The content of .launcher/scheme.json.
    /// </summary>
    public class SchemePayload
    {
        public string version;
        public long publishIndex;
        public string channel;
        public List<SchemeFile> files;
    }

    /// <summary>
    /// A scheme whose signature was checked against a trusted key; only SchemeVerifier makes one.
    /// </summary>
    public class VerifiedScheme
    {
        public string Kid { get; }
        public SchemePayload Payload { get; }

        internal VerifiedScheme(string kid, SchemePayload payload)
        {
            Kid = kid;
            Payload = payload;
        }
    }
}
