/*
 * Drives a started match purely through simulated mouse clicks and key presses, then asserts on
 * the game state those inputs should produce: selection sets, unit orders, stances, skill casts,
 * building plans, training queues, gates, transports and the drawn HUD controls. Every test first
 * calls Army, which configures the starting army and starts the match, so each test begins from
 * the same layout of faction 0's units. The helpers read live scene objects on each access rather
 * than caching them, because every test builds a fresh match.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TAKHost;
using TAKSuccessor.Buildings;
using TAKSuccessor.RTS;
using TAKSuccessor.Skills;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using static TAKSuccessor.Tests.Play;

namespace TAKSuccessor.Tests
{
    /// <summary>The player's controls, played through the start's input on a match
    /// with a starting army: faction 0 has a Barracks, 6 swordsmen, 5 archers, 2 builders and
    /// the Monarch.</summary>
    public class SelectionTests
    {
        /// <summary>
        /// Looked up on every access, so each test sees the SelectionManager of its own freshly
        /// started match.
        /// </summary>
        static SelectionManager Sel => Object.FindFirstObjectByType<SelectionManager>();
        /// <summary>
        /// Throws if faction 0 has no Barracks; the starting army always includes one.
        /// </summary>
        static Barracks OwnBarracks => Barracks.All.First(b => b.faction == 0);
        /// <summary>A TAK plate socket's centre (panel-frame units, 29 px sockets).</summary>
        static Vector2 Socket(float x, float y) => TakHud.P(x, y, 29f, 29f).center;

        /// <summary>What the unit's Animator was given, as the stand-in keeps it.</summary>
        static T Animated<T>(Unit u, string field) => (T)typeof(Animator).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)
                                                                .GetValue(u.GetComponentInChildren<Animator>());

        /// <summary>
        /// Must run before anything else in a test: the setting is applied before StartMatch so the
        /// match spawns the starting army.
        /// </summary>
        static void Army()
        {
            Play.Game(("TAK.StartWithArmy", 1));
            Play.StartMatch();
        }

        [Fact]
        public void ClickShiftClickBoxCtrlAAndCtrlZSelect()
        {
            // Ctrl+A is expected to select 14 units: 6 swordsmen, 5 archers, 2 builders and the
            // Monarch, which leaves out the Barracks.
            Army();
            var swords = Mine(UnitType.Swordsman);
            Driver.Click(At(swords[0]));
            Assert.Equal(new[] { swords[0] }, Sel.Selected);
            // A shift-click adds to the selection, and the order of Selected is the click order.
            Driver.Click(At(swords[1]), 0, "shift");
            Assert.Equal(new[] { swords[0], swords[1] }, Sel.Selected);
            var archers = Mine(UnitType.Archer);
            // The drag box is padded by 15 px on each corner so that the first and fifth archers'
            // on-screen positions fall inside it. The result is compared as a set because box
            // order is not fixed.
            Driver.Drag(At(archers[0]) - new Vector2(15, 15), At(archers[4]) + new Vector2(15, 15));
            Assert.True(archers.ToHashSet().SetEquals(Sel.Selected));
            Driver.Key("ctrl+a");
            Assert.Equal(14, Sel.Selected.Count);
            // With one swordsman selected, Ctrl+Z is expected to select every swordsman (all six),
            // not to restore the previous 14-unit selection.
            Driver.Click(At(swords[2]));
            Driver.Key("ctrl+z");
            Assert.True(swords.ToHashSet().SetEquals(Sel.Selected));
        }

        [Fact]
        public void ControlGroupsAssignRecallAndCentreOnDoubleTap()
        {
            Army();
            var archers = Mine(UnitType.Archer);
            Driver.Click(At(archers[0]));
            Driver.Click(At(archers[1]), 0, "shift");
            // Ctrl+3 stores the two archers as group 3. Escape then empties the selection, so the
            // recall below is seen to restore it.
            Driver.Key("ctrl+3");
            Driver.Key("Escape");
            Assert.Empty(Sel.Selected);
            Vector3 cam = Camera.main.transform.position;
            // A first tap recalls the group but leaves the camera where it was.
            Driver.Key("3");
            Assert.Equal(new[] { archers[0], archers[1] }, Sel.Selected);
            Assert.Equal(cam, Camera.main.transform.position);
            // A second tap of the same key centres the camera on the group. Ten frames are allowed
            // for the camera to move before the position is compared.
            Driver.Key("3");
            Play.Frames(10);
            Assert.NotEqual(cam, Camera.main.transform.position);
        }

        [Fact]
        public void MouseAndKeysOrderMoveAttackAttackMoveGroundAttackAndStop()
        {
            Army();
            var sword = Mine(UnitType.Swordsman)[0];
            Driver.Click(At(sword));
            Driver.Click(At(new Vector3(-20f, 0f, -12f), 0f));
            Assert.True(sword.TryGetCurrentGoal(out Vector3 goal, out var kind));
            Assert.Equal(UnitOrder.Kind.Move, kind);
            // The goal may be snapped to the ground or navigation, so the test allows 1.5 m of
            // slack from the clicked point.
            Assert.True(Vector3.Distance(goal, new Vector3(-20f, 0f, -12f)) < 1.5f);
            Play.Frames(5);                                                      // it walks: its Animator is told
            // Reads the Animator's private float table by reflection to check that the walk
            // reported a positive Speed.
            Assert.True(Animated<Dictionary<int, float>>(sword, "floats")[Animator.StringToHash("Speed")] > 0f);
            Unit enemy = Spawn("Swordsman", 1, new Vector3(-7f, 0f, -6f));
            Play.Frames(5);                                                      // the fog shows it
            // A plain click on a visible enemy with a unit selected turns into an Attack order on
            // that enemy.
            Driver.Click(At(enemy));
            Assert.True(sword.TryGetCurrentGoal(out _, out kind));
            Assert.Equal(UnitOrder.Kind.Attack, kind);
            Assert.Same(enemy, sword.Target);
            Play.Frames(60);                                                     // it strikes: its Animator is told
            // After 60 frames of fighting, the Attack trigger must have been set on the
            // swordsman's Animator.
            Assert.Contains(Animator.StringToHash("Attack"), Animated<HashSet<int>>(sword, "triggers"));
            // F arms attack-move, so the next ground click issues AttackMove instead of Move.
            Driver.Key("F");
            Driver.Click(At(new Vector3(-20f, 0f, -16f), 0f));
            Assert.True(sword.TryGetCurrentGoal(out _, out kind));
            Assert.Equal(UnitOrder.Kind.AttackMove, kind);
            // S stops the unit immediately and leaves it with no current goal.
            Driver.Key("S");
            Assert.False(sword.TryGetCurrentGoal(out _, out _));

            var archer = Mine(UnitType.Archer)[0];
            Driver.Click(At(archer));
            Driver.Key("A");
            Driver.Key("S");                                                     // Stop disarms Attack Ground: the click moves
            Driver.Click(At(new Vector3(3f, 0f, -6f), 0f));
            Assert.True(archer.TryGetCurrentGoal(out _, out kind));
            Assert.Equal(UnitOrder.Kind.Move, kind);
            Driver.Key("A");
            Driver.Click(At(new Vector3(3f, 0f, -6f), 0f));
            // Once A is armed, a ground click makes the archer target a GroundTarget rather than a
            // unit.
            Assert.IsType<GroundTarget>(archer.Target);
        }

        [Fact]
        public void CommandButtonsArmMovePatrolAndStop()
        {
            Army();
            var sword = Mine(UnitType.Swordsman)[0];
            Driver.Click(At(sword));
            // Command sockets lie on a 35-unit column pitch: Move at x 17, Stop at 52, Patrol at
            // 87.
            Driver.Click(Socket(17f, 25f));                                      // Move
            Driver.Click(At(Mine(UnitType.Builder)[0]));                         // a plain move, even onto a unit
            Assert.True(sword.TryGetCurrentGoal(out _, out var kind));
            Assert.Equal(UnitOrder.Kind.Move, kind);
            // The click landed on a builder, yet the selection still holds only the swordsman; the
            // armed Move consumed the click instead of selecting.
            Assert.Equal(new[] { sword }, Sel.Selected);
            Driver.Click(Socket(87f, 25f));                                      // Patrol
            Driver.Click(At(new Vector3(-15f, 0f, -14f), 0f));
            Assert.True(sword.IsPatrolling);
            Driver.Click(Socket(52f, 130f));                                     // Stop
            Assert.False(sword.IsPatrolling);
        }

        [Fact]
        public void StanceButtonsSetTheSelectedUnitsStance()
        {
            Army();
            Driver.Key("ctrl+a");
            // Stance sockets sit in the row at y 221, one per 35 units: 17 + 35 × 2 = 87 is
            // Passive and 17 + 35 = 52 is Defensive.
            Driver.Click(Socket(17f + 35f * 2, 221f));                           // Passive
            // Ctrl+A selected every faction-0 unit, so every one of them must take the stance.
            Assert.All(Unit.All.Where(u => u.faction == 0), u => Assert.Equal(UnitStance.Passive, u.stance));
            Driver.Click(Socket(17f + 35f * 1, 221f));                           // Defensive
            Assert.All(Unit.All.Where(u => u.faction == 0), u => Assert.Equal(UnitStance.Defensive, u.stance));
        }

        /// <summary>Selects the caster alone, presses the skill's key and clicks its target, if any.</summary>
        static void Cast(Unit caster, string key, Component target = null)
        {
            Driver.Key("Escape");                                                // a click on a hurt unit would send selected builders to heal it
            // The caster must be selected alone, so the skill key applies to it and to nothing
            // else.
            Driver.Click(At(caster));
            Driver.Key(key);
            // Skills that need no target are cast by the key press alone, so no click follows.
            if (target != null) Driver.Click(At(target));
        }

        [Fact]
        public void SkillKeysAndButtonsCastTheSelectedUnitsSkills()
        {
            Army();
            foreach (var brain in Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None)) brain.enabled = false;   // it would put the spawned foes to work
            var hits = new List<(string, IDamageable)>();
            // Every skill application is recorded as a pair of skill id and victim, which Landed
            // then searches for.
            System.Action<SkillDef, Unit, IDamageable> applied = (s, c, v) => hits.Add((s.id, v));
            // The handler is removed in the finally block so it cannot outlive this test and keep
            // filling a stale list.
            SkillEffects.Applied += applied;
            bool Landed(string id, Component on) => Until(() => hits.Contains((id, (IDamageable)on)), 300);   // a seeking bolt may circle up to 9 s
            // The foes stand still (passive), so each skill finds its foe where it was aimed.
            Unit Foe(string id, float x, float z) { Unit u = Spawn(id, 1, new Vector3(x, 0f, z)); u.stance = UnitStance.Passive; return u; }
            // Allied units are spawned for faction 0, unlike Foe, and keep their default stance.
            Unit Own(string id, float x, float z) => Spawn(id, 0, new Vector3(x, 0f, z));
            var had = new List<Unit>();
            // Reads the variable had at call time, so reassigning had before each conversion or
            // raise resets the baseline of existing units.
            bool NewSwordsman() => Unit.All.Any(u => u.faction == 0 && u.unitType == UnitType.Swordsman && !had.Contains(u));
            try
            {
                Unit monarch = Mine(UnitType.Monarch)[0], guard = Mine(UnitType.Swordsman)[0];
                Cast(monarch, "D", Foe("Swordsman", -2f, -17f));                 // Fireball
                // Only the current skill is checked here; the fireball's hit is not awaited.
                Assert.Equal("Fireball", monarch.SkillSet.Current?.id);
                Play.Frames(30);                                                 // the cast is over
                // The guard is hurt first so that Heal has a valid target when it is clicked.
                guard.TakeDamage(50);
                // ClickText presses the HUD button by its label and returns whether a button with
                // that label was found.
                Assert.True(Driver.ClickText("Heal [W]"));
                Driver.Click(At(guard));
                Assert.Equal("Heal", monarch.SkillSet.Current?.id);

                // Away from both armies: each caster beside its foes.
                Unit sword = Own("Swordsman", -26f, -10f), foe = Foe("Swordsman", -26f, -4f);
                Cast(sword, "X", foe);                                           // Whirlwind
                Assert.True(Landed("Whirlwind", foe));
                Cast(sword, "C");                                                // War Cry
                Assert.True(Landed("WarCry", sword));
                Play.Frames(1);
                // One frame passes, and then War Cry must have raised the swordsman's attack speed
                // above 1.
                Assert.True(sword.attackSpeedMul > 1f);
                // The unbuffed guard serves as the baseline for the swordsman's movement speed.
                Assert.True(sword.GetComponent<NavMeshAgent>().speed > guard.GetComponent<NavMeshAgent>().speed);   // and it moves faster
                Unit archer = Own("Archer", -26f, -16f);
                // At x -38 against the archer's -26, the target stands 12 m away.
                Unit far = Foe("Swordsman", -38f, -16f);                         // out of sight, 12 m off
                Cast(archer, "V", far);                                          // Hailstorm
                Assert.True(Landed("Hailstorm", far));
                // Hailstorm must leave the target slowed as well as hit.
                Assert.True(StatusEffects.On(far).Slowed);

                // A cloaked enemy is hidden until Far Sight reveals it; Stone Circle turns it to stone.
                Unit sneak = Foe("Builder", -20f, -4f);
                // Cloak is cast by issuing the command directly to the enemy builder's skill set,
                // because input only controls faction 0.
                Assert.True(Cmd.Skill(sneak.SkillSet, sneak.SkillSet.Get("Cloak"), sneak.transform.position, sneak));
                Assert.True(Until(() => sneak.Cloaked, 30));
                // After ten more frames the cloak is expected to have hidden the sneak from
                // faction 0.
                Play.Frames(10);
                Assert.False(sneak.IsShown);
                Cast(archer, "Z", sneak);                                        // Far Sight
                Play.Frames(30);
                Assert.True(sneak.IsShown);
                Unit builder = Own("Builder", -18f, -4f);
                Cast(builder, "X");                                              // Stone Circle
                Assert.True(Landed("StoneCircle", sneak));
                Assert.True(StatusEffects.On(sneak).Petrified);
                Cast(builder, "C");                                              // Cloak
                Play.Frames(20);
                Assert.True(builder.Cloaked);

                Unit rider = Own("Horseman", -20f, -16f);
                Unit a1 = Foe("Archer", -16f, -20f), a2 = Foe("Archer", -14f, -20f);
                Cast(rider, "X", a1);                                            // Chain Lightning
                // The bolt is aimed at a1 but must reach a2, which stands 2 m away, to show that
                // it chains.
                Assert.True(Landed("ChainLightning", a2));
                Unit a3 = Foe("Archer", -20f, -9f);                              // beyond the fight, not behind it
                Cast(rider, "C", a3);                                            // Drain Beam
                // Drain Beam must first enter a channel before it is seen to land.
                Assert.True(Until(() => rider.SkillSet.Channeling, 150));
                Assert.True(Landed("DrainBeam", a3));
                Unit convert = Foe("Swordsman", -34f, -20f);
                // The snapshot is taken just before the cast, so only a unit created by the
                // conversion counts as new.
                had = Unit.All.ToList();
                Cast(Own("Horseman", -34f, -24f), "V", convert);                 // Convert
                Assert.True(Until(NewSwordsman, 150));
                // Relies on UnityEngine.Object's boolean conversion: the converted foe is expected
                // to have been destroyed, and a destroyed object tests false.
                Assert.True(!convert);

                Unit cat = Own("Catapult", 26f, -16f), near = Foe("Swordsman", 26f, -12f);
                Cast(cat, "X", near);                                            // Frost Cone
                Assert.True(Landed("FrostCone", near));
                Assert.True(StatusEffects.On(near).Frozen);
                // The pulse count is captured before the cast, so a higher count later shows that
                // Fire Stream pulsed during its channel.
                int pulses = UnitSkills.StreamPulses;
                Cast(cat, "C", near);                                            // Fire Stream
                Play.Frames(60);
                Assert.True(cat.SkillSet.Channeling && UnitSkills.StreamPulses > pulses);
                Assert.True(Landed("FireStream", near));

                // Raise Skeleton: a swordsman sent to an archer's body raises a swordsman from it.
                Unit fallen = Foe("Archer", 16f, -20f);
                // The damage far exceeds an archer's health, so it dies and leaves its remains.
                fallen.TakeDamage(1000);
                Remains body = null;
                // The assignment inside the lambda keeps the Remains found, so the click below can
                // aim at its position once it is Ready.
                Assert.True(Until(() => (body = fallen.GetComponent<Remains>()) && body.Ready, 300));
                Unit raiser = Own("Swordsman", 20f, -24f);
                had = Unit.All.ToList();
                Driver.Key("Escape");
                Driver.Click(At(raiser));
                // A plain click on the ready remains with a swordsman selected is expected to
                // raise a new swordsman from the body.
                Driver.Click(At(body.transform.position, 0.2f));
                Assert.True(Until(NewSwordsman, 300));
            }
            finally { SkillEffects.Applied -= applied; }
        }

        [Fact]
        public void EarthShatterArmsOnRAndCastsAtTheClick()
        {
            Army();
            Unit monarch = Mine(UnitType.Monarch)[0];
            Driver.Click(At(monarch));
            Driver.Key("R");
            Driver.Click(At(monarch.transform.position + new Vector3(4f, 0f, 4f), 0f));
            // Busy shows that the Earthshatter cast started at the clicked point, 4 m off on each
            // of x and z.
            Assert.True(monarch.GetComponent<EarthShatter>().Busy);
        }

        [Fact]
        public void BuildHotkeysAndAClickHandThePlanToTheBuilders()
        {
            Army();
            var builders = Mine(UnitType.Builder);
            Driver.Click(At(builders[0]));
            Driver.Click(At(builders[1]), 0, "shift");
            // Only the first builder's Constructor is inspected, as a sample of the plan handed to
            // the selected builders.
            Constructor c = builders[0].GetComponent<Constructor>();
            Driver.Key("N");                                                     // Barracks
            Driver.Click(At(new Vector3(-14f, 0f, -20f), 0f));
            Assert.IsType<Barracks>(c.Plan.prefab);
            Driver.Key("B");                                                     // a Mana Crystal snaps to the free well
            // The click at (6, -23) snaps the Mana Crystal onto the well, so its stone sits at (7,
            // -24) and not at the click.
            Driver.Click(At(new Vector3(6f, 0f, -23f), 0f));
            Assert.IsType<ManaExtractor>(c.Plan.prefab);
            Assert.Equal(new Vector3(7f, 0f, -24f), c.Plan.stone.transform.position);
            Driver.Key("G");                                                     // the race's Gate, queued with Shift
            // With shift held, the Gate is queued behind the current order rather than replacing
            // it.
            Driver.Click(At(new Vector3(14f, 0f, -18f), 0f), 0, "shift");
            Assert.Contains(builders[0].QueuedOrders, o => o.plan?.prefab?.buildingId == "Race1/Gate");
            Driver.Key("T");                                                     // a Watch Tower
            Driver.Click(At(new Vector3(-14f, 0f, -10f), 0f));
            Assert.Equal("WatchTower", c.Plan.unitId);
            Driver.Key("M");                                                     // a Stable needs its own footprint clear of the well
            Driver.Click(At(new Vector3(7f, 0f, -19.75f), 0f));                  // room for a Barracks, not for a Stable
            // At z -19.75 the Stable's footprint still overlaps the well, so the placement is
            // refused and the Watch Tower plan remains.
            Assert.Equal("WatchTower", c.Plan.unitId);
            // Moving the click 0.35 m further from the well clears the Stable's footprint, so the
            // plan is accepted.
            Driver.Click(At(new Vector3(7f, 0f, -19.4f), 0f));
            Assert.IsType<Stable>(c.Plan.prefab);
        }

        [Fact]
        public void BarracksTrainsByKeysRevivesOnVAndTakesARallyPoint()
        {
            Army();
            Barracks b = OwnBarracks;
            Driver.Click(At(b));
            Driver.Key("Z");
            Driver.Key("shift+X");
            // Z queues one swordsman and Shift+X queues five archers, giving six entries in order.
            Assert.Equal(new[] { "Swordsman", "Archer", "Archer", "Archer", "Archer", "Archer" }, b.Queue);
            Driver.Key("ctrl+C");
            // Ctrl+C sets the Builder as the repeated unit; it is not added to the queue.
            Assert.Equal("Builder", b.RepeatId);
            // The damage is large enough to kill the Monarch, which lets V queue its revival.
            Mine(UnitType.Monarch)[0].TakeDamage(100000);
            // Two frames pass so that the death registers before the revival key.
            Play.Frames(2);
            Driver.Key("V");
            Assert.Equal(b.MonarchId, b.Queue.Last());
            // With the Barracks selected, a ground click sets its rally point, which is checked
            // within 0.5 m.
            Driver.Click(At(new Vector3(10f, 0f, -20f), 0f));
            Assert.True(b.HasRally);
            Assert.True(Vector3.Distance(new Vector3(10f, 0f, -20f), b.RallyPoint) < 0.5f);
        }

        [Fact]
        public void GatesOpenOn1AndCloseOn2()
        {
            Army();
            var prefab = BuildingCatalog.Get("Race1/Gate").Prefab(0);
            Building gate = Building.Place(prefab, new Vector3(12f, 0f, -20f), Quaternion.identity, 0);
            // The gate is completed at once, because a gate under construction would not be under
            // test here.
            gate.CompleteInstantly();
            Play.Frames(2);
            Driver.Click(At(gate));
            Driver.Key("1");
            Assert.True(Gate.Of(gate).IsOpen);
            Driver.Key("2");
            Assert.False(Gate.Of(gate).IsOpen);
        }

        [Fact]
        public void LoadButtonBoardsATransportAndUnloadPutsThemDownAtThePoint()
        {
            Army();
            Unit ship = Spawn("ARAAIRSHIP", 0, new Vector3(8f, 0f, -12f));
            var swords = Mine(UnitType.Swordsman);
            Driver.Click(At(swords[4]));
            Driver.Click(At(swords[5]), 0, "shift");
            // Load is armed and then replaced by Move, so the ground click only moves the two
            // swordsmen and leaves the ship empty.
            Driver.Click(Socket(17f, 95f));                                      // Load, then another order:
            Driver.Click(Socket(17f, 25f));                                      // Move
            Driver.Click(At(new Vector3(6f, 0f, -8f), 0f));
            // No order is still armed, so this click selects as usual.
            Driver.Click(At(swords[0]));                                         // the next click selects again
            Assert.Equal(new[] { swords[0] }, Sel.Selected);
            Driver.Click(At(swords[4]));
            Driver.Click(At(swords[5]), 0, "shift");
            Driver.Click(Socket(17f, 95f));
            Driver.Click(At(ship));
            // Ninety frames give both swordsmen time to walk to the ship and board.
            Play.Frames(90);
            Transport t = Transport.Of(ship);
            Assert.Equal(2, t.Count);
            Assert.Contains(swords[4], t.Cargo);
            // Once aboard, the units drop out of the selection, which becomes empty.
            Assert.Empty(Sel.Selected);                                          // aboard, they leave the selection
            Driver.Click(At(ship));
            Driver.Click(Socket(87f, 95f));                                      // Unload
            Vector3 drop = new Vector3(16f, 0f, -14f);
            // The Unload order targets the clicked ground point, and the cargo is expected to come
            // down within 6 m of it.
            Driver.Click(At(drop, 0f));
            Play.Frames(120);
            Assert.Equal(0, t.Count);
            // Unloaded units must be active again in the scene.
            Assert.True(swords[4].gameObject.activeSelf);
            Assert.True(Vector3.Distance(swords[4].transform.position, drop) < 6f);
        }

        [Fact]
        public void CtrlDSendsTheSelectionAwayButNotTheMonarch()
        {
            Army();
            Unit sword = Mine(UnitType.Swordsman)[0], monarch = Mine(UnitType.Monarch)[0];
            Driver.Click(At(sword));
            Driver.Click(At(monarch), 0, "shift");
            // Ctrl+D sends away every selected unit except the Monarch, and it clears the whole
            // selection, the Monarch included.
            Driver.Key("ctrl+D");
            Assert.True(LeaveCommand.IsLeaving(sword));
            Assert.False(LeaveCommand.IsLeaving(monarch));
            Assert.Empty(Sel.Selected);
        }

        [Fact]
        public void PanelsDrawTheSelectionsControls()
        {
            Army();
            Driver.Click(At(Mine(UnitType.Monarch)[0]));
            // Ctrl+1 makes the Monarch group 1, which produces the group button "1 · 1" and the
            // group message checked below.
            Driver.Key("ctrl+1");
            // LastDrawn holds the controls drawn in the latest GUI frame, each with its kind and
            // text.
            var drawn = GuiFrame.LastDrawn;
            foreach (string text in new[] { "Earthshatter  [R]", "Heal [W]", "Fireball [D]", "1 · 1" })
                Assert.Contains(drawn, c => c.Kind == "Button" && c.Text.StartsWith(text));
            Assert.Contains(drawn, c => c.Kind == "Label" && c.Text == "Monarch");             // the unit card
            Assert.Contains(drawn, c => c.Kind == "Label" && c.Text == "Group 1: 1 unit");     // the message
            foreach (string key in new[] { "B", "N", "G", "T" })                               // the build panel
                Assert.Contains(drawn, c => c.Kind == "Label" && c.Text == key);
            Driver.Click(At(OwnBarracks));
            // Once the Barracks is selected, the training panel must show the Z key label and the
            // × button.
            Assert.Contains(GuiFrame.LastDrawn, c => c.Kind == "Label" && c.Text == "Z");      // the training panel
            Assert.Contains(GuiFrame.LastDrawn, c => c.Kind == "Button" && c.Text == "×");
        }
    }
}
