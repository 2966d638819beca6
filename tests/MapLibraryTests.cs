/*
 * Checks how MapLibrary makes file names from map names, lists the .takmap files of a folder (A
 * before b, the .txt left out), returns an empty list for a missing folder, and builds the
 * selected map's path under the Maps folder of streamingAssetsPath.
 */
using System.IO;
using TAKSuccessor.Maps;
using UnityEngine;
using Xunit;

namespace TAKSuccessor.Tests
{
    public class MapLibraryTests
    {
        [Fact]
        public void FileNamesAndTheMapListFollowTheFolder()
        {
            Play.Fresh();
            // A name of only spaces falls back to "Map.takmap", and the slash in "a/b" becomes an
            // underscore.
            Assert.Equal("Map.takmap", MapLibrary.FileNameFor("  "));
            Assert.Equal("a_b.takmap", MapLibrary.FileNameFor("a/b"));

            // A random folder name keeps the files of separate runs apart.
            string folder = Path.Combine(Path.GetTempPath(), "tak-maplist-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "b.takmap"), "");
            File.WriteAllText(Path.Combine(folder, "A.takmap"), "");
            File.WriteAllText(Path.Combine(folder, "c.txt"), "");
            var list = MapLibrary.List(folder);
            Assert.Equal(new[] { "A.takmap", "b.takmap" }, list.ConvertAll(Path.GetFileName));
            Assert.Empty(MapLibrary.List(Path.Combine(folder, "none")));

            Application.streamingAssetsPath = folder;
            MapLibrary.Selected = "b.takmap";
            Assert.Equal(Path.Combine(folder, "Maps", "b.takmap"), MapLibrary.SelectedPath);
            // Clearing the choice with null makes SelectedPath null too.
            MapLibrary.Selected = null;
            Assert.Null(MapLibrary.SelectedPath);
        }
    }
}
