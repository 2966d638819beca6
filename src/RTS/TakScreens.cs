// Drawing of TA:K's real menu art. Layout coordinates are the game's own 640x480
// ones, scaled and centred onto the screen, so every screen places its branch art
// at its recorded spot - buttons, scroll bars, listboxes, borders.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TAKSuccessor.RTS
{
    public static class TakScreens
    {
        public static readonly Color Gold = new Color(1f, 0.86f, 0.5f);
        public static readonly Color Pale = new Color(0.96f, 0.93f, 0.84f);
        public static readonly Color Dim = new Color(0.62f, 0.58f, 0.5f);
        public static readonly Color Ink = new Color(0.2f, 0.12f, 0.05f);
        public static readonly Color InkTitle = new Color(0.42f, 0.12f, 0.04f);

        // Real object offsets: each branch art frame carries the game's own draw offset.
        static readonly Dictionary<string, Dictionary<string, List<Vector2>>> offsets =
            new Dictionary<string, Dictionary<string, List<Vector2>>>();

        public static bool Available => TakHud.Enabled && TakHud.Tex("mainscreen", "MainBG") != null;

        // Scale of the 640x480 layout on the current screen, and its centring margins.
        public static float K => Mathf.Min(Screen.width / 640f, Screen.height / 480f);
        static float OX => (Screen.width - 640f * K) * 0.5f;
        static float OY => (Screen.height - 480f * K) * 0.5f;

        // Layout coordinates, offset by the current placement (CenterOn).
        static Vector2 shift = Vector2.zero;
        public static Rect R(float x, float y, float w, float h) =>
            new Rect(OX + (x + shift.x) * K, OY + (y + shift.y) * K, w * K, h * K);

        // Shifts the layout so that the given box sits at the centre of the screen.
        public static void CenterOn(float x, float y, float w, float h) =>
            shift = new Vector2(320f - (x + w * 0.5f), 240f - (y + h * 0.5f));
        public static void ResetShift() => shift = Vector2.zero;

        // coordinates are LAYOUT ones; mouse / clip are screen, so it goes through R.
        // TestMouse is a posed cursor in layout coordinates for the screenshot tests.
        public static Vector2? TestMouse;
        public static bool Over(float x, float y, float w, float h) =>
            TestMouse != null ? new Rect(x, y, w, h).Contains(TestMouse.Value)
                              : R(x, y, w, h).Contains(Event.current.mousePosition);

        // ---- drawing primitives ----------------------------------------------------
        public static void Black()
        {
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        public static void Dark(float a)
        {
            GUI.color = new Color(0, 0, 0, a);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        public static void Fill(float x, float y, float w, float h, Color c)
        {
            var save = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(R(x, y, w, h), Texture2D.whiteTexture);
            GUI.color = save;
        }

        // Layout units, un-stretched: the art is drawn at its own size from its corner.
        public static Texture2D Image(string gaf, string entry, int frame = 0, float x = 0, float y = 0)
        {
            var pic = TakHud.Tex(gaf, entry, frame) ?? TakHud.Tex(gaf, entry, 0);
            if (pic != null) GUI.DrawTexture(R(x, y, pic.width, pic.height), pic);
            return pic;
        }

        // a looping frame strip (eg the chat dots): fixed logical size, frame t-synced
        public static void Anim(string gaf, string prefix, int first, int count, float fps,
            float t0, float ax, float ay)
        {
            // Frame index loops back to first after count frames; e.g. first 1, count 4, fps 8 and
            // 0.6 s elapsed gives frame 1 + 4 % 4 = 1. Subtracting the recorded offset pins each
            // frame's anchor to (ax, ay) even when frames differ in size.
            int f = first + ((int)((Time.unscaledTime - t0) * fps)) % count;
            var off = Offset(gaf, prefix + f, 0);
            Image(gaf, prefix + f, 0, ax - off.x, ay - off.y);
        }

        public static Vector2 Offset(string gaf, string entry, int frame)
        {
            // Each gaf's frames file is parsed once and cached, including an empty map when the
            // file is absent, so later lookups never reload it.
            if (!offsets.TryGetValue(gaf, out var dict))
            {
                dict = new Dictionary<string, List<Vector2>>();
                var txt = Resources.Load<TextAsset>("TAKGui/" + gaf + "/frames");
                if (txt != null)
                {
                    string s = txt.text;
                    int i = 0; string cur = null;
                    var nums = new List<int>();
                    while (i < s.Length)
                    {
                        // A quoted name starts a new entry and discards any numbers not yet
                        // grouped into four.
                        if (s[i] == '"')
                        {
                            // Assumes a closing quote; with none, IndexOf returns -1 and Substring
                            // throws.
                            int q = s.IndexOf('"', i + 1);
                            cur = s.Substring(i + 1, q - i - 1); dict[cur] = new List<Vector2>(); nums.Clear();
                            i = q + 1;
                        }
                        else if (s[i] == '-' || char.IsDigit(s[i]))
                        {
                            int sg = 1;
                            if (s[i] == '-') { sg = -1; i++; }
                            int n = 0;
                            while (i < s.Length && char.IsDigit(s[i])) { n = n * 10 + (s[i] - '0'); i++; }
                            nums.Add(sg * n);
                            // Numbers come in fours per frame and only the third and fourth are
                            // kept as the offset. Numbers before the first quoted name are
                            // dropped.
                            if (nums.Count == 4 && cur != null)
                            {
                                dict[cur].Add(new Vector2(nums[2], nums[3])); nums.Clear();
                            }
                        }
                        else i++;
                    }
                }
                offsets[gaf] = dict;
            }
            // An unknown entry gives a zero offset; a frame beyond the list reuses the last
            // recorded one.
            if (!dict.TryGetValue(entry, out var list) || list.Count == 0) return Vector2.zero;
            return list[Mathf.Clamp(frame, 0, list.Count - 1)];
        }

        // The screen's help bar: set while the pointer is over a control, drawn as the
        // transient status at the bottom. DrawHelp clears it every repaint, so it is
        // re-hovered live.
        public static void Help(string text)
        {
            // Only the repaint pass records help, so layout and input passes cannot leave a stale
            // line.
            if (Event.current.type == EventType.Repaint) help = text ?? "";
        }

        // A time-limited note that replaces the bar, in the bar's own (gold) colour.
        public static void Note(string text) { note = text; noteUntil = Time.unscaledTime + 3f; }

        static string help = "", note = "";
        static float noteUntil;

        public static void DrawHelp(float x, float y, float w, float h)
        {
            // A live note wins over hover help until its three seconds run out.
            string line = Time.unscaledTime < noteUntil ? note : help;
            if (!string.IsNullOrEmpty(line))
                Text(x, y, w, h, line, Gold, TextAnchor.MiddleCenter, false, true);
            // Cleared after drawing, so help written by controls drawn later in this pass shows on
            // the next repaint.
            if (Event.current.type == EventType.Repaint) help = "";
        }

        // ---- buttons and scroll bars (the game's own art) ----------------------------
        static bool Pressed => Mouse.current != null && Mouse.current.leftButton.isPressed;

        public static bool Button(string gaf, string entry, float x, float y, float w, float h,
            string tip, bool enabled = true, int idleFrame = 0, int pressFrame = 1, int disabledFrame = 2)
        {
            bool over = Over(x, y, w, h);
            // Disabled wins over pressed; the pressed frame shows only while the button is held
            // over this control.
            int f = !enabled ? disabledFrame : over && Pressed ? pressFrame : idleFrame;
            var pic = TakHud.Tex(gaf, entry, f);
            // missing here means not extracted; show the idle frame at least
            if (pic == null) { pic = TakHud.Tex(gaf, entry, 0); if (!enabled) GUI.color = new Color(0.55f, 0.55f, 0.55f); }
            if (pic != null) GUI.DrawTexture(R(x, y, pic.width, pic.height), pic);
            GUI.color = Color.white;
            if (over) Help(enabled ? tip : tip + " (not available yet)");
            // A disabled button still draws and still shows its tip, but never reports a click.
            return enabled && GUI.Button(R(x, y, w, h), GUIContent.none, GUIStyle.none);
        }

        static bool BarButton(string entry, float x, float y, float w, float h, string tip, bool enabled)
        {
            var off = Offset("scrollbars", entry, 0);
            bool over = Over(x, y, w, h);
            // Same frame rule as Button, fixed to the scrollbars art with frames 0, 1 and 2.
            int f = !enabled ? 2 : over && Pressed ? 1 : 0;
            var pic = TakHud.Tex("scrollbars", entry, f) ?? TakHud.Tex("scrollbars", entry, 0);
            // The art is shifted by its recorded offset while the hit box stays at (x, y, w, h).
            if (pic != null) GUI.DrawTexture(R(x - off.x, y - off.y, pic.width, pic.height), pic);
            if (over && enabled) Help(tip);
            return enabled && GUI.Button(R(x, y, w, h), GUIContent.none, GUIStyle.none);
        }

        // A scroll bar as TA:K draws one (scrollbars.gaf): the bar panel, the up and
        // down chevrons and the thumb on the track between them.
        // Chevrons, a click on the track and dragging move it.
        public static int ScrollBar(string id, string bar, float x, float y, float w, float h,
            float decH, int first, int count, int visible)
        {
            // maxTop is the highest first line allowed; with count no larger than visible it is 0
            // and the bar is inert.
            int maxTop = Mathf.Max(0, count - visible);
            bool on = maxTop > 0;
            var coff = Offset("scrollbars", bar, 0);
            Image("scrollbars", bar, 0, x - coff.x, y - coff.y);   // the panel at its recorded spot
            float thumbH = 22;
            // Greyed only at the ENDS: a chevron is disabled when it cannot move further.
            if (BarButton("ScrollInc", x, y, w, 21, "Scroll up", on && first > 0)) first--;
            if (BarButton("ScrollDec", x, y + h - decH, w, decH, "Scroll down", on && first < maxTop)) first++;
            // The track excludes both chevrons and one thumb height, so the thumb's top travels
            // trackH, e.g. h 200, decH 21: 200 - 21 - 21 - 22 = 136.
            float track = y + 21, trackH = h - 21 - decH - thumbH;
            // Clamped after the chevrons so a caller passing an out-of-range first is brought back
            // into range.
            first = Mathf.Clamp(first, 0, maxTop);
            // Thumb position is proportional: first 5 of maxTop 10 puts it halfway down the track.
            float ty = track + (maxTop > 0 ? trackH * first / maxTop : 0);
            Image("scrollbars", "ScrollThumb", on ? 0 : 2, x + Mathf.Round((w - 22) * 0.5f), ty);
            if (!on) return first;

            var ev = Event.current;
            var track_r = R(x, track, w, trackH + thumbH);
            // The hit area includes the thumb's own height so a press on the thumb at the track's
            // end still starts a drag.
            if (ev.type == EventType.MouseDown && ev.button == 0 && track_r.Contains(ev.mousePosition)) { dragBar = id; ev.Use(); }
            // The pressed point maps to the thumb's centre: screen y is turned back into layout
            // units, then scaled over the track to a line index.
            if (dragBar == id && (ev.type == EventType.MouseDown || ev.type == EventType.MouseDrag))
            { first = Mathf.Clamp(Mathf.RoundToInt(((ev.mousePosition.y - R(0, 0, 0, 0).y) / K - track - thumbH * 0.5f) / Mathf.Max(1, trackH) * maxTop), 0, maxTop); if (ev.type == EventType.MouseDrag) ev.Use(); }
            // rawType is used so the release ends the drag even if another control already
            // consumed it.
            if (ev.rawType == EventType.MouseUp && dragBar == id) dragBar = null;
            return first;
        }
        /// <summary>
        /// Only one bar is dragged at a time, keyed by id, so ids must differ between bars on one
        /// screen.
        /// </summary>
        static string dragBar = null;

        // A line of text that is a menu item: a light box when hovered, a gold box when
        // selected. Returns 1 on a left click, -1 on a right click, else 0.
        public static int TextButton(float x, float y, float w, float h, string text, string tip,
            bool enabled = true, TextAnchor align = TextAnchor.MiddleLeft, bool selected = false)
        {
            // A disabled item never highlights or shows a tip.
            bool over = enabled && Over(x, y, w, h);
            if (selected) Fill(x, y, w, h, new Color(0.85f, 0.65f, 0.25f, 0.28f));
            else if (over) Fill(x, y, w, h, new Color(1f, 0.9f, 0.6f, 0.12f));
            Text(x + (align == TextAnchor.MiddleLeft ? 4 : 0), y, w - 4, h, text,
                !enabled ? Dim : (over || selected ? Color.white : Pale), align);
            if (over) Help(tip);
            if (!enabled) return 0;
            var ev = Event.current;
            // Returns on MouseDown rather than on release, and consumes the event so controls
            // beneath do not also react.
            if (ev.type == EventType.MouseDown && (ev.button == 0 || ev.button == 1) && R(x, y, w, h).Contains(ev.mousePosition))
            { ev.Use(); return ev.button == 0 ? 1 : -1; }
            return 0;
        }

        // A toggle with its label. True when clicked.
        public static bool CheckRow(float y, string label, bool on, string tip)
        {
            Text(413, y, 140, 20, label, Pale);
            // The toggle is the radio art; the check box art is the fallback.
            var radio = Image("btradio", "BTradio", on ? 1 : 0, 554, y + 1);
            if (radio == null) Image("scrollbars", "CheckBox", on ? 1 : 0, 558, y + 4);
            if (Over(409, y, 170, 20)) Help(tip);
            // The hit box covers both label and toggle; the caller flips the value on true.
            return GUI.Button(R(409, y, 170, 20), GUIContent.none, GUIStyle.none);
        }

        // ---- text entry -------------------------------------------------------------
        static GUIStyle fieldStyle;
        public static string Field(string id, float x, float y, float w, float h, string value, int max,
            string placeholder = null)
        {
            // GUI's own text, caret and selection are blanked with a clear style; the
            // text and a blinking caret are drawn with the game's font instead.
            if (fieldStyle == null) { fieldStyle = new GUIStyle(GUIStyle.none) { fontSize = 1, clipping = TextClipping.Clip }; fieldStyle.normal.textColor = fieldStyle.focused.textColor = fieldStyle.hover.textColor = fieldStyle.active.textColor = Color.clear; }
            var settings = GUI.skin.settings; var save = settings.cursorColor; var save2 = settings.selectionColor;
            // The skin's caret and selection colours are shared; they are restored straight after
            // the field so other controls keep theirs.
            settings.cursorColor = settings.selectionColor = Color.clear;
            GUI.SetNextControlName(id);
            // max is the character limit enforced by the field; a null value is taken as empty.
            value = GUI.TextField(R(x, y, w, h), value ?? "", max, fieldStyle);
            settings.cursorColor = save; settings.selectionColor = save2;
            bool focused = GUI.GetNameOfFocusedControl() == id;
            Fill(x, y, w, h, new Color(0, 0, 0, focused ? 0.4f : 0.22f));
            // The placeholder shows only while the field is empty and unfocused.
            if (string.IsNullOrEmpty(value) && !focused && placeholder != null)
                Text(x + 3, y, w - 6, h, placeholder, Dim);
            else
                Text(x + 3, y, w - 6, h, value + (focused && ((int)(Time.unscaledTime * 2.5f)) % 2 == 0 ? "_" : ""), Pale);
            if (Over(x, y, w, h) && !focused) Help("Click to type");
            return value;
        }

        // ---- the game's own fonts ---------------------------------------------------
        public static void Text(float x, float y, float w, float h, string s, Color color,
            TextAnchor align = TextAnchor.MiddleLeft, bool b = false, bool wrap = false,
            float size = 1f)
        {
            if (string.IsNullOrEmpty(s)) return;
            var f = Get(b);
            // Without the game font a plain label stands in, sized 10 layout units scaled by K.
            if (f == null) { var st = new GUIStyle(GUI.skin.label) { alignment = align, wordWrap = wrap, fontSize = Mathf.RoundToInt(10 * K * size) }; st.normal.textColor = color; GUI.Label(R(x, y, w, h), s, st); return; }
            // wrap, then place the block per its anchor, drawing each letter's own glyph box
            var lines = new List<string>();
            foreach (string seg in s.Split('\n'))
            {
                if (!wrap) { lines.Add(seg); continue; }
                string cur = "";
                foreach (string word in seg.Split(' '))
                {
                    string next = cur.Length == 0 ? word : cur + " " + word;
                    // A word is moved to a new line only if the line already holds something, so a
                    // single long word overflows instead of leaving an empty line.
                    if (cur.Length > 0 && Width(next, b, size) > w) { lines.Add(cur); cur = word; }
                    else cur = next;
                }
                lines.Add(cur);
            }
            // Lines are 11 units apart at size 1, regardless of the height read from the glyph
            // file.
            float lh = 11 * size, block = lines.Count * lh;
            float ty = align == TextAnchor.UpperLeft || align == TextAnchor.UpperCenter || align == TextAnchor.UpperRight ? y :
                       align == TextAnchor.LowerLeft || align == TextAnchor.LowerCenter || align == TextAnchor.LowerRight ? y + h - block : y + (h - block) * 0.5f;
            var save = GUI.color; GUI.color = color;
            foreach (string line in lines)
            {
                float lw = Width(line, b, size);
                float tx = align == TextAnchor.MiddleCenter || align == TextAnchor.UpperCenter || align == TextAnchor.LowerCenter ? x + (w - lw) * 0.5f :
                           align == TextAnchor.MiddleRight || align == TextAnchor.UpperRight || align == TextAnchor.LowerRight ? x + w - lw : x;
                foreach (char ch in line)
                {
                    // Glyph table: 5 values per character: atlas x, width, height, unused, y offset.
                    int f0 = (ch & 0xFF) * 5;
                    // Glyphs with no width, spaces, and codes beyond the table are skipped but
                    // still advance the pen.
                    if (f0 + 4 < f.g.Length && f.g[f0 + 1] > 0 && ch != ' ')
                    {
                        int gx = f.g[f0], gw = f.g[f0 + 1], gh = f.g[f0 + 2], yn = f.g[f0 + 4];       // the source's own visible box
                        // The glyph is aligned so that the y offset rises from a baseline 10 units
                        // below the line top. The atlas rows are read from its top edge, hence 1 -
                        // gh / height.
                        GUI.DrawTextureWithTexCoords(R(tx, ty + (10 - yn) * size, gw * size, gh * size),
                            f.atlas, new Rect((float)gx / f.atlas.width, 1f - (float)gh / f.atlas.height,
                            (float)gw / f.atlas.width, (float)gh / f.atlas.height));
                    }
                    tx += Advance(f, ch) * size;
                }
                ty += lh;
            }
            GUI.color = save;
        }

        // ---- the options dialog ------------------------------------------------------
        static int optionsTab = 3;

        public static bool OptionsDialog()
        {
            Image("optionsdialogue", "OptionsDialogue", 0, 77, 68);
            Text(77, 84, 486, 20, "Options", InkTitle, TextAnchor.MiddleCenter, true);
            // the four tabs; only the Display tab is available here
            string[] tabNames = { "InterfaceButton", "MusicButton", "SoundButton", "DisplayButton" };
            string[] tabLabels = { "Interface", "Music", "Sound", "Visual" };
            float[] tabX = { 177, 254, 331, 404 }, tabY = { 110, 109, 110, 109 };
            for (int i = 0; i < 4; i++)
            {
                // Only the fourth tab can be clicked, so optionsTab, which starts at 3, stays on
                // Display.
                bool active = i == 3;   // only Display works here
                if (Button("optionsdialogue", tabNames[i], tabX[i], tabY[i], 60, 57,
                    tabLabels[i], active)) optionsTab = i;
                if (i == optionsTab) Fill(tabX[i] + 6, tabY[i] + 58, 48, 2, Gold);
            }
            float oy = 192;
            Text(165, oy, 311, 18, "Visual", Gold, TextAnchor.MiddleCenter, true); oy += 24;
            Row(ref oy, "Edge smoothing", GraphicsOptions.MsaaNames, GraphicsOptions.Msaa, v => GraphicsOptions.Msaa = v);
            Row(ref oy, "Extra smoothing", GraphicsOptions.OnOff, GraphicsOptions.Smaa ? 1 : 0, v => GraphicsOptions.Smaa = v == 1);
            Row(ref oy, "Shadow distance", GraphicsOptions.ShadowNames, GraphicsOptions.Shadows, v => GraphicsOptions.Shadows = v);
            Row(ref oy, "Detail", GraphicsOptions.DetailNames, GraphicsOptions.Detail, v => GraphicsOptions.Detail = v);
            bool ok = Button("optionsdialogue", "OKButton", 482, 349, 39, 51, "OK");
            bool cancel = Button("optionsdialogue", "CancelButton", 121, 349, 39, 51, "Cancel");
            DrawHelp(202, 379, 236, 30);
            var ev = Event.current;
            // Escape and Return both close as OK, since changed settings apply right away through
            // the setters.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Escape || ev.keyCode == KeyCode.Return))
            { ev.Use(); ok = true; }
            return ok || cancel;
        }

        // A labelled cycle row: <  Low  > — left click steps forward, right click back.
        static void Row(ref float y, string label, string[] names, int cur, System.Action<int> set)
        {
            Text(185, y, 140, 20, label, Pale);
            int n = TextButton(330, y, 130, 20, "<  " + names[Mathf.Clamp(cur, 0, names.Length - 1)] + "  >", "Click to change (right click: back)", true, TextAnchor.MiddleCenter);
            // Adding names.Length keeps the index non-negative when stepping back from 0, e.g. 0 -
            // 1 + 3 = 2 of 3 names.
            if (n != 0) set((cur + n + names.Length) % names.Length);
            y += 24;
        }

        class Font { public Texture2D atlas; public int height; public int[] g; }
        static Font regular, bold;

        static Font Get(bool b)
        {
            if (b)
            {
                // Bold falls back to the regular font folder; if both are absent it stays null and
                // is retried on the next call.
                return bold ?? (bold = Load("font_tnrb") ?? Load("font_tnr"));
            }
            return regular ?? (regular = Load("font_tnr"));
        }

        // A font is an atlas texture plus a glyph table: the line height first,
        // then 5 numbers per character.
        static Font Load(string folder)
        {
            var f = new Font
            {
                atlas = Resources.Load<Texture2D>("TAKGui/" + folder + "/atlas")
            };
            var txt = Resources.Load<TextAsset>("TAKGui/" + folder + "/glyphs");
            if (f.atlas == null || txt == null) return null;
            f.atlas.filterMode = FilterMode.Point;
            var nums = new List<int>();
            string s = txt.text;
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == '-' || char.IsDigit(s[i]))
                {
                    int sg = 1; if (s[i] == '-') { sg = -1; i++; }
                    int n = 0;
                    while (i < s.Length && char.IsDigit(s[i])) { n = n * 10 + (s[i] - '0'); i++; }
                    nums.Add(sg * n);
                }
                else i++;
            }
            // A glyph file with no numbers leaves height 13 and an empty table, so every character
            // advances 4 and nothing is drawn.
            f.height = nums.Count > 0 ? nums[0] : 13;
            f.g = nums.Count > 0 ? nums.GetRange(1, nums.Count - 1).ToArray() : new int[0];
            return f;
        }

        // The horizontal step after a letter: its glyph width, 3 for a space, 4 when unknown.
        static float Advance(Font f, char ch)
        {
            int i = (ch & 0xFF) * 5;
            // A space is checked after the bounds test, so with a short table a space advances 4,
            // not 3.
            if (i + 4 >= f.g.Length) return 4f;
            int gw = f.g[i + 1];
            if (ch == ' ') return 3f;
            return gw > 0 ? gw : 4f;
        }

        public static float Width(string s, bool b = false, float size = 1f)
        {
            var f = Get(b);
            // Width is 0 when no font loads, which makes wrapping put each line's words together
            // unbroken.
            if (f == null || s == null) return 0;
            float sum = 0;
            foreach (char ch in s) sum += Advance(f, ch);
            return sum * size;
        }
    }
}
