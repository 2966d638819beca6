/*
 * Handles the selection's order modes: arming a move, attack-move, patrol, ground attack, the
 * EarthShatter spell or a unit skill, then turning the next click (terrain or minimap) into a Cmd
 * order. Arming is held in mutually exclusive flags (moveArmed, attackMoveArmed, patrolArmed,
 * groundAttackArmed, castArmed) plus armedSkill; each Arm method clears the others, and most Try
 * methods clear their own flag unless Shift is held. Each frame, UpdateCastPreview and
 * UpdateSkillPreview draw shared LineRenderer rings and outlines for the armed spell or skill.
 * Helper queries gather skills and casters from the selected units, and IMGUI methods draw the
 * spell, ground-attack and stance buttons.
 */
using System.Collections.Generic;
using TAKSuccessor.Buildings;
using TAKSuccessor.Maps;
using TAKSuccessor.Skills;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.InputSystem;
using Key = UnityEngine.InputSystem.Key;

namespace TAKSuccessor.RTS
{
    /// <summary>Drag-select units, issue move/attack/gather, place buildings.</summary>
    public partial class SelectionManager : MonoBehaviour
    {
        /// <summary>
        /// Writes 64 points on a flat circle of radius r around c, lifted 0.12 above c so it clears
        /// the ground; positionCount is never set here, so the renderer must already hold at least
        /// 64 positions.
        /// </summary>
        static void SetRing(LineRenderer lr, Vector3 c, float r, Color col)
        {
            const int seg = 64;
            for (int i = 0; i < seg; i++)
            {
                // Each step is 2π/64 radians (about 5.6°); for example i = 16 gives a = π/2, which
                // puts the point at c + (0, 0.12, r).
                float a = i * Mathf.PI * 2 / seg;
                lr.SetPosition(i, c + new Vector3(Mathf.Cos(a) * r, 0.12f, Mathf.Sin(a) * r));
            }
            lr.startColor = lr.endColor = col;
            // Callers hide a ring by deactivating its object, so drawing it again has to switch it
            // back on.
            if (!lr.gameObject.activeSelf) lr.gameObject.SetActive(true);
        }

        /// <summary>
        /// Per-frame preview for the EarthShatter spell: a faint range ring around the caster and a
        /// target ring under the cursor, red when out of range. The rings are created here on first
        /// use and shared with UpdateSkillPreview, which draws them itself whenever a unit skill is
        /// armed.
        /// </summary>
        void UpdateCastPreview(Vector2 mp, bool overUI)
        {
            if (castRing == null) castRing = MakeRing("SpellTarget", CastColor, 0.14f);
            if (rangeRing == null)
            {
                rangeRing = MakeRing("SpellRange", new Color(1f, 1f, 1f, 0.35f), 0.06f);
            }

            // the unit-skill preview has its own path
            if (armedSkill != null) return;
            // Nothing armed, or the caster is gone: hide both rings so no stale preview stays on
            // screen.
            if (!castArmed || caster == null)
            {
                if (castRing.gameObject.activeSelf) castRing.gameObject.SetActive(false);
                if (rangeRing.gameObject.activeSelf) rangeRing.gameObject.SetActive(false);
                return;
            }
            SetRing(rangeRing, caster.transform.position, caster.castRange, new Color(1f, 1f, 1f, 0.35f));
            // The ray is skipped while the pointer is over UI, and the target ring is then hidden
            // while the range ring stays.
            if (!overUI && Physics.Raycast(cam.ScreenPointToRay(mp), out var hit, 1000f))
            {
                var u = hit.collider.GetComponentInParent<Unit>();
                // An enemy the local faction can't see counts as ground, so the ring does not snap
                // onto it and give its position away.
                if (u != null && u.faction != localFaction && !u.IsShown) u = null;
                castPoint = u != null ? u.transform.position : hit.point;
                // castInRange is kept as a field so it outlives this frame; the ring turns red
                // when the point is beyond castRange.
                castInRange = caster.InRange(castPoint);
                SetRing(castRing, castPoint, caster.radius, castInRange ? CastColor : new Color(1f, 0.25f, 0.2f, 1f));
            }
            else if (castRing.gameObject.activeSelf) castRing.gameObject.SetActive(false);
        }

