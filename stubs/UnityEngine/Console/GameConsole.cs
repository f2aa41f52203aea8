// Stand-in for the screen and the input devices: commands from stdin (or tests) read the UI stand-in's displayed elements, click and fill them, and press keys through InputConsole.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityEngine.Console
{
    /// <summary>
    /// Runs text commands one per frame after each frame's updates, taking them from a stdin reader
    /// thread or from Enqueue. A wait, or a held key other than a mouse button, sets _busyUntil,
    /// which holds back later commands but not the key releases waiting in KeyUps. Commands find
    /// their target in the displayed tree of every enabled UIDocument: first by name, then by exact
    /// text, then by text ignoring case. Clicks, hovers and drags send pointer events directly to
    /// the element found. Keys go to InputConsole and, as key events, to the focused element.
    /// </summary>
    public static class GameConsole
    {
        const string Usage = "commands: screen | click NAME-or-TEXT[#N] [right] | hover NAME-or-TEXT[#N] | drag FROM TO | set NAME TEXT | key KEY | hold KEY SECONDS | wait SECONDS | type TEXT | mouse DX DY | scroll Y | quit";
        static readonly ConcurrentQueue<string> Queue = new ConcurrentQueue<string>();
        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        static readonly List<(double at, VisualElement target, KeyUpEvent up)> KeyUps = new List<(double, VisualElement, KeyUpEvent)>();
        static double _busyUntil;
        static volatile bool _endOfInput;

        // Runs after each frame, so a command acts on what that frame has shown (Start has run).
        static GameConsole() { EngineLoop.AfterUpdate += Tick; }
        static double Now => Clock.Elapsed.TotalSeconds;

        public static bool Idle => Queue.IsEmpty && Now >= _busyUntil;

        public static void AttachStdin()
        {
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) Enqueue(line);
                _endOfInput = true;
            }) { IsBackground = true, Name = "console stdin" }.Start();
        }

        public static void Enqueue(string line)
        {
            if (!string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#")) Queue.Enqueue(line.Trim());
        }

        // One queued command per frame, none while a wait or hold runs; end of input quits once all ran.
        static void Tick()
        {
            for (int i = KeyUps.Count - 1; i >= 0; i--)
            {
                if (Now < KeyUps[i].at) continue;
                var (_, target, up) = KeyUps[i];
                KeyUps.RemoveAt(i);
                target.SendEvent(up);
            }
            if (Now < _busyUntil) return;
            if (Queue.TryDequeue(out string line))
            {
                System.Console.WriteLine("> " + line);
                string output = Execute(line);
                if (output.Length > 0) System.Console.WriteLine(output);
            }
            else if (_endOfInput) Application.Quit();
        }

        // Plumbing for play: a further command, given the rest of the line.
        static readonly Dictionary<string, Func<string, string>> Extra = new Dictionary<string, Func<string, string>>();
        public static void AddCommand(string name, Func<string, string> run) => Extra[name] = run;

        public static string Execute(string line)
        {
            string[] parts = (line ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return Usage;
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (parts[0].ToLowerInvariant())
                {
                    case "screen": return Screen();
                    case "click":
                        bool right = args.Length > 1 && args[^1].Equals("right", StringComparison.OrdinalIgnoreCase);
                        return Click(right ? rest.Substring(0, rest.Length - 5).TrimEnd() : rest, right);
                    case "hover": return Hover(rest);
                    case "drag": return Drag(args);
                    case "set": return Set(args.Length > 0 ? args[0] : "", args.Length > 0 ? rest.Substring(args[0].Length).TrimStart() : "");
                    case "key": return args.Length == 1 ? Key(args[0], 0f) : Usage;
                    case "hold": return args.Length == 2 ? Key(args[0], Num(args[1])) : Usage;
                    case "wait":
                        if (args.Length != 1) return Usage;
                        _busyUntil = Now + Num(args[0]);
                        return "";
                    case "type":
                        InputConsole.Type(rest);
                        foreach (char c in rest) Focused?.SendEvent(new KeyDownEvent { character = c });
                        return $"typed {rest.Length} characters";
                    case "mouse":
                        if (args.Length != 2) return Usage;
                        InputConsole.MoveMouse(new Vector2(Num(args[0]), Num(args[1])));
                        return "";
                    case "scroll":
                        if (args.Length != 1) return Usage;
                        InputConsole.Scroll(Num(args[0]));
                        return "";
                    case "quit":
                        Application.Quit();
                        return "quitting";
                    default: return Extra.TryGetValue(parts[0].ToLowerInvariant(), out var run) ? run(rest) : Usage;
                }
            }
            catch (FormatException) { return Usage; }
            catch (Exception e) { return $"error: {e.GetType().Name}: {e.Message}"; }
        }

        static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        // The text of every displayed element of every enabled UIDocument, in tree order.
        public static string Screen()
        {
            var sb = new StringBuilder();
            VisualElement focused = Focused;
            foreach (UIDocument doc in UIDocument.Enabled)
            {
                sb.Append("# ").AppendLine(doc.gameObject.name);
                foreach (VisualElement e in Displayed(doc.rootVisualElement))
                {
                    string text = Describe(e);
                    if (text == null) continue;
                    sb.Append(text);
                    if (!e.enabledInHierarchy) sb.Append(" (disabled)");
                    if (e == focused) sb.Append(" (focused)");
                    sb.AppendLine();
                }
            }
            return sb.ToString().TrimEnd();
        }

        static IEnumerable<VisualElement> Displayed(VisualElement e)
        {
            if (e.style.display.value == DisplayStyle.None) yield break;
            yield return e;
            foreach (VisualElement k in e._kids.ToArray())
                foreach (VisualElement d in Displayed(k)) yield return d;
        }

        static IEnumerable<VisualElement> AllDisplayed() =>
            UIDocument.Enabled.ToArray().SelectMany(d => Displayed(d.rootVisualElement));

        static string Describe(VisualElement e)
        {
            string head = $"[{e.GetType().Name}{(string.IsNullOrEmpty(e.name) ? "" : " " + e.name)}] ";
            string label = e is BaseField<string> || e is Toggle ? LabelOf(e) : null;
            string prefix = string.IsNullOrEmpty(label) ? "" : label + ": ";
            switch (e)
            {
                case Button b: return head + Plain(b);
                case Label l: return Plain(l).Length == 0 ? null : head + Plain(l);
                case TextField t: return head + prefix + (t.isPasswordField ? new string('*', t.value.Length) : OneLine(t.value));
                case DropdownField d: return head + prefix + d.value + " {" + string.Join(", ", d.choices) + "}";
                case Toggle g: return head + prefix + (g.value ? "on" : "off");
                default: return null;
            }
        }

        static string LabelOf(VisualElement e) => e is BaseField<string> s ? s.label : ((Toggle)e).label;
        static string OneLine(string s) => (s ?? "").Replace("\r", "").Replace("\n", " / ");
        static string Plain(TextElement t) => OneLine(t.enableRichText ? Regex.Replace(t.text ?? "", "<[^>]*>", "") : t.text).Trim();

        static VisualElement Focused => Panel.Main.focusController.focusedElement;

        // By name, else by exact text (a field's label counts as its text), else by text ignoring case.
        static VisualElement Find(string key, Func<VisualElement, bool> wanted, out int matches)
        {
            // "TEXT#N" picks the Nth of several matches, as a player can click any of them.
            int pick = 0;
            Match nth = Regex.Match(key, @"^(.+)#(\d+)$");
            if (nth.Success) { key = nth.Groups[1].Value; pick = int.Parse(nth.Groups[2].Value) - 1; }
            VisualElement[] all = AllDisplayed().Where(wanted).ToArray();
            string Text(VisualElement e) => e is TextElement t ? Plain(t) : e is BaseField<string> || e is Toggle ? LabelOf(e) : null;
            VisualElement[] hits = all.Where(e => e.name == key).ToArray();
            if (hits.Length == 0) hits = all.Where(e => Text(e) == key).ToArray();
            if (hits.Length == 0) hits = all.Where(e => string.Equals(Text(e), key, StringComparison.OrdinalIgnoreCase)).ToArray();
            matches = hits.Length;
            return hits.ElementAtOrDefault(pick);
        }

        static string Click(string key, bool right)
        {
            VisualElement e = Find(key, _ => true, out int matches);
            if (e == null) return $"no displayed element named or showing \"{key}\"";
            // A press passes through elements that ignore the pointer, to the first ancestor that takes it.
            while (e != null && e.pickingMode == PickingMode.Ignore) e = e.parent;
            if (e == null || e.panel == null) return $"\"{key}\" does not take clicks";
            string what = (Describe(e) ?? $"[{e.GetType().Name} {e.name}]").Trim();
            if (!e.enabledInHierarchy) return what + " is disabled";
            for (VisualElement f = e; f != null; f = f.parent)
                if (f.focusable) { f.Focus(); break; }
            int button = right ? 1 : 0;
            Vector3 at = e.worldBound.center;
            e.SendEvent(new PointerDownEvent { button = button, position = at });
            e.SendEvent(new PointerUpEvent { button = button, position = at });
            e.SendEvent(new ClickEvent { button = button, position = at });
            return $"clicked {what}{(right ? " (right)" : "")}{(matches > 1 ? $" (first of {matches} matches)" : "")}";
        }

        static VisualElement _pointerOver;
        static int _placed;

        // The element under a pointer put on NAME-or-TEXT: the first that takes the pointer. No layout runs, so
        // every bound is empty; one the pointer goes to gets a spot of its own, apart from every other and from
        // the mouse's resting place, so hit tests against worldBound find it.
        static VisualElement PointAt(string key)
        {
            VisualElement e = Find(key, _ => true, out _);
            while (e != null && e.pickingMode == PickingMode.Ignore) e = e.parent;
            if (e == null || e.panel == null) return null;
            Rect w = e.worldBound, l = e.layout;
            if (w.width <= 0 || w.height <= 0)
            {
                e.layout = new Rect(8 + 112 * (_placed % 8) - (w.x - l.x), 8 + 48 * (_placed / 8) - (w.y - l.y), 100, 40);
                _placed++;
            }
            return e;
        }

        // The pointer moves onto e: leave for the elements it left (innermost first), enter for those it entered (outermost first), then a move.
        static void MoveTo(VisualElement e, Vector2 at)
        {
            var now = new List<VisualElement>();
            var was = new List<VisualElement>();
            for (VisualElement p = e; p != null; p = p.parent) now.Add(p);
            for (VisualElement p = _pointerOver; p != null; p = p.parent) was.Add(p);
            foreach (VisualElement p in was) if (!now.Contains(p)) p.SendEvent(new PointerLeaveEvent { position = at });
            for (int i = now.Count - 1; i >= 0; i--) if (!was.Contains(now[i])) now[i].SendEvent(new PointerEnterEvent { position = at });
            _pointerOver = e;
            e.SendEvent(new PointerMoveEvent { position = at });
        }

        static string Tag(VisualElement e) => $"[{e.GetType().Name}{(string.IsNullOrEmpty(e.name) ? "" : " " + e.name)}]";

        static string Hover(string key)
        {
            VisualElement e = PointAt(key);
            if (e == null) return $"no displayed element named or showing \"{key}\" takes the pointer";
            MoveTo(e, e.worldBound.center);
            return $"pointer over {key} {Tag(e)}";
        }

        // Press on FROM, move past any drag threshold, move over TO and release there. The split between FROM and
        // TO is the first that names two displayed elements.
        static string Drag(string[] words)
        {
            for (int i = 1; i < words.Length; i++)
            {
                string fromKey = string.Join(" ", words.Take(i)), toKey = string.Join(" ", words.Skip(i));
                if (Find(fromKey, _ => true, out _) == null || Find(toKey, _ => true, out _) == null) continue;
                VisualElement from = PointAt(fromKey), to = PointAt(toKey);
                if (from == null || to == null) return $"\"{(from == null ? fromKey : toKey)}\" does not take the pointer";
                Vector2 a = from.worldBound.center, b = to.worldBound.center;
                MoveTo(from, a);
                from.SendEvent(new PointerDownEvent { button = 0, position = a });
                MoveTo(from, a + new Vector2(20, 0));
                MoveTo(to, b);
                to.SendEvent(new PointerUpEvent { button = 0, position = b });
                return $"dragged {fromKey} {Tag(from)} onto {toKey} {Tag(to)}";
            }
            return "drag FROM TO: no two displayed elements named or showing those";
        }

        static string Set(string key, string text)
        {
            VisualElement e = Find(key, x => x is TextField || x is DropdownField || x is Toggle, out _);
            if (e == null) return $"no displayed field named or labelled \"{key}\"";
            if (!e.enabledInHierarchy) return Describe(e) + " is disabled";
            e.Focus();
            switch (e)
            {
                case TextField t: t.value = text; break;
                case DropdownField d: d.value = d.choices.FirstOrDefault(c => string.Equals(c, text, StringComparison.OrdinalIgnoreCase)) ?? text; break;
                case Toggle g: g.value = text is "1" or "on" or "true" or "yes"; break;
            }
            return "set " + Describe(e);
        }

        // The key goes to the input devices and, as KeyDownEvent/KeyUpEvent, to the focused element.
        static string Key(string spec, float seconds)
        {
            if (!InputConsole.Press(spec, seconds)) return $"unknown key \"{spec}\"";
            // A held mouse button lets the next commands run, so `mouse DX DY` can drag while it is down.
            if (seconds > 0 && !spec.EndsWith("Button", StringComparison.OrdinalIgnoreCase)) _busyUntil = Now + seconds;
            VisualElement target = Focused;
            string[] keys = spec.Split('+');
            KeyCode code = ToKeyCode(keys[^1]);
            if (target == null || code == KeyCode.None) return "";
            bool Has(string m) => keys.Any(k => string.Equals(k, m, StringComparison.OrdinalIgnoreCase));
            bool shift = Has("shift"), ctrl = Has("ctrl"), alt = Has("alt");
            char c = keys[^1].Length == 1 ? (shift ? char.ToUpperInvariant(keys[^1][0]) : char.ToLowerInvariant(keys[^1][0])) : code == KeyCode.Space ? ' ' : '\0';
            target.SendEvent(new KeyDownEvent { keyCode = code, character = c, shiftKey = shift, ctrlKey = ctrl, altKey = alt });
            KeyUps.Add((Now + seconds, target, new KeyUpEvent { keyCode = code, character = c, shiftKey = shift, ctrlKey = ctrl, altKey = alt }));
            return "";
        }

        static KeyCode ToKeyCode(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "enter": case "return": return KeyCode.Return;
                case "numpadenter": return KeyCode.KeypadEnter;
                case "esc": case "escape": return KeyCode.Escape;
                case "ctrl": case "leftctrl": return KeyCode.LeftControl;
                case "shift": case "leftshift": return KeyCode.LeftShift;
                case "alt": case "leftalt": return KeyCode.LeftAlt;
                case "leftbutton": case "rightbutton": case "middlebutton": return KeyCode.None;
            }
            if (name.Length == 1 && char.IsDigit(name[0])) return KeyCode.Alpha0 + (name[0] - '0');
            if (name.StartsWith("digit", StringComparison.OrdinalIgnoreCase) && name.Length == 6 && char.IsDigit(name[5])) return KeyCode.Alpha0 + (name[5] - '0');
            return Enum.TryParse(name, true, out KeyCode code) ? code : KeyCode.None;
        }
    }
}
