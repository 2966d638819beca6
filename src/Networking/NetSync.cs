using System.Collections.Generic;
using TAKSuccessor.Buildings;
using TAKSuccessor.Economy;
using TAKSuccessor.RTS;
using TAKSuccessor.Skills;
using TAKSuccessor.Units;
using Unity.Netcode;
using UnityEngine;

namespace TAKSuccessor.Networking
{
    /// <summary>
    /// Keeps the games on every PC the same, using Netcode's plain messages.
    /// The host decides and a joined PC only shows.
    ///
    /// How it plays:
    ///  - Both sides load the same level. What is there at the start is sorted
    ///    the same way and numbered, so each thing has the same number everywhere.
    ///  - On a joined PC the units are puppets and the enemy AI is off.
    ///  - Whatever the host adds later gets a number and is announced. Attacks,
    ///    casts, deaths and boarding go out as events. About ten times a second,
    ///    a snapshot of units, buildings and mana follows.
    ///  - A joined PC that hears nothing from the host for a while leaves.
    /// </summary>
    public static class NetSync
    {
        /// <summary>Both sides are here and the game is running.</summary>
        public static bool Ready => assigned;

        static bool assigned;
        static float nextSnapshot;
        static int startCount;
        static bool quitting;

        const byte EvAttack = 1, EvCast = 2, EvSpell = 3, EvDeath = 4, EvGone = 5,
                   EvBoard = 6, EvUnboard = 7;

        // What kind of living thing a start item is.
        const byte SpUnit = 1, SpBuilding = 2, SpSite = 3, SpExtractor = 4;

        /// <summary>A place to look things up by.</summary>
        static readonly Dictionary<int, NetId> byId = new();
        static int nextId = 1000000;
        static float lastSnapshot;
        const float HostSilence = 6f;          // this long without the host is too long
        static int assignAtFrame = -1;         // the frame the battle begins, for both sides
        static bool warnedStart;               // the start didn't match the host's
        static readonly List<Ev> pendingEvents = new();
        static readonly List<Component> fresh = new();
        static Dictionary<string, Building> buildingPrefabs;

        public static int IdOf(object o)
        {
            Component c = o as Component;
            if (c == null) return 0;
            NetId n = c.GetComponent<NetId>();
            return n != null ? n.id : 0;
        }

        /// <summary>the thing in our world with that number, if it's here yet</summary>
        public static T Find<T>(int id) where T : Component
        {
            if (id == 0) return null;
            if (!byId.TryGetValue(id, out NetId n) || n == null) return null;
            return n.GetComponent<T>();
        }

        /// <summary>a unit or building, by number</summary>
        public static IDamageable FindTarget(int id)
        {
            Unit u = Find<Unit>(id);
            if (u != null) return u;
            return Find<Building>(id);
        }

        static void Register(GameObject go, int id)
        {
            NetId n = go.GetComponent<NetId>();
            if (n == null) n = go.AddComponent<NetId>();
            // The old number is dropped only if it still points at this very NetId, so renumbering
            // never removes another object's entry.
            if (n.id != 0 && byId.TryGetValue(n.id, out NetId cur) && cur == n)
                byId.Remove(n.id);
            n.id = id;
            byId[id] = n;
        }

        /// <summary>so the other side can let it go too</summary>
        internal static void Forget(NetId n)
        {
            // Only the entry that still belongs to this NetId is removed; a stale or renumbered
            // one leaves the map alone and sends nothing.
            if (n.id == 0 || !byId.TryGetValue(n.id, out NetId cur) || cur != n) return;
            byId.Remove(n.id);
            // While the application quits every object is torn down, so no gone events are queued
            // for that.
            if (Net.IsHost && Net.InBattle && !quitting)
                pendingEvents.Add(new Ev { type = EvGone, a = n.id });
        }

