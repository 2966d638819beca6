using System;
using System.Collections.Generic;
using TAKSuccessor.Networking;
using TAKSuccessor.RTS;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;
using TAKSuccessor.Buildings;
using TAKSuccessor.Skills;
using Random = UnityEngine.Random;

namespace TAKSuccessor.Units
{
    [RequireComponent(typeof(NavMeshAgent))]
    public class Unit : MonoBehaviour, IDamageable
    {
        [Header("Identity")]
        /// <summary>Which faction this unit fights for.</summary>
        public int faction;
        [Tooltip("Role: behaviour category used by the AI, alerts and special rules.")]
        public UnitType unitType;
        [Tooltip("Catalog id (built-ins: the type name; custom units: the id chosen in the Unit Editor).")]
        public string unitId;
        [Tooltip("Name shown in the UI (empty = the role's name).")]
        public string displayName;
        [Header("Veterancy")]
        [Tooltip("TA:K experience points. A unit that kills this one gains this much experience, and this unit gains a veteran level for every this much experience it earns (up to level 10). Each level adds 10% to its attack and 10% to its armour. 0 = never gains levels and is worth nothing.")]
        public int experiencePoints;
        [Tooltip("Never gains veteran levels (TA:K noveteran). It still gives experience to whoever kills it.")]
        public bool noVeteran;

        /// <summary>Highest veteran level a unit can reach.</summary>
        public const int MaxVeteranLevel = 10;

        [Header("Personal mana (unit skills - placeholder)")]
        [Tooltip("This unit's own mana for special skills (0 = the unit has no personal mana). Separate from the faction's mana pool.")]
        public float maxMana;
        public float mana;
        [Tooltip("Personal mana recovered per second.")]
        public float manaRegen;

        [Header("Mana")]
        [Tooltip("While alive, this unit adds mana recovery and storage to its side's mana pool (like a Mana Crystal).")]
        public bool providesMana;
        [Tooltip("Mana per second this unit adds to its side's income while alive (only if it provides mana).")]
        public float poolManaRegen = 1f;
        [Tooltip("How much this unit raises its side's mana pool cap (storage) while alive (only if it provides mana).")]
        public float poolManaCapacity = 100f;

        [Header("Behaviour")]
        [Tooltip("How the unit starts the match. Aggressive: seeks out and chases enemies it sees. Defensive: holds its spot, fights enemies that come within sight, then returns to it. Passive: never attacks on its own, not even when hit - only when ordered to. The player can change it in game.")]
        public UnitStance stance;
        /// <summary>The spot a Defensive unit holds and walks back to after a fight.</summary>
        Vector3 guardPoint;
        /// <summary>True while a Defensive unit is walking back to its guard spot.</summary>
        bool returningToGuard;
        [Header("Out-of-combat healing")]
        [Tooltip("Share of max health recovered each full second the unit is out of combat (0.01 = 1% per second).")]
        public float regenPerSecond = 0.01f;
        [Tooltip("Seconds after last taking damage or attacking before the unit counts as out of combat.")]
        public float outOfCombatDelay = 5f;

        /// <summary>True while the unit has recently attacked or been attacked.</summary>
        public bool InCombat => Time.time - lastCombatTime < outOfCombatDelay;
        /// <summary>True while the unit has recently taken damage.</summary>
        public bool UnderAttack => Time.time - lastDamagedTime < outOfCombatDelay;

        /// <summary>True if this unit's main attack is an arrow or boulder rather than a blow.</summary>
        public bool IsRanged => Weapon == null ? attackRange > 3f : !Weapon.IsMelee;

        /// <summary>The weapon this unit is fighting with right now (the active attack's weapon,
        /// else attack 1's) - null = its own attack values.</summary>
        public WeaponDef Weapon { get; private set; }

        /// <summary>Does this weapon reach this target? A pure skill carries its own targeting.</summary>
        public bool CanHit(IDamageable t) => t is GroundTarget || Weapon == null || AttacksWithSkills || Weapon.CanHit(t);

        [Header("Stats")]
        [Tooltip("Hit points.")]
        public int maxHealth = 100;
        public int health = 100;

        [Tooltip("Damage per blow, arrow or boulder.")]
        public int attackDamage = 10;
        [Tooltip("Reach in metres. Above 3 the unit is ranged and shoots projectiles.")]
        public float attackRange = 1.5f;
        [Tooltip("Seconds between attacks.")]
        public float attackCooldown = 1f;
        [Tooltip("Attack 1: the everyday attack - a weapon (Skills Editor, Weapons tab) or an active skill. A weapon's damage, range, reload, accuracy and splash replace the attack values above. Empty = the unit's own attack values.")]
        public string attack1 = "";
        [Tooltip("Attacks 2 and 3: special attacks the player picks with their buttons - a weapon or an active skill (e.g. a tracking arrow, a paralyze arrow, Earthquake). When the unit can't pay for the special any more it goes back to attack 1.")]
        public string attack2 = "";
        [Tooltip("Attacks 2 and 3: special attacks the player picks with their buttons - a weapon or an active skill (e.g. a tracking arrow, a paralyze arrow, Earthquake). When the unit can't pay for the special any more it goes back to attack 1.")]
        public string attack3 = "";
        /// <summary>The three attack slots: attack 1 (the everyday attack), 2 and 3 (specials).
        /// Each is a weapon or an active skill.</summary>
        readonly AttackSlot[] attacks = new AttackSlot[3];
        /// <summary>Which attack is in use: 0 = attack 1; 1 or 2 = the matching special.</summary>
        int activeAttack;

        /// <summary>The three attack slots.</summary>
        public IReadOnlyList<AttackSlot> Attacks => attacks;
        /// <summary>Index of the attack slot in use.</summary>
        public int ActiveAttack => activeAttack;
        /// <summary>The attack slot in use.</summary>
        public AttackSlot CurrentAttack => attacks[activeAttack];
        /// <summary>True when attack 2 or 3 is set.</summary>
        public bool HasSpecialAttacks => attacks[1].IsSet || attacks[2].IsSet;

        /// <summary>Fires when the selected attack changes (the new slot, and whether the
        /// change was automatic).</summary>
        public static event Action<Unit, int, bool> AttackChanged;
        /// <summary>Enemies this unit has destroyed.</summary>
        public int Kills { get; private set; }
        /// <summary>Raised when any unit takes damage: (victim, attacker-or-null).</summary>
        public static event Action<Unit, Unit> AnyDamaged;
        /// <summary>Raised when any unit is destroyed: (victim, killer-or-null).</summary>
        public static event Action<Unit, Unit> AnyKilled;
        /// <summary>Fired when one unit replaces itself: the old unit, then the new one.</summary>
        public static event Action<Unit, Unit> Replaced;
        /// <summary>Broadcast a Replaced event (other scripts can't raise the event themselves).</summary>
        public static void RaiseReplaced(Unit old, Unit made) => Replaced?.Invoke(old, made);

        /// <summary>Credits this unit with a kill and tells its Veterancy component.</summary>
        public void AddKill()
        {
            // Kills count up before Veterancy is told, so OnKill sees the new total.
            Kills++;
            var vet = GetComponent<Veterancy>();
            if (vet != null) vet.OnKill();
        }

        /// <summary>Experience this unit has earned.</summary>
        public int Experience { get; private set; }

        /// <summary>Veteran level reached by experience (0 when it never gains levels).</summary>
        public int VeteranLevel => !noVeteran && experiencePoints > 0
            ? Mathf.Min(MaxVeteranLevel, Experience / experiencePoints) : 0;

        /// <summary>Experience still needed for the next veteran level (0 at the top or when it never levels).</summary>
        public int ExperienceToNext => !noVeteran && experiencePoints > 0 && VeteranLevel < MaxVeteranLevel
            ? (VeteranLevel + 1) * experiencePoints - Experience : 0;

        /// <summary>Raised when a unit gains a veteran level: (unit, new level).</summary>
        public static event Action<Unit, int> VeteranLevelUp;

        public void AddExperience(int xp)
        {
            if (xp <= 0) return;
            int before = VeteranLevel;
            // Sum is done in long and capped at 2^30, so a huge reward can't wrap the int
            // negative.
            Experience = (int)Mathf.Min(1 << 30, (float)((long)Experience + xp));   // capped so the sum can't overflow
            AfterExperience(before, true);
        }

        public void SetExperience(int xp)
        {
            int before = VeteranLevel;
            // Negative values are clamped to 0; this path sets the total directly (host sync,
            // loading) and never announces a level-up.
            Experience = Mathf.Max(0, xp);
            AfterExperience(before, false);
        }

        void AfterExperience(int before, bool announce)
        {
            int level = VeteranLevel;
            // Parts and the level-up event only fire when the level actually changed; gaining
            // experience within one level does nothing.
            if (level == before) return;
            VeteranParts.Refresh(this);
            // Losing levels refreshes the parts but never raises VeteranLevelUp.
            if (level > before && announce) VeteranLevelUp?.Invoke(this, level);
        }

        public void SetKills(int k)
        {
            Kills = Mathf.Max(0, k);
            var vet = GetComponent<Veterancy>();
            // CatchUp only runs on an active Veterancy, so a disabled one isn't driven from here.
            if (vet != null && vet.isActiveAndEnabled) vet.CatchUp();
        }

        /// <summary>Sets the rank bonuses in force and re-resolves the attack values.</summary>
        public void SetRankBonus(float damageMul, float accuracyAdd, float attackSpeedMul)
        {
            // Floors keep a zero or negative bonus from wiping out damage (0.01) or blocking
            // reload (0.05, which divides the cooldown).
            rankDamageMul = Mathf.Max(0.01f, damageMul);
            rankAccuracy = accuracyAdd;
            rankAttackSpeedMul = Mathf.Max(0.05f, attackSpeedMul);
            // Values are re-resolved from the base, so setting the bonus twice doesn't compound
            // it.
            ApplyAttackValues();
        }

        /// <summary>The rank reached (0 without a Veterancy component).</summary>
        public int Rank
        {
            get
            {
                var vet = GetComponent<Veterancy>();
                return vet != null ? vet.Rank : 0;
            }
        }

        /// <summary>Cancels every order and holds the current spot.</summary>
        public void Stop()
        {
            orderQueue.Clear();
            patrolling = false;
            // OrderIssued fires before the state is cleared, so listeners see the unit as it was.
            OrderIssued?.Invoke();
            IsWorking = false;
            target = null;
            targetWasOrdered = false;
            executingMoveOrder = false;
            attackMove = false;
            resumeAttackMove = false;
            if (agent.enabled && agent.isOnNavMesh) agent.ResetPath();
            // Stopping makes the current spot the guard point, so a Defensive unit won't walk back
            // to an older one.
            guardPoint = transform.position;
            returningToGuard = false;
        }

        /// <summary>
        /// Clears movement and targets like Stop, but keeps queued orders and IsWorking so a job
        /// can run and the queue resumes after.
        /// </summary>
        public void HaltForWork()
        {
            target = null;
            targetWasOrdered = false;
            executingMoveOrder = false;
            attackMove = false;
            resumeAttackMove = false;
            patrolling = false;
            if (agent.enabled && agent.isOnNavMesh) agent.ResetPath();
            guardPoint = transform.position;
            returningToGuard = false;
        }