        /// <summary>
        /// Click handler for the armed spell. It aims like the preview (a visible unit's position,
        /// otherwise the hit point), sends Cmd.Spell and disarms the spell whether or not the cast
        /// was accepted.
        /// </summary>
        void TryCast(Vector2 screenPos, bool shift)
        {
            // With no caster left, the spell disarms with no message.
            if (caster == null)
            {
                castArmed = false;
                return;
            }
            // A click that hits nothing leaves the spell armed, so the player can click again.
            if (!Physics.Raycast(cam.ScreenPointToRay(screenPos), out var hit, 1000f)) return;
            var u = hit.collider.GetComponentInParent<Unit>();
            if (u != null && u.faction != localFaction && !u.IsShown) u = null;       // hidden enemy
            Vector3 p = u != null ? u.transform.position : hit.point;
            // A refusal from Cmd.Spell is reported to the player as a mana shortfall.
            if (!Cmd.Spell(caster, p, u))
            {
                Flash($"{EarthShatter.SkillName} needs {caster.manaCost:0} mana - " +
                      $"{caster.Caster.DisplayName} has {caster.Caster.mana:0} / {caster.Caster.maxMana:0}");
                castArmed = false;
                return;
            }
            ShowMarker(p, CastColor);
            // Being out of range does not block the cast; the flash only says the caster is
            // walking in first.
            if (!caster.InRange(p))
                Flash($"{caster.Caster.DisplayName} moves into range to cast {EarthShatter.SkillName}", CastColor);
            castArmed = false;
        }

        /// <summary>Cast button at the top of the command panel (also on the R hotkey) -
        /// greyed out when the selected caster has too little Mana.</summary>
        void DrawSpellButton()
        {
            // Nothing is drawn without a selected caster, or when the command area is under 40 px
            // tall.
            var e = SelectedCaster();
            var area = SidePanel.CommandArea;
            if (e == null || area.height < 40f) return;
            var r = new Rect(area.x, area.y, area.width, 46f);
            bool ready = e.HasMana;
            // The button is tinted orange while the spell is armed, so a second press reads as
            // cancel.
            GUI.color = castArmed ? new Color(1f, 0.75f, 0.4f) : Color.white;
            GUI.enabled = ready && !e.IsCasting;
            if (GUI.Button(r, $"{EarthShatter.SkillName}  [R]\n{e.manaCost:0} mana  " +
                              $"({e.Caster.mana:0} / {e.Caster.maxMana:0})", buttonStyle))
            {
                if (castArmed) castArmed = false;
                else ArmCast();
            }
            GUI.enabled = true;
            // Mana bar strip along the button's bottom edge
            float frac = e.Caster.maxMana > 0 ? Mathf.Clamp01(e.Caster.mana / e.Caster.maxMana) : 0f;
            // The mana strip is 3 px tall, inset 3 px on each side and 6 px above the bottom edge.
            // For example, a 200 px button gives a 194 px strip, and half mana fills 97 px of it.
            // The fraction above uses 0 when maxMana is 0, which avoids dividing by zero.
            var bar = new Rect(r.x + 3, r.yMax - 6, r.width - 6, 3);
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            // Cast colour when the spell is affordable, blue while mana is still filling.
            GUI.color = ready ? CastColor : new Color(0.3f, 0.6f, 1f);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * frac, bar.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // Hovering shows damage and the diameter of the area, which is twice the spell's
            // radius.
            if (r.Contains(Event.current.mousePosition))
            {
                ManaGlobe.ShowInfo(EarthShatter.SkillName,
                    $"{e.damage} dmg in {e.radius * 2:0} m - hits all");
            }
        }

        // ----- unit skills --------------------------------------------------

