using UnityEngine;
using TAKSuccessor.Units;

namespace TAKSuccessor.Skills
{
    /// <summary>
    ///     Where a unit's weapon is. The first time it is asked, it bakes the part of the model at the
    ///     end of the unit's weapon and stores the bone name and local position on the Unit.
    ///     It searches in this order: an explicit Unit.weaponTip, then parts whose names contain
    ///     tip/sword/blade/weapon/.., then the right hand (a weapon skinned to it, or the hand itself),
    ///     and finally a point in front of the unit.
    /// </summary>
    public static class WeaponTip
    {
        /// <summary>World tip of the unit's weapon (the bone is cached per unit).</summary>
        public static Vector3 Point(Unit u)
        {
            if (u == null) return Vector3.zero;
            if (!u.weaponTipBaked) Bake(u.gameObject, u);
            // Cached nulls are searched again when a bone name is stored, so the lookup repeats
            // until the part exists under the unit.
            if (!anchors.TryGetValue(u, out var t) || (t == null && !string.IsNullOrEmpty(u.weaponTipBone)))
            {
                // An empty bone name means the point was fixed in front of the unit, so it is
                // measured from the unit's own transform.
                t = string.IsNullOrEmpty(u.weaponTipBone) ? null : FindDeep(u.transform, u.weaponTipBone);
                anchors[u] = t;
                // Units that were destroyed still sit in the cache as null keys; past 400 entries
                // those are dropped.
                if (anchors.Count > 400) Prune();
            }
            return t != null ? t.TransformPoint(u.weaponTipLocal) : u.transform.TransformPoint(u.weaponTipLocal);
        }

        /// <summary>A named part of the model; the unit's ShooterTip replaces a given part name.
        /// Blank or not found = the weapon tip.</summary>
        public static Vector3 PartPoint(Unit u, string part)
        {
            if (u == null) return Vector3.zero;
            string over = u.ShooterTip;
            // ShooterTip replaces only a named part; a blank part still goes to the weapon tip.
            if (!string.IsNullOrEmpty(over) && !string.IsNullOrEmpty(part)) part = over;
            if (string.IsNullOrEmpty(part)) return Point(u);
            var key = (u, part);
            // A null cached entry is searched again, since the part may have been missing on the
            // first call.
            if (!parts.TryGetValue(key, out var t) || t == null)
            {
                t = FindDeep(u.transform.Find("Model") ?? u.transform, part, true);
                // Past 600 entries, keys whose unit was destroyed are removed before the new entry
                // is added.
                if (parts.Count > 600)
                {
                    var dead = new System.Collections.Generic.List<(Unit, string)>();
                    foreach (var k in parts.Keys) if (k.Item1 == null) dead.Add(k);
                    foreach (var k in dead) parts.Remove(k);
                }
                parts[key] = t;
            }
            // A part that can't be found falls back to the weapon tip instead of the unit's
            // origin.
            return t != null ? t.position : Point(u);
        }

        static void Prune()
        {
            var dead = new System.Collections.Generic.List<Unit>();
            foreach (var k in anchors.Keys) if (k == null) dead.Add(k);
            foreach (var k in dead) anchors.Remove(k);
        }

        static readonly System.Collections.Generic.Dictionary<Unit, Transform> anchors = new System.Collections.Generic.Dictionary<Unit, Transform>();
        static readonly System.Collections.Generic.Dictionary<(Unit, string), Transform> parts = new System.Collections.Generic.Dictionary<(Unit, string), Transform>();

        /// <summary>Finds and stores the weapon end; returns a short description (for the editor).</summary>
        public static string Bake(GameObject root, Unit u)
        {
            // Set first so that a bake that finds nothing is not run again on every Point call.
            u.weaponTipBaked = true;
            // Searches stay under the "Model" child when there is one, so other children of the
            // unit are never taken for the weapon.
            var model = root.transform.Find("Model") ?? root.transform;
            var smrs = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);

