/*
 * Checks a downloaded scheme and its detached signature file before the scheme's contents are
 * used. TryVerify first calls TryVerifySignature, which reads the signature JSON, looks up the
 * named key and checks an RSA SHA-256 signature over the raw scheme bytes. Only after that passes
 * is the same byte array parsed as a SchemePayload and its channel compared. TryRead backs both
 * parses and turns malformed JSON into null instead of an exception. A VerifiedScheme is built
 * here only after both checks pass.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace launcher.App.Integrity
{
    public static class SchemeVerifier
    {
        private class SignatureFile
        {
            public string kid;
            public string sig;
        }

        /// <summary>
        /// True only for a scheme signed by a key of keys and published on the expected channel;
        /// otherwise verified is null and reason says why.
        /// </summary>
        public static bool TryVerify(byte[] scheme, byte[] sig, IDictionary<string, string> keys, string expectedChannel,
            out VerifiedScheme verified, out string reason)
        {
            verified = null;
            // The signature is checked on the raw bytes before any parsing, so a scheme that fails
            // here is never deserialized.
            if (!TryVerifySignature(scheme, sig, keys, out var kid, out reason))
            {
                return false;
            }

            var payload = TryRead<SchemePayload>(scheme);
            // A payload with no files list is rejected like invalid JSON; JSON "null" also comes
            // back from TryRead as null.
            if (payload == null || payload.files == null)
            {
                reason = "unreadable scheme";
                return false;
            }
            // Ordinal string comparison: a scheme with no channel fails unless expectedChannel is
            // null too.
            if (payload.channel != expectedChannel)
            {
                reason = "other channel (" + payload.channel + ")";
                return false;
            }

            verified = new VerifiedScheme(kid, payload);
            return true;
        }

        /// <summary>
        /// sig is UTF-8 JSON { "kid", "sig" }: the base64 RSA signature (PKCS#1 v1.5, SHA-256) of
        /// the exact bytes of data, by the key that kid names.
        /// </summary>
        internal static bool TryVerifySignature(byte[] data, byte[] sig, IDictionary<string, string> keys, out string kid, out string reason)
        {
            kid = null;
            var signature = TryRead<SignatureFile>(sig);
            // A missing kid and a kid not in keys give the same reason. keys must not be null,
            // since TryGetValue is called on it.
            if (signature == null || signature.kid == null || !keys.TryGetValue(signature.kid, out var keyXml))
            {
                reason = "unknown key";
                return false;
            }

            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(keyXml);
                    // FromBase64String throws FormatException on bad base64 and
                    // ArgumentNullException when sig is absent; the catch below turns these, and a
                    // CryptographicException, into "bad signature" too.
                    if (!rsa.VerifyData(data, Convert.FromBase64String(signature.sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        reason = "bad signature";
                        return false;
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentNullException || e is CryptographicException)
            {
                reason = "bad signature";
                return false;
            }

            // kid is set only on success, so callers see null on every failure path.
            kid = signature.kid;
            reason = null;
            return true;
        }

        /// <summary>
        /// Only JsonException is turned into null; a JSON value of the wrong shape that Json.NET
        /// rejects gives null as well.
        /// </summary>
        internal static T TryRead<T>(byte[] json) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(json));
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
