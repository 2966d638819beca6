using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using TAKSuccessor.RTS;
using TAKSuccessor.Maps;

namespace TAKSuccessor.Networking
{
    /// <summary>The pre-game room. The host owns the truth; what it puts in `MatchSettings`
    /// at the end is exactly what every machine ends up playing.</summary>
    public static class NetLobby
    {
        public const ulong NoOwner = unchecked((ulong)-1);

        /// <summary>The team of a human who only watches.</summary>
        public const int WatchTeam = 0;

        public class Seat
        {
            public SlotType type = SlotType.Closed;
            public ulong owner = NoOwner;
            public string name = "";
            public int race;
            public int color;

            /// <summary>0 only watches; anything else is a team number.</summary>
            public int team = 1;

            public bool ready;
            public bool Human => type == SlotType.Human;
        }
        public static readonly Seat[] Seats = new Seat[Players.MaxPlayers];

        public static string GameName = "";
        public static string Password = "";
        public static string Map = "";
        public static string MyName = "";
        public static bool MonarchExpendable = true;
        public static bool StartWithArmy;

        /// <summary>The name each connecting player will take - their own, not the host's.</summary>
        public static readonly Dictionary<ulong, string> PendingName = new Dictionary<ulong, string>();

        public static readonly List<string> Chat = new List<string>();

        public static bool Hosting;
        public static bool Joining;

        /// <summary>True once this machine has had the room from the host.</summary>
        public static bool Received;

        /// <summary>True while another player could still take a seat: an open one, or a
        /// computer's seat on the map.</summary>
        public static bool HasFreeSeat()
        {
            for (int i = 0; i < Seats.Length; i++)
                if (Seats[i].type == SlotType.Closed
                    || (Usable(i) && Seats[i].type == SlotType.AI))
                    return true;
            return false;
        }

        /// <summary>Everything that changes shows up here, so the host side and the guest side
        /// cannot drift apart - one is just where Changed is raised.</summary>
        public static event Action Changed;
        public static event Action BattleStarting;

        static NetLobby()
        {
            for (int i = 0; i < Seats.Length; i++) Seats[i] = new Seat();
        }

        public static void Reset()
        {
            Joining = Hosting = Received = false;
            PendingName.Clear();
            Chat.Clear();
            for (int i = 0; i < Seats.Length; i++) Seats[i] = new Seat();
            Changed?.Invoke();
        }

        /// <summary>The seat this machine is sitting in, -1 before the host says so.</summary>
        public static int MySeat
        {
            get
            {
                ulong me = Net.LocalId;
                for (int i = 0; i < Seats.Length; i++)
                    if (Seats[i].Human && Seats[i].owner == me) return i;
                return -1;
            }
        }

        // ---------------------------------------------------------------- queries

        /// <summary>A battle needs at least two players.</summary>
        const int MinHumans = 2;

        /// <summary>The size of the current map - the only number a slot can have.</summary>
        static int SeatCount => MatchSettings.SlotCount;

        /// <summary>A seat you can actually start from - inside the map, and on a named start.</summary>
        static bool Usable(int i) => i < SeatCount && MapLoader.HasStart(i);

        /// <summary>A human on the watching team - or sitting outside the map - plays no game.</summary>
        public static bool IsWatching(int i)
        {
            // Out-of-range indices, including the -1 from MySeat before seating, count as not
            // watching instead of throwing.
            return i >= 0 && i < Seats.Length && Seats[i].Human && (Seats[i].team == WatchTeam || !Usable(i));
        }

        /// <summary>A seat that takes part in the battle. Watching neither fights nor counts.</summary>
        public static bool IsPlaying(int i) => Seats[i].type != SlotType.Closed && !IsWatching(i);

        /// <summary>Everyone in the room, spectators included.</summary>
        public static int HumanCount
        {
            get { int n = 0; foreach (var s in Seats) if (s.Human) n++; return n; }
        }

