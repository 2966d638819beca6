/*
 * Routes player commands either straight to the game objects or, when this machine is a client
 * playing in a battle, to the host as NetOrders.C messages. Every entry point first does nothing
 * while Net.Watching is set, then reads the Remote property, which is evaluated again on each
 * call. In local mode the call goes to Formation, Unit, Constructor, Barracks, Transport, Gate or
 * skill objects, and their own results are returned. In remote mode objects travel as NetSync.IdOf
 * ids. The methods that return bool first run a local check that mirrors the real one, so the
 * caller gets an answer without waiting for the host.
 */
using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.Networking;
using TAKSuccessor.Units;
using TAKSuccessor.Buildings;
using TAKSuccessor.Skills;

namespace TAKSuccessor.RTS
{
    /// <summary>Multiplayer command shim. As a client in battle it ships the action to
    /// the host as a NetOrders message; otherwise it acts locally.</summary>
    public static class Cmd
    {
        // Remote mode: this client is playing in the battle and sends its orders to the host.
        static bool Remote => Net.IsClient && Net.InBattle;

        /// <summary>
        /// Remote mode packs attackMove into flag, queue into flag2 and spacing into f, so whatever
        /// reads a K.Order message must use the same field meanings.
        /// </summary>
        public static void Order(List<Unit> units, Vector3 p, bool attackMove, float spacing, bool queue)
        {
            if (Net.Watching) return;              // spectators issue no commands
            if (!Remote) { Formation.Order(units, p, attackMove, spacing, queue); return; }
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Order, ids = NetOrders.Ids(units), point = p, flag = attackMove, flag2 = queue, f = spacing });
        }
        /// <summary>
        /// Each live component begins its LeaveCommand in both modes, and the second argument is
        /// true only when acting locally. In remote mode the ids are also collected into a single
        /// Leave message.
        /// </summary>
        public static void Leave(List<UnityEngine.Component> things)
        {
            if (Net.Watching) return;
            bool remote = Remote;
            var ids = new List<int>();
            foreach (var t in things)
            {
                // Unity's bool test on a component skips null and destroyed entries, so they
                // neither start leaving nor add an id.
                if (!t) continue;
                LeaveCommand.Begin(t, !remote);
                if (remote) ids.Add(NetSync.IdOf(t));
            }
            // A list that is empty, or holds only destroyed components, sends no message.
            if (remote && ids.Count > 0) NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Leave, ids = ids });
        }
        /// <summary>Board as many of these as the transport can hold.</summary>
        public static int Board(List<Unit> riders, Unit transport)
        {
            if (Net.Watching || !transport) return 0;
            // When Transport.Of finds no transport for the unit, nothing boards and 0 is returned.
            var t = Transport.Of(transport);
            if (t == null) return 0;
            // In local mode the result counts only the riders whose t.Call returned true.
            if (!Remote) { int n = 0; foreach (var r in riders) if (t.Call(r)) n++; return n; }
            int taken = 0; var ids = new List<int>();
            foreach (var r in riders)
            {
                // Remote mode cannot ask the host, so it estimates. It stops once t.Room riders
                // are accepted. For example, with Room 2 and riders A (cannot ride), B, C and D,
                // it sends B and C and returns 2. Destroyed riders and those failing CanRide do
                // not use up a slot.
                if (taken >= t.Room) break;
                if (r && Transport.CanRide(r)) { ids.Add(NetSync.IdOf(r)); taken++; }
            }
            if (ids.Count > 0) NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Board, ids = ids, target = NetSync.IdOf(transport) });
            return ids.Count;
        }
        public static void Unload(List<Unit> transports, Vector3 p)
        {
            if (Net.Watching) return;
            // Locally, only the units that have a Transport unload at p and the rest are skipped.
            // Remote mode sends the whole list.
            if (!Remote) { foreach (var u in transports) { var t = Transport.Of(u); if (t != null) t.UnloadAt(p); } return; }
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Unload, ids = NetOrders.Ids(transports), point = p });
        }
        public static void Gate(List<Component> gates, bool open)
        {
            if (Net.Watching) return;
            // Locally, each component that Gate.Of resolves is opened or closed. Remote mode below
            // sends live ids only and sends nothing if none remain.
            if (!Remote) { foreach (var c in gates) { var g = TAKSuccessor.Buildings.Gate.Of(c); if (g != null) g.SetOpen(open); } return; }
            var ids = new List<int>();
            foreach (var c in gates) if (c) ids.Add(NetSync.IdOf(c));
            if (ids.Count > 0) NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Gate, ids = ids, flag = open });
        }
        public static void Patrol(List<Unit> units, Vector3 p, float spacing, bool queue)
        {
            if (Net.Watching) return;
            // Same field layout as Order, without flag, because patrol has no attack-move option.
            if (!Remote) { Formation.Patrol(units, p, spacing, queue); return; }
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Patrol, ids = NetOrders.Ids(units), point = p, flag2 = queue, f = spacing });
        }
        public static void Stop(List<Unit> units)
        {
            if (Net.Watching) return;
            // Destroyed units are skipped here. In remote mode the host receives the whole list.
            if (!Remote) { foreach (var u in units) if (u) u.Stop(); return; }
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Stop, ids = NetOrders.Ids(units) });
        }
        /// <summary>Attack the ground point. True if this unit can do it.</summary>
        public static bool AttackGround(Unit u, Vector3 p)
        {
            if (Net.Watching) return false;
            // The local result comes from the unit itself.
            if (!Remote) return u.AttackGround(p);
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.AttackGround, ids = new List<int> { NetSync.IdOf(u) }, point = p });
            // Remote mode sends without a check, and its answer only says whether the unit is
            // ranged, not whether the host accepted the order.
            return u.IsRanged;
        }

        public static void Attack(List<Unit> units, IDamageable target, bool queue)
        {
            if (Net.Watching) return;
            // queue appends the target through QueueAttack; otherwise Attack replaces the unit's
            // current order.
            if (!Remote) { foreach (var u in units) if (u) { if (queue) u.QueueAttack(target); else u.Attack(target); } return; }
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Attack, ids = NetOrders.Ids(units), target = NetSync.IdOf(target), flag2 = queue });
        }
        public static void Stance(List<Unit> units, UnitStance st)
        {
            if (Net.Watching) return;
            // Local mode goes through SetStance, while remote mode below only writes the stance
            // field.
            if (!Remote) { foreach (var u in units) if (u) u.SetStance(st); return; }
            foreach (var u in units) if (u) u.stance = st;   // optimistic: the host is about to agree
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Stance, ids = NetOrders.Ids(units), num = (int)st });
        }
        /// <summary>Select an attack slot: returns whether it validates (in remote mode it is checked
        /// locally and only sent on success).</summary>
        public static bool SelectAttack(Unit u, int i, out string why)
        {
            if (Net.Watching) { why = "You are watching the battle"; return false; }
            // The third argument is passed as false for every local selection.
            if (!Remote) return u.SelectAttack(i, out why, false);
            why = null;
            // Slot 0 is always accepted. Any other index must lie inside Attacks and be set. For
            // example, i = 3 with three attacks fails and sets why to "No such attack".
            bool ok = i == 0 || (i >= 0 && i < u.Attacks.Count && u.Attacks[i].IsSet);
            if (ok) NetOrders.Send(new NetOrders.C { kind = NetOrders.K.SelectAttack, ids = new List<int> { NetSync.IdOf(u) }, num = i });
            else why = "No such attack";
            return ok;
        }
        public static void Heal(Constructor c, Unit patient)
        {
            if (Net.Watching) return;
            // Only the constructor and patient ids are sent; the host resolves both.
            if (!Remote) { c.Heal(patient); return; }
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Heal, ids = new List<int> { NetSync.IdOf(c) }, target = NetSync.IdOf(patient) });
        }
        public static void Build(Constructor c, Building site, bool queue)
        {
            if (Net.Watching) return;
            // With queue the site is appended through QueueBuild; without it Build starts at once
            // with false as its second argument.
            if (!Remote) { if (queue) c.QueueBuild(site); else c.Build(site, false); return; }
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Build, ids = new List<int> { NetSync.IdOf(c) }, target = NetSync.IdOf(site), flag2 = queue });
        }
        /// <summary>Place or continue a planned building.</summary>
        public static void BuildPlan(Constructor c, BuildPlan plan, bool queue)
        {
            if (Net.Watching) return;
            if (!Remote) { if (queue) c.QueueBuild(plan); else c.BuildPlanned(plan, false); return; }
            // NetOrders.PlanCommand builds the whole message, since a plan is not a single object
            // id.
            NetOrders.Send(NetOrders.PlanCommand(c, plan, queue));
        }
        public static void TrainOnSpot(Constructor c, string unitId, Vector3 spot)
        {
            if (Net.Watching) return;
            if (!Remote) { c.TrainOnSpot(unitId, spot); return; }
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.TrainOnSpot, ids = new List<int> { NetSync.IdOf(c) }, s = unitId, point = spot });
        }
        public static void CancelBuilderUnit(List<Constructor> cons, string unitId)
        {
            if (Net.Watching) return;
            // Local mode hands the whole list to SelectionManager. Remote mode sends the live
            // constructors' ids with the unit id.
            if (!Remote) { SelectionManager.CancelBuilderUnitOf(cons, unitId); return; }
            var ids = new List<int>();
            foreach (var c in cons) if (c) ids.Add(NetSync.IdOf(c));
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.CancelBuilderUnit, ids = ids, s = unitId });
        }
        public static void Rally(Barracks b, Vector3 p)
        {
            if (Net.Watching) return;
            b.SetRally(p); // sets immediately in every mode
            // Remote mode also informs the host after setting the rally point locally.
            if (Remote) NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Rally, ids = new List<int> { NetSync.IdOf(b) }, point = p });
        }
        /// <summary>Train. Remote mode: optimistic (checks locally, then sends the order to the host).</summary>
        public static bool Train(Barracks b, string unitId)
        {
            if (Net.Watching) return false;
            if (!Remote) return b.Enqueue(unitId);
            // Mirrors the enqueue rules: the building is complete, the unit is trainable and the
            // queue has room. For example, with maxQueue 5 and five queued, it returns false and
            // nothing is sent.
            bool ok = b.IsComplete && b.CanTrain(unitId) && b.Queue.Count < b.maxQueue;
            if (ok) NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Train, ids = new List<int> { NetSync.IdOf(b) }, s = unitId });
            return ok;
        }
        public static bool Repeat(Barracks b, string unitId)
        {
            if (Net.Watching) return false;
            if (!Remote) return b.SetRepeat(unitId);
            // Repeat skips the queue-length check that Train makes.
            bool ok = b.IsComplete && b.CanTrain(unitId);
            if (ok) NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Repeat, ids = new List<int> { NetSync.IdOf(b) }, s = unitId });
            return ok;
        }
        public static void CancelOne(Barracks b, string unitId)
        {
            if (Net.Watching) return;
            // Sent without a local check, and no result is reported.
            if (!Remote) { b.CancelOne(unitId); return; }
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.CancelOne, ids = new List<int> { NetSync.IdOf(b) }, s = unitId });
        }
        public static void CancelLast(Barracks b)
        {
            if (Net.Watching) return;
            // Like CancelOne, this goes to the host unchecked.
            if (!Remote) { b.CancelLast(); return; }
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.CancelLast, ids = new List<int> { NetSync.IdOf(b) } });
        }
        public static bool Remains(Unit u, Remains r)
        {
            if (Net.Watching) return false;
            if (!Remote) return RemainsJob.Send(u, r);
            // Only the yes or no answer of WhatCanDo is kept; its discarded outputs describe the
            // action.
            bool ok = RemainsJob.WhatCanDo(u, r, out RemainsJob.Action _, out string _, out float _, out string _);
            if (ok) NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Remains, ids = new List<int> { NetSync.IdOf(u) }, target = NetSync.IdOf(r) });
            return ok;
        }

        public static bool Spell(EarthShatter es, Vector3 p, Unit on)
        {
            if (Net.Watching) return false;
            if (!Remote) return es.Order(p, on);
            // The remote pre-check tests mana only, while local mode lets es.Order decide.
            bool ok = es.HasMana;
            if (ok) NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Spell, ids = new List<int> { NetSync.IdOf(es) }, point = p, target = NetSync.IdOf(on) });
            return ok;
        }

        /// <summary>Cast a UnitSkills spell. Optimistic in remote mode (checks locally, then sends the order to the host).</summary>
        public static bool Skill(UnitSkills us, SkillDef s, Vector3 p, IDamageable on)
        {
            if (Net.Watching) return false;
            if (!Remote) return us.Order(s, p, on);
            // A null from WhyNot means the skill can be used now. The target is checked only for
            // skills aimed at a unit, so a point-targeted skill with on null still passes.
            bool ok = us.WhyNot(s) == null && (s.target != SkillTarget.Unit || us.ValidTarget(s, on));
            if (ok) NetOrders.Send(new NetOrders.C { kind = NetOrders.K.Skill, ids = new List<int> { NetSync.IdOf(us) }, s = s.id, point = p, target = NetSync.IdOf(on) });
            return ok;
        }

        /// <summary>Use the unit's attack skill. Remote: checked locally, then sent to the host as an
        /// AttackSkill order.</summary>
        public static bool AttackSkill(UnitSkills us, Vector3 p, IDamageable on, out string why)
        {
            if (Net.Watching) { why = "You are watching the battle"; return false; }
            if (!Remote) return us.OrderAttackSkill(p, on, out why);
            why = null;
            var d = us.AttackSkill;
            // Checks run in order: a missing skill, then the target, then WhyNot. The first
            // failure sets why and stops, so no order is sent.
            if (d == null) { why = "no attack skill"; return false; }
            if (d.target == SkillTarget.Unit && !us.ValidTarget(d, on))
            { why = d.DisplayName + " must be cast on " + (d.castOnEnemies ? "an enemy" : "a unit"); return false; }
            why = us.WhyNot(d); if (why != null) return false;
            NetOrders.Send(new NetOrders.C { kind = NetOrders.K.AttackSkill, ids = new List<int> { NetSync.IdOf(us) }, point = p, target = NetSync.IdOf(on) });
            return true;
        }
    }
}
