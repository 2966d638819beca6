using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// The empire side panel — a carved-stone column on the right edge, 180 px wide when the TAK hud is
    /// not active. Its art is drawn as a top cap, a bottom cap and a tiling middle band so it fills any height.
    ///
    /// Width: the game view beside it is shrunk by pulling the main camera's viewport in (LateUpdate),
    /// so the playfield never renders behind the panel.
    /// </summary>
    public class SidePanel : MonoBehaviour
    {
        public static float GroupsBottom = 178f;

        public const float ClassicWidth = 180f;   // used when TakHud is off
        public const float MinimapSize = 160f;
        public const float MinimapTop = 10f;
        public const float MinimapRight = 8f;
        public const float TopCap = 230f;
        public const float BottomCap = 130f;
        private const float TexHeight = 540f;

        /// <summary>Width reserved on screen: the classic column or the TAK plate.</summary>
        public static float Width => TakHud.Active ? TakHud.PanelWidth : ClassicWidth;
        public static Rect ScreenRect => new Rect(Screen.width - Width, 0, Width, Screen.height);
        public static float Left => Screen.width - Width;

        /// <summary>The inset minimap square within the column.</summary>
        public static Rect MinimapRect => TakHud.Active
            ? TakHud.MinimapRect : new Rect(Screen.width - MinimapRight - MinimapSize, MinimapTop, MinimapSize, MinimapSize);

        /// <summary>The full-height strip of the column that the minimap spans.</summary>
        public static Rect InnerColumn => new Rect(MinimapRect.x, 0, MinimapRect.width, Screen.height);

        /// <summary>Space for commands within the column: below the minimap and the groups line, above the
        /// stance bar (or, with the TAK hud, above its plate).</summary>
        public static Rect CommandArea
        {
            get
            {
                if (TakHud.Active)
                {
                    // The commands start 6 px below the lower of the groups line and the minimap.
                    float top = Mathf.Max(GroupsBottom, MinimapRect.yMax) + 6f;   // GroupsBottom is the bottom row
                    float bottom = TakHud.PanelTop - 2f;                          //   of the groups line
                    // Clamped to zero so that a short screen gives an empty area, not a negative
                    // height.
                    return new Rect(InnerColumn.x, top, InnerColumn.width, Mathf.Max(0, bottom - top));
                }
                // The classic layout keeps commands below 170 px even when the groups line ends
                // higher.
                float classicTop = Mathf.Max(GroupsBottom, 170f) + MinimapTop;
                float classicBottom = StanceBar.y - 6f;
                return new Rect(InnerColumn.x, classicTop, MinimapSize, Mathf.Max(0, classicBottom - classicTop));
            }
        }

        /// <summary>The stance slab at the bottom of the column — sits above the mana globe.</summary>
        public static Rect StanceBar => TakHud.Active
            ? TakHud.P(14, 221, 104, 29)
            : new Rect(InnerColumn.x, (ManaGlobe.ScreenRect.height > 0 ? ManaGlobe.ScreenRect.y : Screen.height) - 26f - 30f, MinimapSize, 26f);

        private void LateUpdate()
        {
            if (cam == null) cam = Camera.main;
            // The viewport is left alone until a camera exists and the screen is over twice the
            // column's width, so the playfield never collapses.
            if (cam == null || Screen.width <= Width * 2) return;
            // The viewport is a fraction of the screen. With a width of 180 on a 1920 screen, vw
            // is 0.90625.
            float vw = 1f - Width / Screen.width;
            // The rect is reassigned only when it has drifted. This follows a width change from
            // resizing or a hud toggle without writing it every frame.
            if (Mathf.Abs(cam.rect.width - vw) > 0.0001f || cam.rect.x != 0f)
                cam.rect = new Rect(0, 0, vw, 1f);
        }

        private void OnDisable()
        {
            // Gives the camera the full screen back, so turning off the panel leaves no empty
            // strip.
            if (cam != null) cam.rect = new Rect(0, 0, 1f, 1f);
        }

        private void OnGUI()
        {
            GUI.depth = 10;
            // The TAK plate replaces the classic art entirely, and it draws its own side.
            if (TakHud.Active) { TakHud.DrawSide(); return; }
            var r = ScreenRect;
            if (selection == null) selection = FindFirstObjectByType<SelectionManager>();
            var raceOfPanel = Races.OfFaction(selection != null ? selection.localFaction : 0);
            var tex = ImageFor(raceOfPanel);
            GUI.color = Color.white;
            DrawSliced(r, tex);
        }

        private static void DrawSliced(Rect r, Texture2D tex)
        {
            // The source art is scaled to the panel's width, so destH is its height on screen; a
            // 360x1080 texture at width 180 comes out 540 tall.
            float destH = tex.height * Width / tex.width;   // keep the panel's proportions at whatever width
            float mid = destH - TopCap - BottomCap;
            float rim = r.height - TopCap - BottomCap;
            // Art too short to have a middle band, or a window too short for both caps, is
            // stretched whole over the column.
            if (mid <= 1f || rim <= 0)
            {
                GUI.DrawTexture(r, tex);
                return;
            }
            // The UV v axis runs up from the bottom. With destH 540, the bottom cap is v 0..0.241
            // and the top cap is v 0.574..1.
            float bC = BottomCap / destH, tC = (destH - TopCap) / destH;
            GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y, r.width, TopCap), tex, new Rect(0, tC, 1, 1 - tC));
            GUI.DrawTextureWithTexCoords(new Rect(r.x, r.yMax - BottomCap, r.width, BottomCap), tex, new Rect(0, 0, 1, bC));
            // The free height is cut into whole bands near the art's own band height. A rim of 700
            // against a mid of 180 gives 4 bands of 175 each.
            int n = Mathf.Max(1, Mathf.RoundToInt(rim / mid));
            float bandH = rim / n;
            for (int i = 0; i < n; i++)
                GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y + TopCap + i * bandH, r.width, bandH + 0.5f), tex, new Rect(0, bC, 1, tC - bC));
        }

        // --- cached art, one per race (any authored side-panel art wins; race-tinted procedural fallback) ---

        public static void ReloadImages() => images = null;

        private static Texture2D[] images;

        private static Texture2D ImageFor(Race race)
        {
            int i = (int)race;
            // Five slots, one per race value. A race cast past 4 would index out of range.
            if (images == null) images = new Texture2D[Races.Count];
            if (images[i] == null)
                images[i] = Races.LoadImage(ResourcePath, race) ?? Resources.Load<Texture2D>(ResourcePath) ?? ProceduralPanel(race);
            return images[i];
        }

        /// <summary>Resource path of the authored side-panel art.</summary>
        public const string ResourcePath = "UI/SidePanel";

        private Camera cam;
        private SelectionManager selection;

        /// <summary>Generates the carved stone column with its gold groove, minimap frame and orb.</summary>
        public static Texture2D ProceduralPanel(Race race)
        {
            // The texture is made at twice the panel's units so it stays sharp; u and v below are
            // in panel units.
            const int W = 360, H = 1080;                      // 2 px/unit
            var px = new Color32[W * H];
            var gold = new Color(0.86f, 0.68f, 0.32f);
            var stone = new Color(0.030f, 0.020f, 0.015f);    // rail shadow
            var accent = Races.Accent(race);
            float x0 = 12f, x1 = x0 + 160, gx0 = x0 - 5, gx1 = x1 + 5, gy0 = 5f, gy1 = 175f;
            float cx = x0 + 80, bcy = 488f;
            for (int py = 0; py < H; py++)
              for (int ppx = 0; ppx < W; ppx++)
              {
                  float u = ppx / 2f;
                  // Rows are flipped so that v counts up from the texture's bottom, matching the
                  // UV coordinates in DrawSliced.
                  float v = (H - 1 - py) / 2f;
                  Color c;
                  if (u < 0.6f)
                      c = stone;                                      // the outer edge
                  else if (u < 5f)
                  {                                                   // the fold: gold catch-light
                      float t = (u - 0.6f) / 4.4f;
                      c = gold * (0.62f + 0.6f * Mathf.Sin(t * Mathf.PI) * (1.1f - 0.4f * t));
                  }
                  else if (u < 5.6f)
                      c = stone;                                      // the fold's shadow
                  else
                  {
                      float n = Mathf.PerlinNoise(u * 0.25f + 7, v * 0.07f) * 0.55f
                              + Mathf.PerlinNoise(u * 0.4f + 2, v * 0.4f) * 0.2f
                              + Mathf.PerlinNoise(u * 1.6f, v * 0.015f + 9f) * 0.25f;
                      c = Color.Lerp(new Color(0.055f, 0.045f, 0.040f), new Color(0.19f, 0.135f, 0.09f), n);
                      float a1 = Mathf.Repeat(u + v, 12f), a2 = Mathf.Repeat(u - v, 12f);
                      if (a1 < 0.7f || a2 < 0.7f) c *= 0.72f;         // diagonal hatch
                      else if (a1 < 1.3f || a2 < 1.3f) c *= 1.12f;
                      // The stone darkens toward the fold across the first 8 units past it.
                      c *= Mathf.Lerp(0.6f, 1f, Mathf.Clamp01((u - 5f) / 8f));
                      if (u < 6.5f) c = Color.Lerp(c, gold, 0.16f);   // gold catch-light beside the fold
                      // the groove frame
                      c = Groove(c, gold, u, v, gx0, gy0, gx1, gy1);
                      // minimap frame: a thin ring below its center, straight sides above
                      float rad = Mathf.Sqrt((u - cx) * (u - cx) + (v - bcy) * (v - bcy)) - 58f;
                      // Below bcy only the lower half of the ring is drawn; above it, the straight
                      // sides run up to TexHeight.
                      if (v < bcy && Mathf.Abs(rad) < 1.2f)
                          c = rad < -0.3f ? c * 0.45f : (rad < 0.4f ? c * 0.25f : Color.Lerp(c, gold, 0.3f));
                      if (v >= bcy && v < TexHeight && Mathf.Abs(Mathf.Abs(u - cx) - 58f) < 1.2f)
                      {
                          float rect = Mathf.Abs(u - cx) - 58f;
                          c = rect < -0.3f ? c * 0.45f : (rect < 0.4f ? c * 0.25f : Color.Lerp(c, gold, 0.3f));
                      }
                  }
                  // rivets along the fold
                  float step = Mathf.Round((v - 18f) / 36f) * 36f + 18f;
                  float rv = Mathf.Sqrt((u - 2.8f) * (u - 2.8f) + (v - step) * (v - step));
                  if (rv < 1.3f)
                      c = rv < 0.9f ? gold * (1.4f - 0.4f * rv) : stone;
                  // the orb's neck just above the groove frame
                  float my = gy1 + 7f, off = Mathf.Abs(u - cx), dy = v - my;
                  if (off > 6f && off < 16f && Mathf.Abs(dy) < 2.1f)
                  {
                      float half = 1.6f * (1f - (off - 6f) / 10f);
                      if (Mathf.Abs(dy) < half + 0.5f)
                          c = Mathf.Abs(dy) < half ? gold * (1.15f - 0.15f * Mathf.Abs(dy)) : stone;
                  }
                  // The vertical term is weighted by 1.1, so the orb is slightly flattened along
                  // v.
                  float ballR = off + Mathf.Abs(dy) * 1.1f;
                  if (ballR < 6.2f)
                  {
                      if (ballR > 5.5f) c = stone;                                // the orb's seat in the neck
                      else if (ballR > 4.1f) c = gold * (1.2f - 0.1f * dy);       // metal rim
                      else
                      {
                          float dx = u - cx + 1.2f, ddy = dy + 1.2f;
                          float glare = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + ddy * ddy) / 1.5f);
                          c = Color.Lerp(accent * 0.4f, Color.Lerp(accent, Color.white, 0.25f), 1f - ballR / 4.1f);
                          c = Color.Lerp(c, Color.white, glare * 0.85f);      // the lamp's small glare
                      }
                  }
                  // Every pixel is opaque, whatever the colour products gave for alpha.
                  c.a = 1f;
                  px[py * W + ppx] = c;
              }
            var proc = new Texture2D(W, H, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "SidePanel (procedural)"
            };
            proc.SetPixels32(px);
            proc.Apply(false, false);
            return proc;
        }

        /// <summary>A pixel of the groove frame: a dark core with a gold catch-light on its outer side.</summary>
        private static Color Groove(Color c, Color gold, float u, float v, float l, float t, float r, float b)
        {
            // The groove only counts within the frame's span, plus its 1.2-unit half-thickness.
            bool rows = v > t - 1.2f && v < b + 1.2f, cols = u > l - 1.2f && u < r + 1.2f;
            float dl = u - l, dr = u - r, dt = v - t, db = v - b;
            // On the left and top edges the gold sits on the outer side (before the line); on the
            // right and bottom it sits after it.
            if (rows && Mathf.Abs(dl) < 1.2f) return dl < -0.3f ? Color.Lerp(c, gold, 0.3f) : c * (dl < 0.4f ? 0.25f : 0.45f);
            if (rows && Mathf.Abs(dr) < 1.2f) return dr < -0.3f ? c * 0.45f : (dr < 0.4f ? c * 0.25f : Color.Lerp(c, gold, 0.3f));
            if (cols && Mathf.Abs(dt) < 1.2f) return dt < -0.3f ? Color.Lerp(c, gold, 0.3f) : c * (dt < 0.4f ? 0.25f : 0.45f);
            if (cols && Mathf.Abs(db) < 1.2f) return db < -0.3f ? c * 0.45f : (db < 0.4f ? c * 0.25f : Color.Lerp(c, gold, 0.3f));
            return c;
        }
    }
}
