using UnityEngine;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// A free patch of ground as a skill target, for projectile skills that should
    /// travel to and land on the ground at that spot (e.g. Kel'Thuzad's Rain of Chaos).
    ///
    /// It has to count as a target: units fire at <see cref="IDamageable.AimPoint"/>,
    /// which sits slightly above the ground here.
    /// </summary>
    public class GroundTarget : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// A fixed faction of -99 with zero radius. Shots aim at the exact point rather than at the
        /// edge of a body.
        /// </summary>
        public int Faction => -99;
        public bool IsAlive => true;
        public Vector3 AimPoint => transform.position + Vector3.up * 0.05f;
        public float TargetRadius => 0f;

        /// <summary>
        /// Damage is ignored, and IsAlive is always true, so the target stays valid until its
        /// GameObject goes.
        /// </summary>
        public void TakeDamage(int amount, Unit attacker = null) { } // unhittable

        /// <summary>A target on the ground at `point`, optionally deleting itself after
        /// `life` seconds (0 keeps it until Destroy).</summary>
        public static GroundTarget At(Vector3 point, float life = 0f)
        {
            var go = new GameObject("GroundTarget");
            go.transform.position = point;
            // A life of zero or less schedules nothing, and the caller must destroy the object.
            if (life > 0f) Destroy(go, life);
            return go.AddComponent<GroundTarget>();
        }
    }
}