        /// <summary>The selected own living units' active skills with the casters on hand:
        /// (skill, casters owning it), in the order first met.</summary>
        List<(SkillDef skill, List<UnitSkills> casters)> SelectedSkillGroups()
        {
            // Groups skills by SkillDef with FindIndex, so the groups keep the order in which
            // skills first appear. Null, dead and foreign units, and units without UnitSkills, are
            // skipped.
            var list = new List<(SkillDef skill, List<UnitSkills> casters)>();
            foreach (var unit in selected)
            {
                if (unit == null || !unit.IsAlive || unit.faction != localFaction) continue;
                var us = unit.GetComponent<UnitSkills>();
                if (us == null) continue;
                foreach (var s in us.Actives)
                {
                    int i = list.FindIndex(g => g.skill == s);
                    // The first sighting of a skill opens a group with this caster; later
                    // sightings add their UnitSkills to that group.
                    if (i < 0) list.Add((s, new List<UnitSkills> { us }));
                    else list[i].casters.Add(us);
                }
            }
            return list;
        }

        /// <summary>The selected own units' passive and aura skills, each listed once.</summary>
        List<SkillDef> SelectedSkillTraits()
        {
            // Collects passives and then auras, each skill once and in first-met order; only null
            // and foreign units are filtered out here.
            var list = new List<SkillDef>();
            foreach (var unit in selected)
            {
                if (unit == null || unit.faction != localFaction) continue;
                var us = unit.GetComponent<UnitSkills>();
                if (us == null) continue;
                foreach (var s in us.Passives) if (!list.Contains(s)) list.Add(s);
                foreach (var s in us.Auras) if (!list.Contains(s)) list.Add(s);
            }
            return list;
        }

        /// <summary>The key for a hotkey string starting with a letter; Key.None for anything else.</summary>
        static Key KeyOf(string hotkey)
        {
            if (string.IsNullOrEmpty(hotkey)) return Key.None;
            // Only the first non-blank character counts, upper-cased; a blank string falls through
            // as ' '. For example, " q" gives 'Q', so the result is Key.A + 16, which is Key.Q.
            // This relies on Key.A to Key.Z being consecutive in the Input System enum.
            char c = char.ToUpperInvariant(hotkey.Trim().Length > 0 ? hotkey.Trim()[0] : ' ');
            if (c >= 'A' && c <= 'Z') return Key.A + (c - 'A');
            return Key.None;
        }

        /// <summary>The selected unit that can use the skill, nearest the target. If none can,
        /// the first caster's reason comes back so a flash can say why.</summary>
        UnitSkills BestCaster(SkillDef s, Vector3? at, out string why)
        {
            // Units that lack the skill are ignored. Units that have it but can't use it (WhyNot
            // returns a reason) give only the first reason. Among the able units, the one with the
            // smallest squared distance to at wins. With at null every distance is 0, and since 0
            // < 0 is false, the first able unit is kept.
            why = null;
            UnitSkills best = null;
            float bestD = float.MaxValue;
            foreach (var unit in selected)
            {
                if (unit == null || !unit.IsAlive || unit.faction != localFaction) continue;
                var us = unit.GetComponent<UnitSkills>();
                if (us == null || us.Get(s.id) == null) continue;
                string reason = us.WhyNot(s);
                if (reason != null) { if (why == null) why = reason; continue; }
                float dist = at.HasValue ? (unit.transform.position - at.Value).sqrMagnitude : 0f;
                if (dist < bestD) { bestD = dist; best = us; }
            }
            // Once any caster is found the reason is dropped, so callers only see why when the
            // result is null.
            if (best != null) why = null;
            return best;
        }

        /// <summary>Selected, living, owned units whose Attack is a skill.</summary>
        List<UnitSkills> SkillAttackers()
        {
            var list = new List<UnitSkills>();
            foreach (var u in selected)
                if (u != null && u.IsAlive && u.faction == localFaction && u.AttacksWithSkills) list.Add(u.SkillSet);
            return list;
        }

        /// <summary>A skill sitting in an Attack slot of selected skill attackers becomes their
        /// attack there - no targeting needed. False when none of them carries it.</summary>
        bool SelectAttackSlot(SkillDef s)
        {
            // SlotOf of 0 or more means the skill sits in one of that attacker's Attack slots.
            var owners = SkillAttackers().FindAll(us => us.SlotOf(s) >= 0);
            if (owners.Count == 0) return false;
            // done counts the units that switched; why keeps the first refusal, for when none
            // switched.
            int done = 0; string why = null;
            foreach (var us in owners)
            {
                if (us.SelectSlot(us.SlotOf(s), out string reason)) done++;
                else if (why == null) why = reason;
            }
            // Full alpha keeps the flash readable, and halfway to white softens it. For example,
            // three owners that all switch give "3 units now attack with" plus the skill name.
            Color tint = s.tint; tint.a = 1f;
            if (done > 0)
                Flash((owners.Count == 1 ? owners[0].Unit.DisplayName : done + " units") + " now attack"
                      + (owners.Count == 1 ? "s" : "") + " with " + s.DisplayName, Color.Lerp(Color.white, tint, 0.5f));
            else Flash(why ?? "Can't attack with " + s.DisplayName + " now");
            // True even if every unit refused, so ArmSkill stops here and does not arm a targeted
            // cast.
            armedSkill = null;
            return true;
        }