        public static int PlayerCount
        {
            get { int n = 0; for (int i = 0; i < Seats.Length; i++) if (IsPlaying(i)) n++; return n; }
        }

        public static bool AllReady
        {
            get
            {
                int playing = 0;
                for (int i = 0; i < Seats.Length; i++)
                {
                    var s = Seats[i];
                    if (s.type == SlotType.Closed) continue;
                    // The host's own seat is always ready. Only guests have to confirm.
                    if (s.Human && s.owner != NetworkManager.ServerClientId && !s.ready) return false;
                    if (IsWatching(i)) continue;
                    // A non-watching seat outside the map blocks the start rather than being
                    // silently dropped.
                    if (!Usable(i)) return false;   // sat on a start the map does not have
                    playing++;
                }
                // Only seats that actually play count toward the minimum. Watchers and the ready
                // host do not make a battle by themselves.
                return playing >= MinHumans;
            }
        }

        // ---------------------------------------------------------------- host side

        /// <summary>Host clicks Host game: the host sits in seat 0, the rest start closed.</summary>
        public static void BeginHosting(string playerName, string gameName, string password)
        {
            Reset();
            Hosting = Received = true;        // its own lobby and its own settings, from the first frame
            MyName = playerName;
            GameName = gameName;
            Password = password ?? "";
            var ms = MatchSettings.Instance;
            Map = MapLibrary.Selected ?? "";
            MonarchExpendable = ms == null || ms.monarchExpendable;
            StartWithArmy = ms != null && ms.startWithArmy;

            for (int i = 0; i < Seats.Length; i++)
            {
                var s = Seats[i];
                var def = Players.Slot(i);
                s.race = (int)def.race;
                s.color = def.color;
                s.team = def.team;

                if (i == 0)
                {                      // the host's own seat
                    s.type = SlotType.Human;
                    s.owner = NetworkManager.ServerClientId;
                    s.name = playerName;
                    s.ready = true;
                }
                else
                {                      // the rest start closed
                    s.type = SlotType.Closed;
                    s.owner = NoOwner;
                    s.name = "";
                    s.ready = false;
                }
            }
            Changed?.Invoke();
        }

        public static void HostPlayerJoined(ulong id)
        {
            if (id == NetworkManager.ServerClientId) return;
            // An open start on the map first, then an open seat off it, then a computer's start.
            int seat = -1;
            // The first and third passes stop at SeatCount, because Usable is false beyond it
            // anyway.
            for (int i = 0; i < SeatCount; i++)
                if (Usable(i) && Seats[i].type == SlotType.Closed) { seat = i; break; }
            if (seat < 0)
                for (int i = 0; i < Seats.Length; i++)
                    if (!Usable(i) && Seats[i].type == SlotType.Closed) { seat = i; break; }
            if (seat < 0)
                for (int i = 0; i < SeatCount; i++)
                    if (Usable(i) && Seats[i].type == SlotType.AI) { seat = i; break; }
            // If there are no open seats and no computer seats on the map, the player is
            // disconnected, not left in limbo.
            if (seat < 0) { Kick(id, "The game is full."); return; }
            var s = Seats[seat];
            s.type = SlotType.Human;
            s.owner = id;
            s.ready = false;
            // A seat outside the map only watches; one on the map that was left watching gets
            // a team of its own.
            if (!Usable(seat)) s.team = WatchTeam;
            else if (s.team == WatchTeam)
            {
                // A seat that was watching gets its own seat number as a team. Seat 2 becomes team
                // 3. The clamp keeps the result within 1..8.
                s.team = Mathf.Clamp(seat + 1, 1, Players.MaxTeams);
            }
            // Their own name if they gave one, or an anonymous "Player 3" - but never silence,
            // because a blank name still took a room seat and an in-game faction.
            s.name = PendingName.TryGetValue(id, out string given) && !string.IsNullOrWhiteSpace(given)
                ? given.Trim() : $"Player {seat + 1}";
            // The pending name is used only once, so a later reconnect with the same id does not
            // reuse a stale name.
            PendingName.Remove(id);
            // A computer's seat handed to a human keeps its colour unless another open seat
            // already has that colour.
            s.color = FreeColor(seat, s.color);
            AddChat($"{s.name} joined.");
            Broadcast();
        }

