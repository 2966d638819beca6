/*
 * Builds low-poly trees, bushes and rocks procedurally, each as one multi-material mesh, and
 * places them in the scene. Get seeds a System.Random from the kind and variant, passes it with a
 * fresh Builder to one kind routine, and caches the finished Model. Kind routines fetch palette
 * materials through MaterialFor and stack Prism, Cone, Blob and Rock parts, all of which end in
 * Builder.Tri. Spawn looks up the catalogue entry, positions and scales a GameObject, attaches the
 * cached mesh and materials, and can add a capsule collider.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TAKSuccessor.Maps
{
    /// <summary>
    /// Hand-modelled natural things - trees, bushes, rocks, boulders, cliffs,
    /// rock spires - for the map editor builder. Each is a few tapered
    /// polygonal prisms and lumpy icosphere volumes with per-vertex noise,
    /// hard-faceted so every triangle keeps its own flat normal, drawn in a
    /// nature material per palette colour. Meshes are cached per kind and
    /// variant; materials are per palette colour, shared across the map.
    /// </summary>
    public static class NatureMeshes
    {
        /// <summary>
        /// Built models keyed by "kind#variant". An entry whose mesh has been destroyed is treated
        /// as missing and rebuilt by the next Get.
        /// </summary>
        private static readonly Dictionary<string, Model> cache = new Dictionary<string, Model>();
        /// <summary>
        /// One material per exact Color value. Palette entries with equal components share a
        /// material, so they also land in the same submesh of a model.
        /// </summary>
        private static readonly Dictionary<Color, Material> mats = new Dictionary<Color, Material>();
        /// <summary>
        /// Template loaded lazily by the first MaterialFor call. It stays null if the resource is
        /// absent, and each later call that builds a new material tries the load again.
        /// </summary>
        private static Material baseMat;

        /// <summary>
        /// Palette colours. The arrays are sampled with Pick, so an array's length sets how many
        /// tints a kind can vary over.
        /// </summary>
        private static readonly Color Bark = new Color(0.34f, 0.24f, 0.15f);
        private static readonly Color BirchBark = new Color(0.85f, 0.83f, 0.77f);
        private static readonly Color DeadWood = new Color(0.4f, 0.36f, 0.31f);
        private static readonly Color[] PineLeaves =
        {
            new Color(0.15f, 0.32f, 0.18f), new Color(0.12f, 0.27f, 0.16f), new Color(0.18f, 0.35f, 0.17f)
        };
        private static readonly Color[] Leaves =
        {
            new Color(0.28f, 0.46f, 0.16f), new Color(0.34f, 0.51f, 0.19f), new Color(0.24f, 0.41f, 0.14f)
        };
        private static readonly Color[] BirchLeaves =
        {
            new Color(0.5f, 0.62f, 0.22f), new Color(0.58f, 0.64f, 0.24f)
        };
        private static readonly Color BushLeaves = new Color(0.21f, 0.37f, 0.15f);
        private static readonly Color[] Rocks =
        {
            new Color(0.5f, 0.49f, 0.46f), new Color(0.43f, 0.41f, 0.39f), new Color(0.55f, 0.52f, 0.47f)
        };
        private static readonly Color Moss = new Color(0.32f, 0.41f, 0.21f);

        // -------------------------------------------------- palette materials

        /// <summary>A cached nature material for a palette colour.</summary>
        public static Material MaterialFor(Color c)
        {
            // The m != null test uses Unity's overloaded null, so a material destroyed elsewhere
            // is recreated here instead of being returned.
            if (mats.TryGetValue(c, out Material m) && m != null) return m;
            if (baseMat == null)
                baseMat = Resources.Load<Material>("MapMaterials/NatureLit");
            if (baseMat != null)
            {
                // Each colour gets its own copy of the template, so setting its colour never
                // changes the shared asset.
                m = new Material(baseMat);
            }
            else
            {
                // Fallback: plain URP lit so the map still builds.
                m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            }
            // The name carries the colour's hex RGB, which keeps materials with different tints
            // distinguishable by name.
            m.name = "Nature_" + ColorUtility.ToHtmlStringRGB(c);
            // Both URP's _BaseColor and the legacy color are set, so the tint shows whichever
            // property the shader reads.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            m.color = c;
            // A low smoothness keeps foliage and stone matte.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.08f);
            // GPU instancing lets the many spawned objects that share this material be drawn in
            // batches.
            m.enableInstancing = true;
            mats[c] = m;
            return m;
        }

        // ------------------------------------------------------------ lookup

        /// <summary>Cached mesh + materials for a nature kind and variant.</summary>
        public static Model Get(string kind, int variant)
        {
            // Variants fold into 0–3, for example both 6 and -6 become 2, so each kind has at most
            // four distinct shapes.
            variant = Mathf.Abs(variant) % 4;
            string key = kind + "#" + variant;
            if (cache.TryGetValue(key, out Model cached) && cached.mesh != null)
                return cached;

            // The seed mixes the kind string's hash with the variant. The kind routine then draws
            // numbers in a fixed order, so adding, removing or reordering any draw reshapes every
            // later part of that model.
            var rng = new System.Random(kind.GetHashCode() * 31 + variant * 7919 + 17);
            var b = new Builder();
            switch (kind)
            {
                case "pine": Pine(b, rng); break;
                case "oak": Oak(b, rng); break;
                case "birch": Birch(b, rng); break;
                case "deadTree": DeadTree(b, rng); break;
                case "bush": Bush(b, rng); break;
                case "rockSmall": RockSmall(b, rng); break;
                case "boulder": Boulder(b, rng); break;
                case "rockCluster": RockCluster(b, rng); break;
                case "cliffRock": CliffRock(b, rng); break;
                case "rockSpire": RockSpire(b, rng); break;
                // An unrecognised kind still builds a small rock, cached under its own key.
                default: RockSmall(b, rng); break;
            }
            var model = b.Build(kind + "_" + variant);
            cache[key] = model;
            return model;
        }

        /// <summary>
        /// Builds a nature object under parent, sunk just below 'y' (the ground or
        /// platform) so model bases hide against the ground - rocks and cliffs sink
        /// deeper. Selected features add a capsule collider sized from the kind.
        /// </summary>
        public static GameObject Spawn(MapObject o, Transform parent, float y, bool collider)
        {
            // An id the catalogue does not know produces no object, and the caller gets null.
            var kind = MapCatalog.GetKind(o.kind);
            if (kind == null) return null;
            var go = new GameObject(kind.id);
            go.transform.SetParent(parent, false);
            // Rocks and cliffs sink by 15% of their scale (0.3 at scale 2), while every other kind
            // uses a fixed 0.05. This keeps their broad flattened bases from floating above the
            // ground.
            float embed = kind.category == MapCatalog.Category.Rock ||
                          kind.category == MapCatalog.Category.Cliff ? 0.15f * o.scale : 0.05f;
            go.transform.SetPositionAndRotation(
                new Vector3(o.x, y - embed, o.z), Quaternion.Euler(0f, o.rot, 0f));
            // Scale is floored at 0.1, so a zero or negative scale still gives a small,
            // non-inverted object.
            go.transform.localScale = Vector3.one * Mathf.Max(0.1f, o.scale);

            // The mesh is keyed by the raw o.kind string, while the catalogue entry supplies the
            // category and the collider dimensions.
            var model = Get(o.kind, o.variant);
            go.AddComponent<MeshFilter>().sharedMesh = model.mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = model.materials;

            if (collider)
            {
                var col = go.AddComponent<CapsuleCollider>();
                // Collider sizes are in local space, so the transform's uniform scale enlarges the
                // collider together with the model.
                col.radius = kind.radius;
                // A capsule's height includes both hemispheres, so the height is clamped to at
                // least the diameter. Centring it at half height puts the capsule's bottom on the
                // model origin.
                col.height = Mathf.Max(kind.height, kind.radius * 2f);
                col.center = new Vector3(0f, col.height * 0.5f, 0f);
            }
            // Marked static so Unity can treat it as non-moving scenery.
            go.isStatic = true;
            return go;
        }

        // ------------------------------------------------------------ kinds

        private static float R(System.Random r, float a, float b) =>
            a + (float)r.NextDouble() * (b - a);

        /// <summary>
        /// Picks uniformly from the array; the array must not be empty.
        /// </summary>
        private static Color Pick(System.Random r, Color[] c) => c[r.Next(c.Length)];

        private static void Pine(Builder b, System.Random r)
        {
            // The trunk runs 1.2 above trunkH, so its top ends inside the foliage tiers.
            float trunkH = R(r, 1f, 1.5f);
            var bark = MaterialFor(NatureMeshes.Bark);
            b.Prism(bark, Vector3.zero, new Vector3(0f, trunkH + 1.2f, 0f),
                0.2f, 0.08f, 6, 0.02f, r);
            var leaf = MaterialFor(Pick(r, PineLeaves));
            // Random.Next's upper bound is exclusive, so a pine gets 3 or 4 tiers.
            int tiers = r.Next(3, 5);
            float y = trunkH * 0.75f; // tiers overlap into the trunk so no gap shows
            float radius = R(r, 1.45f, 1.75f);
            for (int i = 0; i < tiers; i++)
            {
                // Each tier is 8% shorter per index, and y advances by only 52% of the tier
                // height, so consecutive cones overlap by about half. Example: trunkH 1.2 starts y
                // at 0.9, and a 1.9-high first tier moves the next base to about 1.89.
                float h = R(r, 1.7f, 2.1f) * (1f - i * 0.08f);
                b.Cone(leaf, new Vector3(R(r, -0.06f, 0.06f), y,
                    R(r, -0.06f, 0.06f)), radius, h, 8, 0.18f, r);
                y += h * 0.52f;
                // The radius shrinks to 68–76% per tier, for example 1.6, then about 1.15, then
                // about 0.83.
                radius *= R(r, 0.68f, 0.76f);
            }
        }

        private static void Oak(Builder b, System.Random r)
        {
            float trunkH = R(r, 1.7f, 2.1f);
            var bark = MaterialFor(NatureMeshes.Bark);
            // The trunk top is offset up to 0.1 sideways, giving a slight lean.
            b.Prism(bark, Vector3.zero, new Vector3(R(r, -0.1f, 0.1f), trunkH + 0.8f,
                R(r, -0.1f, 0.1f)), 0.3f, 0.17f, 7, 0.03f, r);
            for (int i = 0; i < 2; i++) // main forks into the canopy
            {
                float ang = R(r, 0f, Mathf.PI * 2f);
                // Each fork starts 65–85% up the trunk and reaches 0.9 outward and 0.9 up at a
                // random heading, tapering from 0.12 to 0.05.
                var from = new Vector3(0f, trunkH * R(r, 0.65f, 0.85f), 0f);
                b.Prism(bark, from, from + new Vector3(
                    Mathf.Cos(ang) * 0.9f, 0.9f, Mathf.Sin(ang) * 0.9f),
                    0.12f, 0.05f, 5, 0f, r);
            }
            // leafA and leafB can draw the same colour. MaterialFor then returns one material, and
            // the Builder merges both into a single submesh.
            var leafA = MaterialFor(Pick(r, Leaves));
            var leafB = MaterialFor(Pick(r, Leaves));
            int lumps = r.Next(4, 7);
            // The canopy centre sits 1.2 above trunkH, higher than the trunk top at trunkH+0.8, so
            // the trunk end is buried in the central blob.
            var center = new Vector3(0f, trunkH + 1.2f, 0f);
            b.Blob(leafA, center, new Vector3(1.5f, 1.15f, 1.5f), 0.16f, r);
            for (int i = 0; i < lumps; i++)
            {
                // Lumps are spread evenly around the centre with ±0.3 rad of jitter; five lumps
                // sit about 72° apart.
                float ang = i * Mathf.PI * 2f / lumps + R(r, -0.3f, 0.3f);
                var at = center + new Vector3(Mathf.Cos(ang) * R(r, 0.7f, 1.1f),
                    R(r, -0.45f, 0.5f), Mathf.Sin(ang) * R(r, 0.7f, 1.1f));
                float size = R(r, 0.8f, 1.15f);
                b.Blob(i % 2 == 0 ? leafA : leafB, at,
                    new Vector3(size, size * 0.85f, size), 0.18f, r);
            }
        }

        private static void Birch(Builder b, System.Random r)
        {
            float trunkH = R(r, 3.2f, 3.8f);
            var bark = MaterialFor(BirchBark);
            var top = new Vector3(R(r, -0.15f, 0.15f), trunkH + 1.2f,
                R(r, -0.15f, 0.15f));
            b.Prism(bark, Vector3.zero, top, 0.15f, 0.06f, 6, 0.015f, r);
            var leaf = MaterialFor(Pick(r, BirchLeaves));
            float y = trunkH * 0.62f; // bare trunk visible below the crown
            for (int i = 0; i < 3; i++)
            {
                float size = R(r, 0.75f, 0.95f) * (1f - i * 0.12f);
                // The three crown blobs step along the line from (0,y,0) toward the trunk top at t
                // = 0, 1/3 and 2/3. They rise an extra 0.4, 1.25 and 2.1, narrow by 12% each step,
                // and are stretched 1.35 in height.
                var at = Vector3.Lerp(new Vector3(0f, y, 0f), top,
                    i / 3f) + new Vector3(R(r, -0.25f, 0.25f), 0.4f + i * 0.85f,
                    R(r, -0.25f, 0.25f));
                b.Blob(leaf, at, new Vector3(size, size * 1.35f, size), 0.2f, r);
            }
        }

        private static void DeadTree(Builder b, System.Random r)
        {
            var wood = MaterialFor(NatureMeshes.DeadWood);
            float h = R(r, 2.8f, 3.6f);
            var top = new Vector3(R(r, -0.3f, 0.3f), h, R(r, -0.3f, 0.3f));
            // The trunk tapers sharply, from 0.24 to 0.05.
            b.Prism(wood, Vector3.zero, top, 0.24f, 0.05f, 6, 0.03f, r);
            int limbs = r.Next(3, 5);
            for (int i = 0; i < limbs; i++)
            {
                float t = R(r, 0.45f, 0.85f);
                var from = Vector3.Lerp(Vector3.zero, top, t);
                float ang = R(r, 0f, Mathf.PI * 2f);
                // Higher limbs are shorter and thinner. At t=0.5 the reach factor is 0.85 and the
                // base radius 0.081; at t=0.85 they are 0.675 and about 0.062.
                float reach = R(r, 0.9f, 1.6f) * (1.1f - t * 0.5f);
                var to = from + new Vector3(Mathf.Cos(ang) * reach,
                    R(r, 0.5f, 1.0f) * reach, Mathf.Sin(ang) * reach);
                b.Prism(wood, from, to, 0.09f * (1.2f - t * 0.6f), 0.02f, 4, 0f, r);
            }
        }

        private static void Bush(Builder b, System.Random r)
        {
            var core = MaterialFor(BushLeaves);
            var outer = MaterialFor(Pick(r, Leaves));
            // A bush has 2 to 4 lumps, and only the first uses the darker core colour.
            int lumps = r.Next(2, 5);
            for (int i = 0; i < lumps; i++)
            {
                float size = R(r, 0.45f, 0.75f);
                // The centre is raised 0.55×size while the half-height is 0.8×size, so about a
                // quarter of each lump sits below ground. Example: size 0.6 gives centre 0.33 and
                // bottom near -0.15 before noise.
                var at = new Vector3(R(r, -0.45f, 0.45f), size * 0.55f,
                    R(r, -0.45f, 0.45f));
                b.Blob(i == 0 ? core : outer, at,
                    new Vector3(size, size * 0.8f, size), 0.2f, r);
            }
        }

        private static void RockSmall(Builder b, System.Random r)
        {
            float size = R(r, 0.45f, 0.65f);
            // The centre is lifted to 0.35×size, and the stone is stretched on x and squashed on
            // y.
            b.Rock(MaterialFor(Pick(r, Rocks)), new Vector3(0f, size * 0.35f, 0f),
                new Vector3(size * R(r, 1f, 1.4f), size * R(r, 0.6f, 0.9f),
                size * R(r, 0.9f, 1.2f)), 0.25f, r);
        }

        private static void Boulder(Builder b, System.Random r)
        {
            float size = R(r, 1.1f, 1.4f);
            var stone = MaterialFor(Pick(r, Rocks));
            b.Rock(stone, new Vector3(0f, size * 0.45f, 0f),
                new Vector3(size * R(r, 1f, 1.3f), size * R(r, 0.75f, 0.95f),
                size * R(r, 0.9f, 1.15f)), 0.22f, r);
            // Only about 60% of boulders get a thin, flattened moss rock placed near the top.
            if (r.NextDouble() < 0.6)
                b.Rock(MaterialFor(Moss), new Vector3(0f, size * 0.95f, 0f),
                    new Vector3(size * 0.7f, size * 0.18f, size * 0.65f), 0.2f, r);
        }

        private static void RockCluster(Builder b, System.Random r)
        {
            // The cluster has 3–5 rocks. Index 0 sits at the centre and is the largest; the others
            // ring around it 0.9–1.6 away. Each rock draws its own tint, so one cluster can mix up
            // to three colours.
            int boulders = r.Next(3, 6);
            for (int i = 0; i < boulders; i++)
            {
                float ang = i * Mathf.PI * 2f / boulders + R(r, -0.4f, 0.4f);
                float dist = i == 0 ? 0f : R(r, 0.9f, 1.6f);
                float size = i == 0 ? R(r, 0.9f, 1.15f) : R(r, 0.4f, 0.8f);
                var at = new Vector3(Mathf.Cos(ang) * dist, size * 0.4f,
                    Mathf.Sin(ang) * dist);
                b.Rock(MaterialFor(Pick(r, Rocks)), at,
                    new Vector3(size * R(r, 0.9f, 1.3f), size * R(r, 0.7f, 1f),
                    size * R(r, 0.9f, 1.3f)), 0.24f, r);
            }
        }

        private static void CliffRock(Builder b, System.Random r)
        {
            // A cliff has 2 or 3 slabs. The first is central, widened 1.2× and at full height;
            // later slabs are 0.85 as wide and 0.75 as tall.
            int pieces = r.Next(2, 4);
            var stoneA = MaterialFor(Pick(r, Rocks));
            // stoneB is always the middle rock tint. Even-indexed slabs use the random pick and
            // odd-indexed slabs use stoneB.
            var stoneB = MaterialFor(Rocks[1]);
            for (int i = 0; i < pieces; i++)
            {
                float ang = i * Mathf.PI * 2f / pieces + R(r, -0.5f, 0.5f);
                float dist = i == 0 ? 0f : R(r, 0.8f, 1.4f);
                float w = R(r, 1f, 1.6f) * (i == 0 ? 1.2f : 0.85f);
                float h = R(r, 2.2f, 3.2f) * (i == 0 ? 1f : 0.75f);
                // Centres are raised to 0.45 of the height because the rock base flattens near
                // -0.35 of local height and ends a little below, which puts it roughly at ground level.
                var at = new Vector3(Mathf.Cos(ang) * dist, h * 0.45f,
                    Mathf.Sin(ang) * dist);
                // A depth of 0.7–1 makes each slab thinner on z than on x, and flatTop squashes
                // its crown.
                var depth = R(r, 0.7f, 1f);
                b.Rock(i % 2 == 0 ? stoneA : stoneB, at,
                    new Vector3(w, h, w * depth), 0.2f, r, flatTop: true);
            }
        }

        private static void RockSpire(Builder b, System.Random r)
        {
            var stone = MaterialFor(Pick(r, Rocks));
            // The spire is 6.5–8.5 tall: a capped seven-sided prism tapering from 1.5 to 0.35 with
            // strong jitter. A wide rock around its foot surrounds the base ring.
            float h = R(r, 6.5f, 8.5f);
            b.Prism(stone, Vector3.zero, new Vector3(R(r, -0.4f, 0.4f), h,
                R(r, -0.4f, 0.4f)), 1.5f, 0.35f, 7, 0.22f, r, cap: true);
            b.Rock(MaterialFor(Rocks[1]), new Vector3(0f, 0.5f, 0f),
                new Vector3(1.9f, 1f, 1.8f), 0.25f, r);
        }

        /// <summary>
        /// Returns a unit icosphere subdivided once: 42 points and 80 triangles. The same lists are
        /// handed back on every later call.
        /// </summary>
        private static void Icosphere(out List<Vector3> pts, out List<int> faces)
        {
            // The cached lists are shared by every caller. Ico only reads them; writing to them
            // would change every model built afterwards.
            if (icoPts != null) { pts = icoPts; faces = icoFaces; return; }
            // The golden ratio gives the 12 corners of a regular icosahedron, which are then
            // normalised onto the unit sphere.
            float t = (1f + Mathf.Sqrt(5f)) / 2f;
            var points = new List<Vector3>
            {
                new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
                new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
                new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1)
            };
            for (int i = 0; i < points.Count; i++) points[i] = points[i].normalized;
            var tris = new List<int>
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
                1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
                4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1
            };
            var mid = new Dictionary<long, int>();
            // Mid returns the index of the normalised midpoint of edge a–c and creates it only
            // once. The key packs the smaller index into the high 32 bits and the larger into the
            // low bits, so (5,11) and (11,5) share one vertex. The 30 edges add 30 points to the
            // 12 corners.
            int Mid(int a, int c)
            {
                long k = (long)Mathf.Min(a, c) << 32 | (uint)Mathf.Max(a, c);
                if (mid.TryGetValue(k, out int v)) return v;
                points.Add(((points[a] + points[c]) * 0.5f).normalized);
                mid[k] = points.Count - 1;
                return points.Count - 1;
            }
            faces = new List<int>();
            for (int i = 0; i < tris.Count; i += 3)
            {
                int aa = tris[i], bb = tris[i + 1], cc = tris[i + 2];
                int ab = Mid(aa, bb), bc = Mid(bb, cc), ca = Mid(cc, aa);
                // Each triangle splits into three corner triangles and one centre triangle, all
                // keeping the parent's winding. The 20 faces become 80, or 240 indices.
                faces.AddRange(new[] { aa, ab, ca, bb, bc, ab, cc, ca, bc, ab, bc, ca });
            }
            icoPts = points;
            icoFaces = faces;
            pts = points;
        }
        private static List<Vector3> icoPts;
        private static List<int> icoFaces;

        /// <summary>Collects hard-faceted parts and turns them into one multi-material mesh.</summary>
        private class Builder
        {
            /// <summary>
            /// v and n are parallel lists: index i in both describes the same vertex.
            /// </summary>
            private readonly List<Vector3> v = new List<Vector3>();
            private readonly List<Vector3> n = new List<Vector3>();
            /// <summary>
            /// order holds materials in first-use order. Its positions become both the submesh
            /// indices and the materials array in Build, so the two stay aligned.
            /// </summary>
            private readonly List<Material> order = new List<Material>();
            private readonly Dictionary<Material, List<int>> tris = new Dictionary<Material, List<int>>();

            private List<int> Sub(Material m)
            {
                if (!tris.TryGetValue(m, out var list))
                {
                    list = new List<int>();
                    tris[m] = list;
                    order.Add(m);
                }
                return list;
            }

            public void Tri(Material m, Vector3 a, Vector3 b, Vector3 c)
            {
                // The face normal comes from the cross product of two edges, so the a,b,c order
                // decides which side is lit. Near-zero-area triangles are dropped instead of
                // producing a NaN normal.
                var nn = Vector3.Cross(b - a, c - a);
                if (nn.sqrMagnitude < 1e-10f) return;
                nn.Normalize();
                var list = Sub(m);
                // Each triangle appends three fresh vertices that carry its own normal, which
                // gives hard facets. The cost is three vertices per triangle; one Blob adds 240
                // vertices.
                int i = v.Count;
                v.Add(a); v.Add(b); v.Add(c);
                n.Add(nn); n.Add(nn); n.Add(nn);
                list.Add(i); list.Add(i + 1); list.Add(i + 2);
            }

            /// <summary>
            /// The quad splits along the a–c diagonal, with both halves wound the same way.
            /// </summary>
            public void Quad(Material m, Vector3 a, Vector3 b, Vector3 c,
                Vector3 d) { Tri(m, a, b, c); Tri(m, a, c, d); }

            /// <summary>Tapered, twisted polygonal prism: trunks, limbs, spires.</summary>
            public void Prism(Material m, Vector3 from, Vector3 to, float r0,
                float r1, int segs, float jitter, System.Random r, bool cap = false)
            {
                // Builds a frame (u, w) perpendicular to the axis. It crosses with up unless the
                // axis is within about 18° of vertical, then with right, which avoids a near-zero
                // cross product.
                var axis = (to - from).normalized;
                var u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.95f
                    ? Vector3.up : Vector3.right).normalized;
                var w = Vector3.Cross(u, axis);
                var ring0 = new Vector3[segs];
                var ring1 = new Vector3[segs];
                // A random starting angle (6.283 ≈ 2π) rotates the facets, so repeated parts don't
                // line up.
                float phase = R(r, 0f, 6.283f);
                for (int i = 0; i < segs; i++)
                {
                    float ang = phase + i * Mathf.PI * 2f / segs;
                    var dir = u * Mathf.Cos(ang) + w * Mathf.Sin(ang);
                    // The bottom ring's radius jitters by ±jitter and the top ring's by half that,
                    // so the tip stays closer to r1.
                    ring0[i] = from + dir * (r0 + R(r, -jitter, jitter));
                    ring1[i] = to + dir * (r1 + R(r, -jitter, jitter) * 0.5f);
                }
                for (int i = 0; i < segs; i++)
                {
                    int j = (i + 1) % segs;
                    Quad(m, ring0[i], ring1[i], ring1[j], ring0[j]);
                }
                if (cap)
                {
                    for (int i = 0; i < segs; i++)
                        Tri(m, to, ring1[(i + 1) % segs], ring1[i]);
                }
            }

            /// <summary>Conical canopy tier: a jittered ring rising to a wobbly apex.</summary>
            public void Cone(Material m, Vector3 baseC, float radius, float height,
                int segs, float jitter, System.Random r)
            {
                // The apex wobbles up to 0.08 sideways from straight above the base centre.
                var apex = baseC + new Vector3(R(r, -0.08f, 0.08f), height,
                    R(r, -0.08f, 0.08f));
                var pts = new Vector3[segs];
                float phase = R(r, 0f, 6.283f);
                for (int i = 0; i < segs; i++)
                {
                    float ang = phase + i * Mathf.PI * 2f / segs;
                    float rr = radius * (1f + R(r, -jitter, jitter));
                    // Ring points drop by up to 0.06×radius or rise by up to 0.048×radius, and
                    // every even point sinks another 0.12, which gives a ragged hem. Example:
                    // radius 1.5 gives −0.09 to 0.072 before the 0.12 dip.
                    pts[i] = baseC + new Vector3(Mathf.Cos(ang) * rr,
                        R(r, -0.15f, 0.12f) * radius * 0.4f - (i % 2 == 0 ? 0.12f : 0f),
                        Mathf.Sin(ang) * rr);
                }
                for (int i = 0; i < segs; i++)
                {
                    int j = (i + 1) % segs;
                    Tri(m, pts[i], apex, pts[j]);                      // skirt
                    // The underside fans to a point 0.25 above the base centre, forming a shallow
                    // upward dent. It is wound opposite to the skirt.
                    Tri(m, pts[j], baseC + Vector3.up * 0.25f, pts[i]); // base
                }
            }

            /// <summary>Lumpy icosphere volume: a wild leaf puff.</summary>
            public void Blob(Material m, Vector3 c, Vector3 size, float lump,
                System.Random r) => Ico(m, c, size, lump, r, rock: false, flatTop: false);

            /// <summary>Lumpy icosphere volume with a flattened base: a worn rock,
            /// optionally with a flattened top.</summary>
            public void Rock(Material m, Vector3 c, Vector3 size, float lump,
                System.Random r, bool flatTop = false)
                => Ico(m, c, size, lump, r, rock: true, flatTop: flatTop);

            private void Ico(Material m, Vector3 c, Vector3 size, float lump,
                System.Random r, bool rock, bool flatTop)
            {
                NatureMeshes.Icosphere(out var basePts, out var faces);
                var pts = new Vector3[basePts.Count];
                for (int i = 0; i < basePts.Count; i++)
                {
                    // Noise scales each vertex's distance by 1±lump. The noise is applied per
                    // shared icosphere vertex, so neighbouring triangles still meet edge to edge.
                    var p = basePts[i] * (1f + R(r, -lump, lump));
                    if (rock)
                    {
                        // Below −0.35, only 20% of the remaining drop is kept, so a vertex at −1
                        // ends at −0.48, giving a nearly flat base. With flatTop, height above
                        // 0.55 is cut to 30%, so 1 becomes 0.685. The thresholds apply on the unit
                        // sphere, before scaling by size.
                        if (p.y < -0.35f) p.y = -0.35f + (p.y + 0.35f) * 0.2f;
                        if (flatTop && p.y > 0.55f) p.y = 0.55f + (p.y - 0.55f) * 0.3f;
                    }
                    pts[i] = c + Vector3.Scale(p, size);
                }
                for (int i = 0; i < faces.Count; i += 3)
                    Tri(m, pts[faces[i]], pts[faces[i + 1]], pts[faces[i + 2]]);
            }

            public Model Build(string name)
            {
                var mesh = new Mesh { name = name };
                // 16-bit indices address at most 65535 vertices, so above 65000 the mesh switches
                // to 32-bit indices.
                if (v.Count > 65000)
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(v);
                mesh.SetNormals(n);
                // One submesh per distinct material; submesh i is drawn with materials[i].
                mesh.subMeshCount = order.Count;
                for (int i = 0; i < order.Count; i++)
                    mesh.SetTriangles(tris[order[i]], i);
                mesh.RecalculateBounds();
                // Passing false keeps the CPU-side copy, so the mesh stays readable after upload.
                mesh.UploadMeshData(false);
                return new Model { mesh = mesh, materials = order.ToArray() };
            }
        }

        /// <summary>
        /// Mesh plus materials in submesh order. A default Model has a null mesh, which Get treats
        /// as a cache miss.
        /// </summary>
        public struct Model
        {
            public Mesh mesh;
            public Material[] materials;
        }
    }
}
