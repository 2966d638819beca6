/*
 * Each test starts a match through Play, then issues orders through Cmd and advances frames with
 * Play.Frames or Until before asserting on the result. Until polls a condition for at most the
 * given number of frames. The tests share static game events such as Unit.AnyDamaged,
 * Barracks.AnyUnitTrained and UnitSkills.Released, and each subscribes in a try and unsubscribes
 * in a finally so that no handler outlives its test. Own, Crystal and Plan find a side's building,
 * give a side income and build placement plans for side 0.
 */
using System;
using System.Linq;
using TAKSuccessor.Buildings;
using TAKSuccessor.Economy;
using TAKSuccessor.RTS;
using TAKSuccessor.Skills;
using TAKSuccessor.Units;
using UnityEngine;
using Xunit;
using static TAKSuccessor.Tests.Play;

namespace TAKSuccessor.Tests
{
    /// <summary>The match's jobs from the start program: building, mana, training, fighting,
    /// the Monarch, transports and the computer player; then the rules they rest on.</summary>
    public class MatchTests
    {
        /// <summary>A match with armies against the computer player, its brain switched off
        /// unless asked for.</summary>
        static void Match(bool ai = false, bool expendable = true)
        {
            // Every match starts with armies, and the Monarch is expendable unless a caller passes
            // false, which is why the revive tests can kill him without losing.
            Play.Game(("TAK.StartWithArmy", 1), ("TAK.MonarchExpendable", expendable ? 1 : 0));
            Play.StartMatch();
            // The &= only switches a brain off, when ai is false; it never enables a brain that
            // was already disabled.
            foreach (var brain in UnityEngine.Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None)) brain.enabled &= ai;
        }

        /// <summary>
        /// The exact type check skips subclasses of T. When the side has no such building the
        /// result is null, which the NotNull asserts rely on.
        /// </summary>
        static T Own<T>(int f) where T : Building => Building.AllBuildings.OfType<T>().FirstOrDefault(b => b.faction == f && b.GetType() == typeof(T));
        static BuildingRegistry Reg => BuildingRegistry.Instance;

        /// <summary>A finished Mana Crystal of side f on its nearest free well.</summary>
        static void Crystal(int f)
        {
            // This depends on side f still having a Barracks: a null from Own would make
            // .transform throw.
            var home = Own<Barracks>(f).transform.position;
            // CompleteInstantly skips construction, so income starts without builders or waiting.
            ManaExtractor.Place(Reg.ExtractorPrefab(f), SacredStone.FindNearestFree(home, 40f), f).CompleteInstantly();
        }

        /// <summary>
        /// Plans are always for side 0 with no rotation. Callers that need a well instead build the
        /// BuildPlan themselves.
        /// </summary>
        static BuildPlan Plan(Building prefab, float x, float z) =>
            new BuildPlan { prefab = prefab, position = new Vector3(x, 0f, z), rotation = Quaternion.identity, faction = 0 };

        [Fact]
        public void BuildersRaiseAnExtractorOnAWellTheThreeTrainingHallsAndAUnitSite()
        {
            Match();
            var b = Mine(UnitType.Builder).Select(u => u.GetComponent<Constructor>()).ToArray();
            var well = SacredStone.FindNearestFree(b[0].transform.position, 30f);
            Cmd.BuildPlan(b[0], new BuildPlan { prefab = Reg.ExtractorPrefab(0), stone = well, position = well.transform.position, faction = 0 }, false);
            Assert.True(Until(() => well.occupant != null && well.occupant.IsComplete, 900));
            // One frame passes after the crystal finishes before the pool's extractor count is
            // read.
            Play.Frames(1);
            Assert.Equal(1, ManaPool.For(0).Extractors);

            Cmd.BuildPlan(b[0], Plan(Reg.BarracksPrefab(0), -13f, -14f), false);
            Cmd.BuildPlan(b[0], Plan(Reg.SiegeWorkshopPrefab(0), -13f, -4f), true);
            Cmd.BuildPlan(b[1], Plan(Reg.StablePrefab(0), 13f, -14f), false);
            Cmd.BuildPlan(Mine(UnitType.Monarch)[0].GetComponent<Constructor>(),
                new BuildPlan { unitId = "WatchTower", position = new Vector3(-4f, 0f, -20f), faction = 0 }, false);
            // Five finished buildings means the starting Barracks plus the extractor, the second
            // Barracks, the Siege Workshop and the Stable. The WatchTower is a unit raised on a
            // UnitSite, so once it exists no site may remain.
            Assert.True(Until(() => Building.AllBuildings.Count(x => x.faction == 0 && x.IsComplete) == 5
                && Unit.All.Any(u => u.faction == 0 && u.Id == "WatchTower"), 4000));
            Assert.NotNull(Own<Stable>(0));
            Assert.NotNull(Own<SiegeWorkshop>(0));
            Assert.False(Building.AllBuildings.OfType<UnitSite>().Any());
        }

