/*
 * Describes skills as plain serializable data, which SkillCatalog indexes by id. SkillEffect holds
 * one effect's numbers, and SkillDef holds a skill's cost, delivery, targeting, looks and effect
 * list. SkillDef's properties and checks read only these fields, plus the faction tests in
 * Players. CanCastOn decides whether a target may be picked when casting. Hits decides whom the
 * landed skill affects. Summary and DisplayName turn the data into tooltip text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.RTS;

namespace TAKSuccessor.Skills
{
    /// <summary>
    /// One effect a skill applies on landing, with its amount and its lifetime in seconds.
    /// </summary>
    [Serializable]
    public class SkillEffect
    {
        public EffectType type;
        public float amount;               // HP healed / damage dealt / DOT total / attack&armor bonus / speed multiplier
        public float secs;                 // effect lifetime
        public float pct;                  // speed buff: extra speed in percent (30 = 30% faster)
        [Tooltip("Damage: full at the centre, falling to a quarter at the edge of the area.")] public bool falloff;
    }

    /// <summary>
    /// A castable spell from the skill catalogue (edited in the Skills Editor). Active skills cost mana and go
    /// on cooldown; Body skills are what a unit does to a body it is sent to.
    /// </summary>
    [Serializable]
    public class SkillDef
    {
        public string id;
        public string name;
        public string description;
        public SkillKind kind;
        [Tooltip("Active skills: one letter (empty = button only).")] public string hotkey;
        public float cost;                  // active skills: mana per cast
        public float cooldown;
        [Tooltip("Pay from the side's mana pool instead of the caster's personal mana.")] public bool fromPool;

        public bool castOnAllies;
        public bool castOnBuildings;

        public SkillDelivery delivery;
        public float radius;
        public float duration;
        public float speed;
        public SkillHits hits;
        public bool hitBuildings;

        public SkillTarget target = SkillTarget.Unit;
        public float range = 8f;
        public float castTime = 0.5f;
        public bool castOnEnemies = true;
        public List<SkillEffect> effects = new List<SkillEffect>();
        public VfxPreset vfx;
        public SkillSound sound;
        [Tooltip("The skill's own sound file in Assets/Resources/SkillSounds (.wav / .ogg / .mp3 / .aiff), played instead of the built-in sound. Empty = the built-in sound.")] public string soundFile = "";
        public Color tint = Color.white;
        public float size = 1f;
        public SkillLook look;
        [Tooltip("Custom looks (prefabs, models, sprite sheets) by slot - Skills Editor, Custom looks tab.")] public LookSet looks = new LookSet();
        [Tooltip("Strike from the caster's weapon (sword tip) instead of the sky / the caster's chest: the blade charges up while casting and the bolt or missile leaves from it.")] public bool fromWeapon;
        [Tooltip("Chain jumps: after the first target, the strike jumps to this many more targets nearby (each one 25% weaker).")] public int chains;
        [Tooltip("How far a chain jump can reach (metres, 0 = 6 m).")] public float chainRange;

        [Tooltip("Body skills: what the unit does to a body it is sent to (hover a body to see it, click to do it).")] public BodyAction bodyAction;
        [Tooltip("Body skills, Raise as: the unit id raised from any body (e.g. a zombie).")] public string raiseUnit = "";
        [Tooltip("Body skills: seconds of work at the body (shared by everyone working on it).")] public float workTime = 3f;

        public bool IsBody { get { return kind == SkillKind.Body; } }
        /// <summary>
        /// A chainRange at or below 0.05 counts as unset and gives 6 m, so 0 gives 6 and 4 gives 4.
        /// </summary>
        public float ChainReach { get { return chainRange > 0.05f ? chainRange : 6f; } }

        /// <summary>
        /// Falls back to the id when the name is null or empty, so a freshly made skill still shows
        /// a label.
        /// </summary>
        public string DisplayName { get { return !string.IsNullOrEmpty(name) ? name : id; } }
        public bool IsActive { get { return kind == SkillKind.Active; } }

        public bool Has(EffectType t)
        {
            // Stops at the first effect of that type; an empty effects list gives false.
            foreach (var e in effects) if (e.type == t) return true;
            return false;
        }

        /// <summary>True when any effect is something other than a heal, buff, cloak or reveal.</summary>
        public bool Harmful
        {
            get
            {
                // One effect of any other type makes the whole skill harmful, even alongside heals
                // or buffs; an empty effects list gives false.
                foreach (var e in effects)
                    if (e.type != EffectType.Heal && e.type != EffectType.Buff && e.type != EffectType.Cloak && e.type != EffectType.Reveal) return true;
                return false;
            }
        }

        public bool Hits(int casterFaction, int faction)
        {
            // Everyone skips the faction test, Enemies uses AreEnemies, and every other hits value
            // falls through to the ally test. The target's faction is passed first and the
            // caster's second.
            return hits == SkillHits.Everyone ? true
                : hits == SkillHits.Enemies ? Players.AreEnemies(faction, casterFaction)
                : Players.AreAllies(faction, casterFaction);
        }

        public bool CanCastOn(int casterFaction, int faction, bool building)
        {
            // The building test comes first, so a building target is refused whatever its faction
            // when castOnBuildings is off.
            if (building && !castOnBuildings) return false;
            // The ally test picks which flag applies; any faction that is not an ally of the
            // caster is judged by castOnEnemies.
            return Players.AreAllies(faction, casterFaction) ? castOnAllies : castOnEnemies;
        }

        /// <summary>Longest single effect lifetime.</summary>
        public float LongestEffect
        {
            // Starting at 0 means an empty effects list, or lifetimes that are all zero or
            // negative, gives 0.
            get { float m = 0f; foreach (var e in effects) m = Mathf.Max(m, e.secs); return m; }
        }

        /// <summary>Short, readable one-liner for tooltips.</summary>
        public string Summary
        {
            get
            {
                var parts = new List<string>();
                // The {0:0} format rounds to a whole number, so a cost of 12.6 paid from the pool
                // reads "13 pool mana".
                if (cost > 0f) parts.Add(string.Format("{0:0} {1}", cost, fromPool ? "pool mana" : "mana"));
                // The {0:0.#} format keeps at most one decimal, so 2.5 reads "2.5 s cooldown" and
                // 3 reads "3 s cooldown".
                if (cooldown > 0f) parts.Add(string.Format("{0:0.#} s cooldown", cooldown));
                var effs = new List<string>();
                foreach (var e in effects) effs.Add(e.type.ToString());
                if (effs.Count > 0) parts.Add(string.Join(", ", effs));
                // For example, cost 20, cooldown 2.5 and effects Heal and Buff give "20 mana · 2.5
                // s cooldown · Heal, Buff". With no cost, no cooldown and no effects the result is
                // an empty string.
                return string.Join(" · ", parts);
            }
        }
    }
}