        /// <summary>
        /// Each Arm method clears every other mode and placement before setting its own flag, so at
        /// most one click mode is active. This one needs at least one living selected unit of ours.
        /// </summary>
        void ArmGroundAttack()
        {
            if (OwnSelected().Count == 0) return;
            CancelPlacing();
            attackMoveArmed = false;
            castArmed = false;
            armedSkill = null;
            moveArmed = false;
            patrolArmed = false;
            groundAttackArmed = true;
        }

        void ArmAttackMove()
        {
            // Checks the raw selection count instead of OwnSelected, unlike the other Arm methods.
            if (selected.Count == 0) return;
            CancelPlacing();
            castArmed = false;
            armedSkill = null;
            groundAttackArmed = false;
            moveArmed = false;
            patrolArmed = false;
            attackMoveArmed = true;        // next terrain left-click = attack-move
        }

        void ArmMove()
        {
            if (OwnSelected().Count == 0) return;
            CancelPlacing();
            castArmed = false;
            armedSkill = null;
            groundAttackArmed = false;
            attackMoveArmed = false;
            patrolArmed = false;
            moveArmed = true;              // next terrain left-click = move (wins over A-move)
        }

        void ArmPatrol()
        {
            if (OwnSelected().Count == 0) return;
            CancelPlacing();
            castArmed = false;
            armedSkill = null;
            groundAttackArmed = false;
            attackMoveArmed = false;
            moveArmed = false;
            patrolArmed = true;            // next terrain left-click = patrol out and back
        }

        void TryPatrol(Vector2 mp, bool shift)
        {
            // A click that hits nothing leaves patrol armed.
            if (!Physics.Raycast(cam.ScreenPointToRay(mp), out var hit, 1000f)) return;
            StartPatrol(MapGround.Snap(hit.point), shift);
        }

        /// <summary>Sends selected units patrolling between where they are and point p.
        /// Shift queues the patrol after current orders.</summary>
        void StartPatrol(Vector3 p, bool shift)
        {
            // Shift queues this patrol behind current orders and keeps patrol armed for the next
            // click.
            var us = OwnSelected();
            if (us.Count == 0) return;
            Cmd.Patrol(us, p, formationSpacing, shift);
            MoveSound(us);
            ShowMarker(p, PatrolColor);
            if (!shift) patrolArmed = false;
        }

        void DoStop()
        {
            // Cmd.Stop gets the whole selection, not only our own units, and every mode is cleared
            // afterwards.
            Cmd.Stop(selected);
            CancelPlacing();
            attackMoveArmed = false;
            moveArmed = false;
            patrolArmed = false;
            castArmed = false;
            armedSkill = null;
            groundAttackArmed = false;
        }

        void TryMove(Vector2 mp, bool shift)
        {
            // The order goes to the snapped ground point with attack-move off (the false
            // argument), and Shift keeps move armed.
            if (!Physics.Raycast(cam.ScreenPointToRay(mp), out var hit, 1000f)) return;
            Vector3 p = MapGround.Snap(hit.point);
            var us = OwnSelected();
            if (us.Count == 0) return;
            Cmd.Order(us, p, false, formationSpacing, shift);
            MoveSound(us);
            ShowMarker(p, MoveColor);
            if (!shift) moveArmed = false;
        }

