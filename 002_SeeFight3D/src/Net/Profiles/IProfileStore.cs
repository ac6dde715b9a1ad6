/*
 * Contract for a storage backend that keeps every record as a JSON string keyed by uid, token hash
 * or guild id. Accounts, profiles, settings, sessions, persistent logins and guilds each have load
 * and save calls, and logins and guilds can also be deleted; ledger lines are appended in batches
 * and read back by time.
 */
using System.Collections.Generic;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// Storage for accounts, profiles, the ledger, settings, sessions,
    /// persistent logins and guilds. Values are JSON strings.
    /// </summary>
    public interface IProfileStore
    {
        string Name { get; }

        string LoadAccountIndex();
        /// <summary>
        /// The account, the next uid counter and the account index are handed over in one call so a
        /// backend can store them together.
        /// </summary>
        void SaveAccount(string uid, string accountJson, int nextUid, string indexJson);
        string LoadProfile(string uid);
        void SaveProfile(string uid, string profileJson);

        HashSet<string> AppendLedger(IReadOnlyList<LedgerLine> lines);
        /// <summary>
        /// The bound is in Unix milliseconds, per the parameter name.
        /// </summary>
        List<LedgerEntry> LedgerSince(long sinceUnixMs);

        string LoadSettings(string uid);
        void SaveSettings(string uid, string settingsJson);

        string LoadSession(string tokenHash);
        void SaveSession(string tokenHash, string uid);

        string LoadRemember(string tokenHash);
        void SaveRemember(string tokenHash, string record);
        void DeleteRemember(string tokenHash);

        List<string> LoadGuilds();
        void SaveGuild(string id, string guildJson);
        void DeleteGuild(string id);
    }
}