        /// <summary>called as each match starts</summary>
        public static void BeginBattle()
        {
            byId.Clear();
            pendingEvents.Clear();
            assigned = false;
            // a little late, so every object on either side has started and
            // woken up, and everything is sorted the same way before the numbers go on
            assignAtFrame = Time.frameCount + 2;
            nextId = 1000000;
            NetOrders.ResetPlans();
            // on a joined PC, things only show the host's game
            Net.Puppet = Net.IsClient;
            Runner.Ensure();

            int seat = Net.LocalFaction;
            foreach (var s in Object.FindObjectsByType<SelectionManager>(
                FindObjectsSortMode.None))
                s.localFaction = seat;
            foreach (var m in Object.FindObjectsByType<Minimap>(FindObjectsSortMode.None))
                m.localFaction = seat;
            foreach (var a in Object.FindObjectsByType<AlertSystem>(FindObjectsSortMode.None))
                a.localFaction = seat;
            foreach (var f in Object.FindObjectsByType<FogOfWar>(FindObjectsSortMode.None))
                f.localFaction = seat;
            foreach (var o in Object.FindObjectsByType<GameOutcome>(FindObjectsSortMode.None))
                o.localFaction = seat;
            // the AI runs on the host only
            if (Net.IsClient)
                foreach (var e in Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
                    e.enabled = false;
            if (Net.Watching)
                foreach (var f in Object.FindObjectsByType<FogOfWar>(FindObjectsSortMode.None))
                    f.revealAll = true;   // a watcher sees the whole map
            Debug.Log(Net.Watching
                ? $"[Net] Battle started: this PC watches ({(Net.IsHost ? "host" : "joined")})."
                : $"[Net] Battle started: this PC plays seat {seat + 1} ({(Net.IsHost ? "host" : "joined")}).");
        }

        static void AssignStart()
        {
            assigned = true;
            var all = new List<(Component c, string key)>();
            foreach (var u in Unit.All)
                if (u != null && u.IsAlive) all.Add((u, Key(u, "U")));
            foreach (var b in Building.AllBuildings)
                if (b != null) all.Add((b, Key(b, "B")));
            // Ordinal comparison keeps the order the same on every PC whatever the culture
            // settings; a culture-aware sort could number things differently on each side.
            all.Sort((x, y) => string.CompareOrdinal(x.key, y.key));
            // Start numbers run from 1 up, well below the 1000000 where later numbers begin, so
            // the two ranges never meet.
            for (int i = 0; i < all.Count; i++) Register(all[i].c.gameObject, i + 1);
            startCount = all.Count;

            // a viewer's own things don't fight or move on their own: the host's
            // copies of them are what all the PCs show
            if (Net.IsClient)
                foreach (var u in Unit.All)
                    if (u != null) u.BecomePuppet();

            Debug.Log($"[Net] {all.Count} units and buildings at the start.");

            // the view starts on the player's own monarch - or, for a watcher,
            // on the first monarch found
            var d = Monarch.For(Net.LocalFaction);
            if (d == null && Net.Watching)
                for (int s = 0; s < Players.MaxPlayers && d == null; s++) d = Monarch.For(s);
            var selection = Object.FindFirstObjectByType<SelectionManager>();
            if (d != null && selection != null) selection.FocusOn(d.transform.position);
        }

        /// <summary>A key both sides work out the same way: kind, faction,
        /// position and name. Sorted by it, each thing gets the same number
        /// on either PC.</summary>
        static string Key(Component c, string kind)
        {
            Vector3 p = c.transform.position;
            int fa = c is Unit u ? u.faction : (c as Building)?.faction ?? 0;
            // Positions are rounded to tenths and shifted by 100000 so negative coordinates stay
            // positive and sort as text; x = -3.26 becomes 99967, padded to seven digits.
            return string.Format("{0}{1:D2}{2:D7}{3:D7}{4}",
                kind, fa, Mathf.RoundToInt(p.x * 10) + 100000,
                Mathf.RoundToInt(p.z * 10) + 100000, c.name);
        }

        /// <summary>a seat's player left the battle - everybody is told</summary>
        public static void PlayerDropped(int seat)
        {
            Debug.Log($"[Net] Seat {seat + 1} left the battle.");
            // A seat outside the lobby or with no name falls back to a numbered label.
            string who = seat >= 0 && seat < NetLobby.Seats.Length
                       && !string.IsNullOrEmpty(NetLobby.Seats[seat].name)
                       ? NetLobby.Seats[seat].name : $"Player {seat + 1}";
            GameOutcome.Announce(NetLobby.IsWatching(seat)
                ? who + " stopped watching."
                : who + " left the battle - their side stands still.",
                Players.ColorOf(seat));
        }

        /// <summary>host and in a battle</summary>
        static bool HostBattle => Net.IsHost && Net.InBattle && assigned;

        // ---- events, told straight away ----

        /// <summary>a unit attacked a unit or a building</summary>
        public static void Attacked(Unit u, IDamageable target)
        {
            if (!HostBattle) return;
            pendingEvents.Add(new Ev { type = EvAttack, a = IdOf(u), b = IdOf(target) });
        }

        /// <summary>a unit cast a skill at a place or a target</summary>
        public static void Cast(Unit u, string skillId, Vector3 point, IDamageable target)
        {
            if (!HostBattle) return;
            pendingEvents.Add(new Ev { type = EvCast, a = IdOf(u), b = IdOf(target), p = point, s = skillId });
        }

        /// <summary>an earth shatter was cast</summary>
        public static void Spell(Unit u, Vector3 point, Unit target)
        {
            if (!HostBattle) return;
            pendingEvents.Add(new Ev { type = EvSpell, a = IdOf(u), b = IdOf(target), p = point });
        }

        /// <summary>a unit got in a transport, or left one - the guest's own
        /// copy follows, instead of one from the snapshot that would be too late</summary>
        public static void Boarded(Unit u, Unit transport, bool aboard)
        {
            if (!HostBattle) return;
            int a = IdOf(u);
            if (a != 0) pendingEvents.Add(new Ev
                { type = aboard ? EvBoard : EvUnboard, a = a, b = IdOf(transport) });
        }

        /// <summary>a unit died or a building went down</summary>
        public static void Died(Component c, Unit killer)
        {
            if (!HostBattle) return;
            int id = IdOf(c);
            if (id != 0) pendingEvents.Add(new Ev { type = EvDeath, a = id, b = IdOf(killer) });
        }

        // ---- the host's scan, every frame ----

        /// <summary>anything new gets a number and is told about, once</summary>
        static void ScanNew()
        {
            fresh.Clear();
            foreach (var b in Building.AllBuildings)
                if (b != null && b.GetComponent<NetId>() == null) fresh.Add(b);
            foreach (var u in Unit.All)
                if (u != null && u.GetComponent<NetId>() == null) fresh.Add(u);
            if (fresh.Count == 0) return;
            // The capacity is only a starting guess of 256 bytes each; the safe writes grow it if
            // needed.
            var w = Net.Begin(Net.Msg.Spawn, 256 * fresh.Count);
            // The count is a ushort, so more than 65535 new things in one frame would wrap and the
            // reader would lose its place.
            ushort n = (ushort)fresh.Count; w.WriteValueSafe(in n);
            foreach (var c in fresh)
            {
                // Numbers only grow within a battle, so a number that was forgotten is never
                // handed out again.
                int id = nextId++;
                Register(c.gameObject, id);
                WriteSpawn(ref w, c, id);
            }
            Net.SendToAll(w);
            w.Dispose();
        }

        /// <summary>everything a fresh copy (or a fresh map) needs: what kind
        /// of thing it is, which one it is, where it stands and how far along</summary>
        static void WriteSpawn(ref FastBufferWriter w, Component c, int id)
        {
            var t = c.transform;
            if (c is Unit u)
            {
                byte k = SpUnit; w.WriteValueSafe(in k);
                w.WriteValueSafe(in id);
                w.WriteValueSafe((byte)u.faction);
                Net.Write(ref w, u.Id);
                Net.Write(ref w, u.name);
                Net.Write(ref w, t.position);
                w.WriteValueSafe(t.eulerAngles.y);
                w.WriteValueSafe(u.health);
                w.WriteValueSafe(u.mana);
                w.WriteValueSafe((ushort)u.Kills);
                w.WriteValueSafe(u.Experience);
                w.WriteValueSafe((byte)u.stance);
            }
            else if (c is Building b)
            {
                // Sites and extractors need their own way to be made on the other side, so the
                // kind tells the reader which path to take.
                byte k = b is UnitSite ? SpSite : b is ManaExtractor ? SpExtractor : SpBuilding;
                w.WriteValueSafe(in k); w.WriteValueSafe(in id); w.WriteValueSafe((byte)b.faction);
                // A site sends which unit it is for, since that is what Place needs; other
                // buildings send their prefab name.
                Net.Write(ref w, b is UnitSite us ? us.unitId : b.name);
                Net.Write(ref w, b.name);
                Net.Write(ref w, t.position); w.WriteValueSafe(t.eulerAngles.y);
                w.WriteValueSafe(b.health);
                w.WriteValueSafe(b.NetProgress);
                w.WriteValueSafe(b.IsComplete);
            }
        }

        /// <summary>the shared picture, ten times a second while a battle runs</summary>
        static void SendSnapshot()
        {
            var us = new List<Unit>();
            foreach (var u in Unit.All) if (u != null && IdOf(u) != 0) us.Add(u);
            var buildings = new List<Building>();
            foreach (var b in Building.AllBuildings) if (b != null && IdOf(b) != 0) buildings.Add(b);

            var w = Net.Begin(Net.Msg.Snapshot,
                64 + us.Count * 44 + buildings.Count * 48);
            // The host's start count lets a joined PC notice that its level was numbered from a
            // different set of things.
            w.WriteValueSafe(in startCount);
            ushort n = (ushort)us.Count; w.WriteValueSafe(in n);
            foreach (var u in us)
            {
                var t = u.transform;
                int id = IdOf(u); w.WriteValueSafe(in id);
                Net.Write(ref w, t.position);
                // Heading is packed at 90 steps per degree so it fits a short: 359.9° becomes
                // 32391, under the 32767 limit, and the reader divides by 90 to get it back.
                short h = (short)Mathf.RoundToInt(Mathf.Repeat(t.eulerAngles.y, 360f) * 90f);
                w.WriteValueSafe(in h);
                w.WriteValueSafe(u.health);
                w.WriteValueSafe(u.mana);
                w.WriteValueSafe((ushort)u.Kills);
                w.WriteValueSafe(u.Experience);
                int t2 = IdOf(u.Target); w.WriteValueSafe(in t2);
                // Bit 1 means working, 2 busy, 4 cloaked, 8 disabled; note the idle bit is
                // inverted, so an idle unit clears bit 2.
                byte f = (byte)((u.IsWorking ? 1 : 0) | (u.IsIdle ? 0 : 2)
                              | (u.Cloaked ? 4 : 0) | (u.Disabled ? 8 : 0));
                w.WriteValueSafe(in f);
                w.WriteValueSafe((byte)u.stance);
                w.WriteValueSafe((byte)u.ActiveAttack);
            }
            n = (ushort)buildings.Count; w.WriteValueSafe(in n);
            foreach (var b in buildings)
            {
                int id = IdOf(b); w.WriteValueSafe(in id);
                w.WriteValueSafe(b.health);
                w.WriteValueSafe(b.NetProgress);
                bool done = b.IsComplete; w.WriteValueSafe(in done);
                if (b is Barracks barracks)
                {
                    // The flag tells the reader whether the queue, rally and gate fields follow;
                    // the reader must check it in this same order.
                    bool hasQueue = true; w.WriteValueSafe(in hasQueue);
                    var qu = barracks.Queue;
                    // The queue length is a byte, so a queue over 255 entries would wrap.
                    byte qn = (byte)qu.Count; w.WriteValueSafe(in qn);
                    foreach (var q in qu) Net.Write(ref w, q);
                    w.WriteValueSafe(barracks.NetTrainProgress);
                    // An empty string stands for no repeat, since a null cannot be written.
                    Net.Write(ref w, barracks.RepeatId ?? "");
                    bool hasRally = barracks.HasRally; w.WriteValueSafe(hasRally);
                    Net.Write(ref w, barracks.RallyPoint);
                    var gate = Gate.Of(barracks);
                    bool open = gate != null && gate.IsOpen;
                    w.WriteValueSafe(open);     // whether its gate, if it has one, is open
                }
                else { bool no = false; w.WriteValueSafe(in no); }
            }
            var pools = Object.FindObjectsByType<ManaPool>(FindObjectsSortMode.None);
            // The pool count is a byte, so at most 255 pools are sent.
            byte pn = (byte)pools.Length; w.WriteValueSafe(in pn);
            foreach (var p in pools)
            {
                w.WriteValueSafe((byte)p.faction);
                w.WriteValueSafe(p.mana);
                w.WriteValueSafe(p.Demand);
                w.WriteValueSafe(p.Efficiency);
            }
            Net.SendToAll(w);
            w.Dispose();
        }

        static void FlushEvents()
        {
            if (pendingEvents.Count == 0) return;
            var w = Net.Begin(Net.Msg.Event, 32 * pendingEvents.Count + 16);
            ushort n = (ushort)pendingEvents.Count; w.WriteValueSafe(in n);
            foreach (var e in pendingEvents)
            {
                byte k = e.type; w.WriteValueSafe(in k);
                int a = e.a; w.WriteValueSafe(in a);
                int b = e.b; w.WriteValueSafe(in b);
                // The position and skill name are only written for the kinds that use them; the
                // reader tests the same types in the same order.
                if (e.type == EvCast || e.type == EvSpell) Net.Write(ref w, e.p);
                if (e.type == EvCast) Net.Write(ref w, e.s);
            }
            pendingEvents.Clear();
            Net.SendToAll(w);
            w.Dispose();
        }

        // ---- receiving the host's news ----

        public static void RegisterHandlers()
        {
            Net.On(Net.Msg.Spawn, delegate(ulong _, FastBufferReader r)
            { if (Net.IsClient) ReadSpawns(ref r); });
            Net.On(Net.Msg.Snapshot, delegate(ulong _, FastBufferReader r)
            { if (Net.IsClient) ReadSnapshot(ref r); });
            Net.On(Net.Msg.Event, delegate(ulong _, FastBufferReader r)
            { if (Net.IsClient) ReadEvents(ref r); });
            Net.On(Net.Msg.Outcome, delegate(ulong _, FastBufferReader r)
            { if (Net.IsClient) ReadOutcome(ref r); });
        }

        /// <summary>The host tells who is out, whether the match is over and
        /// who won.</summary>
        public static void SendOutcome(GameOutcome g)
        {
            if (!HostBattle || g == null) return;
            // Events queued this frame go out first, so the result never arrives before the hit
            // that caused it.
            FlushEvents();   // so the last hit always lands before the result
            var w = Net.Begin(Net.Msg.Outcome, 64);
            byte n = (byte)g.Defeated.Count; w.WriteValueSafe(in n);
            // Seats are sent as bytes, so values over 255 would wrap.
            foreach (var s in g.Defeated) { n = (byte)s; w.WriteValueSafe(in n); }
            bool over = g.IsOver; w.WriteValueSafe(in over);
            // The winner goes out as a signed short, so a negative value such as no winner
            // survives.
            short win = (short)g.Winner; w.WriteValueSafe(in win);
            Net.SendToAll(w); w.Dispose();
        }

        static void ReadOutcome(ref FastBufferReader r)
        {
            r.ReadValueSafe(out byte n);
            var ds = new List<int>();
            for (int i = 0; i < n; i++) { r.ReadValueSafe(out byte s); ds.Add(s); }
            r.ReadValueSafe(out bool over);
            r.ReadValueSafe(out short win);
            Debug.Log("[Net] Result from the host: out " + string.Join(", ", ds)
                + (over ? $", over, winner {win}" : "") + ".");
            var g = GameOutcome.Instance;
            if (g != null) g.NetApply(ds, over, win);
        }

        static void ReadSpawns(ref FastBufferReader r)
        {
            r.ReadValueSafe(out ushort n);
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out byte k);
                r.ReadValueSafe(out int id);
                r.ReadValueSafe(out byte faction);
                string id2 = Net.ReadString(ref r);
                string name = Net.ReadString(ref r);
                Vector3 pos = Net.ReadVector(ref r);
                r.ReadValueSafe(out float yaw);
                var rot = Quaternion.Euler(0, yaw, 0);
                if (k == SpUnit)
                {
                    r.ReadValueSafe(out int hp);
                    r.ReadValueSafe(out float mana);
                    r.ReadValueSafe(out ushort kills);
                    r.ReadValueSafe(out int exp);
                    r.ReadValueSafe(out byte stance);
                    // The fields are read before this check so the reader stays lined up with the
                    // next entry even when this one is skipped.
                    if (byId.ContainsKey(id)) continue;
                    var prefab = UnitPrefab(faction, id2);
                    if (prefab == null) { Debug.LogWarning($"[Net] No unit '{id2}' to spawn (id {id})."); continue; }
                    var u = UnityEngine.Object.Instantiate(prefab, pos, rot);
                    u.name = name; u.faction = faction;
                    u.health = hp; u.mana = mana;
                    u.SetKills(kills);
                    u.SetExperience(exp);
                    u.stance = (UnitStance)stance;
                    Register(u.gameObject, id);
                    u.BecomePuppet();            // driven by the host from now on
                }
                else
                {
                    r.ReadValueSafe(out int hp);
                    r.ReadValueSafe(out float prog);
                    r.ReadValueSafe(out bool done);
                    // The state is read before skipping so the following entry still starts at the
                    // right byte.
                    if (byId.ContainsKey(id)) continue;   // already here from the map
                    Building b = null;
                    if (k == SpSite)
                    {
                        b = UnitSite.Place(id2, pos, rot, faction);
                    }
                    else if (k == SpExtractor)
                    {
                        // a Mana Extractor goes on the sacred stone nearest to
                        // where it stands on the host
                        var extractor = BuildingPrefab(id2) as ManaExtractor;
                        var stone = NearestStone(pos);
                        if (extractor != null && stone != null)
                        {
                            b = ManaExtractor.Place(extractor, stone, faction);
                            if (b) b.transform.rotation = rot;
                        }
                    }
                    else
                    {
                        var prefab = BuildingPrefab(id2);
                        if (prefab) { b = UnityEngine.Object.Instantiate(prefab, pos, rot); b.faction = faction; }
                    }
                    if (b == null) { Debug.LogWarning($"[Net] Couldn't make building '{id2}' (id {id})."); continue; }
                    b.name = name;
                    Register(b.gameObject, id);
                    b.NetSetState(hp, prog, done);
                }
            }
        }

