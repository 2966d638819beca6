/*
 * Turns a dying unit or a destroyed building into an inert shell that other units can later clear
 * away or raise as a new unit. ForUnit and ForBuilding add the component to the existing object,
 * and Begin fixes when the shell becomes ready and when it sinks by itself. Update adds a click
 * box once the shell is ready and starts the sink at the fade time. Under picks the nearest ready
 * shell on a ray through those click boxes. RemainsJob, attached to a unit by Send, walks it into
 * reach, feeds AddWork every frame and ends with Raise or Remove, and any new order on the unit
 * cancels it.
 */
using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.Buildings;
using TAKSuccessor.Networking;
using TAKSuccessor.Skills;

namespace TAKSuccessor.Units
{
    /// A dead unit lying on the ground, or a destroyed building's ruin.
    public class Remains : MonoBehaviour
    {
        /// <summary>
        /// Layer 2 is Unity's built-in Ignore Raycast layer, so ordinary raycasts skip the click
        /// boxes, while Under queries this layer alone through its mask.
        /// </summary>
        const int IgnoreRaycastLayer = 2;
        /// <summary>
        /// Filled and emptied by OnEnable and OnDisable, so it only holds enabled remains.
        /// </summary>
        public static readonly List<Remains> All = new List<Remains>();

        public RemainsKind kind;
        public string unitId = "";
        public string displayName = "";
        public int faction = -1;
        public float cleanUpTime = 3f;
        public float radius = 0.6f;
        public bool wasMonarch;
        /// <summary>
        /// readyAt and fadeAt are absolute Time.time values set by Begin; progress sums work
        /// seconds from AddWork and is never reset.
        /// </summary>
        float readyAt, fadeAt, progress;
        bool fading;
        BoxCollider clickBox;

        /// <summary>
        /// Turns false once Remove has begun, so a shell that is sinking or being destroyed can no
        /// longer be picked or worked.
        /// </summary>
        public bool Ready => !fading && Time.time >= readyAt;
        public string Label => displayName + (kind == RemainsKind.Body ? " (body)" : " (ruin)");

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        /// Lie down where the unit was: its renderers stay, but its live parts are disabled.
        public static Remains ForUnit(Unit u, float readyIn, float lifetime)
        {
            // The component goes on the dead unit's own GameObject, so its pose and renderers
            // become the shell.
            var r = u.gameObject.AddComponent<Remains>();
            // Stationary units become ruins, and WhatCanDo only offers raising for bodies.
            r.kind = u.stationary ? RemainsKind.Ruin : RemainsKind.Body;
            r.unitId = u.Id;
            r.displayName = u.DisplayName;
            r.faction = u.faction;
            // A monarch's body is excluded from raising in WhatCanDo.
            r.wasMonarch = u.GetComponent<Monarch>() != null || u.unitType == UnitType.Monarch;
            // The 0.4 floor keeps reach and click box usable for very small bodies.
            r.radius = Mathf.Max(0.4f, u.bodyRadius);
            r.cleanUpTime = u.stationary ? 6f : 2f;
            // Every other behaviour on the root is switched off; only Remains, UnitAnimator, Unit
            // and FlyerMotion keep running.
            foreach (var m in u.GetComponents<MonoBehaviour>())
                if (m != null && !(m is Remains) && !(m is UnitAnimator) && !(m is Unit) && !(m is FlyerMotion))
                    m.enabled = false;
            r.Begin(readyIn, lifetime);
            return r;
        }

        /// A destroyed building becomes a ruin.
        public static Remains ForBuilding(Building b, float readyIn, float lifetime)
        {
            // unitId stays empty and kind is always Ruin, so a building's remains can only be
            // cleaned up.
            var r = b.gameObject.AddComponent<Remains>();
            r.kind = RemainsKind.Ruin;
            r.displayName = b.DisplayName;
            r.faction = b.faction;
            r.radius = Mathf.Max(0.8f, b.footprintRadius);
            // A quarter of the build time, clamped: buildTime 40 gives 10 s, 8 gives 3 s, 200
            // gives 30 s.
            r.cleanUpTime = Mathf.Clamp(b.buildTime * 0.25f, 3f, 30f);
            r.Begin(readyIn, lifetime);
            return r;
        }

