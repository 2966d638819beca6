using UnityEngine;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// Anything that can be aimed at and hurt: units, buildings and ground targets.
    /// Weapons, skills and orders work with this rather than with Unit.
    /// </summary>
    public interface IDamageable
    {
        Transform transform { get; }
        string name { get; }
        /// <summary>The side it belongs to.</summary>
        int Faction { get; }
        bool IsAlive { get; }
        /// <summary>The point shots and bolts fly at.</summary>
        Vector3 AimPoint { get; }
        /// <summary>Radius of its body, so reach is measured to its edge.</summary>
        float TargetRadius { get; }
        void TakeDamage(int amount, Unit attacker = null);
    }
}
