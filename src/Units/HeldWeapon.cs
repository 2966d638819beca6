using UnityEngine;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// Puts a model (e.g. a throwing axe) in a unit's hand: a child of the hand bone,
    /// with the given local position, rotation and scale. After each ranged attack the
    /// prop vanishes at the release for `rearm` seconds, then is back in the hand.
    /// </summary>
    public class HeldWeapon : MonoBehaviour
    {
        [Tooltip("Model under a Resources folder (e.g. SkillLooks/tak_w_throwaxe).")]
        public string model = "SkillLooks/tak_w_throwaxe";
        public string hand = "HandR";
        public Vector3 localPosition = Vector3.zero;
        public Vector3 localEuler = Vector3.zero;
        public float scale = 1f;

        [Tooltip("Seconds after the throw before the next one is in the hand.")]
        public float rearm = 0.8f;

        private Unit unit;
        private GameObject held;
        private float hideFrom = float.MaxValue, hideUntil = -1f;

        private void Awake()
        {
            unit = GetComponent<Unit>();
        }

        private void OnEnable()
        {
            if (unit != null) unit.Attacked += OnAttack;
        }

        private void OnDisable()
        {
            if (unit != null) unit.Attacked -= OnAttack;
        }

        private void Start() { Attach(); }

        /// <summary>Spawns (or re-finds) the held copy of `model` under the `hand` bone,
        /// minus every collider the model ships with (it's a prop).
        /// Idempotent: returns the existing one.</summary>
        public GameObject Attach()
        {
            if (held != null) return held;
            Transform handT = null;
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == hand) { handT = t; break; }
            var prefab = Resources.Load<GameObject>(model);
            if (handT == null || prefab == null) return null;
            // The prefab is resolved on each call until an attach succeeds. A missing hand or
            // model returns null and leaves held unset.
            held = Instantiate(prefab, handT);
            held.name = "HeldWeapon";
            void DestroyCollider(Collider c)
            {
                // Destroy is not allowed outside play mode, so the editor path removes colliders
                // immediately.
                if (Application.isPlaying) Destroy(c);
                else DestroyImmediate(c);
            }
            foreach (var c in held.GetComponentsInChildren<Collider>()) DestroyCollider(c);
            held.transform.localPosition = localPosition;
            held.transform.localRotation = Quaternion.Euler(localEuler);
            // The floor keeps a zero-scale hand bone from dividing by zero.
            float handWorldScale = Mathf.Max(0.0001f, handT.lossyScale.x);
            float unitWorldScale = transform.lossyScale.x;
            // The hand's own scale is divided out, so the prop's world size equals scale times the
            // unit's scale. For example, scale 1, unit 2 and hand 0.5 give local scale 4.
            held.transform.localScale = Vector3.one * scale * unitWorldScale / handWorldScale;
            return held;
        }

        private void OnAttack()
        {
            if (unit == null || !unit.IsRanged) return;
            // The prop vanishes exactly at the release, and a negative release delay counts as
            // zero.
            hideFrom = Time.time + Mathf.Max(0f, unit.rangedReleaseDelay);
            hideUntil = hideFrom + rearm;
        }

        private void LateUpdate()
        {
            if (held == null) return;
            // The prop is hidden in the half-open window [hideFrom, hideUntil) and while the unit
            // is dead. Without a Unit it is always shown.
            bool shown = unit == null || (unit.IsAlive && !(Time.time >= hideFrom && Time.time < hideUntil));
            if (held.activeSelf != shown) held.SetActive(shown);
        }
    }
}
