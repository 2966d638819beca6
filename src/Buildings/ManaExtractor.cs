using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.Units;
using TAKSuccessor.Economy;

namespace TAKSuccessor.Buildings
{
    /// <summary>
    /// A mana extractor built on a sacred stone, belonging to a side. Once finished
    /// it adds mana per second to that side's pool.
    ///
    /// Its core <b>breathes</b>: a slow pulse of the emissive glow, the halo light
    /// and a touch of scale.
    ///
    /// Capacity/regen per extractor are nominal; the real numbers are the editor's
    /// <see cref="Economy.ManaPool.capacityPerExtractor"/> and <see cref="Economy.ManaPool.regenPerExtractor"/>.
    /// </summary>
    public class ManaExtractor : Building
    {
        public static readonly List<ManaExtractor> All = new List<ManaExtractor>();

        [System.NonSerialized] public SacredStone stone;    // set by Place(); freed on collapse

        public override string BaseName => "Mana Crystal";

        [Header("Mana")]
        [Tooltip("Mana per second this crystal adds to its side's income once finished. Below 0 = the ManaPool default (regenPerExtractor). Set by the Unit Editor (Buildings tab).")]
        public float manaRegen = -1f;
        [Tooltip("Mana storage this crystal adds to its side's pool cap once finished. Below 0 = the ManaPool default (capacityPerExtractor). Set by the Unit Editor.")]
        public float manaCapacity = -1f;

        /// <summary>Mana per second this crystal adds to its side's income once finished: its own regen value,
        /// falling back to the pool default only when the crystal carries no value.</summary>
        public float RegenFor(ManaPool pool) => manaRegen >= 0 ? manaRegen : (pool != null ? pool.regenPerExtractor : 1.5f);

        /// <summary>Mana storage this crystal adds to its side's pool cap once finished — its own value with
        /// the pool default as the fallback.</summary>
        public float CapacityFor(ManaPool pool) => manaCapacity >= 0 ? manaCapacity : (pool != null ? pool.capacityPerExtractor : 150f);

        // ---- Breathing glow (cosmetic) -------------------------------------
        [Header("Breathing glow")]
        [Tooltip("Seconds for one full breath (dim -> bright -> dim).")]
        public float breathPeriod = 2.8f;
        [Tooltip("Emission multiplier at the dimmest / brightest point of a breath.")]
        public float emissionMin = 0.15f, emissionMax = 1.9f;
        [Tooltip("Light intensity at the dimmest / brightest point of a breath.")]
        public float lightMin = 0.4f, lightMax = 3.8f;
        [Tooltip("How much the crystal swells at the peak of a breath (0.04 = 4%).")]
        public float swell = 0.04f;
        [Tooltip("Emission multiplier for the glowing inlays while the extractor is still under construction.")]
        public float unbuiltEmission = 0.12f;

        [Header("Extractor parts")]
        public Transform crystal;
        public Light glow;        // the halo light — breathes too

        private MaterialPropertyBlock block;
        private float phase;                  // de-sync several wells' breathing
        private BuildingDamage damage;        // shader damage factor, if any (optional component)

        // ---- Emissive material discovery ------------------------------------
        /// <summary>One glowing material on one renderer: which renderer, which material slot,
        /// and the slot's original emission colour.</summary>
        private struct GlowSlot
        {
            public Renderer renderer;
            public int index;
            public Color baseEmission;
        }
        private readonly List<GlowSlot> glowSlots = new List<GlowSlot>();
        private Vector3 crystalBaseScale = Vector3.one;   // the prefab's own crystal scale
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>Places a finished-buildable copy of <paramref name="prefab"/> on <paramref name="stone"/>.</summary>
        public static ManaExtractor Place(ManaExtractor prefab, SacredStone stone, int faction)
        {
            if (prefab == null || stone == null || !stone.IsFree) return null;
            // Each extractor stands on its stone at a random eighth-turn, so copies of one model look different.
            ManaExtractor e = Instantiate(prefab, stone.TopPosition, Quaternion.Euler(0, 45f * UnityEngine.Random.Range(0, 8), 0));
            e.name = prefab.name;
            e.faction = faction;
            e.stone = stone;
            // Claims the stone at once, so FindNearestFree and a second Place skip it before
            // construction ends.
            stone.occupant = e;
            return e;
        }

