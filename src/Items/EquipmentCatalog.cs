/*
 * Holds a fixed set of equipment definitions, indexed by ID for lookup and exposed as a list
 * sorted ordinally by ID. The constructor fails on the first null, invalid-ID or duplicate-ID
 * definition, so an existing catalog holds none of these. Lookups throw on an invalid ID instead
 * of returning false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxlaLix.Tactics.Items
{
    public sealed class EquipmentCatalog
    {
        private readonly ReadOnlyCollection<EquipmentDefinition> definitions;
        private readonly Dictionary<EquipmentDefinitionId, EquipmentDefinition> definitionsById;

        public int Count => definitions.Count;
        public IReadOnlyList<EquipmentDefinition> Definitions => definitions;

        /// <summary>
        /// An empty sequence is accepted and produces a catalog with Count 0; the input is
        /// enumerated once and not kept.
        /// </summary>
        public EquipmentCatalog(IEnumerable<EquipmentDefinition> definitions)
        {
            if (definitions is null)
                throw new ArgumentNullException(nameof(definitions));

            List<EquipmentDefinition> sortedDefinitions = new();
            definitionsById = new Dictionary<EquipmentDefinitionId, EquipmentDefinition>();
            foreach (EquipmentDefinition definition in definitions)
            {
                if (definition is null)
                    throw new ArgumentException(
                        "Equipment catalog cannot contain null definitions.",
                        nameof(definitions));
                if (!definition.Id.IsValid)
                    throw new ArgumentException(
                        "Every equipment definition ID must be valid.",
                        nameof(definitions));

                // TryAdd doubles as the duplicate check: the first definition with an ID is kept,
                // and a later one with the same ID throws before it reaches the sorted list.
                if (!definitionsById.TryAdd(definition.Id, definition))
                    throw new ArgumentException(
                        $"Duplicate equipment definition ID '{definition.Id.Value}'.",
                        nameof(definitions));

                sortedDefinitions.Add(definition);
            }

            // Sorting makes Definitions independent of input order; the null-forgiving Value is
            // sound because every ID was checked for validity above.
            sortedDefinitions.Sort((left, right) =>
                StringComparer.Ordinal.Compare(
                    left.Id.Value!, right.Id.Value!));
            this.definitions = sortedDefinitions.AsReadOnly();
        }

        public bool Contains(EquipmentDefinitionId id)
        {
            ValidateId(id);
            return definitionsById.ContainsKey(id);
        }

        public bool TryGet(
            EquipmentDefinitionId id,
            out EquipmentDefinition definition)
        {
            ValidateId(id);
            return definitionsById.TryGetValue(id, out definition!);
        }

        private static void ValidateId(EquipmentDefinitionId id)
        {
            if (!id.IsValid)
                throw new ArgumentException(
                    "Equipment definition ID must be valid.",
                    nameof(id));
        }
    }
}
