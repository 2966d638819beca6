using System.Collections.Generic;
using System.IO;
using System.Linq;
using TAKSuccessor.Buildings;
using TAKSuccessor.Economy;
using TAKSuccessor.Maps;
using TAKSuccessor.Networking;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// The host's pre-game setup: the match options, the player slots and the map,
    /// plus the menu screens and the online lobby that lead up to a match.
    /// Shown before the match starts, when the host has not pressed Start yet.
    /// </summary>
    public class MatchSettings : MonoBehaviour
    {
        /// <summary>One player in the match.</summary>
        [System.Serializable]
        public class PlayerSlot
        {
            /// <summary>
            /// Stored as an int in PlayerPrefs. LoadSlots clamps the stored number to 0..2 before
            /// casting it, and FixSlots and the seat buttons switch the value between Human, AI and
            /// Closed.
            /// </summary>
            public SlotType type;
            /// <summary>Index into Players.Palette.</summary>
            [Tooltip("Index into Players.Palette.")]
            public int color;
            /// <summary>
            /// The setup screens cycle it as ((int)race + step + Races.Count) % Races.Count, so it
            /// wraps in both directions. A race from saved settings is read back through
            /// Races.FromIndex.
            /// </summary>
            public Race race;
            /// <summary>
            /// MemberwiseClone makes a shallow copy, and every field here is a value type, so the
            /// copy can be edited without touching the inspector slot it came from.
            /// </summary>
            public PlayerSlot Clone() { return (PlayerSlot)MemberwiseClone(); }
            /// <summary>
            /// 1-based. FixSlots clamps it to 1..Players.MaxTeams, and the team buttons wrap within
            /// that range. The screens' hints treat players on the same team as allies.
            /// </summary>
            [Range(1, Players.MaxTeams)] public int team = 1;
        }

        /// <summary>
        /// Awake replaces this inspector value with the saved one when a saved value exists. Other
        /// code reads it through the static MonarchExpendable, which reports true when no
        /// MatchSettings exists.
        /// </summary>
        [Tooltip("Expendable: losing the Monarch removes his mana and he can be revived " +
                 "at a Barracks. Otherwise his death loses the match.")]
        public bool monarchExpendable = true;

        /// <summary>
        /// Read by BeginMatch and SetUpPlayers. When false, each active side is stripped down to
        /// its Monarch. When true, the scene's units stay and each active side also gets a finished
        /// Barracks and 13 units.
        /// </summary>
        [Tooltip("Also start with a finished Barracks and a small army (for quick testing).")]
        public bool startWithArmy = false;

        /// <summary>
        /// TakAwake turns this off for a restart requested through RestartMatch. When it is off,
        /// Awake leaves the game running and Start calls BeginMatch at once.
        /// </summary>
        [Tooltip("Show the host setup screen at the start (pauses the game until Start is pressed).")]
        public bool showSetupScreen = true;

        /// <summary>The 8 player slots (index = faction). Slot 0 is the local player.</summary>
        [Tooltip("The 8 player slots (index = faction). Slot 0 is the local player.")]
        public PlayerSlot[] slots;

        /// <summary>
        /// Set in Awake and restored in OnEnable if it was cleared. OnDestroy clears it only when
        /// it points at the object being destroyed, so destroying a second copy does not drop the
        /// live one.
        /// </summary>
        public static MatchSettings Instance { get; private set; }

        /// <summary>
        /// Static, so listeners can subscribe before the scene's MatchSettings exists. It is raised
        /// as the last step of BeginMatch, after Monarchs, AI brains and armies are in place.
        /// </summary>
        public static event System.Action MatchStarted;

        /// <summary>
        /// Fallback values for a slot with no inspector entry: faction 0 is Human, faction 1 is AI
        /// and the rest are Closed. Team is f + 1 and colour is f, each clamped into its valid
        /// range. For example, faction 2 gets team 3 and colour 2 when MaxTeams is at least 3 and
        /// the palette has at least 3 entries.
        /// </summary>
        public static PlayerSlot DefaultSlot(int f)
        {
            return new PlayerSlot
            {
                type  = f == 0 ? SlotType.Human : f == 1 ? SlotType.AI : SlotType.Closed,
                team  = Mathf.Clamp(f + 1, 1, Players.MaxTeams),
                color = Mathf.Clamp(f, 0, Players.Palette.Length - 1),
                race  = Race.Race1,
            };
        }

        // Runs before the first Start/Update, so the pause and the host's slots
        // are in place before anything else runs.
        void Awake()
        {
            // Set before anything else here, so code run by the calls below can already reach this
            // object through Instance.
            Instance = this;
            // Saved bools are stored as 0 or 1. The inspector value, turned into 0 or 1, is the
            // default when no key has been saved.
            monarchExpendable = PlayerPrefs.GetInt("TAK.MonarchExpendable", monarchExpendable ? 1 : 0) == 1;
            startWithArmy     = PlayerPrefs.GetInt("TAK.StartWithArmy",     startWithArmy ? 1 : 0) == 1;
            // Rebuilds slots from the inspector array and the saved prefs, then validates them
            // with FixSlots.
            LoadSlots();
            // This must run before the showSetupScreen test below. TakAwake may turn the screen
            // off for a restart; it also hooks the network events and may switch the page to the
            // lobby room.
            TakAwake();
            if (showSetupScreen)
            {
                // OnGUI draws the menus only while InSetup is true. Setting timeScale to 0 freezes
                // Time.time and scaled updates, which is why the menus time their animations and
                // double-clicks with Time.unscaledTime.
                InSetup = true;
                Time.timeScale = 0f;
            }
            else InSetup = false;
        }

        /// <summary>
        /// Covers a component that is re-enabled after Instance was cleared; it never replaces an
        /// existing Instance.
        /// </summary>
        void OnEnable() { if (Instance == null) Instance = this; }

        void Start()
        {
            // Start runs after every Awake in the scene, so the mana pools, AI brains and units
            // that BeginMatch copies or removes already exist.
            if (!showSetupScreen) BeginMatch();
        }

        /// <summary>Players in this match. The slider is clamped to this.</summary>
        public static int SlotCount { get { return Mathf.Clamp(MapLoader.MaxPlayers, 2, Players.MaxPlayers); } }

        void OnDestroy()
        {
            // Only the current instance undoes the pause and clears InSetup, so the shared static
            // state is reset when the live setup object goes away.
            if (Instance == this) { Instance = null; InSetup = false; Time.timeScale = 1f; }
            // Unsubscribes from the static network events whether or not this was the Instance;
            // otherwise a static event would keep holding a handler on the destroyed component.
            NetDestroy();
        }

        public static Race RaceOf(int faction)
        {
            // A negative faction skips the slot lookup and gets Race1.
            if (faction < 0) return Race.Race1;
            return Players.Slot(faction).race;
        }

        void SaveChoices()
        {
            if (Net.Active) return; // a session's slots and map belong to that session, not to the player
            PlayerPrefs.SetInt("TAK.MonarchExpendable", monarchExpendable ? 1 : 0);
            PlayerPrefs.SetInt("TAK.StartWithArmy", startWithArmy ? 1 : 0);
            // Keys are per slot index. For example, slot 3 writes TAK.Slot3.Type, TAK.Slot3.Team,
            // TAK.Slot3.Color and TAK.Slot3.Race, which are the same keys LoadSlots reads.
            for (int i = 0; i < slots.Length; i++)
            {
                PlayerSlot s = slots[i];
                PlayerPrefs.SetInt("TAK.Slot" + i + ".Type", (int)s.type);
                PlayerPrefs.SetInt("TAK.Slot" + i + ".Team", s.team);
                PlayerPrefs.SetInt("TAK.Slot" + i + ".Color", s.color);
                PlayerPrefs.SetInt("TAK.Slot" + i + ".Race", (int)s.race);
            }
            // Writes the prefs to disk now, so the choices survive even if the game closes right
            // after a match starts or a map reload.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Builds a new slots array. Each entry starts as a clone of the inspector slot or as
        /// DefaultSlot, any saved pref then overrides its field, and FixSlots repairs whatever is
        /// out of range or clashing.
        /// </summary>
        void LoadSlots()
        {
            // The inspector's array, used only as the source of defaults. It may be null, shorter
            // than MaxPlayers, or hold null entries.
            PlayerSlot[] old = slots;
            // Always Players.MaxPlayers entries, so the slot index equals the faction for every
            // seat the code loops over.
            slots = new PlayerSlot[Players.MaxPlayers];
            for (int i = 0; i < slots.Length; i++)
            {
                PlayerSlot s = old != null && i < old.Length && old[i] != null ? old[i].Clone() : DefaultSlot(i);
                // Clamped to 0..2, so an out-of-range stored number still casts to one of the
                // first three SlotType values.
                s.type  = (SlotType)Mathf.Clamp(PlayerPrefs.GetInt("TAK.Slot" + i + ".Type", (int)s.type), 0, 2);
                s.team  = PlayerPrefs.GetInt("TAK.Slot" + i + ".Team", s.team);
                s.color = PlayerPrefs.GetInt("TAK.Slot" + i + ".Color", s.color);
                int legacyRace = PlayerPrefs.GetInt("TAK.Race" + i, (int)s.race); // the old test screen's sides
                // The per-slot race key wins. Without it the legacy TAK.Race key is used, and
                // without both the slot's current race is kept.
                s.race  = Races.FromIndex(PlayerPrefs.GetInt("TAK.Slot" + i + ".Race", legacyRace));
                slots[i] = s;
            }
            // Needed because the values read from prefs can hold duplicate colours, a human in a
            // seat other than 0, or seats this map cannot host.
            FixSlots();
        }

        /// <summary>Keeps the slots valid: the local player is human, everyone else is at least a
        /// computer, and nobody shares a colour with another player.</summary>
        void FixSlots()
        {
            // Seats at or beyond this count are closed below, even if they were saved as open.
            int count = SlotCount;
            // Colours already taken by earlier open seats. Seats are handled in index order, so
            // the lower seat keeps a contested colour.
            HashSet<int> used = new HashSet<int>();
            for (int i = 0; i < slots.Length; i++)
            {
                PlayerSlot s = slots[i];
                // Offline, seat 0 is forced to Human and any other Human becomes AI. While
                // Net.Active this step is skipped, because the lobby owns the seat types.
                if (i == 0 && !Net.Active) s.type = SlotType.Human;
                else if (s.type == SlotType.Human && !Net.Active) s.type = SlotType.AI;
                // Only seats that have a start on this map can play.
                if (i >= count || !MapLoader.HasStart(i)) s.type = SlotType.Closed;
                // Team and colour are clamped for every seat, closed or not, so a seat opened
                // later starts from in-range values that can safely index Players.Palette.
                s.team  = Mathf.Clamp(s.team, 1, Players.MaxTeams);
                s.color = Mathf.Clamp(s.color, 0, Players.Palette.Length - 1);
                // Closed seats neither claim a colour nor get moved. Example: seats 0 and 1 both
                // saved with colour 3, and colour 4 free: seat 0 keeps 3 and seat 1 is moved to 4.
                if (s.type != SlotType.Closed)
                {
                    if (used.Contains(s.color)) s.color = NextFreeColor(s.color, used);
                    used.Add(s.color);
                }
            }
            // A match needs at least one opponent.
            if (count >= 2 && slots[1].type == SlotType.Closed && ActiveCount() < 2) slots[1].type = SlotType.AI;
        }

        /// <summary>
        /// Counts every non-Closed slot in the whole array, not only those below SlotCount. Once
        /// FixSlots has run, seats beyond SlotCount are Closed, so both counts agree.
        /// </summary>
        int ActiveCount()
        {
            int n = 0;
            foreach (PlayerSlot s in slots) if (s.type != SlotType.Closed) n++;
            return n;
        }

        /// <summary>
        /// Walks the palette forward from the colour after from, wrapping at the end, and returns
        /// the first colour not in used. Example: with an 8-colour palette, from = 7 and used = {0,
        /// 7}, it tries 0 (taken) and returns 1. If every colour is taken it returns from
        /// unchanged.
        /// </summary>
        static int NextFreeColor(int from, HashSet<int> used)
        {
            int n = Players.Palette.Length;
            for (int i = 1; i <= n; i++)
            {
                int c = (from + i) % n;
                if (!used.Contains(c)) return c;
            }
            return from;
        }

        /// <summary>Gives every participating player a mana pool and, for the
        /// computer players, a brain, each using the race it chose.</summary>
        void SetUpPlayers()
        {
            // Faction 0's pool is the template that every missing pool is copied from. When
            // faction 0 has no pool, no pools are created.
            ManaPool sample = ManaPool.For(0);
            // Takes any one EnemyAI in the scene (the search is unsorted), whatever its faction,
            // as the source of the settings copied into new brains.
            EnemyAI aiTemplate = FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).FirstOrDefault();
            for (int f = 0; f < Players.MaxPlayers; f++)
            {
                // Inactive factions were already emptied by RemoveClosedPlayers and get nothing
                // here.
                if (!Players.Active(f)) continue;
                if (ManaPool.For(f) == null && sample != null)
                {
                    GameObject go = new GameObject("ManaPool " + Players.NameOf(f));
                    // The object is deactivated before AddComponent, so the new ManaPool's Awake
                    // and OnEnable wait until activation. By then the copied fields and the
                    // faction are already set.
                    go.SetActive(false);
                    go.transform.SetParent(sample.transform, false);
                    ManaPool pool = go.AddComponent<ManaPool>();
                    // The JsonUtility round trip copies the template's serialized fields onto the
                    // new pool. The faction is overwritten afterwards so the copy does not keep
                    // faction 0.
                    JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(sample), pool);
                    pool.faction = f;
                    go.SetActive(true);
                }
                // Runs before PlaceMonarch and spares the side's current Monarch, so that Monarch
                // can then be swapped for the race's own kind in the same spot.
                if (!startWithArmy) ClearForMonarchOnly(f);
                // force is true exactly when the side was just cleared. Destroy only takes effect
                // later in the frame, so the units just removed would still pass PlaceMonarch's
                // living-units test and would block the new Monarch.
                PlaceMonarch(f, !startWithArmy);
                // A brain is added only for an AI seat that has no enabled brain on that faction
                // yet. An enabled scene brain for the seat is left as it is.
                if (Players.IsAI(f) &&
                    !FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).Any(a => a.aiFaction == f && a.enabled))
                {
                    GameObject go = new GameObject("EnemyAI " + Players.NameOf(f));
                    EnemyAI brain = go.AddComponent<EnemyAI>();
                    // Copies the template's serialized settings before aiFaction is assigned, so
                    // the template's own faction is not carried over.
                    if (aiTemplate != null) JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(aiTemplate), brain);
                    brain.aiFaction = f;
                    brain.enabled = true;
                }
            }
        }

        /// <summary>Gives a side its race's Monarch, replacing a Monarch of another kind.</summary>
        static void PlaceMonarch(int f, bool force = false)
        {
            // Nothing happens for a side whose race has no Monarch prefab at all.
            Unit prefab = RaceMonarchPrefab(f);
            if (prefab == null) return;
            Monarch current = Monarch.For(f);

            Vector3 at;
            Quaternion rotation;
            if (current != null)
            {
                // A matching unit Id means the side already has the right kind of Monarch, so that
                // object is kept untouched.
                if (current.Unit.Id == prefab.Id) return; // already right
                at = current.transform.position;
                rotation = current.transform.rotation;
                // A Monarch of another kind is replaced on the same spot and with the same facing.
                // Destroy is deferred, so the old and new objects briefly exist together within
                // this frame.
                Destroy(current.gameObject);
            }
            else
            {
                // Unless forced, only a side with no living units gets one.
                if (!force && Unit.All.Any(u => u != null && u.faction == f && u.IsAlive)) return;
                // With no Monarch yet, the new one goes to the map's start point for the side,
                // moved onto the navmesh within 4 units.
                at = Ground(MapLoader.StartPosition(f), 4f);
                rotation = MapLoader.StartRotation(f);
            }

            Unit m = Instantiate(prefab, at, rotation);
            m.name = Players.NameOf(f) + " " + prefab.DisplayName;
            m.faction = f;
        }

        /// <summary>The Monarch a player's race begins the match with: the
        /// Monarch that trains at that race's barracks, else any row of that race,
        /// else any Monarch at all.</summary>
        static Unit RaceMonarchPrefab(int f)
        {
            // The slot's race as an int, compared with each catalogue entry's race. Entries whose
            // race is below zero are handled specially in the fallback choice below.
            int race = (int)Players.Slot(f).race;
            UnitCatalog cat = UnitCatalog.Instance;
            Unit fallback = null, sameRace = null;
            if (cat != null)
                foreach (UnitCatalog.Entry e in cat.units)
                {
                    // Only Monarch rows that have a prefab for this faction are considered, so a
                    // row with no prefab for this side can never be chosen.
                    if (e == null || e.role != UnitType.Monarch) continue;
                    if (e.Prefab(f) == null) continue;
                    // A same-race row that names any trainedAt building is returned at once. Other
                    // same-race rows only fill sameRace, and only the first one seen is kept.
                    if (e.race == race)
                    {
                        if (!string.IsNullOrEmpty(e.trainedAt) || !string.IsNullOrEmpty(e.trainedAt2)
                            || !string.IsNullOrEmpty(e.trainedAt3)) return e.Prefab(f);
                        if (sameRace == null) sameRace = e.Prefab(f);
                    }
                    else if (fallback == null || e.race < 0) fallback = e.Prefab(f);
                }
            // Order of preference: a same-race row trained at some building, then the first
            // same-race row, then the fallback from other races, then the BuildingRegistry's
            // Monarch prefab. In the fallback, any row with race below zero replaces an earlier
            // pick; otherwise the first other-race row stays.
            if (sameRace != null) return sameRace;
            if (fallback != null) return fallback;
            return BuildingRegistry.Instance ? BuildingRegistry.Instance.UnitPrefab(f, UnitType.Monarch) : null;
        }

        /// <summary>"Monarch Only": removes everything a side begins with besides its Monarch.</summary>
        static void ClearForMonarchOnly(int f)
        {
            // The side's Monarch is looked up first and skipped by comparing GameObjects. Every
            // other unit of the side is destroyed.
            Monarch keep = Monarch.For(f);
            int removed = 0;
            // Loops over ToArray snapshots, so it does not enumerate the live collections while
            // objects are being destroyed.
            foreach (Unit u in Unit.All.ToArray())
            {
                if (u == null || u.faction != f) continue;
                if (keep != null && u.gameObject == keep.gameObject) continue;
                Destroy(u.gameObject);
                removed++;
            }
            // Buildings are removed without exception, so a side in Monarch Only keeps no building
            // at all.
            foreach (Building b in Building.AllBuildings.ToArray())
            {
                if (b == null || b.faction != f) continue;
                Destroy(b.gameObject);
                removed++;
            }
            // Logs only when something was actually removed.
            if (removed > 0) Debug.Log("[Match] " + Players.NameOf(f) + ": Monarch Only - removed " + removed + " other units/buildings.");
        }

        /// <summary>Closed seats keep no units, buildings or AI - the player there has nothing.</summary>
        void RemoveClosedPlayers()
        {
            // Runs over every faction index up to Players.MaxPlayers, not just SlotCount, so
            // closed seats beyond this map's player count are emptied too.
            for (int f = 0; f < Players.MaxPlayers; f++)
            {
                if (Players.Active(f)) continue;
                int removed = 0;
                foreach (Unit u in Unit.All.ToArray()) if (u != null && u.faction == f) { Destroy(u.gameObject); removed++; }
                foreach (Building b in Building.AllBuildings.ToArray()) if (b != null && b.faction == f) { Destroy(b.gameObject); removed++; }
                // Brains of a closed faction are disabled rather than destroyed. SetUpPlayers only
                // counts enabled brains, so these are not counted there.
                foreach (EnemyAI ai in FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
                    if (ai.aiFaction == f) ai.enabled = false;
                if (removed > 0) Debug.Log("[Match] " + Players.NameOf(f) + " is closed: removed " + removed + " units/buildings.");
            }
            // Second pass: a brain whose faction is active but whose seat is not an AI seat is
            // disabled, so it does not drive that side.
            foreach (EnemyAI ai in FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
                if (Players.Active(ai.aiFaction) && !Players.IsAI(ai.aiFaction)) ai.enabled = false;
        }

        /// <summary>True while the setup screen is up and the game is paused.</summary>
        public static bool InSetup { get; private set; }
        /// <summary>When the match started; 0 until Start is pressed.</summary>
        public static float MatchStartTime { get; private set; }

        /// <summary>
        /// True when no MatchSettings exists, so code running outside a set-up match treats the
        /// Monarch as expendable.
        /// </summary>
        public static bool MonarchExpendable { get { return Instance == null || Instance.monarchExpendable; } }

        /// <summary>Called when the host presses Start (or immediately when showSetupScreen is off).</summary>
        public void BeginMatch()
        {
            // Saved first. SaveChoices does nothing while Net.Active, so an online session's
            // settings never overwrite the player's own saved ones.
            SaveChoices();
            // Unpauses before any units are placed. MatchStartTime reads Time.time, which stays 0
            // until the first unpaused frame, and is otherwise unchanged until this point.
            InSetup = false;
            Time.timeScale = 1f;
            MatchStartTime = Time.time;
            // Validated again, because the menus or NetLobby.ApplyTo may have changed the slots
            // since the last FixSlots.
            FixSlots();
            // The order matters here. Closed sides are emptied and their brains disabled before
            // SetUpPlayers, whose enabled-brain test and Monarch placement would otherwise still
            // see them.
            RemoveClosedPlayers();
            SetUpPlayers();
            // Armies are spawned after SetUpPlayers, so its Monarch-only clearing cannot remove
            // them; that clearing is skipped anyway when startWithArmy is on.
            if (startWithArmy) SpawnStartingArmies();
            // Called after every new object above has been spawned, so they are included in the
            // repaint.
            TeamPaint.RepaintAll();
            Debug.Log("[Match] Started on " + (MapLoader.Current != null ? "map '" + MapLoader.Current.name + "'" : "the test battlefield") +
                      ". Monarch " +
                      (monarchExpendable ? "expendable (revivable)" : "NOT expendable (loss = defeat)") + ", " +
                      (startWithArmy ? "Monarch + army" : "Monarch only") +
                      ", players: " + PlayersSummary() + ".");
            // Raised only after all the steps above, so listeners see the final set of players and
            // units.
            MatchStarted?.Invoke();
        }

        /// <summary>Monarch + army: every participating player gets a
        /// finished Barracks and a small army.</summary>
        void SpawnStartingArmies()
        {
            // Without a BuildingRegistry, no armies are spawned at all.
            BuildingRegistry reg = BuildingRegistry.Instance;
            if (reg == null) return;
            // Loops only up to SlotCount; seats beyond it were closed by FixSlots.
            for (int f = 0; f < SlotCount; f++)
            {
                if (!Players.Active(f)) continue;
                Quaternion rot = MapLoader.StartRotation(f);
                Vector3 start = MapLoader.StartPosition(f);
                // Directions come from the start rotation, so each army is laid out relative to
                // the way its side faces.
                Vector3 fwd = rot * Vector3.forward, right = rot * Vector3.right;

                // The Barracks stands 7 units behind the start point. The unit rows go ahead of
                // the start point at 8, 5.8 and 3.4 units, so the Monarch's start spot lies
                // between the Barracks and the rows.
                Vector3 bPos = Ground(start - fwd * 7f, 4f);
                Barracks b = Building.Place<Barracks>(reg.BarracksPrefab(f), bPos, rot, f);
                // Place may return nothing; only a Barracks that was placed is finished instantly.
                if (b) b.CompleteInstantly();

                // 6 swordsmen, 5 archers and 2 builders make the 13 units that the option texts
                // mention.
                Row(reg.UnitPrefab(f, UnitType.Swordsman), f, 6, 1.6f, start + fwd * 8f, right, rot);
                Row(reg.UnitPrefab(f, UnitType.Archer),    f, 5, 1.6f, start + fwd * 5.8f, right, rot);
                Row(reg.UnitPrefab(f, UnitType.Builder),   f, 2, 2.5f, start + fwd * 3.4f, right, rot);
            }
        }

        /// <summary>A point on the navmesh near p (or p itself when none is near).</summary>
        static Vector3 Ground(Vector3 p, float search)
        {
            // First snaps the point to the map's ground, then takes the nearest navmesh point
            // within search units. With no navmesh nearby, the snapped point is used.
            p = MapGround.Snap(p);
            return MoveClass.SampleGround(p, out NavMeshHit hit, search) ? hit.position : p;
        }

        /// <summary>
        /// Lays count units in a line centred on centre along right, spacing apart. Example: count
        /// 6 with spacing 1.6 gives offsets -4, -2.4, -0.8, 0.8, 2.4 and 4. A null prefab spawns
        /// nothing.
        /// </summary>
        static void Row(Unit prefab, int faction, int count, float spacing, Vector3 centre, Vector3 right, Quaternion rot)
        {
            if (prefab == null) return;
            float start = -(count - 1) * spacing * 0.5f;
            for (int i = 0; i < count; i++)
            {
                Vector3 raw = centre + right * (start + i * spacing);
                Vector3 pos = Ground(raw, 3f);
                Unit u = Object.Instantiate(prefab, pos, rot);
                // Each point is grounded on its own, so a row follows uneven ground. The instance
                // is renamed to the prefab's name, which drops the (Clone) suffix Instantiate
                // adds.
                u.name = prefab.name;
                u.faction = faction;
            }
        }

        // ---- On-screen setup UI (OnGUI, so it shows without any UI objects in the scene) ----

        GUIStyle titleStyle, textStyle, optStyle, optOnStyle, startStyle, smallLabelStyle, choiceStyle, choiceOnStyle;
        /// <summary>
        /// Full paths from MapLibrary.List. mapFiles[i] is entry i + 1 in the map lists, because
        /// entry 0 is the built-in test battlefield.
        /// </summary>
        List<string> mapFiles;
        /// <summary>
        /// Display labels in the same order as mapFiles, filled by RefreshMapList.
        /// </summary>
        string[] mapNames;
        bool showSettings;
        float measuredH;   // the menu's natural height, from the last frame's Layout pass
        const float RowH = 32f, CtlH = 28f; // one player row: label, then a two-line button

        /// <summary>
        /// Draws four graphics options in two columns and moves y down by 78 in total. Each Choice
        /// returns -1 unless a different button was clicked, so a setting is only written on a real
        /// change.
        /// </summary>
        void GraphicsRows(ref float y, float x, float cw)
        {
            GUI.Label(new Rect(x, y, cw, 22), "Graphics", textStyle);
            y += 26;
            // Half of the content width left after the 16-unit gap between the two columns.
            float half = (cw - 16f) / 2f;
            int p = Choice(new Rect(x, y, half, 30), "Edge smoothing", GraphicsOptions.MsaaNames, GraphicsOptions.Msaa);
            if (p >= 0) GraphicsOptions.Msaa = p;
            p = Choice(new Rect(x + half + 16, y, half, 30), "Extra smoothing", GraphicsOptions.OnOff, GraphicsOptions.Smaa ? 1 : 0);
            if (p >= 0) GraphicsOptions.Smaa = p == 1;
            y += 36;
            p = Choice(new Rect(x, y, half, 30), "Shadow distance", GraphicsOptions.ShadowNames, GraphicsOptions.Shadows);
            if (p >= 0) GraphicsOptions.Shadows = p;
            p = Choice(new Rect(x + half + 16, y, half, 30), "Detail", GraphicsOptions.DetailNames, GraphicsOptions.Detail);
            if (p >= 0) GraphicsOptions.Detail = p;
            y += 42;
        }

        /// <summary>A row of radio buttons; labels that don't fit shrink rather than getting cut off.</summary>
        int Choice(Rect r, string label, string[] names, int current)
        {
            // A fixed 112-unit label column; the buttons share the rest. Example: r.width 270 with
            // four names gives (270 - 112 - 3 * 4) / 4 = 36.5 units per button.
            float lw = 112;
            // The small label style is created from textStyle the first time it is needed, after
            // OnGUI has built textStyle.
            GUI.Label(new Rect(r.x, r.y + 5, lw, r.height), label, smallLabelStyle ?? (smallLabelStyle = new GUIStyle(textStyle) { fontSize = 12 }));
            float bw = (r.width - lw - (names.Length - 1) * 4) / names.Length;
            int picked = -1;
            for (int i = 0; i < names.Length; i++)
            {
                bool on = i == current;
                GUI.color = i == current ? new Color(0.55f, 1f, 0.6f) : new Color(0.75f, 0.75f, 0.75f);
                GUIStyle fit = on
                    ? (choiceOnStyle ?? (choiceOnStyle = new GUIStyle(optOnStyle) { fontSize = 12, wordWrap = false }))
                    : (choiceStyle ?? (choiceStyle = new GUIStyle(optStyle) { fontSize = 12, wordWrap = false }));
                GUIContent label1 = new GUIContent(names[i]);
                // A label wider than its button gets its own copy of the style, whose font shrinks
                // one point at a time down to 8. The shared cached styles are left untouched.
                if (fit.CalcSize(label1).x > bw)
                {
                    GUIStyle s = new GUIStyle(fit);
                    while (s.fontSize > 8 && s.CalcSize(label1).x > bw) s.fontSize--;
                    fit = s;
                }
                if (GUI.Button(new Rect(r.x + lw + i * (bw + 4), r.y, bw, r.height), label1, fit)) picked = i;
                GUI.color = Color.white;
            }
            // Clicking the already-selected button reports -1, the same as no click, so callers
            // only react to a change.
            return picked == current ? -1 : picked;
        }

        /// <summary>
        /// Rebuilds mapFiles and mapNames from the game's map folder. Callers run it when the lists
        /// are null, and the map dialog runs it each time it opens.
        /// </summary>
        void RefreshMapList()
        {
            mapFiles = MapLibrary.List(MapLibrary.GameFolder);
            mapNames = new string[mapFiles.Count];
            for (int i = 0; i < mapFiles.Count; i++)
            {
                // The file name without its extension is the label whenever the header can't be
                // read or has a blank name; a readable header gives its name, size and player
                // count instead.
                string label = Path.GetFileNameWithoutExtension(mapFiles[i]);
                // Any exception while reading a header is swallowed, so one bad file does not stop
                // the rest of the list; that entry keeps its file name.
                try
                {
                    MapData d = MapData.LoadHeader(mapFiles[i]);
                    if (d != null && !string.IsNullOrWhiteSpace(d.name))
                        label = d.name + "  (" + d.SizeText + " m, " + d.PlayerCount + "p)";
                }
                catch { }
                mapNames[i] = label;
            }
        }

        /// <summary>Picks a map and reloads the scene. "" = the test map.</summary>
        void ChooseMap(string fileName)
        {
            // Null counts as the empty test-map name. Choosing the map that is already selected
            // does nothing, so no reload happens.
            if ((fileName ?? "") == MapLibrary.Selected) return;
            // Saved before the reload, because the reload recreates this component and its Awake
            // reads the choices back from prefs.
            SaveChoices();
            MapLibrary.Selected = fileName ?? "";
            // Unpaused before loading; the reloaded scene's Awake pauses again if the setup screen
            // is on.
            Time.timeScale = 1f;
            // Reloads the active scene by its build index. A scene missing from the build list has
            // index -1, in which case scene 0 is loaded instead.
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex >= 0 ? SceneManager.GetActiveScene().buildIndex : 0);
        }

        void MapRow(ref float y, float x, float cw)
        {
            if (mapFiles == null) RefreshMapList();
            GUI.Label(new Rect(x, y, cw, 22), "Map  (" + mapFiles.Count + " in StreamingAssets/Maps - make them with TAK Map Editor)", textStyle);
            y += 26;
            // One extra entry for the test battlefield at index 0, whose file name is the empty
            // string.
            int entries = mapFiles.Count + 1;
            // Up to four columns; with fewer than four entries, each entry gets its own column.
            int cols = Mathf.Min(4, entries);
            float w = (cw - (cols - 1) * 6f) / cols;
            string sel = MapLibrary.Selected;
            for (int i = 0; i < entries; i++)
            {
                Rect r = new Rect(x + (i % cols) * (w + 6), y + (i / cols) * 38, w, RowH);
                string file = i == 0 ? "" : Path.GetFileName(mapFiles[i - 1]);
                string label = i == 0 ? "Test battlefield  (8p)" : mapNames[i - 1];
                if (Option(r, sel == file, label)) ChooseMap(file);
            }
            // Moves y down one 38-unit row for each started row, plus 8. Example: 5 map files give
            // 6 entries in 4 columns, so 2 rows, and y grows by 84.
            y += Mathf.CeilToInt((float)entries / cols) * 38f + 8f;
        }

        void OnGUI()
        {
            // Nothing is drawn once the match has begun.
            if (!InSetup) return;
            // When TakScreens is available, the TAK pages replace the plain window below entirely.
            if (TakScreens.Available) { TakSetupGUI(); return; }
            // A negative depth draws this GUI over other OnGUI scripts.
            GUI.depth = -100;

            // The styles need GUI.skin, which is only usable inside OnGUI, so they are built on
            // the first call.
            if (titleStyle == null)
            {
                titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold,
                                                            alignment = TextAnchor.MiddleCenter };
                titleStyle.normal.textColor = new Color(1f, 0.85f, 0.35f);
                textStyle  = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, wordWrap = true };
                textStyle.normal.textColor = Color.white;
                optStyle   = new GUIStyle(GUI.skin.button) { fontSize = 13, wordWrap = true,
                                                             alignment = TextAnchor.MiddleCenter };
                optOnStyle = new GUIStyle(optStyle) { fontStyle = FontStyle.Bold };
                optOnStyle.normal.textColor = optOnStyle.hover.textColor = new Color(0.4f, 1f, 0.5f);
                startStyle = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold };
            }

            // Dim the world behind the menu.
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            if (mapFiles == null) RefreshMapList();

            // The settings page replaces the match window while showSettings is on; its Back
            // button or Escape turns it off again.
            if (showSettings) { SettingsPage(); return; }

            float w = 620f;
            // An estimate of the window height from its fixed parts, the player table and the map
            // grid. It is used until a measured height is known.
            float h = 380f + PlayersTableHeight + 34f + Mathf.CeilToInt((mapFiles.Count + 1) / 4f) * 38f;
            if (measuredH > h) h = measuredH; // never shorter than the content
            // The scale fits the window into the screen with an 8-unit margin on each side and
            // never enlarges it. Example: h = 1200 on a 1080-pixel-high screen gives (1080 - 16) /
            // 1200 = 0.887.
            float scale = Mathf.Min(1f, (Screen.height - 16f) / h, (Screen.width - 16f) / w);
            // The matrix scales about the top-left corner, so the translation of half the screen
            // times (1 - scale) keeps the centred window centred.
            GUI.matrix = Matrix4x4.TRS(
                new Vector3(Screen.width * 0.5f * (1 - scale), Screen.height * 0.5f * (1 - scale), 0),
                Quaternion.identity, new Vector3(scale, scale, 1));
            // Laid out in unscaled coordinates around the screen centre; the matrix does all the
            // shrinking.
            Rect win = new Rect(Screen.width / 2f - w / 2f, Screen.height / 2f - h / 2f, w, h);
            GUI.color = new Color(0.08f, 0.09f, 0.12f, 0.95f);
            GUI.DrawTexture(win, Texture2D.whiteTexture);
            GUI.color = Color.white;

            float x = win.x + 24f, y = win.y + 14f, cw = w - 48f;
            GUI.Label(new Rect(win.x, y, w, 40), "MATCH SETUP (HOST)", titleStyle);
            y += 54f;

            GUI.Label(new Rect(x, y, cw, 22), "Monarch", textStyle);
            y += 26f;
            if (Option(new Rect(x, y, cw / 2 - 6, 58),
                monarchExpendable, "Expendable\nLosing him removes his mana; he can be revived"))
                monarchExpendable = true;
            if (Option(new Rect(x + cw / 2 + 6, y, cw / 2 - 6, 58),
                !monarchExpendable, "Not expendable\nLosing your Monarch loses the match"))
                monarchExpendable = false;
            y += 76f;

            GUI.Label(new Rect(x, y, cw, 22), "Starting forces", textStyle);
            y += 26f;
            if (Option(new Rect(x, y, cw / 2 - 6, 58),
                !startWithArmy, "Monarch Only\nClassic start: just your race's Monarch"))
                startWithArmy = false;
            if (Option(new Rect(x + cw / 2 + 6, y, cw / 2 - 6, 58),
                startWithArmy, "Monarch + army\nAlso a Barracks and 13 units (quick test)"))
                startWithArmy = true;
            y += 76f;

            // The player table and the map row each move y past what they drew, so later rows
            // follow them.
            PlayersTable(ref y, x, cw);

            MapRow(ref y, x, cw);

            y += 6;
            // BeginMatch clears InSetup, so from the next GUI event on this window is no longer
            // drawn.
            if (GUI.Button(new Rect(win.x + w / 2 - 110, y, 220, 46), "START MATCH", startStyle))
                BeginMatch();
            if (GUI.Button(new Rect(win.xMax - 24 - 120, y + 8, 120, 32), "Settings", optStyle)) showSettings = true;
            y += 62f;
            // The height actually used is recorded on Repaint and sizes the window from the next
            // frame on, so the content stays on the background.
            if (Event.current.type == EventType.Repaint) measuredH = y - win.y;
            // Reset so that GUI drawn after this is not scaled.
            GUI.matrix = Matrix4x4.identity;
        }

        void SettingsPage()
        {
            float w = 620f, h = 270f;
            // The same fit-to-screen scaling as the match window, for a fixed 620 by 270 page.
            float scale = Mathf.Min(1f, (Screen.height - 16f) / h, (Screen.width - 16f) / w);
            GUI.matrix = Matrix4x4.TRS(
                new Vector3(Screen.width * 0.5f * (1 - scale), Screen.height * 0.5f * (1 - scale), 0),
                Quaternion.identity, new Vector3(scale, scale, 1));
            Rect win = new Rect(Screen.width / 2f - w / 2f, Screen.height / 2f - h / 2f, w, h);
            GUI.color = new Color(0.08f, 0.09f, 0.12f, 0.95f);
            GUI.DrawTexture(win, Texture2D.whiteTexture);
            GUI.color = Color.white;
            float x = win.x + 24f, y = win.y + 14f, cw = w - 48f;
            GUI.Label(new Rect(win.x, y, w, 40), "SETTINGS", titleStyle);
            y += 54f;
            GraphicsRows(ref y, x, cw);
            // Back closes on a click or on Escape. For the key, the event is used so that Escape
            // does not also reach other handlers in the same pass.
            if (GUI.Button(new Rect(win.x + w / 2 - 90, y, 180, 40), "Back", startStyle) ||
                Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            { showSettings = false; if (Event.current.type == EventType.KeyDown) Event.current.Use(); }
            GUI.matrix = Matrix4x4.identity;
        }

        /// <summary>
        /// Matches PlayersTable's layout: 26 for the title and 20 for the headers (46 together),
        /// RowH for each seat, then 10. Example: 4 seats give 46 + 128 + 10 = 184.
        /// </summary>
        float PlayersTableHeight { get { return 46f + SlotCount * RowH + 10f; } }

        /// <summary>
        /// One entry per active faction for the start log: the side's name, You or AI, its team,
        /// colour name and race name, all joined by commas.
        /// </summary>
        string PlayersSummary()
        {
            List<string> parts = new List<string>();
            for (int f = 0; f < Players.MaxPlayers; f++)
            {
                if (!Players.Active(f)) continue;
                PlayerSlot s = Players.Slot(f);
                parts.Add(Players.NameOf(f) + " " + (s.type == SlotType.Human ? "You" : "AI") +
                          "/team " + s.team + "/" + Players.ColorName(f) + "/" + Races.DisplayName(s.race));
            }
            return string.Join(", ", parts);
        }

        void PlayersTable(ref float y, float x, float cw)
        {
            int maxSlots = SlotCount;
            GUI.Label(new Rect(x, y, cw, 22), "Players  (up to " + maxSlots + " on this map; same team = allies)", textStyle);
            y += 26f;
            float nameW = 62f, gap = 6f;
            // Four equal columns after the 62-unit name column, with a 6-unit gap before each.
            float colW = (cw - nameW - 4 * gap) / 4;
            GUIStyle cell = smallLabelStyle ?? (smallLabelStyle = new GUIStyle(textStyle) { fontSize = 12 });
            string[] headers = { "Player", "Team", "Colour", "Race" };
            for (int c = 0; c < 4; c++)
                GUI.Label(new Rect(x + nameW + gap + c * (colW + gap), y, colW, 18), headers[c], cell);
            y += 20f;

            // Only seats below SlotCount get a row; FixSlots has closed the rest.
            for (int f = 0; f < maxSlots; f++)
            {
                PlayerSlot s = slots[f];
                bool active = s.type != SlotType.Closed;
                bool hasStart = MapLoader.HasStart(f);
                GUI.Label(new Rect(x, y + 5, nameW, 22), Players.NameOf(f), cell);
                float cx = x + nameW + gap;

                // A seat without a start on this map shows No start, whatever its saved type.
                string kind = !hasStart ? "No start" :
                              s.type == SlotType.Human ? "You" :
                              s.type == SlotType.AI ? "Computer" : "Closed";
                // Seat 0 and seats without a start can't be toggled; Cycler returns 0 for them.
                int step = Cycler(new Rect(cx, y, colW, CtlH), kind, f > 0 && hasStart);
                if (step != 0)
                {
                    // Any click switches an AI seat to Closed; a seat of any other type becomes
                    // AI.
                    s.type = s.type == SlotType.AI ? SlotType.Closed : SlotType.AI;
                    // Closing is undone when it would leave fewer than two active seats. Example:
                    // only seats 0 and 1 are active and seat 1 is clicked; it becomes Closed, the
                    // count drops to 1, so it turns back into AI.
                    if (s.type == SlotType.Closed && ActiveCount() < 2) s.type = SlotType.AI;
                    // Re-validated at once, so a seat that has just opened gets a colour that no
                    // other open seat uses.
                    FixSlots();
                }
                cx += colW + gap;

                // Greys out and disables the team, colour and race cyclers of a closed seat.
                // GUI.enabled is restored at the end of the row.
                GUI.enabled = active;
                step = Cycler(new Rect(cx, y, colW, CtlH), active ? "Team " + s.team : "-", active);
                // Wraps within 1..MaxTeams in both directions. Example with MaxTeams 4: team 1
                // with step -1 gives ((0 - 1 + 4) % 4) + 1 = 4, and team 4 with step +1 gives 1.
                if (step != 0) s.team = ((s.team - 1 + step + Players.MaxTeams) % Players.MaxTeams) + 1;
                cx += colW + gap;

                // The colour's swatch is drawn inside the value button only for an active seat.
                step = Cycler(new Rect(cx, y, colW, CtlH), active ? Players.Palette[s.color].name : "-", active,
                              active ? (Color?)Players.Palette[s.color].color : null);
                // Moves to the next colour, in the clicked direction, that no other open seat
                // holds.
                if (step != 0) s.color = NextColorFor(f, step);
                cx += colW + gap;

                step = Cycler(new Rect(cx, y, colW, CtlH), active ? Races.DisplayName(s.race) : "-", active);
                // Wraps through Races.Count races in both directions, like the team cycler.
                if (step != 0) s.race = (Race)(((int)s.race + step + Races.Count) % Races.Count);
                GUI.enabled = true;
                y += RowH;
            }
            y += 10f;
        }

        /// <summary>Next colour (d = +1 or -1) that no other player in the match is using.</summary>
        int NextColorFor(int faction, int d)
        {
            // Steps from the slot's colour in direction d, wrapping with (c + d + n) % n, and
            // returns the first colour that no other non-Closed seat holds. Example: palette 8,
            // colour 0, d = -1 with colour 7 taken: it tries 7, then returns 6. If nothing else is
            // free, the loop comes round to the slot's own colour.
            int n = Players.Palette.Length;
            int c = slots[faction].color;
            for (int i = 0; i < n; i++)
            {
                c = (c + d + n) % n;
                bool taken = false;
                for (int f = 0; f < slots.Length; f++)
                    if (f != faction && slots[f].type != SlotType.Closed && slots[f].color == c) taken = true;
                if (!taken) return c;
            }
            return slots[faction].color;
        }

        /// <summary>"&lt; value &gt;" row. Returns -1/0/+1 for the arrows; the value button fills the middle.</summary>
        int Cycler(Rect r, string text, bool active, Color? swatch = null)
        {
            // A disabled cycler is a greyed box with no buttons and reports 0.
            if (!active)
            {
                GUI.color = new Color(0.6f, 0.6f, 0.6f);
                GUI.Box(r, text, cyclerStyle ?? (cyclerStyle = new GUIStyle(optStyle) { fontSize = 12, wordWrap = false, clipping = TextClipping.Clip }));
                GUI.color = Color.white;
                return 0;
            }
            // 20-unit arrow buttons sit at each end. The middle button also steps forward, so
            // clicking the value itself advances it.
            float a = 20f; // arrow width
            int step = 0;
            GUIStyle s = cyclerStyle ?? (cyclerStyle = new GUIStyle(optStyle) { fontSize = 12, wordWrap = false, clipping = TextClipping.Clip });
            if (GUI.Button(new Rect(r.x, r.y, a, r.height), "<", s)) step = -1;
            Rect mid = new Rect(r.x + a + 2, r.y, r.width - 2 * a - 4, r.height);
            if (GUI.Button(mid, text, s)) step = +1;
            // A colour cycler paints an 8-unit-wide swatch at the left edge of the middle button.
            if (swatch.HasValue)
            {
                GUI.color = swatch.Value;
                GUI.DrawTexture(new Rect(mid.x + 4, mid.y + 4, 8, mid.height - 8), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            if (GUI.Button(new Rect(r.xMax - a, r.y, a, r.height), ">", s)) step = +1;
            // Returns -1 from the left arrow, +1 from the middle or right button, and 0 with no
            // click.
            return step;
        }

        /// <summary>
        /// Shared by every cycler and created from optStyle on first use.
        /// </summary>
        GUIStyle cyclerStyle;

        bool Option(Rect r, bool on, string text)
        {
            GUI.color = on ? new Color(0.55f, 1f, 0.6f) : new Color(0.75f, 0.75f, 0.75f);
            // A selected option gets a check mark prefix, the bold green style and a green tint.
            // The tint is reset afterwards so later controls are not coloured.
            bool clicked = GUI.Button(r, (on ? "✔ " : "") + text, on ? optOnStyle : optStyle);
            GUI.color = Color.white;
            return clicked;
        }

        // ---- TAK's screens ----

        static Color BYInk { get { return TakScreens.InkTitle; } }

        /// <summary>A check box; its hit area reaches hitW to the right, over its label.</summary>
        static bool ByCheck(float x, float y, bool on, string tip, float hitW = 13f)
        {
            // Frame 1 of the CheckBox image is the ticked state and frame 0 the empty one. The
            // invisible button starts 2 units left of the box and is hitW + 4 wide, so a wider
            // hitW lets the label on the right be clicked too.
            TakScreens.Image("scrollbars", "CheckBox", on ? 1 : 0, x, y);
            if (TakScreens.Over(x - 2, y - 3, hitW + 4, 19)) TakScreens.Help(tip);
            return GUI.Button(TakScreens.R(x - 2, y - 3, hitW + 4, 19), GUIContent.none, GUIStyle.none);
        }

        /// <summary>A radio button with its label; clicking the label picks it too.</summary>
        static bool ByRadio(float x, float y, bool on, string label, float labelX, float labelW, string tip)
        {
            TakScreens.Image("scrollbars", "RadioButton", on ? 1 : 0, x, y);
            TakScreens.Text(labelX, y - 4, labelW, 20, label, BYInk, TextAnchor.MiddleLeft, false, false, 1f);
            // The hit area runs from 2 units left of the radio image to 2 units past the label's
            // right edge. Example: x 359 with the label at 375 and width 100 gives hitW = 375 +
            // 100 - 359 + 2 = 118.
            float hitW = labelX + labelW - x + 2;
            if (TakScreens.Over(x - 2, y - 4, hitW, 20)) TakScreens.Help(tip);
            return GUI.Button(TakScreens.R(x - 2, y - 4, hitW, 20), GUIContent.none, GUIStyle.none);
        }

        // ---- The Boneyards (online lobby): shell, console and the dialogues ----------

        enum TakPage { Main, Battle, Options, Games, HostGame, JoinIP, Room, ByLogin, ByRegister, War }
        /// <summary>
        /// The TAK pages; takPage selects which one TakSetupGUI draws on each GUI event.
        /// </summary>
        enum WarTab { Gatherings, People, Battles, Locator }
        /// <summary>
        /// A modal box over the War console; None leaves the console live.
        /// </summary>
        enum WarDialog { None, Host, Join, Progress, PageOut, PageIn, Help }
        /// <summary>
        /// Static, like takPage, so the chosen tab survives the scene reloads that a map change
        /// causes.
        /// </summary>
        static WarTab warTab = WarTab.Battles;
        /// <summary>
        /// The open dialog. ByWar dims the console and draws the dialog on top while this is not
        /// None.
        /// </summary>
        WarDialog warDialog;
        string byUser;
        bool byGuest;
        /// <summary>
        /// Index of the first visible row in the console's list panel.
        /// </summary>
        int byListFirst;
        /// <summary>
        /// The selected list row is kept by its id rather than its index, so the selection stays on
        /// the same entry when the list changes order.
        /// </summary>
        string bySelId;
        (string id, string name) pageTo;
        (string id, string from, string text) pageIn;
        /// <summary>
        /// The battle that the Join or Progress dialog shows.
        /// </summary>
        Online.Battle joinBattle;
        string byPassword = "", byPassword2 = "", byChat = "", byPageText = "", byJoinPassword = "";
        bool byReply = true;
        /// <summary>
        /// byChatFirst -1 keeps the room chat scrolled to its newest lines. bySel is recomputed
        /// from bySelId on every frame.
        /// </summary>
        int byChatFirst = -1, bySel = -1;
        /// <summary>
        /// These arrays are indexed by byGameType, bySkill and byPlayersOpt. ByHostDialog sends the
        /// chosen strings and count to Online.HostBattle.
        /// </summary>
        static readonly string[] GameTypes = { "Standard battle", "Start with an army" };
        static readonly string[] Skills = { "Novice", "Seasoned", "Expert" };
        static readonly int[] PlayerCounts = { 2, 3, 4, 8 };
        string byGameName = "", byGamePw = "";
        int byGameType;
        int bySkill;
        /// <summary>
        /// 3 selects PlayerCounts[3], which is 8.
        /// </summary>
        int byPlayersOpt = 3;
        bool byMonarchContinues = true;

        /// <summary>How a chat log is drawn: long lines wrapped at word boundaries
        /// (continuations indented), cached until the log or the width changes.</summary>
        readonly List<string> wrapped = new List<string>();
        /// <summary>
        /// Cache key for wrapped: the log's line count, its last line object and the width. -1
        /// forces the first wrap.
        /// </summary>
        int wrappedCount = -1;
        string wrappedLast;
        float wrappedWidth;

        // The Boneyards dialog to open when the War page next shows (set by OpenWarDialog).
        static string pendingDialog;
        /// <summary>
        /// Index into Online.Battles for the dialog opened through OpenWarDialog; -1 means none.
        /// </summary>
        static int pendingBattle = -1;

        /// <summary>
        /// Static, so the menu returns to the same page after a scene reload; callers set it before
        /// starting the reload.
        /// </summary>
        static TakPage takPage = TakPage.Main;
        /// <summary>
        /// The page the Options dialog returns to when it closes.
        /// </summary>
        static TakPage optionsReturn = TakPage.Main;

        // ---- The map dialog (the host picks a map) ----

        bool mapDialog;
        /// <summary>
        /// The selected entry and the first visible row. Entry 0 is the test battlefield, and entry
        /// i is mapFiles[i - 1].
        /// </summary>
        int mapDlgSel, mapDlgFirst;
        /// <summary>
        /// Time and row of the last click, used to detect a double-click on the same row.
        /// </summary>
        float mapDlgClickTime = -1f;
        int mapDlgClickRow = -1;
        /// <summary>
        /// Invoked with the chosen file name when OK picks a map other than the current one.
        /// </summary>
        System.Action<string> mapDlgPicked;
        /// <summary>
        /// Seven rows of 19 units are visible at once.
        /// </summary>
        const int MapDlgRows = 7;
        const float MapDlgRowH = 19f;

        void OpenMapDialog(System.Action<string> picked)
        {
            RefreshMapList();
            mapDialog = true;
            mapDlgPicked = picked;
            mapDlgSel = 0;
            // Preselects the current map, or the test battlefield when no file matches it.
            for (int i = 0; i < mapFiles.Count; i++)
                if (Path.GetFileName(mapFiles[i]) == MapLibrary.Selected) mapDlgSel = i + 1;
            // Scrolls so the selection is the fourth visible row where possible. Example: 20 files
            // give 21 entries; a selection of 15 gives first row 12, showing rows 12 to 18, and a
            // selection of 2 gives 0.
            mapDlgFirst = Mathf.Clamp(mapDlgSel - 3, 0, Mathf.Max(0, mapFiles.Count + 1 - MapDlgRows));
        }

        /// <summary>
        /// Public entry point that opens the map picker with the host's handler, which reloads the
        /// scene and returns to the room.
        /// </summary>
        public void ShowRoomMapDialog()
        {
            OpenMapDialog(HostPickMap);
        }

        /// <summary>"" for the test battlefield, else the map's file name.</summary>
        string MapDlgFile(int i) { return i > 0 ? Path.GetFileName(mapFiles[i - 1]) : ""; }

        /// <summary>The map's header card, cached per file.</summary>
        readonly Dictionary<string, MapData> mapHeaders = new Dictionary<string, MapData>();
        MapData MapHeader(int i)
        {
            // Entry 0 is the test battlefield, which has no header.
            if (i <= 0) return null;
            string path = mapFiles[i - 1];
            if (!mapHeaders.TryGetValue(path, out MapData d))
            {
                // A header that fails to load is cached as null, so the file is not read again on
                // every frame.
                try { d = MapData.LoadHeader(path); } catch { d = null; }
                mapHeaders[path] = d;
            }
            return d;
        }

        /// <summary>The map's pre-built terrain picture, cached per file.</summary>
        readonly Dictionary<string, Texture2D> mapPreviews = new Dictionary<string, Texture2D>();
        Texture2D MapPreview(int i)
        {
            if (i <= 0) return null;
            string path = mapFiles[i - 1];
            if (!mapPreviews.TryGetValue(path, out Texture2D t))
            {
                MapData d = MapHeader(i);
                // The preview is built from the cached header. A null header or a failure caches a
                // null picture, and the card then shows a text placeholder.
                try { t = d != null ? d.PreviewTexture() : null; } catch { t = null; }
                mapPreviews[path] = t;
            }
            return t;
        }

        /// <summary>
        /// Draws the modal map picker while mapDialog is on and returns true while it stays open.
        /// OK, Cancel, Enter, Escape and a double-click close it and return false.
        /// </summary>
        bool MapDialog()
        {
            if (!mapDialog) return false;
            if (mapFiles == null) RefreshMapList();
            Color gold = TakScreens.Gold, pale = TakScreens.Pale;
            int entries = mapFiles.Count + 1; // 0 = the test battlefield
            // Clamped on every frame, because the map list may have been refreshed to fewer
            // entries since the selection was made.
            mapDlgSel = Mathf.Clamp(mapDlgSel, 0, entries - 1);

            TakScreens.Image("mapdialogue", "MapDialogue", 0, 77, 33);
            TakScreens.Text(132, 63, 85, 20, "Name", gold, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(374, 63, 85, 20, "Map", gold, TextAnchor.MiddleLeft, true, false, 1f);

            Event e = Event.current;
            // The wheel scrolls the name list one row per notch, and the event is used so nothing
            // else scrolls as well.
            if (e.type == EventType.ScrollWheel && TakScreens.Over(130, 94, 204, 134))
            { mapDlgFirst += e.delta.y > 0 ? 1 : -1; e.Use(); }
            mapDlgFirst = Mathf.Clamp(mapDlgFirst, 0, Mathf.Max(0, entries - MapDlgRows));
            for (int r = 0; r < MapDlgRows && mapDlgFirst + r < entries; r++)
            {
                int i = mapDlgFirst + r;
                MapData d = MapHeader(i);
                string name = i == 0 ? "Test battlefield"
                    : d != null && !string.IsNullOrWhiteSpace(d.name) ? d.name
                    : Path.GetFileNameWithoutExtension(mapFiles[i - 1]);
                // A row shows the header's name, or the file name when the header is missing or
                // blank. The selected row is drawn highlighted.
                if (TakScreens.TextButton(132, 94 + MapDlgRowH * r, 175, MapDlgRowH, name, "Select map (double-click: OK)",
                                            true, TextAnchor.MiddleLeft, i == mapDlgSel) > 0)
                {
                    // Time.unscaledTime is used because timeScale is 0 during setup. Two clicks on
                    // the same row within 0.4 s count as a double-click and act like OK.
                    bool dbl = mapDlgClickRow == i && Time.unscaledTime - mapDlgClickTime < 0.4f;
                    mapDlgSel = i;
                    mapDlgClickRow = i;
                    mapDlgClickTime = Time.unscaledTime;
                    if (dbl) { MapDialogOK(); return false; /* the dialog just closed */ }
                }
            }
            // The value returned by the scroll bar becomes the first visible row.
            mapDlgFirst = TakScreens.ScrollBar("maplist", "Map2DBar", 309, 94, 24, 131, 21, mapDlgFirst, entries, MapDlgRows);

            // The selected map's card: its terrain picture, its name and size,
            // and its description.
            MapData sel = MapHeader(mapDlgSel);
            // The header and the preview both come from the per-file caches.
            Texture2D preview = MapPreview(mapDlgSel);
            Rect pr = TakScreens.R(378, 97, 128, 128);
            if (preview != null) GUI.DrawTexture(pr, preview, ScaleMode.ScaleToFit);
            else TakScreens.Text(378, 97, 128, 128, mapDlgSel == 0 ? "Test\nbattlefield" : "No picture", pale,
                                  TextAnchor.MiddleCenter, false, true, 1f);

            string info;
            // The test battlefield and unreadable files get fixed texts. A readable header lists
            // its name, size, player count, water, author and description.
            if (mapDlgSel == 0) info = "Test battlefield\nThe built-in practice ground: flat land with mana wells, up to 8 players.";
            else if (sel == null) info = Path.GetFileNameWithoutExtension(mapFiles[mapDlgSel - 1]) + "\nThis map file couldn't be read.";
            else
            {
                info = sel.name + "\nSize: " + sel.SizeText + " m     Players: " + sel.PlayerCount +
                       (sel.water ? "     Water" : "");
                if (!string.IsNullOrWhiteSpace(sel.author)) info += "\nBy " + sel.author;
                if (!string.IsNullOrWhiteSpace(sel.description)) info += "\n" + sel.description.Trim();
            }
            TakScreens.Text(139, 268, 349, 93, info, pale, TextAnchor.UpperLeft, false, true, 1f);
            // The description's bar is drawn with zero entries, so there is nothing to scroll.
            TakScreens.ScrollBar("mapinfo", "Map3DBar", 491, 266, 24, 97, 21, 0, 0, 0);

            if (TakScreens.Button("mapdialogue", "OKButton", 482, 385, 37, 52, "OK", true, 0, 1, 2)) { MapDialogOK(); return false; }
            if (TakScreens.Button("mapdialogue", "CancelButton", 121, 385, 38, 52, "Cancel", true, 0, 1, 2)) { mapDialog = false; return false; }
            TakScreens.DrawHelp(208, 412, 223, 35);

            if (e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { e.Use(); MapDialogOK(); return false; }
                if (e.keyCode == KeyCode.Escape) { e.Use(); mapDialog = false; return false; }
                // Up and Down move the selection by one entry, clamped to the list, and scroll
                // just enough to keep it visible.
                if (e.keyCode == KeyCode.UpArrow || e.keyCode == KeyCode.DownArrow)
                {
                    mapDlgSel = Mathf.Clamp(mapDlgSel + (e.keyCode == KeyCode.DownArrow ? 1 : -1), 0, entries - 1);
                    if (mapDlgSel < mapDlgFirst) mapDlgFirst = mapDlgSel;
                    if (mapDlgSel >= mapDlgFirst + MapDlgRows) mapDlgFirst = mapDlgSel - MapDlgRows + 1;
                    e.Use();
                }
            }
            return true;
        }

        void MapDialogOK()
        {
            // The dialog is closed before the callback runs, because the callback may reload the
            // scene.
            mapDialog = false;
            string file = MapDlgFile(mapDlgSel);
            // Picking the map that is already selected just closes the dialog, without a reload.
            if (file != (MapLibrary.Selected ?? "")) mapDlgPicked?.Invoke(file);
        }

        /// <summary>The host's map choice: reloads the scene on the room page.</summary>
        void HostPickMap(string file)
        {
            // Set before the reload. The static takPage brings the host back to the room page, and
            // NetAwake then announces the new map to the lobby.
            takPage = TakPage.Room;
            MapLibrary.Selected = file;
            Time.timeScale = 1f;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex >= 0 ? SceneManager.GetActiveScene().buildIndex : 0);
        }

        /// <summary>The player's name: the saved one, else the computer's user name.</summary>
        static string PlayerName
        {
            get
            {
                // A blank saved name falls back to the operating system's user name from
                // System.Environment.UserName.
                string saved = PlayerPrefs.GetString("TAK.PlayerName", "");
                return !string.IsNullOrWhiteSpace(saved) ? saved : System.Environment.UserName;
            }
            // Setting null stores an empty string, which the getter treats as unset.
            set { PlayerPrefs.SetString("TAK.PlayerName", value ?? ""); }
        }

        #region Online play

        bool netHooked;

        void NetAwake()
        {
            // Outside a battle, the Puppet and Watching flags are cleared so they do not carry
            // over into a new lobby.
            if (!Net.InBattle) { Net.Puppet = false; Net.Watching = false; }
            // netHooked stops this instance from subscribing twice. NetDestroy releases the static
            // events.
            if (netHooked) return;
            netHooked = true;
            NetLobby.Changed += OnLobbyChanged;
            NetLobby.BattleStarting += OnBattleStarting;
            NetSession.SessionEnded += OnSessionEnded;
            // After a reload while a session is up, such as a map change, the page goes straight
            // back to the room, and a host announces its map to the lobby again.
            if (Net.Active && !Net.InBattle)
            {
                takPage = TakPage.Room;
                if (Net.IsHost) NetLobby.HostMapChanged();
            }
        }

        void NetDestroy()
        {
            NetLobby.Changed -= OnLobbyChanged;
            NetLobby.BattleStarting -= OnBattleStarting;
            NetSession.SessionEnded -= OnSessionEnded;
        }

        void OnLobbyChanged()
        {
            // The callback may arrive after this component is gone or before the
            // lobby has been received - hence the guards.
            if (this == null || !Net.IsClient || !NetLobby.Received || Net.InBattle) return;
            // A client is pulled to the room page unless it has the Options dialog open.
            if (takPage != TakPage.Room && takPage != TakPage.Options) takPage = TakPage.Room;
            // Null and empty both mean the test battlefield, so they compare as equal here.
            if ((NetLobby.Map ?? "") != (MapLibrary.Selected ?? ""))
            {
                // The host picked another map: load it too, if this PC has it.
                if (!string.IsNullOrEmpty(NetLobby.Map) && !HasMapFile(NetLobby.Map))
                { TakScreens.Note("You don't have the map '" + NetLobby.Map + "'."); return; }
                // Unpauses, stores the host's map and reloads the scene; the reloaded scene's
                // NetAwake returns to the room.
                MapLibrary.Selected = NetLobby.Map;
                Time.timeScale = 1f;
                UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex >= 0 ? UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex : 0);
            }
        }

        /// <summary>
        /// Compares file names, not full paths, with the name the host sent.
        /// </summary>
        bool HasMapFile(string file)
        {
            if (mapFiles == null) RefreshMapList();
            foreach (string p in mapFiles) if (Path.GetFileName(p) == file) return true;
            return false;
        }

        void OnSessionEnded()
        {
            // Unity's overloaded null check is true for a destroyed component, which a static
            // event can still call.
            if (this == null) return;
            if (!InSetup) return; // game over: the victory banner takes over
            // Pages that need a live session fall back to the online console when signed in, and
            // to the local game list otherwise.
            if (takPage == TakPage.Room || takPage == TakPage.JoinIP || takPage == TakPage.HostGame)
                takPage = Online.SignedIn ? TakPage.War : TakPage.Games;
            if (Online.SignedIn && !string.IsNullOrEmpty(NetSession.LastError))
                Online.Log(NetSession.LastError);
            // Forgets the connect target shown by the room's connecting message.
            joinTarget = null;
        }

        void OnBattleStarting()
        {
            if (this == null) return;
            NetLobby.ApplyTo(this);  // the host's options, slots and map
            // Set before BeginMatch. From now on OnLobbyChanged ignores lobby updates, and
            // NetAwake keeps the Puppet and Watching flags.
            Net.InBattle = true;
            takPage = TakPage.Main;
            // BeginMatch then runs the same steps as a local start, on the slots and options just
            // applied from the lobby.
            BeginMatch();
            // Called after BeginMatch has placed every side's Monarch and units.
            NetSync.BeginBattle();
        }

        // ---- Finding games ----------------------------------------------------------------

        float searchStart = -1f;
        /// <summary>
        /// The search message shows for at least 1.2 s and at most 3.5 s. Example: a reply at 0.5 s
        /// ends it at 1.2 s, a reply at 2 s ends it at 2 s, and with no reply it ends at 3.5 s.
        /// </summary>
        const float SearchMin = 1.2f, SearchMax = 3.5f;

        void StartSearch(bool clear)
        {
            searchStart = Time.unscaledTime;
            // clear empties the list of found games, so Update List does not show stale entries.
            if (clear) NetSession.Instance.Finder.Games.Clear();
        }

        /// <summary>True while the search shows its message; ends early on the first reply.</summary>
        bool Searching
        {
            get
            {
                // -1 means no search is running.
                if (searchStart < 0) return false;
                float age = Time.unscaledTime - searchStart;
                // Reading this property ends the search once its time is up, by setting
                // searchStart back to -1.
                if (age >= SearchMax || (age >= SearchMin && NetSession.Instance.Finder.Games.Count > 0)) searchStart = -1f;
                return searchStart >= 0f;
            }
        }

        void SearchMessage()
        {
            TakScreens.Dark(0.4f);
            TakScreens.Image("genericdialogue", "GenericSmallBG", 0, 188, 150);
            // 1 to 3 dots, changing twice a second.
            int dots = 1 + Mathf.FloorToInt(Time.unscaledTime * 2f) % 3;
            TakScreens.Text(220, 178, 200, 114, "Searching for games" + new string('.', dots), TakScreens.Gold, TextAnchor.MiddleCenter, true, true, 1f);
            Event e = Event.current;
            // Escape ends the search early and shows the list as it stands.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { e.Use(); searchStart = -1f; }
        }

        /// <summary>
        /// gamesFrame remembers the last frame on which TakGames drew. A gap of more than two
        /// frames means the page has just been opened, which starts a fresh search.
        /// </summary>
        int gameSel = -1, gamesFrame = -10;
        int gameFirst;
        int roomChatFirst = -1;
        /// <summary>
        /// Text of the host, IP and join fields. fieldPassword is shared by the host dialog, the IP
        /// dialog and the game list.
        /// </summary>
        string fieldName, fieldGame;
        string fieldPassword = "", fieldIP = "", chatLine = "";

        // ---- The setup pages -------------

        static bool autoStartNext;
        /// <summary>
        /// First visible row of the Battle page's map list.
        /// </summary>
        int mapFirst;

        void TakAwake()
        {
            // Set by RestartMatch before its reload and cleared here, so only that one reload
            // skips the setup screen.
            if (autoStartNext)
            {
                autoStartNext = false;
                showSetupScreen = false;
            }
            NetAwake();
        }

        void TakSetupGUI()
        {
            GUI.depth = -100;
            // Each GUI event starts with no coordinate shift and a black backdrop before the page
            // draws.
            TakScreens.ResetShift();
            TakScreens.Black();
            switch (takPage)
            {
                case TakPage.Main: TakMain(); break;
                case TakPage.Battle: TakBattle(); break;
                case TakPage.Games: TakGames(); break;
                case TakPage.HostGame: TakHostDialog(); break;
                case TakPage.JoinIP: TakIPDialog(); break;
                case TakPage.Room: TakRoom(); break;
                case TakPage.ByLogin: ByLogin(); break;
                case TakPage.ByRegister: ByRegister(); break;
                case TakPage.War: ByWar(); break;
                case TakPage.Options:
                    // The page the options came from, dimmed behind the dialog.
                    if (optionsReturn == TakPage.Room)
                    {
                        // The background matches TakRoom's choice: the Boneyards battle art for a
                        // relay session, otherwise the local multiplayer art.
                        if (NetSession.ThroughRelay) TakScreens.Image("bybattleconsole", "BYBattleBG8", 0, 0, 0);
                        else TakScreens.Image("battlemultiscreens", "BattleMulti", 0, 0, 0);
                        TakScreens.Image("battlemultiscreens", "OKButton", 0, 544, 407);
                        TakScreens.Image("battlemultiscreens", "CancelButton", 0, 59, 407);
                        TakScreens.Image("battlemultiscreens", "OptionsButton", 0, 470, 406);
                    }
                    else if (optionsReturn == TakPage.Battle)
                    {
                        TakScreens.Image("battleskirmscreen", "BattleSkirm", 0, 0, 0);
                        TakScreens.Image("battleskirmscreen", "OKButton", 0, 544, 407);
                        TakScreens.Image("battleskirmscreen", "CancelButton", 0, 59, 407);
                        TakScreens.Image("battleskirmscreen", "OptionsButton", 0, 470, 406);
                        TakScreens.Image("battleskirmscreen", "MapButton", 2, 113, 406);
                    }
                    else
                    {
                        TakScreens.Image("mainscreen", "MainBG", 0, 0, 0);
                        TakScreens.Image("mainscreen", "OptionsButton", 0, 524, 406);
                        TakScreens.Image("mainscreen", "ExitButton", 0, 68, 407);
                    }
                    TakScreens.Dark(0.35f);
                    // OptionsDialog reports when it closes, and the page then goes back to where
                    // the options were opened from.
                    if (TakScreens.OptionsDialog()) takPage = optionsReturn;
                    break;
            }
        }

        void TakMain()
        {
            TakScreens.Image("mainscreen", "MainBG", 0, 0, 0);

            // The rooms: each plays its clip under the cursor.
            float dt = DoorTick();
            // The delta from DoorTick above is shared by all four rooms, so they advance by the
            // same time in the same frame. This room opens the Battle page.
            if (MenuDoor(menuClips[0], dt, 40, 192, 149, 188, "Play the Machine"))
            { MenuSound("skirmish"); takPage = TakPage.Battle; }
            if (MenuDoor(menuClips[1], dt, 242, 202, 148, 192, "Play the Adventure"))
            { MenuSound("single"); TakScreens.Note("The Adventure isn't made yet - play the Machine."); }
            if (MenuDoor(menuClips[2], dt, 419, 136, 161, 243, "Play an Opponent"))
            { MenuSound("multi"); takPage = TakPage.Games; }
            // The fourth clip only animates: it has no hint and its click is ignored.
            MenuDoor(menuClips[3], dt, 67, 20, 143, 156, null);
            if (TakScreens.Button("mainscreen", "OptionsButton", 524, 406, 58, 56, "Options", true, 0, 1, 2))
            { MenuSound("menubutton"); optionsReturn = TakPage.Main; takPage = TakPage.Options; }
            if (TakScreens.Button("mainscreen", "ExitButton", 68, 407, 39, 51, "Exit to Windows", true, 0, 1, 2))
            {
                MenuSound("previous");
                // Quit does nothing inside the Unity editor, hence the note that follows.
                Application.Quit();
                TakScreens.Note(Application.isEditor
                    ? "Exit works in the built game (stop Play mode here)."
                    : "Goodbye.");
            }
            TakScreens.Text(174, 408, 295, 14, "TAK Successor", TakScreens.Dim, TextAnchor.MiddleCenter, false, false, 1f);
            TakScreens.DrawHelp(172, 441, 296, 31);
            Event e = Event.current;
            // Enter on the main menu goes straight to the Battle page.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Return)
            { e.Use(); takPage = TakPage.Battle; }
        }

        /// <summary>Seconds since the last repainted frame (0 outside Repaint), capped at 0.1 s.</summary>
        float DoorTick()
        {
            // OnGUI runs several events per frame. Counting time only on Repaint makes the clips
            // advance once per frame.
            if (Event.current.type != EventType.Repaint) return 0f;
            float now = Time.unscaledTime;
            // The first call returns 0 because there is no previous frame. Later gaps are capped
            // at 0.1 s, so a stall does not skip animation frames.
            float dt = doorClock < 0 ? 0 : Mathf.Clamp(now - doorClock, 0f, 0.1f);
            // Shared by every door, and updated only here.
            doorClock = now;
            return dt;
        }
        float doorClock = -1f;

        /// <summary>A menu sound by name (silent when the file isn't in this build).</summary>
        void MenuSound(string name)
        {
            // Loaded from Resources on every call; a name with no clip plays nothing.
            AudioClip clip = Resources.Load<AudioClip>("TAKGui/sounds/" + name);
            if (clip == null) return;
            // The AudioSource is added on first use.
            if (menuAudio == null)
            {
                menuAudio = gameObject.AddComponent<AudioSource>();
                menuAudio.playOnAwake = false;
                menuAudio.spatialBlend = 0f;
                // A 2D sound that keeps playing even while AudioListener is paused.
                menuAudio.ignoreListenerPause = true;
            }
            menuAudio.PlayOneShot(clip);
        }
        AudioSource menuAudio;

        /// <summary>One main-menu room's clip: at rest (stage 4), opening (5),
        /// looping under the cursor (6) and finishing (7).</summary>
        class MenuClip
        {
            public readonly string name, sound; // sound: plays when the open stage begins
            public readonly float x, y;
            public readonly int w, h;
            public readonly int[] frames; // frame counts of stages 4..7
            public readonly bool finishLoop; // a cursor flick doesn't cut the loop short
            public float t;
            /// <summary>
            /// Stages 4..7 index frames as stage - 4; a clip starts at rest.
            /// </summary>
            public int stage = 4;
            public MenuClip(string name, float x, float y, int w, int h, int[] frames, string sound,
                            bool finishLoop)
            { this.name = name; this.x = x; this.y = y; this.w = w; this.h = h; this.frames = frames;
              this.sound = sound; this.finishLoop = finishLoop; }
            /// <summary>
            /// Length of a stage in seconds at 30 frames per second. Example: the machine's opening
            /// stage has 41 frames, so it lasts 41 / 30 = 1.37 s.
            /// </summary>
            public float Length(int s) { return frames[s - 4] / 30f; }
        }
        /// <summary>
        /// Positions and frame sizes of the four rooms; their hit boxes are passed to MenuDoor
        /// separately. Only the machine finishes its loop before closing.
        /// </summary>
        readonly MenuClip[] menuClips =
        {
            new MenuClip("machine", 40, 192, 160, 195, new[] { 1, 41, 40, 80 }, "main_mechanism", true),
            new MenuClip("girl", 242, 202, 155, 194, new[] { 1, 30, 30, 23 }, "main_bookopen", false),
            new MenuClip("knight", 419, 136, 221, 250, new[] { 1, 45, 1, 25 }, "main_swordsman", false),
            new MenuClip("snort", 67, 20, 124, 101, new[] { 1, 27, 1, 1 }, null, false),
        };

        /// <summary>Advances and draws a room's clip; returns true when the room is clicked.</summary>
        bool MenuDoor(MenuClip c, float dt, float bx, float by, float bw, float bh, string tip)
        {
            // Hover is tested on every event, but the clip only advances when dt is positive,
            // which happens once per repainted frame.
            bool on = TakScreens.Over(bx, by, bw, bh);
            if (dt > 0f)
            {
                c.t += dt;
                float end = c.Length(c.stage);
                switch (c.stage)
                {
                    case 4: // at rest until the cursor
                        if (on) Play(c, 5);
                        break;
                    case 5: // the opening animation
                        // After the opening, the loop plays if the cursor is still on the room;
                        // otherwise the finish plays.
                        if (c.t >= end) Play(c, on ? 6 : 7);
                        break;
                    case 6: // the loop
                        // Leaves the loop when the cursor has gone, unless finishLoop wants the
                        // current pass to end first. Otherwise time wraps by subtracting the
                        // length, so leftover time carries into the next pass.
                        if (!on && !(c.finishLoop && c.t < end)) Play(c, 7);
                        else if (c.t >= end) c.t -= end;
                        break;
                    default: // 7: the finish
                        // After the finish, a cursor back on the room reopens it; otherwise the
                        // clip returns to rest.
                        if (c.t >= end)
                        {
                            if (on) Play(c, 5);
                            else { c.stage = 4; c.t = 0f; } // back to rest
                        }
                        break;
                }
            }
            DrawClip(c);
            if (on && tip != null) TakScreens.Help(tip);
            // An invisible button over the room's box reports the click.
            return GUI.Button(TakScreens.R(bx, by, bw, bh), GUIContent.none, GUIStyle.none);
        }

        /// <summary>Starts a stage; the clip's sound plays as the open stage begins.</summary>
        void Play(MenuClip c, int stage)
        {
            c.stage = stage;
            c.t = 0f;
            // Only the opening stage plays the room's sound.
            if (stage == 5 && c.sound != null) MenuSound(c.sound);
        }

        /// <summary>
        /// Sheets are cached by clip name plus stage, such as machine5. A missing sheet is cached
        /// as null so it is not reloaded on every frame.
        /// </summary>
        static readonly Dictionary<string, Texture2D> clipTex = new Dictionary<string, Texture2D>();

        /// <summary>The stage's current frame (30 fps) from the clip's atlas.</summary>
        static void DrawClip(MenuClip c)
        {
            string key = c.name + c.stage;
            if (!clipTex.TryGetValue(key, out Texture2D sheet))
            {
                sheet = Resources.Load<Texture2D>("TAKGui/menuvid/" + key);
                clipTex[key] = sheet;
            }
            if (sheet == null) return;
            int total = c.frames[c.stage - 4];
            // The frame comes from elapsed time at 30 fps and stays on the last frame when t runs
            // past the stage's end.
            int f = Mathf.Clamp((int)(c.t * 30f), 0, total - 1);
            // Frames are laid out left to right, then top to bottom, in cells the clip's size.
            // Example: a 640-wide sheet with w 160 has 4 columns, so frame 9 is column 1, row 2.
            int cols = Mathf.Max(1, sheet.width / c.w);
            int col = f % cols, row = f / cols;
            // UV size of one cell. Texture v runs upward from the bottom, so row r from the top
            // starts at 1 - (r + 1) * v.
            float u = (float)c.w / sheet.width, v = (float)c.h / sheet.height;
            GUI.DrawTextureWithTexCoords(TakScreens.R(c.x, c.y, c.w, c.h), sheet,
                new Rect(col * u, 1f - (row + 1) * v, u, v));
        }

        /// <summary>The team emblem for a race.</summary>
        static string TeamLogo(Race r)
        {
            // Race indices 0 to 3 each pick their own emblem; any other index uses the last one.
            switch ((int)r)
            {
                case 0: return "AraTeam";
                case 1: return "TarTeam";
                case 2: return "VerTeam";
                case 3: return "ZonTeam";
                default: return "CreTeam";
            }
        }

        /// <summary>The Battle page: the players, the game options and the map, then Start.</summary>
        void TakBattle()
        {
            // The map list may not be built yet after a reload.
            if (mapFiles == null) RefreshMapList();
            TakScreens.Image("battleskirmscreen", "BattleSkirm", 0, 0, 0);
            Color gold = TakScreens.Gold, pale = TakScreens.Pale;

            // --- Player (left) and Game information (right) ---
            TakScreens.Text(67, 30, 111, 20, "Player", gold, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(200, 30, 70, 20, "Side", gold, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(271, 30, 49, 20, "Color", gold, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(314, 30, 63, 20, "Team", gold, TextAnchor.MiddleLeft, true, false, 1f);

            // The host picks who is in the match. A seat with no start on this map
            // can't play.
            int count = SlotCount;
            // Rows cover every faction up to Players.MaxPlayers; those at or beyond SlotCount show
            // No start.
            for (int f = 0; f < Players.MaxPlayers; f++)
            {
                float y = 61 + f * 22;
                if (f >= slots.Length) break;
                PlayerSlot s = slots[f];
                // A seat can only play when it is below SlotCount and the map has a start for it.
                bool hasStart = f < count && MapLoader.HasStart(f);
                bool active = hasStart && s.type != SlotType.Closed;
                string kind = !hasStart ? "No start" : s.type == SlotType.Human ? "You" :
                              s.type == SlotType.AI ? "Computer" : "Open";
                // Seat 0 and seats without a start can't be clicked. Other seats toggle between
                // Computer and Open.
                int step = TakScreens.TextButton(70, y, 125, 20, (f + 1) + ".  " + kind,
                                                 f == 0 ? "That's you" : "Click: Computer or open slot", f > 0 && hasStart,
                                                 TextAnchor.MiddleLeft, false);
                if (step != 0)
                {
                    s.type = s.type == SlotType.AI ? SlotType.Closed : SlotType.AI;
                    // Same rule as the plain table: the toggle is undone when fewer than two seats
                    // would stay active, and FixSlots then resolves any colour clash.
                    if (s.type == SlotType.Closed && ActiveCount() < 2) s.type = SlotType.AI;
                    FixSlots();
                }
                // Race by name, then its emblem in the slot's colour.
                if (active)
                {
                    step = TakScreens.TextButton(196, y, 77, 20, Races.DisplayName(s.race), "Click to select side (right click: back)",
                                                 true, TextAnchor.MiddleLeft, false);
                    // The step's sign is the direction, wrapping through Races.Count races.
                    if (step != 0) s.race = (Race)(((int)s.race + step + Races.Count) % Races.Count);
                    Rect logo = TakScreens.R(286, y + 1, 17, 17);
                    // The race's emblem in the slot's colour. When that picture is missing, a
                    // black-edged square of the palette colour is drawn instead.
                    Texture2D tex = TakHud.Tex("colorlogos2", TeamLogo(s.race), Players.TakFrame(s.color));
                    if (tex != null) GUI.DrawTexture(logo, tex);
                    else
                    {
                        GUI.color = Color.black;
                        GUI.DrawTexture(logo, Texture2D.whiteTexture);
                        GUI.color = Players.Palette[s.color].color;
                        GUI.DrawTexture(new Rect(logo.x + 1, logo.y + 1, logo.width - 2, logo.height - 2), Texture2D.whiteTexture);
                        GUI.color = Color.white;
                    }
                    // An empty button lies over the emblem, so clicking the emblem picks the next
                    // free colour.
                    step = TakScreens.TextButton(284, y, 21, 20, "", Players.Palette[s.color].name + " - click to select color",
                                                 true, TextAnchor.MiddleLeft, false);
                    if (step != 0) s.color = NextColorFor(f, step);
                    // Players on a team are allies.
                    step = TakScreens.TextButton(317, y, 50, 20, "Team " + s.team, "Click to create teams (same team = allies)",
                                                 true, TextAnchor.MiddleLeft, false);
                    // The same 1-based team wrap as in the plain table.
                    if (step != 0) s.team = ((s.team - 1 + step + Players.MaxTeams) % Players.MaxTeams) + 1;
                }
            }
            TakScreens.Text(403, 30, 178, 20, "Game Information", gold, TextAnchor.MiddleCenter, true, false, 1f);
            // Each check row flips its option on click; the hint describes the current state.
            if (TakScreens.CheckRow(61, "Monarch can be revived", monarchExpendable,
                monarchExpendable ? "On: a fallen Monarch can be revived at a Barracks" : "Off: losing your Monarch loses the battle"))
                monarchExpendable = !monarchExpendable;
            if (TakScreens.CheckRow(83, "Start with an army", startWithArmy,
                startWithArmy ? "On: a Barracks and 13 units each (quick test)" : "Off: classic start, just your Monarch"))
                startWithArmy = !startWithArmy;

            // --- The map choice (five visible) ---
            string sel = MapLibrary.Selected;
            int entries = mapFiles.Count + 1;
            // Five map rows are visible; entry 0 is the test battlefield.
            const int maxVisible = 5;
            // Clamped before drawing in case the list got shorter, and clamped again after the
            // scroll bar and the wheel change it.
            mapFirst = Mathf.Clamp(mapFirst, 0, Mathf.Max(0, entries - maxVisible));
            for (int row = 0; row < maxVisible && mapFirst + row < entries; row++)
            {
                int i = mapFirst + row;
                string file = i == 0 ? "" : Path.GetFileName(mapFiles[i - 1]);
                string label = i == 0 ? "Test battlefield  (8 players)" : mapNames[i - 1];
                // Clicking a row other than the current map selects that map and reloads the
                // scene.
                if (TakScreens.TextButton(212, 276 + 22 * row, 344, 22, label, "Select map", true, TextAnchor.MiddleLeft, sel == file) > 0)
                    ChooseMapTak(file);
            }
            // The map list's own bar, and the mouse wheel over the list.
            bool mapBar = entries > maxVisible;
            // The value returned by the bar replaces the first visible row.
            mapFirst = TakScreens.ScrollBar("skirmmaps", "BattleBar", 558, 275, 25, 112, 23,
                                            mapFirst, entries, maxVisible);
            Event we = Event.current;
            // The wheel only scrolls when there are more entries than rows. Its hit area is the
            // list plus a 24-unit margin on each side.
            if (mapBar && we.type == EventType.ScrollWheel && TakScreens.Over(210, 275, 24 + 325 + 24, 112))
            { mapFirst += we.delta.y > 0 ? 1 : -1; we.Use(); }
            mapFirst = Mathf.Clamp(mapFirst, 0, Mathf.Max(0, entries - maxVisible));
            // The loaded map's name, over the list
            string loaded = MapLoader.Current != null ? MapLoader.Current.name : "Test battlefield";
            TakScreens.Text(210, 244, 330, 20, loaded, gold, TextAnchor.MiddleLeft, true, false, 1f);

            // The selected map's picture
            TakScreens.Fill(67, 276, 110, 110, new Color(0f, 0f, 0f, 0.35f));
            // 0 (the test battlefield) unless a file matches the selected name.
            int selIndex = 0;
            for (int i = 0; i < mapFiles.Count; i++) if (Path.GetFileName(mapFiles[i]) == sel) selIndex = i + 1;
            Texture2D preview = MapPreview(selIndex);
            if (preview != null) GUI.DrawTexture(TakScreens.R(67, 276, 110, 110), preview, ScaleMode.ScaleToFit);
            else TakScreens.Text(70, 280, 104, 102, selIndex == 0 ? "Test\nbattlefield" : "No picture",
                                  pale, TextAnchor.MiddleCenter, false, true, 1f);

            // MapView's blank-line separator becomes a dash, so the map name and the start count
            // share one line; the player count and options follow below.
            TakScreens.Text(198, 399, 244, 46, MapView().Replace("\n\n", "  -  ") + "\n" + MapDescription(),
                            pale, TextAnchor.UpperCenter, false, true, 1f);

            // --- The buttons ---
            bool ready = PlayersReady();
            // Start is enabled only when PlayersReady holds, and its hint says what is missing.
            if (TakScreens.Button("battleskirmscreen", "OKButton", 544, 407, 39, 51,
                ready ? "Start Game" : "Waiting for players (two or more, each with a start on the map)", ready, 2, 1, 0))
            {
                BeginMatch();
                // Returns at once, because BeginMatch ended setup and the rest of this page should
                // no longer draw.
                return;
            }
            if (TakScreens.Button("battleskirmscreen", "CancelButton", 59, 407, 39, 51, "Previous Screen", true, 0, 1, 2))
                takPage = TakPage.Main;
            if (TakScreens.Button("battleskirmscreen", "OptionsButton", 470, 406, 60, 57, "Options", true, 0, 1, 2))
            { optionsReturn = TakPage.Battle; takPage = TakPage.Options; }
            // Drawn disabled.
            TakScreens.Button("battleskirmscreen", "MapButton", 113, 406, 60, 57, "Load Game", false, 0, 1, 2);
            TakScreens.DrawHelp(208, 452, 224, 30);

            // Keyboard: Enter starts (when ready), Escape goes back.
            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Return)
            {
                e.Use();
                // Enter starts only when ready, but the key is used either way.
                if (PlayersReady()) { BeginMatch(); return; }
            }
            else if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            { e.Use(); takPage = TakPage.Main; }
        }

        /// <summary>Ready when two or more seats play and each of them has a start on the map.</summary>
        bool PlayersReady()
        {
            int n = 0;
            // Seats at or beyond SlotCount are ignored, and null entries count as closed.
            for (int f = 0, c = SlotCount; f < slots.Length && f < c; f++)
            {
                if (slots[f] == null || slots[f].type == SlotType.Closed) continue;
                if (!MapLoader.HasStart(f)) return false; // no start, no seat
                n++;
            }
            // Example: seats 0 and 1 open with starts give 2, so the match is ready. If seat 2 is
            // open but has no start, it is not ready however many others play.
            return n >= 2;
        }

        /// <summary>Picks a map from the Battle page and comes back to that page after the reload.</summary>
        void ChooseMapTak(string file)
        {
            if ((file ?? "") == MapLibrary.Selected) return;
            // Set before ChooseMap reloads, so the reloaded scene reopens the Battle page.
            takPage = TakPage.Battle;
            ChooseMap(file);
        }

        string MapView()
        {
            int play = 0;
            // Counts the map's starts over every faction index, whatever the open seats. The name
            // and the count are separated by a blank line, which TakBattle turns into a dash.
            for (int f = 0; f < Players.MaxPlayers; f++) if (MapLoader.HasStart(f)) play++;
            return MapLoader.Current != null
                ? MapLoader.Current.name + "\n\n" + play + " starts"
                : "Test battlefield\n\n" + play + " starts";
        }

        string MapDescription()
        {
            // ActiveCount includes every open seat. Example: two open seats, a revivable Monarch
            // and the army option on give "2 players  -  Monarchs can be revived  -  armies at the
            // start".
            int players = ActiveCount();
            return players + " players  -  " +
                   (monarchExpendable ? "Monarchs can be revived" : "Lose your Monarch, lose the battle") +
                   (startWithArmy ? "  -  armies at the start" : "");
        }

        // ---- Local network screens: game list, host and IP dialogs ------

        /// <summary>The Connection screen, dimmed, under the host and IP dialogs.</summary>
        static void ConnectionUnderlay()
        {
            // Draws the game list's background and buttons as plain pictures, then dims them, so
            // the host and IP dialogs sit over an inert copy of the list.
            TakScreens.Image("connectionscreen", "Connection", 0, 0, 0);
            TakScreens.Image("connectionscreen", "UpdateButton", 0, 193, 369);
            TakScreens.Image("connectionscreen", "CancelButton", 0, 58, 407);
            TakScreens.Image("connectionscreen", "IPButton", 0, 113, 406);
            TakScreens.Image("connectionscreen", "NewUserButton", 0, 467, 406);
            TakScreens.Image("connectionscreen", "OKButton", 0, 541, 407);
            TakScreens.Image("connectionbutton", "ConnectionButton", 0, 412, 29);
            TakScreens.Dark(0.4f);
        }

        void TakHostDialog()
        {
            ConnectionUnderlay();
            TakScreens.Image("hostdialogue", "HostDialogue", 0, 188, 98);
            Color gold = TakScreens.Gold;
            TakScreens.Text(250, 133, 150, 20, "Player name", gold, TextAnchor.MiddleLeft, true, false, 1f);
            // Field limits: 20 characters for the player name, 24 for the game name and 16 for the
            // password.
            fieldName = TakScreens.Field("host_name", 248, 156, 146, 22, fieldName, 20, null);
            TakScreens.Text(250, 192, 150, 20, "Game name", gold, TextAnchor.MiddleLeft, true, false, 1f);
            fieldGame = TakScreens.Field("host_game", 248, 215, 146, 22, fieldGame, 24, null);
            TakScreens.Text(250, 251, 150, 20, "Password", gold, TextAnchor.MiddleLeft, true, false, 1f);
            fieldPassword = TakScreens.Field("host_pw", 248, 274, 146, 22, fieldPassword, 16, null);
            bool ok = TakScreens.Button("hostdialogue", "OKButton", 381, 315, 39, 51, "Host the game", true, 0, 1, 2);
            if (TakScreens.Button("hostdialogue", "CancelButton", 220, 315, 39, 51, "Cancel", true, 0, 1, 2)) takPage = TakPage.Games;
            // Enter is the host button.
            Event e = Event.current;
            // Enter acts as the host button, and Escape goes back to the list.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Return) { e.Use(); ok = true; }
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { e.Use(); takPage = TakPage.Games; }
            if (ok)
            {
                // A blank player name uses PlayerName, and a blank game name becomes the player's
                // name followed by 's game.
                if (string.IsNullOrWhiteSpace(fieldName)) fieldName = PlayerName;
                if (string.IsNullOrWhiteSpace(fieldGame)) fieldGame = fieldName + "'s game";
                PlayerName = fieldName.Trim();
                PlayerPrefs.SetString("TAK.GameName", fieldGame.Trim());
                // Game discovery stops listening before hosting.
                NetSession.Instance.Finder.StopListening();
                // Host's result decides the page: the room on success, otherwise the game list,
                // which shows any NetSession.LastError.
                if (NetSession.Instance.Host(PlayerName, fieldGame.Trim(), fieldPassword)) takPage = TakPage.Room;
                else takPage = TakPage.Games; // couldn't host: back to the list
            }
            TakScreens.DrawHelp(275, 346, 89, 33);
        }

        void TakIPDialog()
        {
            ConnectionUnderlay();
            TakScreens.Image("ipdialogue", "IPDialogue", 0, 185, 126);
            TakScreens.Text(213, 174, 207, 17, "Enter IP Address", TakScreens.Gold, TextAnchor.MiddleCenter, true, false, 1f);
            // This password field is the same fieldPassword that JoinAddress sends.
            fieldPassword = TakScreens.Field("join_pw", 242, 150, 153, 20, fieldPassword, 16, "Password, if the game has one");
            fieldIP = TakScreens.Field("join_ip", 242, 199, 153, 20, fieldIP, 40, null);
            TakScreens.Text(259, 236, 115, 31, "Leave blank to search the network", TakScreens.Pale, TextAnchor.MiddleCenter, false, true, 1f);
            bool ok = TakScreens.Button("ipdialogue", "OKButton", 378, 242, 39, 51, "Join", true, 0, 1, 2);
            if (TakScreens.Button("ipdialogue", "CancelButton", 217, 242, 39, 51, "Cancel", true, 0, 1, 2)) takPage = TakPage.Games;
            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Return) { e.Use(); ok = true; }
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { e.Use(); takPage = TakPage.Games; }
            // Blank field: search the network.
            if (ok && string.IsNullOrWhiteSpace(fieldIP)) { takPage = TakPage.Games; return; }
            // The address is trimmed, saved as TAK.LastIP for next time, and joined.
            if (ok && !string.IsNullOrWhiteSpace(fieldIP))
            {
                PlayerPrefs.SetString("TAK.LastIP", fieldIP.Trim());
                JoinAddress(fieldIP.Trim());
            }
            TakScreens.DrawHelp(274, 271, 84, 31);
        }

        void TakGames()
        {
            NetSession.Discovery finder = NetSession.Instance.Finder;
            // Listen is called on every draw of this page; leaving the page stops it explicitly.
            finder.Listen();
            // On the first draw after being away for more than two frames, a search starts
            // (keeping the list) and the selection is dropped.
            if (Time.frameCount - gamesFrame > 2)
            {
                StartSearch(false);
                gameSel = -1;
            }
            gamesFrame = Time.frameCount;
            TakScreens.Image("connectionscreen", "Connection", 0, 0, 0);

            // While searching, the page's buttons are drawn as plain pictures under the message,
            // so nothing can be clicked.
            if (Searching)
            {
                TakScreens.Image("connectionscreen", "UpdateButton", 0, 193, 369);
                TakScreens.Image("connectionscreen", "CancelButton", 0, 58, 407);
                TakScreens.Image("connectionscreen", "IPButton", 0, 113, 406);
                TakScreens.Image("connectionscreen", "NewUserButton", 0, 467, 406);
                TakScreens.Image("connectionscreen", "OKButton", 0, 541, 407);
                TakScreens.Image("connectionbutton", "ConnectionButton", 0, 412, 29);
                SearchMessage();
                return;
            }
            Color gold = TakScreens.Gold, pale = TakScreens.Pale;
            TakScreens.Text(67, 57, 200, 20, "Play an Opponent", gold, TextAnchor.MiddleCenter, true, false, 1f);
            TakScreens.Text(67, 94, 149, 20, "Game", gold, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(218, 94, 100, 20, "Host", gold, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(400, 94, 184, 20, "Game Information", gold, TextAnchor.MiddleCenter, true, false, 1f);
            List<NetSession.Discovery.Game> games = finder.Games;
            // The list shows eleven rows at a time.
            const int gameRows = 11;
            // Eleven rows are visible, and the first row is clamped so the list never scrolls past
            // its end.
            gameFirst = Mathf.Clamp(gameFirst, 0, Mathf.Max(0, games.Count - gameRows));
            // A selection beyond a shrunken list is dropped.
            if (gameSel >= games.Count) gameSel = -1;
            for (int r = 0; r < gameRows && gameFirst + r < games.Count; r++)
            {
                int i = gameFirst + r;
                NetSession.Discovery.Game game = games[i];
                float y = 126 + 22 * r;
                // The row button is blank; the game name and host are drawn over it separately.
                if (TakScreens.TextButton(65, y, 288, 22, "", "Select game (double-click to join)", true, TextAnchor.MiddleLeft, gameSel == i) > 0)
                {
                    // Clicking the row that is already selected, with a click count above 1, joins
                    // it; a first click only selects.
                    if (gameSel == i && Event.current.clickCount > 1) JoinAddress(game.address);
                    gameSel = i;
                }
                TakScreens.Text(71, y, 145, 22, game.name, pale, TextAnchor.MiddleLeft, false, false, 1f);
                TakScreens.Text(222, y, 130, 22, game.host, pale, TextAnchor.MiddleLeft, false, false, 1f);
            }
            if (games.Count == 0)
                TakScreens.Text(71, 126, 280, 66, "No games found on your network.\nClick Update List to look again, or use IP Address to join a PC directly.", TakScreens.Dim, TextAnchor.UpperLeft, false, true, 1f);
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && TakScreens.Over(64, 126, 316, 243))
            { gameFirst += e.delta.y > 0 ? 1 : -1; e.Use(); }
            if (games.Count > gameRows)
            {
                if (TakScreens.Button("scrollbars", "ScrollInc", 355, 126, 25, 21, "Scroll up", true, 0, 1, 2)) gameFirst--;
                if (TakScreens.Button("scrollbars", "ScrollDec", 355, 346, 25, 23, "Scroll down", true, 0, 1, 2)) gameFirst++;
            }

            // The selected game's details fill the right-hand information rows, and a password
            // field appears only for a protected game.
            if (gameSel >= 0 && gameSel < games.Count) { NetSession.Discovery.Game g = games[gameSel];
                InfoRow(0, "Game", g.name); InfoRow(1, "Host", g.host); InfoRow(2, "Map", g.map);
                InfoRow(3, "Monarch", g.monarchExpendable ? "Revivable" : "Fatal");
                InfoRow(4, "Players", g.players + " of " + g.seats);
                InfoRow(5, "Status", g.status); InfoRow(6, "Password", g.password ? "Yes" : "No");
                InfoRow(7, "Address", g.address);
                if (g.password) fieldPassword = TakScreens.Field("join_pw", 415, 302, 164, 22, fieldPassword, 16, "Type the password"); }
            // The last connection error stays visible under the details.
            if (!string.IsNullOrEmpty(NetSession.LastError))
                TakScreens.Text(400, 330, 184, 40, NetSession.LastError, new Color(1f, 0.55f, 0.45f), TextAnchor.UpperCenter, false, true, 1f);

            // The Boneyards: online play (sign in first if needed).
            if (TakScreens.Button("connectionbutton", "ConnectionButton", 412, 29, 84, 57,
                                   "Boneyards: play online", true, 0, 1, 2))
            { finder.StopListening(); takPage = Online.SignedIn ? TakPage.War : TakPage.ByLogin; return; }
            // Update List restarts the search and clears the list.
            if (TakScreens.Button("connectionscreen", "UpdateButton", 193, 369, 52, 40, "Update List", true, 0, 1, 2)) { StartSearch(true); gameSel = -1; }
            if (TakScreens.Button("connectionscreen", "CancelButton", 58, 407, 37, 51, "Previous Screen", true, 0, 1, 2)) { finder.StopListening(); takPage = TakPage.Main; }
            // The IP dialog is filled in with the last address joined by IP.
            if (TakScreens.Button("connectionscreen", "IPButton", 113, 406, 57, 57, "Find Game Using IP Address", true, 0, 1, 2))
            { fieldIP = PlayerPrefs.GetString("TAK.LastIP", ""); takPage = TakPage.JoinIP; }
            // The host dialog is filled in with the saved player and game names and an empty
            // password.
            if (TakScreens.Button("connectionscreen", "NewUserButton", 467, 406, 57, 57, "Host a Game", true, 0, 1, 2))
            { fieldName = PlayerName; fieldGame = PlayerPrefs.GetString("TAK.GameName", PlayerName + "'s game"); fieldPassword = ""; takPage = TakPage.HostGame; }
            // OK, Enter and a double-click all join the selected game.
            bool canOk = gameSel >= 0 && gameSel < games.Count;
            // OK joins the selected game, like a double-click.
            if (TakScreens.Button("connectionscreen", "OKButton", 541, 407, 39, 54, canOk ? "Join Selected Game" : "Select a game to join", canOk, 0, 1, 2) && canOk) JoinAddress(games[gameSel].address);
            TakScreens.DrawHelp(208, 453, 224, 27);
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            { e.Use(); finder.StopListening(); takPage = TakPage.Main; }
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Return && canOk)
            { e.Use(); JoinAddress(games[gameSel].address); }
        }

        static void InfoRow(int i, string label, string value)
        {
            // Row i of the right-hand panel, 22 units per row from y 126: the label in gold, the
            // value in pale text.
            float y = 126 + 22 * i;
            TakScreens.Text(415, y, 60, 22, label, TakScreens.Gold, TextAnchor.MiddleLeft, false, false, 1f);
            TakScreens.Text(479, y, 100, 22, value, TakScreens.Pale, TextAnchor.MiddleLeft, false, false, 1f);
        }

        /// <summary>
        /// The address or battle name shown while connecting. joinSince records when the attempt
        /// began, and the room page shows "No answer" after 12 s.
        /// </summary>
        string joinTarget;
        float joinSince;

        void JoinAddress(string address)
        {
            // Any current session is left before a new join.
            if (Net.Active) NetSession.Instance.Leave();
            joinTarget = address;
            joinSince = Time.unscaledTime;
            // The page moves to the room only when Join accepts the attempt. TakRoom then shows
            // the connecting message until the lobby arrives.
            if (NetSession.Instance.Join(address, PlayerName, fieldPassword)) takPage = TakPage.Room;
        }

        void TakRoom()
        {
            if (mapFiles == null) RefreshMapList();
            // Relay sessions and online battles use the Boneyards art and layout; other sessions
            // use the local multiplayer art.
            bool battle = NetSession.ThroughRelay || Online.InBattleSession;
            if (battle) TakScreens.Image("bybattleconsole", "BYBattleBG8", 0, 0, 0);
            else TakScreens.Image("battlemultiscreens", "BattleMulti", 0, 0, 0);
            Color gold = TakScreens.Gold, pale = TakScreens.Pale, dim = TakScreens.Dim;
            bool host = Net.IsHost;
            // Leaving returns to the online console when signed in, otherwise to the local game
            // list.
            TakPage done = Online.SignedIn ? TakPage.War : TakPage.Games;

            // With no session, the page shows only a message and the back button.
            if (!Net.Active) { TakScreens.Text(64, 61, 311, 40, "Not connected.", pale, TextAnchor.MiddleLeft, false, false, 1f);
                if (TakScreens.Button("battlemultiscreens", "CancelButton", 59, 407, 39, 51, "Previous Screen", true, 0, 1, 2)) { Online.LeaveBattle(); takPage = done; }
                return; }
            // A client that hasn't received the lobby yet sees a connecting message, which changes
            // to "No answer" after 12 s.
            if (Net.IsClient && !NetLobby.Received)
            {
                bool stuck = Time.unscaledTime - joinSince > 12f;
                TakScreens.Text(64, 61, 311, 60, stuck ? "No answer from the host." : "Connecting to " + joinTarget + "...", pale, TextAnchor.UpperLeft, false, true, 1f);
                if (TakScreens.Button("battlemultiscreens", "CancelButton", 59, 407, 39, 51, "Previous Screen", true, 0, 1, 2)) { NetSession.Instance.Leave(); takPage = done; }
                return;
            }
            // The map dialog is modal: while it is open, the room itself is not drawn.
            if (mapDialog) { TakScreens.Dark(0.4f); MapDialog(); return; }

            // --- The player list: ready mark, name, ping, side, color, team ---
            TakScreens.Text(91, 30, 83, 20, "Player", gold, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(181, 30, 51, 20, "Ping", gold, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(233, 30, 48, 20, "Side", gold, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(281, 30, 49, 20, "Color", gold, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(325, 30, 53, 20, "Team", gold, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(402, 30, 178, 20, NetLobby.GameName, gold, TextAnchor.MiddleCenter, true, false, 1f); // the game's name, over the options
            // This machine's own seat index in the lobby.
            int me = NetLobby.MySeat;
            for (int f = 0; f < Players.MaxPlayers; f++)
            {
                int seat = f;
                // Rows on the battle art start one unit higher than on the local art.
                float y = battle ? 60 + 22f * f : 61 + 22f * f;
                NetLobby.Seat s = NetLobby.Seats[seat];
                bool hasStart = MapLoader.HasStart(seat);
                bool mine = seat == me;
                // The host edits computer seats directly; anyone else edits only their own seat.
                bool mayEdit = host && s.type == SlotType.AI;
                bool can = mine || mayEdit;
                bool watching = NetLobby.IsWatching(seat);
                if (s.type != SlotType.Closed)
                {
                    // Computer seats count as ready, and so does the human seat with owner 0,
                    // which the people list marks as (host).
                    bool ready = s.type == SlotType.AI || s.ready || (s.Human && s.owner == 0);
                    if (battle) TakScreens.Image("scrollbars", "CheckBox", ready ? 1 : 0, 70, y + 3);
                    else TakScreens.Image("btradio", "BTradio", ready ? 1 : 0, 66, y + 1);
                    // Only a player who is not the host can toggle their own ready mark, which is
                    // sent to the host as a request.
                    if (mine && !host)
                        if (TakScreens.TextButton(66, y, 22, 20, "",
                            ready ? "Ready - click if not ready" : "Click when ready to play", true, TextAnchor.MiddleLeft, false) != 0)
                            NetLobby.Request("ready", 1);
                }
                // A human seat shows its name. An empty seat without a start shows Open (watch),
                // since a player there can only watch.
                string name = s.Human ? s.name
                    : !hasStart ? "Open (watch)"
                    : s.type == SlotType.AI ? "Computer" : "Open";
                int step = TakScreens.TextButton(92, y, 92, 20, (seat + 1) + ". " + name,
                    host && !s.Human && hasStart ? "Click: Computer or open seat"
                    : s.Human ? (mine ? "That's you" : watching ? "Watching" : "Player")
                    : hasStart ? "Open seat for a player" : "No start on this map: a player here can only watch",
                    host && !s.Human && hasStart, TextAnchor.MiddleLeft, false);
                // Only the host can cycle a non-human seat that has a start, between Computer and
                // Open.
                if (step != 0) NetLobby.HostCycle(seat, "who", step);
                if (s.type != SlotType.Closed)
                {
                    // Shows the ping for other humans' seats and nothing for one's own.
                    if (s.Human) TakScreens.Text(186, y, 42, 20, mine ? "" : NetSync.PingText(s.owner), dim, TextAnchor.MiddleCenter, false, false, 1f);
                    // Watchers get no side or colour controls.
                    if (!watching)
                    {
                        step = TakScreens.TextButton(230, y, 55, 20, Races.DisplayName(Races.FromIndex(s.race)),
                            can ? "Click to select side (right click: back)" : "Side", can, TextAnchor.MiddleLeft, false);
                        // Edit sends the change as a request for one's own seat, or applies it
                        // directly as host for a computer seat.
                        if (step != 0) Edit(seat, mine, "race", step);
                        // The emblem is drawn under an empty colour button, as on the Battle page.
                        Texture2D logo = TakHud.Tex("colorlogos2", TeamLogo(Races.FromIndex(s.race)), Players.TakFrame(s.color));
                        Rect lr = TakScreens.R(296, y + 1, 17, 17);
                        if (logo != null) GUI.DrawTexture(lr, logo);
                        step = TakScreens.TextButton(294, y, 21, 20, "", Players.Palette[s.color].name + (can ? " - click to select color" : ""), can,
                                                     TextAnchor.MiddleLeft, false);
                        if (step != 0) Edit(seat, mine, "color", step);
                    }
                    // Teams: allies on the same team.
                    bool teamEdit = can && (hasStart || s.Human);
                    // The team button's hint depends on the seat. A seat without a start offers to
                    // take a free start, and a human seat can choose a team or switch to watching.
                    string teamTip = !teamEdit ? "Team" : !hasStart ? "Click to play (takes a free start, if there is one)" :
                        s.Human ? "Click to choose a team, or Watching to just watch the battle"
                                : "Click to create teams";
                    step = TakScreens.TextButton(322, y, 56, 20, watching ? "Watching" : "Team " + s.team, teamTip, teamEdit,
                                                 TextAnchor.MiddleLeft, false);
                    if (step != 0) Edit(seat, mine, "team", step);
                }
            }

            // --- The host's options, as visible check boxes ---
            bool expendable = NetLobby.MonarchExpendable, armed = NetLobby.StartWithArmy;
            // Options are read from the lobby, not from this component, and only a click by the
            // host changes them. Each change sends both values together.
            if (battle)
            {
                if (ByOption(61, "Monarch can be revived", expendable, host && expendable ? "On: a fallen Monarch can be revived at a Barracks"
                        : host ? "Off: losing your Monarch loses the battle" : "The host sets the options") && host)
                    NetLobby.HostSetOptions(!expendable, armed);
                if (ByOption(83, "Start with an army", armed, host && armed ? "On: a Barracks and 13 units each"
                        : host ? "Off: just your Monarch" : "The host sets the options") && host)
                    NetLobby.HostSetOptions(expendable, !armed);
            }
            else
            {
                if (TakScreens.CheckRow(61, "Monarch can be revived", expendable, host && expendable ? "On: a fallen Monarch can be revived at a Barracks"
                        : host ? "Off: losing your Monarch loses the battle" : "The host sets the options") && host)
                    NetLobby.HostSetOptions(!expendable, armed);
            }
            // The second check row for the local art; on the battle art both ByOption rows were
            // drawn above.
            if (!battle && TakScreens.CheckRow(83, "Start with an army", armed, host && armed ? "On: a Barracks and 13 units each"
                    : host ? "Off: just your Monarch" : "The host sets the options") && host)
                NetLobby.HostSetOptions(expendable, !armed);

            // --- Chat: a scrolling box with the people list beside it in an online
            //     battle, else the last four lines. ---
            List<string> chat = NetLobby.Chat;
            if (battle)
            {
                // A scroll position of -1 keeps the chat pinned to its newest lines, and sending a
                // message resets it to -1.
                roomChatFirst = ChatBox("room_chatbox", chat, 66, 265, 287, 92, "Map3DBar", 355, 263, 24, 99, roomChatFirst);
                TakScreens.Text(412, 241, 168, 25, "People in this battle", gold, TextAnchor.MiddleLeft, true, false, 1f);
                // The people list: up to seven human seats, in seat order.
                for (int f = 0, row = 0; f < Players.MaxPlayers && row < 7; f++)
                {
                    NetLobby.Seat q = NetLobby.Seats[f];
                    if (!q.Human) continue;
                    float y = 279 + 15 * row++;
                    bool isMe = f == NetLobby.MySeat;
                    int rung = 2; // ourselves: always green
                    if (!isMe && q.owner != 0)
                    {
                        string p = NetSync.PingText(q.owner); // the digits of the ping text
                        int num;
                        // Keeps only the digits of the ping text and parses them. Example: a text
                        // such as "87 ms" gives 87 and shows green, 200 shows amber, and 300 or
                        // more shows red. A text with no digits parses as 0 and shows green.
                        int.TryParse(new string(System.Array.FindAll((p ?? "").ToCharArray(), char.IsDigit)), out num);
                        rung = num < 150 ? 2 : num < 300 ? 1 : 0;
                    }
                    // The latency icon: 0 = red, 1 = amber, 2 = green.
                    TakScreens.Image("byiconslatency", "Latency_Icons", rung, 412, y + 1.5f);
                    TakScreens.Text(428, y, 128, 15, q.name + (q.owner == 0 ? " (host)" : ""), isMe ? gold : pale, TextAnchor.MiddleLeft, false, false, 1f);
                }
            }
            else
            {
                for (int i = 0; i < 4; i++)
                {
                    // The last four chat lines, aligned to the bottom: with two lines, only rows 2
                    // and 3 are filled.
                    int line = chat.Count - 4 + i;
                    if (line >= 0) TakScreens.Text(71, 274 + 22 * i, 505, 21, chat[line], pale, TextAnchor.MiddleLeft, false, false, 1f);
                }
            }
            Event e = Event.current;
            // Enter is checked before the chat field is drawn, so it is handled here while the
            // field has focus. A blank line is just cleared.
            if (e.type == EventType.KeyDown && GUI.GetNameOfFocusedControl() == "room_chat" &&
                (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.character == '\n'))
            { e.Use(); if (!string.IsNullOrWhiteSpace(chatLine)) { NetLobby.Say(chatLine.Trim()); roomChatFirst = -1; } chatLine = ""; }
            chatLine = TakScreens.Field("room_chat", 66, 369, battle ? 286 : 505, 20, chatLine, 100,
                                        "Type here and press Enter to chat");
            string map = MapLoader.Current != null ? MapLoader.Current.name : "Test battlefield";
            TakScreens.Text(198, 399, 244, 46, map + (host ? "" : "\n(the host picks the map)"), gold, TextAnchor.UpperCenter, true, true, 1f);
            // Only the host opens the map dialog; other players see the button disabled.
            if (host) { if (TakScreens.Button("battlemultiscreens", "MapButton", 113, 406, 58, 56, "Select Map", true, 0, 1, 2))
                    OpenMapDialog(HostPickMap); }
            else TakScreens.Button("battlemultiscreens", "MapButton", 113, 406, 58, 56, "Only the host picks the map", false, 0, 1, 2);
            // The host can start only when the lobby reports everyone ready.
            bool canStart = host && NetLobby.AllReady;
            string okTip = !host ? "Waiting for the host to start"
                : canStart ? "Start Game"
                : "Waiting for players (everyone ready, and two or more playing - watchers don't count)";
            // Only the host calls HostStart; this machine begins the match when OnBattleStarting
            // runs.
            if (TakScreens.Button("battlemultiscreens", "OKButton", 544, 407, 39, 51, okTip, canStart, 2, 1, 0) && canStart)
                NetLobby.HostStart();
            if (TakScreens.Button("battlemultiscreens", "CancelButton", 59, 407, 39, 51, "Leave the game", true, 0, 1, 2))
            { NetSession.Instance.Leave(); takPage = done; }
            if (TakScreens.Button("battlemultiscreens", "OptionsButton", 470, 406, 60, 57, "Options", true, 0, 1, 2))
            { optionsReturn = TakPage.Room; takPage = TakPage.Options; }
            TakScreens.DrawHelp(208, 450, 224, 30);
            // Escape leaves the game, except while the chat field has focus.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape &&
                GUI.GetNameOfFocusedControl() != "room_chat")
            { e.Use(); NetSession.Instance.Leave(); takPage = done; }
        }

        /// <summary>A checkbox row with its own label; click anywhere toggles.</summary>
        static bool ByOption(float y, string label, bool on, string tip)
        {
            // The label is on the left and the checkbox at x 558; the whole 170-unit row is one
            // invisible button.
            TakScreens.Text(412, y, 140, 20, label, TakScreens.Pale, TextAnchor.MiddleLeft, false, false, 1f);
            TakScreens.Image("scrollbars", "CheckBox", on ? 1 : 0, 558, y + 4);
            if (TakScreens.Over(409, y, 170, 20)) TakScreens.Help(tip);
            return GUI.Button(TakScreens.R(409, y, 170, 20), GUIContent.none, GUIStyle.none);
        }

        /// <summary>Host edits its own seats directly; edits to your own seat go to the host.</summary>
        static void Edit(int seat, bool mine, string what, int d)
        {
            if (mine) NetLobby.Request(what, d);
            else NetLobby.HostCycle(seat, what, d);
        }

        /// <summary>Cycles the host's map through the test field and the map files.</summary>
        void NextMap(int d)
        {
            // Cycles one step through the test battlefield and the map files, wrapping in both
            // directions. Example: 3 files, the current map is entry 3 and d = +1 gives (3 + 1 +
            // 4) % 4 = 0, the test battlefield.
            if (mapFiles == null) RefreshMapList();
            int entries = mapFiles.Count + 1;
            int cur = 0;
            for (int i = 0; i < mapFiles.Count; i++) if (Path.GetFileName(mapFiles[i]) == MapLibrary.Selected) cur = i + 1;
            int next = (cur + d + entries) % entries;
            string file = next == 0 ? "" : Path.GetFileName(mapFiles[next - 1]);
            takPage = TakPage.Room; // come back to the room screen after the reload
            MapLibrary.Selected = file;
            Time.timeScale = 1f;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex >= 0 ? SceneManager.GetActiveScene().buildIndex : 0);
        }

        /// <summary>Opens setup pages from another scene (the battle's escape menu).</summary>
        public static void ShowSetupPage(string page)
        {
            // The page name must match a TakPage member exactly, since TryParse here is
            // case-sensitive; an unknown name is ignored.
            if (System.Enum.TryParse(page, out TakPage p))
            {
                // Opening Options remembers the current page as the one to return to.
                if (p == TakPage.Options) optionsReturn = takPage;
                takPage = p;
            }
        }

        /// <summary>Battle -> setup, for the escape menu: leaves the game and reloads the scene.</summary>
        public static void ReturnToMainMenu()
        {
            // Leaves any session and clears the battle flags before the reload, so the reloaded
            // scene's NetAwake starts outside a battle.
            if (Net.Active) NetSession.Instance.Leave();
            Net.InBattle = false;
            Net.Puppet = false;
            Net.Watching = false;
            // Signed-in players return to the online console, everyone else to the main menu.
            takPage = Online.SignedIn ? TakPage.War : TakPage.Main;
            Reload();
        }

        /// <summary>Plays the battle again exactly as set up.</summary>
        public static void RestartMatch()
        {
            autoStartNext = true; // skip the host setup: start straight away
            Reload();
        }

        static void Reload()
        {
            // Unpauses before loading; the new scene's Awake decides whether to pause again.
            Time.timeScale = 1f;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex >= 0 ? SceneManager.GetActiveScene().buildIndex : 0);
        }

        // ---- The Boneyards: sign in and the War room ----------------------------------

        void ByWar()
        {
            // The War page needs a sign-in; without one, the player is sent to the login page.
            if (!Online.SignedIn) { takPage = TakPage.ByLogin; return; }
            // A dialog requested from outside through OpenWarDialog opens once, by its WarDialog
            // name. The battle index, if it is in range, picks the battle the dialog shows.
            if (pendingDialog != null && System.Enum.TryParse(pendingDialog, out WarDialog d))
            {
                pendingDialog = null;
                warDialog = d;
                if (pendingBattle >= 0 && pendingBattle < Online.Battles.Count) joinBattle = Online.Battles[pendingBattle];
                pageTo = ("test", "Rowan"); // example text
                pageIn = ("test", "Rowan", "Good game! Rematch on Meredoc Keys?");
                if (d == WarDialog.Host) OpenHost();
            }
            // Incoming pages wait in a queue and open one at a time, only while no other dialog is
            // up.
            if (warDialog == WarDialog.None && Online.Pages.Count > 0)
            {
                pageIn = Online.Pages.Dequeue();
                byReply = true;
                warDialog = WarDialog.PageIn;
            }
            // The console ignores input while a dialog is open or an online request is in
            // progress.
            bool live = warDialog == WarDialog.None && !Online.Busy;
            WarConsole(live);
            if (warDialog != WarDialog.None)
            {
                // The console stays drawn, dimmed, under the dialog.
                TakScreens.Dark(0.4f);
                switch (warDialog)
                {
                    case WarDialog.Host: ByHostDialog(); break;
                    case WarDialog.Join: ByJoinDialog(); break;
                    case WarDialog.Progress: ByProgressDialog(); break;
                    case WarDialog.PageOut: ByPageOut(); break;
                    case WarDialog.PageIn: ByPageIn(); break;
                    case WarDialog.Help: ByHelpDialog(); break;
                }
                // Some dialogs shift the coordinate origin with CenterOn, so the shift is reset
                // after them.
                TakScreens.ResetShift();
                return;
            }
            // While busy, the current status text shows in a box over the console.
            if (Online.Busy)
            {
                TakScreens.Dark(0.4f);
                TakScreens.Image("genericdialogue", "GenericSmallBG", 0, 188, 150);
                TakScreens.Text(220, 178, 200, 114, Online.Status, TakScreens.Gold, TextAnchor.MiddleCenter, true, true, 1f);
            }
        }

        /// <summary>The console: the exit door, the room's chat, the list tabs with
        /// their list and action button, and the icon bar.</summary>
        void WarConsole(bool live)
        {
            TakScreens.Image("bywarconsole", "BYWarBG", 0, 0, 0);
            // The exit door animates only under the cursor, and only while the console is live.
            bool door = live && TakScreens.Over(38, 26, 84, 57);
            // Loops frames 1 to 22 at 15 per second; frame 0 is the still door.
            int clip = door ? 1 + (int)(Time.unscaledTime * 15f) % 22 : 0;
            TakScreens.Image("bywarroombutton", "BYWarRoomButton", clip, 38, 26);
            if (door) TakScreens.Help("Leave the Boneyards (sign out)");
            // Clicking the door signs out and returns to the local game list.
            if (live && GUI.Button(TakScreens.R(38, 26, 84, 57), GUIContent.none, GUIStyle.none))
            { Online.Logout(); takPage = TakPage.Games; return; }
            TakScreens.Image("ad_banners", "Ad_Sample", (int)(Time.unscaledTime / 10f) % 4, 132, 26); // a new banner every 10 s
            // The chat room
            string roomName = string.IsNullOrEmpty(Online.Room) ? "The Boneyards" : Online.Room;
            TakScreens.Text(44, 98, 355, 29, roomName, TakScreens.Gold, TextAnchor.MiddleCenter, true, false, 1f);
            // Room chat, wrapped and scrolled by ChatBox; -1 keeps it at the newest lines.
            byChatFirst = ChatBox("by_chat", Online.RoomLog, 47, 143, 307, 204, "BYWarBar", 356, 141, 25, 208, byChatFirst);
            if (live)
            {
                // Enter in the talk field sends the trimmed text and jumps the chat to its newest
                // lines; the field is then cleared.
                if (GUI.GetNameOfFocusedControl() == "by_say" && Key(KeyCode.Return))
                {
                    if (!string.IsNullOrWhiteSpace(byChat)) { Online.SayInRoom(byChat.Trim()); byChatFirst = -1; }
                    byChat = "";
                }
                byChat = TakScreens.Field("by_say", 50, 360, 322, 20, byChat, 200, "Type here and press Enter to talk in the room");
            }
            else TakScreens.Text(53, 360, 316, 20, byChat, TakScreens.Pale, TextAnchor.MiddleLeft, false, false, 1f);
            // The list tabs
            Tab(WarTab.Gatherings, "GatheringButton", 426, "Gatherings: the chat rooms", live);
            Tab(WarTab.People, "PeopleButton", 472, "People in this room", live);
            Tab(WarTab.Battles, "BattlesButton", 518, "Battles", live);
            // The Locator button is drawn disabled.
            TakScreens.Button("bywarconsole", "FinderButton", 564, 93, 42, 40, "Locator: find a player (coming later)", false, 0, 1, 99);
            // The list panel
            List<(string id, string label, Texture2D ball, Color color, string tip)> rows = new List<(string, string, Texture2D, Color, string)>();
            // The action button's hint and art depend on the tab. The Battles tab sets its hint
            // after the list is built.
            string join = "";
            string ball = "ActionBattle";
            switch (warTab)
            {
                case WarTab.Gatherings:
                    ball = "ActionGatherings";
                    join = "Enter the selected room";
                    // One row per room; the current room is gold and has the filled circle icon.
                    foreach (string g in Online.Rooms)
                        rows.Add((g, g, TakHud.Tex("byiconsnonplayer", "Icon_Circle",
                            g == Online.Room ? 1 : 0), g == Online.Room ? TakScreens.Gold : TakScreens.Pale,
                            g == Online.Room ? "You are in this room" : "Click, then the action button (or double-click) to enter"));
                    break;
                case WarTab.People:
                    ball = "ActionPeople";
                    join = "Page the selected player";
                    // One row per person in the room, with the player's own row in gold.
                    foreach (var q in Online.People())
                        rows.Add((q.id, q.name, TakHud.Tex("nonmetarankicons", "NonMetaRankIcons", 1),
                            q.me ? TakScreens.Gold : TakScreens.Pale,
                            q.me ? "That's you" : "Click, then the action button (or double-click) to page " + q.name));
                    // An empty people list gets a single placeholder row with an empty id, so it
                    // can't be selected.
                    if (rows.Count == 0) rows.Add(("", Online.ChatReady ? "(nobody here)" : "(chat unavailable)",
                        null, TakScreens.Dim, Online.ChatProblem));
                    break;
                case WarTab.Battles:
                    ball = "ActionBattle";
                    foreach (var b in Online.Battles)
                        rows.Add((b.id, b.name,
                            TakHud.Tex("byiconsnonplayer", "Battle_Icons", b.InProgress ? 1 : 0), b.InProgress ? TakScreens.Dim : TakScreens.Pale,
                            (b.InProgress ? "In progress" : "Forming") + " - " + b.map + " - " + b.players + "/" + b.maxPlayers +
                            " players - " + b.skill + " - host " + b.host + (b.password ? " - password" : "")));
                    // An empty battle list gets the same kind of placeholder row, with the listing
                    // problem as its hint when there is one.
                    if (rows.Count == 0) rows.Add(("",
                        string.IsNullOrEmpty(Online.ListProblem) ? "(no battles - host one!)" : "(can't list battles)",
                        null, TakScreens.Dim, string.IsNullOrEmpty(Online.ListProblem) ? "Nobody is hosting right now" : Online.ListProblem));
                    break;
            }
            // The selection follows its row by id, so it survives the list changing.
            bySel = -1;
            // bySel is rebuilt from bySelId on every frame; if the selected id is no longer in the
            // list, nothing is selected.
            for (int i = 0; i < rows.Count; i++)
                if (!string.IsNullOrEmpty(rows[i].id) && rows[i].id == bySelId) bySel = i;
            // Thirteen 15-unit rows are visible.
            const int showRows = 13;
            // Clamped so the list can't scroll past its end after it shrinks.
            byListFirst = Mathf.Clamp(byListFirst, 0, Mathf.Max(0, rows.Count - showRows));
            Event we = Event.current;
            if (live && we.type == EventType.ScrollWheel && TakScreens.Over(429, 141, 146, 208))
            { byListFirst += we.delta.y > 0 ? 1 : -1; we.Use(); }
            bool act = false;
            for (int r = 0; r < showRows && byListFirst + r < rows.Count; r++)
            {
                int i = byListFirst + r;
                var row = rows[i];
                float y = 145 + 15 * r;
                if (i == bySel)
                    TakScreens.Fill(432, y, 142, 15, new Color(0.85f, 0.65f, 0.25f, 0.28f));
                if (row.ball != null) GUI.DrawTexture(TakScreens.R(434, y + 1.5f, 12, 12), row.ball);
                TakScreens.Text(449, y, 124, 15, row.label, row.color, TextAnchor.MiddleLeft, false, false, 1f);
                // Only rows with an id react to the mouse; placeholder rows just show their hint.
                if (live && !string.IsNullOrEmpty(row.id) && TakScreens.Over(432, y, 142, 15))
                {
                    TakScreens.Help(row.tip);
                    // A left click on the already-selected row with a click count above 1 triggers
                    // the action, and any left click selects the row by its id.
                    if (we.type == EventType.MouseDown && we.button == 0)
                    {
                        // Single click selects; a double click on the selected row acts
                        if (i == bySel && we.clickCount > 1) act = true;
                        bySelId = row.id;
                        bySel = i;
                        we.Use();
                    }
                }
                else if (live && TakScreens.Over(432, y, 142, 15) && !string.IsNullOrEmpty(row.tip))
                    TakScreens.Help(row.tip); // placeholder rows still explain themselves
            }
            // The value returned by the scroll bar becomes the first visible row.
            byListFirst = TakScreens.ScrollBar("by_list", "BYWarBar", 575, 141, 26, 208, 21, byListFirst, rows.Count, showRows);
            // On the Battles tab the action depends on the selection: host with nothing selected,
            // view a battle in progress, or join a forming one.
            if (warTab == WarTab.Battles)
            {
                var b = bySel >= 0 ? Online.Battles.Find(x => x.id == bySelId) : null;
                join = b == null ? "Host a battle (or select one to join)"
                     : b.InProgress ? "View the battle in progress" : "Join the selected battle";
            }

            // The Battles tab's action is always available, because with no selection it hosts;
            // other tabs need a selected row.
            bool canAct = warTab == WarTab.Battles || bySel >= 0; // Battles: hosts when nothing is selected
            if (TakScreens.Button("bywarconsole", ball, 488, 351, 51, 37, join, live && canAct, 0, 1, 2) && live) act = true;
            // Runs after the list is drawn, whether the action came from a double-click or from
            // the button.
            if (act && live) Act(rows);

            // The icon bar: News & Info, Wars, Help and Host a Battle.
            TakScreens.Button("bywarconsole", "News&InfoButton", 44, 404, 60, 57, "News & Info (coming later)", false, 2, 1, 0);
            TakScreens.Button("bywarconsole", "MetaButton", 111, 404, 60, 57, "Wars and ranks (coming later)", false, 2, 1, 0);
            if (TakScreens.Button("bywarconsole", "HelpButton", 468, 404, 60, 57, "Help", true, 2, 1, 0) && live) warDialog = WarDialog.Help;
            if (TakScreens.Button("bywarconsole", "QuickplayButton", 535, 404, 60, 57, "Host a Battle", true, 2, 1, 0) && live) OpenHost();
            if (live && warDialog == WarDialog.None)
            {
                TakScreens.DrawHelp(208, 454, 225, 25);
                // F5 refreshes the battle list while the console is live and no dialog is open.
                if (Key(KeyCode.F5)) Online.RefreshBattles();
            }
        }

        /// <summary>A list tab, drawn pressed while it is the current one.</summary>
        void Tab(WarTab t, string art, float x, string tip, bool live)
        {
            bool on = warTab == t;
            // Only a live click on a different tab switches. Switching clears the selection and
            // the scroll position, and the Battles tab also refreshes its list.
            if (TakScreens.Button("bywarconsole", art, x, 93, 42, 40, tip, true, on ? 1 : 0, 1, 2) && live && !on)
            {
                warTab = t;
                bySelId = null;
                byListFirst = 0;
                if (t == WarTab.Battles) Online.RefreshBattles();
            }
        }

        /// <summary>The list's action button: open a room / page a player / open a battle.</summary>
        void Act(List<(string id, string label, Texture2D ball, Color color, string tip)> rows)
        {
            // Uses bySel, which WarConsole has already rebuilt from bySelId.
            switch (warTab)
            {
                case WarTab.Gatherings:
                    if (bySel >= 0) { Online.JoinRoom(rows[bySel].id); byChatFirst = -1; }
                    break;
                case WarTab.People:
                    if (bySel >= 0 && !string.IsNullOrEmpty(rows[bySel].id))
                    { pageTo = (rows[bySel].id, rows[bySel].label); byPageText = ""; warDialog = WarDialog.PageOut; }
                    break;
                case WarTab.Battles:
                    var b = bySel >= 0 ? Online.Battles.Find(x => x.id == bySelId) : null;
                    // With no battle selected, the action hosts a new one.
                    if (b == null) { OpenHost(); break; }
                    // A battle in progress opens the progress card; a forming battle opens the
                    // join dialog with an empty password.
                    if (b.InProgress)
                    { joinBattle = b; warDialog = WarDialog.Progress; break; }
                    joinBattle = b;
                    byJoinPassword = "";
                    warDialog = WarDialog.Join;
                    break;
            }
        }

        /// <summary>Opens the Host a Battle dialog, with a default battle name.</summary>
        void OpenHost()
        {
            // The default name is the signed-in name followed by 's battle. It is set only when
            // the field is empty, so an edited name is kept between openings.
            if (string.IsNullOrEmpty(byGameName))
                byGameName = Online.Name + "'s battle";
            warDialog = WarDialog.Host;
        }

        /// <summary>Host a Battle: name, password, game type, skill, players and the Monarch rule.</summary>
        void ByHostDialog()
        {
            TakScreens.Image("bybattlehostdialogue", "HostBG", 0, 79, 70);
            TakScreens.Text(132, 97, 200, 20, "Battle name", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            byGameName = TakScreens.Field("byh_name", 131, 129, 196, 20, byGameName, 30, null);
            TakScreens.Text(132, 161, 200, 20, "Password (optional)", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            byGamePw = TakScreens.Field("byh_pw", 131, 192, 196, 20, byGamePw, 16, null);
            TakScreens.Text(132, 225, 200, 20, "Game type", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            // Game type 0 is the standard start and 1 the army start; HostBattle receives
            // byGameType == 1 as its army flag.
            for (int i = 0; i < GameTypes.Length; i++)
                if (TakScreens.TextButton(134, 260 + 18 * i, 172, 18, GameTypes[i],
                    i == 0 ? "Each player starts with just a Monarch" : "Each player starts with a Barracks and 13 units",
                    true, TextAnchor.MiddleLeft, byGameType == i) > 0) byGameType = i;
            TakScreens.Text(359, 113, 160, 20, "Player skill", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            for (int i = 0; i < 3; i++)
                if (ByRadio(359, 134 + 20f * i, bySkill == i, Skills[i], 375, 100, "The skill of the players you want"))
                    bySkill = i;
            TakScreens.Text(359, 202, 160, 20, "Most players", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            float[] posX = { 359, 400, 442, 482 };
            // Four radio buttons for 2, 3, 4 and 8 people at fixed x positions, each with its
            // label 16 units to the right.
            for (int i = 0; i < 4; i++)
                if (ByRadio(posX[i], 227, byPlayersOpt == i, PlayerCounts[i].ToString(), posX[i] + 16, 22, "Up to " + PlayerCounts[i] + " people (players and watchers)"))
                    byPlayersOpt = i;
            TakScreens.Text(359, 251, 160, 20, "If a Monarch dies", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            if (ByRadio(359, 275, byMonarchContinues, "He can be revived", 376, 134, "A fallen Monarch can be revived at a Barracks"))
                byMonarchContinues = true;
            if (ByRadio(359, 295, !byMonarchContinues, "His side loses", 375, 126, "Losing your Monarch loses the battle"))
                byMonarchContinues = false;
            bool ok = TakScreens.Button("bybattlehostdialogue", "OKButton", 484, 351, 39, 51, "Host the battle", true, 2, 1, 0);
            bool cancel = TakScreens.Button("bybattlehostdialogue", "CancelButton", 123, 351, 39, 51, "Cancel", true, 0, 1, 2);
            // Enter hosts and Escape cancels, like the two buttons.
            if (Key(KeyCode.Return)) ok = true;
            if (Key(KeyCode.Escape)) cancel = true;
            TakScreens.DrawHelp(204, 381, 236, 31);
            if (cancel) { warDialog = WarDialog.None; return; }
            if (ok)
            {
                // A name the player has emptied is replaced by the default before sending.
                if (string.IsNullOrWhiteSpace(byGameName)) byGameName = Online.Name + "'s battle";
                warDialog = WarDialog.None;
                Online.HostBattle(byGameName.Trim(), byGamePw ?? "", PlayerCounts[byPlayersOpt], Skills[bySkill],
                                   GameTypes[byGameType], byMonarchContinues, byGameType == 1, ok2 =>
                {
                    // The callback runs when the host request finishes. On success the room page
                    // opens with the battle name as the connect target; on failure the error goes
                    // to the log.
                    if (ok2) { joinTarget = byGameName; joinSince = Time.unscaledTime; takPage = TakPage.Room; }
                    else Online.Log("Couldn't host: " + NetSession.LastError);
                });
            }
        }

        /// <summary>A battle in progress: its players with their kills and losses, and
        /// how long it has been running.</summary>
        void ByProgressDialog()
        {
            var b = joinBattle;
            if (b == null) { warDialog = WarDialog.None; return; }
            // The newest listing of the same battle replaces the stored one, so the card updates
            // as the list refreshes.
            var fresh = Online.Battles.Find(x => x.id == b.id); // the latest listing, if there is one
            if (fresh != null) joinBattle = b = fresh;
            TakScreens.Image("byinfodialogue", "InfoBG", 0, 79, 70);
            TakScreens.Text(169, 114, 90, 20, "Player", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(355, 114, 55, 20, "Kills", BYInk, TextAnchor.MiddleCenter, true, false, 1f);
            TakScreens.Text(414, 114, 55, 20, "Losses", BYInk, TextAnchor.MiddleCenter, true, false, 1f);
            // The progress text is parsed into elapsed seconds and the player rows; at most 8 rows
            // are drawn.
            var (elapsed, players) = Online.ReadProgress(b.progress);
            for (int i = 0; i < players.Count && i < 8; i++)
            {
                var p = players[i];
                // Rows are 20 units apart, and rows 4 to 7 sit one unit higher to fit the card.
                float y = 147 + 20f * i - (i >= 4 ? 1 : 0); // 8 rows in the card's band
                TakScreens.Fill(172, y + 2, 17, 17, Color.black);
                TakScreens.Fill(173, y + 3, 15, 15, Players.Palette[Mathf.Clamp(p.color, 0, Players.Palette.Length - 1)].color);
                TakScreens.Text(194, y, 158, 20, p.name, TakScreens.Pale, TextAnchor.MiddleLeft, false, false, 1f);
                TakScreens.Text(358, y, 50, 20, p.kills.ToString(), TakScreens.Pale, TextAnchor.MiddleCenter, false, false, 1f);
                TakScreens.Text(417, y, 50, 20, p.losses.ToString(), TakScreens.Pale, TextAnchor.MiddleCenter, false, false, 1f);
            }
            if (players.Count == 0)
                TakScreens.Text(194, 147, 270, 20, "(waiting for the host's first report)", TakScreens.Dim, TextAnchor.MiddleLeft, false, false, 1f);
            // Between host reports the timer keeps counting from the listing time, but only once
            // some players have been reported.
            int show = elapsed + (players.Count > 0 ? Mathf.Max(0, (int)(Time.unscaledTime - Online.ListedAt)) : 0); // ticks between host reports
            TakScreens.Text(212, 337, 111, 20, b.name, BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            // Seconds shown as hours, minutes and seconds. Example: 3725 gives 01:02:05.
            TakScreens.Text(324, 339, 111, 20, string.Format("{0:00}:{1:00}:{2:00}", show / 3600, show / 60 % 60, show % 60), BYInk, TextAnchor.MiddleRight, true, false, 1f);
            bool ok = TakScreens.Button("byinfodialogue", "OKButton", 484, 351, 39, 51, "OK", true, 2, 1, 0);
            bool close = TakScreens.Button("byinfodialogue", "CancelButton", 123, 351, 39, 51, "Close", true, 0, 1, 2);
            // Enter and Escape both close the card.
            if (Key(KeyCode.Return) || Key(KeyCode.Escape)) ok = true;
            TakScreens.DrawHelp(204, 381, 236, 31);
            if (ok || close) warDialog = WarDialog.None;
        }

        void ByJoinDialog()
        {
            var b = joinBattle;
            if (b == null) { warDialog = WarDialog.None; return; }
            // Shifts drawing so the 486 by 210 dialog is centred; ByWar resets the shift
            // afterwards.
            TakScreens.CenterOn(36, 62, 486, 210);
            TakScreens.Image("bygenericlightdialogue", "GenericLightBG", 0, 36, 62);
            TakScreens.Text(97, 86, 365, 18, b.name, BYInk, TextAnchor.MiddleCenter, true, false, 1f);
            string meta = "Host " + b.host + "     Map " + b.map + "\n" +
                          b.players + " of " + b.maxPlayers + " places taken     " + b.skill + "\n" +
                          b.gameType + "     Monarch " + (b.monarchExpendable ? "can be revived" : "falls: his side loses");
            TakScreens.Text(97, 106, 365, 50, meta, TakScreens.Ink, TextAnchor.UpperCenter, false, true, 1f);
            if (b.password)
            {
                TakScreens.Text(150, 162, 90, 20, "Password", BYInk, TextAnchor.MiddleRight, true, false, 1f);
                byJoinPassword = TakScreens.Field("byj_pw", 246, 162, 150, 20, byJoinPassword, 16, null);
            }
            bool ok = TakScreens.Button("bygenericlightdialogue", "OKButton", 442, 209, 37, 52, "Join the battle", true, 2, 1, 0);
            bool cancel = TakScreens.Button("bygenericlightdialogue", "CancelButton", 80, 209, 39, 52, "Cancel", true, 0, 1, 2);
            if (Key(KeyCode.Return)) ok = true;
            if (Key(KeyCode.Escape)) cancel = true;
            TakScreens.DrawHelp(161, 237, 235, 33);
            if (cancel) { warDialog = WarDialog.None; return; }
            // The name is copied before the asynchronous join, so the callback reports the battle
            // that was asked for even if joinBattle changes in the meantime.
            if (ok) { warDialog = WarDialog.None; var battleName = b.name;
                Online.JoinBattle(b, byJoinPassword, ok2 => { if (ok2) { joinTarget = battleName; joinSince = Time.unscaledTime; takPage = TakPage.Room; }
                    else Online.Log("Couldn't join '" + battleName + "': " + NetSession.LastError); }); }
        }

        /// <summary>The status box: the last few status lines, with dots while busy.</summary>
        static void StatusBox(float x, float y, float w, float h, string empty = "Sign in with your Boneyards name, or tick Guest Login and type any name.")
        {
            var log = Online.StatusLog;
            string shown = log.Count == 0 ? empty : "";
            // Up to the last four status lines, joined by line breaks; with no lines, the empty
            // text is shown instead.
            for (int i = Mathf.Max(0, log.Count - 4); i < log.Count; i++)
                shown += (shown.Length > 0 ? "\n" : "") + log[i];
            // While busy, 1 to 3 dots are added under the lines.
            if (Online.Busy) shown += "\n" + new string('.', 1 + Mathf.FloorToInt(Time.unscaledTime * 2f) % 3);
            TakScreens.Text(x, y, w, h, shown, TakScreens.Pale, TextAnchor.UpperLeft, false, true, 1f);
        }

        /// <summary>A password box: a star for every letter, drawn over the edit field,
        /// with a blinking cursor while focused.</summary>
        static string MaskedField(string id, float x, float y, float w, float h, string value, int max)
        {
            // The real text field is drawn first and takes the keystrokes. It is then covered by
            // two fills and the stars, so the typed letters never show.
            value = TakScreens.Field(id, x, y, w, h, value, max, null);
            bool focused = GUI.GetNameOfFocusedControl() == id;
            TakScreens.Fill(x, y, w, h, new Color(0.09f, 0.08f, 0.06f, 1f));
            TakScreens.Fill(x, y, w, h, new Color(0f, 0f, 0f, focused ? 0.4f : 0.22f));
            // One star per character, plus an underscore that is shown for 0.4 s and hidden for
            // 0.4 s while the field has focus.
            TakScreens.Text(x + 3, y, w - 6, h, new string('*', (value ?? "").Length) +
                (focused && ((int)(Time.unscaledTime * 2.5f) % 2 == 0) ? "_" : ""),
                TakScreens.Pale, TextAnchor.MiddleLeft, false, false, 1f);
            return value;
        }

        void ByLogin()
        {
            TakScreens.Image("byloginconsole", "BYLogin", 0, 79, 70);
            // On the first visit only, the saved user name (or the player name) and the guest flag
            // are loaded; afterwards the fields keep what was typed.
            if (byUser == null) { byUser = PlayerPrefs.GetString("TAK.BYUser", PlayerName); byGuest = PlayerPrefs.GetInt("TAK.BYGuest", 1) == 1; }
            TakScreens.Text(132, 97, 160, 20, byGuest ? "Guest name" : "Boneyards name", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            byUser = TakScreens.Field("by_user", 134, 130, 131, 20, byUser, 20, null);
            TakScreens.Text(132, 161, 132, 20, "Password", byGuest ? TakScreens.Dim : BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            // In guest mode the password field is replaced by a shaded box.
            if (byGuest) TakScreens.Fill(134, 193, 131, 20, new Color(0, 0, 0, 0.15f));
            else byPassword = MaskedField("by_pw", 134, 193, 131, 20, byPassword, 30);
            TakScreens.Text(132, 225, 114, 20, "Server", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.TextButton(136, 259, 112, 18, "Unity Online",
                "The Boneyards run on Unity Gaming Services", true, TextAnchor.MiddleLeft, true);
            if (ByCheck(305, 118, byGuest, "Play as a guest: any name, no password, nothing kept", 110)) byGuest = !byGuest;
            TakScreens.Text(321, 114, 100, 20, "Guest Login", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(317, 161, 101, 20, "Status", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            StatusBox(322, 194, 170, 125);
            bool busy = Online.Busy;
            if (TakScreens.Button("byloginconsole", "RegisterButton", 465, 111, 57, 54, "Register a new Boneyards name", !busy, 0, 1, 2))
            { byPassword2 = ""; takPage = TakPage.ByRegister; }
            // Return is Connect, Escape is Cancel.
            bool connect = TakScreens.Button("byloginconsole", "OKButton", 484, 351, 39, 51, busy ? "Connecting..." : "Enter the Boneyards", !busy, 2, 1, 0);
            bool cancel = TakScreens.Button("byloginconsole", "CancelButton", 123, 351, 39, 51, "Back to the game list", true, 0, 1, 2);
            // Enter connects only while no request is running.
            if (Key(KeyCode.Return)) connect = !busy;
            if (Key(KeyCode.Escape)) cancel = true;
            // Cancel is ignored while a request is running.
            if (cancel && !busy) { takPage = TakPage.Games; return; }
            if (connect)
            {
                // A guest with a blank name signs in as PlayerName.
                if (byGuest && string.IsNullOrWhiteSpace(byUser)) byUser = PlayerName;
                // On success the War page opens on the Battles tab, with its chat pinned to the
                // newest lines.
                Online.Login(byUser, byPassword, byGuest, ok =>
                { if (ok) { takPage = TakPage.War; byChatFirst = -1; warTab = WarTab.Battles; } });
            }
            TakScreens.DrawHelp(205, 379, 236, 33);
        }

        void ByRegister()
        {
            TakScreens.Image("byregisterconsole", "BYRegister", 0, 79, 70);
            TakScreens.Text(131, 104, 150, 20, "New Boneyards name", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            byUser = TakScreens.Field("reg_user", 137, 136, 136, 20, byUser, 20, null);
            TakScreens.Text(131, 180, 150, 20, "Password", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            byPassword = MaskedField("reg_pw", 137, 212, 136, 20, byPassword, 30);
            TakScreens.Text(131, 256, 150, 20, "Password again", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            byPassword2 = MaskedField("reg_pw2", 137, 288, 136, 20, byPassword2, 30);
            TakScreens.Text(319, 104, 200, 20, "Server", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Text(326, 137, 180, 20, "Unity Online", TakScreens.Pale, TextAnchor.MiddleLeft, false, false, 1f);
            TakScreens.Text(319, 180, 200, 20, "Status", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            StatusBox(318, 214, 196, 90, "A name is 3-20 letters, digits or . - @ _ (no spaces). A password is 8-30 characters with a capital, a small letter, a digit and a symbol.");
            bool busy = Online.Busy;
            bool register = TakScreens.Button("byregisterconsole", "OKButton", 484, 351, 39, 51, busy ? "Registering..." : "Register and enter the Boneyards", !busy, 2, 1, 0);
            bool cancel = TakScreens.Button("byregisterconsole", "CancelButton", 123, 351, 39, 51, "Back to the login", true, 0, 1, 2);
            if (Key(KeyCode.Return)) register = !busy;
            if (Key(KeyCode.Escape)) cancel = true;
            if (cancel && !busy) { takPage = TakPage.ByLogin; return; }
            if (register)
            {
                // The two passwords are compared here before any request is sent; a mismatch only
                // adds a status line.
                if (byPassword != byPassword2) Online.StatusLog.Add("The two passwords are different.");
                else { byGuest = false; Online.Register(byUser, byPassword, ok =>
                    { if (ok) { takPage = TakPage.War; byChatFirst = -1; } }); }
            }
            TakScreens.DrawHelp(204, 381, 236, 31);
        }

        void ByPageOut()
        {
            TakScreens.Image("byplayerpagedialogue", "BYPageEdit", 0, 77, 119);
            TakScreens.Text(132, 147, 300, 20, "Page to", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            TakScreens.Fill(135, 180, 191, 20, new Color(0f, 0f, 0f, 0.22f));
            TakScreens.Text(138, 180, 188, 20, pageTo.name, TakScreens.Gold, TextAnchor.MiddleLeft, false, false, 1f);
            TakScreens.Text(132, 219, 300, 20, "Message", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            byPageText = TakScreens.Field("byp_text", 135, 252, 372, 20, byPageText, 200, null);
            // On Repaint, when no control has focus, the message field takes focus so typing can
            // start at once.
            if (Event.current.type == EventType.Repaint && GUI.GetNameOfFocusedControl() == "") GUI.FocusControl("byp_text");
            bool send = TakScreens.Button("byplayerpagedialogue", "OKButton", 483, 298, 39, 51, "Send the page", true, 2, 1, 0);
            bool cancel = TakScreens.Button("byplayerpagedialogue", "CancelButton", 122, 298, 39, 51, "Cancel", true, 0, 1, 2);
            if (Key(KeyCode.Return)) send = true;
            if (Key(KeyCode.Escape)) cancel = true;
            TakScreens.DrawHelp(202, 327, 236, 32);
            // A blank message is not sent and the dialog stays open; Cancel or Escape closes it.
            if (send && !string.IsNullOrWhiteSpace(byPageText))
            { Online.Page(pageTo.id, pageTo.name, byPageText.Trim()); byChatFirst = -1; warDialog = WarDialog.None; }
            else if (cancel) warDialog = WarDialog.None;
        }

        void ByPageIn()
        {
            TakScreens.CenterOn(36, 62, 486, 210);
            TakScreens.Image("bygenericlightdialogue", "GenericLightBG", 0, 36, 62);
            TakScreens.Text(97, 86, 365, 18, "Page from " + pageIn.from, BYInk, TextAnchor.MiddleCenter, true, false, 1f);
            TakScreens.Text(97, 108, 365, 88, pageIn.text, TakScreens.Ink, TextAnchor.UpperCenter, false, true, 1f);
            if (ByCheck(210, 202, byReply, "Reply to the page", 120)) byReply = !byReply;
            TakScreens.Text(228, 198, 120, 20, "Reply to Page", BYInk, TextAnchor.MiddleLeft, true, false, 1f);
            bool ok = TakScreens.Button("bygenericlightdialogue", "OKButton", 442, 209, 37, 52, byReply ? "Reply" : "OK", true, 2, 1, 0);
            bool close = TakScreens.Button("bygenericlightdialogue", "CancelButton", 80, 209, 39, 52, "Close", true, 0, 1, 2);
            if (Key(KeyCode.Return)) ok = true;
            if (Key(KeyCode.Escape)) close = true;
            TakScreens.DrawHelp(161, 237, 235, 33);
            // With Reply ticked, OK opens an outgoing page to the sender; otherwise OK and Close
            // just shut the dialog.
            if (ok && byReply) { pageTo = (pageIn.id, pageIn.from); byPageText = ""; warDialog = WarDialog.PageOut; }
            else if (ok || close) warDialog = WarDialog.None;
        }

        void ByHelpDialog()
        {
            TakScreens.CenterOn(36, 62, 486, 210);
            TakScreens.Image("bygenericlightdialogue", "GenericLightBG", 0, 36, 62);
            TakScreens.Text(97, 84, 365, 18, "The Boneyards", BYInk, TextAnchor.MiddleCenter, true, false, 1f);
            TakScreens.Text(97, 104, 365, 100,
                "Talk in the room at the bottom left. Gatherings: change rooms. People: who is here - select someone and press the action button to page them. " +
                "Battles: select one to join (or watch one in progress), or press Host a Battle. The Boneyards sign at the top left signs you out.",
                TakScreens.Ink, TextAnchor.UpperLeft, false, true, 1f);
            bool ok = TakScreens.Button("bygenericlightdialogue", "OKButton", 442, 209, 37, 52, "OK", true, 2, 1, 0);
            if (Key(KeyCode.Return) || Key(KeyCode.Escape)) ok = true;
            TakScreens.DrawHelp(161, 237, 235, 33);
            if (ok) warDialog = WarDialog.None;
        }

        /// <summary>Long lines wrapped at word boundaries, continuations indented.</summary>
        List<string> Wrap(List<string> log, float width)
        {
            string last = log.Count > 0 ? log[log.Count - 1] : null;
            // The cached result is reused while the line count, the last line object and the width
            // are unchanged. The last line is compared by reference, not by text, so a new line
            // with the same text still causes a rewrap.
            if (log.Count == wrappedCount && (object) last == (object) wrappedLast && width == wrappedWidth) return wrapped;
            wrapped.Clear();
            wrappedCount = log.Count;
            wrappedLast = last;
            wrappedWidth = width;
            foreach (string line in log)
            {
                string cur = "";
                // Words are added to the current line until the next one would exceed the width. A
                // single word wider than the width stays unbroken on its own line.
                foreach (string w in line.Split(' '))
                {
                    string next = cur.Length == 0 ? w : cur + " " + w;
                    if (cur.Length > 0 && TakScreens.Width(next, false, 1f) > width)
                    {
                        wrapped.Add(cur);
                        // Continuation lines start with three spaces.
                        cur = "   " + w;
                    }
                    else cur = next;
                }
                wrapped.Add(cur);
            }
            return wrapped;
        }

        /// <summary>A chat transcript box with its own scrollbar and the mouse wheel;
        /// lines wrap to the width. Returns -1 while pinned to the newest lines.</summary>
        int ChatBox(string id, List<string> log, float x, float y, float w, float h,
                    string bar, float bx, float by, float bw, float bh, int first)
        {
            // The number of 15-unit lines that fit. Example: h 92 fits 6 lines.
            int fit = Mathf.FloorToInt(h / 15f);
            List<string> lines = Wrap(log, w - 6f);
            // The top row that shows the newest lines; a first value below 0 means follow the
            // newest lines.
            int newest = Mathf.Max(0, lines.Count - fit);
            int top = first < 0 ? newest : Mathf.Min(first, newest);
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && TakScreens.Over(x, y, w, h))
            {
                // The wheel scrolls two lines per notch, within 0..newest.
                top = Mathf.Clamp(top + (e.delta.y > 0 ? 2 : -2), 0, newest);
                e.Use();
            }
            for (int i = 0; i < fit && top + i < lines.Count; i++)
            {
                string l = lines[top + i];
                // Lines starting with [Page are orange; lines ending with "the room." or starting
                // with "You have entered" are dim.
                Color col = l.StartsWith("[Page") ? new Color(1f, 0.8f, 0.45f) :
                    l.EndsWith("the room.") || l.StartsWith("You have entered") ? TakScreens.Dim : TakScreens.Pale;
                TakScreens.Text(x + 3, y + 15 * i, w - 6, 15, l, col, TextAnchor.MiddleLeft, false, false, 1f);
            }
            // The bar may move top; any top below newest is kept as an explicit scroll position.
            top = TakScreens.ScrollBar(id, bar, bx, by, bw, bh, 21, top, lines.Count, fit);
            return top < newest ? top : -1; // pinned to the bottom: show the live tail
        }

        /// <summary>True (and the event used) when key k was pressed; Return also
        /// accepts the keypad Enter and a newline character.</summary>
        static bool Key(KeyCode k)
        {
            Event e = Event.current;
            // The event is used on a match, so the same key press is not seen again by another Key
            // check in the same pass.
            if (e.type == EventType.KeyDown &&
                (e.keyCode == k || (k == KeyCode.Return && (e.keyCode == KeyCode.KeypadEnter || e.character == '\n'))))
            { e.Use(); return true; }
            return false;
        }

        // Opens a Boneyards dialog the next time the War page shows, e.g.
        //   OpenWarDialog("Join");
        public static void OpenWarDialog(string dialog, int battle = -1)
        { pendingDialog = dialog; pendingBattle = battle; }
        #endregion
    }
}