        /// <summary>Before a battle: the seat empties out. During one, the seat loses its owner
        /// and the battle carries on without them.</summary>
        public static void HostPlayerLeft(ulong id)
        {
            for (int i = 0; i < Seats.Length; i++)
            {
                var s = Seats[i];
                if (!s.Human || s.owner != id) continue;
                AddChat($"{s.name} left.");
                // During a battle, the seat keeps its faction so the game can go on. In the lobby
                // it is rebuilt as closed, but it keeps its race, colour and team.
                if (Net.InBattle) { s.owner = NoOwner; NetSync.PlayerDropped(i); }
                else Seats[i] = new Seat { race = s.race, color = s.color, team = s.team };
            }
            Broadcast();
        }

        static void Kick(ulong id, string why)
        {
            NetworkManager.Singleton.DisconnectClient(id, why);
        }

        static int FreeColor(int seat, int wanted)
        {
            bool Taken(int c)
            {
                for (int i = 0; i < Seats.Length; i++)
                    if (i != seat && Seats[i].type != SlotType.Closed && Seats[i].color == c) return true;
                return false;
            }
            // If the whole palette is taken, the wanted colour is returned even though another
            // seat already has it.
            if (!Taken(wanted)) return wanted;
            for (int c = 0; c < Players.Palette.Length; c++) if (!Taken(c)) return c;
            return wanted;
        }

        // ---------------------------------------------------------------- everyone

        /// <summary>Host-side change to any seat's parameter.</summary>
        public static void HostCycle(int seat, string what, int d)
        {
            if (!Net.IsHost) return;
            var s = Seats[seat];
            if (what == "who")
            {
                // "who" only switches between computer and closed. A human seat is never closed
                // from here.
                if (s.Human) return;   // the host never throws a player out by accident
                s.type = s.type == SlotType.AI ? SlotType.Closed : SlotType.AI;
                s.name = s.type == SlotType.AI ? "Computer" : "";
                s.ready = s.type == SlotType.AI;
                if (s.type == SlotType.AI) s.color = FreeColor(seat, s.color);
            }
            else
            {
                Change(s, seat, what, d);
            }
            Broadcast();
        }

        /// <summary>A seat that is open, and the right kind of start for what was asked for.
        /// `withStart` true is the map's own start, false is an extra beyond it.</summary>
        static int FreeSeat(bool withStart)
        {
            for (int i = 0; i < Seats.Length; i++)
                if (Seats[i].type == SlotType.Closed && Usable(i) == withStart) return i;
            return -1;
        }

        /// <summary>Hand a human from one seat to another, taking their team with them. Only ever
        /// called when a human starts or stops watching - the ordinary moves just change teams
        /// in place.</summary>
        static void MoveSeat(int from, int to)
        {
            var s = Seats[from];
            Seats[to] = s;
            // The emptied seat keeps its place on the table; whoever sits there names a team then.
            Seats[from] = new Seat { race = s.race, color = s.color, team = Mathf.Clamp(from + 1, 1, Players.MaxTeams) };
        }

