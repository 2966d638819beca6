/*
 * Flies a skill's projectile from the caster toward a target or a ground point, and on arrival
 * plays sound and impact visuals, applies the skill through SkillCast.Land and starts a chain if
 * anything was struck. Launch builds the object, fixes its start and speed, and attaches a custom
 * look or a fallback trail. Update then moves it each frame, re-aiming at the live target while it
 * is valid and at the stored point otherwise.
 */
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.Skills
{
    /// <summary>
    /// A skill's bolt — the projectile delivery. It tells the difference between reaching the
    /// target and reaching the ground where it was aimed.
    /// </summary>
    public class SkillBolt : MonoBehaviour
    {
        private SkillDef s;
        private Unit caster;
        private int faction;
        private IDamageable target;
        private Vector3 point;
        private Vector3 start;
        private float speed;
        private float travelled;

        public static void Launch(SkillDef s, Unit caster, Vector3 point, IDamageable target)
        {
            var go = new GameObject("SkillBolt_" + s.id);
            var dir = point - caster.transform.position;
            dir.y = 0f;
            // Aim is flattened. If the point is within 0.1 units horizontally, the caster's
            // forward is used so LookRotation never gets a zero vector.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : caster.transform.forward;
            go.transform.position = SkillCast.StartPoint(s, caster, caster.transform.position + Vector3.up * caster.launchHeight + dir * 0.5f);
            var b = go.AddComponent<SkillBolt>();
            b.s = s;
            b.caster = caster;
            b.faction = caster.faction;
            b.target = target;
            b.point = point;
            b.start = go.transform.position;
            // Speeds of 0.5 or less fall back to 18 units a second.
            b.speed = s.speed > 0.5f ? s.speed : 18f;
            go.transform.rotation = Quaternion.LookRotation(dir);
            if (!SkillLooks.On(s.looks?.projectile, s.tint, go.transform))
                SkillVfx.Trail(s.vfx == VfxPreset.None ? VfxPreset.Holy : s.vfx, go.transform, s.tint, Mathf.Max(0.6f, s.size));
            // Backstop lifetime: the bolt is destroyed after 12 seconds even if it never arrives.
            Destroy(go, 12f);
        }

        private void Update()
        {
            // Re-read every frame so the bolt follows a moving target; once the target is invalid
            // it heads for 0.3 above the stored point.
            var aim = Targets.Valid(target) ? target.AimPoint : point + Vector3.up * 0.3f;
            var to = aim - transform.position;
            float step = speed * Time.deltaTime;
            travelled += step;

            // Lands when the remaining distance fits in this frame's step plus 0.05, or after 120
            // units travelled. For example, speed 18 at 0.02 s gives a step of 0.36, so it lands
            // within 0.41.
            if (to.magnitude <= step + 0.05f || travelled > 120f)
            {
                transform.position = aim;
                // Effects centre on the target's transform position rather than on its aim point.
                var pos = Targets.Valid(target) ? target.transform.position : point;
                SkillSounds.Play(s, pos);
                if (!SkillLooks.At(s.looks?.impact, s.tint, pos, to))
                {
                    if (s.delivery == SkillDelivery.Ring) SkillVfx.Ring(s.vfx, pos, s.radius, s.tint, s.size);
                    else SkillVfx.Burst(s.vfx, pos, Mathf.Max(0.5f, s.radius), s.tint, s.size);
                }
                var struck = SkillCast.Land(s, caster, faction, pos, target);
                if (s.chains > 0 && struck.Count > 0) SkillCast.Chain(s, caster, faction, pos, struck);
                // The bolt's own particles (its Trail is parented to it) would die with it
                // mid-flight; detach them so the trail keeps flying behind until it fades
                var p = GetComponentInChildren<ParticleSystem>();
                if (p) { p.transform.SetParent(null, true); p.Stop(true, ParticleSystemStopBehavior.StopEmitting); Destroy(p.gameObject, 1.5f); }
                Destroy(gameObject);
                return;
            }
            transform.position += to.normalized * step;
            // The guard skips turning when the bolt is already on its aim point.
            if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to);
        }
    }
}
