using UnityEngine;

namespace TAKSuccessor.Units
{
    /// <summary>Shared checks for targeting code.</summary>
    public static class Targets
    {
        /// <summary>Can `t` still be aimed at? False once it's dead or destroyed.
        /// Works with IDamageable rather than Unit, so buildings can be targeted too.</summary>
        public static bool Valid(IDamageable t)
        {
            // Casting to UnityEngine.Object uses Unity's overloaded equality, so destroyed
            // components that are not yet C# null also count as invalid.
            return t != null && t as Object != null && t.IsAlive;
        }
    }
}
