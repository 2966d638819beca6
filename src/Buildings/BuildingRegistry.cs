using System;
using UnityEngine;
using UnityEngine.Serialization;
using TAKSuccessor.Units;
using UnitType = TAKSuccessor.Units.UnitType;

namespace TAKSuccessor.Buildings
{
    /// <summary>
    /// Holds the prefabs for every placeable thing: the mana extractor, the three
    /// training buildings, and the units they train. Other systems (like the AI)
    /// ask this script "give me a barracks prefab for faction 1" so they do not
    /// need direct references.
    ///
    /// It also carries the <b>build / unit costs and the ghost materials</b> that
    /// the cursor and the AI's resource logic read.
    /// </summary>
    public class BuildingRegistry : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake with no duplicate check, so the last registry to wake wins; reads before
        /// any Awake see null.
        /// </summary>
        public static BuildingRegistry Instance { get; private set; }

        [Header("Mana Extractor")]
        [Tooltip("Prefab per faction index (team colours).")]
        public ManaExtractor[] extractorPrefabs;
        [Tooltip("Fallback cost when the prefab has no mana cost set (the Unit Editor sets it on the prefab).")]
        [SerializeField, FormerlySerializedAs("extractorCost")] private float extractorCostFallback = 60f;
        [Tooltip("How far from the cursor a Mana Well snaps the placement preview.")]
        public float snapDistance = 4f;

        [Header("Barracks")]
        public Barracks[] barracksPrefabs;
        [SerializeField, FormerlySerializedAs("barracksCost")] private float barracksCostFallback = 150f;

        [Header("Stable")]
        public Stable[] stablePrefabs;
        [SerializeField, FormerlySerializedAs("stableCost")] private float stableCostFallback = 200f;

        [Header("Siege Workshop")]
        public SiegeWorkshop[] siegeWorkshopPrefabs;
        [SerializeField, FormerlySerializedAs("siegeWorkshopCost")] private float siegeWorkshopCostFallback = 220f;

        /// <summary>How many entries the flat unit array used by AI faction colours should have.</summary>
        public static readonly int UnitTypeCount = Enum.GetValues(typeof(UnitType)).Length;

        /// <summary>
        /// Laid out per faction, but UnitPrefab reads only the first UnitTypeCount slots, indexed
        /// by the unit type alone.
        /// </summary>
        [Header("Units (index = faction * UnitTypeCount + UnitType)")]
        public Unit[] unitPrefabs;
        [Tooltip("Mana cost per UnitType: Swordsman, Archer, Builder, Horseman, Monarch (= cost to revive him), Catapult.")]
        public float[] unitCosts = { 40f, 50f, 45f, 70f, 250f, 120f };
        [Tooltip("Training seconds per UnitType: Swordsman, Archer, Builder, Horseman, Monarch (= revive time), Catapult.")]
        public float[] trainTimes = { 8f, 9f, 10f, 12f, 30f, 20f };

        /// <summary>The per-build cost of a type, read from its prefab (what the Unit Editor sets); a prefab
        /// with no cost yet falls back to the editable default.</summary>
        private static float Cost(Building prefab, float fallback) =>
            prefab != null && prefab.manaCost >= 0 ? prefab.manaCost : fallback;
        /// <summary>
        /// These read the first usable prefab, so the cost is the same for every faction.
        /// </summary>
        public float extractorCost => Cost(ExtractorPrefab(0), extractorCostFallback);
        public float barracksCost => Cost(BarracksPrefab(0), barracksCostFallback);
        public float stableCost => Cost(StablePrefab(0), stableCostFallback);
        public float siegeWorkshopCost => Cost(SiegeWorkshopPrefab(0), siegeWorkshopCostFallback);

        /// <summary>The built-in default mana cost of a building by its id; 0 for an unknown id.</summary>
        public static float DefaultCost(string buildingId)
        {
            // These numbers repeat the serialized fallbacks' defaults but do not follow later
            // Inspector edits to them.
            switch (buildingId)
            {
                case "ManaExtractor": return 60f;
                case "Barracks":      return 150f;
                case "Stable":        return 200f;
                case "SiegeWorkshop": return 220f;
                default:              return 0f;
            }
        }

