using System;
using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.RTS;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// The data-driven unit catalogue (Resources/GameData/UnitCatalog.asset, built and edited in
    /// the Unit Editor): each unit has one behaviour Role plus a look that points at another unit's
    /// model and animations, so adding units is pure data.
    /// Without a catalogue asset, no unit can be trained.
    /// </summary>
    [CreateAssetMenu(menuName = "TAK Successor/Unit Catalog")]
    public class UnitCatalog : ScriptableObject
    {
        public List<Entry> units = new List<Entry>();

        /// <summary>
        /// The places a unit can be trained at (Unit Editor "Trained at"); the order inside each panel
        /// comes from Train order.
        /// </summary>
        public static readonly string[] TrainingBuildings = { "Barracks", "Stable", "SiegeWorkshop", "Builders" };

        /// <summary>The place key of units put up by builders like a building.</summary>
        public const string Builders = "Builders";

        public const string ResourcePath = "GameData/UnitCatalog";

        static UnitCatalog instance;
        static bool loaded;
        /// <summary>
        /// Loads on first use only; later ids replace earlier ones with the same id, and null or
        /// empty-id rows are skipped. A missing asset is remembered too, so it is not retried until
        /// Reload.
        /// </summary>
        public static UnitCatalog Instance
        { get { if (!loaded) { loaded = true; instance = Resources.Load<UnitCatalog>(ResourcePath); byId.Clear(); if (instance != null) foreach (var e in instance.units) if (e != null && !string.IsNullOrEmpty(e.id)) byId[e.id] = e; } return instance; } }

        /// <summary>Re-read the catalogue next access (tools call this after saving / importing).</summary>
        public static void Reload() { loaded = false; instance = null; byId.Clear(); }

        [Serializable]
        public class Entry
        {
            public string id;
            public string displayName;
            [Tooltip("Behaviour category used by the AI, alerts and special rules (Monarch = the race's leader).")] public UnitType role;
            [Tooltip("Id of the unit whose model and animations this unit uses (its own id for built-ins).")] public string look;
            [Tooltip("Optional model file (e.g. Assets/Models/Units/ArmoredKnight.fbx) shown instead of the look unit's model; it plays the look unit's animations.")] public string model;
            [Tooltip("Barracks, Stable, SiegeWorkshop, Builders (put up by builders like a building), or empty (not trained).")] public string trainedAt;
            [Tooltip("Position among the building's units (panel order / hotkeys Z, X, C).")] public int trainOrder;
            [Tooltip("Second place that trains / makes it (optional), and its position in that panel.")] public string trainedAt2;
            public int trainOrder2;
            [Tooltip("Third place that trains / makes it (optional), and its position in that panel.")] public string trainedAt3;
            public int trainOrder3;
            /// <summary>
            /// Prefab() returns index 0 when it is set and only falls back to other slots when it
            /// is empty.
            /// </summary>
            [Tooltip("The unit's prefab (index 0), used by every player and coloured at runtime (TeamPaint). Older catalogs also held a red copy at index 1.")] public Unit[] prefabs;
            /// <summary>
            /// Compared with the Race enum cast to int in ForRace, so the enum order must match
            /// these indices.
            /// </summary>
            [Tooltip("-1 = every race; otherwise the Race index (0 = Race1 ...).")] public int race = -1;
            [Tooltip("Tech tier set in the Unit Editor (a label for now: no effect in the game yet).")] public int tier = 1;
            public float cost = 50f;
            public float trainTime = 10f;

            /// <summary>True when this unit is trained at the named building (checks the first, second and third place).</summary>
            public bool TrainedAt(string key) { return !string.IsNullOrEmpty(key) && (trainedAt == key || trainedAt2 == key || trainedAt3 == key); }

            /// <summary>Its position among that building's units (0 when not trained there).</summary>
            public int OrderAt(string key) { return trainedAt == key ? trainOrder : trainedAt2 == key ? trainOrder2 : trainedAt3 == key ? trainOrder3 : 0; }
            /// <summary>True when the unit is trained at any place.</summary>
            public bool Trained { get { return !string.IsNullOrEmpty(trainedAt) || !string.IsNullOrEmpty(trainedAt2) || !string.IsNullOrEmpty(trainedAt3); } }

            public bool ForRace(Race r) { return race < 0 || race == (int)r; }

            /// <summary>The unit's prefab, whichever side built it (the first filled slot).</summary>
            public Unit Prefab(int faction)
            {
                // The faction is only checked for being negative; every side gets the same prefab.
                if (prefabs == null || prefabs.Length == 0 || faction < 0) return null;
                if (prefabs[0] != null) return prefabs[0];
                foreach (var p in prefabs) if (p != null) return p;
                return null;
            }
        }

        static readonly Dictionary<string, Entry> byId = new Dictionary<string, Entry>();

        public static bool Available { get { return Instance != null; } }

        public static Entry Get(string id)
        {
            // Reading Instance also fills byId, so it must come before the lookup.
            if (string.IsNullOrEmpty(id) || Instance == null) return null;
            Entry e;
            return byId.TryGetValue(id, out e) ? e : null;
        }

        /// <summary>Behaviour category (enum name fallback keeps save ids working without the catalogue).</summary>
        public static UnitType RoleOf(string id)
        {
            var e = Get(id);
            if (e != null) return e.role;
            UnitType t;
            // Ids missing from the catalogue that match a UnitType name keep that role; anything
            // else counts as a Swordsman.
            return Enum.TryParse(id, out t) ? t : UnitType.Swordsman;
        }

        public static string DisplayName(string id)
        {
            var e = Get(id);
            if (e != null && !string.IsNullOrEmpty(e.displayName)) return e.displayName;
            UnitType t;
            // Without a catalogue row or an enum match, the raw id is shown.
            return Enum.TryParse(id, out t) ? UnitNames.Of(t) : id;
        }

        /// <summary>Units (monarchs excluded) trained at the named building, ordered by train order then id.</summary>
        public static List<Entry> TrainableAt(string buildingKey, Race race)
        {
            var list = new List<Entry>();
            if (Instance == null) return list;
            foreach (var e in Instance.units)
                if (e != null && e.role != UnitType.Monarch && e.TrainedAt(buildingKey) && e.ForRace(race)) list.Add(e);
            // Ties in train order fall back to an ordinal id compare, so the panel order is stable
            // no matter how the list is ordered.
            list.Sort((a, b) => a.OrderAt(buildingKey) == b.OrderAt(buildingKey) ? string.CompareOrdinal(a.id, b.id) : a.OrderAt(buildingKey).CompareTo(b.OrderAt(buildingKey)));
            return list;
        }

        /// <summary>The race's units put up by builders ("Builders" rows).</summary>
        public static List<Entry> BuiltByBuilders(Race race) { return TrainableAt(UnitCatalog.Builders, race); }

        /// <summary>
        /// Whether the monarch is revived at this place ("Barracks", "Stable", "SiegeWorkshop"), decided by the race's
        /// Monarch row (its "Trained at" places - empty = nowhere). Races without a monarch row keep the barracks.
        /// </summary>
        public static bool MonarchRevivedAt(Race race, string key)
        {
            var m = MonarchFor(race);
            // A monarch row with no places returns false for every key, while a race with no
            // monarch row at all can use only the Barracks.
            return m != null ? m.TrainedAt(key) : key == "Barracks";
        }

        /// <summary>
        /// Display name of any production place by key: the built-in places by name, then a building from the
        /// building catalogue, then a unit.
        /// </summary>
        public static string PlaceName(string key)
        {
            switch (key)
            {
                case "Barracks": return "Barracks";
                case "Stable": return "Stable";
                case "SiegeWorkshop": return "Siege Workshop";
                case Builders: return "any builder";
            }
            var b = Buildings.BuildingCatalog.Get(key);
            if (b != null) return string.IsNullOrEmpty(b.displayName) ? b.id : b.displayName;
            return DisplayName(key);
        }

        /// <summary>"Barracks", or e.g. "Barracks or Stable", for a race's monarch.</summary>
        public static string MonarchRevivePlaces(Race race)
        {
            var m = MonarchFor(race);
            if (m == null) return "Barracks";
            var parts = new List<string>();
            foreach (var p in new[] { m.trainedAt, m.trainedAt2, m.trainedAt3 })
                if (!string.IsNullOrEmpty(p)) parts.Add(PlaceName(p));
            // A monarch row that has no filled places reads "nowhere".
            return parts.Count > 0 ? string.Join(" or ", parts) : "nowhere";
        }

        /// <summary>The race's Monarch (or fallback) catalogue row.</summary>
        public static Entry MonarchFor(Race race)
        {
            if (Instance == null) return null;
            Entry global = null;
            foreach (var e in Instance.units)
            {
                if (e == null || e.role != UnitType.Monarch) continue;
                // A row for this exact race beats any every-race row, wherever it sits in the
                // list.
                if (e.race == (int)race) return e;
                // Of the every-race monarch rows, only the first one found counts.
                if (e.race < 0 && global == null) global = e;
            }
            return global;
        }
    }
}
