using TAKSuccessor.MapEditor;
using UnityEngine;

namespace TAKHost
{
    /// <summary>The map editor's scene (a separate program): the editor, the terrain it edits
    /// and its camera. The mana well prefab that MapAssets names is the game's.</summary>
    public static class EditorScene
    {
        public static void Build()
        {
            Prefabs.Make();

            var ground = new GameObject("Terrain");
            var terrain = ground.AddComponent<Terrain>();
            ground.AddComponent<TerrainCollider>();

            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            var rig = cam.AddComponent<MapEditorCamera>();

            var app = new GameObject("MapEditor").AddComponent<MapEditorApp>();
            app.terrain = terrain;
            app.cameraRig = rig;
        }
    }
}
