using System;
using System.Collections.Generic;
using TAKSuccessor.Buildings;
using TAKSuccessor.Economy;
using TAKSuccessor.Networking;
using TAKSuccessor.RTS;
using UnityEngine;

namespace TAKSuccessor.Units
{
    // A unit that can build — the web's `builder`. Attach to a unit prefab. When given a site it walks
    // there and builds or repairs it, picking site tiers it can handle (a base Monarch stops at tier 1).
    // It can also train units on a spot and heal damaged friendly units. All of this draws on the
    // faction's mana pool, so a short pool makes the work go slower.
    [RequireComponent(typeof(Unit))]
    public class Constructor : MonoBehaviour
    {
        [Tooltip("Can build tier-3 buildings and units (also allows tier 2).")]
        public bool canBuildTier3 = false;
        // Progress of the current training — reset when it starts, stops, spawns a unit, or another
        // order interrupts (Unit.OrderIssued).
        private float trainProgress;
        private Unit unit;
        private UnitAnimator unitAnimator;
        private float healCarry;                // healing not yet applied (less than one whole point)
        private Vector3 lastHealGoal;           // where the patient stood when the builder last set off for it

        // --- Building (Units/BuildPlan.cs) ---
        // The highest tier this unit is allowed to build.
        public int MaxTier => canBuildTier3 ? 3 : (canBuildAdvanced ? 2 : 1);

        // Build speed multiplier (1 = one builder-second of work per second) — how fast raising, repairing
        // and training go (the drain still merely paces it).
        [Tooltip("Build speed multiplier (1 = one builder-second of work per second).")]
        public float buildRate = 1f;

        [Tooltip("Can build tier-2 buildings and units (e.g. the Stable). The Monarch only builds tier 1.")]
        public bool canBuildAdvanced = true;

        [Tooltip("Mana drawn while healing, as a share of the patient's training drain (its cost ÷ training time).")]
        public float healCostFactor = 0.5f;

        // Can this builder work on this building — its tier within the cap, and, for a site not yet started,
        // the building's build restrictions (or, for a unit site, whether this builder can make the unit)?
        public bool CanBuild(Building b) =>
            b != null && b.Tier <= MaxTier && (b.Started
                || (b is UnitSite us ? CanMakeUnit(us.unitId) : b.BuildableBy(UnitId)));

        // --- Job: build a building (walk to the site, then build / repair it) ---
        public BuildPlan Plan { get; private set; }               // walk here, then build/repair (buildings or units)
        public bool IsPlanned => Plan != null;

        // Raised when a plan can't be carried out where the builder stood — the spot's blocked —
        // so the UI can tell the player; fires with (this constructor, the plan, the reason).
        public static event Action<Constructor, BuildPlan, string> PlanBlocked;

        // Can this builder start this plan right now (tier cap OK, build restrictions)?
        public bool CanTake(BuildPlan p) => p != null && !p.Done &&
            (p.site != null ? CanBuild(p.site) // the plan already got a site (fell out of the queue): build/repair it
                       : p.Tier <= MaxTier && (p.prefab != null ? p.prefab.BuildableBy(UnitId) : CanMakeUnit(p.unitId)));

        // Walk to a plan and (if it's still there) build it. `fromQueue` — started by a completed waypoint
        // rather than issued fresh — leaves the orders that follow in the queue.
        public void BuildPlanned(BuildPlan p, bool fromQueue = false)
        {
            // A fresh order drops the queue before the check, so a refused plan still clears
            // queued orders.
            if (!fromQueue) unit.ClearQueue();
            if (!CanTake(p)) return;
            // A plan that already has a site skips walking to the plan and goes straight to the
            // build job.
            if (p.site != null) { Build(p.site, true); return; }
            unit.MoveForJob(PlanApproach(p));
            // Plan is set after MoveForJob, since issuing a move may raise OrderIssued and clear
            // the job through CancelJob.
            Plan = p;
        }

        // Queue a plan to do after the current orders — it'll start the building / unit site
        // when the builder gets there.
        public void QueueBuild(BuildPlan p)
        {
            if (!CanTake(p)) return;
            unit.QueueOrder(new UnitOrder { kind = UnitOrder.Kind.Build, plan = p });
        }

