/*
 * Stores an authored equipment set as a Unity asset and converts it into a runtime
 * EquipmentSetDefinition. It builds one EquipmentSetBonus per serialized bonus entry, and if any
 * entry is null it fails with that entry's index.
 */
using System;
using UnityEngine;

namespace IxlaLix.Tactics.Items.Authoring
{
    public sealed class EquipmentSetDefinitionAsset : ScriptableObject
    {
        [SerializeField] private string definitionId = string.Empty;
        [SerializeField] private string displayName = string.Empty;
        [SerializeField] private BonusData[] bonuses = Array.Empty<BonusData>();

        public string DefinitionId => definitionId;
        public string DisplayName => displayName;

        public EquipmentSetDefinition CreateDefinition()
        {
            if (bonuses == null) throw new InvalidOperationException("Set bonuses cannot be null.");
            var created = new EquipmentSetBonus[bonuses.Length];
            for (int i = 0; i < created.Length; i++)
            {
                if (bonuses[i] == null) throw new InvalidOperationException($"Set bonus {i} is null.");
                created[i] = bonuses[i].Create();
            }
            return new EquipmentSetDefinition(new EquipmentSetId(definitionId), displayName, created);
        }

        /// <summary>
        /// Each entry wraps exactly one stat modifier, in a one-element array, together with its
        /// threshold. The value defaults to 1.
        /// </summary>
        [Serializable]
        private sealed class BonusData
        {
            [SerializeField] private EquipmentSetThreshold threshold;
            [SerializeField] private EquipmentStat stat;
            [SerializeField] private int value = 1;
            public EquipmentSetBonus Create() =>
                new EquipmentSetBonus(threshold, new[] { new EquipmentStatModifier(stat, value) });
        }
    }
}
