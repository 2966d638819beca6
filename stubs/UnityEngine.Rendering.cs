// Stand-in for the engine's rendering core (meshes, renderers, materials, shaders, textures, lights,
// line and trail renderers, quality settings), the particle system, audio and animation modules, the
// URP camera data, graphics state collections, and the Unity.Jobs / Unity.Collections packages: the
// members that src/ calls. Meshes, bounds, textures (with PNG files) and material properties hold
// real data; everything else keeps the values set on it and draws or plays nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BigGustave;
using Unity.Jobs;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // ---------------------------------------------------------------- meshes and renderers

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>Vertex data kept on the CPU (always readable). Getters return copies, as the engine's do.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Color[] cols = new Color[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        internal MeshFilter owner;   // the filter whose `mesh` made this copy

        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true in this stub, even after UploadMeshData(true). In Unity that call makes the
        /// mesh unreadable, and this property then returns false.
        /// </summary>
        public bool isReadable => true;
        /// <summary>
        /// Here only the recalculation methods inside this stub can set it, while Unity's
        /// Mesh.bounds also has a public setter.
        /// </summary>
        public Bounds bounds { get; private set; }
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])value.Clone(); }
        /// <summary>All submeshes' indices; setting makes one submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            set { subs = new List<int[]> { (int[])value.Clone() }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); if (value < subs.Count) subs.RemoveRange(value, subs.Count - value); }
        }

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => cols = inColors.ToArray();
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            subs[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void MarkDynamic() { }
        /// <summary>
        /// Does nothing in this stub, so the vertex data stays readable. Unity uploads the mesh to
        /// the GPU and, when markNoLongerReadable is true, frees its CPU copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void RecalculateBounds() => bounds = Enclose(verts);

        /// <summary>Each vertex gets the normalised sum of its faces' normals, weighted by face area.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        /// <summary>Appends each instance's vertices (moved by its matrix) and the triangles of its
        /// chosen submesh. Normals, uvs and colours are kept when every source mesh has them.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector2>(); var c = new List<Color>();
            var s = new List<int[]>();
            bool hn = true, ht = true, hc = true;
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                Matrix4x4 x = useMatrices ? ci.transform : Matrix4x4.identity;
                int o = v.Count;
                v.AddRange(m.verts.Select(p => x.MultiplyPoint3x4(p)));
                if (hn &= m.norms.Length == m.verts.Length) n.AddRange(m.norms.Select(q => x.MultiplyVector(q).normalized));
                if (ht &= m.uvs.Length == m.verts.Length) t.AddRange(m.uvs);
                if (hc &= m.cols.Length == m.verts.Length) c.AddRange(m.cols);
                s.Add(m.subs[ci.subMeshIndex].Select(i => i + o).ToArray());
            }
            verts = v.ToArray();
            norms = hn ? n.ToArray() : new Vector3[0];
            uvs = ht ? t.ToArray() : new Vector2[0];
            cols = hc ? c.ToArray() : new Color[0];
            weights = new BoneWeight[0]; binds = new Matrix4x4[0];
            subs = mergeSubMeshes ? new List<int[]> { s.SelectMany(a => a).ToArray() } : s;
            RecalculateBounds();
        }

        internal Mesh Copy() => new Mesh
        {
            name = name + " Instance", verts = verts, norms = norms, uvs = uvs, cols = cols, subs = new List<int[]>(subs),
            weights = weights, binds = binds, indexFormat = indexFormat, bounds = bounds,
        };

        /// <summary>The axis-aligned box around the points (zero when there are none).</summary>
        internal static Bounds Enclose(IEnumerable<Vector3> points)
        {
            Bounds b = default; bool any = false;
            foreach (Vector3 p in points)
            {
                if (any) b.Encapsulate(p);
                else { b = new Bounds(p, Vector3.zero); any = true; }
            }
            return b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>This filter's own copy of the shared mesh, made on first access.</summary>
        public Mesh mesh
        {
            get
            {
                Mesh m = sharedMesh;
                // With no shared mesh this stub returns null, whereas Unity creates a new empty
                // mesh, assigns it to the filter and returns it.
                if (m != null && m.owner != this) { m = m.Copy(); m.owner = this; sharedMesh = m; }
                return m;
            }
        }
    }

    public class Renderer : Component
    {
        static readonly Dictionary<int, Dictionary<int, Color>> NoBlocks = new Dictionary<int, Dictionary<int, Color>>();
        Material[] mats = new Material[0];
        Bounds? local;
        // Property-block colours per material index (-1 = the whole renderer); replaced, never changed in place.
        Dictionary<int, Dictionary<int, Color>> blocks = NoBlocks;

        public bool enabled { get; set; } = true;
        /// <summary>
        /// In this stub the value depends only on enabled and the GameObject being active. In Unity
        /// it is true only while some camera actually renders this renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { var a = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; a[0] = value; sharedMaterials = a; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = (Material[])value.Clone(); foreach (Material m in mats) if (m != null) GraphicsStateCollection.Saw(m); }
        }
        /// <summary>This renderer's own copy of its first material, made on first access.</summary>
        public Material material { get => Own(0); set => sharedMaterial = value; }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Own(i); return (Material[])mats.Clone(); }
            set => sharedMaterials = value;
        }

        Material Own(int i)
        {
            Material m = i < mats.Length ? mats[i] : null;
            if (m == null || m.owner == this) return m;
            var copy = new Material(m) { name = m.name + " (Instance)", owner = this };
            mats = (Material[])mats.Clone();
            return mats[i] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out var c)) foreach (var kv in c) properties.colors[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            blocks = new Dictionary<int, Dictionary<int, Color>>(blocks);
            if (properties == null) blocks.Remove(materialIndex);
            else blocks[materialIndex] = new Dictionary<int, Color>(properties.colors);
        }

        internal virtual Mesh DrawnMesh { get { var f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }

        /// <summary>The drawn mesh's bounds unless set.</summary>
        public Bounds localBounds
        {
            get { Mesh m = DrawnMesh; return local ?? (m != null ? m.bounds : default); }
            set => local = value;
        }
        /// <summary>The world box around the eight corners of localBounds; a point at the transform without a mesh.</summary>
        public Bounds bounds
        {
            get
            {
                if (local == null && DrawnMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = localBounds; Matrix4x4 x = transform.localToWorldMatrix;
                Vector3 lo = b.min, hi = b.max;
                return Mesh.Enclose(Enumerable.Range(0, 8).Select(i => x.MultiplyPoint3x4(
                    new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z))));
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        internal override Mesh DrawnMesh => sharedMesh;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    // ---------------------------------------------------------------- materials and shaders

    public enum MaterialGlobalIlluminationFlags { RealtimeEmissive = 1 }

    /// <summary>A shader is its name; the properties it "has" are the usual ones of its family.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Vector4> globals = new Dictionary<int, Vector4>();
        static readonly string[] UrpProperties = { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Surface", "_Blend",
            "_SrcBlend", "_DstBlend", "_SrcBlendAlpha", "_DstBlendAlpha", "_ZWrite", "_Cull", "_Smoothness", "_Metallic", "_EmissionColor" };
        static readonly string[] BuiltInProperties = { "_Color", "_MainTex" };

        internal readonly HashSet<int> properties;
        internal readonly int mainColor, mainTexture;   // what Material.color / mainTexture stand for

        Shader(string shaderName)
        {
            name = shaderName;
            bool urp = shaderName.StartsWith("Universal Render Pipeline/");
            mainColor = PropertyToID(urp ? "_BaseColor" : "_Color");
            mainTexture = PropertyToID(urp ? "_BaseMap" : "_MainTex");
            properties = new HashSet<int>((urp ? UrpProperties : BuiltInProperties).Select(PropertyToID));
        }

        /// <summary>Every name is found.</summary>
        public static Shader Find(string name)
        {
            // An unknown name still gives a new shader here, while Unity's Shader.Find returns
            // null for a shader it cannot find.
            if (!found.TryGetValue(name, out Shader s) || s == null) found[name] = s = new Shader(name);
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        public static void SetGlobalVector(int nameID, Vector4 value) => globals[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => globals.TryGetValue(nameID, out Vector4 v) ? v : Vector4.zero;
    }

    /// <summary>Properties by id; a property exists when it was set or its shader has it.</summary>
    public class Material : Object
    {
        readonly Shader shader;
        readonly Dictionary<int, object> values;
        readonly HashSet<string> keywords;
        readonly Dictionary<string, string> tags;
        internal Renderer owner;   // the renderer whose `material` made this copy

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<int, object>(); keywords = new HashSet<string>(); tags = new Dictionary<string, string>();
            GraphicsStateCollection.Saw(this);
        }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            values = new Dictionary<int, object>(source.values); keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
            renderQueue = source.renderQueue; enableInstancing = source.enableInstancing;
            globalIlluminationFlags = source.globalIlluminationFlags;
            GraphicsStateCollection.Saw(this);
        }

        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Color color { get => GetColor(shader.mainColor); set => SetColor(shader.mainColor, value); }
        public Texture mainTexture { get => GetTexture(shader.mainTexture); set => SetTexture(shader.mainTexture, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => values.ContainsKey(nameID) || shader.properties.Contains(nameID);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        /// <summary>Unset colours read as the shader default: white for the main colour, black otherwise.</summary>
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object v) && v is Color c ? c
            : nameID == shader.mainColor || nameID == Shader.PropertyToID("_Color") ? Color.white : Color.black;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetInt(string name, int value) => values[Shader.PropertyToID(name)] = (float)value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;

        /// <summary>What a graphics state trace records of this material.</summary>
        internal string State => shader.name + "|" + string.Join(" ", keywords.OrderBy(k => k, StringComparer.Ordinal)) + "|" + renderQueue;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(string name, Color value) => colors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void Clear() => colors.Clear();
    }

    // ---------------------------------------------------------------- textures

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        internal int w, h, mips = 1;
        public int width => w;
        public int height => h;
        public int mipmapCount => mips;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Pixels kept as Color32, row 0 at the bottom as in the engine.</summary>
    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        internal Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false) => Reinitialize(width, height, mipChain);

        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
                return white;
            }
        }

        internal void Reinitialize(int width, int height, bool mipChain)
        {
            w = width; h = height; pixels = new Color32[width * height];
            mips = mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height)))) : 1;
        }

        /// <summary>
        /// This stub ignores coordinates outside the texture, whereas Unity clamps or repeats them
        /// according to the texture's wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        /// <summary>
        /// Empty here because the pixel array is the texture's only copy. In Unity, Apply uploads
        /// the changed pixels to the GPU and can also rebuild mipmaps and drop the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    /// <summary>Real PNG files, through BigGustave.</summary>
    public static class ImageConversion
    {
        /// <summary>Replaces the texture's size and pixels with the PNG's; false if the bytes are no PNG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            Png png;
            // Only PNG bytes load in this stub, while Unity's LoadImage also decodes JPG data.
            try { png = Png.Open(data, (IChunkVisitor)null); }
            catch (Exception) { return false; }
            tex.Reinitialize(png.Width, png.Height, tex.mipmapCount > 1);
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    Pixel p = png.GetPixel(x, png.Height - 1 - y);
                    tex.pixels[y * png.Width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var png = PngBuilder.Create(tex.width, tex.height, true);
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = tex.pixels[y * tex.width + x];
                    png.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, tex.height - 1 - y);
                }
            return png.Save();
        }
    }

    public class RenderTexture : Texture
    {
        bool created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; }
        public int antiAliasing { get; set; } = 1;
        public bool Create() => created = true;
        public bool IsCreated() => created;
        public void Release() => created = false;
    }

    // ---------------------------------------------------------------- lights and settings

    public enum LightType { Point = 2 }
    public enum LightShadows { None = 0 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    /// <summary>vSyncCount is what the game sets; antiAliasing, shadowDistance and lodBias take the
    /// game's own graphics options.</summary>
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1f;
    }

    public static class SystemInfo
    {
        /// <summary>Nothing draws, as on a player started without graphics.</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    // ---------------------------------------------------------------- particles

    public enum ParticleSystemAnimationMode { Grid = 0 }
    public enum ParticleSystemAnimationType { WholeSheet = 0 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, HorizontalBillboard = 2 }
    public enum ParticleSystemRenderSpace { View = 0 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Shape = 2 }
    public enum ParticleSystemShapeMultiModeValue { BurstSpread = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemSortMode { Distance = 1 }
    public enum ParticleSystemStopAction { Destroy = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float sortingFudge { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    /// <summary>
    /// Keeps its settings and a simple play state: plays from its first frame in an active scene
    /// object if playOnAwake and no Play/Stop came first; Emit adds to particleCount; a non-looping
    /// system stops emitting after duration; once emission has stopped and the last particle's
    /// lifetime is over it stops playing (and destroys its GameObject when stopAction is Destroy).
    /// The module handles write through to the system, as the engine's do.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component, IStandInTick
    {
        internal struct MainData
        {
            public float duration; public bool loop, playOnAwake, startRotation3D; public int maxParticles;
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation, startDelay, gravityModifier;
            public MinMaxGradient startColor; public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode; public ParticleSystemStopAction stopAction;
        }
        internal struct ShapeData
        {
            public bool enabled; public ParticleSystemShapeType shapeType; public float angle, radius, radiusThickness, arc;
            public ParticleSystemShapeMultiModeValue arcMode; public Vector3 rotation, scale;
        }
        internal struct VelocityData { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z, orbitalX, orbitalY, orbitalZ, radial; }
        internal struct SheetData
        {
            public bool enabled; public ParticleSystemAnimationMode mode; public ParticleSystemAnimationType animation;
            public int numTilesX, numTilesY, cycleCount; public MinMaxCurve frameOverTime, startFrame;
        }

        internal MainData md = new MainData
        {
            duration = 5f, loop = true, playOnAwake = true, maxParticles = 1000, startLifetime = 5f, startSpeed = 5f, startSize = 1f,
            startColor = Color.white,
        };
        internal (bool enabled, MinMaxCurve rateOverTime, Burst[] bursts) em = (true, 10f, new Burst[0]);
        internal ShapeData sd = new ShapeData { enabled = true, shapeType = ParticleSystemShapeType.Cone, angle = 25f, radius = 1f, radiusThickness = 1f, arc = 360f, scale = Vector3.one };
        internal VelocityData vd;
        internal SheetData td = new SheetData { numTilesX = 1, numTilesY = 1, cycleCount = 1 };
        internal (bool enabled, MinMaxCurve strength, float frequency, MinMaxCurve scrollSpeed, bool damping) nd = (false, 1f, 0.5f, 0f, true);
        internal (bool enabled, MinMaxCurve limit, float dampen) ld = (false, 1f, 0f);
        internal (bool enabled, MinMaxGradient color) cd = (false, Color.white);
        internal (bool enabled, MinMaxCurve size) zd = (false, 1f);
        internal (bool enabled, MinMaxCurve z) rd;

        bool woke, playing, emitting;   // woke: playOnAwake was applied, or Play/Stop decided
        float started, until;   // when emission began; when the last particle dies
        int count;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);

        public bool isPlaying => playing;
        public bool isEmitting => emitting;
        public int particleCount => count;

        void Begin() { woke = true; if (!emitting) started = Time.time; playing = emitting = true; }

        public void Play(bool withChildren = true) => Each(withChildren, p => p.Begin());
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) =>
            Each(withChildren, p =>
            {
                p.woke = true; p.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p.playing = false; p.count = 0; p.until = Time.time; }
            });
        public void Clear(bool withChildren = true) => Each(withChildren, p => { p.count = 0; if (!p.emitting) p.until = Time.time; });
        public void Emit(EmitParams emitParams, int count)
        {
            // Of the emit parameters this stub reads only startLifetime, and it spawns no
            // particles at the given position, velocity, size or colour as Unity does.
            this.count = Math.Min(md.maxParticles, this.count + count);
            float life = emitParams.startLifetime > 0f ? emitParams.startLifetime : md.startLifetime.constantMax;
            until = Math.Max(until, Time.time + life);
        }

        void Each(bool withChildren, Action<ParticleSystem> act)
        {
            if (!withChildren) act(this);
            else foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) act(p);
        }

        void IStandInTick.Tick()
        {
            if (!woke) { woke = true; if (md.playOnAwake) Begin(); }
            float now = Time.time;
            // The rateOverTime and bursts settings never add particles here, so particleCount
            // rises only through Emit. In Unity, emission by rate and bursts also counts toward
            // particleCount.
            if (emitting)
            {
                if (!md.loop && now >= started + md.startDelay.constantMax + md.duration) emitting = false;
                else until = Math.Max(until, now + md.startLifetime.constantMax);
            }
            if (now < until) return;
            count = 0;
            if (!playing || emitting) return;
            playing = false;
            if (md.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
        }

        [Serializable]
        public struct MinMaxCurve
        {
            AnimationCurve curve;
            float curveMultiplier;
            public MinMaxCurve(float constant) : this() => constantMax = constant;
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            Gradient gradient;
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) =>
                new MinMaxGradient { mode = ParticleSystemGradientMode.Gradient, gradient = gradient };
        }

        [Serializable]
        public struct Burst
        {
            float time; short count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public float rotation { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) => this.s = s;
            public float duration { get => s.md.duration; set => s.md.duration = value; }
            public bool loop { get => s.md.loop; set => s.md.loop = value; }
            public bool playOnAwake { get => s.md.playOnAwake; set => s.md.playOnAwake = value; }
            public int maxParticles { get => s.md.maxParticles; set => s.md.maxParticles = value; }
            public MinMaxCurve startLifetime { get => s.md.startLifetime; set => s.md.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.md.startSpeed; set => s.md.startSpeed = value; }
            public MinMaxCurve startSize { get => s.md.startSize; set => s.md.startSize = value; }
            public MinMaxCurve startRotation { get => s.md.startRotation; set => s.md.startRotation = value; }
            public bool startRotation3D { get => s.md.startRotation3D; set => s.md.startRotation3D = value; }
            public MinMaxCurve startDelay { get => s.md.startDelay; set => s.md.startDelay = value; }
            public MinMaxCurve gravityModifier { get => s.md.gravityModifier; set => s.md.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.md.startColor; set => s.md.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.md.simulationSpace; set => s.md.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.md.scalingMode; set => s.md.scalingMode = value; }
            public ParticleSystemStopAction stopAction { get => s.md.stopAction; set => s.md.stopAction = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.em.enabled; set => s.em.enabled = value; }
            public MinMaxCurve rateOverTime { get => s.em.rateOverTime; set => s.em.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.em.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.sd.enabled; set => s.sd.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s.sd.shapeType; set => s.sd.shapeType = value; }
            public float angle { get => s.sd.angle; set => s.sd.angle = value; }
            public float radius { get => s.sd.radius; set => s.sd.radius = value; }
            public float radiusThickness { get => s.sd.radiusThickness; set => s.sd.radiusThickness = value; }
            public float arc { get => s.sd.arc; set => s.sd.arc = value; }
            public ParticleSystemShapeMultiModeValue arcMode { get => s.sd.arcMode; set => s.sd.arcMode = value; }
            public Vector3 rotation { get => s.sd.rotation; set => s.sd.rotation = value; }
            public Vector3 scale { get => s.sd.scale; set => s.sd.scale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal VelocityOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.vd.enabled; set => s.vd.enabled = value; }
            public ParticleSystemSimulationSpace space { get => s.vd.space; set => s.vd.space = value; }
            public MinMaxCurve x { get => s.vd.x; set => s.vd.x = value; }
            public MinMaxCurve y { get => s.vd.y; set => s.vd.y = value; }
            public MinMaxCurve z { get => s.vd.z; set => s.vd.z = value; }
            public MinMaxCurve orbitalX { get => s.vd.orbitalX; set => s.vd.orbitalX = value; }
            public MinMaxCurve orbitalY { get => s.vd.orbitalY; set => s.vd.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => s.vd.orbitalZ; set => s.vd.orbitalZ = value; }
            public MinMaxCurve radial { get => s.vd.radial; set => s.vd.radial = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s; internal TextureSheetAnimationModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.td.enabled; set => s.td.enabled = value; }
            public ParticleSystemAnimationMode mode { get => s.td.mode; set => s.td.mode = value; }
            public ParticleSystemAnimationType animation { get => s.td.animation; set => s.td.animation = value; }
            public int numTilesX { get => s.td.numTilesX; set => s.td.numTilesX = value; }
            public int numTilesY { get => s.td.numTilesY; set => s.td.numTilesY = value; }
            public int cycleCount { get => s.td.cycleCount; set => s.td.cycleCount = value; }
            public MinMaxCurve frameOverTime { get => s.td.frameOverTime; set => s.td.frameOverTime = value; }
            public MinMaxCurve startFrame { get => s.td.startFrame; set => s.td.startFrame = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s; internal NoiseModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.nd.enabled; set => s.nd.enabled = value; }
            public MinMaxCurve strength { get => s.nd.strength; set => s.nd.strength = value; }
            public float frequency { get => s.nd.frequency; set => s.nd.frequency = value; }
            public MinMaxCurve scrollSpeed { get => s.nd.scrollSpeed; set => s.nd.scrollSpeed = value; }
            public bool damping { get => s.nd.damping; set => s.nd.damping = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal LimitVelocityOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.ld.enabled; set => s.ld.enabled = value; }
            public MinMaxCurve limit { get => s.ld.limit; set => s.ld.limit = value; }
            public float dampen { get => s.ld.dampen; set => s.ld.dampen = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.cd.enabled; set => s.cd.enabled = value; }
            public MinMaxGradient color { get => s.cd.color; set => s.cd.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.zd.enabled; set => s.zd.enabled = value; }
            public MinMaxCurve size { get => s.zd.size; set => s.zd.size = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s; internal RotationOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.rd.enabled; set => s.rd.enabled = value; }
            public MinMaxCurve z { get => s.rd.z; set => s.rd.z = value; }
        }
    }

    // ---------------------------------------------------------------- audio

    public sealed class AudioClip : Object
    {
        float[] samples;
        int channels;
        AudioClip() { }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, channels = channels, samples = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            Array.Copy(data, 0, samples, at, Math.Max(0, Math.Min(data.Length, samples.Length - at)));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public void Play() => playing = clip != null;
        public void Stop() => playing = false;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => playing |= clip != null;
    }

    // ---------------------------------------------------------------- animation

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }
    public enum HumanBodyBones { RightHand = 18 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        /// <summary>Host-facing: the controller's parameters, which Animator.parameters reports.</summary>
        public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
    }

    /// <summary>Keeps parameter values by hash and poses nothing.</summary>
    public sealed class Animator : Behaviour
    {
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly HashSet<int> triggers = new HashSet<int>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController != null ? runtimeAnimatorController.parameters.ToArray() : new AnimatorControllerParameter[0];
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>False unless the host sets it.</summary>
        public bool isHuman { get; set; }
        /// <summary>
        /// Always null in this stub, even when isHuman is set. Unity returns the mapped bone's
        /// Transform on a humanoid rig.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        /// <summary>A stable 32-bit FNV-1a hash of the name.</summary>
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = unchecked((h ^ c) * 16777619);
            return (int)h;
        }
        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => bools.TryGetValue(StringToHash(name), out bool b) && b;
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);
        public void Update(float deltaTime) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
    public enum GraphicsDeviceType { Null = 4 }
    public enum IndexFormat { UInt32 = 1 }
    public enum RenderQueue { Transparent = 3000 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
    }
}

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>
    /// A trace records the state (shader, keywords, render queue) of every material made or put on
    /// a renderer while it runs. The file is plain text, one state a line. Warming up only counts.
    /// </summary>
    public class GraphicsStateCollection : Object
    {
        static readonly List<GraphicsStateCollection> tracing = new List<GraphicsStateCollection>();
        readonly List<Material> seen = new List<Material>();
        List<string> states = new List<string>();

        public int totalGraphicsStateCount => states.Count;
        public int variantCount => states.Select(s => s.Remove(Math.Max(0, s.LastIndexOf('|')))).Distinct().Count();
        public int completedWarmupCount { get; private set; }
        public bool isWarmedUp => completedWarmupCount >= states.Count;

        internal static void Saw(Material m) { foreach (GraphicsStateCollection c in tracing) c.seen.Add(m); }

        public bool BeginTrace() { if (!tracing.Contains(this)) tracing.Add(this); return true; }
        public void EndTrace()
        {
            tracing.Remove(this);
            states = states.Concat(seen.Select(m => m.State)).Distinct().ToList();
            seen.Clear();
        }
        public bool SaveToFile(string filePath)
        {
            try { File.WriteAllLines(filePath, states.Prepend("# graphics states: shader|keywords|render queue")); return true; }
            catch (Exception) { return false; }
        }
        public bool LoadFromFile(string filePath)
        {
            if (!File.Exists(filePath)) return false;
            states = File.ReadAllLines(filePath).Where(l => l.Length > 0 && l[0] != '#').ToList();
            completedWarmupCount = 0;
            return true;
        }
        public JobHandle WarmUpProgressively(int count, JobHandle dependency = default)
        {
            completedWarmupCount = Math.Min(states.Count, completedWarmupCount + count);
            return default;
        }
    }
}

namespace Unity.Jobs
{
    /// <summary>Work is done at once, so every handle is complete.</summary>
    public struct JobHandle
    {
        public void Complete() { }
        public bool IsCompleted => true;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}
