using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// The players of a match, up to <see cref="MaxPlayers"/>. A faction index is a player index.
    ///
    /// A player slot is <b>human, AI or closed</b>, with a colour and a team. A player's colour
    /// is <see cref="ColorOf"/>, an entry of <see cref="Palette"/>.
    ///
    /// Ownership elsewhere is one question: a unit of faction n belongs to player n; whether two
    /// factions are allies or enemies is read from team membership here.
    /// </summary>
    public static class Players
    {
        public const int MaxPlayers = 8;

        /// <summary>The highest team number a slot may carry; teams run from 1.</summary>
        public const int MaxTeams = 8;

        /// <summary>The unit billboard overlay frame for a colour index.</summary>
        public static int TakFrame(int color)
        {
            // A colour past either end takes the nearest frame, so colour 15 gives frame 2, the
            // same as colour 11.
            int index = Mathf.Clamp(color, 0, TakFrames.Length - 1);
            return TakFrames[index];
        }

        static MatchSettings S
        {
            get { return MatchSettings.Instance; }
        }

        /// <summary>The slot for a faction index — the match's stored slot, or the default slot for that index.</summary>
        public static MatchSettings.PlayerSlot Slot(int faction)
        {
            MatchSettings match = S;
            // Any missing piece (no match, no slot array, an index past it, an empty entry) falls
            // back to the default slot, so a caller never gets null.
            if (match != null && match.slots != null && faction >= 0 && faction < match.slots.Length
                && match.slots[faction] != null)
                return match.slots[faction];
            return MatchSettings.DefaultSlot(faction);
        }

        public static bool Active(int faction)
        {
            // Out-of-range indices count as inactive before Slot is asked.
            return faction >= 0 && faction < MaxPlayers && Slot(faction).type != SlotType.Closed;
        }

        /// <summary>The team of a faction, 1 to <see cref="MaxTeams"/>; 0 for no faction.</summary>
        public static int TeamOf(int faction)
        {
            if (faction < 0)
                return 0;
            // A stored team of 0 or 12 is read as 1 or 8, so every real faction has a team in
            // range.
            return Mathf.Clamp(Slot(faction).team, 1, MaxTeams);
        }

        /// <summary>Same team — including oneself.</summary>
        public static bool AreAllies(int a, int b)
        {
            // A negative faction is allied only with that same number; otherwise it is an enemy of
            // every faction.
            return a == b || (a >= 0 && b >= 0 && TeamOf(a) == TeamOf(b));
        }

        /// <summary>
        /// Every pair that is not allied counts as enemies, including pairs where one index is
        /// negative.
        /// </summary>
        public static bool AreEnemies(int a, int b)
        {
            return !AreAllies(a, b);
        }

        /// <summary>
        /// The 12 player colours with their names, indexed by a slot's colour.
        /// </summary>
        public static readonly (string name, Color color)[] Palette =
        {
            ("Blue",   new Color(0.15f, 0.35f, 0.85f)),   //  0
            ("Red",    new Color(0.80f, 0.15f, 0.12f)),   //  1
            ("Green",  new Color(0.20f, 0.75f, 0.28f)),   //  2
            ("Yellow", new Color(0.98f, 0.85f, 0.18f)),   //  3
            ("Purple", new Color(0.60f, 0.30f, 0.90f)),   //  4
            ("Orange", new Color(1.00f, 0.55f, 0.12f)),   //  5
            ("Teal",   new Color(0.12f, 0.78f, 0.75f)),   //  6
            ("Pink",   new Color(1.00f, 0.45f, 0.75f)),   //  7
            ("White",  new Color(0.92f, 0.92f, 0.92f)),   //  8
            ("Black",  new Color(0.16f, 0.16f, 0.18f)),   //  9
            ("Brown",  new Color(0.55f, 0.35f, 0.18f)),   // 10
            ("Grey",   new Color(0.55f, 0.57f, 0.60f))    // 11
        };

        /// <summary>
        /// The unit billboard overlay frame for each colour, parallel to <see cref="Palette"/>.
        /// </summary>
        public static readonly int[] TakFrames =
        {
            0, 1, 3, 6, 5, 8, 4, 5, 2, 7, 9, 2  // Blue, Red, Green, Yellow, Purple, Orange, Teal, Pink, White, Black, Brown, Grey
        };

        public static string ColorName(int faction)
        {
            int index = Slot(faction).color;
            // An out-of-range colour index takes the nearest palette entry rather than throwing.
            return Palette[Mathf.Clamp(index, 0, Palette.Length - 1)].name;
        }

        public static Color ColorOf(int faction)
        {
            int index = Slot(faction).color;
            return Palette[Mathf.Clamp(index, 0, Palette.Length - 1)].color;
        }

        public static string NameOf(int faction)
        {
            // Numbered from 1 for display: faction 0 is "Player 1".
            return "Player " + (faction + 1);
        }

        public static bool IsAI(int faction)
        {
            return Slot(faction).type == SlotType.AI;
        }
    }
}
