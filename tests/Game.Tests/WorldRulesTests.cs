/*
 * Checks the game's world rules through their static APIs with xUnit: map grid coordinates, sail
 * clamping and seam crossing, SeaWorld zones and arenas, map travel, quest refusals and
 * completion, NPC object names, deck and cannon economy, level thresholds, ammo pricing and key
 * bindings. Tests that change static state, such as MapSession, KeyBindings or the command line,
 * end with a reset or restore it in a finally block. WorldRulesRealmTests swaps the runtime's
 * stored command line through reflection and clears RealmCatalog's cached realms, so each call
 * reads fresh arguments. Before any test runs, the TestProcess module initializer fixes the
 * working folder and sends PlayerPrefs to a temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SeeFight3D.Combat;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Npc;
using SeeFight3D.UI.Settings;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The stand-in engine, like the game's one main thread, keeps its objects, scriptables and lazily built tables
// (SeaWorld, the nav grid) unlocked; test classes that touch it at once race, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>The rules the sea, map, quest and shop jobs rest on, over the shipped catalogs
    /// (Maps/MapCatalog, Data/quests, the static NPC and economy tables). Nothing here changes a catalog.</summary>
    public class WorldRulesTests
    {
        /// <summary>
        /// Builds a captain with only level and deck counts set; named arguments pick which to
        /// change.
        /// </summary>
        static ProfileData Captain(int level = 1, int gold = 0, int elite = 0) => new ProfileData { level = level, goldDecks = gold, eliteDecks = elite };

        [Fact]
        public void MapGridLaysTheSeaOutFromTheGates()
        {
            // The first row runs east from emerald at (0,0); the second row, one step north,
            // begins at blackflame.
            foreach (var (id, x, y) in new[] { ("emerald", 0, 0), ("palmshade", 1, 0), ("lantern", 2, 0), ("corsair", 3, 0), ("blackflame", 0, 1), ("crownwater", 1, 1) })
                Assert.True(MapGrid.TryCoord(id, out var c) && c == new Vector2Int(x, y), id);
            Assert.False(MapGrid.TryCoord("atlantis", out _));
            Assert.Equal("crownwater", MapGrid.Neighbour("blackflame", EdgeDir.East).id);
            // From (1,1) south is (1,0), so South lowers y.
            Assert.Equal("palmshade", MapGrid.Neighbour("crownwater", EdgeDir.South).id);
            // Corsair has no neighbour to the north.
            Assert.Null(MapGrid.Neighbour("corsair", EdgeDir.North));
        }

        [Fact]
        public void ClampSailLetsShipsPastOpenEdgesOnly()
        {
            // Emerald's east side leads to palmshade, so x may run past the seam to 710, while its
            // closed south side holds z at -575.
            Assert.Equal(new Vector3(710f, 0f, -575f), MapGrid.ClampSail("emerald", new Vector3(900f, 0f, -900f)));
            // North leads to blackflame, so z reaches 710; the closed west side holds x at -575.
            Assert.Equal(new Vector3(-575f, 0f, 710f), MapGrid.ClampSail("emerald", new Vector3(-900f, 0f, 900f)));
            // Corsair has neither an east nor a north neighbour, so both axes stop at 575.
            Assert.Equal(new Vector3(575f, 0f, 575f), MapGrid.ClampSail("corsair", new Vector3(900f, 0f, 900f)));
            // An unknown map id is clamped on every side.
            Assert.Equal(new Vector3(-575f, 0f, 575f), MapGrid.ClampSail("atlantis", new Vector3(-900f, 0f, 900f)));
        }

        [Fact]
        public void ACrossedSeamArrivesInsideTheNextMapWithoutBouncingBack()
        {
            // 605.9 is still short of a crossing.
            Assert.False(MapGrid.Crossed(new Vector3(605.9f, 0f, 0f), out _));
            // Both coordinates here are past the seam, and the test expects West.
            Assert.True(MapGrid.Crossed(new Vector3(-700f, 0f, 650f), out var d));
            Assert.Equal(EdgeDir.West, d);
            foreach (EdgeDir leaving in Enum.GetValues(typeof(EdgeDir)))
            {
                var o = MapGrid.Outward(leaving);
                // For an outward (1,0,0) this is (705, 0, 700): 705 out along the leaving axis and
                // 700 along the edge.
                var exit = o * 705f + new Vector3(Mathf.Abs(o.z), 0f, Mathf.Abs(o.x)) * 700f;   // past the seam, near a corner
                Assert.True(MapGrid.Crossed(exit, out var edge) && edge == leaving, leaving.ToString());
                var at = MapGrid.ArrivalPoint(leaving, exit);
                // The arrival point must not count as a crossing itself, or the ship would be sent
                // straight back.
                Assert.False(MapGrid.Crossed(at, out _), leaving + " arrives at " + at);
                // The arrival must also land within 560 on both axes, inside the clamp of 575.
                Assert.True(Mathf.Abs(at.x) <= 560f && Mathf.Abs(at.z) <= 560f, leaving + " arrives at " + at);
            }
        }

        [Fact]
        public void SeaWorldZonesAndArenas()
        {
            Assert.True(SeaWorld.Active);
            Assert.Equal(new[] { "1-1", "2-1", "3-1", "4-1", "5-1", "5-2" }, SeaWorld.Regions.Select(r => r.code));
            // The seam between 1-1 and 2-1 lies at x 600; 2-1 is centred at x 1200, as the quest
            // test below shows.
            Assert.Equal("1-1", SeaWorld.ZoneAt(new Vector3(599f, 0f, 0f)).code);
            Assert.Equal("2-1", SeaWorld.ZoneAt(new Vector3(601f, 0f, 0f)).code);
            Assert.True(SeaWorld.IsPve(Vector3.zero));
            // A point 1200 north of the origin lies in a region that is not PvE.
            Assert.False(SeaWorld.IsPve(new Vector3(0f, 0f, 1200f)));
            Assert.Equal(SeaWorld.ArenaCount, SeaWorld.Arenas.Count);
            var b6 = SeaWorld.Arenas[5];
            Assert.Equal("B-6", b6.code);
            // The sixth arena, B-6, is centred at this offset.
            Assert.Equal(new Vector3(1200f, 0f, -3600f), b6.offset);
            // A point 250 east of the arena's centre still resolves to the same zone object.
            Assert.Same(b6, SeaWorld.ZoneAt(b6.offset + new Vector3(250f, 0f, 0f)));
            Assert.True(SeaWorld.InArena(b6.offset));
            Assert.Null(SeaWorld.Neighbour(b6, EdgeDir.East));
        }

        [Fact]
        public void SeaWorldClampPassesLinkedSidesAndHoldsOffTheRest()
        {
            // At x 601 the ship is just east of the linked seam, so x is left alone; the closed
            // south side moves z from -590 to -575.
            Assert.Equal(new Vector3(601f, 0f, -575f), SeaWorld.Clamp(new Vector3(601f, 0f, -590f)));     // palmshade: west linked, south not
            // The region centred at x 3600 is held at 575 east of its centre.
            Assert.Equal(new Vector3(3600f + 575f, 0f, 0f), SeaWorld.Clamp(new Vector3(3600f + 599f, 0f, 0f)));
            var b1 = SeaWorld.Arenas[0].offset;
            // Arenas are held to 275 from their centre on each axis: 290 becomes 275 and -299
            // becomes -275.
            Assert.Equal(b1 + new Vector3(275f, 0f, -275f), SeaWorld.Clamp(b1 + new Vector3(290f, 0f, -299f)));
        }

        [Fact]
        public void AShipsOwnSailOrderIsHeldOffAClosedEdge()
        {
            // Unnetworked, as a host's own order runs: palmshade's south edge is not linked.
            var ship = new GameObject("Sloop").AddComponent<SeeFight3D.Ships.ShipMotor>();
            // x 1200 is palmshade's centre, so the order runs toward its closed south side.
            ship.transform.position = new Vector3(1200f, 0f, -300f);
            ship.SailTo(new Vector3(1200f, 0f, -590f));
            Assert.Equal(new Vector3(1200f, 0f, -575f), ship.Destination);
            UnityEngine.Object.DestroyImmediate(ship.gameObject);
        }

        [Fact]
        public void MapSessionTravelsAndFallsBackToTheStart()
        {
            MapSession.TravelTo("lantern", "west");
            // Lantern's port is 7779, two above 7777, the start port that an unknown map falls
            // back to.
            Assert.Equal(7779, MapSession.Port);
            MapSession.TravelTo("atlantis", null);
            Assert.Null(MapSession.Current);
            Assert.Equal(7777, MapSession.Port);
            // Restores emerald so that later tests start from the usual session.
            MapSession.ResetToStart();
            Assert.Equal("emerald", MapSession.CurrentMapId);
            Assert.Null(MapSession.ArrivalGateId);
        }

        [Fact]
        public void QuestRefusalsInOrder()
        {
            var first = QuestCatalog.Get("q1_first_sail");
            var level2 = QuestCatalog.ForLevel(2).First();
            var p = Captain();
            Assert.Null(QuestCatalog.CannotTake(p, first));
            Assert.Equal("No such quest.", QuestCatalog.CannotTake(p, QuestCatalog.Get("no_such")));
            Assert.Equal("Reach level 2 first.", QuestCatalog.CannotTake(p, level2));
            // A level-2 captain may not take a level-1 quest.
            Assert.Equal("A quest of an earlier level.", QuestCatalog.CannotTake(Captain(2), first));
            var test = new QuestDef { id = "t1", level = 1, test = true };
            // A test quest at level 1 needs all 10 of that level's quests done.
            Assert.Equal("Finish all 10 quests of level 1 first.", QuestCatalog.CannotTake(p, test));
            // Three other level-1 quests fill the list up to the limit of 3.
            foreach (var q in QuestCatalog.ForLevel(1).Skip(1).Take(3)) p.quests.Add(new QuestActive { id = q.id });
            Assert.StartsWith("You already have 3 quests", QuestCatalog.CannotTake(p, first));
            // With the same count of 3, a duplicate id is reported as already listed, so the
            // duplicate check comes before the limit.
            p.quests[0].id = first.id;
            Assert.Equal("Already on your list.", QuestCatalog.CannotTake(p, first));
            // The quest is still listed, yet the done list wins, so "Already done." is checked
            // before list membership; the done list is comma-separated.
            p.questsDone = "x," + first.id;
            Assert.Equal("Already done.", QuestCatalog.CannotTake(p, first));
        }

        [Fact]
        public void QuestCompletesWhenEveryObjectiveIsMet()
        {
            // Progress equal to each objective's count completes the quest; a shorter array, one
            // count short, or null does not.
            var q = QuestCatalog.All.First(x => x.objectives.Length > 0);
            var full = q.objectives.Select(o => o.count).ToArray();
            Assert.True(QuestCatalog.Complete(q, new QuestActive { id = q.id, progress = full }));
            Assert.False(QuestCatalog.Complete(q, new QuestActive { id = q.id, progress = full.Take(full.Length - 1).ToArray() }));
            full[^1]--;
            Assert.False(QuestCatalog.Complete(q, new QuestActive { id = q.id, progress = full }));
            Assert.False(QuestCatalog.Complete(q, null));
        }

        [Fact]
        public void AMapsLevelComesFromItsCode()
        {
            // The level is the number before the dash: "3-2" gives 3; zero, a missing number, an
            // arena code or null all give 1.
            foreach (var (code, level) in new[] { ("3-2", 3), ("0-1", 1), ("-2", 1), ("B-1", 1), (null, 1) })
                Assert.Equal(level, QuestCatalog.MapLevel(code));
        }

        [Fact]
        public void QuestPointsSitInTheirMapsRegion()
        {
            Assert.True(QuestCatalog.WorldPos("2-1", 10f, -20f, out var at));
            // Region 2-1 is centred at x 1200, so the local point (10, -20) maps to (1210, 0,
            // -20); an unknown code returns false.
            Assert.Equal(new Vector3(1210f, 0f, -20f), at);
            Assert.False(QuestCatalog.WorldPos("9-9", 10f, -20f, out _));
        }

        [Fact]
        public void NpcObjectNamesResolveBackToTheirType()
        {
            // Every NPC type, named in every sea-1 zone and in arena B-1 with index 3, must
            // resolve back to that same type.
            foreach (var t in NpcCatalog.All)
                foreach (var zone in NpcCatalog.Sea1.Keys.Append("B-1"))
                    Assert.Same(t, NpcCatalog.FromName(NpcCatalog.ObjectName(t, zone, 3)));
            Assert.All(NpcCatalog.Sea1.Values.SelectMany(s => s), s => Assert.NotNull(NpcCatalog.Get(s.type)));
            // This name resolves to no type, yet SinkXp still prices it at 400 XP.
            Assert.Null(NpcCatalog.FromName("Npc_PirateHeavy_ghost_1-1_0"));
            Assert.Equal(400, EconomyCatalog.SinkXp("Npc_PirateHeavy_ghost_1-1_0"));
        }

        [Fact]
        public void DeckBerthsCapAtEightAndEliteReplacesGold()
        {
            // With 7 gold decks, an eighth berth is free, so the purchase passes without replacing
            // anything.
            Assert.Null(EconomyCatalog.DeckBuyCheck(Captain(gold: 7), false, out var replaces));
            Assert.False(replaces);
            // 4 gold plus 4 elite fills all 8 berths, so a gold deck is refused while an elite one
            // replaces a gold.
            Assert.NotNull(EconomyCatalog.DeckBuyCheck(Captain(gold: 4, elite: 4), false, out _));
            Assert.Null(EconomyCatalog.DeckBuyCheck(Captain(gold: 4, elite: 4), true, out replaces));
            Assert.True(replaces);
            Assert.StartsWith("All 8 deck berths hold elite", EconomyCatalog.DeckBuyCheck(Captain(elite: 8), true, out _));
            // With gold at -3 there is no gold deck to replace, so the elite deck fits without
            // replacing.
            Assert.Null(EconomyCatalog.DeckBuyCheck(Captain(gold: -3, elite: 7), true, out replaces));
            Assert.False(replaces);
        }

        [Fact]
        public void TrimEquippedStripsTheLastStacksDownToTheSlots()
        {
            var p = Captain(gold: 1);   // 20 + 6 slots
            p.cannons.Add(new CannonStack { type = "pdr8", owned = 20, equipped = 20 });
            p.cannons.Add(new CannonStack { type = "pdr12", owned = 7, equipped = 7 });
            p.cannons.Add(new CannonStack { type = "pdr16", owned = 3, equipped = 1 });
            Assert.Equal(26, EconomyCatalog.CannonSlots(p));
            // 28 cannons are equipped against 26 slots; the two extra come off the end: pdr16 goes
            // from 1 to 0, then pdr12 from 7 to 6.
            Assert.Equal(2, EconomyCatalog.TrimEquipped(p));
            Assert.Equal(new[] { 20, 6, 0 }, p.cannons.Select(c => c.equipped));
        }

        [Fact]
        public void LevelsStartAtTheirThresholdAndCap()
        {
            // XpFor(l) must be exactly where level l starts, and one XP less must still be level
            // l-1.
            for (int l = 2; l <= EconomyCatalog.MaxLevel; l++)
            {
                Assert.Equal(l, EconomyCatalog.LevelOf(EconomyCatalog.XpFor(l)));
                Assert.Equal(l - 1, EconomyCatalog.LevelOf(EconomyCatalog.XpFor(l) - 1));
            }
            for (int l = 1; l <= EconomyCatalog.MaxEliteLevel; l++)
                Assert.Equal(l, EconomyCatalog.EliteLevelOf(EconomyCatalog.ElpFor(l)));
            // Any XP beyond the last threshold stays capped, even long.MaxValue.
            Assert.Equal(EconomyCatalog.MaxLevel, EconomyCatalog.LevelOf(long.MaxValue));
            Assert.Equal(EconomyCatalog.MaxEliteLevel, EconomyCatalog.EliteLevelOf(long.MaxValue));
            // Elite levels start at 1, so zero ELP is elite level 0.
            Assert.Equal(0, EconomyCatalog.EliteLevelOf(0));
        }

        [Fact]
        public void TheLargestAffordableAmmoBatchJustFitsThePurse()
        {
            // Gold and pearls are set to the same purse, so each entry's currency holds the
            // amount.
            foreach (var e in LoadoutCatalog.All.Where(e => e.Category == LoadoutCategory.Ammo && e.PricePer100 > 0))
                foreach (long purse in new long[] { 0, 1, 45, 98_765 })
                {
                    var p = new ProfileData { gold = purse, pearls = purse };
                    long n = CaptainProfile.MaxAffordableShots(e, p);
                    // Ammo priced in event currency cannot be bought with gold or pearls, so the
                    // count is 0.
                    if (e.PriceCurrency == Currency.Event) { Assert.Equal(0, n); continue; }
                    Assert.True(CaptainProfile.AmmoPrice(e, n) <= purse, e.Id);
                    // One shot more must cost more than the purse, unless n already hit the order
                    // cap.
                    if (n < CaptainProfile.MaxAmmoOrder) Assert.True(CaptainProfile.AmmoPrice(e, n + 1) > purse, e.Id);
                }
        }

        [Fact]
        public void KeyBindingsHaveOneKeyEachAndRebindingSwaps()
        {
            var binds = (Bind[])Enum.GetValues(typeof(Bind));
            KeyBindings.ResetAll();
            // After a reset, the number of distinct keys other than None equals the number of
            // binds, so no two binds share a key.
            Assert.Equal(binds.Length, binds.Select(KeyBindings.Get).Where(k => k != Key.None).Distinct().Count());
            // Q belongs to Quests by default, so rebinding Attack to Q moves Attack's old key
            // Digit1 to Quests.
            KeyBindings.Set(Bind.Attack, Key.Q);
            SettingsStore.SetString("SeeFight3D.Key.Fire", "None");   // a stored None (or an unknown name) loads as the default
            KeyBindings.ReloadFromStore();
            Assert.Equal(Key.Q, KeyBindings.Get(Bind.Attack));
            Assert.Equal(Key.Digit1, KeyBindings.Get(Bind.Quests));
            Assert.Equal(Key.F, KeyBindings.Get(Bind.Fire));
            KeyBindings.ResetAll();
            // Reset gives Quests its default Q again.
            Assert.Equal(Key.Q, KeyBindings.Get(Bind.Quests));
        }
    }

    /// <summary>Realm choice reads the command line, so these share the collection of the other test that sets it.</summary>
    [Collection("command line")]
    public class WorldRulesRealmTests
    {
        /// <summary>
        /// The runtime's private store of command-line arguments; the test relies on
        /// GetCommandLineArgs reading from it.
        /// </summary>
        static readonly FieldInfo Args = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);

        static void Run(params string[] args)
        {
            Args.SetValue(null, args);
            // Clearing the cached realm list makes the next RealmCatalog access read the new
            // arguments.
            typeof(RealmCatalog).GetField("_realms", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);   // read once per process
        }
        static string Selected(params string[] args) { Run(args); return RealmCatalog.Selected.id; }

        [Fact]
        public void RealmSelectionHonoursFlagsThenTheSavedChoice()
        {
            // The real arguments are kept and put back in finally, so other tests see them
            // unchanged.
            var was = Environment.GetCommandLineArgs();
            try
            {
                Run("game");
                Assert.Equal(new[] { "local" }, RealmCatalog.All.Select(r => r.id));
                Run("game", "--dev-realms");
                Assert.Equal(new[] { "local", "local-dev" }, RealmCatalog.All.Select(r => r.id));
                RealmCatalog.Selected = RealmCatalog.All[1];
                Assert.Equal("local-dev", RealmCatalog.Selected.id);
                // The dev realm runs at port offset 100, the same offset the start tests give
                // their map server.
                Assert.Equal(100, RealmCatalog.PortOffset);
                Assert.Equal("local", Selected("game", "--join-local"));
                // An explicit --realm outranks --join-local.
                Assert.Equal("local-dev", Selected("game", "--join-local", "--realm", "local-dev"));
                // An unknown realm falls back to local, and --port-offset sets the offset
                // directly.
                Assert.Equal("local", Selected("game", "--realm", "nowhere", "--port-offset", "7"));
                Assert.Equal(7, RealmCatalog.PortOffset);
                Run("game", "-batchmode", "--realm", "local-dev");
                // With -batchmode the offset is 0, even with the dev realm named.
                Assert.Equal(0, RealmCatalog.PortOffset);
            }
            finally { Run(was); }
        }
    }

    static class TestProcess
    {
        /// <summary>The stand-in finds 002_SeeFight3D/Resources from the working folder or the test binaries; a build
        /// outside the tree (-p:ArtifactsPath) has neither, so the tests then run from the repo root. PlayerPrefs
        /// (KeyBindings, the saved realm) go to a temporary folder, never the user's.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            // Walks up the parent folders until one holds 002_SeeFight3D/Resources; a null parent
            // ends the walk with false.
            static bool InTree(string d) =>
                d != null && (Directory.Exists(Path.Combine(d, "002_SeeFight3D", "Resources")) || InTree(Path.GetDirectoryName(d)));
            if (!InTree(Directory.GetCurrentDirectory()) && !InTree(AppContext.BaseDirectory))
                Directory.SetCurrentDirectory(Path.GetFullPath(Path.Combine(Source(), "..", "..")));
            // A persistent data path that is already set is kept as it is.
            if (Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") != null) return;
            var prefs = Directory.CreateTempSubdirectory("sf3d-tests-prefs-").FullName;
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", prefs);
            // The temporary prefs folder is removed when the process exits; an error is ignored.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(prefs, true); } catch (Exception) { } };
        }

        /// <summary>
        /// CallerFilePath fills in this source file's compile-time path.
        /// </summary>
        static string Source([CallerFilePath] string path = "") => Path.GetDirectoryName(path);
    }
}
