/*
 * Bit flags for the actions a guild rank is allowed, combinable with bitwise OR.
 */
using System;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// What a rank may do.
    /// </summary>
    [Flags]
    public enum GuildRight
    {
        None            = 0,
        EditInfo        = 1 << 0,
        Applications    = 1 << 1,
        Kick            = 1 << 2,
        Announce        = 1 << 3,
        Payout          = 1 << 4,
        ManageRanks     = 1 << 5,
        BuildTowers     = 1 << 6,
        /// <summary>
        /// 127 is the seven flags above ORed together: 1+2+4+8+16+32+64.
        /// </summary>
        All             = 127,
    }
}
