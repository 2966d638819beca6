using UnityEngine;
using TAKSuccessor.Skills;

namespace TAKSuccessor.Buildings {
    /// Drives a model's optional "Open" parameter from the building's state, and makes a wall's door follow it:
    ///   • Barracks open while finished and not destroyed, with units waiting to be trained (closed when empty);
    ///   • Gate doors open while its Gate is open (the gate lowers) and the barracks still stands.
    public class TakBuildingAnim : MonoBehaviour {
        public Animator animator;

        [Tooltip("Model part (bone name) whose flat sprite is hidden and replaced by a flame while the building " +
                 "is open.")]
        public string openFlamePiece = "";
        public float openFlameSize = 0.7f;

        [Tooltip("The open flame streams sideways, out of the building toward its spawn point (a torch on its " +
                 "side), instead of straight up.")]
        public bool openFlameOutward = true;

        [Tooltip("Two model parts (e.g. \"DoorL,DoorR\": the Fort's doors): the open flame burns in the doorway " +
                 "between them, instead of at openFlamePiece.")]
        public string openFlameBetween = "";

        public Color flameTint = new Color(1f, 0.45f, 0.08f);
        static readonly int OpenId = Animator.StringToHash("Open");

        // Burning fires kept lit, per building skin: the flat sprite is hidden, a flame comes.
        static readonly string[][] campfires = {
            new[] { "ZONFIRES", "emitjoy" },
        };
        Barracks barracks;
        Gate gate;
        bool hasOpen;
        ParticleSystem[] openFlame;
        bool flameOn;
        void Awake() {
            if (animator == null) animator = GetComponentInChildren<Animator>();
            barracks = GetComponent<Barracks>();
            // Wall pieces built without a gate gain the missing one.
            if (barracks != null && GetComponent<Gate>() == null &&
                (Gate.IsGateId(barracks.TrainingKey) || Gate.IsGateId(barracks.buildingId))) {
                gameObject.AddComponent<Gate>();
            }
            gate = GetComponent<Gate>();
            if (animator != null) {
                foreach (var p in animator.parameters) if (p.nameHash == OpenId) { hasOpen = true; break; }
            }
        }
        /// <summary>
        /// Lights every child whose name starts with the skin's prefix, skipping renderers (flat
        /// sprites); the first match gets the big 1.6 flame, the rest 1.05.
        /// </summary>
        void Campfire() {
            string skin = barracks != null ? barracks.TrainingKey : "";
            foreach (var row in campfires) {
                if (!string.Equals(row[0], skin, System.StringComparison.OrdinalIgnoreCase)) continue;
                // Counts flames lit so far, across all matching rows.
                int lit = 0;
                foreach (var t in GetComponentsInChildren<Transform>(true)) {
                    if (!t.name.StartsWith(row[1]) || t.GetComponent<Renderer>() != null) continue;
                    SkillVfx.Flame(t, flameTint, lit == 0 ? 1.6f : 1.05f);
                    lit++;
                }
            }
        }
        void Start() {
            Campfire();
            if (animator == null) return;
            // The open flame: the doorway between two named parts (the Fort's doors), else its own flat sprite.
            Transform flameAnchor = null;
            // A doorway pair takes priority; without it and without a piece name there is nothing
            // to light.
            if (!string.IsNullOrEmpty(openFlameBetween)) flameAnchor = DoorwayAnchor();
            else if (string.IsNullOrEmpty(openFlamePiece)) return;
            foreach (var t in animator.GetComponentsInChildren<Transform>(true)) {
                // Stops at the first non-renderer match, so sprites named after it later stay
                // visible.
                if (flameAnchor != null) break;
                if (t.name != openFlamePiece) continue;
                // Zero scale hides the flat sprite and keeps searching for a bare transform to
                // anchor the flame.
                if (t.GetComponent<Renderer>() != null) t.localScale = Vector3.zero;   // hide the sprite
                else flameAnchor = t;
            }
            if (flameAnchor == null) return;            // (model missing the piece: no flame)
            Vector3 outward = Vector3.zero;
            if (openFlameOutward) {                     // stream out of the building, toward its spawn point
                var spawn = transform.Find("SpawnPoint");
                // A doorway flame streams away from the building centre; a piece flame streams
                // toward SpawnPoint, falling back to behind the building.
                outward = !string.IsNullOrEmpty(openFlameBetween) ? flameAnchor.position - transform.position
                        : spawn != null ? spawn.position - flameAnchor.position : -transform.forward;
                // Flattened so the flame leans sideways, never up or down.
                outward.y = 0f;
                // A zero-length direction (anchor on the centre or spawn point) falls back to
                // -forward.
                if (outward.sqrMagnitude < 0.0001f) outward = -transform.forward;
            }
            var flame = SkillVfx.Flame(flameAnchor, flameTint, openFlameSize, outward);
            // Created unlit; Update turns emission on only when the building opens.
            if (flame != null) { openFlame = flame.GetComponentsInChildren<ParticleSystem>(); SetFlame(false); }
        }
        /// Anchor for a two-part doorway flame: midway between the two doors, nudged a touch away from the
        /// building's centre. null if either part is missing.
        Transform DoorwayAnchor() {
            var parts = openFlameBetween.Split(',');
            // Needs two comma-separated names; extra names are ignored.
            if (parts.Length < 2) return null;
            Renderer a = null, b = null;
            foreach (var r in animator.GetComponentsInChildren<Renderer>(true)) {
                // else-if means one renderer fills only one slot, so two doors with the same name
                // still pair up.
                if (a == null && r.name == parts[0].Trim()) a = r;
                else if (b == null && r.name == parts[1].Trim()) b = r;
            }
            if (a == null || b == null) return null;
            var go = new GameObject("DoorwayFlame");
            // Parented to the animator so the anchor moves with the animated model.
            go.transform.SetParent(animator.transform, false);
            var mid = (a.bounds.center + b.bounds.center) * 0.5f;
            var towardCore = transform.position;
            // Levelled to the doorway's height so the nudge is purely horizontal.
            towardCore.y = mid.y;
            var nudge = mid - towardCore; nudge.y = 0f;
            // Pushed 0.1 outward, e.g. mid (2,1,0) with building at origin lands at (2.1,1,0).
            go.transform.position = mid + (nudge.sqrMagnitude > 0.0001f ? nudge.normalized * 0.1f : Vector3.zero);
            return go.transform;
        }
        void SetFlame(bool on) {
            flameOn = on;
            foreach (var ps in openFlame) { var em = ps.emission; em.enabled = on; }
        }
        void Update() {
            // Models without an "Open" parameter are never driven.
            if (!hasOpen || animator == null || barracks == null) return;
            // A gate follows its open state; a plain barracks opens only while its queue holds
            // units.
            bool open = gate != null
                ? gate.IsOpen && barracks.IsComplete && barracks.IsAlive
                : (barracks.IsComplete && barracks.IsAlive && barracks.Queue.Count > 0);
            animator.SetBool(OpenId, open);
            // Emission toggled only on change, not every frame.
            if (openFlame != null && open != flameOn) SetFlame(open);
        }
    }
}
