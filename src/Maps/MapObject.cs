using System;

namespace TAKSuccessor.Maps
{
    /// <summary>
    /// One thing standing on a map: a tree, bush or rock of the MapCatalog, or a Mana Well
    /// (kind "manaWell"). Kinds the catalog does not know are kept in the file but not built.
    /// </summary>
    [Serializable]
    public class MapObject
    {
        /// <summary>A MapCatalog kind id, or "manaWell".</summary>
        public string kind;

        /// <summary>Position in world metres; the map is centred on the origin.</summary>
        public float x, z;

        /// <summary>Turn about the vertical axis in degrees.</summary>
        public float rot;

        public float scale = 1f;

        /// <summary>Which of the kind's shapes to build; NatureMeshes folds it into 0..3.</summary>
        public int variant;

        public MapObject Clone()
        {
            return (MapObject)MemberwiseClone();
        }
    }
}
