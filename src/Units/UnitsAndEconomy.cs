using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.Rendering;
using TAKSuccessor.RTS;
using TAKSuccessor.Buildings;
using Random = UnityEngine.Random;

namespace TAKSuccessor.Units
{
/// <summary>Build magic: gold-white sparkle motes rising around a structure, plus an optional pulsing golden
/// glow over its model. One world-space ParticleSystem for the sparkles and a material-property-block glow
/// pulsed in LateUpdate (no coroutines). Call BuildMagic.On to start, BuildMagic.Off to stop; on a Building
/// the sparkles only emit while a constructor works on it.</summary>
public class BuildMagic : MonoBehaviour
{
    public const float PulsePeriod = 2.2f;                    // glow period (s)
    public const float PulseMin = 0.12f, PulseMax = 0.42f;    // glow brightness min/max (subtle)
    public static readonly Color Glow = new Color(1f, 0.92f, 0.62f); // warm gold-white (0..1)
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor"), ColorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// These three lists are parallel, so index i in each belongs to the same shell. They are
    /// always added to and cleared together.
    /// </summary>
    readonly List<GameObject> shells = new List<GameObject>(); readonly List<Renderer> shellRenderers = new List<Renderer>(), shellSources = new List<Renderer>();
    ParticleSystem sparkles; Renderer reference;              // first visible renderer of the model
    MaterialPropertyBlock block; Transform model;             // live model the glow shells follow
    Building site; bool stopping; static Material sparkleMat, glowMat; float dieAt, shapeRadius = -1f, shapeHeight = -1f;

    /// <summary>0..1 cosine pulse with period PulsePeriod; drives the glow brightness.</summary>
    public static float Pulse => 0.5f - 0.5f * Mathf.Cos(Mathf.PI * 2f * Time.time / PulsePeriod);

    /// <summary>Magic a gameobject: sparkle motes, and with glowModel a glow over the renderers of `model`.
    /// On a Building the sparkles only emit while a constructor works on it; elsewhere they always emit.
    /// radius/height size the fx to the structure. Idempotent: re-calling just refreshes.</summary>
    public static BuildMagic On(GameObject host, Transform model, float radius, float height, bool glowModel)
    {
        if (host == null) return null;
        BuildMagic bm = host.GetComponent<BuildMagic>();
        if (bm == null) bm = host.AddComponent<BuildMagic>();
        // Clearing stopping here revives a component that Off already stopped: Update no longer
        // destroys it at dieAt, and LateUpdate drives emission and glow again.
        bm.stopping = false;
        // Sizes are floored at 0.4 radius and 0.8 height so that a zero or negative size still
        // gives a visible emitter and a positive lifetime.
        bm.Setup(model, Mathf.Max(0.4f, radius), Mathf.Max(0.8f, height), glowModel);
        return bm;
    }

    /// <summary>Stop the magic on `host` if anything is attached.</summary>
    public static void Off(GameObject host)
    {
        BuildMagic bm = host ? host.GetComponent<BuildMagic>() : null;
        if (bm) bm.Stop();
    }

    void Setup(Transform modelRoot, float radius, float height, bool glowModel)
    {
        if (sparkles == null) sparkles = MakeSparkles(transform);
        // The fields start at -1 and On clamps radius to at least 0.4, so the first Setup always
        // shapes the emitter. Later calls reshape only when the size really changes.
        if (!Mathf.Approximately(radius, shapeRadius) || !Mathf.Approximately(height, shapeHeight)) Shape(radius, height);
        if (!sparkles.isPlaying) sparkles.Play();
        // the model's first visible renderer: while it is disabled the sparkles are hidden.
        if (reference == null && modelRoot != null)
            foreach (Renderer r in modelRoot.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer) && r.name != "SelectionRing") { reference = r; break; }
        if (glowModel)
        {
            // (Re)build the living shell clone set over a (possibly new) live model.
            if (modelRoot != model || shells.Count == 0) { ClearShells(); model = modelRoot; MakeShells(); }
        }
        else if (shells.Count > 0) { ClearShells(); model = null; }
    }