        // Is some plan matching this off this builder — its current job, or waypoints it hasn't reached?
        // A queued plan that has already been started isn't counted.
        public bool HasPlan(Predicate<BuildPlan> match)
        {
            if (Plan != null && !Plan.Done && match(Plan)) return true;
            // Falls back to GetComponent because this can be asked before Awake has cached the
            // unit.
            var u = unit != null ? unit : GetComponent<Unit>();
            if (u == null) return false;
            foreach (var o in u.QueuedOrders)
                if (o.plan != null && !o.plan.Done && !o.plan.Started && match(o.plan)) return true;
            return false;
        }

        // Walk away from the job being lined up (the case for each RTS command re-issues it).
        public void CancelPlan()
        {
            Plan = null;
            SetWorking(false);
        }

        // True when this must start before a ground unit walks off a shore — a water unit's build site
        // is open water, and the builder builds it from the shore.
        private bool FromShore(BuildPlan p) =>
            p.prefab == null && MoveClass.NeedsWater(p.unitId) && MoveClass.Of(unit) == MoveKind.Ground;

        /// <summary>
        /// Shore builds allow 8 extra units of reach because the builder stops at the water's edge,
        /// not beside the site.
        /// </summary>
        private float PlanReach(BuildPlan p) => p.Radius + (FromShore(p) ? 8f : 1.6f);

        private bool AtShore(Vector3 center)
        {
            var d = center - transform.position;
            d.y = 0f;
            // Past 30 units the shore point may belong to a different stretch of coast, so the
            // builder is not treated as at shore.
            if (d.magnitude > 30f) return false;        // nowhere near this plan
            var e = MoveClass.ShorePoint(center, transform.position) - transform.position;
            e.y = 0f;
            return e.magnitude <= 2.5f;
        }

        private Vector3 PlanApproach(BuildPlan p)
        {
            if (FromShore(p)) return MoveClass.ShorePoint(p.Center, transform.position);
            var d = transform.position - p.Center;
            d.y = 0f;
            // Standing on the centre gives no direction, so a fixed backward offset keeps
            // normalized from yielding zero.
            if (d.sqrMagnitude < 0.01f) d = Vector3.back;
            return p.Center + d.normalized * (p.Radius + 0.9f);
        }

        // Each frame while a footman walks to its plan: once it's there the spot is built on — raise the
        // building/unit site, or, when a half-built one has turned up (someone else got here first), join
        // that. `PlanBlocked` only when the raising fails (the spot's taken outright).
        private void UpdatePlan()
        {
            var p = Plan;
            if (p.Done) { Plan = null; return; }

            if (p.site != null)                     // the plan joined an existing half-built site on the way: work it
            {
                // Plan is cleared before Site is set, so Update switches to the site branch next
                // frame; if this builder can't work it, it simply goes idle.
                Plan = null;
                if (CanBuild(p.site)) Site = p.site;
                return;
            }

            var d = p.Center - transform.position;
            d.y = 0f;
            // From the shore an idle builder counts as arrived once it stands at the shore point,
            // even outside reach.
            if (d.magnitude <= PlanReach(p) || (FromShore(p) && unit.IsIdle && AtShore(p.Center)))
            {
                var s = p.TryStart(out var blocked);   // raised the site, or joined/found one
                Plan = null;
                if (s == null) { SetWorking(false); PlanBlocked?.Invoke(this, p, blocked); return; }
                Site = s;
            }
            else if (unit.IsIdle)
            {
                unit.MoveForJob(PlanApproach(p));
                // Plan is re-set after the move for the same reason as in BuildPlanned: the move's
                // order event clears it.
                Plan = p;
            }
        }

        // --- Training (the unit-producing counterpart of the building job above) ---
        public string UnitId
        {
            // Returns an empty string, never null, when there is no Unit, so callers can compare
            // it safely.
            get { var u = unit != null ? unit : GetComponent<Unit>(); return u == null ? "" : u.Id; }
        }

