using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace SeaOfMarauders.Launcher
{
    /// <summary>
    /// Brings the game folder in line with the signed manifest of the patch host: the same
    /// protocol the game's own updater reads. Files are built in a stage folder inside the game
    /// folder and moved into place only once every one of them is downloaded and verified.
    /// </summary>
    internal sealed class Patcher
    {
        const string StageName = "_launcher_stage";
        const string CacheName = "_launcher_cache.json";

        readonly string _keyXml;
        readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        public string BaseUrl { get; }
        public string GameDir { get; }
        /// <summary>Status line and progress (0..1, or negative for "busy").</summary>
        public Action<string, double> Report { get; set; } = (s, p) => { };

        string Stage => Path.Combine(GameDir, StageName);

        public Patcher(string url, string gameDir, string keyXml)
        {
            // Names are appended to the base, so it has to end in a slash.
            BaseUrl = url.EndsWith("/") ? url : url + "/";
            GameDir = gameDir;
            _keyXml = keyXml;
        }

        /// <summary>Fetches manifest.signed.json and returns the manifest only when its signature
        /// verifies against the embedded public key.</summary>
        public Manifest FetchManifest()
        {
            Report("Checking for updates…", -1);
            string text;
            try { text = FetchText("manifest.signed.json", 15); }
            catch (Exception e) { throw new PatchException("Could not reach the patch server (" + e.GetBaseException().Message + ")", e); }
            byte[] body, sig;
            try
            {
                var signed = Json.Parse<Signed>(text);
                body = Convert.FromBase64String(signed.Manifest);
                sig = Convert.FromBase64String(signed.Sig);
            }
            catch (Exception e) { throw new PatchException("The patch server sent an unreadable manifest", e); }
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(_keyXml);
                // Only the exact bytes that were signed are parsed.
                if (!rsa.VerifyData(body, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new PatchException("The update's signature is invalid; nothing was changed");
            }
            var man = Json.Parse<Manifest>(Encoding.UTF8.GetString(body));
            if (man.Files == null) man.Files = new List<FileEntry>();
            return man;
        }

        /// <summary>A running process started from the manifest's game exe, or null.</summary>
        public Process RunningGame(Manifest man)
        {
            string exe = Path.GetFullPath(ExePath(man));
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
            {
                // Another user's process cannot be read; it is not this game folder's.
                try { if (string.Equals(Path.GetFullPath(p.MainModule.FileName), exe, StringComparison.OrdinalIgnoreCase)) return p; }
                catch { }
                p.Dispose();
            }
            return null;
        }

        /// <summary>Files that differ from the manifest. A file whose size and write time match the
        /// hash cache is not hashed again, unless this is a repair.</summary>
        public List<FileEntry> Changed(Manifest man, bool repair)
        {
            var cache = LoadCache();
            var changed = new List<FileEntry>();
            for (int i = 0; i < man.Files.Count; i++)
            {
                var f = man.Files[i];
                Report((repair ? "Verifying" : "Checking") + " game files " + (i + 1) + " / " + man.Files.Count, (double)i / man.Files.Count);
                var fi = new FileInfo(Local(f.Path));
                if (!fi.Exists || fi.Length != f.Size) { changed.Add(f); continue; }
                if (repair || !cache.TryGetValue(f.Path, out var c) || c.Size != fi.Length || c.Ticks != fi.LastWriteTimeUtc.Ticks)
                    cache[f.Path] = c = new CacheEntry { Path = f.Path, Sha256 = Sha256(fi.FullName), Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks };
                if (!Same(c.Sha256, f.Sha256)) changed.Add(f);
            }
            SaveCache(cache);
            // A folder that already matches the manifest is at its version; what an interrupted
            // update left in the stage is of no more use.
            if (changed.Count == 0)
            {
                if (Directory.Exists(Stage)) Directory.Delete(Stage, true);
                if (!string.IsNullOrEmpty(man.Version) && LocalVersion() != man.Version) WriteVersion(man);
            }
            return changed;
        }

        /// <summary>Downloads the files into the stage. A file the manifest lists in chunks is
        /// rebuilt from the chunks the installed copy already holds plus the missing ones; every
        /// result is verified whole, and one that does not verify is downloaded whole.</summary>
        public void Download(List<FileEntry> todo)
        {
            if (Directory.Exists(Stage)) Directory.Delete(Stage, true);
            long total = 0, done = 0;
            foreach (var f in todo) total += f.Size;
            try
            {
                foreach (var f in todo)
                {
                    Report("Downloading " + Path.GetFileName(f.Path) + "…", total > 0 ? (double)done / total : 0);
                    string dst = Path.Combine(Stage, f.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    if (f.Chunks == null || f.Chunks.Count == 0 || !File.Exists(Local(f.Path)) || !Rebuild(f, dst))
                        Whole(f, dst);
                    done += f.Size;
                }
            }
            catch
            {
                // Nothing in the game folder was touched: no stage is left to say otherwise.
                try { Directory.Delete(Stage, true); } catch { }
                throw;
            }
        }

        /// <summary>Moves the staged files into the game folder, then records the version.</summary>
        public void Apply(Manifest man, List<FileEntry> todo)
        {
            var cache = LoadCache();
            for (int i = 0; i < todo.Count; i++)
            {
                var f = todo[i];
                Report("Installing " + Path.GetFileName(f.Path) + "…", (double)i / todo.Count);
                string dst = Local(f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                if (File.Exists(dst)) File.Delete(dst);
                File.Move(Path.Combine(Stage, f.Path), dst);
                var fi = new FileInfo(dst);
                cache[f.Path] = new CacheEntry { Path = f.Path, Sha256 = f.Sha256.ToLowerInvariant(), Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks };
            }
            SaveCache(cache);
            WriteVersion(man);
            Directory.Delete(Stage, true);
        }

        public string ExePath(Manifest man)
            => Path.Combine(GameDir, string.IsNullOrEmpty(man?.Exe) ? "SeeFight3D.exe" : man.Exe);

        /// <summary>The version in the game folder's version.json, or null.</summary>
        public string LocalVersion()
        {
            try { return Json.Parse<LocalVersion>(File.ReadAllText(Path.Combine(GameDir, "version.json"))).Version; }
            catch { return null; }
        }

        public string FetchText(string name, int seconds)
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(seconds) })
                return http.GetStringAsync(BaseUrl + name).GetAwaiter().GetResult();
        }

        /// <summary>The bytes of a served file, accepted only when they hash to sha256.</summary>
        internal byte[] Fetch(string name, string sha256)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    var data = _http.GetByteArrayAsync(BaseUrl + name).GetAwaiter().GetResult();
                    using (var sha = SHA256.Create())
                        if (Same(Hex(sha.ComputeHash(data)), sha256)) return data;
                    Log.Write("checksum mismatch on " + name);
                }
                catch (Exception e) { Log.Write("download " + name + ": " + e.GetBaseException().Message); }
            }
            throw new PatchException("Could not download " + name + ". Check the connection and try again.");
        }

        bool Rebuild(FileEntry f, string dst)
        {
            try
            {
                var local = new Dictionary<string, Chunker.Chunk>();
                foreach (var c in Chunker.Of(Local(f.Path))) local[c.Sha256] = c;
                using (var src = File.OpenRead(Local(f.Path)))
                using (var outp = File.Create(dst))
                {
                    foreach (var c in f.Chunks)
                    {
                        byte[] data;
                        if (local.TryGetValue(c.Sha256, out var have))
                        {
                            data = new byte[have.Size];
                            src.Position = have.Offset;
                            for (int got = 0, n; got < data.Length; got += n)
                                if ((n = src.Read(data, got, data.Length - got)) <= 0) return false;
                        }
                        else data = Fetch("files/" + c.Sha256, c.Sha256);
                        outp.Write(data, 0, data.Length);
                    }
                }
                // Matching chunks alone do not prove their order or the total size.
                return Same(Sha256(dst), f.Sha256);
            }
            catch (Exception e)
            {
                Log.Write("rebuilding " + f.Path + " failed (" + e.GetBaseException().Message + "); downloading it whole");
                return false;
            }
        }

        void Whole(FileEntry f, string dst)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using (var net = _http.GetStreamAsync(BaseUrl + "files/" + f.Sha256).GetAwaiter().GetResult())
                    using (var file = File.Create(dst))
                        net.CopyTo(file);
                    if (Same(Sha256(dst), f.Sha256)) return;
                    Log.Write("checksum mismatch on " + f.Path);
                }
                catch (Exception e) { Log.Write("download " + f.Path + ": " + e.GetBaseException().Message); }
            }
            throw new PatchException("Could not download " + f.Path + ". Check the connection and try again.");
        }

        string Local(string path) => Path.Combine(GameDir, path);

        void WriteVersion(Manifest man)
        {
            Directory.CreateDirectory(GameDir);
            File.WriteAllText(Path.Combine(GameDir, "version.json"), Json.Write(new LocalVersion { Version = man.Version }));
        }

        Dictionary<string, CacheEntry> LoadCache()
        {
            var d = new Dictionary<string, CacheEntry>();
            // A missing or unreadable cache only costs a re-hash.
            try { foreach (var c in Json.Parse<HashCache>(File.ReadAllText(Path.Combine(GameDir, CacheName))).Entries) d[c.Path] = c; }
            catch { }
            return d;
        }

        void SaveCache(Dictionary<string, CacheEntry> d)
        {
            try { File.WriteAllText(Path.Combine(GameDir, CacheName), Json.Write(new HashCache { Entries = new List<CacheEntry>(d.Values) })); }
            catch (Exception e) { Log.Write("hash cache not saved: " + e.Message); }
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static string Hex(byte[] hash) => BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();

        internal static string Sha256(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(fs));
        }
    }
}
