using System.IO;
using TAKHost;
using UnityEngine;

namespace TAKSuccessor.Tests
{
    /// <summary>Boots the start program's scenes for a test, each in a data folder of its own,
    /// and plays them through the start's input.</summary>
    public static class Play
    {
        /// <summary>A fresh data folder (PlayerPrefs, maps) for the next boot, which opens on the
        /// main page as a new start does (the menus keep their page in a static).</summary>
        public static string Fresh()
        {
            RTS.MatchSettings.ShowSetupPage("Main");
            string dir = Path.Combine(Path.GetTempPath(), "tak-test-" + Path.GetRandomFileName());
            System.Environment.SetEnvironmentVariable("STANDIN_DATA", dir);
            Scenes.Paths(false);
            return dir;
        }

        /// <summary>Boots the game scene with these PlayerPrefs ints saved first.</summary>
        public static void Game(params (string key, int value)[] prefs)
        {
            Fresh();
            foreach (var p in prefs) PlayerPrefs.SetInt(p.key, p.value);
            PlayerPrefs.Save();
            Scenes.Boot(false);
            Frames(2);
        }

        /// <summary>Boots the map editor's scene in a fresh data folder.</summary>
        public static void Editor()
        {
            Fresh();
            Scenes.Boot(true);
            Frames(2);
        }

        /// <summary>From the main menu: Enter opens the battle page, OK starts the match.</summary>
        public static void StartMatch()
        {
            Driver.Key("Enter");
            Driver.Click(new Vector2(1005, 649));
            Frames(2);
        }

        public static void Frames(int n) => Driver.Frames(n);
    }
}