            Transform tip = null;
            if (!string.IsNullOrWhiteSpace(u.weaponTip))
                tip = FindDeep(model, u.weaponTip.Trim());
            if (tip == null)
                foreach (var w in WeaponWords) { tip = FindContaining(model, w); if (tip != null) break; }
            if (tip != null)
            {
                // a rigid mesh part is measured by its bounds; otherwise the farthest skinned
                // vertex, then the farthest bone below it, then the part itself
                if (tip.TryGetComponent<MeshFilter>(out var mf) && mf.sharedMesh != null)
                    return Store(u, tip, FarEndOfBounds(mf.sharedMesh.bounds, tip, root.transform), "part '" + tip.name + "'");
                // The distance is not needed here; any vertex weighted to the part is enough to use the
                // skinned mesh.
                if (FarthestVertexOf(smrs, tip, out var vLocal, out _))
                    return Store(u, tip, vLocal, "bone '" + tip.name + "' (mesh)");
                var deep = FarthestDescendant(tip);
                // With no mesh, the bone farthest below the part stands in for the weapon's end.
                if (deep != tip) return Store(u, deep, Vector3.zero, "bone chain '" + tip.name + "' -> '" + deep.name + "'");
                return Store(u, tip, Vector3.zero, "'" + tip.name + "'");
            }

            // the right hand: a weapon skinned to it, or a point just past the hand
            Transform hand = null;
            var anim = root.GetComponentInChildren<Animator>();
            // A humanoid rig gives the right hand directly; other rigs are matched by name and
            // ignore case.
            if (anim != null && anim.isHuman) hand = anim.GetBoneTransform(HumanBodyBones.RightHand);
            if (hand == null)
                foreach (var word in RightHand) { hand = FindDeep(model, word, true); if (hand != null) break; }
            if (hand != null)
            {
                // A skinned vertex more than 0.45 m from the hand is taken as a held weapon;
                // closer ones are only the hand's own mesh.
                if (FarthestVertexOf(smrs, hand, out var weaponLocal, out float wDist) && wDist > 0.45f)
                    return Store(u, hand, weaponLocal, string.Format("weapon in the right hand ({0:0.00} m from it)", wDist));
                // The point is 0.3 m past the hand, along the line from its parent bone, which is
                // roughly the forearm's direction.
                Vector3 fwd = hand.parent != null ? (hand.position - hand.parent.position).normalized * 0.3f : root.transform.forward * 0.3f;
                return Store(u, hand, hand.InverseTransformVector(fwd), "right hand");
            }

            // The height is at least 1.2 m, so a unit with a low launchHeight still fires from
            // above the ground.
            float h = Mathf.Max(1.2f, u.launchHeight);
            u.weaponTipBone = ""; // tell unit copies the point is final, not a model path to search
            u.weaponTipLocal = new Vector3(0f, h, 0.6f);
            return "in front of the unit (no weapon or hand found)";
        }

        static string Store(Unit u, Transform t, Vector3 local, string what) { u.weaponTipBone = t.name; u.weaponTipLocal = local; return what; }

