/*
 * Turns the local player's mouse and keyboard input into selection changes and orders for units
 * and buildings, and turns game events into on-screen messages and popups. Each frame Update first
 * drops dead or inactive entries from the selection and works out whether the cursor is over any
 * UI rectangle. It then reads hotkeys through a per-frame set of claimed keys, so a key taken by
 * the rotate or skill handling is not also read as a command. Next it disarms modes that no longer
 * apply and refreshes the previews. On left-button release it hands the click to exactly one
 * handler, chosen by which mode is armed. The armed-mode flags are state shared by all of these
 * steps, and CancelOrClear unwinds them one per press.
 */
using System.Collections.Generic;
using TAKSuccessor.Buildings;
using TAKSuccessor.Skills;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;

namespace TAKSuccessor.RTS
{
    /// <summary>Click-to-select and right-click commands for units and buildings.</summary>
    public partial class SelectionManager : MonoBehaviour
    {
        /// <summary>
        /// Faction id compared with each unit's and building's faction to decide what belongs to
        /// this player; Start also copies it onto a newly added AlertSystem.
        /// </summary>
        public int localFaction;

        /// <summary>
        /// Looked up from Camera.main on any frame where it is missing, so a camera that is
        /// replaced is picked up again.
        /// </summary>
        private Camera cam;
        private Vector2 dragStart;
        /// <summary>
        /// Set when the left button goes down away from UI and cleared on release; dragging becomes
        /// true only once the pointer has moved more than dragThreshold with no click-consuming
        /// mode armed.
        /// </summary>
        private bool pressing;
        private bool dragging;
        /// <summary>
        /// On release this is ORed into the frame's shift flag, so Shift held when the press began
        /// still counts even if it was let go before the button came up.
        /// </summary>
        private bool shiftAtPress;
        private bool attackMoveArmed;
        private bool groundAttackArmed;
        private bool castArmed;
        /// <summary>
        /// The Earth Shatter component captured when the cast was armed; Update disarms the cast if
        /// its unit dies or leaves the selection.
        /// </summary>
        private EarthShatter caster;
        private LineRenderer castRing;
        private LineRenderer rangeRing;
        private bool castInRange;
        private Vector3 castPoint;
        private LineRenderer coneLine;
        private PlaceKind placing;
        private string placingUnit;
        private string placingBuilding;
        private bool placingRepeat;
        /// <summary>
        /// While this is true, placement is cancelled on the first frame Shift is no longer held.
        /// </summary>
        private bool queuedPlacement;
        private GameObject ghost;
        private SacredStone ghostStone;
        private bool ghostValid;
        private bool ghostMatState;
        /// <summary>
        /// Quarter-turn offset in degrees added by R; Mathf.Repeat keeps it in [0, 360), so 270 +
        /// 90 becomes 0 and 0 - 90 becomes 270.
        /// </summary>
        private float placeTurn;
        private Vector3 markerPos;
        private Color markerColor;
        private string message;
        private Color messageColor;
        private GUIStyle hintStyle;
        private GUIStyle labelStyle;
        private GUIStyle buttonStyle;
        private GUIStyle smallButtonStyle;
        private GUIStyle iconButtonStyle;
        private GUIStyle iconKeyStyle;
        private GUIStyle smallStyle;
        private GUIStyle popupStyle;
        private GUIStyle stanceStyle;
        /// <summary>
        /// A zero width means no panel is shown this frame, and the rectangle is then left out of
        /// the over-UI test.
        /// </summary>
        private Rect panelRect;
        private bool moveArmed;
        private bool loadArmed;
        private bool unloadArmed;
        private bool patrolArmed;
        private Rect groupStripRect;
        /// <summary>
        /// Found lazily by CentreCamera and looked up again on each call until one exists.
        /// </summary>
        private RTSCameraController camController;
        private string remainsHover;
        private float remainsHoverAt;
        private const int MaxTrainIcons = 8;
        private const float ButtonGap = 3f;
        private const float ButtonPad = 4f;

        /// <summary>
        /// Read-only view of the live selection list, which Update prunes every frame.
        /// </summary>
        public IReadOnlyList<Unit> Selected => selected;

