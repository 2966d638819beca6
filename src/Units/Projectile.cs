/*
 * Fires and flies one ranged shot. Launch builds a collider-less primitive or custom look and
 * settles the damage and whether the shot hits, both fixed for the flight. Each frame, Update
 * moves it along a sine-lifted line or, for seeking shots, a quadratic Bézier curve. A hit damages
 * the target on arrival, then Finish detaches trails and removes the object. A missed bolt bursts
 * and vanishes, while a missed arrow sticks in the ground. ShotsFired, ShotsHit and Launched are
 * static and shared across all shots, and the renderer is shown or hidden by fog of war every
 * frame.
 */
using System;
using TAKSuccessor.RTS;
using TAKSuccessor.Skills;
using UnityEngine;

namespace TAKSuccessor.Units
{
    /// <summary>A ranged attack: an arrow on a tall arc, a bolt on a flat little hop, a seeking shot that curves round onto the target, or a beam. A shot that is going to hit follows the target and damages it on arrival; a miss lands a little way beside it.</summary>
    public class Projectile : MonoBehaviour
    {
        /// <summary>
        /// Raised once per Launch after setup is complete, on both the beam path and the flying
        /// path.
        /// </summary>
        public static event Action<Projectile, Unit> Launched;

        /// <summary>Every projectile fired, and how many of them were aimed to hit.</summary>
        public static int ShotsFired;

        /// <summary>
        /// Counted when a hit is decided at launch, not when damage lands, so a target that dies
        /// mid-flight still counts.
        /// </summary>
        public static int ShotsHit;

        private const float ArrowSpeed = 22f;

        private Unit owner;
        private int faction;
        private IDamageable target;
        private int damage;
        private bool willHit;
        private bool landed;
        private Vector3 start;
        private Vector3 aimPoint;
        private float travelled;
        private float speed;
        private bool seeking;
        private Vector3 side;
        private float curveT;
        private Renderer rend;
        /// <summary>
        /// Peak height as a fraction of flight distance. A 20 m arrow flight rises 2.4 m above the
        /// straight line, bolts use 0.015 (0.3 m), and beams use 0.
        /// </summary>
        private float arc = 0.12f;

        public WeaponDef Weapon { get; private set; }
        public bool CustomLook { get; private set; }
        
