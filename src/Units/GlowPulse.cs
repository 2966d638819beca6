using System.Collections.Generic;
using UnityEngine;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// The Xel'Naga look: the glows throb between a dim red and full brightness.
    /// Each unit's phase is shifted by its x position, so neighbours don't pulse in
    /// lockstep. It works on per-instance copies of the material, so no shared
    /// material asset is touched.
    /// </summary>
    public class GlowPulse : MonoBehaviour
    {
        public string materialName = "TAK_tol";
        public Color glow = new Color(0.9f, 0.05f, 0.04f);

        [Tooltip("Seconds for one dark-bright-dark cycle (TA:K: 18 frames).")]
        public float period = 1.6f;
        public float minLevel = 0.1f;
        public float maxLevel = 1f;

        private Material[] glowMats;
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int BaseId = Shader.PropertyToID("_BaseColor");

        private void Start()
        {
            var list = new List<Material>();
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                var shared = r.sharedMaterials;
                for (int m = 0; m < shared.Length; m++)
                {
                    if (shared[m] == null || !shared[m].name.StartsWith(materialName)) continue;
                    // These copies belong to this component and are destroyed in OnDestroy. Only
                    // the matching slots are swapped, and the other materials stay shared.
                    var mat = new Material(shared[m]); // per-instance copy: isn't a project asset
                    mat.EnableKeyword("_EMISSION");
                    mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    shared[m] = mat;
                    list.Add(mat);
                }
                if (list.Count > 0) r.sharedMaterials = shared;
            }
            glowMats = list.ToArray();
            // With no matching material there is nothing to animate, so Update is switched off.
            if (glowMats.Length == 0) enabled = false;
        }

        private void OnDestroy()
        {
            if (glowMats != null)
                foreach (var m in glowMats)
                    if (m) Destroy(m);
        }

        private void Update()
        {
            // The x offset shifts each unit in time, so neighbours never pulse in step. For
            // example, at x = 10 the unit runs 1.3 s ahead. The divisor is clamped to 0.1 s so
            // that a zero or negative period cannot divide by zero.
            float phase = (Time.time + transform.position.x * 0.13f) / Mathf.Max(0.1f, period);
            // A raised cosine gives k = 0 at whole phases and k = 1 at half phases, with zero
            // slope at both ends, so the pulse has no sharp corners.
            float k = 0.5f - 0.5f * Mathf.Cos(phase * 2f * Mathf.PI); // 0..1..0, smooth at both ends
            float level = Mathf.Lerp(minLevel, maxLevel, k);
            foreach (var m in glowMats)
            {
                if (m == null) continue;
                m.SetColor(EmissionId, glow * level);
                // The base colour only reaches 60% of the way to the glow, so the body never turns
                // full bright.
                if (m.HasProperty(BaseId)) // the body is lit; keep it slightly warm, not full bright
                    m.SetColor(BaseId, Color.Lerp(new Color(0.08f, 0.02f, 0.02f), glow, k * 0.6f));
            }
        }
    }
}
