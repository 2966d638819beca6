/*
 * Builds skill and weapon visual effects at runtime from Unity particle systems, line renderers,
 * primitives and generated meshes, without prefab assets. Public entry points such as Burst, Ring,
 * Sweep, Impact, Trail, Loop, Flame and the weapon beams check fog visibility, create a root
 * object and layer several emitters on it through the shared Emit helper, which turns a P
 * description into a configured, playing ParticleSystem. EnsureMats and the mesh checks create the
 * materials, a soft round dot texture and two flat meshes on first use, then keep them in static
 * fields shared by all effects. Nested MonoBehaviours animate what particles cannot: fades,
 * expansion, rising shards, flickering arcs, flame streams and fog hiding, several of them
 * destroying their object when their time runs out.
 */
using System.Collections.Generic;
using TAKSuccessor.RTS;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.Rendering;

namespace TAKSuccessor.Skills
{
    /// <summary>
    /// すべてのVFXを、Unityのパーティクルシステム本来の姿で組む。
    /// Prefabの資産は使わず、パーティクルシステムとレンダラーをコードで組み立てて描く。
    /// </summary>
    public static class SkillVfx
    {
        /// <summary>
        /// Caches of shared materials keyed by the exact Color passed in. litMats serves LitMat,
        /// unlitMats serves Unlit (its key includes the alpha Unlit writes), and iceMats serves
        /// IceMat keyed by the raw tint. Entries are never removed here, and a destroyed material
        /// is rebuilt on the next lookup.
        /// </summary>
        static readonly Dictionary<Color, Material> litMats = new Dictionary<Color, Material>();
        static readonly Dictionary<Color, Material> unlitMats = new Dictionary<Color, Material>();
        static readonly Dictionary<Color, Material> iceMats = new Dictionary<Color, Material>();
        /// <summary>
        /// Base materials built once by EnsureMats: alphaMat blends by alpha, addMat adds light,
        /// lineMat draws line renderers. Per-object materials elsewhere are copies of alphaMat or
        /// addMat, so the blend setup carries over even where the copy clears the dot texture.
        /// </summary>
        static Material alphaMat, addMat, lineMat;
        /// <summary>
        /// 64×64 radial dot texture used as the particle sprite, built on the first EnsureMats
        /// call.
        /// </summary>
        static Texture2D soft;
        /// <summary>
        /// Flat meshes built on first use and shared: discMesh is a full disc of radius 1, ringMesh
        /// a band from 0.78 to 1.04. Callers scale them in X and Z to the effect radius.
        /// </summary>
        static Mesh discMesh, ringMesh;

        // ========== 霧 ==========

        public static bool Visible(Vector3 p)
        {
            // With no fog instance, or with its component disabled, every point counts as visible;
            // otherwise the answer is the local faction's view of p.
            var f = FogOfWar.Instance;
            return f == null || !f.isActiveAndEnabled || f.IsVisible(f.localFaction, p);
        }

        // ========== 地上のVFX ==========

        /// <summary>その場で爆発する（攻撃の着弾・足元の効果・強打）。</summary>
        public static void Burst(VfxPreset kind, Vector3 c, float radius, Color tint, float size)
        {
            // Nothing is created for None or for a point hidden by fog, so a burst never needs
            // FogHide.
            if (kind == VfxPreset.None || !Visible(c)) return;
            // Radius floor of 0.6 keeps point hits visible. Counts grow with r: at r = 2 the first
            // stone emitter gets 30 + 20·2 = 70 particles, which Emit raises to 98. The root and
            // everything on it are destroyed after 4 s.
            float r = Mathf.Max(0.6f, radius);
            var root = Root("SkillBurst", c, 4f);

            // Every kind except StoneRing gets an additive disc under the effect that fades over
            // 0.9 s.
            if (kind != VfxPreset.StoneRing)
                GroundFlash(root.transform, c, r, tint, 0.9f, false);
            switch (kind)
            {
                // StoneRing: a wide, slow dust layer rising from the whole circle, plus small
                // heavy debris thrown up fast with gravity 2.2 so it drops back inside the area.
                case VfxPreset.StoneRing:
                    Emit(root, new P
                    {
                        count = 30 + (int)(r * 20f), life = (0.8f, 1.6f), speed = (1.5f, 4f), sizeR = (0.6f, 1.5f),
                        color = Mul(tint, 0.85f), alpha = 0.8f, gravity = 0.3f, shape = ParticleSystemShapeType.Circle, radius = r,
                        up = (1.5f, 4f), grow = 1.8f,
                    }, size);
                    Emit(root, new P
                    {
                        count = 12 + (int)(r * 6f), life = (0.6f, 1f), speed = (3f, 7f), sizeR = (0.15f, 0.35f),
                        color = Mul(tint, 0.6f), alpha = 1f, gravity = 2.2f, shape = ParticleSystemShapeType.Circle, radius = r * 0.8f,
                        up = (5f, 9f), grow = 1f,
                    }, size);
                    break;

                // Fire: additive embers with negative gravity so they drift upward, shading from a
                // lightened tint toward a darkened one, followed by a smoke layer.
                case VfxPreset.Fire:
                    Emit(root, new P
                    {
                        count = 40 + (int)(r * 25f), life = (0.5f, 1.1f), speed = (1f, 3.5f), sizeR = (0.5f, 1.3f),
                        color = Light(tint, 0.35f), end = Mul(tint, 0.35f), alpha = 0.95f, additive = true, gravity = -0.4f,
                        shape = ParticleSystemShapeType.Circle, radius = r, up = (1f, 3f), grow = 0.4f,
                    }, size);
                    Smoke(root, r, size);
                    break;

                // Ice: small fragments sprayed up from a hemisphere and pulled down by gravity
                // 1.6, then a slow, low cloud across the circle, then crystal shards rising out of
                // the ground.
                case VfxPreset.Ice:
                    Emit(root, new P
                    {
                        count = 30 + (int)(r * 15f), life = (0.6f, 1.2f), speed = (2f, 6f), sizeR = (0.12f, 0.35f),
                        color = Light(tint, 0.5f), alpha = 1f, gravity = 1.6f, shape = ParticleSystemShapeType.Hemisphere, radius = r * 0.5f,
                        grow = 0.6f,
                    }, size);
                    Emit(root, new P
                    {
                        count = 20 + (int)(r * 12f), life = (1.2f, 2f), speed = (0.3f, 1.2f), sizeR = (0.8f, 1.8f),
                        color = Light(tint, 0.7f), alpha = 0.55f, shape = ParticleSystemShapeType.Circle, radius = r,
                        up = (0.2f, 0.8f), grow = 1.6f,
                    }, size);
                    Shards(root.transform, c, r, tint, size);
                    break;

                // Wind: alpha-blended puffs that orbit the vertical axis at 4 while rising,
                // growing to 1.5× their start size.
                case VfxPreset.Wind:
                    Emit(root, new P
                    {
                        count = 40 + (int)(r * 20f), life = (0.7f, 1.4f), speed = (0.5f, 2f), sizeR = (0.4f, 1.1f),
                        color = tint, alpha = 0.6f, shape = ParticleSystemShapeType.Circle, radius = r, up = (1f, 4f),
                        orbit = 4f, grow = 1.5f,
                    }, size);
                    break;

                // Lightning: three sky bolts landing at random spots within 60% of the radius,
                // then a quick additive spark spray from the impact point.
                case VfxPreset.Lightning:
                    for (int i = 0; i < 3; i++)
                        Bolt(root.transform, c + Flat(Random.insideUnitCircle * r * 0.6f), tint, size);
                    Emit(root, new P
                    {
                        count = 30 + (int)(r * 10f), life = (0.15f, 0.4f), speed = (4f, 10f), sizeR = (0.1f, 0.3f),
                        color = Light(tint, 0.6f), alpha = 1f, additive = true, shape = ParticleSystemShapeType.Hemisphere,
                        radius = 0.3f, grow = 0.3f,
                    }, size);
                    break;

                // Explosion builds its own layered set on the same root, on top of the ground
                // flash drawn above.
                case VfxPreset.Explosion:
                    Explosion(root, c, r, tint, size);
                    break;

                // Holy: a fading column of light plus slowly rising additive motes across the
                // circle.
                case VfxPreset.Holy:
                    Column(root.transform, c, r, tint, size);
                    Emit(root, new P
                    {
                        count = 30 + (int)(r * 15f), life = (1f, 2f), speed = (0.2f, 0.8f), sizeR = (0.15f, 0.4f),
                        color = Light(tint, 0.5f), alpha = 1f, additive = true, gravity = -0.25f,
                        shape = ParticleSystemShapeType.Circle, radius = r, up = (1f, 2.5f), grow = 0.5f,
                    }, size);
                    break;
            }
        }

        /// <summary>広がるパーティクルの輪（氷の霜・断層・突風・聖なる光）。</summary>
        public static void Ring(VfxPreset kind, Vector3 c, float radius, Color tint, float size)
        {
            if (kind == VfxPreset.None || !Visible(c)) return;
            // StoneRing hands off entirely to EarthShatterFX with a radius floor of 0.8 and
            // creates no root here.
            if (kind == VfxPreset.StoneRing)
            {
                // 断層だけは、大地自体が割れる方がよい。
                Units.EarthShatterFX.Spawn(c, Mathf.Max(0.8f, radius));
                return;
            }
            // Explosion reuses the Burst look rather than a ring, with Burst's own 0.6 radius
            // floor.
            if (kind == VfxPreset.Explosion) { Burst(kind, c, radius, tint, size); return; }
            // From here the root lives 4 s and the ground ring fades over 1.4 s.
            float r = Mathf.Max(0.8f, radius);
            var root = Root("SkillRing", c, 4f);
            GroundFlash(root.transform, c, r, tint, 1.4f, true);
            // Fire, Lightning, Holy and Explosion use additive blending and the rest alpha
            // blending; Sweep and Loop apply the same rule.
            bool add = kind == VfxPreset.Fire || kind == VfxPreset.Lightning || kind == VfxPreset.Holy || kind == VfxPreset.Explosion;
            // Thickness 0.08 makes particles spawn near the circle's edge rather than across its
            // inside, and the circle shape sends them outward, so the effect reads as a widening
            // ring. At r = 2 the count is 50 + 60 = 110, raised by Emit to 154.
            Emit(root, new P
            {
                count = 50 + (int)(r * 30f), life = (0.5f, 1.1f), speed = (0.5f, 2f), sizeR = (0.4f, 1f),
                color = Light(tint, 0.3f), end = Mul(tint, 0.5f), alpha = 0.9f, additive = add,
                shape = ParticleSystemShapeType.Circle, radius = r, thickness = 0.08f, up = (2f, 6f),
                orbit = kind == VfxPreset.Wind ? 3f : 0f, gravity = kind == VfxPreset.Ice ? 1.2f : 0f, grow = 1.2f,
            }, size);
            // Ice puts its shards on the circumference, and Lightning drops four bolts at points
            // exactly on the rim (unit direction times r).
            if (kind == VfxPreset.Ice) Shards(root.transform, c, r, tint, size, true);
            if (kind == VfxPreset.Lightning)
                for (int i = 0; i < 4; i++)
                    Bolt(root.transform, c + Flat(Random.insideUnitCircle.normalized * r), tint, size);
            if (kind == VfxPreset.Fire) Smoke(root, r, size);
        }

