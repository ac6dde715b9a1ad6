using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    // Guilds: the players' guild_* orders (GuildWindow) and the map servers' tags, claims,
    // donations and tower payments.
    public sealed partial class ProfileService
    {
        const string NoRight = "Your rank may not do that.";
        readonly Dictionary<string, Guild> _guilds = new Dictionary<string, Guild>();

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        Guild GuildOf(string uid) => _guilds.Values.FirstOrDefault(g => g.Find(uid) != null);

        void SaveGuild(Guild g) => _store.SaveGuild(g.id, JsonUtility.ToJson(g));

        static void Log(Guild g, string kind, string who, string text)
        {
            g.log.Insert(0, new GuildLog { t = Now, kind = kind, who = who, text = text });
            if (g.log.Count > Guild.MaxLog) g.log.RemoveRange(Guild.MaxLog, g.log.Count - Guild.MaxLog);
        }

        /// <summary>The caller's own picture: their guild and role, or the guild they applied to.</summary>
        ProfileResponse GuildState(string uid)
        {
            var g = GuildOf(uid);
            var rep = new GuildReply
            {
                mine = g,
                myRole = g?.Find(uid)?.role,
                pending = g == null ? _guilds.Values.FirstOrDefault(x => x.applicants.Exists(a => a.uid == uid))?.name : null,
            };
            return new ProfileResponse { ok = true, state = JsonUtility.ToJson(rep) };
        }

        ProfileResponse GuildOp(ProfileRequest r)
        {
            var uid = SessionUid(r.token);
            if (uid == null) return Fail(SignInFirst);
            string err = null;
            if (r.op == "guild_list") return GuildList((r.line ?? "").Trim());
            if (r.op == "guild_create") err = GuildCreate(uid, r);
            else if (r.op == "guild_join") err = GuildJoin(uid, r.uid);
            else if (r.op != "guild_me")
            {
                var g = GuildOf(uid);
                if (g == null) return Fail("You are not in a guild.");
                err = GuildAct(g, g.Find(uid), r);
                if (_guilds.ContainsKey(g.id)) SaveGuild(g);
            }
            return err != null ? Fail(err) : GuildState(uid);
        }

        ProfileResponse GuildList(string search)
        {
            var list = _guilds.Values
                .Where(g => search.Length == 0 || g.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                                               || g.tag.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(g => g.members.Count).ThenBy(g => g.name, StringComparer.OrdinalIgnoreCase).Take(50)
                .Select(g => new GuildSummary { id = g.id, name = g.name, tag = g.tag, leader = g.Leader?.name, motd = g.motd,
                                                open = g.open, members = g.members.Count })
                .ToList();
            return new ProfileResponse { ok = true, state = JsonUtility.ToJson(new GuildReply { list = list }) };
        }

        /// <summary>Null when the name and tag are good and free; else why not.</summary>
        string CheckNameTag(Guild self, string name, string tag)
        {
            if (name != null && (name.Length < 3 || name.Length > 24 || !ValidName(name)))
                return "A guild name needs 3 to 24 letters, digits or spaces.";
            if (tag != null && (tag.Length < 2 || tag.Length > 4 || !tag.All(char.IsLetterOrDigit)))
                return "A tag needs 2 to 4 letters or digits.";
            foreach (var g in _guilds.Values)
            {
                if (g == self) continue;
                if (name != null && string.Equals(g.name, name, StringComparison.OrdinalIgnoreCase)) return "Another guild sails under that name.";
                if (tag != null && string.Equals(g.tag, tag, StringComparison.OrdinalIgnoreCase)) return "Another guild flies that tag.";
            }
            return null;
        }

        /// <summary>Withdraws the captain's applications anywhere.</summary>
        void DropApplications(string uid)
        {
            foreach (var g in _guilds.Values)
                if (g.applicants.RemoveAll(a => a.uid == uid) > 0) SaveGuild(g);
        }

        string GuildCreate(string uid, ProfileRequest r)
        {
            if (GuildOf(uid) != null) return "You are already in a guild.";
            string name = (r.user ?? "").Trim(), tag = (r.pass ?? "").Trim();
            var err = CheckNameTag(null, name, tag);
            if (err != null) return err;
            DropApplications(uid);
            var g = new Guild { id = "G" + Guid.NewGuid().ToString("N").Substring(0, 12), name = name, tag = tag, open = r.release, created = Now };
            g.members.Add(new GuildMember { uid = uid, name = NameOf(uid), role = "leader", joined = Now });
            Log(g, "member", NameOf(uid), "founded the guild");
            _guilds[g.id] = g;
            SaveGuild(g);
            return null;
        }

        string GuildJoin(string uid, string guildId)
        {
            if (GuildOf(uid) != null) return "You are already in a guild.";
            if (string.IsNullOrEmpty(guildId) || !_guilds.TryGetValue(guildId, out var g)) return "That guild is no more.";
            DropApplications(uid);
            var m = new GuildMember { uid = uid, name = NameOf(uid), joined = Now };
            if (g.open)
            {
                if (g.members.Count >= Guild.MaxMembers) return "The guild is full.";
                m.role = "member";
                g.members.Add(m);
                Log(g, "member", m.name, "joined the guild");
            }
            else
            {
                if (g.applicants.Count >= Guild.MaxApplicants) return "Too many applications are waiting there: try later.";
                m.role = "applicant";
                g.applicants.Add(m);
            }
            SaveGuild(g);
            return null;
        }

        void Disband(Guild g)
        {
            _guilds.Remove(g.id);
            _store.DeleteGuild(g.id);
        }

        /// <summary>One order inside the caller's guild; null when done, else why not.</summary>
        string GuildAct(Guild g, GuildMember me, ProfileRequest r)
        {
            bool leader = me.role == "leader";
            bool Can(GuildRight right) => g.Can(me.uid, right);
            var t = g.Find(r.uid);
            switch (r.op)
            {
                case "guild_leave":
                    g.members.Remove(me);
                    if (g.members.Count == 0) { Disband(g); return null; }
                    if (leader)
                    {
                        // The longest-serving officer, else the longest-serving member, takes the lead.
                        var heir = g.members.Where(m => m.role == "officer").OrderBy(m => m.joined).FirstOrDefault()
                                   ?? g.members.OrderBy(m => m.joined).First();
                        heir.role = "leader";
                        Log(g, "member", heir.name, "took over the lead");
                    }
                    Log(g, "member", me.name, "left the guild");
                    return null;
                case "guild_disband":
                    if (!leader) return NoRight;
                    Disband(g);
                    return null;
                case "guild_open":
                    if (!Can(GuildRight.EditInfo)) return NoRight;
                    g.open = r.release;
                    Log(g, "info", me.name, r.release ? "opened recruiting" : "closed recruiting: by application only");
                    return null;
                case "guild_edit":
                {
                    if (!Can(GuildRight.EditInfo)) return NoRight;
                    if ((r.line ?? "").Length > 600) return "The description is too long.";
                    // Empty name or tag means unchanged (non-leaders never send them).
                    string name = string.IsNullOrWhiteSpace(r.user) || r.user.Trim() == g.name ? null : r.user.Trim();
                    string tag = string.IsNullOrWhiteSpace(r.pass) || r.pass.Trim() == g.tag ? null : r.pass.Trim();
                    if ((name != null || tag != null) && !leader) return "Only the leader renames the guild.";
                    var err = CheckNameTag(g, name, tag);
                    if (err != null) return err;
                    g.description = r.line ?? "";
                    if (name != null) g.name = name;
                    if (tag != null) g.tag = tag;
                    Log(g, "info", me.name, "updated the guild's details");
                    return null;
                }
                case "guild_motd":
                    if (!Can(GuildRight.EditInfo)) return NoRight;
                    if ((r.line ?? "").Length > 160) return "The message is too long.";
                    if ((g.motd ?? "") == (r.line ?? "")) return null;
                    g.motd = r.line ?? "";
                    Log(g, "info", me.name, "set the message of the day");
                    return null;
                case "guild_announce":
                {
                    if (!Can(GuildRight.Announce)) return NoRight;
                    var text = (r.line ?? "").Trim();
                    if (text.Length == 0 || text.Length > 500) return "An announcement needs 1 to 500 characters.";
                    g.announcements.Insert(0, new GuildNote { id = Guid.NewGuid().ToString("N").Substring(0, 12), by = me.name, text = text, t = Now });
                    if (g.announcements.Count > Guild.MaxNotes) g.announcements.RemoveRange(Guild.MaxNotes, g.announcements.Count - Guild.MaxNotes);
                    Log(g, "info", me.name, "posted an announcement");
                    return null;
                }
                case "guild_unannounce":
                    if (!Can(GuildRight.Announce)) return NoRight;
                    return g.announcements.RemoveAll(n => n.id == r.uid) > 0 ? null : "That announcement is gone already.";
                case "guild_kick":
                    if (t == null || t == me) return "No such member.";
                    if (!leader && !(Can(GuildRight.Kick) && t.role == "member")) return NoRight;
                    g.members.Remove(t);
                    Log(g, "member", me.name, "removed " + t.name + " from the guild");
                    return null;
                case "guild_promote":
                    if (t == null || t == me) return "No such member.";
                    if (t.role == "member" && (leader || Can(GuildRight.ManageRanks))) t.role = "officer";
                    else if (t.role == "officer" && leader) { t.role = "leader"; me.role = "officer"; }
                    else return NoRight;
                    Log(g, "member", me.name, "made " + t.name + " " + t.role);
                    return null;
                case "guild_demote":
                    if (t == null || t == me) return "No such member.";
                    if (t.role != "officer" || !(leader || Can(GuildRight.ManageRanks))) return NoRight;
                    t.role = "member";
                    Log(g, "member", me.name, "made " + t.name + " member");
                    return null;
                case "guild_rights":
                    if (!leader) return NoRight;
                    g.officerRights = r.port & (int)GuildRight.All;
                    g.memberRights = r.hallPage & (int)GuildRight.All;
                    Log(g, "info", me.name, "changed what each rank may do");
                    return null;
                case "guild_accept":
                case "guild_decline":
                {
                    if (!Can(GuildRight.Applications)) return NoRight;
                    var a = g.applicants.Find(x => x.uid == r.uid);
                    if (a == null) return "That application is gone already.";
                    g.applicants.Remove(a);
                    if (r.op == "guild_decline") return null;
                    if (GuildOf(a.uid) != null) return "That captain has joined another guild.";
                    if (g.members.Count >= Guild.MaxMembers) { g.applicants.Add(a); return "The guild is full."; }
                    a.role = "member";
                    a.joined = Now;
                    g.members.Add(a);
                    Log(g, "member", a.name, "joined the guild (accepted by " + me.name + ")");
                    return null;
                }
                case "guild_payout":
                {
                    if (!Can(GuildRight.Payout)) return NoRight;
                    long amount = r.port;
                    if (t == null || amount <= 0) return "Choose a member and an amount.";
                    if (amount > g.gold) return $"The treasury holds only {g.gold:N0} gold.";
                    // The fee stays in the vault: only the net leaves it.
                    long net = Guild.PayoutNet(amount);
                    g.gold -= net;
                    t.pendingGold += net;
                    Log(g, "payout", me.name, $"paid {t.name} {net:N0} gold ({amount:N0} less the {Guild.PayoutFeePercent}% fee)");
                    return null;
                }
            }
            return "Unknown guild order.";
        }

        // ---- map servers ----

        /// <summary>The guild tag of each uid in the comma list, with the gold paid out to them and not yet claimed.</summary>
        ProfileResponse GuildsFor(ProfileRequest r)
        {
            var tags = new List<GuildTag>();
            foreach (var uid in (r.line ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var g = GuildOf(uid.Trim());
                var m = g?.Find(uid.Trim());
                if (m != null) tags.Add(new GuildTag { uid = m.uid, id = g.id, name = g.name, tag = g.tag, pendingGold = m.pendingGold });
            }
            return new ProfileResponse { ok = true, state = JsonUtility.ToJson(new GuildReply { tags = tags }) };
        }

        /// <summary>Hands over a member's pending payout (state = the gold) and zeroes it.</summary>
        ProfileResponse GuildClaim(ProfileRequest r)
        {
            var g = GuildOf(r.uid);
            var m = g?.Find(r.uid);
            long gold = m?.pendingGold ?? 0;
            if (gold > 0)
            {
                m.pendingGold = 0;
                SaveGuild(g);
            }
            return new ProfileResponse { ok = true, state = gold.ToString() };
        }

        /// <summary>A member's donation (gold in port, pearls in hallPage); the server refunds on a refusal.</summary>
        ProfileResponse GuildDeposit(ProfileRequest r)
        {
            var g = GuildOf(r.uid);
            var m = g?.Find(r.uid);
            if (m == null) return Fail("You are not in a guild.");
            long gold = Math.Max(0, r.port), pearls = Math.Max(0, r.hallPage);
            if (gold == 0 && pearls == 0) return Fail("Nothing to donate.");
            g.gold += gold;
            g.pearls += pearls;
            m.donatedGold += gold;
            m.donatedPearls += pearls;
            Log(g, "donation", m.name, $"donated {gold:N0} gold and {pearls:N0} pearls");
            SaveGuild(g);
            return Ok();
        }

        /// <summary>A tower order paid from the treasury (gold in port, pearls in hallPage, what for in line).</summary>
        ProfileResponse GuildSpend(ProfileRequest r)
        {
            var g = GuildOf(r.uid);
            var m = g?.Find(r.uid);
            if (m == null) return Fail("You are not in a guild.");
            if (!g.Can(m.uid, GuildRight.BuildTowers)) return Fail("Your rank may not build towers.");
            long gold = Math.Max(0, r.port), pearls = Math.Max(0, r.hallPage);
            if (g.gold < gold || g.pearls < pearls)
                return Fail($"The guild treasury holds only {g.gold:N0} gold and {g.pearls:N0} pearls.");
            g.gold -= gold;
            g.pearls -= pearls;
            Log(g, "payout", m.name, $"spent {gold:N0} gold and {pearls:N0} pearls: {r.line}");
            SaveGuild(g);
            return Ok();
        }
    }
}
