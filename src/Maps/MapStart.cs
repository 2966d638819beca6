using System;

namespace TAKSuccessor.Maps
{
    /// <summary>Where one player's Monarch stands when the match begins.</summary>
    [Serializable]
    public class MapStart
    {
        /// <summary>The player slot, 0..7 (player 1 is faction 0).</summary>
        public int faction;

        /// <summary>Position in world metres; the map is centred on the origin.</summary>
        public float x, z;

        /// <summary>Facing in degrees about the vertical axis; 0 faces north (+z).</summary>
        public float rot;

        public MapStart Clone()
        {
            return (MapStart)MemberwiseClone();
        }
    }
}
