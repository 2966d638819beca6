/*
 * Draws the minimap in two passes. Update handles camera-drag input and, every refreshInterval
 * seconds of game time, rebuilds a texture with one pixel per fog-of-war cell. OnGUI then takes
 * its screen rectangle from SidePanel and draws, in this order, the texture, stone, building and
 * unit dots, the camera's ground quad, and pings. All placement maps the square world span
 * Resolution*cellSize, starting at worldMin, onto ScreenRect, with GUI y flipped so north is up.
 * ScreenRect is static and only set during OnGUI, so input and WorldAt use the rectangle from the
 * last drawn frame.
 */
using System.Collections.Generic;
using TAKSuccessor.Buildings;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TAKSuccessor.RTS
{
    // Minimap: an overlay showing the explored/visible world map as a fog texture, with
    // every revealed unit and building drawn as a faction-colored dot and the camera's ground-view
    // rectangle outlined. Right-clicking (or right-dragging) inside it re-centers the camera.
    public class Minimap : MonoBehaviour
    {
        [Tooltip("Minimap size in pixels (top-right corner of the screen).")]
        public float size = 160f;
        public float margin = 12f;
        /// <summary>
        /// Seconds between texture rebuilds; 0.2 gives five rebuilds per second.
        /// </summary>
        public float refreshInterval = 0.2f;
        public Color[] factionColors = { new Color(0.35f, 0.6f, 1f), new Color(1f, 0.3f, 0.25f) };
        /// <summary>
        /// Faction used for the ally tests that decide which buildings and units appear without
        /// being seen.
        /// </summary>
        public int localFaction;

        // Terrain colors, one per cell, parallel to the cell grid. Null on generated maps: those
        // keep the generic fog-texture minimap.
        public static Color32[] GroundColors;

        static readonly Color32 Unexplored = new Color32(8, 8, 10, 255);
        static readonly Color32 Explored = new Color32(46, 66, 36, 255);
        static readonly Color32 InSight = new Color32(88, 132, 62, 255);
        static readonly Color StoneColor = new Color(0.35f, 0.9f, 1f);

        /// <summary>
        /// Zero-sized until the first OnGUI, and HandleInput and WorldAt both bail out while its
        /// width is zero.
        /// </summary>
        public static Rect ScreenRect { get; private set; }

        struct PingMark { public Vector3 pos; public Color color; public float start; }
        /// <summary>
        /// Static, so pings added from anywhere show on the minimap. Age is measured in unscaled
        /// time, so pings still expire while the game is paused.
        /// </summary>
        static readonly List<PingMark> pings = new List<PingMark>();
        const float PingDuration = 3f;
        public static void Ping(Vector3 world, Color color)
        {
            pings.Add(new PingMark { pos = world, color = color, start = Time.unscaledTime });
        }

        Texture2D tex;
        Color32[] px;
        float nextRefresh;
        Camera cam;
        RTSCameraController camController;
        bool rightDragging;

        void Update()
        {
            // Camera dragging is blocked during match setup and while a menu is open, but the
            // texture keeps refreshing.
            if (!MatchSettings.InSetup && !TakMenus.Open)
                HandleInput();
            if (Time.time >= nextRefresh)
            {
                nextRefresh = Time.time + refreshInterval;
                Redraw();
            }
        }

        void Redraw()
        {
            var fog = FogOfWar.Instance;
            if (fog == null) return;
            int res = fog.Resolution;
            // Rebuilds the texture and pixel buffer when the fog resolution changes, so px always
            // has res*res entries.
            if (tex == null || tex.width != res)
            {
                tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                px = new Color32[res * res];
            }
            var ground = GroundColors != null && GroundColors.Length == res * res ? GroundColors : null;
            for (int iz = 0; iz < res; iz++)
                for (int ix = 0; ix < res; ix++)
                {
                    // Row-major index. Texture row 0 is the bottom row, which matches worldMin.y
                    // being drawn at the bottom of the rect.
                    int i = iz * res + ix;
                    if (!fog.IsExploredCell(ix, iz)) { px[i] = Unexplored; continue; }
                    if (ground == null)
                    {
                        px[i] = fog.IsVisibleCell(ix, iz) ? InSight : Explored;
                        continue;
                    }
                    var g = ground[i];
                    // Explored but not currently visible cells show the ground colour at half
                    // brightness, e.g. (200,100,40) becomes (100,50,20).
                    px[i] = fog.IsVisibleCell(ix, iz) ? g :
                        new Color32((byte)(g.r * 0.5f), (byte)(g.g * 0.5f), (byte)(g.b * 0.5f), 255);  // seen, not currently: dimmed
                }
            tex.SetPixels32(px);
            tex.Apply(false);
        }

        /// <summary>
        /// No bounds check. With worldMin x of -64, Resolution 128 and cellSize 1, the world span
        /// is 128, so x=0 gives u=0.5, which lands at x=180 on a rect starting at 100 with width
        /// 160.
        /// </summary>
        Vector2 WorldToGui(Vector3 p)
        {
            var fog = FogOfWar.Instance;
            float size = fog.Resolution * fog.cellSize;
            float u = (p.x - fog.worldMin.x) / size;
            float v = (p.z - fog.worldMin.y) / size;
            return new Vector2(ScreenRect.x + u * ScreenRect.width, ScreenRect.yMax - v * ScreenRect.height);
        }

        /// <summary>
        /// Public inverse of WorldToGui for other UI code. It returns false when there is no fog or
        /// the point lies outside the minimap, leaving world at zero.
        /// </summary>
        public static bool WorldAt(Vector2 gui, out Vector3 world)
        {
            world = Vector3.zero;
            var fog = FogOfWar.Instance;
            if (fog == null || ScreenRect.width <= 0f || !ScreenRect.Contains(gui)) return false;
            float size = fog.Resolution * fog.cellSize;
            float u = (gui.x - ScreenRect.x) / ScreenRect.width;
            float v = (ScreenRect.yMax - gui.y) / ScreenRect.height;
            world = new Vector3(fog.worldMin.x + u * size, 0f, fog.worldMin.y + v * size);
            return true;
        }

        /// <summary>
        /// Same mapping as WorldAt but unchecked, so callers must keep g inside ScreenRect, as
        /// HandleInput does by clamping.
        /// </summary>
        Vector3 GuiToWorld(Vector2 g)
        {
            var fog = FogOfWar.Instance;
            float size = fog.Resolution * fog.cellSize;
            float u = (g.x - ScreenRect.x) / ScreenRect.width;
            float v = (ScreenRect.yMax - g.y) / ScreenRect.height;
            return new Vector3(fog.worldMin.x + u * size, 0f, fog.worldMin.y + v * size);
        }

        // -------- drawing (OnGUI) --------
        void OnGUI()
        {
            var fog = FogOfWar.Instance;
            if (fog == null || tex == null) return;
            // Looks up the main camera lazily and again whenever it has been destroyed.
            if (!cam)
            {
                cam = Camera.main;
                if (cam) camController = cam.GetComponent<RTSCameraController>();
            }
            ScreenRect = SidePanel.MinimapRect;
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            // Dark backing 3 px larger on every side forms the frame.
            GUI.DrawTexture(new Rect(ScreenRect.x - 3, ScreenRect.y - 3, ScreenRect.width + 6, ScreenRect.height + 6), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.DrawTexture(ScreenRect, tex);

            foreach (var stone in SacredStone.All)
                if (fog.IsExplored(stone.transform.position)) Dot(stone.transform.position, 5f, StoneColor);
            foreach (var b in Building.AllBuildings)
            {
                if (!b.IsAlive) continue;
                // Allied buildings always show, and an enemy building shows once seen by the local
                // player or when reveal-all is on.
                if (!Players.AreAllies(b.faction, localFaction) && !b.seenByLocal && !fog.revealAll) continue;
                float s = b is Barracks ? 8f : 6f;
                Dot(b.transform.position, s + 2f, Color.black);
                Dot(b.transform.position, s, FactionColor(b.faction));
            }
            foreach (var u in Unit.All)
            {
                if (!u.IsAlive) continue;
                // Enemy units need current visibility and no cloak, so they vanish from the map
                // when they leave sight.
                if (!Players.AreAllies(u.faction, localFaction) && !(u.IsShown && !u.Cloaked)) continue;
                Dot(u.transform.position, 3.5f, FactionColor(u.faction));
            }
            DrawCameraView();
            DrawPings();
        }

        void DrawPings()
        {
            // Expired pings are removed here, so the list only shrinks while the minimap is being
            // drawn.
            pings.RemoveAll(p => Time.unscaledTime - p.start > PingDuration);
            if (pings.Count == 0) return;
            GUI.BeginGroup(ScreenRect);
            foreach (var p in pings)
            {
                float age = (Time.unscaledTime - p.start) / PingDuration;   // 0..1
                // Inside BeginGroup, coordinates are relative to the rect, so its position is
                // subtracted.
                var lp = WorldToGui(p.pos) - ScreenRect.position;
                // Two ripples shrinking onto the target, fading as they go.
                for (int k = 0; k < 2; k++)
                {
                    // Each ripple loops 1.4 times per second, and the second is offset half a
                    // cycle. At t=0 the radii are 22 and 13.
                    float phase = Mathf.Repeat((Time.unscaledTime - p.start) * 1.4f + k * 0.5f, 1f);
                    float r = Mathf.Lerp(22f, 4f, phase);
                    // Alpha fades within each ripple and also over the ping's life, ending at 40%
                    // of the ripple's own fade.
                    Color c = p.color; c.a = (1f - phase) * (1f - age * 0.6f);
                    // Square ripple — reads as a target, not a unit dot.
                    var pts = new[] { lp + new Vector2(-r, -r), lp + new Vector2(r, -r), lp + new Vector2(r, r), lp + new Vector2(-r, r) };
                    Line(pts[0], pts[1], c, 2f); Line(pts[1], pts[2], c, 2f); Line(pts[2], pts[3], c, 2f); Line(pts[3], pts[0], c, 2f);
                }
                Color core = p.color; core.a = 1f - age;
                GUI.color = core;
                GUI.DrawTexture(new Rect(lp.x - 2.5f, lp.y - 2.5f, 5f, 5f), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            GUI.EndGroup();
        }

        Color FactionColor(int f)
        {
            if (f < 0) return Color.gray;
            return Players.ColorOf(f);
        }

        void Dot(Vector3 world, float s, Color c)
        {
            Vector2 g = WorldToGui(world);
            if (!ScreenRect.Contains(g)) return;
            GUI.color = c;
            GUI.DrawTexture(new Rect(g.x - s / 2f, g.y - s / 2f, s, s), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        void DrawCameraView()
        {
            if (!cam) return;
            // The ground quad the camera looks at: trace the four screen corners to the y=0 plane.
            var plane = new Plane(Vector3.up, Vector3.zero);
            Rect vr = cam.pixelRect;
            Vector2[] corners = { new Vector2(vr.xMin, vr.yMin), new Vector2(vr.xMax, vr.yMin), new Vector2(vr.xMax, vr.yMax), new Vector2(vr.xMin, vr.yMax) };
            var gui = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                Ray ray = cam.ScreenPointToRay(corners[i]);
                // A ray that misses the ground or hits it beyond 300 units uses the point 300
                // along the ray, so a horizon view still gives a bounded quad.
                Vector3 w = plane.Raycast(ray, out float d) && d < 300f ? ray.GetPoint(d) : ray.GetPoint(300f);
                gui[i] = WorldToGui(w);
            }
            // The group clips the view outline to the minimap when the quad extends past the map
            // edges.
            GUI.BeginGroup(ScreenRect);
            for (int i = 0; i < 4; i++)
                Line(gui[i] - ScreenRect.position, gui[(i + 1) % 4] - ScreenRect.position, new Color(1, 1, 1, 0.85f), 1.5f);
            GUI.EndGroup();
        }

        /// <summary>
        /// Draws a rotated thin rectangle by spinning the GUI matrix around a, then restores both
        /// the matrix and the colour.
        /// </summary>
        static void Line(Vector2 a, Vector2 b, Color c, float width)
        {
            Matrix4x4 saved = GUI.matrix;
            float angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
            float len = (b - a).magnitude;
            GUIUtility.RotateAroundPivot(angle, a);
            GUI.color = c;
            GUI.DrawTexture(new Rect(a.x, a.y - width / 2f, len, width), Texture2D.whiteTexture);
            GUI.matrix = saved;
            GUI.color = Color.white;
        }

        // -------- input: right-click / right-drag in the minimap → move the camera --------
        void HandleInput()
        {
            var mouse = Mouse.current;
            if (mouse == null || ScreenRect.width <= 0f) return;
            Vector2 p = mouse.position.ReadValue();
            // Input System positions count y from the bottom, while GUI rects count from the top.
            Vector2 gui = new Vector2(p.x, Screen.height - p.y);
            // A drag only begins when the right button is pressed inside the minimap, and
            // releasing it ends the drag.
            if (mouse.rightButton.wasPressedThisFrame) rightDragging = ScreenRect.Contains(gui);
            if (!mouse.rightButton.isPressed && !mouse.rightButton.wasPressedThisFrame) rightDragging = false;
            if (!rightDragging) return;
            // Clamping keeps the camera pinned to the map edge when the drag leaves the rect.
            gui.x = Mathf.Clamp(gui.x, ScreenRect.xMin, ScreenRect.xMax);
            gui.y = Mathf.Clamp(gui.y, ScreenRect.yMin, ScreenRect.yMax);
            if (camController) camController.CenterOn(GuiToWorld(gui));
        }
    }
}