        /// <summary>
        /// AttackGround returning false means the unit walks there instead, counted in foot. The
        /// marker is red if any unit attacks; a flash appears only when none could.
        /// </summary>
        void TryGroundAttack(Vector2 mp, bool shift)
        {
            if (!Physics.Raycast(cam.ScreenPointToRay(mp), out var hit, 1000f)) return;
            Vector3 p = MapGround.Snap(hit.point);
            int sent = 0, foot = 0;
            foreach (var u in OwnSelected())
            {
                if (Cmd.AttackGround(u, p)) sent++;
                else foot++;
            }
            // No own units selected: no marker, and the mode stays armed.
            if (sent + foot == 0) return;
            ShowMarker(p, sent > 0 ? AttackColor : MoveColor);
            if (sent == 0) Flash(foot == 1 ? "No ranged attack - walking there" : "No ranged attacks - walking there");
            if (!shift) groundAttackArmed = false;
        }

        /// <summary>Minimap right-click: same order as a terrain click (move / attack-move /
        /// ground-attack / patrol) aimed at a world point, plus a minimap ping.</summary>
        void MinimapOrder(Vector3 world, bool shift)
        {
            // The minimap gives a world point directly, so no raycast is made; the branches follow
            // the same priority as the armed flags. The ground-attack branch does not check the
            // results of AttackGround.
            var us = OwnSelected();
            Vector3 p = MapGround.Snap(world);
            if (groundAttackArmed)
            {
                foreach (var u in us) Cmd.AttackGround(u, p);
                ShowMarker(p, AttackColor);
                Minimap.Ping(p, AttackColor);
                if (!shift) groundAttackArmed = false;
            }
            else if (patrolArmed)
            {
                StartPatrol(p, shift);
                Minimap.Ping(p, PatrolColor);
            }
            else
            {
                // An armed move overrides attack-move, so both armed means a plain move.
                bool aMove = attackMoveArmed && !moveArmed;
                Cmd.Order(us, p, aMove, formationSpacing, shift);
                MoveSound(us);
                ShowMarker(p, aMove ? AttackMoveColor : MoveColor);
                Minimap.Ping(p, aMove ? AttackMoveColor : MoveColor);
                // Without Shift both move flags clear, whichever one was armed.
                if (!shift) { attackMoveArmed = false; moveArmed = false; }
            }
        }

        /// <summary>
        /// y is a layout cursor shared with the other buttons. The button is 30 px tall and the
        /// cursor advances 34 px. Nothing is drawn, and y stays unchanged, when no own unit is
        /// selected or the button would cross area.yMax; for example, with y = 280 and yMax = 300
        /// the bottom would be 310, so the button is skipped.
        /// </summary>
        void DrawGroundAttackButton(ref float y, Rect area)
        {
            if (OwnSelected().Count == 0) return;
            var r = new Rect(area.x, y, area.width, 30f);
            if (r.yMax > area.yMax) return;
            GUI.color = groundAttackArmed ? Color.Lerp(Color.white, AttackColor, 0.6f) : Color.white;
            if (GUI.Button(r, "Attack Ground  [A]", smallButtonStyle ?? buttonStyle))
            {
                if (groundAttackArmed) groundAttackArmed = false;
                else ArmGroundAttack();
            }
            GUI.color = Color.white;
            if (r.Contains(Event.current.mousePosition))
                ManaGlobe.ShowInfo("Attack Ground  [A]",
                    "Then left-click anywhere on the ground: ranged units keep attacking that spot " +
                    "(walking into range first) until given another order (S = stop); melee-only units " +
                    "walk there. Shift+click = another spot.");
            y += 34f;
        }

        /// <summary>Every selected skill attacker uses its Attack skill on whatever is under the
        /// cursor (a unit or building on top of it counts as the target).</summary>
        void PlaceAttackSkill(Vector2 mp)
        {
            // Every skill attacker tries its own Attack skill at the same aim. The marker uses the
            // tint of the last unit that succeeded, and if none did, the first refusal is flashed.
            if (!SkillAimUnderCursor(mp, out var pos, out var target)) return;
            int cast = 0; string why = null; Color tint = CastColor;
            foreach (var us in SkillAttackers())
            {
                var s = us.AttackSkill;
                if (Cmd.AttackSkill(us, pos, target, out string reason))
                {
                    cast++;
                    if (s != null) { tint = s.tint; tint.a = 1f; }
                }
                else if (why == null) why = reason;
            }
            if (cast > 0) ShowMarker(pos, tint);
            else Flash(why ?? "Can't cast there");
        }

