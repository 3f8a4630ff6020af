/*
 * Describes an equipment template: its slot, rarity, base modifier, optional set membership, and
 * the pool of affix IDs plus how many affixes a generated item rolls from it. All validation
 * happens in the constructor, which also copies the affix ID pool into a sorted, read-only list,
 * so the order EquipmentGenerator sees does not depend on caller input. An existing definition
 * therefore has a valid ID, defined enums, a positive base value and a roll count between zero and
 * the pool size.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxlaLix.Tactics.Items
{
    public sealed class EquipmentDefinition
    {
        /// <summary>
        /// This is the definition's own copy of the legal pool, sorted ordinally; the caller's
        /// sequence is read once and not kept.
        /// </summary>
        private readonly ReadOnlyCollection<EquipmentAffixDefinitionId>
            legalAffixDefinitionIds;

        public EquipmentDefinitionId Id { get; }
        public string DisplayName { get; }
        public EquipmentSlot Slot { get; }
        public EquipmentRarity Rarity { get; }
        public EquipmentStatModifier BaseModifier { get; }
        public EquipmentSetId? SetId { get; }
        public int AffixRollCount { get; }
        public IReadOnlyList<EquipmentAffixDefinitionId> LegalAffixDefinitionIds =>
            legalAffixDefinitionIds;

        public EquipmentDefinition(
            EquipmentDefinitionId id,
            string displayName,
            EquipmentSlot slot,
            EquipmentRarity rarity,
            EquipmentStatModifier baseModifier,
            EquipmentSetId? setId,
            int affixRollCount,
            IEnumerable<EquipmentAffixDefinitionId> legalAffixDefinitionIds)
        {
            if (!id.IsValid)
                throw new ArgumentException(
                    "Equipment definition ID must be valid.",
                    nameof(id));

            if (displayName is null)
                throw new ArgumentNullException(nameof(displayName));
            if (string.IsNullOrWhiteSpace(displayName))
                throw new ArgumentException(
                    "Display name cannot be empty or whitespace-only.",
                    nameof(displayName));

            if (!Enum.IsDefined(typeof(EquipmentSlot), slot))
                throw new ArgumentOutOfRangeException(nameof(slot));

            if (!Enum.IsDefined(typeof(EquipmentRarity), rarity))
                throw new ArgumentOutOfRangeException(nameof(rarity));

            if (!Enum.IsDefined(typeof(EquipmentStat), baseModifier.Stat)
                || baseModifier.Value <= 0)
                throw new ArgumentException(
                    "Base modifier must be a valid positive modifier.",
                    nameof(baseModifier));

            // A null SetId means the item belongs to no set; a set ID that is present but default
            // is rejected.
            if (setId.HasValue && !setId.Value.IsValid)
                throw new ArgumentException(
                    "Set ID must be absent or valid.",
                    nameof(setId));

            // Zero is allowed and gives items with no rolled affixes; the upper bound is checked
            // only after the pool has been counted.
            if (affixRollCount < 0)
                throw new ArgumentOutOfRangeException(nameof(affixRollCount));
            if (legalAffixDefinitionIds is null)
                throw new ArgumentNullException(nameof(legalAffixDefinitionIds));

            List<EquipmentAffixDefinitionId> sortedIds = new();
            HashSet<EquipmentAffixDefinitionId> seenIds = new();
            foreach (EquipmentAffixDefinitionId affixId in legalAffixDefinitionIds)
            {
                if (!affixId.IsValid)
                    throw new ArgumentException(
                        "Every legal affix definition ID must be valid.",
                        nameof(legalAffixDefinitionIds));
                // HashSet.Add returns false on a repeat, so an affix ID listed twice throws rather
                // than appearing twice in the pool that generation draws from.
                if (!seenIds.Add(affixId))
                    throw new ArgumentException(
                        "Legal affix definition IDs must be unique.",
                        nameof(legalAffixDefinitionIds));

                sortedIds.Add(affixId);
            }

            // For example, three legal IDs allow a roll count of 0 to 3, and 4 throws. Distinct
            // stats are not checked here, so EquipmentGenerator checks again once the IDs resolve
            // to affixes.
            if (affixRollCount > sortedIds.Count)
                throw new ArgumentException(
                    "Affix roll count cannot exceed the legal affix pool count.",
                    nameof(affixRollCount));

            sortedIds.Sort((left, right) =>
                StringComparer.Ordinal.Compare(left.Value!, right.Value!));

            Id = id;
            DisplayName = displayName;
            Slot = slot;
            Rarity = rarity;
            BaseModifier = baseModifier;
            SetId = setId;
            AffixRollCount = affixRollCount;
            this.legalAffixDefinitionIds = sortedIds.AsReadOnly();
        }
    }
}
