using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Net
{
    /// The game's data, read from asset bundles.
    ///
    /// Prefabs, materials, textures, clips — everything `Load` used to pull out
    /// of Resources — can come from set bundles. Precedence:
    ///
    ///   1. Editor and batch mode: no bundles are loaded at start.
    ///   2. A local build folder, then the cached download sets, then a single
    ///      cached bundle.
    ///   3. Resources: anything no loaded bundle has.
    public static class GameContent
    {
        /// <summary>
        /// Asset names from a bundle come back lower-case, so this prefix is matched in lower case
        /// and stripped to leave the Resources-style name.
        /// </summary>
        public const string Root = "Assets/_Content/";

        /// <summary>
        /// True once any bundle has been added, even if it holds no assets; Release makes it false
        /// again.
        /// </summary>
        public static bool Ready { get { return _bundles.Count > 0; } }

        /// Where the content came from, for the sign-in line. Null = none yet.
        public static string LoadedFrom { get; private set; }

        /// Every address the build produces, mapped back to the name it would
        /// come in as under Resources. The game speaks one language; this is the
        /// interpreter.
        static Dictionary<string, (AssetBundle bundle, string key)> _names;
        static readonly List<AssetBundle> _bundles = new List<AssetBundle>();

        /// Before any scene loads, so the first `Load` from `Awake` or `Start`
        /// already sees the bundles.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Early()
        {
            // Ready also stops a second run from stacking the same bundles twice if content was
            // already loaded.
            if (Application.isEditor || Application.isBatchMode || Ready) return;
            string dir = ContentDownloader.LocalBuild();
            // A local build folder wins outright; the cached sets and the single cached bundle are
            // not looked at.
            if (dir != null) { LoadSets(dir, ContentDownloader.SetFiles(dir)); return; }

            var cached = ContentDownloader.CachedSetFiles();
            if (cached.Count > 0) { LoadSets(ContentDownloader.SetsDir, cached); return; }

            // The last resort is one bundle; if it is absent nothing loads and every Load falls
            // through to Resources.
            if (System.IO.File.Exists(ContentDownloader.CachePath))
                LoadFile(ContentDownloader.CachePath);
        }

        /// A single bundle file.
        public static bool LoadFile(string path)
        {
            // The file path doubles as the source label, so LoadedFrom names the file rather than
            // a folder.
            return LoadSets(path, new List<string> { path });
        }

        /// Every bundle in the list; a later bundle's asset replaces an earlier
        /// one's under the same name.
        public static bool LoadSets(string from, List<string> files)
        {
            int loaded = 0;
            foreach (string path in files)
            {
                var b = AssetBundle.LoadFromFile(path);
                // A bundle that fails is skipped and logged; the rest of the list still loads.
                if (b == null) { Debug.LogWarning("[SeeFight3D] Content bundle failed to load: " + path); continue; }
                Add(b);
                loaded++;
            }
            // On zero loaded bundles LoadedFrom keeps its previous value, and an empty list
            // returns false the same way.
            if (loaded == 0) return false;
            LoadedFrom = from;
            Debug.Log($"[SeeFight3D] Content from {from}: {loaded} bundle(s), {_names.Count} assets");
            return true;
        }

        /// Unloads every bundle. Objects already loaded from them stay.
        public static void Release()
        {
            foreach (var b in _bundles) if (b != null) b.Unload(false);
            _bundles.Clear();
            // Clearing the map makes Load fall through to Resources until a bundle is added again.
            _names = null;
            LoadedFrom = null;
        }

        public static void Add(AssetBundle b)
        {
            _bundles.Add(b);
            if (_names == null) _names = new Dictionary<string, (AssetBundle, string)>();
            foreach (string full in b.GetAllAssetNames())
            {
                // For "assets/_content/ships/brig.prefab" the key becomes "ships/brig"; names
                // outside the root keep their full path minus extension.
                string key = full.StartsWith(Root.ToLowerInvariant())
                    ? full.Substring(Root.Length) : full;
                int dot = key.LastIndexOf('.');
                // dot > 0 keeps a name that starts with a dot whole instead of cutting it to an
                // empty key.
                if (dot > 0) key = key.Substring(0, dot);
                // Same key in a later bundle overwrites the earlier entry, so the last bundle
                // added wins.
                _names[key] = (b, full);
            }
        }

        /// Drops the previously loaded content and uses this bundle alone.
        public static void Use(AssetBundle b) { Release(); Add(b); }

        /// Every read goes through here. A bundle wins; anything not in a
        /// bundle falls straight through to Resources, so a prefab in neither
        /// place is the same null it always was.
        public static T Load<T>(string path) where T : Object
        {
            if (string.IsNullOrEmpty(path)) return null;
            // Keys are stored lower case, so the lookup lowers the path; the Resources fallback
            // still gets the original casing.
            if (_names != null && _names.TryGetValue(path.ToLowerInvariant(), out var hit)
                && hit.bundle != null)
            {
                var asset = hit.bundle.LoadAsset<T>(hit.key);
                // A type mismatch returns null here and the read falls through to Resources rather
                // than failing.
                if (asset != null) return asset;
            }
            return Resources.Load<T>(path);
        }
    }
}
