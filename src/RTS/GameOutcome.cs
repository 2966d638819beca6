using System;
using System.Collections.Generic;
using TAKSuccessor.Buildings;
using TAKSuccessor.Networking;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// Decides who is out and who wins. A side is out when its Monarch falls while Monarchs are
    /// not expendable (<see cref="MatchSettings.monarchExpendable"/>), or when it has nothing left
    /// to fight with: no living unit and no finished Barracks to train one. Once a side is out, the
    /// match is over if the players left all stand on one team (that team wins) or none is left
    /// (a draw). The host, or a game offline, decides and sends each change to the joined PCs
    /// (<see cref="NetSync.SendOutcome"/>); a joined PC applies the host's result (<see cref="NetApply"/>).
    /// </summary>
    public class GameOutcome : MonoBehaviour
    {
        public static GameOutcome Instance { get; private set; }

        /// <summary>Raised once for each side that is out, with its faction.</summary>
        public static event Action<int> PlayerDefeated;

        /// <summary>The side this PC plays (set by NetSync).</summary>
        public int localFaction;

        [Tooltip("Seconds between two checks of what each side has left.")]
        public float checkInterval = 0.5f;

        /// <summary>True once the match is decided.</summary>
        public bool IsOver { get; private set; }
        /// <summary>The sides that are out, in the order they went.</summary>
        public List<int> Defeated { get; } = new List<int>();
        /// <summary>A faction of the winning team; -1 for a draw or while the match goes on.</summary>
        public int Winner { get; private set; } = -1;
        /// <summary>The winning team (1 to <see cref="Players.MaxTeams"/>); 0 for a draw or none.</summary>
        public int WinnerTeam { get; private set; }
        /// <summary>The match is over and the local side's team won (teammates out before still share it).</summary>
        public bool LocalWon => IsOver && WinnerTeam > 0 && Players.TeamOf(localFaction) == WinnerTeam;
        /// <summary>The local side is out.</summary>
        public bool LocalBeaten => Defeated.Contains(localFaction);

        // Sides whose Monarch fell while Monarchs are not expendable, until the next check.
        readonly List<int> fallen = new List<int>();
        float nextCheck;

        /// <summary>Shows a line on screen (and in the log), whoever's it is.</summary>
        public static void Announce(string text, Color color)
        {
            // ScreenMessage has one colour of its own, so the colour is not shown.
            ScreenMessage.Show(text, 4f);
            Debug.Log("[Outcome] " + text);
        }

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
        void OnEnable() { Monarch.Fallen += OnMonarchFallen; }
        void OnDisable() { Monarch.Fallen -= OnMonarchFallen; }

        void OnMonarchFallen(Monarch m)
        {
            // Expendable: he can be revived at a Barracks, so his death alone loses nothing.
            if (MatchSettings.MonarchExpendable || !Net.Authority) return;
            fallen.Add(m.Faction);
            nextCheck = 0f;
        }

        void Update()
        {
            // A joined PC waits for the host's word, and nothing is decided during setup.
            if (IsOver || !Net.Authority || MatchSettings.InSetup || Time.time < nextCheck) return;
            nextCheck = Time.time + checkInterval;
            bool changed = false;
            for (int f = 0; f < Players.MaxPlayers; f++)
            {
                if (!Players.Active(f) || Defeated.Contains(f)) continue;
                if (fallen.Contains(f) || !HasForces(f)) { Out(f); changed = true; }
            }
            fallen.Clear();
            // The end is only looked for after a side went out, so a match begun by one team
            // alone runs on.
            if (!changed) return;
            int first = -1;
            bool oneTeam = true;
            for (int f = 0; f < Players.MaxPlayers; f++)
            {
                if (!Players.Active(f) || Defeated.Contains(f)) continue;
                if (first < 0) first = f;
                else if (Players.TeamOf(f) != Players.TeamOf(first)) oneTeam = false;
            }
            if (oneTeam) End(first);
            NetSync.SendOutcome(this);
        }

        /// <summary>A joined PC takes the host's result: new sides out, then the end.</summary>
        public void NetApply(List<int> defeated, bool over, short winner)
        {
            foreach (int f in defeated)
                if (!Defeated.Contains(f)) Out(f);
            if (over && !IsOver) End(winner);
        }

        /// <summary>A living unit, or a finished Barracks (Stables and Workshops too) to train one;
        /// things leaving the command count no more.</summary>
        static bool HasForces(int f)
        {
            foreach (var u in Unit.All)
                if (u && u.faction == f && u.IsAlive && !LeaveCommand.IsLeaving(u)) return true;
            foreach (var b in Barracks.All)
                if (b && b.faction == f && b.IsAlive && b.IsComplete && !LeaveCommand.IsLeaving(b)) return true;
            return false;
        }

        void Out(int f)
        {
            Defeated.Add(f);
            PlayerDefeated?.Invoke(f);
            Announce(Players.NameOf(f) + " has been defeated", Players.ColorOf(f));
        }

        void End(int winner)
        {
            IsOver = true;
            Winner = winner;
            WinnerTeam = winner >= 0 ? Players.TeamOf(winner) : 0;
            // The same words as the outcome screen, for a PC without its art.
            Announce(Winner < 0 ? "Draw" : Net.Watching ? $"Team {WinnerTeam} wins" : LocalWon ? "Victory" : "Defeat",
                     Winner < 0 ? Color.white : Players.ColorOf(Winner));
        }
    }
}
