using UnityEngine;
using TAKSuccessor.Buildings;
using TAKSuccessor.Skills;

namespace TAKSuccessor.Units
{

public struct UnitOrder
{
    public enum Kind { Move, AttackMove, Attack, Build, Patrol }
    public Kind kind;
    public Vector3 point;        // move destination / build site center
    public IDamageable target;   // attack target (refreshed each frame if moving)
    public Building site;        // unfinished building to build
    public BuildPlan plan;       // native wall/grid plan to work off
    public Vector3 Position
    {
        get
        {
            // An attack order falls back to its stored point once the target is no longer valid.
            if (kind == Kind.Attack && Targets.Valid(target)) return target.transform.position;
            // A build plan takes priority over the site. Its position is the plan's site when it
            // has one, otherwise the plan centre.
            if (kind == Kind.Build && plan != null) return plan.site ? plan.site.transform.position : plan.Center;
            if (kind == Kind.Build && site) return site.transform.position;
            return point;
        }
    }
    // whether there is still something to do with this order: an attack target or build site can
    // be destroyed out from under a queued order
    public bool StillValid
    {
        get
        {
            switch (kind)
            {
                case UnitOrder.Kind.Attack: return Targets.Valid(target);
                // A plan is still valid until it is done. Without a plan, the order is valid while
                // the site still has work.
                case UnitOrder.Kind.Build: return plan != null ? !plan.Done : Constructor.HasWork(site);
                // Move, AttackMove and Patrol orders never expire on their own.
                default: return true;
            }
        }
    }
}
}