        // Can this builder train this unit — its tier within the cap, built by this builder (not a producer)?
        public bool CanMakeUnit(string id)
        {
            var e = UnitCatalog.Get(id);
            // Units not in the catalog are allowed to be trained.
            if (e == null) return true;
            if (Mathf.Max(1, e.tier) > MaxTier) return false;
            var u = unit != null ? unit : GetComponent<Unit>();
            // Builders can make what the catalog trains at "Builders" or at this unit's own ID.
            return e.TrainedAt(UnitCatalog.Builders) || (u != null && e.TrainedAt(u.Id));
        }

        // Train job: walk to the spot, then raise the unit there over time, drawing the faction's mana;
        // each time one is done it spawns in front of the builder and the next one starts. A water unit
        // trained by a ground builder is raised from the shore.
        public string TrainingId { get; private set; }             // the unit ID being trained, or null
        public Vector3 TrainSpot { get; private set; }             // where the builder walks to train it
        public bool IsTraining => TrainingId != null;
        public float TrainProgress01 => TrainingId != null
            ? Mathf.Clamp01(trainProgress / Mathf.Max(0.1f, BuildingRegistry.Instance ? BuildingRegistry.Instance.TrainTime(TrainingId) : 10f)) : 0f;

        public void TrainOnSpot(string id, Vector3 spot)
        {
            // Monarchs can never be trained on a spot.
            if (!CanMakeUnit(id) || UnitCatalog.RoleOf(id) == UnitType.Monarch) return;
            unit.ClearQueue();
            if (MoveClass.IsWaterUnit(id) && MoveClass.Of(unit) == MoveKind.Ground)
                spot = MoveClass.ShorePoint(spot, transform.position);
            unit.MoveForJob(spot);
            TrainingId = id;
            TrainSpot = spot;
            // TrainingId and TrainSpot are set after the move, since the move's order event clears
            // them.
            trainProgress = 0f;
        }

        public void StopTraining()
        {
            if (TrainingId == null) return;
            TrainingId = null;
            trainProgress = 0f;
            SetWorking(false);
        }

        private void UpdateTraining()
        {
            var registry = BuildingRegistry.Instance;
            if (registry == null || !CanMakeUnit(TrainingId)) { StopTraining(); return; }

            var d = TrainSpot - transform.position;
            d.y = 0f;
            if (d.magnitude > 1.5f)
            {
                if (unit.IsIdle)
                {
                    // The job is saved and restored around MoveForJob because the move fires
                    // OrderIssued, which runs CancelJob.
                    var id = TrainingId;
                    var spot = TrainSpot;
                    unit.MoveForJob(spot);
                    TrainingId = id;
                    TrainSpot = spot;
                }
                return;
            }

            if (!unit.IsWorking) { unit.HaltForWork(); SetWorking(true); }
            // DrawFor may return less than asked when the pool runs short, so progress slows
            // rather than stops.
            float drawn = ManaPool.DrawFor(unit.faction, registry.TrainDrain(TrainingId) * buildRate);
            // Progress grows by buildRate times mana drawn per second, so buildRate counts twice:
            // it raises both the draw and its yield.
            trainProgress += buildRate * drawn * Time.deltaTime;
            if (trainProgress < registry.TrainTime(TrainingId)) return;

            // Progress resets before spawning, so a failure below still starts the next unit from
            // zero.
            trainProgress = 0f;
            var prefab = registry.UnitPrefab(unit.faction, TrainingId);
            if (prefab == null) { StopTraining(); return; }
            var at = transform.position + transform.forward * 1.6f;
            // LaunchPoint may move the spawn point up to 30 units to suit the unit's movement; if
            // none is found, training stops.
            if (!MoveClass.LaunchPoint(TrainingId, at, MoveClass.LaunchReach, out at)) { StopTraining(); return; }
            var spawned = Instantiate(prefab, at, transform.rotation);
            spawned.name = prefab.name;
            spawned.faction = unit.faction;
            var jitter = UnityEngine.Random.insideUnitCircle * 1.5f;
            // The new unit walks 2.5 units ahead, scattered by up to 1.5, so repeated spawns don't
            // stack.
            spawned.MoveTo(at + transform.forward * 2.5f + new Vector3(jitter.x, 0f, jitter.y));
        }

