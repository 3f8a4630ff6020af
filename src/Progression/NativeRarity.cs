namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// Native 1-5 star rarity.
    /// </summary>
    public enum NativeRarity
    {
        /// <summary>
        /// There is no zero member, so an unset default value is rejected.
        /// </summary>
        OneStar = 1,
        TwoStar = 2,
        ThreeStar = 3,
        FourStar = 4,
        FiveStar = 5,
    }
}