        /// <summary>Attack the ground at a point: a skill attack is cast there, a ranged unit
        /// (or a melee unit that can switch to a ranged special) aims its shots at the spot,
        /// anything else just walks there. False when nothing was aimed at the ground.</summary>
        public bool AttackGround(Vector3 point)
        {
            if (!IsAlive) return false;
            string why;
            if (AttacksWithSkills && SkillSet != null)
            {
                // The skill casts at once if it can; otherwise the unit walks to the point.
                if (SkillSet.OrderAttackSkill(point, null, out why)) return true;   // cast immediately
                MoveTo(point);   // no target yet - walk there
                return false;
            }
            // A melee unit switches to the first ranged special it can pay for.
            if (!IsRanged)
                for (int i = 1; i < 3; i++)
                    if (attacks[i].IsWeapon && !attacks[i].weapon.IsMelee && CanPayFor(attacks[i], out why))
                    { SelectAttack(i, out why, auto: true); break; }
            // Checked again because SelectAttack above may have switched to a ranged special.
            if (!IsRanged)
            {
                MoveTo(point);  // nothing aimed at the ground that this unit can do
                return false;
            }
            orderQueue.Clear();
            patrolling = false;
            // Only one ground marker exists at a time; the old one is destroyed before a new one
            // is made.
            if (groundTarget != null) Destroy(groundTarget.gameObject);
            groundTarget = GroundTarget.At(point, 0f);
            OrderIssued?.Invoke();
            IsWorking = false;
            target = groundTarget;
            targetWasOrdered = true;
            executingMoveOrder = false;
            attackMove = false;
            resumeAttackMove = false;
            return true;
        }

        /// <summary>Removes the ground-aim target once the unit has a real target again.</summary>
        void DropGroundTarget()
        {
            // The object cast compares references, so the marker is kept while it is still the
            // target.
            if (groundTarget == null || (object)target == groundTarget) return;
            // The shot that named this aim may still be in the air - only drop the marker then.
            Destroy(groundTarget.gameObject, 6f);
            groundTarget = null;
        }

        #region Melee charge

        [Header("Charge (cavalry)")]
        [Tooltip("Extra damage on the first melee blow after a charge (0 = this unit can't charge).")]
        public int chargeBonusDamage;
        [Tooltip("Seconds of running at near full speed needed to build up a charge.")]
        public float chargeBuildTime = 1f;
        [Tooltip("A built-up charge is lost if the unit goes this long without running and without striking.")]
        public float chargeGrace = 1f;

        /// <summary>True while a charge is ready for its next blow.</summary>
        public bool IsChargeReady => chargeReady;

        float chargeRun;
        float lastFastTime;
        bool chargeReady;

        float regenTimer;
        float regenCarry;

        /// <summary>Raised on every charge strike: (who, victim, damage dealt).</summary>
        public static event Action<Unit, IDamageable, int> ChargeLanded;

        /// <summary>Raised on every blow (charge or not) so passives like
        /// Vampiric Touch can react to the victim.</summary>
        public event Action<IDamageable> LandedHit;
        /// <summary>Scripts that apply damage themselves report the
        /// target here so passives (Vampiric Touch) still trigger.</summary>
        public void ReportHit(IDamageable victim) { if (victim != null) LandedHit?.Invoke(victim); }

        void TrackCharge()
        {
            // Units without a charge bonus, or with no working agent (towers, puppets), never
            // build a charge.
            if (chargeBonusDamage <= 0 || agent == null || !agent.enabled) return;

            // Running at 75% or more of top speed counts towards the charge: build time 1 s needs
            // 1 s of near full speed.
            if (agent.velocity.magnitude >= agent.speed * 0.75f)
            {
                chargeRun += Time.deltaTime;
                lastFastTime = Time.time;
                if (chargeRun >= chargeBuildTime) chargeReady = true;
            }
            else
            {
                chargeRun = 0f;
                // A ready charge survives slowing down for up to chargeGrace seconds, e.g. to turn
                // into the target.
                if (Time.time - lastFastTime > chargeGrace) chargeReady = false;
            }
        }

        #endregion

        /// <summary>True when this unit is currently selected by the player.</summary>
        public bool IsSelected { get; private set; }

        /// <summary>True while the unit is alive (health above zero).</summary>
        public bool IsAlive => health > 0;

        /// <summary>True when the unit can use personal mana for special skills (unit skills - placeholder).</summary>
        public bool HasPersonalMana => maxMana > 0f;

        /// <summary>Registry: every enabled unit adds/removes itself here.</summary>
        public static readonly List<Unit> All = new List<Unit>();

        /// <summary>Name shown in the HUD: the monarch's name for a monarch, else the Unit
        /// Editor's custom name, else the role's standard name.</summary>
        public string DisplayName
        {
            get
            {
                var m = GetComponent<Monarch>();
                return m != null ? m.monarchName
                    : string.IsNullOrEmpty(displayName) ? UnitNames.Of(unitType) : displayName;
            }
        }

        /// <summary>This unit's catalog id: the Unit Editor's id for a custom unit, else
        /// the built-in type's name.</summary>
        public string Id => string.IsNullOrEmpty(unitId) ? unitType.ToString() : unitId;

        /// <summary>Spends this unit's own mana (skills) if it has enough.</summary>
        /// <returns>False = not enough personal mana.</returns>
        public bool TrySpendMana(float amount)
        {
            // A cost above the balance spends nothing; a cost of zero or less always succeeds.
            if (mana < amount) return false;
            mana -= amount;
            return true;
        }

        /// <summary>Reach used when fighting: the attack skill's range when attacking with a skill, else the attack range.</summary>
        public float Range => !AttacksWithSkills ? attackRange : SkillSet.AttackRange;

        /// <summary>The unit's skills component, if any (cached).</summary>
        public UnitSkills SkillSet
        {
            get
            {
                if (skillsComp == null) skillsComp = GetComponent<UnitSkills>();
                return skillsComp;
            }
        }
        UnitSkills skillsComp;

        /// <summary>True when the attack in use is an active skill and the unit has its skills component.</summary>
        public bool AttacksWithSkills => attacks[activeAttack].IsSkill && SkillSet != null;

        [Header("Vision")]
        [Tooltip("Line of sight: reveals fog of war. Units only engage automatically within their own line of sight.")]
        [FormerlySerializedAs("aggroRange")]
        public float sightRange = 9f;
        [Tooltip("Engage enemies automatically when idle / attack-moving (builders: off - they only defend themselves).")]
        public bool autoEngage = true;
        [Tooltip("Ranged units: also fire automatically at enemies within attack range that friendly units can see (spotters).")]
        public bool autoFireOnSpotted;
        [Tooltip("Chance (0-1) that a ranged attack hits a unit. Misses land in the ground nearby. Buildings are always hit.")]
        [Range(0f, 1f)]
        public float rangedAccuracy = 0.8f;

        [Header("Artillery (catapults)")]
        [Tooltip("> 0: the unit lobs boulders that land where the target stood and hurt every enemy within this radius (0 = arrows).")]
        public float splashRadius;
        [Tooltip("Enemies closer than this can't be hit (the shot flies over them); the unit backs away to fire.")]
        public float minAttackRange;
        [Tooltip("Fires cannonballs instead of lobbed boulders: fast, nearly flat shots from the barrel's mouth that also reach targets in the air (needs a splash radius).")]
        public bool cannon;
        [Tooltip("Boulder scatter: shots land up to this far from the aimed point.")]
        public float splashScatter = 0.8f;

        [Header("Movement")]
        [Tooltip("Never moves (towers and other defences): no path-finding, ignores move orders, only fights what is within its reach, and blocks the ground it stands on.")]
        public bool stationary;
        [Tooltip("Flies: it is aimed at and hit up in the air where it is (see Fly height); cannons tilt up to reach it.")]
        public bool flying;
        [Tooltip("Flying units: how high above the ground it flies, in metres (TA:K's cruise altitude). It takes off when it appears, bobs and banks in flight, and falls when it dies; its ring and shadow stay on the ground below it. 0 = stays on the ground.")]
        public float flyHeight;
        [Tooltip("Flying units only: when it has nothing to do it lands and rests (TA:K's landing animation), taking off again for its next order or fight.")]
        public bool landWhenIdle = true;

        [Header("Animation")]
        [Tooltip("Melee damage lands this long after the swing starts (matches the attack animation).")]
        public float meleeHitDelay;
        [Tooltip("Ranged units release the projectile this long after the attack starts (matches the draw animation).")]
        public float rangedReleaseDelay;
        [Tooltip("If > 0 the body stays (death animation) for this long before being removed.")]
        public float corpseTime;
        [Tooltip("No death animation: when it dies it leaves no body - it fades away as a glowing silhouette (in its idle pose) instead.")]
        public bool deathVanish;
        [Tooltip("Seconds the body (a tower: its rubble) stays on the field after the death animation, then it sinks away (0 = gone at once). Until then it can be cleaned up, or a unit raised from it (Body skills); builders and Monarchs clean up towers' rubble. Needs a death animation (corpse time > 0).")]
        public float remainsTime = 120f;
        [Tooltip("How solid the model looks: 1 = solid, 0.5 = half see-through (ghosts), 0 = invisible.")]
        [Range(0f, 1f)]
        public float modelOpacity = 1f;
        [Tooltip("Model parts that take turns shooting (e.g. \"Arrow1,Arrow2\": the Watch Tower's two archers). Each shoots at the normal rate, so together they shoot that many times as often. Blank = one shooter.")]
        public string shooterTips = "";
        [Tooltip("Height (metres) arrows and boulders leave from (a man: about 1.1; a bowman on a tower: much higher).")]
        public float launchHeight = 1.1f;
        [Tooltip("Skills that strike from the weapon start at its tip. The name of the model part or bone at the end of the weapon (blank = found automatically: a part named sword / blade / weapon..., or the end of whatever the right hand holds).")]
        public string weaponTip = "";
        [HideInInspector] public Vector3 weaponTipLocal;
        [HideInInspector] public bool weaponTipBaked;
        string[] shooterTipList;

        /// <summary>Which of the shooters fires next.</summary>
        public int ShotIndex { get; private set; }

        /// <summary>Number of model parts that take turns shooting (at least 1).</summary>
        public int Shooters
        {
            get
            {
                if (shooterTipList == null)
                    shooterTipList = string.IsNullOrEmpty(shooterTips) ? new string[0] : shooterTips.Split(',');
                return Mathf.Max(1, shooterTipList.Length);
            }
        }

        /// <summary>The model part taking the current shot (null with a single shooter).</summary>
        public string ShooterTip => Shooters <= 1 ? null : shooterTipList[ShotIndex % shooterTipList.Length].Trim();

        [Tooltip("Body radius: added to this unit's reach and used by enemies measuring distance to it (a horse is bigger than a man).")]
        public float bodyRadius = 0.35f;
        [Tooltip("Height enemies aim at (arrows) and roughly where the health bar sits.")]
        public float aimHeight = 0.9f;