        /// <summary>
        /// The first selected building stands in as the primary one; it is null when no building is
        /// selected.
        /// </summary>
        private Building selectedBuilding => selectedBuildings.Count > 0 ? selectedBuildings[0] : null;

        public TAKSuccessor.Skills.SkillDef ArmedSkill => armedSkill;

        public bool AttackMoveArmed => attackMoveArmed;

        /// <summary>
        /// The events are static, so the handlers are attached here and removed in OnDisable; while
        /// the component is disabled, none of these messages or popups are produced.
        /// </summary>
        private void OnEnable()
        {
            Unit.ChargeLanded += OnChargeLanded;
            Monarch.Fallen += OnMonarchFallen;
            Monarch.Crowned += OnMonarchCrowned;
            Constructor.PlanBlocked += OnPlanBlocked;
            Unit.Replaced += OnUnitReplaced;
            Veterancy.Promoted += OnPromoted;
            Unit.VeteranLevelUp += OnVeteranLevel;
        }
        private void OnDisable()
        {
            Unit.ChargeLanded -= OnChargeLanded;
            Monarch.Fallen -= OnMonarchFallen;
            Monarch.Crowned -= OnMonarchCrowned;
            Constructor.PlanBlocked -= OnPlanBlocked;
            Unit.Replaced -= OnUnitReplaced;
            Veterancy.Promoted -= OnPromoted;
            Unit.VeteranLevelUp -= OnVeteranLevel;
        }

        /// <summary>
        /// The new unit takes the old one's slot in the selection and in every control group, so
        /// group order is kept. IndexOf finds only the first match, and the new unit is highlighted
        /// only when the old one was selected.
        /// </summary>
        private void OnUnitReplaced(Unit old, Unit made)
        {
            int i = selected.IndexOf(old);
            if (i >= 0) { selected[i] = made; made.SetSelected(true); }
            foreach (List<Unit> group in groups)
            {
                if (group == null) continue;
                int j = group.IndexOf(old);
                if (j >= 0) group[j] = made;
            }
        }

        private void OnVeteranLevel(Unit u, int level)
        {
        }

        private void OnPromoted(Unit u, int rank)
        {
            // Only promotions of this player's units are announced.
            if (u == null || u.faction != localFaction) return;
            // rank is 1-based, so rank 2 reads ranks[1]; a rank of 0 or past the array's end falls
            // back to the plain "rank N" text.
            RankDef def = rank > 0 && rank <= u.ranks.Length ? u.ranks[rank - 1] : null;
            string title = def != null ? def.Title(rank) : $"rank {rank}";
            Flash($"{u.DisplayName} reached {title} ({u.Kills} kills)", new Color(1f, 0.85f, 0.4f));
        }

        private void OnPlanBlocked(Constructor c, BuildPlan p, string why)
        {
            // Blocked plans of other factions are ignored; for this player the message is shown
            // and a marker is placed at the plan's centre.
            if (p.faction != localFaction) return;
            Flash($"{why} - the builder skipped it");
            ShowMarker(p.Center, AttackColor);
        }

        private void OnMonarchFallen(Monarch m)
        {
            // When the monarch is expendable, the message also gives the mana lost and where he
            // can be revived.
            if (m.Faction == localFaction)
                Flash(MatchSettings.MonarchExpendable
                    ? $"{m.monarchName} has fallen!  -{m.ManaShare:0} mana.  Revive him at: {Monarch.RevivePlaces(m.Faction)}"
                    : $"{m.monarchName} has fallen!", AttackColor);
            else
                Flash($"The enemy Monarch {m.monarchName} has fallen!", MonarchColor);
        }
        private void OnMonarchCrowned(Monarch m)
        {
            // An enemy monarch's return is announced only when his unit is currently shown,
            // whereas his fall is always announced.
            if (m.Faction == localFaction) Flash($"{m.monarchName} has returned!", MonarchColor);
            else if (m.Unit.IsShown) Flash($"The enemy Monarch {m.monarchName} has returned", AttackColor);
        }

