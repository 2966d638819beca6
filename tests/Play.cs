using System.IO;
using System.Linq;
using TAKHost;
using TAKSuccessor.Buildings;
using TAKSuccessor.Units;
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

        /// <summary>Runs frames until done (at most max); true when it came.</summary>
        public static bool Until(System.Func<bool> done, int max)
        {
            for (int i = 0; i < max && !done(); i++) Frames(1);
            return done();
        }

        /// <summary>A unit made from the registry's prefab, as the match makes its armies.</summary>
        public static Unit Spawn(string id, int faction, Vector3 at)
        {
            Unit u = Object.Instantiate(BuildingRegistry.Instance.UnitPrefab(faction, id), at, Quaternion.identity);
            u.faction = faction;
            return u;
        }

        /// <summary>The living units of this type of a side (the local player's unless named).</summary>
        public static Unit[] Mine(UnitType t, int f = 0) => Unit.All.Where(u => u.faction == f && u.unitType == t && u.IsAlive).ToArray();

        /// <summary>A world point as the GUI point the start clicks.</summary>
        public static Vector2 At(Vector3 w, float up = 0.9f)
        {
            Vector3 p = Camera.main.WorldToScreenPoint(w + Vector3.up * up);
            return new Vector2(p.x, Screen.height - p.y);
        }
        public static Vector2 At(Component c) => At(c.transform.position);
    }
}
