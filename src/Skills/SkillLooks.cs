using System;
using System.Collections.Generic;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.Skills
{
    // Custom looks - a sprite sheet or prefab dropped into Assets/Resources/SkillLooks and
    // named in a skill's editor drawer. Sheets are played as flipbook particles, prefabs are
    // instantiated as they are.
    public static class SkillLooks
    {
        public const string Folder = "SkillLooks";
        static readonly Dictionary<string, UnityEngine.Object> cache = new Dictionary<string, UnityEngine.Object>();
        static readonly Dictionary<(Texture t, bool glow), Material> mats = new Dictionary<(Texture, bool), Material>();
        static readonly HashSet<string> warned = new HashSet<string>();
        public static int Spawned, Missing;

        // ---------------- Asset cache ----------------
        // Resources.Load costs a disk search every time; skills fire a lot.

        public static UnityEngine.Object Asset(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            if (cache.TryGetValue(file, out var hit)) return hit;
            string path = Folder + "/" + System.IO.Path.GetFileNameWithoutExtension(file);
            string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
            bool image = ext == ".png" || ext == ".tga" || ext == ".psd" || ext == ".jpg" || ext == ".jpeg" || ext == ".tif" || ext == ".tiff";
            hit = image ? (UnityEngine.Object)Resources.Load<Texture2D>(path) : Resources.Load<GameObject>(path);
            // The other asset type is tried next, so a file whose extension doesn't match its
            // import still loads.
            if (hit == null) hit = image ? (UnityEngine.Object)Resources.Load<GameObject>(path) : Resources.Load<Texture2D>(path);
            if (hit == null && warned.Add(file))
                Debug.LogWarning("[Skills] Custom look '" + file + "' isn't in Assets/Resources/" + Folder + " - the built-in look is used.");
            // Misses are cached as null too, so a missing file costs one search and one warning
            // per session until ClearCache is called.
            return cache[file] = hit;
        }

        // Call after changing files in Resources mid-session.
        public static void ClearCache() { cache.Clear(); warned.Clear(); }

        public static bool Has(LookDef d) => d != null && d.IsSet && Asset(d.file) != null;

        // ---------------- Sheets ----------------

        // Spawns a looked effect. A loop lives until 'hold' seconds pass, the host goes or the
        // caller Stops it; a one-shot ends after its own length. Returns null if the file isn't
        // loaded or the spot isn't visible.
        // 'scale' sizes the effect to its context's range (area and projectile effects).
        public static GameObject Play(LookDef d, Color tint, Vector3 pos, Quaternion rot,
            Transform parent = null, float hold = 0f, float scale = 1f)
        {
            if (d == null || !d.IsSet) return null;
            var a = Asset(d.file);
            if (a == null) { Missing++; return null; }
            // Off-screen one-shots are skipped; effects riding a unit and loops are still spawned.
            if (!SkillVfx.Visible(pos) && parent == null && !d.loop) return null;

            GameObject go; float life;
            if (a is GameObject prefab)
            {
                go = UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * d.height, rot);
                go.name = "Look_" + prefab.name;
                // The scale is floored at 0.01 so that a zero size or scale never makes a
                // degenerate transform.
                go.transform.localScale = prefab.transform.localScale * Mathf.Max(0.01f, d.size * scale);
                if (d.useTint) TintPrefab(go, tint);
                life = d.lasts > 0.01f ? d.lasts : ParticleLife(go);
            }
            else
            {
                go = Sheet(d, (Texture2D)a, tint, scale, pos + Vector3.up * d.height, rot, parent != null);
                // The small extra time lets the last frame show before cleanup.
                life = d.lasts > 0.01f ? d.lasts : d.Cycle + 0.05f;
            }
            // This is parented after spawning, with world position kept. LookLife.Init below reads
            // the parent, so it must come after this line.
            if (parent != null) go.transform.SetParent(parent, true);
            go.AddComponent<SkillVfx.FogHide>();
            // Loops live for 'hold' seconds, or with no timer (-1) when hold is 0, until Stop or
            // the host goes away. One-shots always get their measured life.
            go.AddComponent<LookLife>().Init(d.loop ? (hold > 0f ? hold : -1f) : life);
            Spawned++;
            return go;
        }

        // One-shot at a point (area, meteor cast, projectile angle), turned to the flat facing.
        public static bool At(LookDef d, Color tint, Vector3 pos, Vector3? facing = null, float scale = 1f)
        {
            if (!Has(d)) return false;
            Vector3 f = facing ?? Vector3.forward; f.y = 0;
            Play(d, tint, pos, f.sqrMagnitude > 0.001f ? Quaternion.LookRotation(f) : Quaternion.identity, scale: scale);
            return true;
        }

        // Follows a unit; the host going away ends the effect too, so orphans can't linger.
        public static bool On(LookDef d, Color tint, Transform t, float hold = 0f, float scale = 1f)
            => On(d, tint, t, Vector3.zero, hold, scale);
        public static bool On(LookDef d, Color tint, Transform t, Vector3 offset, float hold = 0f, float scale = 1f)
        {
            if (t == null || !Has(d)) return false;
            Play(d, tint, t.position + offset, t.rotation, t, hold, scale);
            return true;
        }

        public static void Stop(GameObject go)
        {
            if (go == null) return;
            var life = go.GetComponent<LookLife>();
            if (life) life.End(); else UnityEngine.Object.Destroy(go);
        }

        // A unit's lasting look: one instance per unit/file, re-casts keep it alive (which is
        // what makes a rerun of a persistent skill continuous) and it ends 'secs' after the last
        // refresh.
        static readonly Dictionary<(int, string), LookLife> lasting = new Dictionary<(int, string), LookLife>();
        public static void OnUnit(LookDef d, Color tint, Unit u, float secs)
        {
            if (u == null || !Has(d)) return;
            var key = (u.GetInstanceID(), d.file);
            // The time is at least half a second, so very short effects still show.
            float hold = Mathf.Max(0.5f, secs);
            // A live loop that isn't ending only has its timer pushed out, so re-casts never stack
            // copies. Entries that are destroyed or ending are replaced by a new spawn.
            if (lasting.TryGetValue(key, out var live) && live != null && !live.Ending) { live.Extend(hold); return; }
            // The look is placed at 60% of the unit's aim height. One-shots get a hold of 0 and
            // use their own length.
            var go = Play(d, tint, u.transform.position + Vector3.up * u.aimHeight * 0.6f, Quaternion.identity, u.transform, d.loop ? hold : 0f);
            if (go == null) return;
            var life = go.GetComponent<LookLife>();
            // One-shots (no loop) finish on their own; only loops are tracked, and keyed by the
            // file so two persistent loops on one unit can both run.
            if (d.loop) lasting[key] = life;
        }

        /// <summary>
        /// This runs before scene load even when domain reload is off, so no cached or counted
        /// state survives between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            cache.Clear();
            warned.Clear();
            lasting.Clear();
            Spawned = Missing = 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            // The handler is removed before it is added, so a second run of the hook never
            // subscribes twice.
            SkillEffects.Applied -= OnApplied;
            SkillEffects.Applied += OnApplied;
        }

        // A skill landing on a living unit puts its lasting look on that unit.
        static void OnApplied(SkillDef s, Unit caster, IDamageable victim)
        {
            if (s == null || s.looks == null || !s.looks.lasting.IsSet) return;
            if (!(victim is Unit u) || !u.IsAlive) return;
            // A skill without lasting effects still shows its look for 1 second.
            OnUnit(s.looks.lasting, s.tint, u, s.LongestEffect > 0.05f ? s.LongestEffect : 1f);
        }

        // Spawns 'count' rings, each one started 'delay' seconds after the previous, cycling
        // through the ring's art files.
        public static void Rings(RingLook r, Vector3 centre, float radius)
        {
            if (r == null || !r.IsSet || !SkillVfx.Visible(centre)) return;
            // The ring count is clamped to 1..12. Art files repeat in order when the count is
            // larger than the list. An empty art list would make i % 0 throw here.
            int n = Mathf.Clamp(r.count, 1, 12);
            for (int i = 0; i < n; i++)
            {
                var art = r.art[i % r.art.Count];
                if (!(Asset(art.file) is Texture2D sheet)) continue;
                Ring(art, sheet, centre, Mathf.Max(0.5f, radius),
                    Mathf.Max(0.1f, r.duration), i * Mathf.Max(0f, r.delay),
                    Mathf.Clamp(r.sprites, 4, 120));
                Spawned++;
            }
        }
        // A ring is one burst of sprites spread evenly around a flat circle at the centre; each
        // moves outward at a constant speed and reaches 'radius' after 'duration' seconds.
        static void Ring(RingArt art, Texture2D tex, Vector3 centre, float radius,
            float duration, float delay, int sprites)
        {
            var go = new GameObject("Ring_" + tex.name);
            go.transform.position = centre + Vector3.up * Mathf.Max(0.2f, art.size * 0.35f);
            var ps = go.AddComponent<ParticleSystem>();
            // A new ParticleSystem can start playing as soon as it is added. It is stopped and
            // cleared first so the settings below apply before anything is emitted.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 0.1f;
            main.loop = false;
            main.startDelay = delay;
            main.startLifetime = duration;
            // The particles move at a constant speed, so each reaches 'radius' exactly at the end
            // of its lifetime. For example, radius 6 over 1.5s gives a speed of 4 units per
            // second.
            main.startSpeed = radius / duration;   // index-staggered starts: arrivals last index at t=delay+duration
            main.startSize = Mathf.Max(0.1f, art.size);
            main.startColor = Color.white;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = sprites + 4;
            main.playOnAwake = false;

            // Only the last-started ring gets its full 'duration' before this destroy; each ring
            // starts 'delay' seconds after the one before it, so ring i finishes at i*delay +
            // duration. With a zero delay, every ring ends at 'duration'.
            var em = ps.emission;
            em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)sprites) });

            // Circle: at the centre, tilted onto the ground plane.
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.05f; shape.radiusThickness = 0f;
            // BurstSpread spaces the burst's particles evenly around the circle, which is what
            // makes it read as a ring.
            shape.arcMode = ParticleSystemShapeMultiModeValue.BurstSpread;
            shape.rotation = new Vector3(-90f, 0f, 0f);

            int cells = Mathf.Max(1, art.columns) * Mathf.Max(1, art.rows);
            int frames = art.frames > 0 ? Mathf.Min(art.frames, cells) : cells;
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true;
            tsa.mode = ParticleSystemAnimationMode.Grid;
            tsa.numTilesX = Mathf.Max(1, art.columns);
            tsa.numTilesY = Mathf.Max(1, art.rows);
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0f, 1f, frames / (float)cells * 0.9999f));
            // This repeats the flipbook to match the art's fps instead of stretching one pass over
            // the lifetime. For example, 1.5s at 24 fps over 12 frames gives 3 cycles. It never
            // drops below 1.
            tsa.cycleCount = Mathf.Max(1, Mathf.RoundToInt(duration * Mathf.Max(1f, art.fps) / frames));

            // Fade out over the last 30% of the life, so the ring dissipates as it arrives.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = SheetMaterial(tex, false);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.maxParticleSize = 2f;
            go.AddComponent<SkillVfx.FogHide>();
            ps.Play();
            UnityEngine.Object.Destroy(go, delay + duration + 0.3f);
        }

        // Plays a sheet as a grid flipbook over each particle's life. A single copy is one
        // particle; more copies are scattered and either burst once or keep emitting on loops.
        static GameObject Sheet(LookDef d, Texture2D tex, Color tint, float scale, Vector3 pos, Quaternion rot, bool follows)
        {
            var go = new GameObject("Look_" + tex.name);
            go.transform.SetPositionAndRotation(pos, rot);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before it is configured. This matters because some
            // main settings can only be changed while it is not playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            int n = Mathf.Clamp(d.copies, 1, 200);
            float cycle = Mathf.Max(0.02f, d.Cycle);
            float size = Mathf.Max(0.05f, d.size * scale);
            bool single = n == 1;                  // one particle lives for the whole life
            // A single looping particle is given an hour-long life so that it never expires by
            // itself. LookLife clears it when the effect ends, using the >60s check.
            float life = single && d.loop ? 3600f : cycle;

            var main = ps.main;
            main.duration = Mathf.Max(0.05f, cycle);
            // A single particle is one burst, and looping the system would stack new copies on top
            // of it. Its repetition comes from cycleCount instead.
            main.loop = d.loop && !single;
            main.startLifetime = life;
            main.startSpeed = 0f;
            main.startSize = single ? size : new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.startColor = d.useTint ? tint : Color.white;
            main.startRotation = single ? 0f : new ParticleSystem.MinMaxCurve(0f, UnityEngine.Mathf.PI * 2f);
            // Scattered particles on a moving host are simulated in world space, so they trail
            // behind as the host moves. A single particle, or one with no host, stays in local
            // space so it moves with its transform.
            main.simulationSpace = single || !follows ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            main.maxParticles = Mathf.Max(4, n * 4);
            main.playOnAwake = false;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            var em = ps.emission;
            if (d.loop && !single)
            {
                // This emits 'n' particles per cycle. For example, 10 copies over a 0.5s cycle
                // gives a rate of 20 per second.
                em.rateOverTime = n / cycle;
            }
            else
            {
                em.rateOverTime = 0f;
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)n) });
            }

            // Scattered spawns look like a burst; ground looks lay down in a disc.
            var shape = ps.shape;
            shape.enabled = !single;
            shape.shapeType = d.facing == LookFacing.Ground ? ParticleSystemShapeType.Circle : ParticleSystemShapeType.Sphere;
            shape.radius = size * 0.35f;
            if (d.facing == LookFacing.Ground) shape.rotation = new Vector3(-90f, 0f, 0f);

            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true;
            tsa.mode = ParticleSystemAnimationMode.Grid;
            tsa.numTilesX = Mathf.Max(1, d.columns);
            tsa.numTilesY = Mathf.Max(1, d.rows);
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            // When FrameCount is below TotalCells, the animation stops at the last used cell and
            // skips the trailing empty ones. For example, 14 of 16 cells gives an end of 0.875.
            float end = d.FrameCount / (float)d.TotalCells;
            // Just under the end - a sample AT 1 wraps to the first cell on repeat cycles.
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0f, 1f, end * 0.9999f));
            // For a looping single particle, this is 3600/cycle repeats. Everything else plays
            // once, because life equals cycle.
            tsa.cycleCount = Mathf.Max(1, Mathf.RoundToInt(life / cycle));

            if (!single)
            {
                var col = ps.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
            }

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = d.facing == LookFacing.Ground ? ParticleSystemRenderMode.HorizontalBillboard : ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = SheetMaterial(tex, d.blend == LookBlend.Glow);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.maxParticleSize = 4f;
            ps.Play();
            return go;
        }

        // One transparent material per sheet and blend mode (alpha or additive glow), cached.
        public static Material SheetMaterial(Texture tex, bool additive)
        {
            // A cached entry whose material was destroyed is rebuilt, not returned.
            if (mats.TryGetValue((tex, additive), out var m) && m != null) return m;
            // Lit shaders need normals and lights set up; particles are unlit.
            m = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")
                ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default"))
            { name = (additive ? "LookGlow_" : "LookAlpha_") + tex.name };
            m.mainTexture = tex;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_Surface")) { m.SetFloat("_Surface", 1f); m.SetOverrideTag("RenderType", "Transparent"); }
            // On the URP particle shader, 0 selects alpha blending and 2 selects additive
            // blending.
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", additive ? 2f : 0f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", additive ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (additive) m.EnableKeyword("_BLENDMODE_ADD");
            // Queue 3000 is the start of the transparent range, so these draw after opaque
            // geometry.
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            mats[(tex, additive)] = m;
            return m;
        }

        // Prefab effects are recoloured by multiplying their constant start colours and their
        // trail colours with the tint.
        static void TintPrefab(GameObject go, Color tint)
        {
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = ps.main;
                var sc = m.startColor;
                // Only constant and two-colour start colours are tinted. Gradient and curve modes
                // keep their authored colours.
                if (sc.mode == ParticleSystemGradientMode.Color) m.startColor = sc.color * tint;
                else if (sc.mode == ParticleSystemGradientMode.TwoColors) m.startColor = new ParticleSystem.MinMaxGradient(sc.colorMin * tint, sc.colorMax * tint);
            }
            foreach (var tr in go.GetComponentsInChildren<TrailRenderer>(true))
            { tr.startColor *= tint; tr.endColor *= tint; }
        }

        // How long a one-shot prefab should last before we clean it up; capped at 30s, and 2s
        // when it has a looping piece or no length of its own.
        static float ParticleLife(GameObject go)
        {
            float len = 0f;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>())
            {
                var m = ps.main;
                // A looping part has no natural end, so the whole prefab is cut off after 2s.
                if (m.loop) return 2f;       // any looping piece keeps the whole thing around
                // constantMax takes the upper bound when delay or lifetime is a range, so the
                // slowest particle still finishes.
                len = Mathf.Max(len, m.startDelay.constantMax + m.duration + m.startLifetime.constantMax);
            }
            return len > 0.01f ? Mathf.Min(len, 30f) : 2f;
        }
    }

    // Bounds a spawned look's life: the `until` timer (caller-controlled lifetime, refreshable),
    // detaching its parent has the same effect, or an endless looping sheet would float on after
    // a unit dies. End() runs the effect down - nothing new spawns, existing particles fade out.
    public class LookLife : MonoBehaviour
    {
        float until = -1f;
        public bool Ending { get; private set; }
        bool followed;
        /// <summary>
        /// A negative value means the effect has no timer. Only an effect that had a parent at Init
        /// is watched for losing it.
        /// </summary>
        public void Init(float seconds) { until = seconds < 0 ? -1f : Time.time + seconds; followed = transform.parent != null; }
        /// <summary>
        /// The timer only ever moves later, and effects without a timer stay without one.
        /// </summary>
        public void Extend(float seconds) { if (until >= 0f) until = Mathf.Max(until, Time.time + seconds); }
        void Update()
        {
            if (Ending) return;
            if (until >= 0f && Time.time >= until) End();
            else if (followed && transform.parent == null) End();    // host unit died / despawned
        }
        public void End()
        {
            if (Ending) return;
            Ending = true;
            float tail = 0f;
            foreach (var p in GetComponentsInChildren<ParticleSystem>())
            {
                var m = p.main;
                // Looping single sheets (lifetime 3600 - see Sheet) have no lifetime of their own to
                // wait on: clear them outright. Everything else gets the usual fade-out.
                if (m.startLifetime.constantMax > 60f) p.Clear(true);
                else { p.Stop(true, ParticleSystemStopBehavior.StopEmitting); tail = Mathf.Max(tail, m.startLifetime.constantMax); }
            }
            // The effect is detached so that a host destroyed during the fade does not take the
            // fading particles with it.
            transform.SetParent(null, true);   // detach so the destroy isn't tied to the unit
            // The wait is at most 3s, even if a particle's lifetime is longer.
            Destroy(gameObject, Mathf.Min(tail, 3f));
        }
    }
}
