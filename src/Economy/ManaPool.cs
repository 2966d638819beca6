using System.Collections.Generic;
using TAKSuccessor.Buildings;
using TAKSuccessor.RTS;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.Economy
{
    /// Per-faction, ONE mana pool - the whole economy.
    ///
    /// The pool's storage is `baseCapacity` + every completed Mana Crystal's
    /// capacity + the capacity of every living unit that provides mana. Its
    /// passive income is `baseRegen` + the crystals' regen + those units' regen.
    /// `startFull` fills the pool to its storage once the match starts.
    ///
    /// Consumers register a drain rate each frame through `Draw`; the pool settles
    /// it once in LateUpdate. When the pool runs dry and demand exceeds income,
    /// `Efficiency` drops to the fraction of demand the income covers.
    [DefaultExecutionOrder(-50)]
    public class ManaPool : MonoBehaviour
    {
        /// <summary>
        /// One pool per faction; a pool enabled later for the same faction replaces the earlier
        /// entry.
        /// </summary>
        static readonly Dictionary<int, ManaPool> byFaction = new Dictionary<int, ManaPool>();
        public static ManaPool For(int faction) => byFaction.TryGetValue(faction, out var p) ? p : null;

        public int faction;
        public float mana = 1f;
        [Tooltip("Fill the pool to its storage (base + Monarch + any crystals) when the match starts.")]
        public bool startFull = true;

        [Header("Base (no extractors)")]
        public float baseCapacity = 1f;
        public float baseRegen;

        [Header("Per completed Mana Crystal (default - each crystal's own values from the Unit Editor win)")]
        public float capacityPerExtractor = 1000f;
        public float regenPerExtractor = 20f;

        private float demandThisFrame;
        private bool filledAtStart;

        /// The Monarch this pool belongs to.
        public Monarch Monarch => Monarch.For(faction);

        public int Extractors { get; private set; }
        public float CrystalCapacity { get; private set; }
        public float CrystalRegen { get; private set; }
        public int ManaUnits { get; private set; }
        public float UnitCapacity { get; private set; }
        public float UnitRegen { get; private set; }
        public float Capacity => baseCapacity + CrystalCapacity + UnitCapacity;
        public float Income => baseRegen + CrystalRegen + UnitRegen;
        public float Regen => Income;
        public float Demand { get; private set; }
        public float Drain => Demand * Efficiency;
        /// <summary>
        /// A full pool whose income covers the drain reports 0, since the clamp throws the surplus
        /// away; the 0.01 allows for float rounding at the cap.
        /// </summary>
        public float Net => mana >= Capacity - 0.01f && Income >= Drain ? 0f : Income - Drain;
        public bool Stalled => Efficiency < 0.999f;
        /// 1 = demand fully served, less = the share of demand the income covers
        /// while the pool is empty.
        public float Efficiency { get; private set; } = 1f;

        void OnEnable() => byFaction[faction] = this;
        /// <summary>
        /// Only remove the entry if it is still this pool, so disabling a replaced pool cannot
        /// unregister its replacement.
        /// </summary>
        void OnDisable() { if (For(faction) == this) byFaction.Remove(faction); }

        /// Register this frame's drain rate and return the share of it that is
        /// served (the last settled `Efficiency`).
        public float Draw(float ratePerSecond)
        {
            // Zero or negative rates are not recorded and report full service, so a pool can't be
            // refilled through Draw.
            if (ratePerSecond <= 0f) return 1f;
            demandThisFrame += ratePerSecond;
            // The value returned is last frame's Efficiency, since demand is only settled in
            // LateUpdate; [DefaultExecutionOrder(-50)] makes this pool's Update, which refreshes
            // income, run before most consumers.
            return Efficiency;
        }
        /// Convenience for a unit, project, or passive tick that knows its faction.
        public static float DrawFor(int faction, float ratePerSecond)
        {
            var p = For(faction);
            return p != null ? p.Draw(ratePerSecond) : 1f;
        }

        static readonly List<Building> decayScratch = new List<Building>();

        void Update()
        {
            int n = 0;
            float extraCap = 0f, extraRegen = 0f;
            foreach (var e in ManaExtractor.All)
            {
                if (e.faction != faction || !e.IsComplete) continue;
                n++;
                extraCap += e.CapacityFor(this);
                extraRegen += e.RegenFor(this);
            }
            Extractors = n;
            CrystalCapacity = extraCap;
            CrystalRegen = extraRegen;

            n = 0;
            extraCap = 0f;
            extraRegen = 0f;
            foreach (var u in Unit.All)
            {
                // Both null and destroyed units are skipped; negative per-unit values are floored
                // at zero so no unit can lower the pool's capacity or income.
                if (!u || u.faction != faction || !u.providesMana || !u.IsAlive) continue;
                n++;
                extraCap += Mathf.Max(0f, u.poolManaCapacity);
                extraRegen += Mathf.Max(0f, u.poolManaRegen);
            }
            ManaUnits = n;
            UnitCapacity = extraCap;
            UnitRegen = extraRegen;

            // Net puppets only mirror the host's pool.
            if (Networking.Net.Puppet) return;

            // The fill waits until setup ends, so capacity from crystals and units placed during
            // setup is included; after that it happens only once.
            if (startFull && !filledAtStart && !MatchSettings.InSetup)
            {
                mana = Capacity;
                filledAtStart = true;
            }

            // Unfinished buildings are copied to a list first because TickDecay can remove or
            // destroy a building while AllBuildings is being looped; the null check skips any
            // destroyed in the meantime.
            decayScratch.Clear();
            foreach (var b in Building.AllBuildings)
                if (b.faction == faction && !b.IsComplete) decayScratch.Add(b);
            foreach (var b in decayScratch)
                if (b) b.TickDecay(Time.deltaTime);
            foreach (var b in Building.AllBuildings)
                if (b.faction == faction && b.IsComplete) b.TickRegen(Time.deltaTime);
        }

        /// Net puppet hook: mirror the host's pool state.
        public void NetSet(float m, float demand, float efficiency)
        {
            mana = m;
            Demand = demand;
            Efficiency = efficiency;
        }

        void LateUpdate()
        {
            if (TAKSuccessor.Networking.Net.Puppet)
            {
                demandThisFrame = 0f;
                return;
            }

            float dt = Time.deltaTime;

            float demand = demandThisFrame;
            // Cleared right after reading, so each frame's Draw calls are counted only once.
            demandThisFrame = 0f;
            Demand = demand;
            float drawn = demand * Efficiency;
            mana += (Income - drawn) * dt;
            mana = Mathf.Clamp(mana, 0f, Capacity);
            // Efficiency is only reduced when the pool is empty and demand is above income.
            // Example: income 20, demand 50 gives 0.4 for the next frame.
            if (mana <= 0.01f && demand > Income)
            {
                Efficiency = Mathf.Clamp01(Income / demand);
            }
            else
            {
                Efficiency = 1f;
            }
        }

        public bool CanAfford(float amount) => mana >= amount;

        /// Deduct an up-front cost from the pool, never below zero.
        public void RemoveMonarchMana(float amount)
        {
            mana = Mathf.Max(0f, mana - amount);
            // Also caps at Capacity, so a lowered storage trims the stored mana here too.
            mana = Mathf.Min(mana, Capacity);
        }
    }
}
