using System.Collections;
using System.Collections.Generic;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.Skills
{
    /// <summary>
    /// Release one skill — the single place anything that finishes a cast starts a skill, and the
    /// place a skill's targeting is defined once per shape rather than once per delivery, so every
    /// way of embodying a skill casts the same thing.
    ///
    /// Targeting is the skill's `target`: Cone and Line reach out and hit whoever is in shape with
    /// no projectile and no landing, Self goes on the caster, and Point keeps the
    /// cursor-or-auto-pick behaviour. Delivery only matters off the Cone and Line paths — those
    /// are always instant. Every caster funnels through Release, so a skill is the same skill
    /// whoever casts it.
    /// </summary>
    public static class SkillCast
    {
        public const float ConeHalfAngleDefault = 30f;

        /// <summary>How many chain jumps have happened — assert >0 after a chained cast.</summary>
        public static int ChainJumps;

        /// <summary>
        /// The half angle is atan(width / range) in degrees, clamped to 5 to 80. Radius 3 and range
        /// 6 give about 26.6 degrees; radius 20 and range 1 give 80.
        /// </summary>
        public static float ConeHalfAngle(SkillDef s)
        {
            // An authored cone is wider than it is long — width over range, which is what the
            // editor's Cone target previews. A skill with neither keeps the fixed 30 degrees.
            return s.radius > 0.05f && s.range > 0.5f
                ? Mathf.Clamp(Mathf.Rad2Deg * Mathf.Atan2(s.radius, s.range), 5f, 80f)
                : ConeHalfAngleDefault;
        }

        /// <summary>
        /// The full width is twice the radius, never under 1: radius 0.3 gives 1, radius 2 gives 4.
        /// </summary>
        public static float LineWidth(SkillDef s) => Mathf.Max(1f, s.radius * 2f);

        /// <summary>
        /// Where a skill's stuff appears — the caster's weapon tip, if fromWeapon is set, or the
        /// given point.
        /// </summary>
        public static Vector3 StartPoint(SkillDef s, Unit caster, Vector3 fallback) =>
            s != null && s.fromWeapon && caster != null
                ? WeaponTip.Point(caster)
                : fallback;

        /// <param name="single">An already-chosen entity for a pointed skill — the player's
        /// telepathy cast knows which unit to hit; everyone else passes null and the skill's
        /// autoTargeting picks</param>
        public static void Release(SkillDef s, Unit caster, Vector3 aim, IDamageable single)
        {
            // Nothing is cast without both a skill and a caster, and then not even the caster
            // buffs apply.
            if (s == null || caster == null) return;

            // Buffs belong to the caster and land the moment they start channelling, whatever
            // the skill then does or misses
            SkillEffects.ApplyToCaster(s, caster);

            int faction = caster.faction;
            var me = caster.transform.position;
            var dir = aim - me;
            dir.y = 0f;
            // An aim on or right at the caster has no usable direction, so the caster's facing is
            // used; this keeps Normalize from returning zero.
            if (dir.sqrMagnitude < 0.01f) dir = caster.transform.forward;
            dir.Normalize();
            switch (s.target)
            {
                case SkillTarget.Cone:
                {
                    float half = ConeHalfAngle(s);
                    // At returns true when a custom impact look was drawn, and then the built-in
                    // sweep is skipped.
                    if (!SkillLooks.At(s.looks?.impact, s.tint, me, dir)) // custom: it draws itself
                    {
                        if (s.fromWeapon) SkillVfx.WeaponFan(WeaponTip.Point(caster), me, dir,
                            s.range, half, 0f, s.vfx, s.tint, s.size);
                        else SkillVfx.Sweep(s.vfx, me, dir, s.range, half, 0f, s.tint, s.size);
                    }
                    SkillSounds.Play(s, me);
                    // Cone and Line return here, so delivery, Land and Chain never run for them.
                    SkillEffects.ApplyAll(s, caster, faction, SkillEffects.InCone(s, faction, caster, me, dir, s.range, half), me);
                    return;
                }
                case SkillTarget.Line:
                {
                    float width = LineWidth(s);
                    if (!SkillLooks.At(s.looks?.impact, s.tint, me, dir))
                    {
                        if (s.fromWeapon) SkillVfx.WeaponFan(WeaponTip.Point(caster), me, dir,
                            s.range, 0f, width, s.vfx, s.tint, s.size);
                        else SkillVfx.Sweep(s.vfx, me, dir, s.range, 0f, width, s.tint, s.size);
                    }
                    SkillSounds.Play(s, me);
                    SkillEffects.ApplyAll(s, caster, faction, SkillEffects.InLine(s, faction, caster, me, dir, s.range, width), me);
                    return;
                }
                case SkillTarget.Self:
                    // Bypasses autoTargeting on purpose: a heal that only fires when someone's
                    // near enough to be the ally target wants a "use heal on me" key, not range
                    // gating
                    aim = me;
                    // A Self skill with a radius lands as an area around the caster; without one
                    // it hits only the caster.
                    single = s.radius > 0.05f ? null : (IDamageable)caster;
                    break;
            }

            switch (s.delivery)
            {
                case SkillDelivery.Projectile:
                    // Projectile, MovingArea, Sky and Seeking hand off and return; their own
                    // landing code applies the effects later.
                    SkillSounds.Play(SkillSound.Whoosh, me, 0.5f);
                    SkillBolt.Launch(s, caster, aim, single);
                    return;
                case SkillDelivery.MovingArea:
                    SkillSounds.Play(s, aim);
                    SkillArea.Spawn(s, caster, aim, dir);
                    return;
                case SkillDelivery.Sky:
                    SkillSky.Spawn(s, caster, aim, single, dir);
                    return;
                case SkillDelivery.Seeking:
                    SkillSounds.Play(SkillSound.Whoosh, me, 0.5f);
                    SkillSeeker.Launch(s, caster, aim, single);
                    return;
            }

            SkillSounds.Play(s, aim);
            // For a Cone this check is always true, because Cone has already returned above.
            if (s.fromWeapon && s.target != SkillTarget.Cone)
            {
                // With no valid single target, the weapon bolt aims half a unit above the ground
                // point.
                var point = Targets.Valid(single) ? single.AimPoint : aim + Vector3.up * 0.5f;
                SkillVfx.WeaponBolt(caster, WeaponTip.Point(caster), single, point, s.vfx, s.tint, s.size);
                if (!SkillLooks.At(s.looks?.impact, s.tint, aim, dir))
                {
                    if (s.delivery == SkillDelivery.Ring) SkillVfx.Ring(s.vfx, aim, s.radius, s.tint, s.size);
                    else SkillVfx.Impact(s.vfx, aim, s.radius, s.tint, s.size);
                }
            }
            else if (!SkillLooks.At(s.looks?.impact, s.tint, aim, dir))
            {
                if (s.delivery == SkillDelivery.Ring) SkillVfx.Ring(s.vfx, aim, s.radius, s.tint, s.size);
                else SkillVfx.Burst(s.vfx, aim, s.radius, s.tint, s.size);
            }
            var struck = Land(s, caster, faction, aim, single);
            // Chain runs only after a cast that struck someone, and starts from those already
            // struck.
            if (s.chains > 0 && struck.Count > 0) Chain(s, caster, faction, aim, struck);
        }

        /// <summary>
        /// Arcs a chaining skill from whoever it hit first (the nearest to the centre) to the
        /// nearest unstruck target in chainReach. Runs on the skill runner because the jumps
        /// wait between hits.
        /// </summary>
        public static void Chain(SkillDef s, Unit caster, int faction, Vector3 centre, List<IDamageable> struck)
        {
            IDamageable first = null;
            float best = float.MaxValue;
            foreach (var t in struck)
            {
                // Dead or removed targets are skipped; if none remain valid, no chain runs.
                if (!Targets.Valid(t)) continue;
                float d = FlatDist(t.transform.position, centre);
                if (d < best) { best = d; first = t; }
            }
            if (first == null) return;
            // Everyone struck in the first hit goes into the set, so a jump never goes back to
            // them.
            SkillRuntime.Run(ChainRoutine(s, caster, faction, first, new HashSet<IDamageable>(struck)));
        }

        private static IEnumerator ChainRoutine(SkillDef s, Unit caster, int faction,
            IDamageable cur, HashSet<IDamageable> hit)
        {
            float scale = 1f;
            var from = cur.AimPoint;
            for (int i = 0; i < s.chains; i++)
            {
                yield return new WaitForSeconds(0.12f); // reads as leaping, not one effect with many hits
                // If the current target has died, the jump leaves from its last aim point.
                if (Targets.Valid(cur)) from = cur.AimPoint;
                // Target-to-target distance, flat and from the aim point — the caster is never
                // part of it
                var pos = from;
                // The search height is the target's feet while the object is alive; otherwise the
                // aim point's height.
                pos.y = cur is Object o && o != null ? cur.transform.position.y : from.y;
                IDamageable next = null;
                float best = float.MaxValue;
                foreach (var t in SkillEffects.InCircle(s, faction, caster, pos, s.ChainReach))
                {
                    // The caster is never a jump target, even when InCircle returns it.
                    if (hit.Contains(t) || !Targets.Valid(t) || t == (object)caster) continue;
                    float d = FlatDist(t.transform.position, pos);
                    if (d < best) { best = d; next = t; }
                }
                if (next == null) yield break;
                // Each jump scales the effects by 0.75: 0.75, 0.56 and 0.42 for the first three
                // jumps.
                hit.Add(next); scale *= 0.75f;
                ChainJumps++;
                SkillVfx.WeaponBolt(null, from, next, next.AimPoint, s.vfx, s.tint, s.size * 0.85f);
                if (!SkillLooks.At(s.looks?.impact, s.tint, next.transform.position, scale: 0.7f))
                    SkillVfx.Impact(s.vfx, next.transform.position, 0f, s.tint, s.size * 0.7f);
                // An unauthored lightning skill still gets a crackle, but an authored one
                // keeps its own chain sound — it may be a non-lightning skill that chains.
                if (s.vfx == VfxPreset.Lightning && string.IsNullOrEmpty(s.soundFile))
                    SkillSounds.Play(SkillSound.Crackle, next.transform.position, 0.6f);
                else SkillSounds.Play(s, next.transform.position, 0.6f);
                // The Unity null check passes null once the caster is destroyed, rather than a
                // dead object.
                SkillEffects.Apply(s, caster != null && caster ? caster : null,
                    faction, next, next.transform.position, scale);
                cur = next; from = next.AimPoint;
            }
        }

        private static float FlatDist(Vector3 a, Vector3 b)
        {
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// What a landed cast hits — one target on a point, an area around the centre otherwise.
        /// This is the common case everywhere but the cone, which picks its own people.
        /// </summary>
        public static List<IDamageable> Land(SkillDef s, Unit caster, int faction, Vector3 c, IDamageable single)
        {
            if (s.radius <= 0.05f)
            {
                var only = new List<IDamageable>(1);
                if (Targets.Valid(single)) { SkillEffects.Apply(s, caster, faction, single, c); only.Add(single); }
                return only;
            }
            var struck = SkillEffects.InCircle(s, faction, caster, c, s.radius);
            SkillEffects.ApplyAll(s, caster, faction, struck, c);
            return struck;
        }

        /// <summary>
        /// Lands the effects over the targets in a given radius — a rain drop's small splash.
        /// Unlike Land, it does not return what it hit.
        /// </summary>
        public static void LandIn(SkillDef s, Unit caster, int faction, Vector3 c, float radius) =>
            SkillEffects.ApplyAll(s, caster, faction, SkillEffects.InCircle(s, faction, caster, c, radius), c);
    }
}
