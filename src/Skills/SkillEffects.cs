using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using TAKSuccessor.Units;
using TAKSuccessor.Buildings;
using TAKSuccessor.RTS;

namespace TAKSuccessor.Skills
{
    // Applying a skill: one function per thing it can do, and the targeting that picks who it
    // lands on. Used at the impact (cast or projectile arrival) and by areas.
    public static class SkillEffects
    {
        public static int Touched, Conversions;
        // Raised for each unit or building a skill was applied to, and for each conversion (old body, new body).
        public static event Action<SkillDef, Unit, IDamageable> Applied;
        public static event Action<Unit, Unit> Converted;

        public static List<IDamageable> InCircle(SkillDef s, int faction, Unit caster, Vector3 c, float r)
            => Gather(s, faction, caster, (p, body) =>
                   { Vector3 d = p - c; d.y = 0; return d.magnitude - body <= r; });

        public static List<IDamageable> InCone(SkillDef s, int faction, Unit caster,
                                               Vector3 origin, Vector3 dir, float length, float halfAngle)
        {
            dir.y = 0; dir.Normalize();
            return Gather(s, faction, caster, (p, body) =>
            {
                Vector3 d = p - origin; d.y = 0;
                float dist = d.magnitude;
                if (dist - body > length) return false;
                // A body overlapping the origin is caught whatever its angle, since the angle to a
                // point that close means little.
                if (dist < body + 0.3f) return true;
                float ang = Vector3.Angle(dir, d);
                // The angle widens by the body's own angular size, so big bodies at the edge are caught.
                return ang <= halfAngle + Mathf.Rad2Deg * Mathf.Atan2(body, dist);
            });
        }

        public static List<IDamageable> InLine(SkillDef s, int faction, Unit caster,
                                               Vector3 origin, Vector3 dir, float length, float width)
        {
            dir.y = 0; dir.Normalize();
            return Gather(s, faction, caster, (p, body) =>
            {
                Vector3 d = p - origin; d.y = 0;
                float along = Vector3.Dot(d, dir);
                // Lengthwise the band reaches one body radius past each end.
                if (along < -body || along > length + body) return false;
                // Distance from the centre line; dir has unit length here, so the cross product is
                // that distance in metres.
                float across = Mathf.Abs(dir.x * d.z - dir.z * d.x); // 2D cross
                return across <= width * 0.5f + body;
            });
        }

        static List<IDamageable> Gather(SkillDef s, int faction, Unit caster, Func<Vector3, float, bool> inside)
        {
            var list = new List<IDamageable>();
            bool harmful = s.Harmful;
            // A harmful skill never catches its own caster.
            foreach (var u in Unit.All.ToArray())
            {
                if (u == null || !u.IsAlive) continue;
                if (u == caster && harmful) continue;
                // Which factions a skill may land on is decided by the skill itself, friendly or
                // hostile.
                if (!s.Hits(faction, u.faction)) continue;
                if (inside(u.transform.position, u.bodyRadius)) list.Add(u);
            }
            if (s.hitBuildings)
                foreach (var b in Building.AllBuildings.ToArray())
                {
                    if (b == null || !b.IsAlive) continue;
                    if (!s.Hits(faction, b.faction)) continue;
                    if (inside(b.transform.position, b.footprintRadius)) list.Add(b);
                }
            return list;
        }

        // Every effect of a skill on everything it caught. scale multiplies damage, healing and pushes.
        public static void ApplyAll(SkillDef s, Unit caster, int faction, List<IDamageable> victims,
                                     Vector3 centre, float scale = 1f)
        {
            foreach (var v in victims) Apply(s, caster, faction, v, centre, scale);
        }

        // Per victim.
        public static void Apply(SkillDef s, Unit caster, int faction, IDamageable victim, Vector3 centre,
                                 float scale = 1)
        {
            if (!Targets.Valid(victim)) return;
            // Kill credit goes only to a living caster; a dead or missing one deals damage with no
            // credit.
            var credit = caster != null && caster.IsAlive ? caster : null;
            Touched++;

            if (victim is Unit u)
            {
                StatusEffects st = null;
                // The status component is fetched on first use only, so a pure damage skill never
                // adds one.
                StatusEffects On() => st != null ? st : (st = StatusEffects.On(u));
                foreach (var e in s.effects)
                {
                    if (u == null) break;
                    // Later effects stop once the unit is dead, so a killing blow is not followed
                    // by a burn or push on the corpse.
                    if (!u.IsAlive) break;
                    switch (e.type)
                    {
                        case EffectType.Damage:
                            if (e.amount > 0)
                                u.TakeDamage(Mathf.Max(1, Mathf.RoundToInt(e.amount * scale
                                              * Falloff(s, e, u.transform.position, u.bodyRadius, centre))), credit);
                            break;
                        case EffectType.Burn: On().Burn(e.amount, e.secs, credit); break;
                        case EffectType.Slow: On().Slow(e.pct, e.secs); break;
                        case EffectType.Freeze: On().Freeze(e.secs); break;
                        case EffectType.Petrify: On().Petrify(e.secs, e.pct); break;
                        case EffectType.Buff: On().Buff(e.pct, e.secs); break;
                        case EffectType.Heal:
                            if (e.amount > 0)
                                u.health = Mathf.Min(u.maxHealth, u.health + Mathf.Max(1, Mathf.RoundToInt(e.amount * scale)));
                            break;
                        case EffectType.Push:
                            Vector3 v = u.transform.position - centre; v.y = 0;
                            if (v.sqrMagnitude < 0.04f)
                            {
                                // A unit on the centre: a pull leaves it be, a push throws it in a random direction.
                                if (e.amount < 0) break;
                                Vector2 rand = UnityEngine.Random.insideUnitCircle.normalized;
                                v = new Vector3(rand.x, 0, rand.y);
                            }
                            float metres = e.amount * scale;
                            // a pull never drags a unit past the centre
                            if (metres < 0) { float d = v.magnitude; metres = -Mathf.Min(-metres, d); }
                            On().Push(v, metres);               
                            break;
                        case EffectType.Convert:
                            // Conversion destroys this unit, so the remaining effects, the look
                            // and the Applied event are all skipped.
                            if (Convert(u, faction, Mathf.RoundToInt(e.amount)) != null) return; break;
                        case EffectType.Reveal: // only enemies are revealed
                            if (Players.AreEnemies(u.faction, faction)) On().Reveal(e.secs);
                            break;
                    }
                }
                if (u != null && u.IsAlive && s.look != SkillLook.None)
                {
                    float longest = s.LongestEffect;
                    // The look is shown only when some effect has a duration.
                    if (longest > 0) On().ShowLook(s.look, longest, s.tint);
                }
                Applied?.Invoke(s, caster, u);
                return;
            }

            if (victim is Building b)
            {
                foreach (var e in s.effects)
                {
                    if (b == null) break;
                    if (!b.IsAlive) break;
                    switch (e.type)
                    {
                        case EffectType.Damage:
                            if (e.amount > 0)
                                b.TakeDamage(Mathf.Max(1, Mathf.RoundToInt(e.amount * scale
                                              * Falloff(s, e, b.transform.position, b.footprintRadius, centre))), credit);
                            break;
                        case EffectType.Burn: SkillRuntime.BurnBuilding(b, e.amount, e.secs, credit); break;
                        case EffectType.Heal:
                            // Buildings still under construction are not healed.
                            if (e.amount > 0 && b.IsComplete) 
                                b.health = Mathf.Min(b.maxHealth, b.health + Mathf.Max(1, Mathf.RoundToInt(e.amount * scale)));
                            break;
                    }
                }
                Applied?.Invoke(s, caster, b);
            }
        }