        void Begin(float readyIn, float lifetime)
        {
            // A negative readyIn counts as zero.
            readyAt = Time.time + Mathf.Max(0f, readyIn);
            // A lifetime of zero or less means the shell never sinks by itself; with readyIn 2 and
            // lifetime 60 at time 100 it is ready at 102 and sinks at 162.
            fadeAt = lifetime > 0 ? readyAt + lifetime : float.PositiveInfinity;
        }

        void Update()
        {
            // After Remove the shell is left alone, so the sink coroutine is not restarted every
            // frame.
            if (fading) return;
            // The null check makes this run once; before readyAt there is no collider, so Under
            // cannot hit the shell.
            if (clickBox == null && Time.time >= readyAt) MakeClickable();
            if (Time.time >= fadeAt) Remove(true);
        }

        /// Click collider around the pose bounds, selection rings left out.
        void MakeClickable()
        {
            // Placeholder only; the first accepted renderer replaces it, so the pivot is not
            // forced into the box.
            Bounds b = new Bounds(transform.position, Vector3.zero);
            bool any = false;
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                // Only mesh and skinned mesh renderers count; particle, line and other renderers
                // are skipped.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (r.name.Contains("SelectionRing") || !r.enabled) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            var go = new GameObject("RemainsClick");
            go.transform.SetParent(transform, false);
            // With no usable mesh the box sits 0.4 above the pivot; identity rotation keeps it
            // world-aligned like the bounds it copies.
            go.transform.SetPositionAndRotation(any ? b.center : transform.position + Vector3.up * 0.4f, Quaternion.identity);
            go.layer = IgnoreRaycastLayer;
            clickBox = go.AddComponent<BoxCollider>();
            clickBox.isTrigger = true;
            Vector3 size = any ? b.size : new Vector3(radius * 2, 0.8f, radius * 2);
            // Minimum footprint of 1.6 times the radius so flat poses stay clickable: radius 0.6
            // gives at least 0.96 wide and deep, and 0.6 tall.
            size.x = Mathf.Max(size.x, radius * 1.6f);
            size.z = Mathf.Max(size.z, radius * 1.6f);
            size.y = Mathf.Max(size.y, 0.6f);
            // The bounds are in world size but BoxCollider.size is scaled by the parents, so each
            // axis is divided by lossyScale, floored at 0.01 to avoid dividing by zero; scale 2
            // turns size 1 into 0.5.
            clickBox.size = new Vector3(size.x / Mathf.Max(0.01f, transform.lossyScale.x),
                                        size.y / Mathf.Max(0.01f, transform.lossyScale.y),
                                        size.z / Mathf.Max(0.01f, transform.lossyScale.z));
        }

        // ---- work -----------------------------------------------------------
        /// Advance progress by `seconds` of work; returns true once `needed` is reached.
        public bool AddWork(float seconds, float needed)
        {
            // Work before ready or after removal began is refused and not counted.
            if (!Ready) return false;
            progress += seconds;
            // progress is shared, so several workers add up; needed is floored at 0.1 so zero
            // finishes on the next call, and every call after the target is reached returns true.
            return progress >= Mathf.Max(0.1f, needed);
        }

        /// <summary>
        /// Same 0.1 floor; progress 1.5 against needed 6 gives 0.25.
        /// </summary>
        public float Progress01(float needed) => Mathf.Clamp01(progress / Mathf.Max(0.1f, needed));

        // ---- removal ---------------------------------------------------------
        public void Remove(bool sink = false)
        {
            // Only the first call acts; later calls return at once.
            if (fading) return;
            fading = true;
            if (clickBox != null) clickBox.enabled = false;
            // Without sinking the whole GameObject is destroyed at once, including the old unit or
            // building it sits on.
            if (!sink) { Destroy(gameObject); return; }
            StartCoroutine(SinkAway());
        }

        System.Collections.IEnumerator SinkAway()
        {
            var p0 = transform.position;
            // Sinks linearly over 3 s, 4 units for a ruin and 1.5 for a body; after 1.5 s a body
            // is 0.75 down.
            float depth = kind == RemainsKind.Ruin ? 4f : 1.5f;
            for (float t = 0f; t < 3f; t += Time.deltaTime)
            {
                transform.position = p0 + Vector3.down * depth * (t / 3f);
                yield return null;
            }
            Destroy(gameObject);
        }

