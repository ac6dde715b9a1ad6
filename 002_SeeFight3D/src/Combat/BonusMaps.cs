/*
 * Defines the three bonus maps and turns a map definition and a wave index into that wave's enemy
 * ship ids, XP share, hull value and payout, plus a final payout with one random prize. Waves are
 * zero-based, and the last wave is Waves - 1. Map pieces are stored on the player profile;
 * AddPieces converts each full set of pieces into a returned count. Npcs is a shared set of live
 * bonus NPC hulls that other code fills, and IsBonusNpc only reads it.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using SeeFight3D.Net.Profiles;          // v33: BonusProgress
using SeeFight3D.World.Maps;            // v39

namespace SeeFight3D.Combat {
    // v17: Criaturas dos Mapas Bônus (fora da lista de mapas; rota = rota de troca)
    public static class BonusMaps {
        public sealed class Def {
            /// <summary>
            /// Ships is ordered from early-wave to late-wave hulls, Boss is added on the final wave
            /// only, and Pieces is how many pieces make one map.
            /// </summary>
            public string Id, Name; public int Item, Waves, Tier; public string[] Ships; public string Boss; public string MapId;
            public int Pieces; public long TotalXp; public float BossMul = 5f;
        }
        /// <summary>
        /// Prize is a display string that only CompletionPay sets; WavePay leaves it null.
        /// </summary>
        public struct Pay { public long Gold, Pearls, Xp; public List<(string id, int qty)> Items; public string Prize; }
        /// <summary>
        /// ByItem and ById scan this array in order, so with a duplicate key the first entry wins.
        /// </summary>
        public static readonly Def[] All = {
            new Def { Id = "map_kraken", Name = "Kraken's Maw", Item = 11, Waves = 10, Tier = 1, MapId = "bonus_kraken", Pieces = 5, TotalXp = 8000,
                Ships = new[]{"maw_cutter","maw_cutter","maw_reaver","maw_reaver"}, Boss = "maw_leviathan", BossMul = 4f },
            new Def { Id = "map_frozen", Name = "Frozen Armada", Item = 12, Waves = 20, Tier = 2, MapId = "bonus_frozen", Pieces = 8, TotalXp = 22000,
                Ships = new[]{"frost_sloop","frost_frigate","frost_frigate","frost_warden"}, Boss = "rimewing", BossMul = 5f },
            new Def { Id = "map_gilded", Name = "Gilded Atoll", Item = 13, Waves = 30, Tier = 3, MapId = "bonus_gilded", Pieces = 12, TotalXp = 42000,
                Ships = new[]{"gilded_privateer","gilded_galleon","gilded_privateer","gilded_galleon"}, Boss = "gilded_behemoth", BossMul = 6f },
        };
        public const float Countdown = 15f, TransitionDelay = 0.9f;
        public const float RingMin = 140f, RingMax = 200f, LeashRange = 500f, SpreadHalf = 250f, SpreadMinFromShip = 150f;   // v39

        //  NPCs vivos dos bonus canonicos, com referencia direta no objeto (nao dependem de
        // substring do nome).
        public static readonly HashSet<ShipHullHealth> Npcs = new HashSet<ShipHullHealth>();
        /// <summary>
        /// Checks membership by object reference; a null hull returns false.
        /// </summary>
        public static bool IsBonusNpc(ShipHullHealth h) => h != null && Npcs.Contains(h);

        public static Def ByItem(int item) { foreach (var c in All) if (c.Item == item) return c; return null; }
        public static Def ById(string id) { foreach (var c in All) if (c.Id == id) return c; return null; }
        /// <summary>
        /// Counts the pieces the profile holds for this map, read from the wave field of its
        /// BonusProgress entry; returns 0 for a null profile, list or def, or when there is no
        /// entry.
        /// </summary>
        public static int PiecesHeld(ProfileData p, Def d) {
            if (p?.bonusPieces == null || d == null) return 0;
            foreach (var b in p.bonusPieces) if (b.id == d.Id) return b.wave;   // v33: campo reaproveitado = pedacos
            return 0;
        }
        /// <summary>
        /// Adds n pieces and returns how many full maps they complete, keeping the remainder: with
        /// Pieces 5, 3 held plus 9 gives 12, returns 2 and leaves 2. A Pieces value of 0 or less
        /// counts as 1.
        /// </summary>
        public static int AddPieces(ProfileData p, Def d, int n) {
            if (p == null || d == null || n <= 0) return 0;
            p.bonusPieces ??= new List<BonusProgress>();
            var b = p.bonusPieces.Find(x => x.id == d.Id);
            if (b == null) { b = new BonusProgress { id = d.Id, wave = 0 }; p.bonusPieces.Add(b); }
            b.wave += n;
            int minted = 0, pc = Mathf.Max(1, d.Pieces);
            while (b.wave >= pc) { b.wave -= pc; minted++; }
            return minted;
        }
        /// <summary>
        /// Returns null for a null def, an empty MapId, or a catalog that fails to load.
        /// </summary>
        public static MapDefinition MapOf(Def d)   // v62 — definicao do mapa-instancia (scripted), no catalogo
            => d != null && !string.IsNullOrEmpty(d.MapId) ? MapCatalog.Load()?.Get(d.MapId) : null;
        public static List<string> WaveShips(Def d, int w, System.Random rng) {
            var list = new List<string>();
            // Ship count grows by one every three waves: wave 0 gives 2, wave 9 gives 5, and wave
            // 15 and later cap at 7.
            int count = Mathf.Clamp(2 + w / 3, 2, 7);
            // Maps wave progress onto the Ships array; for Kraken (4 ships, 10 waves) wave 5 gives
            // 20/10 = index 2 and wave 9 gives index 3.
            int idx = Mathf.Clamp(w * d.Ships.Length / Mathf.Max(1, d.Waves), 0, d.Ships.Length - 1);
            // Next(0, 2) yields 0 or 1, so each ship is the current tier or the one before it,
            // floored at index 0.
            for (int i = 0; i < count; i++) list.Add(d.Ships[Mathf.Max(0, idx - rng.Next(0, 2))]);
            if (w == d.Waves - 1 && !string.IsNullOrEmpty(d.Boss)) list.Add(d.Boss);
            return list;
        }
        /// <summary>
        /// Gives each wave an equal integer share and hands the remainder to the last wave, so the
        /// shares sum to TotalXp: 100 XP over 3 waves gives 33, 33, 34.
        /// </summary>
        public static long WaveXp(Def d, int w) { long per = d.TotalXp / Math.Max(1, d.Waves); return w == d.Waves - 1 ? d.TotalXp - per * (d.Waves - 1) : per; }
        /// <summary>
        /// Floors the map average at 400 and scales it from 0.8× at wave 0, adding 0.04 per wave,
        /// so wave 10 gets 1.2×.
        /// </summary>
        public static float HullFor(float mapAverage, int w) => Mathf.Max(400f, mapAverage) * (0.8f + 0.04f * w);
        public static Pay WavePay(Def d, int w) {
            int t = d.Tier;
            // Integer math: tier 1 pays 3000 gold at wave 0 and 6000 at wave 5, and pearls are 10
            // per tier plus the wave index.
            var p = new Pay { Gold = 3000L * t * (5 + w) / 5, Pearls = 10L * t + w, Xp = WaveXp(d, w),
                Items = new List<(string, int)> { ("keen_powder", 10 * t), ("bronze_plates", 5 * t) } };
            // Odd-numbered waves also pay harpoon steel equal to the tier.
            if (w % 2 == 1) p.Items.Add(("harpoon_steel", t));
            return p;
        }
        public static Pay CompletionPay(Def d, System.Random rng) {
            int t = d.Tier;
            // Tiers 1 and 2 have explicit values and any other tier gets the largest payout. Xp
            // stays 0 because XP is paid per wave.
            var p = new Pay { Gold = t == 2 ? 400000L : t == 1 ? 150000L : 800000L, Pearls = t == 2 ? 2500 : t == 1 ? 1000 : 5000, Xp = 0,
                Items = new List<(string, int)> { ("keen_powder", 300 * t), ("bronze_plates", 150 * t), ("harpoon_steel", 15 * t) } };
            var prizes = t == 2 ? new[] { ("tide_hourglass", 2), ("fog_pot", 10), ("red_fury", 6), ("menders_elixir", 5) }
                : t == 1 ? new[] { ("tide_hourglass", 1), ("fog_pot", 5), ("red_fury", 3) }
                : new[] { ("tide_hourglass", 3), ("fog_pot", 15), ("red_fury", 10), ("lava", 300), ("harpoon_damask", 20) };
            // Picks one prize uniformly from the tier's table and adds it to the item list.
            var pick = prizes[rng.Next(prizes.Length)]; p.Items.Add(pick);
            // Uses the loadout catalog name when the id is found and the raw id otherwise, giving
            // text like "5 x <name>".
            int idx = LoadoutCatalog.IndexOf(pick.Item1); p.Prize = $"{pick.Item2} x {(idx >= 0 ? LoadoutCatalog.All[idx].Name : pick.Item1)}";
            return p;
        }
    }
}
