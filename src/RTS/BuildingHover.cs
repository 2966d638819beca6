using TAKSuccessor.Buildings;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// What the building under the pointer shows: its name, owner, health and, while it is being
    /// built, how far it has come, in the info box by the mana globe.
    /// </summary>
    public static class BuildingHover
    {
        /// <summary>Called every frame with the building under the pointer, or null for none.</summary>
        public static void Tick(Building b)
        {
            if (b == null) return;
            string detail = $"{Players.NameOf(b.faction)} · {b.health}/{b.maxHealth} health";
            if (!b.IsComplete) detail += $" · {b.Progress01 * 100f:0}% built";
            ManaGlobe.ShowInfo(b.DisplayName, detail);
        }
    }
}
