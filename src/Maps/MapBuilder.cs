using System;
using System.Collections.Generic;
using UnityEngine;

namespace TAKSuccessor.Maps
{
    /// <summary>
    /// Turns a MapData into things in the world - the terrain, the edge band round it - and
    /// into pictures: the minimap's ground colours and the preview in the map lists.
    /// </summary>
    public static class MapBuilder
    {
        /// <summary>Metres of ground one layer texture covers before it repeats.</summary>
        const float TileSize = 8f;

        static readonly Color SkirtColor = new Color(0.2f, 0.22f, 0.15f);
        static readonly Color WaterColor = new Color(0.13f, 0.3f, 0.45f);

        /// <summary>One terrain layer per layer id, shared by every map and terrain.</summary>
        static readonly Dictionary<string, TerrainLayer> layerCache = new Dictionary<string, TerrainLayer>();

        /// <summary>
        /// The map's terrain with its collider under parent. The object is named "Ground", the
        /// name placement checks skip when they look for obstacles.
        /// </summary>
        public static Terrain CreateTerrain(MapData m, Transform parent)
        {
            var go = new GameObject("Ground");
            go.transform.SetParent(parent, false);
            go.transform.position = TerrainPosition(m);
            var data = MakeTerrainData(m);
            var t = go.AddComponent<Terrain>();
            t.terrainData = data;
            go.AddComponent<TerrainCollider>().terrainData = data;
            Configure(t);
            return t;
        }

        /// <summary>Fresh terrain data holding the map's heights, layers and weights.</summary>
        public static TerrainData MakeTerrainData(MapData m)
        {
            var d = new TerrainData();
            // The resolutions go first: a new heightmap resolution resizes the terrain.
            d.heightmapResolution = m.heightRes;
            d.alphamapResolution = m.alphaRes;
            d.size = new Vector3(m.Width, m.maxHeight, m.Length);
            d.SetHeights(0, 0, m.heights);
            // The layers must be in place before the weights, which are counted against them.
            d.terrainLayers = LayersFor(m);
            d.SetAlphamaps(0, 0, m.splat);
            return d;
        }

        /// <summary>The terrain's corner: the map is centred on the origin and height 0 lies
        /// groundLevel metres below normal ground.</summary>
        public static Vector3 TerrainPosition(MapData m)
        {
            return new Vector3(-m.HalfSize, -m.groundLevel, -m.HalfLength);
        }

        /// <summary>How a map terrain draws: with the material under
        /// Resources/MapMaterials/Terrain when there is one, else the engine's default.</summary>
        public static void Configure(Terrain t)
        {
            var mat = Resources.Load<Material>("MapMaterials/Terrain");
            if (mat != null) t.materialTemplate = mat;
        }

        /// <summary>A terrain layer for each of the map's layer ids: the texture under
        /// Resources/MapTextures/&lt;id&gt;, else a plain texture in the layer's colour.</summary>
        public static TerrainLayer[] LayersFor(MapData m)
        {
            var result = new TerrainLayer[m.layers.Length];
            for (int i = 0; i < result.Length; i++)
            {
                string id = m.layers[i] ?? "";
                if (!layerCache.TryGetValue(id, out var layer) || layer == null)
                {
                    var tex = Resources.Load<Texture2D>("MapTextures/" + id);
                    if (tex == null)
                    {
                        tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "Plain_" + id };
                        var px = new Color32[16];
                        for (int p = 0; p < px.Length; p++) px[p] = LayerColor(id);
                        tex.SetPixels32(px);
                        tex.Apply();
                    }
                    layer = new TerrainLayer { name = id, diffuseTexture = tex, tileSize = new Vector2(TileSize, TileSize) };
                    layerCache[id] = layer;
                }
                result[i] = layer;
            }
            return result;
        }

        /// <summary>
        /// The edge band: a ring that runs from the terrain's edge, at the edge's height, out to
        /// normal ground level, so the map does not end in a drop into nothing.
        /// </summary>
        public static GameObject CreateSkirt(MapData m, Transform parent)
        {
            var go = new GameObject("Skirt");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = NatureMeshes.MaterialFor(SkirtColor);
            UpdateSkirt(go, m);
            return go;
        }

