/*
 * Serializable shapes for event data: a spawn entry (NPC type, position, wave, boss flag, count,
 * zone, spawn radius, health and damage scaling) and a reward (currencies, minimum damage share,
 * top bonus, crew prize and days).
 */
using System;

namespace SeeFight3D.Events
{
    [Serializable]
    public sealed class EventSpawnDef
    {
        public string npcType;
        public float x;
        public float z;
        public int wave;
        public bool boss;
        public int count = 1;
        public string zone = "1-1";
        public float radius = 120f;
        public float hpMultiplier = 1f;
        public float damageMultiplier = 1f;
    }

    [Serializable]
    public sealed class EventRewardDef
    {
        public long gold;
        public long xp;
        public long pearls;
        public float minDamageShare = 0.05f;
        public float topBonus = 0.50f;
        public string topCrew = "";
        public int topCrewDays = 1;
    }
}
