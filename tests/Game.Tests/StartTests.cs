/*
 * Starts the game DLL as child processes. The class fixture Sea starts a profile service and a
 * dedicated map server once, and every test shares them. Game wraps one process and gathers its
 * stdout and stderr into one locked list of lines. WaitFor, Screen and WaitListed all poll that
 * list, or the service, through Until. Tests reach the service with one JSON line per TCP
 * connection, and reach the client by writing script commands to its stdin. The client then prints
 * its UI between marker lines, which Screen cuts out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using SeaOfMarauders.PatchHost;
using Xunit;

namespace Game.Tests
{
    /// <summary>The programs as their users start them: SeeFight3D.dll through the player loop, each a child
    /// process run from the repo root, against one profile service and one dedicated map server.</summary>
    public sealed class StartTests : IClassFixture<StartTests.Sea>
    {
        /// <summary>
        /// Searches upward from the test binaries first, then from this source file's folder; Game
        /// runs every child with this folder as its working directory.
        /// </summary>
        static readonly string Root = FindRoot(AppContext.BaseDirectory) ?? FindRoot(SourceDir());
        readonly Sea _sea;
        public StartTests(Sea sea) => _sea = sea;

        [Fact]
        public void ProfileServiceAnswersRegister()
        {
            // Test order is not fixed, so this waits for the service's startup line before
            // connecting.
            _sea.Service.WaitFor("Profile service on port " + _sea.Port, 60);
            var r = Ask(_sea.Port, "{\"op\":\"register\",\"user\":\"Ann_Bonny\",\"pass\":\"Seaworthy#42\",\"device\":\"d1\"}");
            // The full reply becomes the failure message.
            Assert.True((bool)r["ok"], r.ToJsonString());
            Assert.False(string.IsNullOrEmpty((string)r["token"]));
        }

        [Fact]
        public void MapServerBuildsTheSeaAndReachesTheProfileService()
        {
            // WaitFor searches every line gathered so far, so these four lines only have to
            // appear, not in this order; each gets up to 120 s.
            foreach (var line in new[] { "Boot → Ocean (dedicated server)", "Dedicated server map=emerald ready on 127.0.0.1:7877",
                         "Nav grid built", "Spawned NPC" })
                _sea.Map.WaitFor(line, 120);
            _sea.WaitListed();
        }

        [Fact]
        public void ClientEnlistsSeesTheServerAndSails()
        {
            _sea.WaitListed();
            // Binds port 0 for a moment to get a port that the patch site then serves on.
            int port = FreePort();
            string site = Path.Combine(_sea.Dir, "site");
            using (var key = RSA.Create())
            {
                // Loads the development RSA key from the stubs folder under Root, and Publish
                // writes the site under the fixture's temp folder with it.
                key.FromXmlString(File.ReadAllText(Path.Combine(Root, "stubs", "PatchHost", "dev_key.xml")));
                PatchSite.Publish(null, site, key);
            }
            // The using declaration keeps the patch server running until the test method ends.
            using var patch = PatchSite.Serve(site, port, null);
            // The map server's port offset: Set Sail joins it.
            using var c = new Game(_sea.Dir, "client", "--dev-realms", "--profile", "127.0.0.1:" + _sea.Port,
                "--profile-secret-file", _sea.Secret, "--port-offset", "100", "--patch-url", "http://127.0.0.1:" + port + "/", "--script", "-");
            // Space is sent before every screen request until the sign-in screen with the Enlist
            // button shows.
            c.Screen(s => s.Contains("Sign in to take the helm") && s.Contains("[Enlist]"), 90, "key Space");
            // Each command goes to the client's stdin on its own line.
            c.Send("click Enlist", "type Captain Mary_Read", "type Password Seaworthy#42", "type Confirm Seaworthy#42", "key Enter");
            // The dev realm (port offset 100) is the one the map server runs as.
            c.Screen(s => s.Contains("Welcome aboard, Mary_Read") && s.Contains("0/64 aboard"), 60);
            c.Send("click Set Sail");
            _sea.Map.WaitFor("Spawned PlayerShip_Elite_Mary_Read for client 1", 120);
            // Knots gives -1 when the status line is missing, so this needs the HUD present and
            // showing a speed of zero.
            c.Screen(s => Knots(s) == 0, 60);
            // The order goes to the server as a ServerRpc; the speed shown is the server's ship's.
            c.Send("click @1300,300");
            c.Screen(s => Knots(s) > 0, 30);
        }

        /// <summary>The HUD's status line "NAME · The Elite · 1-1 Emerald Reach · PvE · 15 AW · 23 kn · 081°"; -1 without it.</summary>
        static int Knots(string screen)
        {
            // The lazy .*? skips the fields between the region name and the speed, and group 1
            // takes the digits before " kn"; for "… · PvE · 15 AW · 23 kn · 081°" it yields 23.
            var m = Regex.Match(screen, @"Mary_Read\s+·\s+The Elite\s+·\s+1-1\s+Emerald Reach\s+·.*?·\s+(\d+) kn\s+·\s+\d+°");
            return m.Success ? int.Parse(m.Groups[1].Value) : -1;
        }

        /// <summary>
        /// Opens one connection per request with 5 s timeouts, writes the JSON plus a newline, and
        /// parses the first reply line; if no line comes back, parsing fails with an exception,
        /// which WaitListed catches.
        /// </summary>
        static JsonNode Ask(int port, string json)
        {
            using var tcp = new TcpClient { ReceiveTimeout = 5000, SendTimeout = 5000 };
            tcp.Connect(IPAddress.Loopback, port);
            var stream = tcp.GetStream();
            stream.Write(Encoding.UTF8.GetBytes(json + "\n"));
            return JsonNode.Parse(new StreamReader(stream).ReadLine());
        }

        static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is read back before the listener stops.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// CallerFilePath fills in this source file's compile-time path.
        /// </summary>
        static string SourceDir([CallerFilePath] string path = "") => Path.GetDirectoryName(path);

        static string FindRoot(string dir)
        {
            // Stops at the first ancestor holding 002_SeeFight3D/Resources; GetDirectoryName of a
            // root gives null, which ends the loop.
            for (; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(Path.Combine(dir, "002_SeeFight3D", "Resources"))) return dir;
            return null;
        }

        /// <summary>The profile service and a dedicated map server (port offset 100, the dev realm's), in a temp folder.</summary>
        public sealed class Sea : IDisposable
        {
            /// <summary>
            /// Field initialisers run before the constructor body, so Dir and Port are set when the
            /// processes start.
            /// </summary>
            public readonly string Dir = Directory.CreateTempSubdirectory("sf3d-start-").FullName;
            public readonly int Port = FreePort();
            public readonly string Secret;
            public readonly Game Service, Map;
            /// <summary>
            /// Set after the first successful realms check so later callers return at once.
            /// </summary>
            bool _listed;

            public Sea()
            {
                Secret = Path.Combine(Dir, "secret.json");
                // The service, the map server and the client all read this same file through
                // --profile-secret-file.
                File.WriteAllText(Secret, "{\"secret\":\"start-tests-secret\"}");
                try
                {
                    Service = new Game(Dir, "service", "-batchmode", "--profile-service", "--profile-data", Path.Combine(Dir, "service", "data"),
                        "--profile-port", Port.ToString(), "--profile-secret-file", Secret);
                    // Offset 100 matches the dev realm the client chooses with --dev-realms.
                    Map = new Game(Dir, "map", "-batchmode", "--dev-cheats", "--profile", "127.0.0.1:" + Port,
                        "--profile-secret-file", Secret, "--port-offset", "100");
                }
                catch { Dispose(); throw; }
            }

            /// <summary>Waits until the service's realms reply lists the map server (its heartbeat got through).</summary>
            public void WaitListed()
            {
                // Success is cached for the fixture's lifetime.
                if (_listed) return;
                // Polling through the map's Until makes a map exit end the wait early and puts the
                // map's output in the error; the probe returns "" on a match and null to keep
                // polling.
                Map.Until(() =>
                {
                    try
                    {
                        // The realms reply lists servers; the match needs map "emerald" on port
                        // 7877, the address the map server prints.
                        var servers = Ask(Port, "{\"op\":\"realms\"}")["servers"]?.AsArray();
                        return servers != null && servers.Any(s => (string)s["map"] == "emerald" && (int)s["port"] == 7877) ? "" : null;
                    }
                    catch (Exception) { return null; }
                }, 120, "the map server in the realms reply");
                _listed = true;
            }

            public void Dispose()
            {
                // The null checks matter when the constructor failed partway and called Dispose.
                Map?.Dispose();
                Service?.Dispose();
                // Deleting the folder is best effort; an error is ignored.
                try { Directory.Delete(Dir, true); } catch (Exception) { }
            }
        }

        /// <summary>One run of the game: <c>dotnet SeeFight3D.dll ARGS</c> with its own persistent data folder;
        /// stdout and stderr are gathered line by line; with <c>--script -</c> commands go to its stdin.</summary>
        public sealed class Game : IDisposable
        {
            readonly Process _p;
            readonly List<string> _lines = new List<string>();

            public Game(string dir, string name, params string[] args)
            {
                // Each process gets its own folder under the fixture's temp folder, passed on as
                // its persistent data path.
                var home = Directory.CreateDirectory(Path.Combine(dir, name)).FullName;
                // DOTNET_HOST_PATH is used when it is set; otherwise dotnet is looked up on the
                // PATH.
                var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                {
                    WorkingDirectory = Root, UseShellExecute = false, RedirectStandardInput = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SeeFight3D.dll"));
                foreach (var a in args) psi.ArgumentList.Add(a);
                psi.Environment["UNITY_PERSISTENT_DATA_PATH"] = home;
                _p = new Process { StartInfo = psi };
                // These handlers run on other threads while Until reads the list, hence the lock;
                // null Data marks the end of a stream and is dropped.
                _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
                _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
                _p.Start();
                // AutoFlush sends each command to the child as soon as it is written.
                _p.StandardInput.AutoFlush = true;
                _p.BeginOutputReadLine();
                _p.BeginErrorReadLine();
            }

            public void Send(params string[] commands)
            {
                foreach (var c in commands) _p.StandardInput.WriteLine(c);
            }

            /// <summary>Polls probe until it gives non-null; fails with the output's tail on timeout or exit.</summary>
            public T Until<T>(Func<T> probe, double seconds, string what) where T : class
            {
                var sw = Stopwatch.StartNew();
                while (true)
                {
                    var r = probe();
                    if (r != null) return r;
                    // The probe runs before the exit check, so a line printed just before the
                    // process ends still counts; an exit fails the wait at once, without waiting
                    // for the timeout.
                    string why = _p.HasExited ? "exited with " + _p.ExitCode : sw.Elapsed.TotalSeconds > seconds ? "timed out" : null;
                    if (why != null)
                    {
                        string tail;
                        // Only the last 80 lines go into the message.
                        lock (_lines) tail = string.Join("\n", _lines.Skip(Math.Max(0, _lines.Count - 80)));
                        throw new Exception($"waiting for {what}: {why} after {sw.Elapsed.TotalSeconds:0} s; output tail:\n{tail}");
                    }
                    Thread.Sleep(250);
                }
            }

            /// <summary>
            /// Find returns the first gathered line containing the text, or null, which keeps Until
            /// polling.
            /// </summary>
            public void WaitFor(string text, double seconds) =>
                Until(() => { lock (_lines) return _lines.Find(l => l.Contains(text)); }, seconds, "\"" + text + "\"");

            /// <summary>Sends <c>screen</c> (after <paramref name="before"/>) once a second until the printed UI text satisfies ok.</summary>
            public string Screen(Func<string, bool> ok, double seconds, string before = null)
            {
                // One stopwatch bounds the whole wait, and each inner wait for a screen gets only
                // what remains, but at least 1 s.
                var sw = Stopwatch.StartNew();
                return Until(() =>
                {
                    if (before != null) Send(before);
                    int from;
                    // Taking the count before sending "screen" means only output printed after
                    // this request is searched, so an older screen is not read again.
                    lock (_lines) from = _lines.Count;
                    Send("screen");
                    var s = Until(() =>
                    {
                        lock (_lines)
                        {
                            int a = _lines.FindIndex(from, l => l == "==== screen ====");
                            // The footer search starts at the header's index, so it finds the
                            // footer of this screen block.
                            int b = a < 0 ? -1 : _lines.FindIndex(a, l => l == "================");
                            return b < 0 ? null : string.Join("\n", _lines.GetRange(a + 1, b - a - 1));
                        }
                    }, Math.Max(1, seconds - sw.Elapsed.TotalSeconds), "a screen");
                    if (ok(s)) return s;
                    // A screen that does not match waits a second, then null makes the outer Until
                    // ask again.
                    Thread.Sleep(1000);
                    return null;
                }, seconds, "the screen to show what the test expects");
            }

            public void Dispose()
            {
                try
                {
                    // Kill(true) ends the whole process tree; errors here are ignored so that
                    // Dispose still releases the handle.
                    if (!_p.HasExited) _p.Kill(true);
                    _p.WaitForExit(10000);
                }
                catch (Exception) { }
                _p.Dispose();
            }
        }
    }
}