        [Header("Placement preview")]
        public Material ghostValid;
        public Material ghostInvalid;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// The faction only has to be non-negative: element 0 is returned when present, else the
        /// first non-null one, so every faction shares one prefab.
        /// </summary>
        private static T Pick<T>(T[] arr, int faction) where T : UnityEngine.Object
        {
            if (arr == null || arr.Length == 0 || faction < 0) return null;
            if (arr[0] != null) return arr[0];
            foreach (T p in arr) if (p != null) return p;
            return null;
        }

        /// <summary>
        /// Unlike Pick, a null slot is returned as null here, with no search for another entry.
        /// </summary>
        private static T PickAt<T>(T[] arr, int i) where T : UnityEngine.Object
        {
            if (arr == null || i < 0 || i >= arr.Length) return null;
            return arr[i];
        }

        public ManaExtractor ExtractorPrefab(int faction) => Pick(extractorPrefabs, faction);
        public Barracks BarracksPrefab(int faction) => Pick(barracksPrefabs, faction);
        public Stable StablePrefab(int faction) => Pick(stablePrefabs, faction);
        public SiegeWorkshop SiegeWorkshopPrefab(int faction) => Pick(siegeWorkshopPrefabs, faction);

        /// <summary>Unit prefab for a faction, with a fallback to the built-in unit array.</summary>
        public Unit UnitPrefab(int faction, UnitType t) => UnitPrefab(faction, t.ToString());

        public float UnitCost(UnitType t) => UnitCost(t.ToString());
        public float TrainTime(UnitType t) => TrainTime(t.ToString());
        /// <summary>Mana per second spent while training a unit: its cost spread over its training time.</summary>
        public float TrainDrain(UnitType t) => TrainDrain(t.ToString());

        /// <summary>Unit prefab for a faction by its stable id (built-in or editor-made), with a fallback to the built-in unit array.</summary>
        public Unit UnitPrefab(int faction, string id)
        {
            UnitCatalog.Entry entry = UnitCatalog.Get(id);
            // A catalog entry wins over the built-in array whenever it has a prefab for this
            // faction.
            if (entry != null && entry.Prefab(faction) != null) return entry.Prefab(faction);
            // No catalog entry (or no prefab for it): fall back to the built-in unit array.
            if (faction < 0 || !Enum.TryParse(id, out UnitType t)) return null;
            return PickAt(unitPrefabs, (int)t);
        }

        public float UnitCost(string id)
        {
            UnitCatalog.Entry entry = UnitCatalog.Get(id);
            if (entry != null) return entry.cost;
            // Catalog cost wins; past the end of unitCosts, Catapult costs 120 and any other type
            // 50, and an unknown id costs 50.
            return Enum.TryParse(id, out UnitType t) ? (t < (UnitType)unitCosts.Length ? unitCosts[(int)t] : (t == UnitType.Catapult ? 120f : 50f)) : 50f;
        }

        public float TrainTime(string id)
        {
            UnitCatalog.Entry entry = UnitCatalog.Get(id);
            // Catalog times are clamped to at least 0.1 s so TrainDrain never divides by zero or a
            // tiny value.
            if (entry != null) return Mathf.Max(0.1f, entry.trainTime);
            // The built-in array values are not clamped here; TrainDrain clamps them itself.
            return Enum.TryParse(id, out UnitType t) ? (t < (UnitType)trainTimes.Length ? trainTimes[(int)t] : (t == UnitType.Catapult ? 20f : 10f)) : 10f;
        }

        /// <summary>
        /// Example: a Horseman at 70 mana over 12 s drains about 5.83 mana per second.
        /// </summary>
        public float TrainDrain(string id) => UnitCost(id) / Mathf.Max(0.1f, TrainTime(id));

        /// <summary>The mana to spend to build/train this: a unit site's unit cost, else its prefab's set cost
        /// (the Unit Editor sets it on the prefab), else the built-in fallback by type, else 0. This governs
        /// both what the AI and a local order actually spend.</summary>
        public float CostOf(Building b)
        {
            // A unit site is charged for its unit, whatever cost its own prefab carries.
            if (b is UnitSite site) return UnitCost(site.unitId);          // swordsman / archer / builder
            if (b != null && b.manaCost >= 0) return b.manaCost;           // editor / prefab value
            // Stable and SiegeWorkshop derive from Barracks, so they must be tested before
            // Barracks or they would get its cost.
            if (b is ManaExtractor) return extractorCostFallback;
            if (b is Stable) return stableCostFallback;
            if (b is SiegeWorkshop) return siegeWorkshopCostFallback;
            if (b is Barracks) return barracksCostFallback;
            return 0f;
        }
    }
}
