using UnityEngine;

namespace TAKSuccessor.Units
{
    // The gunner's reload: a moment after each shot he pushes along the barrel — the hip steps toward
    // the gun, the torso leans in and the arms swing forward, a few pushes per reload. Applied in
    // LateUpdate on top of the animated pose.
    public class CrewReload : MonoBehaviour
    {
        public string hip = "Hip", torso = "Torso", armL = "ArmUL", armR = "ArmUR", gun = "Barrel";
        [Tooltip("Seconds after the shot before he starts reloading.")]
        public float delay = 0.25f;
        [Tooltip("How long the reload takes.")]
        public float duration = 1.8f;
        // When the current reload starts (set on each shot).
        private float start = -100f;
        public int pushes = 2;                 // pushes per reload
        public float lean = 14f;               // torso lean toward the gun, degrees
        public float armSwing = 40f;           // shoulder forward while the hands shove
        /// <summary>
        /// Scaled by the object's lossyScale.y, so bigger models step further.
        /// </summary>
        public float step = 0.12f;             // metres along the barrel, of the hull's scale

        private Unit unit;
        private Transform tHip, tTorso, tArmL, tArmR, tGun;

        private void Awake()
        {
            unit = GetComponent<Unit>();
            tHip = Find(hip); tTorso = Find(torso); tArmL = Find(armL); tArmR = Find(armR); tGun = Find(gun);
        }

        private Transform Find(string n)
        {
            // Includes inactive children; the first match by name wins, and a missing part stays
            // null.
            foreach (var t in GetComponentsInChildren<Transform>(true)) if (t.name == n) return t;
            return null;
        }

        // The reload starts after the shot's release delay plus `delay`.
        private void OnEnable() { if (unit != null) unit.Attacked += OnAttack; }
        private void OnDisable() { if (unit != null) unit.Attacked -= OnAttack; }
        /// <summary>
        /// A later shot restarts the reload, even halfway through one.
        /// </summary>
        private void OnAttack() => start = Time.time + (unit != null ? unit.rangedReleaseDelay : 0f) + delay;

        // The push strength over the reload (u 0..1): `pushes` humps inside one overall swell.
        public float Push(float u)
        {
            if (u <= 0f || u >= 1f) return 0f;
            var env = Mathf.Sin(u * Mathf.PI);
            // With pushes 2 this peaks at u 0.25 and 0.75, inside a sine swell that peaks at 0.5.
            var body = 0.5f - 0.5f * Mathf.Cos(u * pushes * 2f * Mathf.PI);
            // 35% of the swell always stays, so the pose never fully relaxes between pushes.
            return Mathf.Clamp01(0.35f * env + 0.65f * body * env);
        }

        // The pushing pose: p drives the hip step and the arm swing, the torso lean is half p, half lean01.
        public void Pose(float p, float lean01)
        {
            // Runs without a hip or gun part, or with no push or lean, do nothing.
            if (tHip == null || tGun == null || (p <= 0f && lean01 <= 0f)) return;
            var barrel = tGun.position - tHip.position; barrel.y = 0f;
            // A gun straight above the hip gives no flat direction to push along.
            if (barrel.sqrMagnitude < 1e-6f) return;
            barrel.Normalize();
            var across = Vector3.Cross(Vector3.up, barrel);
            float s = transform.lossyScale.y;
            tHip.position += barrel * (step * s) * p;                          // strong hands pack along
            // Rotations are applied on top of the animated pose, so this must run after animation,
            // in LateUpdate.
            if (tTorso) tTorso.rotation = Quaternion.AngleAxis(lean * (0.5f * lean01 + 0.5f * p), across) * tTorso.rotation;
            var swing = Quaternion.AngleAxis(armSwing * p, across);
            if (tArmL) tArmL.rotation = swing * tArmL.rotation;
            if (tArmR) tArmR.rotation = swing * tArmR.rotation;
        }

        private void LateUpdate()
        {
            if (unit != null && !unit.IsAlive) return;
            // Before the start time u is negative, so Push returns 0 and the sine lean is 0 too,
            // and the pose is left alone.
            var u = (Time.time - start) / Mathf.Max(0.1f, duration);
            Pose(Push(u), Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI));
        }
    }
}
