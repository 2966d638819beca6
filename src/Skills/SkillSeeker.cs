using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.Skills
{
    /// <summary>
    /// A seeking projectile — the turning analogue of a bolt. It launches off to one side and
    /// curls round toward its target, turning gently at first and homing tighter as it flies.
    /// A custom look is parented to it so the look's particles turn with it. It keeps going to
    /// the aimed point if the target dies mid-flight.
    /// </summary>
    public class SkillSeeker : MonoBehaviour
    {
        private SkillDef s;
        private Unit caster;
        private int faction;
        private IDamageable target;
        private Vector3 point, vel;
        private float speed, age;
        public static int Launched, Hits;

        public static void Launch(SkillDef s, Unit caster, Vector3 point, IDamageable target)
        {
            var go = new GameObject("SkillSeeker_" + s.id);
            go.transform.position = SkillCast.StartPoint(s, caster, caster.transform.position + Vector3.up * caster.launchHeight + caster.transform.forward * 0.5f);
            var b = go.AddComponent<SkillSeeker>();
            b.s = s; b.caster = caster; b.faction = caster.faction; b.target = target; b.point = point;
            // A speed of 0.5 or less counts as unset, and the seeker uses 14.
            b.speed = s.speed > 0.5f ? s.speed : 14f;
            // Fling it to the caster's side so the turn reads on a clear path
            float side = Random.value < 0.5f ? -1f : 1f;
            // The launch goes forward, up and sideways by a random 0.4 to 0.9 of the caster's
            // right, then is scaled to full speed.
            var fling = caster.transform.forward * 0.6f + Vector3.up * 0.9f + caster.transform.right * (side * Random.Range(0.4f, 0.9f));
            b.vel = fling.normalized * b.speed;

            if (!SkillLooks.On(s.looks?.projectile, s.tint, go.transform))
            {
                // The placeholder: a small bolt head plus a trail, parented so it turns as one.
                var look = new GameObject("Look"); look.transform.SetParent(go.transform, false);
                var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed so the placeholder head never blocks physics.
                Destroy(head.GetComponent<Collider>());
                head.transform.SetParent(look.transform, false);
                head.transform.localScale = Vector3.one * 0.35f * Mathf.Max(0.6f, s.size);
                head.GetComponent<Renderer>().sharedMaterial = SkillVfx.GlowMat(s.tint);
                SkillVfx.Trail(s.vfx == VfxPreset.None ? VfxPreset.Holy : s.vfx, go.transform, s.tint, Mathf.Max(0.6f, s.size));
                go.AddComponent<SkillVfx.FogHide>();
            }
            Launched++;
            Destroy(go, 10f);
        }

        private Vector3 Aim => Targets.Valid(target) ? target.AimPoint : point + Vector3.up * 0.3f;

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            var to = Aim - transform.position;
            // Turning strength grows over the flight: a quick, wide sweep at first (it is off to
            // one side and needs to round to it) that ramps to a tight homing once it is on its
            // way, so it does not get bewitched into a looping orbit on a close run in.
            float turn = Mathf.Lerp(100f, 900f, Mathf.Clamp01(age / 1.6f)) * Mathf.Deg2Rad;
            vel = Vector3.RotateTowards(vel, to.normalized * speed, turn * dt, speed * dt);
            // Speed is forced back to constant after the turn, so the seeker only turns and never
            // slows.
            vel = vel.normalized * speed;
            var step = vel * dt;
            float hitR = 0.35f + (Targets.Valid(target) ? target.TargetRadius * 0.6f : 0f);
            // The hit test uses the larger of the hit radius and this frame's step, so a fast
            // seeker cannot pass through the target. After 9 s it lands wherever it is, before the
            // 10 s destroy.
            if (to.magnitude <= Mathf.Max(hitR, step.magnitude) || age > 9f) { Impact(); return; }
            transform.position += step;
            transform.rotation = Quaternion.LookRotation(vel);
        }

        private void Impact()
        {
            Hits++;
            var pos = Targets.Valid(target) ? target.transform.position : point;
            SkillSounds.Play(s, pos);
            if (!SkillLooks.At(s.looks?.impact, s.tint, pos, vel))
            {
                // Ring needs a radius here; with no radius a Ring delivery draws a Burst instead.
                if (s.radius > 0.05f && (s.delivery == SkillDelivery.Ring))
                    SkillVfx.Ring(s.vfx, pos, s.radius, s.tint, s.size);
                else SkillVfx.Burst(s.vfx, pos, Mathf.Max(0.5f, s.radius), s.tint, s.size);
            }
            var struck = SkillCast.Land(s, caster, faction, pos, target);
            if (s.chains > 0 && struck.Count > 0) SkillCast.Chain(s, caster, faction, pos, struck);
            // The seeker's own particles (its Trail is parented to it) would die with it
            // mid-flight; detach them so the trail keeps flying behind until it fades
            foreach (var p in GetComponentsInChildren<ParticleSystem>())
            { p.transform.SetParent(null, true); p.Stop(true, ParticleSystemStopBehavior.StopEmitting); Destroy(p.gameObject, 1.5f); }
            Destroy(gameObject);
        }
    }
}
