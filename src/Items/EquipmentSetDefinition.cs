/*
 * Validates and stores one equipment set: its ID, a display name that is not blank, and its
 * bonuses, each tied to a distinct threshold. The constructor copies the given bonuses into its
 * own list. It rejects a null bonus, an undefined or repeated threshold, and an empty sequence. It
 * then sorts the bonuses by the threshold's integer value, so Bonuses always reads in ascending
 * threshold order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxlaLix.Tactics.Items;

public sealed class EquipmentSetDefinition
{
    /// <summary>
    /// Read-only wrapper over the constructor's own sorted list, so later changes to the caller's
    /// sequence never reach the stored bonuses.
    /// </summary>
    private readonly ReadOnlyCollection<EquipmentSetBonus> bonuses;

    public EquipmentSetId Id { get; }

    public string DisplayName { get; }

    public IReadOnlyList<EquipmentSetBonus> Bonuses => bonuses;

    public EquipmentSetDefinition(
        EquipmentSetId id,
        string displayName,
        IEnumerable<EquipmentSetBonus> bonuses)
    {
        if (!id.IsValid)
        {
            throw new ArgumentException("Equipment set ID must be valid.", nameof(id));
        }

        // The null check runs before the whitespace check, so a null name raises
        // ArgumentNullException rather than the ArgumentException below.
        if (displayName is null)
        {
            throw new ArgumentNullException(nameof(displayName));
        }

        if (string.IsNullOrWhiteSpace(displayName))
        {
            throw new ArgumentException(
                "Equipment set display name cannot be empty or whitespace-only.",
                nameof(displayName)
            );
        }

        if (bonuses is null)
        {
            throw new ArgumentNullException(nameof(bonuses));
        }

        var sortedBonuses = new List<EquipmentSetBonus>();
        // Records the thresholds seen so far; HashSet.Add returns false on a repeat, which is how
        // duplicates are detected.
        var thresholds = new HashSet<EquipmentSetThreshold>();

        foreach (var bonus in bonuses)
        {
            if (bonus is null)
            {
                throw new ArgumentException(
                    "Equipment set bonuses cannot contain null.",
                    nameof(bonuses)
                );
            }

            // Enum.IsDefined rejects integers cast to the enum that have no named member;
            // EquipmentStatResolver compares equipped counts against this threshold's integer
            // value.
            if (!Enum.IsDefined(typeof(EquipmentSetThreshold), bonus.Threshold))
            {
                throw new ArgumentException(
                    "Every set threshold must be defined.",
                    nameof(bonuses)
                );
            }

            if (!thresholds.Add(bonus.Threshold))
            {
                throw new ArgumentException(
                    "Equipment set thresholds must be unique.",
                    nameof(bonuses)
                );
            }

            sortedBonuses.Add(bonus);
        }

        // An empty sequence passes through the loop without error, so emptiness can only be
        // detected after it.
        if (sortedBonuses.Count == 0)
        {
            throw new ArgumentException(
                "An equipment set requires at least one bonus.",
                nameof(bonuses)
            );
        }

        // Sorts by integer value; for example, bonuses supplied with thresholds valued 4 then 2
        // are stored as 2 then 4.
        sortedBonuses.Sort(
            static (left, right) =>
                ((int)left.Threshold).CompareTo((int)right.Threshold)
        );

        Id = id;
        DisplayName = displayName;
        this.bonuses = sortedBonuses.AsReadOnly();
    }
}
