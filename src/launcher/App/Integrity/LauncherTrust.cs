using System.Collections.Generic;

namespace launcher.App.Integrity
{
    public static class LauncherTrust
    {
        /// <summary>
        /// The trusted public keys (RSA public key XML) by key id. The publisher's keys are not
        /// known here, so none is shipped and every installation reads as unverified.
        /// </summary>
        public static readonly Dictionary<string, string> SchemeKeys = new Dictionary<string, string>();

        /// <summary>
        /// The channel that a scheme must be published on.
        /// </summary>
        public static string Expect()
        {
            return "live";
        }
    }
}
