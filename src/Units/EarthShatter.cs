using System;
using UnityEngine;
using TAKSuccessor.Buildings;
using TAKSuccessor.Networking;
using TAKSuccessor.RTS;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// A spell: the caster raises his weapon, and the ground at a chosen spot within his cast range
    /// erupts. Every other unit and every building inside the circle is hit for `damage`.
    ///
    /// There is no falloff: anything whose body or footprint reaches into the circle takes the full amount.
    ///
    /// The mana is the caster's own (Unit.maxMana / mana, charged by Unit.TrySpendMana). A spell only
    /// begins when the caster has it; with less than the cost it does nothing and takes nothing.
    ///
    /// Networked: the cast is started only on the machine that owns the unit, and sent to the other
    /// side as a spell order (NetSync.Spell), which plays it there through NetCast.
    /// </summary>
    [RequireComponent(typeof(Unit))]
    public class EarthShatter : MonoBehaviour
    {
        [Tooltip("Personal mana spent per cast.")]
        public float manaCost = 100f;
        [Tooltip("Damage dealt to every unit and building inside the circle (no fall-off).")]
        public int damage = 250;
        [Tooltip("Radius of the circle in metres (diameter = 2 x radius).")]
        public float radius = 3f;
        [Tooltip("How far away the caster can target (metres from him to the centre of the circle).")]
        public float castRange = 12f;
        [Tooltip("Seconds from raising his weapon to the eruption.")]
        public float castDelay = 0.45f;

        /// <summary>Display name of the skill.</summary>
        public static string SkillName { get { return "Earthshatter"; } }

        /// <summary>Raised when the eruption happens on this machine. For scripts and tests.</summary>
        public static event Action<EarthShatter, Vector3, int, int> Erupted;

        public Unit Caster { get { return unit; } }

        /// <summary>Test support: has the caster the mana it needs for one cast, right now?</summary>
        public bool HasMana { get { return unit != null && unit.mana >= manaCost; } }
        /// <summary>Test support: a cast has been ordered but not yet erupted.</summary>
        public bool Busy { get { return pending || casting; } }
        /// <summary>Test support: mid-cast (he is planted, weapon raised, and the ground is about to open).</summary>
        public bool IsCasting { get { return casting; } }

        Unit unit;
        UnitAnimator anim;
        bool pending, casting, issuing;
        Vector3 point, lockedPoint;
        Unit targetUnit;
        float castTimer, repathTimer;

        void Awake()
        {
            unit = GetComponent<Unit>();
            anim = GetComponent<UnitAnimator>();
            // Any other order (a move, an attack, a stop) throws the cast away before it happens.
            unit.OrderIssued += () => { if (!issuing) pending = false; };
        }

        void Start()
        {
            // Every caster with a mana pool starts with it full.
            if (unit.maxMana > 0f) unit.mana = unit.maxMana;
        }

        /// <summary>Is the point close enough for him to do it?</summary>
        public bool InRange(Vector3 p)
        {
            // Range is flat distance; height differences are ignored.
            Vector3 d = p - transform.position; d.y = 0f;
            return d.magnitude <= castRange;
        }

        /// <summary>
        /// Order the cast at a spot, or at a unit (his target position moves with it). Returns false if
        /// he can't be ordered: dead, already mid-cast, or short of mana.
        /// </summary>
        public bool Order(Vector3 p, Unit onUnit = null)
        {
            if (unit == null || !unit.IsAlive) return false;
            if (casting) return false;
            // Mana is only checked here; it is taken once he is in range, so walking in costs
            // nothing.
            if (!HasMana) return false;
            point = p;
            targetUnit = onUnit;
            pending = true;
            repathTimer = 0f;
            return true;
        }

        /// <summary>Cancel a cast that has been ordered but not yet made.</summary>
        public void Cancel()
        {
            pending = false;
        }

        /// <summary>Begin the cast on a second machine - the animation, minus the rest of the order logic.</summary>
        public void NetCast(Vector3 p, Unit onUnit)
        {
            if (unit == null || !unit.IsAlive) return;
            // The remote cast skips range and mana; the owning machine has already spent them.
            pending = false;
            casting = true;
            castTimer = castDelay;
            lockedPoint = p;
            targetUnit = onUnit;
            unit.IsWorking = true;
            if (anim) anim.PlayAttack();
            Face(p);
        }

        Vector3 Aim
        {
            get
            {
                if (targetUnit != null && targetUnit.IsAlive) return targetUnit.transform.position;
                return point;
            }
        }

        void Update()
        {
            if (unit == null || !unit.IsAlive) { pending = casting = false; return; }

            if (casting)
            {
                // The point follows a live target until the moment of eruption.
                if (targetUnit != null && targetUnit.IsAlive) lockedPoint = targetUnit.transform.position;
                Face(lockedPoint);
                castTimer -= Time.deltaTime;
                if (castTimer <= 0f)
                {
                    casting = false;
                    unit.IsWorking = false;
                    Erupt(lockedPoint);
                }
                return;
            }

            if (!pending) return;

            // A puppet never initiates (its cast arrives over the wire).
            if (Net.Puppet) { pending = false; return; }

            // A target that died is replaced by the spot where it was, so the cast still lands
            // somewhere.
            if (targetUnit != null && !targetUnit.IsAlive) { point = targetUnit.transform.position; targetUnit = null; }
            Vector3 g = Aim;
            if (InRange(g))
            {
                // Spending can still fail if mana dropped after the order was placed; the order is
                // then dropped quietly.
                if (!unit.TrySpendMana(manaCost)) { pending = false; return; }   // no mana, no spell, not even a swing
                // He stops first so he does not keep walking while casting.
                issuing = true; unit.Stop(); issuing = false;
                pending = false;
                casting = true;
                castTimer = castDelay;
                lockedPoint = g;
                // Sent before the animation starts so the other side begins the same cast.
                NetSync.Spell(unit, g, targetUnit);
                unit.IsWorking = true;
                if (anim) anim.PlayAttack();
                Face(g);
                return;
            }
            // Walking in: re-path as a mark moves, but don't thrash the agent.
            repathTimer -= Time.deltaTime;
            // Re-paths at most every 0.4 s while walking to a target that may be moving.
            if (repathTimer <= 0f)
            {
                repathTimer = 0.4f;
                issuing = true; unit.MoveTo(g); issuing = false;
            }
        }

        void Face(Vector3 p)
        {
            Vector3 d = p - transform.position; d.y = 0f;
            if (d.sqrMagnitude < 0.01f) return;
            // Turns by a fixed fraction per second whatever the frame rate, so roughly 14 per
            // second toward the target.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d),
                                                  1f - Mathf.Exp(-14f * Time.deltaTime));
        }

        void Erupt(Vector3 c)
        {
            int units = 0, buildings = 0, kills = 0;

            // Copied to arrays because killing units or buildings can change the lists mid-walk.
            foreach (Unit u in Unit.All.ToArray())
            {
                // Every other unit is hit, friend or foe; only the caster is spared.
                if (u == null || u == unit || !u.IsAlive) continue;
                Vector3 d = u.transform.position - c; d.y = 0f;
                // Anything whose body reaches into the circle takes the full damage; there is no
                // falloff with distance.
                if (d.magnitude - u.bodyRadius > radius) continue;
                u.TakeDamage(damage, unit);
                units++;
                if (!u.IsAlive) kills++;
            }
            foreach (Building bld in Building.AllBuildings.ToArray())
            {
                if (bld == null || !bld.IsAlive) continue;
                Vector3 d = bld.transform.position - c; d.y = 0f;
                if (d.magnitude - bld.footprintRadius > radius) continue;
                bld.TakeDamage(damage, unit);
                buildings++;
            }

            Casts++;
            LastUnitsHit = units;
            LastBuildingsHit = buildings;
            LastKills = kills;
            EarthShatterFX.Spawn(c, radius);
            Erupted?.Invoke(this, c, units, buildings);
        }

        // ------------------------------------------------------------------ counters
        public static int    Casts;
        public static int    LastUnitsHit, LastBuildingsHit, LastKills;
    }
}
