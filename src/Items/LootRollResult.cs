/*
 * The outcome of a loot roll: success with a non-empty list of generated equipment, or failure
 * with a reason and an empty list. Success copies its input into a new list and rejects an empty
 * list or one containing null. The private constructor then checks that the success flag, the
 * reason and the list agree.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxlaLix.Tactics.Items;

public sealed class LootRollResult
{
    /// <summary>
    /// Never null; a failure holds an empty collection, so callers can enumerate Equipment without
    /// a null check.
    /// </summary>
    private readonly ReadOnlyCollection<OwnedEquipment> equipment;

    public bool Succeeded { get; }

    public LootRollFailureReason FailureReason { get; }

    public IReadOnlyList<OwnedEquipment> Equipment => equipment;

    private LootRollResult(
        bool succeeded,
        LootRollFailureReason failureReason,
        ReadOnlyCollection<OwnedEquipment> equipment)
    {
        // The collection is required for both outcomes; failures pass an empty one rather than
        // null.
        if (equipment is null)
        {
            throw new ArgumentNullException(nameof(equipment));
        }

        if (succeeded && failureReason != LootRollFailureReason.None)
        {
            throw new ArgumentException(
                "Successful loot cannot have a failure reason.",
                nameof(failureReason)
            );
        }

        // These checks tie the list to the flag: a success must carry at least one item, and a
        // failure must carry none.
        if (succeeded && equipment.Count == 0)
        {
            throw new ArgumentException(
                "Successful loot must contain equipment.",
                nameof(equipment)
            );
        }

        if (!succeeded && failureReason == LootRollFailureReason.None)
        {
            throw new ArgumentException(
                "Failed loot requires a failure reason.",
                nameof(failureReason)
            );
        }

        if (!succeeded && equipment.Count != 0)
        {
            throw new ArgumentException(
                "Failed loot cannot publish equipment.",
                nameof(equipment)
            );
        }

        Succeeded = succeeded;
        FailureReason = failureReason;
        this.equipment = equipment;
    }

    internal static LootRollResult Success(IEnumerable<OwnedEquipment> equipment)
    {
        if (equipment is null)
        {
            throw new ArgumentNullException(nameof(equipment));
        }

        // Copies the sequence once, so the checks below see exactly the items that are stored, and
        // later changes to the caller's sequence cannot alter the result.
        var equipmentSnapshot = new List<OwnedEquipment>(equipment);
        if (equipmentSnapshot.Count == 0)
        {
            throw new ArgumentException(
                "Successful loot must contain equipment.",
                nameof(equipment)
            );
        }

        // The null-forgiving argument lets List.Contains search for a null reference despite the
        // non-nullable element type.
        if (equipmentSnapshot.Contains(null!))
        {
            throw new ArgumentException(
                "Successful loot cannot contain null equipment.",
                nameof(equipment)
            );
        }

        return new LootRollResult(
            succeeded: true,
            failureReason: LootRollFailureReason.None,
            equipment: equipmentSnapshot.AsReadOnly()
        );
    }

    /// <summary>
    /// Each failure wraps a fresh empty list in a read-only collection.
    /// </summary>
    internal static LootRollResult Failure(LootRollFailureReason reason) =>
        new(
            succeeded: false,
            failureReason: reason,
            equipment: new List<OwnedEquipment>().AsReadOnly()
        );
}
