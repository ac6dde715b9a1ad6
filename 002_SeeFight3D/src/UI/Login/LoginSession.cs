using System;
using System.Collections.Generic;
using SeeFight3D.UI.Settings;
using UnityEngine;

namespace SeeFight3D.UI.Login
{
    /// <summary>
    /// Who is signed in on this client, and what the device remembers between runs: the last
    /// account, the server's remember token and a device id of its own. Automated runs (see
    /// <see cref="SettingsStore.Ephemeral"/>) keep these in memory, so a probe that signs in never
    /// replaces the player's remembered account.
    /// </summary>
    public static class LoginSession
    {
        const string AccountKey = "SeeFight3D.Login.Account";
        const string TokenKey = "SeeFight3D.Login.RememberToken";
        const string DeviceKey = "SeeFight3D.Login.DeviceId";

        static readonly Dictionary<string, string> Mem = new Dictionary<string, string>();

        /// <summary>The account signed in this run; null until then.</summary>
        public static string Account { get; private set; }
        public static bool IsSignedIn => !string.IsNullOrEmpty(Account);

        public static string RememberedAccount => Get(AccountKey);
        public static string RememberToken => Get(TokenKey);
        public static bool HasRememberToken => !string.IsNullOrEmpty(RememberToken);

        /// <summary>Made once per device and kept, so the server can tie a token to it.</summary>
        public static string DeviceId
        {
            get
            {
                string id = Get(DeviceKey);
                if (string.IsNullOrEmpty(id)) Put(DeviceKey, id = Guid.NewGuid().ToString("N"));
                return id;
            }
        }

        /// <summary>Keeps the token the server handed out; null or empty forgets it.</summary>
        public static void StoreRememberToken(string token) => Put(TokenKey, token);

        /// <summary>Marks the account signed in, and remembers it on this device only if asked.</summary>
        public static void SignIn(string account, bool remember)
        {
            Account = account;
            Put(AccountKey, remember ? account : null);
        }

        static string Get(string key)
        {
            if (SettingsStore.Ephemeral) return Mem.TryGetValue(key, out var v) ? v : "";
            return PlayerPrefs.GetString(key, "");
        }

        static void Put(string key, string value)
        {
            bool clear = string.IsNullOrEmpty(value);
            if (SettingsStore.Ephemeral)
            {
                if (clear) Mem.Remove(key); else Mem[key] = value;
                return;
            }
            if (clear) PlayerPrefs.DeleteKey(key); else PlayerPrefs.SetString(key, value);
            PlayerPrefs.Save();
        }
    }
}