        [Tooltip("Ranks reached by kills (Unit Editor: Ranks tab): better stats, other attacks or skills, new textures / parts, or another unit.")]
        public RankDef[] ranks = new RankDef[0];
        /// <summary>The rank bonuses currently in force (set by the Veterancy component) -
        /// applied on top of the attack values.</summary>
        float rankDamageMul = 1f, rankAttackSpeedMul = 1f;
        float rankAccuracy;
        [HideInInspector]
        [Tooltip("Old single weapon (before attack slots) - moved into attack 1.")]
        public string weapon = "";
        #region Editor attack slots (serialized by AddUnitDialog's setters)
        [HideInInspector] public string skillSlot1 = "";
        [HideInInspector] public string skillSlot2 = "";
        [HideInInspector] public string skillSlot3 = "";
        #endregion

        [Header("Player colour")]
        [Tooltip("Material slots (by name) tinted with the player's colour, besides any material named 'Team...' (Unit Editor: Player colour parts).")]
        public string[] teamColorParts = new string[0];
        [Tooltip("Auto: a player-coloured marker (ring / banner) only when no part shows the player's colour. Always / Never.")]
        public PlayerMarkerMode playerMarker;

        [Header("Sounds")]
        [Tooltip("Played (one of the two, at random) when the player selects this unit. Files in Assets/Resources/UnitSounds; empty = no sound.")]
        public string selectSound1 = "";
        [Header("Sounds")]
        [Tooltip("Played (one of the two, at random) when the player selects this unit. Files in Assets/Resources/UnitSounds; empty = no sound.")]
        public string selectSound2 = "";
        [Tooltip("Played (one of the two, at random) when the player orders this unit to move. Files in Assets/Resources/UnitSounds; empty = no sound.")]
        public string moveSound1 = "";
        [Tooltip("Played (one of the two, at random) when the player orders this unit to move. Files in Assets/Resources/UnitSounds; empty = no sound.")]
        public string moveSound2 = "";
        [Tooltip("Played (one of the two, at random) when this unit attacks: a war cry, a weapon swing, a spell being cast. Files in Assets/Resources/UnitSounds; empty = no sound. Heard only where the player can see.")]
        public string attackSound1 = "";
        [Tooltip("Played (one of the two, at random) when this unit attacks: a war cry, a weapon swing, a spell being cast. Files in Assets/Resources/UnitSounds; empty = no sound. Heard only where the player can see.")]
        public string attackSound2 = "";
        [Tooltip("Played (one of the two, at random) when this unit dies. Files in Assets/Resources/UnitSounds; empty = no sound. Heard only where the player can see.")]
        public string deathSound1 = "";
        [Tooltip("Played (one of the two, at random) when this unit dies. Files in Assets/Resources/UnitSounds; empty = no sound. Heard only where the player can see.")]
        public string deathSound2 = "";

        /// <summary>Set while the unit is busy with a job (building, training ...).</summary>
        [NonSerialized] public bool IsWorking;
        /// <summary>Set while the unit is disabled (paralysed, frozen ...): it neither moves nor fights.</summary>
        [NonSerialized] public bool Disabled;
        /// <summary>Set while the unit is hidden from enemies.</summary>
        [NonSerialized] public bool Cloaked;
        /// <summary>Attack speed factor (higher = shorter reload).</summary>
        [NonSerialized] public float attackSpeedMul = 1f;
        /// <summary>Factor applied to every blow this unit takes.</summary>
        [NonSerialized] public float damageTakenMul = 1f;

        /// <summary>Raised when the unit swings, fires or casts.</summary>
        public event Action Attacked;
        /// <summary>Raised when the unit dies.</summary>
        public event Action Died;
        /// <summary>Raised whenever the unit gets a new order.</summary>
        public event Action OrderIssued;

        bool wasDisabled;
        NavMeshAgent agent;
        Constructor constructor;
        IDamageable target;
        bool targetWasOrdered;
        bool executingMoveOrder;
        bool attackMove;
        bool resumeAttackMove;
        Vector3 moveDestination;
        float nextAttackTime;
        readonly List<UnitOrder> orderQueue = new List<UnitOrder>();
        Vector3 lastChaseDestination = Vector3.positiveInfinity;
        float lastCombatTime = -999f;
        float lastDamagedTime = -999f;
        TurretAim turret;
        float aimWait;
        bool patrolling;
        int patrolIndex;
        readonly List<Vector3> patrolRoute = new List<Vector3>();
        GroundTarget groundTarget;

        #region Attack slots
        public const string WeaponRef = "weapon:", SkillRef = "skill:";

        /// <summary>One attack slot: a weapon or an active skill.</summary>
        public struct AttackSlot
        {
            public WeaponDef weapon;
            public SkillDef skill;
            public bool IsSkill => skill != null;
            public bool IsWeapon => weapon != null;
            public bool IsSet => weapon != null || skill != null;
            public string Name => skill != null ? skill.DisplayName
                                 : weapon != null ? weapon.DisplayName : "";
        }

        /// <summary>The unit's own attack values, saved before any weapon replaces them.</summary>
        bool ownSaved;
        int ownDamage;
        float ownRange, ownCooldown, ownAccuracy, ownMinRange, ownSplash, ownScatter;
        bool ownCannon;

        /// <summary>Reads the three attack slots, adds the skills component when a slot needs
        /// it and fills the attack values.</summary>
        public void ResolveAttacks()
        {
            MigrateLegacyAttacks();
            // The unit's own values are saved once only, before any weapon overwrites them, so
            // switching back to no weapon restores them.
            if (!ownSaved)
            {
                ownSaved = true;
                ownDamage = attackDamage; ownRange = attackRange; ownCooldown = attackCooldown;
                ownAccuracy = rangedAccuracy; ownMinRange = minAttackRange;
                ownSplash = splashRadius; ownScatter = splashScatter; ownCannon = cannon;
            }
            string[] refs = { attack1, attack2, attack3 };
            bool needsSkills = false;
            for (int i = 0; i < 3; i++)
            {
                // A slot is a weapon, a skill or empty; an id that matches neither leaves it
                // empty.
                attacks[i] = ParseAttack(refs[i]);
                if (attacks[i].IsSkill
                    || (attacks[i].IsWeapon && attacks[i].weapon.skills != null && attacks[i].weapon.skills.Count > 0))
                    needsSkills = true;
            }
            // A special slot that came back empty falls back to attack 1.
            if (activeAttack > 2 || (activeAttack > 0 && !attacks[activeAttack].IsSet)) activeAttack = 0;
            // The skills component is added when any slot is a skill or a weapon carrying skills.
            if (needsSkills && GetComponent<UnitSkills>() == null) gameObject.AddComponent<UnitSkills>();
            ApplyAttackValues();
            SkillSet?.Refresh();
        }

        public void ApplyWeapon() => ResolveAttacks();

        /// <summary>Decode a menu / unit-file entry: 'weapon:id', 'skill:id', or a bare catalog
        /// id that is a weapon ('Arrow') or an active skill ('Paralyze', 'bloodstrength' ...).</summary>
        public static AttackSlot ParseAttack(string r)
        {
            var slot = new AttackSlot();
            if (string.IsNullOrWhiteSpace(r)) return slot;
            r = r.Trim();
            // An explicit prefix decides the kind; a bare id is tried as a weapon first, then as
            // an active skill.
            if (r.StartsWith(WeaponRef)) slot.weapon = Weapons.Get(r.Substring(WeaponRef.Length));
            else if (r.StartsWith(SkillRef)) slot.skill = ActiveSkill(r.Substring(SkillRef.Length));
            else if ((slot.weapon = Weapons.Get(r)) == null) slot.skill = ActiveSkill(r);
            return slot;
        }

        static SkillDef ActiveSkill(string id)
        {
            var s = SkillCatalog.Get(id);
            // Only active skills can sit in an attack slot; passives come back as null.
            return s != null && s.kind == SkillKind.Active ? s : null;
        }

        /// <summary>Moves the old settings (skill slots with 'attacks with skills', or the single
        /// weapon) into the attack slots. False = nothing to move.</summary>
        public bool MigrateLegacyAttacks()
        {
            // Runs only while all three slots are empty, so it never overwrites slots already set.
            if (!string.IsNullOrEmpty(attack1) || !string.IsNullOrEmpty(attack2)
                || !string.IsNullOrEmpty(attack3)) return false;
            if (attacksWithSkills && (!string.IsNullOrEmpty(skillSlot1) || !string.IsNullOrEmpty(skillSlot2)
                                      || !string.IsNullOrEmpty(skillSlot3)))
            {
                attack1 = string.IsNullOrEmpty(skillSlot1) ? "" : SkillRef + skillSlot1;
                attack2 = string.IsNullOrEmpty(skillSlot2) ? "" : SkillRef + skillSlot2;
                attack3 = string.IsNullOrEmpty(skillSlot3) ? "" : SkillRef + skillSlot3;
            }
            else if (!string.IsNullOrEmpty(weapon)) attack1 = WeaponRef + weapon;
            else return false;
            // Old fields are cleared after moving, so the move never happens twice.
            weapon = "";
            attacksWithSkills = false;
            skillSlot1 = skillSlot2 = skillSlot3 = "";
            return true;
        }

        #region Inspector migration
        [HideInInspector] public string weaponTipBone = "";
        [HideInInspector]
        [Tooltip("Old 'attacks with skills' setting (before attack slots) - moved into attacks 1-3.")]
        public bool attacksWithSkills;
        #endregion

        /// <summary>Fills the attack values from the weapon in use (or the unit's own values
        /// when there is none), then applies the rank bonuses.</summary>
        void ApplyAttackValues()
        {
            // A skill slot with no weapon keeps attack 1's weapon values.
            var w = attacks[activeAttack].weapon ?? attacks[0].weapon;
            Weapon = w;
            if (w == null)
            {
                attackDamage = ownDamage; attackRange = ownRange; attackCooldown = ownCooldown;
                rangedAccuracy = ownAccuracy; minAttackRange = ownMinRange;
                splashRadius = ownSplash; splashScatter = ownScatter; cannon = ownCannon;
            }
            else
            {
                attackDamage = w.damage;
                // Melee reach is capped at 3 m and ranged raised to 3.05 m, so the 3 m line in
                // IsRanged always agrees with the weapon.
                attackRange = w.IsMelee ? Mathf.Min(w.range, 3f) : Mathf.Max(w.range, 3.05f);
                attackCooldown = Mathf.Max(0.05f, w.reload);
                rangedAccuracy = Mathf.Clamp01(w.accuracy);
                minAttackRange = w.minRange;
                // Only artillery splashes where it lands.
                splashRadius = w.IsArtillery ? Mathf.Max(0.1f, w.splash) : 0f;
                splashScatter = w.scatter;
                cannon = w.type == WeaponType.Cannonball;
            }
            // Rank bonuses go on top each time the values are resolved, so they never stack.
            if (rankDamageMul != 1f) attackDamage = Mathf.RoundToInt(attackDamage * rankDamageMul);
            if (rankAccuracy != 0f) rangedAccuracy = Mathf.Clamp01(rangedAccuracy + rankAccuracy);
            if (rankAttackSpeedMul != 1f)
                attackCooldown = Mathf.Max(0.05f, attackCooldown / rankAttackSpeedMul);   // never below the floor
        }

