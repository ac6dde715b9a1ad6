/*
 * Kinds of pickup that can be collected, stored as a byte.
 */
namespace SeeFight3D.World
{
    public enum GlitterKind : byte { Gold, Xp, Pearls, Hull, Ammo, LionChest }
}
