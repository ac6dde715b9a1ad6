using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace SeeFight3D.Net
{
    /// <summary>
    /// Checks the patch host for a newer client at every launch, downloads the changed files in the
    /// background, swaps them in after the game exits, and relaunches. The check is offline-quiet
    /// (the game runs if the patch host is down), every file is SHA-256-verified, and the manifest is
    /// verified against an embedded RSA public key. <c>Resources/Net/patch.json</c> carries the base
    /// URL and <c>Resources/Net/patch_key.xml</c> the verification key; remove either to build a
    /// client that never checks.
    /// </summary>
    public sealed class ClientUpdater : MonoBehaviour
    {
        [Serializable] private sealed class PatchConfig { public string url; }
        [Serializable] private sealed class Signed { public string manifest; public string sig; }
        [Serializable] private sealed class Manifest
        {
            public string version;
            public string built;
            public string exe;
            public string published;
            public List<FileEntry> files = new List<FileEntry>();
        }
        [Serializable] private sealed class FileEntry
        {
            public string path; public string sha256; public long size;
            // Content-defined chunks, present only when the manifest was built with them. Used to
            // rebuild this file out of what is already installed plus a few small downloads; when
            // absent the whole file is downloaded.
            public List<ChunkRef> chunks;
        }
        [Serializable] private sealed class ChunkRef { public string sha256; public long size; }
        [Serializable] private sealed class LocalVersion { public string version; }

        private Text _title;
        private Text _detail;
        private Image _fill;
        private volatile float _progress;
        private volatile string _status = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // The editor and batch runs never update.
            if (Application.isEditor || Application.isBatchMode) return;
            // Before the next return: --android-update-test ends in "-test", so its run is Ephemeral.
            AndroidUpdatePrompt.Begin();
            if (UI.Settings.SettingsStore.Ephemeral) return;
            // Any launch argument equal to "--no-update" skips creating the updater for this run.
            foreach (var arg in Environment.GetCommandLineArgs()) if (arg == "--no-update") return;
            var go = new GameObject("ClientUpdater");
            DontDestroyOnLoad(go);
            go.AddComponent<ClientUpdater>();
        }

        /// <summary>Path patches install next to: one level above the data folder.</summary>
        private static string InstallDir => _installDir ??= Path.GetDirectoryName(Application.dataPath);
        private static string _installDir;

        /// <summary>True between confirming a new version and the relaunch (or a failed update).</summary>
        public static bool Busy { get; private set; }

        private IEnumerator Start()
        {
            // Android has no updater of this kind.
            if (Application.platform == RuntimePlatform.Android) yield break;
            var cfg = Resources.Load<TextAsset>("Net/patch");
            var keyAsset = Resources.Load<TextAsset>("Net/patch_key");
            if (cfg == null || keyAsset == null) yield break;
            string baseUrl = JsonUtility.FromJson<PatchConfig>(cfg.text)?.url;
            if (string.IsNullOrEmpty(baseUrl)) yield break;
            // Paths like "manifest.signed.json" and "files/<hash>" are appended directly, so the
            // base must end in a slash.
            baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            // --patch-url overrides the compiled-in address.
            string[] launchArgs = Environment.GetCommandLineArgs();
            int pi = Array.IndexOf(launchArgs, "--patch-url");
            // The override is used only when a value follows the flag; a trailing "--patch-url" is
            // ignored.
            if (pi >= 0 && pi + 1 < launchArgs.Length)
                baseUrl = launchArgs[pi + 1].EndsWith("/") ? launchArgs[pi + 1] : launchArgs[pi + 1] + "/";

            var fetch = Task.Run(() => GetString(baseUrl + "manifest.signed.json", seconds: 6));
            while (!fetch.IsCompleted) yield return null;
            // An empty body is handled the same as an unreachable host: the game keeps running
            // without updating.
            if (fetch.IsFaulted || string.IsNullOrEmpty(fetch.Result))
            {
                Debug.Log("[SeeFight3D] Update check: patch host unreachable, playing on");
                yield break;
            }

            Manifest man;
            try
            {
                var signed = JsonUtility.FromJson<Signed>(fetch.Result);
                // A missing field or bad Base64 throws here and is caught below as a failed check.
                byte[] prevBytes = Convert.FromBase64String(signed.manifest);
                byte[] sig = Convert.FromBase64String(signed.sig);
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(keyAsset.text);
                    // Only the exact bytes that were signed are parsed below, so the manifest JSON
                    // never reaches the parser unverified.
                    if (!rsa.VerifyData(prevBytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        Debug.LogWarning("[SeeFight3D] Update check: manifest signature INVALID, ignored");
                        yield break;
                    }
                    man = JsonUtility.FromJson<Manifest>(Encoding.UTF8.GetString(prevBytes));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SeeFight3D] Update check failed: " + e.Message);
                yield break;
            }

            string local = null;
            try { local = JsonUtility.FromJson<LocalVersion>(
                     File.ReadAllText(Path.Combine(InstallDir, "version.json")))?.version; } catch { }
            // An equal version string or a stamp that is not newer both keep the current install;
            // a missing manifest version never triggers an update.
            if (man == null || string.IsNullOrEmpty(man.version) || man.version == local || !Newer(man.version, local))
            {
                Debug.Log("[SeeFight3D] Update check: up to date (" + local + "; published " +
                          (man != null ? man.version : null) + ")");
                yield break;
            }

            // A newer version is confirmed — only now is there anything worth drawing.
            Busy = true;
            BuildUi();
            _title.text = "Updating Sea of Marauders";
            _status = "New version " + man.version + " — checking files…";
            var diff = Task.Run(() => Changed(man));
            // The label is copied from the volatile status on the main thread, because the worker
            // task must not touch Unity objects.
            while (!diff.IsCompleted) { _detail.text = _status; yield return null; }
            if (diff.IsFaulted) { Fail("Could not read the game files: " + diff.Exception?.GetBaseException().Message); yield break; }
            var todo = diff.Result;
            var dl = Task.Run(() => Download(baseUrl, todo));
            while (!dl.IsCompleted) { _fill.fillAmount = _progress; _detail.text = _status; yield return null; }
            // A false result means Download has already placed a readable reason in the status.
            if (dl.IsFaulted || !dl.Result) { Fail(_status); yield break; }

            _fill.fillAmount = 1f;
            _detail.text = "Installing and restarting…";
            // Unscaled real-time wait, so the final message stays visible even if the game's time
            // scale is zero.
            yield return new WaitForSecondsRealtime(0.6f);
            try { Handover(man); }
            catch (Exception e) { Fail("Could not install the update: " + e.Message); yield break; }

            // The apply script waits for this process; if quitting takes longer than a few seconds
            // the process is ended outright.
            var me = Process.GetCurrentProcess();
            // The background thread ends the process if Quit has not finished within 4 seconds;
            // the script waits up to 15 before stopping it itself.
            new Thread(() =>
            {
                Thread.Sleep(4000);
                try { me.Kill(); } catch { }
            }) { IsBackground = true }.Start();
            Application.Quit();
        }

        private static bool Newer(string remote, string local)
        {
            long stamp(string v)
            {
                // The stamp is the number after the last dash; "1.4-20" gives 20, and a version
                // with no dash or a non-numeric tail gives -1.
                int dash = v == null ? -1 : v.LastIndexOf('-');
                return dash >= 0 && long.TryParse(v.Substring(dash + 1), out long n) ? n : -1L;
            }
            long a = stamp(remote), b = stamp(local);
            // A remote version without a stamp (-1) is never newer than a local version that has
            // one.
            return b < 0 || a > b;   // unknown local version: take the patch once, then we carry it
        }

        private static string GetString(string url, int seconds)
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(seconds) })
                return http.GetStringAsync(url).GetAwaiter().GetResult();
        }

        /// <summary>Files whose content differs from the manifest, by hash. The hashes of files
        /// already verified are remembered next to them so that a routine launch does not re-read
        /// all content to learn that nothing changed.</summary>
        private List<FileEntry> Changed(Manifest man)
        {
            string cachePath = Path.Combine(InstallDir, "_update_cache.json");
            var have = new Dictionary<string, CacheEntry>();
            // A missing or unreadable cache leaves the dictionary empty, and every present,
            // right-sized file is hashed.
            try { foreach (var c in JsonUtility.FromJson<HashCache>(File.ReadAllText(cachePath)).entries) have[c.path] = c; }
            catch { }
            var changed = new List<FileEntry>();
            int idx = 0;
            foreach (var f in man.files)
            {
                idx++;
                _status = $"Checking files {idx} / {man.files.Count}";
                string p = Path.Combine(InstallDir, f.path);
                if (!File.Exists(p)) { changed.Add(f); continue; }
                var fi = new FileInfo(p);
                if (fi.Length != f.size) { changed.Add(f); continue; }
                string hash;
                // A cached hash is trusted only while both size and last write time still match;
                // any change forces a re-hash.
                if (have.TryGetValue(f.path, out var c) && c.size == fi.Length && c.ticks == fi.LastWriteTimeUtc.Ticks)
                    hash = c.sha256;
                else
                {
                    hash = Sha256(p);
                    have[f.path] = new CacheEntry { path = f.path, sha256 = hash, size = fi.Length, ticks = fi.LastWriteTimeUtc.Ticks };
                }
                // Hex case is ignored because Sha256 writes lowercase and the manifest case is not
                // fixed here.
                if (!string.Equals(hash, f.sha256, StringComparison.OrdinalIgnoreCase)) changed.Add(f);
            }
            // The cache is saved even when files differ, so the next launch can reuse these
            // hashes; a failed write only costs a re-hash.
            try { File.WriteAllText(cachePath, JsonUtility.ToJson(new HashCache { entries = new List<CacheEntry>(have.Values) })); } catch { }
            return changed;
        }

        /// <summary>Downloads the changed files into &lt;InstallDir&gt;/_update. When the manifest
        /// lists chunks for a file, the installed copy is chunked locally and each referenced piece
        /// is taken from there, downloading only what the installed file does not already hold.
        /// Every result is hashed exactly, and a file that fails verification falls back to the
        /// plain whole download. The progress bar counts the bytes that will actually be
        /// fetched.</summary>
        private bool Download(string baseUrl, List<FileEntry> todo)
        {
            string stage = Path.Combine(InstallDir, "_update");
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);

            // 1) What each file is made of, and how many bytes are NOT already on disk.
            var chunking = new Dictionary<FileEntry, Dictionary<string, Chunker.Chunk>>();   // file -> what local has
            long needBytes = 0;
            foreach (var f in todo)
            {
                string p = Path.Combine(InstallDir, f.path);
                // A file is compared chunk by chunk only when the manifest lists chunks and an
                // installed copy exists; otherwise its whole size counts toward the bytes needed.
                if (f.chunks != null && f.chunks.Count > 0 && File.Exists(p))
                {
                    try
                    {
                        _status = "Comparing " + Path.GetFileName(f.path) + "…";
                        var local = new Dictionary<string, Chunker.Chunk>();
                        // Chunks with duplicate hashes collapse into one entry, so each distinct
                        // piece is counted and fetched once.
                        foreach (var c in Chunker.Of(p, null)) local[c.Sha256] = c;
                        chunking[f] = local;
                        foreach (var c in f.chunks)
                            if (!local.ContainsKey(c.sha256)) needBytes += c.size;
                        // Skips the whole-size addition below; when chunking throws, control falls
                        // through so the file counts in full.
                        continue;
                    }
                    catch (Exception e) { UnityEngine.Debug.LogWarning("[SeeFight3D] Update: could not compare " + f.path + " (" + e.Message + "); downloading it whole"); }
                }
                needBytes += f.size;
            }

            long totalBytes = 0, reusedBytes = 0;
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                foreach (var f in todo)
                {
                    string dst = Path.Combine(stage, f.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));

                    // Preferred: put the file together from what is installed, fetching only the
                    // chunks not held locally. A file that will not verify is fetched whole.
                    bool ok = false;
                    if (chunking.TryGetValue(f, out var localChunks))
                    {
                        long before = totalBytes;
                        ok = Rebuild(http, baseUrl, f, localChunks, dst, needBytes, ref totalBytes);
                        // Bytes reused are the file size minus what Rebuild downloaded; for a 100
                        // MB file that fetched 3 MB of chunks, 97 MB count as reused.
                        if (ok) { reusedBytes += f.size - (totalBytes - before); continue; }
                        else { totalBytes = before; _status = "Rebuilding " + Path.GetFileName(f.path) + " failed, downloading it whole…"; needBytes += f.size; }
                    }

                    // Each file gets three tries; an exception or a hash mismatch uses one up, and
                    // the file is rewritten from the start each time.
                    for (int attempt = 0; attempt < 3 && !ok; attempt++)
                    {
                        try
                        {
                            using (var resp = http.GetAsync(baseUrl + "files/" + f.sha256, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                            {
                                resp.EnsureSuccessStatusCode();
                                using (var net = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                                using (var file = File.Create(dst))
                                {
                                    var buf = new byte[1 << 16];
                                    int n; long got = 0;
                                    while ((n = net.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        file.Write(buf, 0, n);
                                        got += n;
                                        // With nothing to fetch the bar shows full rather than
                                        // dividing by zero.
                                        _progress = needBytes > 0 ? Mathf.Clamp01((totalBytes + got) / (float)needBytes) : 1f;
                                        _status = $"Downloading {Path.GetFileName(f.path)}  ·  {(totalBytes + got) / 1048576f:0.0} / {needBytes / 1048576f:0.0} MB";
                                    }
                                }
                            }
                            ok = string.Equals(Sha256(dst), f.sha256, StringComparison.OrdinalIgnoreCase);
                            if (!ok) _status = "Checksum mismatch on " + f.path + ", retrying…";
                        }
                        catch (Exception e) { _status = "Download error (" + e.GetType().Name + "), retrying…"; }
                    }
                    if (!ok) { _status = "Update failed: could not download " + f.path + ". Restart the game to try again."; return false; }
                    // After a whole download the full size is added once here; during the stream
                    // only the running local count moved the bar.
                    totalBytes += f.size;
                }
            }
            UnityEngine.Debug.Log($"[SeeFight3D] Update downloaded {totalBytes / 1048576f:0.0} MB ({reusedBytes / 1048576f:0.0} MB reused from the installed files)");
            return true;
        }

        /// <summary>Builds <paramref name="dst"/> from locally installed copies of the chunks the
        /// manifest references, downloading over the wire only the few it lacks. Every byte
        /// downloaded is added to <paramref name="done"/> so progress stays honest. The whole file is
        /// verified before it is handed back; failure returns false and the caller downloads it
        /// whole.</summary>
        private bool Rebuild(HttpClient http, string baseUrl, FileEntry f,
            Dictionary<string, Chunker.Chunk> local, string dst, long total, ref long done)
        {
            try
            {
                using (var src = new FileStream(Path.Combine(InstallDir, f.path), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                using (var outp = File.Create(dst))
                using (var sha = SHA256.Create())
                {
                    var buf = new byte[4 << 20];
                    foreach (var c in f.chunks)
                    {
                        byte[] data;
                        int len;
                        if (local.TryGetValue(c.sha256, out var have))
                        {
                            // Chunks are read into the front of the shared 4 MiB buffer, so a
                            // local chunk larger than that buffer makes Read throw, which the
                            // catch below turns into false and a whole download.
                            src.Position = have.Offset;
                            len = 0;
                            while (len < have.Size)
                            {
                                int n = src.Read(buf, len, have.Size - len);
                                if (n <= 0) return false;
                                len += n;
                            }
                            // The buffer is reused for every local chunk, so it must be written
                            // out before the next chunk is read into it; the write below does that
                            // within the same iteration.
                            data = buf;
                        }
                        else
                        {
                            data = null; len = 0;
                            for (int attempt = 0; attempt < 3 && data == null; attempt++)
                            {
                                try
                                {
                                    var got = http.GetByteArrayAsync(baseUrl + "files/" + c.sha256).GetAwaiter().GetResult();
                                    // A downloaded chunk counts only if its own SHA-256 matches
                                    // the name it was fetched by; a mismatch spends one of the
                                    // three attempts.
                                    if (BitConverter.ToString(sha.ComputeHash(got)).Replace("-", "").ToLowerInvariant() != c.sha256) continue;
                                    data = got; len = got.Length;
                                }
                                catch (Exception) { }
                            }
                            if (data == null) return false;
                            // Only bytes that actually crossed the network are added to the shared
                            // counter, so reused chunks leave the progress bar unchanged.
                            done += len;
                            _progress = total > 0 ? Mathf.Clamp01(done / (float)total) : 1f;
                            _status = $"Downloading {Path.GetFileName(f.path)}  ·  {done / 1048576f:0.0} / {total / 1048576f:0.0} MB";
                        }
                        outp.Write(data, 0, len);
                    }
                }
                // The assembled file is still hashed as a whole, because matching chunk hashes
                // alone do not prove the chunk order or the total size.
                return string.Equals(Sha256(dst), f.sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[SeeFight3D] Update: rebuilding " + f.path + " failed (" + e.Message + ")");
                return false;
            }
        }

        /// <summary>Writes the list of files the new build keeps and a PowerShell script that waits
        /// for this process to exit, moves the staged files into place, removes files the new build
        /// no longer lists, and starts the game again; then starts that script.</summary>
        private void Handover(Manifest man)
        {
            string stage = Path.Combine(InstallDir, "_update");
            Directory.CreateDirectory(stage);

            // What the incoming build keeps; everything else in the existing files is removed so a
            // moved/removed asset does not linger.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Paths are stored with backslashes and compared without case, matching the relative
            // paths the script builds on Windows.
            foreach (var f in man.files) keep.Add(f.path.Replace('/', '\\'));
            File.WriteAllLines(Path.Combine(stage, "_keep.txt"), keep);

            string exe = Path.Combine(InstallDir, string.IsNullOrEmpty(man.exe) ? "SeeFight3D.exe" : man.exe);
            string script = Path.Combine(stage, "_apply.ps1");
            // Quotes in the install path and exe name are doubled so they stay inside the
            // single-quoted PowerShell strings.
            File.WriteAllText(script,
@"$ErrorActionPreference = 'Stop'
$pidToWait = " + Process.GetCurrentProcess().Id + @"
$root = '" + InstallDir.Replace("'", "''") + @"'
$stage = Join-Path $root '_update'
try { Wait-Process -Id $pidToWait -Timeout 15 -ErrorAction SilentlyContinue } catch {}
if (Get-Process -Id $pidToWait -ErrorAction SilentlyContinue) { Stop-Process -Id $pidToWait -Force -ErrorAction SilentlyContinue; Start-Sleep -Seconds 2 }
Start-Sleep -Milliseconds 500
Get-ChildItem -Path $stage -Recurse -File | Where-Object { $_.Name -notlike '_*' } | ForEach-Object {
  $rel = $_.FullName.Substring($stage.Length + 1)
  $dst = Join-Path $root $rel
  New-Item -ItemType Directory -Force -Path (Split-Path $dst) | Out-Null
  for ($i = 0; $i -lt 20; $i++) { try { Move-Item -Force -LiteralPath $_.FullName -Destination $dst; break } catch { Start-Sleep -Milliseconds 500 } }
}
$keep = Get-Content (Join-Path $stage '_keep.txt')
foreach ($dir in @('SeeFight3D_Data','MonoBleedingEdge','D3D12')) {
  $d = Join-Path $root $dir
  if (Test-Path $d) {
    Get-ChildItem -Path $d -Recurse -File | ForEach-Object {
      $rel = $_.FullName.Substring($root.Length + 1)
      if ($keep -notcontains $rel) { Remove-Item -Force -LiteralPath $_.FullName }
    }
  }
}
Remove-Item -Recurse -Force $stage
Start-Process -FilePath '" + exe.Replace("'", "''") + @"' -WorkingDirectory $root
");
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The script is started before Quit so it is already waiting on this process id when
            // the game exits.
            Process.Start(psi);
            Debug.Log("[SeeFight3D] Update " + man.version + ": files staged, restarting");
        }

        private static string Sha256(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private void BuildUi()
        {
            var canvasGo = new GameObject("UpdaterCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(base.transform, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 2000 draws the overlay above the game's other canvases, and the dim
            // layer catches clicks behind it.
            canvas.sortingOrder = 2000;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            scaler.gameObject.AddComponent<UI.Settings.UiScaleExempt>();
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            var dim = UI.HudArt.Img(canvasGo.transform, "Dim", null, new Color(0f, 0f, 0f, 0.7f), Vector2.zero);
            dim.raycastTarget = true;
            var dimRect = dim.rectTransform;
            dimRect.anchorMin = Vector2.zero;
            dimRect.anchorMax = Vector2.one;
            dimRect.offsetMin = dimRect.offsetMax = Vector2.zero;

            var panel = UI.HudArt.Img(canvasGo.transform, "Panel", UI.HudArt.Get("menu_window", 40f), Color.white, new Vector2(760f, 260f));
            UI.UiStyle.Window(panel, 22f);

            var art = Resources.Load<UI.Login.LoginArtConfig>("Login/LoginArtConfig");
            Font heading = art != null && art.headingFont != null ? art.headingFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Font body = art != null && art.bodyFont != null ? art.bodyFont : heading;

            _title = UI.HudArt.Txt(panel.rectTransform, "", heading, 32, new Color(1f, 0.91f, 0.63f), TextAnchor.MiddleCenter, new Vector2(700f, 50f));
            _title.rectTransform.anchoredPosition = new Vector2(0f, 70f);
            _detail = UI.HudArt.Txt(panel.rectTransform, "", body, 20, new Color(0.9f, 0.86f, 0.76f), TextAnchor.MiddleCenter, new Vector2(700f, 40f));
            _detail.rectTransform.anchoredPosition = new Vector2(0f, 10f);

            var track = UI.HudArt.Img(panel.rectTransform, "Track", UI.HudArt.Get("set_slider_track", 0f), Color.white, new Vector2(620f, 22f));
            track.rectTransform.anchoredPosition = new Vector2(0f, -50f);
            _fill = UI.HudArt.Img(track.rectTransform, "Fill", null, new Color(0.95f, 0.75f, 0.3f), new Vector2(600f, 10f));
            _fill.type = Image.Type.Filled;
            _fill.fillMethod = Image.FillMethod.Horizontal;
            _fill.fillAmount = 0f;
            // A plain white sprite gives the Filled image something to fill, since Filled type
            // works by cropping a sprite.
            _fill.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            UI.RoundedBar.Apply(track, 999f);
            UI.RoundedBar.Apply(_fill, 999f);
        }

        private void Fail(string msg)
        {
            // Clearing Busy lets the rest of the game carry on; the panel stays six seconds so the
            // message can be read.
            Busy = false;
            Debug.LogWarning("[SeeFight3D] Update: " + msg);
            if (_title != null)
            {
                _title.text = "Update not installed";
                _detail.text = msg + "  ·  You can keep playing.";
            }
            UnityEngine.Object.Destroy(base.gameObject, 6f);
        }

        // working copy cache, persisted in the install folder
        [Serializable] private sealed class HashCache { public List<CacheEntry> entries = new List<CacheEntry>(); }
        [Serializable] private sealed class CacheEntry { public string path; public string sha256; public long size; public long ticks; }

    }
}
