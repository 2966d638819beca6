/*
 * Turns a building's health into one of four damage stages and drives every visual for that stage.
 * Each LateUpdate, once the building is complete, the health fraction is mapped to a stage by
 * StageFor. A change calls SetStage, which darkens the model through property blocks and grows or
 * shrinks the fire, smoke, ember, rubble and light effects; these sit on six anchor points that
 * are sampled once from the model's meshes. The stage only changes while the local player can see
 * the building or after it dies, and SetFxShown toggles renderers when visibility flips. While the
 * building lives, its visual child is eased toward the stage's lean and sink, and it shakes
 * briefly after a worsening.
 */
using System;
using System.Collections.Generic;
using TAKSuccessor.RTS;
using UnityEngine;

namespace TAKSuccessor.Buildings
{
    /// <summary>
    /// Progressive destruction for a building (client-side visuals, local construction).
    ///   full health   -> pristine
    ///   < 70% health  -> stage 1: a first fire and a wisp of smoke
    ///   < 40%         -> stage 2: burning; the walls charred and slightly leaning
    ///   < 10%, alive  -> stage 3: thick smoke, rubble, a steeply leaning ruin still half-standing
    ///   at 0 health   -> stage 3 effects stay on the ruin
    /// When the stage worsens the building shakes for a moment and a dust burst goes up.
    ///
    /// Every effect point is sampled on the model itself (random samples on exposed,
    /// upward-facing vertices, read via MeshFilter.sharedMesh), so fires sit on walls,
    /// roof slopes and tower tops with identical code for every structure - each
    /// structure has its own mesh layout.
    ///
    /// Needs the Building component. fireMaterial, smokeMaterial and debrisMaterials are
    /// assigned through the inspector; without fire or smoke material those effects are simply
    /// not created. Respects the FogOfWar: effects only appear while the local player can see
    /// the building.
    /// </summary>
    [RequireComponent(typeof(Building))]
    public class BuildingDamage : MonoBehaviour
    {
        /// <summary>
        /// StageFor assigns stage i+1 for every entry the fraction is at or below, so the last
        /// matching entry wins; with descending values that is the deepest stage reached. A
        /// fraction of exactly 0.7 already counts as stage 1.
        /// </summary>
        [Tooltip("Health fractions that start stage 1, 2 and 3 (every 30% lost).")]
        public float[] thresholds = { 0.7f, 0.4f, 0.1f };

        /// <summary>
        /// A missing fireMaterial makes CreateFire and CreateEmbers return null, so no flames or
        /// embers exist and the light is placed from anchor 0 alone.
        /// </summary>
        [Header("FX assets (set by the structure builder)")]
        public Material fireMaterial;
        public Material smokeMaterial;
        /// <summary>
        /// When this is null or empty, rubble cubes keep the primitive's default material;
        /// otherwise each cube picks one entry at random.
        /// </summary>
        public Material[] debrisMaterials;

        [Header("Look per stage (index = stage 0..3)")]
        public float[] charAmount = { 0f, 0.28f, 0.5f, 0.68f };
        public float[] leanDegrees = { 0f, 0f, 1.8f, 4.2f };
        public float[] sinkDepth = { 0f, 0f, 0.05f, 0.15f };
        public int[] fireCount = { 0, 1, 3, 5 };
        public float[] fireScale = { 0f, 0.8f, 1.05f, 1.35f };
        public int[] smokeCount = { 0, 1, 2, 3 };
        public int[] debrisCount = { 0, 4, 9, 15 };
        /// <summary>
        /// LateUpdate multiplies this by a noise factor of roughly 0.7 to 1.25, so at stage 3 the
        /// light flickers between about 2.7 and 4.8.
        /// </summary>
        public float[] lightIntensity = { 0f, 1.3f, 2.4f, 3.8f };

        /// <summary>
        /// Multiplied into each material's base colour; at full weight a white base becomes (0.2,
        /// 0.17, 0.15).
        /// </summary>
        private static readonly Color CharTint = new Color(0.2f, 0.17f, 0.15f);
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// One material index of one renderer, with its base colour read before any charring, so
        /// every stage tints from the original colour instead of compounding.
        /// </summary>
        private struct Slot { public Renderer renderer; public int index; public Color baseColor; }