        // ---- raising -----------------------------------------------------------
        /// Replace this shell with a levied unit of the raiser's faction. Host only.
        public Unit Raise(int toFaction, string unitIdToRaise)
        {
            // Host-side only: on a puppet nothing is raised and null is returned.
            if (Net.Puppet) return null;   // puppets' remains are merely visual
            var reg = BuildingRegistry.Instance;
            // A missing registry, empty id or unknown prefab returns null and leaves the shell in
            // place.
            Unit prefab = reg && !string.IsNullOrEmpty(unitIdToRaise) ? reg.UnitPrefab(toFaction, unitIdToRaise) : null;
            if (prefab == null) return null;
            Vector3 at = transform.position;
            // Snaps to ground sampled within 3 units, otherwise keeps the shell's position.
            if (MoveClass.SampleGround(at, out var hit, 3f)) at = hit.position;
            // Only the yaw is kept, so the raised unit stands upright.
            var u = Instantiate(prefab, at, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
            // Resets the "(Clone)" suffix that Instantiate adds.
            u.name = prefab.name;
            u.faction = toFaction;
            // Removed without sinking, so the shell vanishes as the new unit appears.
            Remove();
            return u;
        }

        // ---- finding -----------------------------------------------------------
        /// The remains that a screen ray falls on, if any (closest hit).
        public static Remains Under(Ray ray)
        {
            // Collide is needed because the click boxes are triggers; RaycastAll returns hits in
            // no set order, so the loop keeps the smallest distance.
            var hits = Physics.RaycastAll(ray, 1000f, 1 << IgnoreRaycastLayer, QueryTriggerInteraction.Collide);
            Remains best = null;
            float bestDist = float.MaxValue;
            foreach (var h in hits)
            {
                // The collider sits on the RemainsClick child, so the search goes up to the
                // parent.
                var r = h.collider.GetComponentInParent<Remains>();
                if (r == null || !r.Ready) continue;
                if (h.distance >= bestDist) continue;
                best = r; bestDist = h.distance;
            }
            return best;
        }
    }

    /// An idle unit's errand to a set of remains: work them down, then clean up or raise.
    public class RemainsJob : MonoBehaviour
    {
        public enum Action { CleanUp, Raise }
        /// <summary>
        /// Set by Begin and cleared when the job ends, fails or is cancelled.
        /// </summary>
        public Remains Target { get; private set; }

        Unit unit;
        UnitAnimator unitAnimator;
        Action action;
        string raiseId;
        float workTime;
        Vector3 lastGoal;

        /// What can `u` do about `r`? Out describes it for the prompt ("Clean up…", "Raise…").
        public static bool WhatCanDo(Unit u, Remains r, out Action act, out string unitToRaise, out float time, out string label)
        {
            // Out values get defaults first so every return path has them assigned.
            act = Action.CleanUp; unitToRaise = null;
            // With no skill, time falls back to the shell's cleanUpTime, or 1 when r is null.
            time = r ? r.cleanUpTime : 1f; label = null;
            // Stationary units never take these jobs.
            if (u == null || r == null || !u.IsAlive || !r.Ready || u.stationary) return false;
            var skills = u.GetComponent<UnitSkills>();
            // Skills are checked in order and the first match wins: a CleanUp skill serves any
            // kind, raise skills only non-monarch bodies, with RaiseSame reusing the corpse's
            // unitId and others their raiseUnit, which must exist in UnitCatalog.
            if (skills != null && skills.enabled)
                foreach (var s in skills.BodySkills)
                {
                    if (s.bodyAction == BodyAction.CleanUp) { time = s.workTime; label = "Clean up " + r.displayName; return true; }
                    if (r.kind == RemainsKind.Body && !r.wasMonarch)
                    {
                        string id = s.bodyAction == BodyAction.RaiseSame ? r.unitId : s.raiseUnit;
                        if (!string.IsNullOrEmpty(id) && UnitCatalog.Get(id) != null)
                        { act = Action.Raise; unitToRaise = id; time = s.workTime;
                          label = s.bodyAction == BodyAction.RaiseSame ? "Raise " + r.displayName : "Raise " + UnitCatalog.DisplayName(id) + " from " + r.displayName;
                          return true; }
                    }
                }
            // Any Constructor may clean up a ruin.
            if (r.kind == RemainsKind.Ruin && u.GetComponent<Constructor>() != null)
            { time = r.cleanUpTime; label = "Clean up " + r.displayName; return true; }
            return false;
        }

