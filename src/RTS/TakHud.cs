using System.Collections.Generic;
using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// The shell drawn around the playfield: the ButtonPanel plate down the right side and the
    /// InfoPanel banner along the bottom. The art is loaded per race from converted .GAF frames under
    /// Resources, so each race gets its own plate.
    /// </summary>
    public static class TakHud
    {
        /// <summary>When off, the classic side panel is drawn instead.</summary>
        public static bool Enabled = true;

        private static readonly string[] RaceGaf = { "aramonig", "tarosig", "verunaig", "zhonig", "creonig" };
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
        private const string Root = "TAKGui/";
        private static SelectionManager viewer;     // for the local player's race
        private static float styleScale;

        /// <summary>The HUD scale: screen height over 600, clamped to 1..3.</summary>
        public static float S => Mathf.Clamp(Screen.height / 600f, 1f, 3f);

        /// <summary>The column plate's width: 128 px at S.</summary>
        public static float PanelWidth => 128f * S;
        public static float BarHeight => 49f * S;

        /// <summary>Where the plate starts going down the right edge: 352 px at S above the bottom.</summary>
        public static float PanelTop => Screen.height - 352f * S;
        public static float BarTop => Screen.height - BarHeight;
        private static float Left => Screen.width - PanelWidth;

        /// <summary>
        /// The hud counts as active only when the race's plate art loads. Without it the classic
        /// panel and the camera inset take over.
        /// </summary>
        public static bool Active => Enabled && RaceTex("ButtonPanel", 0) != null;

        /// <summary>The race whose chrome we're showing — the local player's.</summary>
        public static Race LocalRace
        {
            get
            {
                if (viewer == null) viewer = Object.FindFirstObjectByType<SelectionManager>();
                return Races.OfFaction(viewer != null ? viewer.localFaction : 0);
            }
        }

        public static Texture2D Tex(string gaf, string entry, int frame = 0)
        {
            string name = gaf + "/" + entry + "_" + frame;
            if (!cache.TryGetValue(name, out var t))
            {
                t = Resources.Load<Texture2D>(Root + name);
                // Misses are cached as null too, so a missing frame is not looked up again every
                // draw.
                cache[name] = t;
            }
            return t;
        }

        public static Texture2D RaceTex(string entry, int frame)
        {
            // The race index is clamped so that an unknown race falls back to the nearest art set,
            // never out of range.
            int r = Mathf.Clamp((int)LocalRace, 0, RaceGaf.Length - 1);
            string e = entry;   // Veruna's plate art is named Veruna*
            if (r == (int)Race.Veruna)
                e = entry == "ButtonPanel" ? "VerunaButtonPanel" : entry == "InfoPanel" ? "VerunaInfoPanel"
                  : entry == "UnitInfo" ? "VUnitInfo" : entry == "UnitPic" ? "VUnitPic" : entry;
            return Tex(RaceGaf[r], e, frame);
        }

        public static Texture2D Button(string entry, int frame)
            => Tex("igcommonbuttons", entry, frame);

        /// <summary>A button's look, as its frame: idle, pressed and disabled as on the menu pages,
        /// then the lit one.</summary>
        public enum ButtonState { Normal = 0, Pressed = 1, Disabled = 2, Selected = 3 }

        /// <summary>A button in a state; a frame that was not extracted shows the idle one.</summary>
        public static Texture2D Button(string entry, ButtonState state)
            => Button(entry, (int)state) ?? Button(entry, 0);

        /// <summary>A panel rect at panel-frame coordinates (px at S); x may be negative to run off the left edge.</summary>
        public static Rect P(float x, float y, float w, float h) => new Rect(Left + x * S, PanelTop + y * S, w * S, h * S);

        /// <summary>A bottom-bar rect at panel-frame coordinates, spread over the width.</summary>
        public static Rect B(float x, float y, float w, float h)
        {
            float x0 = BX(x), x1 = BX(x + w);
            // Bar art coordinates have the bar's top at y 431 in the panel frame, so y 432 lands 1
            // px below BarTop.
            return new Rect(x0, BarTop + (y - 431) * S, x1 - x0, h * S);
        }

        /// <summary>Bar layout map: positions left of x250 are scaled from the left edge, positions from x380
        /// are anchored at the plate's left side, and the range between stretches over the window.</summary>
        private static float BX(float x)
        {
            if (x <= 250f) return x * S;
            // Coordinates past 380 keep their distance from the art's right edge at 512, measured
            // back from the plate.
            if (x >= 380f) return Left - (512f - x) * S;    // far right: the end cap and the buttons
            float l = 250f * S, r = Left - 132f * S;
            // The Max keeps the stretch from running backwards when the window is too narrow for
            // both ends.
            return Mathf.Lerp(l, Mathf.Max(l, r), (x - 250f) / 130f);
        }

        /// <summary>The minimap inset at the top of the plate.</summary>
        public static Rect MinimapRect => new Rect(Left + 6 * S, 6 * S, 116 * S, 116 * S);

        /// <summary>The column plate: the tiled backing above it, a dark well behind the minimap,
        /// and the plate art down the right edge.</summary>
        public static void DrawSide()
        {
            var infoPanel = RaceTex("InfoPanel", 0);   // source of the backing tile
            var tex = RaceTex("ButtonPanel", 0);
            float topY = PanelTop + 2 * S;
            if (infoPanel != null && topY > 0)
            {
                float tw = 125f * S, th = 30f * S;
                // The UVs select the middle band of the InfoPanel art, which is reused as the
                // backing tile above the plate.
                var roadUV = new Rect(0.48828125f, 0.16326530614f, 0.24414062f, 0.6122449f);
                for (float ty = 0f; ty < topY; ty += th)
                {
                    for (float tx = Left; tx < Screen.width; tx += tw)
                    {
                        float w = Mathf.Min(tw, Screen.width - tx), h = Mathf.Min(th, topY - ty);
                        GUI.DrawTextureWithTexCoords(
                            new Rect(tx, ty, w, h), infoPanel,
                            new Rect(roadUV.x, roadUV.y + roadUV.height * (1f - h / th), roadUV.width * (w / tw), roadUV.height * (h / th)));
                    }
                }
                GUI.color = new Color(0, 0, 0, 0.55f);
                GUI.DrawTexture(new Rect(Left, 0, 2 * S, topY), Texture2D.whiteTexture);     // dim the seam
                GUI.color = Color.white;
                var mm = MinimapRect;   // dark well behind the minimap
                GUI.color = new Color(0, 0, 0, 0.6f);
                GUI.DrawTexture(new Rect(mm.x - 3 * S, mm.y - 3 * S, mm.width + 6 * S, mm.height + 6 * S), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            if (tex != null)
                GUI.DrawTexture(P(0, 0, 128, 352), tex);
        }

        /// <summary>The bottom info banner: the left end cap, the right end cap against the plate, and the
        /// middle band tiled between them, then the race's end cap art.</summary>
        public static void DrawBar()
        {
            var band = RaceTex("InfoPanel", 0);
            if (band == null) return;
            float y = BarTop, h = BarHeight;
            // The middle band is whatever lies between the 250-unit left cap and the 132-unit
            // right cap. It may be zero or negative on narrow windows.
            float end = 250 * S, rw = 132 * S, mid = Left - end - rw;
            GUI.DrawTextureWithTexCoords(new Rect(0, y, end, h), band, new Rect(0, 0, 0.48828125f, 1));
            GUI.DrawTextureWithTexCoords(new Rect(Left - rw, y, rw, h), band, new Rect(0.7421875f, 0, 0.2578125f, 1));
            if (mid > 0)
            {
                float tileW = 130f * S;
                // The band is cut into whole tiles near 130 units and stretched to fit exactly,
                // each overlapping the next by half a pixel.
                int n = Mathf.Max(1, Mathf.RoundToInt(mid / tileW));
                float segW = mid / n;
                for (int i = 0; i < n; i++)
                    GUI.DrawTextureWithTexCoords(new Rect(end + i * segW, y, segW + 0.5f, h), band, new Rect(0.48828125f, 0, 0.25390625f, 1));
            }
            var end2 = RaceTex("EndCap", 0);
            if (end2 != null) GUI.DrawTexture(B(0, 432, 61, 41), end2);
        }

        public static GUIStyle Text
        {
            get { EnsureStyles(); return textStyle; }
        }

        public static GUIStyle Small
        {
            get { EnsureStyles(); return smallStyle; }
        }

        private static GUIStyle textStyle, smallStyle, tipStyle, tipTitleStyle;

        private static void EnsureStyles()
        {
            // The styles are rebuilt whenever the scale changes, so the font sizes follow window
            // resizes.
            if (textStyle != null && Mathf.Approximately(styleScale, S)) return;
            styleScale = S;
            textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(10 * S), fontStyle = FontStyle.Bold, clipping = TextClipping.Clip,
                padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleLeft, richText = true
            };
            textStyle.normal.textColor = new Color(0.98f, 0.9f, 0.62f);
            smallStyle = new GUIStyle(textStyle) { fontSize = Mathf.RoundToInt(8.5f * S), fontStyle = FontStyle.Normal };
            smallStyle.normal.textColor = new Color(0.86f, 0.84f, 0.76f);
            // Tooltip fonts are fixed in size and do not scale with S.
            tipTitleStyle = new GUIStyle(textStyle) { fontSize = 13, alignment = TextAnchor.UpperLeft };
            tipStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12, wordWrap = true, alignment = TextAnchor.UpperLeft, richText = true
            };
            tipStyle.normal.textColor = new Color(0.90f, 0.92f, 0.95f);
        }

        public static void Label(Rect r, string text, GUIStyle style, Color? color = null)
        {
            var col = style.normal.textColor;
            // The drop shadow is drawn first, 1 px down and right, in near-black. The style's own
            // colour is restored afterwards, since the style is shared.
            style.normal.textColor = new Color(0, 0, 0, 0.9f);
            // The shadow text has its colour tags stripped, because rich-text colours would
            // override the black.
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), StripTags(text), style);
            style.normal.textColor = color ?? col;
            GUI.Label(r, text, style);
            style.normal.textColor = col;
        }

        private static string StripTags(string s)
        {
            // Strip <color...>...</color> for drop-shadow passes
            int lt; while ((lt = s.IndexOf("<color=")) >= 0) s = s.Remove(lt, s.IndexOf('>', lt) - lt + 1);
            return s.Replace("</color>", "");
        }

        /// <summary>A fill gauge: the race's UnitInfo art (or a dark box) as the trough, the fill in the given
        /// color, and a gleam along its top.</summary>
        public static void Gauge(Rect trough, float fill, Color c)
        {
            var tex = RaceTex("UnitInfo", 0);
            if (tex != null) GUI.DrawTexture(trough, tex);
            else { GUI.color = new Color(0, 0, 0, 0.8f); GUI.DrawTexture(trough, Texture2D.whiteTexture); }
            var fillRect = new Rect(trough.x + 5 * S, trough.y + 1.5f * S,
                (trough.width - 10 * S) * Mathf.Clamp01(fill), trough.height - 3 * S);
            GUI.color = c;
            GUI.DrawTexture(fillRect, Texture2D.whiteTexture);
            GUI.color = new Color(1, 1, 1, 0.35f);   // gleam along the top lip
            GUI.DrawTexture(new Rect(fillRect.x, fillRect.y, fillRect.width, Mathf.Max(1, fillRect.height * 0.35f)), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        public static void TipBox(string title, string detail)
        {
            EnsureStyles();
            if (string.IsNullOrEmpty(detail) && string.IsNullOrEmpty(title)) return;
            const float w = 300f;
            var m = Event.current.mousePosition;
            // 22 px covers the title line; the detail's wrapped height is added to it.
            float h = 22 + (string.IsNullOrEmpty(detail) ? 0 : tipStyle.CalcHeight(new GUIContent(detail), w - 16));
            float x = Mathf.Min(m.x + 18, Left - w - 6);   // clear of the cursor, never underneath the plate
            if (m.x > Left - 10) x = Left - w - 6;         // unless the cursor is ON the plate
            // The tooltip sits above the cursor but is kept within 4 px of the screen's top and
            // bottom.
            float y = Mathf.Clamp(m.y - h - 8, 4, Screen.height - h - 4);
            var box = new Rect(x, y, w, h + 6);
            GUI.color = new Color(0.05f, 0.04f, 0.03f, 0.92f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = new Color(0.75f, 0.6f, 0.3f, 0.9f);
            GUI.DrawTexture(new Rect(box.x, box.y, box.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(box.x, box.yMax - 1, box.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(box.x, box.y, 1, box.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(box.xMax - 1, box.y, 1, box.height), Texture2D.whiteTexture);

            GUI.color = Color.white;
            GUI.Label(new Rect(box.x + 8, box.y + 4, w - 16, 18), title, tipTitleStyle);
            if (!string.IsNullOrEmpty(detail))
                GUI.Label(new Rect(box.x + 8, box.y + 23, w - 16, h), detail, tipStyle);
        }
    }
}
