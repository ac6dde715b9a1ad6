using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    // Accounts, sessions, remembered logins, guests and cloud settings.
    public sealed partial class ProfileService
    {
        [Serializable] sealed class Account
        {
            public string uid;
            public string user;
            public string salt;
            public string hash;
            public string device;     // guests: "deviceId:slot"
            public bool guest;
            public long created;
        }

        [Serializable] sealed class AccountIndex
        {
            /// <summary>
            /// The first account is SF-000001.
            /// </summary>
            public int nextUid = 1;
            public List<Account> accounts = new List<Account>();
        }

        const string SignInFirst = "Sign in first: your session has ended.";
        const string NotRemembered = "Your remembered sign-in has expired: enter your password.";

        AccountIndex _accounts = new AccountIndex();
        readonly Dictionary<string, Account> _byUid = new Dictionary<string, Account>();
        /// <summary>
        /// Names match without regard to case, so "Anne" and "anne" are the same name.
        /// </summary>
        readonly Dictionary<string, Account> _byUser = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only guest accounts are indexed by device.
        /// </summary>
        readonly Dictionary<string, Account> _byDevice = new Dictionary<string, Account>();

        void LoadAccounts()
        {
            var json = _store.LoadAccountIndex();
            // A missing or empty index starts over with nextUid 1.
            _accounts = (string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<AccountIndex>(json)) ?? new AccountIndex();
            foreach (var a in _accounts.accounts) Index(a);
        }

        void Index(Account a)
        {
            // A repeated uid or name replaces the earlier entry in the lookups.
            _byUid[a.uid] = a;
            _byUser[a.user] = a;
            if (a.guest && !string.IsNullOrEmpty(a.device)) _byDevice[a.device] = a;
        }

        /// <summary>A new account with its starter profile; the name must already be free.</summary>
        Account Create(string user, string pass, string device)
        {
            // Example: nextUid 42 gives "SF-000042". The counter moves on before the save, so the
            // stored index holds the next free number.
            var a = new Account { uid = $"SF-{_accounts.nextUid++:D6}", user = user, device = device, guest = pass == null,
                                  created = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            if (pass != null)
            {
                // Each account gets 16 random bytes of salt. Guests have neither salt nor hash.
                a.salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                a.hash = PasswordHash(pass, a.salt);
            }
            _accounts.accounts.Add(a);
            Index(a);
            _store.SaveAccount(a.uid, JsonUtility.ToJson(a), _accounts.nextUid, JsonUtility.ToJson(_accounts));
            var p = StarterProfile.Create(a.uid, a.user);
            _hall.SetName(a.uid, a.user);
            Persist(p);
            Debug.Log($"[SeeFight3D] Profile service: new {(a.guest ? "guest" : "captain")} {a.user} ({a.uid})");
            return a;
        }

        /// <summary>
        /// PBKDF2 with SHA-256, 100,000 rounds and 32 bytes. Changing any of these stops every
        /// stored hash from matching.
        /// </summary>
        static string PasswordHash(string pass, string salt) =>
            Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pass),
                Convert.FromBase64String(salt), 100000, HashAlgorithmName.SHA256, 32));

        /// <summary>Opens a session (and, if asked, a remembered login for this device) and answers with it.</summary>
        ProfileResponse SignedIn(Account a, bool remember, string device)
        {
            var token = NewToken();
            // Only the SHA-256 of the token is stored. The raw token leaves only in the response.
            _store.SaveSession(Sha256Hex(token), a.uid);
            string keep = null;
            if (remember)
            {
                keep = NewToken();
                // The remembered login is tied to both account and device, stored as "uid|device".
                _store.SaveRemember(Sha256Hex(keep), a.uid + "|" + (device ?? ""));
            }
            var p = ProfileOf(a.uid);
            return new ProfileResponse { ok = true, token = token, uid = a.uid, name = p?.name ?? a.user, rememberToken = keep };
        }

        ProfileResponse Register(ProfileRequest r)
        {
            var user = (r.user ?? "").Trim();
            // The login screen's own rules, so the service refuses what the client refuses (no '-', so no "Guest-" names).
            var refused = UI.Login.LocalAccountStore.ValidateName(user) ?? UI.Login.LocalAccountStore.ValidatePassword(r.pass);
            if (refused != null) return Fail(refused);
            if (_byUser.ContainsKey(user)) return Fail("That name is already on the crew roll.");
            return SignedIn(Create(user, r.pass, r.device), r.remember, r.device);
        }

        static bool ValidName(string s)
        {
            foreach (var ch in s)
                if (!char.IsLetterOrDigit(ch) && ch != ' ' && ch != '_' && ch != '-' && ch != '.') return false;
            return true;
        }

        ProfileResponse Login(ProfileRequest r)
        {
            // Guests have no hash, so they can never sign in by password.
            if (!_byUser.TryGetValue((r.user ?? "").Trim(), out var a) || a.hash == null)
                return Fail("No captain of that name on the crew roll.");
            var given = PasswordHash(r.pass ?? "", a.salt);
            // The fixed-time compare does not stop early at the first differing character.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(given), Encoding.ASCII.GetBytes(a.hash)))
                return Fail("Wrong password for that captain.");
            return SignedIn(a, r.remember, r.device);
        }

        /// <summary>Signs in with the token remembered on this device; the token is replaced by a new one.</summary>
        ProfileResponse Resume(ProfileRequest r)
        {
            if (string.IsNullOrEmpty(r.rememberToken)) return Fail(NotRemembered);
            var hash = Sha256Hex(r.rememberToken);
            var rec = _store.LoadRemember(hash);
            // A record with no '|', or with an empty uid before it, is refused.
            var bar = rec?.IndexOf('|') ?? -1;
            if (bar <= 0 || !_byUid.TryGetValue(rec.Substring(0, bar), out var a)
                || !string.Equals(a.user, (r.user ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                || rec.Substring(bar + 1) != (r.device ?? ""))
                return Fail(NotRemembered);
            // The old remembered token is deleted before the new one is issued, so each token
            // works once.
            _store.DeleteRemember(hash);
            return SignedIn(a, true, r.device);
        }

        ProfileResponse Forget(ProfileRequest r)
        {
            if (!string.IsNullOrEmpty(r.rememberToken)) _store.DeleteRemember(Sha256Hex(r.rememberToken));
            return Ok();
        }

        /// <summary>One guest account per device slot, named "Guest-…".</summary>
        ProfileResponse Guest(ProfileRequest r)
        {
            if (string.IsNullOrEmpty(r.device) || r.device.Length > 200) return Fail("No device to sign a guest in with.");
            if (!_byDevice.TryGetValue(r.device, out var a))
            {
                var wanted = (r.user ?? "").Trim();
                // Example: nextUid 42 with no usable name gives "Guest-42" for uid SF-000042. A
                // taken name gets "-42" appended.
                bool custom = wanted.Length > 0 && wanted.Length <= 20 && ValidName(wanted) && wanted != "Guest";
                var n = _accounts.nextUid.ToString();
                var name = "Guest-" + (custom ? wanted : n);
                a = Create(_byUser.ContainsKey(name) ? name + "-" + n : name, null, r.device);
            }
            return SignedIn(a, false, r.device);
        }

        /// <summary>The uid a player's session token belongs to, or null.</summary>
        string SessionUid(string token)
        {
            // Tokens over 128 characters are refused before hashing.
            if (string.IsNullOrEmpty(token) || token.Length > 128) return null;
            var uid = _store.LoadSession(Sha256Hex(token));
            // A session whose account is gone counts as no session.
            return uid != null && _byUid.ContainsKey(uid) ? uid : null;
        }

        /// <summary>The cached profile; an account whose profile went missing starts over from the starter grant.</summary>
        ProfileData ProfileOf(string uid)
        {
            if (_profiles.TryGetValue(uid, out var p)) return p;
            if (!_byUid.TryGetValue(uid, out var a)) return null;
            p = StarterProfile.Create(uid, a.user);
            Persist(p);
            return p;
        }

        string NameOf(string uid) => ProfileOf(uid)?.name ?? uid;

        // ---- cloud settings (CloudSettings on the client) ----

        ProfileResponse SettingsLoad(ProfileRequest r)
        {
            var uid = SessionUid(r.token);
            if (uid == null) return Fail(SignInFirst);
            return new ProfileResponse { ok = true, state = _store.LoadSettings(uid) ?? "" };
        }

        ProfileResponse SettingsSave(ProfileRequest r)
        {
            var uid = SessionUid(r.token);
            if (uid == null) return Fail(SignInFirst);
            // An empty state is refused too. The upper limit is 262,144 characters.
            if (string.IsNullOrEmpty(r.state) || r.state.Length > 256 * 1024) return Fail("Settings too large.");
            _store.SaveSettings(uid, r.state);
            return Ok();
        }
    }
}
