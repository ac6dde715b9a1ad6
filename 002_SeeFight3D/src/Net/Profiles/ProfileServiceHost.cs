/*
 * Runs the profile service as a role of this process. Before the first scene loads, Init checks
 * the command line and, if the service flag is present, creates a persistent object carrying this
 * component. Start resolves data directory, port and secret, picks a storage backend via
 * CreateStore, and starts the service; it quits with exit code 2 when no store can be made or
 * startup throws. OnApplicationQuit stops the service if one was created.
 */
using System;
using System.IO;
using SeeFight3D.Net.Security;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// Hosts the profile service when the process is started with
    /// <c>--profile-service</c>; the service stops with the process.
    /// </summary>
    public sealed class ProfileServiceHost : MonoBehaviour
    {
        ProfileService _svc;

        public static bool Active { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            if (!ProfileArgs.Has("--profile-service")) return;
            Active = true;
            var go = new GameObject("ProfileService");
            DontDestroyOnLoad(go);
            go.AddComponent<ProfileServiceHost>();
        }

        void Start()
        {
            // Caps the main loop at 10 frames per second.
            Application.targetFrameRate = 10;
            var store = ProfileArgs.Get("--profile-data");
            if (string.IsNullOrEmpty(store))
                store = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Server", "data"));
            // A missing or non-numeric --profile-port falls back to ProfileClient.DefaultPort.
            var port = int.TryParse(ProfileArgs.Get("--profile-port"), out var pp) ? pp : ProfileClient.DefaultPort;
            var secret = ProfileArgs.ReadSecret();
            // A missing secret is only logged; the service still starts.
            if (string.IsNullOrEmpty(secret))
                Debug.LogError("[SeeFight3D] Profile service has no server secret: map servers will be refused.");

            var profileStore = CreateStore(store);
            if (profileStore == null)
            {
                Application.Quit(2);                       // named reason already logged
                return;
            }
            _svc = new ProfileService(store, port, secret, profileStore);
            try
            {
                _svc.Start();
            }
            catch (Exception e)
            {
                Debug.LogError($"[SeeFight3D] Profile service failed to start: {e.Message}");
                Application.Quit(2);
            }
        }

        void OnApplicationQuit() => _svc?.Stop();

        /// <summary>
        /// The storage backend: files, unless MongoDB is asked for (by
        /// <c>--profile-store mongo</c> or a configured URI), which this build
        /// cannot provide.
        /// </summary>
        static IProfileStore CreateStore(string dir)
        {
            var kind = ProfileArgs.Get("--profile-store");
            // The config is looked for beside the data folder: data at .../Server/data gives
            // .../Server/config/mongo.local.json.
            var cfgPath = Path.Combine(Directory.GetParent(Path.GetFullPath(dir))?.FullName ?? dir,
                                       "config", "mongo.local.json");
            var cfg = File.Exists(cfgPath)
                ? JsonUtility.FromJson<MongoConfig>(File.ReadAllText(cfgPath))
                : null;
            // Command-line values take precedence over the config file's.
            var uri = ProfileArgs.Get("--mongo-uri") ?? cfg?.uri;
            var db = ProfileArgs.Get("--mongo-db") ?? cfg?.database;
            // Mongo is chosen by an explicit "mongo", or by any URI when no store kind is given;
            // any other kind uses files even with a URI set.
            if (kind == "mongo" || (kind == null && !string.IsNullOrEmpty(uri)))
            {
                Debug.LogError("[SeeFight3D] Profile service: MongoDB storage needs a server build");
                return null;
            }
            return new FileProfileStore(dir);
        }

        [Serializable] sealed class MongoConfig { public string uri; public string database; }
    }
}
