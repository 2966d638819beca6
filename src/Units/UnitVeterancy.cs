using System;
using System.Collections.Generic;
using UnityEngine;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// Veterancy (Resources/TakVeterancy.json): per unit, the model parts shown or hidden from each level on, per building
    /// the veterancy xp it is worth, and level-based damage scaling. The file is optional (no file = nothing changes).
    /// </summary>
    public static class TakVeterancy
    {
        [Serializable] public class PartShow { public string bone = ""; public string replaces = ""; }
        [Serializable] public class Step { public int level; public List<PartShow> show = new List<PartShow>(); public List<string> hide = new List<string>(); }
        [Serializable] public class UnitEntry { public string id = ""; public List<Step> steps = new List<Step>(); }
        [Serializable] public class BuildingEntry { public string id = ""; public int xp; }
        [Serializable] class File { public List<UnitEntry> units = new List<UnitEntry>(); public List<BuildingEntry> buildings = new List<BuildingEntry>(); }

        static Dictionary<string, UnitEntry> units;
        static Dictionary<string, int> buildings;     // building id -> xp

        static void Load()
        {
            // The dictionaries are built before the file is read, so a missing or unreadable file
            // still leaves empty maps and Load is never tried again.
            if (units != null) return;
            units = new Dictionary<string, UnitEntry>(StringComparer.OrdinalIgnoreCase);
            buildings = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var ta = Resources.Load<TextAsset>("TakVeterancy");
            if (ta == null) return;
            var f = JsonUtility.FromJson<File>(ta.text);
            if (f == null) return;
            // Ids ignore case; a later duplicate replaces an earlier one.
            foreach (var e in f.units) if (e != null && !string.IsNullOrEmpty(e.id)) units[e.id] = e;
            foreach (var b in f.buildings) if (b != null && !string.IsNullOrEmpty(b.id)) buildings[b.id] = b.xp;
        }

        /// <summary>The unit's part ladder, or null when it has no steps.</summary>
        public static UnitEntry Parts(string unitId)
        {
            Load();
            UnitEntry u;
            // An entry with no steps counts as missing, so callers never get an empty ladder.
            if (unitId == null || !units.TryGetValue(unitId, out u) || u.steps.Count <= 0) return null;
            return u;
        }

        /// <summary>The veterancy xp one building is worth (0 when not listed) - keyed by the building id for copies,
        /// otherwise by the building's component type name.</summary>
        public static int BuildingWorth(TAKSuccessor.Buildings.Building b)
        {
            if (b == null) return 0;
            Load();
            // Copies are keyed by their building id because they share a component type with other
            // buildings.
            string key = b.IsCopy ? b.buildingId : b.GetType().Name;
            int worth;
            return buildings.TryGetValue(key, out worth) ? worth : 0;
        }

        /// <summary>10 + level scaling: damage * (10 + attacker level) / (10 + victim level), levels clamped to 0..10, at least 1.</summary>
        public static int Scale(int damage, int attackerLevel, int victimLevel)
        {
            // At levels 0/0 nothing scales, so the damage is returned unchanged; zero or negative
            // damage is passed through as it is.
            if (damage <= 0 || (attackerLevel <= 0 && victimLevel <= 0)) return damage;
            // Done in long so that a large damage times up to 20 cannot overflow. Example: 100
            // damage from level 10 against level 0 is 100*20/10 = 200; from level 0 against level
            // 10 it is 100*10/20 = 50.
            long v = (long)damage * (10 + Mathf.Clamp(attackerLevel, 0, 10)) / (10 + Mathf.Clamp(victimLevel, 0, 10));
            // Positive damage never scales below 1, and the result is capped at int.MaxValue.
            return (int)Math.Max(1L, Math.Min(int.MaxValue, v));
        }
    }

    /// <summary>
    /// Applies the veterancy look to one unit: finds each part the unlocked steps show or hide by name, and every
    /// LateUpdate scales them - after the animator's own bone writes, so it can't fight them.
    /// Units without unlocked parts get no component.
    /// </summary>
    [DisallowMultipleComponent]
    public class VeteranParts : MonoBehaviour
    {
        Unit unit;
        TakVeterancy.UnitEntry entry;
        int appliedLevel = -1;
        readonly List<Transform> hidden = new List<Transform>();
        readonly List<(Transform show, Transform replaces)> shown = new List<(Transform, Transform)>();
        /// <summary>
        /// Kept as a separate list that only grows, so each index lines up with shown.
        /// </summary>
        readonly List<bool> baseOn = new List<bool>();                       // per shown part: whether it shows this frame
        readonly List<Transform[]> shownMeshes = new List<Transform[]>();    // per shown bone: its renderer parts (direct children)
        Dictionary<string, Transform> bones;

        /// <summary>Refreshes the unit's veterancy parts for its current level.</summary>
        public static void Refresh(Unit u)
        {
            if (u == null) return;
            var entry = TakVeterancy.Parts(u.Id);
            if (entry == null) return;
            var v = u.GetComponent<VeteranParts>();
            if (v == null)
            {
                // The component is added only once some step is unlocked; after that it stays and
                // rebuilds on level changes.
                bool any = false; foreach (var s in entry.steps) if (s.level <= u.VeteranLevel) any = true;
                if (!any) return;                                              // no step unlocked yet: nothing to show
                v = u.gameObject.AddComponent<VeteranParts>();
            }
            v.unit = u;
            v.entry = entry;
            v.Build();
        }

        /// <summary>Name lookup over the unit's child transforms that carry no renderer (the first of each name wins).</summary>
        Transform Bone(string name)
        {
            if (bones == null)
            {
                bones = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
                foreach (var t in GetComponentsInChildren<Transform>(true))
                {
                    if (t == transform) continue;
                    // Renderer objects are skipped, so names must match the empty parent
                    // transforms, not the meshes under them.
                    if (t.GetComponent<Renderer>() != null) continue;             // meshes live on their own Renderer child - bones don't
                    if (!bones.ContainsKey(t.name)) bones[t.name] = t;
                }
            }
            Transform b;
            return string.IsNullOrEmpty(name) || !bones.TryGetValue(name, out b) ? null : b;
        }

        void Build()
        {
            int level = unit.VeteranLevel;
            // Refresh at an unchanged level does nothing.
            if (level == appliedLevel) return;
            appliedLevel = level;
            // accumulate what the unlocked steps ask for
            var shows = new Dictionary<string, (bool on, string replaces)>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in entry.steps)
            {
                if (s.level > level) continue;
                // Steps are applied in list order, so a later step's show or hide for the same
                // name wins over an earlier one.
                foreach (var ps in s.show) if (ps != null && !string.IsNullOrEmpty(ps.bone)) shows[ps.bone] = (true, ps.replaces);
                foreach (var name in s.hide) if (!string.IsNullOrEmpty(name)) shows[name] = (false, null);
            }
            shown.Clear(); hidden.Clear(); shownMeshes.Clear();
            foreach (var kv in shows)
            {
                var t = Bone(kv.Key);
                // Names with no matching transform are skipped silently.
                if (t == null) continue;
                if (kv.Value.on)
                {
                    shown.Add((t, Bone(kv.Value.replaces)));
                    var meshes = new List<Transform>();
                    // Only direct renderer children are scaled along with the bone; deeper meshes
                    // follow through the parent's scale.
                    foreach (Transform ch in t) if (ch.GetComponent<Renderer>() != null) meshes.Add(ch);
                    shownMeshes.Add(meshes.ToArray());
                }
                else hidden.Add(t);
            }
            while (baseOn.Count < shown.Count) baseOn.Add(true);
        }

        void LateUpdate()
        {
            if (unit == null || entry == null) return;
            if (unit.VeteranLevel != appliedLevel) Build();
            // scale the parts instead of deactivating them: the animator keeps writing its bones every frame, and a deactivated
            // skinned mesh loses its link to the skeleton. A part that replaces another shows only while that one has size.
            for (int i = 0; i < shown.Count; i++)
            {
                var rep = shown[i].replaces;
                // The check uses the replaced part's scale from the previous frame, so a replaced
                // part hidden in this frame shows its substitute one frame late.
                baseOn[i] = rep == null || rep.localScale.sqrMagnitude > 1e-6f;
            }
            // Hidden parts are zeroed before the shown ones, so a part that is both shown and
            // hidden ends up shown.
            for (int i = 0; i < hidden.Count; i++) hidden[i].localScale = Vector3.zero;
            for (int i = 0; i < shown.Count; i++)
            {
                var sc = baseOn[i] ? Vector3.one : Vector3.zero;
                shown[i].show.localScale = sc;
                foreach (var m in shownMeshes[i]) m.localScale = sc;
            }
        }
    }

    /// <summary>
    /// Rolls a model's wheel-named parts from the unit's travel: each wheel keeps its rest rotation and turns about its axle
    /// (the unit's right axis, taken in the wheel's space at the start) by the distance moved over the wheel's radius.
    /// </summary>
    public class WheelSpinner : MonoBehaviour
    {
        class Wheel { public Transform t; public Quaternion rest; public Vector3 axle; public float radius; public float angle; }
        readonly List<Wheel> wheels = new List<Wheel>();
        Vector3 lastPos;

        /// <summary>Adds the component when the model has at least one wheel-named part.</summary>
        public static void AddIfWheels(GameObject go)
        {
            if (go.GetComponent<WheelSpinner>() != null) return;
            // stationary units don't roll their wheels
            var u = go.GetComponent<Unit>();
            if (u != null && u.stationary) return;
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (IsWheel(t.name)) { go.AddComponent<WheelSpinner>(); return; }
        }

        static bool IsWheel(string name)
        {
            string n = name.ToLowerInvariant();
            int i = n.IndexOf("wheel");
            if (i < 0) return false;
            // Example: "wheel_l" and "frontwheel2" match; "wheels" does not, so a group node of
            // wheels is not spun as one.
            return i + 5 >= n.Length || n[i + 5] != 's';   // "wheel", "wheel2"... - but not "wheels"
        }

        void Start()
        {
            var seen = new HashSet<string>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                string key = t.name.ToLowerInvariant();
                // Duplicate names are matched ignoring case, and only the first transform with
                // each name spins.
                if (!IsWheel(t.name) || seen.Contains(key)) continue;
                seen.Add(key);
                float radius = 0.25f;
                var rend = t.GetComponentInChildren<Renderer>();
                // The radius is the renderer's world half-height, at least 0.05; without a
                // renderer it is 0.25.
                if (rend != null) radius = Mathf.Max(0.05f, rend.bounds.extents.y);
                // The axle is taken once at Start, in the wheel's own space, so later turning of
                // the unit keeps the same local axis.
                wheels.Add(new Wheel { t = t, rest = t.localRotation, radius = radius, axle = Quaternion.Inverse(t.rotation) * transform.right });
            }
            lastPos = transform.position;
        }

        void LateUpdate()
        {
            Vector3 move = transform.position - lastPos;
            lastPos = transform.position;
            float forward = Vector3.Dot(move, transform.forward);
            // A jump over 5 m in one frame (sqrMagnitude 25) is not rolled.
            if (move.sqrMagnitude > 25f) forward = 0f;     // teleports are not rolls
            foreach (var w in wheels)
            {
                if (w.t == null) continue;
                // The angle in degrees is distance / radius. Example: 0.5 m at radius 0.25 is 2
                // rad, about 114.6°; moving backward makes it negative and turns the wheel back.
                w.angle = Mathf.Repeat(w.angle + forward / w.radius * Mathf.Rad2Deg, 360f);
                w.t.localRotation = w.rest * Quaternion.AngleAxis(w.angle, w.axle);
            }
        }
    }
}