        // --- Job: build / repair a site ---
        public Building Site { get; private set; }
        public bool IsBuilding => Site != null;
        public bool IsRepairing => Site != null && Site.IsComplete;

        // --- Job: heal a unit ---
        public Unit Patient { get; private set; }
        public bool IsHealing => Patient != null;

        // The unit's training tier — its catalog tier — or 1.
        public static int TierOf(Unit u) => u == null ? 1 : Mathf.Max(1, UnitCatalog.Get(u.Id)?.tier ?? 1);
        // Can this builder heal this unit right now — the same faction, below full health, and
        // within its building tier (a tier-1 monarch can't heal a tier-2 unit)?
        public bool CanHeal(Unit u) => u != null && unit != null && u != unit && u.IsAlive
            && u.faction == unit.faction && u.health < u.maxHealth && TierOf(u) <= MaxTier;

        // Walk to a damaged friendly unit and heal it back to full.
        public void Heal(Unit patient)
        {
            if (!CanHeal(patient)) return;
            unit.ClearQueue();
            unit.MoveForJob(HealPoint(patient));
            Patient = patient;
            lastHealGoal = patient.transform.position;
        }

        // In healing reach of its patient: both body radii plus a little.
        private float HealReach(Unit p) => unit.bodyRadius + p.bodyRadius + 1.2f;

        // Where to stand to heal — a little inside the reach, so arriving ends up in range.
        private Vector3 HealPoint(Unit p)
        {
            var d = transform.position - p.transform.position;
            d.y = 0f;
            // The same zero-direction guard as PlanApproach.
            if (d.sqrMagnitude < 0.01f) d = Vector3.back;
            // Aims 0.6 inside reach but never closer than 0.5 to the patient; with body radii 0.5
            // and 0.5, reach is 2.2 and the stand-off is 1.6.
            return p.transform.position + d.normalized * Mathf.Max(0.5f, HealReach(p) - 0.6f);
        }

        private void UpdateHeal()
        {
            var p = Patient;
            if (!CanHeal(p))
            {
                Patient = null;
                healCarry = 0f;
                SetWorking(false);
                return;
            }

            var d = p.transform.position - transform.position;
            d.y = 0f;
            if (d.magnitude <= HealReach(p))
            {
                if (!unit.IsWorking) { unit.HaltForWork(); SetWorking(true); }
                if (d.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(d), 540f * Time.deltaTime);
                var registry = BuildingRegistry.Instance;
                // Healing a full bar takes the patient's training time at a full draw, and never
                // less than 0.5 seconds.
                float time = registry ? Mathf.Max(0.5f, registry.TrainTime(p.Id)) : 10f;
                float drain = registry ? registry.TrainDrain(p.Id) * healCostFactor : 0f;
                float drawn = ManaPool.DrawFor(unit.faction, drain * buildRate);
                // Fractions carry over between frames: at 0.3 points a frame, one whole point
                // lands on the fourth frame.
                healCarry += p.maxHealth * buildRate * drawn * Time.deltaTime / time;
                int whole = Mathf.FloorToInt(healCarry);
                if (whole > 0)
                {
                    healCarry -= whole;
                    p.health = Mathf.Min(p.maxHealth, p.health + whole);
                }
                if (p.health >= p.maxHealth)
                {
                    Patient = null;
                    healCarry = 0f;
                    SetWorking(false);
                }
            }
            else
            {
                if (unit.IsWorking) SetWorking(false);
                // The builder re-paths when idle, or when the patient has moved more than 1.5
                // units (2.25 squared) from the last goal.
                if (unit.IsIdle || (lastHealGoal - p.transform.position).sqrMagnitude > 2.25f)
                {
                    lastHealGoal = p.transform.position;
                    unit.MoveForJob(HealPoint(p));
                    // Re-set after the move because its order event clears Patient through
                    // CancelJob.
                    Patient = p;
                }
            }
        }

        // Is there raising or repairing left to do on this building?
        public static bool HasWork(Building b) => b != null && b.IsAlive && (!b.IsComplete || b.NeedsRepair);

        private void Awake()
        {
            unit = GetComponent<Unit>();
            unitAnimator = GetComponent<UnitAnimator>();
            // Every order issued to the unit wipes all jobs, which is why each move above restores
            // its job afterwards.
            unit.OrderIssued += CancelJob;
        }

