/*
 * Turns DTLS on or off on a UnityTransport before it starts and records the outcome in Encrypted.
 * ApplyServer loads a PEM certificate and key from command-line paths. ApplyClient picks a pinned
 * certificate from --sea-cert, or from the selected realm when its host matches the address.
 * ApplyHost always leaves traffic in clear. Each Apply method first resets Encrypted and
 * UseEncryption, so whichever ran last decides the state, and PemSha256 only supplies a
 * fingerprint for log lines.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using SeeFight3D.Net.Profiles;

namespace SeeFight3D.Net.Security
{
    /// <summary>
    /// Optional DTLS encryption of game traffic through UnityTransport.
    /// The server loads its certificate and key from --dtls-cert / --dtls-key; a client encrypts only when it has a pinned
    /// certificate for the address it connects to (--sea-cert or the selected realm's certificate).
    /// </summary>
    public static class NetSecurity
    {
        /// <summary>Subject the built-in sea server certificate is issued to (mkcert).</summary>
        public const string DefaultCommonName = "seefight3d-sea";

        /// <summary>
        /// Becomes true only after secrets have been handed to the transport; every Apply call
        /// clears it first.
        /// </summary>
        public static bool Encrypted { get; private set; }

        /// <returns>false when encryption was asked for but could not be set up: refuse to listen rather than open unencrypted</returns>
        public static bool ApplyServer(UnityTransport utp)
        {
            Encrypted = false;
            if (utp == null) return true;

            utp.UseEncryption = false;
            string cert = ProfileArgs.Get("--dtls-cert");
            string key = ProfileArgs.Get("--dtls-key");
            // With neither path given the server runs unencrypted and still returns true, warning
            // only in batch mode.
            if (string.IsNullOrEmpty(cert) && string.IsNullOrEmpty(key))
            {
                if (Application.isBatchMode)
                    Debug.LogWarning("[SeeFight3D] Security: game traffic NOT encrypted (no --dtls-cert / --dtls-key): local / test server only");
                return true;
            }
            // If just one of the two paths is given, File.ReadAllText on the null or empty one
            // throws into the catch, so a half configuration refuses to start instead of falling
            // back to clear traffic.
            try
            {
                string pemCert = File.ReadAllText(cert);
                string pemKey = File.ReadAllText(key);
                // Only a marker check: it rejects a non-PEM or swapped file early, not a key that
                // does not match the certificate.
                if (!pemCert.Contains("BEGIN CERTIFICATE") || !pemKey.Contains("PRIVATE KEY"))
                    throw new InvalidDataException("not PEM");
                utp.SetServerSecrets(pemCert, pemKey);
                utp.UseEncryption = true;
                Encrypted = true;
                Debug.Log("[SeeFight3D] Security: game traffic encrypted (DTLS), certificate sha256=" + PemSha256(pemCert));
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[SeeFight3D] Security: DTLS certificate or key unreadable (" + ex.Message + "): the server will not start unencrypted");
                return false;
            }
        }

        public static void ApplyClient(UnityTransport utp, string address)
        {
            Encrypted = false;
            if (utp == null) return;
            utp.UseEncryption = false;

            string pem = null;
            string commonName = DefaultCommonName;

            // --sea-cert wins over the realm and is used with the default common name; an absent
            // file falls through to the realm.
            string certPath = ProfileArgs.Get("--sea-cert");
            if (!string.IsNullOrEmpty(certPath) && File.Exists(certPath)) pem = File.ReadAllText(certPath);

            Realm r = RealmCatalog.Selected;
            // The realm's pin applies only when its host equals the address being dialled,
            // ignoring case, so it is never sent to some other server.
            if (pem == null && r != null && !string.IsNullOrEmpty(r.seaCertPem) &&
                string.Equals(r.host, address, StringComparison.OrdinalIgnoreCase))
            {
                pem = r.seaCertPem;
                if (!string.IsNullOrEmpty(r.seaCommonName)) commonName = r.seaCommonName;
            }

            if (string.IsNullOrEmpty(pem)) return; // no pin for this address: talk in clear as before

            // Literal backslash-n sequences become real newlines, so a PEM stored on one escaped
            // line parses.
            utp.SetClientSecrets(commonName, pem.Replace("\\n", "\n"));
            utp.UseEncryption = true;
            Encrypted = true;
            Debug.Log("[SeeFight3D] Security: connecting over DTLS to " + address + " (pinned certificate sha256=" + PemSha256(pem) + ")");
        }

        public static void ApplyHost(UnityTransport utp)
        {
            Encrypted = false;
            if (utp != null) utp.UseEncryption = false;
        }

        public static string PemSha256(string pem)
        {
            try
            {
                pem = pem.Replace("\\n", "\n");
                int begin = pem.IndexOf("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal);
                int end = pem.IndexOf("-----END CERTIFICATE-----", StringComparison.Ordinal);
                if (begin < 0 || end < 0) return "?";
                // 27 is the length of the BEGIN marker; the base64 body up to the END marker is
                // stripped of line breaks and decoded, and its SHA-256 is printed as 64 lowercase
                // hex digits. Only the first certificate is hashed, and any failure such as bad
                // base64 yields "?".
                string b64 = pem.Substring(begin + 27, end - begin - 27).Replace("\n", "").Replace("\r", "").Trim();
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Convert.FromBase64String(b64))).Replace("-", "").ToLowerInvariant();
            }
            catch { return "?"; }
        }
    }
}