        private void OnChargeLanded(Unit attacker, IDamageable victim, int damage)
        {
            // Charges by other factions make a popup only when the attacker is shown.
            if (attacker == null || (attacker.faction != localFaction && !attacker.IsShown)) return;
            // The popup sits over the victim when it still has a transform, otherwise over the
            // attacker, lifted 2.6 units.
            Vector3 at = victim != null && victim.transform != null ? victim.transform.position : attacker.transform.position;
            popups.Add(new Popup { pos = at + Vector3.up * 2.6f, text = $"CHARGE!  -{damage}", color = ChargeColor, t0 = Time.time });
        }
        private const int MaxBuilderUnitIcons = 8;
        /// <summary>
        /// Counts selected units whose Constructor reaches at least minTier. With the default of 1,
        /// Update cancels placement when this returns 0.
        /// </summary>
        private int SelectedBuilders(int minTier = 1)
        {
            int n = 0;
            foreach (Unit u in selected)
            {
                Constructor c = u != null ? u.GetComponent<Constructor>() : null;
                if (c != null && c.MaxTier >= minTier) n++;
            }
            return n;
        }
        private int SelectedCanBuild(Building p)
        {
            int n = 0;
            // Counts only builders whose CanBuild accepts the plan; CantBuildMessage gives the
            // reason when none does.
            foreach (Constructor c in SelectedConstructors()) if (c.CanBuild(p)) n++;
            return n;
        }

        /// <summary>Some selected builder's menu lists this building at all?  A footman can know a
        /// gate and still be unable to build it - the two failures need different words.</summary>
        private bool SelectedListed(Building p)
        {
            // True as soon as any selected constructor's unit id is accepted by BuildableBy,
            // whatever its tier.
            foreach (Constructor c in SelectedConstructors())
                if (p.BuildableBy(c.UnitId)) return true;
            return false;
        }

        /// <summary>The honest reason a building isn't offered: unlisted against tier.</summary>
        private string CantBuildMessage(Building p)
        {
            // Listing is checked first, so a building no selected unit knows gets the "none can
            // build" text rather than the tier text.
            if (!SelectedListed(p)) return $"None of the selected units can build a {p.DisplayName}";
            return $"{p.DisplayName} is tier {p.Tier}: it needs a builder that can build tier {p.Tier}";
        }

        private List<Constructor> SelectedConstructors()
        {
            // A new list is built on each call; null units and units without a Constructor are
            // skipped.
            var list = new List<Constructor>();
            foreach (Unit u in selected)
            {
                Constructor c = u != null ? u.GetComponent<Constructor>() : null;
                if (c != null) list.Add(c);
            }
            return list;
        }
        private int SelectedMakers(string unitId)
        {
            int n = 0;
            // Counts the selected constructors that can make the given unit id.
            foreach (Constructor c in SelectedConstructors()) if (c.CanMakeUnit(unitId)) n++;
            return n;
        }
        private bool MonarchSelected()
        {
            // True when any selected unit has the Monarch unit type.
            foreach (Unit u in selected) if (u != null && u.unitType == UnitType.Monarch) return true;
            return false;
        }

        /// <summary>Ensures the alert system and the side panel exist.  They need no inspector wiring
        /// and the scene does not have them, so they are created the first time selection starts.</summary>
        private void Start()
        {
            // Both panels need no inspector wiring, so they appear here rather than being added by hand
            // to the scene.
            if (!GetComponent<AlertSystem>()) gameObject.AddComponent<AlertSystem>().localFaction = localFaction;
            // The AlertSystem gets this manager's faction only at the moment it is added; an
            // AlertSystem already on the object is left as it is.
            if (!GetComponent<SidePanel>()) gameObject.AddComponent<SidePanel>();
        }

        /// <summary>The selected barracks, when one is selected.</summary>
        private Barracks SelectedBarracks
        {
            // Returns the first Barracks among the selected buildings, or null, which the hotkey
            // code uses to decide whether training keys apply.
            get { foreach (Building b in selectedBuildings) if (b is Barracks ba) return ba; return null; }
        }

