/*
 * An immutable weighted loot table. The constructor copies the entries and rejects a null entry,
 * an invalid ID, a weight that is not positive, a repeated definition ID, and an empty input. It
 * sums the weights with an overflow check. It then sorts the entries by ordinal definition ID, so
 * the entry order, and with it LootRoller's ticket-to-entry mapping, does not depend on input
 * order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxlaLix.Tactics.Items;

public sealed class LootTable
{
    private readonly ReadOnlyCollection<LootEntry> entries;

    public IReadOnlyList<LootEntry> Entries => entries;

    public int TotalWeight { get; }

    public LootTable(IEnumerable<LootEntry> entries)
    {
        if (entries is null)
        {
            throw new ArgumentNullException(nameof(entries));
        }

        var sortedEntries = new List<LootEntry>();
        var definitionIds = new HashSet<EquipmentDefinitionId>();
        var totalWeight = 0;

        foreach (var entry in entries)
        {
            if (entry is null)
            {
                throw new ArgumentException(
                    "Loot table cannot contain null entries.",
                    nameof(entries)
                );
            }

            // Repeats LootEntry's own checks on each entry it receives.
            if (!entry.EquipmentDefinitionId.IsValid)
            {
                throw new ArgumentException(
                    "Every loot entry definition ID must be valid.",
                    nameof(entries)
                );
            }

            if (entry.Weight <= 0)
            {
                throw new ArgumentException(
                    "Every loot entry weight must be positive.",
                    nameof(entries)
                );
            }

            if (!definitionIds.Add(entry.EquipmentDefinitionId))
            {
                // The message names the repeated ID, so the offending entry can be found in the
                // source data.
                throw new ArgumentException(
                    "Duplicate loot definition ID '" +
                    entry.EquipmentDefinitionId.Value +
                    "'.",
                    nameof(entries)
                );
            }

            // A sum above int.MaxValue throws OverflowException out of the constructor, so
            // TotalWeight is always the exact sum of the weights.
            totalWeight = checked(totalWeight + entry.Weight);
            sortedEntries.Add(entry);
        }

        if (sortedEntries.Count == 0)
        {
            throw new ArgumentException(
                "Loot table requires at least one entry.",
                nameof(entries)
            );
        }

        // For example, entries supplied with IDs "b" then "a" are stored as "a" then "b".
        sortedEntries.Sort(
            static (left, right) =>
                StringComparer.Ordinal.Compare(
                    left.EquipmentDefinitionId.Value,
                    right.EquipmentDefinitionId.Value
                )
        );

        this.entries = sortedEntries.AsReadOnly();
        TotalWeight = totalWeight;
    }
}