        [Fact]
        public void TheMonarchFillsThePoolAndAnEmptyPoolSlowsTraining()
        {
            Match();
            var pool = ManaPool.For(0);
            // The third argument is the tolerance in decimal places for the float comparison.
            Assert.Equal(101f, pool.mana, 1);           // started full: base 1 + the Monarch's 100
            Assert.Equal(1f, pool.Income);
            var bk = Own<Barracks>(0);
            for (int i = 0; i < 5; i++) Assert.True(Cmd.Train(bk, "Swordsman"));
            Assert.True(Until(() => pool.Stalled, 1200));
            Assert.Equal(0.2f, pool.Efficiency, 2);     // 1/s income over the 40/8 s drain
            float p0 = bk.TrainProgress01;
            Play.Frames(30);
            // At 0.2 efficiency a swordsman's 8 s of training advances 0.2/8 per second of play,
            // and 30 frames are expected to make up that second.
            Assert.Equal(0.2f / 8f, bk.TrainProgress01 - p0, 3);
            // Six swordsmen come with the starting army. Each swordsman drains 40 and the income
            // returns 8 over its 8 s, so each costs the pool 32 net: 101/32 ≈ 3.2, so three finish
            // before the pool stalls.
            Assert.Equal(3, Mine(UnitType.Swordsman).Length - 6);
        }

        [Fact]
        public void ABarracksTrainsItsQueueRepeatsAndSendsThemToTheRally()
        {
            Match();
            // The crystal's income keeps the pool from stalling, so three units finish within the
            // wait.
            Crystal(0);
            var bk = Own<Barracks>(0);
            var trained = new System.Collections.Generic.List<Unit>();
            bk.UnitTrained += trained.Add;
            Assert.True(Cmd.Train(bk, "Swordsman"));
            Assert.True(Cmd.Train(bk, "Builder"));
            Cmd.CancelOne(bk, "Builder");
            Assert.True(Cmd.Repeat(bk, "Archer"));
            var rally = new Vector3(12f, 0f, -20f);
            Cmd.Rally(bk, rally);
            // Cancelling the Builder leaves the Swordsman and the repeat Archer, which Repeat
            // queued once.
            Assert.Equal(new[] { "Swordsman", "Archer" }, bk.Queue);
            Assert.True(Until(() => trained.Count == 3, 1200));
            Assert.Equal(new[] { "Swordsman", "Archer", "Archer" }, trained.Select(u => u.Id));
            // The repeat unit puts itself back after each one is trained, so an Archer is still
            // queued after two were made.
            Assert.Equal(new[] { "Archer" }, bk.Queue);
            Play.Frames(150);
            Assert.All(trained, u => Assert.True(Vector3.Distance(u.transform.position, rally) < 2f, u.transform.position.ToString()));
        }

