/*
 * Upgrades a ProfileData in place from its stored version to Current, one step at a time. Each
 * block runs only while version is below its threshold and then raises version, so a version-1
 * profile passes through every block in order and a version-10 profile runs only the last one.
 * Later blocks build on earlier ones: the version-3 design pass works on the designs and
 * activeDesign that version 2 filled in. A profile already at Current or above is left untouched,
 * and a null profile is ignored.
 */
using System;
using SeeFight3D.Combat;

namespace SeeFight3D.Net.Profiles
{
    public static class ProfileMigrations
    {
        public const int Current = 11;

        public static void Apply(ProfileData p)
        {
            // Maps four legacy design keys to their replacements and returns any other key
            // unchanged, null included.
            string RenameDesign(string k)
            {
                return k == "elite_spike14" ? "elite_14"
                    : k == "elite_spike17" ? "elite_17"
                    : k == "elite_spike20" ? "elite_20"
                    : k == "elite_redredemption" ? "elite_26"
                    : k;
            }

            // The helper above is a local function, so this null check is still the first
            // statement that runs.
            if (p == null) return;
            if (p.version < 2)
            {
                // Seeds start stock only for limited cannon entries at catalog index 23 or above
                // that the player holds none of, so existing counts are never overwritten.
                foreach (LoadoutEntry e in LoadoutCatalog.All)
                    if (e.Category == LoadoutCategory.Cannon && !e.Unlimited && e.StartCount > 0
                        && p.Count(e.Id) == 0 && e.Index >= 23)
                        p.SetCount(e.Id, e.StartCount);
                if (p.cannons.Count == 0) p.cannons.Add(new CannonStack { type = "pdr12", owned = 20, equipped = 20 });
                if (string.IsNullOrEmpty(p.activeDesign)) p.activeDesign = "elite_1";
                if (!p.designs.Contains("elite_1")) p.designs.Add("elite_1");
                // Recomputes both levels from the stored point totals instead of trusting the
                // saved values.
                p.level = EconomyCatalog.LevelOf(p.xp);
                p.eliteLevel = EconomyCatalog.EliteLevelOf(p.elitePoints);
                p.version = 2;
            }
            if (p.version < 3)
            {
                // Designs are renamed before filtering, so an old key still resolves through
                // DesignCatalog.Find.
                p.activeDesign = RenameDesign(p.activeDesign);
                var ownedDesigns = new System.Collections.Generic.List<string>();
                foreach (string id in p.designs)
                {
                    DesignDef d = DesignCatalog.Find(RenameDesign(id));
                    // Keeps only catalog designs of Event kind and dedupes by the resolved Id, so
                    // "elite_spike14" and "elite_14" in the same list collapse into one "elite_14"
                    // entry.
                    if (d != null && d.Kind == DesignKind.Event && !ownedDesigns.Contains(d.Id)) ownedDesigns.Add(d.Id);
                }
                p.designs = ownedDesigns;
                // Falls back to the default design when the renamed active design is no longer
                // owned under the filtered list.
                if (!DesignCatalog.Owned(p, p.activeDesign)) p.activeDesign = "elite_1";
                p.version = 3;
            }
            if (p.version < 4)
            {
                p.eliteLevel = EconomyCatalog.EliteLevelOf(p.elitePoints);
                p.version = 4;
            }
            if (p.version < 5)
            {
                // Clamps elite decks to 0..8 and gold decks to what is left, keeping the sum at 8
                // or less; eliteDecks 10 and goldDecks 3 become 8 and 0, while -2 and 9 become 0
                // and 8.
                p.eliteDecks = Math.Min(Math.Max(0, p.eliteDecks), 8);
                p.goldDecks = Math.Max(0, Math.Min(p.goldDecks, 8 - p.eliteDecks));
                // Runs after the clamp, so any use of deck counts inside it sees the clamped
                // values.
                EconomyCatalog.TrimEquipped(p);
                p.version = 5;
            }
            if (p.version < 6)
            {
                string[] droppedShots = { "round_shot", "chain_shot", "grape_shot", "heated_shot",
                    "stone_shot", "splinter_shot", "hollow_shot", "explosive_shot", "shrapnel_shot",
                    "ice_shot", "skull_shot" };
                for (int i = 0; i < droppedShots.Length; i++)
                {
                    string id = droppedShots[i];
                    // Removed from both the hold and storage, leaving no copy of a dropped shot
                    // anywhere.
                    p.hold.RemoveAll(s => s.id == id);
                    p.storage.RemoveAll(s => s.id == id);
                }
                foreach (LoadoutEntry e in LoadoutCatalog.All)
                    if (e.Category == LoadoutCategory.Cannon && !e.Retired && e.StartCount > 0
                        && p.Count(e.Id) == 0) p.SetCount(e.Id, e.StartCount);
                p.version = 6;
            }
            if (p.version < 7)
            {
                // Unlike the cannon-only passes, this one seeds entries of any category at index
                // 30 or above.
                foreach (LoadoutEntry e in LoadoutCatalog.All)
                    if (e.Index >= 30 && !e.Retired && e.StartCount > 0 && p.Count(e.Id) == 0)
                        p.SetCount(e.Id, e.StartCount);
                p.version = 7;
            }
            if (p.version < 8)
            {
                string[] droppedConsumables = { "repair_kit", "oak_planks", "sailcloth" };
                for (int i = 0; i < droppedConsumables.Length; i++)
                {
                    string id = droppedConsumables[i];
                    p.hold.RemoveAll(s => s.id == id);
                    p.storage.RemoveAll(s => s.id == id);
                }
                p.version = 8;
            }
            if (p.version < 9)
            {
                foreach (string id in new[] { "tortuga_light", "teleport_compass" })
                {
                    // A negative index means the id is not in the catalog, and that id is skipped.
                    int idx = LoadoutCatalog.IndexOf(id);
                    LoadoutEntry e = idx >= 0 ? LoadoutCatalog.All[idx] : null;
                    if (e != null && e.StartCount > 0 && p.Count(id) == 0) p.SetCount(id, e.StartCount);
                }
                p.version = 9;
            }
            if (p.version < 10)
            {
                p.level = UnityEngine.Mathf.Clamp(p.level, 1, 6);
                // A profile deserialized without the list gets an empty one before quests are
                // added to it.
                if (p.quests == null) p.quests = new System.Collections.Generic.List<QuestActive>();
                QuestDef def = QuestCatalog.Get(p.questId);
                // Moves the legacy single-quest fields into the quests list, but only for a known
                // quest that is neither done nor already active.
                if (def != null && !QuestCatalog.IsDone(p, def.id) && QuestCatalog.Active(p, def.id) == null)
                {
                    var q = new QuestActive
                    {
                        id = def.id,
                        progress = new int[def.objectives.Length],
                        accepted = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    };
                    // Carries old progress into the first objective, capped at its count: progress
                    // 7 against a count of 5 stores 5.
                    if (q.progress.Length > 0) q.progress[0] = Math.Min(p.questProgress, def.objectives[0].count);
                    p.quests.Add(q);
                }
                // Legacy fields are cleared even when no quest was carried over, so this
                // conversion runs once.
                p.questId = "";
                p.questProgress = 0;
                p.version = 10;
            }
            if (p.version < Current)
            {
                // Raises the copper harpoon count to at least 200 but never lowers a larger one.
                if (p.Count("harpoon_copper") < 200)
                    p.SetCount("harpoon_copper", 200);
                // This last block writes Current directly rather than a fixed number.
                p.version = Current;
            }
        }
    }
}
