using System.Collections.Generic;
using System.Linq;
using TAKSuccessor.Maps;
using TAKSuccessor.RTS;
using TAKSuccessor.Skills;
using TAKSuccessor.Buildings;
using UnityEngine;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// A boulder or cannonball lobbed at a foe. A boulder flies in an arc, a cannonball
    /// on real ballistics; on landing everything hostile within the splash radius takes
    /// damage, full at the centre and less toward the edge.
    /// </summary>
    public class Boulder : MonoBehaviour
    {
        const float Speed = 15f;          // horizontal m/s — slow, you can see it coming
        const float Gravity = 9.81f;      // real gravity for the cannonball's ballistic flight
        public static int Landed, VictimsHit;
        static Material stoneMat, ironMat;
        Unit owner;
        int faction;
        int damage;
        float radius;
        bool fromHands;                  // thrown from a held hand — no launch effects
        Vector3 start, landing;
        float flightTime, t;
        float apex;                       // how high the arc peaks above the straight line
        Renderer rend;
        Vector3 spinAxis;
        // Cannonballs fly on real ballistics (launch + gravity), not the pinned-time lerp,
        // so the shot lands exactly on its aim point at the aimed height — which is
        // what lets it hit a flier.
        bool ballistic;
        Vector3 flatDir;          // unit horizontal direction start→landing
        float vFlat, vUp;         // horizontal speed + launch vertical speed
        TrailRenderer trail;
        static Material trailMat;
        Material ownMat;          // this shot's own tinted material copy, if any

        // The weapon that fired this shot, if any; its look and on-hit effects apply on landing.
        public WeaponDef Weapon { get; private set; }

        /// <summary>Fired for every missile (boulder or cannonball) the moment it is loosed.</summary>
        public static event System.Action<Boulder, Unit> Launched;

        static Material TrailMaterial()
        {
            if (trailMat != null) return trailMat;
            trailMat = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")
                ?? Shader.Find("Sprites/Default"));
            if (trailMat.HasProperty("_Surface")) { trailMat.SetFloat("_Surface", 1); trailMat.SetOverrideTag("RenderType", "Transparent"); }
            trailMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            trailMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            trailMat.SetInt("_ZWrite", 0);
            trailMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            trailMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return trailMat;
        }

        public static void Launch(Unit owner, IDamageable target, int damage, WeaponDef weapon = null)
        {
            // An explicit weapon decides cannonball versus boulder by its type; without one, the
            // owner's cannon flag decides.
            var launch = (weapon != null ? weapon.type == WeaponType.Cannonball : owner.cannon)
                ? LaunchCannonball(owner, target, damage, weapon) : LaunchBoulder(owner, target, damage, weapon);
            // Let listeners react to every boulder/cannonball the moment it's loosed.
            if (launch != null) Launched?.Invoke(launch, owner);
            // The weapon's look changes the shot; if it has its own projectile body
            // the boulder mesh is hidden and that body flies instead.
            if (weapon != null && launch != null)
            {
                launch.Weapon = weapon;
                // The weapon is still set so that its damage rules and on-hit effects apply, but a
                // hand-thrown stone keeps its own look.
                if (launch.fromHands) return; // hand-thrown: keeps the held stone's look
                if (SkillLooks.Has(weapon.looks?.projectile))
                {
                    // Keep the boulder only for flight timing and the impact;
                    // the weapon's own projectile body is what is seen.
                    launch.rend.enabled = false;
                    // rend is cleared so UpdateVisibility stops toggling the hidden mesh back on
                    // under fog.
                    launch.rend = null;
                    if (launch.trail)
                    {
                        Destroy(launch.trail);
                        launch.trail = null;
                    }
                    // reset the scale so the body keeps its own size
                    launch.transform.localScale = Vector3.one;
                    SkillLooks.On(weapon.looks.projectile, weapon.tint, launch.transform);
                }
                else if (weapon.vfx != VfxPreset.None)
                {
                    // a recolour + trail over the boulder's own mesh, on a copy of its
                    // material so the shared stone material stays untouched
                    var src = launch.rend.sharedMaterial;
                    // This copy belongs to this shot alone, so the recolour never reaches other
                    // boulders through the shared stone material.
                    var m = new Material(src);
                    var tinted = Color.Lerp(src.color, weapon.tint, 0.55f);
                    m.color = tinted;
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tinted);
                    if (m.HasProperty("_EmissionColor") && (weapon.vfx == VfxPreset.Fire
                        || weapon.vfx == VfxPreset.Explosion || weapon.vfx == VfxPreset.Lightning
                        || weapon.vfx == VfxPreset.Holy))
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", weapon.tint * 0.8f);
                    }
                    launch.rend.material = m;
                    launch.ownMat = m;
                    SkillVfx.Trail(weapon.vfx, launch.transform, weapon.tint,
                        Mathf.Max(0.5f, weapon.size));
                }
            }
        }

        static Boulder LaunchBoulder(Unit owner, IDamageable target, int damage, WeaponDef weapon)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(go.GetComponent<Collider>());
            go.name = "Boulder";
            go.transform.localScale = Vector3.one * 0.42f;
            if (stoneMat == null)
            {
                stoneMat = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
                stoneMat.color = new Color(0.45f, 0.44f, 0.41f);
                if (stoneMat.HasProperty("_BaseColor")) stoneMat.SetColor("_BaseColor", stoneMat.color);
            }
            var rend = go.GetComponent<Renderer>();
            rend.sharedMaterial = stoneMat;

            var b = go.AddComponent<Boulder>();
            b.rend = rend;
            b.owner = owner;
            b.faction = owner.faction;
            b.damage = damage;
            b.radius = owner.splashRadius;
            // the weapon may fly at its own speed
            float shotSpeed = weapon != null ? weapon.Speed : Speed;
            // From the shooter's muzzle when it has one (rotating towers), else from the chest-high launch point.
            TurretAim aim = owner.GetComponent<TurretAim>();
            b.start = aim && aim.Muzzle != null ? aim.Muzzle.position
                : owner.transform.position + Vector3.up * Mathf.Max(2.6f, owner.launchHeight) + owner.transform.forward * 0.3f;
            // A weapon tip overrides the muzzle here, unlike the cannonball, where the tip is used
            // only when there is no muzzle.
            if (weapon != null && weapon.fromTip) b.start = WeaponTip.PartPoint(owner, weapon.tip);
            var held = owner.GetComponent<HeldBoulder>();
            // A held stone is consumed here; once it is taken the throw starts from the hand, uses
            // the stone's size, and fromHands skips the weapon's look in Launch.
            if (held != null && held.TakeBoulder(out var thrownFrom))
            {
                b.start = thrownFrom;
                go.transform.localScale = Vector3.one * held.size;
                b.fromHands = true;
                if (held.onFire)
                {
                    rend.sharedMaterial = held.StoneMaterial();
                    held.SetAlight(go.transform);
                }
            }

            // Scatter is a random offset inside a disc of radius splashScatter; a splashScatter of
            // 0 aims exactly at the target.
            Vector2 jitter = Random.insideUnitCircle * owner.splashScatter;
            Vector3 aimAt = target.transform.position;
            // The scattered point is snapped to the ground, so a boulder always lands on the
            // terrain and never at the target's height.
            b.landing = MapGround.Snap(aimAt + new Vector3(jitter.x, 0f, jitter.y));

            Vector3 flat = b.landing - b.start;
            flat.y = 0;
            // Flight time is flat range over speed, floored at 0.6 s; 30 m at 15 m/s gives 2 s,
            // and a point-blank shot still takes 0.6 s.
            b.flightTime = Mathf.Max(0.6f, flat.magnitude / shotSpeed);
            // 30 m of range gives an apex of 2.5 + 9 = 11.5 m.
            b.apex = 2.5f + flat.magnitude * 0.3f;               // higher arc for farther shots
            if (weapon != null && ((weapon.rings != null && weapon.rings.IsSet) || weapon.rainTime > 0f))
            { b.flightTime = 0.05f; b.apex = 0f; }                // a spell doesn't arc through the sky
            b.spinAxis = Random.onUnitSphere;

            go.transform.position = b.start;
            b.UpdateVisibility();
            return b;
        }

        static Boulder LaunchCannonball(Unit owner, IDamageable target, int damage, WeaponDef weapon = null)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(go.GetComponent<Collider>());
            go.name = "Cannonball";
            go.transform.localScale = Vector3.one * 0.3f;
            if (ironMat == null)
            {
                ironMat = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
                ironMat.color = new Color(0.12f, 0.12f, 0.13f);
                if (ironMat.HasProperty("_BaseColor")) ironMat.SetColor("_BaseColor", ironMat.color);
                if (ironMat.HasProperty("_Smoothness")) ironMat.SetFloat("_Smoothness", 0.55f);
                if (ironMat.HasProperty("_Metallic")) ironMat.SetFloat("_Metallic", 0.6f);
            }
            var rend = go.GetComponent<Renderer>();
            rend.sharedMaterial = ironMat;

            var b = go.AddComponent<Boulder>();
            b.rend = rend;
            b.owner = owner;
            b.faction = owner.faction;
            b.damage = damage;
            b.radius = owner.splashRadius;
            TurretAim cannonAim = owner.GetComponent<TurretAim>();
            b.start = cannonAim && cannonAim.Muzzle != null ? cannonAim.Muzzle.position
                : owner.transform.position + Vector3.up * owner.launchHeight + owner.transform.forward * 0.5f;
            if (weapon != null && weapon.fromTip && (!cannonAim || !cannonAim.Muzzle))
                b.start = WeaponTip.PartPoint(owner, weapon.tip);  // only when there is no muzzle

            // Where it's aimed. A flier is aimed at its AimPoint at its own height, with a smaller
            // scatter; a ground target gets the full scatter, snapped to the ground.
            bool flying = target is Unit tu && tu.flying;
            Vector3 aimAt = flying ? target.AimPoint : target.transform.position;
            // A flier gets a sphere of scatter at 40 % of splashScatter; a ground target gets a
            // flat disc at the full value, applied on x/z after the snap.
            Vector3 jitter = (flying ? Random.insideUnitSphere : (Vector3)Random.insideUnitCircle) * owner.splashScatter * (flying ? 0.4f : 1f);
            b.landing = flying ? aimAt + jitter : MapGround.Snap(aimAt + new Vector3(jitter.x, 0f, jitter.y));

            // Ballistic flight (see Update): launched at speed V — the turret's shot speed, raised if needed
            // to reach — at the angle that hits the landing point from the flat range and height difference.
            Vector3 lv = b.landing - b.start;
            float hFlat = new Vector2(lv.x, lv.z).magnitude;
            // V is the turret's shot speed, or 60 without a TurretAim, raised to the reach speed
            // so that a far or high target always has a solution.
            float V = Mathf.Max(cannonAim ? cannonAim.ShotSpeed : 60f, TurretAim.ReachSpeed(hFlat, lv.y));
            float theta = TurretAim.BallisticAngle(hFlat, lv.y, V) * Mathf.Deg2Rad;
            b.ballistic = true;
            // Below 1 cm of flat range the direction is undefined, so the owner's facing is used
            // instead of dividing by nearly zero.
            b.flatDir = hFlat > 0.01f ? new Vector3(lv.x, 0f, lv.z) / hFlat : owner.transform.forward;
            b.vFlat = V * Mathf.Cos(theta);
            b.vUp = V * Mathf.Sin(theta);
            // vFlat is floored at 0.5 so a near-vertical launch cannot make flight time blow up;
            // flight time is floored at 0.1 s.
            b.flightTime = Mathf.Max(0.1f, hFlat / Mathf.Max(0.5f, b.vFlat));
            b.spinAxis = Random.onUnitSphere;
            go.transform.position = b.start;

            var trail = go.AddComponent<TrailRenderer>();
            trail.time = 0.12f;
            trail.minVertexDistance = 0.2f;
            trail.startWidth = 0.28f;
            trail.endWidth = 0f;
            trail.sharedMaterial = TrailMaterial();
            trail.startColor = new Color(0.35f, 0.33f, 0.3f, 0.7f);
            trail.endColor = new Color(0.6f, 0.6f, 0.58f, 0f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            b.trail = trail;
            b.UpdateVisibility();
            // Launch smoke only shows if the muzzle is in the local player's view, because Puff
            // checks the fog.
            Puff(b.start, true, 0.8f);      // barrel smoke at the muzzle
            return b;
        }

        void Update()
        {
            // t is flight progress as a fraction of flightTime, so a shot always lands after
            // flightTime seconds whatever the frame rate; t passing 1 in one frame is clamped to 1
            // below.
            t += Time.deltaTime / flightTime;
            float s = Mathf.Clamp01(t);

            Vector3 pos;
            if (ballistic)
            {
                // Real ballistic flight: launch at vFlat/vUp, then gravity.  Lands exactly at s = 1.
                float e = s * flightTime;
                // Position at elapsed time e is start + flatDir·vFlat·e + up·(vUp·e − ½·g·e²);
                // flightTime = hFlat / vFlat makes the flat distance exact at s = 1.
                pos = start + flatDir * (vFlat * e) + Vector3.up * (vUp * e - 0.5f * Gravity * e * e);
                // Snapping to landing at s = 1 removes the float drift and the case where vFlat
                // was floored at 0.5, so impact is always on the aim point.
                if (s >= 1f) pos = landing;
            }
            else
            {
                pos = Vector3.Lerp(start, landing, s);
                // The bump 4·apex·s·(1−s) is zero at both ends and peaks at apex when s = 0.5;
                // with apex 5.5 the arc sits 5.5 m above the straight line at mid-flight.
                pos.y = Mathf.Lerp(start.y, landing.y, s) + 4f * apex * s * (1f - s);
            }
            transform.position = pos;
            transform.Rotate(spinAxis, 360f * Time.deltaTime, Space.World);
            UpdateVisibility();

            if (s >= 1f) Impact();
        }

        void Impact()
        {
            Vector3 at = landing;
            // Storm weapons hand damage to Downpour and return early, so no splash, dust or
            // particle detaching happens for them.
            if (Weapon != null && Weapon.rainTime > 0f)
            {
                // a storm weapon opens a downpour over the strike point
                // instead of doing its own one-hit burst
                Downpour.Begin(owner, faction, Weapon, at,
                    Weapon.splash > 0f ? Weapon.splash : radius, damage);
                if (Weapon.rings != null && Weapon.rings.IsSet)
                    SkillLooks.Rings(Weapon.rings, at,
                        Weapon.splash > 0f ? Weapon.splash : radius);
                Landed++;
                Destroy(gameObject);
                return;
            }
            // ToArray takes a snapshot, since damage may kill units and change Unit.All while the
            // loop runs.
            foreach (var u in Unit.All.ToArray())
            {
                if (u == null || !u.IsAlive || !RTS.Players.AreEnemies(u.faction, faction)) continue;
                // Height is ignored, so a flier under the strike point is measured on the flat
                // like a ground unit.
                Vector3 d = u.transform.position - at; d.y = 0;
                // measure to the victim's edge, not its pivot — a huge unit
                // takes the blast from its silhouette, not just if its centre is inside the ring.
                float dist = Mathf.Max(0f, d.magnitude - u.bodyRadius);
                if (dist > radius) continue;
                Hit(u, dist);
            }
            foreach (var b in Building.AllBuildings.ToArray())
            {
                if (b == null || !b.IsAlive || !RTS.Players.AreEnemies(b.faction, faction)) continue;
                Vector3 d = b.transform.position - at; d.y = 0;
                float dist = Mathf.Max(0f, d.magnitude - b.footprintRadius);   // the building's walls, not its pivot
                if (dist > radius) continue;
                Hit(b, dist);
            }
            Landed++;

            // at − start gives the impact look the direction the shot travelled.
            bool looked = Weapon != null && SkillLooks.At(Weapon.looks?.impact,
                Weapon.tint, at, at - start);
            if (Weapon != null && Weapon.rings != null && Weapon.rings.IsSet)
            {
                SkillLooks.Rings(Weapon.rings, at,
                    Weapon.splash > 0f ? Weapon.splash : radius);
                looked = true;
            }
            // nothing else was drawn — a plain dust kick at the strike
            if (!looked)
                Puff(at, false, Mathf.Max(0.5f, radius * 0.4f));

            if (Weapon != null)
            {
                if (!looked && Weapon.vfx != VfxPreset.None)
                    SkillVfx.Burst(Weapon.vfx, at, Mathf.Max(0.6f, radius),
                        Weapon.tint, Weapon.size);
                SkillSounds.Play(Weapon.HitSkill, at, 0.5f);
            }
            // detach the particles first so they finish their own life
            foreach (var ps in GetComponentsInChildren<ParticleSystem>())
            {
                ps.transform.SetParent(null, true);
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Destroy(ps.gameObject, 1.5f);
            }
            Destroy(gameObject);
        }

        void Hit(IDamageable victim, float dist)
        {
            if (Weapon != null && !Weapon.CanHit(victim)) return;
            VictimsHit++;
            // full damage at the centre, half at the edge of the splash
            float factor = Mathf.Lerp(1f, 0.5f, radius > 0 ? dist / radius : 0);
            // Every hit deals at least 1 before the weapon's own adjustment.
            int dealt = Mathf.Max(1, Mathf.RoundToInt(damage * factor));
            if (Weapon != null) dealt = Weapon.DamageTo(victim, dealt);
            // credit the shooter while it's alive; if it was destroyed in flight,
            // the ball still carries the damage — it just kills with no attacker on record.
            Unit attacker = (owner != null && owner.IsAlive) ? owner : null;
            victim.TakeDamage(dealt, attacker);
            // Weapon on-hit effects run once per victim, with the landing point, even when there
            // is no attacker.
            if (Weapon != null) Skills.Weapons.OnHit(attacker, faction, Weapon, victim, landing, false);
        }

        // A burst of dust (boulder) or smoke (cannon), flashed at the muzzle/strike point,
        // so a shot is readable and not just a ball drifting across the flat.
        static Material dustMat;
        static void Puff(Vector3 at, bool smoke, float size)
        {
            var fog = TAKSuccessor.RTS.FogOfWar.Instance;
            // Nothing is spawned for a point the local player cannot see, so fogged shots leave no
            // smoke or dust.
            if (fog != null && fog.isActiveAndEnabled && !fog.IsVisible(fog.localFaction, at)) return;
            var go = new GameObject(smoke ? "CannonSmoke" : "BoulderDust");
            go.transform.position = at + Vector3.up * 0.2f;
            var ps = go.AddComponent<ParticleSystem>();
            // A new ParticleSystem plays as soon as it is added; stopping it first lets the
            // settings below take hold before Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.3f; main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.2f);
            main.startColor = smoke ? new Color(0.72f, 0.72f, 0.7f, 0.75f) : new Color(0.55f, 0.46f, 0.34f, 0.8f);
            main.gravityModifier = smoke ? -0.05f : 0.6f;      // smoke drifts up; dust drops back
            main.maxParticles = 40;
            // With stopAction Destroy, the puff GameObject removes itself once its one burst is
            // done.
            main.stopAction = ParticleSystemStopAction.Destroy;
            var em = ps.emission;
            em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)24) });
            var sh = ps.shape;
            sh.shapeType = smoke ? ParticleSystemShapeType.Sphere : ParticleSystemShapeType.Hemisphere;
            sh.radius = size;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(smoke
                ? new[] { new GradientColorKey(new Color(1f, 0.85f, 0.55f), 0f),
                          new GradientColorKey(new Color(0.75f, 0.75f, 0.72f), 0.12f),
                          new GradientColorKey(new Color(0.55f, 0.55f, 0.55f), 1f) }
                : new[] { new GradientColorKey(new Color(0.6f, 0.5f, 0.38f), 0f),
                          new GradientColorKey(new Color(0.45f, 0.4f, 0.33f), 1f) },
                new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            // grows as it rises and fades, so it reads as cloud rather than a static puff
            var so = ps.sizeOverLifetime;
            so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.6f));
            var r = go.GetComponent<ParticleSystemRenderer>();
            if (dustMat == null)
            {
                // transparent particle material with a soft round sprite
                dustMat = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")
                    ?? Shader.Find("Particles/Standard Unlit"));
                if (dustMat.HasProperty("_Surface")) { dustMat.SetFloat("_Surface", 1); dustMat.SetOverrideTag("RenderType", "Transparent"); }
                dustMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                dustMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                dustMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                dustMat.SetInt("_ZWrite", 0);
                dustMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                // This is a 32×32 radial alpha sprite built once and shared by every puff: alpha
                // is 1 at the centre and 0 from the inscribed circle outward.
                const int tn = 32;
                var tex = new Texture2D(tn, tn, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < tn; y++)
                {
                    for (int x = 0; x < tn; x++)
                    {
                        float dx = (x - (tn - 1) * 0.5f) / ((tn - 1) * 0.5f);
                        float dy = (y - (tn - 1) * 0.5f) / ((tn - 1) * 0.5f);
                        float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        d *= d;                                    // softer falloff at the fringe
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, d));
                    }
                }
                tex.Apply();
                if (dustMat.HasProperty("_BaseMap")) dustMat.SetTexture("_BaseMap", tex);   // URP particles
                dustMat.mainTexture = tex;
            }
            r.sharedMaterial = dustMat;
            ps.Play();
        }

        void OnDestroy()
        {
            if (ownMat != null) Destroy(ownMat);
        }

        void UpdateVisibility()
        {
            // rend is null when a weapon body replaced the mesh; that body handles its own
            // visibility.
            if (rend == null) return;
            var fog = TAKSuccessor.RTS.FogOfWar.Instance;
            bool show = fog == null || !fog.isActiveAndEnabled || fog.IsVisible(fog.localFaction, transform.position);
            if (rend.enabled != show) rend.enabled = show;
            if (trail && trail.enabled != show) trail.enabled = show;
        }
    }

    /// <summary>
    /// The translucent silhouette a building becomes while you're choosing where it
    /// goes — its own meshes, washed out in a glowing see-through material, so the spot
    /// is readable at a glance.
    /// </summary>
    public class BuildGhost : MonoBehaviour
    {
        // The glow tint drawn over the silhouette.
        public Color glow = BuildMagic.Glow;

        [Tooltip("How bright the silhouette glows (1 = the plain texture).")]
        public float brightness = 1.6f;

        readonly List<Renderer> rends = new();
        readonly List<Material[]> originals = new();
        // Material → its silhouette twin, made once each and reused.
        static readonly System.Collections.Generic.Dictionary<Material, Material> ghostOf = new();
        static Shader shader;
        MaterialPropertyBlock block;

        public void Apply(Transform root)
        {
            // Restoring first means a second Apply never records ghost materials as the originals.
            Restore();
            if (root == null) return;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                // The selection ring is kept on its own material, so it stays visible over the
                // plan.
                if (r.name == "SelectionRing") continue;
                var mats = r.sharedMaterials;
                var added = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++) added[i] = GhostOf(mats[i]);
                // rends and originals are filled in step, so index i of each belongs to the same
                // renderer for Restore.
                rends.Add(r); originals.Add(mats);
                r.sharedMaterials = added;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;   // a plan casts no shadow
            }
            SetProgress(0f);
        }

        /// <summary>
        /// The last progress given; LateUpdate feeds it back in so the pulse animates without the
        /// caller calling again.
        /// </summary>
        float shownProgress;                  // re-applied every frame (see LateUpdate)

        public void SetProgress(float p)
        {
            shownProgress = p;
            if (block == null) block = new MaterialPropertyBlock();
            float a = Mathf.Clamp01(p);
            // set per renderer through a property block, so the shared ghost materials stay untouched
            var c = glow * (brightness * Mathf.Lerp(0.75f, 1.2f, BuildMagic.Pulse));
            // Alpha is the clamped build progress, so the silhouette is invisible at 0 and fully
            // shown at 1 or above.
            c.a = a;
            foreach (var r in rends)
            {
                if (r == null) continue;
                // Reading the block first keeps any other properties already set on this renderer.
                r.GetPropertyBlock(block);
                block.SetColor(BaseColor, c);
                block.SetColor(ColorId, c);
                r.SetPropertyBlock(block);
            }
        }

        void LateUpdate()
        {
            if (rends.Count > 0) SetProgress(shownProgress);   // keeps the glow pulsing
        }

        public void Restore()
        {
            for (int i = 0; i < rends.Count; i++)
                if (rends[i] != null)
                {
                    rends[i].sharedMaterials = originals[i];
                    // clear the glow block
                    rends[i].SetPropertyBlock(null);
                    // Shadows are switched back on, whatever the renderer had before Apply.
                    rends[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                }
            rends.Clear(); originals.Clear();
        }

        static Material GhostOf(Material src)
        {
            if (src == null) return null;
            // One ghost material per source material, shared across all ghosts; a destroyed cached
            // entry is rebuilt.
            if (ghostOf.TryGetValue(src, out var g) && g != null) return g;
            if (shader == null)
                shader = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default");
            g = new Material(shader) { name = src.name + " (building)" };
            // the albedo the real model was painted with
            Texture tex = null;
            if (src.HasProperty("_BaseMap")) tex = src.GetTexture("_BaseMap");
            if (tex == null && src.HasProperty("_MainTex")) tex = src.GetTexture("_MainTex");
            g.mainTexture = tex;
            if (g.HasProperty("_BaseMap")) g.SetTexture("_BaseMap", tex);
            // …in translucent mode
            if (g.HasProperty("_Surface")) { g.SetFloat("_Surface", 1); g.SetOverrideTag("RenderType", "Transparent"); }
            if (g.HasProperty("_Blend")) g.SetFloat("_Blend", 0);        // alpha
            if (g.HasProperty("_SrcBlend")) g.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (g.HasProperty("_DstBlend")) g.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth writes are kept on so the translucent meshes of one building do not show
            // through each other.
            if (g.HasProperty("_ZWrite")) g.SetInt("_ZWrite", 1);
            if (g.HasProperty("_Cull")) g.SetFloat("_Cull", 2);        // Back
            g.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            g.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;                                        // transparent, drawn like one
            ghostOf[src] = g;
            return g;
        }

        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");
    }
}
