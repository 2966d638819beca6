using System.Collections.Generic;
using TAKSuccessor.Buildings;
using TAKSuccessor.Maps;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// Selection and commands: the OnGUI that draws what the other pieces prepare, the transport
    /// and gate orders, and the hand-over of a placed plan to the selected builders.
    /// </summary>
    public partial class SelectionManager : MonoBehaviour
    {
        const float MessageLife = 4f;      // seconds a flashed message stays, fading over its last half second
        const float MarkerLife = 0.6f;     // seconds the order marker shrinks for
        const float PopupLife = 1.6f;      // seconds a popup rises and fades

        // ---------------------------------------------------------------- OnGUI

        void OnGUI()
        {
            // Nothing is drawn while the match is being set up, as Update reads no input then.
            if (MatchSettings.InSetup) return;
            // GUI.skin can only be read inside OnGUI, so the styles are built on the first call
            // here instead of in Awake.
            if (hintStyle == null)
            {
                hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, clipping = TextClipping.Overflow };
                hintStyle.normal.textColor = new Color(0.95f, 0.92f, 0.8f);
                labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                labelStyle.normal.textColor = Color.white;
                buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 12, wordWrap = true };
                smallButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 11, wordWrap = true, padding = new RectOffset(2, 2, 2, 2) };
                iconButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 20, padding = new RectOffset(0, 0, 0, 0) };
                iconKeyStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, clipping = TextClipping.Overflow,
                                                              padding = new RectOffset(0, 0, 0, 0) };
                smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 11 };
                smallStyle.normal.textColor = Color.white;
                popupStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                                                            clipping = TextClipping.Overflow };
                stanceStyle = new GUIStyle(smallButtonStyle) { fontSize = 10, wordWrap = false };
            }

            // The bottom-left panel sets this again when it draws; without one no click is kept
            // from the world by a panel of the last frame.
            panelRect = Rect.zero;
            // The world-anchored marks go first, so every panel draws over them.
            if (cam != null) DrawWorldMarks();

            UnitInfoPanel.Draw(selected.Count > 0 ? selected[0] : null, selectedBuilding);
            if (TakHud.Active) DrawTakCommands();
            // The group strip sets SidePanel.GroupsBottom, where the command area below starts.
            DrawGroupStrip();
            DrawSpellButton();
            DrawSkillButtons();
            DrawStanceButtons();
            DrawGateButtons();
            Barracks barracks = SelectedBarracks;
            if (barracks != null) DrawBarracksPanel(barracks);
            else if (SelectedBuilders() > 0) DrawBuildPanel();

            // The flashed message, centred over the playfield just above the bottom panels.
            float age = Time.time - messageTime;
            if (!string.IsNullOrEmpty(message) && age < MessageLife)
            {
                float top = panelRect.height > 0 ? panelRect.y : Screen.height - UnitInfoPanel.Height;
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01((MessageLife - age) / 0.5f));
                TakHud.Label(new Rect(0f, top - 32f, SidePanel.Left, 26f), message, labelStyle, messageColor);
                GUI.color = Color.white;
            }

            // What an own worker would do with the remains under the cursor, looked up a few
            // times a second rather than on every GUI pass.
            Vector2 m = Event.current.mousePosition;
            if (Event.current.type == EventType.Repaint && Time.unscaledTime - remainsHoverAt > 0.15f)
            {
                remainsHoverAt = Time.unscaledTime;
                remainsHover = cam != null && !SidePanel.ScreenRect.Contains(m) && !panelRect.Contains(m)
                    ? RemainsHoverText(new Vector2(m.x, Screen.height - m.y)) : null;
            }
            if (remainsHover != null) TakHud.Label(new Rect(m.x + 18f, m.y + 4f, 300f, 20f), remainsHover, hintStyle);

            // Last, so the globe's notice shows what the controls above reported in this same
            // pass, and its tooltip lies over them.
            DrawManaBar(Texture2D.whiteTexture);
        }

        /// <summary>Health bars under the selected units and buildings, the building's
        /// construction or training bar above it, the selected units' waypoints, the last order's
        /// marker and the popups.</summary>
        void DrawWorldMarks()
        {
            foreach (Unit u in selected)
            {
                if (u == null || !u.IsAlive) continue;
                float hp = u.health / (float)Mathf.Max(1, u.maxHealth);
                DrawBarBelowRing(u.transform.position, RingRadius(u.selectionRing, u.bodyRadius + 0.2f), 36f, hp,
                                 HealthColor(hp), Players.ColorOf(u.faction), u.Rank);
                // Where the unit is going now, then every order waiting in its queue.
                if (u.TryGetCurrentGoal(out Vector3 goal, out _)) DrawMarker(goal, 6f, WaypointColor);
                foreach (UnitOrder o in u.QueuedOrders) DrawMarker(o.Position, 6f, WaypointColor);
            }
            foreach (Building b in selectedBuildings)
            {
                if (b == null || !b.IsAlive) continue;
                float hp = b.health / (float)Mathf.Max(1, b.maxHealth);
                DrawBarBelowRing(b.transform.position, RingRadius(b.selectionRing, b.footprintRadius), 64f, hp,
                                 b.UnderAttack ? HealthRed : HealthColor(hp), Players.ColorOf(b.faction));
                // An unfinished building shows how built it is where a finished Barracks shows
                // its training.
                if (!b.IsComplete) DrawBar(b.transform.position + Vector3.up * (b.visualHeight + 0.6f), 64f, b.Progress01, BuildColor);
                else if (b is Barracks bk && bk.Queue.Count > 0) DrawTrainingBar(bk);
            }

            // The last order's marker shrinks away.
            float t = (Time.time - markerTime) / MarkerLife;
            if (t < 1f) DrawMarker(markerPos, Mathf.Lerp(18f, 6f, t), markerColor);
            GUI.color = Color.white;

            // Popups rise from where they were raised and fade; expired ones are dropped here.
            for (int i = popups.Count - 1; i >= 0; i--)
            {
                Popup p = popups[i];
                float pa = Time.time - p.t0;
                if (pa > PopupLife) { popups.RemoveAt(i); continue; }
                Vector3 sp = cam.WorldToScreenPoint(p.pos + Vector3.up * pa);
                if (sp.z <= 0f) continue;
                GUI.color = new Color(1f, 1f, 1f, 1f - pa / PopupLife);
                TakHud.Label(new Rect(sp.x - 100f, Screen.height - sp.y - 12f, 200f, 24f), p.text, popupStyle, p.color);
            }
            GUI.color = Color.white;
        }

        // ---------------------------------------------------------------- transports

        /// <summary>A message to one side's player: flashed by the selection of whoever plays that
        /// faction on this machine, and dropped when nobody here does.</summary>
        public static void Notify(int faction, string text)
        {
            foreach (SelectionManager sm in FindObjectsByType<SelectionManager>(FindObjectsSortMode.None))
                if (sm.localFaction == faction) sm.Flash(text);
        }

        /// <summary>The selected own units that could ride: on this transport (it accepts them),
        /// or, with null, on any transport.</summary>
        List<Unit> Riders(Unit transportOrNull)
        {
            Transport t = Transport.Of(transportOrNull);
            return OwnSelected().FindAll(u => u != transportOrNull && (t != null ? t.Accepts(u) : Transport.CanRide(u)));
        }

        /// <summary>The selected own transports that carry anyone.</summary>
        List<Transport> LoadedTransports()
        {
            var list = new List<Transport>();
            foreach (Unit u in OwnSelected())
            {
                Transport t = Transport.Of(u);
                if (t != null && t.Count > 0) list.Add(t);
            }
            return list;
        }

        /// <summary>The selected units that can ride walk to this transport and climb aboard, as
        /// many as it has room for.</summary>
        void BoardOn(Transport t)
        {
            loadArmed = false;
            List<Unit> riders = Riders(t.Unit);
            if (riders.Count == 0)
            {
                Flash(t.Room <= 0 ? $"The {t.Unit.DisplayName} is full" : $"None of the selected units can ride the {t.Unit.DisplayName}");
                return;
            }
            int n = Cmd.Board(riders, t.Unit);
            MoveSound(riders);
            ShowMarker(t.transform.position, MoveColor);
            if (n < riders.Count) Flash($"Only {n} of {riders.Count} fit in the {t.Unit.DisplayName}", BuildColor);
        }

        void ArmLoad()
        {
            if (Riders(null).Count == 0) return;
            CancelPlacing();
            castArmed = false; armedSkill = null; groundAttackArmed = false; attackMoveArmed = false;
            moveArmed = false; patrolArmed = false; unloadArmed = false;
            loadArmed = true;              // next left-click on an own transport = board it
        }

        void ArmUnload()
        {
            if (LoadedTransports().Count == 0) return;
            CancelPlacing();
            castArmed = false; armedSkill = null; groundAttackArmed = false; attackMoveArmed = false;
            moveArmed = false; patrolArmed = false; loadArmed = false;
            unloadArmed = true;            // next terrain left-click = unload there
        }

        /// <summary>Left click with Load armed: an own transport under the cursor takes the
        /// selected riders; anything else leaves Load armed and says what to click.</summary>
        void TryLoad(Vector2 mp)
        {
            if (!Physics.Raycast(cam.ScreenPointToRay(mp), out RaycastHit hit, 1000f)) return;
            Unit u = hit.collider.GetComponentInParent<Unit>();
            Transport t = u != null && u.faction == localFaction ? Transport.Of(u) : null;
            if (t == null) { Flash("Click one of your transports to load the selected units into it"); return; }
            BoardOn(t);
        }

        /// <summary>Left click with Unload armed: the selected loaded transports go to the point and
        /// put everyone down around it.</summary>
        void TryUnload(Vector2 mp)
        {
            if (!Physics.Raycast(cam.ScreenPointToRay(mp), out RaycastHit hit, 1000f)) return;
            List<Unit> carriers = LoadedTransports().ConvertAll(t => t.Unit);
            unloadArmed = false;
            if (carriers.Count == 0) return;
            Vector3 p = MapGround.Snap(hit.point);
            Cmd.Unload(carriers, p);
            MoveSound(carriers);
            ShowMarker(p, MoveColor);
        }

        /// <summary>Load and Unload along the bottom of the classic command area; the TAK plate
        /// has its own sockets for them (DrawTakCommands).</summary>
        void DrawTransportButtons()
        {
            if (TakHud.Active) return;
            List<Unit> riders = Riders(null);
            List<Transport> carriers = LoadedTransports();
            Rect area = SidePanel.CommandArea;
            if ((riders.Count == 0 && carriers.Count == 0) || area.height < 40f) return;
            int aboard = 0, room = 0;
            foreach (Transport t in carriers) { aboard += t.Count; room += t.capacity; }
            float bw = (area.width - 8f) / 2f;
            var load = new Rect(area.x, area.yMax - 30f, bw, 30f);
            var unload = new Rect(load.xMax + 8f, load.y, bw, 30f);
            GUI.color = loadArmed ? Color.Lerp(Color.white, MoveColor, 0.6f) : Color.white;
            GUI.enabled = riders.Count > 0;
            if (GUI.Button(load, "Load", smallButtonStyle)) { if (loadArmed) loadArmed = false; else ArmLoad(); }
            GUI.color = unloadArmed ? Color.Lerp(Color.white, MoveColor, 0.6f) : Color.white;
            GUI.enabled = carriers.Count > 0;
            if (GUI.Button(unload, $"Unload {aboard}/{room}", smallButtonStyle)) { if (unloadArmed) unloadArmed = false; else ArmUnload(); }
            GUI.enabled = true;
            GUI.color = Color.white;
            Vector2 m = Event.current.mousePosition;
            if (load.Contains(m))
                ManaGlobe.ShowInfo("Load", "Then left-click one of your transports: the selected units walk to it and climb aboard.");
            if (unload.Contains(m))
                ManaGlobe.ShowInfo("Unload", "Then left-click where to unload: the transport goes there and puts everyone down around it.");
        }

        // ---------------------------------------------------------------- gates

        /// <summary>The selected own buildings that are gates.</summary>
        List<Component> GateSel()
        {
            var list = new List<Component>();
            foreach (Building b in selectedBuildings)
                if (b && b.faction == localFaction && Gate.Of(b) != null) list.Add(b);
            return list;
        }

        static bool AnyGateOpen(List<Component> gates) =>
            gates.Exists(c => { Gate g = Gate.Of(c); return g != null && g.IsOpen; });

        /// <summary>A TAK attack socket working the selected gates: socket 0 opens them, socket 1
        /// closes them. The socket of the state they are in looks pressed, as DrawGateButtons
        /// lights its button.</summary>
        void DrawGateSocket(Rect r, int socket, List<Component> doors, GUIStyle ts, bool click, Vector2 m, Event e)
        {
            bool open = socket == 0, hover = r.Contains(m), on = AnyGateOpen(doors) == open;
            Texture2D tex = TakHud.Button(TakWeapon[socket], on ? TakHud.ButtonState.Pressed
                                                            : hover ? TakHud.ButtonState.Selected : TakHud.ButtonState.Normal);
            if (tex != null) GUI.DrawTexture(r, tex);
            TakHud.Label(r, open ? "Open" : "Close", ts, on ? new Color(1f, 0.85f, 0.4f) : (Color?)null);
            if (hover) ManaGlobe.ShowInfo(open ? "Open gate  [1]" : "Close gate  [2]",
                open ? "The selected gates open: everyone can walk through." : "The selected gates close and block the way again.");
            // Using the event stops the same click from also acting in the world under the panel.
            if (click && hover) { Cmd.Gate(doors, open); e.Use(); }
        }

        // ---------------------------------------------------------------- placement

        /// <summary>The building prefab being placed; null while placing a unit or nothing.</summary>
        Building PlacingPrefab()
        {
            BuildingRegistry config = BuildingRegistry.Instance;
            if (config == null) return null;
            return placing switch
            {
                PlaceKind.Extractor => config.ExtractorPrefab(localFaction),
                PlaceKind.Barracks => config.BarracksPrefab(localFaction),
                PlaceKind.Stable => config.StablePrefab(localFaction),
                PlaceKind.SiegeWorkshop => config.SiegeWorkshopPrefab(localFaction),
                PlaceKind.Custom => CustomPrefab(placingBuilding),
                _ => null
            };
        }

        /// <summary>Hands the placed plan to every selected builder that can take it. With
        /// keepPlacing (Shift) they queue it after their orders and placing goes on until Shift is
        /// let go; otherwise they go at once and placing ends.</summary>
        void SendBuilders(BuildPlan plan, bool keepPlacing)
        {
            int sent = 0;
            foreach (Constructor c in SelectedConstructors())
                if (c.CanTake(plan)) { Cmd.BuildPlan(c, plan, keepPlacing); sent++; }
            if (sent == 0)
            {
                Flash(plan.prefab != null ? CantBuildMessage(plan.prefab) : "None of the selected builders can make a " + plan.Name);
                return;
            }
            ShowMarker(plan.Center, BuildColor);
            if (keepPlacing) queuedPlacement = true;
            else CancelPlacing();
        }
    }
}
