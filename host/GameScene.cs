using TAKSuccessor.Buildings;
using TAKSuccessor.Economy;
using TAKSuccessor.Maps;
using TAKSuccessor.RTS;
using TAKSuccessor.Skills;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.AI;

namespace TAKHost
{
    /// <summary>
    /// The game scene as Unity's scene file would hold it, and the prefabs its asset files would
    /// hold: placeholders (a primitive "Model" child) carrying the components and serialized
    /// values that the game's code and comments give.
    /// </summary>
    public static class GameScene
    {
        /// <summary>Lays out the scene; the engine stand-in calls it again on every scene load.</summary>
        public static void Build()
        {
            Prefabs.Make();

            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            cam.transform.SetPositionAndRotation(new Vector3(0f, 30f, -42f), Quaternion.Euler(50f, 0f, 0f));
            cam.AddComponent<RTSCameraController>();

            // The test battlefield: hidden by MapLoader when a map is loaded.
            var env = new GameObject("Environment");
            var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Ground";
            ground.transform.SetParent(env.transform, false);
            ground.transform.localScale = new Vector3(128f, 1f, 128f);   // the fog grid's default span
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            foreach (var p in new[] { new Vector3(-7, 0, -24), new Vector3(7, 0, -24), new Vector3(-7, 0, 24), new Vector3(7, 0, 24) })
            {
                var well = Object.Instantiate(Prefabs.ManaWell, env.transform);
                well.transform.position = p;
            }

            // MapLoader's Awake (first in the scene) sizes the fog grid: the fog must exist by then.
            new GameObject("FogOfWar").AddComponent<FogOfWar>();
            new GameObject("MapLoader").AddComponent<MapLoader>();

            var registry = new GameObject("BuildingRegistry");
            registry.SetActive(false);
            var reg = registry.AddComponent<BuildingRegistry>();
            reg.extractorPrefabs = new[] { Prefabs.Extractor };
            reg.barracksPrefabs = new[] { Prefabs.Barracks };
            reg.stablePrefabs = new[] { Prefabs.Stable };
            reg.siegeWorkshopPrefabs = new[] { Prefabs.SiegeWorkshop };
            reg.unitPrefabs = Prefabs.Units;
            reg.ghostValid = Prefabs.Ghost(new Color(0.3f, 1f, 0.3f, 0.4f));
            reg.ghostInvalid = Prefabs.Ghost(new Color(1f, 0.3f, 0.3f, 0.4f));
            registry.SetActive(true);

            var pool = new GameObject("ManaPool");
            pool.AddComponent<ManaPool>().faction = 0;

            new GameObject("MatchSettings").AddComponent<MatchSettings>();
            new GameObject("SelectionManager").AddComponent<SelectionManager>();
            new GameObject("Minimap").AddComponent<Minimap>();
            new GameObject("GameOutcome").AddComponent<GameOutcome>();
            // The settings template the match copies into each computer player: disabled, so it
            // drives no side itself (an enabled one would count as faction 1's brain, homed at
            // the origin before any unit exists).
            new GameObject("EnemyAI").AddComponent<EnemyAI>().enabled = false;
        }
    }

    /// <summary>The placeholder prefabs, made once a process and registered with Resources at
    /// the paths that the catalogs under src/Resources name.</summary>
    public static class Prefabs
    {
        public static Unit[] Units;
        public static ManaExtractor Extractor;
        public static Barracks Barracks, Gate;
        public static Stable Stable;
        public static SiegeWorkshop SiegeWorkshop;
        public static GameObject ManaWell;

