/*
 * Stores one designer-edited affix as a Unity asset and turns it into a runtime
 * EquipmentAffixDefinition on request. The serialized fields go straight into that constructor,
 * and the asset itself checks nothing.
 */
using UnityEngine;

namespace IxlaLix.Tactics.Items.Authoring
{
    public sealed class EquipmentAffixDefinitionAsset : ScriptableObject
    {
        [SerializeField] private string definitionId = string.Empty;
        [SerializeField] private string displayName = string.Empty;
        [SerializeField] private EquipmentStat stat;
        /// <summary>
        /// Both bounds default to 1, so a new asset describes a fixed value of 1 until it is
        /// edited.
        /// </summary>
        [SerializeField] private int minValue = 1;
        [SerializeField] private int maxValue = 1;

        public string DefinitionId => definitionId;
        public string DisplayName => displayName;
        public EquipmentStat Stat => stat;
        public int MinValue => minValue;
        public int MaxValue => maxValue;

        public EquipmentAffixDefinition CreateDefinition() =>
            new EquipmentAffixDefinition(
                new EquipmentAffixDefinitionId(definitionId),
                displayName,
                stat,
                minValue,
                maxValue);
    }
}