        /// <summary>扇・射線（衝撃波の噴射）。扇なら任意の方角の上をパーティクルが移動する。</summary>
        public static void Sweep(VfxPreset kind, Vector3 origin, Vector3 dir, float length, float halfAngle, float width, Color tint, float size)
        {
            // The sweep runs when either its start or its far end is visible, so a cone fired from
            // fog into view still shows.
            if (kind == VfxPreset.None || (!Visible(origin) && !Visible(origin + dir * length))) return;
            // Direction is flattened onto the ground plane; a straight-up or zero direction leaves
            // nothing to aim along and the sweep is dropped.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) return;
            dir.Normalize();
            // The root is lifted 0.8 above the origin and turned to face dir; the emitter below
            // uses local mode so its cone or box follows this rotation.
            var root = Root("SkillSweep", origin + Vector3.up * 0.8f, 3f);
            root.transform.rotation = Quaternion.LookRotation(dir);
            bool add = kind == VfxPreset.Fire || kind == VfxPreset.Lightning || kind == VfxPreset.Holy || kind == VfxPreset.Explosion;
            // Emit later multiplies start speed by the normalized size: at size 1 a length of 6
            // gives speed 10 here and start speeds of 11.9 to 17 units per second.
            float speed = length / 0.6f;  // 0.6秒で届く
            var p = new P
            {
                count = 60 + (int)(length * 10f), life = (0.45f, 0.7f), speed = (speed * 0.7f, speed),
                sizeR = (0.3f, 0.9f), color = Light(tint, 0.3f), end = Mul(tint, 0.6f), alpha = 0.85f, additive = add,
                grow = 2f, gravity = kind == VfxPreset.Ice || kind == VfxPreset.StoneRing ? 0.4f : 0f,
            };
            // A half-angle above 1 degree emits from a cone of that angle (Emit caps it at 89).
            // Anything smaller counts as a straight line emitted from a box at least 0.3 wide
            // across the direction.
            if (halfAngle > 1f) { p.shape = ParticleSystemShapeType.Cone; p.angle = halfAngle; p.radius = 0.2f; }
            else { p.shape = ParticleSystemShapeType.Box; p.box = new Vector3(Mathf.Max(0.3f, width), 0.3f, 0.3f); }
            Emit(root, p, size, local: true);
            // Lightning adds one bolt from 1.2 above the origin to the far end of the sweep,
            // instead of one from the sky.
            if (kind == VfxPreset.Lightning) Bolt(root.transform, origin + dir * length, tint, size, origin + Vector3.up * 1.2f);
        }

        // ========== ついてくるVFX（状態異常・バフ） ==========

        /// <summary>状態異常の発生源に付ける尾（炎上=火の粉、凍結=冷気、出血=血、感電=火花）。</summary>
        public static ParticleSystem Trail(VfxPreset kind, Transform parent, Color tint, float size)
        {
            // Returns null for None or a missing parent, so callers must check the result before
            // touching emission.
            if (kind == VfxPreset.None || parent == null) return null;
            // Only StoneRing and Wind trails use alpha blending; every other kind glows
            // additively.
            bool add = kind != VfxPreset.StoneRing && kind != VfxPreset.Wind;
            var go = new GameObject("SkillTrail");
            go.transform.SetParent(parent, false);
            // A looping emitter at 70 per second with a tiny sphere source. Particles simulate in
            // world space, so they stay behind as the parent moves, which forms the trail. Fire
            // trails rise with gravity −0.3.
            var ps = Emit(go, new P
            {
                rate = 70f, life = (0.25f, 0.5f), speed = (0f, 0.4f), sizeR = (0.18f, 0.4f), color = Light(tint, 0.35f),
                end = Mul(tint, 0.5f), alpha = 0.95f, additive = add, gravity = kind == VfxPreset.Fire ? -0.3f : 0f,
                shape = ParticleSystemShapeType.Sphere, radius = 0.05f, grow = 0.2f, loop = true,
            }, size);
            // FogHide toggles this trail's renderers as the carrier moves in or out of fog. The
            // ParticleSystem is returned so the caller can retune it, as FallingObject does with
            // its rate.
            go.AddComponent<FogHide>();
            return ps;
        }

        /// <summary>
        /// 武器から出る炎。核・芯・火の粉の3層を、共通の火色で合わせる。
        /// Direction を渡すと、炎の押し流される向きも一緒に変わる。
        /// </summary>
        public static GameObject Flame(Transform parent, Color tint, float size)
        {
            // The overload without a direction keeps the default upward flames.
            return Flame(parent, tint, size, Vector3.zero);
        }

        /// <summary>
        /// Builds three looping additive layers as children of one object: a body at 60 per second,
        /// a brighter short-lived core at 30 per second and sparse long-lived sparks at 5 per
        /// second. The caller owns the returned object and its lifetime.
        /// </summary>
        public static GameObject Flame(Transform parent, Color tint, float size, Vector3 direction)
        {
            if (parent == null) return null;
            var go = new GameObject("Flame");
            go.transform.SetParent(parent, false);
            Emit(go, new P
            {
                rate = 60f, life = (0.3f, 0.55f), speed = (0f, 0.12f), sizeR = (0.2f, 0.38f), color = Light(tint, 0.6f),
                end = Mul(tint, 0.55f), alpha = 0.95f, additive = true,
                shape = ParticleSystemShapeType.Sphere, radius = 0.05f, up = (0.8f, 1.4f), grow = 0.15f, loop = true,
            }, size);
            Emit(go, new P
            {
                rate = 30f, life = (0.15f, 0.3f), speed = (0f, 0.05f), sizeR = (0.12f, 0.2f), color = Light(tint, 0.85f),
                end = Light(tint, 0.4f), alpha = 1f, additive = true,
                shape = ParticleSystemShapeType.Sphere, radius = 0.03f, up = (0.4f, 0.8f), grow = 0.3f, loop = true,
            }, size);
            Emit(go, new P
            {
                rate = 5f, life = (0.6f, 1.1f), speed = (0.1f, 0.35f), sizeR = (0.025f, 0.05f), color = Light(tint, 0.4f),
                end = tint, alpha = 1f, additive = true,
                shape = ParticleSystemShapeType.Sphere, radius = 0.05f, up = (1.1f, 2f), grow = 0.5f, loop = true,
            }, size);
            // Directions shorter than 0.01 keep the default upward flow.
            if (direction.sqrMagnitude > 0.0001f)
            {
                // 元の上向き速度を向きへ振り分け、上昇の勢いを少しだけ残す。
                Vector3 d = direction.normalized;
                // Same size normalization as Emit, used here to scale the rise that is kept.
                float gain = Mathf.Clamp(size <= 0f ? 1f : size, 0.2f, 5f) * 1.7f;
                // Emit already stored each layer's upward speed scaled by size; that range is read
                // back and moved into the direction. At size 1 and direction +X, the body layer's
                // rise of 1.36–2.38 becomes an X speed of 1.77–3.09, and its Y becomes 0.255–0.51.
                // The search also covers go itself, which holds no system, so only the three
                // layers change.
                foreach (var part in go.GetComponentsInChildren<ParticleSystem>())
                {
                    var vel = part.velocityOverLifetime;
                    vel.enabled = true;
                    vel.space = ParticleSystemSimulationSpace.World;
                    float oldMin = vel.y.constantMin, oldMax = vel.y.constantMax;
                    vel.x = new ParticleSystem.MinMaxCurve(d.x * oldMin * 1.3f, d.x * oldMax * 1.3f);
                    vel.z = new ParticleSystem.MinMaxCurve(d.z * oldMin * 1.3f, d.z * oldMax * 1.3f);
                    vel.y = new ParticleSystem.MinMaxCurve(d.y * oldMin + 0.15f * gain, d.y * oldMax + 0.30f * gain);
                }
            }
            go.AddComponent<FogHide>();
            return go;
        }

