/*
 * Drives the map editor scene through synthetic input and the Driver's keys, clicks and drags,
 * then checks the results by reading MapEditorApp's private map and cursor fields by reflection.
 * Each test begins with Ready and measures at one fixed screen spot. Strokes are zero-length drags
 * there, so every brush edit lands at the cursor. Change samples a value before and after an
 * action and returns the signed difference, so checks rely on sign or size rather than absolute
 * values. Buttons are found by their text in the last drawn GUI frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TAKHost;
using TAKSuccessor.MapEditor;
using TAKSuccessor.Maps;
using TAKSuccessor.RTS;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace TAKSuccessor.Tests
{
    /// <summary>The map editor's jobs, played through its scene and the start's input.</summary>
    public class EditorTests
    {
        /// <summary>A point on the map, clear of the editor's panels.</summary>
        static readonly Vector2 Spot = new Vector2(800, 400);

        /// <summary>The editor, with the pointer on the map and the camera settled on the ground.</summary>
        static void Ready()
        {
            Play.Editor();
            InputFeed.MouseMove(Spot);
            Driver.Frames(60);
        }

        /// <summary>
        /// Looks the app up again on every call, so after New, Open or a scene change the value
        /// comes from whichever MapEditorApp is loaded then.
        /// </summary>
        static T Get<T>(string field) => (T)typeof(MapEditorApp).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(UnityEngine.Object.FindFirstObjectByType<MapEditorApp>());
        static MapData Map => Get<MapData>("map");
        static Vector3 Cursor => Get<Vector3>("cursor");
        /// <summary>
        /// Height comes from the map data under the cursor, so edits show at once.
        /// </summary>
        static float Ground() => MapBuilder.HeightAt(Map, Cursor.x, Cursor.z);
        /// <summary>
        /// Example: pivot z of 10 before and 13.5 after a held W gives 3.5.
        /// </summary>
        static float Change(Func<float> read, Action act) { float a = read(); act(); return read() - a; }
        /// <summary>
        /// One dab of the current tool: a button-0 drag that starts and ends at Spot, with optional
        /// modifier names such as "shift".
        /// </summary>
        static Action Stroke(params string[] mods) => () => Driver.Drag(Spot, Spot, 0, mods);
        /// <summary>
        /// Last throws when no control in the frame has this exact text, which fails the test.
        /// </summary>
        static DrawnControl Drawn(string text) => GuiFrame.LastDrawn.Last(c => c.Text == text);
        /// <summary>
        /// Distance is measured in the horizontal plane only; height is ignored.
        /// </summary>
        static int Near(Func<MapObject, bool> which, float r) =>
            Map.objects.Count(o => which(o) && new Vector2(o.x - Cursor.x, o.z - Cursor.z).magnitude < r);
        /// <summary>
        /// An unknown kind makes GetKind's ?. yield null, which matches neither category.
        /// </summary>
        static bool IsTree(MapObject o) => MapCatalog.GetKind(o.kind)?.category is MapCatalog.Category.Tree or MapCatalog.Category.Bush;

        /// <summary>
        /// Presses all keys together, holds them two frames, releases, then runs one more frame so
        /// the release is seen; every camera check uses this same hold, so the changes are
        /// comparable.
        /// </summary>
        static Action Hold(params Key[] keys) => () =>
        {
            foreach (var k in keys) InputFeed.KeyDown(k);
            Driver.Frames(2);
            foreach (var k in keys) InputFeed.KeyUp(k);
            Driver.Frames(1);
        };

        /// <summary>Bumpiness of the whole map: the sum of the steps between neighbours.</summary>
        static float Rough()
        {
            var h = Map.heights; float sum = 0f;
            // Starting at index 1 adds each sample's step to its left and lower neighbour once: a
            // 2x2 grid of 0,0 over 0,1 gives |1-0| + |1-0| = 2.
            for (int z = 1; z < h.GetLength(0); z++)
                for (int x = 1; x < h.GetLength(1); x++) sum += Math.Abs(h[z, x] - h[z, x - 1]) + Math.Abs(h[z, x] - h[z - 1, x]);
            return sum;
        }

        [Fact]
        public void StartsOnAGeneratedMapAndTheCameraMoves()
        {
            Ready();
            // A fresh map has two start positions, at least one Mana Well and some trees or
            // bushes.
            Assert.True(Map.PlayerCount == 2 && Map.objects.Any(o => o.kind == "manaWell") && Map.objects.Any(IsTree));
            var cam = UnityEngine.Object.FindFirstObjectByType<MapEditorCamera>();
            Assert.True(Change(() => cam.pivot.z, Hold(Key.W)) > 0f);
            Assert.True(Change(() => cam.pivot.x, Hold(Key.LeftArrow)) < 0f);
            float slow = Change(() => cam.pivot.x, Hold(Key.D));
            // Shift must more than double the pan of the same two-frame hold.
            Assert.True(Change(() => cam.pivot.x, Hold(Key.LeftShift, Key.D)) > 2f * slow);
            Assert.True(Change(() => cam.yaw, Hold(Key.Q)) > 0f && Change(() => cam.yaw, Hold(Key.E)) < 0f);
            Assert.True(Change(() => cam.pitch, Hold(Key.Z)) < 0f && Change(() => cam.pitch, Hold(Key.X)) > 0f);
            Assert.True(Change(() => cam.pitch, Hold(Key.PageDown)) < 0f && Change(() => cam.pitch, Hold(Key.PageUp)) > 0f);
            Driver.Key("F");
            // F resets the view: pivot over the origin in x and z (height ignored), yaw 0, pitch
            // 55.
            Assert.Equal((Vector3.zero, 0f, 55f), (new Vector3(cam.pivot.x, 0f, cam.pivot.z), cam.yaw, cam.pitch));
            // Dragging with button 1 turns the yaw by more than 10 for 100 pixels.
            Assert.True(Change(() => cam.yaw, () => Driver.Drag(Spot, Spot + new Vector2(100, 0), 1)) > 10f);
            // Back to Spot, so the next drag starts from the same place.
            InputFeed.MouseMove(Spot);
            Driver.Frames(1);
            // Dragging right with button 2 moves the pivot more than 5 toward negative x.
            Assert.True(Change(() => cam.pivot.x, () => Driver.Drag(Spot, Spot + new Vector2(100, 0), 2)) < -5f);
            // One scroll step up shortens the camera distance.
            Assert.True(Change(() => cam.distance, () => { InputFeed.Scroll(1); Driver.Frames(1); }) < 0f);
        }

        [Fact]
        public void SculptToolsShapeTheGroundUnderTheBrush()
        {
            Ready();
            // A copy, so later edits cannot touch the baseline.
            var before = (float[,])Map.heights.Clone();
            // The starting tool raises the ground.
            Assert.True(Change(Ground, Stroke()) > 0.5f);
            // Only samples under the 8 m brush move.
            float cell = Map.Width / (Map.heightRes - 1f);
            for (int z = 0; z < Map.heightRes; z++)
                for (int x = 0; x < Map.heightRes; x++)
                    if (before[z, x] != Map.heights[z, x])
                        Assert.True(new Vector2(x * cell - Map.HalfSize - Cursor.x, z * cell - Map.HalfLength - Cursor.z).magnitude < 9f + cell);
            // Shift reverses the tool, so the same stroke lowers.
            Assert.True(Change(Ground, Stroke("shift")) < -0.5f);
            Driver.Key("2");
            Assert.True(Change(Ground, Stroke()) < -0.5f);
            Driver.Key("5");
            // Tool 5 must raise more than 2 in one stroke, well past Raise's 0.5.
            Assert.True(Change(Ground, Stroke()) > 2f);
            Driver.ClickText("Roughen");
            Assert.True(Change(Rough, Stroke()) > 0f);
            Driver.Key("3");
            // Tool 3 lowers bumpiness after Roughen raised it.
            Assert.True(Change(Rough, Stroke()) < 0f);
            // Flatten pulls the ground round the stroke's start to the start's height.
            Driver.Key("4");
            // Read before the stroke, so the target is the start's height.
            float level = Ground();
            // Sums the gap from that level at nine points, z offsets -4 to +4 m.
            Func<float> off = () => Enumerable.Range(-4, 9).Sum(d => Math.Abs(MapBuilder.HeightAt(Map, Cursor.x, Cursor.z + d) - level));
            Assert.True(Change(off, Stroke()) < 0f);
        }

        [Fact]
        public void PaintTexturesRemoveTheUnusedAndAutoPaint()
        {
            Ready();
            Driver.Key("6");
            var snow = Drawn("Snow").Rect;
            // Clicks 30 px above the "Snow" label to pick that texture.
            Driver.Click(new Vector2(snow.center.x, snow.y - 30));
            Driver.Click(Spot);
            var m = Map;
            // Cursor to splat cell: x = 0 on a 192 m map with alphaRes 512 gives (0 + 96) / 192 *
            // 512 = 256; s > 0 means snow is not the first layer.
            int s = m.LayerIndex("snow"), ax = (int)((Cursor.x + m.HalfSize) / m.Width * m.alphaRes), az = (int)((Cursor.z + m.HalfLength) / m.Length * m.alphaRes);
            Assert.True(s > 0 && m.splat[az, ax, s] > 0.05f);
            // Layer weights at a cell must sum to 1 within three decimals.
            Assert.Equal(1f, Enumerable.Range(0, m.layers.Length).Sum(l => m.splat[az, ax, l]), 3);

            // Shift paints the first texture back until the snow is gone; then it can go.
            InputFeed.KeyDown(Key.LeftShift);
            InputFeed.MouseButton(0, true);
            // Forty-five frames of held shift-paint wipe the snow off before removal is tried.
            Driver.Frames(45);
            InputFeed.MouseButton(0, false);
            InputFeed.KeyUp(Key.LeftShift);
            InputFeed.MouseMove(new Vector2(150, 400));
            // The pointer moves to x 150 and scrolls down three steps before ClickText looks for
            // the button.
            InputFeed.Scroll(-3);
            Driver.Frames(2);
            Assert.True(Driver.ClickText("Remove unused textures"));
            Assert.DoesNotContain("snow", Map.layers);

            snow = Drawn("Snow").Rect;
            Driver.Click(new Vector2(snow.center.x, snow.y - 30));
            // Picking snow again and painting once adds the layer back.
            Driver.Drag(Spot, Spot);
            Assert.Contains("snow", Map.layers);
            Driver.Key("1");
            Driver.ClickText("Auto-paint textures from the shape");
            // Auto-paint rebuilds the layers from the shape: grass first, and no snow on this map.
            Assert.Equal("grass", Map.layers[0]);
            Assert.DoesNotContain("snow", Map.layers);
        }

        [Fact]
        public void EraseTreesPropsAndDecorate()
        {
            Ready();
            Driver.Key("0");
            Stroke()();
            // Tool 0 clears every object within 7.9 m of the cursor.
            Assert.Equal(0, Near(o => true, 7.9f));
            Driver.Key("7");
            Stroke()();
            // Tool 7 plants trees; shift then removes them.
            Assert.True(Near(IsTree, 9f) > 0);
            Stroke("shift")();
            Assert.Equal(0, Near(IsTree, 7.9f));

            Driver.Key("8");
            Driver.Click(Spot);
            // Tool 8 drops exactly one boulder at the cursor, and a shift-click clears everything
            // within 4 m.
            Assert.Equal(1, Near(o => o.kind == "boulder", 0.5f));
            Driver.Click(Spot, 0, "shift");
            Assert.Equal(0, Near(o => true, 4f));

            Driver.Key("1");
            Driver.ClickText("Scatter forests, rocks and Mana Wells");
            // Scattering must yield at least four Mana Wells and over 100 trees or bushes.
            Assert.True(Map.objects.Count(o => o.kind == "manaWell") >= 4 && Map.objects.Count(IsTree) > 100);
        }

        [Fact]
        public void ManaWellsKeepApartAndOutOfWater()
        {
            Ready();
            Driver.Key("9");
            int wells = Map.objects.Count(o => o.kind == "manaWell");
            Driver.Click(Spot);
            Assert.Equal(1, Near(o => o.kind == "manaWell", 0.5f));
            Driver.Click(Spot + new Vector2(10, 0));
            // The second click, 10 px away, adds no well, so after two clicks only one is new.
            Assert.Equal(wells + 1, Map.objects.Count(o => o.kind == "manaWell"));
            Driver.Click(Spot, 0, "shift");
            Assert.Equal(wells, Map.objects.Count(o => o.kind == "manaWell"));

            Driver.ClickText("Water");
            Driver.Click(Spot);
            // With water above the cursor's ground, a well click there adds nothing.
            Assert.True(Map.water && Map.waterLevel > Ground());
            Driver.Key("9");
            Driver.Click(Spot);
            Assert.Equal(wells, Map.objects.Count(o => o.kind == "manaWell"));
        }

        [Fact]
        public void StartPositionsAndTheProblemsList()
        {
            Ready();
            Driver.ClickText("Start Positions");
            Driver.ClickText("Player 3");
            Driver.Click(Spot);
            // StartOf is zero-based, so index 2 is Player 3.
            var s = Map.StartOf(2);
            Assert.True(new Vector2(Cursor.x - s.x, Cursor.z - s.z).magnitude < 0.01f);
            // The start faces the map centre: a start at x 0, z -10 gives Atan2(0, 10), rotation
            // 0.
            Assert.Equal(Mathf.Atan2(-s.x, -s.z) * Mathf.Rad2Deg, s.rot, 3);
            Driver.Click(Spot, 0, "shift");
            Assert.Null(Map.StartOf(2));

            Driver.ClickText("Player 2");
            Driver.Click(Spot, 0, "shift");
            // Removing Player 2 leaves one start, which Map Info reports.
            Assert.Equal(1, Map.PlayerCount);
            Driver.ClickText("Map Info");
            Assert.Contains(GuiFrame.LastDrawn, c => c.Text.Contains("A map needs at least two start positions"));
        }

        [Fact]
        public void UndoAndRedoByKeysAndButtons()
        {
            Ready();
            var h0 = (float[,])Map.heights.Clone();
            Stroke()();
            var h1 = (float[,])Map.heights.Clone();
            Driver.Key("ctrl+z");
            // Assert.Equal compares arrays element by element, so every height must match.
            Assert.Equal(h0, Map.heights);
            Driver.Key("ctrl+shift+z");
            // Both ctrl+shift+z and ctrl+y redo.
            Assert.Equal(h1, Map.heights);
            Driver.Key("ctrl+z");
            Driver.Key("ctrl+y");
            Assert.Equal(h1, Map.heights);
            Driver.ClickText("Undo");
            Assert.Equal(h0, Map.heights);
            Driver.ClickText("Redo");
            Assert.Equal(h1, Map.heights);
        }

        [Fact]
        public void NewSaveOpenAndTheDiscardQuestion()
        {
            Ready();
            Driver.Key("ctrl+n");
            Driver.Click(Drawn("New Map").Rect.center);
            // Seven backspaces clear the name field before typing.
            InputFeed.Type("\b\b\b\b\b\b\bIsle");
            Driver.ClickText("128 small");
            Driver.ClickText("Central lake");
            Driver.ClickText("Add forests, rocks and Mana Wells");
            Driver.ClickText("Create");
            // Zero objects shows that the click on "Add forests, rocks and Mana Wells" left
            // scattering off.
            Assert.Equal(("Isle", 128, true, 0), (Map.name, Map.size, Map.water, Map.objects.Count));

            // Ctrl+S on a new map asks for the name; the file goes where the game lists maps.
            Driver.Key("ctrl+s");
            Driver.Click(Drawn("Save").Rect.center);
            string file = Path.Combine(MapLibrary.GameFolder, "Isle.takmap");
            Assert.Equal(MapTests.Whole(Map), MapTests.Whole(MapData.Load(file)));

            // The button text has two spaces and must match exactly.
            Driver.ClickText("Raise  1");
            Stroke()();
            Driver.Key("ctrl+o");
            // The unsaved stroke makes Open ask first; Cancel keeps the map, and "Don't save" goes
            // on to the file list.
            Assert.Contains(GuiFrame.LastDrawn, c => c.Text == "Unsaved changes");
            Driver.ClickText("Cancel");
            Driver.Key("ctrl+o");
            Driver.ClickText("Don't save");
            Assert.Contains(GuiFrame.LastDrawn, c => c.Text == "128 x 128 m    Isle.takmap");
            // The list entry shows size and file name beside a 72-wide thumbnail.
            Assert.Contains(GuiFrame.LastDrawn, c => c.Kind == "Texture" && c.Rect.width == 72f);
            Driver.Click(Drawn("Open").Rect.center);
            // Opening from disk drops the unsaved stroke.
            Assert.Equal(MapTests.Whole(MapData.Load(file)), MapTests.Whole(Map));

            Stroke()();
            // The map is named now, so ctrl+s saves without a dialog.
            Driver.Key("ctrl+s");
            Assert.Equal(MapTests.Whole(Map), MapTests.Whole(MapData.Load(file)));
            Driver.ClickText("Save As");
            Driver.Click(Drawn("Isle").Rect.center);
            // Clicking the name field and typing appends " 2".
            InputFeed.Type(" 2");
            Driver.Click(Drawn("Save").Rect.center);
            Assert.Equal("Isle 2", MapData.LoadHeader(Path.Combine(MapLibrary.GameFolder, "Isle 2.takmap")).name);

            // The folder field picks another maps folder.
            string other = Path.Combine(Path.GetTempPath(), "tak-other-" + Path.GetRandomFileName());
            Driver.Key("ctrl+o");
            Driver.Click(GuiFrame.LastDrawn.Last(c => c.Kind == "TextField").Rect.center);
            // 300 backspaces clear any current path.
            InputFeed.Type(new string('\b', 300) + other);
            Driver.ClickText("Use");
            Assert.True(Directory.Exists(other));
            Assert.Contains(GuiFrame.LastDrawn, c => c.Text == "No maps in this folder yet.");
        }

        [Fact]
        public void AMapSavedHereIsListedLoadedAndPlayedInTheGame()
        {
            Ready();
            Driver.Key("ctrl+s");
            Driver.Click(Drawn("Save").Rect.center);
            string saved = MapTests.Whole(Map);

            Scenes.Boot(false);
            Driver.Frames(2);
            MapTests.BattlePage();
            // The entry shows the saved map's name, size and player count.
            Assert.True(Driver.ClickText("New Map  (192 x 192 m, 2p)"));
            Driver.Frames(2);
            Assert.Equal(saved, MapTests.Whole(MapLoader.Current));
            Assert.Contains(GuiFrame.LastDrawn, c => c.Text == "New Map");   // the Battle page again, on the new map
            // The click at (1005, 649) must take the match out of setup and place the monarch.
            Driver.Click(new Vector2(1005, 649));
            Driver.Frames(2);
            var monarch = Unit.All.First(u => u.faction == 0 && u.unitType == UnitType.Monarch);
            // Faction 0's monarch must stand within 3 of the first start position.
            Assert.True((monarch.transform.position - MapLoader.StartPosition(0)).magnitude < 3f);
            Assert.False(MatchSettings.InSetup);
        }

        [Fact]
        public void HelpUiScaleAndQuitAskingFirst()
        {
            Ready();
            Driver.ClickText("Help");
            Assert.Contains(GuiFrame.LastDrawn, c => c.Text == "TAK Map Editor - controls");
            Driver.ClickText("Close");
            float w = Drawn("New").Rect.width;
            Driver.ClickText("A+");
            Assert.True(Drawn("New").Rect.width > w);
            // A+ raises the scale to 1.125 and writes it to settings.json.
            Assert.Contains("\"uiScale\":1.125", File.ReadAllText(Path.Combine(Application.persistentDataPath, "settings.json")));

            // The stroke leaves unsaved changes, so quitting must ask first.
            Stroke()();
            // A fresh Driver with TextWriter.Null discards the command's printed output.
            Assert.True(new Driver(TextWriter.Null).Do("quit"));
            Driver.Frames(1);
            Assert.Contains(GuiFrame.LastDrawn, c => c.Text == "Quit the Map Editor?");
            Driver.ClickText("Quit without saving");
            Assert.True(Player.QuitRequested);
        }
    }
}