        [Fact]
        public void ArmiesFightWithBladesArrowsBouldersAndSkillsThenTheDeadAreClearedOrRaised()
        {
            Match();
            Crystal(0);
            var cat = Spawn("Catapult", 0, new Vector3(0f, 0f, -16f));
            var hits = new System.Collections.Generic.HashSet<string>();
            // Only side 0's hits are recorded, by weapon id, so the three Contains checks prove
            // that catapult, sword and bow each dealt damage.
            Action<Unit, Unit> hit = (v, a) => { if (a != null && a.faction == 0) hits.Add(a.Weapon?.id); };
            Unit.AnyDamaged += hit;
            try
            {
                var monarch = Mine(UnitType.Monarch)[0];
                var army = Unit.All.Where(u => u.faction == 0 && (u.unitType == UnitType.Swordsman || u.unitType == UnitType.Archer)).ToList();
                army.Add(cat);
                Cmd.Order(army, new Vector3(0f, 0f, 12f), true, 1.6f, false);
                var foe = Mine(UnitType.Swordsman, 1)[0];
                var skills = monarch.GetComponent<UnitSkills>();
                int casts = UnitSkills.Casts;
                Assert.True(Cmd.Skill(skills, skills.Get("Fireball"), foe.transform.position, foe));
                Assert.True(Until(() => !Unit.All.Any(u => u.faction == 1 && u.IsAlive), 3000));
                Assert.True(UnitSkills.Casts > casts);
                Assert.Contains("Boulder", hits);
                Assert.Contains("Sword", hits);
                Assert.Contains("Bow", hits);
            }
            finally { Unit.AnyDamaged -= hit; }
            // Killing a swordsman or archer (20 xp, a swordsman's or archer's own step) makes a veteran, badge and all.
            Assert.Contains(Unit.All, u => u.faction == 0 && u.unitType <= UnitType.Archer && u.VeteranLevel >= 1 && u.GetComponent<VeteranParts>() != null);

            Play.Frames(250);                           // bodies lie down (8 s) before they can be worked
            // Only bodies that are Ready can be worked, hence the wait above.
            var bodies = Remains.All.Where(r => r.faction == 1 && r.kind == RemainsKind.Body && r.Ready).ToList();
            Assert.True(bodies.Count >= 3);
            var builder = Mine(UnitType.Builder)[0];
            // A Builder sent to a body clears it, while the Monarch sent to another raises it:
            // side 0 then has one more living unit of the body's unit id.
            Assert.True(Cmd.Remains(builder, bodies[0]));
            var king = Mine(UnitType.Monarch)[0];
            int before = Unit.All.Count(u => u.faction == 0 && u.IsAlive && u.Id == bodies[1].unitId);
            Assert.True(Cmd.Remains(king, bodies[1]));
            Assert.True(Until(() => !bodies[0] && !bodies[1], 900));
            Assert.Equal(before + 1, Unit.All.Count(u => u.faction == 0 && u.IsAlive && u.Id == bodies[1].unitId));
            // Three raisers on one body: when one finishes, the others stop working too.
            var raisers = Enumerable.Range(0, 3).Select(i => Spawn("Swordsman", 0, bodies[2].transform.position + new Vector3(i - 1, 0f, 3f))).ToList();
            foreach (var r in raisers) Assert.True(Cmd.Remains(r, bodies[2]));
            Assert.True(Until(() => raisers.All(r => r.IsWorking), 900));
            Assert.True(Until(() => !bodies[2], 900));
            // One frame lets the other raisers notice that their body is gone before their
            // IsWorking flags are read.
            Play.Frames(1);
            Assert.DoesNotContain(raisers, r => r.IsWorking);
        }

        [Fact]
        public void AFallenExpendableMonarchIsRevivedAtTheBarracks()
        {
            Match();
            // The Monarch's 100 mana of storage dies with him, so without the crystal's income the
            // revive could not be trained on an empty pool.
            Crystal(0);
            Mine(UnitType.Monarch)[0].TakeDamage(100000);
            Assert.Null(Monarch.For(0));
            var bk = Own<Barracks>(0);
            Assert.True(Cmd.Train(bk, bk.MonarchId));
            Assert.True(Until(() => Monarch.For(0) != null, 1000));
            Play.Frames(30);
            Assert.False(GameOutcome.Instance.LocalBeaten);
        }

        [Fact]
        public void ATransportTakesOnlyWhoMayRideAndTheyGoDownWithIt()
        {
            Match();
            var ship = Spawn("ARAAIRSHIP", 0, new Vector3(6f, 0f, -12f));
            Play.Frames(1);
            var riders = Mine(UnitType.Swordsman).Take(3).ToList();
            // Four units are offered and Board returns how many it took: the three swordsmen,
            // never the Monarch.
            Assert.Equal(3, Cmd.Board(riders.Append(Mine(UnitType.Monarch)[0]).ToList(), ship));   // never the Monarch
            var t = Transport.Of(ship);
            // Seats are reserved as soon as riders are accepted, so Room already reads 18 − 3 = 15
            // before anyone is aboard.
            Assert.Equal(15, t.Room);                   // 18 seats, three promised while they walk over
            Assert.True(Until(() => t.Count == 3, 600));
            Assert.All(riders, r => Assert.False(r.gameObject.activeSelf));
            ship.TakeDamage(100000);
            Play.Frames(2);
            // !r uses Unity's destroyed-object test: riders inside a ship that dies are destroyed
            // with it.
            Assert.All(riders, r => Assert.True(!r));
        }

