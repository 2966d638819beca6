// Stand-in for the Input System package (com.unity.inputsystem): one keyboard and one mouse whose
// state the start program sets through InputFeed. Changes show from the next frame on (BeginFrame,
// called by the loop), so wasPressedThisFrame holds for exactly one frame. Mouse positions are in
// Input System coordinates (origin bottom-left); the scroll wheel gives y = +120 per notch up.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>Keys, numbered as in the package (A..Z consecutive).</summary>
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, LeftBracket = 11, RightBracket = 12,
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1 = 41, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift = 51, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape = 60, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp,
        NumpadEnter = 77, Numpad0 = 84, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1 = 94, F2 = 95, F5 = 98,
    }

    /// <summary>A control with a value; the stand-in holds the value of the current frame.</summary>
    public abstract class InputControl<TValue> where TValue : struct
    {
        internal TValue value;
        public TValue ReadValue() => value;
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control();
        /// <summary>Movement since the last frame.</summary>
        public Vector2Control delta { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        /// <summary>Wheel movement of the frame: y = +120 per notch up.</summary>
        public Vector2Control scroll { get; } = new Vector2Control();
        internal ButtonControl Button(int b) => b == 0 ? leftButton : b == 1 ? rightButton : middleButton;
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        Keyboard() { foreach (Key k in System.Enum.GetValues(typeof(Key))) if (k != Key.None) keys[k] = new KeyControl(k); }

        public KeyControl this[Key key] => keys[key];
        /// <summary>Either shift, ctrl or alt key.</summary>
        public ButtonControl shiftKey { get; } = new ButtonControl();
        public ButtonControl ctrlKey { get; } = new ButtonControl();
        public ButtonControl altKey { get; } = new ButtonControl();

        public KeyControl aKey => keys[Key.A]; public KeyControl bKey => keys[Key.B]; public KeyControl cKey => keys[Key.C];
        public KeyControl dKey => keys[Key.D]; public KeyControl eKey => keys[Key.E]; public KeyControl fKey => keys[Key.F];
        public KeyControl gKey => keys[Key.G]; public KeyControl hKey => keys[Key.H]; public KeyControl iKey => keys[Key.I];
        public KeyControl jKey => keys[Key.J]; public KeyControl kKey => keys[Key.K]; public KeyControl lKey => keys[Key.L];
        public KeyControl mKey => keys[Key.M]; public KeyControl nKey => keys[Key.N]; public KeyControl oKey => keys[Key.O];
        public KeyControl pKey => keys[Key.P]; public KeyControl qKey => keys[Key.Q]; public KeyControl rKey => keys[Key.R];
        public KeyControl sKey => keys[Key.S]; public KeyControl tKey => keys[Key.T]; public KeyControl uKey => keys[Key.U];
        public KeyControl vKey => keys[Key.V]; public KeyControl wKey => keys[Key.W]; public KeyControl xKey => keys[Key.X];
        public KeyControl yKey => keys[Key.Y]; public KeyControl zKey => keys[Key.Z];
        public KeyControl digit0Key => keys[Key.Digit0]; public KeyControl digit1Key => keys[Key.Digit1]; public KeyControl digit2Key => keys[Key.Digit2];
        public KeyControl digit3Key => keys[Key.Digit3]; public KeyControl digit4Key => keys[Key.Digit4]; public KeyControl digit5Key => keys[Key.Digit5];
        public KeyControl digit6Key => keys[Key.Digit6]; public KeyControl digit7Key => keys[Key.Digit7]; public KeyControl digit8Key => keys[Key.Digit8];
        public KeyControl digit9Key => keys[Key.Digit9];
        public KeyControl numpad0Key => keys[Key.Numpad0]; public KeyControl numpad1Key => keys[Key.Numpad1]; public KeyControl numpad2Key => keys[Key.Numpad2];
        public KeyControl numpad3Key => keys[Key.Numpad3]; public KeyControl numpad4Key => keys[Key.Numpad4]; public KeyControl numpad5Key => keys[Key.Numpad5];
        public KeyControl numpad6Key => keys[Key.Numpad6]; public KeyControl numpad7Key => keys[Key.Numpad7]; public KeyControl numpad8Key => keys[Key.Numpad8];
        public KeyControl numpad9Key => keys[Key.Numpad9];
        public KeyControl upArrowKey => keys[Key.UpArrow]; public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl leftArrowKey => keys[Key.LeftArrow]; public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl escapeKey => keys[Key.Escape]; public KeyControl tabKey => keys[Key.Tab];
        public KeyControl f1Key => keys[Key.F1]; public KeyControl f2Key => keys[Key.F2];
        public KeyControl leftBracketKey => keys[Key.LeftBracket]; public KeyControl rightBracketKey => keys[Key.RightBracket];
        public KeyControl pageUpKey => keys[Key.PageUp]; public KeyControl pageDownKey => keys[Key.PageDown];

        internal void Latch()
        {
            foreach (var k in keys.Values) k.Latch();
            shiftKey.Latch(keys[Key.LeftShift], keys[Key.RightShift]);
            ctrlKey.Latch(keys[Key.LeftCtrl], keys[Key.RightCtrl]);
            altKey.Latch(keys[Key.LeftAlt], keys[Key.RightAlt]);
        }
    }

    /// <summary>
    /// Feeds the devices and IMGUI (host-facing). Positions are GUI coordinates (origin top-left).
    /// Everything takes effect at the next frame.
    /// </summary>
    public static class InputFeed
    {
        static List<Event> pending = new List<Event>();
        static Vector2 gui, moveDelta;
        static bool moved;
        static float wheel;
        static int frame, clicks, lastDownFrame = -100, lastDownButton = -1;
        static Vector2 lastDownPos;

        /// <summary>IMGUI events of the current frame (for GuiFrame).</summary>
        internal static List<Event> FrameEvents { get; private set; } = new List<Event>();
        /// <summary>The pointer in GUI coordinates; the screen centre until the first MouseMove.</summary>
        internal static Vector2 GuiMouse => moved ? gui : new Vector2(Screen.width / 2f, Screen.height / 2f);

        /// <summary>Holds a key; also queues an IMGUI KeyDown with its keyCode and character (upper case with shift).</summary>
        public static void KeyDown(Key key)
        {
            if (key == Key.None) return;
            var kb = Keyboard.current;
            kb[key].Set(true);
            bool shift = kb[Key.LeftShift].down || kb[Key.RightShift].down;
            pending.Add(new Event(EventType.KeyDown, GuiMouse) { keyCode = CodeOf(key), character = CharOf(key, shift) });
        }

        public static void KeyUp(Key key) { if (key != Key.None) Keyboard.current[key].Set(false); }

        /// <summary>Moves the pointer; queues MouseDrag while a button is held.</summary>
        public static void MouseMove(Vector2 guiPos)
        {
            Vector2 from = GuiMouse, d = guiPos - from;
            moveDelta += new Vector2(d.x, -d.y);
            gui = guiPos; moved = true;
            var m = Mouse.current;
            for (int b = 0; b < 3; b++)
                if (m.Button(b).down) { pending.Add(new Event(EventType.MouseDrag, guiPos) { delta = d, button = b }); break; }
        }

        /// <summary>Presses (down) or releases button 0 left, 1 right, 2 middle at the pointer; a second press
        /// within 10 frames and 4 px counts as a double click (clickCount 2).</summary>
        public static void MouseButton(int button, bool down)
        {
            var c = Mouse.current.Button(button);
            if (c.down == down) return;
            c.Set(down);
            Vector2 p = GuiMouse;
            if (down)
            {
                bool again = button == lastDownButton && frame - lastDownFrame <= 10 && (p - lastDownPos).magnitude <= 4f;
                clicks = again ? clicks + 1 : 1;
                lastDownButton = button; lastDownFrame = frame; lastDownPos = p;
            }
            pending.Add(new Event(down ? EventType.MouseDown : EventType.MouseUp, p) { button = button, clickCount = clicks });
        }

        /// <summary>Turns the wheel by dy notches (positive = up, away from the user): Mouse.scroll y += 120 per
        /// notch; IMGUI gets a ScrollWheel event with delta.y = -3 per notch.</summary>
        public static void Scroll(float dy)
        {
            wheel += dy * 120f;
            pending.Add(new Event(EventType.ScrollWheel, GuiMouse) { delta = new Vector2(0f, -3f * dy) });
        }

        /// <summary>Queues an IMGUI KeyDown per character (keyCode None; '\b' gives Backspace, '\n' Return).</summary>
        public static void Type(string text)
        {
            foreach (char ch in text ?? "")
                pending.Add(new Event(EventType.KeyDown, GuiMouse)
                { character = ch, keyCode = ch == '\b' ? KeyCode.Backspace : ch == '\n' ? KeyCode.Return : KeyCode.None });
        }

        /// <summary>Called by the loop at the start of each frame: applies what was fed since the last frame.</summary>
        internal static void BeginFrame()
        {
            frame++;
            Keyboard.current.Latch();
            var m = Mouse.current;
            for (int b = 0; b < 3; b++) m.Button(b).Latch();
            Vector2 p = GuiMouse;
            m.position.value = new Vector2(p.x, Screen.height - p.y);
            m.delta.value = moveDelta; m.scroll.value = new Vector2(0f, wheel);
            moveDelta = Vector2.zero; wheel = 0f;
            FrameEvents = pending; pending = new List<Event>();
        }

        static KeyCode CodeOf(Key k) => k switch
        {
            Key.Enter => KeyCode.Return, Key.NumpadEnter => KeyCode.KeypadEnter, Key.Escape => KeyCode.Escape, Key.Backspace => KeyCode.Backspace,
            Key.UpArrow => KeyCode.UpArrow, Key.DownArrow => KeyCode.DownArrow, Key.F5 => KeyCode.F5, _ => KeyCode.None,
        };

        static char CharOf(Key k, bool shift)
        {
            if (k >= Key.A && k <= Key.Z) return (char)((shift ? 'A' : 'a') + (k - Key.A));
            if (k >= Key.Digit1 && k <= Key.Digit9) return (char)('1' + (k - Key.Digit1));
            if (k >= Key.Numpad0 && k <= Key.Numpad9) return (char)('0' + (k - Key.Numpad0));
            return k switch
            {
                Key.Digit0 => '0', Key.Space => ' ', Key.Enter or Key.NumpadEnter => '\n', Key.Backspace => '\b', Key.Tab => '\t',
                Key.LeftBracket => '[', Key.RightBracket => ']', _ => '\0',
            };
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal bool down;        // fed state, shown at the next frame
        bool pressed, released;    // fed since the last frame
        public bool isPressed { get; private set; }
        /// <summary>Pressed since the last frame (also when released again since).</summary>
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool d) { if (d && !down) pressed = true; if (!d && down) released = true; down = d; }

        internal void Latch()
        {
            isPressed = down; wasPressedThisFrame = pressed; wasReleasedThisFrame = released;
            pressed = released = false; value = down ? 1f : 0f;
        }

        /// <summary>Latches a button that is either of two keys (shift, ctrl, alt).</summary>
        internal void Latch(ButtonControl a, ButtonControl b)
        {
            bool was = isPressed;
            isPressed = a.isPressed || b.isPressed;
            wasPressedThisFrame = !was && (a.wasPressedThisFrame || b.wasPressedThisFrame);
            wasReleasedThisFrame = !isPressed && (a.wasReleasedThisFrame || b.wasReleasedThisFrame);
            value = isPressed ? 1f : 0f;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class Vector2Control : InputControl<Vector2> { }
}
