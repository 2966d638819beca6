/*
 * Plays matches to their end and checks who GameOutcome declares beaten, the winner and the
 * winning team, together with the outcome screen the local player then sees. Every end test kills
 * monarchs with overwhelming damage and then runs 30 frames before reading the result. The
 * formation tests select faction 0's living units and read each unit's current goal, queued orders
 * and patrol route to check spacing, arrival and order sequencing.
 */
using System.Collections.Generic;
using System.Linq;
using TAKHost;
using TAKSuccessor.RTS;
using TAKSuccessor.Units;
using UnityEngine;
using Xunit;

namespace TAKSuccessor.Tests
{
    /// <summary>Who wins (GameOutcome) and the outcome screen, and group orders
    /// (Formation), in the start's scene.</summary>
    public class OutcomeTests
    {
        /// <summary>
        /// The damage is far beyond any monarch's health, so a single call always kills.
        /// </summary>
        static void Kill(int faction) => Monarch.For(faction).Unit.TakeDamage(100000);

        /// <summary>True when the outcome screen (TakMenus.DrawOutcome: from its table's "Player"
        /// column to its corner buttons) was drawn last frame with this heading.</summary>
        static bool Outcome(string heading) => GuiFrame.LastDrawn.SkipWhile(c => c.Text != "Player")
                                                       .TakeWhile(c => c.Kind != "Button").Any(c => c.Text == heading);

        [Fact]
        public void LastEnemyOutIsAVictoryAndTheOutcomeScreenShows()
        {
            Play.Game();
            Play.StartMatch();
            var go = GameOutcome.Instance;
            // Naming faction 0's monarch as the attacker credits the kill to the local player,
            // which the score row later shows.
            Monarch.For(1).Unit.TakeDamage(100000, Monarch.For(0).Unit);
            Play.Frames(30);
            Assert.True(go.IsOver);
            Assert.Equal(new[] { 1 }, go.Defeated);
            Assert.Equal(0, go.Winner);
            Assert.True(go.LocalWon);
            Assert.True(Outcome("Victory"));
            var labels = GuiFrame.LastDrawn.Where(c => c.Kind == "Label").Select(c => c.Text).ToArray();
            // The row holds the name, built, kills and losses, then one more column, then the
            // score in row[5].
            var row = labels.SkipWhile(t => t != "You  *").Take(6).ToArray();
            Assert.Equal(new[] { "You  *", "0", "1", "0" }, row.Take(4));   // built, kills, losses
            Assert.Equal("10", row[5]);                            // score: 10 a kill
            // Computer 1's losses are the third label after its name.
            Assert.Equal("1", labels.SkipWhile(t => t != "Computer 1").ElementAt(3));   // its loss
            Assert.True(TakMenus.Open);
            // This screen point is the outcome screen's corner button that keeps watching the
            // battle. After it the score table is gone and the menu is closed.
            Driver.Click(new Vector2(990, 648));                   // keep watching the battle
            Assert.DoesNotContain(GuiFrame.LastDrawn, c => c.Text == "Score");
            Assert.False(TakMenus.Open);
        }

        [Fact]
        public void OnlyANonExpendableMonarchLosesTheMatchByHisDeath()
        {
            // An army keeps faction 1 on the field, so only the expendable flag decides whether
            // the monarch's death defeats it.
            Play.Game(("TAK.StartWithArmy", 1), ("TAK.MonarchExpendable", 0));
            Play.StartMatch();
            Kill(1);
            Play.Frames(30);
            Assert.Equal(new[] { 1 }, GameOutcome.Instance.Defeated);
            Assert.True(GameOutcome.Instance.LocalWon);

            Play.Game(("TAK.StartWithArmy", 1), ("TAK.MonarchExpendable", 1));
            Play.StartMatch();
            Kill(1);
            Play.Frames(30);
            // With an expendable monarch and an army still standing, nobody is defeated and the
            // match runs on.
            Assert.Empty(GameOutcome.Instance.Defeated);
            Assert.False(GameOutcome.Instance.IsOver);
        }

