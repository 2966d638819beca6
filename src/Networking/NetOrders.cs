/*
 * Player commands travel from a sender to the host as one flat record, C, whose fields each
 * command kind reads in its own way. Send serialises the record with Write, and the host's Order
 * handler reads it back with Read in the same field order. The handler then maps the sender to a
 * human seat and hands the record to Carry, which dispatches on the kind. Units and buildings
 * travel as NetSync ids and are resolved again on the host, where Own and OwnOne keep only the
 * things of that seat's faction. Build plans are numbered per sender, so repeated sends of one
 * plan resolve to a single host-side BuildPlan until ResetPlans clears both tables.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using TAKSuccessor.Units;
using TAKSuccessor.Buildings;
using TAKSuccessor.Skills;
using TAKSuccessor.RTS;

namespace TAKSuccessor.Networking
{
    /// <summary>
    /// Player commands, carried to the host's copy by name and by NetId. The host carries each
    /// one out only over the things that belong to the seat that sent it.
    /// </summary>
    public static class NetOrders
    {
        /// <summary>
        /// Values count up from 1 in declaration order and go on the wire as one byte, so inserting
        /// a member mid-list renumbers every later kind.
        /// </summary>
        public enum K : byte
        {
            Order = 1, Patrol, Stop, AttackGround, Attack, Stance, SelectAttack, Heal, Build,
            Plan, TrainOnSpot, CancelBuilderUnit, Rally, Train, Repeat, CancelOne, CancelLast,
            Remains, Spell, Skill, AttackSkill, Leave, Gate, Board, Unload,
        }

        // ---- sender side ----

        public class C
        {
            /// <summary>
            /// Kinds use only the fields they need: Order reads point, flag, f and flag2, while
            /// CancelLast reads nothing past the first id.
            /// </summary>
            public K kind;
            /// <summary>
            /// Goes on the wire as a 16-bit count followed by one int per id.
            /// </summary>
            public List<int> ids = new List<int>();
            public int target;
            public int num;
            public Vector3 point, point2;
            public bool flag, flag2;
            /// <summary>
            /// Only Order and Patrol read f, and there a value of zero or less falls back to 1.4.
            /// </summary>
            public float f, rotY;
            /// <summary>
            /// An empty string means none: for Plan, the host turns an empty s or s2 into a null
            /// prefab or unit id.
            /// </summary>
            public string s = "", s2 = "";
        }

        /// <summary>
        /// These are sender-side tables. Each BuildPlan object gets a number the first time it is
        /// sent, and later sends of that plan reuse the number.
        /// </summary>
        static int planCounter;
        static readonly Dictionary<BuildPlan, int> planKeys = new Dictionary<BuildPlan, int>();
        /// <summary>On the host: plans taken so far, keyed by sender and the sender's plan number.</summary>
        static readonly Dictionary<(ulong, int), BuildPlan> plansFrom = new Dictionary<(ulong, int), BuildPlan>();

        /// <summary>
        /// Unity's bool conversion skips null and destroyed units, so the list can come back
        /// shorter than the input.
        /// </summary>
        public static List<int> Ids(List<Unit> units)
        {
            var l = new List<int>(units.Count);
            foreach (var u in units) if (u) l.Add(NetSync.IdOf(u));
            return l;
        }
        /// <summary>
        /// Numbers restart at 1 after a reset. A host that kept plansFrom would match the new
        /// numbers to old plans, so both tables are cleared together.
        /// </summary>
        public static void ResetPlans() { planKeys.Clear(); plansFrom.Clear(); planCounter = 0; }
        /// <summary>
        /// The first plan sent gets number 1 and a second, different plan gets 2; sending the first
        /// plan again reuses 1. Only the y rotation is kept. For a stone, its top position is sent
        /// so the host can find the nearest stone.
        /// </summary>
        public static C PlanCommand(Constructor c, BuildPlan p, bool queue)
        {
            if (!planKeys.TryGetValue(p, out int k)) { k = ++planCounter; planKeys[p] = k; }
            return new C
            {
                kind = K.Plan, ids = new List<int> { NetSync.IdOf(c) }, num = k, flag2 = queue,
                s = p.prefab ? p.prefab.name : "", s2 = p.unitId ?? "",
                point = p.position, rotY = p.rotation.eulerAngles.y,
                flag = p.stone != null, point2 = p.stone != null ? p.stone.TopPosition : Vector3.zero,
            };
        }

        /// <summary>
        /// The size hint is 128 bytes plus 4 per id, so a 10-unit order starts at 168 bytes. The
        /// writer is disposed once the message is handed to the host.
        /// </summary>
        public static void Send(C c)
        {
            var w = Net.Begin(Net.Msg.Order, 128 + c.ids.Count * 4);
            Write(ref w, c);
            Net.SendToHost(w);
            w.Dispose();
        }

        /// <summary>
        /// Field order here is the wire format and must match Read exactly.
        /// </summary>
        static void Write(ref FastBufferWriter w, C c)
        {
            byte kind = (byte)c.kind;
            w.WriteValueSafe(ref kind);
            ushort count = (ushort)c.ids.Count;
            w.WriteValueSafe(ref count);
            foreach (int i in c.ids) { int id = i; w.WriteValueSafe(ref id); }
            w.WriteValueSafe(ref c.target); w.WriteValueSafe(ref c.num);
            Net.Write(ref w, c.point); Net.Write(ref w, c.point2);
            w.WriteValueSafe(ref c.flag); w.WriteValueSafe(ref c.flag2);
            w.WriteValueSafe(ref c.f); w.WriteValueSafe(ref c.rotY);
            Net.Write(ref w, c.s); Net.Write(ref w, c.s2);
        }
        static C Read(ref FastBufferReader r)
        {
            var c = new C();
            r.ReadValueSafe(out byte kind);
            // No case in Carry handles an unknown byte, so an unknown kind reads without error and
            // then does nothing.
            c.kind = (K)kind;
            r.ReadValueSafe(out ushort count);
            for (int i = 0; i < count; i++) { r.ReadValueSafe(out int id); c.ids.Add(id); }
            r.ReadValueSafe(out c.target); r.ReadValueSafe(out c.num);
            c.point = Net.ReadVector(ref r); c.point2 = Net.ReadVector(ref r);
            r.ReadValueSafe(out c.flag); r.ReadValueSafe(out c.flag2);
            r.ReadValueSafe(out c.f); r.ReadValueSafe(out c.rotY);
            c.s = Net.ReadString(ref r); c.s2 = Net.ReadString(ref r);
            return c;
        }

        // ---- host side ----

        public static void RegisterHandlers()
        {
            Net.On(Net.Msg.Order, (sender, r) =>
            {
                // Orders are only carried out on the host during a battle, and everything else is
                // dropped before the payload is read.
                if (!Net.IsHost || !Net.InBattle) return;
                var cmd = Read(ref r);
                // The seat is the human seat that the sender owns, and the last match wins. A
                // sender without such a seat has the command ignored.
                int seat = -1;
                for (int s = 0; s < NetLobby.Seats.Length; s++)
                    if (NetLobby.Seats[s].Human && NetLobby.Seats[s].owner == sender) seat = s;
                if (seat < 0) return;
                // A failing command is logged here instead of escaping the message callback.
                try { Carry(cmd, seat, sender); }
                catch (System.Exception e) { Debug.LogException(e); }
            });
        }

        /// <summary>
        /// Ids that don't resolve, that belong to dead units or that belong to another faction are
        /// dropped silently, so the result can be empty.
        /// </summary>
        static List<Unit> Own(C c, int seat)
        {
            var l = new List<Unit>();
            foreach (int i in c.ids)
            {
                var u = NetSync.Find<Unit>(i);
                if (u != null && u.IsAlive && u.faction == seat) l.Add(u);
            }
            return l;
        }
        /// <summary>
        /// Only the first id counts. A unit must belong to the seat and be alive, while a building
        /// is checked for faction alone.
        /// </summary>
        static T OwnOne<T>(C c, int seat) where T : Component
        {
            if (c.ids.Count == 0) return null;
            var t = NetSync.Find<T>(c.ids[0]);
            if (t == null) return null;
            var u = t.GetComponent<Unit>();
            if (u != null && (u.faction != seat || !u.IsAlive)) return null;
            var b = t.GetComponent<Building>();
            if (b != null && b.faction != seat) return null;
            return t;
        }

        static void Carry(C c, int seat, ulong sender)
        {
            switch (c.kind)
            {
                // Targets such as attack victims or heal subjects are not faction-checked; only
                // the acting side is.
                case K.Order:        Cmd.Order(Own(c, seat), c.point, c.flag, c.f > 0f ? c.f : 1.4f, c.flag2); break;
                case K.Patrol:       Cmd.Patrol(Own(c, seat), c.point, c.f > 0f ? c.f : 1.4f, c.flag2); break;
                case K.Stop:         Cmd.Stop(Own(c, seat)); break;
                case K.AttackGround: foreach (var u in Own(c, seat)) u.AttackGround(c.point); break;
                case K.Attack:
                    // The attack is dropped when the target id no longer resolves.
                    var a = NetSync.FindTarget(c.target);
                    if (a != null) Cmd.Attack(Own(c, seat), a, c.flag2);
                    break;
                // num carries the stance as its enum number.
                case K.Stance:       Cmd.Stance(Own(c, seat), (UnitStance)c.num); break;
                case K.SelectAttack: foreach (var u in Own(c, seat)) u.SelectAttack(c.num, out _, false); break;

                case K.Heal:
                    var med = OwnOne<Constructor>(c, seat);
                    var hurt = NetSync.Find<Unit>(c.target);
                    if (med && hurt && med.CanHeal(hurt)) med.Heal(hurt);
                    break;

                case K.Build:
                    var builder = OwnOne<Constructor>(c, seat);
                    var b = NetSync.Find<Building>(c.target);
                    if (builder && b && builder.CanBuild(b)) Cmd.Build(builder, b, c.flag2);
                    break;

                // If a client sends plan 3 to two constructors, the first message builds the
                // host's BuildPlan and the second constructor receives that same object. Later
                // messages with the same number don't change its fields.
                case K.Plan:
                    var p = OwnOne<Constructor>(c, seat);
                    if (p == null) break;
                    if (!plansFrom.TryGetValue((sender, c.num), out var plan))
                    {
                        plan = new BuildPlan
                        {
                            prefab = string.IsNullOrEmpty(c.s) ? null : NetSync.BuildingPrefab(c.s),
                            unitId = string.IsNullOrEmpty(c.s2) ? null : c.s2,
                            position = c.point, rotation = Quaternion.Euler(0f, c.rotY, 0f),
                            faction = seat, stone = c.flag ? NetSync.NearestStone(c.point2) : null,
                        };
                        plansFrom[(sender, c.num)] = plan;
                    }
                    // CanTake decides whether this constructor may join the plan, and the plan
                    // stays stored even when it refuses.
                    if (p.CanTake(plan)) Cmd.BuildPlan(p, plan, c.flag2);
                    break;

                case K.TrainOnSpot:
                    var spot = OwnOne<Constructor>(c, seat);
                    if (spot && spot.CanMakeUnit(c.s)) spot.TrainOnSpot(c.s, c.point);
                    break;
                case K.CancelBuilderUnit:
                    // Each owned unit that has a Constructor is gathered, and the unit name in s
                    // picks what to cancel.
                    var l = new List<Constructor>();
                    foreach (var u in Own(c, seat)) { var k = u.GetComponent<Constructor>(); if (k) l.Add(k); }
                    SelectionManager.CancelBuilderUnitOf(l, c.s);
                    break;

                case K.Rally:
                    // Every barracks command acts on the first id only, and only if that barracks
                    // belongs to the seat.
                    var rally = OwnOne<Barracks>(c, seat);
                    if (rally) rally.SetRally(c.point);
                    break;
                case K.Train:
                    var train = OwnOne<Barracks>(c, seat);
                    if (train) train.Enqueue(c.s);
                    break;
                case K.Repeat:
                    var rep = OwnOne<Barracks>(c, seat);
                    if (rep) rep.SetRepeat(c.s);
                    break;
                case K.CancelOne:
                    var line = OwnOne<Barracks>(c, seat);
                    if (line) line.CancelOne(c.s);
                    break;
                case K.CancelLast:
                    var cancel = OwnOne<Barracks>(c, seat);
                    if (cancel) cancel.CancelLast();
                    break;

                case K.Remains:
                    var u_ = OwnOne<Unit>(c, seat);
                    var r_ = NetSync.Find<Remains>(c.target);
                    // The acting unit must be owned, but the remains are matched by id alone.
                    if (u_ && r_) RemainsJob.Send(u_, r_);
                    break;

                case K.Spell:
                    var shatter = OwnOne<EarthShatter>(c, seat);
                    // The target unit may be null when c.target does not resolve, and it is passed
                    // on as null.
                    if (shatter) shatter.Order(c.point, NetSync.Find<Unit>(c.target));
                    break;
                case K.Skill:
                    var cast = OwnOne<UnitSkills>(c, seat);
                    // A skill name the caster doesn't have yields null, and nothing is ordered.
                    var skill = cast ? cast.Get(c.s) : null;
                    if (cast && skill != null) cast.Order(skill, c.point, NetSync.FindTarget(c.target));
                    break;
                case K.AttackSkill:
                    var aim = OwnOne<UnitSkills>(c, seat);
                    if (aim) aim.OrderAttackSkill(c.point, NetSync.FindTarget(c.target), out _);
                    break;

                case K.Leave:
                    foreach (int i in c.ids)
                    {
                        // Each id is tried as a unit first. A unit found here ends the check for
                        // that id through continue, even when it isn't owned, so the building
                        // lookup is skipped.
                        var u = NetSync.Find<Unit>(i);
                        if (u != null) { if (u.faction == seat && u.IsAlive) LeaveCommand.Begin(u, true); continue; }
                        var bb = NetSync.Find<Building>(i);
                        if (bb != null && bb.faction == seat) LeaveCommand.Begin(bb, true);
                    }
                    break;
                case K.Board:
                    var bus = NetSync.Find<Unit>(c.target);
                    var t = Transport.Of(bus);
                    // The transport unit itself must belong to the seat, and then each owned unit
                    // in ids is called aboard.
                    if (bus != null && t != null && bus.faction == seat)
                        foreach (var u in Own(c, seat)) t.Call(u);
                    break;
                case K.Unload:
                    // Each owned unit that is a transport unloads at the same point.
                    foreach (var u in Own(c, seat))
                    {
                        var t2 = Transport.Of(u);
                        if (t2 != null) t2.UnloadAt(c.point);
                    }
                    break;
                case K.Gate:
                    foreach (int i in c.ids)
                    {
                        var w = NetSync.Find<Building>(i);
                        var g = Gate.Of(w);
                        // flag sets the gate open when true and closed when false, and it is
                        // applied to every owned gate in ids.
                        if (w != null && w.faction == seat && g != null) g.SetOpen(c.flag);
                    }
                    break;
            }
        }
    }
}