        static void Change(Seat s, int seat, string what, int d)
        {
            switch (what)
            {
                case "race": s.race = (s.race + d + Races.Count) % Races.Count; break;

                case "team":
                    // A computer always has a team from 1 to 8; only a human can watch.
                    if (!s.Human) { s.team = ((Mathf.Max(1, s.team) - 1 + d + Players.MaxTeams) % Players.MaxTeams) + 1; break; }
                    // 0..8, where 0 is watching. A seat on the map cycles through all of them;
                    // one off the map comes back at the first or the last team.
                    int t = Usable(seat) ? (s.team + d + Players.MaxTeams + 1) % (Players.MaxTeams + 1) : (d > 0 ? 1 : Players.MaxTeams);
                    // Turning to watch moves the human to an open seat off the map, if there is
                    // one. Otherwise they stay where they are, on team 0.
                    if (t == WatchTeam && Usable(seat))
                    {
                        int free = FreeSeat(withStart: false);
                        if (free >= 0) MoveSeat(seat, free);
                    }
                    else if (t != WatchTeam && !Usable(seat))
                    {
                        // Leaving the watchers needs a start to play from.
                        int vacant = FreeSeat(withStart: true);
                        if (vacant < 0)
                        {
                            // With no open start, the human stays among the watchers rather than
                            // taking a seat the map cannot place.
                            t = WatchTeam;
                            AddChat("No free start to play from.");
                        }
                        else MoveSeat(seat, vacant);
                    }
                    // `s` is the Seat object itself, so after MoveSeat the new team lands in the
                    // seat the human was moved to.
                    s.team = t;
                    break;

                case "color":
                {
                    int n = Players.Palette.Length, c = s.color;
                    // The loop tries at most one full turn of the palette. If every colour is
                    // taken, it ends on the last one it tried, which may clash.
                    for (int step = 0; step < n; step++)
                    {
                        c = (c + d + n) % n;
                        bool taken = false;
                        for (int j = 0; j < Seats.Length; j++)
                            if (j != seat && Seats[j].type != SlotType.Closed && Seats[j].color == c) taken = true;
                        if (!taken) break;
                    }
                    s.color = c;
                    break;
                }

                case "ready": s.ready = !s.ready; break;
            }
        }

        /// <summary>Host decides: changing either option takes everyone back out of Ready.</summary>
        public static void HostSetOptions(bool monarchExpendable, bool startWithArmy)
        {
            if (!Net.IsHost) return;
            // If nothing changed, the call returns early, so re-applying the same options does not
            // knock everyone out of Ready.
            if (MonarchExpendable == monarchExpendable && StartWithArmy == startWithArmy) return;
            MonarchExpendable = monarchExpendable;
            StartWithArmy = startWithArmy;
            UnreadyAll();
            Broadcast();
        }

        /// <summary>Host switched map (and the lobby rebuilt). The headcount changes with it, so
        /// the same people are put back in sensible positions before anyone is asked to confirm.</summary>
        public static void HostMapChanged()
        {
            if (!Net.IsHost) return;
            Map = MapLibrary.Selected ?? "";
            // A computer on a seat the map no longer has is closed; a human there is left watching.
            for (int i = 0; i < Seats.Length; i++)
            {
                // A closed seat keeps its race, colour and team, ready for whoever opens it later.
                if (!Usable(i) && Seats[i].type == SlotType.AI) { Seats[i].type = SlotType.Closed; Seats[i].name = ""; }
                if (!Usable(i) && Seats[i].Human) Seats[i].team = WatchTeam;
            }
            // The host's own seat stays ready. Every guest has to confirm again on the new map.
            UnreadyAll();
            Broadcast();
        }

        static void UnreadyAll()
        {
            foreach (var s in Seats) if (s.Human && s.owner != NetworkManager.ServerClientId) s.ready = false;
        }

        public static void BeginJoining(string playerName)
        {
            Reset();
            Joining = true;
            MyName = playerName;
            Changed?.Invoke();
        }

        /// <summary>A player asking to change its own seat. The host is the only one allowed to
        /// decide, so a guest's click becomes a request rather than a direct edit.</summary>
        public static void Request(string what, int d)
        {
            if (Net.IsHost)
            {
                int seat = MySeat;
                // The host applies its own change directly, just as it would a guest's request.
                if (seat >= 0) { Change(Seats[seat], seat, what, d); Broadcast(); }
                return;
            }
            var w = Net.Begin(Net.Msg.LobbyRequest, 256);
            Net.Write(ref w, what);
            w.WriteValueSafe(d);
            Net.SendToHost(w);
            w.Dispose();
        }

