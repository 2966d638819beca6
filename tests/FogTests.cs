using System.Linq;
using TAKSuccessor.Buildings;
using TAKSuccessor.RTS;
using TAKSuccessor.Skills;
using TAKSuccessor.Units;
using UnityEngine;
using Xunit;
using static TAKSuccessor.Tests.Play;

namespace TAKSuccessor.Tests
{
    /// <summary>The fog of war, in the start's scene (the armies face each other 20 m apart).</summary>
    public class FogTests
    {
        /// <summary>The swordsman of this side nearest to the middle of the field.</summary>
        static Unit Front(int faction) => Unit.All.Where(u => u.faction == faction && u.unitType == UnitType.Swordsman)
                                                  .OrderBy(u => Mathf.Abs(u.transform.position.x)).First();

        [Fact]
        public void AnEnemyOutOfSightIsHiddenAndUntargetedUntilAUnitWalksIntoRange()
        {
            Play.Game(("TAK.StartWithArmy", 1));
            Play.StartMatch();
            var fog = FogOfWar.Instance;
            // It reaches 20 m but sees 9: it fires only where its side sees.
            var catapult = Spawn("Catapult", 0, new Vector3(0f, 0f, -4f));
            catapult.autoFireOnSpotted = true;
            Unit enemy = Front(1), scout = Front(0);
            Vector3 there = enemy.transform.position;
            Play.Frames(30);
            Assert.False(enemy.IsShown);
            Assert.Null(catapult.Target);

            scout.MoveTo(new Vector3(there.x, 0f, there.z - 8f));
            Play.Frames(120);
            Assert.True(enemy.IsShown);
            Assert.NotNull(catapult.Target);

            scout.MoveTo(new Vector3(there.x, 0f, -12f));
            Play.Frames(120);
            Assert.False(fog.IsVisible(0, there));
            Assert.True(fog.IsExplored(there));

            // A building that burns down out of sight shows no fire light.
            var barracks = Barracks.All.First(b => b.faction == 1);
            Assert.False(fog.IsVisible(0, barracks.transform.position));
            barracks.TakeDamage(100000);
            Play.Frames(5);
            Assert.False(barracks.GetComponentInChildren<Light>(true).enabled);
        }

        [Fact]
        public void AlliesShareSightAndOthersDoNot()
        {
            foreach (int team in new[] { 1, 3 })
            {
                // Seat 2, a computer player at (-36, 0, 0), on the local team or on one of its own.
                Play.Game(("TAK.Slot2.Type", (int)SlotType.AI), ("TAK.Slot2.Team", team));
                Play.StartMatch();
                Vector3 p = Monarch.For(2).transform.position + new Vector3(0f, 0f, 5f);
                var enemy = Spawn("Swordsman", 1, p);
                Play.Frames(10);
                Assert.Equal(team == 1, FogOfWar.Instance.IsVisible(0, p));
                Assert.Equal(team == 1, FogOfWar.Instance.IsExplored(p));
                Assert.Equal(team == 1, enemy.IsShown);
            }
        }

        [Fact]
        public void ACloakedEnemyStaysHiddenInSightUntilRevealed()
        {
            Play.Game(("TAK.StartWithArmy", 1));
            Play.StartMatch();
            // Cloaked 7 m in front of the local army; passive, so it does not break its cover by fighting.
            var enemy = Spawn("Swordsman", 1, new Vector3(0f, 0f, -3f));
            enemy.stance = UnitStance.Passive;
            var fx = StatusEffects.On(enemy);
            fx.Cloak(60f);
            Play.Frames(30);
            Assert.True(FogOfWar.Instance.IsVisible(0, enemy.transform.position));
            Assert.False(enemy.IsShown);
            fx.Reveal(10f);
            Play.Frames(10);
            Assert.True(enemy.IsShown);
        }
    }
}
