/*
 * Bundles all authored equipment content into one Unity asset and turns it into runtime catalogs
 * and starting state. That content is affixes, sets, item definitions, a test loot table, starting
 * items, starting loadouts and unit portraits. Each builder walks one serialized array, throws an
 * InvalidOperationException naming the index of any null slot, and converts each element through
 * that element's own CreateDefinition or Create. FindDefinitionAsset and FindPortrait scan their
 * arrays in order with ordinal comparison and return null when nothing matches. ValidateComplete
 * runs the builders together, then checks that starting items and loot entries point at
 * definitions in the built catalog.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.Items.Authoring
{
    public sealed class EquipmentContentAsset : ScriptableObject
    {
        /// <summary>
        /// Arrays start empty rather than null, but each builder still rejects a null array and any
        /// null element before converting.
        /// </summary>
        [SerializeField] private EquipmentAffixDefinitionAsset[] affixes = Array.Empty<EquipmentAffixDefinitionAsset>();
        [SerializeField] private EquipmentSetDefinitionAsset[] sets = Array.Empty<EquipmentSetDefinitionAsset>();
        [SerializeField] private EquipmentDefinitionAsset[] definitions = Array.Empty<EquipmentDefinitionAsset>();
        /// <summary>
        /// Optional in the Inspector, but CreateTestLootTable and ValidateComplete throw if it is
        /// left unset.
        /// </summary>
        [SerializeField] private LootTableAsset testLootTable;
        [SerializeField] private OwnedItemData[] initialItems = Array.Empty<OwnedItemData>();
        [SerializeField] private LoadoutData[] initialLoadouts = Array.Empty<LoadoutData>();
        [SerializeField] private UnitVisualData[] unitVisuals = Array.Empty<UnitVisualData>();

        public IReadOnlyList<EquipmentAffixDefinitionAsset> Affixes => affixes;
        public IReadOnlyList<EquipmentSetDefinitionAsset> Sets => sets;
        public IReadOnlyList<EquipmentDefinitionAsset> Definitions => definitions;
        public LootTableAsset TestLootTable => testLootTable;

        /// <summary>
        /// Definitions are converted in array order, and duplicates are handed to EquipmentCatalog
        /// unchanged.
        /// </summary>
        public EquipmentCatalog CreateEquipmentCatalog()
        {
            ValidateArray(definitions, nameof(definitions));
            var created = new EquipmentDefinition[definitions.Length];
            for (int i = 0; i < created.Length; i++) created[i] = definitions[i].CreateDefinition();
            return new EquipmentCatalog(created);
        }

        public EquipmentSetCatalog CreateSetCatalog()
        {
            ValidateArray(sets, nameof(sets));
            var created = new EquipmentSetDefinition[sets.Length];
            for (int i = 0; i < created.Length; i++) created[i] = sets[i].CreateDefinition();
            return new EquipmentSetCatalog(created);
        }

        /// <summary>
        /// The freshly built array is wrapped read-only, so callers cannot replace its elements.
        /// </summary>
        public IReadOnlyList<EquipmentAffixDefinition> CreateAffixDefinitions()
        {
            ValidateArray(affixes, nameof(affixes));
            var created = new EquipmentAffixDefinition[affixes.Length];
            for (int i = 0; i < created.Length; i++) created[i] = affixes[i].CreateDefinition();
            return Array.AsReadOnly(created);
        }

        public LootTable CreateTestLootTable()
        {
            if (testLootTable == null) throw new InvalidOperationException("Equipment content has no test loot table.");
            return testLootTable.CreateTable();
        }

        /// <summary>
        /// The caller supplies the loadout factory, so this asset only chooses the unit ID and
        /// entries for each loadout, not how an EquipmentLoadout is assembled. All items are built
        /// before any loadout, and a null element in either array aborts the whole build with its
        /// index.
        /// </summary>
        public OwnedEquipmentState CreateInitialState(
            Func<string, IReadOnlyList<EquipmentLoadoutEntry>, EquipmentLoadout> loadoutFactory)
        {
            if (initialItems == null || initialLoadouts == null)
                throw new InvalidOperationException("Initial equipment state arrays cannot be null.");
            var items = new OwnedEquipment[initialItems.Length];
            for (int i = 0; i < items.Length; i++)
            {
                if (initialItems[i] == null) throw new InvalidOperationException($"Initial item {i} is null.");
                items[i] = initialItems[i].Create();
            }
            var loadouts = new EquipmentLoadout[initialLoadouts.Length];
            for (int i = 0; i < loadouts.Length; i++)
            {
                if (initialLoadouts[i] == null) throw new InvalidOperationException($"Initial loadout {i} is null.");
                // Each LoadoutData checks the factory only after building its entries. With zero
                // loadouts the factory is never checked or called.
                loadouts[i] = initialLoadouts[i].Create(loadoutFactory);
            }
            return new OwnedEquipmentState(new EquipmentInventory(items), loadouts);
        }

        /// <summary>
        /// An invalid ID is rejected before the search. The first asset whose DefinitionId matches
        /// id.Value exactly and case-sensitively is returned, so a later duplicate is never
        /// reached.
        /// </summary>
        public EquipmentDefinitionAsset FindDefinitionAsset(EquipmentDefinitionId id)
        {
            if (!id.IsValid) throw new ArgumentException("Definition ID must be valid.", nameof(id));
            ValidateArray(definitions, nameof(definitions));
            for (int i = 0; i < definitions.Length; i++)
                if (StringComparer.Ordinal.Equals(definitions[i].DefinitionId, id.Value))
                    return definitions[i];
            return null;
        }

        /// <summary>
        /// Unlike the definition arrays, a null visuals array or a null entry is tolerated and
        /// simply yields no portrait. Example: with unitVisuals of [null, {"u1", sprite}], the ID
        /// "u1" skips index 0 and returns the sprite, while "U1" returns null.
        /// </summary>
        public Sprite FindPortrait(string ownedUnitId)
        {
            if (string.IsNullOrWhiteSpace(ownedUnitId))
                throw new ArgumentException("Owned unit ID must be nonempty.", nameof(ownedUnitId));
            if (unitVisuals == null) return null;
            for (int i = 0; i < unitVisuals.Length; i++)
                if (unitVisuals[i] != null && StringComparer.Ordinal.Equals(unitVisuals[i].OwnedUnitId, ownedUnitId))
                    return unitVisuals[i].Portrait;
            return null;
        }

        /// <summary>
        /// Success returns nothing, and any failure surfaces as the builder's own exception. The
        /// order of steps sets which error appears first: definition problems are reported before
        /// set, affix or loot problems.
        /// </summary>
        public void ValidateComplete()
        {
            var catalog = CreateEquipmentCatalog();
            var sets = CreateSetCatalog();
            var affixes = CreateAffixDefinitions();
            var loot = CreateTestLootTable();
            // The starting items are built here apart from CreateInitialState, so loadouts and the
            // factory are not run by this method.
            var items = new OwnedEquipment[initialItems.Length];
            for (int i = 0; i < items.Length; i++) items[i] = initialItems[i].Create();
            var inventory = new EquipmentInventory(items);
            EquipmentDefinition ignored;
            // Both loops look up IDs in the catalog built above. An item or loot entry whose
            // definition asset exists but is not listed in the definitions array therefore fails
            // here.
            foreach (var item in inventory.Items)
                if (!catalog.TryGet(item.DefinitionId, out ignored))
                    throw new InvalidOperationException($"Initial item '{item.Id.Value}' references a missing definition.");
            foreach (var entry in loot.Entries)
                if (!catalog.TryGet(entry.EquipmentDefinitionId, out ignored))
                    throw new InvalidOperationException($"Loot references missing definition '{entry.EquipmentDefinitionId.Value}'.");
            _ = sets.Definitions.Count;
            _ = affixes.Count;
        }

        /// <summary>
        /// The constraint to UnityEngine.Object makes == null use Unity's overloaded equality,
        /// which also treats destroyed or missing asset references as null.
        /// </summary>
        private static void ValidateArray<T>(T[] values, string label) where T : UnityEngine.Object
        {
            if (values == null) throw new InvalidOperationException($"{label} cannot be null.");
            for (int i = 0; i < values.Length; i++)
                if (values[i] == null) throw new InvalidOperationException($"{label} contains null at index {i}.");
        }

        /// <summary>
        /// Holds one already-rolled stat bonus stored inline on a starting item; its value defaults
        /// to 1.
        /// </summary>
        [Serializable]
        private sealed class ModifierData
        {
            [SerializeField] private EquipmentStat stat;
            [SerializeField] private int value = 1;
            public EquipmentStatModifier Create() => new EquipmentStatModifier(stat, value);
        }

        /// <summary>
        /// Describes a starting item: its instance ID, the definition asset it is made from, and
        /// its rolled affix values rather than roll ranges.
        /// </summary>
        [Serializable]
        private sealed class OwnedItemData
        {
            [SerializeField] private string ownedEquipmentId = string.Empty;
            [SerializeField] private EquipmentDefinitionAsset definition;
            [SerializeField] private ModifierData[] generatedAffixes = Array.Empty<ModifierData>();

            public OwnedEquipment Create()
            {
                if (definition == null) throw new InvalidOperationException($"Owned item '{ownedEquipmentId}' has no definition.");
                if (generatedAffixes == null) throw new InvalidOperationException($"Owned item '{ownedEquipmentId}' has null affixes.");
                var affixes = new EquipmentStatModifier[generatedAffixes.Length];
                for (int i = 0; i < affixes.Length; i++)
                {
                    if (generatedAffixes[i] == null)
                        throw new InvalidOperationException(
                            $"Owned item '{ownedEquipmentId}' affix {i} is null.");
                    affixes[i] = generatedAffixes[i].Create();
                }
                // Only the referenced asset's DefinitionId string is kept, so the runtime item
                // links to its definition by ID, not by asset reference.
                return new OwnedEquipment(new OwnedEquipmentId(ownedEquipmentId),
                    new EquipmentDefinitionId(definition.DefinitionId), affixes);
            }
        }

        /// <summary>
        /// Pairs a slot with an owned item by ID string; nothing here checks that the ID exists in
        /// the inventory.
        /// </summary>
        [Serializable]
        private sealed class LoadoutEntryData
        {
            [SerializeField] private EquipmentSlot slot;
            [SerializeField] private string ownedEquipmentId = string.Empty;
            public EquipmentLoadoutEntry Create() =>
                new EquipmentLoadoutEntry(slot, new OwnedEquipmentId(ownedEquipmentId));
        }

        [Serializable]
        private sealed class LoadoutData
        {
            [SerializeField] private string ownedUnitId = string.Empty;
            [SerializeField] private LoadoutEntryData[] entries = Array.Empty<LoadoutEntryData>();

            /// <summary>
            /// The entries are wrapped read-only before going to the factory, and ownedUnitId is
            /// passed as stored, even if it is empty.
            /// </summary>
            public EquipmentLoadout Create(Func<string, IReadOnlyList<EquipmentLoadoutEntry>, EquipmentLoadout> factory)
            {
                if (entries == null) throw new InvalidOperationException($"Loadout '{ownedUnitId}' has null entries.");
                var created = new EquipmentLoadoutEntry[entries.Length];
                for (int i = 0; i < created.Length; i++)
                {
                    if (entries[i] == null) throw new InvalidOperationException($"Loadout '{ownedUnitId}' entry {i} is null.");
                    created[i] = entries[i].Create();
                }
                if (factory == null) throw new ArgumentNullException(nameof(factory));
                return factory(ownedUnitId, Array.AsReadOnly(created));
            }
        }

        /// <summary>
        /// Maps an owned unit ID to the portrait sprite that FindPortrait returns; the sprite
        /// itself may be unset.
        /// </summary>
        [Serializable]
        private sealed class UnitVisualData
        {
            [SerializeField] private string ownedUnitId = string.Empty;
            [SerializeField] private Sprite portrait;
            public string OwnedUnitId => ownedUnitId;
            public Sprite Portrait => portrait;
        }
    }
}
