namespace TAKSuccessor.RTS
{
    /// <summary>
    /// The five races, in the order of every per-race table in <see cref="Races"/>
    /// (display names Aramon, Taros, Veruna, Zhon, Creon). The names are the keys
    /// race art is filed under (Races.Key); saves and catalogs keep the index.
    /// </summary>
    public enum Race { Race1, Race2, Veruna, Race4, Race5 }

    /// <summary>Who plays a seat (saved as an int, sent as a byte).</summary>
    public enum SlotType { Human, AI, Closed }

    /// <summary>
    /// When a unit or building wears a player-coloured marker (ring / banner):
    /// Auto only when no part shows the player's colour.
    /// </summary>
    public enum PlayerMarkerMode { Auto, Always, Never }
}
