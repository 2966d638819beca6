using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using TAKSuccessor.RTS;
using TAKSuccessor.Networking;
using TAKSuccessor.Units;
using TAKSuccessor.Maps;

namespace TAKSuccessor.Buildings
{
    /// <summary>
    /// Common building behaviour. Buildings are <see cref="IDamageable"/>, so the
    /// unit combat system can attack them.
    /// </summary>
    public abstract class Building : MonoBehaviour, IDamageable
    {
        /// <summary>Every living building on the map (maintained in OnEnable/OnDisable).</summary>
        public static readonly List<Building> AllBuildings = new List<Building>();
        public int faction;

        /// Faction factory: instantiate the row's own prefab at the spot.
        public static T Place<T>(T prefab, Vector3 position, Quaternion rotation, int faction) where T : Building
        {
            if (prefab == null) return null;
            var b = Instantiate(prefab, position, rotation);
            b.name = prefab.name;
            b.faction = faction;
            return b;
        }

        /// <summary>Catalog id when this is a copy (BuildingCatalog) - else empty and the built-in stats apply.</summary>
        [Header("Copy (made in the Unit Editor)")]
        [Tooltip("Catalog id of a building made in the Unit Editor by copying another one (BuildingCatalog); empty for the built-in buildings.")]
        public string buildingId = "";

        /// <summary>This copy's display name, empty = the original's.</summary>
        [Tooltip("Name shown in the game for a copied building (empty = the original's name).")]
        public string customName = "";

        /// <summary>Up to 3 builder unit ids that can build this building, and where it sits in those builders' panels (index matches).</summary>
        [Header("Built by (Unit Editor 'Trained at')")]
        [Tooltip("Up to 3 builder units (unit ids) that can build this building.")]
        public string[] builtBy = new string[0];
        [Tooltip("This building's position in each of those builders' build panels (same order as builtBy).")]
        public int[] builtByOrder = new int[0];

        /// <summary>Has the editor set this building's builder list yet? Before that (no builtBy written) any builder may build it, like the built-in buildings.</summary>
        [Tooltip("Set once the Unit Editor has given the building its builders. Until then any builder may build it (as before).")]
        public bool builtBySet;

        [Tooltip("Pre-placed buildings (e.g. starting Barracks) begin finished.")]
        public bool startComplete;

        /// <summary>Whether a unit (by id, "Race1/title") may build this building.</summary>
        public bool BuildableBy(string unitId)
        {
            // Until the editor has written a builder list, every unit may build this, even one
            // with an empty id.
            if (!builtBySet) return true;
            // Once the list is set, a missing list or an empty unit id means no builder qualifies.
            if (builtBy == null || string.IsNullOrEmpty(unitId)) return false;
            foreach (var b in builtBy) if (b == unitId) return true;
            return false;
        }

        /// <summary>Position in a builder's build panel: the panel's order for it, or 1000 when the builder isn't listed.</summary>
        public int PanelOrderFor(string unitId)
        {
            // A listed builder with no matching order entry sorts at 0; an unlisted one sorts at
            // 1000, after every listed position.
            if (builtBy != null)
                for (int i = 0; i < builtBy.Length; i++)
                    if (builtBy[i] == unitId)
                        return builtByOrder == null || i >= builtByOrder.Length ? 0 : builtByOrder[i];
            return 1000;
        }

        // Building types override BaseName with their fixed name, e.g. "Barracks".
        public abstract string BaseName { get; }

        /// <summary>True once the editor gave this building a catalog id / name (a copy).</summary>
        public bool IsCopy => !string.IsNullOrEmpty(buildingId);

        /// <summary>
        /// A customTier of 0 or less falls back to BaseTier, so only positive values override the
        /// original's tier.
        /// </summary>
        [Tooltip("Tier of a copied building: 0 = the original's, 1 = the Monarch and Builders can build it, 2 = Builders only.")]
        public int customTier;

        /// <summary>1 = the Monarch and Builders can build it, 2 = Builders only.</summary>
        public int Tier => customTier > 0 ? customTier : BaseTier;
        public virtual int BaseTier => 1;

        /// <summary>Mana cost of one whole build. Below 0 = use the scene's BuildingRegistry value. Set by the Unit Editor (Buildings tab).</summary>
        [Header("Construction")]
        [Tooltip("Total mana it costs (streamed while builders work). Below 0 = use the scene's BuildingRegistry value. Set by the Unit Editor (Buildings tab).")]
        public float manaCost = -1f;