        /// <summary>Fires one at <paramref name="target"/>, as the unit's ranged attack.</summary>
        public static void Launch(Unit owner, IDamageable target, int damage, WeaponDef weapon = null)
        {
            // Bolt and Seeking weapons get a glowing sphere; every other weapon, or no weapon,
            // gets a thin brown cylinder.
            bool bolt = weapon != null && (weapon.type == WeaponType.Bolt || weapon.type == WeaponType.Seeking);
            GameObject arrow = GameObject.CreatePrimitive(bolt ? PrimitiveType.Sphere : PrimitiveType.Cylinder);
            // Without a collider, the projectile hits by reaching its aim point, not by physics
            // contact.
            UnityEngine.Object.Destroy(arrow.GetComponent<Collider>());
            arrow.name = weapon == null ? "Arrow" : weapon.type + " (" + weapon.DisplayName + ")";
            // The clamped size scales only the sphere; the cylinder keeps a fixed scale.
            float size = weapon != null ? Mathf.Clamp(weapon.size, 0.3f, 3f) : 1f;
            if (bolt)
            {
                arrow.transform.localScale = new Vector3(0.22f, 0.22f, 0.5f) * size;
                arrow.GetComponent<Renderer>().sharedMaterial = SkillVfx.GlowMat(weapon.tint);
            }
            else
            {
                arrow.transform.localScale = new Vector3(0.05f, 0.05f, 0.7f);
                arrow.GetComponent<Renderer>().material.color = new Color(0.35f, 0.25f, 0.15f);
            }

            Vector3 toward = target.transform.position - owner.transform.position;
            toward.y = 0f;
            // A squared length of 0.01 means within 0.1 m horizontally; closer than that, the
            // owner's forward is used so the direction never comes from a near-zero vector.
            toward = toward.sqrMagnitude > 0.01f ? toward.normalized : owner.transform.forward;
            // Spawns at launch height, 0.4 m toward the target; fromTip replaces this whole
            // position.
            arrow.transform.position = owner.transform.position + Vector3.up * owner.launchHeight + toward * 0.4f;
            if (weapon != null && weapon.fromTip)
            {
                arrow.transform.position = WeaponTip.PartPoint(owner, weapon.tip);
            }

            Projectile projectile = arrow.AddComponent<Projectile>();
            projectile.rend = arrow.GetComponent<Renderer>();
            projectile.owner = owner;
            projectile.faction = owner.faction;
            projectile.Weapon = weapon;
            // Damage is worked out once here and does not change while the shot flies.
            projectile.damage = weapon != null ? weapon.DamageTo(target, damage) : damage;
            projectile.start = arrow.transform.position;
            projectile.speed = weapon != null ? weapon.Speed : ArrowSpeed;
            projectile.seeking = weapon != null && weapon.type == WeaponType.Seeking;
            if (weapon != null && weapon.type == WeaponType.Bolt)
            {
                projectile.arc = 0.015f;
            }

            float chance = weapon != null ? weapon.accuracy : owner.rangedAccuracy;
            // Seeking shots and targets that aren't Units always hit. Otherwise a roll decides:
            // accuracy 0.8 hits 80% of the time.
            projectile.willHit = projectile.seeking || !(target is Unit) || UnityEngine.Random.value < chance;
            ShotsFired++;

            if (projectile.willHit)
            {
                ShotsHit++;
                projectile.target = target;
                projectile.aimPoint = target.AimPoint;
            }
            else
            {
                // A miss lands 1 to 2.5 m from the target's position in a random horizontal
                // direction, 0.05 m up.
                Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(1f, 2.5f);
                projectile.aimPoint = target.transform.position + new Vector3(offset.x, 0.05f, offset.y);
            }

            if (projectile.seeking)
            {
                Vector3 side = Vector3.Cross(Vector3.up, toward).normalized * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                float flight = Vector3.Distance(projectile.start, projectile.aimPoint);
                // Sideways bulge is 35% of the flight, clamped to 1.5–6 m, and lift is 12%,
                // clamped to 0.5–2.5 m. A 10 m flight bends 3.5 m sideways and 1.2 m up.
                projectile.side = side * Mathf.Clamp(flight * 0.35f, 1.5f, 6f) + Vector3.up * Mathf.Clamp(flight * 0.12f, 0.5f, 2.5f);
            }

            if (weapon != null && weapon.beam)
            {
                // a beam is drawn by its own effect; this object only carries the hit to the target, quickly.
                projectile.speed = 250f;
                projectile.arc = 0f;
                projectile.seeking = false;
                // Nulling rend makes UpdateVisibility return early, so fog can never re-enable the
                // hidden primitive.
                projectile.rend.enabled = false;
                projectile.rend = null;
                projectile.CustomLook = true;
                SkillVfx.WeaponBeam(owner, weapon.fromTip ? weapon.tip : "", projectile.start, projectile.willHit ? target : null, projectile.aimPoint,
                    weapon.vfx == VfxPreset.None ? VfxPreset.Lightning : weapon.vfx, weapon.tint, weapon.size, weapon.beamTime);
                Launched?.Invoke(projectile, owner);
                return;
            }

            LookDef flying = weapon != null ? weapon.ProjectileFor(owner) : null;
            if (weapon != null && SkillLooks.Has(flying))
            {
                projectile.rend.enabled = false;
                projectile.rend = null;
                // The look is parented with unit scale so the primitive's stretched scale doesn't
                // distort it.
                arrow.transform.localScale = Vector3.one;
                SkillLooks.On(flying, weapon.tint, arrow.transform, 0f, 1f);
                projectile.CustomLook = true;
            }
            else if (weapon != null && weapon.vfx != VfxPreset.None)
            {
                SkillVfx.Trail(weapon.vfx, arrow.transform, weapon.tint, Mathf.Max(0.4f, weapon.size * (bolt ? 0.8f : 0.6f)));
            }

            projectile.UpdateVisibility();
            Launched?.Invoke(projectile, owner);
        }

