// Stand-in for the publisher's patch host: publishes a folder in the signed patch protocol and serves it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using SeaOfMarauders.Launcher;

namespace SeaOfMarauders.PatchHost
{
    /// <summary>
    /// Publishes a source folder into a site folder:
    ///   game/**           -> manifest.signed.json (files, chunks; exe: game/*.exe) + files/&lt;sha256&gt; (launcher, ClientUpdater)
    ///   launcher/*.exe    -> the manifest's launcher entry
    ///   content/*         -> content2.signed.json (sets) and content.signed.json (bundle), ContentDownloader;
    ///                        without any, one small placeholder set "base"
    ///   android/*.apk     -> android.signed.json (version, file, sha256, code, size) + android/&lt;apk&gt; (AndroidUpdatePrompt)
    ///   news.json         -> news.json (else none: the launcher has its own)
    /// Every manifest is {manifest: base64 of its JSON, sig: RSA PKCS#1 v1.5 SHA-256 over those bytes}.
    /// </summary>
    public static class PatchSite
    {
        static readonly JsonSerializerOptions Opts = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        static readonly string[] Platforms = { "StandaloneWindows64", "Android" };

        public static void Publish(string dir, string site, RSA key)
        {
            if (Directory.Exists(site)) Directory.Delete(site, true);
            string files = Path.Combine(site, "files"), content = Path.Combine(site, "content");
            Directory.CreateDirectory(files);
            Directory.CreateDirectory(content);

            // The game: every file but version.json (the launcher writes that) and launcher leftovers.
            string game = Path.Combine(dir ?? "", "game");
            var entries = new List<object>();
            DateTime newest = DateTime.MinValue;
            if (dir != null && Directory.Exists(game))
                foreach (var p in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(game, p).Replace('\\', '/');
                    if (rel == "version.json" || rel.StartsWith("_")) continue;
                    var fi = new FileInfo(p);
                    if (fi.LastWriteTimeUtc > newest) newest = fi.LastWriteTimeUtc;
                    List<object> chunks = null;
                    if (fi.Length > Chunker.Min)
                    {
                        chunks = new List<object>();
                        using var fs = File.OpenRead(p);
                        foreach (var c in Chunker.Of(p))
                        {
                            var buf = new byte[c.Size];
                            fs.Position = c.Offset;
                            fs.ReadExactly(buf);
                            File.WriteAllBytes(Path.Combine(files, c.Sha256), buf);
                            chunks.Add(new { sha256 = c.Sha256, size = c.Size });
                        }
                    }
                    entries.Add(new { path = rel, sha256 = Store(p, files), size = fi.Length, chunks });
                }
            // The version: game/version.json when the publisher wrote one, else the newest file's
            // time as the stamp after the dash that the game's updater compares; nothing published
            // gives no version field, which every client takes as up to date (the launcher then shows
            // the installed one).
            string vj = Path.Combine(game, "version.json");
            string version = File.Exists(vj) ? JsonDocument.Parse(File.ReadAllText(vj)).RootElement.GetProperty("version").GetString()
                : newest == DateTime.MinValue ? null : "1.0-" + newest.ToString("yyyyMMddHHmm");

            object launcher = null;
            string ldir = Path.Combine(dir ?? "", "launcher");
            if (dir != null && Directory.Exists(ldir))
                foreach (var exe in Directory.GetFiles(ldir, "*.exe"))
                {
                    var fi = new FileInfo(exe);
                    launcher = new { version = fi.LastWriteTimeUtc.ToString("yyyyMMddHHmm"), sha256 = Store(exe, files), size = fi.Length };
                    break;
                }
            // The game's exe: the folder's game/*.exe, else none (the launcher and the game fall back to SeeFight3D.exe).
            string[] exes = dir != null && Directory.Exists(game) ? Directory.GetFiles(game, "*.exe") : new string[0];
            Sign(site, "manifest.signed.json", new
            {
                version, built = version, exe = exes.Length > 0 ? Path.GetFileName(exes[0]) : null, published = DateTime.UtcNow.ToString("o"),
                files = entries, launcher
            }, key);

            // Content: a set per file (extensionless names, as the game's set cache requires).
            string csrc = Path.Combine(dir ?? "", "content");
            var sources = dir != null && Directory.Exists(csrc) ? Directory.GetFiles(csrc) : new string[0];
            if (sources.Length == 0)
            {
                File.WriteAllText(Path.Combine(content, "base"), "placeholder content set of the patch host stand-in: no assets\n");
                sources = new[] { Path.Combine(content, "base") };
            }
            var sets = new List<object>();
            var bundles = new List<object>();
            foreach (var src in sources)
            {
                string name = Path.GetFileName(src), dst = Path.Combine(content, name);
                if (src != dst) File.Copy(src, dst);
                string sha = Sha256(dst);
                long size = new FileInfo(dst).Length;
                foreach (var platform in Platforms)
                {
                    sets.Add(new { platform, name = Path.GetFileNameWithoutExtension(name), file = "content/" + name, sha256 = sha, size });
                    if (src == sources[0]) bundles.Add(new { platform, file = name, sha256 = sha, size });
                }
            }
            Sign(site, "content2.signed.json", new { version, sets }, key);
            Sign(site, "content.signed.json", new { version, bundles }, key);

            // Android: the first android/*.apk, stamped and coded (minutes since 2026-01-01) by its
            // write time as the game reads its own version's stamp.
            string adir = Path.Combine(dir ?? "", "android");
            if (dir != null && Directory.Exists(adir))
                foreach (var apk in Directory.GetFiles(adir, "*.apk"))
                {
                    var fi = new FileInfo(apk);
                    Directory.CreateDirectory(Path.Combine(site, "android"));
                    File.Copy(apk, Path.Combine(site, "android", fi.Name));
                    Sign(site, "android.signed.json", new
                    {
                        version = "1.0-" + fi.LastWriteTimeUtc.ToString("yyyyMMddHHmm"), file = "android/" + fi.Name, sha256 = Sha256(apk),
                        code = (int)(fi.LastWriteTimeUtc - new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMinutes, size = fi.Length
                    }, key);
                    break;
                }

            string news = Path.Combine(dir ?? "", "news.json");
            if (dir != null && File.Exists(news)) File.Copy(news, Path.Combine(site, "news.json"));
        }

        /// <summary>Serves the site folder on 127.0.0.1; log gets one line per request.</summary>
        public static HttpListener Serve(string site, int port, Action<string> log)
        {
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            string root = Path.GetFullPath(site) + Path.DirectorySeparatorChar;
            Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await http.GetContextAsync(); } catch { return; }
                    _ = Task.Run(() =>
                    {
                        string rel = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
                        string path = Path.GetFullPath(Path.Combine(root, rel));
                        bool ok = path.StartsWith(root) && File.Exists(path);
                        log?.Invoke(ctx.Request.HttpMethod + " /" + rel + " " + (ok ? 200 : 404));
                        try
                        {
                            ctx.Response.StatusCode = ok ? 200 : 404;
                            if (ok)
                                using (var f = File.OpenRead(path))
                                {
                                    ctx.Response.ContentLength64 = f.Length;
                                    f.CopyTo(ctx.Response.OutputStream);
                                }
                            ctx.Response.Close();
                        }
                        catch (Exception e) { log?.Invoke("  " + e.Message); }
                    });
                }
            });
            return http;
        }

        static void Sign(string site, string name, object manifest, RSA key)
        {
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(manifest, Opts);
            byte[] sig = key.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            File.WriteAllText(Path.Combine(site, name), JsonSerializer.Serialize(
                new { manifest = Convert.ToBase64String(body), sig = Convert.ToBase64String(sig) }, Opts));
        }

        static string Store(string path, string files)
        {
            string sha = Sha256(path);
            File.Copy(path, Path.Combine(files, sha), true);
            return sha;
        }

        static string Sha256(string path)
        {
            using var fs = File.OpenRead(path);
            return Convert.ToHexStringLower(SHA256.HashData(fs));
        }
    }
}
