/*
 * Gives a unit its skills and runs them. Resolve builds the active, passive, aura and body lists
 * once, from the unit's skill attack slots, its own ids and its weapon's ids, and rebuilds them
 * only after Refresh or Rescan. Update moves a skill order through its phases: pending while the
 * unit walks into range, casting during the wind-up, then channeling or streaming, and finally a
 * release through SkillCast. Passives fire from the unit's LandedHit event and auras pulse once a
 * second. The static events and counters are shared by every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.Economy;
using TAKSuccessor.Networking;
using TAKSuccessor.Units;

namespace TAKSuccessor.Skills
{
    /// <summary>
    /// The skills of a unit.
    ///
    /// Reads the skill ids of the unit, its attack slots and its weapon, and sorts
    /// them into actives, passives, auras and body skills. Actives are cast on
    /// order or as attacks; passives ride along on hits; auras pulse around the unit.
    /// Casts are handed to NetSync.
    /// </summary>
    [RequireComponent(typeof(Unit))]
    public class UnitSkills : MonoBehaviour
    {
        /// <summary>Ids of the skills (Skills Editor) this unit has.</summary>
        [Tooltip("Ids of the skills (Skills Editor) this unit has.")]
        public List<string> skillIds = new List<string>();

        /// <summary>
        /// Shared counters across all units: Casts grows on each Release and on each finished
        /// stream, and Procs grows on each passive trigger in OnHit.
        /// </summary>
        public static int Casts;
        public static int Procs;

        Unit unit;
        UnitAnimator anim;
        /// <summary>
        /// When false, the next Resolve rebuilds all four skill lists. Refresh and Rescan clear it.
        /// </summary>
        bool resolved;
        readonly List<SkillDef> actives = new List<SkillDef>();
        readonly List<SkillDef> passives = new List<SkillDef>();
        readonly List<SkillDef> auras = new List<SkillDef>();
        /// <summary>
        /// Skill id mapped to the Time.time at which its cooldown ends. A missing entry means the
        /// skill is ready. StartCasting, OnHit and TickAuras write to it, and ResetCooldowns
        /// empties it.
        /// </summary>
        readonly Dictionary<string, float> readyAt = new Dictionary<string, float>();
        /// <summary>
        /// Sixteen sample points of the quadratic curve that a curved stream draws. UpdateStream
        /// refills it each frame and StreamHit tests against it.
        /// </summary>
        readonly Vector3[] curve = new Vector3[16];

        SkillDef current;
        Vector3 point;
        Vector3 lockedPoint;
        IDamageable target;
        /// <summary>
        /// pending means the skill is ordered and the unit is still closing in. casting is the
        /// wind-up. channeling covers both channels and streams. issuing is true only while this
        /// component calls Stop or MoveTo itself.
        /// </summary>
        bool pending, casting, channeling, issuing;
        /// <summary>
        /// timer counts down whichever phase is running: first the cast time, then the channel or
        /// stream duration. repathTimer limits MoveTo calls while pending to one every 0.4 s.
        /// </summary>
        float timer, repathTimer;

        float auraTimer;
        readonly Dictionary<string, LineRenderer> auraRings = new Dictionary<string, LineRenderer>();
        readonly List<SkillDef> bodies = new List<SkillDef>();

        LineRenderer beam;
        GameObject channelFx, chargeFx;
        /// <summary>
        /// streamMode sends a running channel to UpdateStream instead of the plain channel branch.
        /// streamCurved is set for Seeking delivery and switches the stream from straight to a
        /// smoothed curve.
        /// </summary>
        bool streamMode, streamCurved;
        float pulseTimer;
        SkillStreamFx streamFx;
        /// <summary>
        /// tip is the end point of the curved stream and ctrl is its middle control point. The two
        /// velocity fields carry SmoothDamp state between frames.
        /// </summary>
        Vector3 tip, tipVel, ctrl, ctrlVel;
        readonly Dictionary<string, GameObject> auraLooks = new Dictionary<string, GameObject>();
        GameObject castLook;

        // ---- events
        public static event Action<UnitSkills, SkillDef, Vector3> Released;            // skill, where it lands
        public static event Action<UnitSkills, SkillDef, string> Interrupted;          // skill, why

        public Unit Unit => unit;
        public IReadOnlyList<SkillDef> Actives { get { Resolve(); return actives; } }
        public IReadOnlyList<SkillDef> Passives { get { Resolve(); return passives; } }
        public IReadOnlyList<SkillDef> Auras { get { Resolve(); return auras; } }
        /// <summary>
        /// Busy also counts a pending order, so a unit walking toward its cast target is busy.
        /// IsCasting does not count it.
        /// </summary>
        public bool Busy => pending || casting || channeling;
        public bool IsCasting => casting || channeling;
        public SkillDef Current => Busy ? current : null;
        public bool Channeling => channeling;
        /// <summary>
        /// timer holds the wind-up while casting, so it is reported only once the channel itself is
        /// running.
        /// </summary>
        public float ChannelLeft => channeling ? timer : 0f;

        // Body skills, kept apart from actives, passives and auras.
        public IReadOnlyList<SkillDef> BodySkills { get { Resolve(); return bodies; } }

        // Streams: beams/cones/lines that spray one effect tick by tick.
        public const float StreamPulse = 0.5f;      // seconds between ticks of damage/stun/…
        public static int StreamPulses;

        // ---------------------------------------------------------------- setup

        void Awake()
        {
            // Awake wires the unit's order, hit and death events. OnDestroy removes them again.
            unit = GetComponent<Unit>();
            anim = GetComponent<UnitAnimator>();
            unit.OrderIssued += OnOrder;
            unit.LandedHit += OnHit;
            unit.Died += StopAll;
        }

        void OnDestroy()
        {
            if (unit != null)
            {
                unit.OrderIssued -= OnOrder;
                unit.LandedHit -= OnHit;
                unit.Died -= StopAll;
            }
            // Destroys the beam and channel effect objects that are still held when the component
            // goes away.
            if (beam) Destroy(beam.gameObject);
            if (channelFx) Destroy(channelFx);
        }

        /// <summary>
        /// Any OrderIssued raised from outside drops a pending skill order and breaks a running
        /// channel. When this component moves or stops the unit itself, issuing is true, so its own
        /// orders do not cancel the cast they serve.
        /// </summary>
        void OnOrder()
        {
            if (issuing) return;
            pending = false;
            if (channeling) BreakChannel("stopped");
        }

        void Resolve()
        {
            // Builds the lists only once. The property getters call Resolve, so this can run
            // before Awake has set unit, which is why unit is fetched here if needed.
            if (resolved) return;
            resolved = true;
            if (unit == null) unit = GetComponent<Unit>();
            actives.Clear(); passives.Clear(); auras.Clear(); bodies.Clear();

            // The Unit's own attack slots: a Weapon-kind slot marked as a skill.
            if (unit != null)
                foreach (var slot in unit.Attacks)
                    if (slot.IsSkill && !actives.Contains(slot.skill))
                        actives.Add(slot.skill);

            // ...plus the Unit's personal skill ids and the weapon's ids.
            var ids = new List<string>(skillIds);
            // Prefers the unit's Weapon object and otherwise looks the weapon up by its id in
            // Weapons. With no unit there are no weapon skills.
            var wpn = unit != null ? unit.Weapon ?? Weapons.Get(unit.weapon) : null;
            if (wpn?.skills != null)
                foreach (var id in wpn.skills) if (!ids.Contains(id)) ids.Add(id);

            // Ids are taken in order: personal ids first, then weapon ids not already listed. Ids
            // that SkillCatalog does not know are skipped.
            foreach (var id in ids)
            {
                var s = SkillCatalog.Get(id);
                if (s == null) continue;
                // An active skill is checked only against actives. Any other kind is checked
                // against passives, auras and bodies together, so a skill that also appears
                // through a slot or twice among the ids is listed once.
                if ((s.kind == SkillKind.Active ? actives.Contains(s)
                     : passives.Contains(s) || auras.Contains(s) || bodies.Contains(s))) continue;
                // Active and Body have their own lists. Passive goes to passives, and every other
                // kind goes to auras.
                if (s.kind == SkillKind.Active) actives.Add(s);
                else if (s.kind == SkillKind.Body) bodies.Add(s);
                else (s.kind == SkillKind.Passive ? passives : auras).Add(s);
            }
        }

        public static event Action<UnitSkills, int, bool> SlotChanged;

        /// <summary>
        /// An automatic fallback is counted even when no UnitSkills is given, but the event fires
        /// only for a real one.
        /// </summary>
        public static void RaiseSlotChanged(UnitSkills us, int slot, bool auto)
        {
            if (auto) AutoFallbacks++;
            if (us != null) SlotChanged?.Invoke(us, slot, auto);
        }

        /// <summary>
        /// Only marks the lists stale. They rebuild on the next Resolve, whereas Rescan rebuilds
        /// them at once.
        /// </summary>
        public void Refresh() => resolved = false;

        public bool AttacksWithSkills => unit != null && unit.AttacksWithSkills;

        // ---------------------------------------------------------------- the fight menu

        public int SlotOf(SkillDef s)
        {
            // Returns the first attack slot holding this exact skill. It returns -1 when there is
            // no unit, no skill or no matching slot.
            if (unit == null || s == null) return -1;
            for (var i = 0; i < unit.Attacks.Count; i++)
                if (unit.Attacks[i].skill == s) return i;
            return -1;
        }

        public int SelectedSlot => unit != null ? unit.ActiveAttack : 0;

        /// <summary>The skill the next swing will cast, or null when the unit brawls.</summary>
        public SkillDef AttackSkill
        {
            get
            {
                // Reading this property can change the unit's selection. If a slot above 0 is
                // picked but its skill can't be paid for, the unit is switched to slot 0. Slot 0
                // itself never falls back.
                Resolve();
                if (unit == null) return null;
                var pick = unit.CurrentAttack;
                if (!pick.IsSkill) return null;
                if (unit.ActiveAttack > 0 && !CanAfford(pick.skill))
                {   // can't pay for the selected slot: fall back to the first one
                    // auto lets the unit fall back even though this is not a player
                    // selection; the refusal reason is discarded.
                    unit.SelectAttack(0, out _, auto: true);
                    pick = unit.CurrentAttack;
                }
                // The result is null when the slot in use after any fallback is not a skill slot.
                return pick.IsSkill ? pick.skill : null;
            }
        }

        /// <summary>Reach of the attack skill, 0 when the unit brawls.</summary>
        public float AttackRange
        {
            get { var s = AttackSkill; return s != null ? SkillReach(s) : 0f; }
        }

        /// <summary>
        /// A self skill of radius 4 reaches 3.6. A targeted skill of range 0.2 still reaches 0.5,
        /// because reach never drops below 0.5.
        /// </summary>
        static float SkillReach(SkillDef s)
        {
            // Targeted skills reach as far as their range; self-centred ones
            // reach most of their radius.
            if (s.target != SkillTarget.Self) return Mathf.Max(0.5f, s.range);
            return Mathf.Max(0.5f, s.radius * 0.9f);
        }

        /// <summary>Selects the attack at i, explaining refusals.</summary>
        public bool SelectSlot(int i, out string why)
        {
            why = null;
            if (unit == null) { why = "no unit"; return false; }
            // Unlike the automatic fallback, a player selection passes auto false.
            return unit.SelectAttack(i, out why, auto: false);
        }

        /// <summary>True when the skill could be cast on this thing right now.</summary>
        bool UsableOn(SkillDef s, IDamageable t)
        {
            // The skill must first pass WhyNot (alive, not disabled, not casting, off cooldown,
            // affordable). Distances are flat and measured to the target's edge. With reach 5,
            // body radius 0.5 and target radius 1, a non-self target centre up to 6.6 away
            // qualifies. Self skills get no 0.1 slack and skip ValidTarget.
            if (s == null || WhyNot(s) != null) return false;
            if (s.target == SkillTarget.Self)
                return Targets.Valid(t)
                    && FlatDist(t.transform.position, transform.position) - t.TargetRadius <= SkillReach(s) + unit.bodyRadius;
            if (s.target == SkillTarget.Unit && !ValidTarget(s, t)) return false;
            if (!Targets.Valid(t)) return false;
            return FlatDist(t.transform.position, transform.position) - t.TargetRadius
                   <= SkillReach(s) + unit.bodyRadius + 0.1f;
        }

        /// <summary>
        /// Auto-attack: the selected slot's skill, else the first slot's skill
        /// when the selected one can't be used on the target.
        /// </summary>
        public bool TryAttack(IDamageable t)
        {
            Resolve();
            // Refuses while any phase is running, including a pending order.
            if (!AttacksWithSkills || pending || casting || channeling || !Targets.Valid(t)) return false;

            var chosen = AttackSkill;
            var zero = unit.Attacks[0].skill;
            // Slot 0 is tried only when a later slot is selected, so a unit already on slot 0 just
            // fails when its skill can't be used.
            if (!UsableOn(chosen, t)) chosen = (unit.ActiveAttack > 0 && zero != null && UsableOn(zero, t)) ? zero : null;
            // Pay deducts mana before the cast starts. If it fails, nothing is started or charged.
            if (chosen == null || !Pay(chosen)) return false;
            current = chosen;
            // A self skill is cast on the unit itself and centred on its own position, whatever
            // the attacked target is.
            target = chosen.target == SkillTarget.Self ? (IDamageable)unit : t;
            point = chosen.target == SkillTarget.Self ? transform.position : t.transform.position;
            AttackCasts++;
            StartCasting(point);
            return true;
        }

        public static int AttackCasts;       // casts started by attacks
        public static int AutoFallbacks;     // automatic falls back to another slot

        /// <summary>
        /// The attack skill on a point/target. False with why when the picked
        /// spot can't take it, and the caller says why.
        /// </summary>
        public bool OrderAttackSkill(Vector3 p, IDamageable on, out string why)
        {
            // Queues the attack skill through Order, so the unit walks into range before casting.
            // A ground skill aimed at a building or other non-unit drops that target and uses the
            // point p.
            why = null;
            var skill = AttackSkill;
            if (skill == null) { why = "no attack skill"; return false; }
            if (skill.target == SkillTarget.Unit && !ValidTarget(skill, on))
            { why = skill.DisplayName + " must be cast on " + (skill.castOnEnemies ? "an enemy" : "a unit"); return false; }
            if (skill.target == SkillTarget.Ground && !(on is Unit)) on = null;   // ground is ground
            if (!Order(skill, p, on))
            { why = WhyNot(skill) ?? skill.DisplayName + " can't be cast there"; return false; }
            return true;
        }

        // ------------------------------------------------------------ actions

        public void NetCast(string skillId, Vector3 p, IDamageable t)
        {
            // Starts a cast straight away, without WhyNot, range or payment checks. Get searches
            // actives, passives and auras only, so body skill ids are ignored. A running channel
            // is broken with the reason "recast".
            var s = Get(skillId);
            if (s == null || unit == null || !unit.IsAlive) return;
            if (channeling) BreakChannel("recast");
            current = s; point = p; target = t;
            StartCasting(p);
        }

        /// <summary>
        /// Requires current and target to be set first. lockedPoint keeps where the skill lands if
        /// the target is later lost.
        /// </summary>
        void StartCasting(Vector3 p)
        {
            NetSync.Cast(unit, current.id, p, target);
            pending = false;
            casting = true;
            timer = current.castTime;
            lockedPoint = p;
            StatusEffects.BreakCloakOf(unit);    // casting breaks the cloak
            if (current.cooldown > 0f)           // cooldowns start on the cast
                readyAt[current.id] = Time.time + current.castTime + current.cooldown;
            unit.IsWorking = true;
            if (anim) anim.PlayAttack();
            if (current.fromWeapon)
                chargeFx = SkillVfx.WeaponCharge(unit, current.vfx, current.tint,
                                                 current.size, current.castTime);
            // The cast look lasts the wind-up, plus the channel for channelled skills.
            if (current.looks != null && current.looks.cast.IsSet)
            {
                // Stops the previous cast look so looks don't pile up.
                if (castLook) SkillLooks.Stop(castLook);
                // A channelled skill with castTime 0.5 and duration 3 keeps its cast look for 3.5
                // s. Any look is kept at least 0.3 s.
                var life = Mathf.Max(0.3f, current.castTime
                    + (current.delivery == SkillDelivery.Channel ? current.duration : 0f));
                castLook = SkillLooks.Play(current.looks.cast, current.tint,
                    transform.position + Vector3.up * unit.aimHeight, transform.rotation,
                    transform, life, 1f);
            }
            Face(p);
        }

        // ------------------------------------------------------------ queries

        public bool Has(string id) => skillIds.Contains(id);

        public SkillDef Get(string id)
        {
            Resolve();
            // Searches actives, then passives, then auras, and returns the first skill whose id
            // matches.
            return actives.Find(s => s.id == id) ?? passives.Find(s => s.id == id) ?? auras.Find(s => s.id == id);
        }

        public float CooldownLeft(SkillDef s)
        {
            // Returns 0 for a skill never started and for one whose time has passed.
            return readyAt.TryGetValue(s.id, out var t) ? Mathf.Max(0f, t - Time.time) : 0f;
        }

        public float Cooldown01(SkillDef s)
        {
            // Because readyAt includes the cast time, this stays clamped at 1 during the wind-up
            // before it starts to fall. It is 0 for skills without a cooldown.
            return s.cooldown > 0f ? Mathf.Clamp01(CooldownLeft(s) / s.cooldown) : 0f;
        }

        public float ManaHave(SkillDef s)
        {
            // Pool skills draw on the faction's pool. With no pool, the skill has 0 mana.
            if (s.fromPool) return ManaPool.For(unit.faction)?.mana ?? 0f;
            return unit.mana;
        }

        /// <summary>
        /// A cost of zero or less is always affordable.
        /// </summary>
        public bool CanAfford(SkillDef s) => s.cost <= 0f || ManaHave(s) >= s.cost;

        /// <summary>Null when the skill could be cast right now.</summary>
        public string WhyNot(SkillDef s)
        {
            // Checks run in order and the first failure decides the message. A pending order does
            // not count as casting here.
            if (s == null || unit == null || !unit.IsAlive) return "can't";
            if (unit.Disabled) return unit.DisplayName + " can't cast while " + (StatusEffects.On(unit).Petrified ? "turned to stone" : "frozen");
            if (IsCasting) return unit.DisplayName + " is already casting";
            var left = CooldownLeft(s);
            if (left > 0f) return $"{s.DisplayName} is ready in {Mathf.CeilToInt(left)} s";
            // A personal-mana skill on a unit with no mana capacity gets this specific hint before
            // the general shortfall message.
            if (!s.fromPool && s.cost > 0f && unit.maxMana <= 0f) return unit.DisplayName + " has no personal mana for " + s.DisplayName + " (give it the Personal mana skill)";
            if (!CanAfford(s)) return $"{s.DisplayName} needs {s.cost:0} {(s.fromPool ? "pool mana" : "mana")} - {(s.fromPool ? "the pool" : unit.DisplayName)} has {ManaHave(s):0}";
            return null;
        }

        public bool Ready(SkillDef s) => WhyNot(s) == null;

        public void ResetCooldowns() => readyAt.Clear();

        public void Rescan() { resolved = false; Resolve(); }

        // ------------------------------------------------------------ ordering

        static float FlatDist(Vector3 a, Vector3 b)
        {
            // Distance on the ground plane only, so height differences never put a target out of
            // range.
            var d = a - b; d.y = 0f; return d.magnitude;
        }

        public bool InRange(SkillDef s, Vector3 p, IDamageable t = null)
        {
            // Self skills are always in range. Straight cones and lines fire from where the unit
            // stands, and so does a seeking cone or line without a valid target.
            if (s.target == SkillTarget.Self) return true;
            bool beam = s.target == SkillTarget.Cone || s.target == SkillTarget.Line;
            if (beam && s.delivery != SkillDelivery.Seeking) return true;
            if (beam && !Targets.Valid(t)) return true;
            // Range 6, body radius 0.5 and target radius 1 allow a point up to 7.5 away. Without a
            // valid target the limit is 6.5.
            float d = s.range + unit.bodyRadius + (Targets.Valid(t) ? t.TargetRadius : 0f);
            return FlatDist(p, transform.position) <= d;
        }

        public bool ValidTarget(SkillDef s, IDamageable t)
        {
            // Building targets are any non-Unit damageables. A harmful skill may never target its
            // own caster.
            if (!Targets.Valid(t)) return false;
            bool isBuilding = !(t is Unit);
            if (!s.CanCastOn(unit.faction, t.Faction, isBuilding)) return false;
            if (ReferenceEquals(t, unit) && s.Harmful) return false;
            // Convert only works on units that can be converted with this power.
            if (s.Has(EffectType.Convert) && t is Unit u && !s.Has(EffectType.Damage)
                && !SkillEffects.CanConvert(u, unit.faction, RoundedPower(s)))
                return false;
            return true;
        }

        static int RoundedPower(SkillDef s)
        {
            // Uses the amount of the last Convert effect, rounded, so 2.6 becomes 3. It is 1 when
            // there is no Convert effect.
            int power = 1;
            foreach (var e in s.effects)
                if (e.type == EffectType.Convert) power = Mathf.RoundToInt(e.amount);
            return power;
        }

        /// <summary>Sets the order; rides on the Unit's own move/engage. Null-safe.</summary>
        public bool Order(SkillDef s, Vector3 p, IDamageable onTarget = null)
        {
            // Checks readiness and target now but neither range nor payment. Update pays and
            // starts casting once in range. A zero repathTimer makes the first Update move the
            // unit at once.
            if (WhyNot(s) != null) return false;
            if (s.target == SkillTarget.Unit && !ValidTarget(s, onTarget)) return false;
            current = s;
            point = p;
            target = onTarget;
            pending = true;
            repathTimer = 0f;
            // Self skills ignore the given point and target and aim at the caster.
            if (s.target == SkillTarget.Self) { point = transform.position; target = unit; }
            return true;
        }

        public void Cancel()
        {
            pending = false;
            if (channeling) BreakChannel("cancelled");
        }

        /// <summary>
        /// Follows the target while it is valid, otherwise the stored point.
        /// </summary>
        Vector3 Aim => Targets.Valid(target) ? target.transform.position : point;

        // ------------------------------------------------------------ update

        void Update()
        {
            // A dead or missing unit cancels every phase on each frame.
            if (unit == null || !unit.IsAlive) { StopAll(); return; }
            Resolve();

            // Disabled units lose the cast, channel and pending order. Only the channel break
            // raises Interrupted.
            if (unit.Disabled)
            {
                if (channeling) BreakChannel("frozen");
                if (casting) { casting = false; unit.IsWorking = false; }
                pending = false;
            }

            // Auras tick before the phase branches, whose early returns would otherwise skip them.
            TickAuras();

            // The weapon charge effect is removed as soon as casting ends for any reason.
            if (!casting && chargeFx)
            {
                Destroy(chargeFx);
                chargeFx = null;
            }

            if (casting)
            {
                // Only unit-targeted casts abort when the target is lost. Other kinds go on toward
                // lockedPoint.
                if (current.target == SkillTarget.Unit && !Targets.Valid(target))
                { casting = false; unit.IsWorking = false; Interrupted?.Invoke(this, current, "target lost"); return; }
                if (Targets.Valid(target)) lockedPoint = target.transform.position;
                Face(lockedPoint);
                timer -= Time.deltaTime;
                // When the wind-up ends, streams come first. Then non-cone, non-line channels of
                // more than 0.05 s start channeling. Everything else releases at once.
                if (timer <= 0f)
                {
                    casting = false;
                    if (IsStream(current)) { StartStream(); return; }
                    if (current.delivery == SkillDelivery.Channel
                        && current.target != SkillTarget.Cone && current.target != SkillTarget.Line
                        && current.duration > 0.05f)
                    {
                        channeling = true;
                        timer = current.duration;
                        if (current.target != SkillTarget.Self)
                            beam = SkillVfx.Beam(transform, current.tint);
                        channelFx = SkillVfx.Loop(current.vfx, transform, 0.8f, current.tint, current.size * 0.7f);
                        SkillSounds.Play(current, transform.position, 0.6f);
                    }
                    else Release();
                }
                return;
            }

            if (channeling && streamMode) { UpdateStream(); return; }

            if (channeling)
            {
                if (current.target == SkillTarget.Unit && !Targets.Valid(target))
                { BreakChannel("target lost"); return; }
                if (Targets.Valid(target)) lockedPoint = target.transform.position;
                // The channel tolerates some drift. With range 6 and body radius 0.5 it breaks
                // beyond 9.45.
                if (current.target != SkillTarget.Self && FlatDist(lockedPoint, transform.position) > (current.range + unit.bodyRadius) * 1.3f + 1f)
                { BreakChannel("out of range"); return; }
                Face(lockedPoint);
                // The beam runs from the launch point to the target's aim point, or to half a unit
                // above lockedPoint.
                if (beam) SkillVfx.SetBeam(beam, SkillCast.StartPoint(current, unit,
                        transform.position + Vector3.up * unit.launchHeight),
                    Targets.Valid(target) ? target.AimPoint : lockedPoint + Vector3.up * 0.5f);
                timer -= Time.deltaTime;
                if (timer <= 0f)
                {
                    EndChannelFx();
                    channeling = false;
                    Release();
                }
                return;
            }

            if (!pending) return;
            if (current.target == SkillTarget.Unit && !Targets.Valid(target)) { pending = false; return; }
            // A ground skill whose target has become invalid keeps that target's last position as
            // the ground point.
            if (current.target == SkillTarget.Ground && target != null && !Targets.Valid(target))
            { point = target.transform.position; target = null; }

            var aim = Aim;
            if (InRange(current, aim, target))
            {
                // Readiness and mana are checked again at the moment of casting. A failure drops
                // the order without an event.
                if (WhyNot(current) != null || !Pay(current)) { pending = false; return; }
                issuing = true;
                unit.Stop();
                issuing = false;
                StartCasting(aim);
            }
            else if (unit.stationary) { pending = false; }
            else
            {
                repathTimer -= Time.deltaTime;
                if (repathTimer <= 0f)
                {
                    // Moves again every 0.4 s so the unit keeps following a moving target.
                    repathTimer = 0.4f;
                    issuing = true;
                    unit.MoveTo(aim);
                    issuing = false;
                }
            }
        }

        /// <summary>
        /// Returns false without deducting anything when the pool is missing or short. Personal
        /// mana goes through the unit's TrySpendMana.
        /// </summary>
        bool Pay(SkillDef s)
        {
            if (s.cost <= 0f) return true;
            if (s.fromPool)
            {
                var pool = ManaPool.For(unit.faction);
                if (pool == null || pool.mana < s.cost) return false;
                pool.mana -= s.cost;
                return true;
            }
            return unit.TrySpendMana(s.cost);
        }

        void Release()
        {
            unit.IsWorking = false;
            var s = current;
            // A still-valid target is hit where it stands now. Otherwise the skill lands at
            // lockedPoint with no target.
            var at = Targets.Valid(target) ? target.transform.position : lockedPoint;
            Casts++;
            SkillCast.Release(s, unit, at, Targets.Valid(target) ? target : null);
            Released?.Invoke(this, s, at);
            // Reading AttackSkill after a release switches an auto-attacking unit to slot 0 if it
            // can no longer afford its chosen slot.
            if (AttacksWithSkills) _ = AttackSkill;   // re-checks the slot: an unaffordable one falls back
        }

        void BreakChannel(string why)
        {
            // Does nothing unless channeling, so repeated breaks raise Interrupted only once.
            if (!channeling) return;
            channeling = false;
            unit.IsWorking = false;
            EndChannelFx();
            Interrupted?.Invoke(this, current, why);
        }

        // ------------------------------------------------------------ streams

        /// <summary>Channelled cones and lines, and seeking skills that are lines,
        /// cones or last a while.</summary>
        public static bool IsStream(SkillDef s)
        {
            // Example: a Channel cone or line is a stream, but a Channel on a unit or ground is
            // not. A Seeking line is a stream, and so is a Seeking unit skill with duration 2, but
            // not one with duration 0.
            if (s.kind != SkillKind.Active || s.target == SkillTarget.Self) return false;
            bool beam = s.target == SkillTarget.Cone || s.target == SkillTarget.Line;
            if (s.delivery == SkillDelivery.Channel) return beam;
            return s.delivery == SkillDelivery.Seeking && (beam || s.duration > 0.05f);
        }

        /// <summary>
        /// Streams without a real duration run for 3 s.
        /// </summary>
        public static float StreamDuration(SkillDef s) => s.duration > 0.05f ? s.duration : 3f;

        public static float StreamWidth(SkillDef s)
        {
            // A cone of radius 2 is 4 wide. Cones are never narrower than 1.5.
            if (s.target == SkillTarget.Cone) return Mathf.Max(1.5f, s.radius * 2f);
            return SkillCast.LineWidth(s);
        }

        /// <summary>
        /// Launch height plus 0.6 ahead of the unit, adjusted by SkillCast.StartPoint for the
        /// skill.
        /// </summary>
        Vector3 Mouth => SkillCast.StartPoint(current, unit,
            transform.position + Vector3.up * unit.launchHeight + transform.forward * 0.6f);

        Vector3 StreamAim => Targets.Valid(target)
            ? target.AimPoint : lockedPoint + Vector3.up * 0.4f;

        /// <summary>
        /// The first tick comes 0.15 s in and then every 0.5 s, which gives about six ticks over a
        /// 3 s stream.
        /// </summary>
        void StartStream()
        {
            channeling = true;
            streamMode = true;
            streamCurved = current.delivery == SkillDelivery.Seeking;
            timer = StreamDuration(current);
            pulseTimer = 0.15f;                     // a first bang as it starts
            // tip and ctrl start just ahead of the mouth, so the curve grows outward as SmoothDamp
            // pulls them toward their goals.
            tip = Mouth + transform.forward * 1.5f;
            tipVel = Vector3.zero;
            ctrl = Mouth + transform.forward + Vector3.up;
            ctrlVel = Vector3.zero;
            streamFx = SkillStreamFx.Create(current.vfx, current.tint, current.size);
            SkillSounds.Play(current, transform.position, 0.8f);
            if (anim) anim.PlayAttack();
        }

        void UpdateStream()
        {
            var s = current;
            if (Targets.Valid(target)) lockedPoint = target.transform.position;
            // Only curved streams with a valid target break on distance. Straight streams run
            // their full duration.
            if (streamCurved && Targets.Valid(target)
                && FlatDist(lockedPoint, transform.position) > (s.range + unit.bodyRadius) * 1.3f + 1f)
            { BreakChannel("out of range"); return; }
            Face(lockedPoint);

            var mouth = Mouth;
            var fwd = lockedPoint - transform.position; fwd.y = 0f;
            // Falls back to the unit's facing when the target is almost under it, to avoid
            // normalizing a near-zero vector.
            if (fwd.sqrMagnitude < 0.01f) fwd = transform.forward;
            fwd.Normalize();

            if (streamCurved)
            {
                // The tip flies toward the target (within reach) and smooths out.
                var want = StreamAim;
                float maxReach = s.range + unit.bodyRadius + 1f;
                var to = want - mouth;
                // The tip never aims past range + body radius + 1 from the mouth. Range 6 and body
                // 0.5 cap it at 7.5.
                if (to.magnitude > maxReach) want = mouth + to.normalized * maxReach;
                tip = Vector3.SmoothDamp(tip, want, ref tipVel, 0.18f);
                // The middle of the curve rises and leans forward with the distance.
                float dist = Vector3.Distance(mouth, tip);
                // For a mouth-to-tip distance of 10, the midpoint rises 3.2 and leans 1.5 forward.
                var mid = (mouth + tip) * 0.5f
                    + Vector3.up * (0.22f * dist + 1f)
                    + transform.forward * 0.15f * dist;
                ctrl = Vector3.SmoothDamp(ctrl, mid, ref ctrlVel, 0.35f);
                // A quadratic Bezier with u stepping by 1/15: point 0 is the mouth and point 15 is
                // the tip.
                for (int i = 0; i < curve.Length; i++)
                {
                    float u = i / (float)(curve.Length - 1);
                    float o = 1f - u;
                    curve[i] = o * o * mouth + 2f * o * u * ctrl + u * u * tip;
                }
                if (streamFx) streamFx.Curve(curve, StreamWidth(s));
            }
            else if (streamFx)
            {
                float an = s.target == SkillTarget.Cone ? SkillCast.ConeHalfAngle(s) : 0f;
                streamFx.Straight(mouth, fwd, s.range, an, SkillCast.LineWidth(s));
            }

            pulseTimer -= Time.deltaTime;
            if (pulseTimer <= 0f)
            {
                // Adding the period instead of resetting keeps the 0.5 s cadence when a frame
                // overshoots.
                pulseTimer += StreamPulse;
                StreamPulses++;
                StreamHit(s, mouth, fwd);
            }

            timer -= Time.deltaTime;
            // A finished stream counts as a cast and raises Released at lockedPoint. Its effects
            // came only from the ticks, not from SkillCast.Release.
            if (timer <= 0f)
            {
                channeling = false;
                streamMode = false;
                unit.IsWorking = false;
                EndChannelFx();
                Casts++;
                Released?.Invoke(this, s, lockedPoint);
            }
        }

        /// <summary>One tick of a stream: the effect over everyone in the stream now.</summary>
        void StreamHit(SkillDef s, Vector3 origin, Vector3 dir)
        {
            int f = unit.faction;
            var c = transform.position;
            // Straight streams query a cone or line from the unit's own position along the
            // flattened facing direction.
            if (!streamCurved)  // beams and cones sweep straight ahead
            {
                var hits = s.target == SkillTarget.Cone
                    ? SkillEffects.InCone(s, f, unit, c, dir, s.range, SkillCast.ConeHalfAngle(s))
                    : SkillEffects.InLine(s, f, unit, c, dir, s.range, SkillCast.LineWidth(s));
                SkillEffects.ApplyAll(s, unit, f, hits, c);
                return;
            }
            // Curved streams: a swath along the curve, plus the target itself.
            float half = Mathf.Max(0.5f, StreamWidth(s) * 0.5f);
            var seen = new HashSet<IDamageable>();
            // Checks curve points 3, 5, … 15, which is seven circles, skipping the part near the
            // mouth. The set makes sure a unit caught by overlapping circles is hit only once per
            // tick.
            for (int i = 3; i < curve.Length; i += 2)
            {
                var p = curve[i]; p.y = transform.position.y;
                foreach (var h in SkillEffects.InCircle(s, f, unit, p, half)) seen.Add(h);
            }
            // The target is also hit when the tip is within half width + its radius + 0.8 of its
            // aim point and the faction rules allow it. The caster never is.
            if (Targets.Valid(target) && !ReferenceEquals(target, unit)
                && Vector3.Distance(tip, target.AimPoint) <= half + target.TargetRadius + 0.8f
                && s.CanCastOn(f, target.Faction, !(target is Unit)))
                seen.Add(target);
            bool linear = s.target == SkillTarget.Cone || s.target == SkillTarget.Line;
            // Effects centre on the unit for cones and lines, and on the tip, at the unit's
            // height, for other streams.
            SkillEffects.ApplyAll(s, unit, f, new List<IDamageable>(seen),
                linear ? c : new Vector3(tip.x, transform.position.y, tip.z));
        }

        void EndChannelFx()
        {
            streamMode = false;
            if (streamFx) { streamFx.Stop(); streamFx = null; }
            if (beam) { Destroy(beam.gameObject); beam = null; }
            if (channelFx)
            {
                // Emission stops and the effect is detached and destroyed after 1.5 s, so
                // particles already emitted fade out instead of vanishing.
                foreach (var p in channelFx.GetComponentsInChildren<ParticleSystem>())
                    p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                channelFx.transform.SetParent(null, true);
                Destroy(channelFx, 1.5f);
                channelFx = null;
            }
        }

        /// <summary>
        /// Used on death and while dead. No Interrupted event is raised, aura rings are hidden
        /// rather than destroyed, and aura looks are forgotten so TickAuras can play them again.
        /// </summary>
        void StopAll()
        {
            pending = casting = false;
            if (channeling) { channeling = false; EndChannelFx(); }
            foreach (var ring in auraRings.Values)
                if (ring) ring.gameObject.SetActive(false);
            if (castLook) SkillLooks.Stop(castLook);
            foreach (var l in auraLooks.Values) if (l) SkillLooks.Stop(l);
            auraLooks.Clear();
        }

        void Face(Vector3 p)
        {
            if (unit.stationary) return;
            var d = p - transform.position; d.y = 0f;
            if (d.sqrMagnitude < 0.01f) return;
            // Frame-rate independent smoothing: at 60 fps each frame turns about 21% of the
            // remaining angle. Stationary units never turn.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d),
                1f - Mathf.Exp(-14f * Time.deltaTime));
        }

        // ------------------------------------------------------------ passives

        void OnHit(IDamageable victim)
        {
            // Each passive is tried in list order. Buildings are hit only by passives with
            // hitBuildings, and each passive checks faction, cooldown and its own mana cost.
            Resolve();
            if (passives.Count == 0 || !Targets.Valid(victim) || unit.Disabled) return;
            foreach (var s in passives)
            {
                if (!(victim is Unit || s.hitBuildings)) continue;
                if (!s.Hits(unit.faction, victim.Faction)) continue;
                if (CooldownLeft(s) > 0f) continue;
                if (s.cost > 0f && !Pay(s)) continue;
                if (s.cooldown > 0f) readyAt[s.id] = Time.time + s.cooldown;
                Procs++;
                var at = victim.transform.position;
                // The impact look when one is set, else a burst.
                if (!SkillLooks.At(s.looks?.impact, s.tint, at, at - transform.position))
                    SkillVfx.Burst(s.vfx, at, s.radius > 0.05f ? s.radius : 0.4f,
                                   s.tint, s.size * (s.radius > 0.05f ? 1f : 0.6f));
                SkillSounds.Play(s, at, 0.35f);
                // Passives with a radius hit everything in a circle around the victim. Otherwise
                // only the victim is affected.
                if (s.radius > 0.05f)
                    SkillEffects.ApplyAll(s, unit, unit.faction,
                        SkillEffects.InCircle(s, unit.faction, unit, at, s.radius), at);
                else SkillEffects.Apply(s, unit, unit.faction, victim, at);
                // Stop once the victim is gone.
                if (!Targets.Valid(victim)) return;
            }
        }

        /// <summary>
        /// Runs after scene load. Removing the handler before adding it keeps a single subscription
        /// if this runs more than once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void HookArrows()
        {
            Projectile.Launched -= OnArrow;
            Projectile.Launched += OnArrow;
        }

        /// <summary>
        /// Gives a launched projectile the trail of the owner's first passive that has a vfx.
        /// Weapons with their own vfx, and projectiles with a custom look, are left alone.
        /// </summary>
        static void OnArrow(Projectile p, Unit owner)
        {
            if (owner == null || p == null) return;
            var w = p.Weapon;                    // a weapon with its own look keeps it
            if (w != null && (w.vfx != VfxPreset.None || p.CustomLook)) return;
            var us = owner.GetComponent<UnitSkills>();
            if (us == null) return;
            foreach (var s in us.Passives)
            {
                if (s.vfx == VfxPreset.None) continue;
                SkillVfx.Trail(s.vfx, p.transform, s.tint, Mathf.Max(0.4f, s.size * 0.6f));
                return;
            }
        }

        // ------------------------------------------------------------ auras

        public static float AuraRadius(SkillDef s) => s.radius > 0.05f ? s.radius : 5f;

        /// <summary>
        /// Rings are made lazily per aura id and remade if destroyed. They are shown only while the
        /// unit is shown and on screen.
        /// </summary>
        void TickAuras()
        {
            if (auras.Count == 0) return;
            // Rings are only shown for visible units.
            bool show = unit.IsShown && SkillVfx.Visible(transform.position);
            foreach (var s in auras)
            {
                if (!auraRings.TryGetValue(s.id, out var ring) || ring == null)
                    auraRings[s.id] = ring = MakeAuraRing(s);
                if (ring.gameObject.activeSelf != show) ring.gameObject.SetActive(show);
                if (show) PlaceRing(ring, transform.position, AuraRadius(s));
                // A looping area look follows the unit, one per aura.
                if (s.looks != null && s.looks.area.IsSet && s.looks.area.loop && unit.IsAlive
                    && (!auraLooks.TryGetValue(s.id, out var l) || l == null))
                    auraLooks[s.id] = SkillLooks.Play(s.looks.area, s.tint, transform.position,
                        transform.rotation, transform, 0f, 1f);
            }
            // Pulses once a second unless disabled. Resetting to 1 instead of adding lets frame
            // overshoot delay later pulses slightly.
            if (unit.Disabled) return;
            auraTimer -= Time.deltaTime;
            if (auraTimer > 0f) return;
            auraTimer = 1f;

            foreach (var s in auras)
            {
                // Each aura checks its own cooldown and pays its cost per pulse. One that can't
                // pay is skipped for that pulse only.
                if (CooldownLeft(s) > 0f || (s.cost > 0f && !Pay(s))) continue;
                if (s.cooldown > 0f) readyAt[s.id] = Time.time + s.cooldown;
                // A one-off area look on each pulse when the look doesn't loop.
                if (s.looks != null && s.looks.area.IsSet && !s.looks.area.loop)
                    SkillLooks.At(s.looks.area, s.tint, transform.position, transform.forward);
                // Caster effects apply on every paid pulse, even when no one else is in range.
                SkillEffects.ApplyToCaster(s, unit);   // effects on the caster
                var hits = SkillEffects.InCircle(s, unit.faction, unit, transform.position, AuraRadius(s));
                if (hits.Count == 0) continue;
                SkillEffects.ApplyAll(s, unit, unit.faction, hits, transform.position);
            }
        }

        /// <summary>
        /// A 48-point looped ring in world space, childed to the unit, tinted at 35% alpha, with
        /// its own material.
        /// </summary>
        LineRenderer MakeAuraRing(SkillDef s)
        {
            var go = new GameObject("AuraRing_" + s.id);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.loop = true;
            lr.useWorldSpace = true;
            lr.positionCount = 48;
            lr.widthMultiplier = 0.07f;
            lr.material = new Material(Shader.Find("Sprites/Default"));
            var c = s.tint; c.a = 0.35f;
            lr.startColor = lr.endColor = c;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// <summary>
        /// With 48 points, they sit 7.5° apart, 0.1 above the centre, and the whole ring turns 0.3
        /// radians per second.
        /// </summary>
        static void PlaceRing(LineRenderer lr, Vector3 c, float r)
        {
            int n = lr.positionCount;
            float rot = Time.time * 0.3f;
            for (int i = 0; i < n; i++)
            {
                float a = rot + Mathf.PI * 2f * i / n;
                lr.SetPosition(i, c + new Vector3(Mathf.Cos(a) * r, 0.1f, Mathf.Sin(a) * r));
            }
        }
    }
}
