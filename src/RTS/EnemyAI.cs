using System.Collections.Generic;
using System.Linq;
using TAKSuccessor.Buildings;
using TAKSuccessor.Economy;
using TAKSuccessor.Maps;
using TAKSuccessor.Units;
using UnityEngine;
using Monarch = TAKSuccessor.Units.Monarch;

namespace TAKSuccessor.RTS
{
    // A simple AI opponent for one faction. Every action goes through the same calls a player's orders use:
    // Constructor.Build, Barracks.Place / Enqueue, ManaExtractor.Place, Formation.Order and Unit.MoveTo.
    //
    // Attach to a GameObject and set the faction to control in "aiFaction".
    //
    // Each think cycle (every "thinkInterval" seconds, once setup is over and while the game is running) it does,
    // in order:
    //   1. Economy. Idle Builders first finish the faction's unfinished Mana Extractor, main hall, Stable or Siege
    //      Workshop. Otherwise: with no main hall, an Extractor at the nearest free Sacred Stone if none is owned,
    //      else a Barracks near home; with one, a Stable (once "stableAfterExtractors" Extractors are complete, or
    //      when no free stone is within "expansionRadius"), then a Siege Workshop once the Stable is finished,
    //      then more Extractors.
    //   2. Production. The Monarch is revived first when possible. Idle Barracks queue Builders up to
    //      "minBuilders", otherwise another unit; the Stable and the Siege Workshop train Horsemen / Catapults to
    //      hold their share of the fighting units. Mana is saved for Extractors and the Stable while those are due.
    //   3. The Monarch walks back home when he is idle and further away than "monarchLeash".
    //   4. Defence. If an enemy unit is within "defendRadius" of home, every idle fighting unit is sent there.
    //   5. Attack waves. Once the gathering timer (first wave "firstAttackDelay" after start, then
    //      "attackInterval" after a wave is destroyed) is up and at least "minAttackGroupSize" idle fighting units
    //      exist, they form the attack group and are sent at the enemy cluster nearest to them, or at the nearest
    //      enemy building when no enemy unit is visible. Members that go idle are sent again. When the group is
    //      down to 0 members it goes back to gathering.
    //
    // The Monarch never counts as a fighting unit; Builders only do when "sendBuildersToFight" is set.
    public class EnemyAI : MonoBehaviour
    {
        public int aiFaction = 1;

        [Tooltip("Seconds after start before the first attack.")]
        public float firstAttackDelay = 20f;
        [Tooltip("Seconds between the end of one attack wave and the next.")]
        public float attackInterval = 30f;
        public int minAttackGroupSize = 4;
        public float defendRadius = 18f;
        [Tooltip("Only build on Mana Wells within this distance of home.")]
        public float expansionRadius = 30f;
        [Tooltip("Save mana for new extractors (instead of training) until this many are owned.")]
        public int reserveUntilExtractors = 3;
        [Tooltip("Keep at least this many builders (trains more at the Barracks).")]
        public int minBuilders = 3;
        [Tooltip("Build a Stable once this many Mana Extractors are owned (0 = never).")]
        public int stableAfterExtractors = 3;
        [Tooltip("The Monarch walks back home if he wanders further than this (when idle).")]
        public float monarchLeash = 12f;
        [Tooltip("Aim for roughly this share of Horsemen among the AI's fighting units.")]
        [Range(0f, 1f)] public float horsemanShare = 0.35f;
        [Tooltip("Build a Siege Workshop once the Stable is finished.")]
        public bool buildSiegeWorkshop = true;
        [Tooltip("Aim for roughly this share of Catapults among the AI's fighting units.")]
        [Range(0f, 1f)] public float catapultShare = 0.20f;

        public float thinkInterval = 1f;
        public bool logDecisions = true;

        // Whether Builders count as fighting units (defence and attack waves).
        public bool sendBuildersToFight;

        // Units of the current attack wave.
        private readonly List<Unit> attackGroup = new List<Unit>();

        private enum State { Gathering, Attacking }

        private State  state;
        private Vector3 homePosition;

        private float nextThink;
        private float nextAttackTime;                    // gathering timer; a wave launches when it is up

        // ----- think cycle ------------------------------------------------------------------------

        private void Start()
        {
            // Home is fixed once at start, at the centre of the faction's units, and never follows
            // later buildings.
            homePosition   = Formation.Centroid(Unit.All.Where(u => u.faction == aiFaction).ToList());
            nextAttackTime = Time.time + firstAttackDelay;
        }