        /// <summary>Loadout key / skill button: a skill in an Attack slot of the selected units
        /// becomes their attack; a Self skill runs at once; any other skill waits for its target click.</summary>
        void ArmSkill(SkillDef s)
        {
            // Attack-slot skills are handled first. BestCaster is then called without a point,
            // only to learn whether any selected unit can cast, or why not.
            if (SelectAttackSlot(s)) return;
            string why;
            if (BestCaster(s, null, out why) == null)
            {
                Flash(why ?? "No selected unit can cast " + s.DisplayName);
                return;
            }
            CancelPlacing();
            attackMoveArmed = false;
            castArmed = false;
            groundAttackArmed = false;
            // Self skills fire at once from each selected unit that owns them, aimed at its own
            // position; the `unit ?` test skips destroyed units. why is null here because
            // BestCaster succeeded, so a failed run shows the default text. Any other target kind
            // is armed, and pressing the same skill again disarms it.
            if (s.target == SkillTarget.Self)
            {
                int cast = 0;
                foreach (var unit in selected)
                {
                    var us = unit ? unit.GetComponent<UnitSkills>() : null;
                    if (us != null && us.Get(s.id) != null && Cmd.Skill(us, s, unit.transform.position, unit)) cast++;
                }
                if (cast == 0) Flash(why ?? "No selected unit can cast " + s.DisplayName);
                armedSkill = null;
            }
            else armedSkill = armedSkill == s ? null : s;
        }

        /// <summary>Where/whom the armed skill is aimed at: a unit or building (anyone of ours, or
        /// a known enemy) or the ground where you clicked.</summary>
        bool SkillAimUnderCursor(Vector2 mp, out Vector3 p, out IDamageable on)
        {
            // Both outputs are reset first, so a miss gives the zero vector and no target. A
            // visible unit takes priority, and a building is only looked up when there is no unit.
            // Hidden enemy buildings are dropped like hidden units. A ground hit still returns
            // true, with on left null.
            p = default; on = null;
            if (!Physics.Raycast(cam.ScreenPointToRay(mp), out var hit, 1000f)) return false;
            var u = hit.collider.GetComponentInParent<Unit>();
            if (u != null && u.faction != localFaction && !u.IsShown) u = null;        // hidden enemy
            // no unit: a building under the cursor can be the target
            var b = u == null ? hit.collider.GetComponentInParent<Building>() : null;
            if (b != null && b.faction != localFaction && !b.IsShown) b = null;
            // The cast gives both branches the common type IDamageable; for a building, p stays at
            // the hit point rather than its position.
            on = u != null ? u : (IDamageable)b;
            p = u != null ? u.transform.position : hit.point;
            return true;
        }