        private void Update()
        {
            if (!cam) cam = Camera.main;

            Mouse mouse = Mouse.current;
            Keyboard kb = Keyboard.current;
            // Without a mouse or a camera nothing is read, not even the pruning below.
            if (mouse == null || cam == null) return;

            // Input must not act while the match is being set up or a menu is open.
            if (MatchSettings.InSetup || TakMenus.Open) return;

            // Dead or destroyed units, and units aboard a transport (inactive), are pruned every
            // frame before any command reads the selection, so later code can treat each entry as
            // a live unit on the field.
            selected.RemoveAll(u => u == null || !u.IsAlive || !u.gameObject.activeSelf);
            // Selection sounds are handled after the pruning, so they see only live, active units.
            SelectionSounds();
            // The loop runs backwards so that RemoveAt does not shift entries still to be checked.
            for (int i = selectedBuildings.Count - 1; i >= 0; i--)
                if (selectedBuildings[i] == null || !selectedBuildings[i].IsAlive) selectedBuildings.RemoveAt(i);

            Vector2 mouseScreen = mouse.position.ReadValue();
            // The on-screen panels are laid out in GUI space, whose y runs downwards.
            Vector2 guiMouse = new Vector2(mouseScreen.x, Screen.height - mouseScreen.y);
            // Every control the cursor can be over must be listed, otherwise clicking UI punches
            // through to the world.
            bool overUi = (panelRect.width > 0 && panelRect.Contains(guiMouse)) ||
                          Minimap.ScreenRect.Contains(guiMouse) ||
                          (groupStripRect.width > 0 && groupStripRect.Contains(guiMouse)) ||
                          ManaGlobe.ScreenRect.Contains(guiMouse) ||
                          UnitInfoPanel.ScreenRect.Contains(guiMouse) ||
                          SidePanel.ScreenRect.Contains(guiMouse) ||
                          RTSCameraController.ButtonRect.Contains(guiMouse);
            // Shift also counts on the frame it is pressed or released, so a quick tap that falls
            // on the same frame as a click is not lost.
            bool shift = kb != null && (kb.shiftKey.isPressed || kb.shiftKey.wasPressedThisFrame ||
                                        kb.shiftKey.wasReleasedThisFrame);
            // Hover is found BEFORE the clicks are read, because a click and the hover highlight agree on
            // where a building is and had better agree in the very same frame.
            Building hovered = null;
            // The hover raycast reaches 1000 units and is skipped while dragging or placing, so no
            // building is highlighted then.
            if (!overUi && !dragging && placing == PlaceKind.None &&
                Physics.Raycast(cam.ScreenPointToRay(mouseScreen), out RaycastHit hit, 1000f))
            {
                hovered = hit.collider.GetComponentInParent<Building>();
                // Enemy buildings that are not shown cannot be hovered.
                if (hovered != null && hovered.faction != localFaction && !hovered.IsShown) hovered = null;
            }
            // Called every frame, including with null, so the previous highlight is replaced or
            // cleared.
            BuildingHover.Tick(hovered);

            if (kb != null)
            {
                // A key the skill bar has claimed this frame is not handed to the command hotkeys.
                HashSet<Key> claimedKeys = new HashSet<Key>();
                // A key counts as a command only if it went down this frame and nothing earlier in
                // the frame claimed it.
                bool Pressed(KeyControl key) => key.wasPressedThisFrame && !claimedKeys.Contains(key.keyCode);

                // R turns the plan being placed by 90 degrees; Shift+R turns it back.
                if (placing != PlaceKind.None && !PlacingOnWell && kb.rKey.wasPressedThisFrame &&
                    !kb.ctrlKey.isPressed)
                {
                    // Claiming R here stops ArmCast below from also firing on the same press.
                    claimedKeys.Add(Key.R);
                    placeTurn = Mathf.Repeat(placeTurn + (kb.shiftKey.isPressed ? -90f : 90f), 360f);
                    placeRotation = BasePlaceRotation() * Quaternion.Euler(0f, placeTurn, 0f);
                }

                // Skills claim their keys first.
                if (!kb.ctrlKey.isPressed && !kb.altKey.isPressed)
                    foreach (var group in SelectedSkillGroups())
                    {
                        // A skill may bind any key, and a claimed key (for example F, A or S) then
                        // does not run its command this frame; with Ctrl or Alt held, no skill
                        // keys are read.
                        Key k = KeyOf(group.Item1.hotkey);
                        if (k != Key.None && !claimedKeys.Contains(k) && kb[k].wasPressedThisFrame)
                        { claimedKeys.Add(k); ArmSkill(group.Item1); }
                    }

                // F, A and S act only with units selected; A and S are also skipped with Ctrl
                // held, leaving Ctrl+A to select everything.
                if (Pressed(kb.fKey) && selected.Count > 0) ArmAttackMove();
                if (Pressed(kb.aKey) && !kb.ctrlKey.isPressed && selected.Count > 0) ArmGroundAttack();
                if (Pressed(kb.rKey) && !kb.ctrlKey.isPressed) ArmCast();
                if (Pressed(kb.sKey) && selected.Count > 0 && !kb.ctrlKey.isPressed) DoStop();
                if (Pressed(kb.bKey)) BeginPlacing(PlaceKind.Extractor);
                if (Pressed(kb.nKey)) BeginPlacing(PlaceKind.Barracks);
                if (Pressed(kb.mKey)) BeginPlacing(PlaceKind.Stable);
                if (Pressed(kb.kKey)) BeginPlacing(PlaceKind.SiegeWorkshop);

                // Custom buildings get the free letter keys after the built-in ones.
                KeyControl[] buildKeys = { kb.gKey, kb.hKey, kb.jKey, kb.lKey, kb.pKey };
                // G, H, J, L and P map to the first five custom buildings in list order; a key
                // past the list's end does nothing.
                for (int i = 0; i < buildKeys.Length; i++)
                    if (Pressed(buildKeys[i]))
                    {
                        List<BuildingCatalog.Entry> customs = CustomBuildings();
                        if (i < customs.Count) BeginPlacing(PlaceKind.Custom, customs[i].id);
                    }
                KeyControl[] unitKeys = { kb.tKey, kb.yKey, kb.uKey, kb.iKey, kb.oKey };
                for (int i = 0; i < unitKeys.Length; i++)
                    if (Pressed(unitKeys[i]))
                    {
                        List<UnitCatalog.Entry> builders = BuilderUnits();
                        // T to O start placing builder-made units in list order; Ctrl sets
                        // placement to repeat.
                        if (i < builders.Count) BeginPlacing(PlaceKind.Unit, builders[i].id, repeat: kb.ctrlKey.isPressed);
                    }

                if (kb.escapeKey.wasPressedThisFrame) CancelOrClear();

                // Ctrl+A: every unit this player owns.
                if (kb.ctrlKey.isPressed && kb.aKey.wasPressedThisFrame)
                {
                    ClearSelection();
                    // Every unit of this faction is added; any that are dead or inactive are
                    // dropped by next frame's pruning.
                    foreach (Unit u in Unit.All) if (u.faction == localFaction) Add(u);
                }

                // Ctrl+Z selects everything of the same kind as the selection.
                if (kb.ctrlKey.isPressed && kb.zKey.wasPressedThisFrame
                    && (selected.Count > 0 || (selectedBuildings.Count > 0 && SelectedBarracks == null)))
                {
                    // Z is claimed so barracks training below does not also react; the condition
                    // above rules out a barracks-only selection, where Ctrl+Z instead sets Z's
                    // unit to repeat.
                    claimedKeys.Add(Key.Z);
                    SelectSameKind();
                }

                if (kb.ctrlKey.isPressed && kb.dKey.wasPressedThisFrame) LeaveSelected();

                bool ctrl = kb.ctrlKey.isPressed;
                // Alt works as an assign key too: some Linux window managers and remote desktop
                // clients eat Ctrl+digit before the game sees it.
                bool assign = ctrl || kb.altKey.isPressed;
                // Each of the ten groups is checked, and the top-row digit and the numpad digit
                // count the same.
                for (int i = 0; i < 10; i++)
                {
                    if (!GroupKeyPressed(kb, i)) continue;
                    // With gates selected, 1 opens and 2 closes them.
                    if (!assign && !shift && (i == 1 || i == 2))
                    {
                        // Plain 1 opens and plain 2 closes the selected gates; with no gate
                        // selected, these digits fall through to group selection.
                        List<Component> gates = GateSel();
                        if (gates.Count > 0) { Cmd.Gate(gates, i == 1); continue; }
                    }
                    // Assign wins over Shift, which adds to the selection; a plain press summons
                    // the group.
                    if (assign) AssignGroup(i);
                    else if (shift) AddGroup(i);
                    else SelectGroup(i);
                }

                // Barracks trains with Z, X and C; Ctrl puts the unit on repeat, Shift trains five.
                Barracks barracks = SelectedBarracks;
                if (barracks != null)
                {
                    KeyControl[] trainKeys = { kb.zKey, kb.xKey, kb.cKey };
                    string[] toTrain = barracks.Trainable;
                    // Only the first three trainable units get keys: Z, X and C in that order.
                    for (int i = 0; i < toTrain.Length && i < trainKeys.Length; i++)
                        if (Pressed(trainKeys[i]))
                        {
                            // Ctrl sets the unit to repeat; otherwise Shift trains five at once
                            // and a plain press trains one.
                            if (ctrl) RepeatSelected(toTrain[i]);
                            else TrainSelected(toTrain[i], shift ? 5 : 1);
                        }

                    // V revives the Monarch.
                    if (!ctrl && Pressed(kb.vKey) && barracks.RevivesMonarch)
                        Train(barracks, barracks.MonarchId, 1);
                }
            }

            // With no units left, every unit-order mode is disarmed; the cast and armed-skill
            // checks below handle their own cases.
            if (selected.Count == 0) { attackMoveArmed = false; groundAttackArmed = false;
                                       moveArmed = false; patrolArmed = false; loadArmed = false; unloadArmed = false; }

            // The cast is disarmed once its caster is dead or no longer selected.
            if (castArmed && (caster == null || !caster.Caster.IsAlive || !selected.Contains(caster.Caster)))
                castArmed = false;

            // An armed skill that nobody selected can cast is disarmed.
            if (armedSkill != null && BestCaster(armedSkill, null, out string _) == null) armedSkill = null;

            // The previews run after the disarm checks above, so a mode dropped this frame is
            // already off when they read it.
            UpdateCastPreview(mouseScreen, overUi);
            UpdateSkillPreview(mouseScreen, overUi);

            // Placement ends when no builder is selected.
            if (placing != PlaceKind.None && SelectedBuilders() == 0) CancelPlacing();

            // A queued placement ends when Shift is released.
            if (placing != PlaceKind.None && queuedPlacement && kb != null && !kb.shiftKey.isPressed) CancelPlacing();
            // The ghost is updated only after both cancel checks, so a cancelled placement gets no
            // update this frame.
            if (placing != PlaceKind.None) UpdateGhost(mouseScreen);

            // A left press on the minimap orders this player's selected units there directly; the
            // minimap counts as UI, so the press is not recorded as a world click below.
            if (mouse.leftButton.wasPressedThisFrame && !pressing && placing == PlaceKind.None &&
                !castArmed && armedSkill == null && Minimap.WorldAt(guiMouse, out Vector3 mm) &&
                OwnSelected().Count > 0)
            {
                MinimapOrder(mm, shift);
            }
            // shiftAtPress keeps the Shift state from the start of the press.
            if (mouse.leftButton.wasPressedThisFrame && !overUi) { pressing = true; dragging = false; dragStart = mouseScreen; shiftAtPress = shift; }
            if (pressing && placing == PlaceKind.None && !castArmed && armedSkill == null && !groundAttackArmed &&
                !moveArmed && !patrolArmed && !loadArmed && !unloadArmed && mouse.leftButton.isPressed)
                if ((mouseScreen - dragStart).magnitude > dragThreshold) dragging = true;

            // The order of the branches is the priority: an armed skill, then the cast, then a
            // Ctrl attack-skill click, then placement, then the armed orders, then box or single
            // selection.
            if (pressing && mouse.leftButton.wasReleasedThisFrame)
            {
                shift |= shiftAtPress;
                if (armedSkill != null) TryCastSkill(mouseScreen);
                else if (castArmed) TryCast(mouseScreen, shift);
                else if (placing == PlaceKind.None && !dragging && CtrlHeld && SkillAttackers().Count > 0) PlaceAttackSkill(mouseScreen);
                else if (placing != PlaceKind.None) TryPlace(shift);
                else if (groundAttackArmed) TryGroundAttack(mouseScreen, shift);
                else if (moveArmed) TryMove(mouseScreen, shift);
                else if (patrolArmed) TryPatrol(mouseScreen, shift);
                else if (loadArmed) TryLoad(mouseScreen);
                else if (unloadArmed) TryUnload(mouseScreen);
                else if (dragging) { BoxSelect(dragStart, mouseScreen, shift); attackMoveArmed = false; }
                else HandleLeftClick(mouseScreen, shift);
                // Both flags clear whichever branch ran, so the next press starts fresh.
                pressing = dragging = false;
            }

            // Right-click cancels the armed mode or, with nothing armed, empties the selection.
            if (mouse.rightButton.wasPressedThisFrame)
            {
                // A right-click over the minimap or any UI leaves the modes and the selection as
                // they are.
                bool onMinimap = Minimap.ScreenRect.Contains(guiMouse);
                if (!onMinimap && !overUi) CancelOrClear();
            }
        }

