/*
 * Holds the client's sign-in state in static properties and gets a session token on demand.
 * EnsureGuest returns at once when a token is already held; otherwise it tries a blocking login
 * with a credentials file named by --test-login, then falls back to a blocking guest sign-in keyed
 * on this device and a slot. Set stores a successful response's token, uid and name and hands the
 * token on to the cloud settings, while Clear empties all three.
 */
using System.Collections.Concurrent;
using System.IO;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// The signed-in session: a test login read from a credentials file when
    /// one is given, otherwise a guest sign-in bound to this device.
    /// </summary>
    public static class ClientSession
    {
        public static string Token { get; private set; }
        public static string Uid { get; private set; }
        public static string Name { get; private set; }

        public static bool HasToken => !string.IsNullOrEmpty(Token);

        /// <summary>
        /// A null or failed response leaves the previous session as it was rather than clearing it.
        /// </summary>
        public static void Set(ProfileResponse r)
        {
            if (r == null || !r.ok) return;
            Token = r.token;
            Uid = r.uid;
            Name = r.name;
            SeeFight3D.Ships.PlayerShipChoice.ShipName = r.name;
            Debug.Log($"[SeeFight3D] Signed in as {r.name} ({r.uid})");
            // One's server settings travel with them.
            SeeFight3D.UI.Settings.CloudSettings.OnSignedIn(r.token);
        }

        public static void Clear()
        {
            Name = null;
            Uid = null;
            Token = null;
        }

        /// <summary>
        /// Returns false only when the guest sign-in fails; a failed test login falls through to
        /// the guest path.
        /// </summary>
        public static bool EnsureGuest()
        {
            if (HasToken)
                return true;
            // A test account from a credentials file comes first.
            var file = ProfileArgs.Get("--test-login");
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                var creds = JsonUtility.FromJson<ProfileRequest>(File.ReadAllText(file));
                var login = ProfileClient.SendBlocking(new ProfileRequest
                {
                    op = "login", user = creds.user, pass = creds.pass,
                }, 6000);
                if (login != null && login.ok)
                {
                    Set(login);
                    return true;
                }
                Debug.LogWarning($"[SeeFight3D] Test login failed: {login?.error}");
            }
            var slot = ProfileArgs.Get("--guest") ?? "default";
            // With no --guest argument the slot is "default", so each slot name gives a separate
            // guest identity on the same device.
            var device = SystemInfo.deviceUniqueIdentifier + ":" + slot;
            var r = ProfileClient.SendBlocking(new ProfileRequest
            {
                op = "guest", device = device, user = ProfileArgs.Get("--guest-name") ?? "Guest",
            }, 6000);
            if (r == null || !r.ok)
            {
                Debug.LogWarning($"[SeeFight3D] Guest sign-in failed: {r?.error}");
                return false;
            }
            Set(r);
            return true;
        }
    }
}
