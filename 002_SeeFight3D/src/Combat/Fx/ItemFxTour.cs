using System;
using System.Collections;
using System.Linq;
using System.Text;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using SeeFight3D.CameraFx;
using SeeFight3D.Npc;
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// --item-fx-tour &lt;dir&gt;: sails the local ship up to the nearest hostile
    /// npc, uses every item family on it and on the ship itself, takes a
    /// screenshot at the cast and after it, and writes a log of which items
    /// actually took into the given directory before quitting.
    /// </summary>
    public sealed class ItemFxTour : MonoBehaviour
    {
        readonly StringBuilder _log = new StringBuilder();
        string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void FromCommandLine()
        {
            // Never runs in batch mode, where there is no rendered frame to capture.
            if (Application.isBatchMode) return;
            string[] a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, "--item-fx-tour");
            // Needs a directory argument after the switch; a trailing switch alone does nothing.
            if (i < 0 || i + 1 >= a.Length) return;
            // Guards against a second tour if a scene reload fires this hook again.
            if (FindAnyObjectByType<ItemFxTour>() != null) return;
            GameObject go = new GameObject("ItemFxTour");
            // Kept across scene loads so the coroutine and log survive map changes.
            DontDestroyOnLoad(go);
            go.AddComponent<ItemFxTour>()._dir = a[i + 1];
        }

        IEnumerator Start()
        {
            System.IO.Directory.CreateDirectory(_dir);
            // A grant the account has not unlocked yet yields a notice
            // ("Unlocks after ..."), not an effect. The tour records what the
            // game actually said instead of reporting that as a failure.
            ShipLoadout.LocalNotice += (m, good) =>
                _log.AppendLine("   notice: " + m + (good ? "" : " (refused)"));
            GameObject ship = null;
            // Waits up to 60 s of unscaled time for the local ship to spawn; unscaled so a paused
            // timescale cannot stall it.
            for (float t = 0f; (ship = MapRuntime.LocalShip()) == null && t < 60f; t += Time.unscaledDeltaTime)
                yield return null;
            if (ship == null) { Done("no local ship"); yield break; }
            yield return new WaitForSeconds(3f);

            ShipLoadout lo = ship.GetComponent<ShipLoadout>();
            ShipMotor motor = ship.GetComponent<ShipMotor>();
            ShipTargeting targeting = ship.GetComponent<ShipTargeting>();
            ShipCameraFollow cam = ShipCameraFollow.Instance;
            if (cam != null) cam.SetZoom(1);   // close enough to see the FX

            ShipHullHealth npc = null;
            // Gives nearby npcs 4 s to appear before sailing out to look for them.
            for (float t = 0f; (npc = Nearest(ship.transform)) == null
                && t < 4f; t += Time.unscaledDeltaTime) yield return null;
            MapDefinition def = MapRuntime.Current != null ? MapRuntime.Current.Definition : null;
            if (npc == null && def != null)
            {
                // Visits each non-merchant group centre in turn, sailing there for up to 40 s (80
                // ticks of 0.5 s) before trying the next.
                foreach (NpcGroupDef g in def.npcGroups)
                {
                    if (g.kind == NpcKind.Merchant) continue;
                    Vector3 goal = g.center + (MapRuntime.Current != null ? Vector3.zero : Vector3.zero);
                    for (float t = 0f; (npc = Nearest(ship.transform)) == null
                        && t < 40f; t += 0.5f)
                    { motor.SailTo(goal); yield return new WaitForSeconds(0.5f); }
                    if (npc != null) break;
                }
            }
            if (npc == null) { Done("no NPC"); yield break; }

            // Empties the result file before the run so a stale log never reads as this run's.
            System.IO.File.WriteAllText(System.IO.Path.Combine(_dir, "item_fx_tour.txt"), "");
            _log.AppendLine($"   start: {npc.name} at {Vector3.Distance(ship.transform.position, npc.transform.position):0} m");
            // Sail up to the target so the floating strips are large enough to see.
            for (float t = 0f; npc != null && t < 25f
                && Vector3.Distance(ship.transform.position, npc.transform.position) > 120f;
                t += 0.5f)
            { motor.SailTo(npc.transform.position); yield return new WaitForSeconds(0.5f); }
            motor.Stop();

            if (cam != null) { cam.SetZoom(0); cam.SnapToShip(); }
            yield return new WaitForSeconds(1.0f);

            foreach ((int id, string name) in new[] {(14, "damage_grog"), (15, "defence_plating"),
                    (16, "speed_fairwinds"), (38, "xp_votive"), (40, "time_hourglass")})
            {
                yield return UseAndSnap(lo, ship, id, name);
            }
            if (cam != null) cam.SetZoom(1);   // projectiles read better close in

            foreach ((int id, string name) in new[] {(9, "rocket_powder"), (10, "rocket_fire"),
                    (45, "rocket_thunder"), (46, "rocket_frostbolt"), (49, "hunters_mark"),
                    (47, "fog_pot"), (48, "seeker_mine")})
            {
                // Retargets before each projectile if the last shot sank the target.
                if (npc == null || npc.IsSunk) npc = Nearest(ship.transform);
                if (npc == null) break;
                // Item 45 is fired from 30 m; every other projectile from 50 m.
                float want = id == 45 ? 30f : 50f;
                for (float t = 0f; npc != null && t < 25f
                    && Vector3.Distance(ship.transform.position, npc.transform.position) > want; t += 0.5f)
                { motor.SailTo(npc.transform.position); yield return new WaitForSeconds(0.5f); }
                motor.Stop();
                yield return new WaitForSeconds(0.3f);
                if (npc == null || npc.IsSunk) npc = Nearest(ship.transform);
                if (npc == null) { _log.AppendLine($"   {name}: the NPC went out of sight after the teleport"); continue; }
                targeting?.SetManual(npc);
                if (cam != null) cam.LookAtPoint((ship.transform.position + npc.transform.position) * 0.5f);
                yield return new WaitForSeconds(0.3f);
                _log.AppendLine($"   distance to {npc.name}: {Vector3.Distance(ship.transform.position, npc.transform.position):0} m");
                // Items 47 and 49 get 1.2 s before the aftermath shot, the others 0.55 s.
                yield return UseAndSnap(lo, ship, id, name, npc, 0.3f, id == 47 || id == 49 ? 1.2f : 0.55f);
                if (cam != null) cam.Recenter();
                yield return new WaitForSeconds(1.5f);
            }

            // Mending: heal-only items refuse to cast on a sound hull, so the
            // tour damages its own ship first (dev path) and then casts.
            ship.GetComponent<ShipHullHealth>().DevSetHullServerRpc(0.6f);
            yield return new WaitForSeconds(0.8f);
            if (cam != null) cam.Recenter();
            // An afterWait of 0 takes only the cast shot.
            yield return UseAndSnap(lo, ship, 42, "heal_menders_tonic", null, 0.5f, 0f);

            Done(null);
        }

        /// <summary>Use an item, snapshot the cast and, if asked, the
        /// aftermath, and record whether it took.</summary>
        IEnumerator UseAndSnap(ShipLoadout lo, GameObject ship, int id, string name,
            ShipHullHealth target = null, float castWait = 0.35f, float afterWait = 1.6f)
        {
            // Count and cooldown are read before Use so the log can show the change.
            long before = lo.Count(id);
            float cd = lo.CooldownLeft(id);
            lo.Use(id);
            yield return Snap(name + "_a_cast", castWait);
            if (afterWait > 0f) yield return Snap(name + "_b_after", afterWait);
            yield return new WaitForSeconds(0.4f);
            long after = lo.Count(id);
            // Counts as used if stock dropped, the item is unlimited, or its buff is now on; a
            // refused grant fails all three.
            bool fired = after < before
                || LoadoutCatalog.All[id].Unlimited
                || lo.BuffActive(id);
            // One line per finished item, before the next starts its 1-2 s of
            // snapshots — so a run that stops partway leaves a usable record
            // of how far it got, not only of the ones that finished.
            System.IO.File.AppendAllText(System.IO.Path.Combine(_dir, "item_fx_progress.txt"),
                $"{name} done{Environment.NewLine}");
            _log.AppendLine($"{name} (item {id}): count {before} -> {after}, cooldown before {cd:0}s, active={lo.BuffActive(id)}  {(fired ? "ok" : "NOT USED")}");
            Debug.Log($"[SeeFight3D] ItemFxTour {name}: {before} -> {after} ok={fired}");
        }

        // Sets the ship down abeam of the target, facing the same way.
        static void Place(ShipMotor motor, Transform target, float gap)
        {
            Vector3 p = target.position + target.right * gap;
            p.y = 0f;
            motor.DevTeleport(p, Quaternion.LookRotation(target.forward));
        }

        /// <summary>The nearest afloat npc combat ship — not our own, not a
        /// player and not a merchant.</summary>
        static ShipHullHealth Nearest(Transform me)
        {
            ShipHullHealth best = null;
            float bd = float.MaxValue;
            foreach (ShipHullHealth h in FindObjectsByType<ShipHullHealth>())
            {
                if (h == null || h.IsSunk) continue;
                if (h.transform == me) continue;
                if (h.IsPlayerShip || h.name.StartsWith("Npc_Merchant")
                    || h.GetComponent<NpcShipCombat>() == null) continue;
                float d = (h.transform.position - me.position).sqrMagnitude;
                if (d < bd) { bd = d; best = h; }
            }
            return best;
        }

        /// <summary>Waits, then grabs the rendered frame and writes it as a
        /// timestamped PNG.</summary>
        IEnumerator Snap(string name, float wait)
        {
            // Skips the extra frame when wait is 0 but still waits for end of frame, when the
            // capture can read the finished image.
            if (wait > 0f) yield return new WaitForSeconds(wait);
            yield return new WaitForEndOfFrame();
            Texture2D tex = UnityEngine.ScreenCapture.CaptureScreenshotAsTexture();
            System.IO.File.WriteAllBytes(
                System.IO.Path.Combine(_dir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{name}.png"),
                tex.EncodeToPNG());
            // The captured texture is not garbage collected with its reference and must be
            // destroyed by hand.
            Destroy(tex);
        }

        void Done(string err)
        {
            if (err != null) _log.AppendLine("ERROR " + err);
            System.IO.File.WriteAllText(System.IO.Path.Combine(_dir, "item_fx_tour.txt"), _log.ToString());
            Debug.Log("[SeeFight3D] ItemFxTour done " + (err ?? "ok"));
            // The 0.8 s delay lets the final log line print before the application quits.
            Invoke(nameof(Quit), 0.8f);
        }

        void Quit() => Application.Quit();
    }
}