        /// <summary>Select attack 0/1/2. A special attack picked by hand needs the mana for
        /// it. False = that attack is not available right now (empty slot, or not enough
        /// mana and not an automatic switch).</summary>
        public bool SelectAttack(int i, out string why, bool auto = false)
        {
            why = null;
            // Slot 0 is always selectable, even when empty (the unit's own values).
            if (i < 0 || i > 2 || (i > 0 && !attacks[i].IsSet))
            {
                why = "no attack in that slot";
                return false;
            }
            // Automatic switches skip the mana check; the shot itself pays or falls back.
            if (i > 0 && !auto && !CanPayFor(attacks[i], out why)) return false;
            // Re-selecting the active slot doesn't raise the change events.
            if (activeAttack == i) return true;
            activeAttack = i;
            ApplyAttackValues();
            AttackChanged?.Invoke(this, i, auto);
            UnitSkills.RaiseSlotChanged(SkillSet, i, auto);
            return true;
        }

        /// <summary>Whether the unit has the mana for this attack (the skill's cost or the
        /// weapon's mana per shot), out of the pool or personal mana.</summary>
        public bool CanPayFor(AttackSlot a, out string why)
        {
            why = null;
            float cost = a.IsSkill ? a.skill.cost : a.IsWeapon ? a.weapon.manaCost : 0f;
            if (cost <= 0f) return true;
            bool pool = a.IsSkill ? a.skill.fromPool : a.weapon.manaFromPool;
            // A missing pool counts as zero mana.
            float have = pool ? (Economy.ManaPool.For(faction)?.mana ?? 0f) : mana;
            if (have >= cost) return true;
            why = $"{a.Name} needs {cost:0} {(pool ? "pool " : "")}mana"
                + $" - {(pool ? "the pool" : DisplayName)} has {have:0}";
            return false;
        }

        /// <summary>Pay for one shot of this weapon: its mana per shot, out of the faction
        /// pool or personal mana. False = can't pay.</summary>
        bool PayForShot(WeaponDef w)
        {
            if (w == null || w.manaCost <= 0f) return true;
            if (w.manaFromPool)
            {
                var pool = Economy.ManaPool.For(faction);
                if (pool == null || pool.mana < w.manaCost) return false;
                pool.mana -= w.manaCost;
                return true;
            }
            return TrySpendMana(w.manaCost);
        }

        /// <summary>Is the target within the weapon's reach and outside its minimum range?</summary>
        bool WeaponReaches(IDamageable t)
        {
            float dist = DistanceTo(t);
            // Reach adds this unit's radius; a minimum range of 0 or less means no minimum.
            return dist <= attackRange + bodyRadius
                && (minAttackRange <= 0f || dist >= minAttackRange);
        }

        #endregion

        /// <summary>The unit's current attack target, or null when idle.</summary>
        public IDamageable Target => HasTarget ? target : null;

        /// <summary>True when the unit currently has a valid attack target.</summary>
        private bool HasTarget => Targets.Valid(target);

        /// <summary>Faction this unit belongs to.</summary>
        public int Faction => faction;

        /// <summary>World point enemies should aim at (roughly the torso).</summary>
        public Vector3 AimPoint => transform.position + Vector3.up * aimHeight;

        /// <summary>Radius others measure to when targeting or path-finding to this unit.</summary>
        public float TargetRadius => bodyRadius;

        #region Visuals

        [Header("Visuals")]
        public GameObject selectionRing;

        Renderer[] renderers;
        bool shownInFog = true;

        /// <summary>True when the unit has nothing to do (a puppet: as reported by the host).</summary>
        public bool IsIdle => puppet ? !netBusy :
            !executingMoveOrder
            && !HasTarget
            && !resumeAttackMove
            && !IsWorking;

        /// <summary>Technical one-line dump of the unit's current state.</summary>
        public string DebugState => $"move={executingMoveOrder} atkMove={attackMove} resume={resumeAttackMove} target={(HasTarget ? target.name : "-")} "
            + $"rem={(agent && agent.isOnNavMesh ? agent.remainingDistance : -1f):0.0} pending={agent && agent.enabled && agent.pathPending} "
            + $"status={(agent && agent.enabled ? agent.pathStatus.ToString() : "-")}";
        static readonly string[] StrafeIds = { "ZONGRYP" };
        bool strafes;
        Vector3 strafeGoal = Vector3.positiveInfinity;

        /// <summary>Shows or hides the unit's renderers for the fog of war (the selection
        /// ring is left alone).</summary>
        public void SetVisible(bool visible)
        {
            // Early out keeps fog updates from touching every renderer each frame.
            if (visible == shownInFog) return;
            shownInFog = visible;
            if (renderers == null) renderers = GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                if (!r) continue;
                // The ring keeps its own schedule.
                if (selectionRing == null || r.gameObject != selectionRing) r.enabled = visible;
            }
        }

        /// <summary>Whether the fog currently lets the unit be shown.</summary>
        public bool IsShown => shownInFog;

        #endregion

        #region Stance

        /// <summary>The spot a Defensive unit holds.</summary>
        public Vector3 GuardPoint => guardPoint;
        /// <summary>True while the unit walks back to its guard spot.</summary>
        public bool ReturningToGuard => returningToGuard;

        /// <summary>One-line dump of the stance state.</summary>
        public string StanceDebug => $"stance={stance} defending={DefendingSpot} guard={guardPoint} pos={transform.position} "
            + $"leash={Leash:0.0} sight={sightRange} autoEngage={autoEngage} {DebugState}";

        /// <summary>Raised when the player changes the stance; the HUD reads the value back.</summary>
        public static event Action<Unit> StanceChanged;

