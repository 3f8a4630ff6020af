/*
 * Stores one authored equipment item type as a Unity asset and converts it into a runtime
 * EquipmentDefinition. References to other assets, namely the legal affixes and the optional set,
 * are reduced to their ID strings during conversion, so the runtime definition carries IDs only.
 * The icon stays on the asset and is not passed on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.Items.Authoring
{
    public sealed class EquipmentDefinitionAsset : ScriptableObject
    {
        [SerializeField] private string definitionId = string.Empty;
        [SerializeField] private string displayName = string.Empty;
        [SerializeField] private EquipmentSlot slot;
        [SerializeField] private EquipmentRarity rarity;
        [SerializeField] private EquipmentStat baseStat;
        [SerializeField] private int baseValue = 1;
        /// <summary>
        /// Optional: if it is left unset, conversion produces a null set ID rather than an error.
        /// </summary>
        [SerializeField] private EquipmentSetDefinitionAsset set;
        /// <summary>
        /// Defaults to 0 and is passed on unchanged; nothing here compares it with the number of
        /// legal affixes.
        /// </summary>
        [SerializeField] private int affixRollCount;
        [SerializeField] private EquipmentAffixDefinitionAsset[] legalAffixes = Array.Empty<EquipmentAffixDefinitionAsset>();
        [SerializeField] private Sprite icon;

        public string DefinitionId => definitionId;
        public string DisplayName => displayName;
        public EquipmentSlot Slot => slot;
        public EquipmentRarity Rarity => rarity;
        public EquipmentStat BaseStat => baseStat;
        public int BaseValue => baseValue;
        public EquipmentSetDefinitionAsset Set => set;
        public int AffixRollCount => affixRollCount;
        public IReadOnlyList<EquipmentAffixDefinitionAsset> LegalAffixes => legalAffixes;
        public Sprite Icon => icon;

        public EquipmentDefinition CreateDefinition()
        {
            if (legalAffixes == null) throw new InvalidOperationException("Legal affixes cannot be null.");
            var ids = new EquipmentAffixDefinitionId[legalAffixes.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                if (legalAffixes[i] == null) throw new InvalidOperationException($"Legal affix {i} is null.");
                // The IDs keep the array's order, and a null entry stops conversion with its
                // index.
                ids[i] = new EquipmentAffixDefinitionId(legalAffixes[i].DefinitionId);
            }
            EquipmentSetId? setId = set == null ? null : new EquipmentSetId(set.DefinitionId);
            return new EquipmentDefinition(new EquipmentDefinitionId(definitionId), displayName, slot, rarity,
                new EquipmentStatModifier(baseStat, baseValue), setId, affixRollCount, ids);
        }
    }
}
