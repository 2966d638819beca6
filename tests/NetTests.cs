using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TAKSuccessor.Networking;
using TAKSuccessor.Units;
using UnityEngine;
using Xunit;
using static TAKSuccessor.Tests.StartProcess;

namespace TAKSuccessor.Tests
{
    /// <summary>LAN play: starts of the game in processes of their own, over TCP on 127.0.0.1:7777.</summary>
    public class NetTests
    {
        /// <summary>Both sides run frames in turns until the condition holds (at most 60 s of play each).</summary>
        static void Until(Func<bool> done, StartProcess a, StartProcess b = null)
        {
            for (int i = 0; i < 360 && !done(); i++)
            {
                a.Do("wait 5");
                if (b != null) b.Do("wait 5"); else Play.Frames(5);
            }
            Assert.True(done(), "timed out:\n" + string.Join("\n", a.Log.Where(l => l.StartsWith("["))));
        }

        /// <summary>The point the test hook of a joined start sent its units to.</summary>
        static Vector3 Ordered(StartProcess c)
        {
            var m = Regex.Match(c.Log.Last(l => l.Contains("[NetTest] ordered")), @"\(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return new Vector3(F(1), F(2), F(3));
        }

        /// <summary>The texts of the labels drawn in the start's last frame, each between "|".</summary>
        static string Labels(StartProcess c) => "|" + string.Join("|", c.Do("screen").Where(l => l.StartsWith("Label")).Select(l => l.Split('"')[1])) + "|";

        static bool Near(float x, float z, Vector3 p) => Mathf.Abs(x - p.x) < 0.6f && Mathf.Abs(z - p.z) < 0.6f;

        /// <summary>Where "world NAME" puts an object: x and z.</summary>
        static Vector3 Seen(StartProcess c, string name)
        {
            var m = Regex.Match(c.Do("world " + name).FirstOrDefault() ?? "", @"\(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
            return m.Success ? new Vector3(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 0,
                                           float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)) : new Vector3(999, 0, 999);
        }

        [Fact]
        public void AHostAndAJoinerMeetInTheRoomStartAndTheJoinersOrderRunsOnTheHost()
        {
            using var host = new StartProcess(null);
            using var joiner = new StartProcess(null, "-takjoin", "127.0.0.1");
            // Play an Opponent, Host a Game, and the dialog's OK with its defaults.
            host.Do("wait 5", At(419, 136, 161, 243), "wait 110", At(467, 406, 57, 57), "wait 2", At(381, 315, 39, 51), "wait 2");
            Assert.True(host.Said("[Net] Hosting"));
            Until(() => joiner.Said("[NetTest] in seat 2, ready"), joiner, host);
            host.Do(At(544, 407, 39, 51).Replace("click", "move"));   // over Start Game: its tip tells when all are ready
            Until(() => Labels(host).Contains("|2. Tester|") && Labels(host).Contains("|Start Game|"), host, joiner);
            host.Do(At(544, 407, 39, 51));
            Until(() => host.Said("[Net] Battle started") && joiner.Said("[Net] Battle started"), host, joiner);
            Until(() => joiner.Said("[NetTest] ordered 1 units"), joiner, host);
            Vector3 to = Ordered(joiner);
            Until(() => { var p = Seen(host, "Player 2 Monarch"); return Near(p.x, p.z, to); }, host, joiner);
        }

        [Fact]
        public void EveryMessageReadsBackAsTheOtherSideWroteIt()
        {
            Play.Game();
            try
            {
                Assert.True(NetSession.Instance.Host("Hôst", "Wire ✓", "pw1"));
                NetLobby.HostSetOptions(monarchExpendable: false, startWithArmy: false);
                NetLobby.Request("race", 1);
                NetLobby.Say("héllo ✓");
                using var c = new StartProcess(null, "-takjoin", "127.0.0.1");

                // The hook joins without the password: refused, and the reason shows on the game list.
                c.Do("wait 5", At(419, 136, 161, 243));
                Until(() => Labels(c).Contains("|Wrong password.|"), c);
                Assert.Equal(1, NetLobby.HumanCount);

                // With the password typed on the IP dialog it joins by address, and its "ready" request reaches the host.
                c.Do(At(113, 406, 57, 57), "wait 2", At(242, 199, 153, 20), "type 127.0.0.1", At(242, 150, 153, 20), "type pw1", At(378, 242, 39, 51));
                Until(() => NetLobby.Seats[1].Human && NetLobby.Seats[1].ready, c);

                // It leaves; on the game list "PW1" is refused and "pw1" lets it in again.
                c.Do(At(59, 407, 39, 51), "wait 2");
                Until(() => NetLobby.HumanCount == 1 && Labels(c).Contains("|Wire ✓|"), c);
                void JoinFromList(string pw) => c.Do(At(65, 126, 288, 22), At(415, 302, 164, 22), "key Backspace", "key Backspace", "key Backspace", "type " + pw, At(541, 407, 39, 54), "wait 2");
                JoinFromList("PW1");
                Until(() => Labels(c).Contains("|Wrong password.|") && Labels(c).Contains("|Wire ✓|"), c);
                Assert.Equal(1, NetLobby.HumanCount);
                JoinFromList("pw1");
                Until(() => NetLobby.Seats[1].Human, c);
                var rows = new[] { "|Wire ✓|1. Hôst|Taros|Team 1|2. ", "|Aramon|Team 2|3. Open|", "|Hôst: héllo ✓|", " joined.|" };
                Until(() => { string room = Labels(c); return rows.All(room.Contains); }, c);

                // Start; the hook's move order runs on the host.
                NetLobby.HostStart();
                Until(() => c.Said("[NetTest] ordered 1 units"), c);
                Vector3 to = Ordered(c);
                var monarch = Monarch.For(1).GetComponent<Unit>();
                Until(() => Near(monarch.transform.position.x, monarch.transform.position.z, to), c);

                // A new unit of the joiner's side appears there (spawn) and follows the host's (snapshot).
                var wired = UnityEngine.Object.Instantiate(UnitCatalog.Get("Swordsman").Prefab(1), new Vector3(-5, 0, 10), Quaternion.identity);
                wired.faction = 1;
                wired.name = "Wired";
                Until(() => Near(-5, 10, Seen(c, "Wired")) && Labels(c).Contains("Units: 2 "), c);
                wired.transform.position = new Vector3(-9, 0, 14);
                wired.health = 77;
                Until(() => Near(-9, 14, Seen(c, "Wired")), c);
                var at = Regex.Match(c.Do("world Wired")[0], @"screen (\d+) (\d+)");
                c.Do($"click {at.Groups[1].Value} {int.Parse(at.Groups[2].Value) - 8}");
                Until(() => Labels(c).Contains("|Health 77 / 120 "), c);

                // The Monarch falls on the host: the death reaches the joiner (event), then the result (outcome).
                monarch.TakeDamage(100000);
                Until(() => c.Said("[Net] Result from the host: out 1, over, winner 0.") && Labels(c).Contains("Units: 1 ") && Labels(c).Contains("|You|"), c);
            }
            finally { NetSession.Instance.Leave(); }
        }
    }
}