        /// <summary>Rebuilds the band's mesh to follow the map's size and edge heights.</summary>
        public static void UpdateSkirt(GameObject skirt, MapData m)
        {
            if (skirt == null) return;
            // One inner point about every 2 m along each side; the outer ring is the inner one
            // scaled out from the centre, which also gives the corners.
            int seg = Mathf.Max(8, Mathf.CeilToInt(m.Span / 2f)), n = 4 * seg;
            float hx = m.HalfSize, hz = m.HalfLength, band = Mathf.Max(60f, m.Span * 0.5f);
            var v = new Vector3[2 * n];
            var uv = new Vector2[2 * n];
            var tri = new int[6 * n];
            for (int i = 0; i < n; i++)
            {
                // Round the square anticlockwise seen from above: south, east, north, west.
                int side = i / seg;
                float t = (i % seg) / (float)seg;
                float x = side == 0 ? Mathf.Lerp(-hx, hx, t) : side == 1 ? hx : side == 2 ? Mathf.Lerp(hx, -hx, t) : -hx;
                float z = side == 0 ? -hz : side == 1 ? Mathf.Lerp(-hz, hz, t) : side == 2 ? hz : Mathf.Lerp(hz, -hz, t);
                v[i] = new Vector3(x, HeightAt(m, x, z), z);
                v[n + i] = new Vector3(x * (hx + band) / hx, 0f, z * (hz + band) / hz);
                uv[i] = new Vector2(x / TileSize, z / TileSize);
                uv[n + i] = new Vector2(v[n + i].x / TileSize, v[n + i].z / TileSize);
                // Two triangles to the next point, wound clockwise seen from above (facing up).
                int j = (i + 1) % n, k = 6 * i;
                tri[k] = i; tri[k + 1] = j; tri[k + 2] = n + i;
                tri[k + 3] = j; tri[k + 4] = n + j; tri[k + 5] = n + i;
            }
            var mesh = new Mesh { name = "Skirt" };
            mesh.vertices = v;
            mesh.uv = uv;
            mesh.triangles = tri;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var mf = skirt.GetComponent<MeshFilter>();
            var old = mf.sharedMesh;
            mf.sharedMesh = mesh;
            if (old != null) UnityEngine.Object.Destroy(old);
        }

        /// <summary>The map's ground height in metres at a world point, interpolated between
        /// the four nearest heightmap points; points off the map take the nearest edge.</summary>
        public static float HeightAt(MapData m, float x, float z)
        {
            int n = m.heightRes - 1;
            float gx = Mathf.Clamp((x + m.HalfSize) / m.Width * n, 0f, n);
            float gz = Mathf.Clamp((z + m.HalfLength) / m.Length * n, 0f, n);
            int x0 = Mathf.Min((int)gx, n - 1), z0 = Mathf.Min((int)gz, n - 1);
            float fx = gx - x0, fz = gz - z0;
            var h = m.heights;
            float south = h[z0, x0] + (h[z0, x0 + 1] - h[z0, x0]) * fx;
            float north = h[z0 + 1, x0] + (h[z0 + 1, x0 + 1] - h[z0 + 1, x0]) * fx;
            return (south + (north - south) * fz) * m.maxHeight - m.groundLevel;
        }

        /// <summary>
        /// Ground colours for a res × res grid over the Span × Span square centred on the origin
        /// (the fog grid), row by row from the south: the layers' colours mixed by their weights,
        /// shaded by the slope, under the water's colour where it lies.
        /// </summary>
        public static Color32[] GroundColors(MapData m, int res)
        {
            var colors = new Color[m.layers.Length];
            for (int l = 0; l < colors.Length; l++) colors[l] = LayerColor(m.layers[l]);
            var result = new Color32[res * res];
            float step = (float)m.Span / res, half = m.Span * 0.5f;
            // The slope is read over one heightmap cell.
            float e = m.Width / (float)(m.heightRes - 1);
            for (int iz = 0; iz < res; iz++)
                for (int ix = 0; ix < res; ix++)
                {
                    float x = -half + (ix + 0.5f) * step, z = -half + (iz + 0.5f) * step;
                    if (Mathf.Abs(x) > m.HalfSize || Mathf.Abs(z) > m.HalfLength)
                    {
                        result[iz * res + ix] = SkirtColor;
                        continue;
                    }
                    int ax = Mathf.Clamp((int)((x + m.HalfSize) / m.Width * m.alphaRes), 0, m.alphaRes - 1);
                    int az = Mathf.Clamp((int)((z + m.HalfLength) / m.Length * m.alphaRes), 0, m.alphaRes - 1);
                    Color c = Color.black;
                    for (int l = 0; l < colors.Length; l++) c += colors[l] * m.splat[az, ax, l];
                    // Light from the north-west: ground falling away from it is darker.
                    float h = HeightAt(m, x, z);
                    float fall = HeightAt(m, x - e, z + e) - HeightAt(m, x + e, z - e);
                    c *= Mathf.Clamp(1f - fall / e * 0.35f, 0.55f, 1.3f);
                    if (m.water && h < m.waterLevel)
                        c = Color.Lerp(c, WaterColor, 0.55f + 0.45f * Mathf.Clamp01((m.waterLevel - h) / WaterSurface.MaxDepth));
                    c.a = 1f;
                    result[iz * res + ix] = c;
                }
            return result;
        }

        /// <summary>A size × size PNG of the map seen from above, north up: its ground colours
        /// (see GroundColors).</summary>
        public static byte[] PreviewPng(MapData m, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.SetPixels32(GroundColors(m, size));
            tex.Apply();
            byte[] png = ImageConversion.EncodeToPNG(tex);
            UnityEngine.Object.Destroy(tex);
            return png;
        }

        static Color LayerColor(string id)
        {
            var layer = Array.Find(MapCatalog.Layers, l => l.id == id);
            return layer != null ? layer.color : new Color(0.5f, 0.5f, 0.5f);
        }
    }
}