        /// <summary>
        /// Any n other than 0 to 8 falls to the 9 keys.
        /// </summary>
        private static bool GroupKeyPressed(Keyboard kb, int n)
        {
            var row = n switch { 0 => kb.digit0Key, 1 => kb.digit1Key, 2 => kb.digit2Key, 3 => kb.digit3Key,
                                 4 => kb.digit4Key, 5 => kb.digit5Key, 6 => kb.digit6Key, 7 => kb.digit7Key,
                                 8 => kb.digit8Key, _ => kb.digit9Key };
            var pad = n switch { 0 => kb.numpad0Key, 1 => kb.numpad1Key, 2 => kb.numpad2Key, 3 => kb.numpad3Key,
                                 4 => kb.numpad4Key, 5 => kb.numpad5Key, 6 => kb.numpad6Key, 7 => kb.numpad7Key,
                                 8 => kb.numpad8Key, _ => kb.numpad9Key };
            return row.wasPressedThisFrame || pad.wasPressedThisFrame;
        }

        /// <summary>
        /// Creates the group slot on first use and drops dead units; the stored list itself is
        /// returned, so the pruning persists.
        /// </summary>
        private List<Unit> GroupUnits(int n)
        {
            if (groups[n] == null) groups[n] = new List<Unit>();
            groups[n].RemoveAll(u => u == null || !u.IsAlive);
            return groups[n];
        }
        /// <summary>
        /// Same pattern as GroupUnits, for buildings.
        /// </summary>
        private List<Building> GroupBuildings(int n)
        {
            if (groupBuildings[n] == null) groupBuildings[n] = new List<Building>();
            groupBuildings[n].RemoveAll(b => b == null || !b.IsAlive);
            return groupBuildings[n];
        }

