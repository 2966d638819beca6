/*
 * Tests saved and generated maps and how a chosen map reaches the game. A file cut to its first
 * two lines still gives its header through LoadHeader, while Load refuses it. Each generator
 * preset is checked for two starts on opposite sides, its water, and the mana wells beside each
 * start. A map saved to the game folder and selected is built by Scenes.Boot into terrain, fog,
 * minimap and camera bounds, shown on the battle page and played. Whole and Near are comparison
 * helpers: Whole joins every field of a map, floats in round-trip form, into one string.
 */
using System;
using System.IO;
using System.Linq;
using TAKHost;
using TAKSuccessor.Buildings;
using TAKSuccessor.Maps;
using TAKSuccessor.RTS;
using TAKSuccessor.Units;
using UnityEngine;
using Xunit;

namespace TAKSuccessor.Tests
{
    public class MapTests
    {
        /// <summary>
        /// Each call gives a path inside a new random folder name under the temp directory, so runs
        /// do not share files.
        /// </summary>
        static string Temp(string name) => Path.Combine(Path.GetTempPath(), "tak-map-" + Path.GetRandomFileName(), name);

        /// <summary>Everything a map file carries, to compare two maps by.</summary>
        internal static string Whole(MapData m) => string.Join("|", m.name, m.author, m.description, m.size, m.heightRes,
            m.alphaRes, m.maxHeight, m.groundLevel, m.water, m.waterLevel, m.playArea, string.Join(",", m.layers), m.preview,
            string.Join(";", m.starts.Select(s => $"{s.faction} {s.x:R} {s.z:R} {s.rot:R}")),
            string.Join(";", m.objects.Select(o => $"{o.kind} {o.x:R} {o.z:R} {o.rot:R} {o.scale:R} {o.variant}")),
            string.Join(",", m.heights.Cast<float>().Select(h => h.ToString("R"))),
            string.Join(",", m.splat.Cast<float>().Select(h => h.ToString("R"))));

        [Fact]
        public void TheHeaderReadsWithoutTheBody()
        {
            var m = MapGenerator.Create("Lake", 128, MapGenerator.Preset.Lake, 4, true);
            m.description = "a lake";
            m.preview = Convert.ToBase64String(MapBuilder.PreviewPng(m, 32));
            string path = Temp("b.takmap"), cut = Path.Combine(Path.GetDirectoryName(path), "cut.takmap");
            m.Save(path);
            // Keeping only the first two lines leaves the header and drops the body, so heights,
            // splat and objects must come back empty while name, size, player count and water
            // still read.
            File.WriteAllLines(cut, File.ReadLines(path).Take(2));

            var h = MapData.LoadHeader(cut);
            Assert.Equal(("Lake", "a lake", 128, 2, true), (h.name, h.description, h.size, h.PlayerCount, h.water));
            Assert.Null(h.heights);
            Assert.Null(h.splat);
            Assert.Empty(h.objects);
            // The base64 preview decodes back to a 32 px texture from the header alone.
            Assert.Equal(32, h.PreviewTexture().width);
            // The body is still needed for the whole map, and a file that isn't a map is refused.
            Assert.Throws<InvalidDataException>(() => MapData.Load(cut));
            // A file holding only "{}" is refused even by LoadHeader, not just by Load.
            File.WriteAllText(cut, "{}");
            Assert.Throws<InvalidDataException>(() => MapData.LoadHeader(cut));
        }

        [Fact]
        public void EachPresetGivesStartsWellsAndItsWater()
        {
            // Looping over every value of the enum means a preset added later is checked too.
            foreach (MapGenerator.Preset p in Enum.GetValues(typeof(MapGenerator.Preset)))
            {
                var m = MapGenerator.Create(p.ToString(), 192, p, 11, true);
                Assert.True(m.StartOf(0).z < 0 && m.StartOf(1).z > 0 && m.PlayerCount == 2, p.ToString());
                bool wet = p == MapGenerator.Preset.River || p == MapGenerator.Preset.Lake;
                Assert.Equal(wet, m.water);
                // Lowest normalised height times maxHeight, minus groundLevel, gives the deepest
                // ground in metres; it must lie below waterLevel by more than WadeDepth.
                if (wet) Assert.True(m.heights.Cast<float>().Min() * m.maxHeight - m.groundLevel < m.waterLevel - MapGround.WadeDepth, p + " has no deep water");
                // The flat pad is bare; every other preset is ready to play: wells beside each
                // start, none in water, no start in deep water.
                var wells = m.objects.Where(o => o.kind == "manaWell").ToList();
                // Wells are collected first, but the Flat preset must have no objects at all and
                // skips the rest.
                if (p == MapGenerator.Preset.Flat) { Assert.Empty(m.objects); continue; }
                Assert.Empty(m.Problems());
                foreach (var s in m.starts)
                    Assert.Equal(2, wells.Count(w => new Vector2(w.x - s.x, w.z - s.z).magnitude < 10f));
                // On a wet map every well stands on ground higher than the water level.
                Assert.All(wells, w => Assert.True(!m.water || MapBuilder.HeightAt(m, w.x, w.z) > m.waterLevel));
            }
        }

