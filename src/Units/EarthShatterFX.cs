/*
 * Plays a one-off ground-burst effect at a point: Spawn makes a host object, and Build fills it
 * with hidden rock objects, a dust burst and a flat fissure ring. Update then animates each rock
 * once its delay has passed, fades the fissure, and destroys the whole host after six seconds.
 * Meshes and materials are static and shared by every instance. EnsureAssets creates them on first
 * use, and Build has to call it before AddRock reads rockMeshes. One System.Random per effect
 * drives the rock and fissure randomness, while orientation and some spin come from
 * UnityEngine.Random.
 */
using System.Collections.Generic;
using TAKSuccessor.RTS;
using UnityEngine;
using UnityEngine.Rendering;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// "Earthshatter": a ring of rock slabs erupts from the ground around its target and falls back,
    /// sinking below the ground, dust rises round the impact, and a dark fissure shows in the ground
    /// before it fades away.
    /// </summary>
    public class EarthShatterFX : MonoBehaviour
    {
        /// <summary>
        /// Per-rock motion state. It is a struct, so Update edits a copy and must store it back
        /// into the list.
        /// </summary>
        private struct Rock
        {
            public Transform t;
            public Vector3 v, spin;
            public float delay, sinkAt;
            public bool slab;
        }

        /// <summary>
        /// Update walks this list from the end, so RemoveAt during the loop never skips an entry.
        /// </summary>
        private readonly List<Rock> rocks = new List<Rock>();

        public static void Spawn(Vector3 centre, float radius)
        {
            var fow = FogOfWar.Instance;
            // The effect is only skipped when fog of war exists, is active, and hides the centre
            // from the local faction; otherwise it always spawns.
            if (fow != null && fow.isActiveAndEnabled && !fow.IsVisible(fow.localFaction, centre)) return;
            var go = new GameObject("Earthshatter");
            go.transform.position = centre;
            go.AddComponent<EarthShatterFX>().Build(radius);
        }

        private void Build(float radius)
        {
            EnsureAssets();
            // Seeded from UnityEngine.Random so each effect differs. The lambdas passed to AddRock
            // and the Annulus call all draw from this same generator.
            var rnd = new System.Random(Random.Range(0, int.MaxValue));
            var at = transform.position;
            // big slabs on the ring, small stones scattered along it
            int big = Mathf.Max(10, Mathf.RoundToInt(radius * 5.5f));
            // The slab count grows with the radius but never drops below 10; a radius of 2 gives
            // RoundToInt(11) = 11 slabs.
            for (int i = 0; i < big; i++)
            {
                // Each slab keeps its index slot plus up to 0.6 of a step of jitter, so slabs stay
                // in order round the ring. The delay is an/(2π)·0.1, so they erupt in a sweep of
                // about 0.1 s; with 10 slabs, i = 5 and no jitter, an = π and the delay is 0.05 s.
                float an = (i + Rand(rnd) * 0.6f) / big * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an));
                // s lies in 0.95–1.65, and the slab is flattened to 1.3s wide, 0.42s high and 0.9s
                // deep.
                float s = 0.95f + Rand(rnd) * 0.7f;
                // Each slab starts half a unit below ground, within ±0.175 of the radius, and is
                // thrown outward at 0.6–1.8 and upward at 5–7.8. Its main spin is about the
                // horizontal tangent of the ring, so it tips toward or away from the centre.
                AddRock(at + dir * (radius + (Rand(rnd) - 0.5f) * 0.35f) + Vector3.down * 0.5f,
                    new Vector3(s * 1.3f, s * 0.42f, s * 0.9f), dir * (0.6f + Rand(rnd) * 1.2f) + Vector3.up * (5f + Rand(rnd) * 2.8f),
                    new Vector3(-dir.z, 0f, dir.x) * (120f + Rand(rnd) * 160f) + Random.insideUnitSphere * 60f, an / (Mathf.PI * 2f) * 0.1f, true, () => Rand(rnd));
            }
            // The stone count is at least 18; a radius of 2 gives 22.
            int small = Mathf.Max(18, Mathf.RoundToInt(radius * 11f));
            for (int i = 0; i < small; i++)
            {
                float an = Rand(rnd) * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an));
                float s = 0.28f + Rand(rnd) * 0.5f;
                // Stones land between 0.82 and 1.12 times the radius.
                float rr = radius * (0.82f + Rand(rnd) * 0.3f);
                // The horizontal factor (R−0.25)·3.2 spans −0.8 to 2.4, so some stones fly inward.
                // Upward speed is 8–14, spin is up to 720°/s, and the delay is 0.02–0.16 s.
                AddRock(at + dir * rr + Vector3.down * 0.3f, Vector3.one * s,
                    dir * ((Rand(rnd) - 0.25f) * 3.2f) + Vector3.up * (8f + Rand(rnd) * 6f),
                    Random.insideUnitSphere * 720f, 0.02f + Rand(rnd) * 0.14f, false, () => Rand(rnd));
            }
            Dust(radius);
            crack = new GameObject("Crack").transform;
            crack.SetParent(transform, false);
            // Raised 0.04 so the flat ring lies just above the host's ground plane.
            crack.localPosition = Vector3.up * 0.04f;
            // The ring runs from radius − 0.45 to radius + 0.55 before the edge jitter is added.
            crack.gameObject.AddComponent<MeshFilter>().sharedMesh = Annulus(radius - 0.45f, radius + 0.55f, 64, rnd);
            var mr = crack.gameObject.AddComponent<MeshRenderer>();
            // Each effect needs its own copy because Update changes its alpha; editing crackMat
            // itself would fade every fissure at once.
            crackInstance = new Material(crackMat);
            mr.sharedMaterial = crackInstance;
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }

        private void AddRock(Vector3 pos, Vector3 scale, Vector3 v, Vector3 spin, float delay, bool slab, System.Func<float> R)
        {
            var go = new GameObject(slab ? "Slab" : "Stone");
            go.transform.SetParent(transform, true);
            go.transform.position = pos;
            go.transform.rotation = Random.rotation;
            go.transform.localScale = scale;
            // R() is in [0,1), so the product is 0–3 for four meshes; the modulo keeps the index
            // in range if the float product rounds up to the length.
            go.AddComponent<MeshFilter>().sharedMesh = rockMeshes[(int)(R() * rockMeshes.Length) % rockMeshes.Length];
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = slab ? crustMat : rockMat;
            // Rocks stay hidden until Update reaches their delay.
            go.SetActive(false);
            // Slabs start sinking 1.3–1.9 s after the effect starts. Stones get 99, but Update
            // only reads sinkAt for slabs.
            rocks.Add(new Rock { t = go.transform, v = v, spin = spin, delay = delay, slab = slab, sinkAt = slab ? 1.3f + R() * 0.6f : 99f });
        }

        /// <summary>
        /// Seconds since the first Update; all delays, sinkAt times and the fade are measured
        /// against it.
        /// </summary>
        private float age;
        private Material crackInstance;
        private Transform crack;

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // The ground is taken as the host's own height, not sampled from terrain.
            float ground = transform.position.y;
            for (int i = rocks.Count - 1; i >= 0; i--)
            {
                var rk = rocks[i];
                // A rock destroyed elsewhere is dropped from the list.
                if (rk.t == null) { rocks.RemoveAt(i); continue; }
                if (age < rk.delay) continue;
                if (!rk.t.gameObject.activeSelf) rk.t.gameObject.SetActive(true);
                // Gravity is 22 units/s² for stones and 16.5 for slabs, so slabs hang longer.
                rk.v.y -= 22f * dt * (rk.slab ? 0.75f : 1f);
                if (rk.slab)
                {
                    // After sinkAt a slab is forced downward at 1.2 or faster and loses some drift
                    // each frame.
                    if (age > rk.sinkAt)
                    {   // crust cracks and gives way: the slab sinks below the ground, so the
                        // ground closes cleanly instead of a sheet of slabs settling on top of units
                        rk.v = new Vector3(rk.v.x * 0.9f, Mathf.Min(rk.v.y, -1.2f), rk.v.z * 0.9f);
                        // This damping is applied per frame, not per second.
                        rk.spin *= 0.92f;
                    }
                    else if (rk.t.position.y < ground + 0.15f && rk.v.y < 0f)
                    {
                        // Before sinkAt, a slab that falls to ground + 0.15 stops vertically and
                        // loses 70% of its drift. Gravity pulls it again on the next frame and
                        // this branch cancels it, so the slab rests near that height until sinkAt.
                        rk.v = new Vector3(rk.v.x * 0.3f, 0f, rk.v.z * 0.3f);
                        rk.spin *= 0.4f;
                    }
                }
                rk.t.position += rk.v * dt;
                rk.t.Rotate(rk.spin * dt, Space.World);
                // Rocks start 0.3–0.5 below ground but move upward, so the v.y < 0 check keeps
                // them from being removed at launch.
                if (rk.t.position.y < ground - 0.9f && rk.v.y < 0f)
                {
                    Destroy(rk.t.gameObject);
                    rocks.RemoveAt(i);
                    continue;
                }
                // Stores the modified struct copy back.
                rocks[i] = rk;
            }
            // the fault opens for a breath after the blow, then fades away
            if (crackInstance != null)
            {
                // The opacity ramps in over 0.1 s, holds until 2.5 s, and reaches 0 at 5.5 s. For
                // example, at age 4 the factor is 1 − 1.5/3 = 0.5, giving alpha 0.425.
                float o = Mathf.Clamp01(1f - (age - 2.5f) / 3f) * Mathf.Clamp01(age / 0.1f);
                var cc = crackInstance.color; cc.a = 0.85f * o; crackInstance.color = cc;
                // URP shaders read _BaseColor rather than the legacy color.
                if (crackInstance.HasProperty("_BaseColor")) crackInstance.SetColor("_BaseColor", cc);
            }
            // Destroying the host also removes every remaining rock and the fissure.
            if (age > 6f) Destroy(gameObject);
        }

        private void Dust(float radius)
        {
            var go = new GameObject("Dust");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 0.15f;
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);   // emit along +z, travel up
            var ps = go.AddComponent<ParticleSystem>();
            // A fresh particle system may already be playing, and main.duration can only be
            // changed while the system is stopped.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.4f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startColor = new Color(0.52f, 0.44f, 0.34f, 0.75f);
            main.gravityModifier = 0.25f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;
            // The dust object removes itself once its particles are gone.
            main.stopAction = ParticleSystemStopAction.Destroy;
            var em = ps.emission;
            em.rateOverTime = 0f;
            // The burst holds 40 + 25·radius particles, so 90 for a radius of 2. maxParticles caps
            // it at 200 once the radius exceeds 6.4.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.RoundToInt(40f + radius * 25f)) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            // Particles emit only from the outer 15% of the circle, which is the ring the rocks
            // come from.
            shape.radiusThickness = 0.15f;
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // World-space upward drift of 2–5 is added on top of the emission speed.
            vel.y = new ParticleSystem.MinMaxCurve(2f, 5f);
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(0.58f, 0.5f, 0.4f), 0f), new GradientColorKey(new Color(0.45f, 0.4f, 0.34f), 1f) },
                new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var sz = ps.sizeOverLifetime;
            sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = dustMat;
            ps.Play();
        }

        // ---- procedural assets ----
        private static Mesh[] rockMeshes;
        private static Material rockMat, crustMat;
        private static Material dustMat, crackMat;

        private static void EnsureAssets()
        {
            // Fixed seeds make the four rock shapes the same on every run; they are built once.
            if (rockMeshes == null)
            {
                rockMeshes = new Mesh[4];
                for (int i = 0; i < rockMeshes.Length; i++) rockMeshes[i] = RockMesh(new System.Random(1234 + i * 77));
            }
            // The URP Lit shader is used, with a fallback to the built-in Standard shader.
            var lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (rockMat == null) { rockMat = new Material(lit) { name = "EarthshatterStone" }; SetColor(rockMat, new Color(0.46f, 0.41f, 0.36f), 0.08f); }
            if (crustMat == null) { crustMat = new Material(lit) { name = "EarthshatterCrust" }; SetColor(crustMat, new Color(0.36f, 0.29f, 0.22f), 0.04f); }
            var unlit = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default");
            if (dustMat == null) dustMat = Transparent(new Material(unlit) { name = "EarthshatterDust" });
            if (crackMat == null)
            {
                crackMat = Transparent(new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Transparent") ?? unlit) { name = "EarthshatterCrack" });
                SetColor(crackMat, new Color(0.12f, 0.09f, 0.07f, 0.85f), 0f);
                // Culling is turned off so the ring shows from either side.
                if (crackMat.HasProperty("_Cull")) crackMat.SetFloat("_Cull", (float)CullMode.Off);
            }
        }

        /// <summary>
        /// The colour is written both to the legacy colour and to URP's _BaseColor, whichever the
        /// shader uses.
        /// </summary>
        private static void SetColor(Material m, Color c, float smooth)
        {
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        }

        private static Material Transparent(Material m)
        {
            // On URP shaders, _Surface 1 selects the transparent surface type.
            if (m.HasProperty("_Surface")) { m.SetFloat("_Surface", 1f); m.SetOverrideTag("RenderType", "Transparent"); }
            m.renderQueue = (int)RenderQueue.Transparent;
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            return m;
        }

        /// <summary>A chunk of broken earth: a noisy, slightly flattened low-poly sphere, flat-shaded.</summary>
        private static Mesh RockMesh(System.Random rnd)
        {
            // The mesh is a grid of 6 latitude rows by 7 longitude columns.
            const int rings = 5, seg = 7;
            var p = new Vector3[(rings + 1) * seg];
            for (int r = 0; r <= rings; r++)
            {
                for (int s = 0; s < seg; s++)
                {
                    float th = Mathf.PI * r / rings, ph = Mathf.PI * 2f * s / seg;
                    // Each vertex gets its own radius of 0.36–0.61, which makes the lumpy outline.
                    float rad = 0.5f * (0.72f + (float)rnd.NextDouble() * 0.5f);
                    // The height is scaled by 0.85 to flatten the rock slightly.
                    p[r * seg + s] = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th) * 0.85f, Mathf.Sin(th) * Mathf.Sin(ph)) * rad;
                }
            }
            // Pole vertices differ only in their random radius, so each pole row is set to one
            // point.
            for (int s = 1; s < seg; s++) { p[s] = p[0]; p[rings * seg + s] = p[rings * seg]; }   // poles closed
            var verts = new List<Vector3>(); var tris = new List<int>();
            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                var n = Vector3.Cross(b - a, c - a);
                // Quads touching a pole collapse into zero-area triangles, which are skipped here.
                if (n.sqrMagnitude < 1e-10f) return;
                // The triangle is flipped when its normal points toward the origin, so every face
                // points outward.
                if (Vector3.Dot(n, a + b + c) < 0f) { var t = b; b = c; c = t; }   // face outward
                // Vertices are never shared, so RecalculateNormals gives one normal per face and a
                // flat-shaded look.
                int o = verts.Count; verts.Add(a); verts.Add(b); verts.Add(c);
                tris.Add(o); tris.Add(o + 1); tris.Add(o + 2);
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < seg; s++)
                {
                    // Wraps the last column back to the first.
                    int s1 = (s + 1) % seg;
                    var a = p[r * seg + s]; var b = p[r * seg + s1]; var c = p[(r + 1) * seg + s]; var d = p[(r + 1) * seg + s1];
                    Tri(a, b, d); Tri(a, d, c);
                }
            var mesh = new Mesh { name = "EarthshatterRock" };
            mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>The fissure: a jagged annulus lying flat, as one strip of quads.</summary>
        private static Mesh Annulus(float inner, float outer, int segs, System.Random rnd)
        {
            var verts = new List<Vector3>(); var tris = new List<int>();
            // segs + 1 vertex pairs are made; the last pair sits at the same angle as the first
            // but draws its own jitter.
            for (int i = 0; i <= segs; i++)
            {
                float a = Mathf.PI * 2f * i / segs;
                // The inner edge wobbles by ±0.175 and the outer edge by ±0.225.
                float wi = ((float)rnd.NextDouble() - 0.5f) * 0.35f, wo = ((float)rnd.NextDouble() - 0.5f) * 0.45f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                verts.Add(dir * (inner + wi)); verts.Add(dir * (outer + wo));
                if (i < segs)
                {
                    int o = i * 2;
                    // Two triangles per quad join pair i to pair i + 1.
                    tris.Add(o); tris.Add(o + 2); tris.Add(o + 1); tris.Add(o + 1); tris.Add(o + 2); tris.Add(o + 3);
                }
            }
            var mesh = new Mesh { name = "EarthshatterCrack" };
            mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Returns a float in [0,1) from the given generator.
        /// </summary>
        private static float Rand(System.Random rnd) => (float)rnd.NextDouble();
    }
}