        [Fact]
        public void ATeamWinsTogetherEvenWithItsFallenMember()
        {
            // One team alone: nobody goes out, so the match runs on.
            Play.Game(("TAK.Slot1.Team", 1));
            Play.StartMatch();
            Play.Frames(30);
            Assert.False(GameOutcome.Instance.IsOver);

            // Seats 2 and 3, computer players, join the local player's team 1 against seat 1.
            Play.Game(("TAK.Slot2.Type", (int)SlotType.AI), ("TAK.Slot2.Team", 1),
                      ("TAK.Slot3.Type", (int)SlotType.AI), ("TAK.Slot3.Team", 1));
            Play.StartMatch();
            var go = GameOutcome.Instance;
            // The local player falls first. Its team still has the two computer seats, so the
            // match goes on while the local player is shown Defeat.
            Kill(0);
            Play.Frames(30);
            Assert.True(go.LocalBeaten);
            Assert.False(go.IsOver);
            Assert.True(Outcome("Defeat"));
            Kill(1);
            Play.Frames(30);
            // Once seat 1 falls, team 1 wins, and the local player shares the victory despite
            // being out.
            Assert.True(go.IsOver);
            Assert.Equal(1, go.WinnerTeam);
            Assert.True(go.LocalWon);
            Assert.True(Outcome("Victory"));
        }

        [Fact]
        public void SidesOutTogetherAreADraw()
        {
            Play.Game();
            Play.StartMatch();
            Kill(0);
            Kill(1);
            Play.Frames(30);
            var go = GameOutcome.Instance;
            Assert.True(go.IsOver);
            // Both sides went out in the same 30 frames, so there is no winner (-1) and the local
            // player has not won.
            Assert.Equal(-1, go.Winner);
            Assert.False(go.LocalWon);
            Assert.True(Outcome("Draw"));
        }

        static List<Unit> Own() => Unit.All.Where(u => u.faction == 0 && u.IsAlive).ToList();

        /// <summary>
        /// A unit with no current goal yields positiveInfinity, which fails the centroid and
        /// spacing checks below instead of passing silently.
        /// </summary>
        static Vector3 Goal(Unit u) => u.TryGetCurrentGoal(out var g, out _) ? g : Vector3.positiveInfinity;

        [Fact]
        public void AGroupOrderSendsEachUnitToItsOwnSpotAroundThePoint()
        {
            Play.Game(("TAK.StartWithArmy", 1));
            Play.StartMatch();
            Vector3 p = new Vector3(-12f, 0f, -14f);
            // ctrl+a selects every own unit, and the click at ground height 0 then orders them all
            // to p.
            Driver.Key("ctrl+a");
            Driver.Click(Play.At(p, 0f));
            var us = Own();
            var goals = us.Select(Goal).ToList();
            Assert.Equal(14, us.Count);
            // The goals must centre within 1 unit of the clicked point, and every pair must stand
            // more than 1.3 apart.
            Assert.True((goals.Aggregate(Vector3.zero, (a, g) => a + g) / goals.Count - p).magnitude < 1f);
            for (int i = 0; i < goals.Count; i++)
                for (int j = i + 1; j < goals.Count; j++)
                    Assert.True((goals[i] - goals[j]).magnitude > 1.3f);
            Play.Frames(200);
            // goals was built from us in the same order, so index i pairs each unit with its own
            // spot.
            for (int i = 0; i < us.Count; i++)
                Assert.True((us[i].transform.position - goals[i]).magnitude < 0.6f, us[i].name);
        }

        [Fact]
        public void AttackMoveAndPatrolReachEveryUnitAndQueuedOrdersWaitTheirTurn()
        {
            Play.Game(("TAK.StartWithArmy", 1));
            Play.StartMatch();
            var us = Own();
            Vector3 a = new Vector3(-12f, 0f, -14f), b = new Vector3(-12f, 0f, -24f), c = new Vector3(-4f, 0f, -24f);
            // The first order must come out as AttackMove for every unit. The two orders after it
            // end up queued behind it.
            Cmd.Order(us, a, true, 1.4f, false);
            Cmd.Order(us, b, false, 1.4f, true);
            Cmd.Patrol(us, c, 1.4f, true);
            foreach (var u in us)
            {
                Assert.True(u.TryGetCurrentGoal(out _, out var kind) && kind == UnitOrder.Kind.AttackMove, u.name);
                Assert.Equal(2, u.QueuedOrders.Count);
                Assert.False(u.IsPatrolling);
            }
            // 400 frames let the attack-move and the queued move finish, so the queued patrol
            // begins from point b.
            Play.Frames(400);
            // The patrol began where the queued move ended.
            foreach (var u in us)
                Assert.True(u.IsPatrolling && u.QueuedOrders.Count == 0 && (u.PatrolRoute[0] - b).magnitude < 4f
                            && (u.PatrolRoute[1] - c).magnitude < 4f, u.name);
            // A new patrol, not queued, replaces the running one at once.
            Cmd.Patrol(us, a, 1.4f, false);
            foreach (var u in us)
                Assert.True(u.IsPatrolling && (u.PatrolRoute[1] - a).magnitude < 4f, u.name);
        }
    }
}