        /// <summary>Bind the current selection to a number key.  A selection holds units OR buildings,
        /// so the binding is one or the other.</summary>
        private void AssignGroup(int n)
        {
            // Units take precedence; the lists are copied, so later selection changes do not alter
            // the group. With neither units nor an own building selected, the group is left
            // unchanged.
            if (selected.Count > 0)
            {
                groups[n] = new List<Unit>(selected);
                groupBuildings[n] = new List<Building>();
                Flash($"Group {n}: {selected.Count} unit{(selected.Count == 1 ? "" : "s")}", BuildColor);
            }
            else if (selectedBuilding != null && selectedBuilding.faction == localFaction)
            {
                groups[n] = new List<Unit>();
                groupBuildings[n] = new List<Building>(selectedBuildings);
                Flash(selectedBuildings.Count == 1
                    ? $"Group {n}: {selectedBuilding.DisplayName}"
                    : $"Group {n}: {selectedBuildings.Count} buildings", BuildColor);
            }
        }

        /// <summary>Tap a group to summon it; the same group tapped twice is summoned AND the camera
        /// jumps to it - every RTS since Starcraft has this pair.</summary>
        private void SelectGroup(int n)
        {
            // An empty group does nothing, not even cancelling placement.
            List<Unit> us = GroupUnits(n);
            List<Building> bs = GroupBuildings(n);
            if (us.Count == 0 && bs.Count == 0) return;

            // A double tap is the same group pressed again within 0.4 s of unscaled time, so time
            // scale has no effect; pressing 1, 2, 2 counts, while 1, 2, 1 does not.
            bool doubleTap = lastGroupTapped == n && Time.unscaledTime - lastGroupTap[n] < 0.4f;
            lastGroupTapped = n;
            lastGroupTap[n] = Time.unscaledTime;

            CancelPlacing();
            attackMoveArmed = false;
            if (us.Count > 0)
            {
                ClearUnits();
                DeselectBuilding();
                foreach (Unit u in us) Add(u);
                if (doubleTap) CentreCamera(Formation.Centroid(us));
            }
            else
            {
                // The first building becomes the selection and the rest are added to it; the
                // camera centres on that first one.
                SelectBuilding(bs[0]);
                for (int i = 1; i < bs.Count; i++) AddBuilding(bs[i]);
                if (doubleTap) CentreCamera(bs[0].transform.position);
            }
        }