    /// <summary>Stop emitting and let the particles already alive finish; the glow stops too.
    /// Idempotent; auto-destroys after 4s. Call when the build completes.</summary>
    public void Stop()
    {
        if (stopping) return;
        stopping = true;
        ClearShells();
        if (sparkles) sparkles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        dieAt = Time.time + 4f;
    }

    /// <summary>
    /// Destroy(this) removes only the component. OnDestroy then removes the shells and the sparkle
    /// object.
    /// </summary>
    void Update() { if (stopping && Time.time >= dieAt) Destroy(this); }

    void OnDestroy()
    {
        ClearShells();
        if (sparkles) Destroy(sparkles.gameObject);
    }

    void LateUpdate()
    {
        // sparkles emit only while the site is being worked (always when the host is no building).
        if (sparkles && !stopping)
        {
            if (site == null) site = GetComponent<Building>();
            // A host without a Building always emits. On a Building, emission follows BeingWorked
            // every frame.
            bool on = site == null || site.BeingWorked;
            ParticleSystem.EmissionModule em = sparkles.emission;
            if (em.enabled != on) em.enabled = on;
        }
        // With no reference renderer found, the sparkles always show. Otherwise they are hidden
        // whenever that renderer is disabled, even while emission is on.
        bool live = reference == null || reference.enabled;                 // a model that's off shows no sparkles
        if (sparkles && sparkles.TryGetComponent(out ParticleSystemRenderer pr) && pr.enabled != live) pr.enabled = live;
        for (int i = 0; i < shellRenderers.Count; i++)                       // shells mirror their source renderer's enable
            if (shellRenderers[i] && shellSources[i]) shellRenderers[i].enabled = shellSources[i].enabled;
        // --- the glow: the shells follow the live mesh and pulse ---
        if (stopping || shellRenderers.Count == 0) return;
        if (block == null) block = new MaterialPropertyBlock();
        float p = Mathf.Lerp(PulseMin, PulseMax, Pulse);
        Color c = Glow * p;
        // Multiplying by p also scales alpha, so alpha is set back to 1 and only brightness
        // pulses. For example, at Pulse 0.5, p is 0.27 and the RGB becomes about (0.27, 0.25,
        // 0.17).
        c.a = 1f;
        foreach (Renderer r in shellRenderers)
        {
            if (r == null) continue;
            // Reading the block first keeps any other properties already set on the renderer. Only
            // the two colours are overwritten.
            r.GetPropertyBlock(block);
            // Both the URP name and the legacy name are set, so the glow shows whichever of the
            // two the glow shader reads.
            block.SetColor(BaseColorId, c);
            block.SetColor(ColorId, c);
            r.SetPropertyBlock(block);
        }
    }

