/*
 * Spawns a rain of drops over a circle for a fixed time; each drop falls, then damages enemies
 * where it lands. Begin builds the object and sets its state, and Update does the rest each frame.
 * It adds new drops at the weapon's rate until endsAt, moves each one down, and calls Land when a
 * drop touches down. The object destroys itself once the rain has stopped and every drop is down.
 */
using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.Skills;
using TAKSuccessor.Buildings;
using TAKSuccessor.RTS;
using TAKSuccessor.Maps;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// Rain: a downpour falls over an area, and every drop rakes what it crashes into.
    ///
    /// Started with Begin for a weapon; it is never built directly.
    ///
    /// The weapon drives it:
    ///   - rainRate: drops per second, for `rainTime` seconds.
    ///   - each drop hits enemy units (and, if the weapon hits buildings, enemy buildings) within
    ///     DropRadius of where it lands.
    /// </summary>
    public class Downpour : MonoBehaviour
    {
        const float DropRadius = 1.6f;

        Unit owner;
        int faction;
        WeaponDef weapon;
        int damage;
        float radius;
        float endsAt;
        /// <summary>
        /// Holds the fraction of a drop owed from earlier frames, so low rates or short frames
        /// still give the right count over time.
        /// </summary>
        float carry;
        readonly List<Drop> drops = new List<Drop>();
        const float FallHeight = 9f, FallTime = 0.45f;

        public static void Begin(Unit owner, int faction, WeaponDef w, Vector3 centre, float radius, int damage)
        {
            var d = new GameObject("Downpour").AddComponent<Downpour>();
            d.transform.position = centre;
            d.owner = owner; d.faction = faction; d.weapon = w; d.damage = damage;
            d.radius = Mathf.Max(1f, radius);
            // A rainTime at or below 0.2 still rains for 0.2 seconds.
            d.endsAt = Time.time + Mathf.Max(0.2f, w.rainTime);
        }

        void Update()
        {
            if (Time.time < endsAt)
            {
                // With rainRate 2.5 and a 0.5-second frame, carry grows by 1.25, so one drop
                // spawns and 0.25 carries over. Rates below 1 are raised to 1 drop per second.
                carry += Time.deltaTime * Mathf.Max(1f, weapon.rainRate);
                while (carry >= 1f) { carry -= 1f; NewDrop(); }
            }
            // The loop runs backwards so RemoveAt does not skip the next drop.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                var d = drops[i];
                d.time += Time.deltaTime;
                float f = Mathf.Clamp01(d.time / FallTime);
                // Squaring f makes the drop speed up as it falls instead of moving at a steady
                // pace.
                if (d.t) d.t.position = Vector3.Lerp(d.from, d.to, f * f);
                if (f >= 1f)
                {
                    // Landing is applied whether or not the drop has a visible transform.
                    Land(d.to);
                    if (d.t) Destroy(d.t.gameObject);
                    drops.RemoveAt(i);
                }
            }
            // finished once the rain has stopped and the last drop is down
            if (Time.time >= endsAt && drops.Count == 0) Destroy(gameObject);
        }

        void NewDrop()
        {
            Vector2 r = Random.insideUnitCircle * radius;
            Vector3 at = MapGround.Snap(transform.position + new Vector3(r.x, 0f, r.y));
            // On maps with water, drops land on the water surface rather than the ground beneath
            // it.
            if (MapGround.HasWater) at.y = Mathf.Max(at.y, MapGround.WaterLevel);
            var d = new Drop { from = at + Vector3.up * FallHeight + new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)), to = at };

            var f = FogOfWar.Instance;
            // The drop's visual is only created where the local player can see the spot, or when
            // there is no active fog. The drop still falls and deals damage either way.
            if (f == null || !f.isActiveAndEnabled || f.IsVisible(f.localFaction, at))
            {
                if (SkillLooks.Has(weapon.looks?.projectile))
                {
                    var h = new GameObject("Drop");
                    h.transform.position = d.from;
                    SkillLooks.On(weapon.looks.projectile, weapon.tint, h.transform, 0f, 1f);
                    d.t = h.transform;
                }
            }
            drops.Add(d);
        }

        void Land(Vector3 at)
        {
            var f = FogOfWar.Instance;
            if (f == null || !f.isActiveAndEnabled || f.IsVisible(f.localFaction, at))
            {
                if (!SkillLooks.At(weapon.looks?.impact, weapon.tint, at, null, 1f))
                    if (weapon.vfx != VfxPreset.None)
                        SkillVfx.Burst(weapon.vfx, at, DropRadius, weapon.tint, weapon.size);
            }

            // Once the owner is dead, hits are credited to no one.
            Unit src = owner != null && owner.IsAlive ? owner : null;
            foreach (Unit u in Unit.All.ToArray())
            {
                if (u == null || !u.IsAlive || !Players.AreEnemies(u.faction, faction)) continue;
                if (!weapon.CanHit(u)) continue;
                Vector3 dlt = u.transform.position - at;
                dlt.y = 0f;
                // Reach is measured to the edge of the body. A unit 2.0 away with bodyRadius 0.5
                // is 1.5 away, which is within 1.6, so it is hit.
                if (dlt.magnitude - u.bodyRadius > DropRadius) continue;
                if (damage > 0) u.TakeDamage(Mathf.Max(1, weapon.DamageTo(u, damage)), src);
                // On-hit effects run even when damage is zero.
                Weapons.OnHit(src, faction, weapon, u, at, false);
            }
            if (!weapon.hitsBuildings) return;
            foreach (Building bld in Building.AllBuildings.ToArray())
            {
                if (bld == null || !bld.IsAlive || !Players.AreEnemies(bld.faction, faction)) continue;
                if (!weapon.CanHit(bld)) continue;
                Vector3 dlt = bld.transform.position - at;
                dlt.y = 0f;
                if (dlt.magnitude - bld.footprintRadius > DropRadius) continue;
                if (damage > 0) bld.TakeDamage(Mathf.Max(1, weapon.DamageTo(bld, damage)), src);
            }
        }

        class Drop { public Transform t; public Vector3 from, to; public float time; }
    }
}
