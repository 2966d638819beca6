using TAKSuccessor.Buildings;
using TAKSuccessor.RTS;
using UnityEngine;

namespace TAKSuccessor.Units
{
    // What a footman does at a queued spot — raise a building, or train a unit. Described, not started,
    // until the builder walks it there: a queued building starts its site (and spends its mana) with the
    // hammer swinging, like everything else a builder does. A unit start puts down a
    // construction site and drips in its cost on the way.
    public class BuildPlan
    {
        public Building prefab;             // the building when set (used for searching/start); null means a unit
        public string unitId;               // the unit when prefab is null — trained in a UnitSite
        public Vector3 position;            // flat ground when no stone is set...
        public Quaternion rotation;
        public SacredStone stone;           // ...else its extractor stands on this unowned sacred stone
        public int faction;
        public Building site;               // set once a builder has started it (walked and built/placed)
        public bool failed;                 // the place turned out to be taken / blocked; abandoned
        public bool Started => site != null;
        // The half-built thing already raised for this spot and job (same faction, same building — or unit —
        // at that spot), if any. A second footman walking here joins it instead of raising a duplicate —
        // several builders can help on one site.
        private Building SameBuildHere()
        {
            // A stone plan only ever matches the extractor on that stone; a unit plan (null
            // prefab) never matches there.
            if (stone != null)
            {
                ManaExtractor ex = stone.occupant;
                return ex != null && ex.faction == faction && !ex.IsComplete && ex.IsAlive &&
                       prefab != null && ex.DisplayName == prefab.DisplayName ? ex : null;
            }
            var all = Building.AllBuildings;
            for (int i = 0; i < all.Count; i++)
            {
                var b = all[i];
                if (b == null || b.faction != faction || b.IsComplete || !b.IsAlive) continue;
                bool same = prefab != null
                    ? b.GetType() == prefab.GetType() && b.DisplayName == prefab.DisplayName
                    : b is UnitSite us && us.unitId == unitId;
                if (!same) continue;
                // Distance is measured flat, so a site on a slope still counts as the same spot.
                var d = (b.transform.position - position);
                d.y = 0f;
                // Joining needs the site within three quarters of the footprint, but never less
                // than 0.6 so tiny footprints still match; a radius of 4 gives 3.
                if (d.magnitude < Mathf.Max(0.6f, Radius * 0.75f)) return b;
            }
            return null;
        }
        /// <summary>
        /// A plan whose site has been destroyed or finished and fully repaired counts as done, as
        /// does a blocked one.
        /// </summary>
        public bool Done => failed || (site != null && !Constructor.HasWork(site));
        public string Name => prefab != null ? prefab.DisplayName : UnitCatalog.DisplayName(unitId);
        /// <summary>
        /// A unit missing from the catalog, or listed with tier 0, is treated as tier 1.
        /// </summary>
        public int Tier => prefab != null ? prefab.Tier : Mathf.Max(1, UnitCatalog.Get(unitId)?.tier ?? 1);
        public Vector3 Center => stone != null ? stone.TopPosition : position;
        public float Radius
        {
            get
            {
                if (prefab != null) return prefab.footprintRadius;
                // Without a registry or a prefab for this faction the unit footprint falls back to
                // 1; a known body is never taken as under 0.5.
                var u = BuildingRegistry.Instance ? BuildingRegistry.Instance.UnitPrefab(faction, unitId) : null;
                return u ? Mathf.Max(0.5f, u.bodyRadius) : 1f;
            }
        }
        // The building for this job: the half-built one already raised here (two footmen queued for the
        // same spot both get it), else a new one — or null when blocked (the sacred stone is taken, or
        // something stands on the ground). A unit's footprint is enough for the clear test — it's about
        // body radius.
        public Building TryStart(out string blocked)
        {
            blocked = null;
            if (site != null)
            {
                // A dead site is returned as null without setting failed, so Done turns true
                // through HasWork rather than through failed.
                if (!site.IsAlive) return null;      // its site got destroyed — the plan is over
                return site;
            }
            var same = SameBuildHere();
            // Joining records the shared site here too, so later calls return it straight away.
            if (same != null) return site = same;
            if (stone != null)
            {
                // A taken stone marks the plan failed for good; no other builder will retry it.
                if (!stone.IsFree) { failed = true; blocked = "The Mana Well for the " + Name + " is taken"; return null; }
                site = ManaExtractor.Place(prefab as ManaExtractor, stone, faction);
            }
            else
            {
                if (!SelectionManager.IsClearFor(prefab == null ? unitId : null, position, Radius, true))
                {
                    failed = true; blocked = "The spot for the " + Name + " is blocked";
                    return null;
                }
                // Only Barracks, extractors and unit sites can be placed; any other prefab leaves
                // site null and the plan fails below.
                site = prefab is Barracks barracks ? Barracks.Place(barracks, position, rotation, faction)
                     : prefab != null ? null
                     : UnitSite.Place(unitId, position, rotation, faction);
            }
            if (site == null) { failed = true; blocked = "The " + Name + " couldn't be started"; }
            return site;
        }
    }
}
