/*
 * One owned equipment instance: its own ID, the ID of the definition it was made from, and its
 * rolled affixes. The constructor checks both IDs and requires each affix to be positive with a
 * defined stat not used by another affix. It stores the affixes sorted by stat, so two instances
 * with the same affixes list them in the same order whatever the input order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxlaLix.Tactics.Items;

public sealed class OwnedEquipment
{
    private readonly ReadOnlyCollection<EquipmentStatModifier> generatedAffixes;

    public OwnedEquipmentId Id { get; }

    public EquipmentDefinitionId DefinitionId { get; }

    public IReadOnlyList<EquipmentStatModifier> GeneratedAffixes => generatedAffixes;

    public OwnedEquipment(
        OwnedEquipmentId id,
        EquipmentDefinitionId definitionId,
        IEnumerable<EquipmentStatModifier> generatedAffixes)
    {
        if (!id.IsValid)
        {
            throw new ArgumentException(
                "Owned equipment ID must be valid.",
                nameof(id)
            );
        }

        if (!definitionId.IsValid)
        {
            throw new ArgumentException(
                "Equipment definition ID must be valid.",
                nameof(definitionId)
            );
        }

        if (generatedAffixes is null)
        {
            throw new ArgumentNullException(nameof(generatedAffixes));
        }

        var sortedAffixes = new List<EquipmentStatModifier>();
        var stats = new HashSet<EquipmentStat>();

        foreach (var affix in generatedAffixes)
        {
            // Rechecked here because a default EquipmentStatModifier skips its constructor and
            // holds a Value of 0.
            if (!Enum.IsDefined(typeof(EquipmentStat), affix.Stat)
                || affix.Value <= 0)
            {
                throw new ArgumentException(
                    "Every generated affix must be a valid positive modifier.",
                    nameof(generatedAffixes)
                );
            }

            // Each stat may appear in at most one affix; HashSet.Add returns false on the second
            // use.
            if (!stats.Add(affix.Stat))
            {
                throw new ArgumentException(
                    "Generated affixes must use distinct equipment stats.",
                    nameof(generatedAffixes)
                );
            }

            sortedAffixes.Add(affix);
        }

        sortedAffixes.Sort(CompareModifiers);

        Id = id;
        DefinitionId = definitionId;
        this.generatedAffixes = sortedAffixes.AsReadOnly();
    }

    /// <summary>
    /// Orders affixes by their stat's enum value, then by Value. After the distinct-stat check
    /// above, no two affixes share a stat, so the Value tie-break never decides the order here.
    /// </summary>
    private static int CompareModifiers(
        EquipmentStatModifier left,
        EquipmentStatModifier right)
    {
        var statComparison = left.Stat.CompareTo(right.Stat);

        return statComparison == 0
            ? left.Value.CompareTo(right.Value)
            : statComparison;
    }
}
