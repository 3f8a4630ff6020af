/*
 * Describes one kind of affix an item can roll: the stat it raises and the inclusive value range a
 * roll may draw from. All checks run in the constructor, so any instance already has a valid ID, a
 * non-blank name, a declared stat and a positive range.
 */
using System;

namespace IxlaLix.Tactics.Items
{
    public sealed class EquipmentAffixDefinition
    {
        public EquipmentAffixDefinitionId Id { get; }
        public string DisplayName { get; }
        public EquipmentStat Stat { get; }
        public int MinValue { get; }
        public int MaxValue { get; }

        public EquipmentAffixDefinition(
            EquipmentAffixDefinitionId id,
            string displayName,
            EquipmentStat stat,
            int minValue,
            int maxValue)
        {
            if (!id.IsValid)
                throw new ArgumentException("Equipment affix definition ID must be valid.", nameof(id));

            if (displayName is null)
                throw new ArgumentNullException(nameof(displayName));
            if (string.IsNullOrWhiteSpace(displayName))
                throw new ArgumentException(
                    "Display name cannot be empty or whitespace-only.",
                    nameof(displayName));

            if (!Enum.IsDefined(typeof(EquipmentStat), stat))
                throw new ArgumentOutOfRangeException(nameof(stat));

            // A strictly positive minimum keeps MaxValue - MinValue + 1 within Int32, which
            // EquipmentGenerator computes with a checked cast; with MinValue 1 and MaxValue
            // int.MaxValue the range is exactly int.MaxValue.
            if (minValue <= 0)
                throw new ArgumentOutOfRangeException(
                    nameof(minValue),
                    "Minimum affix value must be strictly positive.");
            // MinValue equal to MaxValue is allowed and gives a roll with one possible value.
            if (maxValue < minValue)
                throw new ArgumentOutOfRangeException(
                    nameof(maxValue),
                    "Maximum affix value must be greater than or equal to the minimum.");

            Id = id;
            DisplayName = displayName;
            Stat = stat;
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }
}
