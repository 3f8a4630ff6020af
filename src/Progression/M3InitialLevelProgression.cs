namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// M3 initial cumulative Total Experience thresholds for Levels 1 through 50.
    /// </summary>
    public static class M3InitialLevelProgression
    {
        /// <summary>
        /// Creates a new immutable validated progression table.
        /// </summary>
        public static LevelProgressionTable Create()
        {
            // The Level n threshold is 100 × (n − 1)², so Level 2 needs 100 and Level 50 needs
            // 240100. Each call builds a new table.
            return new LevelProgressionTable(new long[]
            {
                0, 100, 400, 900, 1600, 2500, 3600, 4900, 6400, 8100,
                10000, 12100, 14400, 16900, 19600, 22500, 25600, 28900, 32400, 36100,
                40000, 44100, 48400, 52900, 57600, 62500, 67600, 72900, 78400, 84100,
                90000, 96100, 102400, 108900, 115600, 122500, 129600, 136900, 144400,
                152100, 160000, 168100, 176400, 184900, 193600, 202500, 211600, 220900,
                230400, 240100
            });
        }
    }
}