        /// <summary>永続エミッター（状態異常・バフの持続表示）。</summary>
        public static GameObject Loop(VfxPreset kind, Transform parent, float radius, Color tint, float size)
        {
            // Returns null for None or no parent. Otherwise it returns a looping object that the
            // caller must destroy when the status ends.
            if (kind == VfxPreset.None || parent == null) return null;
            float r = Mathf.Max(0.6f, radius);
            var go = new GameObject("SkillLoop");
            go.transform.SetParent(parent, false);
            bool add = kind == VfxPreset.Fire || kind == VfxPreset.Lightning || kind == VfxPreset.Holy || kind == VfxPreset.Explosion;
            // Wind: an inner column spawned within 35% of r that rises fast, spins at orbit 6 and
            // is pushed outward by radial 0.9, plus a wider, low layer orbiting at 3.
            if (kind == VfxPreset.Wind)
            {
                // 風は渦巻きを2層で見せる。
                Emit(go, new P
                {
                    rate = 90f + r * 30f, life = (1.2f, 1.8f), speed = (0.2f, 0.6f), sizeR = (0.5f, 1.2f),
                    color = tint, alpha = 0.55f,
                    shape = ParticleSystemShapeType.Circle, radius = r * 0.35f, up = (3f, 5f),
                    orbit = 6f, radial = 0.9f, grow = 2.2f, loop = true,
                }, size);
                Emit(go, new P
                {
                    rate = 40f, life = (0.6f, 1f), speed = (1f, 2f), sizeR = (0.6f, 1.4f),
                    color = Mul(tint, 0.75f), alpha = 0.6f,
                    shape = ParticleSystemShapeType.Circle, radius = r, up = (0.2f, 0.6f),
                    orbit = 3f, grow = 1.4f, loop = true,
                }, size);
            }
            else
            {
                // Every other kind uses one ring-wide layer whose rate grows with the radius (r =
                // 1 gives 60 per second). Gravity makes Ice fall, Fire rise strongly and the rest
                // drift up slightly, and Holy adds a slow orbit.
                Emit(go, new P
                {
                    rate = 40f + r * 20f, life = (0.6f, 1.2f), speed = (0.2f, 1f), sizeR = (0.3f, 0.8f),
                    color = Light(tint, 0.3f), end = Mul(tint, 0.5f), alpha = 0.8f, additive = add,
                    gravity = kind == VfxPreset.Ice ? 0.4f : kind == VfxPreset.Fire ? -0.5f : -0.1f,
                    shape = ParticleSystemShapeType.Circle, radius = r, up = (0.5f, 2f),
                    orbit = kind == VfxPreset.Holy ? 1f : 0f, grow = 1f, loop = true,
                }, size);
            }
            go.AddComponent<FogHide>();
            return go;
        }

        /// <summary>武器・魔力の線状エフェクトを作る。</summary>
        public static LineRenderer Beam(Transform parent, Color tint)
        {
            // lineMat must exist before it is assigned below.
            EnsureMats();
            var go = new GameObject("SkillBeam");
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            // SetBeam supplies world positions; until then all 12 points sit at the world origin.
            // The returned renderer belongs to the caller, which also decides when to destroy it.
            lr.useWorldSpace = true;
            lr.positionCount = 12;
            lr.widthMultiplier = 0.18f;
            lr.material = lineMat;
            lr.startColor = Light(tint, 0.4f);
            lr.endColor = tint;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// <summary>ビームをなぞり、ごく僅かにジッターを掛ける（生きた光であることの最低条件）。</summary>
        public static void SetBeam(LineRenderer lr, Vector3 a, Vector3 b)
        {
            if (lr == null) return;
            // While both ends are in fog the beam is only disabled, not destroyed, and its points
            // are left as they were.
            bool see = Visible(a) || Visible(b);
            lr.enabled = see;
            if (!see) return;
            int n = lr.positionCount;
            // The side axis is horizontal and perpendicular to the beam; a vertical or zero-length
            // beam gives a zero side and so no sideways jitter.
            var side = Vector3.Cross((b - a).normalized, Vector3.up);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)(n - 1);
                // End points stay pinned. Inner points sway up to 0.12 sideways and 0.06 up, and
                // the phase steps 1.7 per point so the wave appears to travel along the beam.
                float j = i == 0 || i == n - 1 ? 0f : Mathf.Sin(Time.time * 18f + i * 1.7f) * 0.12f;
                lr.SetPosition(i, Vector3.Lerp(a, b, t) + side * j + Vector3.up * j * 0.5f);
            }
            // Width pulses between 0.08 and 0.20, replacing the 0.18 set in Beam.
            lr.widthMultiplier = 0.14f + 0.06f * Mathf.Sin(Time.time * 25f);
        }

        // ========== 実装 ==========

        static GameObject Root(string name, Vector3 at, float life)
        {
            // Effects sit 0.1 above the given point. The root and everything parented to it are
            // destroyed after life seconds.
            var go = new GameObject(name) { transform = { position = at + Vector3.up * 0.1f } };
            Object.Destroy(go, life);
            return go;
        }

        /// <summary>
        /// Description of one emitter, read only by Emit. Zero values mean the default for alpha,
        /// grow and end color, and mean off for thickness, orbit and radial.
        /// </summary>
        public struct P
        {
            /// <summary>
            /// Used only when loop is false; Emit multiplies it by 1.4 and clamps it to 1–500.
            /// </summary>
            public int count;                      // バースト本数
            public float rate;                     // 毎秒（ループ時）
            public bool loop;
            /// <summary>
            /// Min/max pairs for lifetime in seconds, start speed and start size. Emit multiplies
            /// speed and size by its normalized size, but not lifetime.
            /// </summary>
            public (float, float) life, speed, sizeR;
            /// <summary>
            /// If end is left at its default all-zero value, particles keep their start color to
            /// the end of life.
            /// </summary>
            public Color color, end;
            /// <summary>
            /// An alpha of 0 or below is read as fully opaque. gravity is Unity's gravity modifier,
            /// so negative values make particles rise.
            /// </summary>
            public float alpha, gravity;
            public bool additive;
            public ParticleSystemShapeType shape;
            /// <summary>
            /// radius has a floor of 0.01, thickness applies only when positive, and angle applies
            /// only to Cone shapes.
            /// </summary>
            public float radius, thickness, angle;
            public (float, float) up;              // 上方への速度（最小, 最大）
            public float orbit;                    // 円周方向の速度
            public float radial;                   // 外側へ押し出す速度
            public float grow;                     // サイズ倍率（1=そのまま）
            /// <summary>
            /// Box extent, applied only to Box shapes.
            /// </summary>
            public Vector3 box;
        }