        private void Update()
        {
            var outcome = GameOutcome.Instance;
            if (outcome != null && outcome.IsOver) return;

            // Nothing is thought about, and the gathering timer doesn't run, until setup is over.
            // The first wave's clock starts when the match does.
            if (MatchSettings.InSetup)
            {
                // The timer is pushed forward every frame during setup, so the first wave comes
                // firstAttackDelay after setup ends.
                nextAttackTime = Time.time + firstAttackDelay;
                return;
            }

            if (Time.time < nextThink) return;
            nextThink = Time.time + thinkInterval;

            Think();
        }

        private void Think()
        {
            var mine = Unit.All.Where(u => u.faction == aiFaction && u.IsAlive).ToList();
            // With no living units, economy, training and waves are all skipped.
            if (mine.Count == 0) return;                 // wiped out; nothing left to drive this faction

            ManageEconomy(mine);
            ManageTraining(mine);
            KeepMonarchHome(mine);

            var enemies   = Unit.All.Where(u => Players.AreEnemies(u.faction, aiFaction) && u.IsAlive && !u.Cloaked).ToList();
            var buildings = Building.AllBuildings.Where(b => Players.AreEnemies(b.faction, aiFaction) && b.IsAlive).ToList();
            // This return also skips defence and wave bookkeeping. An attack group keeps its state
            // until an enemy reappears.
            if (enemies.Count == 0 && buildings.Count == 0) return;   // nothing of theirs to go for

            // ----- 1. Defence: somebody is knocking at home --------------------------------------
            var intruder = enemies
                .Where(e => (e.transform.position - homePosition).sqrMagnitude < defendRadius * defendRadius)
                .OrderBy(e => (e.transform.position - homePosition).sqrMagnitude)
                .FirstOrDefault();

            if (intruder != null)
            {
                var defenders = mine.Where(u => u.IsIdle && CanFight(u)).ToList();
                if (defenders.Count > 0)
                {
                    // Attack-move lets defenders engage anything met on the way to the intruder.
                    Formation.Order(defenders, intruder.transform.position, attackMove: true);
                    Log($"Defending home with {defenders.Count} units");
                }
            }

            // ----- 2. Waves ---------------------------------------------------------------------
            attackGroup.RemoveAll(u => u == null || !u.IsAlive);

            if (state == State.Attacking)
            {
                if (attackGroup.Count == 0)
                {
                    state          = State.Gathering;
                    nextAttackTime = Time.time + attackInterval;
                    Log($"Attack wave destroyed. Next wave in {attackInterval:0}s");
                }
                else
                {
                    // Send the group's idle members at a target again.
                    var idle = attackGroup.Where(u => u.IsIdle).ToList();
                    if (idle.Count > 0)
                        Formation.Order(idle, AttackTarget(Formation.Centroid(idle), enemies, buildings), attackMove: true);
                }
                // While a wave is out, no new wave gathers; the next starts only after this one is
                // wiped out.
                return;
            }

            // state == Gathering
            if (Time.time < nextAttackTime) return;

            var available = mine.Where(u => u.IsIdle && CanFight(u)).ToList();
            if (available.Count >= minAttackGroupSize)
            {
                // Members left over from a previous wave are cleared before the new roster is set.
                attackGroup.Clear();
                attackGroup.AddRange(available);
                state = State.Attacking;
                Formation.Order(available, AttackTarget(Formation.Centroid(available), enemies, buildings), attackMove: true);
                Log($"Launching attack with {available.Count} units");
            }
            else
            {
                // A short retry keeps gathering responsive without waiting a full attackInterval.
                nextAttackTime = Time.time + 5f;         // not enough units yet, check again soon
            }
        }

        // ----- economy ----------------------------------------------------------------------------

