/*
 * Turns the player's clicks and the current selection into orders and side-panel controls: stance
 * buttons, skill buttons, the three attack-slot cards, hover text over remains, selection voice
 * lines, the world left-click, box selection and same-kind selection. Every method works on the
 * shared `selected` and `selectedBuildings` lists, and the state flags `attackMoveArmed`,
 * `armedSkill`, `castArmed` and `placing` decide what a click means. Orders are sent through
 * `Cmd`, not set on the units here. The draw methods are IMGUI code: they run once for each GUI
 * event, so clicks are checked inside the same calls that draw the buttons.
 */
using System.Collections.Generic;
using TAKSuccessor.Buildings;
using TAKSuccessor.RTS;
using TAKSuccessor.Skills;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.RTS
{
public partial class SelectionManager : MonoBehaviour
{
    /// <summary>
    /// Tests the point against each stance button in turn. The first hit sets that stance on every
    /// own selected unit and shows a message. It returns true only when a button was hit, so the
    /// caller knows to use up the click.
    /// </summary>
    bool ClickStanceButton(Vector2 guiPoint)
    {
        List<Unit> units = OwnSelected();
        // With no own units there are no buttons, so the click is left for other handlers.
        if (units.Count == 0) return false;
        for (int i = 0; i < Stances.Length; i++)
        {
            if (!StanceRect(i).Contains(guiPoint)) continue;
            var (stance, name, _, color) = Stances[i];
            Cmd.Stance(units, stance);
            // One unit gives "<DisplayName> is now <stance>"; three units give "3 units are now
            // <stance>", with the stance name in lower case.
            Flash((units.Count == 1 ? units[0].DisplayName + " is" : units.Count + " units are")
                  + " now " + name.ToLowerInvariant(), color);
            return true;
        }
        return false;
    }

    // The stance buttons, one per stance, with a bar under the ones the selected units are in.
    void DrawStanceButtons()
    {
        // While TakHud is active, nothing here is drawn and no click is taken.
        if (TakHud.Active) return;
        List<Unit> units = OwnSelected();
        if (units.Count == 0) return;

        // The click is handled here, before the buttons are drawn, and used up.
        Event e = Event.current;
        // Only a left-button press counts. Use() marks the event as used, so the GUI.Button calls
        // below don't act on the same press a second time.
        if (e.type == EventType.MouseDown && e.button == 0 && ClickStanceButton(e.mousePosition))
            e.Use();

        for (int i = 0; i < Stances.Length; i++)
        {
            var r = StanceRect(i);
            // A zero or negative width ends the loop, so neither this button nor any later one is
            // drawn.
            if (r.width <= 0f) return;
            var (stance, name, desc, color) = Stances[i];
            int count = 0;
            foreach (var u in units) if (u.stance == stance) count++;
            // Example: four units with one in this stance gives some = true, the label "<name> 1"
            // and a half-width bar. All four in it gives a full bar and a tinted button.
            bool all = count == units.Count;
            bool some = count > 0 && !all;
            GUI.color = all ? Color.Lerp(Color.white, color, 0.75f) : new Color(0.7f, 0.7f, 0.7f);
            GUI.Button(r, some ? $"{name} {count}" : name, stanceStyle ?? smallButtonStyle);
            if (all || some)
            {
                GUI.color = color;
                // The bar is inset 3 px on each side. A 60 px button gets a 54 px bar when all
                // units are in the stance, and 27 px when only some are.
                float lineW = (r.width - 6f) * (all ? 1f : 0.5f);
                GUI.DrawTexture(new Rect(r.x + 3f, r.yMax - 4f, lineW, 2f), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
            if (r.Contains(Event.current.mousePosition)) ManaGlobe.ShowInfo(name, desc);
        }
    }

    // The selected units' own moves, as buttons in the command slots at the bottom of the side panel.
    void DrawSkillButtons()
    {
        Rect area = SidePanel.CommandArea;
        // A command area under 40 px high can't fit one row of buttons.
        if (area.height < 40f || selected.Count == 0) return;

        // Each group pairs a skill with the selected units that have it. A group stays here when
        // at least one of its units lacks the skill in an attack slot.
        var groups = SelectedSkillGroups().FindAll(g =>
            !g.Item2.TrueForAll(u => u.SlotOf(g.Item1) >= 0));  // skills every unit has in an attack slot show there instead
        List<SkillDef> traits = SelectedSkillTraits();
        float y = area.y + (SelectedCaster() != null ? 52f : 0f);  // a row above, when a caster is selected
        // Both calls move y down past the rows they draw, so the skill grid starts below them.
        if (!TakHud.Active)
        {
            DrawGroundAttackButton(ref y, area);
            // ... and then the unit's own three-slot attack picker, as buttons too.
            DrawAttackSlots(ref y, area);
        }
        // Returns only after the ground-attack and slot rows are drawn, so those still show when
        // there are no skills.
        if (groups.Count == 0 && traits.Count == 0) return;
        // Two columns with a 4 px gap: a 200 px wide area gives 98 px buttons.
        float w = (area.width - 4f) / 2f;
        float h = 40f;

        for (int i = 0; i < groups.Count; i++)
        {
            var (def, group) = groups[i];
            // Buttons fill rows left to right. Index 3 is column 1, row 1, at x = area.x + w + 4
            // and y + 44.
            var r = new Rect(area.x + (i % 2) * (w + 4f), y + (i / 2) * (h + 4f), w, h);
            // When a button would reach past the panel bottom, that button and all after it are
            // left out.
            if (r.yMax > area.yMax) break;

            UnitSkills caster = BestCaster(def, null, out string help);
            UnitSkills show = caster ?? group[0];  // cooldown display when nobody qualifies
            float left = show.CooldownLeft(def);
            // A slot is looked up only for units that attack with skills; otherwise slot stays at
            // -1 and the button arms the skill instead.
            int slot = show.AttacksWithSkills ? show.SlotOf(def) : -1;
            bool on = slot >= 0 && show.SelectedSlot == slot;

            GUI.color = ((object)armedSkill == def || on) ? Color.Lerp(Color.white, def.tint, 0.6f) : Color.white;
            // Slot 0 is always enabled. Other slots need the skill to be affordable. A skill with
            // no slot needs a caster, or must be the armed skill already.
            GUI.enabled = slot >= 0 ? (slot == 0 || show.CanAfford(def)) : caster != null || (object)armedSkill == def;
            // A hotkey of " q " shows as " [Q]". An empty hotkey adds nothing.
            string key = string.IsNullOrEmpty(def.hotkey) ? "" : " [" + def.hotkey.Trim().ToUpperInvariant() + "]";
            // Cooldown wins over cost, and cost wins over "free". 2.3 s left shows "ready in 3 s";
            // cost 25 from the pool shows "25 pool".
            string sub = left > 0f ? $"ready in {Mathf.CeilToInt(left)} s"
                       : def.cost > 0f ? $"{def.cost:0} {(def.fromPool ? "pool" : "mana")}" : "free";
            // Slot index 1 turns "free" into "2 · free".
            if (slot >= 0) sub = $"{slot + 1} · {sub}";
            if (GUI.Button(r, def.DisplayName + key + "\n" + sub, smallButtonStyle ?? buttonStyle))
                ArmSkill(def);
            GUI.enabled = true;
            if (on)  // the unit's attack in use: thin gold outline
            {
                GUI.color = new Color(1f, 0.82f, 0.3f);
                // Only the top, left and right edges are outlined; the cooldown bar sits along the
                // bottom.
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.x, r.y, 2f, r.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.xMax - 2f, r.y, 2f, r.height), Texture2D.whiteTexture);
            }

            // A 3 px track along the button bottom. It is drawn dark first, then filled to 1 -
            // Cooldown01, so a value of 0.25 fills three quarters of it.
            var bar = new Rect(r.x + 3f, r.yMax - 5f, r.width - 6f, 3f);
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            // Alpha is forced to 1 so a see-through tint still gives a solid bar.
            Color col = def.tint; col.a = 1f;
            GUI.color = left > 0f ? new Color(0.5f, 0.5f, 0.5f) : col;
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * (1f - show.Cooldown01(def)), bar.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            if (r.Contains(Event.current.mousePosition))
            {
                string title = def.DisplayName + (group.Count > 1 ? $" ({group.Count} units)" : "");
                // Skills in a slot get an attack-slot text. Other skills get BestCaster's help
                // text, or the summary when that is null.
                string body = slot >= 0
                    ? $"Attack skill {slot + 1}{(on ? " (in use)" : " - click to attack with it")} · {def.Summary} · Ctrl+click ground = cast there"
                    : help ?? def.Summary;
                ManaGlobe.ShowInfo(title, body);
            }
        }

        // The selected units' trait skills, as text lines below the buttons.
        float ty = y + ((groups.Count + 1) / 2) * (h + 4f) + 2f;
        // Traits start below the button rows. Three groups make (3 + 1) / 2 = 2 rows, so ty = y +
        // 88 + 2.
        foreach (var def in traits)
        {
            // Lines are 18 px high and 19 px apart. When one would pass the panel bottom, it and
            // the rest are left out.
            var r = new Rect(area.x, ty, area.width, 18f);
            if (r.yMax > area.yMax) break;
            Color col = def.tint; col.a = 1f;
            GUI.color = col;
            GUI.DrawTexture(new Rect(r.x, r.y + 5f, 8f, 8f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(r.x + 12f, r.y, r.width - 12f, r.height), $"{def.kind}: {def.DisplayName}", smallStyle ?? labelStyle);
            if (r.Contains(Event.current.mousePosition))
                ManaGlobe.ShowInfo(def.DisplayName, string.IsNullOrEmpty(def.description) ? def.Summary : def.description);
            ty += 19f;
        }
    }

    // The selected fighters' attack slots: three cards, click one to attack with it.
    void DrawAttackSlots(ref float y, Rect area)
    {
        // Only the first live own unit with special attacks is shown, but PickAttack applies the
        // chosen slot to every own selected unit that has it.
        Unit shown = null;
        foreach (var u in selected)
            if (u != null && u.IsAlive && u.faction == localFaction && u.HasSpecialAttacks) { shown = u; break; }
        if (shown == null) return;
        // Three columns with two 4 px gaps: a 200 px area gives 64 px cards.
        float h = 40f, w = (area.width - 8f) / 3f;
        for (int i = 0; i < 3; i++)
        {
            Unit.AttackSlot sl = shown.Attacks[i];
            var r = new Rect(area.x + i * (w + 4f), y, w, h);
            // Slot 0 is always usable and reads "Own attack" when empty. An empty later slot is
            // shown disabled as "-".
            bool usable = sl.IsSet || i == 0;
            bool on = shown.ActiveAttack == i;
            string label = sl.IsSet ? sl.Name : (i == 0 ? "Own attack" : "-");
            // A skill costs its cost, a weapon its mana per shot, and an empty slot nothing.
            float cost = sl.IsSkill ? sl.skill.cost : (sl.IsWeapon ? sl.weapon.manaCost : 0f);
            float cool = sl.IsSkill && shown.SkillSet != null ? shown.SkillSet.CooldownLeft(sl.skill) : 0f;
            // An unusable slot has no second line. Otherwise cooldown is shown first, then cost,
            // then just "skill" or "weapon".
            string sub = !usable ? ""
                       : cool > 0f ? $"ready in {Mathf.CeilToInt(cool)} s"
                       : cost > 0f ? $"{cost:0} mana{(sl.IsWeapon ? "/shot" : "")}" : (sl.IsSkill ? "skill" : "weapon");
            Color tint = sl.IsSkill ? sl.skill.tint : (sl.IsWeapon ? sl.weapon.tint : Color.white);
            tint.a = 1f;

            GUI.color = on ? Color.Lerp(Color.white, tint, 0.6f) : Color.white;
            // Slot 0 stays clickable even when it can't be paid for. Other slots also need
            // CanPayFor.
            GUI.enabled = usable && (i == 0 || shown.CanPayFor(sl, out _));
            if (GUI.Button(r, $"{i + 1} {label}\n{sub}", smallButtonStyle ?? buttonStyle)) PickAttack(i);
            GUI.enabled = true;
            if (on)
            {
                GUI.color = new Color(1f, 0.82f, 0.3f);
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.x, r.y, 2f, r.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.xMax - 2f, r.y, 2f, r.height), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
            // Hover text only for usable slots. Slots after the first also note that they drop
            // back to attack 1 when they can't be paid for.
            if (r.Contains(Event.current.mousePosition) && usable)
            {
                ManaGlobe.ShowInfo($"Attack {i + 1}: {label}", (on ? "In use. " : "Click to attack with it. ")
                    + (sl.IsSkill ? sl.skill.Summary + " · Ctrl+click ground = cast there"
                       : (sl.IsWeapon ? sl.weapon.Summary : "The unit's own attack values."))
                    + (i > 0 ? " · Goes back to attack 1 when it can't be paid for." : ""));
            }
        }
        // Moves y past the card row plus a 6 px gap for the caller's next row.
        y += h + 6f;
    }

    // Click a slot: make it active for every selected unit that has it.
    void PickAttack(int i)
    {
        // Counts the units that switched, and keeps the first applied name and the first refusal
        // reason to build one message.
        int n = 0;
        string fail = null, applied = null;
        foreach (var u in selected)
        {
            if (u == null || !u.IsAlive || u.faction != localFaction) continue;
            // Slot 0 is tried on every unit. A later slot is tried only on units that have it set.
            if (i > 0 && !u.Attacks[i].IsSet) continue;
            if (Cmd.SelectAttack(u, i, out string why))
            {
                n++;
                // `??=` keeps the first name, so a mixed group reports the first switched unit's
                // attack.
                applied ??= u.Attacks[i].IsSet ? u.Attacks[i].Name : "its own attack";
            }
            else fail ??= why;
        }
        // Example: three units switch, so "3 units now attack with <name>". If none switch, the
        // first reason from Cmd.SelectAttack is shown, or a fallback when no unit had the slot.
        if (n > 0) Flash((n == 1 ? "Now attacking" : n + " units now attack") + " with " + applied);
        else Flash(fail ?? "No selected unit has that attack");
    }

    // A voice line for the selection: the first newly selected own unit (or else building) that has one gets heard.
    void SelectionSounds()
    {
        // heardSelected holds the previous selection, so only units or buildings added since then
        // can speak. Units come before buildings, and at most one voice is played.
        Unit voice = null; Building bvoice = null;
        foreach (var u in selected)
            if (u != null && u.faction == localFaction && !heardSelected.Contains(u) && voice == null
                && UnitVoice.Has(u.selectSound1, u.selectSound2)) voice = u;
        if (voice == null)
            foreach (var b in selectedBuildings)
                if (b != null && b.faction == localFaction && !heardSelected.Contains(b) && bvoice == null
                    && UnitVoice.Has(b.selectSound1, b.selectSound2)) bvoice = b;
        if (voice != null) UnitVoice.Play(voice.selectSound1, voice.selectSound2);
        else if (bvoice != null) UnitVoice.Play(bvoice.selectSound1, bvoice.selectSound2);
        // Rebuilt from the current selection, so each member is heard at most once until it is
        // deselected and picked again.
        heardSelected.Clear();
        foreach (var u in selected) if (u != null) heardSelected.Add(u);
        foreach (var b in selectedBuildings) if (b != null) heardSelected.Add(b);
    }

    /// <summary>
    /// Stops at the first own live unit for which UnitVoice.Play returns true, so a group order
    /// gets a single line.
    /// </summary>
    void MoveSound(List<Unit> units)  // one move order: one voice line from the group
    {
        foreach (var u in units)
            if (u != null && u.IsAlive && u.faction == localFaction && UnitVoice.Play(u.moveSound1, u.moveSound2))
                break;
    }

    Remains RemainsUnder(Vector2 screenPos)
    {
        // When a fog of war exists and is enabled, remains at a place not yet explored are
        // ignored. With no fog, or fog disabled, any remains hit count.
        var r = Remains.Under(cam.ScreenPointToRay(screenPos));
        if (r == null) return null;
        var fog = FogOfWar.Instance;  // Fog of War: no target you haven't seen the wreck of
        if (fog != null && fog.isActiveAndEnabled && !fog.IsExplored(r.transform.position)) return null;
        return r;
    }

    // Hover text for the new job when the cursor is over remains an own worker could take.
    string RemainsHoverText(Vector2 mp)
    {
        // No job text when nothing is selected or while a building is being placed or a cast or
        // skill is armed, since the click would then do something else.
        if (selected.Count == 0 || placing != PlaceKind.None || castArmed || armedSkill != null) return null;
        // A live, shown unit or building in front takes the click, so the remains text is not
        // offered.
        if (Physics.Raycast(cam.ScreenPointToRay(mp), out var h, 1000f))
        {
            var u = h.collider.GetComponentInParent<Unit>();
            var b = h.collider.GetComponentInParent<Building>();
            if ((u != null && u.IsAlive && u.IsShown) || (b != null && b.IsAlive && b.IsShown)) return null;  // a live target is under the cursor instead
        }
        Remains r = RemainsUnder(mp);
        if (r == null) return null;
        string name;
        // The first own unit for which WhatCanDo returns true supplies the job name through its
        // last out value.
        foreach (var u in OwnSelected())
            if (RemainsJob.WhatCanDo(u, r, out _, out _, out _, out name)) return name;
        return null;
    }

    void HandleLeftClick(Vector2 screenPos, bool shift)
    {
        // A click that hits no collider within 1000 units does nothing.
        if (!Physics.Raycast(cam.ScreenPointToRay(screenPos), out RaycastHit hit, 1000f)) return;
        Unit clicked = hit.collider.GetComponentInParent<Unit>();
        Building building = hit.collider.GetComponentInParent<Building>();
        // Hidden units and buildings that are not own count as not clicked, so the click falls to
        // later cases, in the end a move to hit.point.
        if (clicked != null && clicked.faction != localFaction && !clicked.IsShown) clicked = null;
        if (building != null && building.faction != localFaction && !building.IsShown) building = null;

        // Remains over open ground: the own units that can work on them go to it, the rest follow.
        if (clicked == null && building == null && selected.Count > 0)
        {
            // When no selected unit can take the remains, sent stays 0 and the click falls through
            // to the normal cases.
            Remains r = RemainsUnder(screenPos);
            if (r != null)
            {
                var others = new List<Unit>();
                int sent = 0;
                foreach (var u in OwnSelected())
                {
                    if (Cmd.Remains(u, r)) sent++;
                    else others.Add(u);
                }
                if (sent > 0)
                {
                    // Units that can't work on the remains walk there, unless Shift is held; then
                    // they keep their current orders.
                    if (others.Count > 0 && !shift)
                        Cmd.Order(others, r.transform.position, false, formationSpacing, false);
                    ShowMarker(r.transform.position, BuildColor);
                    attackMoveArmed = false;
                    return;
                }
            }
        }

        // Click a damaged own unit with only builders selected: heal it.
        if (clicked != null && clicked.faction == localFaction && clicked.health < clicked.maxHealth
            && !selected.Contains(clicked))
        {
            // TrueForAll is true on an empty list, so the Count check keeps the heal case from
            // firing with no own units.
            var own = OwnSelected();
            if (own.Count > 0 && own.TrueForAll(u => u.GetComponent<Constructor>() != null))
            {
                int healers = 0;
                var others = new List<Unit>();
                foreach (var u in own)
                {
                    var c = u.GetComponent<Constructor>();
                    // Each builder that CanHeal gets a heal order. The rest walk to the damaged
                    // unit.
                    if (c.CanHeal(clicked)) { Cmd.Heal(c, clicked); healers++; }
                    else if (u != clicked) others.Add(u);
                }
                if (healers > 0)
                {
                    if (others.Count > 0) Cmd.Order(others, clicked.transform.position, false, formationSpacing, false);
                    ShowMarker(clicked.transform.position, BuildColor);
                    attackMoveArmed = false;
                    return;
                }

                // None of them can heal it: say which tier this one is, and the cap.
                int tier = Constructor.TierOf(clicked), maxTier = 1;
                // The cap shown is the highest MaxTier among the selected builders, never below 1.
                // Tiers 1 and 2 give "up to tier 2".
                foreach (var u in own) maxTier = Mathf.Max(maxTier, u.GetComponent<Constructor>().MaxTier);
                Flash($"{clicked.DisplayName} is tier {tier} - the selected units can only heal up to tier {maxTier}");
                // Returns without selecting the damaged unit, so a click that can't heal it still
                // doesn't change the selection.
                return;
            }
        }

        // An own transport with riders for it among the selection: board them on it.
        if (clicked != null && clicked.faction == localFaction && !selected.Contains(clicked)
            && Transport.Of(clicked) != null && Riders(clicked).Count > 0)
        {
            // Reached only when Riders finds at least one fitting rider in the selection; the
            // transport itself is not selected.
            BoardOn(Transport.Of(clicked));
            return;
        }

        // Click own unit: select it.
        if (clicked != null && clicked.faction == localFaction)
        {
            // Selecting a unit disarms attack-move and drops any selected building. Shift toggles
            // this unit in or out of the selection.
            attackMoveArmed = false;
            DeselectBuilding();
            if (shift)
            {
                if (selected.Contains(clicked)) Remove(clicked);
                else Add(clicked);
            }
            else
            {
                ClearSelection();
                Add(clicked);
            }
            return;
        }

        // Click an own building that has unbuilt parts, with builders selected: build it.
        // Hold Shift to add this to whatever they're already doing - a queue - instead of
        // switching them over straight away.
        if (building != null && building.faction == localFaction
            && Constructor.HasWork(building) && SelectedBuilders(1) > 0
            && selected.Exists(u => { var c = u.GetComponent<Constructor>(); return c && c.CanBuild(building); }))
        {
            // Builders that can build it are given the job, queued when Shift is held. The others
            // move to it, keeping attack-move, and that is also queued with Shift.
            var rest = new List<Unit>();
            foreach (var u in selected)
            {
                var c = u.GetComponent<Constructor>();
                if (c && c.CanBuild(building)) Cmd.Build(c, building, shift);
                else rest.Add(u);
            }
            if (rest.Count > 0)
                Cmd.Order(rest, building.transform.position, attackMoveArmed, formationSpacing, shift);
            ShowMarker(building.transform.position, BuildColor);
            // With Shift, attack-move stays armed for further queued clicks.
            if (!shift) attackMoveArmed = false;
            return;
        }

        // Shift-click an own building with units selected: go there after what they're doing.
        if (building != null && building.faction == localFaction && shift && selected.Count > 0)
        {
            // The final true always queues this move, since this case runs only with Shift held.
            Cmd.Order(selected, building.transform.position, attackMoveArmed, formationSpacing, true);
            MoveSound(selected);
            ShowMarker(building.transform.position, attackMoveArmed ? AttackMoveColor : MoveColor);
            return;
        }
        // Without units to order, clicking an own building selects it. Shift toggles it only when
        // buildings alone are selected; otherwise the click replaces the selection with it.
        if (building != null && building.faction == localFaction)
        {
            if (shift && selected.Count == 0 && selectedBuildings.Count > 0)
            {
                if (selectedBuildings.Contains(building))
                {
                    selectedBuildings.Remove(building);
                    building.SetSelected(false);
                }
                else
                    AddBuilding(building);
            }
            else
                SelectBuilding(building);
            return;
        }

        // Click an ally's building: walk there, same as on an ally unit.
        if (building != null && Players.AreAllies(building.faction, localFaction) && selected.Count > 0)
        {
            // Like the ally-unit case, the move keeps attack-move and queues with Shift.
            Cmd.Order(selected, building.transform.position, attackMoveArmed, formationSpacing, shift);
            MoveSound(selected);
            ShowMarker(building.transform.position, attackMoveArmed ? AttackMoveColor : MoveColor);
            if (!shift) attackMoveArmed = false;
            return;
        }

        // Click an enemy building: attack it.
        if (building != null && Players.AreEnemies(building.faction, localFaction) && selected.Count > 0)
        {
            // Shift queues the attack after current orders and keeps attack-move armed.
            Cmd.Attack(selected, building, shift);
            ShowMarker(building.transform.position, AttackColor);
            if (!shift) attackMoveArmed = false;
            return;
        }

        // Click with a barracks selected and no units picked: set a rally point there.
        if (SelectedBarracks != null && selected.Count == 0)
        {
            // Every selected Barracks gets the rally point; other selected buildings are left
            // alone.
            foreach (var bb in selectedBuildings)
                if (bb is Barracks barracks) Cmd.Rally(barracks, hit.point);
            ShowMarker(hit.point, MoveColor);
            return;
        }

        // Past here a unit selection is needed. A building that is neither own, ally nor enemy
        // falls through to the ground move at hit.point.
        if (selected.Count == 0) return;

        // Click an ally: move to it.
        if (clicked != null && Players.AreAllies(clicked.faction, localFaction))
        {
            Cmd.Order(selected, clicked.transform.position, attackMoveArmed, formationSpacing, shift);
            MoveSound(selected);
            ShowMarker(clicked.transform.position, attackMoveArmed ? AttackMoveColor : MoveColor);
            if (!shift) attackMoveArmed = false;
            return;
        }

        // Click an enemy: attack.
        if (clicked != null)
        {
            // Any unit still here is neither own nor allied, so it is attacked.
            Cmd.Attack(selected, clicked, shift);
            ShowMarker(clicked.transform.position, AttackColor);
            if (!shift) attackMoveArmed = false;
            return;
        }

        // Click the ground: move.
        Cmd.Order(selected, hit.point, attackMoveArmed, formationSpacing, shift);
        // Ground move: the voice and the marker colour follow attack-move, which is then disarmed
        // unless Shift is held.
        MoveSound(selected);
        ShowMarker(hit.point, attackMoveArmed ? AttackMoveColor : MoveColor);
        if (!shift) attackMoveArmed = false;
    }

    /// <summary>
    /// a and b are compared with WorldToScreenPoint results, so they must be screen pixels with the
    /// origin at the bottom left.
    /// </summary>
    void BoxSelect(Vector2 a, Vector2 b, bool additive)
    {
        if (!additive) ClearSelection();
        Rect box = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        foreach (var u in Unit.All)
        {
            if (u.faction != localFaction) continue;
            // The point 0.8 up from each unit's origin is tested, and sp.z > 0 leaves out units
            // behind the camera.
            Vector3 sp = cam.WorldToScreenPoint(u.transform.position + Vector3.up * 0.8f);
            if (sp.z > 0 && box.Contains(sp)) Add(u);
        }
        // Units win: when the box, or an earlier selection kept by `additive`, holds any unit, no
        // buildings are picked.
        if (selected.Count > 0)
        {
            DeselectBuilding();
            return;
        }
        foreach (var b2 in Building.AllBuildings)
        {
            if (b2 == null || b2.faction != localFaction || !b2.IsAlive) continue;
            Vector3 sp = cam.WorldToScreenPoint(b2.transform.position + Vector3.up * 0.5f);
            if (sp.z > 0 && box.Contains(sp)) AddBuilding(b2);
        }
    }

    void Add(Unit u)
    {
        // Adding a unit that is already selected does nothing, so no duplicates.
        if (!selected.Contains(u)) { selected.Add(u); u.SetSelected(true); }
    }
    /// <summary>
    /// SetSelected(false) runs even when the unit was not in the list.
    /// </summary>
    void Remove(Unit u) { selected.Remove(u); u.SetSelected(false); }
    void ClearUnits()
    {
        // The `if (u)` skips units that Unity has destroyed but that are still listed.
        foreach (var u in selected) if (u) u.SetSelected(false);
        selected.Clear();
    }
    void ClearSelection()
    {
        // Also cancels any building placement in progress, besides dropping units and buildings.
        CancelPlacing();
        ClearUnits();
        DeselectBuilding();
    }

    // Double-click a unit or a building: select every one of that kind on the map.
    void SelectSameKind()
    {
        // A unit's kind is its unitId, or its object name when unitId is empty. Selected units
        // decide the kind before buildings are looked at.
        var kinds = new HashSet<string>();
        foreach (var u in selected)
            if (u && u.faction == localFaction)
                kinds.Add(string.IsNullOrEmpty(u.unitId) ? u.name : u.unitId);
        if (kinds.Count > 0)
        {
            ClearSelection();
            foreach (var u in Unit.All)
            {
                if (!u || !u.IsAlive || u.faction != localFaction) continue;
                string key = string.IsNullOrEmpty(u.unitId) ? u.name : u.unitId;
                // Leaving units are left out even when their kind matches.
                if (kinds.Contains(key) && !LeaveCommand.IsLeaving(u)) Add(u);
            }
            return;
        }
        // Same building kind
        var bkinds = new HashSet<string>();
        foreach (var b in selectedBuildings)
            if (b && b.faction == localFaction) bkinds.Add(b.GetType().Name + "|" + b.BaseName);
        if (bkinds.Count == 0) return;
        ClearSelection();
        foreach (var b in Building.AllBuildings)
        {
            if (!b || !b.IsAlive || b.faction != localFaction) continue;
            if (bkinds.Contains(b.GetType().Name + "|" + b.BaseName)) AddBuilding(b);
        }
    }
}
}
