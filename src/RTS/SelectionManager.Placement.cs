/*
 * Handles the local player's building selection, training orders, cancelling of builder-made
 * units, and the placement ghost used to pick where a building or unit site goes. BeginPlacing
 * checks the selection, sets the shared placing fields and shows a reused ghost. UpdateGhost then
 * moves and tints that ghost for a mouse position, storing ghostValid and ghostStone. TryPlace
 * reads those fields and either flashes a reason or hands a BuildPlan to SendBuilders.
 * CancelPlacing resets all of that state and hides every ghost, and selecting a building calls it
 * first so no placement outlives the new selection. The static clearance tests are public and can
 * be used outside placement.
 */
using System.Collections.Generic;
using TAKSuccessor.Buildings;
using TAKSuccessor.Maps;
using TAKSuccessor.Skills;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace TAKSuccessor.RTS
{
    public partial class SelectionManager : MonoBehaviour
    {
        /// <summary>
        /// Gathers the local faction's living selected units and buildings and hands them to
        /// Cmd.Leave. A Monarch is held back from the list. The selection is cleared before the
        /// command is sent.
        /// </summary>
        void LeaveSelected()
        {
            var leave = new List<Component>();
            bool monarchBlocked = false;
            foreach (var u in selected)
                if (u && u.faction == localFaction && u.IsAlive)
                {
                    // A Monarch is skipped but remembered, so the message below can explain why
                    // nothing happened.
                    if (u.GetComponent<Monarch>() != null) monarchBlocked = true;
                    else leave.Add(u);
                }
            foreach (var b in selectedBuildings)
                if (b && b.faction == localFaction && b.IsAlive) leave.Add(b);

            // With nothing to hand over, no command is sent. The message appears only when a
            // Monarch was the reason: selecting only the Monarch shows it, while selecting only
            // enemy units shows nothing.
            if (leave.Count == 0)
            {
                if (monarchBlocked) ScreenMessage.Show("Your Monarch can't leave your command", 2.5f);
                return;
            }
            ClearSelection();
            Cmd.Leave(leave);
            ScreenMessage.Show("Leaving your command", 2.5f);
        }

        /// <summary>
        /// Replaces the whole selection with this one building. Placement ends, and units and other
        /// buildings are deselected before b is added.
        /// </summary>
        void SelectBuilding(Building b)
        {
            CancelPlacing();
            ClearUnits();
            DeselectBuilding();
            AddBuilding(b);
        }

        /// <summary>
        /// Adds b to the building selection and ignores null or an already selected building. If
        /// any units are selected, they are dropped and placement cancelled first, so this call
        /// leaves no units selected alongside buildings.
        /// </summary>
        void AddBuilding(Building b)
        {
            if (b == null || selectedBuildings.Contains(b)) return;
            if (selected.Count > 0) { CancelPlacing(); ClearUnits(); }
            selectedBuildings.Add(b);
            b.SetSelected(true);
        }

        /// <summary>
        /// Unhighlights each selected building that still exists, skipping destroyed ones through
        /// Unity's null check, then empties the list.
        /// </summary>
        void DeselectBuilding()
        {
            foreach (var b in selectedBuildings)
                if (b) b.SetSelected(false);
            selectedBuildings.Clear();
        }

        /// <summary>
        /// Sets a standing repeat order for id on each selected Barracks that lists it in
        /// Trainable. n counts only the Barracks where Cmd.Repeat reports success, and the hint is
        /// flashed only if at least one accepted. For example, with two Barracks selected and one
        /// lacking id, n is at most 1.
        /// </summary>
        void RepeatSelected(string id)
        {
            int n = 0;
            foreach (var b in selectedBuildings)
                if (b is Barracks bk && System.Array.IndexOf(bk.Trainable, id) >= 0 && Cmd.Repeat(bk, id)) n++;
            if (n > 0) Flash($"Training {UnitCatalog.DisplayName(id)} without end - right-click its picture to stop", BuildColor);
        }

        /// <summary>
        /// Asks each selected Barracks to cancel one of id. Unlike training, Trainable is not
        /// checked here.
        /// </summary>
        void CancelSelected(string id)
        {
            foreach (var b in selectedBuildings)
                if (b is Barracks bk) Cmd.CancelOne(bk, id);
        }

        void CancelBuilderUnit(string id) => Cmd.CancelBuilderUnit(SelectedConstructors(), id);

        // Cancels one unit of the given kind among the given Constructors, trying the
        // least advanced work first.
        public static void CancelBuilderUnitOf(List<Constructor> cons, string id)
        {
            // 1. Standing training orders for it: stop them all.
            bool set = false;
            // Every Constructor with a standing order for id is stopped, not just one. If any was
            // stopped, the cancel ends here and nothing queued or under way is touched.
            foreach (var c in cons)
                if (c.TrainingId == id)
                {
                    c.StopTraining();
                    set = true;
                }
            if (set) return;

            // 2. A queued plan nobody has started: the last one queued goes.
            for (int i = cons.Count - 1; i >= 0; i--)
            {
                // Constructors are walked from the end of the list, and within each one the last
                // matching queued plan wins. Only plans with no prefab count, because building
                // plans carry a prefab and unit plans carry only unitId.
                var unit = cons[i].GetComponent<Unit>();
                BuildPlan last = null;
                foreach (var order in unit.QueuedOrders)
                    if (order.plan != null && !order.plan.Started && order.plan.prefab == null && order.plan.unitId == id)
                        last = order.plan;
                if (last != null)
                {
                    // Removes the queued order that carries that exact plan, matched by reference.
                    unit.RemoveLastQueued(o => o.plan == last);
                    return;
                }
            }

            // 3. A current plan for it.
            for (int i = cons.Count - 1; i >= 0; i--)
                if (cons[i].Plan != null && cons[i].Plan.prefab == null && cons[i].Plan.unitId == id)
                {
                    // Only the first match from the end is cancelled, so one call removes one
                    // unit.
                    cons[i].CancelPlan();
                    return;
                }

            // 4. A queued site: drop it from the queue, and the site itself if nobody
            //    has touched it.
            for (int i = cons.Count - 1; i >= 0; i--)
            {
                var unit = cons[i].GetComponent<Unit>();
                var queue = unit.QueuedOrders;
                UnitSite found = null;
                // The queue is scanned backwards and stops at the first Build order whose site is
                // a UnitSite for id, so the most recently queued site is the one dropped.
                for (int k = queue.Count - 1; k >= 0 && found == null; k--)
                    if (queue[k].kind == UnitOrder.Kind.Build &&
                        queue[k].site is UnitSite s && s.unitId == id)
                        found = s;
                if (found == null) continue;

                // The order is removed before the site is checked. RemoveIfUntouched keeps any
                // site still held in a unit's queue, so checking first would let this unit's own
                // order keep it alive.
                unit.RemoveLastQueued(o => o.site == found);
                RemoveIfUntouched(found);
                return;
            }

            // 5. A site a builder is working on: stop it, and remove the site if untouched.
            for (int i = cons.Count - 1; i >= 0; i--)
            {
                // Finished sites are left alone. Cancelling here stops this builder, and the site
                // itself goes only if it has no progress and no other unit works on it or has it
                // queued.
                var site = cons[i].Site as UnitSite;
                if (site == null || site.unitId != id || site.IsComplete) continue;
                // RemoveIfUntouched checks every Constructor's Site, so this call comes after
                // CancelSite.
                cons[i].CancelSite();
                RemoveIfUntouched(site);
                return;
            }
        }

        /// <summary>
        /// Destroys a unit site only when it is incomplete, has at most 0.1% progress, and no unit
        /// is building it or holds a queued order for it. Any one of those keeps it. Destroyed
        /// entries in Unit.All are skipped.
        /// </summary>
        static void RemoveIfUntouched(UnitSite site)
        {
            if (site == null || site.IsComplete || site.Progress01 > 0.001f) return;
            foreach (var o in Unit.All)
            {
                var c = o ? o.GetComponent<Constructor>() : null;
                if (c != null && c.Site == site) return;
                if (o != null)
                    foreach (var order in o.QueuedOrders)
                        if (order.site == site) return;
            }
            Object.Destroy(site.gameObject);
        }

        // ---------------------------------------------------------------- HUD
        static bool RightClicked(Rect r)
        {
            // Returns true only for a right mouse-button press inside r during the current IMGUI
            // event. The event is then marked used, so later GUI code in the same pass does not
            // react to it as well.
            var e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 1 || !r.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        /// <summary>
        /// Reads as false when no keyboard is present instead of throwing.
        /// </summary>
        static bool CtrlHeld => Keyboard.current != null && Keyboard.current.ctrlKey.isPressed;

        /// <summary>
        /// Only Barracks that list id in Trainable get the order, and each one gets count attempts
        /// through Train.
        /// </summary>
        void TrainSelected(string id, int count)
        {
            foreach (var b in selectedBuildings)
                if (b is Barracks bk && System.Array.IndexOf(bk.Trainable, id) >= 0) Train(bk, id, count);
        }

        /// <summary>
        /// Stores the marker's position and colour along with the current Time.time.
        /// </summary>
        void ShowMarker(Vector3 pos, Color c)
        {
            markerPos = pos; markerTime = Time.time; markerColor = c;
        }

        /// <summary>
        /// This form always uses AttackColor.
        /// </summary>
        void Flash(string msg)
        {
            message = msg; messageTime = Time.time; messageColor = AttackColor;
        }

        void Flash(string msg, Color c)
        {
            message = msg; messageTime = Time.time; messageColor = c;
        }

        /// <summary>
        /// Makes up to count Cmd.Train calls and stops at the first refusal. Only when none was
        /// accepted does it look for a reason to show, in the order below. For example, count 5
        /// with 2 accepted flashes nothing. If no listed reason applies, the player sees no
        /// message.
        /// </summary>
        void Train(Barracks b, string t, int count)
        {
            int ordered = 0;
            for (int i = 0; i < count; i++)
            {
                if (!Cmd.Train(b, t)) break;
                ordered++;
            }

            if (ordered > 0) return;
            // When CanTrain refuses a Monarch, one of three reasons is shown: revival is off for
            // the match, the Monarch is still alive, or otherwise she is taken to be in revival
            // already.
            if (UnitCatalog.RoleOf(t) == UnitType.Monarch && !b.CanTrain(t))
            {
                if (!MatchSettings.MonarchExpendable)
                    Flash("The Monarch can't be revived in this match");
                else if (Monarch.For(b.faction) != null)
                    Flash(UnitCatalog.DisplayName(t) + " is alive");
                else
                    Flash(UnitCatalog.DisplayName(t) + " is already being revived");
            }
            else if (!b.IsComplete) Flash(b.DisplayName + " is still under construction");
            else if (!b.CanLaunch(t)) Flash("The " + UnitCatalog.DisplayName(t) + " needs open water next to the " + b.DisplayName);
            else if (b.Queue.Count >= b.maxQueue) Flash("Training queue is full");
        }

        /// <summary>
        /// Maps a placement kind to its configured cost. Any kind not named in the switch falls
        /// back to barracksCost.
        /// </summary>
        float Cost(PlaceKind k)
        {
            var r = BuildingRegistry.Instance;
            switch (k)
            {
                case PlaceKind.SiegeWorkshop: return r.siegeWorkshopCost;
                case PlaceKind.Stable: return r.stableCost;
                case PlaceKind.Extractor: return r.extractorCost;
                default: return r.barracksCost;
            }
        }

        // Race-specific extras (e.g. the Mana Well pools) of the local faction's race.
        List<BuildingCatalog.Entry> CustomBuildings()
        {
            var list = new List<BuildingCatalog.Entry>();
            // Keeps only this race's entries that have a prefab for the local faction and that
            // SelectedListed accepts for the current selection.
            foreach (var e in BuildingCatalog.ForRace(Races.OfFaction(localFaction)))
            {
                var p = e.Prefab(localFaction);
                if (p != null && SelectedListed(p)) list.Add(e);
            }
            return list;
        }

        Building CustomPrefab(string id) => BuildingCatalog.Get(id)?.Prefab(localFaction);
        /// <summary>
        /// True when the ghost must snap to a Mana Well. That is the case for the built-in
        /// extractor kind, or for a custom building whose prefab is a ManaExtractor.
        /// </summary>
        bool PlacingOnWell => placing == PlaceKind.Extractor ||
            (placing == PlaceKind.Custom && CustomPrefab(placingBuilding) is ManaExtractor);

        // Everything the selected Constructors can build: what builders make in general,
        // then what each selected Constructor can make, then the Monarch if she can be
        // revived by a builder here.
        List<UnitCatalog.Entry> BuilderUnits()
        {
            var race = Races.OfFaction(localFaction);
            // Starts from the race's general builder units. have tracks ids, so a unit appears
            // once even if several selected Constructors can train it, and the list keeps
            // first-seen order.
            var list = new List<UnitCatalog.Entry>(UnitCatalog.BuiltByBuilders(race));
            var have = new HashSet<string>();
            foreach (var e in list) have.Add(e.id);

            foreach (var u in selected)
                if (u && u.GetComponent<Constructor>())
                    foreach (var e in UnitCatalog.TrainableAt(u.Id, race))
                        if (have.Add(e.id)) list.Add(e);

            // The catalog decides who the Monarch is.
            var monarch = UnitCatalog.MonarchFor(race);
            // The Monarch is added only when she is not already listed, revival is possible for
            // this faction, and either builders in general or a selected Constructor train her.
            // have.Add runs before that last test, so her id is reserved even when she ends up not
            // added.
            if (monarch != null && Monarch.CanRevive(localFaction) && have.Add(monarch.id))
            {
                bool any = monarch.TrainedAt(UnitCatalog.Builders);
                foreach (var u in selected)
                    if (u && u.GetComponent<Constructor>() && monarch.TrainedAt(u.Id)) any = true;
                if (any) list.Add(monarch);
            }
            return list;
        }

        /// <summary>
        /// Arms placement for a kind, flashing a reason when the selection can't build it. Every
        /// failed check returns before CancelPlacing, so an earlier placement stays armed.
        /// armedSkill, however, is already cleared once a builder is present.
        /// </summary>
        void BeginPlacing(PlaceKind kind, string unitId = null, bool repeat = false)
        {
            var config = BuildingRegistry.Instance;
            if (config == null || SelectedBuilders(1) == 0) return;
            armedSkill = null;
            if (kind == PlaceKind.Unit && config.UnitPrefab(localFaction, unitId) == null) return;
            // Unit placement needs a prefab and at least one selected Constructor that can make
            // the unit. The message names the tier when the catalog puts it above 1.
            if (kind == PlaceKind.Unit && SelectedMakers(unitId) == 0)
            {
                var de = UnitCatalog.Get(unitId);
                Flash(de != null && de.tier > 1
                    ? $"{UnitCatalog.DisplayName(unitId)} is tier {de.tier}: it needs a builder that can build tier {de.tier}"
                    : "None of the selected builders can make a " + UnitCatalog.DisplayName(unitId));
                return;
            }
            if (kind == PlaceKind.Custom)
            {
                var p0 = CustomPrefab(unitId);
                if (p0 == null) return;
                if (SelectedCanBuild(p0) == 0)
                {
                    Flash(CantBuildMessage(p0));
                    return;
                }
            }
            // For built-in building kinds, the Extractor prefab is cast to Building so the
            // conditional has one type. A null prefab skips this check and is caught when the
            // ghost is made.
            if (kind != PlaceKind.Unit && kind != PlaceKind.Custom)
            {
                var basePrefab = kind == PlaceKind.SiegeWorkshop ? config.SiegeWorkshopPrefab(localFaction)
                               : kind == PlaceKind.Stable ? config.StablePrefab(localFaction)
                               : kind == PlaceKind.Extractor ? (Building)config.ExtractorPrefab(localFaction)
                               : config.BarracksPrefab(localFaction);
                if (basePrefab != null && SelectedCanBuild(basePrefab) == 0)
                {
                    Flash(CantBuildMessage(basePrefab));
                    return;
                }
            }
            // From here placement is committed. The previous placement ends first, and attack-move
            // is disarmed so the next click is read as a placement.
            CancelPlacing();
            attackMoveArmed = false;
            placing = kind;
            placingUnit = kind == PlaceKind.Unit ? unitId : null;
            placingBuilding = kind == PlaceKind.Custom ? unitId : null;
            // Repeat mode applies only to units, and never to the Monarch.
            placingRepeat = kind == PlaceKind.Unit && repeat && UnitCatalog.RoleOf(unitId) != UnitType.Monarch;
            // placeTurn is applied on top of the faction's base facing.
            placeRotation = BasePlaceRotation() * Quaternion.Euler(0f, placeTurn, 0f);

            // One ghost per kind, created on first use and kept for reuse.
            string gk = kind == PlaceKind.Custom ? "B:" + unitId
                      : kind == PlaceKind.Unit ? "U:" + unitId : kind.ToString();
            // Ghost keys are "U:"+id for units, "B:"+id for custom buildings, and the kind's name
            // otherwise, so two different units or custom buildings never share a ghost.
            if (kind == PlaceKind.Unit)
            {
                // A unit ghost is a UnitSite preview of the unit prefab with behaviours and
                // colliders off. It therefore runs no logic, and its colliders can't be hit by the
                // ray or the overlap boxes used for placement.
                if (!ghosts.TryGetValue(gk, out ghost) || ghost == null)
                {
                    ghost = UnitSite.Preview(config.UnitPrefab(localFaction, unitId));
                    ghost.name = "PlacementGhost_" + unitId;
                    foreach (var b in ghost.GetComponentsInChildren<Behaviour>()) b.enabled = false;
                    foreach (var c in ghost.GetComponentsInChildren<Collider>()) c.enabled = false;
                    ghosts[gk] = ghost;
                    ghostMatState = !ghostMatState;
                    SetGhostMaterial(ghost, true, true);
                }
            }
            // Building ghosts are made here. For a unit kind whose ghost was just created, the
            // lookup succeeds and this block is skipped.
            if (!ghosts.TryGetValue(gk, out ghost) || ghost == null)
            {
                var prefab = kind == PlaceKind.SiegeWorkshop ? config.SiegeWorkshopPrefab(localFaction)
                           : kind == PlaceKind.Stable ? config.StablePrefab(localFaction)
                           : kind == PlaceKind.Extractor ? config.ExtractorPrefab(localFaction)
                           : kind == PlaceKind.Custom ? CustomPrefab(unitId)
                           : config.BarracksPrefab(localFaction);
                // With no prefab for this kind, placement is dropped.
                if (prefab == null) { placing = PlaceKind.None; return; }
                ghost = Object.Instantiate(prefab.gameObject);
                ghost.name = "PlacementGhost_" + kind;
                foreach (var b in ghost.GetComponentsInChildren<Behaviour>()) b.enabled = false;
                foreach (var c in ghost.GetComponentsInChildren<Collider>()) c.enabled = false;
                var ob = ghost.GetComponent<NavMeshObstacle>();
                if (ob) ob.enabled = false;
                var building = ghost.GetComponent<Building>();
                // The visual is put at its rest position and the selection ring hidden, so the
                // ghost shows the building at rest and unselected. An extractor ghost also shows
                // its crystal.
                if (building && building.visual) building.visual.localPosition = building.VisualRestPosition;
                if (building && building.selectionRing) building.selectionRing.SetActive(false);
                var extractor = ghost.GetComponent<ManaExtractor>();
                if (extractor && extractor.crystal) extractor.crystal.gameObject.SetActive(true);
                ghosts[gk] = ghost;
                ghostMatState = !ghostMatState;
                SetGhostMaterial(ghost, true, true);
            }
            // A reused ghost keeps the tint it had when hidden, so it is retinted to the current
            // ghostMatState by force.
            SetGhostMaterial(ghost, ghostMatState, true);
            ghost.SetActive(true);
        }

        // Every faction but the first places its buildings turned around.
        Quaternion BasePlaceRotation()
        {
            // Any localFaction other than 0 gets a 180-degree turn about the vertical axis.
            return localFaction != 0 ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
        }

        /// <summary>
        /// Resets every placement field to idle. It hides all ghosts but keeps them in ghosts for
        /// reuse by BeginPlacing.
        /// </summary>
        void CancelPlacing()
        {
            placing = PlaceKind.None;
            placingUnit = null;
            placingBuilding = null;
            placingRepeat = false;
            queuedPlacement = false;
            // Every other armed order, a placement and a new selection come through here, so an
            // armed Load or Unload ends too and cannot take the click meant for them.
            loadArmed = unloadArmed = false;
            // ghostStone is cleared so TryPlace can't pass on a stone snapped during this
            // placement.
            ghostStone = null;
            foreach (var g in ghosts.Values)
                if (g) g.SetActive(false);
        }

        // Projects the mouse onto the playing field, moves the ghost and tests whether
        // it could stand there. Buildings that go on a mana well snap to the nearest
        // free stone.
        void UpdateGhost(Vector2 mp)
        {
            var config = BuildingRegistry.Instance;
            var ray = cam.ScreenPointToRay(mp);
            // The y=0 plane gives a fallback point. Any physics hit within 1000 units overrides
            // it, and if neither hits, the point is the origin.
            Vector3 p = new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float t)
                ? ray.GetPoint(t) : Vector3.zero;
            if (Physics.Raycast(ray, out RaycastHit hit, 1000f)) p = hit.point;

            if (PlacingOnWell)
            {
                // The ghost sits on the nearest free stone within snapDistance, or 4 without a
                // registry, and is valid only if one was found. Otherwise it follows the mouse and
                // shows invalid.
                ghostStone = SacredStone.FindNearestFree(p, config ? config.snapDistance : 4f);
                ghost.transform.position = ghostStone != null ? ghostStone.TopPosition : p;
                ghostValid = ghostStone != null;
            }
            else
            {
                p = MapGround.Snap(p);
                // Water units are lifted to at least water level. For example, water at 2 and a
                // ground hit at 0.5 gives y=2.
                if (placing == PlaceKind.Unit && MoveClass.NeedsWater(placingUnit) && MapGround.HasWater)
                    p.y = Mathf.Max(p.y, MapGround.WaterLevel);
                ghost.transform.SetPositionAndRotation(p, placeRotation);
                // The radius is the unit's body radius for units, or otherwise the prefab's
                // footprintRadius, with 2.6 when there is no prefab. Custom and built-in buildings
                // share the same IsClear test.
                float radius = placing == PlaceKind.Unit ? PlacingRadius()
                             : placing == PlaceKind.Custom ? (CustomPrefab(placingBuilding) ? CustomPrefab(placingBuilding).footprintRadius : 2.6f)
                             : PlacingPrefab() ? PlacingPrefab().footprintRadius : 2.6f;
                ghostValid = placing == PlaceKind.Unit
                    ? IsClearFor(placingUnit, p, radius, false)
                    : placing == PlaceKind.Custom ? IsClear(p, radius)
                    : IsClear(p, radius);
            }
            // Not forced here, so materials are swapped only when validity changes.
            SetGhostMaterial(ghost, ghostValid);
        }

        /// <summary>
        /// Uses faction 0's Barracks footprint, or 2.6 without a registry or prefab. Units count as
        /// obstacles.
        /// </summary>
        public static bool IsClearForBarracks(Vector3 p)
        {
            var barracks = BuildingRegistry.Instance ? BuildingRegistry.Instance.BarracksPrefab(0) : null;
            return IsClear(p, barracks ? barracks.footprintRadius : 2.6f);
        }

        float PlacingRadius()
        {
            var prefab = BuildingRegistry.Instance
                ? BuildingRegistry.Instance.UnitPrefab(localFaction, placingUnit) : null;
            if (prefab == null) return 1.2f;
            // Keeps at least 0.6 even for tiny bodies, and uses 1.2 when the prefab is missing.
            return Mathf.Max(0.6f, prefab.bodyRadius);
        }

        public static bool IsClear(Vector3 p, float r) => IsClear(p, r, false);

        // Water units need open water inside the play area, with nothing else there.
        public static bool IsClearFor(string unitId, Vector3 p, float r, bool ignoreUnits)
        {
            // Land units fall through to IsClear. For water units the box is centred 1.6 above
            // water level, not at p. Anything except an object named Ground blocks, and units
            // block only when ignoreUnits is false.
            if (!MoveClass.NeedsWater(unitId)) return IsClear(p, r, ignoreUnits);
            if (!MoveClass.IsOpenWater(p, Mathf.Max(0.6f, r))) return false;
            if (MapGround.OutsidePlayArea(p, r)) return false;
            foreach (var h in Physics.OverlapBox(
                new Vector3(p.x, MapGround.WaterLevel + 1.6f, p.z), new Vector3(r, 1.5f, r)))
                if (h.name != "Ground" && !(ignoreUnits && h.GetComponentInParent<Unit>() != null))
                    return false;
            return true;
        }

        // With ignoreUnits, units may be overlapped; anything else may not.
        public static bool IsClear(Vector3 p, float r, bool ignoreUnits)
        {
            // No floating buildings: standing ground must be near the terrain surface.
            if (!MoveClass.SampleGround(p, out _, 0.6f)) return false;
            // Water is no ground to stand a building on.
            if (MapGround.InWater(p)) return false;
            if (MapGround.OutsidePlayArea(p, r)) return false;
            // Only close to level ground.
            if (MapGround.Unevenness(p, Mathf.Max(0.6f, r * 0.8f)) > 0.9f) return false;

            // Keeps clear of every Mana Well stone: the horizontal distance must be at least the
            // stone radius plus r plus 0.5. For example, a stone radius of 2 and r of 2.6 rejects
            // anything nearer than 5.1.
            foreach (var s in SacredStone.All)
            {
                Vector3 d = s.transform.position - p; d.y = 0f;
                if (d.magnitude < s.radius + r + 0.5f) return false;
            }
            // The box spans 0.1 to 3.1 above p and r to each side in x and z, so the footprint is
            // tested as a square, not a circle. Colliders named Ground never block.
            foreach (var h in Physics.OverlapBox(p + Vector3.up * 1.6f, new Vector3(r, 1.5f, r)))
                if (h.name != "Ground" && !(ignoreUnits && h.GetComponentInParent<Unit>() != null))
                    return false;
            return true;
        }

        // Retints only when the state changes, unless forced.
        void SetGhostMaterial(GameObject g, bool valid, bool force = false)
        {
            // ghostMatState is updated before the material check, so it changes even when the
            // registry has no material and no renderer is touched.
            if (!force && valid == ghostMatState) return;
            ghostMatState = valid;
            var config = BuildingRegistry.Instance;
            var mat = valid ? config.ghostValid : config.ghostInvalid;
            if (mat == null) return;
            foreach (var rend in g.GetComponentsInChildren<Renderer>())
            {
                // sharedMaterials returns a copy. Each slot is replaced and the array assigned
                // back, since writing into the copy alone would not change the renderer.
                var mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                rend.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Turns the current ghost into an order. An invalid spot flashes a reason and leaves
        /// placement armed for another click. A valid spot builds a BuildPlan from the ghost's
        /// position and placeRotation, and keepPlacing is passed on to SendBuilders.
        /// </summary>
        void TryPlace(bool keepPlacing)
        {
            var config = BuildingRegistry.Instance;
            switch (placing)
            {
                case PlaceKind.Unit:
                {
                    if (!ghostValid)
                    {
                        Flash(MoveClass.NeedsWater(placingUnit)
                            ? "The " + UnitCatalog.DisplayName(placingUnit) + " has to go on open water"
                            : "The " + UnitCatalog.DisplayName(placingUnit) + " needs clear, open ground (not on a Mana Well)");
                        break;
                    }
                    // Repeat mode sends no builders to a site. Each selected Constructor that can
                    // make the unit gets a standing order to train on that spot, and placement
                    // ends whatever keepPlacing says.
                    if (placingRepeat)
                    {
                        Vector3 spot = ghost.transform.position;
                        foreach (var c in SelectedConstructors())
                            if (c.CanMakeUnit(placingUnit)) Cmd.TrainOnSpot(c, placingUnit, spot);
                        ShowMarker(spot, BuildColor);
                        Flash($"Training {UnitCatalog.DisplayName(placingUnit)} without end - right-click its picture to stop", BuildColor);
                        CancelPlacing();
                        break;
                    }
                    // Unit plans carry unitId and no prefab, which is how CancelBuilderUnitOf
                    // tells them from building plans.
                    SendBuilders(new BuildPlan { unitId = placingUnit, position = ghost.transform.position,
                        rotation = placeRotation, faction = localFaction }, keepPlacing);
                    break;
                }
                case PlaceKind.Custom:
                {
                    var prefab = CustomPrefab(placingBuilding);
                    // A custom id whose prefab is gone cancels placement outright.
                    if (prefab == null) { CancelPlacing(); break; }
                    if (!ghostValid)
                    {
                        Flash(prefab is ManaExtractor
                            ? "A " + prefab.DisplayName + " must be built on a free Mana Well"
                            : "A " + prefab.DisplayName + " needs clear, open ground (not on a Mana Well)");
                        break;
                    }
                    // Only a ManaExtractor plan takes the snapped stone.
                    SendBuilders(new BuildPlan { prefab = prefab,
                        stone = prefab is ManaExtractor ? ghostStone : null,
                        position = ghost.transform.position, rotation = placeRotation,
                        faction = localFaction }, keepPlacing);
                    break;
                }
                default:
                {
                    if (!ghostValid)
                    {
                        if (placing == PlaceKind.Extractor)
                        {
                            Flash("Mana Crystals must be built on a free Mana Well");
                            break;
                        }
                        string what = placing == PlaceKind.SiegeWorkshop ? "Siege Workshops"
                            : placing == PlaceKind.Stable ? "Stables"
                            : "Barracks";
                        Flash(what + " need clear, open ground (not on a Mana Well)");
                        break;
                    }
                    // For built-in building kinds, a missing prefab sends nothing and leaves
                    // placement armed.
                    var prefab = PlacingPrefab();
                    if (prefab == null) break;
                    SendBuilders(new BuildPlan { prefab = prefab,
                        stone = placing == PlaceKind.Extractor ? ghostStone : null,
                        position = ghost.transform.position, rotation = placeRotation,
                        faction = localFaction }, keepPlacing);
                    break;
                }
            }
        }
    }
}