        /// <summary>Makes the prefabs on first use.</summary>
        public static void Make()
        {
            if (ManaWell != null) return;
            ManaWell = Shape("ManaWell", PrimitiveType.Cylinder, new Vector3(2f, 0.06f, 2f), new Color(0.3f, 0.5f, 1f), solid: true);
            ManaWell.AddComponent<SacredStone>();
            Finish(ManaWell, "Prefabs/ManaWell");

            Units = new[]
            {
                MakeUnit(UnitType.Swordsman, "Sword", 120, 3.5f, 20, new Color(0.7f, 0.7f, 0.75f)),
                MakeUnit(UnitType.Archer, "Bow", 80, 3.5f, 20, new Color(0.4f, 0.7f, 0.3f)),
                MakeUnit(UnitType.Builder, "Mallet", 70, 3.2f, 10, new Color(0.8f, 0.6f, 0.3f)),
                MakeUnit(UnitType.Horseman, "Lance", 160, 6f, 35, new Color(0.55f, 0.35f, 0.2f)),
                MakeUnit(UnitType.Monarch, "RoyalSword", 400, 3.5f, 100, new Color(0.9f, 0.8f, 0.2f)),
                MakeUnit(UnitType.Catapult, "Boulder", 150, 2.2f, 40, new Color(0.45f, 0.3f, 0.2f), animated: false),
            };
            Units[(int)UnitType.Builder].gameObject.AddComponent<Constructor>();
            // A rank the Unit Editor would give: two kills make a swordsman a Veteran.
            Units[(int)UnitType.Swordsman].ranks = new[] { new RankDef { name = "Veteran", kills = 2, healthPct = 25, damagePct = 25 } };
            var monarch = Units[(int)UnitType.Monarch];
            monarch.gameObject.AddComponent<Monarch>();
            monarch.gameObject.AddComponent<Constructor>().canBuildAdvanced = false;
            monarch.gameObject.AddComponent<EarthShatter>();
            monarch.maxMana = monarch.mana = 200f;
            monarch.manaRegen = 2f;
            monarch.providesMana = true;   // his share of the pool: the class's 100 storage, 1/s
            foreach (var u in Units) Finish(u.gameObject, "Prefabs/Units/" + u.unitType);

            var tower = MakeUnit(UnitType.Archer, "TowerBolt", 300, 0f, 30, new Color(0.6f, 0.6f, 0.6f), animated: false, id: "WatchTower");
            tower.stationary = true;
            tower.bodyRadius = 1f;
            tower.launchHeight = 3.5f;
            tower.corpseTime = 10f;
            tower.GetComponent<CapsuleCollider>().height = 4f;
            Finish(tower.gameObject, "Prefabs/Units/WatchTower");

            var airship = MakeUnit(UnitType.Catapult, "", 200, 5f, 30, new Color(0.5f, 0.4f, 0.7f), animated: false, id: "ARAAIRSHIP");
            airship.displayName = "Airship";
            airship.flying = true;
            airship.flyHeight = 6f;
            Finish(airship.gameObject, "Prefabs/Units/Airship");

            Extractor = MakeBuilding<ManaExtractor>("ManaExtractor", 1.1f, new Vector3(1.6f, 2.4f, 1.6f), new Color(0.3f, 0.6f, 1f));
            Extractor.crystal = Extractor.visual;
            Barracks = MakeBuilding<Barracks>("Barracks", 2.5f, new Vector3(4.5f, 3f, 4.5f), new Color(0.6f, 0.45f, 0.3f));
            Stable = MakeBuilding<Stable>("Stable", 2.8f, new Vector3(5f, 3f, 5f), new Color(0.55f, 0.4f, 0.25f));
            SiegeWorkshop = MakeBuilding<SiegeWorkshop>("SiegeWorkshop", 2.8f, new Vector3(5f, 3.5f, 5f), new Color(0.4f, 0.35f, 0.3f));
            Gate = MakeBuilding<Barracks>("Race1Gate", 2.5f, new Vector3(6f, 3f, 1f), new Color(0.5f, 0.5f, 0.45f));
            Gate.buildingId = "Race1/Gate";
            Gate.customName = "Gate";
            Gate.manaCost = 40f;
            var door = Gate.gameObject.AddComponent<NavMeshObstacle>();
            door.shape = NavMeshObstacleShape.Box;
            door.size = new Vector3(6f, 3f, 1f);
            door.carving = true;
            Gate.gameObject.AddComponent<TakBuildingAnim>();
            foreach (var b in new Building[] { Extractor, Barracks, Stable, SiegeWorkshop, Gate })
                Finish(b.gameObject, "Prefabs/Buildings/" + b.name);
        }

        /// <summary>A see-through material for the placement ghost.</summary>
        public static Material Ghost(Color c) => new Material(Shader.Find("Universal Render Pipeline/Unlit")) { color = c };

        /// <summary>An inactive root with a primitive "Model" child of this size and colour.</summary>
        static GameObject Shape(string name, PrimitiveType type, Vector3 size, Color color, bool solid = false)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var model = GameObject.CreatePrimitive(type);
            model.name = "Model";
            if (!solid) Object.DestroyImmediate(model.GetComponent<Collider>());
            model.transform.SetParent(go.transform, false);
            model.transform.localScale = size;
            model.transform.localPosition = new Vector3(0f, type == PrimitiveType.Cube ? size.y / 2f : size.y, 0f);
            model.GetComponent<Renderer>().sharedMaterial.color = color;
            return go;
        }

        static Unit MakeUnit(UnitType type, string weapon, int health, float speed, int xp, Color color, bool animated = true, string id = null)
        {
            var go = Shape(id ?? type.ToString(), PrimitiveType.Cylinder, new Vector3(0.7f, 0.9f, 0.7f), color);
            var col = go.AddComponent<CapsuleCollider>();
            col.center = new Vector3(0f, 0.9f, 0f);
            col.height = 1.8f;
            col.radius = 0.4f;
            if (animated) go.transform.Find("Model").gameObject.AddComponent<Animator>();
            var u = go.AddComponent<Unit>();
            u.unitType = type;
            u.unitId = id ?? type.ToString();
            u.attack1 = weapon;
            u.maxHealth = u.health = health;
            u.experiencePoints = xp;
            u.corpseTime = animated ? 8f : 0f;
            u.GetComponent<NavMeshAgent>().speed = speed;
            if (animated) go.AddComponent<UnitAnimator>();
            // Personal mana to cast the skills that its weapon carries.
            if (SkillCatalog.GetWeapon(weapon)?.skills?.Count > 0) { u.maxMana = u.mana = 100f; u.manaRegen = 1f; }
            return u;
        }

        static T MakeBuilding<T>(string name, float footprint, Vector3 size, Color color) where T : Building
        {
            var go = Shape(name, PrimitiveType.Cube, size, color, solid: true);
            var b = go.AddComponent<T>();
            b.visual = go.transform.Find("Model");
            b.footprintRadius = footprint;
            b.visualHeight = size.y;
            go.AddComponent<BuildingDamage>();
            if (b is Barracks barracks)
            {
                var spawn = new GameObject("spawnPoint").transform;
                spawn.SetParent(go.transform, false);
                spawn.localPosition = new Vector3(0f, 0f, -footprint - 1.5f);
                barracks.spawnPoint = spawn;
            }
            return b;
        }

        static void Finish(GameObject go, string path)
        {
            Player.MarkPrefab(go);
            Resources.Register(path, go);
        }
    }
}
