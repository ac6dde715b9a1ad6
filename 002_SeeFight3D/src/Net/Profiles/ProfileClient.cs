using System;
using System.Net.Security;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    // Blocking client, called from background tasks (never from the game loop). One TCP connection per request.
    // The host/port and shared secret default to the local-dev values; override with the launcher arguments
    //   --profile <host:port>   (falls back to --profile-port for the port alone)   and   --profile-secret-file <path>
    public static class ProfileClient
    {
        public const int DefaultPort = 7800;
        public static string Host
        {
            get
            {
                var override_ = ProfileArgs.Get("--profile");
                if (!string.IsNullOrEmpty(override_))
                {
                    var sep = override_.LastIndexOf(':');
                    // A value with no colon, or one starting with it, is taken whole as the host.
                    return sep <= 0 ? override_ : override_.Substring(0, sep);
                }
                // In-game builds follow the realm they are pointed at;
                // batch/server mode keeps the loopback default.
                if (!Application.isBatchMode)
                {
                    var realm = RealmCatalog.Selected?.host;
                    if (!string.IsNullOrEmpty(realm)) return realm;
                }
                return "127.0.0.1";
            }
        }
        public static int Port
        {
            get
            {
                var o = ProfileArgs.Get("--profile");
                // Only a port after the last colon that parses as an integer is used; otherwise
                // fall back to --profile-port, then 7800.
                if (!string.IsNullOrEmpty(o) && o.LastIndexOf(':') is int sep && sep > 0
                    && int.TryParse(o.Substring(sep + 1), out var fromHost)) return fromHost;
                return int.TryParse(ProfileArgs.Get("--profile-port"), out var p) ? p : DefaultPort;
            }
        }

        // ---- Off the game loop: requests run on background threads. ----

        public static Task<ProfileResponse> Send(ProfileRequest req, int timeoutMs = 6000)
        {
            var ep = Resolve();
            // The endpoint is resolved on the calling thread, before the background task starts.
            return Task.Run(() => SendTo(ep, req, timeoutMs));
        }

        // Runs on a background task already (e.g. per connection in LoginServer).
        public static ProfileResponse SendBlocking(ProfileRequest req, int timeoutMs = 6000)
        {
            return SendTo(Resolve(), req, timeoutMs);
        }

        // The in-game client prefers the realm catalog's TLS endpoint
        // whenever one is configured with a host and a certificate pin.
        // Command-line overrides and batch mode always use the plaintext
        // endpoint. A TLS endpoint without a pin must not silently skip
        // the pin check: blank `profileCertSha256` means "keep the
        // plaintext default".
        static Endpoint Resolve()
        {
            if (string.IsNullOrEmpty(ProfileArgs.Get("--profile")) && !Application.isBatchMode)
            {
                var realm = RealmCatalog.Selected;
                // The TLS path needs a port, a pin and a host; missing any one keeps the plaintext
                // endpoint.
                if (realm != null && realm.profileTlsPort > 0 && !string.IsNullOrEmpty(realm.profileCertSha256) && !string.IsNullOrEmpty(realm.host))
                    return new Endpoint(realm.host, realm.profileTlsPort, realm.profileCertSha256.Trim().ToLowerInvariant());
            }
            return new Endpoint(Host, Port, null);
        }

        readonly struct Endpoint
        {
            public readonly string Host;
            public readonly int Port;
            public readonly string Pin;
            public Endpoint(string h, int p, string pin) { Host = h; Port = p; Pin = pin; }
        }

        static ProfileResponse SendTo(Endpoint ep, ProfileRequest req, int timeoutMs)
        {
            try
            {
                using var c = new TcpClient();
                // A connect that does not finish within the timeout is reported as offline; the
                // pending connect is abandoned with the disposed client.
                if (!c.ConnectAsync(ep.Host, ep.Port).Wait(timeoutMs) || !c.Connected)
                    return new ProfileResponse { ok = false, error = "The harbour office is closed (profile service offline)." };
                c.ReceiveTimeout = timeoutMs;
                c.SendTimeout = timeoutMs;
                Stream wire = c.GetStream();
                // The TLS endpoint's certificate is checked against the
                // SHA-256 pin from the catalog: the client never trusts
                // "a" certificate.
                SslStream tls = null;
                if (ep.Pin != null)
                {
                    tls = new SslStream(wire, false, (sender, cert, chain, errors) =>
                        cert != null && ProfileService.CertSha256(cert) == ep.Pin);
                    tls.AuthenticateAsClient("seefight3d-profile", null,
                        System.Security.Authentication.SslProtocols.Tls12,
                        checkCertificateRevocation: false);
                    wire = tls;
                }
                // Plaintext requests leave tls null, which the using statement allows.
                using var s = tls;
                // One JSON request per line; the reply is likewise read as a single line.
                var data = Encoding.UTF8.GetBytes(JsonUtility.ToJson(req) + "\n");
                wire.Write(data, 0, data.Length);
                wire.Flush();
                using var reader = new StreamReader(wire, Encoding.UTF8);
                var line = reader.ReadLine();
                if (string.IsNullOrEmpty(line)) return new ProfileResponse { ok = false, error = "No answer from the harbour office." };
                return JsonUtility.FromJson<ProfileResponse>(line) ?? new ProfileResponse { ok = false, error = "Bad answer from the harbour office." };
            }
            catch (Exception e)
            {
                return new ProfileResponse { ok = false, error = "The harbour office is closed (" + e.GetType().Name + ")." };
            }
        }
    }

    public static class ProfileArgs
    {
        [Serializable] public sealed class SecretFile { public string secret; }

        public static string Get(string flag)
        {
            var args = Environment.GetCommandLineArgs();
            // The flag's value is the next argument, so a flag in last position counts as absent.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        public static bool Has(string flag)
        {
            foreach (var a in Environment.GetCommandLineArgs())
                if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Reads the shared secret from --profile-secret-file, or from the local
        // server config when none is given. Never logged.
        public static string ReadSecret()
        {
            var path = Get("--profile-secret-file");
            if (string.IsNullOrEmpty(path))
                path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Server", "config", "profile.local.json"));
            try
            {
                if (!File.Exists(path)) return null;
                var file = JsonUtility.FromJson<SecretFile>(File.ReadAllText(path));
                return file?.secret;
            }
            catch { return null; }
        }
    }
}