        /// <summary>Seconds of work for one builder to finish it.</summary>
        [Tooltip("Seconds of work for one builder.")]
        public float buildTime = 12f;

        /// <summary>Hull of the footprint - builders stand on the perimeter, away from the middle.</summary>
        public float footprintRadius = 1.1f;

        /// <summary>Height of the finished model above its rising base, for the build visual.</summary>
        public float visualHeight = 2.7f;

        /// <summary>Raises the finished model this far above the ground point it stands on, so flat parts (summoning circles) aren't swallowed by uneven ground.</summary>
        [Tooltip("Raises the finished model this far above the ground point it stands on, so flat parts (summoning circles) aren't swallowed by uneven ground.")]
        public float groundLift = 0.12f;

        /// <summary>Raise the model to the highest ground under it (buildings). Off for unit sites: the unit stands where it will stand.</summary>
        [Tooltip("Raise the model to the highest ground under it (buildings). Off for unit sites: the unit stands where it will stand.")]
        public bool raiseToGround = true;

        [Tooltip("Auto: a player-coloured marker (ring / banner) only when no part shows the player's colour. Always / Never.")]
        public PlayerMarkerMode playerMarker;

        /// <summary>An abandoned site (no builder working on it) starts fading after this many seconds.</summary>
        [Tooltip("An abandoned site (no builder working on it) starts fading after this many seconds.")]
        public float decayGrace = 3f;

        /// <summary>Seconds an abandoned site takes to fade from full back to nothing, once decay starts.</summary>
        [Tooltip("Seconds an abandoned site takes to fade from fully built back to nothing.")]
        public float decaySecondsFromFull = 60f;

        /// <summary>Seconds the ruin stays before it sinks away - builders can also clean it up.</summary>
        [Tooltip("Seconds the ruin stays on the field after the building is destroyed, then it sinks away (0 = gone at once). Builders and Monarchs can clean it up before that.")]
        public float ruinTime = 120f;

        /// <summary>Material slots (by name) tinted with the player's colour, besides any material named 'Team...'.</summary>
        [Header("Player colour")]
        [Tooltip("Material slots (by name) tinted with the player's colour, besides any material named 'Team...' (Unit Editor: Player colour parts).")]
        public string[] teamColorParts = new string[0];

        /// <summary>Played (one of the two, at random) when the local player selects this building. Files in Assets/Resources/UnitSounds; empty = no sound.</summary>
        [Header("Sounds")]
        [Tooltip("Played (one of the two, at random) when the player selects this building. Files in Assets/Resources/UnitSounds; empty = no sound.")]
        public string selectSound1 = "";

        /// <summary>Played (one of the two, at random) when the local player selects this building. Files in Assets/Resources/UnitSounds; empty = no sound.</summary>
        [Header("Sounds")]
        [Tooltip("Played (one of the two, at random) when the player selects this building. Files in Assets/Resources/UnitSounds; empty = no sound.")]
        public string selectSound2 = "";

        /// <summary>Line of sight: reveals fog of war around the building.</summary>
        [Header("Vision")]
        [Tooltip("Line of sight: reveals fog of war around the building.")]
        public float sightRange = 8f;

        /// <summary>Finished buildings heal slowly out of combat, 1% of max health per second by default.</summary>
        [Header("Durability")]
        public int maxHealth = 400;

        /// <summary>
        /// Starting far in the past keeps UnderAttack, BeingWorked and IsDecaying false on the
        /// first frame, when Time.time is near 0.
        /// </summary>
        private float lastDamagedTime = -999f;
        private float lastWorkTime = -999f;

        /// <summary>Out-of-combat healing: fraction of max health recovered every second once the building hasn't been hit for outOfCombatDelay seconds (finished buildings only).</summary>
        [Tooltip("Out-of-combat healing: fraction of max health recovered every second once the building hasn't been hit for outOfCombatDelay seconds (finished buildings only).")]
        public float regenPerSecond = 0.01f;

        /// <summary>Seconds after the last hit before a finished building starts healing.</summary>
        [Tooltip("Seconds after the last hit before a finished building starts healing.")]
        public float outOfCombatDelay = 5f;

        /// <summary>Fraction of the build cost (mana) it takes to repair this building from 0 to full health.</summary>
        [Tooltip("Repair: fraction of the build cost (mana) it takes to repair the building from 0 to full health.")]
        public float repairCostFactor = 0.5f;