        /// <summary>Ring around the target and range ring around the caster for the armed skill,
        /// or the outline of its cone fan / line rectangle (same width/angle rules as SkillCast).</summary>
        void UpdateSkillPreview(Vector2 mp, bool overUI)
        {
            // castRing and rangeRing are used below without a null check, so UpdateCastPreview
            // must have created them earlier.
            if (coneLine == null) coneLine = MakeOutline("SkillShape", CastColor, 0.1f);
            var s = armedSkill;
            UnitSkills hoverCaster = null;
            // holding Ctrl with no skill armed: preview the first skill attacker's Attack skill
            if (s == null && !castArmed && placing == PlaceKind.None && CtrlHeld)
            {
                // With Ctrl and nothing else armed, only the first skill attacker's Attack skill
                // is previewed.
                var attackers = SkillAttackers();
                if (attackers.Count > 0) { hoverCaster = attackers[0]; s = hoverCaster.AttackSkill; }
            }
            if (s == null)
            {
                if (coneLine.gameObject.activeSelf) coneLine.gameObject.SetActive(false);
                // The rings are hidden once, when a Ctrl preview ends; otherwise they are left to
                // UpdateCastPreview.
                if (ctrlWasPreviewing)     // the ctrl preview was showing and just ended
                {
                    ctrlWasPreviewing = false;
                    castRing.gameObject.SetActive(false);
                    rangeRing.gameObject.SetActive(false);
                }
                return;
            }
            if (hoverCaster != null) ctrlWasPreviewing = true;
            // Both flags start true each frame, and only the checks below can clear them.
            skillInRange = true;
            skillTargetOk = true;
            // Over UI or with nothing under the cursor, the target ring and the outline hide,
            // while the range ring keeps its last position.
            if (overUI || !SkillAimUnderCursor(mp, out var pos, out var target))
            {
                if (castRing.gameObject.activeSelf) castRing.gameObject.SetActive(false);
                if (coneLine.gameObject.activeSelf) coneLine.gameObject.SetActive(false);
                return;
            }
            string whyNot;
            var caster = hoverCaster ?? BestCaster(s, pos, out whyNot);
            if (caster == null)
            {
                // No selected unit can cast the skill any more, so the preview disarms it.
                armedSkill = null;
                return;
            }
            var cp = caster.transform.position;
            Color skillTint = s.tint; skillTint.a = 1f;
            if (s.target == SkillTarget.Cone || s.target == SkillTarget.Line)
            {
                if (castRing.gameObject.activeSelf) castRing.gameObject.SetActive(false);
                if (rangeRing.gameObject.activeSelf) rangeRing.gameObject.SetActive(false);
                // the shape aims where the cursor is now - no click needed
                Vector3 d = pos - cp; d.y = 0f;
                if (d.sqrMagnitude < 0.01f) d = caster.transform.forward;
                d.Normalize();
                // side is d turned 90° about Y; for example, d = (0,0,1) gives side = (-1,0,0).
                Vector3 side = new(-d.z, 0f, d.x);
                var pts = new List<Vector3>();
                if (s.target == SkillTarget.Line)
                {
                    // Four corners of a strip from the caster, LineWidth wide and s.range long.
                    // For example, width 2, range 10 and d = (0,0,1) give cp + (-1,0,0),
                    // (-1,0,10), (1,0,10) and (1,0,0).
                    float hw = SkillCast.LineWidth(s) * 0.5f;
                    pts.Add(cp + side * hw);
                    pts.Add(cp + side * hw + d * s.range);
                    pts.Add(cp - side * hw + d * s.range);
                    pts.Add(cp - side * hw);
                }
                else
                {
                    // The fan has its tip at the caster and 17 arc points from -half to +half
                    // degrees about Y. For example, half = 30 gives steps of 60/16 = 3.75°, so 18
                    // points in all.
                    float half = SkillCast.ConeHalfAngle(s);
                    pts.Add(cp);
                    for (int k = 0; k <= 16; k++)
                        pts.Add(cp + Quaternion.Euler(0f, -half + 2f * half * k / 16f, 0f) * d * s.range);
                }
                // positionCount is sized to the shape, 4 for a line or 18 for a fan.
                coneLine.positionCount = pts.Count;
                for (int i = 0; i < pts.Count; i++) coneLine.SetPosition(i, pts[i] + Vector3.up * 0.12f);
                coneLine.startColor = coneLine.endColor = skillTint;
                if (!coneLine.gameObject.activeSelf) coneLine.gameObject.SetActive(true);
                return;
            }
            if (coneLine.gameObject.activeSelf) coneLine.gameObject.SetActive(false);
            // The range ring adds the caster's body radius to the skill range.
            SetRing(rangeRing, cp, s.range + caster.Unit.bodyRadius, new Color(1f, 1f, 1f, 0.35f));
            if (s.target == SkillTarget.Unit)
            {
                // A Unit-target skill with no valid target gets a grey ring; with a valid target,
                // the ring snaps to that target's position.
                skillTargetOk = target != null && caster.ValidTarget(s, target);
                if (skillTargetOk) pos = target.transform.position;
            }
            skillInRange = caster.InRange(s, pos, target);
            // The ring radius is the skill's radius if it is above 0.05; otherwise the target's
            // radius plus 0.2, with a minimum of 0.5; otherwise 0.5. For example, a target radius
            // of 1 gives 1.2.
            float r = s.radius > 0.05f ? s.radius : target != null ? Mathf.Max(0.5f, target.TargetRadius + 0.2f) : 0.5f;
            // Colour priority: grey for an invalid target, then the skill tint when in range,
            // otherwise red.
            SetRing(castRing, pos, r,
                !skillTargetOk ? new Color(0.6f, 0.6f, 0.6f, 0.8f)
                : skillInRange ? skillTint : new Color(1f, 0.25f, 0.2f, 1f));
        }