        /// <summary>
        /// Only the group's units are added; a group of buildings adds nothing.
        /// </summary>
        private void AddGroup(int n)
        {
            List<Unit> us = GroupUnits(n);
            if (us.Count == 0) return;
            DeselectBuilding();
            foreach (Unit u in us) Add(u);
        }

        /// <summary>
        /// Public entry point that goes through the same lazy camera-controller lookup.
        /// </summary>
        public void FocusOn(Vector3 p) => CentreCamera(p);

        private void CentreCamera(Vector3 p)
        {
            if (camController == null) camController = FindFirstObjectByType<RTSCameraController>();
            if (camController != null) camController.CenterOn(p);
        }

        /// <summary>Each press steps back one armed mode; with nothing armed it clears the selection.</summary>
        private void CancelOrClear()
        {
            // Each press clears only the first armed mode found, in this order. For example, with
            // move and a skill both armed, the first press clears move, the second clears the
            // skill and the third empties the selection; attack-move is cleared only together with
            // the selection.
            if (castArmed) { castArmed = false; return; }
            if (groundAttackArmed) { groundAttackArmed = false; return; }
            if (moveArmed) { moveArmed = false; return; }
            if (patrolArmed) { patrolArmed = false; return; }
            if (loadArmed) { loadArmed = false; return; }
            if (unloadArmed) { unloadArmed = false; return; }
            if (armedSkill != null) { armedSkill = null; return; }
            attackMoveArmed = false;
            ClearSelection();
        }

