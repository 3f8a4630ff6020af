/*
 * Rolls equipment from a weighted loot table using a deterministic random source. Before drawing
 * any number, RollMany checks that the output IDs are valid, unique and present, and resolves
 * every table entry's definition. It indexes the affix definitions by ID and confirms that each
 * definition's legal affixes exist and cover enough distinct stats. Then, for each output ID in
 * the caller's order, it draws a ticket, maps it to an entry by cumulative weight, and calls
 * EquipmentGenerator with the same random source. RollOne is RollMany with a single ID.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Items;

public static class LootRoller
{
    public static LootRollResult RollOne(
        LootTable table,
        EquipmentCatalog equipmentCatalog,
        IEnumerable<EquipmentAffixDefinition> affixDefinitions,
        OwnedEquipmentId outputId,
        IDeterministicRandomSource random)
    {
        return RollMany(
            table,
            equipmentCatalog,
            affixDefinitions,
            new[] { outputId },
            random
        );
    }

    public static LootRollResult RollMany(
        LootTable table,
        EquipmentCatalog equipmentCatalog,
        IEnumerable<EquipmentAffixDefinition> affixDefinitions,
        IEnumerable<OwnedEquipmentId> outputIds,
        IDeterministicRandomSource random)
    {
        if (table is null)
        {
            throw new ArgumentNullException(nameof(table));
        }

        if (equipmentCatalog is null)
        {
            throw new ArgumentNullException(nameof(equipmentCatalog));
        }

        if (affixDefinitions is null)
        {
            throw new ArgumentNullException(nameof(affixDefinitions));
        }

        if (outputIds is null)
        {
            throw new ArgumentNullException(nameof(outputIds));
        }

        if (random is null)
        {
            throw new ArgumentNullException(nameof(random));
        }

        // The list keeps the caller's order, which the generated equipment follows; the set
        // detects repeated IDs.
        var requestedIds = new List<OwnedEquipmentId>();
        var requestedIdSet = new HashSet<OwnedEquipmentId>();

        foreach (var outputId in outputIds)
        {
            if (!outputId.IsValid)
            {
                return LootRollResult.Failure(
                    LootRollFailureReason.InvalidOwnedEquipmentId
                );
            }

            if (!requestedIdSet.Add(outputId))
            {
                return LootRollResult.Failure(
                    LootRollFailureReason.DuplicateOwnedEquipmentId
                );
            }

            requestedIds.Add(outputId);
        }

        if (requestedIds.Count == 0)
        {
            return LootRollResult.Failure(
                LootRollFailureReason.NoOutputIds
            );
        }

        // Built in the same order as table.Entries, so selectedIndex below picks the matching
        // definition.
        var definitions = new List<EquipmentDefinition>(table.Entries.Count);

        foreach (var lootEntry in table.Entries)
        {
            if (!equipmentCatalog.TryGet(
                    lootEntry.EquipmentDefinitionId,
                    out var definition))
            {
                return LootRollResult.Failure(
                    LootRollFailureReason.EquipmentDefinitionMissing
                );
            }

            definitions.Add(definition);
        }

        var affixDefinitionList = new List<EquipmentAffixDefinition>();
        var affixDefinitionsById =
            new Dictionary<EquipmentAffixDefinitionId,
                EquipmentAffixDefinition>();

        foreach (var affixDefinition in affixDefinitions)
        {
            // A null definition, an invalid ID and a repeated ID all fail; TryAdd returns false on
            // a repeat.
            if (affixDefinition is null
                || !affixDefinition.Id.IsValid
                || !affixDefinitionsById.TryAdd(
                    affixDefinition.Id,
                    affixDefinition))
            {
                return LootRollResult.Failure(
                    LootRollFailureReason.AffixDefinitionsInvalid
                );
            }

            affixDefinitionList.Add(affixDefinition);
        }

        foreach (var definition in definitions)
        {
            var distinctRequiredStats =
                new HashSet<EquipmentStat>();

            foreach (var affixId in definition.LegalAffixDefinitionIds)
            {
                if (!affixDefinitionsById.TryGetValue(
                        affixId,
                        out var affixDefinition))
                {
                    return LootRollResult.Failure(
                        LootRollFailureReason.AffixDefinitionsInvalid
                    );
                }

                distinctRequiredStats.Add(affixDefinition.Stat);
            }

            // For example, an AffixRollCount of 3 with legal affixes covering only two distinct
            // stats fails here; OwnedEquipment rejects repeated stats among affixes.
            if (definition.AffixRollCount > distinctRequiredStats.Count)
            {
                return LootRollResult.Failure(
                    LootRollFailureReason.AffixDefinitionsInvalid
                );
            }
        }

        var generated = new List<OwnedEquipment>(requestedIds.Count);

        foreach (var outputId in requestedIds)
        {
            // Each item consumes one ticket draw, and then the generator receives the same source,
            // so draws are interleaved item by item.
            var ticket = DrawChecked(
                random,
                table.TotalWeight
            );

            var lowerBound = 0;
            var selectedIndex = -1;

            // This walks cumulative weights; with weights 5, 3 and 2 (total 10), tickets 0 to 4
            // pick index 0, 5 to 7 pick index 1, and 8 to 9 pick index 2.
            for (var index = 0; index < table.Entries.Count; index++)
            {
                lowerBound = checked(
                    lowerBound + table.Entries[index].Weight
                );

                if (ticket < lowerBound)
                {
                    selectedIndex = index;
                    break;
                }
            }

            // With the ticket inside [0, TotalWeight) and TotalWeight equal to the sum of the
            // weights, some entry always matches; otherwise this throws rather than picking an
            // arbitrary entry.
            if (selectedIndex < 0)
            {
                throw new InvalidOperationException(
                    "The loot ticket did not resolve to a canonical table entry."
                );
            }

            generated.Add(
                EquipmentGenerator.Generate(
                    outputId,
                    definitions[selectedIndex],
                    affixDefinitionList,
                    random
                )
            );
        }

        return LootRollResult.Success(generated);
    }

    /// <summary>
    /// Checks the source's result against [0, exclusiveUpperBound) and throws on any value outside
    /// it, so a faulty source cannot map a ticket to a wrong entry.
    /// </summary>
    private static int DrawChecked(
        IDeterministicRandomSource random,
        int exclusiveUpperBound)
    {
        var value = random.NextInt(exclusiveUpperBound);

        if (value < 0 || value >= exclusiveUpperBound)
        {
            throw new InvalidOperationException(
                "The deterministic random source returned a value outside its requested bounds."
            );
        }

        return value;
    }
}