        /// <summary>The farthest vertex, local to a bone, of the mesh parts skinned to it with a
        /// weight of at least 0.6.</summary>
        static bool FarthestVertexOf(SkinnedMeshRenderer[] smrs, Transform bone, out Vector3 local, out float dist)
        {
            local = Vector3.zero; dist = 0f; bool any = false;
            foreach (var r in smrs)
            {
                var mesh = r.sharedMesh;
                if (mesh == null || r.bones == null) continue;
                int bi = System.Array.IndexOf(r.bones, bone);
                if (bi < 0) continue;
                // In play mode, reading vertices of a mesh that isn't readable fails, so those
                // meshes are skipped.
                if (!mesh.isReadable && Application.isPlaying) continue;
                Vector3[] verts; BoneWeight[] wts; Matrix4x4[] binds;
                try { verts = mesh.vertices; wts = mesh.boneWeights; binds = mesh.bindposes; } catch { continue; }
                // Bone weights must pair one to one with vertices, and the bind pose must exist
                // for the bone index.
                if (verts == null || wts == null || verts.Length == 0 || wts.Length != verts.Length || bi >= binds.Length) continue;
                for (int vi = 0; vi < verts.Length; vi++)
                {
                    var w = wts[vi];
                    // Only the weight given to this bone counts; 0 if the vertex is not bound to
                    // it.
                    float wt = w.boneIndex0 == bi ? w.weight0 : w.boneIndex1 == bi ? w.weight1 : w.boneIndex2 == bi ? w.weight2 : w.boneIndex3 == bi ? w.weight3 : 0f;
                    if (wt < 0.6f) continue;
                    // The bind pose carries the vertex from mesh space into the bone's local
                    // space.
                    var pl = binds[bi].MultiplyPoint3x4(verts[vi]);
                    // The length is scaled by the bone's x scale only, so it gives metres in the
                    // world when the scale is uniform.
                    float d = pl.magnitude * bone.lossyScale.x;
                    if (d > dist) { dist = d; local = pl; any = true; }
                }
            }
            return any;
        }

        /// <summary>The end of a rigid part's mesh along its longest axis: of the two ends, the one
        /// farther in the world from a point above the unit's root.</summary>
        static Vector3 FarEndOfBounds(Bounds b, Transform part, Transform root)
        {
            var e = b.extents;
            // Half-extent along the longest local axis; ties go to x, then y. For extents (0.1,
            // 0.8, 0.1), off is (0, 0.8, 0).
            Vector3 off = e.x >= e.y && e.x >= e.z ? new Vector3(e.x, 0, 0) : e.y >= e.z ? new Vector3(0, e.y, 0) : new Vector3(0, 0, e.z);
            var a = b.center + off; var c = b.center - off;
            // A point 1 m above the root stands in for the holding hand, so the end away from the
            // grip is picked.
            var hand = root.position + Vector3.up;
            return (part.TransformPoint(a) - hand).sqrMagnitude >= (part.TransformPoint(c) - hand).sqrMagnitude ? a : c;
        }

        static Transform FarthestDescendant(Transform t)
        {
            Transform best = t; float bestD = 0f;
            // GetComponentsInChildren includes t itself at distance 0, so best stays t when
            // nothing lies farther.
            foreach (var d in t.GetComponentsInChildren<Transform>(true))
            {
                float dist = (d.position - t.position).sqrMagnitude;
                if (dist > bestD) { bestD = dist; best = d; }
            }
            return best;
        }

        static Transform FindDeep(Transform t, string name, bool ignoreCase = false)
        {
            // Depth-first search; the first match in child order wins when names repeat.
            if (ignoreCase ? string.Equals(t.name, name, System.StringComparison.OrdinalIgnoreCase) : t.name == name) return t;
            foreach (Transform c in t) { var f = FindDeep(c, name, ignoreCase); if (f != null) return f; }
            return null;
        }
        static Transform FindContaining(Transform t, string word)
        {
            // a part with the word that is no skinned mesh and has at most a small chain below it
            if (t.name.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0
                && t.GetComponent<SkinnedMeshRenderer>() == null
                && t.GetComponentsInChildren<Transform>(true).Length <= 4)
                return t;
            foreach (Transform c in t) { var f = FindContaining(c, word); if (f != null) return f; }
            return null;
        }

        /// <summary>
        /// Substring matches with case ignored, so "tip" also matches any part whose name contains
        /// those letters.
        /// </summary>
        static readonly string[] WeaponWords = { "tip", "sword", "blade", "weapon", "staff", "spear", "axe", "mace", "wand" };
        static readonly string[] RightHand = { "hand.r", "hand_r", "hand r", "r_hand", "r hand", "righthand", "right_hand", "hand.right", "mixamorig:righthand" };
    }
}