        /// <summary>
        /// IsBeingRepaired reads true only for 0.3 s after each AddRepair, so builders must call it
        /// every frame to keep it on.
        /// </summary>
        private float lastRepairTime = -999f; // AddRepair stamps it, like lastWorkTime

        /// <summary>
        /// An unfinished site starts at a tenth of maxHealth (see Awake) and rises with progress;
        /// only Complete sets it to maxHealth.
        /// </summary>
        public int health;
        /// <summary>
        /// Reset to 0 whenever healing is blocked or the building is hit, so the out-of-combat wait
        /// starts over.
        /// </summary>
        private float regenTimer;        // seconds carried towards the next whole health point
        private float regenCarry;        // fractional health gained towards the next whole point
        [NonSerialized] public bool seenByLocal;

        /// <summary>True while builders are actively working on it.</summary>
        public bool BeingWorked =>
            !completed && !destroyed && Time.time - lastWorkTime < 0.6f;

        /// <summary>A site now leaving unfinished: it sinks back down and disappears.</summary>
        public bool IsDecaying =>
            !completed && !destroyed && everWorked && Time.time - lastWorkTime > decayGrace;
        /// <summary>
        /// Set by the first AddWork, or by a host update that raised progress: a placed but
        /// never-worked site does not decay.
        /// </summary>
        private bool everWorked;
        private bool shownInFog = true;

        /// <summary>True when a finished building is hurt.</summary>
        public bool NeedsRepair => completed && IsAlive && health < maxHealth;

        /// <summary>True while builders are repairing it.</summary>
        public bool IsBeingRepaired => Time.time - lastRepairTime < 0.3f;

        /// <summary>Mana per second one builder repairing it drains from the shared pool.</summary>
        public float RepairDrainPerBuilder => DrainPerBuilder * repairCostFactor;

        public event Action<Building> Destroyed;
        public event Action<Building> Completed;

        /// <summary>
        /// Aim at half the model's height, capped at 2 units, so tall buildings are hit low rather
        /// than on the roof.
        /// </summary>
        public Vector3 AimPoint => transform.position + Vector3.up * Mathf.Min(visualHeight * 0.5f, 2f);
        public float TargetRadius => footprintRadius;

        Transform IDamageable.transform => transform;
        string IDamageable.name => name;

        /// <summary>Mana this building costs to build (0 until the scene's BuildingRegistry exists).</summary>
        public float ManaCost => BuildingRegistry.Instance ? BuildingRegistry.Instance.CostOf(this) : 0f;

        /// <summary>Mana per second one builder working on it drains from the shared pool.</summary>
        public float DrainPerBuilder => buildTime > 0f ? ManaCost / buildTime : 0f;

        /// <summary>How built the building is, 0..1 - shown to the player like a unit's health bar.</summary>
        public float Progress01 => buildTime <= 0f ? 1f : Mathf.Clamp01(progress / buildTime);

        /// <summary>Distance from the center within which a builder counts as working on this (beyond the footprint).</summary>
        public virtual float WorkRadius => footprintRadius + 1.4f;

        /// <summary>Name shown everywhere: the editor's copy name, else the building's.</summary>
        public string DisplayName
        {
            get { return string.IsNullOrEmpty(customName) ? BaseName : customName; }
        }

        /// <summary>Building under attack right now (so its health bar shows red).</summary>
        public bool UnderAttack => Time.time - lastDamagedTime < outOfCombatDelay;

        /// <summary>Construction has begun (the height bar shows): someone worked on it, or it's done.</summary>
        public bool Started => completed || progress > 0f;

        public int Faction => faction;
        public bool IsAlive => !destroyed && health > 0;

        /// <summary>True once construction finished - only then does the building produce units.</summary>
        public bool IsComplete => completed;

        /// <summary>True while this building is the one highlighted as selected.</summary>
        public bool IsSelected { get; private set; }

        [Header("Parts")]
        public Transform visual;
        public GameObject selectionRing;