        private Building building;
        private Transform visual;
        /// <summary>
        /// Rotation of the visual at Awake; lean is applied on top of this value rather than the
        /// current rotation, so it never accumulates.
        /// </summary>
        private Quaternion visualBaseRot = Quaternion.identity;
        private Vector3 leanAxis;
        private float lean;
        private float sink;
        /// <summary>
        /// Time.time at which the shake after a worsening ends; any earlier time means no shake.
        /// </summary>
        private float shakeUntil;
        /// <summary>
        /// Per-instance value that seeds the random generator and offsets the Perlin lookups, so
        /// neighbouring buildings flicker out of step.
        /// </summary>
        private int seed;
        private System.Random rng;

        /// <summary>
        /// Six effect points in the visual's local space (or the root's when there is no visual),
        /// filled once by FindAnchors, so effects follow lean and sink.
        /// </summary>
        private readonly List<Vector3> anchors = new List<Vector3>();
        private readonly List<ParticleSystem> fires = new List<ParticleSystem>();
        private readonly List<ParticleSystem> smokes = new List<ParticleSystem>();
        private readonly List<GameObject> debris = new List<GameObject>();
        /// <summary>
        /// Built lazily by the first ApplyCharring call; null means the slots have not been
        /// collected yet.
        /// </summary>
        private List<Slot> slots;
        private MaterialPropertyBlock block;
        private ParticleSystem embers;
        private Light fireLight;
        /// <summary>
        /// Starts true, so the first SetFxShown(false) for a hidden building really changes the
        /// flag.
        /// </summary>
        private bool fxShown = true;

        /// <summary>0 pristine .. 3 severely damaged.</summary>
        public int Stage { get; private set; }

        // Fixed parameters scale with structure size: radius 2.6 and above = 1, smaller structures less.
        private float SizeFactor => Mathf.Clamp(building.footprintRadius / 2.6f, 0.62f, 1f);

        /// <summary>Flame brightness over time (1 when undamaged).</summary>
        public float GlowFactor
        {
            get
            {
                if (Stage == 0) return 1f;
                if (Stage == 1) return 0.85f;
                // Time drives the noise and the seed offsets it per building; stage 2 therefore
                // returns values from about 0.55 to 0.75.
                float flicker = Mathf.PerlinNoise(Time.time * 5f, seed * 0.13f);
                if (Stage == 2) return 0.55f + 0.2f * flicker;
                // Example: a flicker of 0.2 drops to 0.12, while 0.8 gives 0.5, so stage 3
                // stutters between near-dark and a low glow.
                return flicker < 0.3f ? 0.12f : 0.3f + 0.25f * flicker;   // stage 3: dying down
            }
        }