    /// <summary>One glow copy per visible mesh/skinned renderer of the model.</summary>
    void MakeShells()
    {
        if (model == null) return;
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
            // Skipping BuildGlow objects keeps a rebuild from cloning shells that are still alive
            // under the model.
            if (r.name == "SelectionRing" || r.name.StartsWith("BuildGlow")) continue;
            Material[] src = r.sharedMaterials;
            Material[] mats = new Material[src.Length];
            for (int i = 0; i < src.Length; i++) mats[i] = GlowFor(src[i]);
            Renderer rr = null; GameObject go = null;
            if (r is MeshRenderer && r.TryGetComponent(out MeshFilter mf) && mf.sharedMesh != null)
            {
                go = new GameObject("BuildGlow"); go.transform.SetParent(r.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                rr = go.AddComponent<MeshRenderer>();
            }
            else if (r is SkinnedMeshRenderer sk && sk.sharedMesh != null)
            {
                go = new GameObject("BuildGlow"); go.transform.SetParent(r.transform, false);
                SkinnedMeshRenderer nr = go.AddComponent<SkinnedMeshRenderer>();
                // Sharing the source bones lets the clone deform with the live animation instead
                // of staying in bind pose.
                nr.sharedMesh = sk.sharedMesh; nr.bones = sk.bones; nr.rootBone = sk.rootBone;
                nr.localBounds = sk.localBounds; rr = nr;
            }
            if (rr == null) continue;
            // The layer is copied so the shell is drawn by the same cameras and culling masks as
            // its source.
            go.layer = r.gameObject.layer;
            rr.sharedMaterials = mats;
            rr.shadowCastingMode = ShadowCastingMode.Off; rr.receiveShadows = false;
            // The clone starts with its source's enable state, and LateUpdate keeps mirroring that
            // state every frame.
            rr.enabled = r.enabled;
            shells.Add(go); shellRenderers.Add(rr); shellSources.Add(r);
        }
        // Calling LateUpdate here applies the pulse colour and the enable state in the same frame
        // the shells are made, before their first render.
        LateUpdate();                                              // apply the first pulse + enable immediately
    }

    void ClearShells()
    {
        foreach (GameObject g in shells) if (g) Destroy(g);
        shells.Clear(); shellRenderers.Clear(); shellSources.Clear();
    }

    static Material GlowFor(Material src)
    {
        // ONE shared glow material for every shell, loaded once from Resources/BuildFx/BuildGlow.
        // No per-frame new Material.
        if (glowMat == null) glowMat = Resources.Load<Material>("BuildFx/BuildGlow");
        return glowMat;
    }

    /// <summary>The sparkle system: a world-space circle emitter of billboard sparkles animated over a
    /// 10-frame sheet, using the BuildFx/BuildSparkle material.</summary>
    static ParticleSystem MakeSparkles(Transform parent)
    {
        if (sparkleMat == null) sparkleMat = Resources.Load<Material>("BuildFx/BuildSparkle");
        GameObject g = new GameObject("BuildSparkles"); g.transform.SetParent(parent, false);
        // The circle shape lies in the local XY plane. Rotating -90 degrees about X lays the ring
        // flat on the ground, and it sits 0.05 up to avoid z-fighting.
        g.transform.localPosition = Vector3.up * 0.05f; g.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        ParticleSystem p = g.AddComponent<ParticleSystem>();
        // A freshly added system is stopped and cleared before it is configured, and playOnAwake
        // is turned off. Nothing plays until Setup calls Play.
        p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule m = p.main;
        m.loop = true; m.playOnAwake = false;
        m.startSpeed = 0f;
        m.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
        m.startColor = new ParticleSystem.MinMaxGradient(Glow, new Color(1f, 1f, 0.92f));
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        m.scalingMode = ParticleSystemScalingMode.Hierarchy;
        m.maxParticles = 900;
        ParticleSystem.ShapeModule sh = p.shape;
        sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Circle; sh.radiusThickness = 0.35f; sh.arc = 360f;
        ParticleSystem.ColorOverLifetimeModule col = p.colorOverLifetime;
        col.enabled = true;
        Gradient grad = new Gradient();
        grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, PulseMin), new GradientAlphaKey(0.9f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;
        ParticleSystem.NoiseModule no = p.noise;
        no.enabled = true; no.strength = 0.25f; no.frequency = 0.6f; no.scrollSpeed = 0.3f;
        ParticleSystem.TextureSheetAnimationModule tsa = p.textureSheetAnimation;
        tsa.enabled = true; tsa.numTilesX = 10; tsa.numTilesY = 1;
        tsa.animation = ParticleSystemAnimationType.WholeSheet;
        tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
        // Each mote starts on a random frame of the 10 tiles and runs the sheet 3 times over its
        // life, so the motes twinkle out of step.
        tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 9f);
        tsa.cycleCount = 3;
        ParticleSystemRenderer pr = g.GetComponent<ParticleSystemRenderer>();
        pr.renderMode = ParticleSystemRenderMode.Billboard;
        pr.sharedMaterial = sparkleMat;
        pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
        pr.sortingFudge = -10f;
        return p;
    }

    void Shape(float radius, float height)
    {
        shapeRadius = radius; shapeHeight = height;
        ParticleSystem.ShapeModule sh = sparkles.shape;
        sh.radius = radius * 1.05f;
        float rise = Mathf.Clamp(height * 0.55f, 1.2f, 4.5f);     // slow gentle drift upward over the structure
        ParticleSystem.MainModule m = sparkles.main;
        // For example, height 4 gives rise = clamp(2.2, 1.2, 4.5) = 2.2. Lifetime is then 1.27 to
        // 1.91 s and upward speed is 1.76 to 2.42 m/s, so the motes top out around the roof.
        m.startLifetime = new ParticleSystem.MinMaxCurve(height / rise * 0.7f, height / rise * 1.05f);
        ParticleSystem.VelocityOverLifetimeModule vel = sparkles.velocityOverLifetime;
        vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
        vel.x = new ParticleSystem.MinMaxCurve(0f, 0f); vel.y = new ParticleSystem.MinMaxCurve(rise * 0.8f, rise * 1.1f);
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        ParticleSystem.EmissionModule em = sparkles.emission;
        // Shape turns emission back on. LateUpdate turns it off again on the next frame if the
        // site is not being worked.
        em.enabled = true;
        // For example, radius 2 and height 4 give 24·2·2 = 96 motes/s. The rate is kept between 18
        // and 240.
        em.rateOverTime = Mathf.Clamp(24f * radius * Mathf.Sqrt(height), 18f, 240f);
    }
}
}

