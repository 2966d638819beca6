using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TAKHost
{
    /// <summary>
    /// Carries out the start's commands, one a line. Screen points are GUI pixels (origin top
    /// left), as "screen" prints them.
    /// <code>
    /// wait [N]                 run N frames (1)
    /// key [ctrl+][shift+][alt+]NAME   press and release a key (A, Digit1, F1, Escape, Enter...)
    /// down NAME | up NAME      hold or release a key
    /// click X Y [ctrl] [shift] left click at a point; rclick and mclick for the other buttons
    /// click TEXT               left click the control drawn last frame with that text
    /// drag X1 Y1 X2 Y2 [right|middle] [ctrl] [shift]
    /// move X Y | scroll DY | type TEXT
    /// screen                   the controls drawn in the last frame, with their rects
    /// world [NAME]             active root objects (or all whose name holds NAME): position
    ///                          and, where the main camera sees them, screen point
    /// quit                     close the window (Application.Quit: the program may ask first)
    /// </code>
    /// </summary>
    public class Driver
    {
        readonly TextWriter output;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public Driver(TextWriter output) { this.output = output; }

        /// <summary>Carries out one command (a line it can't read gets one line saying so); false
        /// when the run should end.</summary>
        public bool Do(string line)
        {
            try { Command(line); }
            catch (Exception e) when (e is IndexOutOfRangeException or FormatException or OverflowException or ArgumentException)
            {
                output.WriteLine("can't read: " + line.Trim());
            }
            output.Flush();
            return !Player.QuitRequested;
        }

        void Command(string line)
        {
            string[] w = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            string rest = line.Trim().Substring(w[0].Length).Trim();
            switch (w[0].ToLowerInvariant())
            {
                case "wait": Frames(w.Length > 1 ? int.Parse(w[1], Inv) : 1); break;
                case "key": Key(w[1]); break;
                case "down": InputFeed.KeyDown(ParseKey(w[1])); Frames(1); break;
                case "up": InputFeed.KeyUp(ParseKey(w[1])); Frames(1); break;
                case "click": case "rclick": case "mclick":
                    int button = w[0][0] == 'r' ? 1 : w[0][0] == 'm' ? 2 : 0;
                    if (w.Length >= 3 && IsNumber(w[1]) && IsNumber(w[2]))
                        Click(new Vector2(F(w[1]), F(w[2])), button, w.Skip(3).ToArray());
                    else if (!ClickText(rest, button)) output.WriteLine("no control: " + rest);
                    break;
                case "drag":
                    Drag(new Vector2(F(w[1]), F(w[2])), new Vector2(F(w[3]), F(w[4])),
                         w.Contains("right") ? 1 : w.Contains("middle") ? 2 : 0, w.Skip(5).ToArray());
                    break;
                case "move": InputFeed.MouseMove(new Vector2(F(w[1]), F(w[2]))); Frames(1); break;
                case "scroll": InputFeed.Scroll(F(w[1])); Frames(1); break;
                case "type": InputFeed.Type(rest); Frames(1); break;
                case "screen": Screen(); break;
                case "world": World(w.Length > 1 ? rest : null); break;
                case "quit": Application.Quit(); break;
                default: output.WriteLine("unknown command: " + w[0]); break;
            }
        }

        /// <summary>Runs frames; stops early when the game quits.</summary>
        public static void Frames(int n)
        {
            for (int i = 0; i < n && !Player.QuitRequested; i++) Player.Frame();
        }

        static bool IsNumber(string s) => float.TryParse(s, NumberStyles.Float, Inv, out _);
        static float F(string s) => float.Parse(s, NumberStyles.Float, Inv);

        static Key ParseKey(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "ctrl": return UnityEngine.InputSystem.Key.LeftCtrl;
                case "shift": return UnityEngine.InputSystem.Key.LeftShift;
                case "alt": return UnityEngine.InputSystem.Key.LeftAlt;
                case "esc": return UnityEngine.InputSystem.Key.Escape;
                case "return": return UnityEngine.InputSystem.Key.Enter;
            }
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
            return Enum.Parse<Key>(name, true);
        }

        /// <summary>Presses and releases a key, holding the modifiers named before it.</summary>
        public static void Key(string combo)
        {
            var keys = combo.Split('+').Select(ParseKey).ToArray();
            foreach (var k in keys) InputFeed.KeyDown(k);
            Frames(1);
            foreach (var k in keys.Reverse()) InputFeed.KeyUp(k);
            Frames(1);
        }

        static void Modifiers(string[] words, bool down)
        {
            var mods = words.Where(x => x == "ctrl" || x == "shift" || x == "alt").ToArray();
            foreach (var m in mods)
                if (down) InputFeed.KeyDown(ParseKey(m)); else InputFeed.KeyUp(ParseKey(m));
            // The release gets a frame of its own, as Key's does, so the next command's press
            // does not land in the frame that still reads the modifier as just let go.
            if (!down && mods.Length > 0) Frames(1);
        }

        public static void Click(Vector2 at, int button = 0, params string[] modifiers)
        {
            Modifiers(modifiers, true);
            InputFeed.MouseMove(at);
            InputFeed.MouseButton(button, true);
            Frames(1);
            InputFeed.MouseButton(button, false);
            Frames(1);
            Modifiers(modifiers, false);
        }

        /// <summary>Clicks the middle of the control drawn last frame with this text (a button
        /// first, then any control; exact text first, then text that holds it).</summary>
        public static bool ClickText(string text, int button = 0)
        {
            var drawn = GuiFrame.LastDrawn;
            var hit = drawn.Where(c => string.Equals(c.Text, text, StringComparison.OrdinalIgnoreCase))
                           .Concat(drawn.Where(c => c.Text != null && c.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                           .OrderBy(c => c.Kind == "Button" ? 0 : 1).Cast<DrawnControl?>().FirstOrDefault();
            if (hit == null) return false;
            Click(hit.Value.Rect.center, button);
            return true;
        }

        public static void Drag(Vector2 from, Vector2 to, int button = 0, params string[] modifiers)
        {
            Modifiers(modifiers, true);
            InputFeed.MouseMove(from);
            InputFeed.MouseButton(button, true);
            Frames(1);
            for (int i = 1; i <= 5; i++) { InputFeed.MouseMove(Vector3.Lerp(from, to, i / 5f)); Frames(1); }
            InputFeed.MouseButton(button, false);
            Frames(1);
            Modifiers(modifiers, false);
        }

        void Screen()
        {
            foreach (var c in GuiFrame.LastDrawn)
                output.WriteLine(string.Format(Inv, "{0} \"{1}\" {2:0} {3:0} {4:0} {5:0}",
                    c.Kind, c.Text, c.Rect.x, c.Rect.y, c.Rect.width, c.Rect.height));
        }

        void World(string name)
        {
            var cam = Camera.main;
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                if (name == null ? t.parent != null : t.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                Vector3 p = t.position;
                string s = string.Format(Inv, "{0} ({1:0.0}, {2:0.0}, {3:0.0})", t.name, p.x, p.y, p.z);
                if (cam != null)
                {
                    Vector3 sp = cam.WorldToScreenPoint(p);
                    if (sp.z > 0 && sp.x >= 0 && sp.y >= 0 && sp.x <= UnityEngine.Screen.width && sp.y <= UnityEngine.Screen.height)
                        s += string.Format(Inv, " screen {0:0} {1:0}", sp.x, UnityEngine.Screen.height - sp.y);
                }
                output.WriteLine(s);
            }
        }
    }
}