        public static void Say(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            if (Net.IsHost) { AddChat($"{MyName}: {text}"); Broadcast(); return; }
            var w = Net.Begin(Net.Msg.Chat, 256);
            Net.Write(ref w, text);
            Net.SendToHost(w);
            w.Dispose();
        }

        static void AddChat(string line)
        {
            Chat.Add(line);
            while (Chat.Count > 40) Chat.RemoveAt(0);
        }

        // ---------------------------------------------------------------- wire

        public static void RegisterHandlers()
        {
            Net.On(Net.Msg.Lobby, (_, r) => { if (Net.IsHost) return; Read(ref r); Received = true; Changed?.Invoke(); });

            // Host side: a guest asking for a change. The host applies it and tells everyone -
            // that is the entire authority model.
            Net.On(Net.Msg.LobbyRequest, (sender, r) =>
            {
                // During a battle the room is frozen, so a late request cannot rewrite settings
                // that are already being played.
                if (!Net.IsHost || Net.InBattle) return;
                string what = Net.ReadString(ref r);
                r.ReadValueSafe(out int d);
                for (int i = 0; i < Seats.Length; i++)
                {
                    // The sender edits only the seat it owns. A sender with no human seat falls
                    // through and nothing is broadcast.
                    if (!Seats[i].Human || Seats[i].owner != sender) continue;
                    // A guest's step is clamped to -1..1, so a crafted request can only move one
                    // notch at a time. The modulo sums in Change also rely on that, for example
                    // (race + d + Races.Count) % Races.Count stays non-negative only while d >= -Races.Count.
                    Change(Seats[i], i, what, Mathf.Clamp(d, -1, 1));
                    Broadcast();
                    return;
                }
            });

            Net.On(Net.Msg.Chat, (sender, r) =>
            {
                if (!Net.IsHost) return;
                string text = Net.ReadString(ref r);
                string who = "?";
                // The last matching seat wins. An unknown sender shows as "?".
                foreach (var s in Seats) if (s.Human && s.owner == sender) who = s.name;
                // Incoming chat is cut to 120 characters before it joins the log, which bounds
                // what each Broadcast has to carry.
                AddChat($"{who}: {(text.Length > 120 ? text.Substring(0, 120) : text)}");
                Broadcast();
            });

            Net.On(Net.Msg.Start, (_, r) =>
            {
                if (Net.IsHost) return;
                Read(ref r);
                // The room arrives again with Start, so a guest who missed the last Lobby message
                // still plays the host's final settings.
                Received = true;                   // the whole point of this message
                BattleStarting?.Invoke();
            });

            NetSync.RegisterHandlers();
            NetOrders.RegisterHandlers();
        }

        /// <summary>Host pushes the whole room to everyone. Small enough that fine-grained
        /// messages would only buy bugs.</summary>
        public static void Broadcast()
        {
            // Listeners run on every machine. Only the host goes on to send.
            Changed?.Invoke();
            if (!Net.IsHost) return;
            var w = Net.Begin(Net.Msg.Lobby, 1024);
            Write(ref w);
            // NoOwner is used as the excluded client id, and no real client has that id, so every
            // client receives the message.
            Net.SendToAll(w, NoOwner);
            w.Dispose();
        }

        public static void HostStart()
        {
            if (!Net.IsHost) return;
            var w = Net.Begin(Net.Msg.Start, 1024);
            Write(ref w);
            Net.SendToAll(w, NoOwner);
            w.Dispose();
            // The host raises the event only after sending, so guests get the final room before
            // the host moves on.
            BattleStarting?.Invoke();
        }