        private void ManageEconomy(List<Unit> mine)
        {
            // Builders already constructing, or busy with other orders, are left out.
            var builders = mine
                .Select(u => u.GetComponent<Constructor>())
                .Where(c => c != null && !c.IsBuilding && c.GetComponent<Unit>().IsIdle)
                .ToList();
            if (builders.Count == 0) return;

            // Finish what was started before building anything new.
            Building unfinished = ManaExtractor.All.FirstOrDefault(e => e.faction == aiFaction && !e.IsComplete);
            if (unfinished == null) unfinished = Barracks.All.FirstOrDefault(b => b.faction == aiFaction && !b.IsComplete && b.IsMainHall);
            if (unfinished == null) unfinished = Stable.AllStables.FirstOrDefault(s => s.faction == aiFaction && !s.IsComplete);
            if (unfinished == null) unfinished = SiegeWorkshop.AllWorkshops.FirstOrDefault(s => s.faction == aiFaction && !s.IsComplete);

            if (unfinished != null)
            {
                var able = builders.Where(b => b.CanBuild(unfinished)).ToList();
                foreach (var builder in able) builder.Build(unfinished);
                // Only returns when someone could help. Otherwise the builders fall through to new
                // construction.
                if (able.Count > 0) return;
            }

            var         reg  = BuildingRegistry.Instance;
            ManaPool    pool = ManaPool.For(aiFaction);
            if (reg == null || pool == null) return;

            // The nearest free sacred stone close to home.
            SacredStone stone = SacredStone.FindNearestFree(homePosition, expansionRadius);
            int extractors = ManaExtractor.All.Count(e => e.faction == aiFaction);

            // No main hall yet: a Mana Crystal first if none is owned, otherwise a Barracks.
            if (!Barracks.All.Any(b => b.faction == aiFaction && b.IsMainHall))
            {
                if (extractors == 0 && stone != null)
                {
                    ManaExtractor firstCrystal = ManaExtractor.Place(reg.ExtractorPrefab(aiFaction), stone, aiFaction);
                    // If placement fails, the builders stay idle until the next cycle.
                    if (firstCrystal == null) return;

                    foreach (var builder in builders) builder.Build(firstCrystal);
                    Log($"Opening: building a Mana Crystal with {builders.Count} builder(s)");
                }
                else
                {
                    TryBuildBarracks(builders, reg, pool);
                }
                return;
            }

            // Order: Stable -> Siege Workshop -> more Mana Crystals.
            int complete = ManaExtractor.All.Count(e => e.faction == aiFaction && e.IsComplete);

            bool haveStable = Stable.AllStables.Any(s => s.faction == aiFaction);
            // A stone of null means no free stone within expansionRadius, so the Stable is started
            // early when expansion has run out.
            if (!haveStable && stableAfterExtractors > 0 && (complete >= stableAfterExtractors || stone == null))
            {
                // Don't start a Stable the pool can't pay for.
                var builder = builders.Where(b => b.canBuildAdvanced).ToList();
                if (builder.Count > 0 && CanStart(pool, reg.stableCost))
                    TryBuildBeside(builder, reg.StablePrefab(aiFaction), "Stable");
                return;
            }

            // Unlike the check above, this one needs the Stable to be complete before the Siege
            // Workshop is considered.
            bool haveFinishedStable = Stable.AllStables.Any(s => s.faction == aiFaction && s.IsComplete);
            bool haveSiege   = SiegeWorkshop.AllWorkshops.Any(s => s.faction == aiFaction);

            if (buildSiegeWorkshop && haveFinishedStable && !haveSiege)
            {
                // Don't start a Siege Workshop the pool can't pay for.
                var builder = builders.Where(b => b.canBuildAdvanced).ToList();
                if (builder.Count > 0 && CanStart(pool, reg.siegeWorkshopCost))
                    TryBuildBeside(builder, reg.SiegeWorkshopPrefab(aiFaction), "Siege Workshop");
                return;
            }

            // Don't start a Mana Crystal while the pool is stalled.
            if (stone == null || pool.Stalled) return;

            ManaExtractor crystal = ManaExtractor.Place(reg.ExtractorPrefab(aiFaction), stone, aiFaction);
            if (crystal == null) return;

            foreach (var builder in builders) builder.Build(crystal);
            Log($"Building a Mana Crystal with {builders.Count} builder(s)");
        }

        // Builds one of a Barracks-shaped thing (Barracks / Stable / Siege Workshop) near a main hall,
        // stepping back and to the sides until there is clear ground.
        private void TryBuildBeside<T>(List<Constructor> builders, T prefab, string what) where T : Barracks
        {
            if (prefab == null) return;

            Barracks anchor = Barracks.All.FirstOrDefault(b => b.faction == aiFaction && b.IsMainHall);
            // With no main hall, the footprint is laid out around homePosition facing world
            // forward.
            Vector3  origin = anchor ? anchor.transform.position : homePosition;
            Quaternion rot  = anchor ? anchor.transform.rotation : Quaternion.identity;
            Vector3 right   = rot * Vector3.right;
            Vector3 forward = rot * Vector3.forward;

            Vector3[] offsets =
            {
                right * 8f, -right * 8f, right * 8f + forward * 5f, -right * 8f + forward * 5f, right * 11f,
                -right * 11f, right * 7f - forward * 6f, -right * 7f - forward * 6f, forward * 9f + right * 4f,
            };

            foreach (Vector3 offset in offsets)
            {
                Vector3 pos = MapGround.Snap(origin + offset);
                if (!SelectionManager.IsClear(pos, prefab.footprintRadius)) continue;

                T site = Barracks.Place(prefab, pos, rot, aiFaction);
                // One failed placement ends the attempt for this cycle; later offsets are not
                // tried.
                if (site == null) return;

                foreach (var builder in builders) builder.Build(site);
                Log($"Building a {what} with {builders.Count} builder(s)");
                return;
            }
        }

