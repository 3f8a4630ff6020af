/*
 * Validates and holds six Ascension percentages, one per rank A0 to A5, and returns the one for a
 * given rank. The constructor copies the input into a private array and rejects any table that
 * does not have exactly six entries starting at zero, non-negative and nondecreasing. The array is
 * exposed only through a read-only wrapper, and GetPercentage indexes it by the rank's numeric
 * value.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// Immutable x100 native-value Ascension percentage table.
    /// </summary>
    public sealed class AscensionModifierTable
    {
        /// <summary>
        /// Required entry count, indexed A0 through A5.
        /// </summary>
        public const int RequiredEntryCount = 6;

        private readonly long[] percentages;

        /// <summary>
        /// Exact supplied percentages, including the required A0 value.
        /// </summary>
        public IReadOnlyList<long> Percentages { get; }

        /// <summary>
        /// Creates a six-entry non-negative nondecreasing table beginning at zero.
        /// </summary>
        public AscensionModifierTable(IEnumerable<long> percentages)
        {
            if (percentages == null)
            {
                throw new ArgumentNullException(nameof(percentages));
            }

            // Materializing into a new array enumerates the source once and detaches the table
            // from later changes to the caller's collection.
            long[] entries = new List<long>(percentages).ToArray();
            if (entries.Length != RequiredEntryCount)
            {
                throw new ArgumentException(
                    $"An Ascension modifier table requires exactly {RequiredEntryCount} entries.",
                    nameof(percentages));
            }

            if (entries[0] != 0)
            {
                throw new ArgumentException("The A0 Ascension percentage must be zero.", nameof(percentages));
            }

            // Each entry is compared with its predecessor, so 0, 4, 8, 12, 16, 20 passes while 0,
            // 4, 3, ... fails at index 2; equal neighbours are allowed.
            for (int index = 0; index < entries.Length; index++)
            {
                if (entries[index] < 0)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(percentages),
                        "Ascension percentages cannot be negative.");
                }

                if (index > 0 && entries[index] < entries[index - 1])
                {
                    throw new ArgumentException(
                        "Ascension percentages must be nondecreasing.",
                        nameof(percentages));
                }
            }

            this.percentages = entries;
            Percentages = Array.AsReadOnly(this.percentages);
        }

        /// <summary>
        /// Percentage for one Ascension rank.
        /// </summary>
        public long GetPercentage(AscensionRank rank)
        {
            // The defined check keeps the cast below within indices 0 to 5, so a value such as
            // (AscensionRank)6 throws here.
            if (!Enum.IsDefined(typeof(AscensionRank), rank))
            {
                throw new ArgumentOutOfRangeException(nameof(rank));
            }

            return this.percentages[(int)rank];
        }
    }
}
