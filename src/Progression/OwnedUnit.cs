using System;

namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// Immutable stateless Owned Unit instance. Its level is calculated solely
    /// from Total Experience and an injected validated progression table.
    /// </summary>
    public sealed class OwnedUnit
    {
        /// <summary>
        /// Level is derived from this table on every read, so the same total can give different
        /// levels under different tables.
        /// </summary>
        private readonly LevelProgressionTable progressionTable;

        /// <summary>
        /// Unique individual owned-unit instance identifier.
        /// </summary>
        public OwnedUnitId OwnedUnitId { get; }

        /// <summary>
        /// Authored Character Definition identity without embedding a database.
        /// </summary>
        public CharacterDefinitionId CharacterDefinitionId { get; }

        /// <summary>
        /// Authoritative preserved monotonic experience value, capped to the
        /// supplied table's Level 50 threshold when recalculating this unit.
        /// </summary>
        public long TotalExperience { get; }

        /// <summary>
        /// Current displayed level always calculated from Total Experience.
        /// </summary>
        public int Level => this.progressionTable.GetLevelForTotalExperience(this.TotalExperience);

        /// <summary>
        /// Ascension rank, preserved across experience changes.
        /// </summary>
        public AscensionRank AscensionRank { get; }

        /// <summary>
        /// Creates a preserved owned-unit instance without mutable level storage.
        /// </summary>
        public OwnedUnit(
            OwnedUnitId ownedUnitId,
            CharacterDefinitionId characterDefinitionId,
            long totalExperience,
            AscensionRank ascensionRank,
            LevelProgressionTable progressionTable)
        {
            if (!ownedUnitId.IsValid)
            {
                throw new ArgumentException(
                    "Owned unit ID must be valid.",
                    nameof(ownedUnitId));
            }

            if (!characterDefinitionId.IsValid)
            {
                throw new ArgumentException(
                    "Character definition ID must be valid.",
                    nameof(characterDefinitionId));
            }

            // Checked before the experience is stored, because capping needs the table.
            if (progressionTable == null)
            {
                throw new ArgumentNullException(nameof(progressionTable));
            }

            if (!Enum.IsDefined(typeof(AscensionRank), ascensionRank))
            {
                throw new ArgumentOutOfRangeException(nameof(ascensionRank));
            }

            // Negative totals are rejected; anything above the cap is clamped below instead.
            if (totalExperience < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(totalExperience),
                    "Total experience cannot be negative.");
            }

            this.OwnedUnitId = ownedUnitId;
            this.CharacterDefinitionId = characterDefinitionId;
            // Stored already capped. Example: 300000 with the M3 table becomes 240100.
            this.TotalExperience = progressionTable.CapTotalExperience(totalExperience);
            this.AscensionRank = ascensionRank;
            this.progressionTable = progressionTable;
        }

        /// <summary>
        /// Adds a non-negative Total Experience gain and caps the result to the
        /// injected table's Level 50 threshold. Level is reevaluated immutably.
        /// Zero gain returns this same instance. The
        /// CharacterDefinitionId and AscensionRank are always preserved.
        /// </summary>
        public OwnedUnit ApplyExperience(long experienceGain)
        {
            if (experienceGain < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(experienceGain),
                    "Experience gain cannot be negative.");
            }

            // A zero gain skips the arithmetic and allocation.
            if (experienceGain == 0)
            {
                return this;
            }

            // Throws OverflowException instead of wrapping when the sum exceeds long.MaxValue.
            long resultingTotal = checked(this.TotalExperience + experienceGain);
            long cappedTotal = this.progressionTable.CapTotalExperience(resultingTotal);
            // A unit already at the cap returns itself. Example: 240100 plus 500 stays 240100.
            if (cappedTotal == this.TotalExperience)
            {
                return this;
            }

            // The constructor caps again, which changes nothing for an already capped total.
            return new OwnedUnit(
                this.OwnedUnitId,
                this.CharacterDefinitionId,
                cappedTotal,
                this.AscensionRank,
                this.progressionTable);
        }
    }
}
