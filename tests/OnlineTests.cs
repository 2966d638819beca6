/*
 * Runs separate game processes through the online menus with scripted clicks, typing and waits,
 * and checks their log lines and drawn labels. Covered: the login without a project id,
 * registering and signing in again, hosting a battle that another player lists and joins, and room
 * messages and pages. Each test instance owns a temp folder, and every process from Start gets its
 * services subfolder, so the two players of one test use the same services folder. Dispose closes
 * each started process and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static TAKSuccessor.Tests.StartProcess;

namespace TAKSuccessor.Tests
{
    /// <summary>Online play as players meet it: start programs (TAKHost processes), each with a
    /// data folder of its own and one shared services folder, driven through their input.</summary>
    public sealed class OnlineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "tak-online-" + Path.GetRandomFileName());
        readonly List<StartProcess> games = new List<StartProcess>();

        /// <summary>
        /// Twenty Backspace keys empty a field of up to twenty characters before new text is typed.
        /// </summary>
        static readonly string Clear = string.Join("\n", Enumerable.Repeat("key Backspace", 20));
        /// <summary>Main menu, Play an Opponent, wait out the network search, the Boneyards button.</summary>
        const string ToLogin = "wait 5\nclick 910 386\nwait 110\nclick 841 86\nwait 3";
        /// <summary>
        /// Reaches the login page, clicks the name field, clears it, types the name and presses
        /// Enter to sign in as a guest.
        /// </summary>
        static string Guest(string name) => $"{ToLogin}\n{At(134, 130, 131, 20)}\n{Clear}\ntype {name}\nkey Enter\nwait 5";

        StartProcess Start(bool linked = true)
        {
            // With linked false the project id is empty, which the login reports as not linked.
            var g = new StartProcess(new Dictionary<string, string> {
                ["STANDIN_SERVICES_DIR"] = Path.Combine(dir, "services"), ["STANDIN_CLOUD_PROJECT_ID"] = linked ? "tak-test" : "" });
            games.Add(g);
            return g;
        }

        public void Dispose()
        {
            foreach (var g in games) g.Dispose();
            // An IOException while deleting is ignored, so a leftover file does not fail the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        [Fact]
        public void WithoutTheProjectIdTheLoginSaysTheGameIsNotLinked()
        {
            var a = Start(linked: false);
            Assert.Contains(a.Do(ToLogin, "key Enter", "wait 3", "screen"), l => l.Contains("isn't linked to Unity Gaming Services"));
        }

        [Fact]
        public void ARegisteredNameLogsInAgainAndAWrongPasswordIsRefused()
        {
            var a = Start();
            var reg = a.Do(ToLogin, At(465, 111, 57, 54), "wait 2", At(137, 136, 136, 20), Clear, "type Alice",
                           At(137, 212, 136, 20), "type Secret#99", At(137, 288, 136, 20), "type Secret#99", "key Enter", "wait 5");
            Assert.Contains("[Online] Signed in as Alice.", reg);
            a.Do(At(38, 26, 84, 57), ToLogin);   // the War room's door signs out
            string pw = At(134, 193, 131, 20);
            // Secret#98 differs from the registered password by one character; it must give the
            // error and no sign-in line.
            var wrong = a.Do(pw, Clear, "type Secret#98", "key Enter", "wait 5");
            Assert.Contains("[Online] Wrong name or password.", wrong);
            Assert.DoesNotContain(wrong, l => l.StartsWith("[Online] Signed in"));
            Assert.Contains("[Online] Signed in as Alice.", a.Do(pw, Clear, "type Secret#99", "key Enter", "wait 5"));
        }

        [Fact]
        public void AHostedBattleIsListedElsewhereAndJoinedThroughItsRelayCode()
        {
            StartProcess a = Start(), b = Start();
            a.Do(Guest("Ann"), At(535, 404, 60, 57), "wait 2", "key Enter", "wait 5");
            b.Do(Guest("Bob"), "key F5", "wait 2");
            Assert.Contains(b.Do("screen"), l => l.StartsWith("Label \"Ann's battle\""));
            b.Do(At(432, 145, 142, 15), At(488, 351, 51, 37), "wait 2", "key Enter");
            // Both processes run five frames in turn, six times, so the join can finish on each
            // side.
            for (int i = 0; i < 6; i++) { a.Do("wait 5"); b.Do("wait 5"); }
            Assert.Contains(a.Do("screen"), l => l.StartsWith("Label \"2. Bob\""));
            Assert.Contains(b.Do("screen"), l => l.StartsWith("Label \"2. Bob\""));
        }

        [Fact]
        public void ARoomMessageAndAPageReachTheOtherPlayer()
        {
            StartProcess a = Start(), b = Start();
            a.Do(Guest("Ann"));
            b.Do(Guest("Bob"));
            // Clicks the room's message field, types a message and sends it with Enter.
            a.Do(At(50, 360, 322, 20), "type hello Bob", "key Enter", "wait 2");
            Assert.Contains(b.Do("wait 2", "screen"), l => l.StartsWith("Label \"Ann: hello Bob\""));
            // People tab: Bob first, then Ann; select her, the action button pages.
            b.Do(At(472, 93, 42, 40), "wait 2", At(432, 160, 142, 15), At(488, 351, 51, 37), "wait 2", "type rematch?", "key Enter", "wait 2");
            Assert.Contains(a.Do("wait 2", "screen"), l => l.StartsWith("Label \"[Page from Bob] rematch?\""));
        }
    }
}
