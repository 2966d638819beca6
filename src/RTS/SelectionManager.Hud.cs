/*
 * Draws the selection HUD with Unity's immediate-mode GUI: the command sheet with its slots,
 * attack sockets and stance buttons, the gate and transport buttons, the control-group strip under
 * the minimap, bars over units and Barracks, the mana line and the build panel. Every method reads
 * the mouse from Event.current and acts on a left click while drawing, then calls Use on the event
 * so later controls in the same pass don't also react to it. GUI.color and shared styles are
 * changed per element and set back afterwards so later drawing isn't tinted. World points become
 * GUI rects by flipping y against Screen.height, and points behind the camera (z <= 0) are
 * skipped.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using TAKSuccessor.Buildings;
using TAKSuccessor.Economy;
using TAKSuccessor.Units;

namespace TAKSuccessor.RTS
{
    public partial class SelectionManager : MonoBehaviour
    {
        // The extra commands on the panel for the current selection: the transport orders and the gate buttons.
        void DrawGateButtons()
        {
            // Transport buttons are drawn first, so the early return below only drops the gate
            // buttons.
            DrawTransportButtons();
            var gates = GateSel();
            if (gates.Count == 0) return;
            bool anyOpen = AnyGateOpen(gates);
            var area = SidePanel.CommandArea;
            // Two equal buttons with an 8 px gap: an area 200 wide gives bw = 96, with the second
            // button starting at area.x + 104.
            float bw = (area.width - 8) / 2f, bh = 36f;
            for (int g = 0; g < 2; g++)
            {
                var r = new Rect(area.x + g * (bw + 8), area.y + 4, bw, bh);
                // Gold marks the state the gates are in: Open is gold while any selected gate is
                // open, and Close is gold when none is (false == false).
                GUI.color = (g == 0) == anyOpen ? new Color(1f, 0.85f, 0.40f) : Color.white;
                // Uses the small style when one exists and otherwise the normal button style.
                if (GUI.Button(r, g == 0 ? "1 Open gate" : "2 Close gate", smallButtonStyle ?? buttonStyle)) Cmd.Gate(gates, g == 0);
                GUI.color = Color.white;
            }
        }

        void DrawTakCommands()
        {
            var own = OwnSelected();
            var e = Event.current;
            // The click is tested once and passed to every slot; each slot decides by hover
            // whether it takes it.
            bool click = e.type == EventType.MouseDown && e.button == 0;
            var m = e.mousePosition;
            bool has = own.Count > 0;
            // One Move button like the old Command panel; the armed state switches to the in-world command it arms
            TakSlot(17f, 25f, "MoveButton", has, moveArmed, "Move", "Then left-click where to go: a plain move, even onto a unit or building (no attacking it). Shift = queue it; works on the minimap too. Right-click / Esc cancels.", () => { if (moveArmed) { moveArmed = false; return; } ArmMove(); }, click, m);
            TakSlot(87f, 25f, "PatrolButton", has, patrolArmed, "Patrol", "Then left-click the far end: units attack-move there, then back to where they are now, over and over until given another order (enemies met on the way are fought). Shift+click more points for a circuit: start, each point in turn, back to the start. Works on the minimap too. Attack-move to one spot is F.", () => { if (patrolArmed) { patrolArmed = false; return; } ArmPatrol(); }, click, m);
            TakSlot(17f, 60f, "AttackButton", has, groundAttackArmed, "Attack Ground  [A]", "Then left-click anywhere on the ground: ranged units keep attacking that spot (walking into range first) until given another order (S = stop); melee-only units walk there. Shift+click = another spot.", () => { if (groundAttackArmed) { groundAttackArmed = false; return; } ArmGroundAttack(); }, click, m);
            TakSlot(87f, 60f, "GuardButton", false, false, null, null, null, click, m); // The guard stance has its own column button below

            var load = Riders(null);
            // Enabled only when Riders finds units in the selection that can ride; the Load
            // command uses the sheet's repair button picture.
            TakSlot(17f, 95f, "RepairButton", load.Count > 0, loadArmed, "Load", "Then left-click one of your transports (Roc, airship, transport ship...): the selected units walk to it and climb aboard. Siege machines, flyers, ships and the largest units can't ride. Clicking a transport with units selected does the same.", () => { if (loadArmed) { loadArmed = false; return; } ArmLoad(); }, click, m);
            var carriers = LoadedTransports(); int aboard = 0, room = 0;
            // Totals across all loaded transports: one carrying 3 of 4 and one carrying 1 of 6
            // give "4 of 10 aboard".
            foreach (var t in carriers) { aboard += t.Count; room += t.capacity; }
            TakSlot(87f, 95f, "ClearButton", carriers.Count > 0, unloadArmed, $"Unload  ({aboard} of {room} aboard)", "Then left-click where to unload: the transport goes there and puts everyone down around it (a ship puts them ashore on the nearest land; it has to be close to the shore).", () => { if (unloadArmed) { unloadArmed = false; return; } ArmUnload(); }, click, m);
            TakSlot(52f, 130f, "StopButton", has, false, "Stop  [S]", "Selected units drop what they are doing (moving, attacking, building) and all their queued orders.", DoStop, click, m);

            // The three attack sockets: for a unit with its own attacks, pick which one to use
            Unit withOwn = null;
            // Only the first selected unit with special attacks drives the three sockets; the rest
            // of the selection is ignored here.
            foreach (var u in own) if (u.HasSpecialAttacks) { withOwn = u; break; }
            // The shared text style is switched to centred for the socket numbers and restored
            // after the loop.
            var ts = TakHud.Text; var savedAlignment = ts.alignment; ts.alignment = TextAnchor.MiddleCenter; // The sheet's centred labels
            for (int i = 0; i < 3; i++)
            {
                var r = TakHud.P(16f + 35f * i, 179f, 32f, 32f);
                if (withOwn == null)
                {
                    // No unit with its own attacks: the first two sockets work the selected gates
                    var doors = i < 2 ? GateSel() : null;
                    if (doors != null && doors.Count > 0) { DrawGateSocket(r, i, doors, ts, click, m, e); continue; }
                    var weapTex = TakHud.Button(TakWeapon[i], TakHud.ButtonState.Disabled);
                    if (weapTex != null) GUI.DrawTexture(r, weapTex);
                    continue;
                }
                // Socket 0 stands for the unit's own attack and is usable even when unset; sockets
                // 1 and 2 need a set attack, and socket 0 never needs paying for.
                var atk = withOwn.Attacks[i]; bool usable = atk.IsSet || i == 0;
                bool on = withOwn.ActiveAttack == i; bool affordable = usable && (i == 0 || withOwn.CanPayFor(atk, out _));
                bool hover = usable && r.Contains(m);
                var tex = TakHud.Button(TakWeapon[i], !usable ? TakHud.ButtonState.Disabled : hover ? TakHud.ButtonState.Selected : TakHud.ButtonState.Normal);
                if (tex != null) GUI.DrawTexture(r, tex);
                if (usable)
                {
                    // A skill's tint, else a weapon's tint, else a pale gold; alpha is forced to 1
                    // so a transparent tint still shows.
                    var c = atk.IsSkill ? atk.skill.tint : atk.IsWeapon ? atk.weapon.tint : new Color(0.98f, 0.90f, 0.62f); c.a = 1f;
                    // Affordable numbers are lightened 35% toward white; unaffordable ones turn
                    // grey but still show the tooltip.
                    TakHud.Label(r, (i + 1).ToString(), ts, affordable ? Color.Lerp(c, Color.white, 0.35f) : new Color(0.5f, 0.5f, 0.5f));
                    if (on) // The box drawn around the attack in use
                    {
                        // The outline is at least 1 px wide: a scale S of 0.5 gives 0.75, raised
                        // to 1.
                        GUI.color = new Color(1f, 0.8f, 0.3f); float lw = Mathf.Max(1f, 1.5f * TakHud.S);
                        GUI.DrawTexture(new Rect(r.x, r.y, r.width, lw), Texture2D.whiteTexture);
                        GUI.DrawTexture(new Rect(r.x, r.yMax - lw, r.width, lw), Texture2D.whiteTexture);
                        GUI.DrawTexture(new Rect(r.x, r.y, lw, r.height), Texture2D.whiteTexture);
                        GUI.DrawTexture(new Rect(r.xMax - lw, r.y, lw, r.height), Texture2D.whiteTexture);
                        GUI.color = Color.white;
                    }

                    var nm = atk.IsSet ? atk.Name : "Own attack";
                    if (hover)
                    {
                        float cost = atk.IsSkill ? atk.skill.cost : atk.IsWeapon ? atk.weapon.manaCost : 0f;
                        ManaGlobe.ShowInfo($"Attack {i + 1}: {nm}", (on ? "In use. " : "Click to attack with it. ")
                            + (cost > 0f ? $"{cost:0} mana{(atk.IsWeapon ? " per shot" : "")}. " : "")
                            + (atk.IsSkill ? atk.skill.Summary + " · Ctrl+click ground = cast there" : atk.IsWeapon ? atk.weapon.Summary : "The unit's own attack values.")
                            + (i > 0 ? " · Goes back to attack 1 when it can't be paid for." : ""));
                    }
                    // A usable but unaffordable socket shows its info yet ignores clicks.
                    if (click && affordable && r.Contains(m)) { PickAttack(i); e.Use(); }
                }
            }
            ts.alignment = savedAlignment;

            // Stance clicks are handled before the stance buttons are drawn, so the drawn state
            // already reflects the change.
            if (click && has && ClickStanceButton(m)) e.Use();
            for (int k = 0; k < 3; k++)
            {
                var sr = StanceRect(k); var (stance, sName, sHelp, sTint) = Stances[k]; // The stance's backdrop is its drawn button; a mixed selection shows a bar
                int with = 0; foreach (var u in own) if (u.stance == stance) with++;
                // Active only when every selected unit has this stance; mixed when some do, e.g. 2
                // of 5, which also puts "(2 of 5)" in the tooltip.
                bool active = has && with == own.Count, mixed = with > 0 && !active;
                // Without a selection the button is disabled; a stance held by all uses the Normal
                // picture and any other the Selected one.
                var stex = TakHud.Button(TakStance[k], !has ? TakHud.ButtonState.Disabled : active ? TakHud.ButtonState.Normal : TakHud.ButtonState.Selected);
                if (stex != null) GUI.DrawTexture(sr, stex);
                // The mixed bar spans half the button's inner width near its bottom edge.
                if (mixed) { GUI.color = new Color(1f, 0.8f, 0.3f); GUI.DrawTexture(new Rect(sr.x + 3, sr.yMax - 3 * TakHud.S, (sr.width - 6) * 0.5f, 1.5f * TakHud.S), Texture2D.whiteTexture); GUI.color = Color.white; }
                if (has && sr.Contains(m)) ManaGlobe.ShowInfo(mixed ? $"{sName} ({with} of {own.Count})" : sName, sHelp);
            }
        }
        /// <summary>
        /// Draws one command slot from the sheet's named picture; a disabled slot draws its picture
        /// and returns before hover, tooltip or click. The picture state is chosen in order:
        /// disabled, armed (pressed), hovered, normal.
        /// </summary>
        void TakSlot(float x, float y, string entry, bool enabled, bool on, string title, string info, System.Action act, bool click, Vector2 m)
        {
            var r = TakHud.P(x, y, 29f, 29f);
            bool hover = enabled && r.Contains(m);
            var tex = TakHud.Button(entry, !enabled ? TakHud.ButtonState.Disabled : on ? TakHud.ButtonState.Pressed : hover ? TakHud.ButtonState.Selected : TakHud.ButtonState.Normal);
            if (tex != null) GUI.DrawTexture(r, tex);
            if (!enabled) return;
            if (hover) ManaGlobe.ShowInfo(title, info);
            // The action runs only on a click over the enabled slot, and the event is consumed so
            // nothing under the panel gets the click.
            if (click && hover && act != null) { act(); Event.current.Use(); }
        }

        // The minimap's control-group strip: a button per occupied group (type + count), two to a line; click selects the group (shift-click adds it to the current selection)
        void DrawGroupStrip()
        {
            // Reset before any early return, so with no groups the strip rect is empty and
            // GroupsBottom sits 8 px under the minimap.
            groupStripRect = new Rect();
            var mr = SidePanel.MinimapRect;
            SidePanel.GroupsBottom = mr.yMax + 8;

            // The occupied groups, in number order
            var used = new List<int>();
            // n runs 1..10 and n % 10 maps 10 to group 0, so group 0 is listed after 9, matching
            // the number-key row.
            for (int n = 1; n <= 10; n++) { int g = n % 10; if (GroupUnits(g).Count > 0 || GroupBuildings(g).Count > 0) used.Add(g); }
            if (used.Count == 0) return;

            float gw = (mr.width - 4) / 2f;
            float sy = mr.yMax + (TakHud.Active ? 8 * TakHud.S : 22);
            // Rounds up: 5 groups need 3 rows; the height drops the 4 px gap after the last row.
            int rows = (used.Count + 1) / 2;
            groupStripRect = new Rect(mr.x, sy, mr.width, rows * 30f - 4);
            SidePanel.GroupsBottom = groupStripRect.yMax;
            int col = 0; float y = sy; bool shift = Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
            foreach (int g in used)
            {
                var us = GroupUnits(g); var bs = GroupBuildings(g);
                var first = bs.Count > 0 ? bs[0] : null;
                // A group counts as selected when all its units are; a group of buildings only is
                // checked against its buildings.
                bool sel = us.Count > 0 ? us.TrueForAll(u => u.IsSelected) : (bs.Count > 0 && bs.TrueForAll(x => x.IsSelected));
                GUI.color = sel ? new Color(0.35f, 1f, 0.45f, 1f) : Color.white;
                // Units show "3 · 12", several buildings "4 · 2b", and a single building a short
                // name for its type.
                string label = us.Count > 0 ? $"{g} · {us.Count}" : bs.Count > 1 ? $"{g} · {bs.Count}b" : $"{g} · {(first is Stable ? "Stb" : first is SiegeWorkshop ? "Wks" : first is Barracks ? "Bks" : "Ext")}";
                // Two columns: col % 2 picks the column and col / 2 the row.
                float x = mr.x + (col % 2) * (gw + 4); y = sy + (col / 2) * 30f;
                // Shift is read from the keyboard device, and with no keyboard it counts as not
                // held; shift adds the group, otherwise it replaces the selection.
                if (GUI.Button(new Rect(x, y, gw, 26), label, buttonStyle)) { if (shift) AddGroup(g); else SelectGroup(g); }
                col++;
            }
            GUI.color = Color.white;
        }

        void DrawMarker(Vector3 world, float s, Color c)
        {
            // z <= 0 means the point is behind the camera; GUI y runs down from the top, so the
            // screen y is flipped.
            var p = cam.WorldToScreenPoint(world); if (p.z <= 0f) return;
            GUI.color = c; GUI.DrawTexture(new Rect(p.x - s / 2, Screen.height - p.y - s / 2, s, s), Texture2D.whiteTexture);
        }

        // The HP bar's colour by how full the health is
        static Color HealthColor(float fraction)
        {
            // E.g. 0.5 is above a third but not above two thirds, so it is yellow; exactly a third
            // is red.
            if (fraction > 2f / 3f) return HealthGreen; // Green above two thirds, yellow down to a third, red at the bottom
            return fraction > 1f / 3f ? HealthYellow : HealthRed;
        }
        // The selection ring's radius, read off its mesh and cached per ring
        float RingRadius(GameObject ring, float fallback)
        {
            // A null ring gives the fallback without caching; otherwise each ring is measured once
            // and its result cached, fallback included.
            if (ring == null) return fallback;
            if (ringRadius.TryGetValue(ring, out float r)) return r;
            var mf = ring.GetComponent<MeshFilter>();
            // The mesh's half-width in x times the ring's world x scale: an extent of 0.5 at scale
            // 3 gives 1.5.
            r = mf != null && mf.sharedMesh ? mf.sharedMesh.bounds.extents.x * ring.transform.lossyScale.x : fallback;
            ringRadius[ring] = r;
            return r;
        }
        // The health bar sits just under the unit's selection ring, on the side facing the camera
        void DrawBarBelowRing(Vector3 pos, float radius, float w, float fill, Color c, Color? owner = null, int rankPips = 0)
        {
            // The camera direction is flattened to the ground plane; with the camera straight
            // above, it is nearly zero and Vector3.back is used instead.
            var toCam = cam.transform.position - pos; toCam.y = 0f;
            var d = toCam.sqrMagnitude > 0.001f ? toCam.normalized : Vector3.back;
            var rimPt = cam.WorldToScreenPoint(pos + d * radius);
            var center = cam.WorldToScreenPoint(pos);
            if (rimPt.z <= 0f || center.z <= 0f) return;
            float h = 5f;
            // Centred under the unit but placed 3 px below the ring's near rim, so it clears the
            // ring.
            var r = new Rect(center.x - w / 2, Screen.height - rimPt.y + 3, w, h);
            GUI.color = new Color(0, 0, 0, 0.7f); GUI.DrawTexture(r, Texture2D.whiteTexture); // Backing
            // The fill is clamped, so overhealed or negative values still draw inside the backing.
            GUI.color = c; GUI.DrawTexture(new Rect(r.x + 1, r.y + 1, (w - 2) * Mathf.Clamp01(fill), h - 2), Texture2D.whiteTexture);
            if (owner != null) // The owner's mark: the unit's player colour as a square just before the bar
            {
                // A square h + 2 wide just left of the bar, with a 1 px black border.
                var om = new Rect(r.x - h - 3, r.y - 1, h + 2, h + 2);
                GUI.color = Color.black; GUI.DrawTexture(om, Texture2D.whiteTexture);
                GUI.color = owner.Value; GUI.DrawTexture(new Rect(om.x + 1, om.y + 1, om.width - 2, om.height - 2), Texture2D.whiteTexture);
            }
            for (int i = 0; i < rankPips; i++) // The rank: a gold square per level, after the bar
            {
                // Pips are 5 px wide and 6 px apart, starting 3 px after the bar's end.
                var pm = new Rect(r.xMax + 3 + i * 6, r.y - 1, 5, h + 2);
                GUI.color = Color.black; GUI.DrawTexture(pm, Texture2D.whiteTexture);
                GUI.color = new Color(1f, 0.82f, 0.25f); GUI.DrawTexture(new Rect(pm.x + 1, pm.y + 1, pm.width - 2, pm.height - 2), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
        }
        // The training progress above a Barracks that is making units, with the queue size beside it
        void DrawTrainingBar(Barracks b)
        {
            // Anchored 0.6 above the building's visual height so it clears the roof.
            var worldTop = b.transform.position + Vector3.up * (b.visualHeight + 0.6f);
            var p = cam.WorldToScreenPoint(worldTop);
            if (p.z <= 0f) return;
            var r = new Rect(p.x - 32, Screen.height - p.y, 64, 6);
            GUI.color = new Color(0, 0, 0, 0.75f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = UnitInfoPanel.TrainFill;
            // The inner width is 62 (64 less the 1 px borders) scaled by the training progress.
            GUI.DrawTexture(new Rect(r.x + 1, r.y + 1, 62 * b.TrainProgress01, 4), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // The small style is shared, so its text colour goes back to white after the queue
            // count.
            smallStyle.normal.textColor = UnitInfoPanel.TrainFill;
            GUI.Label(new Rect(r.xMax + 3, r.y - 7, 40, 18), b.Queue.Count.ToString(), smallStyle);
            smallStyle.normal.textColor = Color.white;
        }
        /// <summary>
        /// The same backed bar as under a ring, but centred on a given world point.
        /// </summary>
        void DrawBar(Vector3 world, float w, float fill, Color c)
        {
            var p = cam.WorldToScreenPoint(world); if (p.z <= 0f) return;
            float h = 5f;
            var r = new Rect(p.x - w / 2, Screen.height - p.y, w, h);
            GUI.color = new Color(0, 0, 0, 0.7f); GUI.DrawTexture(r, Texture2D.whiteTexture); // Backing
            GUI.color = c; GUI.DrawTexture(new Rect(r.x + 1, r.y + 1, (w - 2) * Mathf.Clamp01(fill), h - 2), Texture2D.whiteTexture);
        }

        void DrawManaBar(Texture2D tex)
        {
            // With no mana pool for the local faction nothing is drawn, not even the globe.
            var mp = ManaPool.For(localFaction);
            if (mp == null) return;
            ManaGlobe.Draw(mp);

            // The crystal, unit and monarch line
            var bar = new Rect(12, 10, 360, 0);
            int mine = 0;
            // Counts every unit of the local faction, selected or not.
            foreach (var u in Unit.All) if (u.faction == localFaction) mine++;
            var king = mp.Monarch;
            // Checked in order: a living monarch shows its shares; otherwise revivable, then
            // expendable and returning, then simply fallen.
            string monarch = king != null ? $"{king.monarchName} +{king.ManaShare:0} / +{king.ManaRegenShare:0.0}/s"
                // With the monarch down: where it can be revived, that it is returning, or that it has fallen
                : Monarch.CanRevive(localFaction) ? $"{Monarch.NameFor(localFaction)} has fallen (revive at: {Monarch.RevivePlaces(localFaction)})"
                : MatchSettings.MonarchExpendable ? $"{Monarch.NameFor(localFaction)} returning..."
                : $"{Monarch.NameFor(localFaction)} has fallen";
            GUI.Label(new Rect(bar.x + 2f, bar.yMax + 2, 460, 20), $"Mana Crystals: {mp.Extractors}    Units: {mine}    Monarch: {monarch}", smallStyle);
        }

        // The dark background the old command panel sat on
        void PanelBackground(float w, float h)
        {
            // Centred horizontally and stacked above the unit info panel, with a 12 px and a 10 px
            // gap.
            panelRect = new Rect(Screen.width / 2f - w / 2f, Screen.height - h - 12 - UnitInfoPanel.Height - 10, w, h);
            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            GUI.DrawTexture(panelRect, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        // The build panel: the buildings the selection can place, then the builder units; clicking one starts placing it
        void DrawBuildPanel()
        {
            var reg = BuildingRegistry.Instance;
            if (reg == null) return;
            var builder = BuilderUnits();
            // Builder unit icons are capped at MaxBuilderUnitIcons; any beyond that get no slot.
            int towers = Mathf.Min(builder.Count, MaxBuilderUnitIcons);
            var custom = CustomBuildings();
            // The constructors currently selected: a building's slot order is the lowest any of them gives it
            var cons = SelectedConstructors();
            // seq records the order of adding, so slots with equal order keep that order after
            // sorting.
            var shown = new List<(Building proto, string key, PlaceKind kind, string id, int order, int seq)>();
            void AddSlot(Building proto, string key, PlaceKind kind, string id)
            {
                if (proto == null || !SelectedListed(proto)) return;
                // 1000 is what a slot gets when no constructor is selected, so then only seq
                // orders the slots.
                int order = 1000;
                foreach (var c in cons) order = Mathf.Min(order, proto.PanelOrderFor(c.UnitId));
                shown.Add((proto, key, kind, id, order, shown.Count));
            }
            AddSlot(reg.ExtractorPrefab(localFaction), "B", PlaceKind.Extractor, null);
            AddSlot(reg.BarracksPrefab(localFaction), "N", PlaceKind.Barracks, null);
            AddSlot(reg.StablePrefab(localFaction), "M", PlaceKind.Stable, null);
            AddSlot(reg.SiegeWorkshopPrefab(localFaction), "K", PlaceKind.SiegeWorkshop, null);
            for (int i = 0; i < custom.Count; i++)
                AddSlot(custom[i].Prefab(localFaction), i < BuildingCatalog.Hotkeys.Length ? BuildingCatalog.Hotkeys[i] : "", PlaceKind.Custom, custom[i].id);
            shown.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.seq.CompareTo(b.seq));

            // At least one slot, so the panel is laid out even when empty.
            int slotCount = Mathf.Max(1, shown.Count + towers);
            int cols = ButtonPanel(slotCount);
            var mp = Event.current.mousePosition;
            int col = 0;
            foreach (var s in shown)
            {
                var r = SlotRect(col++, cols);
                // The button is greyed when no selected unit can build it; GUI.enabled is set back
                // so later controls stay live.
                GUI.enabled = SelectedCanBuild(s.proto) > 0;
                // Custom buildings share one kind, so the highlighted one is also matched by id.
                bool on = s.kind == PlaceKind.Custom ? (placing == PlaceKind.Custom && placingBuilding == s.id) : placing == s.kind;
                if (IconButton(r, BuildPics.Picture(s.proto), s.key, "", gold: on)) BeginPlacing(s.kind, s.id);
                GUI.enabled = true;
                if (r.Contains(mp)) ManaGlobe.ShowInfo(s.proto.DisplayName, $"{reg.CostOf(s.proto):0} mana{(s.proto.Tier > 1 ? $" · tier {s.proto.Tier}" : "")}");
            }
            for (int i = 0; i < towers; i++)
            {
                string id = builder[i].id;
                var r = SlotRect(col++, cols);
                // A right-click on the icon cancels that builder unit, checked before it is drawn.
                if (RightClicked(r)) CancelBuilderUnit(id);
                bool training = false;
                // Counts only plans without a building prefab that are for this unit; a queued
                // plan with a site is keyed by its site, so a site reached through a plan, the
                // current site and a build order is counted once.
                var pending = new HashSet<object>();   // pending plans and sites for this unit, each counted once
                foreach (var c in cons)
                {
                    // If any selected constructor trains this unit without end, the icon shows ∞
                    // instead of a count.
                    if (c.TrainingId == id) training = true;
                    if (c.Plan != null && !c.Plan.Done && c.Plan.prefab == null && c.Plan.unitId == id) pending.Add(c.Plan);
                    foreach (var o in c.GetComponent<Unit>().QueuedOrders)
                        if (o.plan != null && !o.plan.Done && o.plan.prefab == null && o.plan.unitId == id) pending.Add(o.plan.site != null ? (object)o.plan.site : o.plan);
                    if (c.Site is UnitSite q && q.unitId == id && !q.IsComplete) pending.Add(q);
                    foreach (var o in c.GetComponent<Unit>().QueuedOrders)
                        if (o.kind == UnitOrder.Kind.Build && o.site is UnitSite s2 && s2.unitId == id) pending.Add(s2);
                }
                GUI.enabled = SelectedMakers(id) > 0;
                bool on = placing == PlaceKind.Unit && placingUnit == id;
                // "up" also has to pass Unity's bool test, so a destroyed prefab shows no picture.
                if (IconButton(r, reg.UnitPrefab(localFaction, id) is { } up && up ? BuildPics.Picture(up) : null, i < TowerKeys.Length ? TowerKeys[i] : "", training ? "∞" : (pending.Count > 0 ? pending.Count.ToString() : ""), gold: on || training)) BeginPlacing(PlaceKind.Unit, id, CtrlHeld); // Ctrl ties the selected constructors' production to "repeat until cancelled"
                GUI.enabled = true;
                if (r.Contains(mp))
                {
                    var e = UnitCatalog.Get(id);
                    ManaGlobe.ShowInfo(UnitCatalog.DisplayName(id), $"{reg.UnitCost(id):0} mana{(e != null && e.tier > 1 ? $" · tier {e.tier}" : "")}  (Ctrl = train without end)");
                }
            }
        }

        /// <summary>
        /// Counts selected Barracks that are finished; ones still under construction are left out.
        /// </summary>
        int TrainingSelectedCount()
        {
            int n = 0;
            foreach (var b in selectedBuildings) if (b is Barracks && b.IsComplete) n++;
            return n;
        }
    }
}
