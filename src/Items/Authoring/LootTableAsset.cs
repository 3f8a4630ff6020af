/*
 * Stores weighted loot entries as a Unity asset and converts them into a runtime LootTable,
 * replacing each entry's definition asset reference with that asset's ID string.
 */
using System;
using UnityEngine;

namespace IxlaLix.Tactics.Items.Authoring
{
    public sealed class LootTableAsset : ScriptableObject
    {
        [SerializeField] private EntryData[] entries = Array.Empty<EntryData>();

        [Serializable]
        private sealed class EntryData
        {
            [SerializeField] private EquipmentDefinitionAsset definition;
            /// <summary>
            /// Defaults to 1 and is copied as is; no range check happens here.
            /// </summary>
            [SerializeField] private int weight = 1;
            public EquipmentDefinitionAsset Definition => definition;
            public int Weight => weight;
        }

        public LootTable CreateTable()
        {
            if (entries == null) throw new InvalidOperationException("Loot entries cannot be null.");
            var created = new LootEntry[entries.Length];
            for (int i = 0; i < created.Length; i++)
            {
                // A null entry and an entry with no definition get the same error, which names the
                // index.
                if (entries[i] == null || entries[i].Definition == null)
                    throw new InvalidOperationException($"Loot entry {i} is missing its definition.");
                created[i] = new LootEntry(new EquipmentDefinitionId(entries[i].Definition.DefinitionId), entries[i].Weight);
            }
            return new LootTable(created);
        }
    }
}
