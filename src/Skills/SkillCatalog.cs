using System.Collections.Generic;
using UnityEngine;

namespace TAKSuccessor.Skills
{
    /// <summary>
    /// The one index of SkillDefs — every unit and every effect that mentions a skill does so by
    /// id, and this is where they resolve, so the assets in SkillCatalog.asset are the single
    /// source of truth. The catalog is loaded from Resources on first use.
    /// </summary>
    public class SkillCatalog : ScriptableObject
    {
        /// <summary>
        /// Resources.Load path, relative to a Resources folder and without the extension; moving or
        /// renaming the asset makes Instance null.
        /// </summary>
        public const string ResourcePath = "GameData/SkillCatalog";

        private static SkillCatalog instance;
        private static bool loaded;
        private static readonly Dictionary<string, SkillDef> byId = new();
        private static readonly Dictionary<string, WeaponDef> weaponById = new();

        public List<SkillDef> skills = new();

        /// <summary>
        /// Weapons — the attack, made and styled like a skill. Units point to one with their
        /// `weapon` field.
        /// </summary>
        [Tooltip("Weapons made in the Skills Editor (Weapons tab): units point to one with their 'weapon' field.")]
        public List<WeaponDef> weapons = new();

        public static SkillCatalog Instance
        {
            get
            {
                // Load once: the flag is set before loading, so a missing asset stays null and is
                // not retried on every call until Reload.
                if (!loaded)
                {
                    loaded = true;
                    instance = Resources.Load<SkillCatalog>(ResourcePath);
                    byId.Clear();
                    weaponById.Clear();
                    if (instance != null)
                    {
                        foreach (var s in instance.skills)
                            if (s != null && !string.IsNullOrEmpty(s.id)) byId[s.id] = s;
                        if (instance.weapons != null)
                            foreach (var w in instance.weapons)
                                if (w != null && !string.IsNullOrEmpty(w.id))
                                { w.Invalidate(); weaponById[w.id] = w; }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Drops the cached asset and both indexes; the next Instance, Get or GetWeapon loads them
        /// again from Resources.
        /// </summary>
        public static void Reload()
        {
            loaded = false;
            instance = null;
            byId.Clear();
            weaponById.Clear();
        }

        /// <summary>
        /// Touching Instance first forces the lazy load, so the index is filled before it is read;
        /// a null or empty id returns null.
        /// </summary>
        public static WeaponDef GetWeapon(string id) =>
            !string.IsNullOrEmpty(id) && Instance != null &&
            weaponById.TryGetValue(id, out var w) ? w : null;

        public static SkillDef Get(string id) =>
            !string.IsNullOrEmpty(id) && Instance != null && byId.TryGetValue(id, out var s)
                ? s
                : null;
    }
}
