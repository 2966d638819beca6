using System;
using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.RTS;
using TAKSuccessor.Units;

namespace TAKSuccessor.Buildings
{
    /// <summary>
    /// Editor copies of the scene buildings (Resources/GameData/BuildingCatalog.asset, written by the
    /// Unit Editor's Buildings tab): each entry names the built-in building it copies, its prefab,
    /// race, tier and model. Editing the scene's placed buildings (Building / Barracks / Stable /
    /// SiegeWorkshop components) is the built-in path (empty id); a copy has no scene counterpart.
    /// </summary>
    [CreateAssetMenu(menuName = "TAK Successor/Building Catalog")]
    public class BuildingCatalog : ScriptableObject
    {
        [Serializable]
        public class Entry
        {
            public string id;            // unique
            public string displayName;
            [Tooltip("The built-in building this is a copy of: ManaExtractor, Barracks, Stable or SiegeWorkshop.")]
            public string baseId;
            [Tooltip("The building's prefab (index 0), used by every player and coloured at runtime (TeamPaint). Older catalogs also held a red copy at index 1.")]
            public Building[] prefabs;
            [Tooltip("-1 = every race; otherwise the Race index (0 = Race1 ...).")]
            public int race = -1;
            [Tooltip("1 = the Monarch and Builders can build it, 2 = Builders only.")]
            public int tier = 1;
            [Tooltip("Model file (Assets/Models/...fbx) shown instead of the base building's model. Empty = the base building's model.")]
            public string model = "";
            [Tooltip("Size of the model file (1 = as modelled).")]
            public float modelScale = 1f;
            [Tooltip("Turn of the model file in degrees (so its door faces the spawn side, +Z).")]
            public float modelTurn;

            /// <summary>
            /// A negative race means the entry is open to every race.
            /// </summary>
            public bool ForRace(Race r) => race < 0 || race == (int)r;
            public Building Prefab(int faction)
            {
                // A negative faction or no prefabs gives null; otherwise the faction doesn't
                // choose which prefab is used.
                if (prefabs == null || prefabs.Length == 0 || faction < 0) return null;
                // Player-coloured parts are painted by TeamPaint at spawn, so every
                // player shares ONE tintable prefab (index 0). Older catalogs also
                // carried a red copy at index 1: prefer 0, fall back to anything set.
                if (prefabs[0] != null) return prefabs[0];
                // Falls back to the first slot that is set, for entries whose slot 0 is empty.
                for (int k = 1; k < prefabs.Length; k++) if (prefabs[k] != null) return prefabs[k];
                return null;
            }
            /// <summary>
            /// Only the three training kinds count; ManaExtractor copies and unknown base ids don't
            /// train.
            /// </summary>
            public bool Trains => Array.IndexOf(TrainingKinds, baseId) >= 0;
        }

        public List<Entry> buildings = new List<Entry>();

        public static readonly string[] BuiltIn =
        { "ManaExtractor", "Barracks", "Stable", "SiegeWorkshop" };
        public static readonly string[] TrainingKinds = { "Barracks", "Stable", "SiegeWorkshop" };

        /// <summary>Build hotkeys, in order.</summary>
        public static readonly string[] Hotkeys = { "G", "H", "J", "L", "P" };

        // Loaded once on first access; byId indexes the entries by id.
        private static BuildingCatalog instance;
        /// <summary>
        /// Set before loading, so a missing asset is not searched for again until Reload.
        /// </summary>
        private static bool loaded;
        public static BuildingCatalog Instance
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;
                    // Entries without an id are skipped; if two share an id, the later one wins.
                    instance = Resources.Load<BuildingCatalog>(ResourcePath);
                    byId.Clear();
                    if (instance != null)
                        foreach (var e in instance.buildings)
                            if (e != null && !string.IsNullOrEmpty(e.id)) byId[e.id] = e;
                }
                return instance;
            }
        }

        /// <summary>Re-read the catalog on next access, e.g. right after the editors write GameData/BuildingCatalog.asset.</summary>
        public static void Reload()
        {
            // The next Instance access reads the asset again and rebuilds byId from it.
            loaded = false;
            instance = null;
            byId.Clear();
        }

        private static readonly Dictionary<string, Entry> byId = new Dictionary<string, Entry>();

        public static Entry Get(string id)
        {
            // Reading Instance first makes sure byId is filled before the lookup.
            if (string.IsNullOrEmpty(id) || Instance == null) return null;
            return byId.TryGetValue(id, out var e) ? e : null;
        }

        /// <summary>A new list per call (nothing cached) of the entries available to a race.</summary>
        public static List<Entry> ForRace(Race race)
        {
            // Entries with an empty id are left out, the same as in the byId index.
            var list = new List<Entry>();
            if (Instance == null) return list;
            foreach (var e in Instance.buildings)
                if (e != null && !string.IsNullOrEmpty(e.id) && e.ForRace(race)) list.Add(e);
            return list;
        }

        // Path under Resources where the catalog asset is loaded from.
        public const string ResourcePath = "GameData/BuildingCatalog";
    }
}
