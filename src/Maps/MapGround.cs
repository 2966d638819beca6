using UnityEngine;

namespace TAKSuccessor.Maps
{
    /// <summary>
    /// Where a map puts its ground, and what that ground means for walking and water.
    /// <para>
    /// This is the single answer to "how high is the land here?", taken from the current
    /// map's terrain.
    /// </para>
    /// </summary>
    public static class MapGround
    {
        /// <summary>Water deeper than this over the ground counts as deep water.</summary>
        public const float WadeDepth = 0.6f;

        /// <summary>The current map's terrain, or null when none is built.</summary>
        public static Terrain Terrain { get; private set; }

        /// <summary>Set when the map has a level water plane at all.</summary>
        public static bool HasWater { get; private set; }

        /// <summary>The level of the map's water, or negative infinity when it has none.</summary>
        public static float WaterLevel { get; private set; } = float.NegativeInfinity;

        public static void Set(Terrain terrain, bool water, float waterLevel)
        {
            Terrain    = terrain;
            HasWater   = water;
            // With no water the level is negative infinity, so every depth comparison below is
            // false.
            WaterLevel = water ? waterLevel : float.NegativeInfinity;
        }

        public static void Clear()
        {
            Set(null, false, 0f);
            // Clear also drops the play area, so stale bounds do not outlive the map.
            PlayArea = default;
        }

        /// <summary>The play area as (xMin, zMin, xMax, zMax). An empty rect means none is set.</summary>
        public static Vector4 PlayArea { get; set; }

        /// <summary>True outside the play area, less a margin; always false when none is set.</summary>
        public static bool OutsidePlayArea(Vector3 p, float margin = 0f)
        {
            var a = PlayArea;
            // A default, zero-size rect fails this check, so no area means nothing is outside.
            if (a.z <= a.x || a.w <= a.y) return false;
            return p.x < a.x + margin || p.x > a.z - margin
                || p.z < a.y + margin || p.z > a.w - margin;
        }

        /// <summary>Ground height at a point in world space, or zero when there is no terrain.</summary>
        public static float HeightAt(Vector3 p)
        {
            var t = Terrain;
            if (t == null) return 0f;
            // SampleHeight is relative to the terrain's origin, so the terrain's own y is added
            // back.
            return t.SampleHeight(p) + t.transform.position.y;
        }

        public static float HeightAt(float x, float z)
        {
            return HeightAt(new Vector3(x, 0f, z));
        }

        /// <summary>The same point with its height snapped to the ground.</summary>
        public static Vector3 Snap(Vector3 p)
        {
            p.y = HeightAt(p);
            return p;
        }

        /// <summary>True when the ground at a point lies under the map's water.</summary>
        public static bool InWater(Vector3 p)
        {
            // The 5 cm allowance stops ground lying at the waterline from counting as wet.
            return HasWater && HeightAt(p) < WaterLevel - 0.05f;
        }

        /// <summary>Standing water, deeper than wading depth.</summary>
        public static bool InDeepWater(Vector3 p)
        {
            return HasWater && HeightAt(p) < WaterLevel - WadeDepth;
        }

        /// <summary>
        /// How far, in metres, the ground at eight points on a circle of radius r departs from
        /// the point's own height.
        /// </summary>
        public static float Unevenness(Vector3 p, float r)
        {
            if (Terrain == null) return 0f;
            float at = HeightAt(p);
            float worst = 0f;
            for (int i = 0; i < 8; i++)
            {
                // Samples at 45 degree steps. Returns 0 with no terrain rather than reading flat
                // ground.
                float a = i * Mathf.PI / 4f;
                worst = Mathf.Max(worst, Mathf.Abs(
                    HeightAt(p + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r)) - at));
            }
            return worst;
        }
    }
}
