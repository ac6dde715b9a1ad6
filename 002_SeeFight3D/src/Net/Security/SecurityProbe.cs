using System.Collections;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using SeeFight3D.Net.Profiles;

namespace SeeFight3D.Net.Security
{
    /// <summary>
    /// Self-test for a client started with --security-test &lt;dir&gt;.
    /// Waits for its ship (or, with --expect-fail, for the server to refuse it), then floods logbook requests and
    /// expects the server to disconnect it. The verdict is written to security_result.json in that directory and the game quits.
    /// </summary>
    public sealed class SecurityProbe : MonoBehaviour
    {
        private const float Settle = 3f;

        private string _dir;
        private bool _kicked;
        private string _reason = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Interactive builds only; batch-mode servers never run the probe even with the flag.
            if (Application.isBatchMode || ProfileArgs.Get("--security-test") == null) return;
            if (FindAnyObjectByType<SecurityProbe>() != null) return;
            var go = new GameObject("SecurityProbe");
            DontDestroyOnLoad(go);
            go.AddComponent<SecurityProbe>();
        }

        private IEnumerator Start()
        {
            _dir = ProfileArgs.Get("--security-test");
            Directory.CreateDirectory(_dir);
            bool expectFail = ProfileArgs.Has("--expect-fail");

            GameObject ship = null;
            // Expecting refusal needs a shorter wait; 25 s without a ship counts as refused.
            float limit = expectFail ? 25f : 90f;
            float t = 0f;
            while ((ship = World.Maps.MapRuntime.LocalShip()) == null && t < limit)
            {
                yield return null;
                t += Time.unscaledDeltaTime;
            }

            if (expectFail)
            {
                // --expect-fail: the server must refuse us, so no ship ever spawns
                Write(ship == null, ship == null
                    ? $"no ship within 25 s: the server turned the connection away, as it should"
                    : "a ship arrived: the connection was NOT refused");
                yield break;
            }

            if (ship == null) { Write(false, "no ship within 90 s"); yield break; }

            var nm = NetworkManager.Singleton;
            bool encrypted = NetSecurity.Encrypted;
            // let the connection settle first
            yield return new WaitForSecondsRealtime(Settle);
            // Subscribed only after settling, so a disconnect during spawn is not mistaken for a
            // kick.
            nm.OnClientDisconnectCallback += id => { _kicked = true; _reason = nm.DisconnectReason ?? ""; };

            var p = CaptainProfile.Local;

            // flood: the server should disconnect us within the window
            for (int i = 0; i < 150; i++) p.RequestLogbook("", 1);
            t = 0f;
            while (t < 15f && !_kicked && nm.IsConnectedClient) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
            bool flood = _kicked || !nm.IsConnectedClient;
            // Passing needs both encryption and the kick; an unencrypted connection fails the test
            // even if kicked.
            Write(encrypted && flood, $"connected and encrypted {encrypted}; flood of 150 requests -> disconnected {flood} (reason: {_reason})");
        }

        private void Write(bool ok, string log)
        {
            // Double quotes in the log become single quotes so the hand-built JSON stays valid.
            var s = $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log.Replace("\"", "'")}\"}}";
            File.WriteAllText(Path.Combine(_dir, "security_result.json"), s);
            Debug.Log("[SeeFight3D] Security probe " + s);
            // Quits after any verdict, so Write must be the last call on each path.
            Application.Quit();
        }
    }
}
