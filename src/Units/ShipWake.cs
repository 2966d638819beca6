/*
 * Gives water-moving units a foam trail from one world-space particle system per unit. AddIfShip
 * attaches the component only for the water move class. Start finds named emit points in the
 * model, or builds a fan of local points from the hull bounds when there are none or they sit too
 * close, and derives a size factor from the hull length before creating the particle system.
 * LateUpdate measures horizontal speed and, at most once per Interval while fast enough on a map
 * with water, emits one particle per point at water level. The material and texture are static,
 * built once and shared by every wake.
 */
using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.Maps;

/// Boat and ship wake, built on the build-sparkle bubbles: the hull's Wake/EmitWake/OarWake empties
/// (or, without them, points fanning out behind the hull) emit white bubbles lying flat on the water
/// that slowly fade, swell, and drift away while the boat moves. `size` scales with the model.
namespace TAKSuccessor.Units
{
    public class ShipWake : MonoBehaviour
    {
        public const float Interval = 0.14f;   // seconds between bursts at full speed
        public const float MinSpeed = 0.35f;   // below this there's no wake

        /// <summary>
        /// Named emit transforms; emptied in Start when they are too tightly clustered.
        /// </summary>
        readonly List<Transform> points = new List<Transform>();
        /// <summary>
        /// Hull length over 6, clamped; scales particle spread, push and size.
        /// </summary>
        float size = 1f;

        /// <summary>
        /// Built lazily on first use and shared by all ships.
        /// </summary>
        static Material foamMat;
        static Texture2D foamTex;

        /// Give a unit a wake if its model floats: anything with a water move class, that is.
        public static void AddIfShip(Unit u)
        {
            // A second call for the same unit does nothing.
            if (u == null || u.GetComponent<ShipWake>() != null) return;
            if (MoveClass.Of(u) != MoveKind.Water) return;
            u.gameObject.AddComponent<ShipWake>();
        }

        Unit unit;
        /// <summary>
        /// Unit-local points, only built when there are no usable named points.
        /// </summary>
        Vector3[] fallback;
        ParticleSystem foam;
        ParticleSystemRenderer foamRenderer;
        /// <summary>
        /// The first hull renderer found; its enabled state shows or hides the foam.
        /// </summary>
        Renderer reference;
        /// <summary>
        /// Time.time before which no burst may start.
        /// </summary>
        float next;
        Vector3 lastPos;

        void Start()
        {
            unit = GetComponent<Unit>();
            var model = transform.Find("Model") ?? transform;

            // Explicit points, by name, anywhere in the model.
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                // Case-insensitive prefix match on the object names.
                string n = t.name.ToLowerInvariant();
                if (n.StartsWith("wake") || n.StartsWith("emitwake") || n.StartsWith("oarwake")) points.Add(t);
            }

            // Hull model extents in the unit's frame.
            var b = new Bounds(); bool any = false;
            // Bounds are collected in the unit root's space, so z runs along the hull.
            var toRoot = transform.worldToLocalMatrix;
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                // Particle systems and renderers named Ring or Marker are left out of the hull
                // extents.
                if (r is ParticleSystemRenderer || r.name.Contains("Ring") || r.name.Contains("Marker")) continue;
                if (reference == null) reference = r;
                var mf = r.GetComponent<MeshFilter>();
                Bounds lb;
                Matrix4x4 m;
                // With a mesh its local bounds are carried through both matrices for a tighter
                // fit; otherwise the world bounds are only brought into root space.
                if (mf != null && mf.sharedMesh != null) { lb = mf.sharedMesh.bounds; m = toRoot * r.transform.localToWorldMatrix; }
                else { lb = r.bounds; m = toRoot; }
                // Bits 0, 1 and 2 of i pick the sign on x, y and z: i = 5 gives (+x, -y, +z).
                for (int i = 0; i < 8; i++)
                {
                    var corner = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = m.MultiplyPoint3x4(corner);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            }
            // Default 2 by 2 by 4 box at the origin when no renderer is found.
            if (!any) b = new Bounds(Vector3.zero, new Vector3(2, 2, 4));

            float len = Mathf.Max(b.size.z, 1f), wide = Mathf.Max(b.size.x, 0.6f);
            // Length 9 gives 1.5, while 2 clamps to 0.5 and 20 to 2.2.
            size = Mathf.Clamp(len / 6f, 0.5f, 2.2f);