        public static bool Send(Unit u, Remains r)
        {
            // WhatCanDo is rechecked here; the label is only for the prompt and is discarded.
            if (!WhatCanDo(u, r, out var a, out var id, out var t, out var _)) return false;
            // An existing job component is reused, so Begin replaces its earlier target.
            var job = u.GetComponent<RemainsJob>();
            if (job == null) job = u.gameObject.AddComponent<RemainsJob>();
            job.Begin(r, a, id, t);
            return true;
        }

        /// <summary>
        /// Needs a Unit on the same object; any OrderIssued cancels the job.
        /// </summary>
        void Awake() { unit = GetComponent<Unit>(); unitAnimator = GetComponent<UnitAnimator>(); unit.OrderIssued += Cancel; }
        void OnDestroy() { if (unit != null) unit.OrderIssued -= Cancel; }

        void Begin(Remains r, Action act, string id, float time)
        {
            // Target is set only after these two calls, so if they raise OrderIssued, Cancel sees
            // the earlier target, not the new one.
            unit.ClearQueue();
            unit.MoveForJob(Approach(r));
            Target = r; action = act; raiseId = id; workTime = time;
            lastGoal = r.transform.position;
        }

        // Any fresh order pre-empts the job.
        void Cancel()
        {
            if (Target == null) return;
            Target = null;
            SetWorking(false);
        }

        /// <summary>
        /// Both radii plus 0.9: 0.5 and 0.6 give a reach of 2.0.
        /// </summary>
        float Reach(Remains r) => unit.bodyRadius + r.radius + 0.9f;

        Vector3 Approach(Remains r)
        {
            var v = transform.position - r.transform.position; v.y = 0f;
            // A unit standing on the shell approaches from Vector3.back.
            if (v.sqrMagnitude < 0.01f) v = Vector3.back;
            // Stops on the unit's side at reach minus 0.6, at least 0.5: reach 2.0 puts the goal
            // 1.4 from the centre, inside reach.
            return r.transform.position + v.normalized * Mathf.Max(0.5f, Reach(r) - 0.6f);
        }

        void Update()
        {
            if (Net.Puppet) return;
            // The cast skips Unity's overloaded ==, so a destroyed target still gets through here
            // and is cleared by the next check.
            if ((object)Target == null) return;
            var r = Target;
            if (r == null || !r.Ready || !unit.IsAlive)
            {
                Target = null;
                SetWorking(false);
                return;
            }
            // Work once within reach on the ground plane; otherwise walk back to it when idle.
            float dXZ = Vector3.Distance(
                new Vector3(r.transform.position.x, transform.position.y, r.transform.position.z),
                transform.position);
            if (dXZ <= Reach(r))
            {
                // Halts the unit and sets the working flag once, on arrival.
                if (!unit.IsWorking) { unit.HaltForWork(); SetWorking(true); }
                var look = r.transform.position - transform.position; look.y = 0f;
                if (look.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look), 540f * Time.deltaTime);
                if (r.AddWork(Time.deltaTime, workTime))
                {
                    // If Raise finds no prefab it returns null and the shell stays, already fully
                    // worked, while this job still ends.
                    if (action == Action.Raise) r.Raise(unit.faction, raiseId);
                    else r.Remove();
                    Target = null;
                    SetWorking(false);
                }
            }
            else if (unit.IsIdle)
            {
                // Move orders are only reissued when the unit is idle, so it is not spammed while
                // walking.
                unit.MoveForJob(Approach(r));
                // Set again after the move order, since an OrderIssued from it would have cleared
                // Target through Cancel.
                Target = r;
            }
        }

        void SetWorking(bool working)
        {
            unit.IsWorking = working;
            if (unitAnimator) unitAnimator.SetWorking(working);
        }
    }
}
