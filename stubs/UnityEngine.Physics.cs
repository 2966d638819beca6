// Stand-in for Unity's Physics module (colliders, rays, overlaps, primitives) and Terrain module
// (Terrain, TerrainData, TerrainCollider, TerrainLayer). Rays and overlaps are real: box, sphere and
// capsule colliders by their shapes in local space (a capsule by its box), terrain by its heights.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }

    /// <summary>Only Collide is used (the engine's value).</summary>
    public enum QueryTriggerInteraction { Collide = 2 }

    public struct RaycastHit
    {
        internal Collider c; internal Vector3 p; internal float d;
        public Collider collider => c;
        public Vector3 point => p;
        public float distance => d;
    }

    public class Collider : Component
    {
        internal static int made;                            // colliders constructed so far: new ones renew Physics' list
        public Collider() { made++; }

        public bool enabled = true;
        public bool isTrigger;

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Vector3 o = ray.GetPoint(0f), d = ray.direction.normalized;
            if (!Hit(o, d, maxDistance, out float t)) return false;
            hit = new RaycastHit { c = this, p = o + d * t, d = t };
            return true;
        }

        internal bool Live => this != null && enabled && gameObject.activeInHierarchy;

        /// <summary>Distance along the unit direction d from o to the first entry into this collider.</summary>
        internal virtual bool Hit(Vector3 o, Vector3 d, float max, out float t) { t = 0f; return false; }
        internal virtual void WorldBox(out Vector3 min, out Vector3 max) { min = max = transform.position; }
        /// <summary>True when this collider touches the world box min..max (by its world bounds).</summary>
        internal virtual bool Overlaps(Vector3 min, Vector3 max)
        {
            WorldBox(out Vector3 a, out Vector3 b);
            return a.x <= max.x && b.x >= min.x && a.y <= max.y && b.y >= min.y && a.z <= max.z && b.z >= min.z;
        }

        // ---- shared shape tests, in the collider's local space --------------------------------
        internal bool LocalBoxHit(Vector3 c, Vector3 half, Vector3 o, Vector3 d, float max, out float t)
        {
            Vector3 lo = transform.InverseTransformPoint(o) - c, ld = transform.InverseTransformVector(d);
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-12f) { if (Math.Abs(lo[i]) > half[i]) return false; continue; }
                float a = (-half[i] - lo[i]) / ld[i], b = (half[i] - lo[i]) / ld[i];
                t0 = Math.Max(t0, Math.Min(a, b)); t1 = Math.Min(t1, Math.Max(a, b));
            }
            // A ray that starts inside the shape does not hit it, as in the engine.
            if (!(t0 <= t1) || t0 < 0f || t0 > max) return false;
            t = t0;
            return true;
        }

        internal void LocalBoxBounds(Vector3 c, Vector3 half, out Vector3 min, out Vector3 max) => Physics.Aabb(transform.TransformPoint, c, half, out min, out max);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        internal override bool Hit(Vector3 o, Vector3 d, float max, out float t) => LocalBoxHit(Vector3.zero, size * 0.5f, o, d, max, out t);
        internal override void WorldBox(out Vector3 min, out Vector3 max) => LocalBoxBounds(Vector3.zero, size * 0.5f, out min, out max);
    }

    public class SphereCollider : Collider
    {
        internal float radius = 0.5f;                        // set by CreatePrimitive only
        internal override bool Hit(Vector3 o, Vector3 d, float max, out float t)
        {
            // Solved in local space, so a scaled sphere is an ellipsoid, as in the engine.
            Vector3 lo = transform.InverseTransformPoint(o), ld = transform.InverseTransformVector(d);
            float a = Vector3.Dot(ld, ld), b = Vector3.Dot(lo, ld), c = lo.sqrMagnitude - radius * radius;
            float disc = b * b - a * c;
            t = 0f;
            if (c <= 0f || disc < 0f || a <= 0f) return false;
            t = (-b - (float)Math.Sqrt(disc)) / a;
            return t >= 0f && t <= max;
        }
        internal override void WorldBox(out Vector3 min, out Vector3 max) => LocalBoxBounds(Vector3.zero, Vector3.one * radius, out min, out max);
    }

    /// <summary>Upright (Y) capsule, tested as the box around it.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        Vector3 Half => new Vector3(radius, Math.Max(height * 0.5f, radius), radius);
        internal override bool Hit(Vector3 o, Vector3 d, float max, out float t) => LocalBoxHit(center, Half, o, d, max, out t);
        internal override void WorldBox(out Vector3 min, out Vector3 max) => LocalBoxBounds(center, Half, out min, out max);
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData;

        Vector3 Origin => transform.position;

        internal override void WorldBox(out Vector3 min, out Vector3 max)
        {
            min = Origin; max = terrainData != null ? min + terrainData.size : min;
        }

        /// <summary>World height of the ground at x, z; false off the terrain.</summary>
        internal bool HeightAt(float x, float z, out float y)
        {
            Vector3 o = Origin; y = o.y;
            if (terrainData == null) return false;
            Vector3 s = terrainData.size;
            if (x < o.x || z < o.z || x > o.x + s.x || z > o.z + s.z) return false;
            y = o.y + terrainData.Height(x - o.x, z - o.z);
            return true;
        }

        // March along the ray over the heightfield in half-sample steps, then refine by halving.
        internal override bool Hit(Vector3 o, Vector3 d, float max, out float t)
        {
            t = 0f;
            if (terrainData == null) return false;
            WorldBox(out Vector3 lo, out Vector3 hi);
            float t0 = 0f, t1 = max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                t0 = Math.Max(t0, Math.Min(a, b)); t1 = Math.Min(t1, Math.Max(a, b));
            }
            if (t0 > t1) return false;
            Vector3 s = terrainData.size;
            float step = Math.Max(0.01f, Math.Min(s.x, s.z) / Math.Max(1, terrainData.heightmapResolution - 1) * 0.5f);
            float Above(float u) { Vector3 p = o + d * u; HeightAt(p.x, p.z, out float h); return p.y - h; }
            float prev = t0, fPrev = Above(t0);
            for (float u = Math.Min(t0 + step, t1); ; u = Math.Min(u + step, t1))
            {
                float f = Above(u);
                if (fPrev > 0f && f <= 0f)
                {
                    float a = prev, b = u;
                    for (int k = 0; k < 24; k++) { float m = (a + b) * 0.5f; if (Above(m) > 0f) a = m; else b = m; }
                    t = b;
                    return true;
                }
                if (u >= t1) return false;
                prev = u; fPrev = f;
            }
        }

        // The heightfield is solid underneath: the box touches when the ground under it reaches its bottom.
        internal override bool Overlaps(Vector3 min, Vector3 max)
        {
            if (terrainData == null || !base.Overlaps(min, max)) return false;
            Vector3 o = Origin, s = terrainData.size;
            float step = Math.Max(0.01f, Math.Min(s.x, s.z) / Math.Max(1, terrainData.heightmapResolution - 1));
            float x0 = Math.Max(min.x, o.x), x1 = Math.Min(max.x, o.x + s.x), z0 = Math.Max(min.z, o.z), z1 = Math.Min(max.z, o.z + s.z);
            for (float x = x0; ; x = Math.Min(x + step, x1))
            {
                for (float z = z0; ; z = Math.Min(z + step, z1))
                {
                    if (HeightAt(x, z, out float h) && h >= min.y) return true;
                    if (z >= z1) break;
                }
                if (x >= x1) return false;
            }
        }
    }

    public static class Physics
    {
        const int IgnoreRaycastLayer = 2;
        static Collider[] all = new Collider[0], ground = new Collider[0];
        static int listFrame = -1, listMade = -1;

        /// <summary>The scene's colliders (active objects; enabled checked at use), renewed each frame
        /// and whenever a collider was made; the ground is the terrain and colliders named "Ground".</summary>
        internal static Collider[] All { get { Renew(); return all; } }
        internal static Collider[] Ground { get { Renew(); return ground; } }
        static void Renew()
        {
            if (listFrame == Time.frameCount && listMade == Collider.made) return;
            listFrame = Time.frameCount; listMade = Collider.made;
            all = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None);
            ground = Array.FindAll(all, c => c is TerrainCollider || c.gameObject.name == "Ground");
        }

        /// <summary>Height of the ground at x, z nearest to yRef (terrain or a "Ground" collider's top).</summary>
        internal static bool GroundAt(float x, float z, float yRef, out float y)
        {
            bool found = false; y = yRef;
            foreach (Collider c in Ground)
            {
                if (!c.Live) continue;
                float h;
                if (c is TerrainCollider tc) { if (!tc.HeightAt(x, z, out h)) continue; }
                else
                {
                    c.WorldBox(out Vector3 lo, out Vector3 hi);
                    if (!c.Hit(new Vector3(x, hi.y + 1f, z), Vector3.down, hi.y - lo.y + 2f, out float t)) continue;
                    h = hi.y + 1f - t;
                }
                if (!found || Math.Abs(h - yRef) < Math.Abs(y - yRef)) y = h;
                found = true;
            }
            return found;
        }

        /// <summary>World box around the local box center ± half, through toWorld.</summary>
        internal static void Aabb(Func<Vector3, Vector3> toWorld, Vector3 center, Vector3 half, out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue); max = -min;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = toWorld(center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
        }

        /// <summary>Nearest hit; layers other than Ignore Raycast, triggers included.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit h in Cast(ray, maxDistance, ~(1 << IgnoreRaycastLayer), true))
                if (!any || h.d < hitInfo.d) { hitInfo = h; any = true; }
            return any;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(ray, maxDistance, layerMask, queryTriggerInteraction == QueryTriggerInteraction.Collide).ToArray();

        static List<RaycastHit> Cast(Ray ray, float max, int mask, bool triggers)
        {
            var hits = new List<RaycastHit>();
            Vector3 o = ray.GetPoint(0f), d = ray.direction.normalized;
            foreach (Collider c in All)
                if (c.Live && (triggers || !c.isTrigger) && (mask & (1 << c.gameObject.layer)) != 0 && c.Hit(o, d, max, out float t))
                    hits.Add(new RaycastHit { c = c, p = o + d * t, d = t });
            return hits;
        }

        /// <summary>Colliders touching an axis-aligned box, all layers, triggers included.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents)
        {
            Vector3 min = center - halfExtents, max = center + halfExtents;
            return Array.FindAll(All, c => c.Live && c.Overlaps(min, max));
        }
    }

    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>A primitive as the engine makes it: mesh, renderer with a default material, collider
        /// (cube: box of size 1; sphere: radius 0.5; cylinder: a capsule of radius 0.5, height 2).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!primitiveMeshes.TryGetValue(type, out Mesh mesh) || mesh == null)
                primitiveMeshes[type] = mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }

        // Each shape is turned about Y from a profile of (radius, height) points, top to bottom.
        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            float[] r, y; int slices = 16; float phase = 0f;
            if (type == PrimitiveType.Cube) { r = new[] { 0f, 0.70710678f, 0.70710678f, 0f }; y = new[] { 0.5f, 0.5f, -0.5f, -0.5f }; slices = 4; phase = (float)Math.PI / 4f; }
            else if (type == PrimitiveType.Cylinder) { r = new[] { 0f, 0.5f, 0.5f, 0f }; y = new[] { 1f, 1f, -1f, -1f }; }
            else
            {
                r = new float[9]; y = new float[9];
                for (int i = 0; i < 9; i++) { double a = Math.PI * i / 8; r[i] = 0.5f * (float)Math.Sin(a); y[i] = 0.5f * (float)Math.Cos(a); }
            }
            var v = new Vector3[r.Length * slices];
            var tri = new List<int>();
            for (int i = 0; i < r.Length; i++)
                for (int j = 0; j < slices; j++)
                {
                    double a = phase + j * 2 * Math.PI / slices;
                    v[i * slices + j] = new Vector3(r[i] * (float)Math.Cos(a), y[i], r[i] * (float)Math.Sin(a));
                    if (i == 0) continue;
                    // ring i-1 above ring i; clockwise seen from outside
                    int a0 = (i - 1) * slices + j, d0 = (i - 1) * slices + (j + 1) % slices, b0 = a0 + slices, c0 = d0 + slices;
                    tri.AddRange(new[] { a0, d0, b0, b0, d0, c0 });
                }
            var m = new Mesh { name = type.ToString() };
            m.vertices = v;
            m.triangles = tri.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }

    // ---- Terrain -----------------------------------------------------------------------------

    public class TerrainLayer : Object
    {
        public Texture2D diffuseTexture;
        public Vector2 tileSize;
    }

    /// <summary>Heights (0..1 of size.y) and alphamaps, indexed [y (z), x] as in the engine.</summary>
    public class TerrainData : Object
    {
        int res = 33, alphaRes = 512;
        float[,] heights = new float[33, 33];
        float[,,] alphas;

        public int heightmapResolution
        {
            get => res;
            set { res = Math.Max(2, value); heights = new float[res, res]; }
        }
        public int alphamapResolution { get => alphaRes; set { alphaRes = Math.Max(1, value); alphas = null; } }
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];

        public void SetHeights(int xBase, int yBase, float[,] h)
        {
            for (int y = 0; y < h.GetLength(0); y++)
                for (int x = 0; x < h.GetLength(1); x++)
                    if (y + yBase >= 0 && y + yBase < res && x + xBase >= 0 && x + xBase < res)
                        heights[y + yBase, x + xBase] = Math.Clamp(h[y, x], 0f, 1f);
        }
        public void SetHeightsDelayLOD(int xBase, int yBase, float[,] h) => SetHeights(xBase, yBase, h);
        public void SyncHeightmap() { }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            int layers = Math.Max(1, terrainLayers?.Length ?? 0);
            if (alphas == null || alphas.GetLength(2) != layers) alphas = new float[alphaRes, alphaRes, layers];
            for (int j = 0; j < map.GetLength(0); j++)
                for (int i = 0; i < map.GetLength(1); i++)
                    for (int l = 0; l < Math.Min(layers, map.GetLength(2)); l++)
                        if (j + y >= 0 && j + y < alphaRes && i + x >= 0 && i + x < alphaRes) alphas[j + y, i + x, l] = map[j, i, l];
        }

        /// <summary>Height above the terrain's origin at local x, z (bilinear, clamped to the edges).</summary>
        internal float Height(float lx, float lz)
        {
            Vector3 s = size;
            float u = Math.Clamp(s.x > 0f ? lx / s.x : 0f, 0f, 1f) * (res - 1), v = Math.Clamp(s.z > 0f ? lz / s.z : 0f, 0f, 1f) * (res - 1);
            int x0 = Math.Min((int)u, res - 2), z0 = Math.Min((int)v, res - 2);
            float fx = u - x0, fz = v - z0;
            float a = heights[z0, x0] + (heights[z0, x0 + 1] - heights[z0, x0]) * fx;
            float b = heights[z0 + 1, x0] + (heights[z0 + 1, x0 + 1] - heights[z0 + 1, x0]) * fx;
            return (a + (b - a) * fz) * s.y;
        }
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData;
        public Material materialTemplate;

        /// <summary>Ground height under a world point, relative to the terrain's own y.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            Vector3 o = transform.position;
            return terrainData.Height(worldPosition.x - o.x, worldPosition.z - o.z);
        }
    }
}
