using UnityEngine;
using TAKSuccessor.Units;
using TAKSuccessor.Buildings;
using TAKSuccessor.RTS;   

namespace TAKSuccessor.Skills
{
    // A skill's area on the ground: while it lasts it applies the skill's effects to everything inside it,
    // once a second. With a speed it wanders (a tornado), keeping to the navmesh and turning back where it ends.
    public class SkillArea : MonoBehaviour
    {
        public static int Pulses;

        SkillDef s;
        Unit caster;
        int faction;
        Vector3 dir;
        float age, life, wander;
        GameObject fx;       // the sprite art, when the area's look sets one (else the particle kit)

        public static SkillArea Spawn(SkillDef s, Unit caster, Vector3 at, Vector3 dir)
        {
            var go = new GameObject($"SkillArea_{s.id}");
            if (MoveClass.SampleGround(at, out var hit, 3f)) at = hit.position;
            go.transform.position = at;
            var a = go.AddComponent<SkillArea>();
            a.s = s; a.caster = caster; a.faction = caster.faction; a.dir = dir;
            // An area lasts at least a second, even with a zero or negative duration.
            a.life = Mathf.Max(1f, s.duration);
            // A random start in the noise field, so areas cast together wander along different
            // paths.
            a.wander = Random.value * 100f;
            a.fx = SkillLooks.Has(s.looks?.area)
                 ? SkillLooks.Play(s.looks.area, s.tint, at,
                                   Quaternion.LookRotation(dir.sqrMagnitude > 1e-3f ? dir : Vector3.forward), go.transform)
                 : SkillVfx.Loop(s.vfx, go.transform, Mathf.Max(0.6f, s.radius), s.tint, s.size);
            return a;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // at the end the art stops emitting and lingers a moment on its own
            if (age >= life)
            {
                if (fx)
                {
                    foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>())
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    // Unparented so that destroying the area leaves the fading art in place for
                    // its last 2.5 s.
                    fx.transform.SetParent(null, true);
                    Destroy(fx, 2.5f);
                }
                Destroy(gameObject);  
                return;
            }
            if (s.speed > 0.01f) // a moving area (tornado) wanders over the navmesh
            {
                // Perlin noise near 0.5 gives little turn; the turn rate stays within about 70
                // degrees a second either way.
                float turn = (Mathf.PerlinNoise(wander, age * 0.35f) - 0.5f) * 140f;
                dir = Quaternion.Euler(0f, turn * dt, 0f) * dir;
                // The step is only taken when the ground is found within 1.5 m; otherwise the
                // direction reverses and the area stays put this frame.
                if (MoveClass.SampleGround(transform.position + dir * s.speed * dt, out var h, 1.5f))
                    transform.position = h.position;
                else dir = -dir;         // at a wall: come back
            }
            pulse -= dt;
            if (pulse <= 0f)
            {
                // first after 0.75 s, then once a second
                pulse += 1.0f;
                Pulses++;
                SkillEffects.ApplyAll(s, caster, faction,
                    SkillEffects.InCircle(s, faction, caster, transform.position, Mathf.Max(0.5f, s.radius)), transform.position);
            }
        }
        /// <summary>
        /// Starts below a full second so the first pulse lands 0.75 s after the area appears.
        /// </summary>
        float pulse = 0.75f;
    }
}
