using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using TAKSuccessor.Buildings;
using TAKSuccessor.Skills;
using TAKSuccessor.Units;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// Paints a unit or building into a small texture with its own tiny camera,
    /// for UI portraits and the camera bookmarks.
    ///
    /// The source object never leaves the scene: a disabled copy of its visual
    /// is rendered in a studio far below the map, and being a copy it cannot
    /// move or repaint the original.
    ///
    /// A portrait is rendered when first asked for and then re-taken a few
    /// times over the next moments, because a model may still be settling
    /// when it is first captured.
    /// </summary>
    public class UnitPortraits : MonoBehaviour
    {
        const int Size = 128;

        // The one layer the portrait camera draws, so nothing else in the
        // scene ends up in the picture.
        const int Layer = 31;
        static readonly Vector3 StudioPos = new Vector3(0f, -600f, 0f);
        static readonly int FogParamsId = Shader.PropertyToID("_FogParams");

        static UnitPortraits instance;
        /// <summary>
        /// Keys are built by the two public Get overloads: "U" plus unit id and faction, or "B"
        /// plus building id or type name, any site unit id, and faction. Units or buildings sharing
        /// a key share one texture.
        /// </summary>
        static readonly Dictionary<string, RenderTexture> cache = new Dictionary<string, RenderTexture>();
        static readonly Dictionary<string, Retake> retakes = new Dictionary<string, Retake>();
        /// <summary>
        /// Holds the newest source per key until the next LateUpdate; asking twice in a frame keeps
        /// only the last source.
        /// </summary>
        static readonly Dictionary<string, Component> pending = new Dictionary<string, Component>();

        // Characters finish loading and turn their renderers and their Animator
        // on over the next couple of frames, so the first capture is followed
        // by a few more.
        const int Retakes = 4;
        const float RetakeInterval = 0.5f;
        class Retake { public Component source; public int left; public float next; }

        /// <summary>Returns a portrait, or null on the first ask (it is made next frame).</summary>
        public static Texture Get(Unit u)
        {
            return u == null ? null : Get(u, "U" + u.Id + "_" + u.faction);
        }

        /// <summary>Returns a portrait, or null on the first ask (it is made next frame).</summary>
        public static Texture Get(Building b)
        {
            return b == null ? null : Get(b, "B" + (b.IsCopy ? b.buildingId : b.GetType().Name)
                                              + (b is UnitSite us ? "_" + us.unitId : "") + "_" + b.faction);
        }

        static Texture Get(Component src, string k)
        {
            // A texture that was released or destroyed counts as missing, so it is rendered again.
            if (cache.TryGetValue(k, out var t) && t != null && t.IsCreated())
                return t;
            if (instance == null)
            {
                // The host object is made on the first ask that misses the cache, because only a
                // live MonoBehaviour receives LateUpdate.
                instance = new GameObject("UnitPortraits") { hideFlags = HideFlags.HideAndDontSave }.AddComponent<UnitPortraits>();
            }
            pending[k] = src;   // done in LateUpdate, so the live model's bounds are settled
            return null;
        }

        void LateUpdate()
        {
            foreach (var kv in pending)
            {
                // A source destroyed since it was asked for is skipped, and its key stays uncached
                // until asked for again.
                if (!kv.Value) continue;
                cache[kv.Key] = Render(kv.Value, null);
                // The first render counts as the initial capture; Retakes more follow at
                // RetakeInterval on unscaled time, so they still run while the game is paused.
                retakes[kv.Key] = new Retake { source = kv.Value, left = Retakes, next = Time.unscaledTime + RetakeInterval };
            }
            pending.Clear();
            if (retakes.Count == 0) return;
            List<string> dead = null;
            foreach (var kv in retakes)
            {
                var r = kv.Value;
                if (Time.unscaledTime < r.next) continue;
                // Retakes paint into the same texture, so a UI element already holding it picks up
                // the newer image without asking again.
                if (r.source && cache.TryGetValue(kv.Key, out var t) && t)
                    Render(r.source, t);
                r.next = Time.unscaledTime + RetakeInterval;
                // An entry ends after its last retake, or as soon as its source is gone.
                if (--r.left <= 0 || !r.source) (dead ??= new List<string>()).Add(kv.Key);
            }
            if (dead != null) foreach (var k in dead) retakes.Remove(k);
        }

        void OnDestroy()
        {
            foreach (var rt in cache.Values)
                if (rt) { rt.Release(); Destroy(rt); }
            cache.Clear();
            retakes.Clear();
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Every portrait, made again from the next ask. For when a model's
        /// visual changes.
        /// </summary>
        public static void Forget()
        {
            foreach (var rt in cache.Values)
                if (rt) { rt.Release(); Destroy(rt); }
            cache.Clear();
            // Entries in pending re-create their textures next frame, so a portrait asked for this
            // frame is not lost.
            retakes.Clear();   // pending is left: its entries are the newest ask for that key
        }

        // ------------------------------------------------------------------

        // Renders the owner's visual into `into`, or into a new texture when
        // none is handed in.
        static RenderTexture Render(Component owner, RenderTexture into)
        {
            // Faction is read from the real owner before any status-effect swap, so team paint
            // follows the live unit, not the prefab.
            int faction = owner is Unit u0 ? u0.faction : (owner as Building)?.faction ?? -1;

            // Paint parts come from the live owner as well, for the same reason.
            var parts = TeamPaint.PartsOf(owner);

            // A unit whose look was changed by a status effect is drawn from
            // the registry's prefab for its faction and id instead.
            if (owner is Unit ux
                && ux.GetComponent<StatusEffects>() is var fx && fx != null && fx.LookChanged
                && BuildingRegistry.Instance is { } br
                && br.UnitPrefab(ux.faction, ux.Id) is { } wearing)
                owner = wearing;

            var b0 = owner as Building;
            var src = owner.transform;
            // A building uses its visual field when set; a unit uses its first Animator child,
            // since that is where the posed model sits.
            var visual = b0 != null ? (b0.visual ? b0.visual : src) :
                         owner.GetComponentInChildren<Animator>() is var anim && anim ? anim.transform : src;

            // Copy the visual, so team paint can be applied without disturbing
            // the original.
            var inst = Object.Instantiate(visual.gameObject);
            inst.name = "PortraitModel";
            TeamPaint.Paint(inst, faction, parts);
            inst.hideFlags = HideFlags.HideAndDontSave;

            // Keep any local layout offset/rotation of the visual relative to
            // its owner (e.g. horses are authored on the owner, others on a
            // child), then move the whole thing to the studio position.
            var localRot = visual == src ? Quaternion.identity
                                         : Quaternion.Inverse(src.rotation) * visual.rotation;
            // Buildings are placed at the studio origin and only keep their visual's rotation.
            var localPos = (visual == src || b0 != null) ? Vector3.zero
                                         : src.InverseTransformPoint(visual.position);
            inst.transform.SetPositionAndRotation(StudioPos + localPos, localRot);
            // lossyScale carries any owner scaling onto the copy, which has no parent.
            inst.transform.localScale = visual.lossyScale;

            // The copy runs no game logic.
            foreach (var mb in inst.GetComponentsInChildren<MonoBehaviour>(true))
                mb.enabled = false;

            // Everything goes onto Layer so the camera's mask picks up only the copy.
            foreach (var t in inst.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = Layer;

            // Strip selection rings and map markers among the children.
            foreach (var t in inst.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.Contains("SelectionRing") || t.name == "PlayerMarker")
                    t.gameObject.SetActive(false);
            }

            // Particle emitters and the lights they drag in make no part of a
            // portrait.
            foreach (var p in inst.GetComponentsInChildren<ParticleSystem>(true))
                p.gameObject.SetActive(false);
            foreach (var l in inst.GetComponentsInChildren<Light>(true))
                l.enabled = false;

            // Step the animator so the copy is posed rather than left at its
            // bind pose.
            var an = inst.GetComponent<Animator>();
            if (an)
            {
                an.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // The 0 step puts the Animator in its initial state, and the 0.4s step advances it
                // into a pose. AlwaysAnimate lets it update even though no scene camera views it.
                an.Update(0f);
                an.Update(0.4f);
            }

            // Bounds of the renderers that are actually drawn.
            var b = new Bounds(inst.transform.position, Vector3.zero);
            bool first = false;
            foreach (var r in inst.GetComponentsInChildren<Renderer>())
            {
                // Disabled or inactive renderers (rings, markers, particles turned off above) are
                // left out so they do not widen the framing.
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!first) { b = r.bounds; first = true; }
                else                b.Encapsulate(r.bounds);
            }

            // The 0.5 floor keeps a flat or empty model from giving a near-zero radius; with no
            // drawn renderer, b stays a zero box at the copy's position.
            float height = Mathf.Max(0.5f, b.size.y);
            // A model longer or wider than it is tall is framed as a whole.
            bool elongated = b.size.z > height * 0.9f || b.size.x > height * 0.9f;
            // Example: height 2 and depth 3 gives a long model with radius 3 × 0.85 = 2.55; a 2m
            // tall, slim character gets 2 × 0.62 = 1.24 aimed at 1.44m above its feet.
            float radius = elongated ? Mathf.Max(height, b.size.z) * 0.85f : height * 0.62f;
            Vector3 target = elongated ? b.center + Vector3.up * height * 0.12f
                                   : new Vector3(b.center.x, b.min.y + height * 0.72f, b.center.z);
            // Shoulder-height three-quarter view.
            Vector3 camDir = new Vector3(0.45f, 0.18f, 1f);

            if (owner is Building building)
            {
                // A whole structure, not a character silhouette: take the width
                // of its footprint and view it from a little above and in
                // front.
                radius = Mathf.Max(height, Mathf.Max(b.size.x, b.size.z) * 0.8f) * 1.05f;
                target = b.center;
                camDir = new Vector3(0.7f, 0.65f, 1f);
            }

            // Use a disabled camera rendered manually: one shot with a known
            // clear colour.
            var camGo = new GameObject("PortraitCamera") { hideFlags = HideFlags.HideAndDontSave };
            var cam = camGo.AddComponent<Camera>();
            cam.enabled = false;
            // 1 << Layer (int.MinValue) is the bit for layer 31 alone.
            cam.cullingMask = 1 << Layer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.10f, 0.12f, 0.16f, 1f);
            cam.fieldOfView = 28f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 50f;

            var urp = camGo.AddComponent<UniversalAdditionalCameraData>();
            urp.renderPostProcessing = false;
            urp.renderShadows = false;

            // Distance at which a span of radius fills half the 28° view: for radius 1.24, 0.62 /
            // tan 14° ≈ 2.49.
            float distance = radius * 0.5f / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = camDir.normalized;
            cam.transform.position = target + dir * distance;
            cam.transform.LookAt(target);

            var lightGo = new GameObject("PortraitLight") { hideFlags = HideFlags.HideAndDontSave };
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            // Range scales with the distance so a large building is lit as well as a small unit.
            light.range = distance * 6f;
            light.intensity = 3f;
            light.color = new Color(1f, 0.96f, 0.9f);
            light.transform.position = target + new Vector3(0.8f, 0.8f, 1.2f) * distance * 0.6f;

            var rt = into;
            if (rt == null)
            {
                // One for this portrait, tagged with the unit's name so it reads
                // in a capture instead of as an anonymous asset.
                rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32)
                {
                    antiAliasing = 4,
                    name = $"Portrait_{owner.name}",
                };
                rt.Create();
            }

            cam.targetTexture = rt;

            // The studio sits 600m below the map; the scene's fog parameters
            // are cleared for the render and put back afterwards.
            var savedFog = Shader.GetGlobalVector(FogParamsId);
            // The fog global is cleared only for this one render and put back straight after, so
            // the scene's own drawing is unchanged.
            Shader.SetGlobalVector(FogParamsId, Vector4.zero);
            cam.Render();
            Shader.SetGlobalVector(FogParamsId, savedFog);
            cam.targetTexture = null;

            Object.DestroyImmediate(camGo);
            Object.DestroyImmediate(lightGo);
            // Camera, light and copy are destroyed in the same call, so no studio objects are ever
            // left between frames.
            Object.DestroyImmediate(inst);
            return rt;
        }
    }
}