        /// <summary>
        /// Turns a P into a playing ParticleSystem on a new child of host. Unless local is set,
        /// Circle and Hemisphere shapes are rotated to lie on the ground or point up; with local
        /// set, the host's rotation decides their direction.
        /// </summary>
        static ParticleSystem Emit(GameObject host, P p, float size, bool local = false)
        {
            EnsureMats();
            // 見え方の規格化: 規模（size）は挙動データ由来のため尊重しつつ、
            // 全VFX共通の一段ブーストを掛ける。
            size = Mathf.Clamp(size <= 0f ? 1f : size, 0.2f, 5f) * 1.7f;
            // バーストの本数だけ底上げする。ダメージ・当たり判定・継続時間は不変。
            if (!p.loop) p.count = Mathf.RoundToInt(p.count * 1.4f);
            // A size of 0 or below counts as 1, the result is clamped to 0.2–5 and multiplied by
            // 1.7, so size 1 becomes 1.7 and size 10 becomes 8.5. A burst of 50 becomes 70
            // particles.
            var go = new GameObject("PS");
            go.transform.SetParent(host.transform, false);
            // The Circle shape lies in the emitter's local XY plane; a 90° turn about X lays it
            // flat so particles spread across the ground.
            if (!local && p.shape == ParticleSystemShapeType.Circle) go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The Hemisphere shape emits along local +Z; −90° about X turns that to world up, so
            // sprays fly upward.
            if (!local && p.shape == ParticleSystemShapeType.Hemisphere) go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            // The new component may already be playing. Unity allows duration changes only on a
            // stopped system, so it is stopped and cleared here, configured, and started by Play
            // at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // Bursts fire at time 0 within a 0.3 s cycle; looping systems repeat every second.
            main.duration = p.loop ? 1f : 0.3f;
            main.loop = p.loop;
            main.startLifetime = new ParticleSystem.MinMaxCurve(p.life.Item1, p.life.Item2);
            main.startSpeed = new ParticleSystem.MinMaxCurve(p.speed.Item1 * size, p.speed.Item2 * size);
            main.startSize = new ParticleSystem.MinMaxCurve(p.sizeR.Item1 * size, p.sizeR.Item2 * size);
            var col = p.color; col.a = p.alpha <= 0f ? 1f : p.alpha;
            main.startColor = col;
            main.gravityModifier = p.gravity;
            // World simulation space leaves particles where they were emitted when the host moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 600;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // One-shot systems destroy their own object once every particle has died, which may be
            // before the root's timer.
            if (!p.loop) main.stopAction = ParticleSystemStopAction.Destroy;

            var em = ps.emission;
            if (p.loop) em.rateOverTime = p.rate;
            else
            {
                em.rateOverTime = 0f;
                // The clamp keeps the count within 1–500 for the short cast, below the 600
                // particle cap.
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(p.count, 1, 500)) });
            }

            var sh = ps.shape;
            sh.shapeType = p.shape;
            sh.radius = Mathf.Max(0.01f, p.radius);
            if (p.thickness > 0f) sh.radiusThickness = p.thickness;
            if (p.shape == ParticleSystemShapeType.Cone) sh.angle = Mathf.Clamp(p.angle, 0f, 89f);
            if (p.shape == ParticleSystemShapeType.Box) sh.scale = p.box;

            // Velocity over lifetime is turned on only when there is upward, orbital or radial
            // motion. The upward range is scaled by size; orbit and radial speeds are not.
            if (p.up.Item2 > 0f || p.orbit != 0f || p.radial != 0f)
            {
                var vel = ps.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.World;
                // The other linear and orbital axes are zeroed explicitly so only the chosen
                // motion is added.
                vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
                vel.y = new ParticleSystem.MinMaxCurve(p.up.Item1 * size, p.up.Item2 * size);
                vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f); vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
                vel.orbitalY = new ParticleSystem.MinMaxCurve(p.orbit, p.orbit);
                vel.radial = new ParticleSystem.MinMaxCurve(p.radial, p.radial);
            }

            // 中間で0.8倍まで薄め、最後に消す。
            var pcl = ps.colorOverLifetime;
            pcl.enabled = true;
            // end counts as set if any of its channels is nonzero; otherwise the start color is
            // reused and the color stays constant.
            var ec = p.end.a > 0f || p.end.r + p.end.g + p.end.b > 0f ? p.end : p.color;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(p.color, 0f), new GradientColorKey(ec, 1f) },
                         new[] { new GradientAlphaKey(col.a, 0f), new GradientAlphaKey(col.a * 0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
            pcl.color = grad;

            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // The size multiplier runs linearly from 1 at birth to grow at death. grow of 0 or
            // below means no change, and values under 0.05 are raised to 0.05; grow 1.8 ends at
            // 1.8× the start size.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, Mathf.Max(0.05f, p.grow <= 0f ? 1f : p.grow)));

            var r = go.GetComponent<ParticleSystemRenderer>();
            // Both materials are shared, so per-emitter color comes only from the start color and
            // the gradient.
            r.sharedMaterial = p.additive ? addMat : alphaMat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Creates a looping emitter with rate 0, so it emits only when the caller calls Emit on
        /// the returned system. With zero start speed and no velocity module, the particles move
        /// only by gravity.
        /// </summary>
        public static ParticleSystem ManualEmitter(GameObject host, VfxPreset kind, Color tint, float size, bool smoke)
        {
            // Smoke is never additive; other particles are additive except for StoneRing and Wind.
            bool add = !smoke && kind != VfxPreset.StoneRing && kind != VfxPreset.Wind;
            P p = smoke
                ? new P { loop = true, rate = 0f, life = (0.8f, 1.4f), sizeR = (0.5f, 1.1f), color = new Color(0.2f, 0.18f, 0.17f), alpha = 0.45f, gravity = -0.15f, grow = 2.2f, shape = ParticleSystemShapeType.Sphere, radius = 0.05f }
                : new P { loop = true, rate = 0f, life = (0.3f, 0.6f), sizeR = (0.35f, 0.8f), color = Light(tint, 0.45f), end = Mul(tint, 0.5f), alpha = 0.95f, additive = add, gravity = kind == VfxPreset.Fire ? -0.25f : kind == VfxPreset.Ice ? 0.3f : 0f, grow = 1.8f, shape = ParticleSystemShapeType.Sphere, radius = 0.05f };
            var ps = Emit(host, p, size);
            var main = ps.main;
            // Raised after Emit, which sets 600, so more particles can build up from repeated
            // manual emission.
            main.maxParticles = 1500;
            return ps;
        }

        /// <summary>爆発（閃光・火球・火花・破片・煙・衝撃波・焦げ跡）。</summary>
        static void Explosion(GameObject root, Vector3 c, float r, Color tint, float size)
        {
            Object.Destroy(root, 6f);
            // Flash at 0.8 above the center, 1.1 × r in radius, lasting 0.18 s.
            var fire = Light(tint, 0.65f);
            var smoke = new Color(0.16f, 0.14f, 0.13f);
            Flash(root.transform, c + Vector3.up * 0.8f, r * 1.1f, Light(tint, 0.8f), 0.18f);
            // Fireball: additive puffs from a small sphere whose top speed grows with r (5 + r),
            // rising slightly.
            Emit(root, new P
            {
                count = 45 + (int)(r * 25f), life = (0.35f, 0.8f), speed = (2f, 5f + r), sizeR = (0.7f, 1.6f),
                color = fire, end = Mul(tint, 0.45f), alpha = 1f, additive = true, gravity = -0.3f,
                shape = ParticleSystemShapeType.Sphere, radius = 0.3f, grow = 1.4f,
            }, size);
            // Sparks thrown upward by the hemisphere and pulled back by gravity 1.2.
            Emit(root, new P
            {
                count = 40 + (int)(r * 15f), life = (0.4f, 1f), speed = (6f, 12f + r * 2f), sizeR = (0.06f, 0.15f),
                color = Light(tint, 0.85f), end = tint, alpha = 1f, additive = true, gravity = 1.2f,
                shape = ParticleSystemShapeType.Hemisphere, radius = 0.2f, grow = 0.4f,
            }, size);
            // Alpha-blended debris with gravity 2.4, so it arcs and falls faster than the sparks.
            Emit(root, new P
            {
                count = 18 + (int)(r * 8f), life = (0.9f, 1.6f), speed = (5f, 9f + r), sizeR = (0.12f, 0.32f),
                color = new Color(0.3f, 0.25f, 0.2f), alpha = 1f, gravity = 2.4f,
                shape = ParticleSystemShapeType.Hemisphere, radius = 0.3f, grow = 1f,
            }, size);
            // Long-lived smoke (1.8–3 s) from a sphere a third of r wide, slowly rising and
            // swelling to 2.4×.
            Emit(root, new P
            {
                count = 22 + (int)(r * 10f), life = (1.8f, 3f), speed = (0.6f, 2f), sizeR = (1f, 2.2f),
                color = Color.Lerp(smoke, tint, 0.15f), end = smoke, alpha = 0.6f, gravity = -0.12f,
                shape = ParticleSystemShapeType.Sphere, radius = r * 0.35f, up = (0.8f, 2f), grow = 2.4f,
            }, size);
            // The shockwave radius has a floor of 1. The alpha-blended GroundFlash after it leaves
            // a mark that fades over 4 s.
            Shockwave(root.transform, c, Mathf.Max(1f, r), Light(tint, 0.5f), 0.45f);
            GroundFlash(root.transform, c, r * 0.9f, new Color(0.05f, 0.04f, 0.03f), 4f, false, true);
        }

        /// <summary>一瞬だけ膨らんで消える光球。</summary>
        static void Flash(Transform parent, Vector3 at, float r, Color col, float life)
        {
            EnsureMats();
            // Primitive sphere whose collider is removed, so the flash takes no part in physics.
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(go.GetComponent<Collider>()); go.name = "Flash";
            go.transform.SetParent(parent, true);
            go.transform.position = at;
            go.transform.localScale = Vector3.one * r * 1.2f;
            // Each flash gets its own material copy with the dot texture cleared, because Fader
            // changes its color and destroys it at the end.
            var mat = new Material(addMat) { mainTexture = null };
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", null);
            col.a = 0.9f;
            mat.color = col;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", col);
            var rend = go.GetComponent<Renderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            go.AddComponent<Fader>().Init(mat, col, life);
            // Grows from 1.2·r to 1.6 times that over its life: r = 2.2 goes from 2.64 to 4.22.
            go.AddComponent<Expander>().Init(go.transform.localScale, go.transform.localScale * 1.6f, life);
        }

        /// <summary>地面を広がる衝撃波の輪と、巻き上がる土埃。</summary>
        static void Shockwave(Transform parent, Vector3 c, float r, Color col, float life)
        {
            EnsureMats();
            if (ringMesh == null) ringMesh = FlatMesh(0.78f, 1.04f);
            var go = new GameObject("Shockwave");
            go.transform.SetParent(parent, true);
            // Placed 0.12 above ground, higher than GroundFlash's 0.08, so the two flat meshes do
            // not share a height.
            go.transform.position = c + Vector3.up * 0.12f;
            go.AddComponent<MeshFilter>().sharedMesh = ringMesh;
            var mr = go.AddComponent<MeshRenderer>();
            var mat = new Material(addMat) { mainTexture = null };
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", null);
            // Culling is off so the flat ring shows from either side.
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)CullMode.Off);
            col.a = 1f;
            mat.color = col;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", col);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            go.AddComponent<Fader>().Init(mat, col, life);
            // Starts at 0.2 and eases out to 1.15·r in 80% of the fade time. With r = 2 and life
            // 0.45 it reaches 2.3 at 0.36 s, while the color fades over the full 0.45 s.
            go.AddComponent<Expander>().Init(new Vector3(0.2f, 1f, 0.2f), new Vector3(r * 1.15f, 1f, r * 1.15f), life * 0.8f);

            var dust = new GameObject("WaveDust");
            dust.transform.SetParent(parent, false);
            dust.transform.position = c;
            // Dust is flung outward along the ground at a speed that scales with r. Size 1 is
            // passed, so Emit's factor is 1.7, and r = 2 gives 7.5–10.2 units per second.
            Emit(dust, new P
            {
                count = 30 + (int)(r * 14f), life = (0.6f, 1.2f), speed = (r * 2.2f, r * 3f), sizeR = (0.5f, 1.1f),
                color = new Color(0.5f, 0.45f, 0.38f), alpha = 0.55f,
                shape = ParticleSystemShapeType.Circle, radius = 0.3f, up = (0.2f, 0.8f), grow = 2f,
            }, 1f);
        }

        /// <summary>空から落ちてくる物体（氷柱・光の槍・岩・爆弾など）。尾を付けて返す。</summary>
        public static GameObject FallingObject(VfxPreset kind, Color tint, float size)
        {
            EnsureMats();
            // Scale uses 1.5 rather than Emit's 1.7. This size also feeds the trail, where Emit
            // normalizes it again: size 1 becomes 1.5 here and 2.55 in the trail particles.
            size = Mathf.Clamp(size <= 0f ? 1f : size, 0.2f, 5f) * 1.5f;
            GameObject go;
            Material mat;
            switch (kind)
            {
                case VfxPreset.Ice:
                    go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    go.transform.localScale = new Vector3(0.35f, 1.8f, 0.35f) * size;
                    mat = IceMat(tint);
                    break;
                case VfxPreset.Holy:
                    go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    go.transform.localScale = new Vector3(0.22f, 1.6f, 0.22f) * size;
                    mat = Unlit(Light(tint, 0.5f), 0.9f);
                    break;
                // Lightning and Wind have no mesh; they are empty objects with no renderer and no
                // material.
                case VfxPreset.Lightning:
                    go = new GameObject("Bolt");
                    mat = null;
                    break;
                case VfxPreset.Wind:
                    go = new GameObject("Downdraft");
                    mat = null;
                    break;
                case VfxPreset.StoneRing:
                    go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    go.transform.localScale = new Vector3(1f, 0.85f, 0.95f) * size * 0.9f;
                    mat = LitMat(new Color(0.45f, 0.4f, 0.35f));
                    break;
                case VfxPreset.Explosion:
                    go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    go.transform.localScale = Vector3.one * size * 0.6f;
                    mat = LitMat(new Color(0.12f, 0.12f, 0.13f));
                    break;
                // None falls back to a small plain sphere, given a wind trail below.
                case VfxPreset.None:
                    go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    go.transform.localScale = Vector3.one * size * 0.4f;
                    mat = LitMat(new Color(0.5f, 0.5f, 0.5f));
                    break;
                // Fire and any other kind use a glowing unlit sphere.
                default:
                    go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    go.transform.localScale = Vector3.one * size * 0.75f;
                    mat = Unlit(Light(tint, 0.35f), 1f);
                    break;
            }
            go.name = "SkyDrop";
            // Colliders are removed from every primitive; the empty objects have none.
            var col = go.GetComponent<Collider>();
            if (col) Object.Destroy(col);
            var rend = go.GetComponent<Renderer>();
            // Skipped when there is no renderer or no material.
            if (rend && mat)
            {
                rend.sharedMaterial = mat;
                rend.shadowCastingMode = ShadowCastingMode.Off;
            }
            // The trail kind follows the object: Explosion trails fire, None trails wind, and
            // every other kind trails itself.
            var trailKind = kind == VfxPreset.Explosion ? VfxPreset.Fire : kind == VfxPreset.None ? VfxPreset.Wind : kind;
            // Lightning gets no trail.
            if (kind != VfxPreset.Lightning)
            {
                var host = new GameObject("TrailHost");
                host.transform.SetParent(go.transform, false);
                var trail = Trail(trailKind, host.transform, tint, size * (kind == VfxPreset.Wind ? 1.6f : 1f));
                if (trail != null)
                {
                    var em = trail.emission;
                    // The rate rises from Trail's 70 per second to 90, or to 120 for Wind, whose
                    // trail particles are also 1.6× larger.
                    em.rateOverTime = kind == VfxPreset.Wind ? 120f : 90f;
                }
                // Fire, Explosion and StoneRing also leave a second, alpha-blended trail 1.3×
                // larger, since the StoneRing kind is not additive in Trail.
                if (kind == VfxPreset.Fire || kind == VfxPreset.Explosion || kind == VfxPreset.StoneRing)
                    Trail(VfxPreset.StoneRing, host.transform, new Color(0.25f, 0.23f, 0.22f), size * 1.3f);
            }
            // Nothing here schedules destruction, so the caller must move and destroy the returned
            // object.
            go.AddComponent<FogHide>();
            return go;
        }

        /// <summary>落下物の着地点に出す影。マテリアルは呼び出し側で濃さを変えられるよう返す。</summary>
        public static GameObject DropShadow(Vector3 c, float r, out Material mat)
        {
            EnsureMats();
            if (discMesh == null) discMesh = FlatMesh(0f, 1f);
            // Disc 0.07 above ground, scaled to radius r.
            var go = new GameObject("DropShadow") { transform = { position = c + Vector3.up * 0.07f, localScale = new Vector3(r, 1f, r) } };
            go.AddComponent<MeshFilter>().sharedMesh = discMesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Own copy of alphaMat starting at alpha 0.15. Nothing here fades or destroys the
            // object or this material.
            mat = new Material(alphaMat) { mainTexture = null };
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", null);
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)CullMode.Off);
            var col = new Color(0f, 0f, 0f, 0.15f);
            mat.color = col;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", col);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            go.AddComponent<FogHide>();
            return go;
        }

        static Material LitMat(Color c)
        {
            // The `&& m` test uses Unity's destroyed-object check, so an entry whose material was
            // destroyed is rebuilt instead of returned.
            if (litMats.TryGetValue(c, out var m) && m) return m;
            // URP Lit is tried first, then the built-in Standard shader.
            m = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")) { name = "SkyDropLit" };
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.15f);
            // Shared by every caller with the same color, so changing it changes all of them.
            litMats[c] = m;
            return m;
        }

        /// <summary>発光マテリアル。</summary>
        public static Material GlowMat(Color tint)
        {
            EnsureMats();
            // Returns the cached Unlit material for the tint lightened by 40%, so callers share
            // one material per tint.
            return Unlit(Light(tint, 0.4f), 1f);
        }

        /// <summary>単色Unlitの発光体。</summary>
        static Material Unlit(Color c, float alpha)
        {
            // Alpha is written into the key before lookup, so the same color at two alphas gives
            // two materials.
            c.a = alpha;
            if (unlitMats.TryGetValue(c, out var m) && m) return m;
            // Copy of addMat with the texture cleared, so whole meshes glow evenly instead of
            // showing the dot.
            m = new Material(addMat) { name = "SkyDropGlow", mainTexture = null };
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", null);
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            unlitMats[c] = m;
            return m;
        }

        // ----- 上乗せ要素 -----

        static void GroundFlash(Transform parent, Vector3 c, float r, Color tint, float life, bool ring, bool alphaBlend = false)
        {
            EnsureMats();
            // Both meshes are created if missing, since either may be chosen below.
            if (discMesh == null) discMesh = FlatMesh(0f, 1f);
            if (ringMesh == null) ringMesh = FlatMesh(0.78f, 1.04f);
            var go = new GameObject(ring ? "GroundRing" : "GroundFlash");
            go.transform.SetParent(parent, true);
            go.transform.position = c + Vector3.up * 0.08f;
            // Scaled by r in X and Z, so the disc spans radius r and the ring spans 0.78·r to
            // 1.04·r.
            go.transform.localScale = new Vector3(r, 1f, r);
            go.AddComponent<MeshFilter>().sharedMesh = ring ? ringMesh : discMesh;
            var mr = go.AddComponent<MeshRenderer>();
            var baseMat = alphaBlend ? alphaMat : addMat;
            var mat = new Material(baseMat) { mainTexture = null };
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", null);
            // Additive discs get the tint lightened by 20%; alpha-blended ones keep the tint as it
            // is.
            var c2 = alphaBlend ? tint : Light(tint, 0.2f);
            // Starting alpha is 0.75 for alpha-blended discs, 0.85 for an additive ring and 0.5
            // for an additive disc. Fader then fades it in over 0.1 s, fades it out over life, and
            // destroys the object and this material.
            c2.a = alphaBlend ? 0.75f : ring ? 0.85f : 0.5f;
            mat.color = c2;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c2);
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)CullMode.Off);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            go.AddComponent<Fader>().Init(mat, c2, life);
        }

        /// <summary>平坦な円盤・帯のメッシュ（頂点色で縁をぼかす）。</summary>
        static Mesh FlatMesh(float inner, float outer)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var cols = new List<Color>();
            float mid = (inner + outer) * 0.5f;
            // 64 segments around. The loop runs to 64 inclusive so the seam gets its own vertices,
            // giving 65 × 3 = 195 vertices.
            const int seg = 64;
            for (int i = 0; i <= seg; i++)
            {
                float a = Mathf.PI * 2f * i / seg;
                var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Each step adds inner, middle and outer vertices. Alpha is 0 at the outer edge
                // and 1 in the middle; the inner edge gets 0 on a ring or 0.35 at a disc's center,
                // so both edges blur out. For a disc every inner vertex sits at the center.
                verts.Add(d * inner); verts.Add(d * mid); verts.Add(d * outer);
                cols.Add(new Color(1, 1, 1, inner <= 0f ? 0.35f : 0f));
                cols.Add(Color.white);
                cols.Add(new Color(1, 1, 1, 0f));
                if (i < seg)
                {
                    int o = i * 3;
                    // Two quads per segment, inner–middle and middle–outer, written as four
                    // triangles: 256 triangles in all.
                    tris.AddRange(new[] { o, o + 3, o + 1, o + 1, o + 3, o + 4, o + 1, o + 4, o + 2, o + 2, o + 4, o + 5 });
                }
            }
            var m = new Mesh { name = "SkillGroundFlash" };
            m.SetVertices(verts); m.SetColors(cols); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>聖なる効果の光柱。</summary>
        static void Column(Transform parent, Vector3 c, float r, Color tint, float size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(go.GetComponent<Collider>()); go.name = "LightColumn";
            go.transform.SetParent(parent, true);
            // Unity's cylinder is 2 units tall, so a Y scale of 3 gives a 6-unit column centered 3
            // up that stands on the ground; its diameter is 1.4·r.
            go.transform.position = c + Vector3.up * 3f;
            go.transform.localScale = new Vector3(r * 1.4f, 3f, r * 1.4f);
            var mat = new Material(addMat);
            var cc = Light(tint, 0.3f); cc.a = 0.35f;
            mat.color = cc;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", cc);
            go.GetComponent<Renderer>().sharedMaterial = mat;
            go.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            // The column fades over 1.2 s, and its own material is destroyed with it.
            go.AddComponent<Fader>().Init(mat, cc, 1.2f);
        }

        /// <summary>氷の結晶の欠片（傾けた角柱を地面から生やす）。</summary>
        static void Shards(Transform parent, Vector3 c, float r, Color tint, float size, bool onRing = false)
        {
            // One shared material per tint, kept in iceMats.
            var mat = IceMat(tint);
            // Six shards per unit of radius, kept within 5–30: r = 0.6 gives 5, r = 2 gives 12,
            // and r = 5 or more gives 30.
            int n = Mathf.Clamp((int)(r * 6f), 5, 30);
            for (int i = 0; i < n; i++)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(go.GetComponent<Collider>()); go.name = "IceShard";
                go.transform.SetParent(parent, true);
                // Shards are spread over the filled circle by default; onRing puts each one on the
                // circle's edge.
                var o = onRing ? Random.insideUnitCircle.normalized * r : Random.insideUnitCircle * r;
                go.transform.position = c + new Vector3(o.x, 0f, o.y);
                // Height h is a random 0.6–1.5 times size, and Sinker also uses it as the burial
                // depth. The cube's Y scale multiplies h again by size, with a floor of 0.5.
                float h = Random.Range(0.6f, 1.5f) * size;
                go.transform.localScale = new Vector3(0.22f, h, 0.22f) * Mathf.Max(0.5f, size);
                // Random tilt of up to 25 degrees on two axes, at any heading.
                go.transform.rotation = Quaternion.Euler(Random.Range(-25f, 25f), Random.Range(0f, 360f), Random.Range(-25f, 25f));
                go.GetComponent<Renderer>().sharedMaterial = mat;
                // 結晶は地中から生え、時間が来たら沈んで消える。
                go.AddComponent<Sinker>().Init(1.6f + Random.value * 0.6f, h);
            }
        }

        /// <summary>落雷の線。始点を省くと上空から落ち、ランダムな折れ線を描く。</summary>
        static void Bolt(Transform parent, Vector3 to, Color tint, float size, Vector3? from = null)
        {
            EnsureMats();
            var go = new GameObject("Bolt");
            go.transform.SetParent(parent, true);
            var lr = go.AddComponent<LineRenderer>();

            // Without a start point the bolt comes from 14 units above the target, offset up to 2
            // sideways.
            Vector3 start = from ?? to + new Vector3(Random.Range(-2f, 2f), 14f, Random.Range(-2f, 2f));
            const int n = 10;
            lr.positionCount = n;
            lr.useWorldSpace = true;
            // Ten points run from start to target; the eight inner ones jitter up to 0.6 in any
            // direction while both ends stay exact.
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)(n - 1);
                var pt = Vector3.Lerp(start, to, t);
                if (i > 0 && i < n - 1) pt += Random.insideUnitSphere * 0.6f;
                lr.SetPosition(i, pt);
            }
            // Width uses the raw size, not Emit's normalized one, with a floor of 0.5.
            lr.widthMultiplier = 0.16f * Mathf.Max(0.5f, size);
            lr.material = lineMat;
            lr.startColor = Color.white;
            lr.endColor = Light(tint, 0.5f);
            lr.shadowCastingMode = ShadowCastingMode.Off;
            // A bolt lasts 0.22 s.
            Object.Destroy(go, 0.22f);
        }

        /// <summary>両端を固定して内側だけを折り曲げる（毎フレーム たたきなおして稲光にする）。</summary>
        static void Jagged(Vector3[] pts, Vector3 a, Vector3 b, float jag)
        {
            // pts needs at least 2 entries; both ends are written before the inside is subdivided.
            int n = pts.Length;
            pts[0] = a; pts[n - 1] = b;
            Subdivide(pts, 0, n - 1, jag);
        }

        static void Subdivide(Vector3[] pts, int i0, int i1, float jag)
        {
            // Recursion stops once no index lies between i0 and i1.
            if (i1 - i0 < 2) return;
            // Midpoint displacement: the middle index is placed on the straight line, pushed
            // sideways and up by up to jag times the segment length, and each half is split the
            // same way, so offsets shrink with their segments. With 17 points the splits fall on
            // 8, then on 4 and 12, and so on.
            int m = (i0 + i1) / 2;
            var a = pts[i0]; var b = pts[i1];
            var d = b - a;
            var side = Vector3.Cross(d, Vector3.up);
            // A vertical segment has no horizontal side axis, so world right is used.
            if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
            side.Normalize();
            // This up axis is perpendicular to both the segment and side, and its offset is scaled
            // by 0.6.
            var up = Vector3.Cross(side, d).normalized;
            float amp = d.magnitude * jag;
            pts[m] = Vector3.Lerp(a, b, (float)(m - i0) / (i1 - i0)) + side * Random.Range(-amp, amp) + up * Random.Range(-amp, amp) * 0.6f;
            Subdivide(pts, i0, m, jag);
            Subdivide(pts, m, i1, jag);
        }

        /// <summary>
        /// The line is parented without moving but draws world positions, so its points are
        /// absolute. Two cap vertices round its ends.
        /// </summary>
        static LineRenderer NewLine(Transform parent, string name, int count, float width, Color a, Color b)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = count;
            lr.widthMultiplier = width;
            lr.material = lineMat;
            lr.startColor = a;
            lr.endColor = b;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        static Material IceMat(Color tint)
        {
            // Keyed by the raw tint; the lightened color and smoothness 0.9 are set only on
            // creation.
            if (iceMats.TryGetValue(tint, out var m) && m) return m;
            m = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")) { name = "IceShard" };
            var c = Light(tint, 0.45f);
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.9f);
            iceMats[tint] = m;
            return m;
        }

        /// <summary>立ち上る黒煙。</summary>
        static void Smoke(GameObject root, float r, float size) =>
            Emit(root, new P
            {
                count = 15 + (int)(r * 8f), life = (1.2f, 2.2f), speed = (0.3f, 1f), sizeR = (0.8f, 1.6f),
                color = new Color(0.22f, 0.2f, 0.19f), alpha = 0.5f, gravity = -0.15f, grow = 2f,
                shape = ParticleSystemShapeType.Circle, radius = r * 0.8f, up = (1f, 2f),
            }, size);

        /// <summary>
        /// Builds the texture once, then any missing base material. Most builders call it first, so
        /// they can run in any order.
        /// </summary>
        static void EnsureMats()
        {
            if (soft == null)
            {
                soft = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "SkillSoftDot" };
                var pixels = new Color[64 * 64];
                // Alpha falls off from the center as (1 − distance)^1.5 and is 0 outside the unit
                // circle: a pixel halfway to the edge gets about 0.35, the center about 0.97.
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                    {
                        float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                        float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        pixels[y * 64 + x] = new Color(1, 1, 1, Mathf.Pow(a, 1.5f));
                    }
                soft.SetPixels(pixels);
                soft.Apply();
            }
            // Shader fallback order: URP particle unlit, then built-in particle unlit, then
            // Sprites/Default.
            var sh = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default");
            if (alphaMat == null) alphaMat = Particle(sh, false);
            if (addMat == null) addMat = Particle(sh, true);
            if (lineMat == null) lineMat = new Material(Shader.Find("Sprites/Default")) { name = "SkillLine" };
        }

        /// <summary>
        /// URP transparent-surface properties are set only when the shader has them, so fallback
        /// shaders keep their own defaults. _Blend 2 selects additive and 0 alpha; a destination
        /// factor of One adds light while OneMinusSrcAlpha blends. Depth writes are off and the
        /// queue is Transparent, so particles do not hide each other.
        /// </summary>
        static Material Particle(Shader sh, bool additive)
        {
            var m = new Material(sh) { name = additive ? "SkillAdd" : "SkillAlpha", mainTexture = soft };
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", soft);
            if (m.HasProperty("_Surface")) { m.SetFloat("_Surface", 1f); m.SetOverrideTag("RenderType", "Transparent"); }
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", additive ? 2f : 0f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (additive) m.EnableKeyword("_BLENDMODE_ADD");
            m.renderQueue = (int)RenderQueue.Transparent;
            return m;
        }

        /// <summary>
        /// Maps a 2D offset onto the ground plane: x stays x and y becomes z.
        /// </summary>
        static Vector3 Flat(Vector2 v) => new Vector3(v.x, 0f, v.y);

        /// <summary>
        /// Moves a color toward white by k, alpha included: Light((1,0,0,1), 0.3) gives (1, 0.3,
        /// 0.3, 1).
        /// </summary>
        public static Color Light(Color c, float k) => Color.Lerp(c, Color.white, k);

        /// <summary>
        /// Scales RGB by k and keeps alpha: Mul((1, 0.5, 0, 1), 0.6) gives (0.6, 0.3, 0, 1).
        /// </summary>
        public static Color Mul(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        // ========== 武器と連動する演出 ==========

        public static void WeaponBolt(Unit fromUnit, Vector3 from, IDamageable to, Vector3 toPoint, VfxPreset kind, Color tint, float size)
        {
            // Skipped only when both ends are in fog. The Arc follows the unit's weapon and the
            // target and removes its object after 0.35 s.
            if (!Visible(from) && !Visible(toPoint)) return;
            EnsureMats();
            var go = new GameObject("WeaponBolt");
            go.AddComponent<Arc>().Init(fromUnit, from, to, toPoint, kind, tint, Mathf.Max(0.4f, size), 0.35f);
        }

        /// <summary>銃先から目標へ伸び続けるビーム（炎なら火炎放射）。</summary>
        public static void WeaponBeam(Unit fromUnit, string part, Vector3 from, IDamageable to, Vector3 toPoint,
                                      VfxPreset kind, Color tint, float size, float secs)
        {
            if (!Visible(from) && !Visible(toPoint)) return;
            EnsureMats();
            var go = new GameObject("WeaponBeam");
            // Fire becomes a FlameStream lasting at least 0.3 s; every other kind becomes an Arc
            // lasting at least 0.1 s. part picks the emitting point on the unit, and null is
            // stored as empty.
            if (kind == VfxPreset.Fire)
            {
                var stream = go.AddComponent<FlameStream>();
                stream.part = part ?? "";
                stream.Init(fromUnit, from, to, toPoint, Mathf.Max(0.4f, size), Mathf.Max(0.3f, secs));
                return;
            }
            var arc = go.AddComponent<Arc>();
            arc.part = part ?? "";
            arc.Init(fromUnit, from, to, toPoint, kind, tint, Mathf.Max(0.4f, size), Mathf.Max(0.1f, secs));
        }

        public static void Impact(VfxPreset kind, Vector3 c, float radius, Color tint, float size)
        {
            if (kind == VfxPreset.None || !Visible(c)) return;
            // Non-lightning impacts are plain bursts.
            if (kind != VfxPreset.Lightning) { Burst(kind, c, radius, tint, size); return; }

            // 雷は、閃光・火花・接地光で示す。
            float r = Mathf.Max(0.6f, radius);
            // The root lasts 3 s.
            var root = Root("WeaponImpact", c, 3f);
            GroundFlash(root.transform, c, r, tint, 0.6f, false);
            // Passes 0.9 × max(0.5, size) as the radius, so at size 1 the flash sphere starts 1.08
            // across.
            Flash(root.transform, c + Vector3.up * 0.8f, 0.5f * 1.8f * Mathf.Max(0.5f, size), Light(tint, 0.6f), 0.18f);
            Emit(root, new P
            {
                count = 26 + (int)(r * 10f), life = (0.15f, 0.45f), speed = (4f, 10f), sizeR = (0.08f, 0.22f),
                color = Light(tint, 0.7f), alpha = 1f, additive = true, gravity = 1.2f,
                shape = ParticleSystemShapeType.Hemisphere, radius = 0.3f, grow = 0.3f,
            }, size);
            // 範囲攻撃では、外周に短い地上の放電を添える。
            if (radius > 0.6f)
            {
                // Three arcs run from within 30% of r around the center to points on the rim, each
                // lasting 0.3 s.
                for (int i = 0; i < 3; i++)
                {
                    var p = c + Flat(Random.insideUnitCircle * r * 0.3f) + Vector3.up * 0.2f;
                    var q = c + Flat(Random.insideUnitCircle.normalized * r) + Vector3.up * 0.1f;
                    new GameObject("GroundArc").AddComponent<Arc>().Init(null, p, null, q, kind, tint, size * 0.6f, 0.3f);
                }
            }
            // A point light with range 6 × max(0.5, size) and intensity 4, which LightFade drops
            // to 0 over 0.25 s; it is removed with the root at 3 s.
            var lamp = root.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = Light(tint, 0.3f);
            lamp.range = 6f * Mathf.Max(0.5f, size);
            lamp.intensity = 4f;
            root.AddComponent<LightFade>().Init(lamp, 0.25f);
        }

        /// <summary>扇・射線の噴射に、武器先端から扇の先へ走る放電を添える。</summary>
        public static void WeaponFan(Vector3 tip, Vector3 origin, Vector3 dir, float length, float halfAngle, float width,
                                     VfxPreset kind, Color tint, float size)
        {
            // Sweep does its own fog checks; the arcs below are added only if the origin is
            // visible.
            Sweep(kind, origin, dir, length, halfAngle, width, tint, size);
            if (!Visible(origin)) return;
            for (int i = 0; i < 4; i++)
            {
                // Four arcs, at t = 0, 1/3, 2/3 and 1.
                float t = i / 3f;
                // For a cone the arcs fan across −halfAngle to halfAngle, so 30 gives −30, −10, 10
                // and 30 degrees. Without an angle they all point along dir and spread sideways
                // across the width instead.
                var ang = halfAngle > 0f ? Quaternion.Euler(0, Mathf.Lerp(-halfAngle, halfAngle, t), 0) * dir : dir;
                var lat = Vector3.Cross(Vector3.up, dir) * (halfAngle > 0f ? 0f : Mathf.Lerp(-width * 0.5f, width * 0.5f, t));
                // Each arc ends 60–100% of the way out, 0.4 above the ground.
                var q = origin + ang * length * Random.Range(0.6f, 1f) + lat + Vector3.up * 0.4f;
                new GameObject("FanArc").AddComponent<Arc>().Init(null, tip, null, q, kind, tint, size * 0.8f, 0.3f);
            }
        }

        /// <summary>武器先端に溜まる光（チャージ）。</summary>
        public static GameObject WeaponCharge(Unit u, VfxPreset kind, Color tint, float size, float secs)
        {
            // Returns null with no unit or with None. Charge follows the weapon tip each frame and
            // removes itself at the end.
            if (u == null || kind == VfxPreset.None) return null;
            EnsureMats();
            var go = new GameObject("WeaponCharge") { transform = { position = WeaponTip.Point(u) } };
            // Lasts the charge time plus 0.1 s, so at least 0.25 s.
            go.AddComponent<Charge>().Init(u, kind, tint, Mathf.Max(0.4f, size), Mathf.Max(0.15f, secs) + 0.1f);
            return go;
        }

        // ----- 実装 -----

        /// <summary>スケールを広げていく（閃光・衝撃波用）。</summary>
        public class Expander : MonoBehaviour
        {
            Vector3 from, to;
            float life, age;
            /// <summary>
            /// Init snaps to the start scale at once; life has a floor of 0.01 s so the division in
            /// Update stays finite.
            /// </summary>
            public void Init(Vector3 from, Vector3 to, float l) { this.from = from; this.to = to; life = Mathf.Max(0.01f, l); transform.localScale = from; }
            void Update()
            {
                age += Time.deltaTime;
                float k = Mathf.Clamp01(age / life);
                // Quadratic ease-out: halfway through the time, the scale is 75% of the way to the
                // target. The scale then holds at the target, and this component never destroys
                // anything.
                transform.localScale = Vector3.Lerp(from, to, 1f - (1f - k) * (1f - k));
            }
        }

        /// <summary>武器の銃先から目標点へ伸ばす炎。命中点に炎の塊を置く。</summary>
        public class FlameStream : MonoBehaviour
        {
            Unit fromUnit;
            IDamageable to;
            Vector3 from, toPoint;
            float life, age;
            ParticleSystem ps, burst;
            public string part = "";
            /// <summary>
            /// Flame speed in units per second; Aim derives lifetime from it.
            /// </summary>
            float speed = 14f;

            public void Init(Unit fu, Vector3 a, IDamageable target, Vector3 b, float size, float secs)
            {
                fromUnit = fu; from = a; to = target; toPoint = b; life = secs;
                SkillVfx.EnsureMats();
                transform.position = from;
                // The main stream emits 220 per second; Aim overwrites its speed and lifetime
                // every frame.
                ps = MakePS(transform, 220f, (0.06f, 0.16f), 0.55f * size, 2.6f);
                var bobj = new GameObject("FlameHit"); bobj.transform.SetParent(transform, false);
                // The blob at the target: 60 per second from a 0.4 sphere, slower and rising at
                // 0.6–1.6.
                burst = MakePS(bobj.transform, 60f, (0.5f, 0.9f), 0.9f * size, 1.8f);
                var bsh = burst.shape; bsh.shapeType = ParticleSystemShapeType.Sphere; bsh.radius = 0.4f;
                var bm = burst.main; bm.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.6f);
                var bvel = burst.velocityOverLifetime; bvel.enabled = true; bvel.space = ParticleSystemSimulationSpace.World;
                bvel.x = new ParticleSystem.MinMaxCurve(0f, 0f); bvel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
                bvel.y = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);
                // Aiming once here makes the first frame already point at the target.
                Aim();
            }

            /// <summary>
            /// Shared builder for both flame layers. The start color is white, so color comes
            /// entirely from the four-key gradient.
            /// </summary>
            static ParticleSystem MakePS(Transform parent, float rate, (float, float) life, float size, float grow)
            {
                var go = new GameObject("Flames"); go.transform.SetParent(parent, false);
                var p = go.AddComponent<ParticleSystem>();
                // OnEnableで自走しないよう、Stop → 設定 → Playの順を踏む。
                p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var m = p.main;
                m.loop = true; m.duration = 1f;
                m.startLifetime = new ParticleSystem.MinMaxCurve(life.Item1, life.Item2);
                m.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
                m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                m.maxParticles = 800;
                m.startColor = Color.white;  // 赤/黄はcolorOverLifetime側
                var em = p.emission; em.rateOverTime = rate;
                // A narrow 6° cone along local +Z, which Aim turns toward the target.
                var sh = p.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 6f; sh.radius = 0.05f;
                var col = p.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                g.SetKeys(new[]
                {
                    new GradientColorKey(new Color(1f, 1f, 0.55f), 0f),
                    new GradientColorKey(new Color(1f, 0.75f, 0.1f), 0.25f),
                    new GradientColorKey(new Color(1f, 0.25f, 0.02f), 0.6f),
                    new GradientColorKey(new Color(0.25f, 0.03f, 0f), 1f),
                }, new[]
                {
                    new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.85f, 0.5f), new GradientAlphaKey(0f, 1f),
                });
                col.color = g;
                var sz = p.sizeOverLifetime; sz.enabled = true;
                // Size runs from 0.6× at birth to grow at death, 2.6× for the stream.
                sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, grow));
                var r = go.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial = SkillVfx.addMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                p.Play();
                return p;
            }

            void Aim()
            {
                // Length has a floor of 0.5, and a zero vector faces world forward.
                var dir = toPoint - from; float len = Mathf.Max(0.5f, dir.magnitude);
                transform.position = from;
                transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.0001f ? dir : Vector3.forward);
                // 寿命 = 目標に届くまでの時間
                var m = ps.main;
                m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.9f, speed * 1.1f);
                // Lifetime equals travel time, so flames die at the target: 7 units at speed 14
                // gives 0.45–0.525 s.
                m.startLifetime = new ParticleSystem.MinMaxCurve(len / speed * 0.9f, len / speed * 1.05f);
                // The hit blob moves to the current target point on each call.
                burst.transform.position = toPoint;
            }

            void Update()
            {
                age += Time.deltaTime;
                // Follows the firing part while the unit lives and the target's aim point while it
                // is valid; otherwise the last positions stay.
                if (fromUnit != null && fromUnit.IsAlive) from = WeaponTip.PartPoint(fromUnit, part);
                if (Targets.Valid(to)) toPoint = to.AimPoint;
                // While active, the stream only re-aims.
                if (age < life) { Aim(); return; }
                // Afterwards emission stops once, and the flames already emitted finish their
                // flight.
                if (ps.isEmitting) { ps.Stop(true, ParticleSystemStopBehavior.StopEmitting); burst.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
                // The object is destroyed when both systems are empty, or 3 s after the end at the
                // latest.
                if ((ps.particleCount == 0 && burst.particleCount == 0) || age > life + 3f) Destroy(gameObject);
            }
        }

        /// <summary>2点間を走る放電（稲妻なら枝分かれ付き）。</summary>
        public class Arc : MonoBehaviour
        {
            Unit fromUnit;
            IDamageable to;
            Vector3 from, toPoint;
            Color tint;
            float size, life, age, next, jag;
            LineRenderer core, glow;
            LineRenderer[] forks;
            public string part = "";
            /// <summary>
            /// 17 points (16 segments) for the main line and 5 for each fork; both arrays are
            /// reused on every reshape.
            /// </summary>
            readonly Vector3[] pts = new Vector3[17];
            readonly Vector3[] fork = new Vector3[5];

            public void Init(Unit fu, Vector3 a, IDamageable target, Vector3 b, VfxPreset kind, Color c, float s, float l)
            {
                fromUnit = fu; from = a; to = target; toPoint = b; tint = c; size = s; life = l;
                bool bolt = kind == VfxPreset.Lightning;
                // Lightning gets jagged lines (0.16 of segment length) and three forks; other
                // kinds are nearly straight (0.04) with no forks.
                jag = bolt ? 0.16f : 0.04f;
                SkillVfx.EnsureMats();
                var glowStart = SkillVfx.Light(tint, 0.2f); glowStart.a = 0.35f;
                var glowEnd = tint; glowEnd.a = 0.25f;
                // A wide translucent glow under a thin core, both drawn through the same points.
                glow = SkillVfx.NewLine(transform, "Glow", pts.Length, 0.55f * size, glowStart, glowEnd);
                core = SkillVfx.NewLine(transform, "Core", pts.Length, 0.13f * size, Color.white, SkillVfx.Light(tint, 0.55f));
                forks = new LineRenderer[bolt ? 3 : 0];
                for (int i = 0; i < forks.Length; i++)
                    forks[i] = SkillVfx.NewLine(transform, "Fork", fork.Length, 0.06f * size, SkillVfx.Light(tint, 0.7f), new Color(tint.r, tint.g, tint.b, 0f));
                Shape();
            }

            void Update()
            {
                age += Time.deltaTime;
                // The object destroys itself once its life is over.
                if (age >= life) { Destroy(gameObject); return; }
                if (fromUnit != null && fromUnit.IsAlive) from = WeaponTip.PartPoint(fromUnit, part);
                if (Targets.Valid(to)) toPoint = to.AimPoint;
                // Reshaped about every 0.045 s rather than every frame.
                if (Time.time >= next) Shape();
                // Widths shrink linearly with remaining life, and the core keeps 40% at the end.
                // About one frame in four also cuts the core to 0.4×.
                float fade = 1f - age / life;
                float flicker = Random.value < 0.25f ? 0.4f : 1f;
                core.widthMultiplier = 0.13f * size * (0.4f + 0.6f * fade) * flicker;
                glow.widthMultiplier = 0.55f * size * fade;
            }

            void Shape()
            {
                next = Time.time + 0.045f;
                SkillVfx.Jagged(pts, from, toPoint, jag);
                core.SetPositions(pts);
                glow.SetPositions(pts);
                for (int i = 0; i < forks.Length; i++)
                {
                    // A fork starts at a random inner index from 3 to 13, leaving the ends bare.
                    int at = Random.Range(3, pts.Length - 3);
                    var d = pts[at + 1] - pts[at - 1];
                    // The fork direction is the local tangent bent by a random vector, and its
                    // length is 12–25% of the arc's full span.
                    d = d.normalized + Random.insideUnitSphere * 1.2f;
                    var off = d.normalized * Vector3.Distance(from, toPoint) * Random.Range(0.12f, 0.25f);
                    SkillVfx.Jagged(fork, pts[at], pts[at] + off, 0.25f);
                    forks[i].SetPositions(fork);
                    // Each fork shows in about 80% of reshapes.
                    forks[i].enabled = Random.value < 0.8f;
                }
            }
        }

        /// <summary>武器先端で膨らむ光球と火花（稲妻なら小さな放電付き）。</summary>
        public class Charge : MonoBehaviour
        {
            Unit u;
            Color tint;
            float size, life, age, next;
            bool lightning;
            Transform glow;
            Material glowMat;
            LineRenderer[] arcs;
            Light lamp;
            readonly Vector3[] pts = new Vector3[6];

            public void Init(Unit unit, VfxPreset kind, Color c, float s, float l)
            {
                u = unit; tint = c; size = s; life = l;
                lightning = kind == VfxPreset.Lightning;
                // Looping sparks around the tip. Size is cut to 60% before Emit normalizes it;
                // lightning sparks fall and the others rise.
                SkillVfx.Emit(gameObject, new P
                {
                    loop = true, rate = 45f, life = (0.15f, 0.4f), speed = (1.5f, 4f), sizeR = (0.05f, 0.14f),
                    color = SkillVfx.Light(tint, 0.7f), alpha = 1f, additive = true, gravity = lightning ? 0.6f : -0.3f,
                    shape = ParticleSystemShapeType.Sphere, radius = 0.12f, grow = 0.3f,
                }, size * 0.6f, true);
                var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(ball.GetComponent<Collider>()); ball.name = "Glow";
                ball.transform.SetParent(transform, false);
                // The glow ball's own material copy, destroyed along with the charge in Update.
                glowMat = new Material(SkillVfx.addMat) { mainTexture = null };
                if (glowMat.HasProperty("_BaseMap")) glowMat.SetTexture("_BaseMap", null);
                var rend = ball.GetComponent<Renderer>();
                rend.sharedMaterial = glowMat;
                rend.shadowCastingMode = ShadowCastingMode.Off;
                rend.receiveShadows = false;
                glow = ball.transform;
                // Two small arcs, for lightning only.
                arcs = new LineRenderer[lightning ? 2 : 0];
                for (int i = 0; i < arcs.Length; i++)
                    arcs[i] = SkillVfx.NewLine(transform, "Arc", pts.Length, 0.05f * size, Color.white, SkillVfx.Light(tint, 0.5f));
                lamp = gameObject.AddComponent<Light>();
                lamp.type = LightType.Point;
                lamp.color = SkillVfx.Light(tint, 0.3f);
                lamp.range = 3.5f * size;
                // The light starts dark, and Update ramps it up.
                lamp.intensity = 0f;
                gameObject.AddComponent<FogHide>();
                // Running Update once places and sizes everything before the first rendered frame.
                Update();
            }

            void Update()
            {
                age += Time.deltaTime;
                // Ends when the unit is gone or dead, or when the time is up.
                if (u == null || !u.IsAlive || age >= life)
                {
                    Destroy(gameObject);
                    if (glowMat) Destroy(glowMat);
                    return;
                }
                transform.position = WeaponTip.Point(u);
                // k goes from 0 to 1 over life minus 0.1 s (at least 0.1 s), so the glow is full
                // for the last 0.1 s: a life of 0.6 reaches full at 0.5 s.
                float k = Mathf.Clamp01(age / Mathf.Max(0.1f, life - 0.1f));
                // Flicker ranges 0.5–1.0, with a 15% chance of an extra 0.3 on top.
                float flicker = 0.75f + 0.25f * Mathf.Sin(Time.time * 40f) + (Random.value < 0.15f ? 0.3f : 0f);
                // Glow grows from 0.15 to 0.45 times size and the light from 1 to 4, both times
                // flicker; alpha rises from 0.5 to 0.9 without flicker.
                glow.localScale = Vector3.one * (0.15f + 0.3f * k) * size * flicker;
                var col = SkillVfx.Light(tint, 0.5f);
                col.a = 0.5f + 0.4f * k;
                glowMat.color = col;
                if (glowMat.HasProperty("_BaseColor")) glowMat.SetColor("_BaseColor", col);
                lamp.intensity = (1f + 3f * k) * flicker;
                if (Time.time < next) return;
                // Arcs refresh at most every 0.06 s and reach 0.25 to 0.7 times size from the tip.
                next = Time.time + 0.06f;
                var p = transform.position;
                foreach (var arc in arcs)
                {
                    float reach = (0.25f + 0.45f * k) * size;
                    SkillVfx.Jagged(pts, p, p + Random.onUnitSphere * reach, 0.3f);
                    arc.SetPositions(pts);
                    arc.enabled = Random.value < 0.85f;
                }
            }
        }

        /// <summary>ライトの明るさを時間で落とす。</summary>
        public class LightFade : MonoBehaviour
        {
            Light l;
            float start, life, age;

            /// <summary>
            /// Fades from the light's intensity at Init to 0 over t seconds and then stays at 0. It
            /// never destroys the light, which goes away with its object.
            /// </summary>
            public void Init(Light light, float t)
            {
                l = light;
                start = light.intensity;
                life = t;
            }

            void Update()
            {
                age += Time.deltaTime;
                if (l) l.intensity = start * Mathf.Clamp01(1f - age / life);
            }
        }

        /// <summary>霧の中では配下のレンダラーを隠す。</summary>
        public class FogHide : MonoBehaviour
        {
            Renderer[] rs;
            float next;

            void Update()
            {
                // Checks about every 0.15 s rather than every frame.
                if (Time.time < next) return;
                next = Time.time + 0.15f;
                // The renderer list is gathered on the first check and kept, so renderers added
                // under the object later are not toggled.
                if (rs == null) rs = GetComponentsInChildren<Renderer>();
                // This object's position decides visibility for its whole hierarchy.
                bool see = SkillVfx.Visible(transform.position);
                foreach (var r in rs)
                    if (r) r.enabled = see;
            }
        }

        /// <summary>地中から素早く生え、寿命が来たら沈んで消える。</summary>
        public class Sinker : MonoBehaviour
        {
            float life, h, age;
            Vector3 basePos;

            /// <summary>
            /// Call after the object is placed and rotated: the current position is stored as the
            /// rest point, and the object is moved h down along its own up axis.
            /// </summary>
            public void Init(float l, float height)
            {
                life = l;
                h = height;
                basePos = transform.position;
                transform.position = basePos - transform.up * h;
            }

            void Update()
            {
                age += Time.deltaTime;
                // k rises from 0 to 1 over the first 0.12 s, stays at 1 until life, then falls to
                // 0 over 0.5 s. The buried depth is 0.9·h·(1 − k), so with life 1.8 at age 2.05
                // the shard is 0.45·h down.
                float k = age < 0.12f ? age / 0.12f : age > life ? 1f - (age - life) / 0.5f : 1f;
                transform.position = basePos - transform.up * h * (1f - Mathf.Clamp01(k)) * 0.9f;
                if (age > life + 0.5f) Destroy(gameObject);
            }
        }

        /// <summary>マテリアルの不透明度をフェードイン・アウトさせ、終わったら破棄する。</summary>
        public class Fader : MonoBehaviour
        {
            Material m;
            Color c;
            float life, age;

            /// <summary>
            /// The material passed in is destroyed at the end, so each caller must give one of its
            /// own, not a shared one.
            /// </summary>
            public void Init(Material mat, Color col, float l)
            {
                m = mat;
                c = col;
                life = l;
            }

            void Update()
            {
                age += Time.deltaTime;
                var col = c;
                // Alpha = base × fade-out × a 0.1 s fade-in. With life 1.4, age 0.05 gives about
                // half, age 0.7 gives half and age 1.4 gives 0.
                col.a = c.a * Mathf.Clamp01(1f - age / life) * Mathf.Clamp01(age / 0.1f);
                m.color = col;
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
                // Once life has passed, the whole object and the material are destroyed.
                if (age > life)
                {
                    Destroy(gameObject);
                    Destroy(m);
                }
            }
        }
    }
}
