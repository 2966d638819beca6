using TAKSuccessor.Maps;
using TAKSuccessor.Networking;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// The pause menu and its dialogues, drawn from the game's own menus GAF.
    ///
    /// F1 opens the pause menu, which holds Options, Exit with its restart
    /// (exitdialogue) and Game Info (genericdialogue). Pressing one opens its
    /// dialogue on top of the dimmed game, and Cancel or OK backs out to the
    /// pause menu. F2 shows the first selected unit's info. The game stops
    /// while the pause menu is up in a single-player match only. Load and
    /// Save are drawn but not available.
    /// </summary>
    public class TakMenus : MonoBehaviour
    {
        enum Menu { None, F2, Exit, Options, Info, UnitInfo }
        static Menu menu = Menu.None;
        static float pausedScale = 1f;
        static TAKSuccessor.Units.Unit infoUnit;
        static bool paused;

        // True while a menu or the outcome screen is up.
        public static bool Open => menu != Menu.None || VictoryShowing;

        /// <summary>
        /// Opens the menu whose name matches a Menu constant; any other name
        /// is ignored.
        /// </summary>
        public static void OpenMenu(string name)
        {
            if (System.Enum.TryParse(name, out Menu m)) menu = m;
        }

        // A right-click's Info, or the F2 key's.
        public static void ShowUnitInfo(TAKSuccessor.Units.Unit u)
        {
            if (u == null || !TakScreens.Available) return;
            infoUnit = u;
            menu = Menu.UnitInfo;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Nothing stays paused or open from an earlier session.
            menu = Menu.None;
            paused = false;
            VictoryShowing = false;
            // Static state is reset before this check, so even when a menus object survives from
            // an earlier scene, nothing opens paused.
            if (FindFirstObjectByType<TakMenus>() != null) return;

            // Kept across scene loads, so one object carries the menus for every battle. The
            // sceneLoaded handler is added only when the object is made, so it is never registered
            // twice.
            var go = new GameObject("TA:K Menus");
            DontDestroyOnLoad(go);
            go.AddComponent<TakMenus>();
            // Every new scene starts with no menu open and nothing paused.
            SceneManager.sceneLoaded += (s, m) =>
            {
                menu = Menu.None;
                paused = false;
                VictoryShowing = false;
            };
        }

        void Update()
        {
            // Nothing shows in the setup scene.
            if (!TakScreens.Available || MatchSettings.InSetup)
            {
                // Leaving a battle for the setup scene closes any open menu. The next Update
                // outside setup then sees no menu and restores the time scale.
                if (menu != Menu.None) Close();
                return;
            }

            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && kb.f1Key.wasPressedThisFrame)
            {
                // F1 toggles the pause menu.
                if (menu == Menu.None) Show(Menu.F2);
                else Close();
            }
            else if (kb != null && kb.f2Key.wasPressedThisFrame)
            {
                // The first selected unit's info, and back again while it is open.
                if (menu == Menu.UnitInfo) Close();
                else if (menu == Menu.None)
                {
                    // Only the first living unit in the selection is shown; dead or destroyed
                    // entries are skipped.
                    var sel = FindFirstObjectByType<SelectionManager>();
                    if (sel != null)
                        foreach (var u in sel.Selected)
                            if (u != null && u.IsAlive) { ShowUnitInfo(u); break; }
                }
            }

            // Single-player only: in a hosted match the server keeps going.
            bool localStop = !Net.Active && (menu == Menu.F2 ||
                             menu == Menu.Exit || menu == Menu.Options ||
                             menu == Menu.Info);
            // The paused flag keeps this pair from saving the zero scale it set itself. Opening
            // Unit Info or joining a hosted match while paused both drop localStop and release the
            // pause.
            if (localStop && !paused)
            {
                // A time scale of zero at pause time is saved as 1, so closing the menu never
                // restores a frozen game. Only the first frame of a pause records the scale; later
                // frames see paused already set.
                pausedScale = Time.timeScale > 0f ? Time.timeScale : 1f;
                Time.timeScale = 0f;
                paused = true;
            }
            else if (!localStop && paused)
            {
                // Restores the scale saved when the pause began, so a fast-forward speed set
                // before opening the menu comes back unchanged.
                Time.timeScale = pausedScale;
                paused = false;
            }
        }

        static void Show(Menu m) { menu = m; }
        static void Close() { menu = Menu.None; }

        // A client whose host has gone before the battle was decided.
        static bool HostLost => Net.Puppet && !Net.Active &&
                                (GameOutcome.Instance == null ||
                                 !GameOutcome.Instance.IsOver);

        void HostLostDialog()
        {
            TakScreens.CenterOn(188f, 150f, 263f, 179f);
            TakScreens.Dark(0.5f);
            TakScreens.Image("genericdialogue", "GenericSmallBG", 0, 188f, 150f);
            TakScreens.Text(220f, 176f, 200f, 22f, "Connection Lost",
                TakScreens.Gold, TextAnchor.MiddleCenter, true, false);
            // The transport's own message says what broke, where it says any
            // thing real. Messages that name the transport or are bracketed
            // are replaced by a plain statement of what it means.
            string why = NetSession.LastError;
            // A bracketed message, or one naming the transport, is replaced by the plain sentence,
            // as is an empty one.
            if (string.IsNullOrEmpty(why) || why.StartsWith("[") ||
                why.Contains("Transport"))
                why = "The host left the game or stopped responding.";
            TakScreens.Text(220f, 202f, 200f, 52f, why + " The battle can't go on.",
                TakScreens.Pale, TextAnchor.UpperCenter, false, wrap: true);
            bool okay = TakScreens.Button("genericdialogue", "OkButtons",
                295f, 262f, 39f, 51f, "Back to the main menu", true);
            // Enter or Escape takes it too: the only way out of a lost match.
            var ev = Event.current;
            if (ev.type == EventType.KeyDown &&
                (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter ||
                 ev.keyCode == KeyCode.Escape))
            {
                // Used so that the same key press does not reach the Escape handling of other GUI
                // code this frame.
                ev.Use();
                okay = true;
            }
            TakScreens.DrawHelp(208f, 452f, 224f, 30f);
            if (okay) { Close(); MatchSettings.ReturnToMainMenu(); }
        }

        void OnGUI()
        {
            if (!TakScreens.Available || MatchSettings.InSetup) return;
            // The pause menu is on top of everything else the game draws.
            GUI.depth = -200;
            // The lost-host notice replaces everything else, including the outcome and any open
            // menu, and is the only way back to the main menu from a dead match.
            if (HostLost) { HostLostDialog(); return; }
            DrawOutcome();
            if (menu == Menu.None) return;
            var ev = Event.current;
            bool escape = ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape;
            switch (menu)
            {
                case Menu.F2:
                    TakScreens.Dark(0.25f);
                    F2Menu();
                    // Escape is acted on after the placard is drawn, so the buttons of this frame
                    // are still handled first.
                    if (escape) { ev.Use(); Close(); }
                    break;
                case Menu.Exit:
                    TakScreens.Dark(0.25f);
                    ExitMenu();
                    if (escape) { ev.Use(); menu = Menu.F2; }
                    break;
                case Menu.Options:
                    TakScreens.Dark(0.25f);
                    TakScreens.ResetShift();
                    // The Options dialog handles its own keys; it reports true when it is done,
                    // which returns to the pause menu.
                    if (TakScreens.OptionsDialog()) menu = Menu.F2;
                    break;
                case Menu.Info:
                    TakScreens.Dark(0.25f);
                    GameInfo();
                    if (escape) { ev.Use(); menu = Menu.F2; }
                    break;
                case Menu.UnitInfo:
                    UnitInfo();
                    if (escape) { ev.Use(); Close(); }
                    break;
            }
            // Clears the shift left by the placard's CenterOn so that other GUI drawn later is not
            // offset.
            TakScreens.ResetShift();
        }

        // === The pause menu's own placard, at its natural size ==============
        void F2Menu()
        {
            TakScreens.CenterOn(31f, 50f, 486f, 199f);
            TakScreens.Image("f2dialogue", "F2Dialogue", 0, 31f, 50f);
            TakScreens.Text(31f, 76f, 486f, 20f, "Game Menu",
                TakScreens.InkTitle, TextAnchor.MiddleCenter, true, false);

            // Options (77,111), Game Info (161,111), Exit/Restart (245,111).
            // Load (329,111) and Save (413,111) have nothing to load or save yet.
            if (TakScreens.Button("f2dialogue", "OptionsButton",
                77f, 111f, 58f, 56f, "Options", true))
                menu = Menu.Options;
            if (TakScreens.Button("f2dialogue", "SettingsButton",
                161f, 111f, 58f, 56f, "Game Information", true))
                menu = Menu.Info;
            if (TakScreens.Button("f2dialogue", "QuitButton",
                245f, 111f, 58f, 56f, "Exit/Restart Game", true))
                menu = Menu.Exit;
            TakScreens.Button("f2dialogue", "LoadButton",
                329f, 111f, 58f, 56f, "Load Game", false);
            TakScreens.Button("f2dialogue", "SaveButton",
                413f, 111f, 58f, 56f, "Save Game", false);
            if (TakScreens.Button("f2dialogue", "ResumeButton",
                436f, 186f, 37f, 52f, "Resume Game", true))
                Close();
            TakScreens.DrawHelp(155f, 213f, 238f, 35f);

            var ev = Event.current;
            // Enter resumes the game, the same as the Resume button.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Return)
            { ev.Use(); Close(); }
        }

        void ExitMenu()
        {
            TakScreens.CenterOn(124f, 85f, 263f, 179f);
            TakScreens.Image("exitdialogue", "ExitBG", 0, 124f, 85f);
            TakScreens.Text(124f, 106f, 263f, 20f, "Exit",
                TakScreens.InkTitle, TextAnchor.MiddleCenter, true, false);

            if (TakScreens.Button("exitdialogue", "ExitWinButton",
                157f, 132f, 60f, 57f, "Exit Program", true))
            {
                Application.Quit();
                // Quit does nothing in the editor, so it says so rather than
                // sitting mute.
                if (Application.isEditor) TakScreens.Note("Exit works in the built game.");
            }
            if (TakScreens.Button("exitdialogue", "ExitMainButton",
                226f, 132f, 60f, 57f, "Exit Battle", true))
            {
                Close();
                MatchSettings.ReturnToMainMenu();
            }
            // Restart is offered in single player only.
            if (TakScreens.Button("exitdialogue", "RestartButton",
                295f, 132f, 60f, 57f, Net.Active ? "Restart (single player only)" : "Restart", !Net.Active))
            {
                Close();
                MatchSettings.RestartMatch();
            }
            if (TakScreens.Button("exitdialogue", "CancelButton",
                155f, 201f, 39f, 51f, "Cancel", true))
                menu = Menu.F2;
            TakScreens.DrawHelp(200f, 220f, 160f, 31f);
        }

        void GameInfo()
        {
            TakScreens.CenterOn(88f, 133f, 486f, 210f);
            TakScreens.Image("genericdialogue", "GenericBG", 0, 88f, 133f);
            TakScreens.Text(88f, 158f, 486f, 20f, "Game Information",
                TakScreens.InkTitle, TextAnchor.MiddleCenter, true, false);

            float y = 180f;
            Line(ref y, "Map", MapLoader.Current != null ? MapLoader.Current.name : "Test battlefield");
            Line(ref y, "Monarch",
                MatchSettings.MonarchExpendable ? "Can be revived if he falls" : "If he falls, his side loses");
            Line(ref y, "Played for", Clock(Time.time - MatchSettings.MatchStartTime));

            string who = "";
            // Eight player slots, checked in order; inactive slots are skipped.
            for (int f = 0; f < Players.MaxPlayers; f++)
            {
                if (!Players.Active(f)) continue;
                var slot = Players.Slot(f);
                who += (who.Length > 0 ? ",  " : "") +
                       $"{Name(f)} ({Races.DisplayName(slot.race)}, team {slot.team})";
            }
            TakScreens.Text(118f, y + 4f, 100f, 18f, "Players", TakScreens.InkTitle,
                TextAnchor.UpperLeft, false, false);
            TakScreens.Text(220f, y + 4f, 260f, 60f, who, TakScreens.Ink,
                TextAnchor.UpperLeft, false, wrap: true);

            if (TakScreens.Button("genericdialogue", "OkButtons",
                494f, 280f, 39f, 51f, "OK", true))
                menu = Menu.F2;
            TakScreens.DrawHelp(213f, 309f, 236f, 31f);
        }

        static void Line(ref float y, string label, string value)
        {
            TakScreens.Text(118f, y, 100f, 18f, label, TakScreens.InkTitle, TextAnchor.MiddleLeft, false);
            TakScreens.Text(220f, y, 260f, 18f, value, TakScreens.Ink, TextAnchor.MiddleLeft, false);
            y += 18f;
        }

        static string Name(int f)
        {
            // The side this PC plays.
            if (f == GameOutcome.Instance.localFaction) return "You";
            return Players.IsAI(f) ? $"Computer {f}" : Players.NameOf(f);
        }

        static string Clock(float s)
        {
            // Negative times show as 0:00. 125.7 seconds floors to 125 and reads 2:05.
            int t = Mathf.Max(0, Mathf.FloorToInt(s));
            return $"{t / 60}:{t % 60:00}";
        }

        // === Unit info: a right-click on a unit, or F2 ======================
        void UnitInfo()
        {
            var u = infoUnit;
            // A unit that dies or is destroyed while its card is open closes the card on the next
            // frame.
            if (u == null || !u.IsAlive) { Close(); return; }
            TakScreens.CenterOn(88f, 133f, 486f, 210f);
            TakScreens.Image("genericdialogue", "GenericBG", 0, 88f, 133f);
            TakScreens.Text(119f, 166f, 280f, 20f, u.DisplayName,
                TakScreens.InkTitle, TextAnchor.MiddleLeft, true, false);
            var agent = u.GetComponent<UnityEngine.AI.NavMeshAgent>();
            // A stationary unit, or one with no NavMeshAgent, reads as speed zero.
            float speed = u.stationary ? 0f : (agent ? agent.speed : 0f);
            float y = 188f;
            Stat(ref y, "Health", $"{u.health} / {u.maxHealth}");
            string atk = u.attackDamage > 0 ? $"{u.attackDamage}  every {u.attackCooldown:0.#} s" : "none";
            Stat(ref y, "Attack", atk);
            // A range of 3 m or less is shown as melee.
            Stat(ref y, "Range", u.Range > 3f ? $"{u.Range:0.#} m" : "melee");
            Stat(ref y, "Speed", u.stationary ? "does not move" : u.flying ? $"{speed:0.#} m/s, flies" : $"{speed:0.#} m/s");
            if (u.HasPersonalMana) Stat(ref y, "Mana", $"{Mathf.FloorToInt(u.mana)} / {u.maxMana:0}");
            // Its attacks, each name cut at its first bracket so the line
            // fits its column.
            string strikes = "";
            foreach (var s in u.Attacks)
            {
                if (!s.IsSet) continue;
                string n = s.Name;
                int cut = n.IndexOf(" (");
                // The cut is made only when the bracket comes after at least one character: "Bolt
                // (fire)" becomes "Bolt".
                if (cut > 0) n = n.Substring(0, cut);
                strikes += (strikes.Length > 0 ? ",  " : "") + n;
            }
            if (strikes.Length > 0)
            {
                TakScreens.Text(119f, y, 80f, 16f, "Attacks", TakScreens.InkTitle,
                    TextAnchor.MiddleLeft, false, false);
                TakScreens.Text(200f, y + 2f, 200f, 34f, strikes, TakScreens.Ink,
                    TextAnchor.UpperLeft, false, wrap: true);
            }

            // A portrait on a dark ground, with a strip of the owner's
            // colour under it.
            var port = TakScreens.R(410f, 171f, 126f, 91f);
            // The dark ground is drawn first so that a missing portrait still leaves a framed box.
            GUI.color = new Color(0, 0, 0, 0.6f);
            GUI.DrawTexture(port, Texture2D.whiteTexture);
            // Reset so that the tint does not colour the portrait or anything drawn after it.
            GUI.color = Color.white;
            var pic = UnitPortraits.Get(u);
            if (pic != null) GUI.DrawTexture(port, pic, ScaleMode.ScaleAndCrop);
            TakScreens.Fill(410f, 260f, 126f, 2f, Players.ColorOf(u.faction));

            var entry = TAKSuccessor.Units.UnitCatalog.Get(u.Id);
            string meta = $"Kills {u.Kills}" + (entry != null ? $"     Tier {entry.tier}" : "");
            TakScreens.Text(404f, 264f, 138f, 14f, meta, TakScreens.Ink,
                TextAnchor.MiddleCenter, false);
            if (entry != null)
                TakScreens.Text(404f, 277f, 85f, 14f, $"Cost {entry.cost:0}",
                    TakScreens.Ink, TextAnchor.MiddleLeft, false);

            if (TakScreens.Button("genericdialogue", "OkButtons",
                494f, 280f, 39f, 51f, "OK", true)) Close();
            TakScreens.DrawHelp(213f, 309f, 236f, 31f);
            var ev = Event.current;
            // Enter closes the card, the same as OK.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Return) { ev.Use(); Close(); }
        }

        // One label and value row, moving y down past it.
        static void Stat(ref float y, string label, string value)
        {
            TakScreens.Text(119f, y, 80f, 16f, label, TakScreens.InkTitle, TextAnchor.MiddleLeft, false);
            TakScreens.Text(200f, y, 200f, 16f, value, TakScreens.Ink, TextAnchor.MiddleLeft, false);
            y += 16f;
        }

        // === The outcome screens =============================================
        static readonly string[] VictoryGaf =
        {
            "takvaramonscreen", "takvtarosscreen", "takvverunascreen",
            "takvzhonscreen", "takvcreonscreen"
        };

        static bool VictoryShowing;
        // Shows the outcome screen on demand: above zero a victory, below it
        // a defeat.
        public static int PreviewOutcome;
        /// <summary>
        /// Negative while no outcome is pending; otherwise the match time, in seconds, at which the
        /// result was first seen.
        /// </summary>
        float overAt = -1f;

        // The victory or defeat screen, once the match is decided. It stays
        // hidden while any menu is open.
        void DrawOutcome()
        {
            var go = GameOutcome.Instance;
            // Cleared every frame and set again only when the screen is actually drawn, so Open
            // turns false as soon as a menu covers it or the player hides it.
            VictoryShowing = false;
            // A preview needs a live GameOutcome, since later lines read it.
            bool preview = PreviewOutcome != 0 && go != null;
            // A local side beaten while the match goes on sees its defeat at
            // once.
            bool locking = !preview && go != null && !go.IsOver && go.LocalBeaten;
            // With no decided match and no local defeat, the timestamp and the keep-watching
            // choice are reset, so the next outcome is timed afresh and shown again.
            if (!preview && (go == null || (!go.IsOver && !locking))) { overAt = -1; outcomeHidden = false; return; }
            // Recorded once, on the first frame the outcome is known, so the Time column of a
            // player still in the game shows when the match ended rather than a clock that keeps
            // running.
            if (overAt < 0) overAt = Time.time - MatchSettings.MatchStartTime;
            // The time is taken before this check, so opening a menu over the outcome does not
            // shift it.
            if (outcomeHidden || menu != Menu.None) return;

            VictoryShowing = true;
            // Clear any shift left over from placards drawn before it.
            TakScreens.ResetShift();
            TakScreens.Black();
            // A local side beaten while the match goes on is always shown as a defeat, whatever
            // LocalWon says.
            bool won = preview ? PreviewOutcome > 0 :
                       !locking && go.LocalWon;
            // A watcher has no faction of its own, so it is shown the
            // winning side.
            bool watching = !preview && Net.Watching;
            // For a watcher, won means only that some side won; a draw, with Winner below zero,
            // shows the defeat screen.
            if (watching) won = go.Winner >= 0;
            int seen = watching ? go.Winner : go.localFaction;
            // Clamped so that a race index outside the five victory screens, including one from a
            // negative faction, still picks a valid screen rather than throwing.
            string screen = won
                ? VictoryGaf[Mathf.Clamp((int)Races.OfFaction(seen), 0, VictoryGaf.Length - 1)]
                : "takdefeatscreen";
            TakScreens.Image(screen, won ? "VictoryBG" : "DefeatBG");

            // The five columns along the gold line, and across the names.
            Color gold = TakScreens.Gold;
            Color otherInk = TakScreens.Pale;
            TakScreens.Text(78f, 40f, 158f, 20f, "Player", gold, TextAnchor.MiddleLeft, true, false);
            string[] heads = { "Units", "Kills", "Losses", "Time", "Score" };
            float[] columnX = { 239f, 314f, 376f, 438f, 500f };
            float[] width = {  73f,  60f,   60f,   60f,   60f };
            for (int c = 0; c < 5; c++)
                TakScreens.Text(columnX[c], 40f, width[c], 20f, heads[c],
                    gold, TextAnchor.MiddleCenter, true, false);

            int rows = 0;
            // Eight rows at most fit under the headings, 22 units apart from y 70: the last row
            // sits at 224.
            for (int f = 0; f < Players.MaxPlayers && rows < 8; f++)
            {
                if (!Players.Active(f)) continue;
                float y = 70f + 22f * rows++;
                // A square of the faction's colour, like the game's.
                TakScreens.Fill(81f, y + 2f, 17f, 17f, Color.black);
                TakScreens.Fill(82f, y + 3f, 15f, 15f, Players.ColorOf(f));
                // In a team game everyone with a winner's side shares it.
                bool sideWon = go.WinnerTeam > 0 && Players.TeamOf(f) == go.WinnerTeam;
                var ink = sideWon ? Color.white : otherInk;
                TakScreens.Text(106f, y, 131f, 20f, Name(f) + (sideWon ? "  *" : ""),
                    ink, TextAnchor.MiddleLeft, false, false);
                // A player still in at the end, with no recorded time of leaving, is shown the
                // match's end time.
                float outAt = MatchStats.OutAt[f] > 0 ? MatchStats.OutAt[f] : overAt;
                string[] cells = {
                    MatchStats.Built[f].ToString(),
                    MatchStats.Kills[f].ToString(),
                    MatchStats.Losses[f].ToString(),
                    Clock(outAt),
                    MatchStats.Score(f).ToString()
                };
                for (int c = 0; c < 5; c++)
                    TakScreens.Text(columnX[c], y, width[c], 20f, cells[c],
                        ink, TextAnchor.MiddleCenter, false, false);
            }

            // A draw names nobody, and a watcher is told which team won.
            string heading = !preview && go.IsOver && go.Winner < 0 ? "Draw"
                             : watching ? $"Team {go.WinnerTeam} wins"
                             : won ? "Victory" : "Defeat";
            TakScreens.Text(149f, 398f, 342f, 56f, heading,
                gold, TextAnchor.MiddleCenter, true, false, 3f);

            // The bottom corner buttons: back to the main menu, or hide the
            // screen and keep watching.
            if (TakScreens.Button(screen, "CancelButton",
                69f, 407f, 39f, 51f, "Main Menu", true))
                MatchSettings.ReturnToMainMenu();
            if (TakScreens.Button(screen, "OKButton",
                534f, 407f, 39f, 51f, "Keep watching the battle", true))
                outcomeHidden = true;
            TakScreens.DrawHelp(209f, 454f, 221f, 25f);
        }

        // Set once the player chose to keep watching; cleared when no
        // outcome is pending.
        bool outcomeHidden;
    }
}
