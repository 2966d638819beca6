namespace TAKSuccessor.Units
{
    /// <summary>
    /// A unit's role. The names are the built-in unit ids, and per-type arrays
    /// (costs, train times, prefabs) are indexed by the value, so keep the order.
    /// </summary>
    public enum UnitType { Swordsman, Archer, Builder, Horseman, Monarch, Catapult }

    /// <summary>How a unit picks its own fights (sent over the network as a byte).</summary>
    public enum UnitStance { Aggressive, Defensive, Passive }

    /// <summary>The medium a unit moves through (see MoveClass).</summary>
    public enum MoveKind { Ground, Water, Air }

    /// <summary>A dead unit's body, or a destroyed building's ruin.</summary>
    public enum RemainsKind { Body, Ruin }
}