        private void Update()
        {
            // A landed arrow only tracks fog until its destroy timer runs out.
            if (landed)
            {
                UpdateVisibility();
                return;
            }

            // Hits chase the target. If it becomes invalid, the last aim point is kept and the
            // shot still flies there.
            if (willHit && Targets.Valid(target))
            {
                aimPoint = target.AimPoint;
            }

            float t;
            Vector3 next;
            if (seeking)
            {
                Vector3 control = Vector3.Lerp(start, aimPoint, 0.4f) + side;
                // Arc length is approximated by the two control-polygon legs, so curveT advances
                // at roughly speed metres per second. The 0.5 floor keeps the divisor from
                // reaching zero.
                float length = Vector3.Distance(start, control) + Vector3.Distance(control, aimPoint);
                curveT += speed * Time.deltaTime / Mathf.Max(0.5f, length);
                t = Mathf.Clamp01(curveT);
                float u = 1f - t;
                next = u * u * start + 2f * u * t * control + t * t * aimPoint;
            }
            else
            {
                // Distance is recomputed every frame because aimPoint moves; at speed 22, an 11 m
                // flight reaches t = 1 after 0.5 s.
                float distance = Vector3.Distance(start, aimPoint);
                travelled += speed * Time.deltaTime;
                t = distance > 0.01f ? Mathf.Clamp01(travelled / distance) : 1f;
                next = Vector3.Lerp(start, aimPoint, t);
                // The sine lift is zero at both ends and peaks at t = 0.5.
                next.y += Mathf.Sin(t * Mathf.PI) * distance * arc;
            }

            Vector3 step = next - transform.position;
            transform.position = next;
            // Skipping tiny steps avoids LookRotation on a near-zero vector once t is clamped at
            // 1.
            if (step.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(step);
            }

            UpdateVisibility();
            if (t < 1f)
            {
                return;
            }

            if (willHit)
            {
                if (Targets.Valid(target))
                {
                    // Damage is credited only to a living owner; faction was captured at launch,
                    // so OnHit still knows the side after the owner dies.
                    Unit attacker = owner != null && owner.IsAlive ? owner : null;
                    target.TakeDamage(damage, attacker);
                    if (Weapon != null)
                    {
                        Weapons.OnHit(attacker, faction, Weapon, target, transform.position, true);
                    }

                    if (attacker != null)
                    {
                        attacker.ReportHit(target);
                    }
                }

                Finish();
                return;
            }

            // Missed bolts burst at the aim point and are removed; other missed shots stick in the
            // ground.
            if (Weapon != null && Weapon.type == WeaponType.Bolt)
            {
                if (Weapon.vfx != VfxPreset.None)
                {
                    SkillVfx.Burst(Weapon.vfx, aimPoint, 0.3f, Weapon.tint, Weapon.size * 0.4f);
                }

                Finish();
                return;
            }

            // a missed arrow sticks in the ground for a while
            landed = true;
            // The shot is pushed 0.15 m along its last heading into the ground; landed stops all
            // further motion and hit checks.
            transform.position = aimPoint + transform.forward * 0.15f;
            Destroy(gameObject, 4f);
        }

        /// <summary>Removes the projectile, letting its trails fade out on their own.</summary>
        private void Finish()
        {
            foreach (ParticleSystem trail in GetComponentsInChildren<ParticleSystem>())
            {
                // Detaching in world space lets the trails stop emitting and fade over 1.5 s
                // instead of vanishing with the projectile.
                trail.transform.SetParent(null, true);
                trail.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Destroy(trail.gameObject, 1.5f);
            }

            Destroy(gameObject);
        }

        /// <summary>Hidden while it flies through fog the local player can't see into.</summary>
        private void UpdateVisibility()
        {
            if (rend == null)
            {
                return;
            }

            FogOfWar fog = FogOfWar.Instance;
            // With no fog, or fog disabled, the projectile is always shown; otherwise it shows
            // only where the local faction can see.
            bool visible = fog == null || !fog.isActiveAndEnabled || fog.IsVisible(fog.localFaction, transform.position);
            if (rend.enabled != visible)
            {
                rend.enabled = visible;
            }
        }
    }
}
