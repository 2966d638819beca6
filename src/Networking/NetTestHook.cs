/*
 * Drives a test client through a whole multiplayer session by itself, started only by command-line
 * flags. Update runs roughly once a second: it joins (either by battle name through Online or by
 * address through NetSession), readies up in the lobby, and once the battle and NetSync are ready
 * it steps through a move order, a barracks build and a training request. The step field orders
 * these actions, and every stage writes "[NetTest]" log lines so the run can be checked
 * afterwards.
 */
using System.Collections.Generic;
using TAKSuccessor.Buildings;
using TAKSuccessor.Economy;
using TAKSuccessor.RTS;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.Networking
{
    /// <summary>
    /// TEST-ONLY hook. Starts only when the client is launched with "-takjoin &lt;address&gt;" or "-byjoin &lt;battle&gt;".
    /// After the join it readies up,
    /// then drives itself: it sends a group of its units somewhere, tells one of them to build a barracks and queues a unit, and
    /// logs what happened so the test can be verified from the logs. It does what a player does (it goes through Cmd and the
    /// lobby), and it does nothing at all if those arguments are missing, so a normal game can never start it.
    /// </summary>
    public class NetTestHook : MonoBehaviour
    {
        /// <summary>
        /// Exactly one of address and byBattle is set by Boot, and that choice decides which join
        /// path Update takes.
        /// </summary>
        string address, byBattle;
        bool byLogin, byJoining;
        /// <summary>
        /// next throttles Update to one pass per second; started stays at -1 until the battle is
        /// first seen ready.
        /// </summary>
        float next, started = -1f;
        int step;
        bool joined, readied;

        // Registered before the scene loads, so the menu scene already has it watching.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // Stopping one short of the end guarantees args[i + 1] exists; each flag and value
            // pair creates its own hook object.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-byjoin")
                {
                    GameObject g = new GameObject("NetTestHook");
                    DontDestroyOnLoad(g);
                    g.AddComponent<NetTestHook>().byBattle = args[i + 1];
                    Debug.Log("[NetTest] will join the Boneyards battle '" + args[i + 1] + "'");
                }
                else if (args[i] == "-takjoin")
                {
                    GameObject g = new GameObject("NetTestHook");
                    DontDestroyOnLoad(g);
                    g.AddComponent<NetTestHook>().address = args[i + 1];
                    Debug.Log("[NetTest] will join " + args[i + 1]);
                }
            }
        }

        void Update()
        {
            // Unscaled time keeps the hook ticking even when the game's time scale is zero.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;

            // While a battle name is set and not yet joined, this branch always returns, so the
            // address join below never runs on that path.
            if (byBattle != null && !joined)
            {
                // The announcement path: sign in, find the named battle, join it with the Boneyards rules.
                if (!byLogin && Time.unscaledTime > 3f)
                {
                    byLogin = true;
                    Online.Login("ByTester", "", true, ok => Debug.Log("[NetTest] Boneyards login: " + ok + " (" + Online.Status + ")"));
                    return;
                }
                // Waits out sign-in and any pending Online call, and byJoining keeps a second join
                // from starting before the callback fires.
                if (!Online.SignedIn || Online.Busy || byJoining) return;

                Online.Battle target = Online.Battles.Find(x => x.name == byBattle);
                // An unlisted battle triggers a refresh and a retry on the next tick.
                if (target == null)
                {
                    Online.RefreshBattles();
                    Debug.Log("[NetTest] looking for '" + byBattle + "' (" + Online.Battles.Count + " listed " + Online.ListProblem + ")");
                    return;
                }

                byJoining = true;
                Online.SayInRoom("ByTester here, joining " + byBattle);
                Online.JoinBattle(target, "", ok =>
                {
                    // joined takes the callback's result, so a failed join clears byJoining and
                    // lets a later tick try again.
                    joined = ok;
                    byJoining = false;
                    Debug.Log("[NetTest] join battle '" + byBattle + "': " + ok + " " + NetSession.LastError);
                });
                return;
            }

            if (!joined && Time.unscaledTime > 3f)
            {
                // joined is set before the call, so the address join is attempted only once,
                // whatever it returns.
                joined = true;
                bool ok = NetSession.Instance.Join(address, "Tester", "");
                Debug.Log("[NetTest] join " + address + ": " + ok);
                return;
            }
            // Readies only after the lobby has assigned a seat and before the battle starts;
            // MySeat is zero-based, hence the +1 in the log.
            if (joined && !readied && Net.IsClient && NetLobby.Received && NetLobby.MySeat >= 0 && !Net.InBattle)
            {
                readied = true;
                NetLobby.Request("ready", 1);
                Debug.Log("[NetTest] in seat " + (NetLobby.MySeat + 1) + ", ready");
                return;
            }

            if (!Net.InBattle || !NetSync.Ready) return;
            if (started < 0) started = Time.unscaledTime;
            float t = Time.unscaledTime - started;
            int fac = Net.LocalFaction;
            // Rebuilt on every tick from Unit.All, skipping destroyed, dead or other-faction
            // units.
            List<Unit> mine = new List<Unit>();
            foreach (Unit u in Unit.All)
                if (u != null && u.faction == fac && u.IsAlive) mine.Add(u);

            if (t > 4f && step == 0 && mine.Count > 0)
            {
                step = 1;
                // A first unit at (10,0,20) sends the group to (16,0,24).
                Vector3 ground = mine[0].transform.position + new Vector3(6f, 0, 4f);
                Cmd.Order(mine, ground, false, 1.4f, false);
                Debug.Log("[NetTest] ordered " + mine.Count + " units to " + ground);
            }
            if (t > 8f && step == 1 && mine.Count > 0)
            {
                // step moves to 2 even when no constructor or barracks prefab exists, so training
                // is still looked for.
                step = 2;
                Constructor con = mine[0].GetComponent<Constructor>();
                Barracks barrack = BuildingRegistry.Instance ? BuildingRegistry.Instance.BarracksPrefab(fac) : null;
                if (con != null && barrack != null)
                {
                    BuildPlan plan = new BuildPlan { prefab = barrack, position = mine[0].transform.position + new Vector3(-8f, 0, 0), rotation = Quaternion.identity, faction = fac };
                    Cmd.BuildPlan(con, plan, false);
                    Debug.Log("[NetTest] build " + barrack.name + " at " + plan.position);
                }
            }
            // Checked on every tick until one of this faction's barracks is complete with
            // something to train; step 3 then ends the sequence.
            if (step == 2)
            {
                foreach (Barracks b in Barracks.All)
                {
                    if (b != null && b.faction == fac && b.IsComplete && b.Trainable.Length > 0)
                    {
                        bool okq = Cmd.Train(b, b.Trainable[0]);
                        Debug.Log("[NetTest] train " + b.Trainable[0] + " at " + b.name + ": " + okq);
                        step = 3;
                        break;
                    }
                }
            }

            // The status line appears on ticks where the whole-second part of t is a multiple of
            // five, e.g. t=10.3 logs and t=11.3 does not.
            if (Mathf.FloorToInt(t) % 5 == 0)
            {
                // Mana is logged as -1 when the faction has no pool.
                ManaPool p = ManaPool.For(fac);
                string first = mine.Count > 0 ? (mine[0].name + " at " + mine[0].transform.position + " hp " + mine[0].health + " puppet " + mine[0].IsPuppet) : "-";
                Debug.Log("[NetTest] t=" + t.ToString("0") + " units " + Unit.All.Count + " mine " + mine.Count
                          + " buildings " + TAKSuccessor.Buildings.Building.AllBuildings.Count + " mana " + (p ? p.mana : -1f).ToString("0") + " first " + first);
            }
        }
    }
}
