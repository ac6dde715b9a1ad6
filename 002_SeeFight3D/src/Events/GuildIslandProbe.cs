/*
 * Runs a scripted check of the guild island feature, which takes an island from its starting
 * garrison through capture, tower building, damage and loss, and records screenshots plus a
 * pass/fail result. The serializable classes at the top describe island configuration and live
 * island state; the probe reads that state through GuildIslands.Live and checks it field by field.
 * The probe adds itself only when the game runs with a window and gets "--isle-test" followed by
 * an output directory. Its Start coroutine drives the server by dropping command files into the
 * event inbox, then polls live state and scene objects with timeouts. Every check is ANDed into
 * one ok flag and every note goes into one log, which Write saves as JSON before quitting.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using SeeFight3D.CameraFx;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.UI;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Events
{
    /// <summary>
    /// A role and a biome carry health and damage multipliers that start at 1, so an instance made
    /// without setting them leaves stats unchanged.
    /// </summary>
    [Serializable]
    public sealed class IsleRoleDef { public string id, type; public float health = 1f, damage = 1f; }
    [Serializable]
    public sealed class IsleBiomeDef { public string id; public float health = 1f, damage = 1f; }
    [Serializable]
    public sealed class IsleTowerDef { public float health = 60000, damageMin = 900, damageMax = 1300; }
    [Serializable]
    public sealed class IsleSlotDef { public string id, role; public float x, z; }
    [Serializable]
    public sealed class IslePoint { public float x, z; }
    [Serializable]
    public sealed class IsleDef
    {
        public string id, name, biome, map;
        public IslePoint keep = new IslePoint();
        public IsleSlotDef[] slots = new IsleSlotDef[0];
    }
    [Serializable]
    public sealed class IsleCost
    {
        public long gold, pearls, crowns, yulong, safanad;
    }
    [Serializable]
    public sealed class IsleTowerLevel
    {
        public float hp, damage, damagePercent, hitPercent;
        public float buildMinutes, repairMinutes;
        public float range = 57f, reload = 5f;
        public IsleCost cost = new IsleCost();
    }
    [Serializable]
    public sealed class IsleTowerType
    {
        public string id, type;
        public IsleTowerLevel[] levels = new IsleTowerLevel[0];
    }
    [Serializable]
    public sealed class IsleConfig
    {
        public bool enabled = true;
        public int maximumIslandsPerGuild = 5;
        public float inactivityTimeoutMinutes = 30f;
        public float postCaptureProtectionMinutes = 10f;
        public float announceEverySeconds = 180f;
        public IsleRoleDef[] roles = new IsleRoleDef[0];
        public IsleTowerDef tower = new IsleTowerDef();
        public IsleBiomeDef[] biomes = new IsleBiomeDef[0];
        public IsleDef[] islands = new IsleDef[0];
        public IsleTowerType[] towerTypes = new IsleTowerType[0];
    }

    /// <summary>
    /// One socket of an island, as the probe reads it: an empty role means nothing stands there,
    /// and a nonzero buildingLevel means a build is under way.
    /// </summary>
    [Serializable]
    public sealed class IsleTowerState
    {
        public string slot;
        public string role = "";
        public int level = 1;
        public float hp = -1f;
        public float maxHp;
        public bool destroyed;
        public long buildEndsAt, repairEndsAt;
        public int buildingLevel;
        /// <summary>
        /// The probe treats a socket as empty exactly when this is false, for example after a
        /// takeover or after the tower's hull is set to 0.
        /// </summary>
        public bool Built => !string.IsNullOrEmpty(role);
        /// <summary>
        /// After a build order the probe waits for buildingLevel 1, and after "isle finish" it
        /// waits for this to turn false.
        /// </summary>
        public bool Busy => buildingLevel != 0;
    }
    [Serializable]
    public sealed class IsleCommand { public string isle, slot, action, type; }
    [Serializable]
    public sealed class IsleContribution { public string guildId, tag; public double damage; public long reachedAtMs; }
    [Serializable]
    public sealed class IsleHistory { public long t; public string kind, guildId, tag, text; }
    [Serializable]
    public sealed class IsleState
    {
        public string id, name, biome, map;
        public float keepX, keepZ;
        public string ownerGuildId = "", ownerTag = "";
        public long capturedAt, protectedUntil;
        public bool siege;
        public long siegeStartedAt;
        public long lastDamageAt;
        public System.Collections.Generic.List<IsleTowerState> towers = new System.Collections.Generic.List<IsleTowerState>();
        public System.Collections.Generic.List<IsleContribution> contributions = new System.Collections.Generic.List<IsleContribution>();
        public System.Collections.Generic.List<IsleHistory> history = new System.Collections.Generic.List<IsleHistory>();
        /// <summary>
        /// The checks run in a fixed order: siege beats protection, and protection beats ownership.
        /// With siege true and now still below protectedUntil the result is "Under siege". At now
        /// equal to protectedUntil the island no longer counts as protected.
        /// </summary>
        public string Status(long now)
        {
            if (siege) return "Under siege";
            if (now < protectedUntil) return "Protected";
            return string.IsNullOrEmpty(ownerGuildId) ? "Unclaimed" : "Held";
        }
    }
    [Serializable] public sealed class IsleFile { public System.Collections.Generic.List<IsleState> islands = new System.Collections.Generic.List<IsleState>(); }
    /// <summary>
    /// A live update: the server's clock value plus every island's state.
    /// </summary>
    [Serializable] public sealed class IsleMessage { public long now; public System.Collections.Generic.List<IsleState> islands = new System.Collections.Generic.List<IsleState>(); }

    /// Proof pass for guild islands: takes the first island after a reset and
    /// catalogues its life. Only active under "--isle-test".
    ///
    ///   1. garrison as dealt: unclaimed, 12 sockets, a level-1 tower on each
    ///   2. handed to the captain's guild with every socket empty, then one
    ///      click into the inner harbour
    ///   3. a tower ordered on socket_01: the construction site, the finished
    ///      tower at 100% / 75% / 50% / 25%, and at 0% the socket is empty
    ///   4. guild islands tab and sea chart show it
    ///
    /// Drives the server through its inbox verbs: "isle reset/give/finish/hp".
    public sealed class GuildIslandProbe : MonoBehaviour
    {
        /// <summary>
        /// Every Note lands here, separated by "; ", and the whole text becomes the log in
        /// isle_result.json.
        /// </summary>
        readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// The output folder, taken from the value after "--isle-test". Screenshots and the result
        /// file go here.
        /// </summary>
        string _dir;

        /// <summary>
        /// Runs once after the first scene loads. Batch mode or a missing flag value returns before
        /// subscribing. After that, each later load of the scene named "Ocean" adds a probe unless
        /// one already exists, so a reload cannot start a second run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            if (Application.isBatchMode || Arg("--isle-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name == "Ocean" && FindAnyObjectByType<GuildIslandProbe>() == null)
                    new GameObject("GuildIslandProbe").AddComponent<GuildIslandProbe>();
            };
        }

        /// <summary>
        /// Returns the token that follows the flag, matched case-insensitively. The loop stops one
        /// short of the end, so a flag given as the last argument yields null and Init leaves the
        /// probe out.
        /// </summary>
        static string Arg(string flag)
        {
            var a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }

        void Note(string s) { _log.Append(s + "; "); Debug.Log("[SeeFight3D] IsleProbe " + s); }

        /// <summary>
        /// Each call writes one .cmd file holding the verb line and a newline. The directory is
        /// created first, in case the server has not made it yet.
        /// </summary>
        static void Inbox(string line)
        {
            // The server's event inbox, the one EventManager reads.
            string dir = Path.Combine(EventManager.ServerDir(), "data", "events", "inbox");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, $"isle_probe_{DateTime.UtcNow:HHmmssfff}.cmd"), line + "\n");
        }

        /// <summary>
        /// Each wait below polls with a deadline and then moves on. A timeout never aborts the run;
        /// it only shows up as a failed check. Only a missing ship, island or map ends the run
        /// early through Write.
        /// </summary>
        IEnumerator Start()
        {
            _dir = Arg("--isle-test");
            Directory.CreateDirectory(_dir);
            bool ok = true;
            // Wait for the ocean and the HUD.
            float t = 0f;
            // Unscaled time is used so the 60-second limit still advances if the game's time scale
            // is changed.
            while ((MapRuntime.LocalShip() == null || GuildWindow.Instance == null) && t < 60f) { yield return null; t += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            if (ship == null) { Write(false, "no ship"); yield break; }
            var cp = ship.GetComponent<CaptainProfile>();
            var motor = ship.GetComponent<ShipMotor>();

            var hull = ship.GetComponent<ShipHullHealth>();
            yield return new WaitForSecondsRealtime(3f);
            // A sunk ship is respawned first, because the steps below sail and teleport it.
            if (hull != null && hull.Hp <= 0f) { hull.RespawnAtSeaServerRpc(); yield return new WaitForSecondsRealtime(3f); }

            // Fresh from the door every run.
            Inbox("isle reset");
            t = 0f;
            // Waits up to 20 seconds in half-second steps. The wait ends once the reset state has
            // arrived and the first island has a role on every socket.
            while ((GuildIslands.Live == null || GuildIslands.Live.islands.Count == 0
                     || GuildIslands.Live.islands[0].towers.Any(x => x.role == "")) && t < 20f)
            { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            var isle = GuildIslands.Live?.islands.FirstOrDefault();

            // 1 -- as dealt: unclaimed, with a level-1 tower standing on each
            // of the twelve sockets.
            bool atLoad = isle != null && isle.ownerTag == "" && isle.towers.Count == 12
                          && isle.towers.All(x => x.role != "" && x.level == 1 && x.hp > 0);
            ok &= atLoad;
            Note($"island {isle?.name} {isle?.map}: unclaimed with a 12-tower level-1 garrison {atLoad}");
            // A missing island stops the run here, because every later step indexes islands[0].
            if (isle == null) { Write(false, _log.ToString()); yield break; }

            // Only a guild may hold one.
            var gw = GuildWindow.Instance;
            // Only a captain without a guild founds one. The name and password come from the UTC
            // time: stamp "142530" gives the name "Isle Fleet 142530" and the password "I530".
            if (string.IsNullOrEmpty(cp.GuildId))
            {
                gw.Open(); yield return new WaitForSecondsRealtime(1.5f);
                string stamp = DateTime.UtcNow.ToString("HHmmss");
                if (gw.Reply == null || !gw.Reply.InGuild)
                    gw.Call("guild_create", r => { r.user = "Isle Fleet " + stamp; r.pass = "I" + stamp.Substring(3); r.release = true; }, "founded");
                t = 0f; while (string.IsNullOrEmpty(cp.GuildId) && t < 15f) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
                gw.Close();
            }
            Note($"captain's guild [{cp.GuildTag}] {!string.IsNullOrEmpty(cp.GuildId)}");
            ok &= !string.IsNullOrEmpty(cp.GuildId);
            cp.DevGrant(0, 0, 11_000_000, 6_000, 0);
            yield return new WaitForSecondsRealtime(1.5f);
            cp.GuildDonate(10_500_000, 5_500);
            yield return new WaitForSecondsRealtime(3f);

            var map = SeaWorld.Regions.FirstOrDefault(r => r.code == isle.map);
            if (map == null) { Write(false, _log + $"no map {isle.map}"); yield break; }
            var keep = new Vector3(isle.keepX, 0f, isle.keepZ);
            var cam = FindAnyObjectByType<ShipCameraFollow>();
            // LookRotation(Vector3.right) faces +x. The ship therefore sits 320 m on the -x side
            // of the keep, looking at it: a keep at (1000, 0, 500) puts the ship at (680, 0, 500).
            motor.DevTeleport(keep + new Vector3(-320, 0, 0), Quaternion.LookRotation(Vector3.right));
            // Wait for the garrison towers around the keep to come into view.
            t = 0f;
            // Waits for up to twelve structures to appear. The check below passes with any nonzero
            // count, and the exact number goes into the log.
            while (UnityEngine.Object.FindObjectsByType<NpcIdentity>().Count(n => n.Type != null && n.Type.structure) < 12 && t < 20f)
            { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            int garrison = UnityEngine.Object.FindObjectsByType<NpcIdentity>().Count(n => n.Type != null && n.Type.structure);
            ok &= garrison > 0;
            Note($"garrison towers in view: {garrison}");
            if (cam != null) { cam.SetZoom(4); cam.SnapToShip(); }
            yield return new WaitForSecondsRealtime(2f);
            yield return Snap("01_garrison");

            // Orders from anyone but the owner are refused.
            GuildIslands.SendCommand(isle.id, "socket_01", "upgrade", "");
            yield return new WaitForSecondsRealtime(2f);
            bool notMine = GuildIslands.Live.islands[0].ownerTag == "" && GuildIslands.Live.islands[0].towers[0].buildingLevel == 0;
            ok &= notMine;
            Note($"orders on the garrison refused {notMine}");

            // Hand it to the captain's guild.
            Inbox("isle give " + isle.id + " " + cp.CaptainName);
            t = 0f; while (GuildIslands.Live.islands[0].ownerGuildId != cp.GuildId && t < 15f) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            yield return new WaitForSecondsRealtime(2f);
            isle = GuildIslands.Live.islands[0];
            // Taken over, every socket is empty and no tower stands at sea.
            int towersAtSea = UnityEngine.Object.FindObjectsByType<NpcIdentity>().Count(n => n.Type != null && n.Type.structure);
            // A takeover must leave every socket empty and no structure NPC anywhere in the scene.
            bool taken = isle.ownerGuildId == cp.GuildId
                         && isle.towers.All(x => x.role == "")
                         && towersAtSea == 0;
            ok &= taken;
            Note($"taken by our guild with 12 empty sockets and no towers at sea {taken} ({towersAtSea} towers)");

            // One click into the inner harbour.
            motor.DevTeleport(keep + new Vector3(-230f, 0f, 0f), Quaternion.LookRotation(Vector3.right));
            yield return new WaitForSecondsRealtime(1f);
            var inner = keep + new Vector3(-20f, 0f, 0f);
            motor.SailTo(inner);
            float sailT = 0f;
            while (sailT < 90f && Vector3.Distance(Flat(ship.transform.position), Flat(inner)) > 30f)
            { yield return new WaitForSecondsRealtime(0.5f); sailT += 0.5f; }
            float arrived = Vector3.Distance(Flat(ship.transform.position), Flat(inner));
            bool oneClick = arrived <= 30f;
            ok &= oneClick;
            Note($"one click into the inner harbour: {arrived:0} m short after {sailT:0} s -> {oneClick}");
            if (cam != null) { cam.SetZoom(4); cam.SnapToShip(); }
            yield return new WaitForSecondsRealtime(2f);
            yield return Snap("01_hold_empty_stands");

            // A tower is built by ordering it.
            GuildIslands.SendCommand(isle.id, "socket_01", "build", "defensive");
            t = 0f; while (GuildIslands.Live.islands[0].towers[0].buildingLevel != 1 && t < 15f) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            isle = GuildIslands.Live.islands[0];
            var built = isle.towers.First(x => x.slot == "socket_01");
            bool got = built.role == "defensive" && built.buildingLevel == 1 && isle.ownerGuildId == cp.GuildId;
            ok &= got;
            Note($"build ordered: socket_01 {built.role} building L{built.buildingLevel}, island claimed by us {isle.ownerGuildId == cp.GuildId} -> {got}");
            // The construction site stands at sea with less than half its hull.
            t = 0f; while (UnityEngine.Object.FindObjectsByType<NpcIdentity>().Count(n => n.Type != null && n.Type.structure) == 0 && t < 10f)
            { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            // The construction site is the first structure found. It must show under half of its
            // maximum hull.
            var site = UnityEngine.Object.FindObjectsByType<NpcIdentity>().Where(n => n.Type != null && n.Type.structure).Select(n => n.GetComponent<ShipHullHealth>()).FirstOrDefault();
            bool standInPlace = site != null && site.Hp < site.MaxHp * 0.5f;
            ok &= standInPlace;
            Note($"construction site at sea {site != null}, hull {(site != null ? site.Hp : 0):N0} / {(site != null ? site.MaxHp : 0):N0} -> {standInPlace}");
            if (site != null)
            {
                // The -38/-12 offset sets the ship beside the site for the close-up shot.
                motor.DevTeleport(site.transform.position + new Vector3(-38f, 0f, -12f), Quaternion.LookRotation(Vector3.right));
                yield return new WaitForSecondsRealtime(4f);
                if (cam != null) { cam.SetZoom(2); cam.SnapToShip(); }
                yield return new WaitForSecondsRealtime(2f);
                yield return Snap("02a_construction");
            }
            // Do not wait out the build: finish it.
            Inbox("isle finish");
            // Waits until socket_01 is no longer busy and a structure exists again, so the
            // measurement below sees the finished tower rather than the site.
            t = 0f; while ((GuildIslands.Live.islands[0].towers.First(x => x.slot == "socket_01").Busy || UnityEngine.Object.FindObjectsByType<NpcIdentity>().Count(n => n.Type != null && n.Type.structure) == 0) && t < 20f)
            { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }

            var tower = UnityEngine.Object.FindObjectsByType<NpcIdentity>()
                .Where(n => n.Type != null && n.Type.structure).Select(n => n.GetComponent<ShipHullHealth>()).FirstOrDefault();
            // The finished tower's maximum hull must be 30,000,000, within a tolerance of 1.
            bool health = tower != null && Mathf.Abs(tower.MaxHp - 30_000_000f) < 1f;
            ok &= health;
            Note($"tower standing after construction {tower != null}, max hull {(tower != null ? tower.MaxHp : 0):N0} (want 30,000,000) -> {health}");
            if (tower != null) motor.DevTeleport(tower.transform.position + new Vector3(-38f, 0f, -12f), Quaternion.LookRotation(Vector3.right));
            yield return new WaitForSecondsRealtime(4f);
            if (cam != null) { cam.SetZoom(2); cam.SnapToShip(); }
            yield return new WaitForSecondsRealtime(2f);
            yield return Snap("02_tower_100");

            // Each step sets the hull to a fraction of its maximum and records which HP model
            // children are active. Invariant culture keeps the decimal point, so 0.70 is sent as
            // "0.7" and never "0,7". If no TowerDamageVisual is found the log says "none"; if
            // several children are active, all of them are listed.
            foreach (var (frac, name) in new[] { (0.70f, "03_tower_75"), (0.45f, "04_tower_50"), (0.20f, "05_tower_25") })
            {
                Inbox("isle hp socket_01 " + frac.ToString(System.Globalization.CultureInfo.InvariantCulture));
                yield return new WaitForSecondsRealtime(3f);
                var vis = tower != null ? tower.GetComponentInChildren<TowerDamageVisual>(true) : null;
                string which = vis == null ? "none" : string.Join(",", new[] { "HP100", "HP75", "HP50", "HP25" }
                    .Where(n => vis.transform.Find(n) != null && vis.transform.Find(n).gameObject.activeSelf));
                Note($"hull {frac:P0}: model {which}");
                yield return Snap(name);
            }
            // A hull of 0 must clear the socket's role and remove the tower from the sea.
            Inbox("isle hp socket_01 0");
            t = 0f; while (GuildIslands.Live.islands[0].towers[0].role != "" && t < 15f) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            bool wreck = GuildIslands.Live.islands[0].towers[0].role == "" && UnityEngine.Object.FindObjectsByType<NpcIdentity>().Count(n => n.Type != null && n.Type.structure) == 0;
            ok &= wreck;
            Note($"at 0 %: socket empty and no tower at sea {wreck}");

            // 4 -- everywhere it shows, built from the live message.
            gw.Open(); yield return new WaitForSecondsRealtime(1.5f);
            gw.DebugTab(3);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Snap("04_guild_islands_tab");
            gw.Close();
            SeaChart.ToggleChart(); yield return new WaitForSecondsRealtime(1.5f);
            yield return Snap("06_sea_chart");
            SeaChart.ToggleChart();

            // A second reset returns the server to its starting garrison before the result is
            // written.
            Inbox("isle reset");
            yield return new WaitForSecondsRealtime(2f);
            Write(ok, _log.ToString());
        }

        /// <summary>
        /// Drops height so that distances are measured on the water plane only.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>
        /// Waiting for the end of the frame lets the capture include the fully rendered frame. The
        /// texture is destroyed after it is encoded to PNG.
        /// </summary>
        IEnumerator Snap(string name)
        {
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(_dir, name + ".png"), tex.EncodeToPNG());
            Destroy(tex);
        }

        /// <summary>
        /// JsonUtility writes these public fields as the keys of isle_result.json.
        /// </summary>
        [Serializable]
        sealed class Result { public string utc; public bool ok; public string log; }

        /// <summary>
        /// Every ending path of Start goes through here. The result is saved with a round-trip UTC
        /// timestamp, logged, and then the application quits.
        /// </summary>
        void Write(bool ok, string log)
        {
            File.WriteAllText(Path.Combine(_dir, "isle_result.json"), JsonUtility.ToJson(
                new Result { utc = DateTime.UtcNow.ToString("o"), ok = ok, log = log }));
            Debug.Log("[SeeFight3D] Isle probe ok=" + ok + " " + log);
            Application.Quit();
        }
    }
}
