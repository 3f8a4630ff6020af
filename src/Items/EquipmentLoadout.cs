/*
 * Records which owned item a unit has equipped in each slot. The constructor checks every entry,
 * allows at most one item per slot and puts each item in at most one slot. It stores the entries
 * sorted by the slot enum's underlying value, together with a slot-keyed map that TryGet reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Items
{
    public sealed class EquipmentLoadout
    {
        private readonly ReadOnlyCollection<EquipmentLoadoutEntry> entries;
        private readonly Dictionary<EquipmentSlot, OwnedEquipmentId> equipmentIdsBySlot;

        public OwnedUnitId UnitId { get; }
        public IReadOnlyList<EquipmentLoadoutEntry> Entries => entries;

        public EquipmentLoadout(
            OwnedUnitId unitId,
            IEnumerable<EquipmentLoadoutEntry> entries)
        {
            if (!unitId.IsValid)
                throw new ArgumentException(
                    "Owned unit ID must be valid.",
                    nameof(unitId));
            if (entries is null)
                throw new ArgumentNullException(nameof(entries));

            List<EquipmentLoadoutEntry> sortedEntries = new();
            equipmentIdsBySlot = new Dictionary<EquipmentSlot, OwnedEquipmentId>();
            HashSet<OwnedEquipmentId> seenEquipmentIds = new();
            foreach (EquipmentLoadoutEntry entry in entries)
            {
                // EquipmentLoadoutEntry's constructor already validates, but
                // default(EquipmentLoadoutEntry) skips that constructor, so these checks catch
                // default entries.
                if (!Enum.IsDefined(typeof(EquipmentSlot), entry.Slot))
                    throw new ArgumentOutOfRangeException(
                        nameof(entries),
                        "Entry slot must be defined.");
                if (!entry.EquipmentId.IsValid)
                    throw new ArgumentException(
                        "Every equipment ID must be valid.",
                        nameof(entries));
                // Slot uniqueness is checked before item uniqueness, so an entry that repeats both
                // reports the slot error.
                if (!equipmentIdsBySlot.TryAdd(entry.Slot, entry.EquipmentId))
                    throw new ArgumentException(
                        "Loadout slots must be unique.",
                        nameof(entries));
                if (!seenEquipmentIds.Add(entry.EquipmentId))
                    throw new ArgumentException(
                        "An owned item cannot occupy multiple loadout slots.",
                        nameof(entries));

                sortedEntries.Add(entry);
            }

            // Enum CompareTo orders by underlying numeric value, not by name.
            sortedEntries.Sort((left, right) =>
                left.Slot.CompareTo(right.Slot));
            UnitId = unitId;
            this.entries = sortedEntries.AsReadOnly();
        }

        /// <summary>
        /// An undefined slot throws; a defined but empty slot returns false with a default, invalid
        /// ID.
        /// </summary>
        public bool TryGet(EquipmentSlot slot, out OwnedEquipmentId equipmentId)
        {
            if (!Enum.IsDefined(typeof(EquipmentSlot), slot))
                throw new ArgumentOutOfRangeException(nameof(slot));

            return equipmentIdsBySlot.TryGetValue(slot, out equipmentId);
        }
    }
}
