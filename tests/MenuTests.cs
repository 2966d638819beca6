/*
 * Drives the running game through simulated player input and checks what reaches the screen and
 * the engine's settings. Each test boots the game with Play.Game or Scenes.Boot, acts through
 * Driver and InputFeed, advances with Play.Frames, and then reads GuiFrame.LastDrawn,
 * QualitySettings, Time.timeScale, the camera or match state. Because LastDrawn holds only the
 * latest frame, a check sees what the most recent input produced. The last test instead starts a
 * separate process and reads its output and the files it wrote.
 */
using System;
using System.IO;
using System.Linq;
using TAKHost;
using TAKSuccessor.RTS;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace TAKSuccessor.Tests
{
    /// <summary>The menu pages, battle setup, camera, F1/F2 menus and shader warm-up,
    /// played through the start's input (the outcome screen is OutcomeTests'). The TAK pages are 640x480 art
    /// scaled x1.5 and offset 160 px in x; Px turns a layout point into a screen point.</summary>
    public class MenuTests
    {
        /// <summary>
        /// dx and dy shift the layout point before scaling, so Px(106, 139, 46, 90.5f) gives (160 +
        /// 152 * 1.5, 229.5 * 1.5) = (388, 344.25); without offsets Px(114, 286) gives (331, 429).
        /// </summary>
        static Vector2 Px(float x, float y, float dx = 0, float dy = 0) => new Vector2(160 + (x + dx) * 1.5f, (y + dy) * 1.5f);
        static void Click(Vector2 p, int button = 0) => Driver.Click(p, button);
        /// <summary>
        /// Matches exact text among the controls of the last drawn frame only, so a page that has
        /// since closed reads false.
        /// </summary>
        static bool Drawn(string text) => GuiFrame.LastDrawn.Any(c => c.Text == text);

        /// <summary>
        /// Keeps the key down for the given number of frames, then lets one more frame run after
        /// the release so the key-up is processed before the caller asserts.
        /// </summary>
        static void Hold(Key k, int frames)
        {
            InputFeed.KeyDown(k);
            Play.Frames(frames);
            InputFeed.KeyUp(k);
            Play.Frames(1);
        }

        [Fact]
        public void MainMenuPagesAndOptionsApplyAndPersist()
        {
            // The kept value 2 for this key must already set a shadow distance of 150 once the
            // game has started, before any menu is touched.
            Play.Game(("TAK.Gfx.Shadows", 2));
            Assert.Equal(150f, QualitySettings.shadowDistance);   // a kept choice applies at start
            Click(Px(114, 286));                                   // the Machine: the Battle page
            Assert.True(Drawn("Game Information"));
            Click(Px(78, 432));                                    // Cancel: back to the main page
            Assert.True(Drawn("TAK Successor"));
            Click(Px(316, 298));                                   // the Adventure is not made
            Assert.True(Drawn("The Adventure isn't made yet - play the Machine."));

            Click(Px(553, 434));                                   // Options
            Assert.True(Drawn("<  4x  >"));
            // A left click steps the anti-aliasing choice forward, from 4x to 8 samples.
            Driver.ClickText("<  4x  >");
            Assert.Equal(8, QualitySettings.antiAliasing);
            // The second argument is the mouse button, so button 1 steps the shadow choice back
            // from Long, which gives a distance of 80.
            Driver.ClickText("<  Long  >", 1);                     // right click steps back
            Assert.Equal(80f, QualitySettings.shadowDistance);
            Click(Px(501, 374));                                   // OK
            Assert.False(Drawn("Options"));

            // Clearing the live value means the 8 read after the reboot can only come from the
            // stored choice, not from what is left in the engine.
            QualitySettings.antiAliasing = 0;
            Scenes.Boot(false);                                    // the next start, same data
            Assert.Equal(8, QualitySettings.antiAliasing);
            Assert.Equal(80f, QualitySettings.shadowDistance);
            // Lets the rebooted menu draw before Exit is clicked.
            Play.Frames(2);
            Click(Px(87, 432));                                    // Exit
            Assert.True(Player.QuitRequested);
        }

        [Fact]
        public void BattleSetupChoicesMakeTheMatch()
        {
            Play.Game();
            // Enter opens the Battle page, the same page the Machine button opens.
            Driver.Key("Enter");
            Click(Px(100, 105));                                   // seat 3: open -> computer
            Click(Px(230, 83));                                    // seat 2's race: Taros
            // Right clicks step the race back. One forward step and two back steps end one step
            // before the first race, so the list wraps round to Creon.
            Click(Px(230, 83), 1);
            Click(Px(230, 83), 1);                                 // back twice: wraps to Creon
            Click(Px(294, 83));                                    // colour: Red -> (Green taken) Yellow
            Click(Px(340, 83));                                    // team 2 -> 3
            Click(Px(480, 71));                                    // Monarch can be revived: off
            Click(Px(480, 93));                                    // start with an army: on
            Click(Px(563, 432));                                   // OK
            Assert.False(MatchSettings.InSetup);
            // Players slots are zero-based: seat 2 on the page is Slot(1), and seat 3 is IsAI(2).
            var s = Players.Slot(1);
            Assert.Equal(("Creon", "Yellow", 3), (Races.DisplayName(s.race), Players.ColorName(1), s.team));
            Assert.True(Players.IsAI(2));
            Assert.False(MatchSettings.MonarchExpendable);
            // With "start with an army" on, each of the three seats, factions 0 to 2, starts with
            // 14 units.
            for (int f = 0; f < 3; f++) Assert.Equal(14, Unit.All.Count(u => u.faction == f));
        }

        [Fact]
        public void WithoutTheMenuArtThePlainSetupWindowStartsTheMatch()
        {
            // The flag is static, so the finally block restores it and later tests still get the
            // art pages.
            TakHud.Enabled = false;                                // TakScreens.Available is false
            try
            {
                Play.Game();
                Assert.True(Drawn("MATCH SETUP (HOST)"));
                Driver.ClickText("Not expendable");
                Driver.ClickText("Monarch + army");
                // The first "Closed" label drawn is taken to be seat 3's, the first seat that is
                // not yet filled.
                var seat3 = GuiFrame.LastDrawn.Where(c => c.Text == "Closed").First();
                Click(seat3.Rect.center);                          // seat 3 joins as a computer
                Driver.ClickText("Settings");
                Driver.ClickText("8x");
                Assert.Equal(8, QualitySettings.antiAliasing);
                Driver.ClickText("Back");
                Driver.ClickText("START MATCH");
                Assert.False(MatchSettings.InSetup);
                Assert.False(MatchSettings.MonarchExpendable);
                // Three of the eight seats are active: the two default seats and the computer that
                // was just added.
                Assert.Equal(3, Enumerable.Range(0, 8).Count(Players.Active));
                Assert.Equal(14, Unit.All.Count(u => u.faction == 2));
            }
            finally { TakHud.Enabled = true; }
        }

        [Fact]
        public void TheCameraPansZoomsTurnsTakesTheGroundViewAndFollowsTheMinimap()
        {
            Play.Game();
            Play.StartMatch();
            var cam = Camera.main.transform;
            var rig = cam.GetComponent<RTSCameraController>();
            Vector3 p = cam.position;
            // The arrow key must carry the camera more than 5 units along x within 10 frames.
            Hold(Key.RightArrow, 10);
            Assert.True(cam.position.x > p.x + 5f);
            p = cam.position;
            // Holding the cursor at the right edge scrolls the view. Moving it back to the centre
            // stops the scroll before the position is compared.
            InputFeed.MouseMove(new Vector2(1279, 360));           // the right screen edge
            Play.Frames(10);
            InputFeed.MouseMove(new Vector2(640, 360));
            Play.Frames(1);
            Assert.True(cam.position.x > p.x + 5f);
            p = cam.position;
            // One step of the scroll wheel up must lower the camera by more than a unit.
            InputFeed.Scroll(1);
            Play.Frames(1);
            Assert.True(cam.position.y < p.y - 1f);
            float yaw = cam.eulerAngles.y;
            Hold(Key.Q, 10);
            // The precision argument 1 compares the two angles rounded to one decimal, so any turn
            // of 0.1 degrees or more passes.
            Assert.NotEqual(yaw, cam.eulerAngles.y, 1);
            // Tab toggles the ground view: below a height of 5 while it is on, and back above 20
            // once it is off.
            Driver.Key("Tab");
            Assert.True(rig.GroundView);
            Assert.True(cam.position.y < 5f);
            Driver.Key("Tab");
            Assert.False(rig.GroundView);
            Assert.True(cam.position.y > 20f);

            Rect map = Minimap.ScreenRect;                         // the minimap: a right click, then a drag
            p = cam.position;
            // A right click on the minimap centre must move the camera more than 10 units.
            Click(map.center, 1);
            Assert.True(Vector3.Distance(p, cam.position) > 10f);
            Driver.Drag(map.center, new Vector2(map.xMax - 2, map.yMax - 2), 1);
            // The drag ends 2 px inside the corner, yet the camera must sit exactly on the bounds,
            // so the position is clamped. boundsMin.y is compared with the camera's z.
            Assert.Equal((rig.boundsMax.x, rig.boundsMin.y), (cam.position.x, cam.position.z));   // the south-east corner
        }

        [Fact]
        public void F1PausesAndItsMenusGiveOptionsInfoRestartAndTheMainMenu()
        {
            Play.Game();
            Play.StartMatch();
            Driver.Key("F1");
            // F1 pauses the match by setting the time scale to 0.
            Assert.Equal(0f, Time.timeScale);
            Assert.True(Drawn("Game Menu"));
            // Px(106, 139, 46, 90.5f) is (388, 344.25) on screen. The placards inside the exit
            // page below use the other offset, (64.5, 65.5).
            Click(Px(106, 139, 46, 90.5f));                        // Options (placard shifted to the centre)
            Assert.True(Drawn("Visual"));
            Driver.Key("Escape");
            Click(Px(190, 139, 46, 90.5f));                        // Game Information
            Assert.True(Drawn("You (Aramon, team 1),  Computer 1 (Aramon, team 2)"));
            Driver.Key("Escape");
            Click(Px(455, 212, 46, 90.5f));                        // Resume
            Play.Frames(1);
            // The extra frame lets resuming restore the time scale to 1.
            Assert.Equal(1f, Time.timeScale);

            var before = MatchSettings.Instance;
            Driver.Key("F1");
            Click(Px(274, 139, 46, 90.5f));                        // Exit/Restart
            Click(Px(325, 160, 64.5f, 65.5f));                     // Restart
            Play.Frames(2);
            // A restart builds a new MatchSettings instance and goes straight into play, not back
            // to setup.
            Assert.NotSame(before, MatchSettings.Instance);
            Assert.False(MatchSettings.InSetup);
            Assert.Equal(1f, Time.timeScale);

            Driver.Key("F1");
            Click(Px(274, 139, 46, 90.5f));
            // Exit Battle returns to setup and the main page, rather than starting a new match.
            Click(Px(256, 160, 64.5f, 65.5f));                     // Exit Battle
            Play.Frames(2);
            Assert.True(MatchSettings.InSetup);
            Assert.True(Drawn("TAK Successor"));
        }

        [Fact]
        public void F2ShowsTheSelectedUnitsCard()
        {
            Play.Game();
            Play.StartMatch();
            var monarch = Monarch.For(0).Unit;
            // The monarch is selected by clicking its screen position, so F2 has a selected unit
            // to show.
            Click(Play.At(monarch));
            Driver.Key("F2");
            Assert.True(Drawn("400 / 400"));
            Assert.True(Drawn("Royal Sword"));
            // A second F2 closes the card.
            Driver.Key("F2");
            Assert.False(Drawn("Royal Sword"));
        }

        [Fact]
        public void ShaderWarmupHoldsTheMenuUntilItIsDone()
        {
            Play.Fresh();
            // The graphics-state file is written into the folder the warm-up reads before the
            // boot. Its 1000 lines keep the warm-up still running after 16 frames.
            string dir = Path.Combine(Application.streamingAssetsPath, ShaderWarmup.Folder);
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "Null.graphicsstate"), Enumerable.Range(0, 1000).Select(i => "S" + i + "||2000"));
            Scenes.Boot(false);
            Play.Frames(16);
            Assert.True(ShaderWarmup.Busy);
            Assert.True(Drawn("Preparing the battlefield"));
            // While the warm-up runs, Enter must not open the Battle page.
            Driver.Key("Enter");                                   // swallowed by the warm-up screen
            Assert.False(Drawn("Game Information"));
            Play.Frames(40);
            Assert.False(ShaderWarmup.Busy);
            // After 40 more frames the warm-up has finished, with its progress at exactly 1, and
            // Enter now opens the page.
            Assert.Equal(1f, ShaderWarmup.Progress);
            Driver.Key("Enter");
            Assert.True(Drawn("Game Information"));
        }

        [Fact]
        public void GscTraceWritesItsFileAndQuits()
        {
            using var p = new StartProcess(null, "-gsctrace");
            // The process has already quit, so the command gets no answer and times out.
            Assert.Throws<TimeoutException>(() => p.Do("wait 3000", "screen"));   // the game quit: no answer
            Assert.True(p.Said("[Warmup] Recording:"));
            // Output must include the recording message and must never contain "Label".
            Assert.False(p.Said("Label"));
            // The trace is written under the process's persistent data folder and must hold more
            // than one line.
            string file = Path.Combine(p.Data, "persistent", ShaderWarmup.Folder, "Null.graphicsstate");
            Assert.True(File.ReadAllLines(file).Length > 1);
        }
    }
}
