using System;
using UnityEngine;

namespace TAKHost
{
    /// <summary>
    /// Lays out what Unity's scene and asset files would hold: the game scene, or the map
    /// editor's. The start and the tests both boot through here.
    /// </summary>
    public static class Scenes
    {
        /// <summary>Boots the engine stand-in with the game scene, or the map editor's.</summary>
        public static void Boot(bool editor)
        {
            Player.Boot(editor ? BuildEditor : BuildGame, typeof(TAKSuccessor.Maps.MapLibrary).Assembly);
        }

        /// <summary>The game scene.</summary>
        public static void BuildGame()
        {
            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            cam.transform.position = new Vector3(0f, 40f, -30f);
            cam.transform.rotation = Quaternion.Euler(55f, 0f, 0f);
        }

        /// <summary>The map editor's scene (a separate program).</summary>
        public static void BuildEditor()
        {
            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
        }
    }
}
