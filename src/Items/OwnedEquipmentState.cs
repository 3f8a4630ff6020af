using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Items;

/// <summary>Immutable owned-inventory plus owner-scoped loadout aggregate validated at its boundary.</summary>
public sealed class OwnedEquipmentState
{
    /// <summary>
    /// Loadouts sorted by ordinal unit ID. Built once in the constructor and never changed
    /// afterwards.
    /// </summary>
    private readonly ReadOnlyCollection<EquipmentLoadout> loadouts;
    /// <summary>
    /// Unit ID lookup. Each unit appears at most once, which the constructor enforces with TryAdd.
    /// </summary>
    private readonly Dictionary<OwnedUnitId, EquipmentLoadout> loadoutsByUnitId;
    /// <summary>
    /// Reverse index from item to unit. An item maps to at most one unit across all loadouts.
    /// </summary>
    private readonly Dictionary<OwnedEquipmentId, OwnedUnitId> equippedUnitIdsByEquipmentId;

    /// <summary>Reusable inventory instances.</summary>
    public EquipmentInventory Inventory { get; }

    /// <summary>Authority-ordered player-owned loadout snapshots only.</summary>
    public IReadOnlyList<EquipmentLoadout> Loadouts => loadouts;

    /// <summary>Validates containment, player-unit assignment, duplicate prevention, and authority ordering.</summary>
    /// <param name="inventory">Owned equipment inventory.</param>
    /// <param name="loadouts">Loadout snapshots; an immutable independent list is captured.</param>
    public OwnedEquipmentState(EquipmentInventory inventory, IEnumerable<EquipmentLoadout> loadouts)
    {
        if (inventory is null)
        {
            throw new ArgumentNullException(nameof(inventory));
        }

        if (loadouts is null)
        {
            throw new ArgumentNullException(nameof(loadouts));
        }

        // The input is enumerated once into a private list, so a lazy sequence is not re-run and
        // later changes to the caller's collection are not seen. An empty sequence is valid and
        // yields no loadouts.
        var ordered = new List<EquipmentLoadout>();
        loadoutsByUnitId = [];
        equippedUnitIdsByEquipmentId = [];
        foreach (var loadout in loadouts)
        {
            if (loadout is null)
            {
                throw new ArgumentException("State cannot contain null loadouts.", nameof(loadouts));
            }

            if (!loadout.UnitId.IsValid)
            {
                throw new ArgumentException("Every loadout unit ID must be valid.", nameof(loadouts));
            }

            if (!loadoutsByUnitId.TryAdd(loadout.UnitId, loadout))
            {
                throw new ArgumentException(
                    $"Duplicate loadout unit ID '{loadout.UnitId.Value}'.", nameof(loadouts));
            }

            // Containment is checked before assignment, so an item missing from inventory reports
            // as absent rather than as a duplicate.
            foreach (var entry in loadout.Entries)
            {
                if (!inventory.Contains(entry.EquipmentId))
                {
                    throw new ArgumentException(
                        $"Equipped item '{entry.EquipmentId.Value}' is absent from inventory.",
                        nameof(loadouts));
                }

                // An item listed twice fails here, whether in two loadouts or twice in the same
                // loadout.
                if (!equippedUnitIdsByEquipmentId.TryAdd(entry.EquipmentId, loadout.UnitId))
                {
                    throw new ArgumentException(
                        $"Owned item '{entry.EquipmentId.Value}' has multiple assignments.",
                        nameof(loadouts));
                }
            }

            ordered.Add(loadout);
        }

        // Ordinal ordering keeps Loadouts independent of input order and culture. For example, "B"
        // sorts before "a" because 66 < 97. Unit IDs are unique, so the unstable sort never meets
        // a tie.
        ordered.Sort(static (left, right) =>
            StringComparer.Ordinal.Compare(left.UnitId.Value, right.UnitId.Value));
        Inventory = inventory;
        this.loadouts = ordered.AsReadOnly();
    }

    /// <summary>Attempts player-unit-only lookup; enemy/absent IDs are non-owning and thus absent.</summary>
    /// <param name="unitId">Owner ID.</param>
    /// <param name="loadout">Matching owned loadout.</param>
    /// <returns>True only for an owned unit.</returns>
    /// <exception cref="ArgumentException">Unit ID is invalid.</exception>
    public bool TryGetLoadout(OwnedUnitId unitId, out EquipmentLoadout loadout)
    {
        // An invalid ID throws instead of returning false, which separates caller misuse from an
        // unowned unit.
        if (!unitId.IsValid)
        {
            throw new ArgumentException("Owned unit ID must be valid.", nameof(unitId));
        }

        // On a miss, the out value is default and must not be used.
        return loadoutsByUnitId.TryGetValue(unitId, out loadout!);
    }

    /// <summary>Attempts equipped-item lookup through an owning unit; inventory presence alone is not an assignment.</summary>
    /// <param name="equipmentId">Equipment instance ID.</param>
    /// <param name="unitId">Owning player unit ID.</param>
    /// <returns>True only for an assigned owned item.</returns>
    /// <exception cref="ArgumentException">Equipment ID is invalid.</exception>
    public bool TryGetEquippedUnit(OwnedEquipmentId equipmentId, out OwnedUnitId unitId)
    {
        if (!equipmentId.IsValid)
        {
            throw new ArgumentException("Owned equipment ID must be valid.", nameof(equipmentId));
        }

        return equippedUnitIdsByEquipmentId.TryGetValue(equipmentId, out unitId!);
    }
}
