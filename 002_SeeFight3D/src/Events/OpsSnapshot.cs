using System;

namespace SeeFight3D.Events
{
    // Serialized as JSON; field names are lower camel by design.
    [Serializable] public sealed class OpsMap
    {
        public string code, id, name;
        public int players, npcs, bosses, eventNpcs, glitters;
        public bool pve;
        public string[] events;
    }

    [Serializable] public sealed class OpsNpc
    {
        public ulong id;
        public string type, name, map, kind;
        public float hp, maxHp, x, z;
        public bool sunk;
    }
}
