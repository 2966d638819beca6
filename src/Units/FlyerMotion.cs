using TAKSuccessor.Maps;
using UnityEngine;
using UnityEngine.AI;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// Presents a flying unit as airborne while its NavMesh movement stays on the ground. Driven by
    /// unit.flyHeight, the visual model is lifted (localPosition only), banked into turns and pitched
    /// with acceleration, and the aim / launch heights and the collider follow the body. Idle units
    /// may settle onto the ground, and a kill mid-air makes the body fall.
    /// </summary>
    [DisallowMultipleComponent]
    public class FlyerMotion : MonoBehaviour
    {
        private const float Gravity = 14f;
        private Unit unit;
        private NavMeshAgent agent;
        private Transform model;
        private CapsuleCollider cap;
        private Vector3 modelBase;
        private Quaternion modelRot;
        private float capBaseY, aimBase, launchBase;
        private float lift, bob, bank, pitch, lastYaw, lastFwd;
        private float phase;
        private bool falling, landed;
        private bool onGround;
        private UnitAnimator anim;
        private float fallY, fallV, fallTotal;
        private Quaternion fallFrom;
        private Vector3 fallAxis;

        // landing: at rest the body settles so that its lowest part touches the ground; rest eases
        // towards restGoal, which MeasureRest reads while grounded.
        private const float RestDelay = 0.8f;
        private float idleTime = RestDelay;
        public bool Resting { get { return onGround; } }
        private float rest;
        private float restGoal;
        private Renderer[] bodyParts;
        private float nextMeasure;
        private Transform ring;
        private float ringBaseY = float.NaN;

        public float Height { get { return falling ? fallY : lift + bob; } }

        private void Awake()
        {
            unit = GetComponent<Unit>();
            agent = GetComponent<NavMeshAgent>();
            cap = GetComponent<CapsuleCollider>();
            model = transform.Find("Model");
            if (model) { modelBase = model.localPosition; modelRot = model.localRotation; }
            if (cap) capBaseY = cap.center.y;
            if (unit) { aimBase = unit.aimHeight; launchBase = unit.launchHeight; }
            anim = GetComponent<UnitAnimator>();
            phase = Random.value * 10f;
        }

        private void Start() { lastYaw = transform.eulerAngles.y; }

        private void LateUpdate()
        {
            if (model == null || unit == null) return;
            if (falling) { TickFall(); return; }

            // The floor keeps the rate divisions finite on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            float alt = Mathf.Max(0f, unit.flyHeight);

            // Settling onto the ground: a landWhenIdle unit that is idle, not moving and not over
            // deep water touches down after a short pause. The moment it moves again it lifts off.
            bool stopped = unit.MoveVelocity.sqrMagnitude < 0.04f;
            bool idle = unit.landWhenIdle && unit.IsIdle && stopped && !MapGround.InDeepWater(transform.position);
            // Any moment not idle resets the timer, so a brief stop never lands the unit.
            idleTime = idle ? idleTime + Time.deltaTime : 0f;
            bool settle = idle && idleTime >= RestDelay;       // a squad's arrival, then a breath

            // lifting takes about flyHeight / 1.2 s and settling flyHeight / 1.6 s, each with a
            // minimum speed so low flyers don't crawl.
            lift = settle
                ? Mathf.MoveTowards(lift, 0f, Mathf.Max(1.5f, alt / 1.6f) * Time.deltaTime)
                : Mathf.MoveTowards(lift, alt, Mathf.Max(2f, alt / 1.2f) * Time.deltaTime);
            // Counts as grounded once within 12% of flyHeight, or 0.3 for low flyers.
            bool grounded = settle && lift <= Mathf.Max(0.3f, alt * 0.12f);
            if (grounded != onGround)
            {
                onGround = grounded;
                if (anim) anim.SetLanded(grounded);
            }

            // Bob, bank and pitch scale with how far lifted the unit is, so a landed unit sits
            // still.
            float frac = alt > 0f ? lift / alt : 0f;
            bob = Mathf.Sin((Time.time + phase) * 1.7f) * Mathf.Clamp(alt * 0.03f, 0.04f, 0.22f) * frac;
            float yaw = transform.eulerAngles.y;
            float yawRate = Mathf.DeltaAngle(lastYaw, yaw) / dt;
            lastYaw = yaw;
            float fwd = Vector3.Dot(unit.MoveVelocity, transform.forward);   // along the facing
            float acc = (fwd - lastFwd) / dt;
            lastFwd = fwd;
            // Frame-rate-independent easing, about 4 per second.
            float k = 1f - Mathf.Exp(-4f * Time.deltaTime);
            // Turning right banks left with this sign; 0.15 times the yaw rate, limited to 20°.
            bank = Mathf.Lerp(bank, Mathf.Clamp(-yawRate * 0.15f, -20f, 20f) * frac, k);
            pitch = Mathf.Lerp(pitch, Mathf.Clamp(acc * 1.2f, -8f, 8f) * frac, k);
            Apply(lift + bob, Quaternion.Euler(pitch, 0f, bank));
        }

        /// <summary>
        /// How far the map ground (or the water surface, where the map has water) lies above this
        /// unit's position; 0 when the map has no terrain.
        /// </summary>
        private float GroundOffset()
        {
            var p = transform.position;
            // the water surface counts as ground where the map has water
            float ground = MapGround.HeightAt(p);
            if (MapGround.HasWater) ground = Mathf.Max(ground, MapGround.WaterLevel);
            // Without terrain the ground is taken as the unit's own height.
            return MapGround.Terrain != null ? ground - p.y : 0f;
        }

        /// <summary>
        /// While grounded, reads how far the model's lowest mesh part is from the ground and sets
        /// restGoal so the model rests on it. Readings are throttled to five a second; when no part
        /// is visible the last reading is kept.
        /// </summary>
        private void MeasureRest(float offNow)
        {
            if (Time.time < nextMeasure)
                return;
            nextMeasure = Time.time + 0.2f;
            // An airborne unit targets no rest offset.
            if (!onGround) { restGoal = 0f; return; }
            if (lift > 0.02f) return;   // wait until fully landed before reading

            if (bodyParts == null)
            {
                var parts = new System.Collections.Generic.List<Renderer>();
                foreach (var r in model.GetComponentsInChildren<Renderer>())
                    if (r is MeshRenderer || r is SkinnedMeshRenderer) parts.Add(r);
                bodyParts = parts.ToArray();
            }
            float low = float.MaxValue;
            foreach (var r in bodyParts)
                if (r && r.enabled && r.gameObject.activeInHierarchy && r.transform.lossyScale.sqrMagnitude > 1e-6f)
                    low = Mathf.Min(low, r.bounds.min.y);
            if (low == float.MaxValue)
                return;
            float ownY = transform.position.y + offNow;
            // Removes the rest already applied, so readings do not build on their own offset.
            float standing = low - rest;
            // Limited to 1.5 either way so a stray bound cannot sink or float the model far.
            restGoal = Mathf.Clamp(ownY - standing, -1.5f, 1.5f);
        }

        /// <summary>
        /// Places the model at height y above the ground, plus the eased landing rest offset, with
        /// the given tilt; aim and launch heights and the collider follow it.
        /// </summary>
        private void Apply(float y, Quaternion tilt)
        {
            float groundOff = GroundOffset();

            // the selection ring follows the ground, not the flight height
            if (ring == null && unit.selectionRing)
            {
                ring = unit.selectionRing.transform;
                // The ring's own height is kept once, so ground offsets are added to it rather
                // than stacked.
                ringBaseY = ring.localPosition.y;
            }
            if (ring != null)
            {
                var p = ring.localPosition;
                p.y = ringBaseY + groundOff;
                ring.localPosition = p;
            }

            y += groundOff;
            if (!falling)
            {
                MeasureRest(groundOff);
                if (!onGround) restGoal = 0f;     // never carried to a next landing from a stale reading
                rest = Mathf.MoveTowards(rest, restGoal, 1.5f * Time.deltaTime);
                y += rest;
            }

            // Only the model moves; the unit's transform stays where the NavMesh agent puts it.
            model.localPosition = modelBase + Vector3.up * y;   // child-local only
            model.localRotation = tilt * modelRot;
            unit.aimHeight = aimBase + y;
            unit.launchHeight = launchBase + y;
            if (cap)
            {
                var c = cap.center;
                c.y = capBaseY + y;
                cap.center = c;
            }
        }

        /// <summary>
        /// A kill mid-air: motion off, the body drops under free pull while tipping over about a
        /// random axis and lands on the ground. Returns the seconds to the moment it lands.
        /// </summary>
        public float Fall()
        {
            if (falling || model == null) return 0f;
            falling = true;
            // Re-enabled so LateUpdate runs TickFall even if this component was switched off.
            enabled = true;
            // Starts from the drawn height; a model below the ground is treated as on it.
            fallY = fallTotal = Mathf.Max(0f, lift + bob);
            fallV = 0f;
            fallFrom = model.localRotation;
            fallAxis = Random.onUnitSphere;
            fallAxis.y = 0f;
            if (fallAxis.sqrMagnitude < 0.001f) fallAxis = Vector3.right;   // rare straight-down roll: any axis
            fallAxis.Normalize();
            // Free fall time t = √(2h/g); from 7 units that is √(14/14) = 1 s.
            return Mathf.Sqrt(2f * fallTotal / Gravity);
        }

        // free fall from the height at the kill; the body rolls about fallAxis on the way down and
        // eases back to its rest pose by the time it lands.
        private void TickFall()
        {
            if (landed) return;
            fallV += Gravity * Time.deltaTime;
            fallY = Mathf.Max(0f, fallY - fallV * Time.deltaTime);
            float a = fallTotal > 0.01f ? 1f - fallY / fallTotal : 1f;
            model.localPosition = modelBase + Vector3.up * (fallY + GroundOffset());
            // The tip peaks at 25° halfway down and returns to zero on landing.
            model.localRotation = Quaternion.AngleAxis(25f * Mathf.Sin(a * Mathf.PI), fallAxis) * Quaternion.Slerp(fallFrom, modelRot, a);
            if (fallY <= 0f)
            {
                landed = true;
                model.localPosition = modelBase + Vector3.up * GroundOffset();
                model.localRotation = modelRot;
            }
        }
    }
}
