/*
 * Holds the serialized data for weapons and their attack moves, plus a static router that turns
 * attacks and hits into launches, looks and effects. WeaponDef carries the editable stats and
 * derives display values, speed, damage scaling and the projectile look from them. It also caches
 * a passive SkillDef (HitSkill) that mirrors its effects, looks and sound, so hit handling can
 * reuse the skill machinery; Invalidate clears that cache after edits. Weapons.Fire sends ranged
 * attacks to Boulder or Projectile by weapon type, and Weapons.OnHit plays the impact flash and
 * sound, applies effects and counts landed hits in a shared static counter.
 */
using System.Collections.Generic;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.Skills
{
    [System.Serializable]
    public class AttackSound
    {
        /// <summary>
        /// A negative value ties the sound to the release moment rather than to a fixed delay.
        /// </summary>
        [Tooltip("Seconds after the attack begins; below 0 = as the shot leaves / the blow lands.")]
        public float at;
        public string file = "";
    }

    [System.Serializable]
    public class AttackMove
    {
        public string clip = "";
        /// <summary>
        /// Only relative size matters: PickMove sums all weights and treats a negative weight as
        /// zero.
        /// </summary>
        public float weight = 1f;
        /// <summary>Seconds after the attack begins the shot leaves / the blow lands; below 0 = the unit's delays.</summary>
        public float release = -1f;
        /// <summary>Sounds played during this move.</summary>
        public List<AttackSound> sounds = new List<AttackSound>();
    }

    /// <summary>
    ///     A weapon: what a unit shoots with - damage, range, projectile, splash, looks and sounds.
    /// </summary>
    [System.Serializable]
    public class WeaponDef
    {
        /// <summary>
        /// Also used to build the cached hit skill's id ("weapon:" + id) and as the display name
        /// when name is empty.
        /// </summary>
        public string id;
        public string name;
        public string description;

        public WeaponType type;
        public int damage = 10;
        [Tooltip("Reach in metres (melee: about 1.2 - 2).")] public float range = 1.5f;
        [Tooltip("Enemies closer than this can't be hit (artillery backs away to fire).")] public float minRange;
        [Tooltip("Seconds between attacks.")] public float reload = 1f;
        [Tooltip("Mana paid for every shot / blow (0 = free) - a weapon used as a spell. No mana, no shot.")] public float manaCost;
        [Tooltip("Paid from the kingdom's mana pool instead of the unit's personal mana.")] public bool manaFromPool;
        [Tooltip("Arrows and bolts: chance (0-1) to hit a unit (buildings are always hit).")] [Range(0f, 1f)] public float accuracy = 0.8f;
        [Tooltip("Boulders and cannonballs: hurts every enemy within this radius where it lands (full at the centre, half at the edge).")] public float splash;
        [Tooltip("Boulders and cannonballs: land up to this far from the aimed point.")] public float scatter = 0.8f;
        [Tooltip("Projectile speed in m/s (0 = the type's normal speed).")] public float speed;

        public bool hitsGround = true, hitsAir = true, hitsBuildings = true;
        /// <summary>
        /// Read by DamageTo; ground units always take 100%, and any target that is not a Unit uses
        /// vsBuildingsPct.
        /// </summary>
        [Tooltip("Damage against flying units and against buildings, in % of the damage (anti-air arrows: more against air).")] public float vsAirPct = 100f, vsBuildingsPct = 100f;

        [Tooltip("Applied to everything it hits (boulders: everyone in the splash), after the damage.")]
        public List<SkillEffect> effects = new List<SkillEffect>();
        [Tooltip("Skills (Skills Editor ids) the weapon gives its unit: passive skills ride on its hits, auras pulse around the unit, active skills get a button.")]
        public List<string> skills = new List<string>();

        [Tooltip("Trail behind the projectile (a fiery boulder, an icy arrow) and the flash where it hits.")] public VfxPreset vfx;
        public Color tint = Color.white;
        public float size = 1f;
        [Tooltip("Played where it hits.")] public SkillSound sound;
        public string soundFile = "";
        [Tooltip("Played as it is fired / swung (a UnitSounds file, e.g. tak_lightstn.wav) instead of the unit's attack sounds - TA:K scripts play a sound per weapon.")]
        public string fireSound = "";
        [Tooltip("How hit units look while its longest timed effect lasts.")] public SkillLook look;
        [Tooltip("Custom looks (prefabs, models, sprite sheets): Cast = as it is fired / swung, Projectile = the shot, Impact = where it hits, Lasting = on hit units while effects last.")]
        public LookSet looks = new LookSet();
        [Tooltip("Shots leave from a part of the unit's model (the sword tip, a staff, the bow, a dragon's mouth) instead of in front of it.")] public bool fromTip;
        [Tooltip("The model part shots leave from (blank = the unit's weapon tip).")] public string tip = "";
        [Tooltip("An instant beam from the weapon to the target (lightning, a fire stream) instead of a flying shot.")] public bool beam;
        [Tooltip("Seconds the beam is drawn.")] public float beamTime = 0.4f;
        [Tooltip("A storm (TA:K hailstorm weapons): for this many seconds its projectile art rains down over the splash area; each drop hits whoever it lands on. 0 = one blast.")] public float rainTime;
        [Tooltip("Storm drops per second.")] public float rainRate = 8f;

        [Tooltip("TA:K veteranmodel: from this veteran level on, the unit fires this projectile model instead (a file in Assets/Resources/SkillLooks, e.g. a gold spear). 0 = never.")]
        public int veteranLevel;
        public string veteranProjectile = "";
        /// <summary>
        /// Built on the first promoted shot and reused afterwards; it is not serialized, so it is
        /// rebuilt after loading.
        /// </summary>
        [System.NonSerialized] LookDef vetLook;
        /// <summary>The projectile the unit fires right now (its veteran look when promoted).</summary>
        public LookDef ProjectileFor(Unit shooter)
        {
            var @base = looks != null ? looks.projectile : null;
            // The base look is returned when no veteran model is set, when there is no shooter, or
            // when the shooter is below veteranLevel.
            if (veteranLevel <= 0 || string.IsNullOrEmpty(veteranProjectile) || shooter == null || shooter.VeteranLevel < veteranLevel) return @base;
            if (vetLook == null)
            {
                // The JSON round trip makes a separate copy of the base look, so changing its file
                // below leaves the base projectile untouched; without a base look, a plain
                // untinted look is used.
                vetLook = @base != null ? JsonUtility.FromJson<LookDef>(JsonUtility.ToJson(@base)) : new LookDef { useTint = false, blend = LookBlend.Normal };
                vetLook.file = veteranProjectile;
            }
            return vetLook;
        }

        [Tooltip("TA:K attack animations: one is picked (by weight) for each attack, with its own sounds and release time. Empty = the unit's attack sounds and delays.")]
        public List<AttackMove> moves = new List<AttackMove>();
        /// <summary>One swing picked by weight (null = the std. one: the unit's attack animation and sounds).</summary>
        public AttackMove PickMove()
        {
            // No moves returns null, which callers treat as the unit's own attack animation and
            // sounds.
            if (moves == null || moves.Count == 0) return null;
            if (moves.Count == 1) return moves[0];
            // Example: weights 1 and 3 give a total of 4; a roll of 2.5 becomes 1.5 after the
            // first move and -1.5 after the second, so the second move is picked.
            float total = 0f; foreach (var m in moves) total += Mathf.Max(0f, m.weight);
            float roll = Random.value * total;
            // If every weight is zero, the roll is 0 and the first move is returned.
            foreach (var m in moves) { roll -= Mathf.Max(0f, m.weight); if (roll <= 0f) return m; }
            // Reached only if float rounding leaves the roll slightly above zero after the last
            // subtraction.
            return moves[moves.Count - 1];
        }

        [Tooltip("Spell rings (TA:K radius art): rings of sprites spreading out to the splash radius where it goes off.")] public RingLook rings = new RingLook();

        public string DisplayName => string.IsNullOrEmpty(name) ? id : name;
        public bool IsMelee => type == WeaponType.Melee;
        public bool IsArtillery => type == WeaponType.Boulder || type == WeaponType.Cannonball;
        /// <summary>
        /// Any speed of 0.1 or less counts as unset and falls back to the type's speed: Bolt 32,
        /// Seeking 14, Boulder 15, all other types 22 m/s.
        /// </summary>
        public float Speed => speed > 0.1f ? speed : type == WeaponType.Bolt ? 32f : type == WeaponType.Seeking ? 14f : type == WeaponType.Boulder ? 15f : 22f;

        /// <summary>
        /// OnHit does nothing for a weapon that has no effects, impact or lasting look, vfx or
        /// sound.
        /// </summary>
        public bool HasHitEffects => effects.Count > 0 || vfx != VfxPreset.None || sound != SkillSound.None || !string.IsNullOrEmpty(soundFile) || (looks != null && (looks.impact.IsSet || looks.lasting.IsSet));

        /// <summary>The weapon as one enemy-hitting passive skill with the same effects, look,
        /// look sets and sound, so the skill machinery plays its looks and sounds (cached).</summary>
        [System.NonSerialized] SkillDef hitSkill;
        /// <summary>
        /// Built once and then reused, so later field changes are not seen until Invalidate runs;
        /// the effects list is the same list object, not a copy.
        /// </summary>
        public SkillDef HitSkill => hitSkill ??= new SkillDef
        {
            id = "weapon:" + id, name = DisplayName, kind = SkillKind.Passive,
            hits = SkillHits.Enemies, hitBuildings = true, effects = effects,
            look = look, vfx = vfx, tint = tint, size = size, sound = sound,
            soundFile = soundFile, looks = looks ?? new LookSet(),
        };
        /// <summary>editors call this after changing the weapon's fields</summary>
        public void Invalidate() => hitSkill = null;

        /// <summary>
        /// Any target that is not a Unit is treated as a building here.
        /// </summary>
        public bool CanHit(IDamageable t)
        {
            if (t is Unit u) return u.flying ? hitsAir : hitsGround;
            return hitsBuildings;
        }

        /// <summary>Damage this weapon deals to a target (see vsAirPct / vsBuildingsPct).</summary>
        public int DamageTo(IDamageable t, int baseDamage)
        {
            // Example: 10 damage with vsAirPct 150 against a flier gives 15; with 4% the 0.4
            // rounds to 0, but positive damage is never reduced below 1.
            float pct = t is Unit u ? (u.flying ? vsAirPct : 100f) : vsBuildingsPct;
            // At exactly 100% the base damage passes through unchanged, with no rounding.
            if (Mathf.Approximately(pct, 100f)) return baseDamage;
            if (baseDamage > 0) return Mathf.Max(1, Mathf.RoundToInt(baseDamage * pct / 100f));
            // Zero or negative base damage always yields 0.
            return 0;
        }

        public string Summary
        {
            get
            {
                // Produces, for example, "Boulder · 10 dmg · 1.5 m · 1 s"; splash is listed only
                // for artillery with a positive radius.
                var parts = new System.Collections.Generic.List<string> { type.ToString(), $"{damage} dmg", $"{range:0.#} m", $"{reload:0.#} s" };
                if (IsArtillery && splash > 0f) parts.Add($"splash {splash:0.#} m");
                foreach (var e in effects) parts.Add(e.type.ToString());
                return string.Join(" · ", parts);
            }
        }
    }

    /// <summary>
    ///     Weapon catalog access, attack routing and hit handling.
    /// </summary>
    public static class Weapons
    {
        /// <summary>Total hits landed (diagnostics).</summary>
        public static int Hits;

        /// <summary>The weapon with this id (from the skill catalog).</summary>
        public static WeaponDef Get(string id) { return SkillCatalog.GetWeapon(id); }

        /// <summary>One attack: routed by the weapon's shot type (melee fires nothing).</summary>
        public static void Fire(Unit owner, WeaponDef w, IDamageable victim, int damage)
        {
            // Melee returns without launching anything, and every type other than the two
            // artillery types flies as a Projectile.
            switch (w.type)
            {
                case WeaponType.Melee: return;
                case WeaponType.Boulder:
                case WeaponType.Cannonball: Boulder.Launch(owner, victim, damage, w); return;
                default: Projectile.Launch(owner, victim, damage, w); return;
            }
        }

        /// <summary>A weapon hit: its flash and sound where it landed, then its effects (or its
        /// lasting look when it has no effects).</summary>
        public static void OnHit(Unit owner, int faction, WeaponDef w, IDamageable victim, Vector3 centre, bool flash = true)
        {
            // Returns early for a null weapon, a weapon with nothing to show or apply, or a target
            // that Targets.Valid rejects; such hits are not counted.
            if (w == null || !w.HasHitEffects || !Targets.Valid(victim)) return;
            var skill = w.HitSkill;
            if (flash)
            {
                // The vfx burst is used only when the custom impact look is not shown. The
                // direction passed runs from the hit centre to the victim.
                if (!SkillLooks.At(w.looks?.impact, w.tint, victim.AimPoint, victim.transform.position - centre))
                    if (w.vfx != VfxPreset.None) SkillVfx.Burst(w.vfx, victim.AimPoint, 0.35f, w.tint, w.size * 0.5f);
                // The sound plays at the hit centre, not at the victim, through the cached hit
                // skill's sound settings.
                SkillSounds.Play(skill, centre, 0.35f);
            }
            // With effects, the skill machinery applies them along with their look; the lasting
            // look is put on directly only when there are no effects and the victim is a unit.
            if (w.effects.Count > 0) SkillEffects.Apply(skill, owner, faction, victim, centre);
            else if (w.looks != null && w.looks.lasting.IsSet && victim is Unit lu) SkillLooks.OnUnit(w.looks.lasting, w.tint, lu, 1f);
            // Counts every hit that passed the early checks, including those where flash is false.
            Hits++;
        }
    }
}