        [Fact]
        public void TheComputerPlayerBuildsOnItsOwnSideTrainsAndAttacks()
        {
            Match(ai: true);
            var trained = 0;
            Action<Barracks, Unit> count = (b, u) => { if (b.faction == 1) trained++; };
            bool attacked = false;
            Action<Unit, Unit> hit = (v, a) => { if (a != null && a.faction == 1 && v.faction == 0) attacked = true; };
            Barracks.AnyUnitTrained += count;
            Unit.AnyDamaged += hit;
            // With its brain enabled, side 1 must within 2400 frames train a unit, finish a Stable
            // and damage a side 0 unit. Side 1 only builds extractors at z > 0.
            try { Assert.True(Until(() => attacked && trained > 0 && Own<Stable>(1) != null, 2400)); }
            finally { Barracks.AnyUnitTrained -= count; Unit.AnyDamaged -= hit; }
            Assert.All(ManaExtractor.All.Where(e => e.faction == 1), e => Assert.True(e.transform.position.z > 0f));
            Assert.Contains(ManaExtractor.All, e => e.faction == 1 && e.IsComplete);
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void ThePoolServesInFullUntilEmptyThenOnlyWhatIncomeCovers()
        {
            Match();
            var pool = ManaPool.For(0);
            var bk = Own<Barracks>(0);
            // A swordsman drains 5 mana a second (40 over 8 s), above the starting income of 1.
            Cmd.Train(bk, "Swordsman");                 // 5/s against an income of 1/s
            Play.Frames(10);
            Assert.Equal(1f, pool.Efficiency);          // a drain above income is served while mana lasts
            Mine(UnitType.Monarch)[0].TakeDamage(100000);
            Play.Frames(3);
            Assert.True(pool.mana <= 1f);               // his 100 storage went with him
            Assert.Equal(0f, pool.Efficiency);          // empty, no income: nothing is served
            float p0 = bk.TrainProgress01;
            Play.Frames(10);
            // While nothing is served, training progress must not move at all.
            Assert.Equal(p0, bk.TrainProgress01);
            Crystal(0);
            Play.Frames(3);
            Assert.Equal(1f, pool.Efficiency);          // empty, but income 20 covers the drain
        }

        [Fact]
        public void TheTrainQueueRefusesWhatItCannotHoldAndRepeatKeepsOneCopy()
        {
            Match();
            var bk = Own<Barracks>(0);
            Assert.False(Cmd.Train(bk, "Horseman"));    // a Stable's unit
            for (int i = 0; i < 10; i++) Assert.True(Cmd.Train(bk, i < 9 ? "Archer" : "Builder"));
            // The queue holds ten entries: nine Archers plus the Builder fill it.
            Assert.False(Cmd.Train(bk, "Archer"));      // ten is full
            Assert.True(Cmd.Repeat(bk, "Archer"));
            Assert.Equal(10, bk.Queue.Count);           // already queued: no second copy
            // Cancelling the repeat unit removes every queued copy and clears the repeat, leaving
            // only the Builder.
            Cmd.CancelOne(bk, "Archer");                // the repeat unit: every copy, and the repeat
            Assert.Equal(new[] { "Builder" }, bk.Queue);
            Assert.Null(bk.RepeatId);
            // A second cancel of an Archer that is no longer queued changes nothing; CancelLast
            // then removes the Builder.
            Cmd.CancelOne(bk, "Archer");
            Cmd.CancelLast(bk);
            Assert.Empty(bk.Queue);
            // The Monarch can never be put on repeat.
            Assert.False(Cmd.Repeat(bk, bk.MonarchId));
            var site = Building.Place(Reg.BarracksPrefab(0), new Vector3(-14f, 0f, -14f), Quaternion.identity, 0);
            Play.Frames(1);
            // A building placed without CompleteInstantly is still a site and trains nothing.
            Assert.False(Cmd.Train(site, "Swordsman")); // not built yet
        }

        [Fact]
        public void CostsComeFromThePrefabElseTheFallbackByKind()
        {
            Match();
            Assert.Equal(150f, Reg.CostOf(Own<Barracks>(0)));
            Assert.Equal(200f, Reg.CostOf(Reg.StablePrefab(0)));
            Assert.Equal(220f, Reg.CostOf(Reg.SiegeWorkshopPrefab(0)));
            Assert.Equal(60f, Reg.CostOf(Reg.ExtractorPrefab(0)));
            Assert.Equal(40f, Reg.CostOf(TAKHost.Prefabs.Gate));   // its own cost beats the Barracks fallback
            var site = UnitSite.Place("WatchTower", new Vector3(-4f, 0f, -20f), Quaternion.identity, 0);
            // 80/15 ≈ 5.333 mana per builder: the WatchTower's catalog cost of 80 spread over its
            // 15 s train time.
            Assert.Equal(80f / 15f, site.DrainPerBuilder, 3);     // the unit's catalog cost over its train time
            // An id missing from the catalog falls back to a unit cost of 50.
            Assert.Equal(50f, Reg.UnitCost("NoSuchUnit"));
        }

        [Fact]
        public void OnlyAReviveBuildingTakesTheMonarchAndOnlyOneAtATime()
        {
            Match();
            Crystal(0);
            var bk = Own<Barracks>(0);
            Assert.False(Cmd.Train(bk, bk.MonarchId));  // he lives
            Mine(UnitType.Monarch)[0].TakeDamage(100000);
            Assert.Equal("Barracks", Monarch.RevivePlaces(0));
            var stable = Building.Place(Reg.StablePrefab(0), new Vector3(14f, 0f, -14f), Quaternion.identity, 0);
            stable.CompleteInstantly();
            // The Stable is not a revive place, so even a finished one refuses the Monarch.
            Assert.False(Cmd.Train(stable, bk.MonarchId));
            Assert.False(Cmd.Repeat(bk, bk.MonarchId));
            Assert.True(Cmd.Train(bk, bk.MonarchId));
            // Once a revive is queued CanRevive turns false, so a second Barracks order is
            // refused.
            Assert.False(Monarch.CanRevive(0));
            Assert.False(Cmd.Train(bk, bk.MonarchId));  // one is already coming
        }

        [Fact]
        public void VeteranLevelsRanksAndTheirDamageFollowTheThresholds()
        {
            Match();
            var sw = Mine(UnitType.Swordsman);
            var foes = Mine(UnitType.Archer, 1);
            // At 20 xp a level, 39 xp gives level 1 with 40 − 39 = 1 still needed for level 2.
            sw[0].AddExperience(39);                    // 20 xp a level for a swordsman
            Assert.Equal(1, sw[0].VeteranLevel);
            Assert.Equal(1, sw[0].ExperienceToNext);
            sw[0].AddExperience(100000);
            Assert.Equal(Unit.MaxVeteranLevel, sw[0].VeteranLevel);
            int hp = foes[0].health;
            foes[0].TakeDamage(10, sw[0]);
            // 10 damage lands as 20, so a level-10 attacker against a level-0 target deals double.
            Assert.Equal(hp - 20, foes[0].health);      // level 10 against level 0 hits twice as hard
            Own<Barracks>(1).TakeDamage(100000, sw[1]);
            Assert.Equal(40, sw[1].Experience);         // the Barracks' worth in TakVeterancy.json
            Assert.Equal(2, sw[1].VeteranLevel);
            foes[1].TakeDamage(100000, sw[2]);
            Assert.Equal(0, sw[2].Rank);
            foes[2].TakeDamage(100000, sw[2]);
            Assert.Equal(1, sw[2].Rank);                // two kills: Veteran, +25% health
            // Rank 1 adds 25%: 150 = 120 × 1.25 for a swordsman.
            Assert.Equal(150, sw[2].maxHealth);
        }

        [Fact]
        public void SkillsAreRefusedOnTheWrongTargetOnCooldownAndShortOfManaAndCastInRange()
        {
            Match();
            var king = Mine(UnitType.Monarch)[0];
            var us = king.GetComponent<UnitSkills>();
            var fire = us.Get("Fireball");
            var foe = Mine(UnitType.Swordsman, 1)[0];
            Assert.False(Cmd.Skill(us, us.Get("Heal"), foe.transform.position, foe));   // heals friends only
            // The foe starts out of Fireball range, so the cast below requires the Monarch to walk
            // into range first.
            Assert.False(us.InRange(fire, foe.transform.position, foe));
            float castFrom = -1f;
            Action<UnitSkills, SkillDef, Vector3> released = (c, s, at) => { if (c == us) castFrom = Vector3.Distance(king.transform.position, at); };
            UnitSkills.Released += released;
            try
            {
                Assert.True(Cmd.Skill(us, fire, foe.transform.position, foe));
                Assert.True(Until(() => castFrom >= 0f, 900));
            }
            finally { UnitSkills.Released -= released; }
            // The cast is released within the skill's range plus both body radii, with 0.5 of
            // slack for movement between frames.
            Assert.True(castFrom <= fire.range + king.bodyRadius + foe.bodyRadius + 0.5f, castFrom.ToString());
            Assert.False(Cmd.Skill(us, fire, foe.transform.position, foe));              // 6 s cooldown
            Assert.Contains("ready in", us.WhyNot(fire));
            // Setting the Monarch's own mana to 20 leaves him below Heal's cost of 30, which
            // WhyNot reports; the EarthShatter spell is refused as well.
            king.mana = 20f;
            Assert.Contains("needs 30 mana", us.WhyNot(us.Get("Heal")));
            Assert.False(Cmd.Spell(king.GetComponent<EarthShatter>(), king.transform.position, null));
        }
    }
}
