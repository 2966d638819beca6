using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TAKSuccessor.Networking;
using TAKSuccessor.Units;

namespace TAKSuccessor.Buildings {
    /// A unit-to-be digging in on a tile, like the wall pieces: the unit's own shell (collider and
    /// agent stripped, selection ring dormant) grows out of the ground for its whole training time,
    /// then hatches one real unit in its place and is destroyed. No scaffolding.
    public class UnitSite : Building {
        public override string BaseName => UnitCatalog.DisplayName(unitId);
        public override int BaseTier => Mathf.Max(1, UnitCatalog.Get(unitId)?.tier ?? 1);
        [Tooltip("Catalog id of the unit this site becomes.")]
        public string unitId;

        public static event System.Action<UnitSite, Unit> AnyUnitBuilt;
        BuildGhost ghost;

        /// Dig one unit-to-be in at the given position.
        public static UnitSite Place(string unitId, Vector3 position, Quaternion rotation, int faction) {
            var reg = BuildingRegistry.Instance;
            var prefab = reg ? reg.UnitPrefab(faction, unitId) : null;
            if (prefab == null) return null;
            var holder = new GameObject("UnitSiteHolder");
            // Inactive holder keeps the shell's Awake and Start from running until the site is set
            // up and reparented.
            holder.SetActive(false);
            float h;
            var shell = Shell(prefab, holder.transform, out var ring, out h);
            shell.name = "Site_" + prefab.name;
            // The growing mesh: a holder that keeps the model's own offsets.
            var original = shell.transform.Find("Model");
            var visual = new GameObject("Visual").transform;
            visual.SetParent(shell.transform, false);
            // Wrapping the model keeps its own offsets while the site moves the Visual holder as
            // it grows.
            if (original) original.SetParent(visual, false);

            var site = shell.AddComponent<UnitSite>();
            site.unitId = unitId;
            site.faction = faction;
            site.buildTime = reg.TrainTime(unitId);
            // At least 0.5 so even tiny units carve and occupy a footprint.
            site.footprintRadius = Mathf.Max(0.5f, prefab.bodyRadius);
            site.visualHeight = h;
            site.maxHealth = prefab.maxHealth;
            // Capped at 8 so a site never sees farther than 8.
            site.sightRange = Mathf.Min(prefab.sightRange, 8f);
            site.visual = visual;
            site.groundLift = 0f;
            site.raiseToGround = false;
            site.selectionRing = ring;          // made visible only when the site is selected
            site.teamColorParts = prefab.teamColorParts;
            site.playerMarker = prefab.playerMarker;
            var obstacle = shell.AddComponent<NavMeshObstacle>();
            obstacle.shape = NavMeshObstacleShape.Capsule;
            obstacle.radius = site.footprintRadius;
            obstacle.height = h;
            obstacle.center = Vector3.up * h * 0.5f;
            obstacle.carving = true;
            // Carves a hole only while still, so the site blocks paths without re-carving each
            // frame.
            obstacle.carveOnlyStationary = true;
            shell.transform.SetParent(null);
            shell.transform.SetPositionAndRotation(position, rotation);
            // The shell has been reparented out first, so only the empty holder is destroyed.
            Object.Destroy(holder);
            return site;
        }

        /// The bare unit: body, model and ring, with every behaviour, agent and obstacle stripped.
        public static GameObject Shell(Unit prefab, Transform parent, out GameObject ring, out float height) {
            var go = Object.Instantiate(prefab.gameObject, parent);
            var unit = go.GetComponent<Unit>();
            ring = unit ? unit.selectionRing : null;
            var cap = go.GetComponent<CapsuleCollider>();
            // Capsule height with a floor of 1; 3 when there is no capsule.
            height = cap ? Mathf.Max(1f, cap.height) : 3f;
            foreach (var mb in go.GetComponents<MonoBehaviour>())     // brain, skills, builder work...
                if (mb is not Unit) Object.DestroyImmediate(mb);
            if (unit) Object.DestroyImmediate(unit);
            var agent = go.GetComponent<NavMeshAgent>();
            if (agent) Object.DestroyImmediate(agent);
            var carve = go.GetComponent<NavMeshObstacle>();
            if (carve) Object.DestroyImmediate(carve);
            return go;
        }

        /// Idle preview: model alone, decorative, its ring hidden and its animators stopped.
        public static GameObject Preview(Unit prefab) {
            var holder = new GameObject("UnitPreviewHolder");
            holder.SetActive(false);
            // Shell is built under an inactive holder so no stripped component ever wakes.
            var go = Shell(prefab, holder.transform, out var ring, out _);
            if (ring) ring.SetActive(false);
            foreach (var anim in go.GetComponentsInChildren<Animator>()) anim.enabled = false;
            go.transform.SetParent(null);
            Object.Destroy(holder);
            return go;
        }

        protected override void Awake() {
            base.Awake();
            // Stops the prefab's animators so the growing shell stands still.
            foreach (var anim in GetComponentsInChildren<Animator>()) anim.enabled = false;   // no poses or stomping
        }
        protected override void Start() {
            base.Start();
            ghost = gameObject.AddComponent<BuildGhost>();
            ghost.Apply(visual);                                               // ghostly mock of the unit
            UpdateVisual();                                                     // in the making
            UpdateBuildMagic();
        }
        protected override void UpdateVisual() {
            if (!visual) return;
            visual.localPosition = VisualRestPosition;
            // Ghost fade follows training progress, 0 to 1.
            if (ghost) ghost.SetProgress(Progress01);
        }
        protected override void OnCompleted() {
            // Clients never spawn their own: the server's hatched unit replicates.
            if (Net.Puppet) return;
            var reg = BuildingRegistry.Instance;
            var prefab = reg ? reg.UnitPrefab(faction, unitId) : null;
            if (prefab != null) {
                SetSelected(false);
                // Turns off carving so the hatched unit is not spawned inside its own hole.
                GetComponent<NavMeshObstacle>().enabled = false;
                var unit = Object.Instantiate(prefab, transform.position, transform.rotation);
                unit.name = prefab.name;
                unit.faction = faction;
                AnyUnitBuilt?.Invoke(this, unit);
            }
            // Destroyed even when the prefab is missing, so no unit hatches then.
            Object.Destroy(gameObject);
        }
    }
}
