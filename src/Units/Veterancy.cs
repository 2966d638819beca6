using System;
using System.Collections.Generic;
using System.IO;
using TAKSuccessor.Networking;
using TAKSuccessor.Skills;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;

namespace TAKSuccessor.Units
{
    [Serializable]
    public class TextureSwap
    {
        public string part = "";
        public string file = "";
    }

    /// <summary>One promotion: its title, what it takes, how the unit's stats change, what changes with them, and a look for the moment it's reached.</summary>
    [Serializable]
    public class RankDef
    {
        public string name = "";
        /// <summary>Total kills needed to reach this rank.</summary>
        [Tooltip("Total kills needed to reach this rank.")] public int kills = 5;
        /// <summary>New attack slots: "weapon:id" / "skill:id"; empty = unchanged; "none" = empty.
        /// Every rank up to this one counts, later ones winning - so an infantry who reaches tier two keeps
        /// its tier-one axe unless this rank's <see cref="attack1"/> in turn replaces it.</summary>
        [Tooltip("New attack slots: \"weapon:id\" / \"skill:id\"; empty = unchanged; \"none\" = empty.")] public string attack1 = "";
        [Tooltip("New attack slots: \"weapon:id\" / \"skill:id\"; empty = unchanged; \"none\" = empty.")] public string attack2 = "";
        [Tooltip("New attack slots: \"weapon:id\" / \"skill:id\"; empty = unchanged; \"none\" = empty.")] public string attack3 = "";
        /// <summary>The unit's prefab for this promotion: a different unit (a scout into an archer),
        /// keeping its kills, its share of its health and mana, and its stance.
        /// Empty keeps the same unit.</summary>
        [Tooltip("Swap for this unit instead (a completely different model): keeps its kills, health share, mana share and stance.")] public string becomesUnit = "";
        /// <summary>Percent more than the base unit (0 = unchanged).</summary>
        [Tooltip("Percent more than the base unit (0 = unchanged).")] public float healthPct;
        [Tooltip("Percent more than the base unit (0 = unchanged).")] public float damagePct;
        [Tooltip("Percent more than the base unit (0 = unchanged).")] public float attackSpeedPct;
        [Tooltip("Percent more than the base unit (0 = unchanged).")] public float speedPct;
        [Tooltip("Percent more than the base unit (0 = unchanged).")] public float sightPct;
        /// <summary>Skills given with this rank (the ids <see cref="UnitSkills"/> knows).</summary>
        public List<string> addSkills = new List<string>();
        /// <summary>Skills taken off with this rank.</summary>
        public List<string> removeSkills = new List<string>();
        /// <summary>Texture replacements: each material named like the part gets the file from Assets/Resources/UnitRankTextures.</summary>
        public List<TextureSwap> textures = new List<TextureSwap>();
        /// <summary>Percentage points of accuracy added to arrows and bolts (80% + 10 = 90%).</summary>
        [Tooltip("Percentage points of accuracy added to arrows and bolts (80% + 10 = 90%).")] public float accuracyPct;
        /// <summary>Model parts (object names) shown / hidden from this rank. Parts shown by a rank are hidden before it.</summary>
        [Tooltip("Model parts (object names) shown / hidden from this rank. Parts shown by a rank are hidden before it.")] public List<string> showParts = new List<string>();
        [Tooltip("Model parts (object names) shown / hidden from this rank. Parts shown by a rank are hidden before it.")] public List<string> hideParts = new List<string>();
        /// <summary>Played on the unit when it reaches this rank: a file in Assets/Resources/SkillLooks
        /// (prefab, model or sprite sheet).</summary>
        [Tooltip("Played on the unit when it reaches this rank: a file in Assets/Resources/SkillLooks (prefab, model or sprite sheet).")] public string effect = "";
        public float effectSize = 2f;

        public string Title(int index)
        {
            return string.IsNullOrEmpty(name) ? "Rank " + index : name;
        }
    }

    /// <summary>
    /// Promotions: a unit that racks up kills rises through its ranks, each changing its stats, attacks,
    /// skills and looks.
    /// </summary>
    public class Veterancy : MonoBehaviour
    {
        /// <summary>Where a rank's textures live (Assets/Resources/UnitRankTextures).</summary>
        public const string TextureFolder = "UnitRankTextures";

        public static event Action<Unit, int> Promoted;

        /// <summary>Every promotion played.</summary>
        public static int Promotions;

        private Unit unit;

        private int rank;