        protected float progress;     // seconds of work accumulated
        protected bool completed;
        private bool destroyed;
        private float groundRaise;    // extra height so the whole footprint clears the terrain
        /// <summary>
        /// Samples the ground under the model's renderer bounds and lifts the model so its highest
        /// ground point is covered.
        /// </summary>
        void MeasureGround()
        {
            groundRaise = 0f;
            if (!raiseToGround || !visual || MapGround.Terrain == null) return;
            bool any = false;
            Bounds b = new Bounds();
            foreach (var r in visual.GetComponentsInChildren<Renderer>())
            {
                // Particle bounds can reach far beyond the model and would widen the sampled area.
                if (r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!any) return;
            float highest = float.MinValue;
            // A 5x5 grid at 10%, 30%, 50%, 70% and 90% across the bounds; the edges themselves are
            // never sampled.
            for (int i = 0; i <= 4; i++)
                for (int j = 0; j <= 4; j++)
                {
                    float x = Mathf.Lerp(b.min.x, b.max.x, 0.1f + 0.2f * i);
                    float z = Mathf.Lerp(b.min.z, b.max.z, 0.1f + 0.2f * j);
                    highest = Mathf.Max(highest, MapGround.HeightAt(x, z));
                }
            // The lift is capped at 1.5 units and never lowers the model; e.g. ground 2.3 under a
            // building at 1.0 gives 1.3.
            groundRaise = Mathf.Clamp(highest - transform.position.y, 0f, 1.5f);
        }
        private Unit lastKiller;
        private float repairCarry;     // fractional health gained towards the next whole point

        protected virtual void Awake()
        {
            // An unbuilt site starts at a tenth of its max health, at least 1: maxHealth 400 gives
            // 40, and 5 gives 1.
            health = Mathf.Max(1, maxHealth / 10);
            if (selectionRing) selectionRing.SetActive(false);
            UpdateVisual();
            UpdateBuildMagic();
        }

        protected virtual void Start()
        {
            TeamPaint.Apply(gameObject, faction);
            // Runs in Start rather than Awake so that placement set after spawning is measured.
            MeasureGround();
            UpdateVisual();
            UpdateBuildMagic();
            // Runs last, so the completed state overrides the rising visual set up just before.
            if (startComplete) CompleteInstantly();
        }

        protected virtual void OnEnable() { AllBuildings.Add(this); }
        protected virtual void OnDisable() { AllBuildings.Remove(this); }

        /// <summary>Adds builder work, called with `amount = BuildRate * dt`. The structure rises as it is built.</summary>
        public void AddWork(float amount)
        {
            // Work on a finished or collapsed building is ignored, so it never restarts or
            // resurrects a site.
            if (completed || destroyed) return;
            everWorked = true;
            lastWorkTime = Time.time;
            progress += amount;
            // rising from 10%, so a damaged site can never read "fully built but not finished"
            health = Mathf.Max(health, Mathf.RoundToInt(maxHealth * (0.1f + 0.9f * Progress01)));
            UpdateVisual();
            UpdateBuildMagic();
            // Complete() raises health to maxHealth and fires Completed once.
            if (progress >= buildTime) Complete();
        }

        /// <summary>Completes the building at once, for starting units who stand there already.</summary>
        public void CompleteInstantly()
        {
            progress = buildTime;
            Complete();
        }

        private void Complete()
        {
            // Guards against a second Completed event when AddWork and NetSetState both reach the
            // end.
            if (completed) return;
            completed = true;
            health = maxHealth;
            UpdateVisual();
            UpdateBuildMagic();
            OnCompleted();
            Completed?.Invoke(this);
        }

        /// <summary>Hook for subclasses (e.g. the Mana Extractor starting to produce).</summary>
        protected virtual void OnCompleted() { }

        /// <summary>An abandoned site loses its progress until nothing is left, then collapses.</summary>
        public void TickDecay(float dt)
        {
            if (!IsDecaying || buildTime <= 0f) return;
            // Progress falls at the full build time per decaySecondsFromFull: a 12 s build over 60
            // s loses 0.2 s of progress per second. The divisor is at least 1.
            progress -= buildTime / Mathf.Max(1f, decaySecondsFromFull) * dt;
            // The mirror of AddWork: health only drops to the progress level, so a damaged site
            // isn't healed by decaying.
            health = Mathf.Min(health, Mathf.Max(1, Mathf.RoundToInt(maxHealth * (0.1f + 0.9f * Progress01))));
            UpdateVisual();
            UpdateBuildMagic();
            if (progress <= 0f)
            {
                progress = 0f;
                health = 0;
                Collapse();
            }
        }

        private void Collapse()
        {
            // Reported to the network before destroyed is set; lastKiller is null for a site that
            // decayed.
            NetSync.Died(this, lastKiller);
            destroyed = true;
            BuildMagic.Off(gameObject);
            SetSelected(false);
            OnCollapsed();
            Destroyed?.Invoke(this);

            // Colliders go off so the ruin can no longer be targeted or clicked.
            foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;
            var obstacle = GetComponent<NavMeshObstacle>();
            if (obstacle) obstacle.enabled = false;   // so units can path through the ruin

            StartCoroutine(SinkAndRemove());
            // Disabling the component does not stop the coroutine just started on it.
            enabled = false;   // stop Update()
        }

        /// <summary>Hook for subclasses.</summary>
        protected virtual void OnCollapsed() { }

        /// <summary>Sinks the ruined building into the ground, tipping over as it goes. A Mana Extractor just disappears instead of leaving a ruin.</summary>
        private IEnumerator SinkAndRemove()
        {
            Vector3 startPos = visual ? visual.localPosition : Vector3.zero;
            Quaternion startRot = visual ? visual.localRotation : Quaternion.identity;
            // Only the horizontal part is kept, so the building tips sideways; the axis is not
            // normalised afterwards.
            Vector3 tiltAxis = UnityEngine.Random.onUnitSphere;
            tiltAxis.y = 0;

            // A ruin is left only with a positive ruinTime, a visual, and not for a Mana
            // Extractor, which is removed outright.
            bool ruin = ruinTime > 0f && !(this is ManaExtractor) && visual != null;
            float depth = ruin ? 0.55f : 1f;     // a ruin stays risen part-way (foundation above ground)
            float lean = ruin ? 16f : 12f;
            float t = 0f;
            while (t < 2.5f)
            {
                t += Time.deltaTime;
                float k = t / 2.5f;
                if (visual)
                {
                    // The sink eases in (k squared), and the shake dies away as it goes down.
                    visual.localPosition = startPos + Vector3.down * (visualHeight * depth) * (k * k)
                                         + UnityEngine.Random.insideUnitSphere * 0.05f * (1 - k);
                    visual.localRotation = Quaternion.AngleAxis(lean * k, tiltAxis) * startRot;
                }
                yield return null;
            }
            // The ruin stays where it fell for a while; otherwise the building is removed.
            if (ruin) Remains.ForBuilding(this, 0f, ruinTime);
            else Destroy(gameObject);
        }

        // Damage scaled by the attacker's veterancy; the killer gains experience for a finished building.
        public void TakeDamage(int amount, Unit attacker = null)
        {
            // Already destroyed or at 0 health: further hits do nothing, so the building collapses
            // only once.
            if (!IsAlive) return;
            // On a guest the host owns health; only the combat timer and the hit event update
            // here.
            if (Net.Puppet)
            {
                lastDamagedTime = Time.time;   // the fight bar lives here too
                AnyDamaged?.Invoke(this, attacker);
                return;
            }
            // Veterancy scales the damage before it is subtracted; with no attacker, level 0 is
            // used.
            amount = TakVeterancy.Scale(amount, attacker != null ? attacker.VeteranLevel : 0, 0);
            health = Mathf.Max(0, health - amount);
            lastDamagedTime = Time.time;
            regenTimer = 0;
            AnyDamaged?.Invoke(this, attacker);
            if (health == 0)
            {
                lastKiller = attacker;
                // Experience comes only for a finished building killed by a living enemy, never
                // from an unfinished site or a friendly kill.
                if (completed && attacker != null && attacker.IsAlive && Players.AreEnemies(attacker.faction, faction))
                {
                    attacker.AddExperience(TakVeterancy.BuildingWorth(this));
                }
                // The static event fires before Collapse, while destroyed is still false.
                AnyDestroyed?.Invoke(this, attacker);
                Collapse();   // Collapse() notifies Destroyed
            }
        }

        /// <summary>Builders repairing a damaged finished building: restores health in proportion to the work done.</summary>
        public void AddRepair(float amount)
        {
            // Only hurt finished buildings can be repaired; a zero build time would divide by
            // zero.
            if (!NeedsRepair || buildTime <= 0f) return;
            lastRepairTime = Time.time;
            // Repairing for the whole build time heals full health: 400 max over 12 s heals about
            // 33.3 per second of work.
            repairCarry += maxHealth * amount / buildTime;
            int whole = Mathf.FloorToInt(repairCarry);
            if (whole <= 0) return;

            repairCarry -= whole;
            health = Mathf.Min(maxHealth, health + whole);
        }

        /// <summary>Out-of-combat regeneration (slow)</summary>
        public void TickRegen(float dt)
        {
            // Any blocked condition clears the timer, so healing always waits a full second after
            // the block ends.
            if (!completed || !IsAlive || health >= maxHealth || regenPerSecond <= 0f || UnderAttack)
            {
                regenTimer = 0f;
                return;
            }

            regenTimer += dt;
            // The while loop catches up after a long frame: a dt of 2.5 heals two steps and keeps
            // 0.5.
            while (regenTimer >= 1f)
            {
                regenTimer -= 1f;
                // 400 max at 0.01 per second gives 4 health per second; fractions carry over in
                // regenCarry.
                regenCarry += maxHealth * regenPerSecond;   // fractional percent accumulates

                int healGained = Mathf.FloorToInt(regenCarry);
                regenCarry -= healGained;

                health = Mathf.Min(maxHealth, health + healGained);
            }
        }

        public static event Action<Building, Unit> AnyDamaged;         // any building hit, with the attacker
        public static event Action<Building, Unit> AnyDestroyed;       // any building destroyed, with the killer

        // Bridge for network co-op guests: these values are reconstructed locally from NetSync.
        public float NetProgress => progress;    // host → puppet progress reconstruction

        /// <summary>
        /// Guest side: applies the host's snapshot; a collapsed building ignores late updates.
        /// </summary>
        public void NetSetState(int hp, float prog, bool complete)
        {
            if (destroyed) return;
            // Rising progress counts as work, so a guest's site decays the same way as the host's.
            if (prog > progress) { everWorked = true; lastWorkTime = Time.time; }
            progress = prog;
            if (complete && !completed) Complete();
            // Health is kept at 1 or more; only NetCollapse can bring a guest building to 0.
            health = Mathf.Max(1, hp);
            UpdateVisual();
            UpdateBuildMagic();
        }

        /// <summary>Puppet side: collapse at the host's say - fires here what TakeDamage fires on the host.</summary>
        public void NetCollapse(Unit killer)
        {
            if (destroyed) return;
            health = 0;
            AnyDestroyed?.Invoke(this, killer);
            Collapse();
        }

        /// <summary>Shows the build magic while an unfinished, living site has progress; hides it otherwise.</summary>
        protected void UpdateBuildMagic()
        {
            if (!completed && progress > 0f && IsAlive)
            {
                // Sizes are held to at least 0.5 wide and 1 high so tiny buildings still show the
                // effect.
                BuildMagic.On(gameObject, visual ? visual : transform, Mathf.Max(0.5f, footprintRadius),
                    Mathf.Max(1f, visualHeight), !(this is UnitSite));
                return;
            }
            BuildMagic.Off(gameObject);
        }

        protected virtual void UpdateVisual()
        {
            if (!visual) return;
            // The rest position is read once, from the first call, with height zeroed; later calls
            // set y from it alone.
            if (!visualBaseSet) { visualBase = new Vector3(visual.localPosition.x, 0, visual.localPosition.z); visualBaseSet = true; }
            // Progress 0 puts the model a full visualHeight below ground; progress 1 raises it to
            // ground level plus the lift.
            visual.localPosition = visualBase + Vector3.up * (groundLift + groundRaise
                + Mathf.Lerp(-visualHeight, 0f, Progress01));
        }

        private Vector3 visualBase;
        private bool visualBaseSet;

        /// <summary>Where the model rests: the ground point plus groundLift (visual shake excluded).</summary>
        public Vector3 VisualRestPosition
        {
            get
            {
                if (!visualBaseSet && visual) { visualBase = new Vector3(visual.localPosition.x, 0, visual.localPosition.z); visualBaseSet = true; }
                return visualBase + Vector3.up * (groundLift + groundRaise);
            }
        }
        // Cached renderer list.
        private Renderer[] renderers;

        /// <summary>Called by FogOfWar: hides/shows the whole model without changing its state.</summary>
        public void SetVisible(bool visible)
        {
            // Renderers are toggled only when the state changes; the list is cached on first use,
            // so parts added later aren't covered.
            if (visible == shownInFog) return;
            shownInFog = visible;
            if (renderers == null) renderers = GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
                if (r && (selectionRing == null || r.gameObject != selectionRing)) r.enabled = visible;
        }
        public bool IsShown => shownInFog;

        public void SetSelected(bool selected)
        {
            IsSelected = selected;
            RingSpinner.Show(selectionRing, selected);
        }
    }
}
