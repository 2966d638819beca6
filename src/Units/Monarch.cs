using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.Buildings;
using TAKSuccessor.Economy;
using TAKSuccessor.RTS;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// The race's face: the faction's monarch unit. Its death costs the faction the
    /// mana it contributed to the pool.
    /// </summary>
    [RequireComponent(typeof(Unit))]
    public class Monarch : MonoBehaviour
    {
        public const string DefaultName = "Monarch";

        /// <summary>The faction's monarch's name: the living monarch's own name, else the
        /// catalog's display name for the race's monarch, else "Monarch".</summary>
        public static string NameFor(int faction)
        {
            var m = For(faction);
            // An empty own name falls through to the catalog name.
            if (m != null && !string.IsNullOrEmpty(m.monarchName)) return m.monarchName;
            var entry = UnitCatalog.MonarchFor(Races.OfFaction(faction));
            return entry != null && !string.IsNullOrEmpty(entry.displayName)
                ? entry.displayName
                : DefaultName;
        }
        public static event System.Action<Monarch> Fallen;

        /// <summary>Fired when a monarch that was spawned after the level start comes
        /// into play.</summary>
        public static event System.Action<Monarch> Crowned;

        public string monarchName = "Monarch";

        [HideInInspector] public float manaCapacity = -1f;
        [HideInInspector] public float manaRegen = -1f;

        public Unit Unit { get; private set; }
        public int Faction => Unit ? Unit.faction : -1;

        // The monarch's contribution to its faction's pool, straight off the Unit.
        public float ManaShare => Unit != null && Unit.providesMana ? Mathf.Max(0f, Unit.poolManaCapacity) : 0f;
        public float ManaRegenShare => Unit != null && Unit.providesMana ? Mathf.Max(0f, Unit.poolManaRegen) : 0f;

        /// <summary>
        /// This holds every enabled monarch, dead or alive. For filters out dead ones and returns
        /// the first living match.
        /// </summary>
        private static readonly List<Monarch> all = new List<Monarch>();

        public static Monarch For(int faction)
        {
            foreach (var m in all)
                if (m != null && m.Unit != null && m.Unit.faction == faction && m.Unit.IsAlive) return m;
            return null;
        }

        private void Awake()
        {
            Unit = GetComponent<Unit>();
            // The handler is hooked in Awake, once per component, so disabling the component does
            // not stop the mana loss.
            Unit.Died += OnDied;
        }

        private void OnEnable() { all.Add(this); }
        private void OnDisable() { all.Remove(this); }

        private void Start()
        {
            // Monarchs standing in the world from the start are born with the match:
            // only the ones spawned later announce their coming.
            if (Time.timeSinceLevelLoad > 1f) Crowned?.Invoke(this);
        }

        private void OnDied()
        {
            // The pool may not exist for this faction. The subtraction uses the same clamped share
            // the monarch contributed.
            ManaPool.For(Unit.faction)?.RemoveMonarchMana(ManaShare);
            UnityEngine.Debug.Log($"[Monarch] {monarchName} of faction {Unit.faction} has fallen (-{ManaShare:0} mana).");
            Fallen?.Invoke(this);
        }

        /// <summary>Whether the faction's monarch can still come back: only when monarchs
        /// are expendable, none is alive, none is queued in one of its barracks, no monarch
        /// site of the faction is standing and none of its constructors plans one.</summary>
        public static bool CanRevive(int faction)
        {
            if (!MatchSettings.MonarchExpendable) return false;
            if (For(faction) != null) return false;
            foreach (var b in Barracks.All)
            {
                if (b.faction != faction)
                    continue;
                // Any queued monarch in one of the faction's barracks blocks revival.
                if (b.CountQueued(UnitType.Monarch) > 0)
                    return false; // already training his replacement
            }
            foreach (var d in Building.AllBuildings)
            {
                var site = d as UnitSite;
                if (site != null && site.faction == faction && site.IsAlive && UnitCatalog.RoleOf(site.unitId) == UnitType.Monarch)
                    return false; // his site is already standing
            }
            foreach (var u in Unit.All)
            {
                var c = u && u.faction == faction ? u.GetComponent<Constructor>() : null;
                // Only plans without a prefab are checked. Those are resolved through the catalog
                // by unitId.
                if (c != null && c.HasPlan(p => p.prefab == null && UnitCatalog.RoleOf(p.unitId) == UnitType.Monarch))
                    return false;
            }
            return true;
        }

        /// <summary>Where the faction can bring its monarch back, as the catalog names it.</summary>
        public static string RevivePlaces(int faction) =>
            UnitCatalog.MonarchRevivePlaces(Races.OfFaction(faction));
    }
}
