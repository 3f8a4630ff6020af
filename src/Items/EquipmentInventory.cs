/*
 * Holds owned equipment items as an immutable collection indexed by owned ID. The constructor
 * rejects null items, invalid IDs and duplicate IDs, then exposes Items in ordinal ID order
 * regardless of input order. Lookups throw on an invalid ID rather than returning false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxlaLix.Tactics.Items
{
    public sealed class EquipmentInventory
    {
        private readonly ReadOnlyCollection<OwnedEquipment> items;
        private readonly Dictionary<OwnedEquipmentId, OwnedEquipment> itemsById;

        public int Count => items.Count;
        public IReadOnlyList<OwnedEquipment> Items => items;

        public EquipmentInventory(IEnumerable<OwnedEquipment> items)
        {
            if (items is null)
                throw new ArgumentNullException(nameof(items));

            // Inventory lists are storage. Canonical order is by stable ID,
            // not by the insertion order that happened to produce the save.
            List<OwnedEquipment> sorted = new();
            itemsById = new Dictionary<OwnedEquipmentId, OwnedEquipment>();
            foreach (OwnedEquipment item in items)
            {
                if (item is null)
                    throw new ArgumentException(
                        "Inventory cannot contain null items.",
                        nameof(items));
                if (!item.Id.IsValid)
                    throw new ArgumentException(
                        "Every owned equipment ID must be valid.",
                        nameof(items));

                // The dictionary and the sorted list hold the same instances, so TryGet and Items
                // return the same objects.
                if (!itemsById.TryAdd(item.Id, item))
                    throw new ArgumentException(
                        $"Duplicate owned equipment ID '{item.Id.Value}'.",
                        nameof(items));

                sorted.Add(item);
            }

            // The order is ordinal string order: for example, "item10" sorts before "item2", so
            // Items is not in numeric order for such IDs.
            sorted.Sort((left, right) =>
                StringComparer.Ordinal.Compare(left.Id.Value!, right.Id.Value!));
            this.items = sorted.AsReadOnly();
        }

        public bool Contains(OwnedEquipmentId id)
        {
            ValidateId(id);
            return itemsById.ContainsKey(id);
        }

        /// <summary>
        /// For an unknown but valid ID, this returns false and sets item to null.
        /// </summary>
        public bool TryGet(OwnedEquipmentId id, out OwnedEquipment item)
        {
            ValidateId(id);
            return itemsById.TryGetValue(id, out item!);
        }

        private static void ValidateId(OwnedEquipmentId id)
        {
            if (!id.IsValid)
                throw new ArgumentException(
                    "Owned equipment ID must be valid.",
                    nameof(id));
        }
    }
}
