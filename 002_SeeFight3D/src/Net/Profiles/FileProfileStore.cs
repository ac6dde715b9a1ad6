/*
 * Keeps profile-service data as files under one root directory: an account index, per-uid profile
 * and settings JSON, session and remember-me records that expire by file age, one JSON file per
 * guild, and a ledger split into one JSON-lines file per UTC day. Single-record files go through
 * WriteAtomic, which writes a temporary file and then moves it into place; ledger lines are
 * appended in one batch. Load methods return null, or an empty list, when nothing is stored.
 */
using System.IO;
using System.Collections.Generic;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// One ledger record ready to write: Json is appended as it is, and a non-empty Key is reported
    /// back by AppendLedger.
    /// </summary>
    public readonly struct LedgerLine
    {
        public readonly string Json;        // one wire line, newline-free
        public readonly string Uid;
        public readonly string Key;
        public readonly long AtUnixMs;
        public LedgerLine(string json, string uid, string key, long atUnixMs)
        { Json = json; Uid = uid; Key = key; AtUnixMs = atUnixMs; }
    }

    /// <summary>
    /// Profile storage as plain files under one directory: the account index,
    /// one JSON per profile, settings, sessions, remembered logins and guilds,
    /// and one JSON-lines ledger file per UTC day.
    /// </summary>
    public sealed class FileProfileStore : IProfileStore
    {
        readonly string _dir;

        public string Name => "files " + _dir;

        public FileProfileStore(string dir)
        {
            _dir = dir;
            // Only these three folders exist from the start; sessions, remember and guilds are
            // created by their save methods, and their load methods check for absence first.
            Directory.CreateDirectory(Path.Combine(_dir, "profiles"));
            Directory.CreateDirectory(Path.Combine(_dir, "ledger"));
            Directory.CreateDirectory(Path.Combine(_dir, "settings"));
        }

        public string LoadAccountIndex()
        {
            var p = Path.Combine(_dir, "accounts.json");
            return File.Exists(p) ? File.ReadAllText(p) : null;
        }

        public void SaveAccount(string uid, string accountJson, int nextUid, string indexJson)
        {
            WriteAtomic(Path.Combine(_dir, "accounts.json"), indexJson);
        }

        string ProfilePath(string uid) => Path.Combine(_dir, "profiles", uid + ".json");

        string SettingsPath(string uid) => Path.Combine(_dir, "settings", uid + ".json");
        public string LoadSettings(string uid)
        { var p = SettingsPath(uid); return File.Exists(p) ? File.ReadAllText(p) : null; }

        string SessionPath(string hash) => Path.Combine(_dir, "sessions", hash + ".txt");
        public string LoadSession(string hash)
        {
            var p = SessionPath(hash);
            if (!File.Exists(p)) return null;
            // Age comes from the file's last-write time: a record written four days ago (4 > 3) is
            // deleted and treated as absent, and a failed delete is ignored. Saving again renews
            // the age.
            if ((System.DateTime.UtcNow - File.GetLastWriteTimeUtc(p)).TotalDays > 3)
            { try { File.Delete(p); } catch { } return null; }
            return File.ReadAllText(p).Trim();
        }
        public void SaveSession(string hash, string uid)
        {
            Directory.CreateDirectory(Path.Combine(_dir, "sessions"));
            WriteAtomic(SessionPath(hash), uid);
        }

        // "Remember me" records. The file's mtime is the record's age, so
        // LoadRemember expires it after 30 days, like a session.
        string RememberPath(string hash) => Path.Combine(_dir, "remember", hash + ".txt");
        public string LoadRemember(string hash)
        {
            var p = RememberPath(hash);
            if (!File.Exists(p)) return null;
            // Same rule with 30 days: a record 31 days old is deleted and null is returned.
            if ((System.DateTime.UtcNow - File.GetLastWriteTimeUtc(p)).TotalDays > 30)
            { try { File.Delete(p); } catch { } return null; }
            return File.ReadAllText(p).Trim();
        }
        public void SaveRemember(string hash, string record)
        {
            Directory.CreateDirectory(Path.Combine(_dir, "remember"));
            WriteAtomic(RememberPath(hash), record);
        }
        public void DeleteRemember(string hash)
        { try { File.Delete(RememberPath(hash)); } catch { } }

        public void SaveSettings(string uid, string json) => WriteAtomic(SettingsPath(uid), json);

        string GuildDir => Path.Combine(_dir, "guilds");
        public List<string> LoadGuilds()
        {
            var l = new List<string>();
            if (!Directory.Exists(GuildDir)) return l;
            // Every .json file in the folder, in the order the file system lists them.
            foreach (var f in Directory.GetFiles(GuildDir, "*.json"))
                l.Add(File.ReadAllText(f));
            return l;
        }
        public void SaveGuild(string id, string json)
        { Directory.CreateDirectory(GuildDir); WriteAtomic(Path.Combine(GuildDir, id + ".json"), json); }
        public void DeleteGuild(string id)
        { var p = Path.Combine(GuildDir, id + ".json"); if (File.Exists(p)) File.Delete(p); }

        public string LoadProfile(string uid)
        {
            var p = ProfilePath(uid);
            return File.Exists(p) ? File.ReadAllText(p) : null;
        }

        public void SaveProfile(string uid, string profileJson)
        {
            WriteAtomic(ProfilePath(uid), profileJson);
        }

        /// <summary>
        /// Every ledger entry stamped at or after <paramref name="sinceUnixMs"/>,
        /// read line by line from the daily files; unreadable lines are skipped.
        /// </summary>
        public System.Collections.Generic.List<LedgerEntry> LedgerSince(long sinceUnixMs)
        {
            var outList = new System.Collections.Generic.List<LedgerEntry>();
            var dir = Path.Combine(_dir, "ledger");
            if (!Directory.Exists(dir)) return outList;
            // Files whose name is not a date, or whose day lies before the
            // wanted range, are skipped without being opened.
            var winStart = System.DateTimeOffset.FromUnixTimeMilliseconds(sinceUnixMs).UtcDateTime.Date;
            foreach (var f in Directory.GetFiles(dir, "*.jsonl"))
            {
                // File names are parsed as dates, matching the yyyy-MM-dd names AppendLedger
                // writes; a name that does not parse is ignored.
                if (!System.DateTime.TryParse(Path.GetFileNameWithoutExtension(f), out var day)) continue;
                if (day < winStart) continue;
                foreach (var raw in File.ReadLines(f))
                {
                    // Lines under two characters are skipped, and lines that fail to parse are
                    // swallowed by the empty catch.
                    if (raw.Length < 2) continue;
                    try
                    {
                        var e = UnityEngine.JsonUtility.FromJson<LedgerEntry>(raw);
                        if (e != null && e.atUnixMs >= sinceUnixMs) outList.Add(e);
                    }
                    catch { }
                }
            }
            return outList;
        }

        public HashSet<string> AppendLedger(IReadOnlyList<LedgerLine> lines)
        {
            var known = new HashSet<string>();
            // An empty batch touches no file and returns an empty set.
            if (lines.Count == 0) return known;
            var sb = new System.Text.StringBuilder();
            foreach (var l in lines)
            {
                sb.Append(l.Json).Append('\n');
                if (!string.IsNullOrEmpty(l.Key)) known.Add(l.Key);
            }
            // One file per UTC day.
            var day = System.DateTime.UtcNow.ToString("yyyy-MM-dd");
            File.AppendAllText(Path.Combine(_dir, "ledger", day + ".jsonl"), sb.ToString());
            return known;
        }

        /// <summary>
        /// Writes to a temporary file, then moves it over the target, retrying
        /// briefly while the file is busy; as a last resort it copies over.
        /// </summary>
        public static void WriteAtomic(string path, string text)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            // After an IOException, attempts 0 to 5 sleep 40, 80, 120, 160, 200 and 240 ms, 840 ms
            // in all; the seventh failure falls to the copy below. Other exception types propagate
            // and leave the .tmp file.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    // Replace keeps no backup (null) and ignores metadata errors; Move covers the
                    // case where the target does not exist yet.
                    if (File.Exists(path)) File.Replace(tmp, path, null, true);
                    else File.Move(tmp, path);
                    return;
                }
                catch (IOException) when (attempt < 6)
                {
                    System.Threading.Thread.Sleep(40 * (attempt + 1));
                    continue;
                }
                catch (IOException)
                {
                    // Copy over, then delete the temporary.
                    File.Copy(tmp, path, true);
                    try { File.Delete(tmp); } catch { }
                    return;
                }
            }
        }
    }
}
