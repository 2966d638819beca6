using UnityEngine;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// Holds one of the model's own pieces (`piece`) between both hands.
    ///
    /// While the Animator's `Working` flag is set, the piece is blended towards the
    /// point between `handA` and `handB` over `blendTime` seconds; once the flag clears
    /// it blends back out and is left to the animation. This runs late, on whatever
    /// pose the Animator left this frame.
    /// </summary>
    public class HeldBetweenHands : MonoBehaviour
    {
        public string piece = "bookbase";
        public string handA = "lhand";
        public string handB = "rhand";

        [Tooltip("How far above the hands the held piece sits, in metres.")]
        public float lift = 0.05f;

        [Tooltip("How far in front of the hands, in metres.")]
        public float forward = 0.02f;

        [Tooltip("Seconds to carry it between the hands / let it go back.")]
        public float blendTime = 0.3f;

        private Animator animator;
        private Transform held;
        private Renderer heldRend;
        private Renderer handARend, handBRend;
        private float w;
        private bool hasWorking;

        private void Awake()
        {
            animator = GetComponentInChildren<Animator>();
            if (animator != null)
                foreach (var p in animator.parameters)
                    if (p.name == "Working") hasWorking = true;

            // The first transform with a matching name wins, including inactive ones.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (held == null && t.name == piece) held = t;

            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped, so a hand or piece name never resolves to an
                // effect.
                if (r is ParticleSystemRenderer) continue;
                if (r.name == piece && heldRend == null) heldRend = r;
                else if (r.name == handA && handARend == null) handARend = r;
                else if (r.name == handB && handBRend == null) handBRend = r;
            }
        }

        private void LateUpdate()
        {
            // Without every part or the Working parameter, the piece is left entirely to the
            // animation.
            if (held == null || heldRend == null || handARend == null || handBRend == null
                || animator == null || !hasWorking) return;

            bool carrying = animator.GetBool("Working");
            // The weight moves linearly between 0 and 1. With a 0.3 s blendTime it takes 0.3 s to
            // fill or drain. The 0.01 floor keeps a zero blendTime from dividing by zero.
            w = Mathf.MoveTowards(w, carrying ? 1f : 0f, Time.deltaTime / Mathf.Max(0.01f, blendTime));
            if (w <= 0f) return;

            // Lift and forward are scaled by the unit's scale, so a unit at scale 2 holds the
            // piece 0.1 m up instead of 0.05 m.
            float scale = transform.lossyScale.y;
            Vector3 between = (handARend.bounds.center + handBRend.bounds.center) * 0.5f
                              + Vector3.up * (lift * scale) + transform.forward * (forward * scale);
            // The piece moves by the fraction w of the gap between its renderer's centre and the
            // target. At w = 1 its bounds centre lands exactly between the hands.
            held.position = held.position + (between - heldRend.bounds.center) * w;
        }
    }
}