        private bool captured;

        /// <summary>0 = a plain unit; otherwise the current rank number.</summary>
        public int Rank => rank;

        /// <summary>
        /// A rank past the end of the list, or no unit, gives null, which ApplyStats treats as no
        /// bonus.
        /// </summary>
        public RankDef Current => rank > 0 && unit != null && rank <= unit.ranks.Length ? unit.ranks[rank - 1] : null;

        public RankDef Next => unit != null && rank < unit.ranks.Length ? unit.ranks[rank] : null;

        private int baseMaxHealth;

        private float baseSpeed;

        private float baseSight;

        private string[] baseAttacks;

        private List<string> baseSkills;

        private NavMeshAgent agent;

        private void Awake()
        {
            unit = GetComponent<Unit>();
            agent = GetComponent<NavMeshAgent>();
        }

        private void Start()
        {
            Capture();
            foreach (RankDef promotion in unit.ranks)
            {
                // Parts shown by a swap rank are left alone, since that rank replaces the whole
                // unit rather than revealing parts.
                if (promotion == null || !string.IsNullOrEmpty(promotion.becomesUnit))
                {
                    continue;
                }

                foreach (string part in promotion.showParts)
                {
                    SetPart(part, false);
                }
            }

            // Parts are hidden first so CatchUp can show again only those belonging to ranks
            // already earned.
            CatchUp();
        }

        private void Capture()
        {
            if (captured)
            {
                return;
            }

            // Base values are captured once, before any rank changes, so bonuses always scale from
            // the unit's own stats and never stack.
            captured = true;
            baseMaxHealth = unit.maxHealth;
            baseSpeed = agent != null ? agent.speed : 0f;
            baseSight = unit.sightRange;
            baseAttacks = new[] { unit.attack1, unit.attack2, unit.attack3 };
            UnitSkills skills = GetComponent<UnitSkills>();
            baseSkills = skills != null ? new List<string>(skills.skillIds) : new List<string>();
        }

        /// <summary>One more kill: promotes while the new total is high enough, as many times as it goes.</summary>
        public void OnKill()
        {
            Capture();
            // Several thresholds crossed by one kill promote one rank at a time; a swap returns
            // false and stops, because this unit is then gone.
            while (unit != null && rank < unit.ranks.Length && unit.Kills >= unit.ranks[rank].kills)
            {
                if (!Promote(rank + 1))
                {
                    break;
                }
            }
        }

        /// <summary>Promotes now for kills the unit already has, without effects; stops at a rank that swaps the unit.</summary>
        public void CatchUp()
        {
            if (unit == null)
            {
                return;
            }

            Capture();
            bool changed = false;

            // Catching up stops before a swap rank, so a unit never changes into another without
            // the effect playing.
            while (rank < unit.ranks.Length && unit.Kills >= unit.ranks[rank].kills && string.IsNullOrEmpty(unit.ranks[rank].becomesUnit))
            {
                rank++;
                ApplyLooks(unit.ranks[rank - 1]);
                changed = true;
            }

            if (changed)
            {
                ApplyStats();
            }
        }

        private bool Promote(int r)
        {
            RankDef promotion = unit.ranks[r - 1];
            Promotions++;
            // Puppets don't swap and take the rank's other changes in place.
            if (!string.IsNullOrEmpty(promotion.becomesUnit) && !Net.Puppet)
            {
                Unit swapped = Swap(promotion.becomesUnit);
                if (swapped == null)
                {
                    // If the swap target can't be found, the unit still gains the rank's other
                    // changes.
                    Debug.LogWarning("[Units] " + unit.DisplayName + " should become '" + promotion.becomesUnit + "', which isn't a unit - it takes the rank's other changes.");
                }
                else
                {
                    // the original is gone now, so play the effect on the new one
                    PlayEffect(promotion, swapped);
                    Promoted?.Invoke(swapped, r);
                    // False stops OnKill's loop, since this component's unit is being destroyed.
                    return false;
                }
            }

            rank = r;
            ApplyLooks(promotion);
            ApplyStats();
            PlayEffect(promotion, unit);
            Promoted?.Invoke(unit, r);
            return true;
        }

