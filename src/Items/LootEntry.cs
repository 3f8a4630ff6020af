/*
 * One weighted choice in a loot table: a valid equipment definition ID and a weight above zero.
 * LootRoller gives the entry a share of tickets equal to its weight.
 */
using System;

namespace IxlaLix.Tactics.Items;

public sealed class LootEntry
{
    public EquipmentDefinitionId EquipmentDefinitionId { get; }

    public int Weight { get; }

    public LootEntry(
        EquipmentDefinitionId equipmentDefinitionId,
        int weight)
    {
        if (!equipmentDefinitionId.IsValid)
        {
            throw new ArgumentException(
                "Equipment definition ID must be valid.",
                nameof(equipmentDefinitionId)
            );
        }

        // A zero weight would give the entry no tickets in LootRoller's cumulative walk, so only
        // positive weights are accepted.
        if (weight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(weight));
        }

        EquipmentDefinitionId = equipmentDefinitionId;
        Weight = weight;
    }
}
