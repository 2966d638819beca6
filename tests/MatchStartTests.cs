using System.Linq;
using TAKSuccessor.RTS;
using TAKSuccessor.Units;
using Xunit;

namespace TAKSuccessor.Tests
{
    public class MatchStartTests
    {
        [Fact]
        public void EnterThenOkStartsAMatchWithAMonarchEach()
        {
            Play.Game();
            Assert.True(MatchSettings.InSetup);
            Play.StartMatch();
            Assert.False(MatchSettings.InSetup);
            Assert.Equal(new[] { 0, 1 }, Unit.All.Where(u => u.unitType == UnitType.Monarch).Select(u => u.faction).OrderBy(f => f));
        }
    }
}