        protected override void Awake()
        {
            // Captured before any breathing changes the scale, so the swell always starts from the
            // prefab's own size.
            if (crystal) crystalBaseScale = crystal.localScale;
            if (glow) glow.enabled = false;
            // A random offset within one period, so wells placed together do not pulse in step.
            phase = UnityEngine.Random.value * breathPeriod;
            // The glowing inlays: every material slot whose material name
            // contains "CrystalGlow" and has an emission colour.
            CollectGlowSlots();
            damage = GetComponent<BuildingDamage>();
            base.Awake();
        }

        private void CollectGlowSlots()
        {
            glowSlots.Clear();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // Read as shared materials so no material copies are made; the glow is then set
                // per slot through property blocks.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || !m.name.Contains("CrystalGlow") || !m.HasProperty(EmissionId)) continue;
                    glowSlots.Add(new GlowSlot { renderer = r, index = i, baseEmission = m.GetColor(EmissionId) });
                }
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            All.Add(this);
        }

        protected override void OnDisable()   // e.g. the scene unloading
        {
            base.OnDisable();
            All.Remove(this);
        }

        private void OnDestroy()
        {
            // Frees the stone when the extractor is destroyed without collapsing; the owner check
            // keeps a newer occupant from being released.
            if (stone != null && stone.occupant == this) stone.occupant = null;
        }

        protected override void OnCollapsed()
        {
            if (stone != null && stone.occupant == this) stone.occupant = null;   // the stone is free again
            if (glow) glow.enabled = false;
            if (crystal) crystal.gameObject.SetActive(false);
            // Zero emission turns the inlays dark, and Update keeps it that way because it returns
            // early once the building is not alive.
            SetEmission(0f);
        }

        protected override void OnCompleted()
        {
            if (glow) glow.enabled = true;
        }

        protected override void UpdateVisual()
        {
            base.UpdateVisual();

            // The crystal only shows once the extractor is complete.
            if (crystal) crystal.gameObject.SetActive(completed);
        }

        // ---- Breathing ------------------------------------------------------
        private void Update()
        {
            // Without this return a collapsed extractor would start glowing again on the next
            // frame.
            if (!IsAlive) return;   // a falling well takes its glow with it

            if (!completed)
            {
                // An unfinished extractor glows faintly.
                SetEmission(unbuiltEmission);
                return;
            }

            // A wave in [0,1]: 0 dim, 1 bright.
            float t = (Time.time + phase) / Mathf.Max(0.1f, breathPeriod);
            // Example: with a 2.8 s period, wave is 0 at t = 0, 1 at 1.4 s and back to 0 at 2.8 s.
            float wave = 0.5f - 0.5f * Mathf.Cos(t * Mathf.PI * 2f);   // eased both ends — no sharp bottom
            // Smoothstep keeps values at 0, 0.5 and 1 but lingers longer near the dim and bright
            // ends.
            wave = wave * wave * (3f - 2f * wave);                     // smoothstep the curve too

            float dmg = damage ? damage.GlowFactor : 1f;   // the shader damage look
            SetEmission(Mathf.Lerp(emissionMin, emissionMax, wave) * dmg);
            if (glow) glow.intensity = Mathf.Lerp(lightMin, lightMax, wave) * dmg;
            if (crystal) crystal.localScale = crystalBaseScale * (1f + swell * wave);
        }

        private void SetEmission(float multiplier)
        {
            if (glowSlots.Count == 0) return;
            if (block == null) block = new MaterialPropertyBlock();
            // Per slot, not per renderer: each glowing material slot gets its own value.
            foreach (GlowSlot s in glowSlots)
            {
                if (s.renderer == null) continue;
                // The block is read back first so other properties already set on this slot are
                // kept.
                s.renderer.GetPropertyBlock(block, s.index);
                Color e = s.baseEmission * multiplier;
                // Alpha is forced to 1 so scaling by the multiplier dims only the colour, never
                // the alpha.
                e.a = 1f;
                block.SetColor(EmissionId, e);
                s.renderer.SetPropertyBlock(block, s.index);
            }
        }
    }
}