        // ---- Casting ----

        private TAKSuccessor.Skills.SkillDef armedSkill;
        private bool ctrlWasPreviewing;

        /// <summary>The first living selected unit of this player that carries the Earth Shatter cast.</summary>
        private EarthShatter SelectedCaster()
        {
            // Skips null, dead and other factions' units and returns the first Earth Shatter
            // carrier in selection order.
            foreach (Unit u in selected)
            {
                if (u == null || !u.IsAlive || u.faction != localFaction) continue;
                EarthShatter e = u.GetComponent<EarthShatter>();
                if (e != null) return e;
            }
            return null;
        }

        /// <summary>
        /// Arming fails with a message when the caster lacks mana. It drops placement, attack-move,
        /// any armed skill and ground attack; the move, patrol, load and unload flags are left as
        /// they are.
        /// </summary>
        private void ArmCast()
        {
            EarthShatter e = SelectedCaster();
            if (e == null) return;
            if (!e.HasMana)
            {
                Flash($"{EarthShatter.SkillName} needs {e.manaCost:0} mana - {e.Caster.DisplayName} has {e.Caster.mana:0} / {e.Caster.maxMana:0}");
                return;
            }
            CancelPlacing();
            attackMoveArmed = false;
            armedSkill = null;
            groundAttackArmed = false;
            caster = e;
            castArmed = true;
        }

        /// <summary>
        /// Builds a hidden 64-point closed loop in world space with an unlit sprite material and no
        /// shadows; each call makes a new GameObject and material, and the caller must set the
        /// positions and activate it.
        /// </summary>
        private static LineRenderer MakeRing(string name, Color c, float width)
        {
            var go = new GameObject(name);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.loop = true;
            lr.useWorldSpace = true;
            lr.positionCount = 64;
            lr.widthMultiplier = width;
            lr.material = new Material(Shader.Find("Sprites/Default"));
            lr.startColor = lr.endColor = c;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            go.SetActive(false);
            return lr;
        }
    }
}