        // Builds a Barracks near home, trying a few spots until there is clear ground.
        private void TryBuildBarracks(List<Constructor> builders, BuildingRegistry reg, ManaPool pool)
        {
            // Face away from home (towards the map centre).
            Vector3    away = -homePosition; away.y = 0f;
            // Home sits within 0.1 units of the world origin when the vector is this short, so
            // there is no direction to face and identity is used.
            Quaternion rot  = away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away.normalized) : Quaternion.identity;
            Vector3 right   = rot * Vector3.right, forward = rot * Vector3.forward;

            Vector3[] offsets =
            {
                -forward * 7f, -forward * 7f + right * 6f, -forward * 7f - right * 6f, right * 8f, -right * 8f,
                -forward * 11f, forward * 6f + right * 8f, forward * 6f - right * 8f, -forward * 4f + right * 11f,
                -forward * 4f - right * 11f,
            };

            foreach (Vector3 offset in offsets)
            {
                Vector3 pos = MapGround.Snap(homePosition + offset);
                if (!SelectionManager.IsClearForBarracks(pos)) continue;

                Barracks site = Barracks.Place(reg.BarracksPrefab(aiFaction), pos, rot, aiFaction);
                // As above, a failed placement ends the attempt for this cycle.
                if (site == null) return;

                foreach (var builder in builders) builder.Build(site);
                Log($"Building a Barracks with {builders.Count} builder(s)");
                return;
            }
        }

        // Walks the Monarch back home if he is idle and has wandered beyond the leash. Busy ones (still
        // building, or attack-moving) are left alone.
        private void KeepMonarchHome(List<Unit> mine)
        {
            Monarch monarch = Monarch.For(aiFaction);
            if (monarch == null || !monarch.Unit.IsIdle) return;

            // Never pull him off a building site.
            var constructor = monarch.GetComponent<Constructor>();
            // Being idle as a unit does not rule out an active build, hence the separate check.
            if (constructor != null && constructor.IsBuilding) return;

            if ((monarch.transform.position - homePosition).sqrMagnitude > monarchLeash * monarchLeash)
                monarch.Unit.MoveTo(homePosition);
        }

