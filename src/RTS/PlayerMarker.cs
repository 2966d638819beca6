using System.Collections.Generic;
using TAKSuccessor.Buildings;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.RTS
{
    // In-world ownership marker in the owner's player colour. A unit gets a slightly smaller copy of
    // its own selection ring (or a small puck when it has none); a building gets a pole with a flag
    // just outside its footprint. Child of the owner, so spawned owners get one without a scene edit,
    // and it dies with the owner.
    public class PlayerMarker : MonoBehaviour
    {
        public const string ObjectName = "PlayerMarker";

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        // (source material, colour) -> tinted clone, shared by all markers.
        static readonly Dictionary<System.ValueTuple<Material, Color>, Material> mats =
            new Dictionary<System.ValueTuple<Material, Color>, Material>();
        static Material poleMat;   // plain wood-coloured pole, kept out of the player-colour tint
        static Mesh flagMesh;      // built once, shared by every flag

        Unit unit;
        Building building;
        Renderer[] rends;
        Renderer colored;

        // Creates, recolours or removes this owner's marker.
        public static void Show(Component owner, int faction, bool show)
        {
            if (owner == null) return;
            // The marker is found by its object name, so renaming ObjectName or the child would
            // create a second marker.
            var child = owner.transform.Find(ObjectName);
            if (!show)
            {
                if (child != null) Object.Destroy(child.gameObject);
                return;
            }
            // If a child of that name exists without a PlayerMarker, nothing is coloured.
            var marker = child != null ? child.GetComponent<PlayerMarker>() : Create(owner);
            if (marker == null) return;
            marker.SetColor(Players.ColorOf(faction));
        }

        static PlayerMarker Create(Component owner)
        {
            var unit = owner as Unit;
            var building = owner as Building;
            GameObject go = null;
            Renderer coloredRend = null;
            if (unit != null)
            {
                // Prefer the unit's existing selection ring: copy its mesh and transform.
                if (unit.selectionRing != null && unit.selectionRing.GetComponent<MeshFilter>() != null)
                {
                    go = new GameObject(ObjectName);
                    go.transform.SetParent(unit.transform, false);
                    var t = unit.selectionRing.transform;
                    // The copy inherits the ring's own material, which SetColor then swaps for a
                    // tinted clone.
                    go.transform.localPosition = t.localPosition + Vector3.up * 0.005f;  // avoid z-fighting with the ring
                    go.transform.localRotation = t.localRotation;
                    go.transform.localScale = t.localScale * 0.82f;                      // a touch smaller: reads as theirs, not a duplicate selection bracket
                    var mf = go.AddComponent<MeshFilter>();
                    mf.sharedMesh = unit.selectionRing.GetComponent<MeshFilter>().sharedMesh;
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = unit.selectionRing.GetComponent<Renderer>().sharedMaterial;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    coloredRend = mr;
                }
                else
                {
                    // No ring: small puck at the unit's base.
                    go = new GameObject(ObjectName);
                    go.transform.SetParent(unit.transform, false);
                    // The puck is 2.2 body radii across, a little wider than the unit body.
                    coloredRend = Part(PrimitiveType.Cylinder, go.transform, new Vector3(0f, 0.02f, 0f),
                        new Vector3(unit.bodyRadius * 2.2f, 0.005f, unit.bodyRadius * 2.2f));
                }
            }
            else if (building != null)
            {
                go = new GameObject(ObjectName);
                go.transform.SetParent(building.transform, false);

                // Pole just outside the footprint, tall enough to clear the building.
                float offset = Mathf.Max(0.8f, building.footprintRadius * 0.75f);
                float postH = Mathf.Max(3f, building.visualHeight + 1.2f);
                go.transform.localPosition = new Vector3(offset, 0f, offset);
                var pole = Part(PrimitiveType.Cylinder, go.transform, new Vector3(0f, postH * 0.5f, 0f),
                    new Vector3(0.09f, postH * 0.5f, 0.09f));
                // The pole gets a fixed wood material; the flag starts on it too, but SetColor
                // later swaps the flag's material for a tinted one.
                pole.sharedMaterial = PoleMaterial(pole.sharedMaterial);
                var flag = new GameObject("Flag");
                flag.transform.SetParent(go.transform, false);
                // The flag is centred 0.75 m below the pole top; at 0.8 m tall it spans from 1.15
                // m below the top to 0.35 m below it.
                flag.transform.localPosition = new Vector3(0.05f, postH - 0.75f, 0f);
                flag.AddComponent<MeshFilter>().sharedMesh = FlagMesh();
                var mr = flag.AddComponent<MeshRenderer>();
                mr.sharedMaterial = pole.sharedMaterial;
                flag.AddComponent<TAKSuccessor.Buildings.FlagWave>();
                coloredRend = mr;
            }
            if (go == null) return null;

            var marker = go.AddComponent<PlayerMarker>();
            marker.unit = unit; marker.building = building;
            marker.colored = coloredRend;
            // Includes inactive children so LateUpdate can toggle the pole and flag as well.
            marker.rends = go.GetComponentsInChildren<Renderer>(true);
            return marker;
        }

        static Renderer Part(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale)
        {
            var p = GameObject.CreatePrimitive(type);
            var col = p.GetComponent<Collider>();
            // DestroyImmediate removes the collider this same frame, so the marker never blocks
            // clicks or physics.
            if (col != null) Object.DestroyImmediate(col);
            p.transform.SetParent(parent, false);
            p.transform.localPosition = pos;
            p.transform.localScale = scale;
            var r = p.GetComponent<Renderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return r;
        }

        // One shared pole material in plain dark wood colour.
        static Material PoleMaterial(Material basis)
        {
            if (poleMat != null) return poleMat;
            poleMat = new Material(basis) { name = "PlayerMarker Pole" };
            var stand = new Color(0.36f, 0.25f, 0.15f);
            if (poleMat.HasProperty(BaseColorId)) poleMat.SetColor(BaseColorId, stand);
            if (poleMat.HasProperty(ColorId)) poleMat.SetColor(ColorId, stand);
            return poleMat;
        }

        // Flag cloth: a 1.3 x 0.8 m grid of 10 x 4 quads, centred on its hoist height, with two
        // faces 1 cm apart so it shows from both sides.
        static Mesh FlagMesh()
        {
            if (flagMesh != null) return flagMesh;
            const int cols = 10, rows = 4;
            // 11 x 5 = 55 vertices per face and 10 x 4 x 2 = 80 triangles per face.
            const int panel = (cols + 1) * (rows + 1);
            var v = new Vector3[panel * 2];
            var uv = new Vector2[v.Length];
            int[] triangles = new int[cols * rows * 6 * 2];
            int idx = 0;
            for (int s = 0; s < 2; s++)
            {
                float z = s == 0 ? -0.005f : 0.005f;
                for (int row = 0; row <= rows; row++)
                    for (int col = 0; col <= cols; col++)
                    {
                        int i = s * panel + row * (cols + 1) + col;
                        v[i] = new Vector3(col * 1.3f / cols, row * 0.8f / rows - 0.4f, z);
                        uv[i] = new Vector2(col / (float)cols, row / (float)rows);
                    }
            }
            for (int s = 0; s < 2; s++)
            {
                int o = s * panel;
                for (int row = 0; row < rows; row++)
                    for (int col = 0; col < cols; col++)
                    {
                        int i = o + row * (cols + 1) + col;
                        if (s == 0)
                        {
                            // The two faces use opposite winding, so each side faces outward under
                            // back-face culling.
                            triangles[idx++] = i; triangles[idx++] = i + cols + 1; triangles[idx++] = i + 1;
                            triangles[idx++] = i + 1; triangles[idx++] = i + cols + 1; triangles[idx++] = i + cols + 2;
                        }
                        else
                        {
                            triangles[idx++] = i; triangles[idx++] = i + 1; triangles[idx++] = i + cols + 1;
                            triangles[idx++] = i + 1; triangles[idx++] = i + cols + 2; triangles[idx++] = i + cols + 1;
                        }
                    }
            }
            flagMesh = new Mesh { name = "PlayerMarker Flag" };
            flagMesh.vertices = v; flagMesh.uv = uv; flagMesh.triangles = triangles;
            flagMesh.RecalculateNormals();
            flagMesh.RecalculateBounds();
            return flagMesh;
        }

        void SetColor(Color c)
        {
            if (colored == null) return;
            var basis = colored.sharedMaterial;
            // Clones are cached by source material and colour, so markers of the same kind and
            // owner share one material.
            if (mats.TryGetValue((basis, c), out var m) && m != null) { colored.sharedMaterial = m; return; }
            System.Collections.Generic.KeyValuePair<System.ValueTuple<Material, Color>, Material> dupe = default;
            bool reuseSource = false;
            // If the current material is itself a cached clone, as on a recolour, its source is
            // found by a linear search.
            foreach (var kv in mats) if (kv.Value == basis) { dupe = kv; reuseSource = true; break; }
            if (reuseSource && mats.TryGetValue((dupe.Key.Item1, c), out m) && m != null) { colored.sharedMaterial = m; return; }
            if (reuseSource) basis = dupe.Key.Item1;   // recolour from the original source, don't clone a clone
            m = new Material(basis) { name = $"PlayerMarker {c}" };
            // Alpha is forced to 0.95 whatever the player colour's alpha is.
            var visible = c; visible.a = 0.95f;
            if (m.HasProperty(BaseColorId)) m.SetColor(BaseColorId, visible);
            if (m.HasProperty(ColorId)) m.SetColor(ColorId, visible);
            mats[(basis, c)] = m;
            colored.sharedMaterial = m;
        }

        void LateUpdate()
        {
            // The marker's renderers follow the owner's visibility.
            bool visible = unit != null ? unit.IsAlive && unit.IsShown : building != null && building.IsAlive && building.IsShown;
            // Renderers are written only when the state changes, to avoid needless toggling every
            // frame.
            foreach (var r in rends) if (r != null && r.enabled != visible) r.enabled = visible;
        }
    }
}