        // Walk to a site and build or repair it. `fromQueue` keeps the orders that follow in the queue.
        public void Build(Building site, bool fromQueue = false)
        {
            if (!fromQueue) unit.ClearQueue();
            if (!HasWork(site) || !CanBuild(site)) return;
            unit.MoveForJob(ApproachPoint(site));
            Site = site;
        }

        // Queue a site to build or repair after the current orders.
        public void QueueBuild(Building site)
        {
            if (!HasWork(site) || !CanBuild(site)) return;
            unit.QueueOrder(new UnitOrder { kind = UnitOrder.Kind.Build, site = site });
        }

        public void CancelSite()
        {
            if (Site == null) return;
            Site = null;
            SetWorking(false);
        }

        // Any new order drops whatever job this builder had.
        private void CancelJob()
        {
            Site = null;
            Plan = null;
            Patient = null;
            healCarry = 0f;
            TrainingId = null;
            trainProgress = 0f;
            SetWorking(false);
        }

        private void Update()
        {
            // Network puppets only mirror state; the job logic runs on the owning side.
            if (Net.Puppet) return;
            // Jobs are exclusive and checked in this order: training, then a plan, healing, and
            // finally a site.
            if (TrainingId != null) { UpdateTraining(); return; }
            if (Plan != null && Site == null) { UpdatePlan(); return; }
            if (Patient != null) { UpdateHeal(); return; }
            if (Site == null)
            {
                if (unit.IsWorking) SetWorking(false);
                return;
            }
            if (!HasWork(Site))
            {
                Site = null;
                SetWorking(false);
                return;
            }

            var d = Site.transform.position - transform.position;
            d.y = 0f;
            if (d.magnitude <= WorkReach(Site) ||
                (SiteFromShore(Site) && (unit.IsIdle || unit.IsWorking) && AtShore(Site.transform.position)))
            {
                if (!unit.IsWorking) { unit.HaltForWork(); SetWorking(true); }
                if (d.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(d), 540f * Time.deltaTime);
                if (Site.IsComplete)
                {
                    float repairDrawn = ManaPool.DrawFor(unit.faction, Site.RepairDrainPerBuilder * buildRate);
                    Site.AddRepair(buildRate * repairDrawn * Time.deltaTime);
                    // Repair ends the job once NeedsRepair clears.
                    if (!Site.NeedsRepair) { Site = null; SetWorking(false); }
                    return;
                }
                float drawn = ManaPool.DrawFor(unit.faction, Site.DrainPerBuilder * buildRate);
                Site.AddWork(buildRate * drawn * Time.deltaTime);
                // A site that finishes already damaged stays the job, and the repair branch takes
                // over next frame.
                if (Site.IsComplete && !Site.NeedsRepair) { Site = null; SetWorking(false); }
            }
            else if (unit.IsIdle)
            {
                var s = Site;
                unit.MoveForJob(ApproachPoint(s));
                // Site is restored after the move, since its order event cleared it.
                Site = s;
            }
        }

        // A water unit's site, worked by a ground builder from the shore.
        private bool SiteFromShore(Building site) =>
            site is UnitSite us && MoveClass.NeedsWater(us.unitId) && MoveClass.Of(unit) == MoveKind.Ground;

        private float WorkReach(Building site) =>
            site.WorkRadius + (SiteFromShore(site) ? 8f : MoveClass.Of(unit) == MoveKind.Ground ? 0f : 1.5f);

        private Vector3 ApproachPoint(Building site)
        {
            if (SiteFromShore(site)) return MoveClass.ShorePoint(site.transform.position, transform.position);
            var d = transform.position - site.transform.position;
            d.y = 0f;
            if (d.sqrMagnitude < 0.01f) d = Vector3.back;
            // Stops 0.5 inside WorkRadius, so arrival falls within WorkReach.
            return site.transform.position + d.normalized * (site.WorkRadius - 0.5f);
        }

        private void SetWorking(bool working)
        {
            unit.IsWorking = working;
            if (unitAnimator) unitAnimator.SetWorking(working);
        }
    }
}
