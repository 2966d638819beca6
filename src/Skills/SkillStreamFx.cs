/*
 * Draws the stream of a channelled skill cast. Create builds a GameObject with a flame emitter,
 * plus a smoke emitter for Fire or Explosion. The caller then calls Straight or Curve each frame
 * to emit particles at a steady rate, and Stop to end the effect. Both emitting methods share the
 * fractional carry counter. Curve adds a LineRenderer core the first time it runs, and Straight
 * hides that core.
 */
using UnityEngine;

namespace TAKSuccessor.Skills
{
    /// <summary>Pressure-hose emitter for the channelled casts (Voidflame, Pulsar):
    /// manual particle Emit at a dialled flow instead of bursts, plus an optional
    /// LineRenderer core for the void channel. Ends the visual when stopped, with a
    /// timed fade-out.</summary>
    public class SkillStreamFx : MonoBehaviour
    {
        ParticleSystem flame, smoke;
        LineRenderer core;
        VfxPreset kind;
        Color tint;
        float size, carry;

        public static SkillStreamFx Create(VfxPreset kind, Color tint, float size)
        {
            var go = new GameObject("SkillStream");
            var fx = go.AddComponent<SkillStreamFx>();
            // Default is mapped to Holy so the emitters get a concrete preset, and size is floored
            // at 0.4.
            fx.kind = kind == VfxPreset.Default ? VfxPreset.Holy : kind;
            fx.tint = tint;
            fx.size = Mathf.Max(0.4f, size);
            fx.flame = SkillVfx.ManualEmitter(go, fx.kind, tint, fx.size, false);
            if (fx.kind == VfxPreset.Fire || fx.kind == VfxPreset.Explosion)
                fx.smoke = SkillVfx.ManualEmitter(go, fx.kind, tint, fx.size, true);
            return fx;
        }

        /// <summary>
        /// Passes when either end of the stream passes SkillVfx.Visible, so a hose crossing the
        /// view is still drawn.
        /// </summary>
        bool Seen(Vector3 a, Vector3 b) => SkillVfx.Visible(a) || SkillVfx.Visible(b);

        void Spawn(ParticleSystem ps, Vector3 pos, Vector3 vel, float sizeMul, float life)
        {
            var e = new ParticleSystem.EmitParams
            {
                position = pos, velocity = vel, applyShapeToPosition = false,
                startSize = Random.Range(0.35f, 0.8f) * size * 1.7f * sizeMul,
                startLifetime = life
            };
            ps.Emit(e, 1);
        }

        /// <summary>Straight hose of the given length along dir from origin (squad
        /// channels stretch toward the beam's actual length).</summary>
        public void Straight(Vector3 origin, Vector3 dir, float length, float halfAngle, float width)
        {
            transform.position = origin;
            if (core) core.enabled = false;
            if (!Seen(origin, origin + dir * length)) return;           // unseen: accrue no emission debt
            const float flameLife = 0.55f;                     // ~constant world length flame+spark trail
            // Particles travel about the full length within their lifetime; for example, length 11
            // gives a speed of 20.
            float speed = length / flameLife;
            carry += Time.deltaTime * 140f;                    // continuous volumetric flow
            // carry gains 140 per second and only whole particles are emitted. At 60 fps that is
            // 2.33 per frame, so frames emit 2, 2, then 3.
            int n = (int)carry; carry -= n;
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            for (int i = 0; i < n; i++)
            {
                // A half angle above 1 degree fans the directions around world up from a single
                // point. Otherwise the jet is straight and its start point is spread sideways by
                // up to 0.3 × width.
                Vector3 d = halfAngle > 1f
                    ? Quaternion.AngleAxis(Random.Range(-halfAngle, halfAngle), Vector3.up) * dir
                    : dir;
                d = (d + Vector3.down * 0.08f + Random.insideUnitSphere * 0.06f).normalized;
                Vector3 p = halfAngle > 1f ? Vector3.zero : side * Random.Range(-.5f, .5f) * width * .6f;
                Spawn(flame, origin + p, d * speed * Random.Range(.8f, 1.05f), 0.6f + Random.value * 0.6f, flameLife);
                if (smoke && Random.value < 0.15f)
                    Spawn(smoke, origin + d * length * Random.Range(.4f, .9f), Vector3.up * .8f + d * 1.5f, 1.2f, 1.2f);
            }
        }

        /// <summary>Curved hose (Pulsar beam) through the given points.</summary>
        public void Curve(Vector3[] pts, float width)
        {
            transform.position = pts[0];
            bool seen = Seen(pts[0], pts[pts.Length - 1]);
            // The core is built only once; positionCount is set again below each frame because the
            // point count can change.
            if (core == null)
            {
                core = gameObject.AddComponent<LineRenderer>();
                core.useWorldSpace = true;
                core.positionCount = pts.Length;
                core.material = new Material(Shader.Find("Sprites/Default"));
                core.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                core.receiveShadows = false;
                core.numCapVertices = 4;
            }
            core.enabled = seen;

            if (!seen)
            {
                return;
            }

            core.positionCount = pts.Length;
            core.SetPositions(pts);
            // Width is floored at 0.25 and pulses between 85% and 100%; for example, width 2
            // swings between 0.595 and 0.7, with the start half as wide.
            float cw = Mathf.Max(0.25f, width * 0.35f) * (0.85f + 0.15f * Mathf.Sin(Time.time * 30f));
            core.widthCurve = new AnimationCurve(new Keyframe(0, cw * 0.5f), new Keyframe(1, cw));
            var hot = SkillVfx.Light(tint, 0.6f); hot.a = 0.9f;
            var edge = tint; edge.a = 0.75f;
            core.startColor = hot; core.endColor = edge;
            carry += Time.deltaTime * 160f;
            int n = (int)carry; carry -= n;
            for (int i = 0; i < n; i++)
            {
                float t = Random.value;
                // With 5 points, t = 0.6 gives seg 2.4, so the particle sits 40% of the way from
                // pts[2] to pts[3]. The clamp handles t = 1, which lands on the last point; at
                // least two points are needed.
                float seg = t * (pts.Length - 1);
                int j = Mathf.Min(pts.Length - 2, (int)seg);
                Vector3 p = Vector3.Lerp(pts[j], pts[j + 1], seg - j);
                Vector3 d = (pts[j + 1] - pts[j]).normalized;
                // Offset and size grow with t, so the spray widens toward the end of the beam.
                Vector3 off = Random.insideUnitSphere * width * .25f * (0.3f + t);
                Spawn(flame, p + off, d * 6f + Random.insideUnitSphere * 0.5f, 0.5f + t * .8f, 0.35f);
                if (smoke && Random.value < 0.08f)
                    Spawn(smoke, p + off, Vector3.up * .8f, 1.1f, 1.2f);
            }
        }

        /// <summary>End the visual: stop emitting, remove the core, fade out.</summary>
        public void Stop()
        {
            if (core) Destroy(core);
            // The GameObject outlives the core by 1.6 s so particles already emitted can fade out.
            Destroy(gameObject, 1.6f);
            enabled = false;
        }
    }
}