        static void Write(ref FastBufferWriter w)
        {
            Net.Write(ref w, GameName);
            Net.Write(ref w, Map);
            w.WriteValueSafe(MonarchExpendable);
            w.WriteValueSafe(StartWithArmy);
            // Every field below is cut to a byte, so race, color and team must stay within 0..255
            // and at most 255 seats or 255 chat lines fit. The chat cap of 40 keeps the count well
            // inside that.
            w.WriteValueSafe((byte)Seats.Length);
            foreach (var s in Seats)
            {
                w.WriteValueSafe((byte)s.type);
                w.WriteValueSafe(s.owner);
                Net.Write(ref w, s.name);
                w.WriteValueSafe((byte)s.race);
                w.WriteValueSafe((byte)s.color);
                w.WriteValueSafe((byte)s.team);
                w.WriteValueSafe(s.ready);
            }
            // Chat goes out as a byte count. The 40-line cap in AddChat keeps it far below 256.
            w.WriteValueSafe((byte)Chat.Count);
            foreach (var line in Chat) Net.Write(ref w, line);
        }

        static void Read(ref FastBufferReader r)
        {
            GameName = Net.ReadString(ref r);
            Map = Net.ReadString(ref r);
            r.ReadValueSafe(out MonarchExpendable);
            r.ReadValueSafe(out StartWithArmy);
            r.ReadValueSafe(out byte n);
            for (int i = 0; i < n; i++)
            {
                // The local Seat objects are updated in place, not replaced, so anything holding a
                // reference to Seats[i] sees the new values.
                var s = i < Seats.Length ? Seats[i] : new Seat();
                r.ReadValueSafe(out byte type);
                r.ReadValueSafe(out s.owner);
                s.name = Net.ReadString(ref r);
                r.ReadValueSafe(out byte race);
                r.ReadValueSafe(out byte color);
                r.ReadValueSafe(out byte team);
                r.ReadValueSafe(out s.ready);
                // Seats past the local array length are still read into a throwaway Seat, so the
                // reader stays aligned with the fields the writer sent. A host with more seats
                // than this machine does not shift the chat that follows.
                s.type = (SlotType)type; s.race = race; s.color = color; s.team = team;
            }
            r.ReadValueSafe(out byte chatN);
            Chat.Clear();
            for (int i = 0; i < chatN; i++) Chat.Add(Net.ReadString(ref r));
        }

        /// <summary>One line per game, for LAN discovery: version | game name | host name | map |
        /// players | starts | status | monarch | password.</summary>
        public static string Announcement()
        {
            // The pipe is the field separator, so any pipe inside a free-text field becomes a
            // slash to keep nine fields.
            static string Clean(string s) => (s ?? "").Replace('|', '/');
            string mapName = MapLoader.Current != null ? MapLoader.Current.name : "Test battlefield";
            int eligible = 0;
            // This counts only the starts the map actually has, not the eight room seats.
            for (int i = 0; i < SeatCount; i++) if (Usable(i)) eligible++;
            return string.Join("|", Net.Version, Clean(GameName), Clean(MyName), Clean(mapName),
                PlayerCount, eligible, Net.InBattle ? "In battle" : "Waiting",
                MonarchExpendable ? "1" : "0", string.IsNullOrEmpty(Password) ? "0" : "1");
        }

        /// <summary>Copies the room into the match settings, and works out which faction this
        /// machine plays - or that it only watches.</summary>
        public static void ApplyTo(MatchSettings ms)
        {
            ms.monarchExpendable = MonarchExpendable;
            ms.startWithArmy = StartWithArmy;
            for (int i = 0; i < Seats.Length && i < ms.slots.Length; i++)
            {
                var s = Seats[i];
                var slot = ms.slots[i];
                // A watching human takes no faction in the battle.
                slot.type = IsWatching(i) ? SlotType.Closed : s.type;
                slot.race = Races.FromIndex(s.race);
                slot.color = s.color;
                slot.team = s.team;
            }
            int me = MySeat;
            Net.Watching = IsWatching(me);
            // A seat of -1 that is not watching is read as faction 0.
            Net.LocalFaction = Net.Watching ? -1 : Mathf.Max(0, me);
        }
    }
}
