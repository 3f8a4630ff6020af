namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// M3 initial cumulative Ascension native-value percentage table.
    /// </summary>
    public static class M3InitialAscensionModifiers
    {
        /// <summary>
        /// Creates a new immutable validated Ascension modifier table.
        /// </summary>
        public static AscensionModifierTable Create()
        {
            // Each rank adds 4 more percent, so A5 raises every scaled stat by 20%.
            return new AscensionModifierTable(new long[]
            {
                0, 4, 8, 12, 16, 20
            });
        }
    }
}
