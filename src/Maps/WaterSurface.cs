/*
 * Draws a flat water quad at the map's water level and gives its shader a greyscale texture of
 * water depth. Create builds the object with a private material copy and then calls Refresh.
 * Refresh hides or shows the object, rebuilds the quad only when the map size changes, moves it to
 * waterLevel, and recomputes depth from MapBuilder.HeightAt. The colouring follows terrain or
 * water edits only after Refresh runs again.
 */
using UnityEngine;

namespace TAKSuccessor.Maps
{
    /// <summary>
    /// Renders the terrain system's continuous water cap: one big quad at the
    /// water plane whose depth below it - sampled from the live heights - colors
    /// the surface from shallow washes to deep water.
    /// </summary>
    public class WaterSurface : MonoBehaviour
    {
        /// <summary>
        /// Water depth, in world units, at which the depth texture reaches full white.
        /// </summary>
        public const float MaxDepth = 6f;

        private static readonly int DepthTexId = Shader.PropertyToID("_DepthTex");
        private static readonly int MapRectId = Shader.PropertyToID("_MapRect");

        private Material mat;
        private Texture2D depthTex;
        private MeshRenderer mr;
        private int width, length;

        public static WaterSurface Create(MapData m, Transform parent)
        {
            var go = new GameObject("Water");
            go.transform.SetParent(parent, false);
            var w = go.AddComponent<WaterSurface>();
            go.AddComponent<MeshFilter>();
            w.mr = go.AddComponent<MeshRenderer>();
            w.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            w.mr.receiveShadows = false;
            var template = Resources.Load<Material>("MapMaterials/Water");
            // Each surface gets its own material instance, so setting textures on it leaves the
            // template untouched.
            w.mat = template != null
                ? new Material(template)
                : new Material(Shader.Find("TAK/Water"));
            w.mr.sharedMaterial = w.mat;
            w.Refresh(m);
            return w;
        }

        public void Refresh(MapData m)
        {
            gameObject.SetActive(m.water);
            if (!m.water) return;
            // The quad is rebuilt only when Width or Length change; width and length start at 0,
            // which forces the first build.
            if (width != m.Width || length != m.Length) BuildMesh(m.Width, m.Length);
            transform.position = new Vector3(0f, m.waterLevel, 0f);
            UpdateDepth(m);
        }

        private void BuildMesh(int w, int l)
        {
            width = w;
            length = l;
            // The quad is centred on the object's origin, spans Width × Length, and has UVs from 0
            // to 1 across it.
            float sx = w * 0.5f, sz = l * 0.5f;
            var mesh = new Mesh { name = "WaterSheet" };
            mesh.vertices = new[]
            {
                new Vector3(-sx, 0f, -sz), new Vector3(-sx, 0f, sz),
                new Vector3(sx, 0f, sz), new Vector3(sx, 0f, -sz)
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(0f, 1f),
                new Vector2(1f, 1f), new Vector2(1f, 0f)
            };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }

        /// <summary>Samples terrain heights over the water rect: high = shallow.</summary>
        public void UpdateDepth(MapData m)
        {
            // Texture resolution follows Span clamped to 64–512. Span 300 gives 300×300 texels;
            // Span 1000 gives 512×512 at about 1.95 units per texel.
            int res = Mathf.Clamp(m.Span, 64, 512);
            float half = m.Span * 0.5f;
            if (depthTex == null || depthTex.width != res)
            {
                if (depthTex != null) Destroy(depthTex);
                // The final true makes the texture linear, so the depth bytes are not
                // gamma-converted.
                depthTex = new Texture2D(res, res, TextureFormat.RGBA32, false, true)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    name = "WaterDepth"
                };
            }
            var colors = new Color32[res * res];
            float step = (float)m.Span / res;
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float wx = -half + (x + 0.5f) * step;
                    float wz = -half + (y + 0.5f) * step;
                    // Sampled at texel centres. A negative d means the terrain is above the water.
                    float d = m.waterLevel - MapBuilder.HeightAt(m, wx, wz);
                    // Depth is normalised by MaxDepth into a byte: 3 units deep gives 127, 6 or
                    // more gives 255, and dry land gives 0.
                    byte d8 = (byte)(Mathf.Clamp01(d / MaxDepth) * 255f);
                    colors[y * res + x] = new Color32(d8, d8, d8, 255);
                }
            }
            depthTex.SetPixels32(colors);
            depthTex.Apply(false);
            mat.SetTexture(DepthTexId, depthTex);
            // _MapRect packs the texture's world origin (x, z), its span and MaxDepth, which the
            // shader needs to map world positions into the texture.
            mat.SetVector(MapRectId, new Vector4(-half, -half, m.Span, MaxDepth));
        }

        private void OnDestroy()
        {
            // Frees the texture and material copy that this component created at runtime.
            if (depthTex != null) Destroy(depthTex);
            if (mat != null) Destroy(mat);
        }
    }
}
