using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using TAKSuccessor.RTS;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// Replaces a unit's death: whatever was going to play out is cut off, and he glows to nothing in
    /// his own faction colour and dissolves into the air.
    ///
    /// He glows and dissolves. That is all he does, and it is quick.
    ///
    /// The glow is an additive material assigned (shared) to every mesh on him, animating brightness
    /// and swelling him slightly on the way out. Sharing one material across his meshes is fine: they
    /// all glow in the same colour.
    /// </summary>
    public class DeathGlow : MonoBehaviour
    {
        private const float Duration = 1.4f;

        private Material mat;
        private Color col;
        private Transform model;

        /// <summary>
        /// Every other script on him is switched off (all but his Unit, UnitAnimator and FlyerMotion),
        /// and this takes over. Call it on the frame he dies, instead of destroying him; he is destroyed
        /// once the glow has faded.
        /// </summary>
        public static void Vanish(Unit u, float fall)
        {
            foreach (MonoBehaviour m in u.GetComponents<MonoBehaviour>())
            {
                if (m == null) continue;
                if (m is Unit || m is UnitAnimator || m is FlyerMotion) continue;
                m.enabled = false;
            }
            // Added last, after the loop, so the glow itself is never among the scripts switched
            // off.
            u.gameObject.AddComponent<DeathGlow>().Begin(u, fall);
        }

        private void Begin(Unit u, float fall)
        {
            // Pulled 60% of the way from the faction colour toward a warm near-white, so every
            // side's glow reads bright while keeping a hint of its colour.
            col = Color.Lerp(Players.ColorOf(u.faction), new Color(1f, 0.93f, 0.72f), 0.6f);
            mat = MakeMaterial();

            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // Effects hanging off him are hidden rather than tinted; only mesh and skinned
                // mesh renderers get the glow.
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) { r.enabled = false; continue; }
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                // The selection ring and anything named Ring or Marker keep their own look.
                if (u.selectionRing && r.transform.IsChildOf(u.selectionRing.transform)) continue;
                if (r.name.Contains("Ring") || r.name.Contains("Marker")) continue;
                // At least one slot even for a renderer that had none, so every kept mesh draws
                // with the glow.
                var mats = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                r.sharedMaterials = mats;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }

            model = transform.Find("Model");
            // The run lasts at least Duration, and 0.6 s past the fall time when that is longer:
            // fall 1.2 gives 1.8 s.
            StartCoroutine(Run(Mathf.Max(Duration, fall + 0.6f)));
        }

        private static Material MakeMaterial()
        {
            // Tried in order: the URP particle shader first, then fallbacks for when it is not in
            // the build.
            Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                     ?? Shader.Find("Particles/Standard Unlit")
                     ?? Shader.Find("Sprites/Default");
            var m = new Material(sh) { name = "DeathGlow" };
            if (m.HasProperty("_Surface")) { m.SetFloat("_Surface", 1f); m.SetOverrideTag("RenderType", "Transparent"); }
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 2f);            // additive
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)BlendMode.One);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.EnableKeyword("_BLENDMODE_ADD");
            // Transparent queue, so the additive glow draws after the opaque scene.
            m.renderQueue = (int)RenderQueue.Transparent;
            return m;
        }

        private void SetGlow(float a)
        {
            // Colour is boosted by 1.5 before blending; only alpha carries the fade.
            Color c = new Color(col.r * 1.5f, col.g * 1.5f, col.b * 1.5f, Mathf.Clamp01(a));
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
        }

        private IEnumerator Run(float duration)
        {
            Vector3 s0 = model ? model.localScale : Vector3.one;
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                // a runs 0 to 1 across the run; the flare takes the first 12%, the fade the
                // remaining 88%, so glow reaches 0 at the end.
                float a = t / duration;
                float glow = a < 0.12f ? Mathf.Lerp(0.4f, 1f, a / 0.12f)          // flares up briefly
                                       : Mathf.Lerp(1f, 0f, (a - 0.12f) / 0.88f); // then fades right out
                SetGlow(glow);
                // Grows him by up to 8% over the run, relative to the scale he had when it began.
                if (model) model.localScale = s0 * (1f + 0.08f * a);
                yield return null;
            }
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The material was made by this component alone, so it is freed here rather than
            // leaked.
            if (mat) Destroy(mat);
        }
    }
}