        // Monarch first (if he can be revived), then each idle Barracks queues Builders up to "minBuilders",
        // otherwise another unit; the Stable and the Siege Workshop train Horsemen / Catapults to hold their
        // share of the AI's fighting units. Mana is saved while Extractors or the Stable are due.
        private void ManageTraining(List<Unit> mine)
        {
            BuildingRegistry reg  = BuildingRegistry.Instance;
            ManaPool         pool = ManaPool.For(aiFaction);
            if (reg == null || pool == null) return;

            // Monarch first, as a hard priority: queued at the first finished Barracks that can revive him.
            if (Monarch.CanRevive(aiFaction))
            {
                Barracks reviver = Barracks.All.FirstOrDefault(b => b.faction == aiFaction && b.IsComplete && b.RevivesMonarch);
                if (reviver != null && reviver.Enqueue(UnitType.Monarch))
                {
                    Log("Reviving the Monarch");
                    // A successful revival ends the cycle's training, so no other queue competes
                    // for that mana.
                    return;
                }
            }

            int fighters      = mine.Count(u => CanFight(u));
            int horsemenOwned = mine.Count(u => u.unitType == UnitType.Horseman);

            Stable liveStable = Stable.AllStables.FirstOrDefault(s => s.faction == aiFaction && s.IsComplete);
            bool horsemanWanted = liveStable != null
                                  && liveStable.Queue.Count == 0
                                  && horsemenOwned < horsemanShare * fighters + 1f;

            int catapultsQueued = SiegeWorkshop.AllWorkshops.Where(s => s.faction == aiFaction).Sum(s => s.CountQueued(UnitType.Catapult));
            int catapultsOwnedOrQueued = mine.Count(u => u.unitType == UnitType.Catapult) + catapultsQueued;

            SiegeWorkshop liveSiege = SiegeWorkshop.AllWorkshops.FirstOrDefault(s => s.faction == aiFaction && s.IsComplete);
            bool catapultWanted = liveSiege != null
                                  && liveSiege.Queue.Count == 0
                                  && catapultsOwnedOrQueued < catapultShare * fighters;

            // Main halls sort last, so the Stable, the Siege Workshop and other Barracks enqueue
            // before the main hall's reserve rules come into play.
            foreach (Barracks home in Barracks.All.Where(b => b.faction == aiFaction).OrderBy(x => x.IsMainHall ? 1 : 0).ToList())
            {
                if (!home.IsComplete) continue;                 // still going up
                // At most two queued items per building, so mana is not tied up in long queues.
                if (home.Queue.Count >= 2) continue;

                if (!home.HasRally) home.SetRally(homePosition);

                UnitType wanted;
                if (home is Stable)
                    wanted = UnitType.Horseman;
                else if (home is SiegeWorkshop)
                    wanted = UnitType.Catapult;
                else
                    wanted = mine.Count(u => u.unitType == UnitType.Builder) + home.CountQueued(UnitType.Builder) < minBuilders
                        ? UnitType.Builder
                        : (Random.value < 0.55f ? UnitType.Horseman : UnitType.Catapult);

                int  ownedCrystals = ManaExtractor.All.Count(e => e.faction == aiFaction);
                bool freeStoneInReach = SacredStone.FindNearestFree(homePosition, expansionRadius) != null;
                // Mana is held back for extractors only while fewer than reserveUntilExtractors
                // are owned and a free stone lies within expansionRadius.
                bool reserving     = ownedCrystals < reserveUntilExtractors && freeStoneInReach;
                bool wantStableNow = home.IsMainHall
                                      && stableAfterExtractors > 0
                                      && (ManaExtractor.All.Count(e => e.faction == aiFaction && e.IsComplete) >= stableAfterExtractors
                                          || !freeStoneInReach)
                                      && !Stable.AllStables.Any(s => s.faction == aiFaction);
                // The reserve is picked in priority order: extractor cost while expanding, then
                // Stable cost, then (main hall only) a Horseman, then half a Catapult. With none
                // of these it is 0, so any mana will do.
                float reserveThreshold = reserving ? reg.extractorCost
                    : wantStableNow ? reg.stableCost
                    : home.IsMainHall && horsemanWanted ? reg.UnitCost(UnitType.Horseman)
                    : home.IsMainHall && catapultWanted ? reg.UnitCost(UnitType.Catapult) * 0.5f
                    : 0f;

                // The Stable and Siege Workshop skip their turn instead of training past their
                // share.
                if (home is Stable && !horsemanWanted) continue;
                if (home is SiegeWorkshop && !catapultWanted) continue;

                // Queuing needs only half the reserve threshold and a pool that is not stalled.
                // For example, an extractorCost of 100 while reserving lets units be queued from
                // 50 mana.
                if (!pool.Stalled && pool.mana >= reserveThreshold * 0.5f && home.Enqueue(wanted))
                    Log($"Training {wanted}");
            }
        }

        /// <summary>
        /// A building may be started with 40% of its cost in the pool. For example, a cost of 200
        /// needs 80 mana.
        /// </summary>
        private static bool CanStart(ManaPool pool, float cost)
            => !pool.Stalled && pool.mana >= cost * 0.4f;

        private bool CanFight(Unit u)
            => u.unitType != UnitType.Monarch && (sendBuildersToFight || u.unitType != UnitType.Builder);

        // The enemy cluster nearest to the group, otherwise the nearest enemy building.
        private static Vector3 AttackTarget(Vector3 from, List<Unit> enemies, List<Building> buildings)
        {
            if (enemies.Count > 0) return EnemyClusterCentre(from, enemies);
            // This is safe from an empty sequence only because Think returns early when both lists
            // are empty.
            return buildings.OrderBy(b => (b.transform.position - from).sqrMagnitude).First().transform.position;
        }

        // Centroid of the enemy units within range of the nearest one, to hit a cluster instead of a unit.
        private static Vector3 EnemyClusterCentre(Vector3 from, List<Unit> enemies)
        {
            // Units within 8 units of the nearest enemy form the cluster; its centroid is the
            // target.
            Unit nearest = enemies.OrderBy(e => (e.transform.position - from).sqrMagnitude).First();
            return Formation.Centroid(enemies.Where(e =>
                (e.transform.position - nearest.transform.position).sqrMagnitude < 8f * 8f).ToList());
        }

        private void Log(string msg)
        {
            if (logDecisions) Debug.Log($"[EnemyAI {Players.NameOf(aiFaction)}] {msg}");
        }
    }
}
