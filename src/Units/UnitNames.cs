/*
 * Gives each unit type a display name, based on its enum name.
 */
namespace TAKSuccessor.Units
{
using UnityEngine;
public static class UnitNames
{
    public static string Of(UnitType t)
    {
        // Monarch returns a fixed string; every other type returns its enum name.
        return t == UnitType.Monarch ? "Monarch" : t.ToString();
    }
}
}