        /// <summary>Changes the stance: Defensive holds the current spot, Passive drops a
        /// target it picked on its own.</summary>
        public void SetStance(UnitStance s)
        {
            if (stance == s) return;
            stance = s;
            returningToGuard = false;
            // A unit on a move order keeps its guard point; arrival sets it.
            if (s == UnitStance.Defensive && !executingMoveOrder) guardPoint = transform.position;
            // Switching to Passive drops only a target the unit picked itself; ordered targets and
            // attack-moves carry on.
            if (s == UnitStance.Passive && !targetWasOrdered && !resumeAttackMove && target != null)
            {
                target = null;
                if (!executingMoveOrder && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
            }
            StanceChanged?.Invoke(this);
        }

        /// <summary>How far from its guard spot a Defensive unit fights: its sight range, or its
        /// reach when that is longer, plus a margin.</summary>
        float Leash => Mathf.Max(sightRange, Range + bodyRadius) + 2f;

        /// <summary>True while a Defensive unit is holding its position (not following a move order).</summary>
        bool DefendingSpot => stance == UnitStance.Defensive && !attackMove && !resumeAttackMove && !stationary;

        /// <summary>True when a point (measured from its surface, given its radius) is
        /// within the unit's leash from its guard spot.</summary>
        bool InLeash(Vector3 p, float radius)
        {
            Vector3 d = p - guardPoint; d.y = 0f;
            // Measured flat to the target's edge, so a big building partly inside the leash
            // counts.
            return d.magnitude - radius <= Leash;
        }

        /// <summary>Walks a Defensive unit back to its guard spot until it gets there.</summary>
        void ReturnToGuard()
        {
            if (stance != UnitStance.Defensive || stationary || IsWorking || orderQueue.Count > 0)
            {
                returningToGuard = false;
                return;
            }
            Vector3 d = transform.position - guardPoint; d.y = 0f;
            // Within 1.5 m of the guard point the unit counts as home.
            if (d.magnitude <= 1.5f)
            {
                returningToGuard = false;
                return;
            }
            // Re-paths only when starting the return or when the guard point moved over 0.5 m.
            if (!returningToGuard || (lastChaseDestination - guardPoint).sqrMagnitude > 0.25f)
            {
                returningToGuard = true;
                lastChaseDestination = guardPoint;
                SetDestination(guardPoint);
            }
        }

        #endregion

        #region Multiplayer

        bool puppet;
        bool netBusy;

        /// <summary>True when this body is driven by another machine (online guest).</summary>
        public bool IsPuppet => puppet;
        Vector3 netPos, netVel;
        Vector3 puppetVel;
        float netRotY;
        float netTime;
        Unit lastKiller;

        /// <summary>Current movement velocity, whether driven by the NavMeshAgent locally or
        /// interpolated from the network state on a puppet.</summary>
        public Vector3 MoveVelocity => puppet ? puppetVel : (agent && agent.enabled ? agent.velocity : Vector3.zero);

        /// <summary>Switches the unit to remote control: the NavMeshAgent is switched off and
        /// every local order is dropped.</summary>
        public void BecomePuppet()
        {
            if (puppet) return;
            puppet = true;
            // Interpolation starts from where the body stands, with no velocity.
            netPos = transform.position; netRotY = transform.eulerAngles.y; netTime = Time.time; netVel = Vector3.zero;
            orderQueue.Clear();
            executingMoveOrder = false; attackMove = false; resumeAttackMove = false; patrolling = false;
            if (agent)
            {
                if (agent.enabled && agent.isOnNavMesh) agent.ResetPath();
                agent.enabled = false;
            }
        }

        /// <summary>Applies one mirrored state push from the host (puppets only). Movement is
        /// interpolated; health never drops to zero here (NetDie does the removal).</summary>
        public void NetApply(Vector3 pos, float rotY, int hp, float mp, int kills, int xp,
                             IDamageable t, byte flags, UnitStance st, int attack)
        {
            if (!puppet) BecomePuppet();
            // A puppet already dropped by NetDie ignores late state pushes.
            if (!IsAlive) return;
            float now = Time.time, gap = now - netTime;
            // Velocity is taken only from gaps of 0.02 to 0.5 s; shorter or longer gaps give zero
            // so lost packets don't fling the body.
            netVel = gap > 0.02f && gap < 0.5f ? (pos - netPos) / gap : Vector3.zero;
            // 64 is 8 m squared: further out, the body jumps instead of gliding.
            if ((pos - transform.position).sqrMagnitude > 64f) transform.position = pos;   // ~8 m: hard sync
            netPos = pos; netRotY = rotY; netTime = now;
            // Health is held at 1 or more so only NetDie kills a puppet.
            health = Mathf.Max(1, hp); mana = mp;
            if (kills != Kills) SetKills(kills);
            if (xp != Experience) SetExperience(xp);
            target = t;
            // Flags bits: 1 working, 2 busy, 4 cloaked, 8 disabled.
            IsWorking = (flags & 1) != 0; netBusy = (flags & 2) != 0;
            Cloaked = (flags & 4) != 0; Disabled = (flags & 8) != 0;
            stance = st;
            // An attack index that is out of range or names an empty slot is ignored.
            if (attack >= 0 && attack <= 2 && (attack == 0 || attacks[attack].IsSet) && attack != activeAttack)
            { activeAttack = attack; ApplyAttackValues(); }
        }

        /// <summary>One blow was struck on the host: play the swing here, while health
        /// arrives with the next state push.</summary>
        public void NetAttack(IDamageable t)
        {
            if (!IsAlive || t == null) return;
            target = t;
            Swing();
        }

        /// <summary>The unit died on the host: drop it locally.</summary>
        public void NetDie(Unit killer)
        {
            if (!IsAlive) return;
            health = 0;
            AnyKilled?.Invoke(this, killer);
            Die();
        }

        void PuppetUpdate()
        {
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 cur = transform.position;
            // Extrapolates along the last velocity for at most 0.2 s after the last push.
            Vector3 goal = netPos + netVel * Mathf.Min(Time.time - netTime, 0.2f);
            // Exponential smoothing, independent of frame rate: at 60 fps about 15% of the gap is
            // closed each frame.
            Vector3 next = Vector3.Lerp(cur, goal, 1f - Mathf.Exp(-10f * dt));
            puppetVel = Vector3.Lerp(puppetVel, (next - cur) / dt, 1f - Mathf.Exp(-8f * dt));
            transform.position = next;
            // Stationary bodies keep their own rotation.
            if (!stationary)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, netRotY, 0f),
                    1f - Mathf.Exp(-12f * dt));
            if (turret && HasTarget) turret.Aim(target.AimPoint);
        }
        #endregion

        #region Lifecycle
        void Awake()
        {
            guardPoint = transform.position;
            agent = GetComponent<NavMeshAgent>();
            constructor = GetComponent<Constructor>();
            if (selectionRing) selectionRing.SetActive(false);
            // Attacks are resolved before Veterancy is added, so rank bonuses apply on top of
            // resolved values.
            ResolveAttacks();
            // Ranks reward kills - the unit needs its Veterancy component for any of them to fire.
            if (ranks != null && ranks.Length > 0 && GetComponent<Veterancy>() == null) gameObject.AddComponent<Veterancy>();
            if (stationary) MakeStationary();
            else if (flying && flyHeight > 0.01f && GetComponent<FlyerMotion>() == null) gameObject.AddComponent<FlyerMotion>();

            // Stationary units have their agent off, so no movement class is attached.
            if (!stationary) MoveClass.Attach(this, agent);
            strafes = flying && !stationary && System.Array.IndexOf(StrafeIds, Id) >= 0;
            // A Monarch that can build gets the build stream.
            if (unitType == UnitType.Monarch && GetComponent<Constructor>() != null
                && GetComponent<BuildStream>() == null) gameObject.AddComponent<BuildStream>();
        }

        void MakeStationary()
        {
            if (agent) agent.enabled = false;
            var obstacle = GetComponent<NavMeshObstacle>();
            if (obstacle == null)
            {
                obstacle = gameObject.AddComponent<NavMeshObstacle>();
                obstacle.shape = NavMeshObstacleShape.Capsule;
                obstacle.radius = Mathf.Max(0.3f, bodyRadius);
                var col = GetComponent<CapsuleCollider>();
                obstacle.height = col ? col.height : 3f;
                obstacle.center = Vector3.up * obstacle.height * 0.5f;
                obstacle.carving = true;               // moving units path around a tower
                // Carving only while still, so units brushing past don't keep re-cutting the mesh.
                obstacle.carveOnlyStationary = true;   // a unit standing next to it doesn't punch a hole in the mesh
            }
            obstacle.enabled = true;
            turret = TurretAim.For(this);
        }

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        void Start()
        {
            TeamPaint.Apply(gameObject, faction);
            // A see-through model (opacity < 1), e.g. ghosts.
            if (modelOpacity < 0.999f) MakeSeeThrough(modelOpacity);
            WheelSpinner.AddIfWheels(gameObject);
            Transport.AddIfTransport(this);
            ShipWake.AddIfShip(this);
        }

        /// <summary>Renders the model see-through: every mesh material (bar the selection ring
        /// and markers) is switched to transparent alpha blending and its colour's alpha is
        /// scaled by <paramref name="opacity"/>.</summary>
        void MakeSeeThrough(float opacity)
        {
            var renderers = GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (selectionRing && r.transform.IsChildOf(selectionRing.transform)) continue;
                // Parts named Ring or Marker keep their own look.
                if (r.name.Contains("Ring") || r.name.Contains("Marker")) continue;
                foreach (var m in r.materials)
                {
                    if (m == null) continue;

                    // Make the material transparent so we can fade it
                    if (m.HasProperty("_Surface"))
                    {
                        m.SetFloat("_Surface", 1); // 1 = Transparent
                        m.SetOverrideTag("RenderType", "Transparent");
                    }
                    if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0); // Alpha blend
                    if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    if (m.HasProperty("_SrcBlendAlpha")) m.SetInt("_SrcBlendAlpha", (int)UnityEngine.Rendering.BlendMode.One);
                    if (m.HasProperty("_DstBlendAlpha")) m.SetInt("_DstBlendAlpha", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 1);
                    m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    if (m.HasProperty("_BaseColor"))
                    {
                        Color c = m.GetColor("_BaseColor");
                        c.a *= opacity;
                        m.SetColor("_BaseColor", c);
                    }
                    else if (m.HasProperty("_Color"))
                    {
                        Color c = m.GetColor("_Color");
                        c.a *= opacity;
                        m.SetColor("_Color", c);
                    }
                }
            }
        }
        #endregion

        #region Orders
        /// <summary>Marks the unit selected or not and shows or hides its ring.</summary>
        public void SetSelected(bool selected)
        {
            IsSelected = selected;
            RingSpinner.Show(selectionRing, selected);
        }

        /// <summary>Issues a simple move-to-point order.</summary>
        public void MoveTo(Vector3 destination)
        {
            orderQueue.Clear();
            BeginMove(destination, false);
        }

        /// <summary>Issues an attack-move order (auto-aggro on the way).</summary>
        public void AttackMoveTo(Vector3 destination)
        {
            orderQueue.Clear();
            BeginMove(destination, true);
        }

        /// <summary>
        /// Issues a patrol: the unit loops between its current spot and the destination
        /// (engaging what it meets on the way - a patrol is an attack-move between
        /// points) until another order lands.
        /// </summary>
        public void PatrolTo(Vector3 destination)
        {
            orderQueue.Clear();
            BeginPatrol(destination);
        }

        /// <summary>Adds a patrol leg: joins the running loop when nothing is queued, else
        /// waits in the queue.</summary>
        public void QueuePatrol(Vector3 p)
        {
            if (!IsAlive) return;
            // With nothing queued, a new patrol point joins the running loop instead of waiting.
            if (patrolling && orderQueue.Count == 0)
            { patrolRoute.Add(p); return; }
            QueueOrder(new UnitOrder { kind = UnitOrder.Kind.Patrol, point = p });
        }

        /// <summary>True while the unit walks the patrol loop.</summary>
        public bool IsPatrolling => patrolling && IsAlive;

        /// <summary>The current patrol loop's waypoints (empty when not patrolling);
        /// <see cref="PatrolIndex"/> marks the leg being walked.</summary>
        public IReadOnlyList<Vector3> PatrolRoute => patrolRoute;

        /// <summary>The waypoint in <see cref="PatrolRoute"/> the unit is walking to.</summary>
        public int PatrolIndex => patrolIndex;

        /// <summary>The position this unit will be at once every order queued for it
        /// has been walked.</summary>
        public Vector3 LastPlannedPosition =>
            orderQueue.Count > 0 ? orderQueue[orderQueue.Count - 1].Position
            : patrolling && patrolRoute.Count > 0 ? patrolRoute[patrolRoute.Count - 1]
            : transform.position;

        void BeginPatrol(Vector3 destination)
        {
            // A patrol leg is an attack-move.
            Vector3 here = transform.position;
            BeginMove(destination, true);
            // A tower gets the move's state reset but never a patrol loop.
            if (stationary) return;   // towers don't move, so they don't patrol
            patrolRoute.Clear();
            patrolRoute.Add(here);
            patrolRoute.Add(destination);
            while (orderQueue.Count > 0 && orderQueue[0].kind == UnitOrder.Kind.Patrol)
            {
                patrolRoute.Add(orderQueue[0].point);   // queued patrol legs join the loop
                orderQueue.RemoveAt(0);
            }
            Vector3 leg0 = destination - here; leg0.y = 0f;
            // A patrol only to where the unit already stands (under 1 m) is left as a plain move.
            if (patrolRoute.Count == 2 && leg0.sqrMagnitude < 1f)
            { patrolRoute.Clear(); return; }   // patrolling to where it stands: a plain move
            patrolling = true;
            patrolIndex = 1;
        }
        #endregion

        #region Thinking

        public void MoveForJob(Vector3 destination) => BeginMove(destination, false);

        #endregion

        #region Order queue

        /// <summary>Orders waiting to run after the current job (move / attack / build); read by the HUD panel.</summary>
        public IReadOnlyList<UnitOrder> QueuedOrders => orderQueue;
        /// <summary>Where the unit is heading and why: a build job, a move order or an
        /// ordered attack. False when it has no such goal.</summary>
        public bool TryGetCurrentGoal(out Vector3 goal, out UnitOrder.Kind kind)
        {
            if (constructor != null && constructor.IsBuilding)
            { goal = constructor.Site.transform.position; kind = UnitOrder.Kind.Build; return true; }
            if (constructor != null && constructor.IsTraining)
            { goal = constructor.TrainSpot; kind = UnitOrder.Kind.Build; return true; }
            if (constructor != null && constructor.IsPlanned)
            { goal = constructor.Plan.Center; kind = UnitOrder.Kind.Build; return true; }
            if (executingMoveOrder || resumeAttackMove)
            { goal = moveDestination; kind = attackMove || resumeAttackMove ? UnitOrder.Kind.AttackMove : UnitOrder.Kind.Move; return true; }
            if (targetWasOrdered && HasTarget)
            { goal = target.transform.position; kind = UnitOrder.Kind.Attack; return true; }
            goal = default; kind = default; return false;
        }

        public void ClearQueue() => orderQueue.Clear();

        /// <summary>Removes the last queued order that matches <paramref name="match"/>.</summary>
        public bool RemoveLastQueued(Predicate<UnitOrder> match)
        {
            for (int i = orderQueue.Count - 1; i >= 0; i--)
            {
                if (match(orderQueue[i])) { orderQueue.RemoveAt(i); return true; }
            }
            return false;
        }

        /// <summary>True while a move / target / job order is in flight, so the next order waits in the queue.</summary>
        public bool BusyWithOrder => executingMoveOrder || resumeAttackMove
            || (targetWasOrdered && HasTarget) || IsWorking
            || (constructor != null && (constructor.IsBuilding || constructor.IsTraining || constructor.IsPlanned));

        public void QueueOrder(UnitOrder order)
        {
            if (!IsAlive) return;
            // Start right away only when free AND nothing is waiting ahead (that order goes first).
            if (!BusyWithOrder && orderQueue.Count == 0) { Execute(order); return; }
            orderQueue.Add(order);
        }
        public void QueueMove(Vector3 p, bool attackMove) => QueueOrder(new UnitOrder { kind = attackMove ? UnitOrder.Kind.AttackMove : UnitOrder.Kind.Move, point = p });
        public void QueueAttack(IDamageable t) => QueueOrder(new UnitOrder { kind = UnitOrder.Kind.Attack, target = t });

        void Execute(UnitOrder o)
        {
            switch (o.kind)
            {
                case UnitOrder.Kind.Move: BeginMove(o.point, false); break;
                case UnitOrder.Kind.AttackMove: BeginMove(o.point, true); break;
                case UnitOrder.Kind.Patrol: BeginPatrol(o.point); break;
                case UnitOrder.Kind.Attack: BeginAttack(o.target); break;
                case UnitOrder.Kind.Build:
                    if (constructor)
                    {
                        if (o.plan != null) constructor.BuildPlanned(o.plan, true);
                        else constructor.Build(o.site, true);
                    }
                    break;
            }
        }

        /// <summary>Pops orders until one can actually start (skipping dead targets). True if an order is now running.</summary>
        bool AdvanceQueue()
        {
            while (orderQueue.Count > 0)
            {
                var next = orderQueue[0];
                orderQueue.RemoveAt(0);
                // Orders whose target died or site vanished are skipped without running.
                if (next.StillValid)
                {
                    Execute(next);
                    // An order that finished or failed at once is passed over and the next one
                    // tried.
                    if (BusyWithOrder) return true;
                }
            }
            return false;
        }
        #endregion

        #region Combat

        void BeginMove(Vector3 destination, bool isAttackMove, bool keepPatrol = false)
        {
            // Patrol legs pass keepPatrol so arriving at each waypoint doesn't end the loop.
            if (!keepPatrol) patrolling = false;
            // A tower accepts the order (clearing targets) but never moves.
            if (stationary)   // towers do not move
            {
                OrderIssued?.Invoke();
                target = null; targetWasOrdered = false;
                executingMoveOrder = false; attackMove = false; resumeAttackMove = false;
                return;
            }
            OrderIssued?.Invoke();
            IsWorking = false;
            target = null;
            targetWasOrdered = false;
            resumeAttackMove = false;       // a new order replaces whatever we were doing

            executingMoveOrder = true;
            attackMove = isAttackMove;
            moveDestination = destination;

            SetDestination(destination);
        }

        /// <summary>Attack a specific enemy (explicit order).</summary>
        public void Attack(IDamageable enemy)
        {
            // Only live enemy targets this weapon can hit are accepted; others leave current
            // orders untouched.
            if (!Targets.Valid(enemy) || !Players.AreEnemies(enemy.Faction, faction)) return;
            if (!CanHit(enemy)) return;
            orderQueue.Clear();
            BeginAttack(enemy);
        }

        void BeginAttack(IDamageable enemy)
        {
            if (!Targets.Valid(enemy) || !Players.AreEnemies(enemy.Faction, faction)) return;
            patrolling = false;   // attacking a unit ends the patrol loop
            OrderIssued?.Invoke();
            IsWorking = false;
            target = enemy;
            targetWasOrdered = true;
            executingMoveOrder = false;
            attackMove = false;
            resumeAttackMove = false;
        }
        #endregion

        #region Unit behaviour
        void Update()
        {
            // Dead units do nothing, including healing and mana recovery.
            if (!IsAlive) return;

            if (puppet) { PuppetUpdate(); return; }

            TrackCharge();
            TickRegen();
            if (maxMana > 0f && mana < maxMana)
                mana = Mathf.Min(maxMana, mana + manaRegen * Time.deltaTime);

            // A disabled unit still heals and recovers mana but neither moves nor fights; its path
            // is paused, not cleared.
            if (Disabled)
            {
                if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
                wasDisabled = true;
                return;
            }
            if (wasDisabled)
            {
                wasDisabled = false;
                if (agent.enabled && agent.isOnNavMesh) agent.isStopped = false;
            }

            // A queued order may start once the previous job has finished.
            if (orderQueue.Count > 0 && !BusyWithOrder && AdvanceQueue()) return;

            if (executingMoveOrder)
            {
                // Arrival test: a disabled agent (stationary, puppet, dead) counts as arrived at
                // once, so the move flag can't stick; the 0.1 m slack absorbs agents that settle
                // just short of the stopping distance.
                if (!agent.enabled || (!agent.pathPending && agent.remainingDistance <= agent.stoppingDistance + 0.1f))
                {
                    executingMoveOrder = false;
                    attackMove = false;            // arrived
                    guardPoint = transform.position;
                    returningToGuard = false;
                    if (patrolling)
                    {
                        if (orderQueue.Count == 0 && patrolRoute.Count >= 2)
                        {
                            // Legs wrap round the route: with points A, B, C the index runs 1, 2,
                            // 0, 1 ..., so after the last waypoint the unit walks back to where
                            // the patrol began.
                            patrolIndex = (patrolIndex + 1) % patrolRoute.Count;
                            // keepPatrol: the loop must not clear itself on every leg.
                            BeginMove(patrolRoute[patrolIndex], true, keepPatrol: true);
                            return;
                        }
                        patrolling = false;
                    }
                    // Only reached after arrival, so a queued order takes over the moment the move
                    // finishes rather than a frame later.
                    if (orderQueue.Count > 0 && !BusyWithOrder && AdvanceQueue()) return;
                }
                else if (attackMove)
                {
                    // While attack-moving, the first enemy spotted turns the move into a fight;
                    // resumeAttackMove remembers to carry on to moveDestination afterwards.
                    IDamageable enemy = FindAutoTarget();
                    if (enemy != null)
                    {
                        target = enemy;
                        targetWasOrdered = false;
                        executingMoveOrder = false;
                        resumeAttackMove = true;
                    }
                    else
                    {
                        // An attack-move with nothing in sight just keeps walking; the combat code
                        // below is skipped this frame.
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            // Any new target (or no target) means the aimed-at-ground marker is no longer needed.
            if (groundTarget != null) DropGroundTarget();
            if (IsWorking) return;

            // --- Target validation -------------------------------------------------
            if (!HasTarget) target = null;
            var targetUnit = target as Unit;
            // A cloaked enemy is only kept when the player ordered the attack; auto-picked cloaked
            // targets are dropped.
            if (targetUnit != null && targetUnit.Cloaked && !targetWasOrdered
                && Players.AreEnemies(targetUnit.faction, faction))
                target = null;

            // A unit the side can no longer see: an ordered attack walks to where it was,
            // any other target is dropped.
            if (target is Unit && !FactionSees(target))
            {
                // A stationary unit can't walk after a target it lost sight of, so it just drops
                // it.
                if (targetWasOrdered && !stationary)
                { BeginMove(target.transform.position, true); return; }
                target = null;
            }
            if (target != null && !CanHit(target)) { target = null; targetWasOrdered = false; }   // the weapon can't hit this one
            // The 1.5 factor is slack so an auto target isn't dropped the moment it steps out of
            // range: with sight 9 and reach 1.5 the unit lets go past 13.5 m.
            if (target != null && !targetWasOrdered
                && DistanceTo(target) > Mathf.Max(sightRange, Range) * 1.5f) target = null;   // they wandered off

            // Defensive boundary: a guard does not chase past its leash.
            if (target != null && !targetWasOrdered && DefendingSpot && !InLeash(target.transform.position, target.TargetRadius)) target = null;
            if (target != null && !targetWasOrdered && stance == UnitStance.Passive && !resumeAttackMove) target = null;

            if (target == null)
            {
                // When an ordered target is gone, the spot the order ended at becomes the
                // Defensive guard point, so the unit doesn't walk back to the old one.
                if (targetWasOrdered) guardPoint = transform.position;   // the order spot is the new watch point
                targetWasOrdered = false;
                target = FindAutoTarget();
                if (target == null)
                {
                    // keepPatrol keeps a patrol loop alive when the unit goes back to its leg
                    // after a fight.
                    if (resumeAttackMove) { BeginMove(moveDestination, true, keepPatrol: true); }   // carry on after a scrap
                    else ReturnToGuard();                                // back to the spot once the enemy is gone
                    return;
                }
                returningToGuard = false;
            }

            // Distances are to the target's surface, so a big building counts as reached at its
            // edge.
            float dist = DistanceTo(target);
            // Adding this unit's own body radius makes a horse reach further than a man with the
            // same weapon.
            float reach = Range + bodyRadius;
            if (stationary)   // towers: fire in place, never an approach order
            {
                // A tower that can't reach (too far, or inside its minimum range) gives the target
                // up so the search picks another next frame.
                if (dist > reach || (minAttackRange > 0f && dist < minAttackRange))
                { target = null; targetWasOrdered = false; return; }
            }
            // Too close for the minimum range: back off.
            if (minAttackRange > 0f && dist < minAttackRange)
            {
                // Retreat direction points away from the target; when both stand on the same spot
                // the unit backs off the way it faces.
                Vector3 away = transform.position - target.transform.position; away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = -transform.forward;
                // Backs off to minimum range plus the target's radius plus 1.5 m, e.g. min 6,
                // radius 0.35: 7.85 m from the target's centre.
                Vector3 retreat = target.transform.position + away.normalized * (minAttackRange + target.TargetRadius + 1.5f);
                // Re-paths only when the retreat point moved more than 1 m, so the agent isn't
                // reset every frame.
                if ((lastChaseDestination - retreat).sqrMagnitude > 1f)
                { lastChaseDestination = retreat; SetDestination(retreat); }
                return;
            }
            // A strafer finishes its run before turning in on the target again.
            if (strafes && dist > reach && !float.IsInfinity(strafeGoal.x))
            {
                Vector3 g = strafeGoal - transform.position; g.y = 0f;
                // While the run point is still over 2.5 m away and the target is within reach + 10
                // m, the flyer finishes its pass rather than turning in.
                if (g.magnitude > 2.5f && dist < reach + 10f) return;
                strafeGoal = Vector3.positiveInfinity;
            }

            if (dist > reach)
            {
                // Chase the nearest point of the enemy's surface, and only re-path when
                // the target has moved far enough.
                Vector3 chasePoint = ApproachPoint(target);
                // 0.25 is a squared distance: re-path only when the chase point moved more than
                // 0.5 m.
                if ((lastChaseDestination - chasePoint).sqrMagnitude > 0.25f)
                {
                    lastChaseDestination = chasePoint;
                    SetDestination(chasePoint);
                }
            }
            else
            {
                if (strafes && !AttacksWithSkills) { StrafeRun(dist, reach); return; }
                // The path is cleared in reach so the unit stops and fights instead of walking
                // through the target.
                if (agent.enabled && agent.isOnNavMesh && agent.hasPath) agent.ResetPath();
                // Resetting the last chase point forces a fresh path as soon as the target steps
                // out of reach again.
                lastChaseDestination = Vector3.positiveInfinity;

                // Face the target BEFORE checking whether it's time to attack.
                if (turret) turret.Aim(target.AimPoint);
                else if (!stationary) FaceTowards(target.transform.position);

                // A turret fires once it is on target, or once it has waited long enough
                // for a slow turn.
                if (turret && !turret.OnTarget) aimWait += Time.deltaTime;
                else aimWait = 0f;
                // A slow turret fires after waiting 200 / turnSpeed seconds, at least 1.5:
                // turnSpeed 50 waits 4 s, 200 or more waits 1.5 s.
                bool aimed = turret == null || turret.OnTarget
                    || aimWait > Mathf.Max(1.5f, 200f / Mathf.Max(1f, turret.turnSpeed));
                if (aimed && Time.time >= nextAttackTime && AttacksWithSkills)
                {
                    // A skill attack waits its cast time plus a brief pause.
                    var skill = SkillSet.AttackSkill;
                    // TryAttack may decline (mana, cooldown, cast running); nextAttackTime then
                    // stays due so the unit retries next frame.
                    if (SkillSet.TryAttack(target))
                    {
                        // The next skill attack waits for the cast to finish plus 0.2 s, e.g. a 1
                        // s cast allows one cast every 1.2 s.
                        nextAttackTime = Time.time + (skill != null ? skill.castTime : 0f) + 0.2f;   // brief pause between casts
                        lastCombatTime = Time.time;
                        Attacked?.Invoke();
                    }
                    else if (activeAttack > 0 && !attacks[0].IsSkill
                             && AttacksWithSkills
                             && WeaponReaches(target)
                             && !SkillSet.Busy)
                    { // the skill could not fire: fall back to a normal attack this same pass
                        // Reload is divided by attack speed, floored at 0.05 so a zero or tiny
                        // multiplier can't make the wait endless.
                        nextAttackTime = Time.time + attackCooldown / Mathf.Max(0.05f, attackSpeedMul);
                        lastCombatTime = Time.time;
                        PerformAttack();
                    }
                }
                else if (aimed && Time.time >= nextAttackTime)
                {
                    // Several shooters take turns, so together they fire that many times as often.
                    nextAttackTime = Time.time + attackCooldown / Mathf.Max(0.05f, attackSpeedMul) / Shooters;
                    lastCombatTime = Time.time;
                    PerformAttack();
                }
            }
        }

        /// <summary>A strafing flyer's fight in reach: it runs past the target to a point on
        /// the far side (a little off-axis at random) and fires while facing the target and
        /// within <paramref name="reach"/>.</summary>
        void StrafeRun(float dist, float reach)
        {
            Vector3 to = target.transform.position;
            Vector3 toDir = to - transform.position; toDir.y = 0f;
            // Pick the next run point once the last one is reached.
            bool newRun = float.IsInfinity(strafeGoal.x);
            if (!newRun)
            { Vector3 g = strafeGoal - transform.position; g.y = 0f;
              // A new run starts once the flyer is within 2.5 m of the run point or its agent is
              // about to stop.
              newRun = g.magnitude < 2.5f || (agent.enabled && !agent.pathPending && agent.remainingDistance < 1.5f); }
            if (newRun)
            {
                Vector3 inward = toDir.sqrMagnitude > 0.01f ? toDir.normalized : transform.forward;
                // Sideways offset of up to 35% of the inward direction, so repeated passes don't
                // follow the same line.
                Vector3 tilt = Vector3.Cross(Vector3.up, inward) * Random.Range(-0.35f, 0.35f);
                // The run point lies past the target by 0.6 × reach + 6 m + the target's radius,
                // e.g. reach 10, radius 0.5: 12.5 m beyond its centre.
                strafeGoal = to + (inward + tilt).normalized * (reach * 0.6f + 6f + target.TargetRadius);
                lastChaseDestination = strafeGoal;
                SetDestination(strafeGoal);
            }
            // Shoot only while roughly facing the target and within reach.
            Vector3 fwd = transform.forward; fwd.y = 0f;
            // Fires within 110 degrees of facing, so the flyer can still shoot as it passes
            // alongside the target.
            if ((toDir.sqrMagnitude < 0.01f || Vector3.Angle(fwd, toDir) < 110f)
                && dist <= reach && Time.time >= nextAttackTime)
            {
                nextAttackTime = Time.time + attackCooldown / Mathf.Max(0.05f, attackSpeedMul) / Shooters;
                lastCombatTime = Time.time;
                PerformAttack();
            }
        }

        /// <summary>
        /// Flat distance from this unit's centre to the target's surface (centre distance
        /// minus the target's radius), floored at zero.
        /// </summary>
        float DistanceTo(IDamageable t)
        {
            Vector3 d = t.transform.position - transform.position; d.y = 0f;
            // Floored at zero, so a unit standing inside a big target's radius counts as touching
            // it.
            return Mathf.Max(0f, d.magnitude - t.TargetRadius);
        }

        /// <summary>
        /// Where to send the body to fight <paramref name="t"/>: a small target's centre, or
        /// a point just outside a big target's surface on this unit's side.
        /// </summary>
        Vector3 ApproachPoint(IDamageable t)
        {
            Vector3 tc = t.transform.position;
            // Targets under 0.5 m radius are chased to their centre; the agent's stopping distance
            // keeps the unit off them.
            if (t.TargetRadius < 0.5f) return tc;
            Vector3 from = transform.position - tc; from.y = 0f;
            if (from.sqrMagnitude < 0.01f) from = Vector3.back;
            // Larger targets are approached to a point just outside their edge on this unit's
            // side: radius 3, range 1.5 gives 3 + 1.2 × 0.8 = 3.96 m from the centre.
            return tc + from.normalized * (t.TargetRadius + Mathf.Min(Range, 1.2f) * 0.8f);
        }

        /// <summary>
        /// Fires one swing / shot at the current target, after paying the weapon's mana.
        /// A special weapon that can't be paid for switches back to attack 1.
        /// </summary>
        void PerformAttack()
        {
            // Mana is paid per shot; a shot that can't be paid for is not fired, and a special
            // weapon falls back to attack 1.
            if (Weapon != null && Weapon.manaCost > 0f && !PayForShot(Weapon))
            {
                if (activeAttack > 0 && attacks[activeAttack].IsWeapon)
                { SelectAttack(0, out _, auto: true); }
                return;
            }
            // The host tells guests about the blow before it is struck, so their puppets swing in
            // step.
            NetSync.Attacked(this, target);
            Swing();
        }

        void Swing()
        {
            // The shooter index moves on before the shot, so ShooterTip names the part firing this
            // one.
            if (Shooters > 1) ShotIndex = (ShotIndex + 1) % Shooters;   // next shooter takes the next shot
            // The weapon's move for this blow (null without a weapon); its sounds play at their 'at' seconds.
            CurrentMove = Weapon != null ? Weapon.PickMove() : null;
            Attacked?.Invoke();
            var move = CurrentMove;
            // A move's own release time (0 or more) wins; otherwise the unit's ranged or melee
            // delay is used.
            float moveRelease = move != null && move.release >= 0f ? move.release
                : IsRanged ? rangedReleaseDelay : meleeHitDelay;
            if (move != null)
            {
                foreach (var snd in move.sounds)
                {
                    // A sound with a negative 'at' plays on release.
                    float at = snd.at < 0f ? moveRelease : snd.at;
                    if (at <= 0.01f) UnitVoice.PlayAt(snd.file, "", transform.position);
                    else StartCoroutine(MoveSound(snd.file, at));
                }
            }
            else if (IsRanged && rangedReleaseDelay > 0f) StartCoroutine(DelayedAttackSound(rangedReleaseDelay));
            else PlayAttackSound();
            // The weapon's cast look at the launch point.
            if (Weapon != null && Weapon.looks != null && Weapon.looks.cast.IsSet)
                SkillLooks.On(Weapon.looks.cast, Weapon.tint, transform,
                    Vector3.up * launchHeight + transform.forward * 0.4f,
                    Mathf.Min(attackCooldown, 1.5f), 1f);
            if (IsRanged)
            {
                if (moveRelease > 0f) StartCoroutine(DelayedShot(target, moveRelease));
                else Fire(target);
                return;
            }
            // Melee: deal damage after a short delay so the swing visually lands.
            int dmg = attackDamage;
            bool charged = chargeReady && chargeBonusDamage > 0;
            // A charge is spent on this one blow, even if the delayed hit never lands.
            if (charged) { dmg += chargeBonusDamage; chargeReady = false; chargeRun = 0f; }
            if (moveRelease > 0f) StartCoroutine(DelayedMeleeHit(target, dmg, charged, moveRelease));
            else Hit(target, dmg, charged);
        }

        /// <summary>Launches this unit's shot: through its weapon when it has one, else a
        /// boulder (splash) or a projectile.</summary>
        void Fire(IDamageable victim)
        {
            if (Weapon != null)
            {
                Skills.Weapons.Fire(this, Weapon, victim, attackDamage);
                return;
            }
            if (splashRadius > 0f) Boulder.Launch(this, victim, attackDamage);
            else Projectile.Launch(this, victim, attackDamage);
        }
        #endregion

        #region Damage

        /// <summary>Deals a melee blow to the victim.</summary>
        void Hit(IDamageable victim, int damage, bool charged)
        {
            if (Weapon != null) damage = Weapon.DamageTo(victim, damage);
            victim.TakeDamage(damage, this);
            if (Weapon != null)
                Skills.Weapons.OnHit(this, faction, Weapon, victim, victim.AimPoint, true);
            ReportHit(victim);
            if (charged) ChargeLanded?.Invoke(this, victim, damage);
        }

        void PlayAttackSound()
        {
            // A weapon's own fire sound replaces the unit-level sound pair.
            if (Weapon != null && !string.IsNullOrEmpty(Weapon.fireSound))
            { UnitVoice.PlayAt(Weapon.fireSound, "", transform.position); return; }
            UnitVoice.PlayAt(attackSound1, attackSound2, transform.position);
        }

        System.Collections.IEnumerator DelayedAttackSound(float delay)
        {
            yield return new WaitForSeconds(delay);   // bow draw before the release
            if (IsAlive) PlayAttackSound();
        }

        System.Collections.IEnumerator MoveSound(string file, float at)
        {
            yield return new WaitForSeconds(at);
            if (IsAlive) UnitVoice.PlayAt(file, "", transform.position);
        }

        /// <summary>The weapon move the unit is swinging / firing right now (weapons
        /// only).</summary>
        public AttackMove CurrentMove { get; private set; }

        System.Collections.IEnumerator DelayedShot(IDamageable victim, float delay)
        {
            yield return new WaitForSeconds(delay);   // bow draw before the release
            // The shot is cancelled if the shooter or victim died during the draw.
            if (Targets.Valid(victim) && IsAlive) Fire(victim);
        }

        System.Collections.IEnumerator DelayedMeleeHit(IDamageable victim, int damage, bool charged, float delay)
        {
            yield return new WaitForSeconds(delay);   // swing before the hit lands
            // The blow only lands if the victim is still within reach plus 1.5 m, so a target that
            // ran off during the swing is missed.
            if (Targets.Valid(victim) && IsAlive && DistanceTo(victim) <= attackRange + 1.5f)
                Hit(victim, damage, charged);
        }

        /// <summary>
        /// Applies damage to this unit. Triggers auto-aggroing on the attacker if the unit
        /// is idle, and handles death when HP hits zero.
        /// </summary>
        public void TakeDamage(int amount, Unit attacker = null)
        {
            // Dead units ignore further damage, so the kill is credited and Die runs only once.
            if (!IsAlive) return;
            // Online guests don't simulate: the host mirrors the resulting state back.
            if (puppet || Networking.Net.Puppet) { lastDamagedTime = Time.time; AnyDamaged?.Invoke(this, attacker); return; }

            // damageTakenMul scales every blow taken.
            if (damageTakenMul != 1f && amount > 0)
                amount = Mathf.Max(1, Mathf.RoundToInt(amount * damageTakenMul));
            // Scaling happens after damageTakenMul and weighs both sides' veteran levels (0
            // without an attacker).
            amount = TakVeterancy.Scale(amount,
                attacker != null ? attacker.VeteranLevel : 0, VeteranLevel);
            health = Mathf.Max(0, health - amount);
            lastCombatTime = Time.time;
            lastDamagedTime = Time.time;
            regenTimer = 0f;
            AnyDamaged?.Invoke(this, attacker);

            // Fire back (auto-aggro) when currently idle and attacked - unless passive:
            // a Passive unit never fights on its own (only when ordered).
            if (attacker != null && attacker.IsAlive && !HasTarget && !executingMoveOrder && !IsWorking && stance != UnitStance.Passive)
            {
                // A Defensive unit only fires back at attackers within its leash.
                if (!DefendingSpot || InLeash(attacker.transform.position, attacker.bodyRadius)) target = attacker;
            }

            if (health == 0)
            {
                // Credit the killer with a kill when it is an enemy.
                if (attacker != null && attacker != this && attacker.IsAlive
                    && Players.AreEnemies(attacker.faction, faction))
                { attacker.AddKill(); attacker.AddExperience(experiencePoints); }
                lastKiller = attacker;
                AnyKilled?.Invoke(this, attacker);
                Die();
            }
        }

        /// <summary>
        /// Out-of-combat healing: regenPerSecond of max HP per quiet second, in
        /// whole-second steps.
        /// </summary>
        void TickRegen()
        {
            // Towers heal unless under attack; mobile units only while out of combat.
            bool busy = stationary ? UnderAttack : InCombat;
            // Timer resets while full, not healing, or in a fight, so healing always starts a full
            // second after the unit goes quiet.
            if (health >= maxHealth || regenPerSecond <= 0f || busy)
            {
                regenTimer = 0f;
                return;
            }
            regenTimer += Time.deltaTime;
            while (regenTimer >= 1f)
            {
                regenTimer -= 1f;
                // Fractional healing is carried over: maxHealth 150 at 1% gives 1.5 a second,
                // healing 1 then 2 alternately.
                regenCarry += maxHealth * regenPerSecond;
                int heal = Mathf.FloorToInt(regenCarry);
                regenCarry -= heal;
                health = Mathf.Min(maxHealth, health + heal);
            }
        }

        void Die()
        {
            // The host announces the death first, so guests drop their puppet too.
            NetSync.Died(this, lastKiller);
            orderQueue.Clear();
            if (groundTarget != null) { Destroy(groundTarget.gameObject); groundTarget = null; }
            SetSelected(false);

            Died?.Invoke();
            UnitVoice.PlayAt(deathSound1, deathSound2, transform.position);

            // A mobile unit set to vanish, without corpse time or without an Animator
            // glows out instead of leaving a body.
            bool vanish = !stationary && (deathVanish || corpseTime <= 0f || GetComponentInChildren<Animator>() == null);
            if (vanish || corpseTime > 0f)
            {
                // Freeze movement and stop the body from being targeted or blocking others.
                if (agent && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
                if (agent) agent.enabled = false;
                var col = GetComponent<Collider>();
                if (col) col.enabled = false;
                // Disabling the script stops Update on the corpse while it lingers.
                enabled = false;
            }

            // A flyer falls to the ground first.
            var flyer = GetComponent<FlyerMotion>();
            // A flyer's fall time delays the vanish or body removal so it lands first.
            float fallTime = flyer ? flyer.Fall() : 0f;

            if (vanish)
            {
                DeathGlow.Vanish(this, fallTime);   // glow out, leave nothing
                return;
            }
            if (corpseTime > 0f)
            {
                // Stationary: crumble downward into rubble.
                if (stationary) StartCoroutine(Crumble());
                // The body stays for the longer of the corpse time and the fall.
                float wait = Mathf.Max(corpseTime, fallTime);   // let the body fall before it settles
                if (remainsTime > 0f) { Remains.ForUnit(this, wait, remainsTime); return; }
                Destroy(gameObject, wait);
            }
            else Destroy(gameObject);
        }

        /// <summary>Collapse an unmoving body (tower / static unit): slide DOWN through the ground
        /// while leaning over, so a tower visibly crashes into rubble. The NavMeshObstacle is
        /// switched off early so units can walk over it. Only the "Model" child moves.</summary>
        System.Collections.IEnumerator Crumble()
        {
            var obst = GetComponent<NavMeshObstacle>();
            var model = transform.Find("Model");
            // Waits 40% of corpse time, at most 1.2 s, before collapsing; e.g. corpse 2 s: waits
            // 0.8 s and falls over 1.1 s.
            float wait = Mathf.Min(1.2f, corpseTime * 0.4f);          // watch the death animation start first
            float duration = Mathf.Max(0.5f, corpseTime - wait - 0.1f);
            yield return new WaitForSeconds(wait);
            // The obstacle is switched off even when there is no Model child, so the ground is
            // freed either way.
            if (obst) obst.enabled = false;                           // units may path over the rubble
            if (model == null) yield break;

            var col = GetComponent<CapsuleCollider>();
            float height = col ? col.height : 3f;                      // how far the stack collapses
            Vector3 startPos = model.localPosition;
            Quaternion startRot = model.localRotation;
            Vector3 tiltAxis = Random.onUnitSphere; tiltAxis.y = 0f;   // a slight lean over as it goes
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                float u = t / duration;                                 // 0..1, accelerating into the ground
                // Quadratic sink: a 3 m tower has dropped 0.75 m halfway and the full 3 m at the
                // end.
                model.localPosition = startPos + Vector3.down * (height * u * u)
                                    + Random.insideUnitSphere * 0.05f * (1f - u);   // a shudder as it falls
                model.localRotation = Quaternion.AngleAxis(12f * u, tiltAxis) * startRot;
                yield return null;
            }
        }

        /// <summary>(Re)targets the NavMeshAgent at a world point.</summary>
        void SetDestination(Vector3 destination)
        {
            if (!agent.enabled || !agent.isOnNavMesh) return;
            // Snap the point onto the mesh of the body's movement class (a wider search for
            // non-default agent types); a boat without such a point looks for nearby water.
            bool nonGround = agent.agentTypeID != 0;
            if (MoveClass.Sample(agent.agentTypeID, destination, nonGround ? 40f : 3f, out Vector3 rehomed))
                destination = rehomed;
            else if (MoveClass.Of(this) == MoveKind.Water && MoveClass.WaterNear(destination, 150f, out Vector3 sea))
                destination = sea;
            // Clears a stop left from the unit being disabled, so the new path is followed.
            agent.isStopped = false;
            agent.SetDestination(destination);
        }

        /// <summary>Turns the body towards a world point at up to 720 degrees per second.</summary>
        void FaceTowards(Vector3 point)
        {
            Vector3 flat = point - transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.0001f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(flat), 720f * Time.deltaTime);
        }

        /// <summary>
        /// Finds the closest enemy within sight range. Used both for attack-move orders
        /// and for auto-aggroing when the unit is otherwise idle.
        /// </summary>
        IDamageable FindAutoTarget()
        {
            if (!autoEngage) return null;
            // A Passive unit still picks targets while attack-moving.
            if (stance == UnitStance.Passive && !attackMove && !resumeAttackMove) return null;   // stand down
            // Towers look within their own reach; with autoFireOnSpotted they also fire at
            // enemies the side can see beyond their sight range.
            if (stationary)
            {
                float spotRange = attackRange + bodyRadius;
                // A tower only fights within reach: the search uses the smaller of sight and
                // reach.
                var near = FindNearestEnemy(Mathf.Min(sightRange, spotRange));
                // The wider, side-vision search runs only when reach is beyond sight and nothing
                // was found nearby.
                if (!autoFireOnSpotted || near != null || spotRange <= sightRange) return near;
                return FindNearestEnemy(spotRange, requireFactionVision: true);
            }
            var nearest = FindNearestEnemy(sightRange);
            // Ranged units only reach past their own sight with spotters when attack range exceeds
            // sight range.
            if (nearest != null || !autoFireOnSpotted || !IsRanged
                || attackRange <= sightRange) return nearest;
            // Ranged units with autoFireOnSpotted also fire at enemies the side can see
            // within their attack range.
            return FindNearestEnemy(attackRange, requireFactionVision: true);
        }

        /// <summary>True when this unit's side can see <paramref name="t"/> (or it is within
        /// this unit's own sight range).</summary>
        bool FactionSees(IDamageable t)
        {
            var fog = FogOfWar.Instance;
            return fog == null || fog.IsVisible(faction, t.transform.position) || DistanceTo(t) <= sightRange;
        }

        /// <summary>Radius-limited enemy search used by both targeting paths: the nearest
        /// enemy unit, else the nearest enemy building.</summary>
        IDamageable FindNearestEnemy(float range, bool requireFactionVision = false)
        {
            // Units first, buildings after.
            Unit bestUnit = null;
            // Units are compared by squared centre distance, buildings below by surface distance.
            float bestSqr = range * range;
            foreach (var u in Unit.All)
            {
                if (u == this || !Players.AreEnemies(u.faction, faction) || !u.IsAlive || u.Cloaked) continue;
                if (requireFactionVision && !FactionSees(u)) continue;
                if (!CanHit(u)) continue;
                // Defensive: only look at things inside the leash.
                if (DefendingSpot && !InLeash(u.transform.position, u.bodyRadius)) continue;
                float sq = (u.transform.position - transform.position).sqrMagnitude;
                // Enemies inside the minimum range are skipped, so artillery never picks a target
                // it would have to back away from.
                if (minAttackRange > 0f && sq < minAttackRange * minAttackRange) continue;   // never inside own minimum range
                if (sq >= bestSqr) continue;
                bestSqr = sq; bestUnit = u;
            }
            // Any enemy unit in range wins over any building, however much closer the building is.
            if (bestUnit != null) return bestUnit;

            Building bestBuilding = null;
            float bestDist = range;
            foreach (var b in Building.AllBuildings)
            {
                if (!Players.AreEnemies(b.faction, faction) || !b.IsAlive) continue;
                if (requireFactionVision && !FactionSees(b)) continue;
                if (!CanHit(b)) continue;
                // Same leash rule, measured with the building's footprint radius.
                if (DefendingSpot && !InLeash(b.transform.position, b.footprintRadius)) continue;
                float dist = DistanceTo(b);
                if (minAttackRange > 0f && dist < minAttackRange) continue;
                if (dist >= bestDist) continue;
                bestDist = dist; bestBuilding = b;
            }
            return bestBuilding;
        }
        #endregion
    }
}
