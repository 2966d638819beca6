/*
 * Runs four commands through a Driver writing to a StringWriter: each malformed key line must
 * print a "can't read" line, in order, as the first two lines, and the later commands still run.
 */
using System.IO;
using TAKHost;
using Xunit;

namespace TAKSuccessor.Tests
{
    /// <summary>The start's reading of its commands.</summary>
    public class DriverTests
    {
        [Fact]
        public void ALineItCantReadGetsOneLineAndTheNextCommandRuns()
        {
            Play.Game();
            var output = new StringWriter();
            var driver = new Driver(output);
            foreach (string line in new[] { "key", "key [", "key Enter", "screen" }) Assert.True(driver.Do(line));
            // Splitting on the writer's own NewLine matches the separator it wrote between lines.
            string[] lines = output.ToString().Split(output.NewLine);
            Assert.Equal(new[] { "can't read: key", "can't read: key [" }, lines[..2]);
            Assert.Contains(lines, l => l.Contains("\"Game Information\""));   // Enter opened the battle page
        }
    }
}