        [Fact]
        public void TheChosenMapIsBuiltIntoTheSceneListedAndPlayed()
        {
            Play.Fresh();
            var m = MapGenerator.Create("Lake", 128, MapGenerator.Preset.Lake, 5, true);
            // The play area is set to ±60 m, smaller than the 128 m map.
            m.playArea = new Vector4(-60f, -60f, 60f, 60f);
            m.preview = Convert.ToBase64String(MapBuilder.PreviewPng(m, 32));
            m.Save(Path.Combine(MapLibrary.GameFolder, "Lake.takmap"));
            MapLibrary.Selected = "Lake.takmap";
            Scenes.Boot(false);
            Play.Frames(2);

            Assert.Equal("Lake", MapLoader.Current.name);
            // The map has starts for factions 0 and 1 only, so faction 2 has none.
            Assert.True(MapLoader.HasStart(1) && !MapLoader.HasStart(2));
            var s = m.StartOf(1);
            // A start's height is the terrain height at its x and z; Near lets them differ by up
            // to 5 cm.
            Assert.Equal(new Vector3(s.x, MapBuilder.HeightAt(m, s.x, s.z), s.z), MapLoader.StartPosition(1), new Near(0.05f));
            Assert.Equal(m.objects.Count(o => o.kind == "manaWell"), UnityEngine.Object.FindObjectsByType<SacredStone>(FindObjectsSortMode.None).Length);
            Assert.True(MapGround.HasWater && GameObject.Find("DeepWater") != null && GameObject.Find("West") != null);
            var fog = UnityEngine.Object.FindFirstObjectByType<FogOfWar>();
            // 128 fog cells of 1 m cover the 128 m map, and the minimap keeps one colour per cell.
            Assert.Equal((1f, 128), (fog.cellSize, fog.resolution));
            Assert.Equal(128 * 128, Minimap.GroundColors.Length);
            // Camera bounds follow half the map size, 64 m, not the ±60 m play area.
            Assert.Equal(new Vector2(64f, 64f), Camera.main.GetComponent<RTSCameraController>().boundsMax);

            // The battle page lists the map with its header, and shows its picture.
            BattlePage();
            var drawn = GuiFrame.LastDrawn;
            Assert.Contains(drawn, c => c.Text == "Lake  (128 x 128 m, 2p)");
            // The preview counts as shown when a Texture entry with no text has the same rect as a
            // "UnityWhite" entry.
            Assert.Contains(drawn, c => c.Kind == "Texture" && c.Text == "" && drawn.Any(f => f.Text == "UnityWhite" && f.Rect.Equals(c.Rect)));
            Driver.Click(new Vector2(1005, 649));
            Play.Frames(2);
            var monarch = Unit.All.First(u => u.faction == 1 && u.unitType == UnitType.Monarch);
            // The Monarch of faction 1 must appear within 3 m of its start.
            Assert.True((monarch.transform.position - MapLoader.StartPosition(1)).magnitude < 3f);

            // A chosen file that is gone: the test battlefield, and the choice is cleared.
            MapLibrary.Selected = "Gone.takmap";
            Scenes.Boot(false);
            Assert.Null(MapLoader.Current);
            Assert.Equal("", MapLibrary.Selected);
        }

        /// <summary>Opens the battle page from the main menu. The menus keep their page in a
        /// static, so after a match earlier in this process it may be open already.</summary>
        internal static void BattlePage()
        {
            // Enter is pressed only when the entry for the test battlefield is not among the last
            // frame's labels.
            if (!GuiFrame.LastDrawn.Any(c => c.Text.StartsWith("Test battlefield  ("))) Driver.Key("Enter");
        }

        /// <summary>
        /// Two vectors count as equal when their distance is at most the tolerance; GetHashCode
        /// returns 0 for all, so only Equals decides.
        /// </summary>
        internal class Near : System.Collections.Generic.IEqualityComparer<Vector3>
        {
            readonly float tolerance;
            public Near(float tolerance) { this.tolerance = tolerance; }
            public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude <= tolerance;
            public int GetHashCode(Vector3 v) => 0;
        }
    }
}
