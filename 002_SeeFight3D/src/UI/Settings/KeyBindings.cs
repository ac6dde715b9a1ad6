using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeeFight3D.UI.Settings
{
    // Player-rebindable keys; each is stored under "SeeFight3D.Key.<name>".
    public enum Bind
    {
        PanUp, PanDown, PanLeft, PanRight, ToTheShip, CycleTarget, StopShip,
        Fire, Attack, CancelAttack, Board, AmmoMenu, HarpoonMenu, ItemMenu,
        BonusMapMenu, BuffMenu, MaterialMenu, Repair, Captain, Shipyard, Foundry, SeaChart,
        Talk, Settings, Crew, Rank, Guild, Logbook, Quests, Equipment
    }

    // Remappable key bindings — one store for the game (every HUD reads through here) and the Settings Controls page.
    public static class KeyBindings
    {
        // Defaults — what a fresh install uses.
        public static readonly (Bind target, string label, Key key)[] Defaults = {
            (Bind.PanUp,"Pan camera up",Key.W),             (Bind.PanDown,"Pan camera down",Key.S),
            (Bind.PanLeft,"Pan camera left",Key.A),         (Bind.PanRight,"Pan camera right",Key.D),
            (Bind.ToTheShip,"To the ship (centre camera)",Key.Space),
            (Bind.CycleTarget,"Toggle opponents",Key.Tab),  (Bind.StopShip,"Stop the ship",Key.X),
            (Bind.Fire,"Fire one broadside",Key.F),         (Bind.Attack,"Attack",Key.Digit1),
            (Bind.CancelAttack,"Cancel attack",Key.Digit2), (Bind.Board,"Board",Key.Digit3),
            (Bind.AmmoMenu,"Ammunition menu",Key.Digit4),   (Bind.HarpoonMenu,"Harpoon menu",Key.Digit5),
            (Bind.ItemMenu,"Item menu",Key.Digit6),         (Bind.BonusMapMenu,"Bonus map menu",Key.Digit7),
            (Bind.BuffMenu,"Buff menu",Key.Digit8),         (Bind.MaterialMenu,"Materials menu",Key.Digit9),
            (Bind.Repair,"Repair",Key.Digit0),
            (Bind.Captain,"Captain's ledger",Key.P),        (Bind.Shipyard,"Shipyard",Key.H),
            (Bind.Foundry,"Shop",Key.B),
            (Bind.SeaChart,"Sea chart",Key.M),              (Bind.Talk,"Talk (tavern, harbour master)",Key.T),
            (Bind.Settings,"Settings",Key.O),               (Bind.Crew,"Crew",Key.C),
            (Bind.Rank,"Rank & Hall of Fame",Key.R),        (Bind.Guild,"Guild",Key.G),
            (Bind.Logbook,"Logbook",Key.L),                 (Bind.Quests,"Quests",Key.Q),
            (Bind.Equipment,"Ship equipment",Key.E),
        };

        /// <summary>
        /// Filled lazily by Load, one entry per Defaults row; an empty map means "not loaded yet",
        /// so Clear followed by Load re-reads the store.
        /// </summary>
        static readonly Dictionary<Bind, Key> Keys = new Dictionary<Bind, Key>();

        // Pref("Foundry") → "SeeFight3D.Key.Foundry".
        static string Pref(Bind b) => "SeeFight3D.Key." + b;
        static void Load()
        {
            // Runs once per process; later calls return at once, so stored values are read only on
            // first use or after ReloadFromStore or ResetAll.
            if (Keys.Count > 0) return;
            foreach (var (act, _, def) in Defaults)
            {
                // A missing pref gives "", which fails TryParse, so the default key is used.
                var s = SettingsStore.GetString(Pref(act), "");
                // A stored "None", or a name this Input System build no longer knows, also falls
                // back to the default, so no action ends up without a key after a load.
                Keys[act] = Enum.TryParse(s, out Key k) && k != Key.None ? k : def;
            }
        }
        /// <summary>
        /// None comes back only for a Bind that has no row in Defaults.
        /// </summary>
        public static Key Get(Bind b) { Load(); return Keys.TryGetValue(b, out var k) ? k : Key.None; }
        public static void ReloadFromStore() { Keys.Clear(); Load(); Changed?.Invoke(); }
        public static event Action Changed;
        /// <summary>
        /// Linear scan of Defaults; None is returned for an action that has no row there.
        /// </summary>
        public static Key Default(Bind b) { foreach (var d in Defaults) if (d.Item1 == b) return d.Item3; return Key.None; }

        // Assign a key; if another action already uses it, that one takes the displaced key (no double bindings).
        public static void Set(Bind b, Key k)
        {
            Load();
            // Read before Keys[b] is overwritten; this is the key the displaced action receives in
            // exchange.
            Key old = Get(b);
            // Loops over every action, so if duplicates already exist, each holder of k gets old.
            // Rebinding a key to itself swaps nothing, because only the action that holds k is b.
            foreach (var (act, _, _) in Defaults)
                if (act != b && Keys[act] == k) { Keys[act] = old; SettingsStore.SetString(Pref(act), old.ToString()); }
            // Changed fires after the save, so listeners such as the action bar caption see the
            // final pair. Set(Attack, Q) while Quests holds Q leaves Quests on Digit1.
            Keys[b] = k; SettingsStore.SetString(Pref(b), k.ToString()); SettingsStore.Save(); Changed?.Invoke();
        }
        public static void ResetAll()
        {
            // Only the prefs are deleted; the next Load finds none and falls back to Defaults.
            foreach (var (b, _, _) in Defaults) SettingsStore.DeleteKey(Pref(b));
            SettingsStore.Save(); Keys.Clear(); Load(); Changed?.Invoke();
        }

        // A one-off Talk press from a UI button; it counts even while capturing or typing.
        static bool _talkTap;
        public static void TapTalk() => _talkTap = true;

        // True while a text box (a bug report, a ship name) owns the keyboard — shortcut handlers yield to typing.
        public static bool Typing
        {
            get
            {
                var es = EventSystem.current;
                var o = es != null ? es.currentSelectedGameObject : null;
                return o != null && o.GetComponent<InputField>() is InputField f && f.isFocused;
            }
        }

        public static bool Pressed(Bind b)
        {
            // The tap is consumed before the Capturing/Typing gate, so a button press still counts
            // during a rebind or while typing. Only Pressed clears it, not Held.
            if (b == Bind.Talk && _talkTap) { _talkTap = false; return true; }
            if (Capturing || Typing) return false;      // the settings window is capturing a key / a box has the keyboard
            var kb = Keyboard.current; var k = Get(b);
            // Keyboard.current is null when no keyboard is attached; both checks keep kb[k] from
            // being indexed with null or None.
            return kb != null && k != Key.None && kb[k].wasPressedThisFrame;
        }
        public static bool Held(Bind b)
        {
            if (Capturing || Typing) return false;
            var kb = Keyboard.current; var k = Get(b);
            return kb != null && k != Key.None && kb[k].isPressed;
        }
        // Absorb the key while rebinding so no UI reacts to it.
        public static bool Capturing;

        // "F1" / "Space" / "L-Ctrl" — what the buttons and the rebind dialogue show.
        public static string Label(Key k) => k switch
        {
            >= Key.Digit1 and <= Key.Digit9 => (1 + (k - Key.Digit1)).ToString(),
            Key.Digit0 => "0",
            >= Key.Numpad0 and <= Key.Numpad9 => "Num " + (k - Key.Numpad0),
            Key.None => "—", Key.Space => "Space", Key.LeftShift => "L-Shift", Key.RightShift => "R-Shift",
            Key.LeftCtrl => "L-Ctrl", Key.RightCtrl => "R-Ctrl", Key.LeftAlt => "L-Alt", Key.RightAlt => "R-Alt",
            Key.Backquote => "`", Key.Minus => "-", Key.Equals => "=", Key.LeftBracket => "[", Key.RightBracket => "]",
            Key.Backslash => "\\", Key.Semicolon => ";", Key.Quote => "'", Key.Comma => ",", Key.Period => ".", Key.Slash => "/",
            Key.UpArrow => "Up", Key.DownArrow => "Down", Key.LeftArrow => "Left", Key.RightArrow => "Right",
            _ => k.ToString()
        };
        /// <summary>
        /// Labels the current binding. Digit1 gives "1", Numpad3 gives "Num 3", and an unmapped key
        /// uses its enum name.
        /// </summary>
        public static string Label(Bind b) => Label(Get(b));
    }
}
