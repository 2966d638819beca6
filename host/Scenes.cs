using UnityEngine;

namespace TAKHost
{
    /// <summary>Boots the engine stand-in with the game scene or the map editor's; the start
    /// and the tests both boot through here.</summary>
    public static class Scenes
    {
        public static void Boot(bool editor)
        {
            Player.Boot(editor ? EditorScene.Build : GameScene.Build, typeof(TAKSuccessor.Maps.MapLibrary).Assembly);
        }
    }
}
