/*
 * Shows a loading screen and brings the game's content up to date before play, then hands control
 * back to the caller. Run makes a component whose Start coroutine first tries the per-platform
 * sets manifest through RunSets. It drops to the single-bundle path in RunSingle when the server
 * publishes no sets for this platform, or when the device holds a bundle but no verified sets.
 * Both paths fetch an RSA-signed manifest and index chunks already on disk by SHA-256. They
 * rebuild changed files on a worker task into a .part file, check the whole-file hash, and only
 * then move the file into place and write its .sha256 marker. Worker tasks and the coroutine share
 * progress through _cDone and _cTotal. A --content-test argument moves the cache into a private
 * folder, writes a result file and a screenshot, and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using SeeFight3D.UI;

namespace SeeFight3D.Net
{
    /// <summary>
    /// Lives on its own GameObject that survives scene loads. Run creates it, and Finish destroys
    /// it after the content is loaded.
    /// </summary>
    public sealed class ContentDownloader : MonoBehaviour
    {
        /// <summary>
        /// Envelope of a signed manifest. Both fields are base64. FetchSigned checks sig against
        /// the decoded manifest bytes before anything is parsed.
        /// </summary>
        [Serializable] sealed class Signed { public string manifest; public string sig; }
        /// <summary>
        /// One file in either manifest. sha256 and size describe the whole file. When chunks is
        /// present, the chunks written in list order must reproduce exactly that file, or the final
        /// hash check rejects the rebuild.
        /// </summary>
        [Serializable] sealed class Entry
        {
            public string platform;
            public string name;    // set entries only
            public string file;
            public string sha256;
            public long size;
            // v3: this exact file split into chunks. Changed chunks are
            // fetched, unchanged ones re-used from the local cache — an
            // upstream asset update re-sends only what actually differs.
            public System.Collections.Generic.List<ChunkRef> chunks;
        }
        /// <summary>
        /// Sets manifest. Only entries whose platform equals PlatformName and whose name is
        /// non-empty are used.
        /// </summary>
        [Serializable] sealed class SetManifest
        {
            public string version;
            public Entry[] sets;
        }
        /// <summary>
        /// A chunk is named only by the lowercase hex hash of its bytes. The same string is the
        /// lookup key in the local index and the last part of its download URL under content/c/.
        /// </summary>
        [Serializable] sealed class ChunkRef { public string sha256; public long size; }
        /// <summary>
        /// Bundle manifest. FetchManifest takes the first entry whose platform matches.
        /// </summary>
        [Serializable] sealed class Manifest
        {
            public string version;
            public Entry[] bundles;
        }
        /// <summary>
        /// Host settings read from a Resources text asset. FetchSigned appends a trailing slash
        /// when it is missing.
        /// </summary>
        [Serializable] sealed class PatchConfig { public string url; }

        /// <summary>
        /// Any platform other than Android reports the Windows name, so manifest entries are
        /// matched by that exact string.
        /// </summary>
        public static string PlatformName =>
            Application.platform == RuntimePlatform.Android ? "Android" : "StandaloneWindows64";

        // --content-test <dir> swaps in a private cache directory under
        // <dir>; the test result and a screenshot are written there too.
        static string TestDir
        {
            get
            {
                // Null when the flag is missing or is the last argument, so a bare --content-test
                // leaves the run in normal mode.
                var a = Environment.GetCommandLineArgs();
                int i = Array.IndexOf(a, "--content-test");
                return (i < 0 || i + 1 >= a.Length) ? null : a[i + 1];
            }
        }
        /// <summary>
        /// The bundle, its marker and the sets folder all sit under this directory, so a test run
        /// never touches the player's normal cache.
        /// </summary>
        static string CacheDir => TestDir == null
            ? Path.Combine(Application.persistentDataPath, "content")
            : Path.Combine(TestDir, "cache");

        /// <summary>
        /// The committed bundle. Its ".part" sibling holds a download or rebuild in progress until
        /// the file is verified.
        /// </summary>
        public static string CachePath => Path.Combine(CacheDir, "content.bundle");
        /// <summary>
        /// Holds the expected hash and is written only after the bundle's bytes have matched it.
        /// </summary>
        static string CacheSha => Path.Combine(CacheDir, "content.sha256");

        // — v4 sets —
        public static string SetsDir => Path.Combine(CacheDir, "sets");
        /// <summary>
        /// Lists set files named content_* that have no extension, in ordinal order. This drops
        /// ".part" and ".sha256" siblings and keeps load order stable across cultures.
        /// </summary>
        public static System.Collections.Generic.List<string> SetFiles(string dir)
        {
            var l = new System.Collections.Generic.List<string>();
            // A null or missing directory gives an empty list instead of throwing.
            if (dir == null || !Directory.Exists(dir)) return l;
            foreach (var f in Directory.GetFiles(dir, "content_*"))
                if (Path.GetExtension(f) == "") l.Add(f);   // sidecars excluded
            l.Sort(StringComparer.Ordinal);
            return l;
        }
        /// <summary>
        /// A set counts as cached only once its marker exists. A file left without a marker by an
        /// interrupted commit is ignored and fetched again.
        /// </summary>
        public static System.Collections.Generic.List<string> CachedSetFiles() =>
            SetFiles(SetsDir).FindAll(f => File.Exists(f + ".sha256"));   // verified only

        /// <summary>
        /// Entry point. done runs at once when no download is needed, otherwise from Finish after
        /// content has been loaded.
        /// </summary>
        public static void Run(Action done)
        {
            // Editor and batch runs need no download; neither does a normal
            // launch that already runs on the local player build's sets.
            if (Application.isEditor || Application.isBatchMode ||
                (TestDir == null && GameContent.Ready && LocalBuild() != null &&
                 GameContent.LoadedFrom == LocalBuild()))
            { done(); return; }
            // A content test starts without the content loaded at boot.
            if (TestDir != null) GameContent.Release();
            // The component's Start coroutine begins on a later frame. DontDestroyOnLoad keeps the
            // screen alive through scene loads meanwhile.
            var go = new GameObject("ContentDownloader");
            DontDestroyOnLoad(go);
            go.AddComponent<ContentDownloader>()._done = done;
        }

        /// <summary>
        /// Called once from Finish, after the GameObject has been queued for destruction.
        /// </summary>
        Action _done;
        /// <summary>
        /// Status texts written by every step and by Retry, so Build must create them before any
        /// coroutine runs.
        /// </summary>
        Text _title, _line;
        Image _bar;
        CanvasGroup _group;

        /// <summary>
        /// Build runs first because RunSets, RunSingle and Retry all write to the screen it
        /// creates.
        /// </summary>
        IEnumerator Start()
        {
            Build();
            // Set through a callback because an iterator method cannot return a value or take out
            // parameters.
            bool handled = false;
            // v4 first: per-platform sets, one (re)assembly per cluster. A
            // server that publishes no sets (or a device on the old scheme)
            // falls through to the v3 bundle path unchanged.
            yield return RunSets(v => handled = v);
            if (handled) yield break;
            yield return RunSingle();
        }

        // v4: sets. Returns through `handled`; false means "not a sets
        // server, carry on with the v3 bundle path".
        IEnumerator RunSets(System.Action<bool> handled)
        {
            // Each pass fetches the manifest again. Every successful branch ends with yield break,
            // and continue is reached only after a Retry pause, so the loop waits rather than ends
            // while nothing usable exists.
            while (true)
            {
                SetManifest man = null; string baseUrl = null, error = null;
                bool missing = false;
                // The callback fills locals, because the result is only known after FetchSigned
                // yields. notFound is true only for an HTTP 404.
                yield return FetchSigned("content2.signed.json", (body, url, err, notFound) =>
                {
                    baseUrl = url;
                    error = err;
                    missing = notFound;
                    if (body != null)
                        try { man = JsonUtility.FromJson<SetManifest>(body); }
                        catch (Exception e) { error = e.Message; }
                });
                if (man == null)
                {
                    // A 404 means the server has no sets manifest. A device with a bundle but no
                    // verified sets is left to the bundle path. Both cases report false so Start
                    // runs RunSingle.
                    if (missing || (CachedSetFiles().Count == 0 && File.Exists(CachePath)))
                    { handled(false); yield break; }                       // no sets, or v3 device
                    // Offline or bad manifest, but verified sets exist: play on them rather than
                    // block. The error text is logged with the reason.
                    if (CachedSetFiles().Count > 0)
                    { LoadSetsNow("cached sets (" + error + ")"); Finish(); handled(true); yield break; }
                    // Nothing usable and no manifest: wait 5 s and fetch again.
                    yield return Retry("Can't reach the harbour office: " + error);
                    continue;
                }

                // Keeps only this platform's named entries. A manifest with a null sets array
                // gives an empty list.
                var mine = new System.Collections.Generic.List<Entry>();
                if (man.sets != null)
                    foreach (var e in man.sets)
                        if (e.platform == PlatformName && !string.IsNullOrEmpty(e.name))
                            mine.Add(e);
                // The server has sets, but none for this platform, so the bundle path decides.
                if (mine.Count == 0) { handled(false); yield break; }      // nothing for this platform
                Directory.CreateDirectory(SetsDir);

                // A set needs work when its file or marker is missing, or the marker text differs
                // from the manifest hash. Only the marker is compared here; the file's bytes are
                // not hashed again.
                var todo = mine.FindAll(e =>
                    !File.Exists(SetPath(e)) || !File.Exists(SetPath(e) + ".sha256") ||
                    File.ReadAllText(SetPath(e) + ".sha256").Trim() != e.sha256);
                // Nothing to fetch. CleanStale still runs, so other platforms' sets and any old
                // bundle are removed even on launches that transfer nothing.
                if (todo.Count == 0)
                {
                    // Everything cached and sealed: no bytes at all. Also the
                    // migration path — v3 files a v4 build won't read go now.
                    CleanStale(mine);
                    LoadSetsNow("cached sets, current");
                    Finish(); handled(true); yield break;
                }

                // The title says "Updating" when any earlier content, verified sets or a bundle,
                // is on the device.
                _title.text = (CachedSetFiles().Count > 0 || File.Exists(CachePath))
                    ? "Updating the fleet" : "Fetching the fleet";
                _line.text = "Comparing with the fleet on this device…";
                // Loaded content is released before any cached file is replaced or deleted below.
                GameContent.Release();

                // NEW bytes only. Every chunk of a changed file is looked up
                // in what is already on disk — bundle cache and the sets just
                // sealed — keyed by its sha256. The whole file is verified
                // after assembly, so a stale index degrades to a download,
                // never a lie.
                var plan = Task.Run(() => IndexLocalChunks());
                while (!plan.IsCompleted) yield return null;
                // When indexing throws, an empty index is used instead, so every chunk is counted
                // as needed and is fetched.
                var idx = plan.IsCompletedSuccessfully ? plan.Result
                    : new System.Collections.Generic.Dictionary<string, (string file, Chunker.Chunk chunk)>();
                // Counts bytes to fetch and bytes to re-use. For example, chunks of 4, 4 and 2 MB
                // where only the first two are on disk give keepBytes 8 MB and need 2 MB. An entry
                // without chunks counts its whole size as needed.
                long need = 0, keepBytes = 0;
                foreach (var e in todo)
                {
                    if (e.chunks == null || e.chunks.Count == 0) { need += e.size; continue; }  // v3 manifest
                    foreach (var ch in e.chunks)
                    {
                        if (idx.ContainsKey(ch.sha256)) keepBytes += ch.size;
                        else need += ch.size;
                    }
                }

                // PLAN FIRST: old data is kept, so the download is the new
                // byte count no matter the bundle size or prior versions.
                // Mobile data threshold guards only that slice.
                if (need > 30L * 1024 * 1024 && Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork && TestDir == null)
                {
                    // Stays null until one of the prompt's buttons sets it. The loop below yields
                    // frames until then. The check above asks only for transfers over 30 MiB
                    // (31,457,280 bytes), only on carrier data and only outside test runs.
                    bool? go = null;
                    AskMobileData(need, v => go = v);
                    while (go == null) yield return null;
                    if (go == false)
                    {
                        _title.text = "Waiting for Wi-Fi";
                        _line.text = "The download starts as soon as this device is on Wi-Fi.";
                        // Polls every 2 s of real time with no timeout. Only a local-area
                        // connection ends the wait.
                        while (Application.internetReachability != NetworkReachability.ReachableViaLocalAreaNetwork)
                            yield return new WaitForSecondsRealtime(2f);
                        _title.text = "Fetching the fleet";
                    }
                }

                // _cTotal is kept at least 1. Kept bytes are copied, not counted, so progress
                // measures only bytes that actually transfer.
                _cDone = 0; _cTotal = Math.Max(1, need);
                float t0 = Time.realtimeSinceStartup;
                bool failed = false;
                foreach (var e in todo)
                {
                    // Each set is written to dst.part first. The committed file is replaced only
                    // after every set in this pass has passed its check.
                    string dst = SetPath(e), tmp = dst + ".part";
                    bool ok = false;
                    // Changed vs cache: rebuild from local + new chunks.
                    if (e.chunks != null && e.chunks.Count > 0)
                    {
                        // The rebuild runs on a worker thread while the coroutine redraws progress
                        // each frame. A faulted task counts as failure.
                        var rb = Task.Run(() => RebuildFromIndex(baseUrl, e, idx, tmp));
                        while (!rb.IsCompleted) { ShowProgress(t0, keepBytes); yield return null; }
                        ok = rb.IsCompletedSuccessfully && rb.Result;
                    }
                    // No chunks in the manifest, or the rebuild failed: whole file.
                    if (!ok)
                    {
                        // Progress continues from bytes already counted, including chunks fetched
                        // by a rebuild that then failed. The bar clamps at full.
                        long before = _cDone;
                        // Whole set files are fetched from baseUrl plus the manifest's file field,
                        // with no "content/" prefix, unlike the bundle URL.
                        using var req = new UnityWebRequest(baseUrl + e.file, "GET");
                        // DownloadHandlerFile streams straight to the .part file;
                        // removeFileOnAbort deletes it when the request is aborted.
                        req.downloadHandler = new DownloadHandlerFile(tmp) { removeFileOnAbort = true };
                        UnityWebRequestAsyncOperation op = null;
                        // watchdog/CI: a bogus host must fail, not wedge
                        try { op = req.SendWebRequest(); } catch (Exception) { op = null; }
                        if (op != null)
                        {
                            while (!op.isDone)
                            {
                                _cDone = before + (long)req.downloadedBytes;
                                ShowProgress(t0, keepBytes);
                                yield return null;
                            }
                            // Both a successful transfer and a matching whole-file hash are
                            // needed. If the request never started, op is null and ok stays false.
                            ok = req.result == UnityWebRequest.Result.Success && Sha256(tmp) == e.sha256;
                        }
                    }
                    // The first failed set stops the loop; verified sets wait as .part files and
                    // nothing is committed until every set in this pass is verified.
                    if (!ok)
                    {
                        // Only the failing set's .part is removed here. The loop below clears any
                        // earlier verified ones.
                        if (File.Exists(tmp)) File.Delete(tmp);
                        failed = true;
                        break;
                    }
                }
                // A failed pass throws away all .part files, even sets already verified in this
                // pass, so old and new clusters are never mixed.
                if (failed)
                {
                    foreach (var e in todo)
                        if (File.Exists(SetPath(e) + ".part")) File.Delete(SetPath(e) + ".part");
                    // Working state (possibly stale-but-consistent) stays intact;
                    // never load a mix of old and new clusters.
                    if (CachedSetFiles().Count > 0)
                    { LoadSetsNow("older cached sets (download failed)"); Finish(); handled(true); yield break; }
                    yield return Retry("Download stopped");
                    continue;
                }
                // Commit in a fixed order: delete, move, then write the marker last. If the app
                // stops before the marker exists, the set is treated as missing on the next run
                // and fetched again.
                foreach (var e in todo)
                {
                    string dst = SetPath(e);
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(dst + ".part", dst);
                    File.WriteAllText(dst + ".sha256", e.sha256);
                }
                // In test mode, one screenshot per run is taken before the screen is torn down.
                if (TestDir != null && !_shot) { _shot = true; yield return Shot(); }
                // Runs after the commit so the sets just written are in the keep list.
                CleanStale(mine);
                LoadSetsNow(string.Format("sets updated: {0:0.0} MB downloaded, {1:0} MB re-used",
                    need / 1048576f, keepBytes / 1048576f));
                Finish();
                handled(true);
                yield break;
            }
        }

        /// <summary>
        /// The set name goes straight into the file name under SetsDir, for example name "ships"
        /// gives content_ships.
        /// </summary>
        static string SetPath(Entry e) => Path.Combine(SetsDir, "content_" + e.name);

        /// <summary>
        /// Example: 50 MB done of 100 MB after 10 s gives a half-full bar, 5.0 MB/s and "under a
        /// minute". Speed and ETA appear only after 0.5 s and above 0.05 MB/s, which also keeps the
        /// ETA division away from zero.
        /// </summary>
        void ShowProgress(float t0, long kept)
        {
            float mb = _cDone / 1048576f, totalMb = Mathf.Max(.1f, _cTotal / 1048576f);
            _bar.fillAmount = Mathf.Clamp01(mb / totalMb);
            float s = Time.realtimeSinceStartup - t0, rate = s > .5f ? mb / s : 0f;
            _line.text = $"{mb:0.0} / {totalMb:0.0} MB" + (kept > 0 ? $"  ·  {kept / 1048576f:0} MB kept" : "")
                + (rate > .05f ? $"  ·  {rate:0.0} MB/s  ·  {Eta((totalMb - mb) / rate)}" : "");
        }

        /// <summary>
        /// Loads every verified set from SetsDir. It returns early when content is already loaded
        /// from that directory, such as a launch where nothing changed.
        /// </summary>
        static void LoadSetsNow(string why)
        {
            UnityEngine.Debug.Log("[SeeFight3D] Content: " + why);
            if (GameContent.Ready && GameContent.LoadedFrom == SetsDir) return;
            GameContent.Release();
            GameContent.LoadSets(SetsDir, CachedSetFiles());
        }

        // After a sealed set update: throw away everything the current build
        // can no longer use (v3 bundle files, sets of other platforms).
        static void CleanStale(System.Collections.Generic.List<Entry> mine)
        {
            var keep = new System.Collections.Generic.HashSet<string>(
                mine.ConvertAll(SetPath));
            foreach (var f in SetFiles(SetsDir))
                if (!keep.Contains(f))
                    try { File.Delete(f); File.Delete(f + ".sha256"); } catch (Exception) { }
            try
            {
                if (File.Exists(CachePath)) File.Delete(CachePath);
                if (File.Exists(CacheSha)) File.Delete(CacheSha);
            }
            catch (Exception) { }
        }

        // Every chunk already on disk (cached bundle + verified v4 set
        // files), by sha256 → (file, chunk). Chunks move between files and
        // update between versions, so this index is rebuilt per run.
        static System.Collections.Generic.Dictionary<string, (string file, Chunker.Chunk chunk)>
            IndexLocalChunks()
        {
            // The first file that holds a hash wins, so verified sets take priority over the
            // bundle, which is added last. Chunk boundaries come from Chunker.Of over each file.
            var idx = new System.Collections.Generic.Dictionary<string, (string, Chunker.Chunk)>();
            var candidates = CachedSetFiles();
            if (File.Exists(CachePath)) candidates.Add(CachePath);
            foreach (var f in candidates)
            {
                try
                {
                    foreach (var ch in Chunker.Of(f, null))
                        if (!idx.ContainsKey(ch.Sha256))
                            idx[ch.Sha256] = (f, ch);
                }
                catch (Exception e)
                {
                    // An unreadable file is logged and skipped. Chunks indexed from it before the
                    // exception stay in the index, and the final hash check covers any bad copy.
                    UnityEngine.Debug.LogWarning("[SeeFight3D] Content: " + f + " unreadable (" + e.Message + ")");
                }
            }
            return idx;
        }

        // Rebuild want from local chunk hits + downloads. Old chunk bytes
        // never need to be loaded fully — only sequential 4 MB reads.
        bool RebuildFromIndex(string baseUrl, Entry want,
            System.Collections.Generic.Dictionary<string, (string file, Chunker.Chunk chunk)> local, string tmp)
        {
            // One open read stream per source file, reused across chunks and closed in finally,
            // even on the early false returns.
            var srcs = new System.Collections.Generic.Dictionary<string, FileStream>();
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                using var w = File.Create(tmp);
                using var sha = SHA256.Create();
                // A local chunk is read whole into this 4 MiB buffer. A larger chunk makes Read
                // throw, and the catch below turns that into false and a whole-file download.
                var buf = new byte[4 * 1024 * 1024];
                foreach (var chunk in want.chunks)
                {
                    if (local.TryGetValue(chunk.sha256, out var src))
                    {
                        FileStream fs;
                        if (!srcs.TryGetValue(src.file, out fs))
                            srcs[src.file] = fs = new FileStream(src.file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
                        // Seeks to the offset recorded at indexing time. If the file changed since
                        // then, the final hash check rejects the result.
                        fs.Position = src.chunk.Offset;
                        int read = 0;
                        while (read < src.chunk.Size)
                        {
                            int n = fs.Read(buf, read, src.chunk.Size - read);
                            if (n <= 0) return false;     // truncated cache
                            read += n;
                        }
                        w.Write(buf, 0, read);
                        continue;
                    }
                    // download this chunk and verify
                    byte[] got = null;
                    // Up to three attempts per missing chunk, with no pause between them. An
                    // exception or a hash mismatch both count as a failed attempt.
                    for (int t = 0; t < 3 && got == null; t++)
                    {
                        try
                        {
                            // Blocking on the task is acceptable here because this method runs on
                            // a worker thread, not the main thread.
                            var b = http.GetByteArrayAsync(baseUrl + "content/c/" + chunk.sha256).GetAwaiter().GetResult();
                            // The hash is compared as lowercase hex, so manifest hashes must be
                            // lowercase to match.
                            var h = BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
                            if (h == chunk.sha256) got = b;
                        }
                        catch (Exception) { }
                    }
                    if (got == null) return false;
                    w.Write(got, 0, got.Length);
                    // Interlocked because the coroutine reads _cDone on the main thread while this
                    // worker writes it.
                    System.Threading.Interlocked.Add(ref _cDone, got.Length);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[SeeFight3D] Content: set rebuild failed (" + e.Message + ")");
                return false;
            }
            finally
            {
                foreach (var fs in srcs.Values) fs.Dispose();
            }
            // The writer is disposed at the end of the try block, so the file is complete before
            // the whole-file hash is taken.
            return Sha256(tmp) == want.sha256;
        }

        // v3: one bundle per platform, patched by chunks or fetched whole.
        IEnumerator RunSingle()
        {
            // The manifest is fetched once before the loop and fetched again only while no entry
            // has been obtained.
            Entry want = null; string baseUrl = null, error = null;
            yield return FetchManifest((e, u, err) => { want = e; baseUrl = u; error = err; });

            while (true)
            {
                if (want == null)
                {
                    yield return Retry("Can't reach the harbour office: " + error);
                    yield return FetchManifest((e, u, err) => { want = e; baseUrl = u; error = err; });
                    continue;
                }

                // Unlike sets, the bundle is hashed again on every launch, so a marker that
                // matches over damaged bytes still triggers a fetch.
                bool cacheOk = File.Exists(CachePath) && File.Exists(CacheSha) &&
                               File.ReadAllText(CacheSha).Trim() == want.sha256 &&
                               Sha256(CachePath) == want.sha256;   // bytes match, not just the marker
                if (cacheOk) { Load(CachePath, "cached " + want.file); Finish(); yield break; }

                _title.text = File.Exists(CachePath) ? "Updating the fleet" : "Fetching the fleet";
                _line.text = "Comparing with the fleet on this device…";
                GameContent.Release();
                // The .part sibling receives either the chunk rebuild or the whole download.
                string dir = Path.GetDirectoryName(CachePath), tmp = CachePath + ".part";

                // v3: with chunks already on this device only the changed bytes are fetched
                Dictionary<string, Chunker.Chunk> local = null;
                if (want.chunks != null && want.chunks.Count > 0)
                {
                    // Indexes only the committed bundle. A null result, from an exception, means
                    // no chunk reuse this pass.
                    var plan = Task.Run(() => PlanChunks(want));
                    while (!plan.IsCompleted) yield return null;
                    local = plan.IsCompletedSuccessfully ? plan.Result : null;
                }
                // need sums the missing chunks. Without a usable index it stays 0 and is replaced
                // by the full size below.
                long need = 0, size = want.size;
                if (local != null)
                    foreach (var c in want.chunks)
                        if (!local.ContainsKey(c.sha256)) need += c.size;
                // With no usable chunk index, the old bundle is deleted before the whole download.
                if (local == null && File.Exists(CachePath)) File.Delete(CachePath);   // no manifest.chunks

                if (need <= 0) need = size;
                // PLAN FIRST: chunk-unchanged slices are kept, so
                // the actual download is NEED BYTES, not the bundle size. The
                // threshold guards only what really transfers: missing chunks.
                if (need > 30L * 1024 * 1024 && Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork && TestDir == null)
                {
                    // Same prompt and Wi-Fi wait as the sets path, shown only when more than 30
                    // MiB would go over carrier data outside test runs.
                    bool? go = null;
                    AskMobileData(need, v => go = v);
                    while (go == null) yield return null;
                    if (go == false)
                    {
                        _title.text = "Waiting for Wi-Fi";
                        _line.text = "The download starts as soon as this device is on Wi-Fi.";
                        while (Application.internetReachability != NetworkReachability.ReachableViaLocalAreaNetwork)
                            yield return new WaitForSecondsRealtime(2f);
                        _title.text = "Fetching the fleet";
                    }
                }
                // progress: heavy work off
                // the main thread so the bar animates; file is fully written first.
                _cDone = 0; _cTotal = Math.Max(1, need);
                // Start time for the speed and ETA shown while assembling or downloading.
                float t0 = Time.realtimeSinceStartup;

                // v3 fast path: assemble the new bundle from cached old chunks +
                // the missing chunks only. Falls back to a whole-bundle download below.
                if (local != null)
                {
                    // The rebuild runs on a worker task. The bar here measures downloaded bytes
                    // against the full bundle size, and the text shows "assembling" until a speed
                    // can be computed.
                    var rb = Task.Run(() => RebuildChunks(baseUrl, want, local, tmp));
                    while (!rb.IsCompleted)
                    {
                        float mb = _cDone / 1048576f, totalMb = Mathf.Max(.1f, size / 1048576f);
                        _bar.fillAmount = Mathf.Clamp01(mb / totalMb);
                        float s = Time.realtimeSinceStartup - t0, rate = s > .5f ? mb / s : 0f;
                        _line.text = $"{mb:0.0} / {totalMb:0.0} MB  ·  {(rate > .05f ? $"{rate:0.0} MB/s  ·  {Eta((totalMb - mb) / rate)}" : "assembling")}";
                        yield return null;
                    }
                    if (rb.IsCompletedSuccessfully && rb.Result)
                    {
                        // Commit order: delete, move, then write the marker, so the marker never
                        // points at bytes that have not been checked.
                        if (File.Exists(CachePath)) File.Delete(CachePath);
                        File.Move(tmp, CachePath);
                        File.WriteAllText(CacheSha, want.sha256);
                        _bar.fillAmount = 1f;
                        // Reports downloaded bytes and the rest as kept. For example, a 200 MB
                        // bundle with need of 12 MB shows 188 MB kept.
                        _line.text = $"{need / 1048576f:0.0} MB updated  ·  {(size - need) / 1048576f:0} MB kept on device";
                        Load(CachePath, string.Format("bundle updated: {0:0.0} MB downloaded, {1:0} MB re-used", need / 1048576f, (size - need) / 1048576f));
                        if (TestDir != null && !_shot) { _shot = true; yield return Shot(); }
                        Finish(); yield break;
                    }
                }
                // Whole-file progress starts from any chunk bytes already counted by a failed
                // rebuild.
                long before = _cDone;
                // The bundle URL adds a "content/" prefix to the manifest's file name.
                using var req = new UnityWebRequest(baseUrl + "content/" + want.file, "GET");
                req.downloadHandler = new DownloadHandlerFile(tmp) { removeFileOnAbort = true };
                UnityWebRequestAsyncOperation op = null;
                // watchdog/CI: a bogus host must fail, not wedge
                try { op = req.SendWebRequest(); } catch (Exception) { op = null; }
                // If the request cannot even start, the loop repeats after the retry pause; `want`
                // is still set, so it goes back into the cache check and the download.
                if (op == null) { yield return Retry("Download stopped"); continue; }
                // Same progress display as the rebuild, driven by the request's downloaded byte
                // count each frame.
                while (!op.isDone)
                {
                    _cDone = before + (long)req.downloadedBytes;
                    float mb = _cDone / 1048576f, totalMb = Mathf.Max(.1f, size / 1048576f);
                    _bar.fillAmount = Mathf.Clamp01(mb / totalMb);
                    float s = Time.realtimeSinceStartup - t0, rate = s > .5f ? mb / s : 0f;
                    _line.text = $"{mb:0.0} / {totalMb:0.0} MB" + (rate > .05f ? $"  ·  {rate:0.0} MB/s  ·  {Eta((totalMb - mb) / rate)}" : "");
                    yield return null;
                }

                // A failed transfer pauses 5 s, then loops back to the cache check with the same
                // entry.
                if (req.result != UnityWebRequest.Result.Success)
                { yield return Retry("Download stopped"); continue; }

                // The whole file is hashed before anything is committed or loaded.
                string hash = Sha256(tmp);
                // A mismatching download is never loaded and leaves the
                // committed cache untouched (it stays as .part); retry.
                if (hash != want.sha256)
                { yield return Retry("File verification failed"); continue; }

                // Commit in the same order as the rebuild path, then load. Content was already
                // released before the download began.
                if (File.Exists(CachePath)) File.Delete(CachePath);
                File.Move(tmp, CachePath);
                File.WriteAllText(CacheSha, want.sha256);
                if (TestDir != null && !_shot) { _shot = true; yield return Shot(); }
                GameContent.LoadFile(CachePath);

                Finish();
                yield break;
            }
        }

        /// <summary>
        /// Returns the player build's sets folder three levels above the data path. It does so only
        /// when a specific marker file sits at that root and the folder has at least one set file;
        /// otherwise it returns null.
        /// </summary>
        public static string LocalBuild()
        {
            string proj = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", ".."));
            string sets = Path.Combine(proj, "Builds", "Content", PlatformName, "sets");
            return File.Exists(Path.Combine(proj, "CLAUDE.md")) && SetFiles(sets).Count > 0 ? sets : null;
        }

        // v3 manifest: the bundle entry for this platform.
        // result(entry, base, error).
        IEnumerator FetchManifest(Action<Entry, string, string> result)
        {
            // Any fetch failure is passed on with the base URL and error text. A manifest with no
            // bundles array throws inside the try and is reported the same way.
            string body = null, url = null, err = null;
            yield return FetchSigned("content.signed.json", (b, u, e, _) => { body = b; url = u; err = e; });
            if (body == null) { result(null, url, err); yield break; }
            try
            {
                var m = JsonUtility.FromJson<Manifest>(body);
                foreach (var e in m.bundles)
                    if (e.platform == PlatformName) { result(e, url, null); yield break; }
                result(null, url, "no content for " + PlatformName);
            }
            catch (Exception e) { result(null, url, e.Message); }
        }

        // Returns the verified manifest JSON inside <name>.signed.json and
        // its harbour URL. result(body, base, error, notFound): notFound
        // means the server is reachable but publishes no such manifest;
        // success is returned only when the RSA check passes (fail closed).
        IEnumerator FetchSigned(string name, Action<string, string, string, bool> result)
        {
            // Both assets are required: one holds JSON with the host URL, the other the RSA public
            // key in XML form.
            var pub = Resources.Load<TextAsset>("Net/patch");
            var key = Resources.Load<TextAsset>("Net/patch_key");
            string url = pub ? JsonUtility.FromJson<PatchConfig>(pub.text)?.url : null;
            // Without a host or key, no request is made and the result is not flagged as notFound,
            // so the sets path does not drop to the bundle path for this reason alone.
            if (string.IsNullOrEmpty(url) || key == null) { result(null, null, "no patch host configured", false); yield break; }
            if (!url.EndsWith("/")) url += "/";
            // the test runner needs a bogus host to exercise the
            // download's fail-path on a dev machine where the real one is reachable
            var ca = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(ca, "--patch-url");
            // A --patch-url argument replaces the configured host, but only after the
            // configuration check above has passed.
            if (i >= 0 && i + 1 < ca.Length) url = ca[i + 1].EndsWith("/") ? ca[i + 1] : ca[i + 1] + "/";
            using var req = UnityWebRequest.Get(url + name);
            // A 10 s timeout so an unreachable host ends in an error rather than a hang.
            req.timeout = 10;
            UnityWebRequestAsyncOperation op;
            try { op = req.SendWebRequest(); } catch (Exception e) { result(null, url, e.Message, false); yield break; }
            yield return op;
            // notFound is true only for HTTP 404. Timeouts and other errors report false.
            if (req.result != UnityWebRequest.Result.Success) { result(null, url, req.error, req.responseCode == 404); yield break; }
            try
            {
                var s = JsonUtility.FromJson<Signed>(req.downloadHandler.text);
                // Verify the EXACT bytes that are then deserialized — the
                // manifest is base64'd in the envelope so no encoder/pretty
                // printer can sit between what was signed and what is read.
                var body = Convert.FromBase64String(s.manifest);
                // The key is parsed from XML, and the signature is checked as PKCS#1 v1.5 over
                // SHA-256. A bad key, bad base64 or bad JSON lands in the catch below.
                using var rsa = RSA.Create();
                rsa.FromXmlString(key.text);
                bool ok = rsa.VerifyData(body, Convert.FromBase64String(s.sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                if (!ok) { result(null, url, name + " signature invalid", false); yield break; }
                // The returned text is the UTF-8 decoding of exactly the bytes that passed the
                // check.
                result(Encoding.UTF8.GetString(body), url, null, false);
            }
            catch (Exception e) { result(null, url, e.Message, false); }
        }

        /// <summary>
        /// Loads one bundle file. It returns early when the same path is already loaded, otherwise
        /// it releases the current content first.
        /// </summary>
        static void Load(string path, string why)
        {
            UnityEngine.Debug.Log("[SeeFight3D] Content: " + why);
            if (GameContent.Ready && GameContent.LoadedFrom == path)
                return;  // already in
            GameContent.Release();
            GameContent.LoadFile(path);
        }

        /// <summary>
        /// Streams the file and returns 64 lowercase hex characters, the same form as manifest
        /// hashes.
        /// </summary>
        static string Sha256(string path)
        {
            using var fs = File.OpenRead(path);
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// A fixed 5 s pause in real time, so a paused time scale does not stop retries. It also
        /// empties the bar before the next attempt.
        /// </summary>
        IEnumerator Retry(string why)
        {
            _title.text = "The fleet is still at anchor";
            _line.text = why + "  ·  retrying in 5 s";
            _bar.fillAmount = 0f;
            yield return new WaitForSecondsRealtime(5f);
        }

        /// <summary>
        /// Waits for the end of the frame so the loading screen is fully drawn. The file name
        /// carries a UTC timestamp.
        /// </summary>
        IEnumerator Shot()
        {
            yield return new WaitForEndOfFrame();
            var t = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(TestDir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_content_download.png"), t.EncodeToPNG());
            Destroy(t);
        }

        /// <summary>
        /// In test mode it writes, for example,
        /// {"ok":true,"from":"C:/game/content/sets","seconds":12.3,"frame":true}, using invariant
        /// culture and forward slashes. The object is still destroyed and done still runs after
        /// Quit is requested.
        /// </summary>
        void Finish()
        {
            if (TestDir != null)
            {
                File.WriteAllText(Path.Combine(TestDir, "content_test.json"),
                    FormattableString.Invariant($"{{\"ok\":{(GameContent.Ready ? "true" : "false")},\"from\":\"{(GameContent.LoadedFrom ?? "").Replace("\\", "/")}\",\"seconds\":{_clock.Elapsed.TotalSeconds:0.0},\"frame\":{(_shot ? "true" : "false")}}}"));
                Application.Quit();
            }
            Destroy(gameObject);
            _done?.Invoke();
        }

        /// <summary>
        /// Starts when the component is constructed, so the reported seconds cover the whole check
        /// and download.
        /// </summary>
        readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Indexes the cached bundle alone. A repeated hash overwrites the earlier entry, and
        /// either copy holds the same bytes. Returns null when the file cannot be read.
        /// </summary>
        static Dictionary<string, Chunker.Chunk> PlanChunks(Entry want)
        {
            try { var d = new Dictionary<string, Chunker.Chunk>(); foreach (var ch in Chunker.Of(CachePath, null)) d[ch.Sha256] = ch; return d; }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[SeeFight3D] Content: cached bundle unreadable (" + e.Message + ")"); return null; }
        }
        /// <summary>
        /// _cDone is written by worker tasks through Interlocked and by the coroutine directly.
        /// _cTotal is set once per pass. _shot limits each run to one screenshot.
        /// </summary>
        long _cDone, _cTotal; bool _shot;
        // Copies cached chunks from the old bundle and fetches only the
        // missing ones. `tmp` is verified against want.sha256 before it is committed.
        bool RebuildChunks(string baseUrl, Entry want, Dictionary<string, Chunker.Chunk> local, string tmp)
        {
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                // A missing or locked old bundle throws here, and the catch turns that into false
                // and a whole-file download.
                using var old = new FileStream(CachePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
                using var w = File.Create(tmp);
                using var sha = SHA256.Create();
                // Same 4 MiB limit per local chunk as in the sets rebuild.
                var buf = new byte[4 * 1024 * 1024];
                foreach (var c in want.chunks)
                {
                    if (local.TryGetValue(c.sha256, out var src))
                    {
                        old.Position = src.Offset;
                        int read = 0;
                        while (read < src.Size)
                        {
                            int n = old.Read(buf, read, src.Size - read);
                            if (n <= 0) return false;     // truncated/corrupt old bundle
                            read += n;
                        }
                        w.Write(buf, 0, read);
                        continue;
                    }
                    // retry with verify: a corrupt chunk must not land in the tmp bundle
                    byte[] got = null;
                    // Up to three attempts per missing chunk, with no delay. Only bytes whose hash
                    // matches are kept.
                    for (int t = 0; t < 3 && got == null; t++)
                        try
                        {
                            var b = http.GetByteArrayAsync(baseUrl + "content/c/" + c.sha256).GetAwaiter().GetResult();
                            var h = BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
                            if (h == c.sha256) got = b;
                        }
                        catch (Exception) { }
                    if (got == null) return false;
                    w.Write(got, 0, got.Length);
                    // Only downloaded bytes advance progress. Copied chunks do not.
                    System.Threading.Interlocked.Add(ref _cDone, got.Length);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[SeeFight3D] Content: chunk rebuild failed (" + e.Message + ")");
                return false;
            }
            // The hash is taken after the writer is disposed, so the file on disk is complete.
            return Sha256(tmp) == want.sha256;
        }

        /// <summary>
        /// Examples: 45 s gives "under a minute", 150 s gives "~3 min" (2.5 rounded up), and 5400 s
        /// gives "~1.5 h".
        /// </summary>
        static string Eta(float s) => s < 60 ? "under a minute"
            : s < 3600 ? $"~{Mathf.CeilToInt(s / 60)} min"
            : $"~{s / 3600:0.0} h";

        /// <summary>
        /// Adds a question box to the loading canvas. Either button destroys the box and reports
        /// its value once through answer.
        /// </summary>
        void AskMobileData(long bytes, Action<bool> answer)
        {
            var box = new GameObject("MobileDataAsk", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            box.transform.SetParent(_line.transform.parent, false);
            box.rectTransform.sizeDelta = new Vector2(760, 190);
            box.rectTransform.anchoredPosition = new Vector2(0, -210);
            UiStyle.Window(box, 18f);
            var font = World.Maps.ZoneBanner.HeadingFont();
            var q = World.Maps.ZoneBanner.MakeText(box.transform,
                $"Download {bytes / 1048576f:0} MB over mobile data?", font, 26, new Color(1f, .9f, .7f), new Vector2(0, 45));
            q.rectTransform.sizeDelta = new Vector2(740, 40);
            void btn(string label, float x, bool v)
            {
                var b = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button))
                    .GetComponent<Image>();
                b.transform.SetParent(box.transform, false);
                b.rectTransform.sizeDelta = new Vector2(300, 64);
                b.rectTransform.anchoredPosition = new Vector2(x, -40);
                UI.HudArt.Get("ledger_button", 56f);
                UiStyle.Button(b, UiStyle.Kind.Primary, 12f);
                World.Maps.ZoneBanner.MakeText(b.transform, label, font, 24, new Color(1f, .86f, .5f), Vector2.zero)
                    .rectTransform.sizeDelta = new Vector2(300, 64);
                // The value is captured per button, so "Download now" answers true and "Wait for
                // Wi-Fi" answers false.
                b.GetComponent<Button>().onClick.AddListener(() => { Destroy(box.gameObject); answer(v); });
            }
            btn("Download now", -165, true);
            btn("Wait for Wi-Fi", 165, false);
            // the boot GUI has no EventSystem wired
            if (UnityEngine.EventSystems.EventSystem.current == null)
                new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem),
                    typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule)).transform.SetParent(transform, false);
            // Without a raycaster on the canvas the buttons would not receive clicks.
            if (_line.canvas.GetComponent<GraphicRaycaster>() == null) _line.canvas.gameObject.AddComponent<GraphicRaycaster>();
        }

        /// <summary>
        /// Builds the full-screen loading UI under this object, so destroying the component also
        /// removes the screen.
        /// </summary>
        void Build()
        {
            var cgo = new GameObject("ContentCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup));
            cgo.transform.SetParent(transform, false);
            // An overlay at sorting order 400 draws above ordinary scene canvases.
            var c = cgo.GetComponent<Canvas>(); c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 400;
            var s = cgo.GetComponent<CanvasScaler>(); s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; s.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            s.gameObject.AddComponent<SeeFight3D.UI.Settings.UiScaleExempt>();
            // Scales from a 1600x900 layout. Expand keeps the whole layout visible on any aspect
            // ratio.
            s.referenceResolution = new Vector2(1600, 900);
            _group = cgo.GetComponent<CanvasGroup>();

            var bg = new GameObject("Bg", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            bg.transform.SetParent(cgo.transform, false);
            bg.rectTransform.anchorMin = Vector2.zero; bg.rectTransform.anchorMax = Vector2.one; bg.rectTransform.offsetMin = bg.rectTransform.offsetMax = Vector2.zero;
            bg.color = new Color(0.03f, 0.05f, 0.08f, 1f);
            // Menu horizon behind the fetch UI — atmosphere while the
            // fleet is downloading.
            var miniDock = Resources.Load<Texture2D>("Intro/T_Intro_04_horizon");
            // The background art is optional. EnvelopeParent fills the screen while keeping the
            // texture's aspect ratio.
            if (miniDock != null)
            {
                var scene = new GameObject("Art", typeof(RectTransform), typeof(RawImage));
                scene.transform.SetParent(cgo.transform, false);
                var scr = scene.GetComponent<RawImage>();
                scr.texture = miniDock;
                scr.color = new Color(.42f, .42f, .46f, 1f);
                var fitter = scene.AddComponent<AspectRatioFitter>();
                fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                fitter.aspectRatio = (float)miniDock.width / miniDock.height;
            }

            var logoTex = Resources.Load<Texture2D>("Login/T_LoginLogo");
            if (logoTex != null)
            {
                var logo = new GameObject("Logo", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
                logo.transform.SetParent(cgo.transform, false);
                logo.texture = logoTex;
                float lh = 300f;
                // Fixed 300 height with width from the aspect ratio. For example, a 1024x512
                // texture gives a 600x300 logo.
                logo.rectTransform.sizeDelta = new Vector2(lh * logoTex.width / logoTex.height, lh);
                logo.rectTransform.anchoredPosition = new Vector2(0, 260);
            }

            var font = World.Maps.ZoneBanner.HeadingFont();
            _title = World.Maps.ZoneBanner.MakeText(cgo.transform, "Checking the fleet", font, 44, new Color(1f, 0.86f, 0.5f), new Vector2(0, 40));
            _title.rectTransform.sizeDelta = new Vector2(1400, 70);

            // A dark glow band behind the progress plate.
            var band = new GameObject("Band", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            band.transform.SetParent(cgo.transform, false);
            band.rectTransform.sizeDelta = new Vector2(1000, 170); band.rectTransform.anchoredPosition = new Vector2(0, -60);
            band.sprite = UI.HudArt.Legacy("Login/T_LoginGlow", 0);
            // The band is more opaque when its sprite loaded, and fainter as a plain colour block.
            band.color = new Color(0f, 0.02f, 0.04f, band.sprite != null ? 0.85f : 0.55f);

            // Frame around the trough, when its sprite is available.
            var frameSprite = UI.HudArt.Legacy("HudV2/T_HudBarFrame", 24f);
            if (frameSprite != null)
            {
                var frameImg = new GameObject("Frame", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                frameImg.transform.SetParent(cgo.transform, false);
                frameImg.sprite = frameSprite;
                frameImg.type = Image.Type.Sliced;
                frameImg.pixelsPerUnitMultiplier = 32f / 17f;
                frameImg.rectTransform.sizeDelta = new Vector2(740, 34);
                frameImg.rectTransform.anchoredPosition = new Vector2(0, -20);
            }
            var track = new GameObject("Track", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            track.transform.SetParent(cgo.transform, false);
            track.rectTransform.sizeDelta = new Vector2(720, 22); track.rectTransform.anchoredPosition = new Vector2(0, -20);
            track.color = new Color(.12f, .09f, .06f, 1f);
            _bar = new GameObject("Bar", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            _bar.transform.SetParent(track.transform, false);
            _bar.rectTransform.sizeDelta = new Vector2(712, 14);
            // A filled image needs a sprite; a plain white one is tinted gold.
            var white = Texture2D.whiteTexture;
            _bar.sprite = Sprite.Create(white, new Rect(0, 0, white.width, white.height), new Vector2(.5f, .5f));
            // A horizontal filled image, so fillAmount from 0 to 1 alone drives the bar's length.
            _bar.type = Image.Type.Filled; _bar.fillMethod = Image.FillMethod.Horizontal; _bar.fillAmount = 0f;
            _bar.color = new Color(0.95f, 0.75f, 0.32f);
            SeeFight3D.UI.RoundedBar.Apply(track, 999f); SeeFight3D.UI.RoundedBar.Apply(_bar, 999f);

            // The status line under the bar, written by progress, retry and prompt code. The
            // outline keeps it readable over the art.
            _line = World.Maps.ZoneBanner.MakeText(cgo.transform, "", font, 26, new Color(1f, 0.94f, 0.82f), new Vector2(0, -68));
            var lineShadow = _line.gameObject.AddComponent<Outline>();
            lineShadow.effectColor = new Color(0f, 0f, 0f, 0.85f); lineShadow.effectDistance = new Vector2(1.5f, -1.5f);
            _line.rectTransform.sizeDelta = new Vector2(1400, 40);
            var note = World.Maps.ZoneBanner.MakeText(cgo.transform, "Ships, sails and colours are downloaded once and kept on this device.", font, 20, new Color(.78f,.78f,.76f), new Vector2(0, -110));
            note.rectTransform.sizeDelta = new Vector2(1400, 34);
        }
    }
}
