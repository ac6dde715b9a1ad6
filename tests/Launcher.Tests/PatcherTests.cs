/*
 * Runs the patcher end to end under xUnit, which builds a fresh instance for each test. Each
 * instance gets its own temp root, 2048-bit RSA key and loopback HTTP server for the root's "site"
 * folder, and the server queues every request line. Publish writes a small game tree under "src",
 * signs it into "site" and clears the queue. Work then drives the patcher through its steps (fetch
 * manifest, check for a running game, diff, download and apply) into the "game" folder. Dispose
 * closes the server and deletes the whole root.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SeaOfMarauders.PatchHost;
using Xunit;

namespace SeaOfMarauders.Launcher.Tests
{
    /// <summary>Each job as MainWindow.Work runs it, against a folder this test publishes, signs
    /// with its own key and serves on 127.0.0.1.</summary>
    public sealed class PatcherTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        readonly RSA _key = RSA.Create(2048);
        readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>();
        readonly HttpListener _http;
        readonly Patcher _patcher;

        string Src => Path.Combine(_root, "src");
        string Game => Path.Combine(_root, "game");

        public PatcherTests()
        {
            // Binding port 0 lets the OS choose a free loopback port. The listener is stopped at
            // once so the patch server can bind that number.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _http = PatchSite.Serve(Path.Combine(_root, "site"), port, _requests.Enqueue);
            // Only the public half of the key reaches the patcher, so it can check Publish's
            // signatures but cannot make them.
            _patcher = new Patcher("http://127.0.0.1:" + port, Game, _key.ToXmlString(false));
        }

        public void Dispose()
        {
            _http.Close();
            _key.Dispose();
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        static byte[] Bytes(int n)
        {
            var b = new byte[n];
            // The fixed seed gives the same bytes for the same length, so republishing identical
            // data really is unchanged unless a test edits it.
            new Random(7).NextBytes(b);
            return b;
        }

        void Publish(string version, byte[] data)
        {
            Directory.CreateDirectory(Path.Combine(Src, "game", "Data"));
            File.WriteAllText(Path.Combine(Src, "game", "SeeFight3D.exe"), "the game");
            File.WriteAllBytes(Path.Combine(Src, "game", "Data", "level0"), data);
            File.WriteAllText(Path.Combine(Src, "game", "version.json"), "{\"version\":\"" + version + "\"}");
            PatchSite.Publish(Src, Path.Combine(_root, "site"), _key);
            // Clearing here leaves only the requests made by the following Work call in the queue.
            _requests.Clear();
        }

        /// <summary>MainWindow.Work's calls, in its order.</summary>
        List<FileEntry> Work(bool repair = false)
        {
            var man = _patcher.FetchManifest();
            Assert.Null(_patcher.RunningGame(man));
            var todo = _patcher.Changed(man, repair);
            // Download and Apply run only when Changed reports files, so Work on an up-to-date
            // install returns an empty list and fetches nothing.
            if (todo.Count > 0)
            {
                _patcher.Download(todo);
                _patcher.Apply(man, todo);
            }
            // After every run the executable must exist and the staging folder must be gone.
            Assert.True(File.Exists(_patcher.ExePath(man)));
            Assert.False(Directory.Exists(Path.Combine(Game, "_launcher_stage")));
            return todo;
        }

        void AssertInstalled(string rel)
            => Assert.Equal(File.ReadAllBytes(Path.Combine(Src, "game", rel)), File.ReadAllBytes(Path.Combine(Game, rel)));

        [Fact]
        public void FreshInstallDownloadsEveryFileAndWritesTheVersion()
        {
            // 3 << 20 is 3,145,728 bytes, so the data file spans more than a megabyte.
            Publish("1.0-1", Bytes(3 << 20));
            Assert.Equal(2, Work().Count);
            AssertInstalled("SeeFight3D.exe");
            AssertInstalled("Data/level0");
            Assert.Equal("1.0-1", _patcher.LocalVersion());
            Assert.Empty(Work());
        }

        [Fact]
        public void UpdateFetchesOnlyTheChangedChunk()
        {
            var data = Bytes(3 << 20);
            Publish("1.0-1", data);
            Work();
            // Flipping a byte 10 from the end alters only the file's tail. The test expects one
            // GET under /files/ whose path is not the whole-file hash.
            data[data.Length - 10] ^= 0xFF;
            Publish("1.0-2", data);
            Assert.Single(Work());
            var fetched = _requests.Where(r => r.StartsWith("GET /files/")).ToList();
            Assert.Single(fetched);
            Assert.DoesNotContain(Patcher.Sha256(Path.Combine(Src, "game", "Data", "level0")), fetched[0]);
            AssertInstalled("Data/level0");
            Assert.Equal("1.0-2", _patcher.LocalVersion());
        }

        [Fact]
        public void RepairRestoresADamagedFile()
        {
            Publish("1.0-1", Bytes(600_000));
            Work();
            string p = Path.Combine(Game, "Data", "level0");
            var when = File.GetLastWriteTimeUtc(p);
            var b = File.ReadAllBytes(p);
            b[0] ^= 1;
            File.WriteAllBytes(p, b);
            // Restoring the old write time leaves size and timestamp unchanged, so the normal pass
            // trusts its cached hash. Only repair: true re-hashes the file and finds the flipped
            // bit.
            File.SetLastWriteTimeUtc(p, when);
            Assert.Empty(Work());   // the hash cache still vouches for it
            Assert.Single(Work(repair: true));
            AssertInstalled("Data/level0");
        }

        [Fact]
        public void BadSignatureIsRefusedAndTouchesNothing()
        {
            Publish("1.0-1", Bytes(1000));
            string path = Path.Combine(_root, "site", "manifest.signed.json");
            var signed = Json.Parse<Signed>(File.ReadAllText(path));
            string body = Encoding.UTF8.GetString(Convert.FromBase64String(signed.Manifest));
            // Editing the base64 body while keeping the old signature must make verification fail.
            // Work throws before the game folder is ever created.
            signed.Manifest = Convert.ToBase64String(Encoding.UTF8.GetBytes(body.Replace("1.0-1", "1.0-9")));
            File.WriteAllText(path, Json.Write(signed));
            Assert.Throws<PatchException>(() => Work());
            Assert.False(Directory.Exists(Game));
        }

        [Fact]
        public void NewsTextIsFetched()
        {
            // news.json sits beside the game tree in src, and the test relies on Publish carrying
            // it onto the site.
            Directory.CreateDirectory(Src);
            File.WriteAllText(Path.Combine(Src, "news.json"), "{\"items\":[{\"date\":\"2026-05-01\",\"title\":\"Storm warning\",\"body\":\"Reef ahead\"}]}");
            Publish("1.0-1", Bytes(10));
            var news = Json.Parse<News>(_patcher.FetchText("news.json", 8));
            Assert.Equal("Storm warning", news.Items[0].Title);
            Assert.Equal("2026-05-01", news.Items[0].Date);
        }

        [Fact]
        public void SelfUpdateIsNeededOnlyForAnotherLauncher()
        {
            // The launcher's own hash in upper case still counts as a match, so the comparison
            // ignores case. A manifest without a launcher entry also means no update, and only a
            // different hash makes Needed true.
            string mine = Patcher.Sha256(SelfUpdate.ExePath);
            Assert.False(SelfUpdate.Needed(new Manifest()));
            Assert.False(SelfUpdate.Needed(new Manifest { Launcher = new LauncherEntry { Sha256 = mine.ToUpperInvariant() } }));
            Assert.True(SelfUpdate.Needed(new Manifest { Launcher = new LauncherEntry { Sha256 = new string('0', 64) } }));
        }
    }
}
