/*
 * Builds a new OwnedEquipmentState for each equip or unequip request instead of changing the given
 * one; a rejection returns the source state with a reason. Equip rebuilds the loadout list by
 * dropping the chosen instance wherever it appears and clearing the target slot on the target
 * unit. It then adds the new entry, creating a loadout when the unit has none. Unequip replaces
 * only the target unit's loadout with a copy that lacks the chosen slot. The inventory is passed
 * through to the new state unchanged.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Items;

/// <summary>
/// Deterministic, pure transactions for managing owned equipment and unit loadouts.
/// </summary>
public static class EquipmentTransactions
{
    /// <summary>
    /// Equips an owned physical instance to a specific owned unit.
    /// An item already in the same slot is replaced, and the instance is removed from any other loadout.
    /// </summary>
    public static EquipmentChangeResult Equip(
        OwnedEquipmentState source,
        OwnedRoster roster,
        OwnedUnitId targetUnitId,
        OwnedEquipmentId targetEquipmentId,
        EquipmentCatalog catalog)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (roster is null)
        {
            throw new ArgumentNullException(nameof(roster));
        }

        if (catalog is null)
        {
            throw new ArgumentNullException(nameof(catalog));
        }

        // The order of these checks decides which reason is reported when several apply; for
        // example, an invalid unit ID is reported before any equipment check runs.
        if (!targetUnitId.IsValid)
        {
            return EquipmentChangeResult.Reject(source, EquipmentChangeRejectionReason.InvalidUnitId);
        }

        if (!roster.Contains(targetUnitId))
        {
            return EquipmentChangeResult.Reject(source, EquipmentChangeRejectionReason.UnitNotOwned);
        }

        if (!targetEquipmentId.IsValid)
        {
            return EquipmentChangeResult.Reject(source, EquipmentChangeRejectionReason.InvalidEquipmentId);
        }

        if (!source.Inventory.TryGet(targetEquipmentId, out var ownedEquipment))
        {
            return EquipmentChangeResult.Reject(source, EquipmentChangeRejectionReason.EquipmentNotOwned);
        }

        if (!catalog.TryGet(ownedEquipment.DefinitionId, out var definition))
        {
            return EquipmentChangeResult.Reject(source, EquipmentChangeRejectionReason.EquipmentDefinitionMissing);
        }

        // The slot comes from the catalog definition, not from the caller, so the item always
        // lands in its defined slot.
        var targetSlot = definition.Slot;
        // The extra capacity covers a new loadout appended when the target unit has none yet.
        var newLoadouts = new List<EquipmentLoadout>(source.Loadouts.Count + 1);
        var loadoutFound = false;

        foreach (var loadout in source.Loadouts)
        {
            var isTargetLoadout = loadout.UnitId == targetUnitId;
            if (isTargetLoadout)
            {
                loadoutFound = true;
            }

            var modified = false;
            var newEntries = new List<EquipmentLoadoutEntry>(loadout.Entries.Count + 1);

            foreach (var entry in loadout.Entries)
            {
                // Instance matches are removed from every loadout, but slot matches only from the
                // target's; moving an item from unit A to unit B drops it from A and also drops
                // whatever B held in that slot.
                var hasSameInstance = entry.EquipmentId == targetEquipmentId;
                var hasSameSlot = isTargetLoadout && entry.Slot == targetSlot;

                if (hasSameInstance || hasSameSlot)
                {
                    modified = true;
                }
                else
                {
                    newEntries.Add(entry);
                }
            }

            // The target loadout always gets the new entry appended after the removals, so
            // re-equipping an item in place yields an equivalent loadout.
            if (isTargetLoadout)
            {
                newEntries.Add(new EquipmentLoadoutEntry(targetSlot, targetEquipmentId));
                modified = true;
            }

            // Loadouts that were not changed are reused as the same object rather than rebuilt.
            newLoadouts.Add(modified ? new EquipmentLoadout(loadout.UnitId, newEntries) : loadout);
        }

        // A unit without an existing loadout gets a new one containing just this entry, appended
        // at the end of the list.
        if (!loadoutFound)
        {
            newLoadouts.Add(new EquipmentLoadout(
                targetUnitId,
                new[] { new EquipmentLoadoutEntry(targetSlot, targetEquipmentId) }
            ));
        }

        return EquipmentChangeResult.Accept(
            new OwnedEquipmentState(source.Inventory, newLoadouts)
        );
    }

    /// <summary>
    /// Unequips an item from a specific slot on an owned unit.
    /// </summary>
    public static EquipmentChangeResult Unequip(
        OwnedEquipmentState source,
        OwnedUnitId targetUnitId,
        EquipmentSlot slot)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (!targetUnitId.IsValid)
        {
            return EquipmentChangeResult.Reject(source, EquipmentChangeRejectionReason.InvalidUnitId);
        }

        if (!source.TryGetLoadout(targetUnitId, out var loadout))
        {
            return EquipmentChangeResult.Reject(source, EquipmentChangeRejectionReason.LoadoutNotFound);
        }

        if (!Enum.IsDefined(typeof(EquipmentSlot), slot))
        {
            return EquipmentChangeResult.Reject(source, EquipmentChangeRejectionReason.InvalidSlot);
        }

        // Unequipping an empty slot is a rejection, not a successful no-op.
        if (!loadout.TryGet(slot, out _))
        {
            return EquipmentChangeResult.Reject(source, EquipmentChangeRejectionReason.SlotEmpty);
        }

        // Count is at least 1 here because TryGet found an entry, so the capacity is never
        // negative. Every entry in the slot is dropped.
        var newEntries = new List<EquipmentLoadoutEntry>(loadout.Entries.Count - 1);
        foreach (var entry in loadout.Entries)
        {
            if (entry.Slot != slot)
            {
                newEntries.Add(entry);
            }
        }

        var newLoadout = new EquipmentLoadout(targetUnitId, newEntries);

        var newLoadouts = new List<EquipmentLoadout>(source.Loadouts.Count);
        // Each loadout keeps its position in the list, and only those with the target unit ID are
        // replaced.
        foreach (var l in source.Loadouts)
        {
            newLoadouts.Add(l.UnitId == targetUnitId ? newLoadout : l);
        }

        return EquipmentChangeResult.Accept(
            new OwnedEquipmentState(source.Inventory, newLoadouts)
        );
    }
}
