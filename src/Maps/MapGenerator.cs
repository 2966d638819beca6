/*
 * Builds a procedural map from a preset and a seed. It starts from a flat grass map and gives each
 * heightmap point a height from fractal Perlin noise, shaped per preset into rolling hills, a
 * meandering river with two fords, a noisy lake basin or stepped cliff tiers. It then flattens the
 * ground around every start, can scatter wells, trees, bushes and rocks, and paints texture
 * layers. Decoration reads heights and slopes through MapBuilder.HeightAt, so it must follow the
 * heightmap pass. AutoPaint must come after Decorate because the forest floor follows tree
 * objects. One System.Random, drawn in a fixed order, supplies every random value in Create.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TAKSuccessor.Maps
{
    public static class MapGenerator
    {
        public enum Preset { Flat, RollingHills, River, Lake, Highlands }

        /// <summary>
        /// Display labels in the same order as Preset, so the int value of a Preset indexes its
        /// label.
        /// </summary>
        public static readonly string[] PresetNames =
        {
            "Flat", "Rolling hills", "River with fords", "Central lake", "Highlands and cliffs",
        };

        /// <summary>
        /// Buckets points into square cells of side cell, so a radius query only scans nearby cells
        /// instead of every point.
        /// </summary>
        public class SpatialGrid
        {
            readonly float cell;
            readonly Dictionary<long, List<Vector2>> cells = new Dictionary<long, List<Vector2>>();
            public SpatialGrid(float cell) { this.cell = cell; }
            /// <summary>
            /// x fills the high 32 bits and z is cast to uint for the low ones, so a negative z
            /// cannot sign-extend over x; (1, -1) gives 0x1FFFFFFFF.
            /// </summary>
            long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }
            public void Add(Vector2 p)
            {
                long k = Key(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell));
                if (!cells.TryGetValue(k, out var l)) { l = new List<Vector2>(); cells[k] = l; }
                l.Add(p);
            }
            public bool AnyWithin(Vector2 p, float r)
            {
                int cx = Mathf.FloorToInt(p.x / cell), cz = Mathf.FloorToInt(p.y / cell);
                // Enough rings of cells to cover r: with cell 4 and r 6, ring is 2 and a 5×5 block
                // is scanned. The test is strict, so a point exactly r away does not count.
                int ring = Mathf.CeilToInt(r / cell);
                float r2 = r * r;
                for (int z = cz - ring; z <= cz + ring; z++)
                    for (int x = cx - ring; x <= cx + ring; x++)
                        if (cells.TryGetValue(Key(x, z), out var l))
                            foreach (var q in l) if ((q - p).sqrMagnitude < r2) return true;
                return false;
            }
        }

        public static MapData Create(string name, int size, Preset preset, int seed, bool decorate)
        {
            var m = MapData.CreateFlat(name, size, "grass");
            // Returns before the Random is made, so seed and decorate are ignored and no AutoPaint
            // runs for Flat.
            if (preset == Preset.Flat) return m; // unmodified flat pad

            var rng = new System.Random(seed);
            // Offsets of up to 1000 move the Perlin sampling window per seed. Reordering these
            // draws, or the meander draw below, changes every map made from an existing seed.
            float ox = (float)rng.NextDouble() * 1000f, oz = (float)rng.NextDouble() * 1000f;
            int n = m.heightRes;
            float half = m.HalfSize;

            if (preset == Preset.River || preset == Preset.Lake)
            {
                m.water = true;
                // The river bed (-3.6), lake bed (-4.5) and kept banks (at least 0.2 and 0.3) are
                // all set against this level.
                m.waterLevel = -1.2f;
            }

            // A gentle sine meander for the river.
            float meander = (float)rng.NextDouble() * 6.28f;

            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    // Grid index to world position: index 0 sits at -half and index n-1 sits size
                    // metres further on.
                    float fx = -half + x / (float)(n - 1) * size;
                    float fz = -half + z / (float)(n - 1) * size;
                    float h = 0f;                                // metres above the datum
                    switch (preset)
                    {
                        case Preset.RollingHills:
                            // Fbm stays within PerlinNoise's range of roughly 0 to 1, so hills run
                            // from about -2.5 to 6.5 m.
                            h = Fbm(fx, fz, ox, oz, 0.012f, 4) * 9f - 2.5f;
                            break;

                        case Preset.River:
                            h = Fbm(fx, fz, ox, oz, 0.014f, 4) * 4f - 0.5f;
                            // Centreline z of the river as a function of x. For size 256 the two
                            // sines swing about ±17.9 m and ±6.4 m.
                            float path = Mathf.Sin(fx * 0.018f + meander) * size * 0.07f
                                       + Mathf.Sin(fx * 0.041f + meander * 2f) * size * 0.025f;
                            float d = Mathf.Abs(fz - path);
                            // A deep channel through the meander, shallowing at the two fords.
                            float width = size * 0.045f + 3f;
                            // Channel floor, 2.4 m under the -1.2 water level; for size 256 the
                            // flat-bottomed channel reaches 14.5 m either side of the centreline.
                            float bed = -3.6f;
                            // Bump is 1 at x = ±22% of size and falls linearly to 0 within 5% of
                            // size either side, marking the two fords.
                            float atFord = Mathf.Max(Bump(fx, -size * 0.22f, size * 0.05f),
                                                     Bump(fx, +size * 0.22f, size * 0.05f));
                            // A full ford raises the bed to -1.55, leaving 0.35 m of water, which
                            // is less than MapGround.WadeDepth.
                            bed = Mathf.Lerp(bed, -1.55f, atFord);
                            // Zero inside the channel, rising smoothly to 1 over the 6 m beyond
                            // it, where the bank takes over.
                            float basin = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - width) / 6f));
                            h = Mathf.Lerp(bed, Mathf.Max(h, 0.2f), basin);
                            break;

                        case Preset.Lake:
                            h = Fbm(fx, fz, ox, oz, 0.013f, 4) * 5f - 0.5f;
                            // Distance from the map centre in units of 20% of size, warped by up
                            // to ±0.25 with a second noise field; swapping ox and oz keeps that
                            // field apart from the hills.
                            float rr = new Vector2(fx, fz).magnitude / (size * 0.2f)
                                     + (Fbm(fx, fz, oz, ox, 0.03f, 2) - 0.5f) * .5f;
                            // Bed at -4.5 where rr ≤ 0.75 and full land from rr 1.35; for size 256
                            // the flat bed reaches about 38 m out before the noise warp.
                            float basin2 = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((rr - 0.75f) / .6f));
                            h = Mathf.Lerp(-4.5f, Mathf.Max(h, 0.3f), basin2);
                            break;

                        case Preset.Highlands:
                            // A stepped massif: ground tiers a few metres apart joined by steep
                            // natural cliffs, over broad smooth hills on top.
                            float tier = Fbm(fx, fz, ox, oz, 0.009f, 4) * 4f;
                            // whole picks the tier from 0 to 3 and frac the position inside it.
                            float whole = Mathf.Floor(tier);
                            float frac = tier - whole;
                            // Flat while frac is below 0.78, then climbs to the next tier by 0.9.
                            // For tier 2.85, (0.85-0.78)/0.12 = 0.58, smoothstep ≈ 0.63, so h ≈
                            // 2.63 × 6 - 9 = 6.75 m before detail.
                            float stepped = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((frac - 0.78f) / 0.12f));
                            h = (whole + stepped) * 6f - 9f + Fbm(fx, fz, oz, ox, 0.05f, 2) * 1.2f;
                            break;
                    }
                    // Keep each camp flat and dry so the fight starts on fair ground.
                    foreach (var s in m.starts)
                    {
                        // Each start is applied in turn, so where camps' areas overlap the clamps
                        // compound.
                        float dist = new Vector2(fx - s.x, fz - s.z).magnitude;
                        // keep is 1 within 8% of size from the camp and fades to 0 at 16%; for
                        // size 256 that is 20.5 m and 41 m.
                        float keep = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - size * 0.08f) / (size * 0.08f)));
                        h = Mathf.Lerp(h, Mathf.Clamp(h, -0.2f, 0.8f), keep);
                    }
                    // Shifts by groundLevel and scales by maxHeight into the 0 to 1 heightmap;
                    // anything outside that range is clipped.
                    m.heights[z, x] = Mathf.Clamp01((h + m.groundLevel) / m.maxHeight);
                }

            if (decorate) Decorate(m, rng);
            // Uses AutoPaint's default seed of 5, not the map seed, so the dirt and dry-grass
            // patches do not change with the seed.
            AutoPaint(m);
            return m;
        }

        /// <summary>
        /// A triangle that is 1 at centre and reaches 0 at width away.
        /// </summary>
        static float Bump(float v, float centre, float width)
        {
            return Mathf.Clamp01(1f - Mathf.Abs(v - centre) / width);
        }

        /// <summary>
        /// Sums octaves that halve in amplitude and grow 2.03 times in frequency. Dividing by the
        /// total weight (1.875 for four octaves) keeps the result in PerlinNoise's range.
        /// </summary>
        static float Fbm(float x, float z, float ox, float oz, float freq, int octaves)
        {
            float v = 0f, amp = 1f, tot = 0f;
            for (int i = 0; i < octaves; i++)
            {
                v += Mathf.PerlinNoise(x * freq + ox, z * freq + oz) * amp;
                tot += amp; amp *= .5f; freq *= 2.03f;
            }
            return v / tot;
        }

        /// <summary>Surface slope in degrees at a point, from a finite difference over the
        /// map's heights.</summary>
        public static float SlopeAt(MapData m, float x, float z)
        {
            // Step of one heightmap cell, but at least 0.5 m.
            float e = Mathf.Max(0.5f, m.size / (float)(m.heightRes - 1));
            float dx = MapBuilder.HeightAt(m, x + e, z) - MapBuilder.HeightAt(m, x - e, z);
            float dz = MapBuilder.HeightAt(m, x, z + e) - MapBuilder.HeightAt(m, x, z - e);
            // Central differences over 2e give the gradient, and atan turns it into degrees: a 1 m
            // rise over 2 m gives about 26.6°.
            return Mathf.Atan(new Vector2(dx, dz).magnitude / (2f * e)) * Mathf.Rad2Deg;
        }

        /// <summary>Paints terrain texture layers by slope, height, water and tree proximity.</summary>
        public static void AutoPaint(MapData m, int seed = 5)
        {
            // Index in this array is the third index of w; the filter below keeps this order.
            var order = new[] { "grass", "grass_dry", "dirt", "forest_floor", "sand", "rock", "cliff", "snow" };
            int L = order.Length;
            int n = m.alphaRes;
            var w = new float[n, n, L];
            float cw = m.Width / (float)n, cl = m.Length / (float)n;
            float salt = seed * 13.7f;

            // Tree density per layer cell, so the forest floor lies under the canopy.
            var trees = TreeDensity(m, n);

            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    // Samples the world point at the centre of each layer cell.
                    float px = -m.HalfSize + (x + 0.5f) * cw;
                    float pz = -m.HalfLength + (z + 0.5f) * cl;
                    float h = MapBuilder.HeightAt(m, px, pz);
                    float slope = SlopeAt(m, px, pz);

                    // Cliff fades in between 30° and 40°. Rock covers 18° to 28° and gives way to
                    // cliff above.
                    float cliff = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(30f, 40f, slope));
                    float rock = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(18f, 28f, slope)) * (1f - cliff);
                    // The InverseLerp bounds are reversed, so sand is full at waterLevel + 0.3 and
                    // below, and zero above waterLevel + 1.1.
                    float shore = m.water
                        ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(m.waterLevel + 1.1f, m.waterLevel + 0.3f, h))
                        : 0f;
                    float high = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(20f, 26f, h)) * (1f - cliff);
                    // Share left over for the flat layers once steep, shore and high ground have
                    // taken theirs.
                    float flat = (1f - cliff) * (1f - rock) * (1f - shore) * (1f - high);

                    float canopy = trees[z, x] * flat;
                    // Noise patches on the open flat, away from the canopy...
                    float dirt = Mathf.Clamp01((Mathf.PerlinNoise(px * .05f + salt, pz * .05f) - .62f) * 4f) * flat * (1f - canopy);
                    // ...and a second, coarser patchwork where the first is absent.
                    float dryGrass = Mathf.Clamp01((Mathf.PerlinNoise(px * .03f, pz * .03f + salt) - .55f) * 3f)
                                     * flat * (1f - canopy) * (1f - dirt);
                    // Plain grass takes whatever flat share the canopy and patches leave, floored
                    // at zero.
                    float under = Mathf.Max(0f, flat - canopy - dirt - dryGrass);

                    w[z, x, 0] = under;     // grass
                    w[z, x, 1] = dryGrass;  // grass_dry
                    w[z, x, 2] = dirt;      // dirt
                    w[z, x, 3] = canopy;    // forest_floor
                    w[z, x, 4] = shore;     // sand
                    w[z, x, 5] = rock;      // rock
                    w[z, x, 6] = cliff;     // cliff
                    w[z, x, 7] = high;      // snow
                }

            // Keep only layers that actually take part (always the first), in order.
            var used = new List<int>();
            for (int i = 0; i < L; i++)
            {
                float peak = 0f;
                // The row loop stops once a layer reaches 0.05, so a visible layer is not scanned
                // to the end.
                for (int z = 0; z < n && peak < .05f; z++)
                    for (int x = 0; x < n; x++)
                        if (w[z, x, i] > peak) peak = w[z, x, i];
                // Grass is always kept, so layer 0 exists for the fallback below.
                if (peak >= .05f || i == 0) used.Add(i);
            }

            m.layers = new string[used.Count];
            for (int i = 0; i < used.Count; i++) m.layers[i] = order[used[i]];

            m.splat = new float[n, n, used.Count];
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    float sum = 0f;
                    for (int i = 0; i < used.Count; i++) sum += w[z, x, used[i]];
                    // A cell with no weight gets full weight on the first kept layer, grass.
                    if (sum < 0.0001f) { m.splat[z, x, 0] = 1f; continue; } // never all-zero
                    // Normalises each cell's kept weights to sum to 1.
                    for (int i = 0; i < used.Count; i++) m.splat[z, x, i] = w[z, x, used[i]] / sum;
                }
        }

        /// <summary>Per-cell tree density on the splat grid, so the forest floor lies under
        /// the crowns.</summary>
        static float[,] TreeDensity(MapData m, int n)
        {
            var d = new float[n, n];
            // Layer cells per metre along each axis.
            float kx = n / (float)m.Width, kz = n / (float)m.Length;
            foreach (var o in m.objects)
            {
                var kind = o != null ? MapCatalog.GetKind(o.kind) : null;
                // Skips null objects, kinds the catalogue lacks, and any kind that is not a tree.
                if (kind == null || kind.category != MapCatalog.Category.Tree) continue;
                // Crown radius of 3 m times scale, measured in x cells and used for both axes.
                float rad = 3f * o.scale * kx; // crown radius in cells
                int cx = (int)((o.x + m.HalfSize) * kx);
                int cz = (int)((o.z + m.HalfLength) * kz);
                int span = Mathf.CeilToInt(rad);
                for (int z = cz - span; z <= cz + span; z++)
                    for (int x = cx - span; x <= cx + span; x++)
                    {
                        if (x < 0 || z < 0 || x >= n || z >= n) continue;
                        float dist = Mathf.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz));
                        // Linear falloff from the trunk cell; multiplying by 1.6 saturates the
                        // inner 37.5% of the crown, and Max stops overlapping crowns from adding
                        // up.
                        float f = 1f - dist / rad;
                        if (f > 0f) d[z, x] = Mathf.Max(d[z, x], Mathf.Clamp01(f * 1.6f));
                    }
            }
            return d;
        }

        /// <summary>Mana wells, forest and scattered rock, kept clear of the camps.</summary>
        public static void Decorate(MapData m, System.Random rng)
        {
            // Regeneration must not stack: catalogue pieces and wells are re-rolled, while
            // pieces outside the catalogue are kept.
            m.objects.RemoveAll(o => o != null && (MapCatalog.GetKind(o.kind) != null
                                                || o.kind == "manaWell"));
            float half = m.HalfSize;
            var wells = new List<Vector2>();

            // Rejects points within 9% of size plus r of any start, or within 5 m plus r of any
            // well added so far.
            bool Clear(Vector2 p, float r)
            {
                foreach (var s in m.starts)
                {
                    var q = p - new Vector2(s.x, s.z);
                    if (q.sqrMagnitude < (m.size * 0.09f + r)
                                       * (m.size * 0.09f + r)) return false;
                }
                foreach (var w in wells)
                {
                    var q = p - w;
                    if (q.sqrMagnitude < (5f + r) * (5f + r))
                        return false;
                }
                return true;
            }

            // Two mana wells beside each camp, one on either flank.
            foreach (var s in m.starts)
            {
                // Facing from rot in degrees: rot 0 faces +z and side is then +x.
                var fwd = new Vector2(Mathf.Sin(s.rot * Mathf.Deg2Rad), Mathf.Cos(s.rot * Mathf.Deg2Rad));
                var side = new Vector2(fwd.y, -fwd.x);
                var camp = new Vector2(s.x, s.z);
                // Camp wells go 9 m to either side and 1 m forward, with no Clear or Placeable
                // check.
                wells.Add(camp + side * 9f
                               + fwd * 1f);
                wells.Add(camp - side * 9f
                               + fwd * 1f);
            }

            // More wells across the map, each a dry pair mirrored about the centre, one pair
            // per 128 m of map size.
            int extraWells = Mathf.Max(1, m.size / 128);
            // Integer division: size 256 gives 2 pairs, and any size under 256 gives 1.
            for (int i = 0; i < extraWells; i++)
            {
                // Evenly spaced fractions; two pairs give t = 1/3 and 2/3.
                float t = (i + 1f) / (extraWells + 1f);
                var start = new Vector2(Mathf.Lerp(-half * 0.75f, half * 0.75f, t), -half * 0.15f);
                foreach (var around in new[] { start, -start })
                {
                    // Where FindDry finds no spot that well is dropped, so a pair can come out as
                    // one well.
                    var spot = FindDry(m, around, 14f, rng);
                    if (spot.HasValue) wells.Add(spot.Value);
                }
            }

            foreach (var w in wells)
                m.objects.Add(new MapObject
                {
                    kind = "manaWell",
                    x = w.x,
                    z = w.y,
                });

            float area = m.Width * (float)m.Length;

            // Forest: groves where a noise field runs high, with the odd straggler elsewhere.
            int trees = (int)(area / 9f);
            float treeSalt = (float)rng.NextDouble() * 500f;
            // One grid for every kind in the pass: a pine's radius must see an oak planted first.
            var treeGrid = new SpatialGrid(4f);
            // Pines most common, then oaks, birch the rarest.
            string[] species = { "pine", "pine", "oak",
                                 "birch", "pine", "oak" };
            for (int i = 0; i < trees; i++)
            {
                // Uniform over the map with a 3 m margin from each edge.
                var p = new Vector2(((float)rng.NextDouble() - .5f) * (m.Width - 6f),
                                    ((float)rng.NextDouble() - .5f) * (m.Length - 6f));
                float band = Mathf.PerlinNoise(p.x * 0.025f + treeSalt, p.y * 0.025f + treeSalt);
                bool grove = band > 0.62f;
                // Outside groves only 1.2% of candidates go on.
                if (!grove && rng.NextDouble() > 0.012) continue;
                if (!Clear(p, 4f) || !Placeable(m, p, 24f)) continue;

                // Grove picks: pine 3 in 6, oak 2 in 6, birch 1 in 6. Stragglers are half oak and
                // half deadTree.
                string kind = grove ? species[rng.Next(species.Length)]
                                    : rng.NextDouble() < .5 ? "oak"
                                    : "deadTree";
                var def = MapCatalog.GetKind(kind);
                // Size drawn from the kind's own range.
                float scale = Mathf.Lerp(def.minScale, def.maxScale, (float)rng.NextDouble());
                // Keep the kind's spacing from everything already planted.
                if (treeGrid.AnyWithin(p, def.spacing * scale)) continue;
                // Only trees and stones go into the grid; bushes do not.
                treeGrid.Add(p);
                m.objects.Add(new MapObject
                {
                    kind = kind, x = p.x, z = p.y,
                    rot = (float)rng.NextDouble() * 360f, scale = scale, variant = rng.Next(4),
                });

                // Scrub grows beside some grove trees.
                if (grove && rng.NextDouble() < .35)
                {
                    // Offset of up to 2 m each way from the tree.
                    var b = p + new Vector2(((float)rng.NextDouble() - .5f) * 4f,
                                            ((float)rng.NextDouble() - .5f) * 4f);
                    if (Placeable(m, b, 26f) && !treeGrid.AnyWithin(b, 1.2f))
                        m.objects.Add(new MapObject
                        {
                            kind = "bush", x = b.x, z = b.y,
                            rot = (float)rng.NextDouble() * 360f,
                            scale = .7f + (float)rng.NextDouble() * .6f, variant = rng.Next(4),
                        });
                }
            }

            // Scattered rock, never in a camp.
            int stones = (int)(area / 260f);
            var stoneKinds = new[] { "rockSmall", "rockSmall",
                                     "boulder", "rockCluster" };
            for (int i = 0; i < stones; i++)
            {
                var p = new Vector2(((float)rng.NextDouble() - .5f) * (m.Width - 6f),
                                    ((float)rng.NextDouble() - .5f) * (m.Length - 6f));
                // Stones need 3 m from every tree and stone so far; adding them to the grid spaces
                // them from each other too.
                if (!Clear(p, 3f) || !Placeable(m, p, 34f) || treeGrid.AnyWithin(p, 3f)) continue;
                string kind = stoneKinds[rng.Next(stoneKinds.Length)];
                treeGrid.Add(p);
                m.objects.Add(new MapObject
                {
                    kind = kind, x = p.x, z = p.y, rot = (float)rng.NextDouble() * 360f,
                    scale = .8f + (float)rng.NextDouble() * .5f, variant = rng.Next(4),
                });
            }
        }

        static bool Placeable(MapData m, Vector2 p, float maxSlope)
        {
            // Keeps a 2 m margin from each map edge.
            if (Mathf.Abs(p.x) > m.HalfSize - 2f || Mathf.Abs(p.y) > m.HalfLength - 2f) return false;
            float h = MapBuilder.HeightAt(m, p.x, p.y);
            // Needs ground at least 0.3 m above the water level.
            if (m.water && h < m.waterLevel + 0.3f) return false;
            return SlopeAt(m, p.x, p.y) <= maxSlope;
        }

        static Vector2? FindDry(MapData m, Vector2 around, float radius, System.Random rng)
        {
            // Tries the given point first, then up to 40 random points in a square of side 2 ×
            // radius. How many draws are spent depends on the terrain, which changes every later
            // draw in Decorate.
            if (Placeable(m, around, 12f)) return around;
            for (int i = 0; i < 40; i++)
            {
                var p = around + new Vector2(((float)rng.NextDouble() - .5f) * 2f * radius,
                                             ((float)rng.NextDouble() - .5f) * 2f * radius);
                if (Placeable(m, p, 12f)) return p;
            }
            return null;
        }
    }
}
