/*
 * Holds designer-authored reward values as a Unity asset and turns them into an M6RewardDefinition
 * through CreateDefinition. The optional first-clear equipment reward is all-or-nothing: setting
 * any of its four fields turns on strict checks of all of them. Those checks cover the affix's
 * legality for the equipment and its authored value range. Errors throw InvalidOperationException
 * naming the reward id.
 */
using System;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Session;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap
{
    [CreateAssetMenu(menuName = "IxlaLix/M6/Reward Definition")]
    public sealed class M6RewardDefinitionAsset : ScriptableObject
    {
        [SerializeField] private string rewardDefinitionId = string.Empty;
        [SerializeField] private long experiencePerParticipant;
        [SerializeField] private long gold;
        [SerializeField] private EquipmentDefinitionAsset firstClearEquipment;
        [SerializeField] private EquipmentAffixDefinitionAsset firstClearAffix;
        [SerializeField] private int firstClearAffixValue;
        [SerializeField] private string firstClearOwnedEquipmentId = string.Empty;

        public string RewardDefinitionId
        {
            get { return rewardDefinitionId; }
        }

        public long ExperiencePerParticipant
        {
            get { return experiencePerParticipant; }
        }

        public long Gold
        {
            get { return gold; }
        }

        public EquipmentDefinitionAsset FirstClearEquipment
        {
            get { return firstClearEquipment; }
        }

        public EquipmentAffixDefinitionAsset FirstClearAffix
        {
            get { return firstClearAffix; }
        }

        public int FirstClearAffixValue
        {
            get { return firstClearAffixValue; }
        }

        public string FirstClearOwnedEquipmentId
        {
            get { return firstClearOwnedEquipmentId; }
        }

        public M6RewardDefinition CreateDefinition()
        {
            // Any single non-default equipment field counts as intent to grant equipment, so a
            // half-filled reward is reported instead of silently dropped.
            var hasEquipment = firstClearEquipment != null || firstClearAffix != null ||
                firstClearAffixValue != 0 || !string.IsNullOrEmpty(firstClearOwnedEquipmentId);
            M6FixedEquipmentReward fixedReward = null;
            if (hasEquipment)
            {
                // All four parts are required and the affix value must be positive. An asset with
                // only an affix value of 3 and nothing else fails here.
                if (firstClearEquipment == null || firstClearAffix == null ||
                    firstClearAffixValue <= 0 || string.IsNullOrWhiteSpace(firstClearOwnedEquipmentId))
                    throw new InvalidOperationException("Reward '" + rewardDefinitionId + "' has an incomplete fixed equipment reward.");
                var equipment = firstClearEquipment.CreateDefinition();
                var affix = firstClearAffix.CreateDefinition();
                var legal = false;
                // The affix id must appear in the equipment's legal list. An empty list therefore
                // rejects every affix.
                foreach (var id in equipment.LegalAffixDefinitionIds)
                    if (id == affix.Id) { legal = true; break; }
                if (!legal)
                    throw new InvalidOperationException("Reward '" + rewardDefinitionId + "' references an affix not legal for its equipment.");
                // The range check is inclusive on both ends. With MinValue 2 and MaxValue 5, a
                // value of 5 passes and 6 throws.
                if (firstClearAffixValue < affix.MinValue || firstClearAffixValue > affix.MaxValue)
                    throw new InvalidOperationException("Reward '" + rewardDefinitionId + "' fixed affix value is outside its authored range.");
                fixedReward = new M6FixedEquipmentReward(
                    equipment.Id,
                    affix.Id,
                    firstClearAffixValue,
                    new OwnedEquipmentId(firstClearOwnedEquipmentId));
            }
            // fixedReward stays null when no equipment field was set, so the definition then
            // carries only experience and gold.
            return new M6RewardDefinition(
                rewardDefinitionId,
                experiencePerParticipant,
                gold,
                fixedReward);
        }
    }
}
