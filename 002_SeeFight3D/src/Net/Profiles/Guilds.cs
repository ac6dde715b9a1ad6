using System;
using System.Collections.Generic;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// A crew, with its shared vault.
    /// </summary>
    [Serializable]
    public sealed class Guild
    {
        public string id;
        public string name;
        public string tag;                     // 3-5 letters, for the board
        public string description = "";
        public string motd;                    // message of the day, shown on entry
        public bool open = true;
        public long created;                   // unix seconds
        public List<GuildMember> members = new List<GuildMember>();
        public List<GuildMember> applicants = new List<GuildMember>();
        public List<GuildNote> announcements = new List<GuildNote>();
        public List<GuildLog> log = new List<GuildLog>();
        public long gold;                                 // the crew vault
        public long pearls;
        /// <summary>What an officer may do without being the leader. A
        /// member's role decides which of these rights they hold.</summary>
        public int officerRights = 79;
        public int memberRights;

        // Share of a leader's payout that the crew vault keeps.
        public const int PayoutFeePercent = 10;
        /// <summary>
        /// Integer division rounds the net down. Example: 1000 gives 900, and 15 gives 13 (1350 /
        /// 100).
        /// </summary>
        public static long PayoutNet(long amount) => amount * (100 - PayoutFeePercent) / 100;
        public const int MaxMembers = 50;
        public const int MaxApplicants = 30;
        public const int MaxLog = 120;
        public const int MaxNotes = 20;

        public GuildMember Find(string uid)
        {
            return members.Find(m => m.uid == uid);
        }

        public GuildMember Leader => members.Find(m => m.role == "leader");

        public GuildRight Rights(string role)
        {
            // The leader holds every right whatever the stored sets say.
            if (role == "leader") return GuildRight.All;
            if (role == "officer") return (GuildRight)officerRights;
            if (role == "member") return (GuildRight)memberRights;
            // Any other role, applicant included, holds no rights.
            return GuildRight.None;
        }

        public bool Can(string uid, GuildRight r)
        {
            var m = Find(uid);
            // Every requested bit must be held; a uid that is not a member is always refused.
            return m != null && (Rights(m.role) & r) == r;
        }
    }

    [Serializable]
    public sealed class GuildMember
    {
        public string uid;
        public string name;
        public string role;       // leader / officer / member / applicant
        public long joined;       // unix seconds
        // Running totals of what this member has put in.
        public long donatedGold;
        public long donatedPearls;
        public long pendingGold;
    }

    [Serializable]
    public sealed class GuildNote
    {
        public string id;
        public string by;         // who posted it
        public string text;
        public long t;            // unix seconds
    }

    [Serializable]
    public sealed class GuildLog
    {
        public long t;            // unix seconds
        public string kind;
        public string who;
        public string text;       // the record in words
    }

    /// <summary>One row of the crews board.</summary>
    [Serializable]
    public sealed class GuildSummary
    {
        public string id;
        public string name;
        public string tag;
        public string leader;
        public string motd;
        public bool open;
        public int members;
    }

    /// <summary>What a client's own screen needs: the crew it belongs to,
    /// if any, its role there, and the crews board.</summary>
    [Serializable]
    public sealed class GuildReply
    {
        public Guild mine;                 // null until joined
        public string myRole;
        public List<GuildSummary> list;    // the board

        public List<GuildTag> tags;
        public string pending;

        /// <summary>
        /// A crew with an empty id counts as no crew.
        /// </summary>
        public bool InGuild => mine != null && !string.IsNullOrEmpty(mine.id);
    }

    /// <summary>A captain's crew tag.</summary>
    [Serializable]
    public sealed class GuildTag
    {
        public string uid;
        public string id;
        public string name;
        public string tag;
        public long pendingGold;
    }

}
