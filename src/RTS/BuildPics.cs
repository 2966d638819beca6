using TAKSuccessor.Buildings;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// The picture a build or train button shows: the portrait <see cref="UnitPortraits"/> paints of
    /// the prefab. Null until the portrait is made (the frame after the first ask) or without a prefab.
    /// </summary>
    public static class BuildPics
    {
        public static Texture Picture(Building prefab) => UnitPortraits.Get(prefab);

        public static Texture Picture(Unit prefab) => UnitPortraits.Get(prefab);
    }
}
