using System;
using System.IO;
using System.Net;
using TAKSuccessor.Networking;
using UnityEngine;

namespace TAKHost
{
    /// <summary>Boots the engine stand-in with the game scene or the map editor's; the start
    /// and the tests both boot through here.</summary>
    public static class Scenes
    {
        public static void Boot(bool editor)
        {
            Paths(editor);
            // LAN games announce themselves to this machine's loopback broadcast unless the
            // setting names the network's.
            NetSession.Discovery.AnnounceTo = IPAddress.Parse(Environment.GetEnvironmentVariable("STANDIN_LAN_BROADCAST") ?? "127.255.255.255");
            Player.Boot(editor ? EditorScene.Build : GameScene.Build, typeof(TAKSuccessor.Maps.MapLibrary).Assembly);
        }

        /// <summary>
        /// The data root (env STANDIN_DATA, else player/ beside the start) holds both programs as
        /// they sit side by side: the game's project "TAK Successor" (its Assets/StreamingAssets/Maps
        /// is MapLibrary.GameFolder) with its persistent data in root/persistent, and the editor's
        /// build "MapEditor" (data MapEditor/MapEditor_Data, settings in MapEditor/persistent), so
        /// the editor's default maps folder is the game's.
        /// </summary>
        public static void Paths(bool editor)
        {
            string root = Environment.GetEnvironmentVariable("STANDIN_DATA") is { Length: > 0 } r ? r : Path.Combine(AppContext.BaseDirectory, "player");
            string assets = Path.Combine(root, "TAK Successor", "Assets");
            Application.streamingAssetsPath = Path.Combine(assets, "StreamingAssets");
            Directory.CreateDirectory(Application.streamingAssetsPath);
            Application.dataPath = editor ? Path.Combine(root, "MapEditor", "MapEditor_Data") : assets;
            Application.persistentDataPath = editor ? Path.Combine(root, "MapEditor", "persistent") : Path.Combine(root, "persistent");
        }
    }
}