            // Trust explicit points only when they're spread along the hull; a tight cluster
            // just gets the synthesised fan instead.
            float spread = 0f;
            // Largest pairwise world distance between the points.
            foreach (var a in points) foreach (var c in points) spread = Mathf.Max(spread, (a.position - c.position).magnitude);
            // For a hull of length 8, named points all within 2 of each other are discarded.
            if (points.Count > 0 && spread < len * 0.25f) points.Clear();

            if (points.Count == 0)
            {
                // Synthesised wake: one point at the stern, then two rows along the sides.
                var fan = new List<Vector3>();
                float back = b.min.z, front = b.max.z;
                // Half-width is 0.42 of the smaller of width and 0.45 length: width 2 and length 6
                // give 0.84.
                float halfW = Mathf.Min(wide, len * 0.45f) * 0.42f;
                // The stern point lies 4% of the length in from the rear edge at local height
                // zero.
                fan.Add(new Vector3(b.center.x, 0f, back + len * 0.04f));
                for (int i = 0; i < 5; i++)
                {
                    float t = i / 4f;
                    // The five pairs run from 18% behind the bow to 12% in from the stern, 11
                    // points in all.
                    float zp = Mathf.Lerp(front - len * 0.18f, back + len * 0.12f, t);
                    // The sine bulges the rows midships: at t = 0 the factor is about 0.75, at t =
                    // 0.5 it is 1.
                    float w = halfW * Mathf.Lerp(0.55f, 1f, Mathf.Sin(Mathf.PI * Mathf.Lerp(0.15f, 0.85f, t)));
                    fan.Add(new Vector3(b.center.x - w, 0f, zp));
                    fan.Add(new Vector3(b.center.x + w, 0f, zp));
                }
                fallback = fan.ToArray();
            }

            foam = MakeFoam(transform);
            foamRenderer = foam.GetComponent<ParticleSystemRenderer>();
            lastPos = transform.position;
            // A random first delay keeps ships from bursting in step.
            next = Time.time + Random.value * Interval;
        }

        void LateUpdate()
        {
            if (foam == null) return;
            bool show = reference == null || reference.enabled;   // hidden with the hull
            if (foamRenderer.enabled != show) foamRenderer.enabled = show;

            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // Uses the unit's reported velocity, falling back to the frame's displacement when
            // there is no unit or that velocity is near zero.
            Vector3 vel = unit != null ? unit.MoveVelocity : (transform.position - lastPos) / dt;
            if (vel.sqrMagnitude < 0.0001f) vel = (transform.position - lastPos) / dt;
            // Updated every frame, even without a burst, so the fallback always spans one frame.
            lastPos = transform.position;
            vel.y = 0f;
            float speed = vel.magnitude;
            // next only advances when a burst is due, so a ship that speeds up emits at once if
            // its interval has passed.
            if (speed < MinSpeed || !MapGround.HasWater || Time.time < next) return;
            next = Time.time + Interval;
            // A dead ship still uses up the interval but emits nothing.
            if (unit != null && !unit.IsAlive) return;

            // Reaches 1 at speed 3: speed 1.5 gives 0.5 and a start alpha of 0.33.
            float k = Mathf.Clamp01(speed / 3f);
            // speed is at least MinSpeed here, so the division is safe.
            Vector3 back = -vel / speed;                           // foam trails behind the hull
            // Particles sit just above the water surface.
            float water = MapGround.WaterLevel + 0.04f;
            if (points.Count > 0)
            {
                // Destroyed point transforms are skipped.
                foreach (var p in points) { if (!p) continue; Emit(p.position, back, water, k); }
            }
            else foreach (var p in fallback) Emit(transform.TransformPoint(p), back, water, k);
        }

        void Emit(Vector3 at, Vector3 back, float y, float k)
        {
            at.y = y;
            // Push outward from the hull's centre line, and a little back.
            Vector3 start = at - transform.position; start.y = 0f;
            // Removing the part along the travel direction leaves only the sideways offset, so
            // foam spreads away from the centre line; points on the line get no side push.
            start -= Vector3.Project(start, back);
            // 0.55 outward plus 0.1 backward, scaled by size in the next line.
            var push = (start.sqrMagnitude > 0.01f ? start.normalized * 0.55f : Vector3.zero) + back * 0.1f;
            var ep = new ParticleSystem.EmitParams
            {
                position = at + new Vector3(Random.Range(-0.1f, 0.1f), 0f, Random.Range(-0.1f, 0.1f)) * size,
                velocity = push * size,
                startSize = size * Random.Range(0.6f, 0.9f),
                startLifetime = Random.Range(1.8f, 2.6f),
                rotation = Random.Range(0f, 360f),
                startColor = (Color32)new Color(1f, 1f, 1f, Mathf.Lerp(0.24f, 0.42f, k))
            };
            foam.Emit(ep, 1);
        }

