using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// The races and their per-race tables, all indexed by <see cref="Race"/>: display names,
    /// image file names, UI accents and mana palettes.
    /// </summary>
    public static class Races
    {
        /// <summary>The number of races.</summary>
        public const int Count = 5;

        /// <summary>
        /// A race's six-shade mana palette.
        /// </summary>
        public struct ManaPalette
        {
            /// <summary>The darkest shade.</summary>
            public Color deep;
            /// <summary>The vivid main shade.</summary>
            public Color bright;
            /// <summary>The light surface shade.</summary>
            public Color surface;
            /// <summary>The dark core glow.</summary>
            public Color core;
            /// <summary>The near-white sparkle shade.</summary>
            public Color sparkle;
            /// <summary>The light the mana sheds.</summary>
            public Color glow;
        }

        /// <summary>Per-race mana palettes, parallel to the race indices.</summary>
        static readonly ManaPalette[] manaPalettes = new ManaPalette[]
        {
            // Aramon — blue
            new ManaPalette
            {
                deep = new Color(0.04f, 0.14f, 0.62f),
                bright = new Color(0.16f, 0.52f, 1.00f),
                surface = new Color(0.62f, 0.86f, 1.00f),
                core = new Color(0.05f, 0.14f, 0.30f),
                sparkle = new Color(0.85f, 0.95f, 1.00f),
                glow = new Color(0.30f, 0.60f, 1.00f)
            },
            // Taros — red
            new ManaPalette
            {
                deep = new Color(0.45f, 0.03f, 0.05f),
                bright = new Color(0.95f, 0.18f, 0.14f),
                surface = new Color(1.00f, 0.72f, 0.64f),
                core = new Color(0.30f, 0.08f, 0.04f),
                sparkle = new Color(1.00f, 0.90f, 0.86f),
                glow = new Color(1.00f, 0.32f, 0.26f)
            },
            // Veruna — green
            new ManaPalette
            {
                deep = new Color(0.02f, 0.32f, 0.09f),
                bright = new Color(0.16f, 0.84f, 0.30f),
                surface = new Color(0.70f, 1.00f, 0.72f),
                core = new Color(0.08f, 0.30f, 0.10f),
                sparkle = new Color(0.88f, 1.00f, 0.90f),
                glow = new Color(0.32f, 1.00f, 0.42f)
            },
            // Zhon — gold
            new ManaPalette
            {
                deep = new Color(0.55f, 0.36f, 0.02f),
                bright = new Color(1.00f, 0.82f, 0.14f),
                surface = new Color(1.00f, 0.96f, 0.66f),
                core = new Color(0.30f, 0.24f, 0.04f),
                sparkle = new Color(1.00f, 1.00f, 0.88f),
                glow = new Color(1.00f, 0.84f, 0.28f)
            },
            // Creon — violet
            new ManaPalette
            {
                deep = new Color(0.25f, 0.04f, 0.50f),
                bright = new Color(0.64f, 0.30f, 1.00f),
                surface = new Color(0.88f, 0.74f, 1.00f),
                core = new Color(0.20f, 0.08f, 0.30f),
                sparkle = new Color(0.95f, 0.88f, 1.00f),
                glow = new Color(0.70f, 0.40f, 1.00f)
            }
        };

        /// <summary>
        /// The mana palette of a race — see <see cref="ManaPalette"/>.
        /// </summary>
        public static ManaPalette Mana(Race r)
        {
            // Out-of-range races take the nearest palette instead of throwing.
            return manaPalettes[Mathf.Clamp((int)r, 0, manaPalettes.Length - 1)];
        }

        /// <summary>The race for an index, clamped to the valid range.</summary>
        public static Race FromIndex(int i)
        {
            // Any integer maps to a valid race: -3 gives race 0, 9 gives race 4.
            return (Race)Mathf.Clamp(i, 0, Count - 1);
        }

        /// <summary>The key a race is filed under: its enum name.</summary>
        public static string Key(Race r)
        {
            return r.ToString();
        }

        /// <summary>
        /// A race's image file stem: its display name without spaces.
        /// </summary>
        public static string FileName(Race r)
        {
            // Stripping spaces keeps file stems valid even if a display name gains a space.
            return DisplayName(r).Replace(" ", "");
        }

        /// <summary>
        /// Load a race-keyed Resources image: <c>{resourcePath}_{FileName}</c> first, then
        /// <c>{resourcePath}_{Key}</c>.
        /// </summary>
        public static Texture2D LoadImage(string resourcePath, Race r)
        {
            // The display-name file is tried first; the enum-name file only when it is absent.
            return Resources.Load<Texture2D>(resourcePath + "_" + FileName(r))
                ?? Resources.Load<Texture2D>(resourcePath + "_" + Key(r));
        }

        /// <summary>
        /// Order must match the Race enum values and the other per-race tables.
        /// </summary>
        static readonly string[] displayNames = { "Aramon", "Taros", "Veruna", "Zhon", "Creon" };

        /// <summary>A race's display name: Aramon, Taros, Veruna, Zhon, Creon.</summary>
        public static string DisplayName(Race r)
        {
            // Unlike Mana, no clamp here: an out-of-range race throws.
            return displayNames[(int)r];
        }

        /// <summary>
        /// Parallel to displayNames; the accent hues need not match the mana palette hues.
        /// </summary>
        static readonly Color[] accents =
        {
            new Color(0.25f, 0.50f, 1.00f),   // Aramon: blue
            new Color(0.95f, 0.25f, 0.22f),   // Taros: red
            new Color(0.20f, 0.85f, 0.40f),   // Veruna: green
            new Color(0.70f, 0.35f, 0.95f),   // Zhon: violet
            new Color(1.00f, 0.75f, 0.20f)    // Creon: gold
        };

        /// <summary>A race's UI accent colour.</summary>
        public static Color Accent(Race r)
        {
            // Not clamped, so an out-of-range race throws.
            return accents[(int)r];
        }

        /// <summary>The race of a faction, as the match settings record it.</summary>
        public static Race OfFaction(int faction)
        {
            return MatchSettings.RaceOf(faction);
        }
    }
}
