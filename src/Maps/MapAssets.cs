using UnityEngine;

namespace TAKSuccessor.Maps
{
    // Shared map assets: the ManaWell effects prefab. Load it with
    // Resources.Load<MapAssets>() (place it under a Resources folder).
    [CreateAssetMenu(menuName = "TAK Successor/Map Assets")]
    public class MapAssets : ScriptableObject
    {
        /// <summary>
        /// Name of the asset under a Resources folder, without its extension.
        /// </summary>
        public const string ResourcePath = "MapAssets";

        public GameObject manaWellPrefab;       // the ManaWell Effects prefab

        static MapAssets instance;
        /// <summary>
        /// Loaded on first use and cached; stays null if no asset exists at that path.
        /// </summary>
        public static MapAssets Instance =>
            instance ? instance : instance = Resources.Load<MapAssets>(ResourcePath);
    }
}