        /// <summary>Stat bonuses from the current rank; attacks and skills from rank 1 up to the current one, applied in order, so a rank overrides only what it names.</summary>
        private void ApplyStats()
        {
            RankDef cur = Current;
            // Stat percents come only from the current rank, not summed over ranks: a unit with
            // +20 then +30 health gets 1.3 times base.
            float Pct(Func<RankDef, float> p) => cur == null ? 0f : p(cur) / 100f;
            // health keeps the same share of its (now bigger) maximum
            float share = unit.maxHealth > 0 ? (float)unit.health / unit.maxHealth : 1f;
            unit.maxHealth = Mathf.Max(1, Mathf.RoundToInt(baseMaxHealth * (1f + Pct(d => d.healthPct))));
            unit.health = Mathf.Clamp(Mathf.RoundToInt(unit.maxHealth * share), 1, unit.maxHealth);
            if (agent)
            {
                // Speed and sight multipliers are floored at 0.1, so even a large negative percent
                // can't stop the unit or blind it.
                agent.speed = baseSpeed * Mathf.Max(0.1f, 1f + Pct(d => d.speedPct));
            }

            unit.sightRange = baseSight * Mathf.Max(0.1f, 1f + Pct(d => d.sightPct));

            string[] attacks = (string[])baseAttacks.Clone();
            for (int i = 0; i < rank; i++)
            {
                RankDef earlier = unit.ranks[i];
                string[] given = { earlier.attack1, earlier.attack2, earlier.attack3 };
                for (int k = 0; k < 3; k++)
                {
                    if (!string.IsNullOrEmpty(given[k]))
                    {
                        // "none" empties a slot, while an empty entry leaves whatever earlier
                        // ranks put there.
                        attacks[k] = given[k] == "none" ? "" : given[k];
                    }
                }
            }

            unit.attack1 = attacks[0];
            unit.attack2 = attacks[1];
            unit.attack3 = attacks[2];
            unit.SetRankBonus(1f + Pct(d => d.damagePct), Pct(d => d.accuracyPct), 1f + Pct(d => d.attackSpeedPct));

            // the skills: the unit's own, then each rank's, in order (and what a rank takes off, it stops)
            List<string> skills = new List<string>(baseSkills);
            for (int i = 0; i < rank; i++)
            {
                foreach (string remove in unit.ranks[i].removeSkills)
                {
                    // Removals run before additions within each rank, so a rank that lists the
                    // same skill in both still ends with it.
                    skills.Remove(remove);
                }

                foreach (string add in unit.ranks[i].addSkills)
                {
                    if (!skills.Contains(add))
                    {
                        skills.Add(add);
                    }
                }
            }

            UnitSkills unitSkills = GetComponent<UnitSkills>();
            // UnitSkills is added only when there are skills to hold; a unit with none stays
            // without it.
            if (unitSkills == null && skills.Count > 0)
            {
                unitSkills = gameObject.AddComponent<UnitSkills>();
            }

            if (unitSkills != null)
            {
                unitSkills.skillIds = skills;
                unitSkills.Refresh();
            }

            // and the slots' weapons for the new attacks
            unit.ResolveAttacks();
        }

        private void ApplyLooks(RankDef d)
        {
            foreach (string part in d.showParts)
            {
                SetPart(part, true);
            }

            foreach (string part in d.hideParts)
            {
                SetPart(part, false);
            }

            foreach (TextureSwap swap in d.textures)
            {
                if (swap == null || string.IsNullOrEmpty(swap.part) || string.IsNullOrEmpty(swap.file))
                {
                    continue;
                }

                Texture2D texture = Resources.Load<Texture2D>(TextureFolder + "/" + Path.GetFileNameWithoutExtension(swap.file));
                if (texture == null)
                {
                    Debug.LogWarning("[Units] Rank texture '" + swap.file + "' isn't in Assets/Resources/" + TextureFolder + ".");
                    continue;
                }

                foreach (Renderer drawn in unit.GetComponentsInChildren<Renderer>(true))
                {
                    bool isPartMesh = drawn is MeshRenderer || drawn is SkinnedMeshRenderer;
                    if (!isPartMesh)
                    {
                        continue;
                    }

                    Material[] needScan = drawn.sharedMaterials;
                    bool wouldSwap = false;
                    for (int i = 0; i < needScan.Length; i++)
                    {
                        if (needScan[i] != null && SameName(needScan[i].name, swap.part))
                        {
                            wouldSwap = true;
                            break;
                        }
                    }

                    if (!wouldSwap)
                    {
                        continue;
                    }

                    // `.materials` clones this renderer's materials, so only this unit changes.
                    Material[] materials = drawn.materials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (materials[i] == null || !SameName(materials[i].name, swap.part))
                        {
                            continue;
                        }

                        // The texture is set both as _BaseMap and as the main texture, so it shows
                        // whichever of these the shader reads.
                        if (materials[i].HasProperty("_BaseMap"))
                        {
                            materials[i].SetTexture("_BaseMap", texture);
                        }

                        materials[i].mainTexture = texture;
                    }

                    drawn.materials = materials;
                }
            }
        }

