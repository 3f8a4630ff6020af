/*
 * Plain mutable shapes for a save envelope, one class per JSON object, each marked serializable.
 * Their public lowerCamel fields match, by name and type, the properties and rules that
 * M5JsonStructureValidator checks, e.g. totalExperience as Int64 and long, ascensionRank as Int32
 * and int. Nothing is validated here.
 */
using System;

namespace IxlaLix.Tactics.Persistence
{
    [Serializable]
    public sealed class M5SaveEnvelopeDto
    {
        public int schemaVersion;
        public string profileId;
        public M5CurrencyDto[] currencies;
        public M5OwnedUnitDto[] ownedUnits;
        public M5OwnedEquipmentDto[] ownedEquipment;
        public M5LoadoutDto[] loadouts;
        public string[] selectedOwnedUnitIds;
        public M5MetaFlagDto[] metaFlags;
        /// <summary>
        /// From here down, the validator requires these properties only from schema version 2 on;
        /// m7 is required from version 3 and stageTeamPresets from version 4.
        /// </summary>
        public string[] completedActivityIds;
        public long lastIssuedRunSequence;
        public M6PendingBattleRunDto[] pendingBattleRuns;
        public M6TerminalSettlementReceiptDto[] terminalSettlementReceipts;
        public M7SummonStateDto m7;
        public StageTeamPresetDto[] stageTeamPresets;
    }

    [Serializable]
    public sealed class StageTeamPresetDto
    {
        public int sourceKind;
        public string stageId;
        public string[] ownedUnitIds;
    }

    [Serializable]
    public sealed class M5CurrencyDto
    {
        public string id;
        public long value;
    }

    [Serializable]
    public sealed class M5OwnedUnitDto
    {
        public string ownedUnitId;
        public string characterDefinitionId;
        public long totalExperience;
        public int ascensionRank;
    }

    [Serializable]
    public sealed class M5OwnedEquipmentDto
    {
        public string ownedEquipmentId;
        public string equipmentDefinitionId;
        public M5AffixDto[] generatedAffixes;
    }

    [Serializable]
    public sealed class M5AffixDto
    {
        public int stat;
        public int value;
    }

    [Serializable]
    public sealed class M5LoadoutDto
    {
        public string ownedUnitId;
        public M5LoadoutEntryDto[] entries;
    }

    [Serializable]
    public sealed class M5LoadoutEntryDto
    {
        public int slot;
        public string ownedEquipmentId;
    }

    [Serializable]
    public sealed class M5MetaFlagDto
    {
        public string id;
        public bool value;
    }
}