namespace TAKSuccessor.Units
{
/// <summary>BuildStream: a stream of sparks from a working constructor's chest to its build site or
/// training spot. One world-space ParticleSystem fed from LateUpdate; sparks flow only while the unit is
/// working and building or training, and stop the moment it idles, moves or finishes. Emission is driven
/// by script only, never by the system itself.</summary>
[DisallowMultipleComponent]
public class BuildStream : MonoBehaviour
{
    const float Rate = 150f, Speed = 9f;     // sparks/s; mote drift m/s (fast enough to read as flow, under 1s of travel to the draw target)
    Unit unit; Constructor con; Transform chest; bool chestSearched; ParticleSystem ps;
    float emitAcc; static Material material; static Texture2D dot;

    void Awake() { unit = GetComponent<Unit>(); con = GetComponent<Constructor>(); }

    void LateUpdate()
    {
        if (unit == null || con == null || !unit.IsAlive) return;
        // only while working on a build or on training.
        if (!unit.IsWorking || !(con.IsBuilding || con.IsTraining)) { emitAcc = 0f; return; }
        if (!TargetPoint(out Vector3 to)) return;                        // nothing good to point at → no stream
        FaceTarget(to);                                                  // turn the body toward the draw point
        Vector3 from = ChestPoint();
        EnsureSystem();
        // rate-buffered integer emission so the emitted count holds to the time-average
        emitAcc += Rate * Time.deltaTime;
        // At 60 fps each frame adds 2.5, so emission alternates 2 and 3 sparks. At most 20 are
        // emitted per frame, and anything above that stays in the accumulator.
        int n = Mathf.Min(20, (int)emitAcc); emitAcc -= n;
        for (int i = 0; i < n; i++) Emit(from, to);
    }

    // The worker's whole body turns toward its draw point, at most 240°/s.
    void FaceTarget(Vector3 to)
    {
        Vector3 flat = to - transform.position; flat.y = 0f;
        // 0.04 is 0.2 m squared. Closer than that, the look direction is too unstable to turn
        // toward.
        if (flat.sqrMagnitude < 0.04f) return;                        // drawing right at your feet? leave the body be
        Quaternion target = Quaternion.LookRotation(flat.normalized, Vector3.up);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, target, 240f * Time.deltaTime);
    }

