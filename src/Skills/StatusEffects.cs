using System;
using System.Collections.Generic;
using TAKSuccessor.RTS;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace TAKSuccessor.Skills
{
    /// <summary>Timed control/damage effects the Skill System needs on units, kept
    /// per unit: <b>Burn</b> (damage over time), <b>Slow</b> (movement and
    /// attack speed), <b>Freeze</b> (solid ice: immobile, mute),
    /// <b>Stone</b> (petrified: immobile, mute, reduced damage taken), and <b>Push</b>
    /// (a decaying momentum that still has to clear the NavMesh, so it can't shove
    /// anybody into a wall).
    ///
    /// Disabling works by flipping flags the unit's own Update consults
    /// (Unit.Disabled / attackSpeedMul / damageTakenMul) and by pausing its
    /// Animator and construction — the unit script keeps running,
    /// so the moment an effect ends its AI carries straight on.</summary>
    [DisallowMultipleComponent]
    public class StatusEffects : MonoBehaviour
    {
        Unit unit;
        NavMeshAgent agent;
        Animator animator;
        Constructor constructor;
        EarthShatter earthShatter;
        float baseSpeed = -1f;

        // Burn
        float burnUntil, burnPerSec, burnCarry, burnTick;
        Unit burnSource;

        // Slow (multiplicative on speed and attack speed)
        float slowUntil, slowPct;

        // Quicken (buff — speed and attack speed up)
        float buffUntil, buffPct;

        // Freeze (hard lock)
        float freezeUntil;

        // Petrify
        float petrifyUntil, petrifyTaken = 1f;

        // Push momentum (world-space m/s, decays to nothing)
        Vector3 knock;

        // Transient appearance override (zone paints, spell auras)
        SkillLook look;
        float lookUntil;
        Color lookTint;
        readonly List<(Renderer r, MaterialPropertyBlock orig)> tinted = new List<(Renderer, MaterialPropertyBlock)>();
        SkillLook shownLook = SkillLook.None;
        static MaterialPropertyBlock scratch;

        // Cloak — feeds Unit.Cloaked from a timed, BREAKABLE state. While cloaked
        // and unrevealed a unit stops being a valid target.
        float cloakUntil;
        float revealUntil;
        float cloakBlockedUntil;
        public const float CloakLockout = 3f;

        static Material cloakMat;
        readonly List<(Renderer r, Material[] orig, ShadowCastingMode shadow)> cloakSaved = new List<(Renderer, Material[], ShadowCastingMode)>();
        int shownCloak;

        public static StatusEffects On(Unit u)
        {
            if (u == null) return null;
            var e = u.GetComponent<StatusEffects>();
            // Returns the unit's existing component or adds one, so callers never end up with two;
            // null for a null unit.
            return e ? e : u.gameObject.AddComponent<StatusEffects>();
        }

        public bool Frozen => Time.time < freezeUntil;
        public bool Petrified => Time.time < petrifyUntil;
        public bool Burning => Time.time < burnUntil;
        public bool Slowed => Time.time < slowUntil;
        public bool Buffed => Time.time < buffUntil;
        public bool Disabled => Frozen || Petrified;

        /// <summary>True while a cloak or spell look is painted on the renderers.</summary>
        public bool LookChanged => shownCloak != 0 || shownLook != SkillLook.None;

        public bool CloakUp => Time.time < cloakUntil;
        /// <summary>
        /// A reveal does not end the cloak; it only makes the unit targetable until revealUntil,
        /// and the cloak keeps counting down underneath.
        /// </summary>
        public bool Cloaked => CloakUp && Time.time >= revealUntil;
        public bool Revealed => CloakUp && Time.time < revealUntil;

        public static event Action<Unit> CloakBroken;

        /// <summary>Step under cover for <paramref name="secs"/>. Cloak(0) does nothing,
        /// and it is refused during the post-break lockout.</summary>
        public void Cloak(float secs)
        {
            // Refuses during the lockout set by BreakCloak, so a unit cannot re-cloak in the same
            // moment its cover broke.
            if (secs <= 0f || Time.time < cloakBlockedUntil) return;
            bool wasUp = CloakUp;
            // Extends and never shortens an active cloak; the puff plays only when the cloak was
            // down.
            cloakUntil = Mathf.Max(cloakUntil, Time.time + secs);
            if (!wasUp) SkillVfx.Burst(VfxPreset.Wind, transform.position, 0.8f, new Color(0.75f, 0.85f, 1f), 0.5f);
        }

        /// <summary>This unit is spotted while cloaked — until <paramref name="secs"/>
        /// from now it is visible and targetable. Never shortens an existing reveal.</summary>
        public void Reveal(float secs)
        {
            if (secs > 0f) revealUntil = Mathf.Max(revealUntil, Time.time + secs);
        }

        /// <summary>The unit took a conspicuous action (attack, cast, order): cover
        /// gone, and no re-cloak for <see cref="CloakLockout"/>s.</summary>
        public void BreakCloak()
        {
            // Returns early so that Attacked and damage events on an uncloaked unit neither start
            // a lockout nor fire CloakBroken.
            if (!CloakUp) return;
            cloakUntil = 0f;
            cloakBlockedUntil = Time.time + CloakLockout;
            SkillVfx.Burst(VfxPreset.Wind, transform.position, 0.8f, new Color(0.75f, 0.85f, 1f), 0.5f);
            CloakBroken?.Invoke(unit);
        }

        public static void BreakCloakOf(Unit u)
        {
            var e = u != null ? u.GetComponent<StatusEffects>() : null;
            if (e) e.BreakCloak();
        }

        void Awake()
        {
            unit = GetComponent<Unit>();
            agent = GetComponent<NavMeshAgent>();
            animator = GetComponentInChildren<Animator>();
            constructor = GetComponent<Constructor>();
            earthShatter = GetComponent<EarthShatter>();
            // Reads the agent's speed once here; slows are always computed from this value, so
            // stacked frames never compound.
            if (agent) baseSpeed = agent.speed;
            // Subscribes to static events, so OnDestroy must unsubscribe or the destroyed
            // component stays referenced by them.
            unit.Attacked += BreakCloak;
            Unit.AnyDamaged += OnAnyDamaged;
            EarthShatter.Erupted += OnErupted;
        }

        void OnDestroy()
        {
            Unit.AnyDamaged -= OnAnyDamaged;
            EarthShatter.Erupted -= OnErupted;
            if (unit != null) unit.Attacked -= BreakCloak;
            RestoreCloakLook();
        }

        /// <summary>Any damage breaks the cloak (only meaningful for units that
        /// have one — everything else ignores it).</summary>
        void OnAnyDamaged(Unit victim, Unit attacker)
        {
            if (victim == unit) BreakCloak();
        }

        void OnErupted(EarthShatter es, Vector3 at, int units, int buildings)
        {
            if (es != null && es.Caster == unit) BreakCloak();
        }

        /// <summary>Damage over time (dps), replacing a weaker existing burn and
        /// refreshing the timer. Credits <paramref name="source"/> as attacker.</summary>
        public void Burn(float perSec, float secs, Unit source)
        {
            if (perSec <= 0f || secs <= 0f) return;
            float now = Time.time;
            // During an active burn the stronger dps is kept; after it has expired the new value
            // replaces it outright, even when lower.
            burnPerSec = now < burnUntil ? Mathf.Max(burnPerSec, perSec) : perSec;
            burnUntil = Mathf.Max(burnUntil, now + secs);
            burnSource = source;
        }

        /// <summary>Movement/attack slow (percent), strongest wins.</summary>
        public void Slow(float pct, float secs)
        {
            // Capped at 95 % so a unit never stops moving entirely; 40 becomes 0.4, giving 60 %
            // speed.
            pct = Mathf.Clamp(pct / 100f, 0f, 0.95f);
            float now = Time.time;
            slowPct = now < slowUntil ? Mathf.Max(slowPct, pct) : pct;
            slowUntil = Mathf.Max(slowUntil, now + secs);
        }

        /// <summary>Movement and attack buff (percent added, up to 5x), strongest wins.</summary>
        public void Buff(float pct, float secs)
        {
            pct = Mathf.Clamp(pct / 100f, 0f, 5f);
            float now = Time.time;
            buffPct = now < buffUntil ? Mathf.Max(buffPct, pct) : pct;
            buffUntil = Mathf.Max(buffUntil, now + secs);
        }

        public void Freeze(float secs)
        {
            if (secs > 0f) freezeUntil = Mathf.Max(freezeUntil, Time.time + secs);
        }

        public void Petrify(float secs, float damageTakenPct)
        {
            if (secs <= 0f) return;
            // Each call replaces the multiplier, even while stone is active; 25 makes the unit
            // take a quarter of normal damage.
            petrifyTaken = Mathf.Clamp01(damageTakenPct / 100f);
            petrifyUntil = Mathf.Max(petrifyUntil, Time.time + secs);
        }

        /// <summary>Shove the unit along <paramref name="dir"/> (signed <paramref name="metres"/>
        /// travelled, negative = pull) under its own damped momentum.</summary>
        public void Push(Vector3 dir, float metres)
        {
            if (unit.stationary || Petrified) return;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            // Solve v0 from travelled distance under constant deceleration
            // (v0²/2a) and send it along the (signed) direction.
            const float decel = 30f;
            // v0 = sqrt(2·a·d); with a = 30, a 3 m shove starts at sqrt(180), about 13.4 m/s.
            // Update must damp at the same 30 for the distance to come out right.
            float v0 = Mathf.Sqrt(2f * decel * Mathf.Abs(metres));
            // Added to any momentum still present, so pushes that arrive together sum as vectors.
            knock += dir.normalized * v0 * Mathf.Sign(metres);
        }

        /// <summary>Temporarily paint this unit with an appearance (Scorched Earth,
        /// Frost Sigil, ...). Longest remaining wins; decays on its own.</summary>
        public void ShowLook(SkillLook l, float secs, Color tint)
        {
            if (l == SkillLook.None || secs <= 0f) return;
            // The look and tint are always replaced by the latest call, while the timer only
            // grows, so a short late call can restyle a longer effect.
            look = l; lookTint = tint;
            lookUntil = Mathf.Max(lookUntil, Time.time + secs);
        }

        /// <summary>Petrification's damage-taken multiplier, read by Unit.RunDamage.</summary>
        public float DamageTakenMul => Petrified ? petrifyTaken : 1f;

        void Update()
        {
            // For a dead or missing unit every painted look is removed and the cloak flag cleared,
            // so corpses never stay tinted or untargetable.
            if (unit == null || !unit.IsAlive) { ClearLook(); if (shownCloak != 0) RestoreCloakLook(); if (unit != null) unit.Cloaked = false; return; }
            float now = Time.time;

            bool disabled = Disabled;
            unit.Disabled = disabled;
            float slow = Slowed ? slowPct : 0f;
            float buff = Buffed ? buffPct : 0f;
            // Floored at 0.05 so that attack speed stays above zero; a 50 % slow with a 100 % buff
            // gives 0.5 × 2 = 1.
            unit.attackSpeedMul = Mathf.Max(0.05f, (1f - slow) * (1f + buff));
            unit.damageTakenMul = DamageTakenMul;

            // Movement speed.
            if (agent && baseSpeed > 0f)
            {
                // Writes once more on the frame a slow or buff ends, putting baseSpeed back, and otherwise
                // leaves agent.speed to other code.
                if (slow > 0f || buff > 0f || wasSlowed) agent.speed = baseSpeed * (1f - slow) * (1f + buff);
            }
            wasSlowed = slow > 0f || buff > 0f;

            // Freeze the animation/construction machinery for the duration.
            if (disabled != wasDisabled)
            {
                if (animator) animator.speed = disabled ? 0f : 1f;
                if (constructor) constructor.enabled = !disabled;
                if (earthShatter) earthShatter.enabled = !disabled;
                wasDisabled = disabled;
            }

            // Burn ticks (half-second granularity).
            if (now < burnUntil)
            {
                burnTick += Time.deltaTime;
                // Half-second ticks catch up when a frame takes longer than 0.5 s; the loop stops
                // as soon as the unit dies.
                while (burnTick >= 0.5f && unit.IsAlive)
                {
                    burnTick -= 0.5f;
                    // Fractions carry over between ticks: 3 dps gives 1.5 a tick, so damage
                    // alternates between 1 and 2.
                    burnCarry += burnPerSec * 0.5f;
                    int whole = Mathf.FloorToInt(burnCarry);
                    burnCarry -= whole;
                    // A dead source is not credited, so the burn lands with no attacker.
                    if (whole > 0) unit.TakeDamage(whole, burnSource != null && burnSource.IsAlive ? burnSource : null);
                }
                // TakeDamage can kill the unit, and everything after this point assumes it is
                // still alive.
                if (unit == null || !unit.IsAlive) return; // burned down
            }
            else burnTick = 0f;

            // Decaying momentum through the NavMesh.
            if (knock.sqrMagnitude > 0.0004f)
            {
                // agent.Move keeps to the NavMesh, so a shove slides along walls rather than
                // passing through them.
                if (agent && agent.enabled && agent.isOnNavMesh) agent.Move(knock * Time.deltaTime);
                knock = Vector3.MoveTowards(knock, Vector3.zero, 30f * Time.deltaTime); // damps to a stop
            }
            else knock = Vector3.zero;

            // Cloak state (read by valid-target filters). Allies see a
            // transparent ghost; others see a faint shimmer until it is revealed.
            unit.Cloaked = Cloaked;
            int wanted = CloakLookFor();
            if (wanted != shownCloak) SetCloakLook(wanted);
            // While a cloak look is shown the spell-look code is skipped, since only one system
            // writes to the renderers at a time.
            if (wanted != 0) { AnimateCloak(wanted, now); return; }

            // Appearance: the longest-running non-None look wins.
            SkillLook want = now < lookUntil ? look : SkillLook.None;
            // A burning look is rebuilt every frame while the unit is shown, so its flicker
            // animates; other looks are applied only when they change.
            if (want != shownLook || (want == SkillLook.Burning && unit.IsShown)) ApplyLook(want, now);
        }

        bool wasDisabled, wasSlowed;

        void OnDisable()
        {
            // Puts every flag back to neutral, so a disabled component leaves no unit stuck
            // frozen, slowed or cloaked.
            if (unit != null) { unit.Disabled = false; unit.attackSpeedMul = 1f; unit.damageTakenMul = 1f; unit.Cloaked = false; }
            if (animator) animator.speed = 1f;
            ClearLook();
            RestoreCloakLook();
        }

        // ---- cloak presentation -----------------------------------------

        /// <summary>Cloak look this unit must show: 1 = allies see a transparent
        /// ghost, 2 = others see a faint shimmer while it is unrevealed, 0 = none
        /// (not cloaked, or revealed and rendered normally).</summary>
        int CloakLookFor()
        {
            if (!CloakUp || unit == null || !unit.IsAlive) return 0;
            var fog = FogOfWar.Instance;
            int local = fog != null ? fog.localFaction : 0;
            // Allies of the local faction see the ghost whether or not the unit has been revealed.
            if (Players.AreAllies(unit.faction, local)) return 1;
            if (!Revealed) return 2;
            return 0;
        }

        /// <summary>Swaps the unit's renderers to the shared transparent ghost
        /// material, saving the originals and their shadow modes.</summary>
        void SetCloakLook(int mode)
        {
            if (mode == 0) { RestoreCloakLook(); return; }
            ClearLook(); // one visual system at a time
            // Originals are saved only once; switching between ghost and shimmer reuses the same
            // swap, so saved materials are never overwritten with cloakMat.
            if (cloakSaved.Count == 0)
            {
                if (cloakMat == null)
                {
                    cloakMat = new Material(
                        Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Sprites/Default"))
                    { name = "Cloak" };
                    // The material is built for several shaders, so each property is set only
                    // where the shader found actually has it.
                    if (cloakMat.HasProperty("_Surface")) { cloakMat.SetFloat("_Surface", 1f); cloakMat.SetOverrideTag("RenderType", "Transparent"); }
                    if (cloakMat.HasProperty("_Blend")) cloakMat.SetFloat("_Blend", 0f);
                    if (cloakMat.HasProperty("_SrcBlend")) cloakMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                    if (cloakMat.HasProperty("_DstBlend")) cloakMat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                    if (cloakMat.HasProperty("_ZWrite")) cloakMat.SetInt("_ZWrite", 0);
                    cloakMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    cloakMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                }
                foreach (var r in GetComponentsInChildren<Renderer>())
                {
                    if (r == null) continue;
                    if (r is ParticleSystemRenderer || r is LineRenderer) continue;
                    // The selection ring keeps its own material so a cloaked unit can still be
                    // selected visibly.
                    if (unit.selectionRing && r.gameObject == unit.selectionRing) continue;
                    cloakSaved.Add((r, r.sharedMaterials, r.shadowCastingMode));
                    var mats = new Material[r.sharedMaterials.Length];
                    for (int m = 0; m < mats.Length; m++) mats[m] = cloakMat;
                    r.sharedMaterials = mats;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
            }
            shownCloak = mode;
        }

        /// <summary>Slow shimmer driven through the SAME per-renderer blocks the rest
        /// of the look code uses (one writer per renderer). Others get a far
        /// fainter ghost than allies do.</summary>
        void AnimateCloak(int mode, float now)
        {
            scratch ??= new MaterialPropertyBlock();
            float pulse = 0.5f + 0.5f * Mathf.Sin(now * 5f + GetInstanceID() * 0.37f);
            // Allies: plainly-seen ghost. Others: the SAME ghost mat,
            // just far more translucent.
            Color tint = mode == 1
                ? new Color(0.72f, 0.86f, 1f, 0.28f + 0.10f * pulse)
                : new Color(0.80f, 0.90f, 1f, 0.03f + 0.07f * pulse);
            scratch.Clear();
            scratch.SetColor("_BaseColor", tint);
            scratch.SetColor("_Color", tint);
            foreach (var s in cloakSaved)
            {
                var r = s.r;
                if (r != null) r.SetPropertyBlock(scratch);
            }
        }

        void RestoreCloakLook()
        {
            foreach (var s in cloakSaved)
            {
                var r = s.r;
                if (r == null) continue;
                r.sharedMaterials = s.orig;
                r.SetPropertyBlock(null);
                r.shadowCastingMode = s.shadow;
            }
            cloakSaved.Clear();
            shownCloak = 0;
        }

        void ApplyLook(SkillLook l, float now)
        {
            if (l == SkillLook.None) { ClearLook(); return; }
            // Snapshot taken only on the first application, so a later look never records an
            // already tinted block as the original.
            if (tinted.Count == 0) // first application: snapshot the originals once
            {
                foreach (var r in GetComponentsInChildren<Renderer>())
                {
                    if (r == null) continue;
                    if (r is ParticleSystemRenderer || r is LineRenderer) continue; // effects own their look
                    if (unit.selectionRing && r.gameObject == unit.selectionRing) continue;
                    var orig = new MaterialPropertyBlock();
                    r.GetPropertyBlock(orig);
                    tinted.Add((r, orig));
                }
            }
            scratch ??= new MaterialPropertyBlock();

            Color a, e = Color.black;
            switch (l)
            {
                case SkillLook.Frozen:
                    a = new Color(0.62f, 0.86f, 1f);
                    e = new Color(0.08f, 0.22f, 0.35f);
                    break;
                case SkillLook.Stone:
                    a = new Color(0.55f, 0.53f, 0.50f);
                    break;
                default: // Burning: a live flicker
                    float flicker = 0.6f + 0.4f * Mathf.PerlinNoise(now * 6f, GetInstanceID() * 0.01f);
                    a = Color.Lerp(Color.white, new Color(1f, 0.55f, 0.30f), 0.5f);
                    e = new Color(0.9f, 0.32f, 0.05f) * flicker;
                    break;
            }
            foreach (var (r, _) in tinted)
            {
                if (r == null) continue;
                // Reads the existing block first so that properties set by other code survive, and
                // only the colours are overwritten.
                r.GetPropertyBlock(scratch);
                scratch.SetColor("_BaseColor", a);
                scratch.SetColor("_Color", a);
                scratch.SetColor("_EmissionColor", e);
                r.SetPropertyBlock(scratch);
            }
            shownLook = l;
        }

        void ClearLook()
        {
            foreach (var (r, orig) in tinted)
                if (r != null) r.SetPropertyBlock(orig);
            tinted.Clear();
            shownLook = SkillLook.None;
        }

        /// <summary>Human-readable tags for the inspector status line.</summary>
        public string Describe()
        {
            var parts = new List<string>();
            float now = Time.time;
            if (CloakUp) parts.Add(Revealed ? "Cloaked (revealed)" : $"Cloaked {cloakUntil - now:0}s");
            if (Frozen) parts.Add($"Frozen {freezeUntil - now:0}s");
            if (Petrified) parts.Add($"Stone {petrifyUntil - now:0}s");
            if (Burning) parts.Add($"Burning {burnUntil - now:0}s");
            if (Slowed) parts.Add($"Slowed {slowPct * 100f:0}%");
            if (Buffed) parts.Add($"Quickened +{buffPct * 100f:0}%");
            return string.Join(", ", parts);
        }
    }
}
