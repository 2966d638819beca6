using UnityEngine;

namespace TAKHost
{
    /// <summary>The map editor's scene (a separate program).</summary>
    public static class EditorScene
    {
        public static void Build()
        {
            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
        }
    }
}
