using System.Collections.Generic;
using TAKSuccessor.Economy;
using TAKSuccessor.RTS;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.Buildings
{
    /// Trains units: a queue, train time, spawn at the building. Training draws
    /// mana from the faction's pool while it runs. Faction-aware: a placed building
    /// trains the units of THAT faction, taking prefabs from BuildingRegistry.
    public class Barracks : Building
    {
        /// Every enabled barracks.
        public static readonly List<Barracks> All = new List<Barracks>();
        public event System.Action<Unit> UnitTrained;
        public static event System.Action<Barracks, Unit> AnyUnitTrained;

        public Transform spawnPoint;
        public int maxQueue = 10;

        [Tooltip("Fallback only (no unit catalog): unit types this building trains, in panel/hotkey order. With a catalog the list comes from the Unit Editor ('Trained at' + the owner's race).")]
        public UnitType[] trainable = { UnitType.Swordsman, UnitType.Archer, UnitType.Builder };

        readonly List<string> queue = new List<string>();

        float trainProgress;
        Vector3 rallyPoint;
        bool hasRally;
        bool padLooked;
        Renderer pad;

        /// The build-catalog ID whose trainable list applies here: a copy uses
        /// its own building ID, the original its base key.
        public string TrainingKey => IsCopy && buildingId != BaseTrainingKey ? buildingId : BaseTrainingKey;
        /// The role-named default key.
        public virtual string BaseTrainingKey => "Barracks";

        public override string BaseName => "Barracks";
        /// True only for a plain, non-copied Barracks.
        public bool IsMainHall => GetType() == typeof(Barracks) && !IsCopy;
        /// Taken from `UnitCatalog` once loaded; without a catalog only the main
        /// hall revives the Monarch.
        public bool RevivesMonarch =>
            !UnitCatalog.Available ? IsMainHall
                : UnitCatalog.MonarchRevivedAt(Races.OfFaction(faction), TrainingKey);

        public System.Collections.Generic.IReadOnlyList<string> Queue => queue;

        public string[] Trainable
        {
            get
            {
                if (UnitCatalog.Available)
                    return UnitCatalog.TrainableAt(TrainingKey, Races.OfFaction(faction))
                                      .ConvertAll(e => e.id).ToArray();
                return trainable != null ? System.Array.ConvertAll(trainable, t => t.ToString())
                                         : new string[0];
            }
        }

        /// The Monarch unit in this faction's catalog race.
        public string MonarchId => UnitCatalog.MonarchFor(Races.OfFaction(faction))?.id
                                   ?? UnitType.Monarch.ToString();

        /// <summary>
        /// The 0–1 fraction uses the queue head's train time, so it resets whenever the head
        /// changes.
        /// </summary>
        public float TrainProgress01 => queue.Count > 0 ? Mathf.Clamp01(trainProgress / Registry.TrainTime(queue[0])) : 0f;

        public bool HasRally => hasRally;
        public Vector3 RallyPoint => hasRally ? rallyPoint : DefaultRally;
        Vector3 DefaultRally
        {
            get
            {
                var sp = SpawnPosition;
                Vector3 away = sp - transform.position; away.y = 0f;
                // If the spawn point is at the building's centre there is no direction to use, so
                // it falls back to the building's forward; the rally sits 3 u past the spawn.
                return sp + (away.sqrMagnitude > 0.01f ? away.normalized : transform.forward) * 3f;
            }
        }

        /// Centre of a child renderer named "buildpad" when there is one; else the
        /// spawn point, else just in front of the footprint.
        Vector3 SpawnPosition
        {
            get
            {
                // The pad is looked up only once; a "buildpad" added later will not be found. The
                // name match ignores case and includes inactive children.
                if (!padLooked)
                {
                    padLooked = true;
                    foreach (var r in GetComponentsInChildren<Renderer>(true))
                        if (r.name.ToLowerInvariant() == "buildpad") { pad = r; break; }
                }
                if (pad != null)
                {
                    var b = pad.bounds;
                    // A renderer with empty bounds falls back to its own transform position; the
                    // height always comes from the building, not the pad.
                    Vector3 c = b.size.sqrMagnitude > 0.01f ? b.center : pad.transform.position;
                    return new Vector3(c.x, transform.position.y, c.z);
                }
                return spawnPoint
                    ? spawnPoint.position
                    : transform.position + transform.forward * (footprintRadius + 1f);
            }
        }

        static BuildingRegistry Registry => BuildingRegistry.Instance;

        protected override void OnEnable()
        {
            base.OnEnable();
            All.Add(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            All.Remove(this);
        }

        public bool CanTrain(string id)
        {
            // A Monarch needs a reviving building, this faction's own Monarch ID and a revivable
            // Monarch; it is never taken from the Trainable list.
            if (UnitCatalog.RoleOf(id) == UnitType.Monarch)
                return RevivesMonarch && id == MonarchId && Monarch.CanRevive(faction);
            return System.Array.IndexOf(Trainable, id) >= 0;
        }
        public bool CanTrain(UnitType t) => CanTrain(IdForRole(t));
        public int CountQueued(string id)
        {
            int n = 0;
            foreach (var q in queue) if (q == id) n++;
            return n;
        }
        /// Role overload: counts queued entries whose catalog role is `role`.
        public int CountQueued(UnitType role)
        {
            int n = 0;
            foreach (var q in queue) if (UnitCatalog.RoleOf(q) == role) n++;
            return n;
        }

        /// The trainable entry of `role` for this faction: own Monarch entry for
        /// Monarch, else first Trainable whose catalog role is `role`, else the
        /// raw name (old scenes without a catalog).
        public string IdForRole(UnitType role)
        {
            if (role == UnitType.Monarch) return MonarchId;
            var ids = Trainable;
            string raw = role.ToString();
            // An exact name match comes first, so a raw role name in the list beats a catalog
            // entry that has the same role.
            if (System.Array.IndexOf(ids, raw) >= 0) return raw;
            foreach (var id in ids)
                if (UnitCatalog.RoleOf(id) == role) return id;
            return raw;
        }

        public bool Enqueue(string id)
        {
            // No queueing until the building is complete, the queue has room and the registry
            // exists; queue order is training order.
            if (!completed || !CanTrain(id) || queue.Count >= maxQueue || Registry == null) return false;
            // Water unit with no water beside this barracks: it would be trained
            // then stuck forever at spawn. Refuse before anything is queued.
            if (!CanLaunch(id)) return false;
            queue.Add(id);
            return true;
        }
        public bool Enqueue(UnitType type) => Enqueue(IdForRole(type));

        /// Could a unit of `id` actually come out of this building right now?
        /// Land units always. Water units need water within footprint + 30 u.
        public bool CanLaunch(string id)
        {
            if (!MoveClass.IsWaterUnit(id)) return true;
            return MoveClass.WaterNear(transform.position, 30f + footprintRadius, out _);
        }

        // Water units spawn at the water found near the pad; land units at the
        // pad, snapped to the ground.
        Vector3 LaunchPosition(string id)
        {
            Vector3 at = SpawnPosition;
            if (MoveClass.IsWaterUnit(id))
                return MoveClass.WaterNear(at, 30f + footprintRadius, out var w) ? w : at;
            if (MoveClass.SampleGround(at, out var n, 3f)) at = n.position;
            return at;
        }

        /// Keep training `id` indefinitely by topping the queue back up as each
        /// unit finishes.
        public string RepeatId { get; private set; }
        public bool SetRepeat(string id)
        {
            if (!completed || !CanTrain(id) || UnitCatalog.RoleOf(id) == UnitType.Monarch) return false;
            RepeatId = id;
            // If a copy is already queued, nothing is added, so setting repeat never adds a
            // duplicate.
            if (CountQueued(id) == 0) Enqueue(id);
            return true;
        }
        /// Remove queued copies of `id`: all of them when it is the repeat unit
        /// (ending the repeat), else the last one. False if none queued.
        public bool CancelOne(string id)
        {
            if (RepeatId == id)
            {
                RepeatId = null;
                bool wasTraining = queue.Count > 0 && queue[0] == id;
                queue.RemoveAll(q => q == id);
                // Progress is reset only when the unit in training was removed or the queue is now
                // empty, so training of a different head carries on.
                if (wasTraining || queue.Count == 0) trainProgress = 0f;
                return true;
            }
            int i = queue.LastIndexOf(id);
            if (i < 0) return false;
            queue.RemoveAt(i);
            // Removing the last copy reaches index 0 only when that was the only copy, which means
            // it was the unit in training.
            if (i == 0) trainProgress = 0f;
            return true;
        }
        /// Remove the last queued unit. No-op when empty.
        public bool CancelLast()
        {
            if (queue.Count == 0) return false;
            queue.RemoveAt(queue.Count - 1);
            if (queue.Count == 0) trainProgress = 0f;
            return true;
        }

        /// Mana rate the current training item draws (0 when idle).
        public float CurrentDrain => completed && queue.Count > 0 && Registry != null ? Registry.TrainDrain(queue[0]) : 0f;

        /// A visual-only ghost of the current queue head (+ magic burst) shown at
        /// the spawn point while training. No colliders. Rebuilt when the head
        /// changes.
        GameObject trainee;
        string traineeId;
        BuildGhost traineeGhost;

        public void SetRally(Vector3 point)
        {
            rallyPoint = point;
            hasRally = true;
        }

        /// Net puppet hook.
        public float NetTrainProgress => trainProgress;

        public void NetSetQueue(System.Collections.Generic.List<string> q, float progress,
                                string repeat, bool rally, Vector3 rallyAt)
        {
            queue.Clear();
            queue.AddRange(q);
            trainProgress = progress;
            RepeatId = string.IsNullOrEmpty(repeat) ? null : repeat;
            hasRally  = rally;
            if (rally) rallyPoint = rallyAt;
        }

        void Update()
        {
            // Puppets do not train: queue and progress come from the host through NetSetQueue.
            if (TAKSuccessor.Networking.Net.Puppet) return;

            // Repeat keeps exactly one spare copy queued at a time.
            if (completed && queue.Count == 0 && RepeatId != null && CanTrain(RepeatId))
                queue.Add(RepeatId);
            if (!completed || queue.Count == 0 || Registry == null) return;
            // Progress scales with the share of the drain the pool serves.
            trainProgress += Time.deltaTime * ManaPool.DrawFor(faction, Registry.TrainDrain(queue[0]));
            if (trainProgress >= Registry.TrainTime(queue[0]))
            {
                string id = queue[0];
                // The head is removed before Spawn, so UnitTrained handlers already see the
                // updated queue.
                queue.RemoveAt(0);
                trainProgress = 0f;
                Spawn(id);
                // The repeat refills AFTER the spawn, and only when no copy is
                // queued any more.
                if (RepeatId != null && CountQueued(RepeatId) == 0
                    && queue.Count < maxQueue && CanTrain(RepeatId))
                    queue.Add(RepeatId);
            }
        }

        void LateUpdate()
        {
            bool show = completed && IsAlive && queue.Count > 0 && Registry != null && IsShown;
            if (!show) { ClearTrainee(); return; }
            // The ghost is rebuilt whenever the head changes, for example after a cancel, so it
            // always shows the unit being trained.
            if (trainee == null || traineeId != queue[0]) { ClearTrainee(); MakeTrainee(queue[0]); }
            if (traineeGhost)
                traineeGhost.SetProgress(trainProgress / Mathf.Max(0.01f, Registry.TrainTime(queue[0])));
        }

        void MakeTrainee(string id)
        {
            var unit = Registry.UnitPrefab(faction, id);
            if (unit == null) return;
            // Hologram ghost: no colliders, team-coloured, with a magic burst
            // sized to the unit at the spawn point.
            var go = UnitSite.Preview(unit);
            go.name = "Summoning_" + unit.name;
            // Colliders are removed so the preview can't block units or take clicks.
            foreach (var c in go.GetComponentsInChildren<Collider>()) Object.Destroy(c);
            Vector3 at = LaunchPosition(id);
            go.transform.SetPositionAndRotation(at, transform.rotation);
            TeamPaint.Apply(go, faction);
            traineeGhost = go.AddComponent<BuildGhost>();
            traineeGhost.Apply(go.transform);
            Bounds b = new Bounds(at, Vector3.zero);
            bool got = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>()) { if (got) b.Encapsulate(r.bounds); else { b = r.bounds; got = true; } }
            // The effect radius is the larger of the unit's body radius and 80% of its widest
            // horizontal extent, or 0.6 with no renderers; the height is at least 1, or 2 with no
            // renderers.
            float rad = Mathf.Max(unit.bodyRadius, got ? Mathf.Max(b.extents.x, b.extents.z) * 0.8f : 0.6f);
            float hgt = got ? Mathf.Max(1f, b.max.y - at.y) : 2f;
            BuildMagic.On(go, go.transform, rad, hgt, false);
            trainee = go;
            traineeId = id;
        }

        void ClearTrainee()
        {
            if (trainee) Object.Destroy(trainee);
            trainee = null;
            traineeId = null;
            traineeGhost = null;
        }

        void OnDestroy() => ClearTrainee();

        void Spawn(string id)
        {
            var unit = Registry.UnitPrefab(faction, id);
            if (unit == null) return;
            // Land units spawn at the pad; water units at the water found nearby.
            // A water unit without a rally point pushes off away from the building.
            Vector3 at = LaunchPosition(id);
            var inst = Object.Instantiate(unit, at, transform.rotation);
            inst.name = unit.name;
            inst.faction = faction;
            // A random spread of up to 1.2 u stops trained units piling onto one exact rally spot.
            Vector2 jitter = UnityEngine.Random.insideUnitCircle * 1.2f;
            if (MoveClass.IsWaterUnit(id) && !hasRally)
            {
                Vector3 away = at - transform.position; away.y = 0f;
                inst.MoveTo(at + (away.sqrMagnitude > 0.01f ? away.normalized : transform.forward) * 4f);
            }
            else
            {
                inst.MoveTo(RallyPoint + new Vector3(jitter.x, 0f, jitter.y));
            }
            UnitTrained?.Invoke(inst);
            AnyUnitTrained?.Invoke(this, inst);
        }
    }
}
