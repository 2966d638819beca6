using System;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.AI;

namespace TAKSuccessor.Skills
{
    /// <summary>
    /// Falls from the sky, in two readings:
    ///
    ///   One drop → a strike from above: one hit where it lands, in the skill's radius.
    ///   A duration and an area → a slanted rain of smaller drops over the area for its length.
    ///
    /// Lightning falls far faster than anything else.
    /// </summary>
    public class SkillSky : MonoBehaviour
    {
        /// <summary>How high the drops start — well up, so there's a fall to read.</summary>
        public const float DropHeight = 22f;

        /// <summary>Fallback when a skill has no speed — units a second, down.</summary>
        public const float DefaultSpeed = 20f;

        /// <summary>Drops that have landed — an editor smoke asserts a fall resolves.</summary>
        public static int Drops;

        private SkillDef s;
        private Unit caster;
        private int faction;
        private Vector3 centre;
        private Vector3 slant;
        private IDamageable single;
        private float age, nextDrop, interval;
        private int left;

        /// <summary>
        /// Drops per second for a rain, growing with the radius and clamped so a small area
        /// still rains a little and a huge one doesn't bury the scene.
        /// </summary>
        public static float RainRate(SkillDef s) => Mathf.Clamp(2f + s.radius * 0.9f, 2f, 10f);

        /// <summary>How wide one rain drop's splash is.</summary>
        public static float DropRadius(SkillDef s) => Mathf.Clamp(s.radius * 0.30f, 0.6f, 2.5f);

        /// <summary>
        /// A rain needs both a duration and a radius; otherwise the sky drops a single strike.
        /// </summary>
        public static bool Rains(SkillDef s) => s.duration > 0.05f && s.radius > 0.05f;

        /// <summary>
        /// Lightning always falls at 200; other skills use their speed if it is over 0.5, or else
        /// 20.
        /// </summary>
        public static float FallSpeed(SkillDef s) =>
            s.vfx == VfxPreset.Lightning ? 200f : (s.speed > 0.5f ? s.speed : DefaultSpeed);

        /// <param name="dir">the aim direction — the drops fall slanted, toward where you are
        /// aiming, because a rain dropped straight down never reads as weather</param>
        public static void Spawn(SkillDef s, Unit caster, Vector3 at, IDamageable single, Vector3 dir)
        {
            var go = new GameObject("SkillSky_" + s.id);
            go.transform.position = at;
            var sky = go.AddComponent<SkillSky>();
            sky.s = s;
            sky.caster = caster;
            sky.faction = caster.faction;
            sky.centre = at;
            sky.single = single; // an already-chosen target for a single strike
            // The drops start offset against the aim, 5 units back, so they fall slanting toward
            // where the caster aimed.
            sky.slant = -dir.normalized * 5f;

            if (Rains(s))
            {
                float rate = RainRate(s);
                // Duration 4 with radius 5 gives a rate of 6.5 and 26 drops, spaced about 0.154 s
                // apart. At least one drop always falls.
                sky.left = Mathf.Max(1, Mathf.RoundToInt(s.duration * rate));
                sky.interval = s.duration / sky.left;
                SkillSounds.Play(s, at, 0.7f); // one rain sound for the whole sky, not per drop
            }
            else sky.left = 1;

            // Lifetime covers the rain, one fall from DropHeight and 3 s of spare, so drops still
            // falling can reach their owner. With speed 20 that is duration + 1.1 + 3.
            UnityEngine.Object.Destroy(go, s.duration + DropHeight / Mathf.Max(1f, FallSpeed(s)) + 3f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The loop releases every drop that fell due within one long frame, so the drop count
            // does not depend on the frame rate.
            while (left > 0 && age >= nextDrop)
            {
                left--;
                // For a single strike the interval is 0, which does not matter because only one
                // drop is released.
                nextDrop += interval;

                bool rain = Rains(s);
                var p = centre;
                if (rain)
                {
                    var off = UnityEngine.Random.insideUnitCircle * s.radius;
                    p += new Vector3(off.x, 0f, off.y);
                }
                // Onto the ground, so a drop lands where the units stand
                if (MoveClass.SampleGround(p, out var hit, 2f)) p = hit.position;
                SkillFallingDrop.Launch(this, p, rain);
            }
        }

        /// <summary>A drop reached the ground — the skill's effects, in its shape.</summary>
        public void Impact(Vector3 p, bool rain)
        {
            Drops++;
            float effectRadius = rain ? DropRadius(s) : s.radius;
            SkillSounds.Play(s, p, rain ? 0.45f : 1f);
            if (!SkillLooks.At(s.looks?.impact, s.tint, p, scale: rain ? 0.5f : 1f))
                SkillVfx.Burst(s.vfx, p, Mathf.Max(0.5f, effectRadius), s.tint, s.size * (rain ? 0.4f : 1f));

            if (rain)
            {
                SkillCast.LandIn(s, caster, faction, p, effectRadius);
                return;
            }
            // The strike lands where the drop comes down: a chosen target that has moved out
            // of reach of the landing point is not what fell here
            var pick = single;
            if (Targets.Valid(pick))
            {
                var flat = pick.transform.position - p; flat.y = 0f;
                // The single target is dropped if it is farther than the strike radius (at least
                // 0.6) plus its own radius; Land then hits no one.
                if (flat.magnitude > Mathf.Max(0.6f, s.radius) + pick.TargetRadius) pick = null;
            }
            var struck = SkillCast.Land(s, caster, faction, p, pick);
            if (s.chains > 0 && struck.Count > 0) SkillCast.Chain(s, caster, faction, p, struck);
        }

        public SkillDef Skill => s;
        public Vector3 Slant => slant;
    }

