/*
 * Inspects the game world for an operations console: it checks the map catalogue and NPC spawn
 * tables, builds per-NPC and per-region snapshots, and runs operator text commands. Validate
 * yields findings lazily, and the Validation property caches them once the nav grid exists;
 * LogValidation and the validate command both read through that property. SnapshotNpcs feeds
 * SnapshotMaps, which counts rows by region code, and the maps and npc list commands reuse both.
 * Command splits a line into words and dispatches on them; spawn, despawn and sink act on
 * networked objects and report to OpsReporter. The AdminSpawned set links spawned network ids to
 * the "admin" kind shown in snapshots.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using SeeFight3D.Combat;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.World;
using SeeFight3D.World.Maps;

namespace SeeFight3D.Events
{
    /// <summary>
    /// OPS's view of the world and the things an operator can do to it:
    /// continuous-map health, the NPC census, and the out-of-game commands
    /// <c>npc list | npc spawn | npc despawn | npc sink | maps | validate</c>.
    /// </summary>
    public static class WorldInspector
    {
        /// <summary>OPS caps the individually listed NPCs; aggregates cover all of them.</summary>
        public const int MaxNpcsInSnapshot = 400;

        /// <summary>
        /// Cached findings; null means they were never computed or were cleared by the validate
        /// command.
        /// </summary>
        static string[] _validation;

        /// <summary>
        /// Command relies on callers filtering through this, since any first word other than
        /// validate or maps falls through to the npc sub-command switch.
        /// </summary>
        public static bool Handles(string verb) =>
            verb == "npc" || verb == "maps" || verb == "validate";

        // ---- validation ---------------------------------------------------

        /// <summary>Findings about the map catalogue and the NPC tables.
        /// Errors are structural bugs; warnings are content that will be hard
        /// to notice in play.</summary>
        public static string[] Validation
        {
            get
            {
                // Don't cache findings made before the nav grid is built — the
                // land checks on NPC group centres would be missing forever.
                if (_validation != null) return _validation;
                var result = Validate().ToArray();
                // Before the grid exists, every read reruns Validate; the first read after
                // ShipNavGrid.Built turns true stores the array, and later reads return it
                // unchanged.
                if (ShipNavGrid.Built) _validation = result;
                return result;
            }
        }

        public static void LogValidation()
        {
            var v = Validation;
            // Findings are classified by prefix: e.g. three findings of which one starts with
            // "error" log as 1 errors, 2 warnings.
            int errors = v.Count(x => x.StartsWith("error"));
            Debug.Log($"[SeeFight3D] Map validation: {errors} errors, {v.Length - errors} warnings" +
                      (v.Length > 0 ? "\n  " + string.Join("\n  ", v) : ""));
        }

        /// <summary>
        /// The sequence ends early only when the catalogue is missing or the catalogue is not
        /// seamless, so the sea-grid and NPC-table checks run only for seamless catalogues.
        /// </summary>
        static System.Collections.Generic.IEnumerable<string> Validate()
        {
            var cat = MapCatalog.Load();
            if (cat == null) { yield return "error: Resources/Maps/MapCatalog missing"; yield break; }

            // HashSet.Add returns false on a repeat, so each extra occurrence of an id after the
            // first produces one duplicate error.
            var ids = new System.Collections.Generic.HashSet<string>();
            foreach (var m in cat.maps ?? Array.Empty<MapDefinition>())
            {
                if (m == null) { yield return "error: empty slot in MapCatalog.maps"; continue; }
                // A map without an id skips all remaining checks for that entry, including its
                // spawn and gates.
                if (string.IsNullOrEmpty(m.id)) { yield return $"error: map '{m.name}' has no id"; continue; }
                if (!ids.Add(m.id)) yield return $"error: duplicate map id '{m.id}'";
                if (string.IsNullOrEmpty(m.displayName)) yield return $"warn: map {m.id} has no display name";

                // x and z are tested separately against the half-width, so the allowed spawn area
                // is the square from -Half to +Half on both axes.
                if (Mathf.Abs(m.playerSpawn.x) > MapGrid.Half || Mathf.Abs(m.playerSpawn.z) > MapGrid.Half)
                    yield return $"error: map {m.id} player spawn {m.playerSpawn} is outside the map (±{MapGrid.Half:0} m)";

                // Portals point somewhere real.
                foreach (var g in m.gates ?? Array.Empty<SeaGateDef>())
                {
                    if (g == null) continue;
                    // Gates with an empty targetMap pass both checks silently; only named targets
                    // are verified.
                    if (!string.IsNullOrEmpty(g.targetMap) && cat.Get(g.targetMap) == null)
                        yield return $"error: map {m.id} link '{g.id}' points to unknown map '{g.targetMap}'";
                    // The grid only knows the compass directions; anything
                    // else is a named landmark and is ignored for layout.
                    if (!MapGrid.TryParse(g.id, out _) && !string.IsNullOrEmpty(g.targetMap))
                        yield return $"warn: map {m.id} link '{g.id}' is not a compass direction (ignored by the grid)";
                }
            }

            if (string.IsNullOrEmpty(cat.startMapId) || cat.Get(cat.startMapId) == null)
                yield return $"error: start map '{cat.startMapId}' is not in the catalog";

            if (!cat.seamless) yield break;

            // Maps each grid cell to the first sea map placed there, so a later map at the same
            // cell is reported against that first one.
            var cells = new System.Collections.Generic.Dictionary<Vector2Int, string>();
            foreach (var id in cat.seaMaps ?? Array.Empty<string>())
            {
                if (cat.Get(id) == null) { yield return $"error: sea map '{id}' is not in the catalog"; continue; }
                if (!MapGrid.TryCoord(id, out var c))
                {
                    yield return $"error: sea map '{id}' has no grid position (no links to the others)";
                    continue;
                }
                if (cells.TryGetValue(c, out var other))
                    yield return $"error: sea maps '{other}' and '{id}' share grid cell {c}";
                else cells[c] = id;

                // An exit going somewhere that leads back is what a continuous
                // sea is made of. Check every grid neighbour, whatever the link
                // is named.
                foreach (EdgeDir dir in Enum.GetValues(typeof(EdgeDir)))
                {
                    var around = MapGrid.Neighbour(id, dir);
                    if (around == null) continue;
                    // Walk to the neighbour in dir, then back the opposite way; a continuous sea
                    // must land on the starting map. If A's east neighbour is B but B's west
                    // neighbour is C or nothing, an error is reported for A.
                    var back = MapGrid.Neighbour(around.id, MapGrid.Opposite(dir));
                    if (back == null || back.id != id)
                        yield return $"error: {id} → {dir} is {around.id}, but {around.id} → {MapGrid.Opposite(dir)} is {(back != null ? back.id : "nothing")}";
                }
            }

            // NPC tables.
            var codes = new System.Collections.Generic.HashSet<string>(SeaWorld.Regions.Select(r => r.code));
            // Each table key is a region code; keys matching no region are warned about and
            // skipped, so the First lookup below always finds a match.
            foreach (var kv in NpcCatalog.Sea1)
            {
                if (!codes.Contains(kv.Key)) { yield return $"warn: NPC table '{kv.Key}' has no map in the sea"; continue; }
                var region = SeaWorld.Regions.First(r => r.code == kv.Key);
                foreach (var s in kv.Value)
                {
                    if (NpcCatalog.Get(s.type) == null) { yield return $"error: {kv.Key} spawns unknown NPC type '{s.type}'"; continue; }
                    if (s.count <= 0) yield return $"warn: {kv.Key} {s.type} count {s.count}";
                    // Extent is centre offset plus radius per axis: with a half-width of 500 m, a
                    // centre at x = 400 with radius 150 reaches 550 and is warned about.
                    if (Mathf.Abs(s.center.x) + s.radius > MapGrid.Half || Mathf.Abs(s.center.z) + s.radius > MapGrid.Half)
                        yield return $"warn: {kv.Key} {s.type} group (centre {s.center}, radius {s.radius:0}) reaches past the map edge";
                    // Group centres are map-local, so the region offset moves them into world
                    // space before the nav-grid lookup; this check is skipped until the grid
                    // exists.
                    if (ShipNavGrid.Built && ShipNavGrid.Blocked(region.offset + s.center))
                        yield return $"warn: {kv.Key} {s.type} group centre {s.center} is on land (ships spawn around it)";
                }
            }

            foreach (var t in NpcCatalog.All)
            {
                // Reported only when both hp and hpMax are zero or negative; either one being
                // positive is accepted.
                if (t.hp <= 0f && t.hpMax <= 0f) yield return $"error: NPC type {t.id} has no hull points";
                if (string.IsNullOrEmpty(t.name)) yield return $"warn: NPC type {t.id} has no name";
            }
        }

        // ---- snapshot -----------------------------------------------------

        static NpcIdentity[] Npcs() => UnityEngine.Object.FindObjectsByType<NpcIdentity>();

        /// <summary>
        /// Priority runs admin spawn, then event membership, then the type's boss and oneOff flags,
        /// so a boss spawned by an operator shows as "admin" and an NPC with no type counts as
        /// roster.
        /// </summary>
        static string KindOf(NpcIdentity n, ShipHullHealth h)
        {
            if (AdminSpawned.Contains(n.NetworkObjectId)) return "admin";
            if (EventManager.IsEventNpc(h)) return "event";
            var t = n.Type;
            if (t == null) return "roster";
            if (t.boss) return "boss";
            if (t.oneOff) return "rare";
            return "roster";
        }

        public static OpsNpc[] SnapshotNpcs()
        {
            var list = new System.Collections.Generic.List<OpsNpc>();
            foreach (var n in Npcs())
            {
                // The cap also limits SnapshotMaps, whose per-map counts come from this list, so
                // beyond 400 NPCs some are missing from both.
                if (list.Count >= MaxNpcsInSnapshot) break;
                var hh = n.GetComponent<ShipHullHealth>();
                // NPCs without hull health are skipped and do not count towards the cap.
                if (hh == null) continue;
                var p = n.transform.position;
                // Positions outside every region are labelled "?" and so match no row in
                // SnapshotMaps.
                var region = SeaWorld.ZoneAt(p);
                list.Add(new OpsNpc
                {
                    id = n.NetworkObjectId,
                    type = n.Type != null ? n.Type.id : n.name,
                    name = n.Type != null ? n.Type.name : n.name,
                    map = region != null ? region.code : "?",
                    kind = KindOf(n, hh),
                    hp = hh.Hp,
                    maxHp = hh.MaxHp,
                    x = p.x,
                    z = p.z,
                    sunk = hh.IsSunk,
                });
            }
            return list.ToArray();
        }

        /// <summary>Map rows for OPS: count of online players, NPCs, bosses and
        /// glitters in each region, plus which running events touch it.</summary>
        public static OpsMap[] SnapshotMaps(OpsPlayer[] players, OpsNpc[] npcs, OpsEvent[] events)
        {
            var rows = new System.Collections.Generic.List<OpsMap>();
            foreach (var r in SeaWorld.Regions)
            {
                int g = 0;
                // Every live glitter is scanned once per region, so the cost grows with regions
                // times glitters.
                foreach (var s in SeaGlitters.Live.Values)
                    if (SeaWorld.ZoneAt(new Vector3(s.x, 0, s.z)) == r) g++;
                // Sunk NPCs are left out of all three NPC counts, bosses includes both boss and
                // rare kinds, and an event is listed when its zones text contains the code and it
                // is Starting, Active or Ending.
                rows.Add(new OpsMap
                {
                    code = r.code,
                    id = r.def.id,
                    name = r.def.displayName,
                    pve = r.pve,
                    players = players.Count(p => p.map == r.code),
                    npcs = npcs.Count(n => n.map == r.code && !n.sunk),
                    bosses = npcs.Count(n => n.map == r.code && !n.sunk && (n.kind == "boss" || n.kind == "rare")),
                    eventNpcs = npcs.Count(n => n.map == r.code && !n.sunk && n.kind == "event"),
                    glitters = g,
                    events = events.Where(e => (e.zones ?? "").Contains(r.code) &&
                                               (e.state == "Starting" || e.state == "Active" || e.state == "Ending"))
                                   .Select(e => e.name).ToArray(),
                });
            }
            return rows.ToArray();
        }

        // ---- commands -----------------------------------------------------

        /// <summary>
        /// NPCs an operator spawned, by network id, so the panel's kind filter
        /// can tell them apart.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<ulong> AdminSpawned =
            new System.Collections.Generic.HashSet<ulong>();

        public static string Command(string line, string by)
        {
            // Empty entries are dropped so repeated spaces don't create blank words; a null line
            // becomes empty.
            var parts = (line ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts[0].ToLowerInvariant();

            if (verb == "validate")
            {
                _validation = null; // re-check against the current catalogue
                var v = Validation;
                return v.Length == 0 ? "maps and NPC roster valid" : string.Join("\n", v);
            }
            if (verb == "maps")
            {
                var npcs = SnapshotNpcs();
                // The text output shows no players or events, so empty arrays are passed and those
                // row fields stay zero or empty.
                var rows = SnapshotMaps(Array.Empty<OpsPlayer>(), npcs, Array.Empty<OpsEvent>());
                return string.Join("\n", rows.Select(m => $"{m.code} {m.name}: {m.npcs} NPCs ({m.bosses} rare/boss, {m.eventNpcs} event), {m.glitters} glitters"));
            }

            // npc <verb> …
            string sub = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
            switch (sub)
            {
                case "list":
                {
                    // The filter is compared exactly against region codes, without the
                    // lower-casing applied to the verbs.
                    string map = parts.Length > 2 ? parts[2] : null;
                    // One line per (map, type) pair, sorted by map then type, counting afloat and
                    // sunk ships; only NPCs within the snapshot cap appear.
                    var lines = SnapshotNpcs()
                        .Where(n => map == null || n.map == map)
                        .GroupBy(n => (n.map, n.type))
                        .OrderBy(g => g.Key.map).ThenBy(g => g.Key.type)
                        .Select(g => $"{g.Key.map} {g.Key.type}: {g.Count(n => !n.sunk)} afloat, {g.Count(n => n.sunk)} sunk");
                    var text = string.Join("\n", lines);
                    return text.Length > 0 ? text : "no NPCs" + (map != null ? " in " + map : "");
                }
                case "spawn":
                {
                    if (parts.Length < 4) return "usage: npc spawn TYPE MAP [COUNT]";
                    var type = NpcCatalog.Get(parts[2]);
                    if (type == null) return $"unknown NPC type '{parts[2]}' ({string.Join(", ", NpcCatalog.All.Select(t => t.id))})";
                    // The map can be named either by region code or by its map definition id.
                    var region = SeaWorld.Regions.FirstOrDefault(r => r.code == parts[3] || r.def.id == parts[3]);
                    if (region == null) return $"unknown map '{parts[3]}' ({string.Join(", ", SeaWorld.Regions.Select(r => r.code))})";
                    int n = 1;
                    // Without a count, n stays 1; a given count must parse and lie from 1 to 10,
                    // otherwise the usage text is returned.
                    if (parts.Length > 4 && (!int.TryParse(parts[4], out n) || n < 1 || n > 10))
                        return "usage: npc spawn TYPE MAP [COUNT 1..10]";

                    // These checks run before the loop, so a failure here spawns nothing.
                    if (!ShipNavGrid.Built) return "failed: the nav grid is not built yet";
                    var sp = NpcShipSpawner.Instance;
                    if (sp == null) return "failed: no NPC spawner on this server";

                    int made = 0;
                    for (int i = 0; i < n; i++)
                    {
                        // A try that finds no open water is skipped rather than retried, so fewer
                        // than n ships may appear.
                        if (!OpenWater(region, out var pos)) continue;
                        var hh = sp.SpawnEventNpc(type, pos, region.code, pos, 260f, 1f, 1f);
                        // A null hull means nothing was spawned, and that attempt is not counted.
                        if (hh == null) continue;
                        var net = hh.GetComponent<NetworkObject>();
                        // Recording the network id makes KindOf report "admin" for this ship in
                        // later snapshots.
                        if (net != null) AdminSpawned.Add(net.NetworkObjectId);
                        made++;
                    }
                    // The feed entry is written even when nothing was spawned.
                    OpsReporter.Feed("npc", $"{by} spawned {made} × {type.name} in {region.code}");
                    return made == n
                        ? $"spawned {made} × {type.name} in {region.Label}"
                        : $"failed: spawned {made} of {n} (no open water found)";
                }
                case "despawn":
                {
                    if (parts.Length < 3 || !ulong.TryParse(parts[2], out var id)) return "usage: npc despawn NETID";
                    var net = NetworkManager.Singleton;
                    // Any spawned networked object can be found by id, but one without NpcIdentity
                    // is rejected, so this cannot remove other kinds of objects.
                    if (net == null || !net.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) ||
                        obj.GetComponent<NpcIdentity>() == null)
                        return $"no NPC with id {id}";
                    string name = obj.GetComponent<NpcIdentity>().Type?.name ?? obj.name;
                    string map = SeaWorld.ZoneAt(obj.transform.position)?.code ?? "?";
                    // Dropped from the admin set before despawning, so the id stops counting as
                    // admin spawned.
                    AdminSpawned.Remove(id);
                    obj.Despawn(destroy: true);
                    OpsReporter.Feed("npc", $"{by} removed {name} #{id} in {map}");
                    return $"removed {name} #{id} in {map}";
                }
                case "sink":
                {
                    if (parts.Length < 3 || !ulong.TryParse(parts[2], out var id)) return "usage: npc sink NETID";
                    var net = NetworkManager.Singleton;
                    if (net == null || !net.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) ||
                        obj.GetComponent<NpcIdentity>() == null)
                        return $"no NPC with id {id}";
                    var hh = obj.GetComponent<ShipHullHealth>();
                    if (hh == null || hh.IsSunk) return $"NPC {id} is already sunk";
                    string name = obj.GetComponent<NpcIdentity>().Type?.name ?? obj.name;
                    // MaxHp + 1 is more than a full hull, so this single hit is meant to sink the
                    // ship; ulong.MaxValue is passed as the damage source id.
                    hh.ApplyDamage(hh.MaxHp + 1f, ulong.MaxValue);
                    OpsReporter.Feed("npc", $"{by} sank {name} #{id}");
                    return $"sank {name} #{id}";
                }
            }
            // Reached for a bare "npc" or any unknown sub-command.
            return "usage: npc list [MAP] | npc spawn TYPE MAP [COUNT] | npc despawn NETID | npc sink NETID";
        }

        // ---- helpers ------------------------------------------------------

        /// <summary>A random open-water position inside the map; falls back to
        /// the map's origin when none is found.</summary>
        static bool OpenWater(SeaWorld.Region r, out Vector3 pos)
        {
            // Up to 40 random tries, each inside a 960 m square centred on the region offset; a
            // spot counts as open only if it and the points 40 m ahead and astern are all
            // unblocked.
            for (int i = 0; i < 40; i++)
            {
                // Map-local, within ±480 m of the map's origin.
                var local = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0, UnityEngine.Random.Range(-1f, 1f)) * 480f;
                pos = r.offset + local;
                // Checking ahead and astern as well keeps the ship's bow and
                // stern out of a thin headland.
                if (!ShipNavGrid.Blocked(pos) &&
                    !ShipNavGrid.Blocked(pos + Vector3.forward * 40f) &&
                    !ShipNavGrid.Blocked(pos - Vector3.forward * 40f))
                    return true;
            }
            // With no clear spot, pos is the region origin and false is returned; the spawn
            // command then skips that ship rather than using the origin.
            pos = r.offset;
            return false;
        }
    }
}
