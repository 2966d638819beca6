/*
 * Runs an interactive map editor in Unity. It holds one MapData at a time and mirrors it onto a
 * scene Terrain, a water surface, a skirt mesh, and spawned views for objects and start markers,
 * and the user changes it with brush and click tools. Update reads the mouse each frame, raycasts
 * the terrain collider for the cursor, and drives a stroke through BeginStroke, ContinueStroke and
 * EndStroke; each tool writes MapData first, then uploads the changed region to TerrainData or
 * respawns views. Tool and whole-map edits push an undo snapshot of just the parts they change,
 * and Undo/Redo swap those with captures of the current state. OnGUI draws the top bar, tool
 * panel, status line and modal dialogs in IMGUI scaled by uiScale, and the dirty flag ties edits
 * to the quit and discard prompts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using TAKSuccessor.Maps;

namespace TAKSuccessor.MapEditor
{
    /// <summary>
    /// TAK Map Editor: a separate application for designing maps - terrain, texture
    /// painting, trees, rocks and props, Mana Wells and starting positions.
    ///
    /// Controls: hold the left button to use the current tool. Right drag turns
    /// the view, middle drag or WASD moves it, the wheel zooms.
    /// </summary>
    public class MapEditorApp : MonoBehaviour
    {
        /// <summary>
        /// The order matters: IsHeightTool treats every value up to Roughen as a height brush, so
        /// new sculpt tools belong before Paint and other tools after it.
        /// </summary>
        public enum Tool
        {
            Raise, Lower, Smooth, Flatten, Plateau, Roughen,
            Paint,
            Trees, Props, Wells, Starts,
            Water,
            Erase
        }

        [Tooltip("The scene's terrain; each map gets its own TerrainData on it.")]
        public Terrain terrain;
        /// <summary>
        /// Camera rig whose bounds, zoom limit and framing SetMap sets from the map size; Update
        /// also tells it each frame whether the pointer is over the UI and whether text is being
        /// typed.
        /// </summary>
        public MapEditorCamera cameraRig;

        /// <summary>
        /// The map being edited; every tool writes here first and the scene is updated from it.
        /// </summary>
        MapData map;
        string filePath;                 // null = not saved yet
        /// <summary>
        /// Set by edits and cleared by SetMap and a successful save; it gates the quit and discard
        /// prompts and adds '*' after the map name in the top bar.
        /// </summary>
        bool dirty;

        Transform root;                  // parent of everything a map places
        Transform propsRoot;
        Transform wellsRoot;
        Transform startsRoot;
        /// <summary>
        /// Created on the first SetMap and refreshed, not recreated, for later maps.
        /// </summary>
        WaterSurface water;
        /// <summary>
        /// Scene object for each MapObject, keyed by the data instance itself, so removing or
        /// snapping an object needs the same instance that was spawned; RebuildObjects destroys and
        /// refills it.
        /// </summary>
        readonly Dictionary<MapObject, GameObject> views = new Dictionary<MapObject, GameObject>();
        /// <summary>
        /// One marker per player slot, indexed by faction, created on demand and hidden rather than
        /// destroyed when its start is removed.
        /// </summary>
        readonly GameObject[] startMarkers = new GameObject[RTS.Players.MaxPlayers];
        /// <summary>
        /// The game's well prefab when MapAssets is present; null makes SpawnView build a flat cyan
        /// cylinder instead.
        /// </summary>
        GameObject wellPrefab;

        // The cursor is found by raycasting this collider.
        TerrainCollider terrainCollider;
        LineRenderer brushLine;          // circle showing the brush
        /// <summary>
        /// Edge mesh around the terrain, created on the first SetMap and updated after height
        /// changes.
        /// </summary>
        GameObject skirt;

        // ------------------------------------------------------- tool state
        Tool tool = Tool.Raise;
        /// <summary>
        /// Brush radius in metres, kept in 1..60 by both the slider and the bracket keys.
        /// </summary>
        float brushSize = 8f;
        float brushStrength = 0.5f;
        float brushHardness = 0.35f;     // 0 = soft round brush, 1 = hard edge
        /// <summary>
        /// Catalog id of the texture the Paint tool lays down; it is added to the map's layer list
        /// on first use.
        /// </summary>
        string paintLayer = "dirt";

        /// <summary>
        /// Catalog ids the Trees tool picks among at random; an empty set stops scattering with a
        /// warning.
        /// </summary>
        readonly HashSet<string> treeKinds = new HashSet<string> { "pine", "oak" };
        /// <summary>
        /// Range 0.05..1; raises the number of tries per scatter and shrinks the spacing kept
        /// between trees.
        /// </summary>
        float treeDensity = 0.5f;
        string propKind = "boulder";
        float propScale = 1f;
        /// <summary>
        /// Degrees about the vertical axis, used only when propRandom is off.
        /// </summary>
        float propRotation;
        bool propRandom = true;

        int startFaction;                // which Start Position a click sets (0..7)
        /// <summary>
        /// Metres the Cliff / Step tool raises (with Shift, lowers) the ground from the height
        /// where the stroke starts.
        /// </summary>
        float plateauStep = 4f;

        // Height painting keeps a per-stroke snapshot so dragging doesn't push an
        // undo entry every frame.
        bool stroking;
        /// <summary>
        /// Target for Flatten and Plateau in the heights array's 0..1 scale, fixed when the stroke
        /// begins.
        /// </summary>
        float strokeTarget;
        /// <summary>
        /// Unscaled time before which the Trees tool waits between scatters.
        /// </summary>
        float nextScatter;
        bool heightsDirty;               // mesh needs syncing when the stroke ends
        /// <summary>
        /// World-space hit point of the last terrain raycast; meaningful only while cursorValid is
        /// true.
        /// </summary>
        Vector3 cursor;
        bool cursorValid;

        // Water depth is refreshed at most this often while stroking.
        float lastWaterRefresh;

        /// <summary>
        /// Positions of existing objects, rebuilt at the start of each Trees or Erase stroke, so
        /// newly scattered trees keep their spacing.
        /// </summary>
        MapGenerator.SpatialGrid scatterGrid;

        // undo / redo: snapshots
        readonly List<Snapshot> undo = new List<Snapshot>();
        /// <summary>
        /// Filled only by Undo and cleared by every PushUndo, so a redo never crosses a fresh edit.
        /// </summary>
        readonly List<Snapshot> redo = new List<Snapshot>();
        /// <summary>
        /// Undo entries past this count are dropped oldest first; ScatterTrees also uses it as the
        /// upper bound on tries per scatter.
        /// </summary>
        const int MaxUndo = 30;

        /// <summary>
        /// Status-line text; DrawStatus shows it for 10 seconds after Say stamps messageTime.
        /// </summary>
        string message = "";
        float messageTime;
        bool messageWarn;

        // library
        string mapsFolder;

        // --------------------------------------------------------- dialogs
        enum Dialog { None, New, Open, SaveAs, MapInfo, Help, ConfirmQuit, ConfirmDiscard }
        /// <summary>
        /// The modal dialog open now; while it isn't None, the pointer counts as over the UI and no
        /// stroke can start.
        /// </summary>
        Dialog dialog = Dialog.None;
        /// <summary>
        /// Set just before Application.Quit so WantsToQuit lets that second quit request through.
        /// </summary>
        bool quitConfirmed;

        // -------------------------------------------------------- layout
        const float PanelW = 292f;       // logical (design) pixels
        const float TopH = 38f;
        const float StatusH = 26f;
        /// <summary>
        /// Recomputed each OnGUI in logical pixels; PointerOverUI tests the mouse against them
        /// after dividing by uiScale.
        /// </summary>
        Rect topRect, panelRect, statusRect, dialogRect;
        Vector2 panelScroll;
        Vector2 openScroll;

        // new map
        string newName = "New Map";
        /// <summary>
        /// Matches one of Sizes, so its button shows as selected when the New dialog opens.
        /// </summary>
        int newSize = 192;
        /// <summary>
        /// Map sizes in metres offered by the New dialog.
        /// </summary>
        static readonly int[] Sizes = { 128, 192, 256, 384, 512 };
        MapGenerator.Preset newPreset = MapGenerator.Preset.RollingHills;
        bool newDecorate = true;

        // save as
        string saveName = "";
        /// <summary>
        /// Text of the Open dialog's folder field; it becomes mapsFolder only when 'Use' is
        /// pressed.
        /// </summary>
        string folderEdit = "";

        /// <summary>
        /// Map files in mapsFolder as listed by MapLibrary; fileInfo holds each one's header and
        /// thumbnail.
        /// </summary>
        List<string> files = new List<string>();
        readonly Dictionary<string, (MapData map, Texture2D thumb)> fileInfo = new Dictionary<string, (MapData, Texture2D)>();
        /// <summary>
        /// Action to run once the Unsaved changes dialog is answered with Save or Don't save; every
        /// answer clears it.
        /// </summary>
        Action afterDiscard;

        /// <summary>
        /// Swatch textures by layer id, including null for ids with no texture, so a missing one
        /// isn't loaded again.
        /// </summary>
        readonly Dictionary<string, Texture2D> swatches = new Dictionary<string, Texture2D>();
        /// <summary>
        /// True during one drag of the water level slider, so that drag pushes only one undo entry.
        /// </summary>
        bool waterSliderUndo;

        // display
        float uiScale = 1f;              // applied to IMGUI; remembered in settings
        /// <summary>
        /// Built once by EnsureSkin inside OnGUI; sPanel being null means they haven't been built
        /// yet.
        /// </summary>
        GUIStyle sPanel, sTop, sHeader, sLabel, sSmall, sButton, sTool, sToolOn, sDialog, sTitle;
        GUIStyle sField, sArea, sStatus, sWarn, sSwatchName;

        // ============================================================ life cycle

        void Start()
        {
            Application.targetFrameRate = 120;   // IMGUI sliders update with the frame, so the default 60 felt slow
            QualitySettings.vSyncCount = 1;
            // Falls back to the first Terrain and camera rig in the scene when the inspector
            // leaves them empty; the rest of the class assumes both exist.
            if (terrain == null)
                terrain = FindFirstObjectByType<Terrain>();
            if (cameraRig == null)
                cameraRig = FindFirstObjectByType<MapEditorCamera>();

            // SetMap gives this collider the same TerrainData as the terrain, so cursor raycasts
            // hit the ground being edited.
            terrainCollider = terrain.GetComponent<TerrainCollider>();

            wellPrefab = MapAssets.Instance != null ? MapAssets.Instance.manaWellPrefab : null;

            // Grouping parents: props, wells and start markers each go under their own child of
            // 'Map'.
            root = new GameObject("Map").transform;
            propsRoot = new GameObject("Props").transform;
            propsRoot.SetParent(root);
            wellsRoot = new GameObject("Mana Wells").transform;
            wellsRoot.SetParent(root);
            startsRoot = new GameObject("Starts").transform;
            startsRoot.SetParent(root);

            MakeBrushLine();
            // Loads the maps folder and UI scale before any dialog or GUI pass uses them.
            LoadSettings();

            // Lets WantsToQuit cancel a quit while there are unsaved changes; OnDestroy removes
            // the handler again.
            Application.wantsToQuit += WantsToQuit;

            // Open on a map already in progress, so a first stroke edits something.
            SetMap(MapGenerator.Create("New Map", 192, MapGenerator.Preset.RollingHills,
                                       Environment.TickCount, true), null);
            dirty = false;                 // it's a fresh map, not a user edit

            Say("Welcome! Sculpt with the left mouse button. Right drag turns the view, wheel zooms, WASD moves.");
        }

        void OnDestroy()
        {
            Application.wantsToQuit -= WantsToQuit;
        }

        /// <summary>
        /// True for Raise through Roughen, relying on the enum's order.
        /// </summary>
        public static bool IsHeightTool(Tool t) => t <= Tool.Roughen;
        /// <summary>
        /// Tools whose reach is brushSize: they show the brush sliders and draw a brushSize circle,
        /// while the click tools draw a small fixed ring.
        /// </summary>
        bool UsesBrush => IsHeightTool(tool) || tool == Tool.Paint || tool == Tool.Trees || tool == Tool.Erase;

        // ============================================================= maps

        void SetMap(MapData m, string path)
        {
            // Installing a map clears undo and redo, since their snapshots hold arrays of the
            // previous map and would overwrite this one.
            map = m;
            filePath = path;
            dirty = false;
            undo.Clear();
            redo.Clear();

            // Each map gets a fresh TerrainData.
            var data = MapBuilder.MakeTerrainData(m);
            // Terrain and collider must share the new data, or the cursor raycast would still hit
            // the old ground.
            terrain.terrainData = data;
            terrainCollider.terrainData = data;
            terrain.transform.position = MapBuilder.TerrainPosition(m);
            MapBuilder.Configure(terrain);
            // MapGround is pointed at the new terrain and water here, before RebuildObjects and
            // RebuildStarts, which place every view through MapGround's heights.
            MapGround.Set(terrain, m.water, m.waterLevel);
            // Water surface and skirt are made once and reused for later maps.
            if (water == null)
                water = WaterSurface.Create(m, root);
            else
                water.Refresh(m);
            if (skirt == null)
                skirt = MapBuilder.CreateSkirt(m, root);
            else
                MapBuilder.UpdateSkirt(skirt, m);

            RebuildObjects();
            RebuildStarts();

            // Camera limits follow the map; the largest zoom distance is twice the map span but
            // never under 200 m, e.g. a span of 512 allows 1024 m.
            cameraRig.mapHalfSize = m.HalfSize;
            cameraRig.mapHalfLength = m.HalfLength;
            cameraRig.maxDistance = Mathf.Max(200f, m.Span * 2f);
            cameraRig.FrameMap();
        }

        /// <summary>
        /// Destroys every view and spawns one per non-null object; used whenever map.objects has
        /// been replaced as a whole.
        /// </summary>
        void RebuildObjects()
        {
            foreach (var v in views.Values)
                if (v != null) Destroy(v);
            views.Clear();

            foreach (var o in map.objects)
            {
                if (o == null) continue;
                SpawnView(o);
            }
        }

        void SpawnView(MapObject o)
        {
            // Makes the scene object for one MapObject and records it in views; a kind
            // NatureMeshes can't spawn gets no entry.
            GameObject go;
            if (o.kind == "manaWell")
            {
                // The game's own crystal. Its colliders are turned off so they
                // don't get in the way of clicks in the editor.
                if (wellPrefab != null)
                    go = Instantiate(wellPrefab, wellsRoot);
                else
                {
                    // Fallback with no prefab: a cylinder 2.2 m across and 0.24 m tall, its
                    // collider removed at once.
                    go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    Destroy(go.GetComponent<Collider>());
                    go.transform.SetParent(wellsRoot);
                    go.transform.localScale = new Vector3(2.2f, 0.12f, 2.2f);
                    go.GetComponent<Renderer>().sharedMaterial = NatureMeshes.MaterialFor(new Color(0.35f, 0.9f, 1f));
                }
                foreach (var c in go.GetComponentsInChildren<Collider>())
                    c.enabled = false;

                // x and z are world coordinates with the map centred on the origin; the well is
                // snapped to the ground there and turned by rot degrees.
                go.transform.SetPositionAndRotation(MapGround.Snap(new Vector3(o.x, 0f, o.z)),
                                                    Quaternion.Euler(0f, o.rot, 0f));
                go.name = "Mana Well";
            }
            else
            {
                // Trees, rocks and props are built by NatureMeshes at the ground height of their
                // x,z; a null result records no view.
                go = NatureMeshes.Spawn(o, propsRoot,
                                        MapGround.HeightAt(o.x, o.z), false);
                if (go == null) return;
            }
            views[o] = go;
        }

        /// <summary>
        /// Removes the data and its view together, so views never keeps an object that has left the
        /// map.
        /// </summary>
        void RemoveObject(MapObject o)
        {
            map.objects.Remove(o);
            if (views.TryGetValue(o, out var v) && v != null) Destroy(v);
            views.Remove(o);
        }

        void RebuildStarts()
        {
            // Brings each player slot's marker in line with map.starts: slots without a start hide
            // their marker, slots with one get it created if needed, snapped onto the ground and
            // turned to s.rot.
            for (int f = 0; f < RTS.Players.MaxPlayers; f++)
            {
                var s = map.StartOf(f);
                if (s == null)
                {
                    if (startMarkers[f] != null) startMarkers[f].SetActive(false);
                    continue;
                }

                if (startMarkers[f] == null)
                    startMarkers[f] = MakeStartMarker(f);
                startMarkers[f].SetActive(true);
                startMarkers[f].transform.SetPositionAndRotation(
                    MapGround.Snap(new Vector3(s.x, 0f, s.z)),
                    Quaternion.Euler(0f, s.rot, 0f));
            }
        }

        GameObject MakeStartMarker(int f)
        {
            // Colour from the player palette, with f clamped into the palette's range.
            var color = RTS.Players.Palette[UnityEngine.Mathf.Clamp(f, 0, RTS.Players.Palette.Length - 1)].Item2;
            var go = new GameObject($"Start Player {f + 1}");
            // Local helper: a primitive without collider, parented to the marker, with the given
            // local position, scale and colour.
            GameObject Part(PrimitiveType t, Vector3 pos, Vector3 scale, Color c)
            {
                var p = GameObject.CreatePrimitive(t);
                Destroy(p.GetComponent<Collider>());
                p.transform.SetParent(go.transform, false);
                p.transform.localPosition = pos;
                p.transform.localScale = scale;
                p.GetComponent<Renderer>().sharedMaterial = NatureMeshes.MaterialFor(c);
                return p;
            }
            go.transform.SetParent(startsRoot);
            // ground ring, a pole and a banner showing the player colour and which way is forward
            Part(PrimitiveType.Cylinder, new Vector3(0f, 0.05f, 0f), new Vector3(6f, 0.05f, 6f), color * 0.8f);
            // A pole 5 m tall (cylinder height 2 × 2.5) and a banner offset toward +x at 4.3 m.
            Part(PrimitiveType.Cylinder, new Vector3(0f, 2.5f, 0f), new Vector3(0.15f, 2.5f, 0.15f), new Color(0.3f, 0.22f, 0.14f));
            Part(PrimitiveType.Cube, new Vector3(0.75f, 4.3f, 0f), new Vector3(1.5f, 0.9f, 0.05f), color);
            // White bar toward local +z marks the direction the start faces.
            Part(PrimitiveType.Cube, new Vector3(0f, 0.2f, 2.2f), new Vector3(0.4f, 0.15f, 1.6f), Color.white);
            return go;
        }

        // ----------------------------------------------------------- actions

        public void NewMap(string name, int size, MapGenerator.Preset preset, bool decorate)
        {
            // Seeded from the tick count, so each new map differs; SetMap clears dirty, and it is
            // set again because the new map has never been saved.
            var m = MapGenerator.Create(name, size, preset, Environment.TickCount, decorate);
            SetMap(m, null);
            dirty = true;
            Say($"New {size} m map: {MapGenerator.PresetNames[(int)preset]}.");
        }

        public void OpenMap(string path)
        {
            // Load errors are caught and shown on the status line; when Load throws, the current
            // map stays in place.
            try
            {
                var m = MapData.Load(path);
                SetMap(m, path);
                Say($"Opened {Path.GetFileName(path)}.");
            }
            catch (Exception ex)
            {
                Say($"Couldn't open the map: {ex.Message}", warn: true);
            }
        }

        /// <returns>True when the map was saved.</returns>
        public bool SaveMap(string path)
        {
            try
            {
                // Stores a 160-pixel PNG preview as Base64 in the map before writing, so map lists
                // can show a thumbnail from the header.
                map.preview = Convert.ToBase64String(MapBuilder.PreviewPng(map, 160));
                map.Save(path);
                filePath = path;
                dirty = false;
                // The map is saved even when it has problems; they are only reported, as a
                // warning.
                var problems = map.Problems();
                Say(problems.Count == 0
                        ? $"Saved {Path.GetFileName(path)}."
                        : $"Saved {Path.GetFileName(path)} - but: " + string.Join(" ", problems),
                    warn: problems.Count > 0);
                // Refreshes the library list so the Open dialog shows the new or updated file.
                RefreshFileList();
                return true;
            }
            catch (Exception ex)
            {
                Say($"Couldn't save: {ex.Message}", warn: true);
                return false;
            }
        }

        void Say(string text, bool warn = false)
        {
            // Replaces any earlier message; DrawStatus shows it for 10 seconds from now, in the
            // warning style when warn is set.
            message = text;
            messageTime = Time.unscaledTime;
            messageWarn = warn;
        }

        // ---------------------------------------------------------- update

        void Update()
        {
            var mouse = Mouse.current;
            var kb = Keyboard.current;
            if (mouse == null || map == null) return;

            Vector2 pos = mouse.position.ReadValue();
            // Input System positions count from the bottom-left and IMGUI rects from the top-left,
            // so y is flipped before hit-testing the panels.
            Vector2 guiPos = new Vector2(pos.x, Screen.height - pos.y);
            bool overUi = PointerOverUI(guiPos);
            // The camera rig ignores clicks and the wheel while the pointer is over the panels or
            // a dialog.
            cameraRig.pointerOverUI = overUi;
            // A focused text field wants the typed characters - WASD mustn't also
            // fly the camera. The fields are all in dialogs, and the focus stays set after
            // a dialog closes, so it counts only while one is open.
            cameraRig.typing = dialog != Dialog.None && GUIUtility.keyboardControl != 0;

            Hotkeys(kb);

            // cursor: raycast the terrain collider
            cursorValid = false;
            // No cursor while over the UI or with a dialog open, so neither a stroke nor the brush
            // circle can start there.
            if (!overUi && dialog == Dialog.None)
            {
                var ray = Camera.main.ScreenPointToRay(pos);
                // Only the terrain collider is tested, so water, views and markers never block the
                // cursor; rays stop at 5000 m.
                if (terrainCollider.Raycast(ray, out var hit, 5000f))
                {
                    cursor = hit.point;
                    cursorValid = true;
                }
            }
            UpdateBrushLine();

            bool shift = kb != null && kb.shiftKey.isPressed;

            // A stroke starts on the press, continues every frame the button is held over the
            // terrain, and ends on release; moving off the terrain pauses it without ending it.
            if (mouse.leftButton.wasPressedThisFrame && cursorValid)
                BeginStroke(shift);
            if (stroking && mouse.leftButton.isPressed && cursorValid)
                ContinueStroke(shift, Time.unscaledDeltaTime);
            if (stroking && !mouse.leftButton.isPressed)
                EndStroke();

            // While heights change, the water depth is refreshed at most every 0.25 s rather than
            // every frame; EndStroke does a final refresh.
            if (heightsDirty && Time.unscaledTime - lastWaterRefresh > 0.25f && map.water)
            {
                water.UpdateDepth(map);
                lastWaterRefresh = Time.unscaledTime;
            }
        }

        void Hotkeys(Keyboard kb)
        {
            // Shortcuts are ignored while a dialog's text field has focus, so typed letters aren't
            // taken as commands.
            if (kb == null || (dialog != Dialog.None && GUIUtility.keyboardControl != 0)) return;
            bool ctrl = kb.ctrlKey.isPressed;

            // Ctrl+Shift+Z redoes, as does Ctrl+Y below.
            if (ctrl && kb.zKey.wasPressedThisFrame) { if (kb.shiftKey.isPressed) Redo(); else Undo(); }
            if (ctrl && kb.yKey.wasPressedThisFrame) Redo();
            if (ctrl && kb.sKey.wasPressedThisFrame) QuickSave();
            if (ctrl && kb.nKey.wasPressedThisFrame) OpenDialog(Dialog.New);
            if (ctrl && kb.oKey.wasPressedThisFrame) OpenDialog(Dialog.Open);
            // Esc closes any dialog without acting on it.
            if (kb.escapeKey.wasPressedThisFrame) dialog = Dialog.None;

            // With Ctrl held, brackets and digits do nothing, so Ctrl+digit combinations don't
            // switch tools.
            if (ctrl) return;

            // Each bracket press divides or multiplies the size by 1.2 within 1..60 m, e.g. 8
            // becomes 6.67 or 9.6.
            if (kb.leftBracketKey.wasPressedThisFrame) brushSize = Mathf.Max(1f, brushSize / 1.2f);
            if (kb.rightBracketKey.wasPressedThisFrame) brushSize = Mathf.Min(60f, brushSize * 1.2f);

            // The keys 1..9 then 0 map in order to ten tools; Roughen, Starts and Water have no
            // key.
            var keys = new[] { kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key, kb.digit5Key,
                               kb.digit6Key, kb.digit7Key, kb.digit8Key, kb.digit9Key, kb.digit0Key };
            var tools = new[] { Tool.Raise, Tool.Lower, Tool.Smooth, Tool.Flatten, Tool.Plateau,
                                Tool.Paint, Tool.Trees, Tool.Props, Tool.Wells, Tool.Erase };
            for (int i = 0; i < keys.Length; i++)
                if (keys[i].wasPressedThisFrame) tool = tools[i];
        }

        void QuickSave()
        {
            // A map that was never saved has no path, so Save opens Save As instead.
            if (string.IsNullOrEmpty(filePath))
                OpenDialog(Dialog.SaveAs);
            else
                SaveMap(filePath);
        }

        // ------------------------------------------------------- strokes

        void BeginStroke(bool shift)
        {
            stroking = true;
            // Zero lets the Trees tool scatter on the very first frame of the stroke.
            nextScatter = 0f;
            heightsDirty = false;

            switch (tool)
            {
                case Tool.Raise:
                case Tool.Lower:
                case Tool.Smooth:
                case Tool.Flatten:
                case Tool.Plateau:
                case Tool.Roughen:
                    // One undo entry per stroke: heights are copied once here, never during
                    // ContinueStroke.
                    PushUndo(heights: true);
                    // The ground, not the raw map height: Shift+click on a Mana Well
                    // picks up its raised pad, and everything lines up in metres.
                    float startMetres = MapGround.HeightAt(cursor) + map.groundLevel;
                    // Converted to the 0..1 scale the heights array uses.
                    strokeTarget = startMetres / map.maxHeight;
                    // E.g. a start at 0.4 with a 4 m step on a 40 m maxHeight aims at 0.5; Shift
                    // aims at 0.3, and the result is clamped into 0..1.
                    if (tool == Tool.Plateau)
                        // "Cliff / step": push or pull the ground by a fixed height
                        // from where the stroke starts, with hard edges.
                        strokeTarget = Mathf.Clamp01(strokeTarget + (shift ? -plateauStep : plateauStep) / map.maxHeight);
                    break;

                case Tool.Paint:
                    // Splat and layer list are snapshotted together, since painting may add a
                    // layer.
                    PushUndo(splat: true);
                    break;

                case Tool.Trees:
                case Tool.Erase:
                    PushUndo(objects: true);
                    // A grid of 4 m cells holding every object's position, so ScatterTrees can
                    // test spacing without scanning the whole list.
                    scatterGrid = new MapGenerator.SpatialGrid(4f);
                    foreach (var o in map.objects)
                        if (o != null) scatterGrid.Add(new Vector2(o.x, o.z));
                    break;

                case Tool.Props:
                    PushUndo(objects: true);
                    ClickProp(shift);
                    // Props, Wells, Starts and Water act once per click; clearing stroking keeps
                    // ContinueStroke from repeating them while the button is held.
                    stroking = false;
                    break;

                case Tool.Wells:
                    // Wells snapshot heights too, because placing one levels the ground under it.
                    PushUndo(heights: true, objects: true);
                    ClickWell(shift);
                    stroking = false;
                    break;

                case Tool.Starts:
                    PushUndo(objects: true);
                    ClickStart(shift);
                    stroking = false;
                    break;

                case Tool.Water:
                    // Only the water settings change; PushUndo records those for every entry
                    // anyway.
                    PushUndo(water: true);
                    ClickWater();
                    stroking = false;
                    break;
            }
        }

        void ContinueStroke(bool shift, float dt)
        {
            dt = Mathf.Min(dt, 0.05f);   // one slow frame shouldn't dump all the strength at once

            // Height tools handle Shift themselves inside HeightBrush.
            if (IsHeightTool(tool))
            {
                HeightBrush(shift, dt);
                return;
            }
            switch (tool)
            {
                case Tool.Paint:
                    PaintBrush(shift, dt);
                    break;
                case Tool.Trees:
                    // Trees scatter at most every 0.05 s, about 20 batches a second, whatever the
                    // frame rate.
                    if (Time.unscaledTime >= nextScatter)
                    {
                        // Hold Shift while dragging to remove trees under the brush.
                        nextScatter = Time.unscaledTime + 0.05f;
                        if (shift)
                            EraseObjects(o => MapCatalog.GetKind(o.kind) is { } kind &&
                                              (kind.category == MapCatalog.Category.Tree
                                               || kind.category == MapCatalog.Category.Bush));
                        else
                            ScatterTrees();
                    }
                    break;
                case Tool.Erase:
                    // Erase removes every object under the brush each frame, wells included.
                    EraseObjects(o => true);
                    break;
            }
        }

        void EndStroke()
        {
            stroking = false;
            // Nothing to finish when the stroke didn't touch heights.
            if (heightsDirty)
            {
                // Stroking used SetHeightsDelayLOD; pay the sync cost once.
                terrain.terrainData.SyncHeightmap();
                if (map.water) water.UpdateDepth(map);
                MapBuilder.UpdateSkirt(skirt, map);
                // Start markers are re-snapped once here, since the ground under them may have
                // moved during the stroke.
                RebuildStarts();
                heightsDirty = false;
            }
        }

        // ------------------------------------------------- brush maths

        /// <summary>1 at the centre falling to 0 at the edge; the outer band
        /// (1 - hardness) fades with smoothstep so large brushes ramp instead of
        /// cutting to zero on one sample.</summary>
        static float Falloff(float d, float hardness)
        {
            // d is distance from the centre in brush radii. E.g. hardness 0.35 and d 0.675: t =
            // 0.325 / 0.65 = 0.5 and smoothstep gives 0.5, so the result is 0.5; d at or under
            // 0.35 gives 1, d of 1 or more gives 0.
            if (d >= 1f) return 0f;
            if (d <= hardness) return 1f;
            // The Max guards against dividing by zero when hardness is 1.
            float t = (d - hardness) / Mathf.Max(0.0001f, 1f - hardness);
            return 1f - (t * t * (3f - 2f * t));
        }

        // -------------------------------------------------- height brushes

        void HeightBrush(bool shift, float dt)
        {
            int res = map.heightRes;
            // Height samples sit on both map edges, so res samples span res − 1 intervals; e.g.
            // res 257 over 256 m gives one cell per metre.
            float cellsPerMetreX = (res - 1f) / map.Width;
            float cellsPerMetreZ = (res - 1f) / map.Length;
            // World x,z run from minus to plus the half sizes; adding them shifts the cursor into
            // cell coordinates counted from the map's corner.
            float cx = (cursor.x + map.HalfSize) * cellsPerMetreX;
            float cz = (cursor.z + map.HalfLength) * cellsPerMetreZ;
            // At least one cell, so a tiny brush still reaches samples.
            float rx = Mathf.Max(1f, brushSize * cellsPerMetreX);
            float rz = Mathf.Max(1f, brushSize * cellsPerMetreZ);

            // The affected box is clipped to the heightmap, so a brush over the edge changes only
            // samples that exist.
            int x0 = Mathf.Clamp(Mathf.FloorToInt(cx - rx), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt(cx + rx), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt(cz - rz), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt(cz + rz), 0, res - 1);
            int w = x1 - x0 + 1;
            int h = z1 - z0 + 1;
            if (w <= 0 || h <= 0) return;

            float[,] heights = map.heights;
            // E.g. strength 0.5 moves 5 m a second at the brush centre, about 0.083 m per frame at
            // 60 fps.
            float speed = 10f * brushStrength * dt / map.maxHeight;   // metres/second at full strength
            var mode = tool;
            if (shift && mode == Tool.Raise) mode = Tool.Lower;       // shift flips raise/lower only
            else if (shift && mode == Tool.Lower) mode = Tool.Raise;

            // smooth needs a copy of the neighbourhood it reads from
            float[,] smoothSource = null;
            // The copy carries a one-cell border clamped at the map edge, so every 3x3 average
            // reads heights as they were before this frame rather than ones already smoothed in
            // this pass.
            if (mode == Tool.Smooth)
            {
                smoothSource = new float[h + 2, w + 2];
                for (int z = -1; z <= h; z++)
                    for (int x = -1; x <= w; x++)
                        smoothSource[z + 1, x + 1] = heights[Mathf.Clamp(z0 + z, 0, res - 1), Mathf.Clamp(x0 + x, 0, res - 1)];
            }

            // Roughen wobbles with time, not the cursor: standing still and
            // holding the button should keep churning.
            float phase = Time.unscaledTime * 7.3f;

            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    // Elliptical distance in radii, since cells per metre can differ on x and z; 1
                    // is the brush edge.
                    float d = Mathf.Sqrt(((x - cx) * (x - cx)) / (rx * rx) + ((z - cz) * (z - cz)) / (rz * rz));
                    // A plateau keeps hard edges however the brush is set.
                    float fall = Falloff(d, mode == Tool.Plateau ? Mathf.Max(brushHardness, 0.85f) : brushHardness);
                    if (fall <= 0f) continue;

                    float cur = heights[z, x];
                    switch (mode)
                    {
                        case Tool.Raise: cur += fall * speed; break;
                        case Tool.Lower: cur -= fall * speed; break;

                        case Tool.Smooth:
                        {
                            int sx = x - x0 + 1, sz = z - z0 + 1;
                            float avg = 0f;
                            for (int oz = -1; oz <= 1; oz++)
                                for (int ox = -1; ox <= 1; ox++)
                                    avg += smoothSource[sz + oz, sx + ox];
                            avg /= 9f;
                            // Blends toward the 3x3 average by fall × strength × 14 × dt, clamped
                            // to 1; e.g. strength 0.5 at 60 fps moves about 12% of the way per
                            // frame at the centre.
                            cur = Mathf.Lerp(cur, avg, Mathf.Clamp01(fall * brushStrength * 14f * dt));
                            break;
                        }
                        case Tool.Flatten:
                            // moves at a steady rate, not asymptotically
                            cur = Mathf.MoveTowards(cur, strokeTarget, fall * speed * 1.5f);
                            break;
                        case Tool.Plateau:
                            // Twice Flatten's rate toward the step target.
                            cur = Mathf.MoveTowards(cur, strokeTarget, fall * speed * 3f);
                            break;
                        case Tool.Roughen:
                            // Perlin noise in 0..1 shifted to −0.5..0.5, so the ground moves both
                            // up and down; 0.35 sets the bump size in cells.
                            cur += (Mathf.PerlinNoise(x * 0.35f + phase, z * 0.35f) - 0.5f) * fall * speed * 2.5f;
                            break;
                    }
                    // Every written height is clamped to the 0..1 range the heights array keeps.
                    heights[z, x] = Mathf.Clamp01(cur);
                }
            }

            // Upload only the changed strip, without syncing the heightmap;
            // EndStroke syncs once when the stroke ends.
            var patch = new float[h, w];
            for (int z = 0; z < h; z++)
                for (int x = 0; x < w; x++)
                    patch[z, x] = heights[z0 + z, x0 + x];
            terrain.terrainData.SetHeightsDelayLOD(x0, z0, patch);
            heightsDirty = true;

            dirty = true;
            // Views just past the brush edge are snapped too, with a 1 m margin.
            SnapViews(cursor, brushSize + 1f);
        }

        /// <summary>Keeps scattered things on the ground after the terrain moves under them.</summary>
        void SnapViews(Vector3 c, float radius)
        {
            // Only views within radius of c on the x,z plane move, and only in height.
            float r2 = radius * radius;
            foreach (var kv in views)
            {
                var o = kv.Key;
                if (kv.Value == null) continue;
                float dx = o.x - c.x, dz = o.z - c.z;
                if (dx * dx + dz * dz > r2) continue;

                var kind = MapCatalog.GetKind(o.kind);
                // rocks and cliff pieces are embedded rather than perched on top
                float embed = kind != null && (kind.category == MapCatalog.Category.Rock
                                               || kind.category == MapCatalog.Category.Cliff)
                    ? 0.15f * o.scale
                    : kind != null ? 0.05f : 0f;

                var p = kv.Value.transform.position;
                p.y = MapGround.HeightAt(o.x, o.z) - embed;
                kv.Value.transform.position = p;
            }
        }

        // -------------------------------------------------- texture brush

        int EnsureLayer(string id)
        {
            // Returns the layer's index, adding it when missing; −1 means the eight-layer limit
            // was reached and nothing changed.
            int idx = map.LayerIndex(id);
            if (idx >= 0) return idx;

            if (map.layers.Length >= 8)
            {
                Say($"A map can use up to {8} textures. Use 'Remove unused textures' first.", warn: true);
                return -1;
            }

            int res = map.alphaRes;
            int oldCount = map.layers.Length;
            // One more channel: existing weights are copied and the new channel starts at 0
            // everywhere, so the ground looks the same until it is painted.
            var newSplat = new float[res, res, oldCount + 1];
            for (int z = 0; z < res; z++)
                for (int x = 0; x < res; x++)
                {
                    for (int l = 0; l < oldCount; l++)
                        newSplat[z, x, l] = map.splat[z, x, l];
                }
            var newLayers = new string[oldCount + 1];
            Array.Copy(map.layers, newLayers, oldCount);
            newLayers[oldCount] = id;
            map.layers = newLayers;
            map.splat = newSplat;
            // The whole layer list and alphamap are uploaded, since the terrain's layer count
            // changed.
            ApplyAllTextures();
            return oldCount;
        }

        void ApplyAllTextures()
        {
            // Pushes map.layers and map.splat to the terrain in full; used whenever the layer list
            // or the whole splat is replaced.
            var data = terrain.terrainData;
            data.terrainLayers = MapBuilder.LayersFor(map);
            data.SetAlphamaps(0, 0, map.splat);
        }

        void PaintBrush(bool shift, float dt)
        {
            // Shift paints layer 0 back over the others.
            int layer = EnsureLayer(shift ? map.layers[0] : paintLayer);
            if (layer < 0) return;

            int res = map.alphaRes;
            int layers = map.layers.Length;
            // Alpha samples are texel centres, so res samples span the full width and the centre
            // shifts by half a texel; height samples use res − 1 instead.
            float cpmX = (float)res / map.Width;
            float cpmZ = (float)res / map.Length;
            float cx = (cursor.x + map.HalfSize) * cpmX - 0.5f;
            float cz = (cursor.z + map.HalfLength) * cpmZ - 0.5f;
            float rx = Mathf.Max(1f, brushSize * cpmX);
            float rz = Mathf.Max(1f, brushSize * cpmZ);

            int x0 = Mathf.Clamp(Mathf.FloorToInt(cx - rx), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt(cx + rx), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt(cz - rz), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt(cz + rz), 0, res - 1);
            int w = x1 - x0 + 1;
            int h = z1 - z0 + 1;

            // Per-frame blend fraction, e.g. strength 0.5 at 60 fps gives 0.05 at the brush
            // centre.
            float speed = Mathf.Clamp01(brushStrength * 6f * dt);
            float[,,] s = map.splat;

            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    float d = Mathf.Sqrt(((x - cx) * (x - cx)) / (rx * rx) + ((z - cz) * (z - cz)) / (rz * rz));
                    float fall = Falloff(d, brushHardness) * speed;
                    if (fall <= 0f) continue;

                    float target = s[z, x, layer];
                    // Moves the chosen layer toward 1 by fall and scales every other layer by the
                    // same ratio, so the weights keep their sum. E.g. 0.2 with fall 0.5 becomes
                    // 0.6, and the others, which held 0.8, are scaled by 0.4 / 0.8 = 0.5.
                    float newTarget = target + (1f - target) * fall;
                    float oldSum = 1f - target;
                    float newSum = 1f - newTarget;
                    // When the chosen layer already holds everything, the others are set to 0
                    // rather than divided by a near-zero sum.
                    for (int l = 0; l < layers; l++)
                    {
                        if (l == layer)
                            s[z, x, l] = newTarget;
                        else
                            s[z, x, l] = oldSum > 0.0001f ? s[z, x, l] * newSum / oldSum : 0f;
                    }
                }
            }

            // Only the changed box is copied out and uploaded.
            var tile = new float[h, w, layers];
            for (int z = 0; z < h; z++)
                for (int x = 0; x < w; x++)
                    for (int l = 0; l < layers; l++)
                        tile[z, x, l] = s[z0 + z, x0 + x, l];
            terrain.terrainData.SetAlphamaps(x0, z0, tile);
            dirty = true;
        }

        /// <summary>Drops textures that no splat sample uses any more. The base
        /// layer always stays; undo brings the old layout back.</summary>
        public void RemoveUnusedTextures()
        {
            int res = map.alphaRes;
            int layers = map.layers.Length;
            var used = new List<int> { 0 };
            // A layer counts as used when any sample reaches 0.01; the row loop stops as soon as
            // one does.
            for (int l = 1; l < layers; l++)
            {
                float max = 0f;
                for (int z = 0; z < res && max < 0.01f; z++)
                    for (int x = 0; x < res; x++)
                        if (map.splat[z, x, l] > max) max = map.splat[z, x, l];
                if (max >= 0.01f) used.Add(l);
            }
            // Nothing to drop, so no undo entry is pushed.
            if (used.Count == layers)
            {
                Say("Every texture on the map is in use.");
                return;
            }

            PushUndo(splat: true);
            var newSplat = new float[res, res, used.Count];
            var newLayers = new string[used.Count];
            for (int i = 0; i < used.Count; i++)
                newLayers[i] = map.layers[used[i]];

            for (int z = 0; z < res; z++)
                for (int x = 0; x < res; x++)
                {
                    // Weights of dropped layers are discarded and the kept ones renormalized per
                    // sample, e.g. kept 0.3 and 0.3 with 0.4 dropped become 0.5 and 0.5; a sample
                    // whose kept weights sum to about 0 goes wholly to layer 0.
                    float sum = 0f;
                    for (int i = 0; i < used.Count; i++) sum += map.splat[z, x, used[i]];
                    for (int i = 0; i < used.Count; i++)
                        newSplat[z, x, i] = sum > 0.0001f ? map.splat[z, x, used[i]] / sum : (i == 0 ? 1f : 0f);
                }

            map.layers = newLayers;
            map.splat = newSplat;
            ApplyAllTextures();
            dirty = true;
            Say($"Removed {layers - used.Count} unused texture(s).");
        }

        // ---------------------------------------------- tree / prop / well

        public void AutoPaintAll()
        {
            // AutoPaint rewrites the splat for the whole map, so the splat is snapshotted first
            // and uploaded in full afterwards.
            PushUndo(splat: true);
            MapGenerator.AutoPaint(map, 5);
            ApplyAllTextures();
            dirty = true;
            Say("Painted the whole map from its shape: cliffs, rock, shores, snow, forest floor.");
        }

        public void DecorateAll()
        {
            // Objects and starts are snapshotted before Decorate changes the map with a new seed;
            // all views are then respawned.
            PushUndo(objects: true);
            MapGenerator.Decorate(map, new System.Random(Environment.TickCount));
            RebuildObjects();
            dirty = true;
            Say("Scattered new forests, rocks and Mana Wells (the old ones were replaced).");
        }

        void ScatterTrees()
        {
            // Only reached while stroking with the Trees tool, so scatterGrid has been built by
            // BeginStroke.
            if (treeKinds.Count == 0)
            {
                Say("Pick at least one kind of tree.", warn: true);
                return;
            }

            var kinds = new List<string>(treeKinds);
            // Tries grow with brush area and density, clamped to 1..MaxUndo (30): an 8 m brush at
            // density 0.5 gives π × 64 × 0.5 × 0.02 ≈ 2 tries, a 20 m brush at density 1 about 25.
            // A try that fails a test is skipped, not retried.
            int target = Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * brushSize * brushSize * treeDensity * 0.02f),
                                     1, MaxUndo);
            for (int i = 0; i < target; i++)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle * brushSize;
                var p = new Vector2(cursor.x + off.x, cursor.z + off.y);
                // Keeps trees at least 1 m inside the map edge.
                if (Mathf.Abs(p.x) > map.HalfSize - 1f || Mathf.Abs(p.y) > map.HalfLength - 1f) continue;

                var kind = MapCatalog.GetKind(kinds[UnityEngine.Random.Range(0, kinds.Count)]);
                float scale = UnityEngine.Random.Range(kind.minScale, kind.maxScale);
                // Spacing grows with the tree's scale and shrinks with density: its base spacing
                // is divided by 0.6 at density 0, up to 1.4 at density 1.
                float spacing = kind.spacing * scale / Mathf.Lerp(0.6f, 1.4f, treeDensity);
                if (scatterGrid.AnyWithin(p, spacing)) continue;

                if (MapGround.InWater(new Vector3(p.x, 0f, p.y))) continue;   // nothing grows in a lake
                if (MapGenerator.SlopeAt(map, p.x, p.y) > 32f) continue;      // nothing grows on a cliff

                var obj = new MapObject
                {
                    kind = kind.id,
                    x = p.x,
                    z = p.y,
                    rot = UnityEngine.Random.Range(0f, 360f),
                    scale = scale,
                    variant = UnityEngine.Random.Range(0, 4),
                };
                map.objects.Add(obj);
                // The new tree joins the grid at once, so later tries in this stroke keep their
                // distance from it.
                scatterGrid.Add(p);
                SpawnView(obj);
                dirty = true;
            }
        }

        void EraseObjects(Predicate<MapObject> which)
        {
            // Matches are collected first and removed afterwards, so map.objects isn't changed
            // while FindAll walks it; the circle is brushSize around the cursor on x,z.
            float r2 = brushSize * brushSize;
            var doomed = map.objects.FindAll(o => o != null
                && (o.x - cursor.x) * (o.x - cursor.x) + (o.z - cursor.z) * (o.z - cursor.z) <= r2
                && which(o));
            foreach (var o in doomed)
                RemoveObject(o);
            if (doomed.Count > 0) dirty = true;
        }

        MapObject Nearest(Predicate<MapObject> which, float maxDist)
        {
            // Returns the matching object closest to the cursor on x,z, or null when none lies
            // strictly within maxDist; on equal distance the earlier one wins.
            MapObject best = null;
            float bestD = maxDist * maxDist;
            foreach (var o in map.objects)
            {
                if (o == null || !which(o)) continue;
                float d = (o.x - cursor.x) * (o.x - cursor.x) + (o.z - cursor.z) * (o.z - cursor.z);
                if (d < bestD) { bestD = d; best = o; }
            }
            return best;
        }

        void ClickProp(bool shift)
        {
            // Shift removes the nearest non-well object within 4 m.
            if (shift)
            {
                var victim = Nearest(x => x.kind != "manaWell", 4f);
                if (victim != null)
                {
                    RemoveObject(victim);
                    dirty = true;
                    // Shows the catalog name when the kind is known, otherwise its id.
                    Say($"Removed a {(MapCatalog.GetKind(victim.kind)?.name ?? victim.kind).ToLower()}.");
                }
                return;
            }

            var kind = MapCatalog.GetKind(propKind);
            // A prop id missing from the catalog places nothing.
            if (kind == null) return;
            var o = new MapObject
            {
                kind = kind.id,
                x = cursor.x,
                z = cursor.z,
                rot = propRandom ? UnityEngine.Random.Range(0f, 360f) : propRotation,
                scale = propRandom ? propScale * UnityEngine.Random.Range(0.85f, 1.15f) : propScale,
                variant = UnityEngine.Random.Range(0, 4),
            };
            map.objects.Add(o);
            SpawnView(o);
            dirty = true;
        }

        void ClickWell(bool shift)
        {
            // The radius depends on the action: 5 m to find a well to remove, 7 m as the least
            // spacing allowed between wells.
            Predicate<MapObject> isWell = o => o.kind == "manaWell";
            var nearest = Nearest(isWell, shift ? 5f : 7f);

            if (shift)
            {
                if (nearest != null)
                {
                    RemoveObject(nearest);
                    dirty = true;
                    Say("Removed a Mana Well.");
                }
                return;
            }

            if (nearest != null)
            {
                Say("Too close to another Mana Well (keep 7 m apart).", warn: true);
                return;
            }
            if (MapGround.InWater(cursor))
            {
                Say("Mana Wells can't go in water.", warn: true);
                return;
            }

            // The ground is levelled before the well is added, so SpawnView snaps it onto the
            // flattened pad.
            FlattenAround(cursor, 2.2f);

            var w = new MapObject { kind = "manaWell", x = cursor.x, z = cursor.z };
            map.objects.Add(w);
            SpawnView(w);
            dirty = true;
            Say("Mana Well placed. Shift + click removes one.");
        }

        /// <summary>Levels the ground to this point's height so the crystal
        /// doesn't float.</summary>
        void FlattenAround(Vector3 c, float radius)
        {
            int res = map.heightRes;
            float cpmX = (float)(res - 1) / map.Width;
            float cpmZ = (float)(res - 1) / map.Length;
            float cx = (c.x + map.HalfSize) * cpmX;
            float cz = (c.z + map.HalfLength) * cpmZ;
            // The levelled area reaches 1.6 × radius; with hardness 0.6 the inner 60% of that is
            // fully flattened and the rest blends out. E.g. radius 2.2 reaches about 3.5 m and
            // fully flattens about 2.1 m.
            float rx = radius * cpmX * 1.6f;
            float rz = radius * cpmZ * 1.6f;
            // Same conversion as BeginStroke: MapGround's height plus groundLevel, divided by
            // maxHeight, gives the 0..1 scale of the heights array.
            float target = (MapGround.HeightAt(c) + map.groundLevel) / map.maxHeight;

            int x0 = Mathf.Clamp(Mathf.FloorToInt(cx - rx), 0, res - 1), x1 = Mathf.Clamp(Mathf.CeilToInt(cx + rx), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt(cz - rz), 0, res - 1), z1 = Mathf.Clamp(Mathf.CeilToInt(cz + rz), 0, res - 1);

            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    float d = Mathf.Sqrt(((x - cx) * (x - cx)) / (rx * rx) + ((z - cz) * (z - cz)) / (rz * rz));
                    map.heights[z, x] = Mathf.Lerp(map.heights[z, x], target, Falloff(d, 0.6f));
                }

            var tile = new float[z1 - z0 + 1, x1 - x0 + 1];
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    tile[z - z0, x - x0] = map.heights[z, x];
            // Uploaded with SetHeights at once, since a click has no EndStroke to sync a delayed
            // upload.
            terrain.terrainData.SetHeights(x0, z0, tile);
            // Views within twice the radius are re-snapped, and the water depth follows when water
            // is on.
            SnapViews(c, radius * 2f);
            if (map.water) water.UpdateDepth(map);
        }

        void ClickStart(bool remove = false)
        {
            if (remove)
            {
                // Removes every start entry for the chosen player; RebuildStarts then hides its
                // marker.
                int removed = map.starts.RemoveAll(o => o != null && o.faction == startFaction);
                RebuildStarts();
                if (removed > 0) dirty = true;
                Say(removed > 0
                    ? $"Removed the start of player {startFaction + 1}. The map is now for {map.PlayerCount} player(s)."
                    : $"Player {startFaction + 1} has no start to remove.");
                return;
            }

            // Reuses the player's start when there is one, so each click moves it rather than
            // adding a second.
            var s = map.StartOf(startFaction);
            if (s == null)
            {
                s = new MapStart { faction = startFaction };
                map.starts.Add(s);
            }
            s.x = cursor.x;
            s.z = cursor.z;
            // Faces the map centre: rot is atan2(x, z) of the vector to the origin, e.g. a start
            // at (50, 0) gets −90°. Within 1 m of the centre there's no clear direction, so even
            // slots face 0° and odd ones 180°.
            Vector2 towardsMiddle = -new Vector2(s.x, s.z);
            s.rot = towardsMiddle.sqrMagnitude > 1f
                ? Mathf.Atan2(towardsMiddle.x, towardsMiddle.y) * Mathf.Rad2Deg
                : (startFaction % 2 == 0 ? 0f : 180f);
            RebuildStarts();
            dirty = true;
            Say($"Player {startFaction + 1} starts here (facing the middle of the map). The map is for {map.PlayerCount} player(s).");
        }

        void ClickWater()
        {
            map.water = true;
            // 0.1 m steps make many clicks land on the same level
            map.waterLevel = Mathf.Round((cursor.y + 0.6f) * 10f) / 10f;
            ApplyWater();
            Say($"Water level set to {map.waterLevel:0.0} m (just above where you clicked).");
        }

        public void ApplyWater()
        {
            // Pushes the map's water settings to MapGround and the surface; callers push their own
            // undo entry first.
            MapGround.Set(terrain, map.water, map.waterLevel);
            water.Refresh(map);
            dirty = true;
        }

        // ----------------------------------------------------- undo / redo

        class Snapshot
        {
            /// <summary>
            /// Holds copies of only the parts an edit can change; a null field means that part
            /// wasn't recorded. Water settings are always recorded.
            /// </summary>
            public float[,] heights;
            public float[,,] splat;
            public string[] layers;
            public List<MapObject> objects;
            public List<MapStart> starts;
            public bool water;
            public float waterLevel;
        }

        void PushUndo(bool heights = false, bool splat = false, bool objects = false, bool water = false)
        {
            // Called before an edit. Objects and starts are cloned one by one, so later edits to
            // the live objects don't reach the snapshot; a new entry clears redo, and past 30
            // entries the oldest is dropped.
            var s = new Snapshot();
            if (heights) s.heights = (float[,])map.heights.Clone();
            if (splat) { s.splat = (float[,,])map.splat.Clone(); s.layers = (string[])map.layers.Clone(); }
            if (objects)
            {
                s.objects = map.objects.ConvertAll(o => o?.Clone());
                s.starts = map.starts.ConvertAll(o => o?.Clone());
            }
            s.water = map.water;
            s.waterLevel = map.waterLevel;

            undo.Add(s);
            if (undo.Count > MaxUndo) undo.RemoveAt(0);
            redo.Clear();
        }

        Snapshot Capture(Snapshot like)
        {
            // Records the current state in the same parts as like, so putting it on the other
            // stack reverses exactly what Restore is about to change.
            var s = new Snapshot { water = map.water, waterLevel = map.waterLevel };
            if (like.heights != null) s.heights = (float[,])map.heights.Clone();
            if (like.splat != null) { s.splat = (float[,,])map.splat.Clone(); s.layers = (string[])map.layers.Clone(); }
            if (like.objects != null)
            {
                s.objects = map.objects.ConvertAll(o => o?.Clone());
                s.starts = map.starts.ConvertAll(o => o?.Clone());
            }
            return s;
        }

        void Restore(Snapshot s)
        {
            // Takes over the snapshot's arrays and lists directly; the snapshot has already been
            // removed from its stack.
            if (s.heights != null)
            {
                map.heights = s.heights;
                terrain.terrainData.SetHeights(0, 0, map.heights);
            }
            if (s.splat != null)
            {
                map.splat = s.splat;
                map.layers = s.layers;
                ApplyAllTextures();
            }
            if (s.objects != null)
            {
                map.objects = s.objects;
                map.starts = s.starts;
                RebuildObjects();
            }
            else if (s.heights != null)
            {
                // Objects stayed as they are; their bases need putting back on
                // the restored ground.
                SnapViews(Vector3.zero, map.Span * 2f);
            }
            // Water settings are restored every time, since every snapshot holds them.
            map.water = s.water;
            map.waterLevel = s.waterLevel;
            MapGround.Set(terrain, map.water, map.waterLevel);
            water.Refresh(map);
            if (s.heights != null)
                MapBuilder.UpdateSkirt(skirt, map);
            // Markers re-snap even when only heights changed, since the ground under them moved.
            RebuildStarts();
            dirty = true;
        }

        public void Undo()
        {
            // Pops the newest entry, pushes a capture of the current state onto redo, then
            // restores; Redo mirrors this in the other direction.
            if (undo.Count == 0) { Say("Nothing to undo."); return; }
            var s = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            redo.Add(Capture(s));
            Restore(s);
            Say("Undone.");
        }

        public void Redo()
        {
            if (redo.Count == 0) { Say("Nothing to redo."); return; }
            var s = redo[redo.Count - 1];
            redo.RemoveAt(redo.Count - 1);
            undo.Add(Capture(s));
            Restore(s);
            Say("Redone.");
        }

        // ------------------------------------------------------- brush line

        void MakeBrushLine()
        {
            var go = new GameObject("Brush");
            brushLine = go.AddComponent<LineRenderer>();
            // 65 points, the last at the same angle as the first, so the circle closes; loop adds
            // a closing segment too.
            brushLine.positionCount = 65;
            brushLine.loop = true;
            brushLine.useWorldSpace = true;
            brushLine.numCapVertices = 2;
            brushLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            brushLine.receiveShadows = false;
            var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            brushLine.sharedMaterial = new Material(shader);
        }

        void UpdateBrushLine()
        {
            if (!cursorValid || dialog != Dialog.None)
            {
                brushLine.enabled = false;
                return;
            }
            brushLine.enabled = true;

            // Click tools draw a small fixed ring: 1.1 m for wells, 3 m for starts, 1.2 m for the
            // others.
            float size = UsesBrush ? brushSize
                       : tool == Tool.Wells ? 1.1f
                       : tool == Tool.Starts ? 3f
                       : 1.2f;
            Color color = IsHeightTool(tool) ? new Color(1f, 0.85f, 0.3f)
                        : tool == Tool.Paint ? new Color(0.5f, 1f, 0.5f)
                        : tool == Tool.Erase ? new Color(1f, 0.35f, 0.3f)
                        : tool == Tool.Water ? new Color(0.4f, 0.8f, 1f)
                        : Color.white;
            // Sets both the material's main colour and _BaseColor, which the URP unlit shader
            // reads.
            brushLine.sharedMaterial.color = color;
            if (brushLine.sharedMaterial.HasProperty("_BaseColor"))
                brushLine.sharedMaterial.SetColor("_BaseColor", color);

            // The line width follows the zoom so the circle stays visible.
            float width = Mathf.Clamp(cameraRig.distance * 0.004f, 0.06f, 0.8f);
            brushLine.startWidth = brushLine.endWidth = width;

            int n = 65;
            for (int i = 0; i < n; i++)
            {
                // Each point sits 0.25 m above the ground under it, so the ring follows slopes
                // instead of cutting through them.
                float a = i / (float)(n - 1) * Mathf.PI * 2f;
                var cpos = cursor + new Vector3(Mathf.Cos(a) * size, 0f, Mathf.Sin(a) * size);
                cpos.y = MapGround.HeightAt(cpos) + 0.25f;
                brushLine.SetPosition(i, cpos);
            }
        }

        // ------------------------------------------------------- settings

        [Serializable]
        class Settings { public string mapsFolder; public float uiScale; }

        /// <summary>
        /// Shared by LoadSettings and SaveSettings, in the app's persistent data folder.
        /// </summary>
        static string SettingsPath => Path.Combine(Application.persistentDataPath, "settings.json");

        void LoadSettings()
        {
            // A missing or unreadable settings file leaves the defaults chosen below.
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var s = JsonUtility.FromJson<Settings>(File.ReadAllText(SettingsPath));
                    if (s != null && !string.IsNullOrEmpty(s.mapsFolder)) mapsFolder = s.mapsFolder;
                    if (s != null && s.uiScale > 0.5f) uiScale = s.uiScale;
                }
            }
            catch { }
            if (string.IsNullOrEmpty(mapsFolder))
                mapsFolder = DefaultMapsFolder();
            // Without a settings file, or with a scale of 0.5 or less, the scale comes from the
            // screen's DPI.
            if (uiScale <= 0.5f || !File.Exists(SettingsPath))
                uiScale = DefaultUiScale();
        }

        void SaveSettings()
        {
            // Write errors are swallowed; the setting just isn't remembered.
            try { File.WriteAllText(SettingsPath, JsonUtility.ToJson(new Settings { mapsFolder = mapsFolder, uiScale = uiScale })); }
            catch { }
        }

        /// <summary>Maps go where the game looks for them, so a finished map is
        /// playable with no export step. In the editor that's StreamingAssets/Maps;
        /// in a build it is the game project's StreamingAssets/Maps beside the
        /// build when found, falling back to persistent data.</summary>
        static string DefaultMapsFolder()
        {
            if (Application.isEditor)
                return Path.Combine(Application.streamingAssetsPath, "Maps");

            // Application.dataPath is the build's data folder, so its parent is the folder holding
            // the build.
            string buildRoot = Path.GetDirectoryName(Application.dataPath);
            foreach (var candidate in new[]
            {
                Path.Combine(buildRoot, "..", "TAK Successor", "Assets", "StreamingAssets", "Maps"),
                Path.Combine(buildRoot, "..", "..", "TAK Successor", "Assets", "StreamingAssets", "Maps"),
            })
            {
                string full = Path.GetFullPath(candidate);
                // A candidate counts when the folder two levels above Maps, the game project's
                // Assets, exists; Maps itself is then created if missing.
                string gameData = Path.GetFullPath(Path.Combine(full, "..", ".."));
                if (Directory.Exists(gameData))
                {
                    Directory.CreateDirectory(full);
                    return full;
                }
            }
            return Path.Combine(Application.persistentDataPath, "Maps");
        }

        // --------------------------------------------------- quit protection

        bool WantsToQuit()
        {
            // Returning false cancels the quit and shows the prompt; the prompt sets quitConfirmed
            // and quits again, which this then lets through.
            if (!dirty || quitConfirmed) return true;
            OpenDialog(Dialog.ConfirmQuit);
            return false;
        }

        // ============================================================= GUI

        float UW => Screen.width / uiScale;    // logical width
        float UH => Screen.height / uiScale;

        static float DefaultUiScale()
        {
            // Rounded to quarter steps of 96 dpi and held in 1..2: 144 dpi gives 1.5, 120 dpi
            // gives 1.25, and an unknown DPI (0) gives 1.
            if (Screen.dpi <= 0f) return 1f;
            return Mathf.Clamp(Mathf.Round(Screen.dpi / 96f * 4f) / 4f, 1f, 2f);
        }

        bool PointerOverUI(Vector2 g)
        {
            g /= uiScale;   // rects are in logical pixels
            // An open dialog counts as covering the whole screen, so no stroke starts behind it.
            if (dialog != Dialog.None) return true;
            return topRect.Contains(g) || panelRect.Contains(g) || statusRect.Contains(g);
        }

        void OpenDialog(Dialog d)
        {
            // Drops text-field focus so the new dialog doesn't open with a field from elsewhere
            // focused.
            GUIUtility.keyboardControl = 0;
            // New and Open would replace an edited map, so they go through ConfirmDiscard first,
            // which runs ShowDialog afterwards.
            if (d == Dialog.New || d == Dialog.Open)
            {
                if (dirty)
                {
                    afterDiscard = () => ShowDialog(d);
                    dialog = Dialog.ConfirmDiscard;
                    return;
                }
            }
            ShowDialog(d);
        }

        void ShowDialog(Dialog d)
        {
            dialog = d;
            // The folder field starts from mapsFolder, and the list is reread each time Open is
            // shown.
            if (d == Dialog.Open)
            {
                folderEdit = mapsFolder;
                RefreshFileList();
            }
            if (d == Dialog.SaveAs)
                saveName = map.name;
            if (d == Dialog.New)
                newName = "New Map";
        }

        void RefreshFileList()
        {
            // Thumbnails are runtime textures and are destroyed before the list is rebuilt, so
            // repeated refreshes don't pile them up.
            foreach (var i in fileInfo.Values)
                if (i.thumb != null) Destroy(i.thumb);
            fileInfo.Clear();

            files = MapLibrary.List(mapsFolder);
            foreach (var f in files)
            {
                try
                {
                    // Only headers are read here; a file that throws stays in the list with null
                    // entries and shows as unreadable.
                    var m = MapData.LoadHeader(f);
                    fileInfo[f] = (m, m?.PreviewTexture());
                }
                catch { fileInfo[f] = (null, null); }
            }
        }

        Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            // DontSave keeps these runtime textures out of anything saved with the scene.
            t.hideFlags = HideFlags.DontSave;
            return t;
        }

        void EnsureSkin()
        {
            // Built on the first OnGUI pass, because GUI.skin can only be used inside OnGUI.
            if (sPanel != null) return;

            var dark = Solid(new Color(0.11f, 0.12f, 0.14f, 0.97f));
            var bar = Solid(new Color(0.07f, 0.08f, 0.1f, 1f));
            var button = Solid(new Color(0.22f, 0.24f, 0.28f));
            var buttonHover = Solid(new Color(0.3f, 0.33f, 0.38f));
            var buttonDown = Solid(new Color(0.16f, 0.17f, 0.2f));
            var accent = Solid(new Color(0.78f, 0.58f, 0.18f));
            var accentHover = Solid(new Color(0.86f, 0.66f, 0.24f));
            var field = Solid(new Color(0.05f, 0.05f, 0.06f));

            sPanel = new GUIStyle { normal = { background = dark }, padding = new RectOffset(12, 12, 10, 10) };
            sTop = new GUIStyle { normal = { background = bar } };
            sStatus = new GUIStyle(GUI.skin.label)
            {
                normal = { background = bar, textColor = new Color(0.8f, 0.83f, 0.88f) },
                fontSize = 12,
                padding = new RectOffset(10, 10, 5, 4),
            };
            sWarn = new GUIStyle(sStatus) { normal = { background = bar, textColor = new Color(1f, 0.78f, 0.35f) } };

            sHeader = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.95f, 0.75f, 0.35f) },
                margin = new RectOffset(0, 0, 10, 4),
            };
            sLabel = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                wordWrap = true,
                normal = { textColor = new Color(0.9f, 0.92f, 0.95f) },
            };
            sSmall = new GUIStyle(sLabel) { fontSize = 11, normal = { textColor = new Color(0.68f, 0.72f, 0.78f) } };

            sButton = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(8, 8, 5, 5),
                normal = { background = button, textColor = Color.white },
                hover = { background = buttonHover, textColor = Color.white },
                active = { background = buttonDown, textColor = Color.white },
                border = new RectOffset(0, 0, 0, 0),
            };
            sTool = new GUIStyle(sButton) { fontSize = 12, wordWrap = true, fixedHeight = 40f };
            sToolOn = new GUIStyle(sTool)
            {
                fontStyle = FontStyle.Bold,
                normal = { background = accent, textColor = Color.black },
                hover = { background = accentHover, textColor = Color.black },
            };

            sDialog = new GUIStyle { normal = { background = Solid(new Color(0.12f, 0.13f, 0.16f, 0.99f)) }, padding = new RectOffset(20, 20, 16, 16) };
            sTitle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.82f, 0.4f) } };
            sField = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 14,
                padding = new RectOffset(6, 6, 5, 5),
                normal = { background = field, textColor = Color.white },
                focused = { background = field, textColor = Color.white },
            };
            sArea = new GUIStyle(sField) { wordWrap = true };
            sSwatchName = new GUIStyle(sSmall) { alignment = TextAnchor.UpperCenter, fontSize = 10, wordWrap = true };
        }

        Texture2D Swatch(string id)
        {
            if (!swatches.TryGetValue(id, out var t))
            {
                // Looked up under Resources/MapTextures by layer id; a missing texture is cached
                // as null too.
                t = Resources.Load<Texture2D>("MapTextures/" + id);
                swatches[id] = t;
            }
            return t;
        }

        void OnGUI()
        {
            if (map == null) return;
            EnsureSkin();
            // Scales every IMGUI draw by uiScale, so the rects below are in logical pixels; e.g.
            // UW is 1280 on a 1920-pixel screen at 1.5.
            GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));

            topRect = new Rect(0f, 0f, UW, TopH);
            panelRect = new Rect(0f, TopH, PanelW, UH - TopH - StatusH);
            statusRect = new Rect(0f, UH - StatusH, UW, StatusH);

            // With a dialog open, the bar, panel and status line are drawn but disabled; the
            // dialog is then drawn enabled on top.
            GUI.enabled = dialog == Dialog.None;

            DrawTop();
            DrawPanel();
            DrawStatus();

            GUI.enabled = true;
            if (dialog != Dialog.None)
                DrawDialog();
        }

        void DrawTop()
        {
            GUI.Box(topRect, GUIContent.none, sTop);
            GUILayout.BeginArea(new Rect(8f, 5f, UW - 16f, TopH - 8f));
            GUILayout.BeginHorizontal();

            if (GUILayout.Button("New", sButton, GUILayout.Width(60f))) OpenDialog(Dialog.New);
            if (GUILayout.Button("Open", sButton, GUILayout.Width(64f))) OpenDialog(Dialog.Open);
            if (GUILayout.Button("Save", sButton, GUILayout.Width(60f))) QuickSave();
            if (GUILayout.Button("Save As", sButton, GUILayout.Width(78f))) OpenDialog(Dialog.SaveAs);

            GUILayout.Space(14f);
            if (GUILayout.Button("Map Info", sButton, GUILayout.Width(84f)))
                OpenDialog(Dialog.MapInfo);

            GUILayout.Space(14f);
            // Undo and Redo grey out when their stacks are empty; enabled is then restored for the
            // rest of the bar.
            GUI.enabled = dialog == Dialog.None && undo.Count > 0;
            if (GUILayout.Button("Undo", sButton, GUILayout.Width(62f))) Undo();
            GUI.enabled = dialog == Dialog.None && redo.Count > 0;
            if (GUILayout.Button("Redo", sButton, GUILayout.Width(62f))) Redo();
            GUI.enabled = dialog == Dialog.None;

            GUILayout.Space(14f);
            if (GUILayout.Button("Help", sButton, GUILayout.Width(60f)))
                OpenDialog(Dialog.Help);

            // A touch screen or a high-DPI laptop wants bigger editor text than a
            // desktop monitor; the choice is remembered.
            GUILayout.Space(14f);
            if (GUILayout.Button("A-", sButton, GUILayout.Width(36f)))
            {
                // Steps of 0.125 within 0.75..2.5, saved right away.
                uiScale = Mathf.Max(0.75f, uiScale - 0.125f);
                SaveSettings();
            }
            if (GUILayout.Button("A+", sButton, GUILayout.Width(36f)))
            {
                uiScale = Mathf.Min(2.5f, uiScale + 0.125f);
                SaveSettings();
            }

            GUILayout.FlexibleSpace();
            string file = string.IsNullOrEmpty(filePath) ? "not saved yet" : Path.GetFileName(filePath);
            // Rich text: the name in bold, '*' when there are unsaved changes, then size and file
            // name in grey.
            GUILayout.Label($"<b>{map.name}</b>" + (dirty ? " *" : "")
                            + $"   <color=#9aa3ad>{map.SizeText} m  -  {file}</color>",
                            new GUIStyle(sLabel) { richText = true, alignment = TextAnchor.MiddleRight, fontSize = 14 },
                            GUILayout.Height(28f));

            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Three buttons per row in the panel width less 48 px of padding: (292 − 48) / 3 ≈ 81.3.
        /// </summary>
        const float ToolW = (PanelW - 48f) / 3f;

        /// <summary>Tools laid out three to a row.</summary>
        void ToolGrid(params (Tool tool, string label)[] items)
        {
            const int columns = 3;
            for (int i = 0; i < items.Length; i += columns)
            {
                GUILayout.BeginHorizontal();
                for (int c = i; c < i + columns; c++)
                {
                    // A short last row is padded with empty space so its buttons keep the column
                    // positions.
                    if (c >= items.Length) { GUILayout.Space(ToolW); continue; }
                    var (t, label) = items[c];
                    if (GUILayout.Button(label, tool == t ? sToolOn : sTool,
                                         GUILayout.Width(ToolW)))
                    {
                        tool = t;
                        // Clears text focus so hotkeys work again after picking a tool.
                        GUIUtility.keyboardControl = 0;
                    }
                }
                GUILayout.EndHorizontal();
            }
        }

        float Slider(string label, float v, float min, float max, string fmt)
        {
            // Returns the slider's value for the caller to assign back; fmt formats the shown
            // number, e.g. '{0:0} m'.
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, sLabel, GUILayout.Width(88f));
            v = GUILayout.HorizontalSlider(v, min, max, GUILayout.ExpandWidth(true));
            GUILayout.Label(string.Format(fmt, v), sSmall, GUILayout.Width(48f));
            GUILayout.EndHorizontal();
            GUILayout.Space(2f);
            return v;
        }

        void Hint(string text)
        {
            GUILayout.Label(text, sSmall);
        }

        void DrawPanel()
        {
            GUI.Box(panelRect, GUIContent.none, sPanel);
            GUILayout.BeginArea(new Rect(panelRect.x + 12f, panelRect.y + 8f,
                                         panelRect.width - 20f, panelRect.height - 12f));
            // The panel scrolls vertically when its content is taller than the window.
            panelScroll = GUILayout.BeginScrollView(panelScroll, false, false,
                                                    GUIStyle.none, GUI.skin.verticalScrollbar);

            GUILayout.Label("SCULPT", sHeader);
            ToolGrid((Tool.Raise, "Raise  1"), (Tool.Lower, "Lower  2"), (Tool.Smooth, "Smooth  3"),
                     (Tool.Flatten, "Flatten  4"), (Tool.Plateau, "Cliff / Step  5"), (Tool.Roughen, "Roughen"));

            GUILayout.Label("PAINT", sHeader);
            ToolGrid((Tool.Paint, "Textures  6"));

            GUILayout.Label("PLACE", sHeader);
            ToolGrid((Tool.Trees, "Trees  7"), (Tool.Props, "Rocks / Props  8"),
                     (Tool.Wells, "Mana Wells  9"), (Tool.Starts, "Start Positions"),
                     (Tool.Water, "Water"), (Tool.Erase, "Erase  0"));

            if (UsesBrush)
            {
                GUILayout.Label("BRUSH   ( [ and ] change the size )", sHeader);
                brushSize = Slider("Size", brushSize, 1f, 60f, "{0:0} m");
                brushStrength = Slider("Strength", brushStrength, 0.05f, 1f, "{0:0.00}");
                // Trees and Erase don't use hardness, so its slider is hidden for them.
                if (tool != Tool.Trees && tool != Tool.Erase)
                    brushHardness = Slider("Hard edge", brushHardness, 0f, 0.95f, "{0:0.00}");
            }

            // Heading and options for the current tool, below the shared brush sliders.
            GUILayout.Label(ToolTitle(tool).ToUpper(), sHeader);
            ToolOptions();

            GUILayout.Label("WHOLE MAP", sHeader);
            if (GUILayout.Button("Auto-paint textures from the shape", sButton))
                AutoPaintAll();
            if (GUILayout.Button("Scatter forests, rocks and Mana Wells", sButton))
                DecorateAll();
            Hint("Scattering replaces every tree, rock and Mana Well on the map. Undo brings them back.");

            GUILayout.Space(10f);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        static string ToolTitle(Tool t)
        {
            // Anything not listed, i.e. Erase, falls to the default.
            return t switch
            {
                Tool.Raise => "Raise",
                Tool.Lower => "Lower",
                Tool.Smooth => "Smooth",
                Tool.Flatten => "Flatten",
                Tool.Plateau => "Cliff / Step",
                Tool.Roughen => "Roughen",
                Tool.Paint => "Textures",
                Tool.Trees => "Trees",
                Tool.Props => "Rocks and props",
                Tool.Wells => "Mana Wells",
                Tool.Starts => "Start positions",
                Tool.Water => "Water",
                _ => "Erase",
            };
        }

        void ToolOptions()
        {
            switch (tool)
            {
                case Tool.Raise:
                    Hint("Hold the left button to build up hills and mountains. Shift lowers instead.");
                    break;
                case Tool.Lower:
                    Hint("Dig valleys, riverbeds and lake beds. Shift raises instead. Below the water level they fill with water (turn water on in the Water tool).");
                    break;
                case Tool.Smooth:
                    Hint("Softens bumps and sharp edges.");
                    break;
                case Tool.Flatten:
                    Hint("Levels the ground to the height where you start the stroke - good for building spots and roads.");
                    break;
                case Tool.Plateau:
                    plateauStep = Slider("Step height", plateauStep, 1f, 15f, "{0:0} m");
                    Hint("Pushes the ground to a step above where you start, with steep sides: plateaus and cliffs. Shift steps down instead (pits, cliff drops). Slopes steeper than about 45 degrees can't be walked.");
                    break;
                case Tool.Roughen:
                    Hint("Adds rough, broken ground.");
                    break;

                case Tool.Paint:
                    PaintOptions();
                    break;

                case Tool.Trees:
                    TreeOptions();
                    break;

                case Tool.Props:
                    PropOptions();
                    break;

                case Tool.Wells:
                {
                    // Counted afresh on every GUI pass.
                    int wells = 0;
                    foreach (var o in map.objects)
                        if (o != null && o.kind == "manaWell") wells++;
                    GUILayout.Label($"{wells} Mana Well(s) on the map.", sLabel);
                    Hint("Click to place one (the ground under it is levelled). Shift + click removes the nearest. Mana Crystals can only be built on these - give each side a couple near its start.");
                    break;
                }

                case Tool.Starts:
                {
                    // Two rows of four buttons cover the eight player slots; each is tinted toward
                    // that player's palette colour and shows 'set' when a start exists.
                    for (int row = 0; row < 2; row++)
                    {
                        GUILayout.BeginHorizontal();
                        for (int col = 0; col < 4; col++)
                        {
                            int f = row * 4 + col;
                            GUI.color = Color.Lerp(Color.white, RTS.Players.Palette[f].Item2, 0.55f);
                            if (GUILayout.Button($"Player {f + 1}" + (map.StartOf(f) != null ? "\nset" : "\n-"),
                                                 startFaction == f ? sToolOn : sTool))
                                startFaction = f;
                            // Reset after each button so the tint doesn't reach later controls.
                            GUI.color = Color.white;
                        }
                        GUILayout.EndHorizontal();
                    }
                    GUILayout.Label($"This map is for {map.PlayerCount} player(s)" +
                                    (map.PlayerCount > 0 ? $" (starts: {map.StartList()})" : "") + ".", sLabel);
                    Hint("Pick a player, then click where that player starts. Its Monarch stands there facing the middle of the map; a quick-test army forms up in front of him. Shift + click removes the chosen player's start. Each start is one player slot in the game (2-8 players); the flag colours are the default player colours.");
                    break;
                }

                case Tool.Water:
                {
                    // Each toggle of water pushes its own undo entry before applying.
                    bool on = GUILayout.Toggle(map.water, "  Water on this map", GUI.skin.toggle);
                    if (on != map.water)
                    {
                        PushUndo(water: true);
                        map.water = on;
                        ApplyWater();
                    }
                    // The level slider is disabled while water is off; enabled is restored after
                    // it.
                    GUI.enabled = map.water && dialog == Dialog.None;
                    float level = Slider("Level", map.waterLevel, -14f, 10f, "{0:0.0} m");
                    if (Mathf.Abs(level - map.waterLevel) > 0.001f)
                    {
                        // One undo entry per drag: the first change pushes it, and the flag blocks
                        // more until the mouse is released.
                        if (!waterSliderUndo)
                        {
                            PushUndo(water: true);
                            waterSliderUndo = true;
                        }
                        // Rounded to 0.1 m, like a click with the Water tool.
                        map.waterLevel = Mathf.Round(level * 10f) / 10f;
                        ApplyWater();
                    }
                    if (Event.current.type == EventType.MouseUp) waterSliderUndo = false;
                    GUI.enabled = dialog == Dialog.None;
                    Hint("Click the terrain to put the water level just above that spot. 0 m = normal ground. Water up to 0.6 m deep can be waded through (fords); deeper water can't be crossed.");
                    break;
                }

                case Tool.Erase:
                    Hint("Removes trees, rocks and Mana Wells under the brush.");
                    break;
            }
        }

        void PaintOptions()
        {
            const int perRow = 4;
            // Four swatches per row, each 64 px wide holding a 60 px image.
            float cell = 256f / perRow;
            int index = 0;
            foreach (var layer in MapCatalog.Layers)
            {
                if (index % perRow == 0) GUILayout.BeginHorizontal();

                bool used = map.LayerIndex(layer.id) >= 0;
                bool chosen = paintLayer == layer.id;
                GUILayout.BeginVertical(GUILayout.Width(cell));

                var rect = GUILayoutUtility.GetRect(cell - 4f, cell - 4f, GUILayout.Width(cell - 4f), GUILayout.Height(cell - 4f));
                // The chosen swatch gets a 3 px accent border drawn behind it.
                if (chosen)
                    GUI.DrawTexture(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f),
                                    sToolOn.normal.background);
                var tex = Swatch(layer.id);
                if (tex != null)
                    GUI.DrawTexture(rect, tex, ScaleMode.ScaleAndCrop);
                // A dot marks layers already in this map's layer list.
                if (used)
                    GUI.Label(new Rect(rect.x + 2f, rect.y + 1f, 20f, 16f), "<b>•</b>",
                              new GUIStyle(sSmall) { richText = true, normal = { textColor = Color.white } });
                // An invisible button over the swatch makes the whole image clickable.
                if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
                    paintLayer = layer.id;
                GUILayout.Label(layer.name, sSwatchName, GUILayout.Width(cell - 4f));

                GUILayout.EndVertical();

                index++;
                // A row closes after every fourth swatch or after the last one, pairing with the
                // BeginHorizontal above.
                if (index % perRow == 0 || index == MapCatalog.Layers.Length) GUILayout.EndHorizontal();
            }
            GUILayout.Label($"Textures used on this map: {map.layers.Length} of {8} (marked •)", sSmall);
            if (GUILayout.Button("Remove unused textures", sButton))
                RemoveUnusedTextures();
            Hint("Shift paints the map's first texture back (an eraser).");
        }

        void TreeOptions()
        {
            foreach (var kind in MapCatalog.Kinds)
            {
                // Only tree and bush kinds are offered; ticking adds the id to treeKinds and
                // unticking removes it.
                if (kind.category != MapCatalog.Category.Tree && kind.category != MapCatalog.Category.Bush)
                    continue;
                bool on = treeKinds.Contains(kind.id);
                bool now = GUILayout.Toggle(on, "  " + kind.name, GUI.skin.toggle);
                if (now && !on) treeKinds.Add(kind.id);
                if (!now && on) treeKinds.Remove(kind.id);
            }
            treeDensity = Slider("Density", treeDensity, 0.05f, 1f, "{0:0.00}");
            Hint("Paint forests with the chosen kinds, mixed. Shift removes trees and bushes under the brush. Trees block movement at their trunks, so thick forests are hard to get through.");
        }

        void PropOptions()
        {
            foreach (var kind in MapCatalog.Kinds)
            {
                // Every catalog kind is offered as a prop, trees included.
                if (GUILayout.Button(kind.name, propKind == kind.id ? sToolOn : sButton, GUILayout.Height(StatusH)))
                    propKind = kind.id;
            }
            propScale = Slider("Size", propScale, 0.4f, 3f, "{0:0.0}x");
            propRandom = GUILayout.Toggle(propRandom, "  Random turn and size variation", GUI.skin.toggle);
            // The Turn slider appears only when random variation is off, since random mode picks
            // the turn itself.
            if (!propRandom)
                propRotation = Slider("Turn", propRotation, 0f, 360f, "{0:0}°");
            Hint("Click to place one. Shift + click removes the nearest object. Rocks and cliff rocks block movement.");
        }

        void DrawStatus()
        {
            // Cursor coordinates, height and slope, plus the water depth when the cursor is under
            // water.
            string coords = cursorValid ? $"x {cursor.x:0.0}  z {cursor.z:0.0}   height {cursor.y:0.0} m   slope {MapGenerator.SlopeAt(map, cursor.x, cursor.z):0}°{(MapGround.InWater(cursor) ? $"   water {map.waterLevel - cursor.y:0.0} m deep" : "")}" : "";

            // Trees and bushes count as trees and every other known kind as rocks; objects whose
            // kind isn't in the catalog aren't counted.
            int trees = 0, rocks = 0;
            foreach (var o in map.objects)
            {
                var kind = o == null ? null : MapCatalog.GetKind(o.kind);
                if (kind == null) continue;
                if (kind.category == MapCatalog.Category.Tree || kind.category == MapCatalog.Category.Bush) trees++;
                else rocks++;
            }

            // A message shows for 10 seconds after Say; the warning colour needs both a live
            // message and the warn flag.
            bool warn = Time.unscaledTime - messageTime < 10f && !string.IsNullOrEmpty(message);
            GUI.Label(statusRect,
                      $"{coords}      {trees} trees, {rocks} rocks      {(warn ? message : "")}",
                      warn && messageWarn ? sWarn : sStatus);
        }

        void DrawDialog()
        {
            // A 55% black veil over the whole screen behind the dialog.
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(0f, 0f, UW, UH), Texture2D.whiteTexture);
            GUI.color = Color.white;

            float w = dialog == Dialog.Open ? 640f : dialog == Dialog.Help ? 620f : 520f;
            float h = dialog switch
            {
                Dialog.New => 470f,
                Dialog.Open => 560f,
                Dialog.SaveAs => 250f,
                Dialog.MapInfo => 470f,
                Dialog.Help => 560f,
                _ => 190f,
            };
            // A dialog taller than the screen less 40 px is shrunk to fit, and it is centred.
            h = Mathf.Min(h, UH - 40f);
            dialogRect = new Rect((UW - w) / 2f, (UH - h) / 2f, w, h);

            GUILayout.BeginArea(dialogRect, sDialog);
            switch (dialog)
            {
                case Dialog.New: NewDialog(); break;
                case Dialog.Open: OpenDialogGui(); break;
                case Dialog.SaveAs: SaveAsDialog(); break;
                case Dialog.MapInfo: MapInfoDialog(); break;
                case Dialog.Help: HelpDialog(); break;
                case Dialog.ConfirmQuit: ConfirmQuitDialog(); break;
                case Dialog.ConfirmDiscard: ConfirmDiscardDialog(); break;
            }
            GUILayout.EndArea();
        }

        void NewDialog()
        {
            GUILayout.Label("New map", sTitle);
            GUILayout.Space(8f);

            GUILayout.Label("Name", sLabel);
            newName = GUILayout.TextField(newName, 48, sField);

            GUILayout.Space(10f);
            GUILayout.Label("Size (metres across)", sLabel);
            GUILayout.BeginHorizontal();
            foreach (var s in Sizes)
            {
                // The smallest size is labelled 'small', and 384 and up 'large'.
                if (GUILayout.Button(s + (s <= 128 ? " small" : s >= 384 ? " large" : ""),
                                     newSize == s ? sToolOn : sTool))
                    newSize = s;
            }
            GUILayout.EndHorizontal();
            Hint("The old test battlefield is 100 m. 192-256 m suits a one-on-one match.");

            GUILayout.Space(10f);
            GUILayout.Label("Starting terrain", sLabel);
            // Presets three to a row; the button index is cast to the Preset enum, so PresetNames
            // must follow the enum's order.
            for (int i = 0; i < MapGenerator.PresetNames.Length; i += 3)
            {
                GUILayout.BeginHorizontal();
                for (int c = i; c < Mathf.Min(i + 3, MapGenerator.PresetNames.Length); c++)
                {
                    if (GUILayout.Button(MapGenerator.PresetNames[c], (int)newPreset == c ? sToolOn : sTool))
                        newPreset = (MapGenerator.Preset)c;
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(6f);
            newDecorate = GUILayout.Toggle(newDecorate, "  Add forests, rocks and Mana Wells to start with", GUI.skin.toggle);
            Hint("Start positions are always added (south = Blue, north = Red); move them with the Start Positions tool.");

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Cancel", sButton, GUILayout.Width(110f), GUILayout.Height(34f)))
                dialog = Dialog.None;
            if (GUILayout.Button("Create", sToolOn, GUILayout.Width(130f), GUILayout.Height(34f)))
            {
                dialog = Dialog.None;
                // The dialog closes before NewMap; a blank name falls back to 'New Map' and others
                // are trimmed.
                NewMap(string.IsNullOrWhiteSpace(newName) ? "New Map" : newName.Trim(),
                       newSize, newPreset, newDecorate);
            }
            GUILayout.EndHorizontal();
        }

        void OpenDialogGui()
        {
            GUILayout.Label("Open a map", sTitle);
            GUILayout.Space(6f);

            GUILayout.Label("Maps folder (the game reads maps from its Assets/StreamingAssets/Maps)", sSmall);
            GUILayout.BeginHorizontal();
            folderEdit = GUILayout.TextField(folderEdit, sField);
            if (GUILayout.Button("Use", sButton, GUILayout.Width(60f)))
            {
                // The typed folder becomes mapsFolder, is created if possible, remembered in
                // settings and listed.
                mapsFolder = folderEdit.Trim();
                try { Directory.CreateDirectory(mapsFolder); } catch { }
                SaveSettings();
                RefreshFileList();
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(8f);
            openScroll = GUILayout.BeginScrollView(openScroll, GUILayout.ExpandHeight(true));

            if (files.Count == 0)
                GUILayout.Label("No maps in this folder yet.", sLabel);

            foreach (var file in files)
            {
                fileInfo.TryGetValue(file, out var info);
                GUILayout.BeginHorizontal(GUI.skin.box);

                var thumbRect = GUILayoutUtility.GetRect(72f, 72f, GUILayout.Width(72f), GUILayout.Height(72f));
                if (info.thumb != null)
                    GUI.DrawTexture(thumbRect, info.thumb, ScaleMode.ScaleToFit);

                GUILayout.BeginVertical();
                GUILayout.Label(info.map != null ? "<b>" + info.map.name + "</b>" : Path.GetFileName(file),
                                new GUIStyle(sLabel) { richText = true });
                GUILayout.Label(info.map != null
                                    ? $"{info.map.SizeText} m    {Path.GetFileName(file)}"
                                    : "can't be read",
                                sSmall);
                if (info.map != null && !string.IsNullOrEmpty(info.map.description))
                    GUILayout.Label(info.map.description, sSmall);
                GUILayout.EndVertical();

                // Files whose header couldn't be read can't be opened.
                if (GUILayout.Button("Open", sToolOn, GUILayout.Width(80f), GUILayout.Height(40f)) && info.map != null)
                {
                    // The dialog closes first; a failed open keeps the current map and reports on
                    // the status line.
                    dialog = Dialog.None;
                    OpenMap(file);
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Refresh", sButton, GUILayout.Width(90f), GUILayout.Height(32f)))
                RefreshFileList();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", sButton, GUILayout.Width(110f), GUILayout.Height(32f)))
                dialog = Dialog.None;
            GUILayout.EndHorizontal();
        }

        void SaveAsDialog()
        {
            GUILayout.Label("Save map as", sTitle);
            GUILayout.Space(8f);

            GUILayout.Label("Map name", sLabel);
            saveName = GUILayout.TextField(saveName, 48, sField);

            // The target path is rebuilt on every GUI pass from the typed name.
            string path = Path.Combine(mapsFolder, MapLibrary.FileNameFor(saveName));
            // Warns only when another file of that name exists; full paths are compared ignoring
            // case, so saving over the map's own file isn't flagged.
            bool replaces = File.Exists(path) && !string.Equals(Path.GetFullPath(path),
                                                                 filePath != null ? Path.GetFullPath(filePath) : "",
                                                                 StringComparison.OrdinalIgnoreCase);
            string note = "File: " + path + (replaces ? "   (replaces the map already saved with this name)" : "");
            GUILayout.Label(note, replaces ? new GUIStyle(sSmall) { normal = { textColor = new Color(1f, 0.75f, 0.35f) } } : sSmall);

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Cancel", sButton, GUILayout.Width(110f), GUILayout.Height(34f)))
                dialog = Dialog.None;
            if (GUILayout.Button("Save", sToolOn, GUILayout.Width(130f), GUILayout.Height(34f))
                && !string.IsNullOrWhiteSpace(saveName))
            {
                // The name is set before saving so the file contains it; the dialog stays open
                // when the save fails.
                map.name = saveName.Trim();
                if (SaveMap(path)) dialog = Dialog.None;
            }
            GUILayout.EndHorizontal();
        }

        void MapInfoDialog()
        {
            GUILayout.Label("Map info", sTitle);
            GUILayout.Space(6f);
            GUILayout.Label("Name", sLabel);
            // Fields write straight into the map, and any change marks it dirty.
            string name = GUILayout.TextField(map.name, 48, sField);
            if (name != map.name) { map.name = name; dirty = true; }
            GUILayout.Label("Author", sLabel);
            string author = GUILayout.TextField(map.author ?? "", 48, sField);
            if (author != map.author) { map.author = author; dirty = true; }
            GUILayout.Label("Description (shown in map lists)", sLabel);
            string desc = GUILayout.TextArea(map.description ?? "", 300, sArea, GUILayout.Height(70f));
            if (desc != map.description) { map.description = desc; dirty = true; }

            GUILayout.Space(6f);
            int wells = 0;
            foreach (var o in map.objects) if (o != null && o.kind == "manaWell") wells++;
            GUILayout.Label($"Players: {map.PlayerCount}" +
                            (map.PlayerCount > 0 ? $"  (starts for players {map.StartList()})" : ""), sSmall);
            GUILayout.Label($"{map.SizeText} m,  heights {map.heightRes} x {map.heightRes}," +
                            $"  {map.layers.Length} textures," +
                            $"  {map.objects.Count - wells} trees and rocks,  {wells} Mana Wells,  water {(map.water ? "on at " + map.waterLevel.ToString("0.0") + " m" : "off")}", sSmall);

            // Problems come from MapData; an empty list shows 'Ready to play'.
            var problems = map.Problems();
            GUILayout.Space(4f);
            if (problems.Count == 0)
                GUILayout.Label("Ready to play.", new GUIStyle(sLabel) { normal = { textColor = new Color(0.5f, 1f, 0.55f) } });
            foreach (var p in problems)
                GUILayout.Label("• " + p, new GUIStyle(sLabel) { normal = { textColor = new Color(1f, 0.75f, 0.35f) } });

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", sButton, GUILayout.Width(110f), GUILayout.Height(34f)))
                dialog = Dialog.None;
            GUILayout.EndHorizontal();
        }

        void HelpDialog()
        {
            GUILayout.Label("TAK Map Editor - controls", sTitle);
            GUILayout.Space(6f);
            GUILayout.Label(
@"<b>View</b>   Right mouse drag: turn and tilt.  Middle mouse drag or WASD / arrows: move (Shift = faster).  Wheel: zoom.  Q / E: turn.  Z / X: tilt.  F: see the whole map.

<b>Tools</b>   Left mouse: use the tool.  1-0: pick a tool.  [ and ]: brush size.  Shift: the opposite (lower instead of raise, remove instead of place, step down instead of up).

<b>Files</b>   Ctrl+N new,  Ctrl+O open,  Ctrl+S save,  Ctrl+Z undo,  Ctrl+Y redo.

<b>Making a playable map</b>   Two start positions (Blue and Red), a few Mana Wells near each start and some out in the field, and paths between the bases: steep cliffs and deep water can't be crossed, and thick forest is slow going.

<b>Playing it</b>   Maps saved in the game's Assets/StreamingAssets/Maps folder appear on the game's Match Setup screen under Map.", new GUIStyle(sLabel) { richText = true });

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", sButton, GUILayout.Width(110f), GUILayout.Height(34f)))
                dialog = Dialog.None;
            GUILayout.EndHorizontal();
        }

        void ConfirmQuitDialog()
        {
            GUILayout.Label("Quit the Map Editor?", sTitle);
            GUILayout.Label("This map has changes that aren't saved.", sLabel);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save and quit", sToolOn, GUILayout.Height(34f)))
            {
                // A map with no file path goes to the Save As dialog instead.
                if (string.IsNullOrEmpty(filePath)) { dialog = Dialog.SaveAs; return; }
                // Quits only after a successful save; quitConfirmed lets WantsToQuit allow it.
                if (SaveMap(filePath)) { quitConfirmed = true; Application.Quit(); }
            }
            if (GUILayout.Button("Quit without saving", sButton, GUILayout.Height(34f)))
            {
                quitConfirmed = true;
                Application.Quit();
            }
            if (GUILayout.Button("Cancel", sButton, GUILayout.Height(34f)))
                dialog = Dialog.None;
            GUILayout.EndHorizontal();
        }

        void ConfirmDiscardDialog()
        {
            GUILayout.Label("Unsaved changes", sTitle);
            GUILayout.Label("This map has changes that aren't saved. Save it first?", sLabel);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save", sToolOn, GUILayout.Height(34f)))
            {
                if (string.IsNullOrEmpty(filePath)) { dialog = Dialog.SaveAs; return; }
                // After a successful save the pending dialog opens; the action is taken off the
                // field before it runs.
                if (SaveMap(filePath))
                {
                    var go = afterDiscard;
                    afterDiscard = null;
                    dialog = Dialog.None;
                    go?.Invoke();
                }
            }
            if (GUILayout.Button("Don't save", sButton, GUILayout.Height(34f)))
            {
                var go = afterDiscard;
                afterDiscard = null;
                // Marks the map clean so later prompts don't ask about these edits again, then
                // opens the pending dialog.
                dirty = false;
                dialog = Dialog.None;
                go?.Invoke();
            }
            if (GUILayout.Button("Cancel", sButton, GUILayout.Height(34f)))
            {
                // Cancel drops the pending action, so nothing opens.
                afterDiscard = null;
                dialog = Dialog.None;
            }
            GUILayout.EndHorizontal();
        }
    }
}