        // Damage falls off toward the edge of the area, down to a quarter.
        // Cones and lines measure from their length, auras from their aura radius, the rest from their radius.
        public static float Falloff(SkillDef s, SkillEffect e, Vector3 pos, float body, Vector3 centre)
        {
            if (!e.falloff) return 1;                    // full strength everywhere
            // A cone or line has no radius of its own, so its reach is its range.
            float r = s.kind == SkillKind.Active && (s.target == SkillTarget.Cone || s.target == SkillTarget.Line) ? s.range
                    : s.kind == SkillKind.Aura ? UnitSkills.AuraRadius(s) : s.radius;
            // A near-zero reach would divide to nonsense, so it gives full strength.
            if (r <= 0.05f) return 1;
            Vector3 d = pos - centre; d.y = 0;
            // Distance from the body's edge over the reach, clamped 0 to 1: at half the reach
            // damage is 1 - 0.75 * 0.5 = 0.625.
            float k = Mathf.Clamp01((d.magnitude - body) / r);
            return Mathf.Lerp(1f, 0.25f, k);
        }

        // Effects a cast puts on its own caster: a cloak.
        public static void ApplyToCaster(SkillDef s, Unit caster)
        {
            if (s == null || caster == null || !caster.IsAlive) return;
            foreach (var e in s.effects)
                if (e.type == EffectType.Cloak && e.secs > 0) StatusEffects.On(caster).Cloak(e.secs);
        }

        public static int TierOf(Unit u)
        {
            var e = UnitCatalog.Get(u.Id);
            // Units missing from the catalog, or with a tier under 1, count as tier 1.
            return e == null ? 1 : Mathf.Max(1, e.tier);
        }
        public static bool CanConvert(Unit u, int faction, int maxTier)
            => u != null && u.IsAlive && Players.AreEnemies(u.faction, faction)
               && u.unitType != UnitType.Monarch
               && u.GetComponent<Monarch>() == null
               && TierOf(u) <= Mathf.Max(1, maxTier);

        // Turns an enemy unit to another faction: a fresh body of the same kind (that faction's prefab, else the
        // catalog's), kept at the old one's health share and (where it has mana) its mana share. The old body is
        // removed. Never the monarch, and never on a networked puppet.
        public static Unit Convert(Unit u, int toFaction, int maxTier)
        {
            // Only the authoritative side converts, so a puppet never spawns a second body.
            if (!CanConvert(u, toFaction, maxTier) || Networking.Net.Puppet) return null;
            var reg = Buildings.BuildingRegistry.Instance;
            var prefab = reg != null ? reg.UnitPrefab(toFaction, u.Id) : null;
            if (prefab == null) prefab = UnitCatalog.Get(u.Id)?.Prefab(toFaction);
            if (prefab == null) return null;
            // A unit at 30 of 120 health (a quarter) becomes a fresh body with a quarter of its
            // own maximum, never below 1.
            float hpShare = u.maxHealth > 0 ? (float)u.health / u.maxHealth : 1;
            float mpShare = u.maxMana > 0 ? u.mana / u.maxMana : 1;
            var fresh = UnityEngine.Object.Instantiate(prefab, u.transform.position, u.transform.rotation);
            fresh.name = prefab.name;
            fresh.faction = toFaction;
            fresh.health = Mathf.Clamp(Mathf.RoundToInt(fresh.maxHealth * hpShare), 1, fresh.maxHealth);
            if (fresh.maxMana > 0) fresh.mana = fresh.maxMana * mpShare;
            Conversions++;
            // Raised before the old body is destroyed, so listeners can still read both.
            Converted?.Invoke(u, fresh);
            u.SetSelected(false);
            UnityEngine.Object.Destroy(u.gameObject);
            return fresh;
        }
    }
}
