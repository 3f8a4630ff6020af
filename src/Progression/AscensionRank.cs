namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// Ascension rank from A0 through A5.
    /// </summary>
    public enum AscensionRank
    {
        /// <summary>
        /// These values are indexes into AscensionModifierTable; keep them contiguous from zero.
        /// </summary>
        A0 = 0,
        A1 = 1,
        A2 = 2,
        A3 = 3,
        A4 = 4,
        A5 = 5,
    }
}
