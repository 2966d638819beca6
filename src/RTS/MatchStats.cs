/*
 * Keeps per-faction tallies in static arrays indexed by faction number, which the scoreboard reads
 * through Score. Hook runs once at subsystem registration, before any scene loads. It subscribes
 * every handler and then zeroes the arrays. After that, the game events drive all updates, and
 * each MatchStarted zeroes the arrays again. Every handler drops faction indexes outside
 * 0..MaxPlayers-1, so a bad faction never throws.
 */
using TAKSuccessor.Buildings;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.RTS
{
    // Per-faction combat + production counters for the end-of-match scoreboard. Reset at every
    // match start (MatchSettings.MatchStarted). Fed by the Unit.AnyKilled / Building.AnyDestroyed /
    // Barracks.AnyUnitTrained / UnitSite.AnyUnitBuilt events.
    public static class MatchStats
    {
        public static readonly int[] Built = new int[Players.MaxPlayers];   // units this faction produced/built
        public static readonly int[] Kills = new int[Players.MaxPlayers];   // opposing units + buildings destroyed by this faction
        public static readonly int[] Losses = new int[Players.MaxPlayers];  // this faction's units + buildings lost
        public static readonly float[] OutAt = new float[Players.MaxPlayers]; // match-elapsed seconds at elimination (0 = still in)

        /// <summary>
        /// Weights kills 10, units built 5 and losses -2, clamped at zero. For example, 3 kills, 4
        /// built and 10 losses give 30+20-20=30, while 40 losses would give -30, which is reported
        /// as 0. An out-of-range faction also scores 0.
        /// </summary>
        public static int Score(int f)
        {
            if (!Ok(f)) return 0;
            return Mathf.Max(0, Kills[f] * 10 + Built[f] * 5 - Losses[f] * 2);
        }

        static bool Ok(int f) { return f >= 0 && f < Players.MaxPlayers; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook()
        {
            // Removing each handler before adding it keeps handlers from being attached twice if
            // Hook runs again while the statics persist.
            MatchSettings.MatchStarted -= Reset; MatchSettings.MatchStarted += Reset;
            Unit.AnyKilled -= OnUnitKilled; Unit.AnyKilled += OnUnitKilled;
            Building.AnyDestroyed -= OnBuildingDestroyed; Building.AnyDestroyed += OnBuildingDestroyed;
            TAKSuccessor.Buildings.Barracks.AnyUnitTrained -= OnTrained; TAKSuccessor.Buildings.Barracks.AnyUnitTrained += OnTrained;
            UnitSite.AnyUnitBuilt -= OnSiteBuilt; UnitSite.AnyUnitBuilt += OnSiteBuilt;
            GameOutcome.PlayerDefeated -= OnDefeated; GameOutcome.PlayerDefeated += OnDefeated;
            Reset();
        }

        static void Reset()
        {
            System.Array.Clear(Built, 0, Built.Length);
            System.Array.Clear(Kills, 0, Kills.Length);
            System.Array.Clear(Losses, 0, Losses.Length);
            System.Array.Clear(OutAt, 0, OutAt.Length);
        }

        static void OnUnitKilled(Unit victim, Unit killer)
        {
            if (victim == null) return;
            // The victim's faction takes a loss whatever the cause, but only an enemy killer earns
            // a kill. A null killer or friendly fire adds a loss and no kill.
            if (Ok(victim.faction)) Losses[victim.faction]++;
            if (killer != null && Ok(killer.faction) && Players.AreEnemies(killer.faction, victim.faction))
                Kills[killer.faction]++;
        }
        static void OnBuildingDestroyed(Building b, Unit killer)
        {
            if (b == null) return;
            if (Ok(b.faction)) Losses[b.faction]++;
            if (killer != null && Ok(killer.faction) && Players.AreEnemies(killer.faction, b.faction))
                Kills[killer.faction]++;
        }
        static void OnTrained(Buildings.Barracks b, Unit u)
        {
            if (u != null && Ok(u.faction)) Built[u.faction]++;
        }
        static void OnSiteBuilt(UnitSite s, Unit u)
        {
            if (u != null && Ok(u.faction)) Built[u.faction]++;
        }
        static void OnDefeated(int f)
        {
            // Stores elapsed match time, not absolute time. A second defeat event for the same
            // faction overwrites the earlier value.
            if (Ok(f)) OutAt[f] = Time.time - MatchSettings.MatchStartTime;
        }
    }
}
