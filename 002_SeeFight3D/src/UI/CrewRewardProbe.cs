/*
 * Probe that attaches itself to the Ocean scene when launched with the crew-reward flag outside
 * batch mode. Start waits for the local ship and captain, requests the development crew rewards,
 * waits for two profile snapshots and then searches the last snapshot's crew for one id from the
 * veteran list and one from the common list. The result goes to a JSON file, and the application
 * quits.
 */
using System;
using System.Collections;
using System.IO;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.UI
{
    // --crew-reward-test <dir>: one boot, grants the crew rewards and checks that the
    // snapshot holds a veteran with about seven days left and a common crew member.
    public sealed class CrewRewardProbe : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            if (Application.isBatchMode) return;
            if (Arg("--crew-reward-test") == null) return;
            SceneManager.sceneLoaded += (s, m) =>
            {
                if (s.name == "Ocean" && UnityEngine.Object.FindAnyObjectByType<CrewRewardProbe>() == null)
                    new GameObject("CrewRewardProbe").AddComponent<CrewRewardProbe>();
            };
        }

        /// <summary>
        /// Returns the argument after the flag, matched case-insensitively, or null; a flag in last
        /// place has no value and is not found.
        /// </summary>
        static string Arg(string flag)
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        IEnumerator Start()
        {
            string dir = Arg("--crew-reward-test");
            Directory.CreateDirectory(dir);
            float t = 0f;
            // Waits up to 60 s for both the local ship and the captain profile.
            while ((MapRuntime.LocalShip() == null || CaptainProfile.Local == null) && t < 60f) { yield return null; t += Time.unscaledDeltaTime; }
            var cp = CaptainProfile.Local;
            if (cp == null) { Write(dir, false, "no captain"); yield break; }
            yield return new WaitForSecondsRealtime(3f);

            // Wait for two snapshots after asking for the rewards.
            int snaps = 0; CaptainProfile.SnapshotReceived += _ => snaps++;
            cp.DevCrewRewards();
            t = 0f; while (snaps < 2 && t < 8f) { yield return null; t += Time.unscaledDeltaTime; }
            yield return new WaitForSecondsRealtime(0.5f);

            var d = CaptainProfile.LastSnapshot;
            long now = CrewEffects.NowUnix;
            string vet = null, com = null; double vetDays = 0;
            if (d?.crew != null)
                foreach (var o in d.crew)
                {
                    // Days left are seconds divided by 86400: 604000 s gives about 6.99 days,
                    // above the 6.9 limit; if several match, the last one wins.
                    if (Array.IndexOf(CrewRewards.Veteran, o.id) >= 0) { vet = o.id; vetDays = (o.expiresUnix - now) / 86400.0; }
                    if (Array.IndexOf(CrewRewards.Common, o.id) >= 0) com = o.id;
                }
            bool ok = vet != null && vetDays > 6.9
                      && com != null;
            Write(dir, ok, $"snapshots {snaps}; veteran {vet ?? "none"} ({vetDays:0.00} days); common {com ?? "none"}; crew {d?.crew?.Count ?? 0}");
        }

        static void Write(string dir, bool ok, string log)
        {
            string j = $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}";
            File.WriteAllText(Path.Combine(dir, "crew_reward_result.json"), j);
            Debug.Log("[SeeFight3D] Crew reward probe " + j);
            Application.Quit();
        }
    }
}
