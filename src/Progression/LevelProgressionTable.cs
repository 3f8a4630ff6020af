using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// Immutable cumulative Total Experience thresholds for Levels 1 through 50.
    /// </summary>
    public sealed class LevelProgressionTable
    {
        /// <summary>
        /// Lowest reachable level.
        /// </summary>
        public const int MinimumLevel = 1;

        /// <summary>
        /// Highest normal displayed level.
        /// </summary>
        public const int MaximumLevel = 50;

        /// <summary>
        /// Required cumulative-threshold count.
        /// </summary>
        public const int RequiredEntryCount = 50;

        /// <summary>
        /// Index i holds the threshold to enter level i + 1, so index 49 is the Level 50 threshold
        /// and the experience cap.
        /// </summary>
        private readonly long[] cumulativeThresholds;

        /// <summary>
        /// Exact supplied cumulative thresholds for Level 1 through Level 50.
        /// </summary>
        public IReadOnlyList<long> CumulativeThresholds { get; }

        /// <summary>
        /// Highest Total Experience value representable by this table.
        /// </summary>
        public long MaximumTotalExperience => this.cumulativeThresholds[MaximumLevel - 1];

        /// <summary>
        /// Creates a progression table from exactly 50 strictly increasing
        /// cumulative thresholds beginning at zero for Level 1.
        /// </summary>
        public LevelProgressionTable(IEnumerable<long> cumulativeThresholds)
        {
            if (cumulativeThresholds == null)
            {
                throw new ArgumentNullException(nameof(cumulativeThresholds));
            }

            // Reads the input once and keeps a private copy.
            long[] entries = new List<long>(cumulativeThresholds).ToArray();
            if (entries.Length != RequiredEntryCount)
            {
                throw new ArgumentException(
                    $"A level progression table requires exactly {RequiredEntryCount} entries.",
                    nameof(cumulativeThresholds));
            }

            for (int index = 0; index < entries.Length; index++)
            {
                if (entries[index] < 0)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(cumulativeThresholds),
                        "Cumulative XP thresholds cannot be negative.");
                }
            }

            // Level 1 must need no experience so that every non-negative total maps to some level.
            if (entries[0] != 0)
            {
                throw new ArgumentException(
                    "The Level 1 cumulative XP threshold must be zero.",
                    nameof(cumulativeThresholds));
            }

            for (int index = 1; index < entries.Length; index++)
            {
                // Strictly increasing, because two levels sharing a threshold would leave the
                // lower one unreachable.
                if (entries[index] <= entries[index - 1])
                {
                    throw new ArgumentException(
                        "Cumulative XP thresholds after Level 1 must be strictly increasing.",
                        nameof(cumulativeThresholds));
                }
            }

            this.cumulativeThresholds = entries;
            CumulativeThresholds = Array.AsReadOnly(this.cumulativeThresholds);
        }

        /// <summary>
        /// Cumulative Total Experience threshold required to enter the supplied level.
        /// </summary>
        public long GetCumulativeExperienceThreshold(int level)
        {
            ValidateLevel(level);
            return this.cumulativeThresholds[level - 1];
        }

        /// <summary>
        /// Highest displayed level satisfied by the supplied Total Experience.
        /// Values at or above the Level 50 threshold remain Level 50.
        /// </summary>
        public int GetLevelForTotalExperience(long totalExperience)
        {
            ValidateTotalExperience(totalExperience);
            // Totals at or past the Level 50 threshold return 50 directly; the search below would
            // give the same answer.
            if (totalExperience >= this.MaximumTotalExperience)
            {
                return MaximumLevel;
            }

            // Binary search for the last threshold not above the total.
            int low = 0;
            int high = this.cumulativeThresholds.Length - 1;
            while (low <= high)
            {
                // Written this way so that low + high cannot overflow int.
                int middle = low + (high - low) / 2;
                if (this.cumulativeThresholds[middle] <= totalExperience)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            // high ends at the last index whose threshold is at or below the total. Index 0 is
            // zero, so the result is at least 1. Example with the M3 table: 450 passes 0, 100 and
            // 400 but not 900, so high = 2 and the level is 3.
            return high + 1;
        }

        /// <summary>
        /// Caps values above this table's Level 50 threshold to that threshold.
        /// Lower non-negative values remain unchanged.
        /// </summary>
        public long CapTotalExperience(long totalExperience)
        {
            ValidateTotalExperience(totalExperience);
            // Capping changes no level, since the level already tops out at 50 at this threshold.
            return totalExperience <= this.MaximumTotalExperience
                ? totalExperience
                : this.MaximumTotalExperience;
        }

        private static void ValidateLevel(int level)
        {
            if (level < MinimumLevel || level > MaximumLevel)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(level),
                    $"Level must be between {MinimumLevel} and {MaximumLevel}.");
            }
        }

        /// <summary>
        /// Only the lower bound is checked. Large totals are accepted and then capped or mapped to
        /// Level 50 by the callers.
        /// </summary>
        private static void ValidateTotalExperience(long totalExperience)
        {
            if (totalExperience < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(totalExperience),
                    "Total experience cannot be negative.");
            }
        }
    }
}
