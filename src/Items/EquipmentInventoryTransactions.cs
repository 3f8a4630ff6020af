/*
 * Adds a batch of new owned items to an equipment state as an all-or-nothing operation. Each
 * incoming item needs an owned ID that neither the current inventory nor an earlier item in the
 * batch uses, and a definition ID present in the catalog. The first failure returns a rejection
 * that carries the unchanged source state; on success a new state is built from the combined items
 * and the source loadouts.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Items
{
    public static class EquipmentInventoryTransactions
    {
        public static EquipmentAcquisitionResult Accept(
            OwnedEquipmentState source,
            EquipmentCatalog catalog,
            IEnumerable<OwnedEquipment> equipment)
        {
            if (source is null)
                throw new ArgumentNullException(nameof(source));
            if (catalog is null)
                throw new ArgumentNullException(nameof(catalog));
            if (equipment is null)
                throw new ArgumentNullException(nameof(equipment));

            List<OwnedEquipment> candidateItems = new(source.Inventory.Items);
            HashSet<OwnedEquipmentId> seenIds = new();
            foreach (OwnedEquipment item in source.Inventory.Items)
                seenIds.Add(item.Id);

            foreach (OwnedEquipment item in equipment)
            {
                // A null item throws rather than producing a rejection result.
                if (item is null)
                    throw new ArgumentException(
                        "Equipment acquisition cannot contain null items.",
                        nameof(equipment));

                if (!seenIds.Add(item.Id))
                    return EquipmentAcquisitionResult.Reject(
                        source,
                        EquipmentAcquisitionRejectionReason
                            .DuplicateOwnedEquipmentId);

                // catalog.TryGet throws on an invalid definition ID, so only a valid but unknown
                // ID becomes a rejection.
                if (!catalog.TryGet(item.DefinitionId, out _))
                    return EquipmentAcquisitionResult.Reject(
                        source,
                        EquipmentAcquisitionRejectionReason
                            .EquipmentDefinitionMissing);

                candidateItems.Add(item);
            }

            return EquipmentAcquisitionResult.Accept(
                new OwnedEquipmentState(
                    new EquipmentInventory(candidateItems),
                    source.Loadouts));
        }
    }
}