    // The build site (a little above its base) or the training spot.
    bool TargetPoint(out Vector3 p)
    {
        p = default;
        if (con.IsBuilding && con.Site != null)
        {
            var b = con.Site;
            // The target height is 45% of the site's visual height, kept between 0.4 and 2.5 m. A
            // site with visualHeight 3 is aimed at 1.35 m.
            p = b.transform.position + Vector3.up * Mathf.Clamp(b.visualHeight * 0.45f, 0.4f, 2.5f);
            return true;
        }
        if (con.IsTraining) { p = con.TrainSpot + Vector3.up * 0.8f; return true; }
        return false;
    }

    // Where the stream is drawn from: the chest bone (looked up once), else a point above the unit's aim height.
    Vector3 ChestPoint()
    {
        if (!chestSearched)
        {
            // The search runs once. If no bone matches, chest stays null and the fallback height
            // above the unit is used from then on.
            chestSearched = true;
            var m = transform.Find("Model") ?? transform;
            // The name patterns are tried from most to least specific. The whole hierarchy is
            // searched for each pattern before falling back to the next, so an exact torso wins
            // over a later hips bone.
            chest = Find(m, n => n == "torso" || n == "torso.001" || n == "chest")
                ?? Find(m, n => n.StartsWith("torso") || n.Contains("chest") || n.Contains("breast"))
                ?? Find(m, n => n == "body" || n.EndsWith("body"))
                ?? Find(m, n => n == "hips" || n == "pelvis");
        }
        return chest != null ? chest.position + Vector3.up * 0.18f
                             : transform.position + Vector3.up * Mathf.Max(0.8f, unit.aimHeight + 0.2f);
    }

    static Transform Find(Transform t, System.Func<string, bool> match)
    {
        // Names are lowercased before matching, so the patterns above must be written in lower
        // case.
        if (match(t.name.ToLowerInvariant())) return t;
        for (int i = 0; i < t.childCount; i++) { var f = Find(t.GetChild(i), match); if (f != null) return f; }
        return null;
    }

    // One spark: born at the chest, given the velocity/lifetime to arrive at the target.
    void Emit(Vector3 from, Vector3 to)
    {
        // The target is jittered by up to 0.35 m and the origin by up to 0.06 m, so the stream
        // fans out at the site.
        Vector3 a = to + Random.insideUnitSphere * 0.35f;
        Vector3 b = from + Random.insideUnitSphere * 0.06f;
        // With Speed 9, a 9 m gap gives a 1 s life. When the clamp kicks in, velocity is still
        // gap/life, so each spark still ends at its target, just faster or slower than Speed.
        float life = Mathf.Clamp(Vector3.Distance(b, a) / Speed, 0.15f, 1.6f);
        float s = Random.Range(0.16f, 0.32f);
        float r = Random.value;
        Color c = r < 0.45f ? new Color(1f, 0.85f, 0.4f)                                   // gold
            : r < 0.75f ? Color.white                                                      // white
            : Color.Lerp(Players.ColorOf(unit.faction), Color.white, 0.35f);              // bright faction tint
        bool star = Random.value < 0.15f;                                                  // a few larger accent sparks
        var ep = new ParticleSystem.EmitParams
        {
            position = b,
            velocity = (a - b) / life,
            startLifetime = life,
            startSize = s * (star ? 2.2f : 1f),
            startColor = c,
            applyShapeToPosition = false,
        };
        ps.Emit(ep, 1);
    }

