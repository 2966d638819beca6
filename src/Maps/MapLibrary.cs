using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TAKSuccessor.Maps
{
    /// <summary>
    /// Where maps live. Every map is a .takmap file, and the one chosen in the lobby is
    /// remembered in PlayerPrefs.
    /// </summary>
    public static class MapLibrary
    {
        /// <summary>
        /// The stored value is a file name relative to GameFolder, not a full path.
        /// </summary>
        public const string PrefKey = "TAK.Map";

        /// <summary>The maps shipped with the game, in its streaming assets.</summary>
        public static string GameFolder => Path.Combine(Application.streamingAssetsPath, "Maps");

        /// <summary>The map file chosen in the lobby, or empty when unset.</summary>
        public static string Selected
        {
            get { return PlayerPrefs.GetString(PrefKey, ""); }
            // Saved at once so the choice survives a crash. Null is stored as empty, meaning
            // unset.
            set { PlayerPrefs.SetString(PrefKey, value ?? ""); PlayerPrefs.Save(); }
        }

        public static string SelectedPath
        {
            // Null when unset. The file may not exist.
            get { return string.IsNullOrEmpty(Selected) ? null : Path.Combine(GameFolder, Selected); }
        }

        public static List<string> List(string folder)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return result;
            // Returns full paths, sorted by file name alone, ignoring case.
            result.AddRange(Directory.GetFiles(folder, "*.takmap"));
            result.Sort((a, b) =>
                string.Compare(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>
        /// A file name for a map name, with characters the file system forbids replaced.
        /// </summary>
        public static string FileNameFor(string mapName)
        {
            // Blank names become "Map". Different names can yield the same file name after
            // replacement.
            var s = string.IsNullOrWhiteSpace(mapName) ? "Map" : mapName.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s + ".takmap";
        }
    }
}
