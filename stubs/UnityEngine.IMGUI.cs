// Stand-in for Unity's IMGUI module (UnityEngine.IMGUIModule): GUI, GUILayout, styles and events.
// Nothing is drawn. GuiFrame runs OnGUI once per event that InputFeed queued for the frame, then a
// Layout and a Repaint pass; controls react in their rects, and the Repaint pass records what it
// would draw (GuiFrame.LastDrawn). Text metrics are approximate: a character is 0.55 x fontSize
// wide, a line 1.3 x fontSize high, and the default fontSize is 13.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum KeyCode { None = 0, Backspace = 8, Return = 13, Escape = 27, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, F5 = 286 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic }
    public enum ScaleMode { ScaleAndCrop = 1, ScaleToFit = 2 }

    /// <summary>One drawn control of the last Repaint pass; Rect is in screen GUI coordinates (clipped).</summary>
    public readonly struct DrawnControl
    {
        public readonly string Kind, Text;
        public readonly Rect Rect;
        internal DrawnControl(string kind, string text, Rect rect) { Kind = kind; Text = text; Rect = rect; }
    }

    /// <summary>Runs the GUI passes of one frame (host-facing).</summary>
    public static class GuiFrame
    {
        /// <summary>Labels, buttons, boxes, toggles, text fields/areas, sliders and textures of the last Repaint
        /// (the topmost script's, by GUI.depth, first).</summary>
        public static IReadOnlyList<DrawnControl> LastDrawn { get; private set; } = Array.Empty<DrawnControl>();

        /// <summary>Called by the loop: one pass per queued event, then Layout, then Repaint.</summary>
        internal static void Run(Action callOnGui)
        {
            try
            {
                foreach (var e in InputFeed.FrameEvents)
                {
                    if (e.type == EventType.MouseDown) GUI.hot = 0;
                    Pass(e, callOnGui);
                    if (e.rawType == EventType.MouseUp) GUI.hot = 0;
                }
                Pass(new Event(EventType.Layout, InputFeed.GuiMouse), callOnGui);
                GUI.recording = new List<DrawnControl>();
                Pass(new Event(EventType.Repaint, InputFeed.GuiMouse), callOnGui);
                LastDrawn = GUI.recording;
                GUI.ForgetNamesAfterLastId();
            }
            finally { GUI.recording = null; Event.current = null; }
        }

        static void Pass(Event e, Action callOnGui)
        {
            Event.current = e;
            GUI.Reset();
            callOnGui();
        }
    }

    /// <summary>A GUI event; current is set only while GuiFrame runs OnGUI.</summary>
    public sealed class Event
    {
        internal readonly Vector2 screen;   // pointer in screen GUI coordinates
        internal Event(EventType t, Vector2 screenPos) { type = rawType = t; screen = screenPos; }

        public static Event current { get; internal set; }
        public EventType type { get; private set; }
        /// <summary>The type before Use().</summary>
        public EventType rawType { get; }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        /// <summary>The pointer in the current GUI coordinates (GUI.matrix, groups, areas, scroll views).</summary>
        public Vector2 mousePosition => GUI.Local(screen);
        /// <summary>Drag: movement in GUI pixels; ScrollWheel: y = +3 per notch down (toward the user).</summary>
        public Vector2 delta { get; internal set; }
        public int button { get; internal set; }
        public int clickCount { get; internal set; }
        public bool isKey => type == EventType.KeyDown;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;
        public void Use() => type = EventType.Used;
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        /// <summary>The running script's sorting depth; the loop keeps it per script (lower is on top, offered events first).</summary>
        public static int depth { get; set; }
        /// <summary>Disabled controls are recorded but don't react.</summary>
        public static bool enabled { get; set; } = true;
        static GUISkin defaultSkin;
        public static GUISkin skin => defaultSkin ??= new GUISkin();

        internal static List<DrawnControl> recording;
        internal static int hot;   // the control that took the MouseDown (pressed button, dragged slider)
        static int lastId;
        static string nextName, focusWanted;
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();

        /// <summary>Groups: offset of local coordinates and clip rect, both before GUI.matrix.</summary>
        struct Clip { public Vector2 offset; public Rect rect; }
        static readonly List<Clip> clips = new List<Clip>();
        static Clip Top => clips.Count > 0 ? clips[^1] : new Clip { rect = new Rect(-1e5f, -1e5f, 2e5f, 2e5f) };

        /// <summary>Each pass starts with identity matrix, white colour, enabled, depth 0, no groups, no layout.</summary>
        internal static void Reset()
        {
            matrix = Matrix4x4.identity; color = Color.white; enabled = true; depth = 0;
            clips.Clear(); lastId = 0; nextName = null;
            GUILayout.Reset();
        }

        internal static void ForgetNamesAfterLastId()
        {
            foreach (var id in new List<int>(names.Keys)) if (id > lastId) names.Remove(id);
        }

        /// <summary>Control ids count the controls of a pass, so a stable GUI gives stable ids.</summary>
        static int NextId()
        {
            int id = ++lastId;
            if (nextName == null) names.Remove(id);
            else
            {
                names[id] = nextName;
                if (nextName == focusWanted) { GUIUtility.keyboardControl = id; focusWanted = null; }
                nextName = null;
            }
            return id;
        }

        public static void SetNextControlName(string name) => nextName = name;
        public static string GetNameOfFocusedControl() => names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";
        /// <summary>Focuses the named control; a name not drawn yet is focused when it is drawn.</summary>
        public static void FocusControl(string name)
        {
            foreach (var kv in names) if (kv.Value == name) { GUIUtility.keyboardControl = kv.Key; return; }
            focusWanted = name;
        }

        public static void BeginGroup(Rect position) => PushClip(position, Vector2.zero);
        public static void EndGroup() { if (clips.Count > 0) clips.RemoveAt(clips.Count - 1); }

        internal static void PushClip(Rect r, Vector2 scroll)
        {
            var t = Top;
            float x = t.offset.x + r.x, y = t.offset.y + r.y;
            clips.Add(new Clip { offset = new Vector2(x - scroll.x, y - scroll.y), rect = Cut(t.rect, new Rect(x, y, r.width, r.height)) });
        }

        static Rect Cut(Rect a, Rect b)
        {
            float x0 = Math.Max(a.x, b.x), y0 = Math.Max(a.y, b.y);
            return Rect.MinMaxRect(x0, y0, Math.Max(x0, Math.Min(a.xMax, b.xMax)), Math.Max(y0, Math.Min(a.yMax, b.yMax)));
        }

        /// <summary>Screen point to the coordinates before GUI.matrix (the matrix is taken as 2D affine).</summary>
        static Vector2 Unmatrix(Vector2 s)
        {
            Vector3 o = matrix.MultiplyPoint3x4(Vector3.zero);
            Vector3 ex = matrix.MultiplyPoint3x4(new Vector3(1, 0, 0)) - o, ey = matrix.MultiplyPoint3x4(new Vector3(0, 1, 0)) - o;
            float det = ex.x * ey.y - ex.y * ey.x, dx = s.x - o.x, dy = s.y - o.y;
            return det == 0 ? s : new Vector2((dx * ey.y - dy * ey.x) / det, (ex.x * dy - ex.y * dx) / det);
        }

        internal static Vector2 Local(Vector2 screen) { var u = Unmatrix(screen); var o = Top.offset; return new Vector2(u.x - o.x, u.y - o.y); }
        internal static Vector2 Unclip(Vector2 local) { var o = Top.offset; return new Vector2(local.x + o.x, local.y + o.y); }

        /// <summary>Whether the current event's pointer is inside r (local) and inside the visible clip.</summary>
        internal static bool Hit(Rect r)
        {
            var u = Unmatrix(Event.current.screen); var o = Top.offset;
            return Top.rect.Contains(u) && r.Contains(new Vector2(u.x - o.x, u.y - o.y));
        }

        /// <summary>Bounding box on screen of a rect before GUI.matrix.</summary>
        static Rect Xform(Rect u)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(u.x, u.y, 0)), b = matrix.MultiplyPoint3x4(new Vector3(u.xMax, u.yMax, 0));
            Vector3 c = matrix.MultiplyPoint3x4(new Vector3(u.x, u.yMax, 0)), d = matrix.MultiplyPoint3x4(new Vector3(u.xMax, u.y, 0));
            return Rect.MinMaxRect(Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)),
                                   Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x)), Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y)));
        }

        /// <summary>Adds a control to the Repaint record, in screen coordinates, clipped to its groups and the screen.</summary>
        internal static void Record(string kind, string text, Rect r, GUIStyle style)
        {
            if (recording == null || Event.current.type != EventType.Repaint) return;
            var o = Top.offset;
            Rect s = Xform(new Rect(r.x + o.x, r.y + o.y, r.width, r.height)), c = Xform(Top.rect);
            float x0 = Math.Max(Math.Max(s.x, c.x), 0), y0 = Math.Max(Math.Max(s.y, c.y), 0);
            float x1 = Math.Min(Math.Min(s.xMax, c.xMax), Screen.width), y1 = Math.Min(Math.Min(s.yMax, c.yMax), Screen.height);
            if (x1 < x0 || y1 < y0) return;
            recording.Add(new DrawnControl(kind, style != null ? style.Shown(text) : text ?? "", Rect.MinMaxRect(x0, y0, x1, y1)));
        }

        /// <summary>Button logic: MouseDown inside takes the press; true on MouseUp inside by the same control.</summary>
        internal static bool Press(Rect r)
        {
            int id = NextId(); var e = Event.current;
            if (e.type == EventType.MouseDown && enabled && Hit(r)) { hot = id; e.Use(); }
            else if (e.type == EventType.MouseUp && hot == id) { hot = 0; e.Use(); return enabled && Hit(r); }
            return false;
        }

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            bool clicked = Press(position);
            Record("Button", content?.text, position, style);
            return clicked;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, position, style);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", text, position, style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", content?.text, position, style);

        /// <summary>Textures are recorded with their name as Text.</summary>
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", image != null ? image.name : "", position, null);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);

        /// <summary>A click focuses the field; typed characters append, backspace removes the last one;
        /// a one-line field leaves Return to the code after it.</summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Edit(position, text, maxLength, style, false);

        internal static string Edit(Rect r, string text, int max, GUIStyle style, bool multiline)
        {
            int id = NextId(); var e = Event.current; text ??= "";
            if (e.type == EventType.MouseDown && enabled && Hit(r)) { GUIUtility.keyboardControl = id; e.Use(); }
            else if (e.type == EventType.KeyDown && enabled && GUIUtility.keyboardControl == id)
            {
                char c = e.character; bool room = max < 0 || text.Length < max;
                if (e.keyCode == KeyCode.Backspace || c == '\b') { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (c == '\n' || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { if (multiline) { if (room) text += "\n"; e.Use(); } }
                else if (c >= ' ' && c != '\x7f') { if (room) text += c; e.Use(); }
            }
            Record(multiline ? "TextArea" : "TextField", text, r, null);
            return text;
        }

        internal static bool Toggle(Rect r, bool value, string text, GUIStyle style)
        {
            if (Press(r)) value = !value;
            Record("Toggle", text, r, style);
            return value;
        }

        /// <summary>A press or drag sets the value from the pointer's x; recorded with the value as Text.</summary>
        internal static float Slider(Rect r, float value, float left, float right)
        {
            int id = NextId(); var e = Event.current;
            if (enabled && (e.type == EventType.MouseDown && Hit(r) || e.type == EventType.MouseDrag && hot == id))
            {
                hot = id; e.Use();
                value = left + (right - left) * Math.Clamp((Local(e.screen).x - r.x) / Math.Max(1f, r.width), 0f, 1f);
            }
            Record("Slider", value.ToString("0.###", CultureInfo.InvariantCulture), r, null);
            return value;
        }
    }

    public static class GUIUtility
    {
        /// <summary>Id of the focused text field; 0 for none.</summary>
        public static int keyboardControl { get; set; }

        /// <summary>Rotates later GUI around a point given in current GUI coordinates.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = GUI.Unclip(pivotPoint); var v = new Vector3(p.x, p.y, 0);
            GUI.matrix = Matrix4x4.Translate(v) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 0, angle), Vector3.one)
                         * Matrix4x4.Translate(-v) * GUI.matrix;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly int kind;   // 0 Width, 1 Height, 2 ExpandWidth, 3 ExpandHeight
        internal readonly float value;
        internal GUILayoutOption(int kind, float value) { this.kind = kind; this.value = value; }
    }

    /// <summary>
    /// Automatic layout, placed in one pass: a vertical group stretches its entries across its width
    /// and stacks them; a horizontal group lines them up at their content width. Flexible entries
    /// (FlexibleSpace, Expand options, stretchy controls in a row, groups, scroll views) share the
    /// length that the same group left over in the previous pass.
    /// </summary>
    public static class GUILayout
    {
        sealed class Group
        {
            public bool vertical, sized, grow, first = true;
            public Rect rect, view;                      // content rect (local to the clip); scroll view rect
            public float pos, last, used, cross, share;  // next place, margin after the last entry, fixed length, cross size, length per flexible entry
            public int flex, key;
            public RectOffset margin, pad;
        }

        static readonly List<Group> stack = new List<Group>();
        static readonly Dictionary<int, (float used, int flex)> measured = new Dictionary<int, (float, int)>();
        static readonly Dictionary<int, float> contentHeight = new Dictionary<int, float>(), wheel = new Dictionary<int, float>();
        static readonly RectOffset none = new RectOffset(0, 0, 0, 0), sliderMargin = new RectOffset(4, 4, 4, 4);
        static int keys;

        internal static void Reset() { stack.Clear(); keys = 0; }

        /// <summary>The innermost group; outside any area, the whole screen.</summary>
        static Group Top
        {
            get
            {
                if (stack.Count == 0) stack.Add(new Group { vertical = true, sized = true, key = -1, rect = new Rect(0, 0, Screen.width, Screen.height), margin = none, pad = none });
                return stack[^1];
            }
        }

        /// <summary>Places the next entry of the innermost group; a content's height follows from the style.</summary>
        internal static Rect Place(GUIContent c, GUIStyle s, RectOffset m, float w, float h, bool fw, bool fh, GUILayoutOption[] options)
        {
            var g = Top; bool setW = false, setH = false;
            if (options != null)
                foreach (var o in options)
                    switch (o.kind)
                    {
                        case 0: w = o.value; fw = false; setW = true; break;
                        case 1: h = o.value; fh = false; setH = true; break;
                        case 2: fw = o.value != 0; break;
                        default: fh = o.value != 0; break;
                    }
            bool v = g.vertical;
            float gap = g.first ? (v ? m.top : m.left) : Math.Max(g.last, v ? m.top : m.left);
            float at = g.pos + gap;
            float width = v ? (setW ? w : g.rect.width - m.left - m.right) : w + (fw ? g.share : 0f);
            if (c != null && !setH) h = s.fixedHeight > 0 ? s.fixedHeight : s.wordWrap ? s.CalcHeight(c, width) : s.CalcSize(c).y;
            float height = v && fh ? h + g.share : h;
            g.used += gap + (v ? h : w);
            if (v ? fh : fw) g.flex++;
            g.pos = at + (v ? height : width); g.last = v ? m.bottom : m.right; g.first = false;
            g.cross = Math.Max(g.cross, v ? width + m.left + m.right : height + m.top + m.bottom);
            return v ? new Rect(g.rect.x + m.left, at, width, height) : new Rect(at, g.rect.y + m.top, width, height);
        }

        static void Push(Group g)
        {
            g.key = keys++;
            g.pos = g.vertical ? g.rect.y : g.rect.x;
            if (g.sized && measured.TryGetValue(g.key, out var k) && k.flex > 0)
                g.share = Math.Max(0f, (g.vertical ? g.rect.height : g.rect.width) - k.used) / k.flex;
            stack.Add(g);
        }

        static void Open(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            var m = style?.margin ?? none; var p = style?.padding ?? none;
            Rect r = Place(null, null, m, 0, 0, !Top.vertical, false, options);
            var g = new Group { vertical = vertical, margin = m, pad = p, grow = r.height <= 0 };
            g.rect = new Rect(r.x + p.left, r.y + p.top, r.width - p.left - p.right, r.height - p.top - p.bottom);
            g.sized = !vertical || !g.grow;
            Push(g);
        }

        /// <summary>Ends the innermost group; a group whose height wasn't given grows its parent by its content.</summary>
        static Group Close()
        {
            if (stack.Count == 0 || stack[^1].key < 0) return null;
            var g = stack[^1]; stack.RemoveAt(stack.Count - 1);
            measured[g.key] = (g.used + g.last, g.flex);
            if (!g.grow) return g;
            float h = (g.vertical ? g.pos + g.last - g.rect.y : g.cross) + g.pad.top + g.pad.bottom;
            var parent = Top;
            if (parent.vertical) { parent.pos += h; parent.used += h; }
            else parent.cross = Math.Max(parent.cross, h + g.margin.top + g.margin.bottom);
            return g;
        }

        public static void BeginArea(Rect screenRect) => BeginArea(screenRect, GUIStyle.none);
        /// <summary>A group at screenRect (local coordinates, clipping) holding a vertical layout inside the style's padding.</summary>
        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            GUI.BeginGroup(screenRect);
            var p = style.padding;
            Push(new Group { vertical = true, sized = true, margin = none, pad = none,
                             rect = new Rect(p.left, p.top, screenRect.width - p.left - p.right, screenRect.height - p.top - p.bottom) });
        }
        public static void EndArea() { Close(); GUI.EndGroup(); }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Open(false, null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Open(false, style, options);
        public static void EndHorizontal() => Close();
        public static void BeginVertical(params GUILayoutOption[] options) => Open(true, null, options);
        public static void EndVertical() => Close();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
            => BeginScrollView(scrollPosition, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, options);
        /// <summary>A flexible view that clips its vertical content; the wheel over it scrolls 20 px per delta unit.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
                                              GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            Rect view = Place(null, null, none, 0, 0, true, true, options);
            var g = new Group { vertical = true, margin = none, pad = none, view = view, rect = new Rect(0, 0, view.width, 0) };
            int key = keys;
            float y = scrollPosition.y + (wheel.Remove(key, out var d) ? d : 0f);
            if (contentHeight.TryGetValue(key, out var ch)) y = Math.Clamp(y, 0f, Math.Max(0f, ch - view.height));
            scrollPosition = new Vector2(scrollPosition.x, y);
            GUI.PushClip(view, scrollPosition);
            Push(g);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            var g = Close();
            if (g == null) return;
            GUI.EndGroup();
            float h = g.pos + g.last; contentHeight[g.key] = h;
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && h > g.view.height && GUI.Hit(g.view))
            {
                wheel[g.key] = (wheel.TryGetValue(g.key, out var w) ? w : 0f) + e.delta.y * 20f;
                e.Use();
            }
        }

        /// <summary>A control entry: content width in a row (stretching), full width in a column.</summary>
        static Rect Entry(string text, GUIStyle s, GUILayoutOption[] options)
        {
            var c = new GUIContent(text);
            return Place(c, s, s.margin, s.CalcSize(c).x, 0, true, false, options);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Entry(text, style, options), text, style);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Entry(text, style, options), text, style);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Toggle(Entry(text, style, options), value, text, style);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Edit(Entry(text, style, options), text, maxLength, style, false);
        public static string TextArea(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Edit(Entry(text, style, options), text, maxLength, style, true);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => GUI.Slider(Place(null, null, sliderMargin, 0, 12, true, false, options), value, leftValue, rightValue);

        public static void Space(float pixels) { bool v = Top.vertical; Place(null, null, none, v ? 0 : pixels, v ? pixels : 0, false, false, null); }
        public static void FlexibleSpace() => Place(null, null, none, 0, 0, true, true, null);

        public static GUILayoutOption Width(float width) => new GUILayoutOption(0, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(1, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(2, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(3, expand ? 1 : 0);
    }

    public static class GUILayoutUtility
    {
        /// <summary>Reserves a width x height rect in the current layout group.</summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
            => GUILayout.Place(null, null, new RectOffset(0, 0, 0, 0), width, height, false, false, options);
    }

    public class GUIContent
    {
        internal readonly string text;
        public GUIContent(string text) { this.text = text ?? ""; }
        public static GUIContent none { get; } = new GUIContent("");
    }

    public class RectOffset
    {
        internal readonly int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        static readonly Regex Tags = new Regex("</?(b|i|size|color)(=[^>]*)?>");

        public GUIStyle() { }
        /// <summary>A copy of other, with its own state objects.</summary>
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; padding = other.padding; margin = other.margin;
            border = other.border; fixedHeight = other.fixedHeight;
        }

        public static GUIStyle none { get; } = new GUIStyle();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        /// <summary>0 means the default of 13.</summary>
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public float fixedHeight { get; set; }

        float Size => fontSize > 0 ? fontSize : 13;
        /// <summary>The text as shown: rich-text tags removed when richText is on.</summary>
        internal string Shown(string text) => richText ? Tags.Replace(text ?? "", "") : text ?? "";

        /// <summary>Size of the text on one line per '\n' line, plus padding; fixedHeight wins.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Shown(content?.text).Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * 0.55f * Size + padding.left + padding.right,
                               fixedHeight > 0 ? fixedHeight : lines.Length * 1.3f * Size + padding.top + padding.bottom);
        }

        /// <summary>Height of the text in the given width, word-wrapped when wordWrap is on.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Math.Max(1, (int)((width - padding.left - padding.right) / (0.55f * Size))), n = 0;
            foreach (var line in Shown(content?.text).Split('\n'))
            {
                n++;
                if (!wordWrap) continue;
                int len = 0;
                foreach (var word in line.Split(' '))
                {
                    if (len > 0 && len + 1 + word.Length > perLine) { n++; len = 0; }
                    len += (len > 0 ? 1 : 0) + word.Length;
                    while (len > perLine) { n++; len -= perLine; }
                }
            }
            return n * 1.3f * Size + padding.top + padding.bottom;
        }
    }

    public sealed class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.24f, 0.48f, 0.9f, 1f);
    }

    /// <summary>The default skin, with paddings and margins near the engine's built-in skin.</summary>
    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = Make(2, 1, 4, 2, TextAnchor.UpperLeft, true);
        public GUIStyle button { get; set; } = Make(6, 3, 4, 2, TextAnchor.MiddleCenter, false);
        public GUIStyle box { get; set; } = Make(4, 4, 4, 4, TextAnchor.UpperCenter, false);
        public GUIStyle textField { get; set; } = Make(3, 2, 4, 2, TextAnchor.UpperLeft, false);
        public GUIStyle toggle { get; set; } = Make(15, 3, 4, 2, TextAnchor.UpperLeft, false);
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUISettings settings { get; } = new GUISettings();

        static GUIStyle Make(int padX, int padY, int marginX, int marginY, TextAnchor align, bool wrap) => new GUIStyle
        {
            padding = new RectOffset(padX, padX, padY, padY), margin = new RectOffset(marginX, marginX, marginY, marginY),
            alignment = align, wordWrap = wrap, richText = true, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) },
        };
    }
}
