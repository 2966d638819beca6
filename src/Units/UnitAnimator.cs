using UnityEngine;
using UnityEngine.AI;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// Drives the unit's Animator from its current state: Speed and WalkSpeed - the clip plays at the speed the unit is
    /// actually walking - for the motion, the plain Attack trigger for ordinary hits, and - for units whose controller has the extra
    /// triggers - Attack2 / Attack3 for the other attacks (the 2nd shooter of a multi-shooter unit plays Attack2).
    /// The Animator may sit on a model child; the Unit component stays on the root.
    /// </summary>
    [RequireComponent(typeof(Unit))]
    public class UnitAnimator : MonoBehaviour
    {
        public Animator animator;
        [Tooltip("Movement speed at which the walk animation plays at 1x.")]
        public float walkAnimSpeed = 3.5f;

        static readonly int SpeedId = Animator.StringToHash("Speed");
        static readonly int WalkSpeedId = Animator.StringToHash("WalkSpeed");
        static readonly int AttackId = Animator.StringToHash("Attack");
        static readonly int DieId = Animator.StringToHash("Die");
        static readonly int Attack2Id = Animator.StringToHash("Attack2");
        static readonly int Attack3Id = Animator.StringToHash("Attack3");
        static readonly int LandedId = Animator.StringToHash("Landed");
        /// <summary>
        /// Stays -1 until SetLanded first runs with a controller loaded, so a controller assigned
        /// later is still scanned once.
        /// </summary>
        int hasLanded = -1;                                  // -1 unknown, 0 no, 1 yes (controller parameters, read once)

        void Awake()
        {
            unit = GetComponent<Unit>();
            agent = GetComponent<NavMeshAgent>();

            if (animator == null)
                animator = GetComponentInChildren<Animator>();
            unit.Attacked += PlayAttack;
            unit.Died += () =>
            {
                // clear any queued attack so the death animation isn't cut off by an old hit
                if (animator)
                {
                    // The trigger flags may not be read yet if the unit dies before its first
                    // attack.
                    ReadParams();
                    animator.ResetTrigger(AttackId);
                    if (has2) animator.ResetTrigger(Attack2Id);
                    if (has3) animator.ResetTrigger(Attack3Id);
                    // Attack4 has no cached id or flag, so it is looked up through the trigger set
                    // here.
                    if (HasTrigger("Attack4")) animator.ResetTrigger("Attack4");
                    animator.SetTrigger(DieId);
                }
            };
        }

        // which extra attack triggers the loaded controller has (read once)
        bool paramsRead, has2, has3;
        Unit unit;
        NavMeshAgent agent;
        System.Collections.Generic.HashSet<string> triggers;

        /// <summary>Ordinary attack hit.</summary>
        public void PlayAttack()
        {
            if (animator == null) return;
            ReadParams();
            // Slot 0 plays Attack, 1 Attack2, 2 Attack3; with no Unit the plain attack is used.
            int t = unit ? unit.ActiveAttack : 0;
            // Only a unit on its plain attack is redirected, so a move that already picked slot 1
            // or 2 is left as it is.
            if (unit && unit.Shooters > 1 && t == 0 && unit.ShotIndex == 1 && has2) t = 1;    // 2nd shooter plays Attack2
            // a move's own clip; a trigger the controller lacks falls back to the slot animation below
            var move = unit ? unit.CurrentMove : null;
            // A move's clip wins only when the controller really has that trigger; otherwise
            // SetTrigger on an unknown name would do nothing and no attack would play.
            if (move != null && !string.IsNullOrEmpty(move.clip) && HasTrigger(move.clip))
            {
                animator.SetTrigger(move.clip);
                return;
            }
            // A slot whose trigger the controller lacks drops to the plain Attack, so a unit
            // always plays some attack.
            animator.SetTrigger(t == 1 && has2 ? Attack2Id : t == 2 && has3 ? Attack3Id : AttackId);
        }

        bool HasTrigger(string name)
        {
            // The trigger set is built once; a controller swapped in later is not picked up.
            if (triggers == null)
            {
                triggers = new System.Collections.Generic.HashSet<string>();
                if (animator.runtimeAnimatorController != null)
                    foreach (var p in animator.parameters)
                        if (p.type == AnimatorControllerParameterType.Trigger) triggers.Add(p.name);
            }
            return triggers.Contains(name);
        }

        void ReadParams()
        {
            // Without a controller the parameters are not marked read, so a later call retries
            // once one is loaded.
            if (paramsRead || animator.runtimeAnimatorController == null) return;
            paramsRead = true;
            foreach (var p in animator.parameters)
            {
                if (p.name == "Attack2") has2 = true;
                else if (p.name == "Attack3") has3 = true;
            }
        }

        /// <summary>Flying units: sets the Landed flag (landed on the ground or flying). No-op without a Landed parameter.</summary>
        public void SetLanded(bool landed)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return;
            if (hasLanded < 0)
            {
                hasLanded = 0;
                foreach (var p in animator.parameters)
                    if (p.name == "Landed") hasLanded = 1;
            }
            if (hasLanded == 1) animator.SetBool(LandedId, landed);
        }

        /// <summary>Sets the Working flag while a job is going (no-op without a Working parameter).</summary>
        public void SetWorking(bool working)
        {
            if (animator == null) return;
            // Scans the parameters on every call, since the presence of Working is not cached.
            foreach (var p in animator.parameters)
                if (p.name == "Working") { animator.SetBool("Working", working); return; }
        }

        void Update()
        {
            if (animator == null || unit == null) return;
            // only puppets and units with an enabled NavMeshAgent update their walk from the velocity the unit reports
            if (!unit.IsPuppet && (agent == null || !agent.enabled)) return;
            float sp = unit.MoveVelocity.magnitude;
            animator.SetFloat(SpeedId, sp);
            // Example with walkAnimSpeed 3.5: walking at 7 gives 2, clamped to 1.6; at 1 gives
            // about 0.29, raised to 0.5.
            animator.SetFloat(WalkSpeedId, Mathf.Clamp(sp / walkAnimSpeed, 0.5f, 1.6f));
        }
    }
}
