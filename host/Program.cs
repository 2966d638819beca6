using System;
using System.Linq;
using UnityEngine;

namespace TAKHost
{
    /// <summary>
    /// The start program. Builds the game scene (or the map editor's with --editor), boots the
    /// engine stand-in and runs frames as the commands on standard input ask, one a line, until
    /// "quit", the end of input or the game quitting.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool editor = args.Contains("--editor");
            Scenes.Boot(editor);
            var driver = new Driver(Console.Out);
            string line;
            while (!Player.QuitRequested && (line = Console.ReadLine()) != null)
                if (!driver.Do(line)) break;
            return 0;
        }
    }
}