        /// <summary>
        /// Whether a material's name is the part's name, ignoring case and any trailing " (...)" suffixes
        /// such as Unity's " (Instance)".
        /// </summary>
        private static bool SameName(string material, string part)
        {
            string remaining = material.Trim();
            string target = part.Trim();
            while (true)
            {
                if (string.Equals(remaining, target, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                int suffixStart = remaining.LastIndexOf(" (", StringComparison.Ordinal);
                // Suffixes are removed one at a time from the end: "Cloth (Instance) (Instance)"
                // matches "cloth". A name that starts with " (" is never cut down to nothing.
                if (suffixStart <= 0 || !remaining.EndsWith(")", StringComparison.Ordinal))
                {
                    return false;
                }

                remaining = remaining.Substring(0, suffixStart).Trim();
            }
        }

        /// <summary>A part of the unit's model by its object name.</summary>
        private void SetPart(string name, bool on)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            Transform[] children = unit.GetComponentsInChildren<Transform>(true);
            foreach (Transform child in children)
            {
                // The unit's root object is skipped, so a part name can never deactivate the whole
                // unit.
                if (child != unit.transform && string.Equals(child.name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    child.gameObject.SetActive(on);
                }
            }
        }

        private void PlayEffect(RankDef d, Unit on)
        {
            // every promoted unit chimes, so the player can tell one went up a rank
            SkillSounds.Play(SkillSound.Chime, on.transform.position, 0.6f);
            if (string.IsNullOrEmpty(d.effect))
            {
                return;
            }

            LookDef look = new LookDef { file = d.effect, size = Mathf.Max(0.1f, d.effectSize), fps = 24f, useTint = false, height = on.aimHeight * 0.5f };
            // A "4x4"-style size in the file name, up to two digits each side, is read as
            // sprite-sheet columns by rows.
            System.Text.RegularExpressions.Match s = System.Text.RegularExpressions.Regex.Match(Path.GetFileNameWithoutExtension(d.effect), @"(\d{1,2})\s*[xX]\s*(\d{1,2})");
            if (s.Success)
            {
                look.columns = int.Parse(s.Groups[1].Value);
                look.rows = int.Parse(s.Groups[2].Value);
            }

            SkillLooks.Play(look, Color.white, on.transform.position, on.transform.rotation, on.transform, 0f, 1f);
        }

        /// <summary>Swaps the unit for another one - same faction, place and kills, the same share of its health and mana, and its stance - and announces it.</summary>
        private Unit Swap(string id)
        {
            Buildings.BuildingRegistry roster = Buildings.BuildingRegistry.Instance;
            Unit prefab = roster != null ? roster.UnitPrefab(unit.faction, id) : null;
            if (prefab == null)
            {
                // Falls back to the catalog when the building roster has no prefab for this
                // faction.
                prefab = UnitCatalog.Get(id)?.Prefab(unit.faction);
            }

            if (prefab == null)
            {
                return null;
            }

            float share = unit.maxHealth > 0 ? (float)unit.health / unit.maxHealth : 1f;
            // A unit without mana gives a share of 1, so a caster it becomes starts with full
            // mana.
            float manaShare = unit.maxMana > 0f ? unit.mana / unit.maxMana : 1f;
            Unit fresh = UnityEngine.Object.Instantiate(prefab, unit.transform.position, unit.transform.rotation);
            fresh.name = prefab.name;
            fresh.faction = unit.faction;
            fresh.health = Mathf.Clamp(Mathf.RoundToInt(fresh.maxHealth * share), 1, fresh.maxHealth);
            if (fresh.maxMana > 0f)
            {
                fresh.mana = fresh.maxMana * manaShare;
            }

            fresh.SetKills(unit.Kills);
            fresh.SetExperience(unit.Experience);
            fresh.SetStance(unit.stance);
            // Replacement is announced before the old unit is deselected and destroyed, so
            // listeners can still read it.
            Unit.RaiseReplaced(unit, fresh);
            unit.SetSelected(false);
            UnityEngine.Object.Destroy(unit.gameObject);
            return fresh;
        }
    }
}