        static void ReadSnapshot(ref FastBufferReader r)
        {
            // Any snapshot, even one whose things aren't here yet, counts as hearing from the
            // host.
            lastSnapshot = Time.unscaledTime;
            r.ReadValueSafe(out int hostCount);
            // This warns once per session; warnedStart is never reset here, so later battles don't
            // warn again.
            if (assigned && hostCount != startCount && !warnedStart)
            {
                warnedStart = true;
                Debug.LogWarning($"[Net] The start differs from the host's ({startCount} here, {hostCount} there) - some things may not line up.");
            }
            r.ReadValueSafe(out ushort n);
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out int id);
                Vector3 pos = Net.ReadVector(ref r);
                r.ReadValueSafe(out short yaw);
                r.ReadValueSafe(out int hp);
                r.ReadValueSafe(out float mana);
                r.ReadValueSafe(out ushort kills);
                r.ReadValueSafe(out int exp);
                r.ReadValueSafe(out int targetId);
                r.ReadValueSafe(out byte flags);
                r.ReadValueSafe(out byte stance);
                r.ReadValueSafe(out byte attackSlot);
                var u = Find<Unit>(id);
                // All fields are read first; skipping before reading them would leave the reader
                // in the middle of this unit.
                if (u == null) continue;     // not here yet - a later snapshot will do
                u.NetApply(pos, yaw / 90f, hp, mana, kills, exp,
                    FindTarget(targetId), flags, (UnitStance)stance, attackSlot);
            }
            r.ReadValueSafe(out ushort m);
            for (int i = 0; i < m; i++)
            {
                r.ReadValueSafe(out int id);
                r.ReadValueSafe(out int hp);
                r.ReadValueSafe(out float prog);
                r.ReadValueSafe(out bool done);
                r.ReadValueSafe(out bool hasQueue);
                List<string> queue = null;
                float tp = 0f; string rep = null;
                bool hasRally = false; Vector3 rally = default;
                bool open = false;
                // The Barracks part is read whenever the flag is set, even if the building is
                // missing here, so the stream stays aligned.
                if (hasQueue)
                {
                    r.ReadValueSafe(out byte qn);
                    queue = new List<string>(qn);
                    for (int q = 0; q < qn; q++) queue.Add(Net.ReadString(ref r));
                    r.ReadValueSafe(out tp);
                    rep = Net.ReadString(ref r);
                    r.ReadValueSafe(out hasRally);
                    rally = Net.ReadVector(ref r);
                    r.ReadValueSafe(out open);
                }
                var b = Find<Building>(id);
                if (b == null) continue;
                b.NetSetState(hp, prog, done);
                if (hasQueue && b is Barracks barracks) barracks.NetSetQueue(queue, tp, rep, hasRally, rally);
                // The gate state rides in the Barracks part of the message, so a gate is only set
                // when that part was sent.
                if (hasQueue) { var gate = Gate.Of(b); if (gate != null) gate.NetSetOpen(open); }
            }
            r.ReadValueSafe(out byte pn);
            for (int i = 0; i < pn; i++)
            {
                r.ReadValueSafe(out byte faction);
                r.ReadValueSafe(out float mana);
                r.ReadValueSafe(out float demand);
                r.ReadValueSafe(out float eff);
                var p = ManaPool.For(faction);
                if (p != null) p.NetSet(mana, demand, eff);
            }
        }

        static void ReadEvents(ref FastBufferReader r)
        {
            r.ReadValueSafe(out ushort n);
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out byte type);
                r.ReadValueSafe(out int a);
                r.ReadValueSafe(out int b);
                Vector3 p = default;
                string s = null;
                // These optional fields must be read before the switch, even when the unit is
                // missing, or the next event would start mid-record.
                if (type == EvCast || type == EvSpell) p = Net.ReadVector(ref r);
                if (type == EvCast) s = Net.ReadString(ref r);
                switch (type)
                {
                    case EvAttack:
                    {
                        var u = Find<Unit>(a); var t = FindTarget(b);
                        if (u != null && t != null) u.NetAttack(t);
                        break;
                    }
                    case EvCast:
                    {
                        var u = Find<Unit>(a);
                        var skills = u ? u.SkillSet : null;
                        if (skills != null) skills.NetCast(s, p, FindTarget(b));
                        break;
                    }
                    case EvSpell:
                    {
                        var u = Find<Unit>(a);
                        var sp = u ? u.GetComponent<EarthShatter>() : null;
                        if (sp != null) sp.NetCast(p, Find<Unit>(b));
                        break;
                    }
                    case EvDeath:
                    {
                        // The killer is looked up first and may be null when it is gone or never
                        // numbered.
                        var killer = Find<Unit>(b);
                        var u = Find<Unit>(a);
                        if (u != null) u.NetDie(killer);
                        else
                        {
                            var bd = Find<Building>(a);
                            if (bd != null) bd.NetCollapse(killer);
                        }
                        break;
                    }
                    case EvBoard:
                    case EvUnboard:
                    {
                        var u = Find<Unit>(a);
                        var tr = Find<Unit>(b);
                        Transport.NetBoarded(u, tr, type == EvBoard);
                        break;
                    }
                    case EvGone:
                    {
                        // the host no longer has this one - the copy goes at once
                        if (byId.TryGetValue(a, out NetId gone) && gone != null)
                        {
                            byId.Remove(a);
                            Object.Destroy(gone.gameObject);
                        }
                        break;
                    }
                }
            }
        }

        static Unit UnitPrefab(int faction, string id)
        {
            var reg = BuildingRegistry.Instance;
            Unit prefab = reg != null ? reg.UnitPrefab(faction, id) : null;
            // The registry is asked first and the catalog only when it has nothing.
            if (prefab == null) prefab = UnitCatalog.Get(id)?.Prefab(faction);
            return prefab;
        }

        /// <summary>a building prefab by name, from the registry's lists and
        /// the catalog's entries</summary>
        internal static Building BuildingPrefab(string name)
        {
            // The list is built once and kept, so prefabs registered after the first call aren't
            // found.
            if (buildingPrefabs == null)
            {
                buildingPrefabs = new Dictionary<string, Building>();

                void Add(Building b)
                {
                    // The first prefab with a name wins; later ones with the same name are
                    // ignored.
                    if (b != null && !buildingPrefabs.ContainsKey(b.name))
                        buildingPrefabs[b.name] = b;
                }

                var reg = BuildingRegistry.Instance;
                if (reg != null)
                {
                    if (reg.extractorPrefabs != null)
                        foreach (var b in reg.extractorPrefabs) Add(b);
                    if (reg.barracksPrefabs != null)
                        foreach (var b in reg.barracksPrefabs) Add(b);
                    if (reg.stablePrefabs != null)
                        foreach (var b in reg.stablePrefabs) Add(b);
                    if (reg.siegeWorkshopPrefabs != null)
                        foreach (var b in reg.siegeWorkshopPrefabs) Add(b);
                }

                var cat = BuildingCatalog.Instance;
                if (cat != null)
                    foreach (var entry in cat.buildings)
                        if (entry?.prefabs != null)
                            foreach (var b in entry.prefabs) Add(b);
            }
            return buildingPrefabs.TryGetValue(name, out var found) ? found : null;
        }

        /// <summary>the sacred stone nearest to a place</summary>
        internal static SacredStone NearestStone(Vector3 p)
        {
            SacredStone best = null;
            float dist = float.MaxValue;
            foreach (var stone in Object.FindObjectsByType<SacredStone>(FindObjectsSortMode.None))
            {
                // Squared distance keeps the same nearest stone without a square root.
                float d = (stone.TopPosition - p).sqrMagnitude;
                if (d < dist) { dist = d; best = stone; }
            }
            return best;
        }

        /// <summary>
        /// The ping of one joined player as the host sees it, for a stats chart.
        /// Empty anywhere but the host, before it's measured, or with a
        /// transport other than Unity Transport.
        /// </summary>
        public static string PingText(ulong client)
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // Client 0 is skipped, as the host doesn't ping itself.
            if (nm == null || !nm.IsServer || client == 0) return "";
            if (nm.NetworkConfig.NetworkTransport
                    is not Unity.Netcode.Transports.UTP.UnityTransport t) return "";
            ulong rtt = t.GetCurrentRtt(client);
            // A round trip of 0 means not measured yet, so nothing is shown.
            return rtt == 0 ? "" : rtt + " ms";
        }

        struct Ev
        {
            public byte type; public int a; public int b;
            public Vector3 p; public string s;
        }

        /// <summary>
        /// A high execution order runs this LateUpdate after other scripts, so the frame's changes
        /// are in the snapshot.
        /// </summary>
        [DefaultExecutionOrder(10000)]
        class Runner : MonoBehaviour
        {
            static Runner instance;

            public static void Ensure()
            {
                // Only one runner is ever added, however many battles begin.
                if (instance != null) return;
                // on the session's own object, so it goes with it
                instance = NetSession.Instance.gameObject.AddComponent<Runner>();
            }

            void LateUpdate()
            {
                if (!Net.InBattle) return;

                float unscaledTime = Time.unscaledTime;

                // both sides number the start on the agreed frame
                if (!assigned && Time.frameCount >= assignAtFrame)
                {
                    AssignStart();
                    // The silence clock starts at numbering, so a joined PC doesn't leave before
                    // the first snapshot could arrive.
                    lastSnapshot = unscaledTime;
                }

                // The host has walked away - leave with a word instead of
                // standing in an empty world
                if (assigned && Net.IsClient && unscaledTime - lastSnapshot > HostSilence)
                {
                    Debug.Log($"[Net] Nothing from the host for {HostSilence:0} s: leaving the session.");
                    NetSession.LastError = "The host stopped responding.";
                    NetSession.Instance.Leave();
                    return;
                }

                // Everything below is host work; a joined PC only receives.
                if (!assigned || !Net.IsHost) return;

                ScanNew();
                // Events go out after the spawn message in the same frame, so a new thing's number
                // is known before an event names it.
                FlushEvents();

                if (unscaledTime >= nextSnapshot)
                {
                    // The next snapshot is timed from now, not from the last due time, so a slow
                    // frame delays the rhythm instead of sending a burst.
                    nextSnapshot = unscaledTime + 0.1f;
                    SendSnapshot();
                }
            }

            void OnApplicationQuit() => quitting = true;
        }
    }
}