    void EnsureSystem()
    {
        if (ps != null) return;
        var go = new GameObject("BuildStream");
        // Because the simulation is in world space, particles already emitted do not move with the
        // unit.
        go.transform.SetParent(transform, false);                                          // rides the body for free, cleans with it
        ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = false; main.loop = true;
        main.maxParticles = 800;
        main.startSpeed = 0f;                                                              // velocity is set per spark in Emit
        main.gravityModifier = 0f;
        // The system is left playing so emitted particles simulate, but all spawning comes from
        // Emit in LateUpdate.
        var em = ps.emission; em.enabled = false;                                          // emitted by script only
        var sh = ps.shape; sh.enabled = false;                                             // positions come from Emit
        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(                  // the bead line: ease in → breathe → shrink at the target
            new Keyframe(0f, 0.4f), new Keyframe(0.15f, 1f), new Keyframe(0.35f, 0.7f),
            new Keyframe(0.55f, 1.1f), new Keyframe(0.8f, 0.8f), new Keyframe(1f, 0.2f)));
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.85f, 0.8f), new GradientAlphaKey(0f, 1f) });
        col.color = g;                                                                     // fade in, hold, fade out
        var noi = ps.noise;
        noi.enabled = true; noi.strength = 0.35f; noi.frequency = 1.4f; noi.scrollSpeed = 1.2f; noi.damping = true;   // the flicker: alive, not a rigid laser
        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.renderMode = ParticleSystemRenderMode.Billboard;
        pr.sharedMaterial = Mat();
        pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
        ps.Play();
    }

    // ONE process-wide transparent additive unlit particle material (renderQueue 3100: after the whole
    // opaque world), textured with the star spark from Dot().
    static Material Mat()
    {
        if (material != null) return material;
        // The shader choice falls back from URP particles to the built-in particle shader and then
        // to sprites. The HasProperty checks below skip settings a fallback lacks.
        var mat = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")
            ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default"))
        { name = "BuildStream" };
        if (mat.HasProperty("_Surface")) { mat.SetFloat("_Surface", 1f); mat.SetOverrideTag("RenderType", "Transparent"); }
        // In the URP particle shaders, _Blend 2 selects additive, which matches the SrcAlpha/One
        // factors set below.
        if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 2f);                           // additive
        if (mat.HasProperty("_SrcBlend")) mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        if (mat.HasProperty("_DstBlend")) mat.SetInt("_DstBlend", (int)BlendMode.One);
        if (mat.HasProperty("_ZWrite")) mat.SetInt("_ZWrite", 0);
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.EnableKeyword("_BLENDMODE_ADD");
        // 3100 is past the transparent queue start of 3000, so the sparks draw over the opaque
        // world and most default transparents.
        mat.renderQueue = 3100;
        var tex = Dot();
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
        material = mat;
        return mat;
    }

    // 32×32 white star spark in the alpha channel: a bright round core, a soft halo and four thin arms.
    static Texture2D Dot()
    {
        if (dot != null) return dot;
        var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "BuildStreamDot" };
        // The cache is assigned before the pixels are filled. Nothing between here and Apply reads
        // it.
        dot = t;
        var px = new Color32[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // Each pixel centre is mapped to -1..1, so r is 0 at the middle and 1 at the edge
                // midpoints.
                float u = (x + 0.5f) / 32f * 2f - 1f, v = (y + 0.5f) / 32f * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                float core = Mathf.Clamp01(1f - r / 0.35f);                               // bright round core
                float body = Mathf.Clamp01(1f - r) * 0.45f;                               // soft halo
                // Each arm is 1/14 of the half-width wide across and fades linearly along its
                // length.
                float arm = Mathf.Clamp01(1f - Mathf.Abs(u) * 14f) * Mathf.Clamp01(1f - Mathf.Abs(v))
                          + Mathf.Clamp01(1f - Mathf.Abs(v) * 14f) * Mathf.Clamp01(1f - Mathf.Abs(u));
                float alpha = Mathf.Clamp01(core + body * 0.8f + arm * 0.7f);
                px[y * 32 + x] = new Color(1f, 1f, 1f, alpha);
            }
        // Apply with makeNoLongerReadable set frees the CPU copy, so the texture cannot be written
        // again after this.
        dot.SetPixels32(px); dot.Apply(false, true);
        return dot;
    }
}
}