        static ParticleSystem MakeFoam(Transform parent)
        {
            var go = new GameObject("ShipWake");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before the modules are set up, then started by Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space leaves particles where they were emitted as the ship moves on.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.maxParticles = 800;
            main.startRotation3D = false;                          // flat-on-the-water in x/z

            // Automatic emission is off; particles only come from Emit.
            var em = ps.emission; em.enabled = false;              // bursts only
            var shape = ps.shape; shape.enabled = false;

            var size = ps.sizeOverLifetime; size.enabled = true;
            // Each particle grows from 0.7 to 1.8 to 3.2 times its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(0.4f, 1.8f), new Keyframe(1f, 3.2f)));

            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.85f, 0.95f, 1f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(0.55f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var lim = ps.limitVelocityOverLifetime; lim.enabled = true;
            // A zero limit with dampen makes every particle slow towards rest.
            lim.dampen = 0.08f; lim.limit = 0f;                    // the water stills them

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            rend.sharedMaterial = FoamMaterial();
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.sortingFudge = 20f;                               // over the water and the hull

            ps.Play();
            return ps;
        }

        static Material FoamMaterial()
        {
            if (foamMat != null) return foamMat;
            var src = Resources.Load<Material>("BuildFx/BuildSparkle");   // same bubble asset as the build sparkles
            // A copy, so changing it leaves the shared sparkle material untouched; without the
            // asset a URP unlit particle shader is used.
            foamMat = src != null ? new Material(src) : new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
            foamMat.name = "ShipWakeFoam";
            var tex = FoamTexture();
            // Set under both property names, whichever the shader has.
            if (foamMat.HasProperty("_BaseMap")) foamMat.SetTexture("_BaseMap", tex);
            if (foamMat.HasProperty("_MainTex")) foamMat.SetTexture("_MainTex", tex);
            var c = Color.white;
            if (foamMat.HasProperty("_BaseColor")) foamMat.SetColor("_BaseColor", c);
            if (foamMat.HasProperty("_Color")) foamMat.SetColor("_Color", c);
            return foamMat;
        }

        /// 64×64 soft foam: overlapping pale blobs, fading towards the edge.
        static Texture2D FoamTexture()
        {
            if (foamTex != null) return foamTex;
            const int n = 64;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "ShipWakeFoam"
            };
            // Cached before the pixels are filled.
            foamTex = tex;
            var pixels = new Color32[n * n];
            // A fixed seed gives the same blob pattern every run.
            var rng = new System.Random(1234);             // fixed pattern: identical for every ship
            // Blob centres fall within 0.55 of the middle, the square root spreading them evenly
            // by area; z holds a radius from 0.12 to 0.28.
            var centers = new Vector3[14];                 // x,y in [-1,1], radius
            for (int i = 0; i < centers.Length; i++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                float r = Mathf.Sqrt((float)rng.NextDouble()) * 0.55f;
                centers[i] = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0.12f + (float)rng.NextDouble() * 0.16f);
            }
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Maps each pixel centre to the range -1 to 1.
                    float px = ((x + 0.5f) / n) * 2f - 1f, py = ((y + 0.5f) / n) * 2f - 1f;
                    float ring = Mathf.Sqrt(px * px + py * py);
                    float m = 0f;
                    foreach (var c in centers)
                    {
                        float dx = px - c.x, dy = py - c.y;
                        m += Mathf.Exp(-(dx * dx + dy * dy) / (c.z * c.z));
                    }
                    // The edge fade is full out to a distance of about 0.55, reaches zero at 1,
                    // and is 0.44 at 0.8.
                    m = Mathf.Clamp01(m * 0.7f) * Mathf.Clamp01((1f - ring) * 2.2f);
                    byte v = (byte)(m * 255f);
                    // Grey with alpha equal to the value, so bright foam is also the most opaque.
                    pixels[y * n + x] = new Color32(v, v, v, v);
                }
            tex.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU copy, making the texture non-readable.
            tex.Apply(false, true);
            return tex;
        }
    }
}
