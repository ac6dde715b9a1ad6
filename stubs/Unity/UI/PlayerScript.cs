// Stand-in for the Unity engine: the player's keyboard, mouse and screen — runs the --script commands before each frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace UnityStandIn
{
    /// <summary>
    /// Before each frame: moves the input devices on a frame, lays out the UI, and runs the script given by
    /// <c>--script FILE</c> (or <c>-</c> for standard input), one command a line, one command a frame:
    /// <c>wait SECONDS</c>, <c>click TEXT</c> (or <c>click @X,Y</c> at a screen point), <c>drag X1,Y1 X2,Y2</c>, <c>type FIELD TEXT</c>, <c>key KEY</c>, <c>screen</c>, <c>quit</c>.
    /// Blank lines and lines starting with # are skipped.
    /// </summary>
    internal static class PlayerScript
    {
        static bool s_Started;
        static readonly ConcurrentQueue<string> s_Lines = new ConcurrentQueue<string>();
        static float s_WaitUntil = -1;
        static readonly Queue<Action> s_Steps = new Queue<Action>();
        static KeyControl s_HeldKey;

#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void Init() => Player.BeforeUpdate += Tick;
#pragma warning restore CA2255

        static void Tick()
        {
            InputSystem.NextFrame();
            if (!s_Started) Start();
            LayoutRebuilder.RebuildAll();
            if (s_HeldKey != null) { s_HeldKey.Set(false); s_HeldKey = null; return; }
            if (s_Steps.Count > 0) { s_Steps.Dequeue()(); return; }
            if (s_WaitUntil >= 0) { if (Time.unscaledTime < s_WaitUntil) return; s_WaitUntil = -1; }
            while (s_Lines.TryDequeue(out var line))
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try { Run(line); } catch (Exception e) { Say(line + ": " + e.Message); }
                return;
            }
        }

        static void Start()
        {
            s_Started = true;
            Mouse.current.MoveTo(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            var args = Player.Args ?? Array.Empty<string>();
            int i = Array.IndexOf(args, "--script");
            if (i < 0 || i + 1 >= args.Length) return;
            var file = args[i + 1];
            if (file == "-")
            {
                var reader = new Thread(() => { string l; while ((l = Console.In.ReadLine()) != null) s_Lines.Enqueue(l); }) { IsBackground = true, Name = "script stdin" };
                reader.Start();
            }
            else if (File.Exists(file)) foreach (var l in File.ReadAllLines(file)) s_Lines.Enqueue(l);
            else Say("no script file " + file);
        }

        static void Say(string s) => Console.WriteLine("[script] " + s);

        static void Run(string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant(), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "wait":
                    s_WaitUntil = Time.unscaledTime + float.Parse(rest, CultureInfo.InvariantCulture);
                    break;
                case "click":
                    if (rest.StartsWith("@")) { var xy = rest.Substring(1).Split(','); Press(new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture))); }
                    else Click(Unquote(rest));
                    break;
                case "drag":
                    var pts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(',')).Select(xy => new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture))).ToArray();
                    Drag(pts[0], pts[1]);
                    break;
                case "type":
                    string field, text;
                    if (rest.StartsWith("\"")) { int q = rest.IndexOf('"', 1); field = rest.Substring(1, q < 0 ? rest.Length - 1 : q - 1); text = q < 0 ? "" : rest.Substring(q + 1).Trim(); }
                    else { int s = rest.IndexOf(' '); field = s < 0 ? rest : rest.Substring(0, s); text = s < 0 ? "" : rest.Substring(s + 1).Trim(); }
                    Type(field, Unquote(text));
                    break;
                case "key": Key(rest); break;
                case "screen": Console.Write(ScreenText()); break;
                case "quit": Application.Quit(0); break;
                default: Say("unknown command: " + line); break;
            }
        }

        static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        // ---- key ----
        static void Key(string name)
        {
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { ["esc"] = "Escape", ["return"] = "Enter", ["ctrl"] = "LeftCtrl", ["shift"] = "LeftShift", ["alt"] = "LeftAlt", ["up"] = "UpArrow", ["down"] = "DownArrow", ["left"] = "LeftArrow", ["right"] = "RightArrow" };
            if (aliases.TryGetValue(name, out var a)) name = a;
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
            if (!Enum.TryParse<UnityEngine.InputSystem.Key>(name, true, out var key) || key == UnityEngine.InputSystem.Key.None) { Say("unknown key " + name); return; }
            s_HeldKey = Keyboard.current[key];
            s_HeldKey.Set(true);
        }

        // ---- type ----
        static void Type(string name, string text)
        {
            InputField field = null;
            foreach (var f in ActiveUi<InputField>())
            {
                var ph = f.placeholder as Text;
                if (!f.IsInteractable()) continue;
                if (Holds(f.gameObject.name, name) || (ph != null && Holds(ph.Plain, name))) { field = f; break; }
            }
            if (field == null) { Say("type: no input field \"" + name + "\""); return; }
            field.ActivateNow();
            if (field.text.Length > 0) field.text = "";
            foreach (var ch in text) field.Append(ch);
        }

        // ---- click ----
        static void Click(string label)
        {
            var found = new List<(MonoBehaviour c, int score)>();
            foreach (var c in ActiveUi<MonoBehaviour>())
            {
                if (!(c is Selectable || c is IPointerClickHandler)) continue;
                if (c is Selectable s && !s.IsInteractable()) continue;
                int score = 0;
                foreach (var t in c.GetComponentsInChildren<Text>())
                {
                    if (!t.isActiveAndEnabled) continue;
                    if (string.Equals(t.Plain.Trim(), label, StringComparison.OrdinalIgnoreCase)) score = Math.Max(score, 4);
                    else if (Holds(t.Plain, label)) score = Math.Max(score, 3);
                }
                if (string.Equals(c.gameObject.name, label, StringComparison.OrdinalIgnoreCase)) score = Math.Max(score, 2);
                else if (Holds(c.gameObject.name, label)) score = Math.Max(score, 1);
                if (score > 0 && !found.Exists(f => f.c.gameObject == c.gameObject)) found.Add((c, score));
            }
            if (found.Count == 0) { Say("click: nothing clickable holds \"" + label + "\""); return; }
            int best = found.Max(f => f.score);
            Vector2? point = null; MonoBehaviour target = null;
            foreach (var f in found.Where(f => f.score == best).Reverse())
            {
                point = HitPoint(f.c);
                target = f.c;
                if (point != null) break;
            }
            if (point == null)
            {
                var r = ((RectTransform)target.transform).ScreenRect();
                point = r.center;
                Say("click: \"" + label + "\" is covered; clicking what is on top");
            }
            Press(point.Value);
        }

        // Moves the pointer to a screen point and presses and releases the left button there.
        static void Press(Vector2 point)
        {
            var mouse = Mouse.current;
            mouse.MoveTo(point);
            s_Steps.Enqueue(() => mouse.SetLeft(true));
            s_Steps.Enqueue(() => mouse.SetLeft(false));
        }

        // Presses the left button at one screen point, moves to the other over a few frames and releases there.
        static void Drag(Vector2 from, Vector2 to)
        {
            var mouse = Mouse.current;
            mouse.MoveTo(from);
            s_Steps.Enqueue(() => mouse.SetLeft(true));
            for (int i = 1; i <= 5; i++) { var p = Vector2.Lerp(from, to, i / 5f); s_Steps.Enqueue(() => mouse.MoveTo(p)); }
            s_Steps.Enqueue(() => mouse.SetLeft(false));
        }

        // A point of the target's rect where the raycast reaches it first.
        static Vector2? HitPoint(MonoBehaviour c)
        {
            if (!(c.transform is RectTransform rt)) return null;
            var r = rt.ScreenRect();
            var screen = new Rect(0, 0, Screen.width, Screen.height);
            for (int i = 0; i < 25; i++)
            {
                var p = new Vector2(r.x + r.width * (0.5f + ((i % 5) - 2) * 0.2f), r.y + r.height * (0.5f + ((i / 5) - 2) * 0.2f));
                if (!screen.Contains(p)) continue;
                var hits = Raycaster.Hits(p);
                if (hits.Count > 0 && hits[0].transform.IsChildOf(c.transform)) return p;
            }
            return null;
        }

        // ---- screen ----
        static string ScreenText()
        {
            var items = new List<(float y, float x, string s)>();
            var screen = new Rect(0, 0, Screen.width, Screen.height);
            foreach (var t in ActiveUi<Text>())
            {
                var plain = t.Plain.Trim();
                if (plain.Length == 0 || t.color.a * UiWalk.GroupAlpha(t.transform) < 0.02f) continue;
                UiWalk.CanvasOf(t.transform, out _, out bool shown);
                if (!shown) continue;
                var r = t.rectTransform.ScreenRectNow();
                if (!r.Overlaps(screen) || Clipped(t.transform, r)) continue;
                var s = plain.Replace("\r", "").Replace("\n", " / ");
                var owner = Owner(t);
                if (owner is InputField) s = "{" + s + "}";
                else if (owner is Toggle tg) s = "[" + s + (tg.isOn ? " (on)" : " (off)") + "]";
                else if (owner != null) s = "[" + s + (owner is Selectable sel && !sel.IsInteractable() ? " (disabled)" : "") + "]";
                items.Add((r.center.y, r.xMin, s));
            }
            items.Sort((a, b) => a.y != b.y ? b.y.CompareTo(a.y) : a.x.CompareTo(b.x));
            var sb = new StringBuilder("==== screen ====\n");
            for (int i = 0; i < items.Count;)
            {
                float y = items[i].y;
                var row = new List<(float x, string s)>();
                for (; i < items.Count && y - items[i].y < 8f; i++) row.Add((items[i].x, items[i].s));
                sb.Append(string.Join("   ", row.OrderBy(r => r.x).Select(r => r.s))).Append('\n');
            }
            return sb.Append("================\n").ToString();
        }

        static bool Clipped(Transform t, Rect r)
        {
            for (var p = t.parent; p != null; p = p.parent)
            {
                var m = p.GetComponent<Mask>(); var m2 = p.GetComponent<RectMask2D>();
                if (((m != null && m.isActiveAndEnabled) || (m2 != null && m2.isActiveAndEnabled)) && !((RectTransform)p).ScreenRectNow().Overlaps(r)) return true;
            }
            return false;
        }

        // The clickable a text belongs to: the nearest enabled Selectable or click handler at or above it.
        static MonoBehaviour Owner(Text t)
        {
            for (var p = t.transform; p != null; p = p.parent)
                foreach (var c in p.GetComponents<MonoBehaviour>())
                    if (c.isActiveAndEnabled && (c is Selectable || c is IPointerClickHandler)) return c;
            return null;
        }

        // Components of type T under the active screen-space canvases, in drawing order.
        static List<T> ActiveUi<T>()
        {
            var l = new List<T>();
            foreach (var canvas in UiWalk.RootCanvases())
            {
                foreach (var c in canvas.GetComponentsInChildren<T>())
                    if (!(c is Behaviour b) || b.isActiveAndEnabled) l.Add(c);
            }
            return l;
        }

        static bool Holds(string s, string part) => s != null && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