        private void Awake()
        {
            building = GetComponent<Building>();
            visual = building.visual;
            if (visual) visualBaseRot = visual.localRotation;
            // The seed belongs to this instance, so lean direction, anchors and rubble differ
            // between buildings but stay fixed for this one.
            seed = Mathf.Abs(GetInstanceID());
            rng = new System.Random(seed);
            float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
            leanAxis = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));      // every ruin leans its own way
        }

        private void LateUpdate()
        {
            // Nothing happens until construction is complete, so a half-built structure never gets
            // damage effects.
            if (building == null || !building.IsComplete) return;

            bool alive = building.IsAlive;
            bool seen = CanLocalPlayerSee();

            // Only react to the stage while the building is seen (or destroyed); otherwise catch up
            // on the first revealed frame.
            if (seen || !alive)
            {
                // Max(1, maxHealth) prevents a division by zero. Example: 350 of 1000 gives 0.35,
                // which is at or below 0.7 and 0.4 but above 0.1, so stage 2. A dead building is
                // forced to stage 3.
                int stage = alive ? StageFor((float)building.health / Mathf.Max(1, building.maxHealth)) : 3;
                if (stage != Stage) SetStage(stage);
            }

            // This runs after the stage update, so a visibility change in this frame also reaches
            // effects that SetStage just created.
            SetFxShown(seen);

            // The light only flickers while shown; SetFxShown keeps it disabled otherwise.
            if (Stage > 0 && fireLight && fxShown)
                fireLight.intensity = lightIntensity[Stage] * (0.7f + 0.55f * Mathf.PerlinNoise(Time.time * 7f, seed * 0.07f));

            // lean, sink and shake while the building is still alive
            if (alive && visual && (Stage > 0 || lean > 0.001f))
            {
                // Lean eases at 2.5 degrees per second, so going from upright to the stage 3 lean
                // of 4.2 degrees takes about 1.7 s. The lean > 0.001 check keeps this block
                // running so the model eases back upright after the stage drops to 0.
                lean = Mathf.MoveTowards(lean, leanDegrees[Stage], Time.deltaTime * 2.5f);
                // Sink eases at 0.1 units per second, so reaching the stage 3 depth of 0.15 takes
                // 1.5 s.
                sink = Mathf.MoveTowards(sink, sinkDepth[Stage], Time.deltaTime * 0.1f);
                // Shake amplitude falls linearly from 0.07 at the start to zero after 0.45 s, the
                // window set in SetStage.
                Vector3 shake = Time.time < shakeUntil ? UnityEngine.Random.insideUnitSphere * 0.07f * (shakeUntil - Time.time) / 0.45f : Vector3.zero;
                // Position is rebuilt from the rest position each frame rather than offset step by
                // step, so sink and shake never drift.
                visual.localPosition = building.VisualRestPosition + Vector3.down * sink + shake;
                // After death this block no longer runs, so the ruin keeps whatever lean and sink
                // it had reached.
                visual.localRotation = Quaternion.AngleAxis(lean, leanAxis) * visualBaseRot;
            }
        }

        private int StageFor(float fraction)
        {
            int stage = 0;
            for (int i = 0; i < thresholds.Length; i++)
                if (fraction <= thresholds[i]) stage = i + 1;
            // The cap keeps the result a valid index into the per-stage arrays if thresholds holds
            // more than three entries.
            return Mathf.Min(stage, 3);
        }

        private bool CanLocalPlayerSee()
        {
            FogOfWar fog = FogOfWar.Instance;
            // With no active fog, or for a building whose faction Players.AreAllies pairs with the
            // local faction, effects count as visible.
            if (fog == null || !fog.isActiveAndEnabled || Players.AreAllies(building.faction, fog.localFaction)) return true;
            // Otherwise visibility is the fog's test at the building's pivot point only.
            return fog.IsVisible(fog.localFaction, transform.position);
        }

        private void SetStage(int stage)
        {
            // Compared before Stage is overwritten; a lower stage (repair) brings no shake or
            // dust.
            bool worsened = stage > Stage;
            Stage = stage;
            // Anchors are sampled lazily on the first stage change and then reused for every later
            // stage.
            if (anchors.Count == 0) FindAnchors();
            ApplyCharring();

            // Existing fires are kept and only the difference is created or removed; all of them,
            // old and new, are then rescaled for the new stage.
            SyncList(fires, fireCount[stage], i => CreateFire(i));
            foreach (ParticleSystem ps in fires) ConfigureFire(ps, fireScale[stage] * SizeFactor);

            SyncList(smokes, smokeCount[stage], i => CreateSmoke(i));
            foreach (ParticleSystem ps in smokes) ConfigureSmoke(ps, stage);

            SyncDebris(debrisCount[stage]);

            // Embers are created once, from stage 2 on, and then kept; below stage 2 only their
            // emission is zeroed. The rate is 5 per second at stage 2 and 10 at stage 3.
            if (stage >= 2 && embers == null) embers = CreateEmbers();
            if (embers)
            {
                ParticleSystem.EmissionModule em = embers.emission;
                em.rateOverTime = stage >= 2 ? 5f * (stage - 1) : 0f;
            }

            // The light is created on the first damaged stage. Its range runs from 5.6 at stage 1
            // to 8.8 at stage 3, and it is moved over the current fires on each change.
            if (stage > 0 && fireLight == null) CreateLight();
            if (fireLight)
            {
                fireLight.enabled = stage > 0 && fxShown;
                fireLight.range = 4f + 1.6f * stage;
                PlaceLight();
            }

            // Only a worsening on a living building shakes and raises dust, so the jump to stage 3
            // on death does neither.
            if (worsened && building.IsAlive)
            {
                shakeUntil = Time.time + 0.45f;
                DustBurst(stage);
            }
        }

        private void ApplyCharring()
        {
            // Slots are collected once, from inactive children too, and only for materials that
            // expose _BaseColor; base colours are read from sharedMaterials.
            if (slots == null)
            {
                slots = new List<Slot>();
                if (visual)
                    foreach (MeshRenderer r in visual.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        Material[] mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                            if (mats[i] && mats[i].HasProperty(BaseColorId))
                                slots.Add(new Slot { renderer = r, index = i, baseColor = mats[i].GetColor(BaseColorId) });
                    }
            }
            if (block == null) block = new MaterialPropertyBlock();
            float amount = charAmount[Stage];
            foreach (Slot s in slots)
            {
                if (!s.renderer) continue;
                // Example: a base of (1,1,1) at stage 2 (amount 0.5) becomes (0.6, 0.585, 0.575);
                // the next line keeps alpha at the material's own value.
                Color c = Color.Lerp(s.baseColor, s.baseColor * CharTint, amount);
                c.a = s.baseColor.a;
                // Reading the existing block for that material index first keeps any other
                // overrides already set on it.
                s.renderer.GetPropertyBlock(block, s.index);
                block.SetColor(BaseColorId, c);
                s.renderer.SetPropertyBlock(block, s.index);
            }
        }

        private static void SyncList(List<ParticleSystem> list, int count, Func<int, ParticleSystem> create)
        {
            // A null from create, as when a material is missing, stops growth early and leaves the
            // list short; the next SetStage tries again.
            while (list.Count < count)
            {
                ParticleSystem ps = create(list.Count);
                if (ps == null) break;
                list.Add(ps);
            }
            while (list.Count > count)
            {
                ParticleSystem ps = list[list.Count - 1];
                list.RemoveAt(list.Count - 1);
                if (ps)
                {
                    // Removed systems stop emitting and are destroyed four seconds later, so live
                    // particles, smoke lasting up to 4 s, can finish instead of vanishing.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    Destroy(ps.gameObject, 4f);
                }
            }
        }

        /// <summary>Random samples on exposed walls / slopes / towers, read off the model's own meshes.</summary>
        private void FindAnchors()
        {
            var cand = new List<Vector3>();
            // Heights are measured from the building's pivot up to pivot plus visualHeight.
            float groundY = transform.position.y;
            float topY = groundY + building.visualHeight;

            // effects belong on walls, slopes and tower surfaces: upward-facing normals,
            // above the ground and below the very top
            if (visual)
                foreach (MeshFilter mf in visual.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh = mf.sharedMesh;
                    // Meshes whose vertex data the CPU cannot read, and objects named Crystal or
                    // Flag, are skipped.
                    if (mesh == null || !mesh.isReadable || mf.name == "Crystal" || mf.name == "Flag") continue;
                    Vector3[] verts = mesh.vertices, normals = mesh.normals;
                    if (verts.Length == 0 || normals.Length != verts.Length) continue;
                    // Each mesh gets 500 samples drawn with replacement, whatever its vertex
                    // count, so large meshes are only sparsely covered.
                    for (int i = 0; i < 500; i++)
                    {
                        int k = rng.Next(verts.Length);
                        Vector3 p = mf.transform.TransformPoint(verts[k]);
                        Vector3 n = mf.transform.TransformDirection(normals[k]);
                        // Example: pivot at y 0, visualHeight 5, a vertex at y 2 gives 0.4 and is
                        // kept if its world normal's y exceeds 0.35; the Max guards a zero height.
                        float height01 = (p.y - groundY) / Mathf.Max(0.1f, topY - groundY);
                        if (n.normalized.y > 0.35f && height01 > 0.2f && height01 < 0.95f) cand.Add(p);
                    }
                }

            // safety net (unreadable meshes): random points over the footprint
            if (cand.Count < 6)
                for (int i = 0; i < 40; i++)
                {
                    // Fallback points lie at 45% of the height within 60% of the footprint radius;
                    // adding 40 ensures at least six candidates, so cand is never empty below.
                    float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
                    float dist = building.footprintRadius * 0.6f * (float)rng.NextDouble();
                    cand.Add(transform.position + new Vector3(Mathf.Cos(ang) * dist, building.visualHeight * 0.45f, Mathf.Sin(ang) * dist));
                }

            // greedy farthest-point sampling: well-spread spots
            var chosen = new List<Vector3> { cand[rng.Next(cand.Count)] };
            // Each round adds the candidate whose squared distance to its nearest chosen point is
            // largest, giving exactly six well-spread anchors; points on top of a chosen one score
            // zero.
            while (chosen.Count < 6)
            {
                Vector3 best = cand[0];
                float bestDist = -1f;
                foreach (Vector3 p in cand)
                {
                    float d = float.MaxValue;
                    foreach (Vector3 c in chosen) d = Mathf.Min(d, (p - c).sqrMagnitude);
                    if (d > bestDist) { bestDist = d; best = p; }
                }
                chosen.Add(best);
            }
            foreach (Vector3 p in chosen)
                anchors.Add(visual ? visual.InverseTransformPoint(p) : transform.InverseTransformPoint(p));
        }

        private Vector3 AnchorWorld(int i)
        {
            // Indices wrap around the six anchors, so the five fires use distinct anchors while
            // embers and the light reuse them.
            Vector3 a = anchors[i % anchors.Count];
            return visual ? visual.TransformPoint(a) : transform.TransformPoint(a);
        }

        // ---------- dynamic effects (built at runtime; no scene dependencies) ----------

        private GameObject NewFxObject(string name, Vector3 worldPos)
        {
            GameObject go = new GameObject(name);
            // The object stays inactive while its particle system is configured; each caller
            // activates it afterwards.
            go.SetActive(false);
            // Parented to the visual with world position kept, so the effect leans and sinks with
            // the model.
            go.transform.SetParent(visual ? visual : transform, true);
            go.transform.position = worldPos;
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);      // +Z up -> world up
            return go;
        }

        private ParticleSystem CreateFire(int i)
        {
            // No material means no fire; SyncList stops at the null.
            if (fireMaterial == null) return null;
            GameObject go = NewFxObject("Fire", AnchorWorld(i));
            ParticleSystem ps = go.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.85f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // World simulation space lets released flames rise straight up instead of being
            // carried along by lean and shake.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = 120;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 10f;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new Gradient
            {
                colorKeys = new[]
                {
                    new GradientColorKey(new Color(1f, 0.95f, 0.65f), 0f),
                    new GradientColorKey(new Color(1f, 0.62f, 0.18f), 0.25f),
                    new GradientColorKey(new Color(0.95f, 0.28f, 0.05f), 0.65f),
                    new GradientColorKey(new Color(0.35f, 0.06f, 0.02f), 1f),
                },
                alphaKeys = new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.12f),
                    new GradientAlphaKey(0.7f, 0.6f),
                    new GradientAlphaKey(0f, 1f),
                },
            };

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Flames grow to full size at 30% of their life and shrink to 20% by the end; actual
            // size comes from ConfigureFire.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.55f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.2f)));

            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.3f);
            noise.frequency = 1.3f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.8f);

            // The renderer starts with the current visibility, because SetFxShown only acts when
            // visibility changes.
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = fireMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.enabled = fxShown;
            go.SetActive(true);
            return ps;
        }

        private void ConfigureFire(ParticleSystem ps, float s)
        {
            if (!ps) return;
            ParticleSystem.MainModule main = ps.main;
            // Example: stage 3 on a structure of radius 2.6 or more gives s = 1.35, so 29.7
            // particles per second sized 0.43 to 0.84.
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f * s, 1.3f * s);
            main.startSize = new ParticleSystem.MinMaxCurve(0.32f * s, 0.62f * s);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.radius = 0.16f * s;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 22f * s;
        }

        private ParticleSystem CreateSmoke(int i)
        {
            if (smokeMaterial == null) return null;
            // Smoke starts 0.35 above the anchor, above the flames.
            GameObject go = NewFxObject("Smoke", AnchorWorld(i) + Vector3.up * 0.35f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.6f, 4f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = 80;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.2f;

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.4f), new Keyframe(1f, 2.2f)));

            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // A constant world-space drift along x and z bends every smoke column the same way.
            vel.x = new ParticleSystem.MinMaxCurve(0.25f);
            vel.y = new ParticleSystem.MinMaxCurve(0f);
            vel.z = new ParticleSystem.MinMaxCurve(0.1f);

            ParticleSystem.RotationOverLifetimeModule rol = ps.rotationOverLifetime;
            rol.enabled = true;
            rol.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);

            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.2f);
            noise.frequency = 0.6f;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = smokeMaterial;
            r.sortMode = ParticleSystemSortMode.Distance;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.enabled = fxShown;
            go.SetActive(true);
            return ps;
        }

        private void ConfigureSmoke(ParticleSystem ps, int stage)
        {
            if (!ps) return;
            // Smoke reuses the fire scale; with SizeFactor 1 at stage 2, s is 1.05, start speed
            // runs 0.825 to 1.35 and emission is 8.5 per second.
            float s = fireScale[stage] * SizeFactor;
            ParticleSystem.MainModule main = ps.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f * s + 0.3f, 1f * s + 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.55f * s, 1.05f * s);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 3.5f + 2.5f * stage;

            // the worse the damage, the darker and denser the smoke
            float bright = stage == 2 ? 0.3f : (stage == 1 ? 0.55f : 0.1f);
            // Stage 3 falls to the last branch, brightness 0.1 and peak alpha 0.7; stage 1 gives
            // 0.55 and 0.45.
            float puff = stage == 2 ? 0.5f : (stage == 1 ? 0.45f : 0.7f);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new Gradient
            {
                colorKeys = new[]
                {
                    new GradientColorKey(new Color(bright, bright, bright), 0f),
                    new GradientColorKey(new Color(bright * 1.3f, bright * 1.3f, bright * 1.3f), 1f),
                },
                alphaKeys = new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(puff, 0.15f),
                    new GradientAlphaKey(puff * 0.5f, 0.6f),
                    new GradientAlphaKey(0f, 1f),
                },
            };
        }

        private ParticleSystem CreateEmbers()
        {
            // Without fireMaterial embers stays null, and SetStage tries again on each later
            // change to stage 2 or 3.
            if (fireMaterial == null) return null;
            GameObject go = NewFxObject("Embers", AnchorWorld(0) + Vector3.up * 0.2f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.startColor = new Color(1f, 0.6f, 0.2f);
            main.gravityModifier = -0.12f;                        // they rise
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // Embers spawn from a sphere scaled to the footprint, centred near anchor 0, rather
            // than from a point.
            shape.radius = building.footprintRadius * 0.6f;

            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.7f);
            noise.frequency = 2f;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new Gradient
            {
                colorKeys = new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(1f, 0.4f, 0.1f), 1f),
                },
                alphaKeys = new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 0.7f),
                    new GradientAlphaKey(0f, 1f),
                },
            };

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = fireMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.enabled = fxShown;
            go.SetActive(true);
            return ps;
        }

        private void DustBurst(int stage)
        {
            if (smokeMaterial == null) return;
            GameObject go = new GameObject("DustBurst");
            go.SetActive(false);
            // Dust is parented to the building root, not the visual, so it stays level while the
            // model leans.
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 0.2f;
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.duration = 0.3f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.2f);
            main.startColor = new Color(0.47f, 0.42f, 0.35f, 0.6f);
            main.gravityModifier = 0.15f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The Destroy stop action removes the object once the single burst has died out.
            main.stopAction = ParticleSystemStopAction.Destroy;

            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            // Burst size grows with stage: 28 particles at stage 1, 48 at stage 3.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(18 + 10 * stage)) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = building.footprintRadius * 0.9f;

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(1f, 1.6f)));

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                alphaKeys = new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) },
            };

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = smokeMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.SetActive(fxShown);
            // A hidden building gets no dust: the object is discarded straight away.
            if (!fxShown) UnityEngine.Object.Destroy(go);
        }

        private void SyncDebris(int count)
        {
            while (debris.Count < count)
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The primitive's collider is removed, so rubble is only visual.
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                go.name = "Rubble";
                // Rubble hangs off the root, so it stays on the ground while the visual leans and
                // sinks.
                go.transform.SetParent(transform, false);
                float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
                // A distance of 0.55 to 1.25 footprint radii scatters pieces around and beyond the
                // footprint edge.
                float dist = building.footprintRadius * Mathf.Lerp(0.55f, 1.25f, (float)rng.NextDouble());
                Vector3 dim = new Vector3(Mathf.Lerp(0.12f, 0.38f, (float)rng.NextDouble()),
                    Mathf.Lerp(0.07f, 0.2f, (float)rng.NextDouble()), Mathf.Lerp(0.12f, 0.45f, (float)rng.NextDouble()));
                go.transform.localScale = dim;
                // Placing the centre at 40% of the piece's thickness leaves it partly sunk into
                // the ground.
                go.transform.localPosition = new Vector3(Mathf.Cos(ang) * dist, dim.y * 0.4f, Mathf.Sin(ang) * dist);
                go.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 25f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 25f);
                Renderer r = go.GetComponent<Renderer>();
                if (debrisMaterials != null && debrisMaterials.Length > 0) r.sharedMaterial = debrisMaterials[rng.Next(debrisMaterials.Length)];
                // New rubble takes on the current visibility. Existing rubble is toggled by
                // SetFxShown.
                r.enabled = fxShown;
                debris.Add(go);
            }
            while (debris.Count > count)
            {
                // The newest rubble is removed first, so lowering the count keeps the older
                // pieces.
                UnityEngine.Object.Destroy(debris[debris.Count - 1]);
                debris.RemoveAt(debris.Count - 1);
            }
        }

        private void CreateLight()
        {
            GameObject go = new GameObject("DamageFireLight");
            // The light starts unplaced and at default intensity; SetStage enables, sizes and
            // positions it, and LateUpdate sets its intensity.
            go.transform.SetParent(visual ? visual : transform, true);
            fireLight = go.AddComponent<Light>();
            fireLight.type = LightType.Point;
            fireLight.color = new Color(1f, 0.55f, 0.2f);
            fireLight.shadows = LightShadows.None;   // cheap: many buildings can carry one
        }

        private void PlaceLight()
        {
            // Averages the anchors of the current fires (at least anchor 0) and lifts the result
            // 0.6; with three fires the light sits over the centroid of anchors 0 to 2.
            int count = Mathf.Max(1, fires.Count);
            Vector3 pos = Vector3.zero;
            for (int i = 0; i < count; i++) pos += AnchorWorld(i);
            fireLight.transform.position = pos / count + Vector3.up * 0.6f;
        }

        private void SetFxShown(bool show)
        {
            // The early return keeps the per-frame call cheap; state is only touched when
            // visibility flips.
            if (show == fxShown) return;
            fxShown = show;
            // Only renderers are toggled, so hidden particle systems keep simulating and reappear
            // mid-flight; dust bursts are not tracked here.
            foreach (ParticleSystem ps in fires) if (ps) ps.GetComponent<Renderer>().enabled = show;
            foreach (ParticleSystem ps in smokes) if (ps) ps.GetComponent<Renderer>().enabled = show;
            if (embers) embers.GetComponent<Renderer>().enabled = show;
            foreach (GameObject d in debris) if (d) d.GetComponent<Renderer>().enabled = show;
            // The light stays off at stage 0 even while shown.
            if (fireLight) fireLight.enabled = show && Stage > 0;
        }
    }
}
