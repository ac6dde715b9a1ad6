/*
 * Runs one automated sailing check: it chooses host or join by probing the server's UDP port,
 * clicks the matching front-end button, waits for the local ship in the Ocean scene, orders it
 * forward and measures how far it moved. Run creates a persistent object and starts the Drive
 * coroutine; FromCommandLine calls Run when the --gold-path argument is present. Drive's finally
 * block writes a small JSON result to ResultPath whichever step failed, then destroys the driver
 * object. ServerPort, ServerPortInUse, FindLocalShip and Diagnose are helpers Drive calls along
 * the way.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using SeeFight3D.Net;
using SeeFight3D.Ships;
using SeeFight3D.Tools.Capture;
using SeeFight3D.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeeFight3D.Tools
{
    /// <summary>
    /// Rig-only: host or join, sail, shot,
    /// then write Docs/progress/m1_goldpath/sail_result.json so the caller knows
    /// whether the rig actually sailed instead of inferring from exit codes.
    /// </summary>
    public sealed class GoldPathSailDriver : MonoBehaviour
    {
        /// <summary>
        /// Overwritten by Run before Drive starts; sets how long the ship is left sailing before
        /// its position is read.
        /// </summary>
        private float _sailSeconds = 4f;
        /// <summary>
        /// Starts as "host", is set by Drive, and is written into the result file even when Drive
        /// fails early.
        /// </summary>
        private string _mode = "host";

        public static string ResultPath => Path.Combine(RepoRoot(), "Docs", "progress",
            "m1_goldpath", "sail_result.json");

        // Application.dataPath = Projects/Unity/Assets; otherwise the
        // checkout root is three levels up.
        private static string RepoRoot()
        {
            var twoUp = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
            var root = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", ".."));
            // The folder above Assets wins if it holds the marker file, or if the folder three up
            // lacks it too; only a marker found three up alone selects that deeper root.
            return File.Exists(Path.Combine(twoUp, "CLAUDE.md")) || !File.Exists(Path.Combine(root, "CLAUDE.md"))
                ? twoUp
                : root;
        }

        /// <summary>
        /// Runs once after the first scene loads; skipped in batch mode, when --gold-path is absent
        /// (an exact, case-sensitive match, unlike HasArg), or when a driver already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void FromCommandLine()
        {
            if (Application.isBatchMode) return;
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--gold-path") < 0) return;
            if (FindAnyObjectByType<GoldPathSailDriver>() != null) return;
            Run(5f);
        }

        public static void Run(float sailSeconds = 4f)
        {
            var go = new GameObject("GoldPathSailDriver");
            var driver = go.AddComponent<GoldPathSailDriver>();
            driver._sailSeconds = sailSeconds;
            // The object must survive the FrontEnd and Ocean scene loads, or the coroutine would
            // stop with it.
            DontDestroyOnLoad(go);
            driver.StartCoroutine(driver.Drive());
        }

        private static bool HasArg(string flag)
        {
            // Flags compare ordinal and case-insensitive, so --JOIN-LOCAL also matches.
            foreach (var a in Environment.GetCommandLineArgs())
                if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Port the server uses, resolved from the repo-checkout copy of the config.
        private static int ServerPort()
        {
            try
            {
                // Tries the config beside the project, then the one three levels up; the first
                // "port": digits match wins, e.g. "port": 9000 gives 9000.
                var path = Path.Combine(Application.dataPath, "..", "Server", "config", "local.json");
                if (!File.Exists(path))
                    path = Path.Combine(Application.dataPath, "..", "..", "..", "Server", "config", "local.json");
                if (File.Exists(path))
                {
                    var m = Regex.Match(File.ReadAllText(path), "\"port\"\\s*:\\s*(\\d+)");
                    if (m.Success) return int.Parse(m.Groups[1].Value);
                }
            }
            catch (Exception) { }
            return 7777;
        }

        // Is the dedicated server still holding its UDP port?
        private static bool ServerPortInUse(int port)
        {
            foreach (var address in new[] { IPAddress.Loopback, IPAddress.Any })
            {
                try
                {
                    // Binding a UDP socket to the port and closing it at once is the probe; a bind
                    // failure on loopback or on any address counts as in use.
                    using (new UdpClient(new IPEndPoint(address, port))) { }
                }
                catch (SocketException)
                {
                    return true;
                }
            }
            return false;
        }

        // The local player's ship after a connect: the owned player object, else a
        // ship named PlayerShip, else any owned ship on a pure client.
        private static GameObject FindLocalShip()
        {
            // Three passes in falling preference: an owned, spawned player object with a
            // ShipMotor, then any ShipMotor named PlayerShip..., then on a pure client any owned
            // spawned ship.
            var objs = FindObjectsByType<NetworkObject>(FindObjectsInactive.Exclude);
            foreach (var obj in objs)
            {
                if (obj.IsSpawned && obj.IsPlayerObject && obj.IsOwner && obj.GetComponent<ShipMotor>() != null)
                    return obj.gameObject;
            }
            foreach (var motor in FindObjectsByType<ShipMotor>(FindObjectsInactive.Exclude))
            {
                if (motor.name.StartsWith("PlayerShip"))
                    return motor.gameObject;
            }
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsClient && !nm.IsServer)
            {
                foreach (var obj in objs)
                {
                    if (obj.IsSpawned && obj.IsOwner && obj.GetComponent<ShipMotor>() != null)
                        return obj.gameObject;
                }
            }
            return null;
        }

        private static string Diagnose()
        {
            var sb = new StringBuilder("scene=" + SceneManager.GetActiveScene().name);
            var nm = NetworkManager.Singleton;
            sb.Append(nm == null
                ? " nm=none"
                : $" client={nm.IsClient} server={nm.IsServer} connected={nm.IsConnectedClient} id={nm.LocalClientId}");
            int n = 0;
            foreach (var motor in FindObjectsByType<ShipMotor>(FindObjectsInactive.Include))
            {
                // The check runs before the increment, so at most six ships are listed, inactive
                // ones included.
                if (n++ >= 6) break;
                var no = motor.GetComponentInParent<NetworkObject>();
                sb.Append(" | " + motor.name + $" act={motor.gameObject.activeInHierarchy}" +
                          (no == null ? " no-NO" : $" spawned={no.IsSpawned} owner={no.OwnerClientId} isOwner={no.IsOwner} player={no.IsPlayerObject} sameGO={no.gameObject == motor.gameObject}"));
            }
            // Double quotes become apostrophes because this text is written inside a quoted JSON
            // string in the result file.
            return sb.ToString().Replace("\"", "'");
        }

        private IEnumerator Drive()
        {
            string err = null;
            var start = Vector3.zero;
            var end = Vector3.zero;
            var moved = false;
            // try/finally rather than catch, since yield return is not allowed in a try that has a
            // catch; every yield break still reaches the result write.
            try
            {
                var joinArg = HasArg("--join-local");
                // With --join-local the port probe is skipped and the mode is join.
                var serverUp = joinArg || ServerPortInUse(ServerPort());
                _mode = serverUp ? "join" : "host";
                Debug.Log($"[SeeFight3D] Gold path: {_mode} (join-local arg {joinArg}, server port {ServerPort()} in use {serverUp})");

                // With --join-local the front end is not driven and Drive goes straight to waiting
                // for the Ocean scene.
                if (!joinArg)
                {
                    SceneManager.LoadScene("FrontEnd");
                    // LoadScene completes on the next frame, so two frames pass before the stub is
                    // searched for.
                    yield return null;
                    yield return null;

                    var stub = FindAnyObjectByType<FrontEndStub>();
                    if (stub == null)
                    {
                        err = "FrontEndStub missing";
                        yield break;
                    }

                    var label = serverUp ? "Join Local" : "Set Sail";
                    Button button = null;
                    // Searches once per frame for up to 5 unscaled seconds, matching any active
                    // button whose object name contains the label.
                    for (float seek = 0f; seek < 5f && button == null; seek += Time.unscaledDeltaTime)
                    {
                        foreach (var b in FindObjectsByType<Button>(FindObjectsInactive.Exclude))
                        {
                            if (b.gameObject.name.Contains(label)) { button = b; break; }
                        }
                        if (button == null) yield return null;
                    }
                    if (button == null)
                    {
                        err = label + " button missing";
                        yield break;
                    }
                    button.onClick.Invoke();
                }

                float wait = 0f;
                GameObject ship = null;
                // Up to 45 unscaled seconds for the Ocean scene to be active and a local ship to
                // be found by FindLocalShip.
                while (wait < 45f)
                {
                    yield return null;
                    wait += Time.unscaledDeltaTime;
                    if (SceneManager.GetActiveScene().name == "Ocean")
                    {
                        ship = FindLocalShip();
                        if (ship != null) break;
                    }
                }
                if (ship == null)
                {
                    err = "PlayerShip not spawned (" + _mode + ") " + Diagnose();
                    Debug.LogWarning("[SeeFight3D] Gold path: " + err);
                    yield break;
                }

                start = ship.transform.position;
                var motorComp = ship.GetComponent<ShipMotor>();
                if (motorComp != null)
                    motorComp.SailTo(start + ship.transform.forward * 120f);

                // This hold uses scaled Time.deltaTime, unlike the unscaled waits above.
                for (float held = 0f; held < _sailSeconds; held += Time.deltaTime)
                    yield return null;

                end = ship.transform.position;
                // Movement counts only past 1.5 units: from (0,0,0) to (0,0,2) is 2, so moved is
                // true.
                moved = Vector3.Distance(start, end) > 1.5f;

                // The screenshot label records the outcome: sail_ok or sail_short.
                GameViewCapture.Capture("m1_goldpath", moved ? "sail_ok" : "sail_short", 1920, 1080);
            }
            finally
            {
                var outDir = Path.GetDirectoryName(ResultPath);
                if (!string.IsNullOrEmpty(outDir))
                    Directory.CreateDirectory(outDir);
                // ok is true only with no error and real movement; a null err concatenates as an
                // empty string, and the distance uses invariant culture so the decimal point is
                // always a dot.
                var result = "{" +
                    "\"ok\":" + (err == null && moved ? "true" : "false") +
                    ",\"error\":\"" + err + "\"" +
                    ",\"start\":\"" + start + "\"" +
                    ",\"end\":\"" + end + "\"" +
                    ",\"moved\":" + moved.ToString().ToLowerInvariant() +
                    ",\"distance\":" + Vector3.Distance(start, end).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) +
                    ",\"mode\":\"" + _mode + "\"" +
                    "}";
                // Writing to a temp file first means the result path only ever holds a complete
                // file; the old file is deleted first because File.Move here does not overwrite.
                var tmp = ResultPath + ".tmp";
                File.WriteAllText(tmp, result);
                if (File.Exists(ResultPath)) File.Delete(ResultPath);
                File.Move(tmp, ResultPath);
                // Removes the persistent driver object created by Run once the result is on disk.
                Destroy(gameObject);
            }
        }
    }
}