    /// <summary>
    /// One falling drop — the projectile's look coming down.
    /// </summary>
    public class SkillFallingDrop : MonoBehaviour
    {
        private SkillSky owner;
        private Vector3 ground, start;
        private float t, fall;
        private bool rain;
        private GameObject shadow;
        private Material shadowMat;
        private float shadowR;

        /// <summary>The look's own falling drop, or the drawn stand-in — the reward for
        /// embodying a skill is watching it come down as itself.</summary>
        public static void Launch(SkillSky owner, Vector3 ground, bool rain)
        {
            var s = owner.Skill;
            float speed = SkillSky.FallSpeed(s);
            // Rain drops use 0.6 of the slant, so they start nearer to straight above their
            // landing point than a single strike does.
            var from = ground + Vector3.up * SkillSky.DropHeight + owner.Slant * (rain ? 0.6f : 1f);
            // A custom projectile look rides an empty object; otherwise the drawn falling object
            bool asLook = SkillLooks.Has(s.looks?.projectile);
            var go = asLook ? new GameObject("SkillDrop_" + s.id)
                : SkillVfx.FallingObject(s.vfx, s.tint, s.size * (rain ? 0.55f : 1f));
            go.transform.position = from;
            var d = go.AddComponent<SkillFallingDrop>();
            d.owner = owner;
            d.ground = ground;
            d.start = from;
            d.rain = rain;
            // The fall time is the slanted distance over the speed, never under 0.05 s, so the
            // division in Update stays bounded.
            d.fall = Mathf.Max(0.05f, Vector3.Distance(from, ground) / speed);
            d.shadowR = Mathf.Max(0.5f, rain ? SkillSky.DropRadius(s) : s.radius);
            // A shadow on the floor, growing darker as it comes — the reading of a fall height
            d.shadow = SkillVfx.DropShadow(ground, d.shadowR, out d.shadowMat);

            var heading = ground - from;
            // This tilt points the built-in falling object down its path; a custom look then
            // replaces the rotation with a plain look-along.
            go.transform.rotation = Quaternion.LookRotation(heading.normalized, Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
            if (asLook)
            {
                go.transform.rotation = Quaternion.LookRotation(heading.normalized);
                SkillLooks.On(s.looks.projectile, s.tint, go.transform, 0f, rain ? 0.55f : 1f);
            }
        }

        private void Update()
        {
            t += Time.deltaTime;
            float f = Mathf.Clamp01(t / fall);
            // Accelerating, like a fall
            transform.position = Vector3.Lerp(start, ground, f * f * 0.35f + f * 0.65f);
            // The shadow darkens and closes in as the drop comes — the fall height, drawn
            if (shadowMat != null)
            {
                var dark = new Color(0f, 0f, 0f, Mathf.Lerp(0.15f, 0.6f, f));
                shadowMat.color = dark;
                if (shadowMat.HasProperty("_BaseColor")) shadowMat.SetColor("_BaseColor", dark);
                if (shadow) shadow.transform.localScale = new Vector3(shadowR * Mathf.Lerp(1.25f, 1f, f), 1f, shadowR * Mathf.Lerp(1.25f, 1f, f));
            }
            if (f < 1f) return;
            // The owner may already be destroyed; then the drop lands with no effect.
            if (owner != null) owner.Impact(ground, rain);
            // The drop's own particles stop emitting and live out their life; the drop goes now
            foreach (var p in GetComponentsInChildren<ParticleSystem>())
            {
                // The particles are unparented before the drop is destroyed so they are not
                // destroyed with it.
                p.transform.SetParent(null, true);
                p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                UnityEngine.Object.Destroy(p.gameObject, 2f);
            }
            if (shadow) UnityEngine.Object.Destroy(shadow);
            if (shadowMat) UnityEngine.Object.Destroy(shadowMat);
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
