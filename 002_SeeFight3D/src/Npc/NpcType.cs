using UnityEngine;

namespace SeeFight3D.Npc
{
    /// One NPC type: its hull and look, combat stats, behaviour flags and rewards.
    public sealed class NpcType
    {
        public string id;
        public string name;
        public NpcHull hull;
        public string visual;
        public float hp;
        public bool aggressive;
        public long gold;
        public long xp;
        public long pearls;
        public bool boss;
        public bool creature;
        public bool oneOff;
        public bool leashed;
        public float hpMin;
        public float hpMax;
        public float damageMin;
        public float damageMax;
        public bool anchored;
        public float respawnSeconds;
        public bool fixedReward;
        public bool burningSails;
        public bool admiral;
        public bool wreck;
        public bool structure;
        public string blurb;
        /// <summary>
        /// Defaults apply when a catalog entry leaves these fields unset.
        /// </summary>
        public float damage = 1f;
        public float cruise = 6f;
        public long renown = 1L;
        public int lootTier = 1;
    }

    /// Where and how many of a type appear in a region.
    public sealed class NpcSpawn
    {
        public string type;
        public int count;
        public Vector3 center;
        public float radius;
        public bool exact;
    }
}
