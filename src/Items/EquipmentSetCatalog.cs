/*
 * Holds the fixed set of equipment set definitions, indexed by set ID and listed in ordinal ID
 * order. Construction fails on the first null, invalid-ID or duplicate-ID definition, so the index
 * and the list always hold the same definitions. Contains and TryGet throw on an invalid ID rather
 * than returning false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxlaLix.Tactics.Items
{
    public sealed class EquipmentSetCatalog
    {
        private readonly ReadOnlyCollection<EquipmentSetDefinition> definitions;
        private readonly Dictionary<EquipmentSetId, EquipmentSetDefinition> definitionsById;

        public int Count => definitions.Count;
        public IReadOnlyList<EquipmentSetDefinition> Definitions => definitions;

        /// <summary>
        /// An empty sequence yields an empty catalog; the input is enumerated once and not kept.
        /// </summary>
        public EquipmentSetCatalog(IEnumerable<EquipmentSetDefinition> definitions)
        {
            if (definitions is null)
                throw new ArgumentNullException(nameof(definitions));

            List<EquipmentSetDefinition> sortedDefinitions = new();
            definitionsById = new Dictionary<EquipmentSetId, EquipmentSetDefinition>();
            foreach (EquipmentSetDefinition definition in definitions)
            {
                if (definition is null)
                    throw new ArgumentException(
                        "Equipment set catalog cannot contain null definitions.",
                        nameof(definitions));
                if (!definition.Id.IsValid)
                    throw new ArgumentException(
                        "Every equipment set definition ID must be valid.",
                        nameof(definitions));
                // TryAdd keeps the first definition for an ID, and a duplicate throws with the ID
                // named in the message.
                if (!definitionsById.TryAdd(definition.Id, definition))
                    throw new ArgumentException(
                        $"Duplicate equipment set ID '{definition.Id.Value}'.",
                        nameof(definitions));

                sortedDefinitions.Add(definition);
            }

            // Sorting fixes the order of Definitions regardless of input order; Value! is sound
            // because each ID passed IsValid above.
            sortedDefinitions.Sort((left, right) =>
                StringComparer.Ordinal.Compare(
                    left.Id.Value!, right.Id.Value!));
            this.definitions = sortedDefinitions.AsReadOnly();
        }

        public bool Contains(EquipmentSetId id)
        {
            ValidateId(id);
            return definitionsById.ContainsKey(id);
        }

        /// <summary>
        /// For a valid but unknown ID, this returns false and sets definition to null.
        /// </summary>
        public bool TryGet(
            EquipmentSetId id,
            out EquipmentSetDefinition definition)
        {
            ValidateId(id);
            return definitionsById.TryGetValue(id, out definition!);
        }

        private static void ValidateId(EquipmentSetId id)
        {
            if (!id.IsValid)
                throw new ArgumentException(
                    "Equipment set ID must be valid.",
                    nameof(id));
        }
    }
}