        static LineRenderer MakeOutline(string name, Color c, float width)
        {
            // loop joins the last point back to the first, which closes the rectangle and the fan.
            var lr = MakeRing(name, c, width);
            lr.loop = true;
            return lr;
        }

        /// <summary>Left click with a skill armed: the nearest able caster casts it at the unit
        /// or ground under the cursor, walking into range first if needed.</summary>
        void TryCastSkill(Vector2 screenPos)
        {
            // Flow: find the aim, choose the nearest able caster, check or adjust the target for
            // the skill's kind, then send Cmd.Skill. The skill is disarmed on success and on most
            // failures.
            var s = armedSkill;
            if (s == null) return;
            if (!SkillAimUnderCursor(screenPos, out var pos, out var target)) return;
            var us = BestCaster(s, pos, out string whyNot);      // nearest one that can
            if (us == null)
            {
                Flash(whyNot ?? "No selected unit can cast " + s.DisplayName);
                armedSkill = null;
                return;
            }
            // An invalid unit target flashes a hint and keeps the skill armed. The hint is built
            // from the cast flags; for example, enemies and allies give "an enemy or a friendly",
            // and neither gives "a". Ground skills keep only a unit as the aim target; other kinds
            // keep a target only for Seeking delivery on a valid target.
            if (s.target == SkillTarget.Unit)
            {
                if (target == null || !us.ValidTarget(s, target))
                {
                    string hint = (s.castOnEnemies ? "an enemy" : "") + (s.castOnEnemies && s.castOnAllies ? " or " : "")
                                  + (s.castOnAllies ? "a friendly" : "");
                    Flash(s.DisplayName + ": click " + (hint.Length > 0 ? hint : "a") + " unit"
                          + (s.castOnBuildings ? " or building" : "")
                          + (s.Has(EffectType.Convert) ? " it can convert (never a Monarch)" : ""));
                    return;
                }
                pos = target.transform.position;
            }
            else if (s.target == SkillTarget.Ground) target = target is Unit ? target : null;   // unit = aim point
            else target = s.delivery == SkillDelivery.Seeking && target != null && us.ValidTarget(s, target) ? target : null;
            // A refusal shows WhyNot if the unit has a reason, otherwise a generic line.
            if (!Cmd.Skill(us, s, pos, target))
            {
                Flash(us.WhyNot(s) ?? s.DisplayName + " can't be cast there");
                armedSkill = null;
                return;
            }
            ShowMarker(pos, s.tint);
            // Out of range is not a failure; the caster walks in first.
            if (!us.InRange(s, pos, target))
                Flash(us.Unit.DisplayName + " moves into range to cast " + s.DisplayName, s.tint);
            armedSkill = null;
        }

        /// <summary>
        /// Builds a new list on each call, leaving out null, dead and foreign units.
        /// </summary>
        List<Unit> OwnSelected() => selected.FindAll(u => u != null && u.IsAlive && u.faction == localFaction);

        // ----- stance buttons at the bottom of the command panel --------------

        /// <summary>The Passive / Defensive / Aggressive row: the panel's stance bar,
        /// or the fixed main-HUD row when that HUD is up.</summary>
        static Rect StanceRect(int i)
        {
            // In the main HUD the row comes from TakHud.P, with the x value stepping 35 for each
            // index.
            if (TakHud.Active) return TakHud.P(17f + 35f * i, 221f, 29f, 29f);
            var ar = SidePanel.StanceBar;
            ar.x -= 6f;   // span the panel's full width, not just the grid column
            ar.width += 12f;
            // A bar narrower than 60 px gives Rect.zero.
            if (ar.width < 60f) return Rect.zero;
            // Three equal buttons with two 3 px gaps. For example, a width of 200 gives w = 194/3
            // ≈ 64.67, so i = 2 starts at ar.x + 135.33.
            float gap = 3f, w = (ar.width - 2 * gap) / 3f;
            return new Rect(ar.x + i * (w + gap), ar.y, w, ar.height);
        }

    }
}
