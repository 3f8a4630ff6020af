/*
 * Serializable data records for persisting battle runs, holding fields only with no behaviour. A
 * pending run is keyed by sequence and run token and lists its participants. The settlement
 * receipt repeats the run token and activity id.
 */
using System;

namespace IxlaLix.Tactics.Persistence
{
    [Serializable]
    public sealed class M6PendingBattleRunDto
    {
        public long sequence;
        public string runToken;
        public string activityId;
        public string encounterDefinitionId;
        public string rewardDefinitionId;
        /// <summary>
        /// Each element pairs one encounter unit id with one owned unit id, while the receipt keeps
        /// only the owned unit ids.
        /// </summary>
        public M6BattleRunParticipantDto[] participants;
        public string stageTeamActivityId;
    }

    [Serializable]
    public sealed class M6BattleRunParticipantDto
    {
        public string encounterUnitId;
        public string ownedUnitId;
    }

    [Serializable]
    public sealed class M6TerminalSettlementReceiptDto
    {
        public string runToken;
        public string activityId;
        public int winningTeam;
        public string rewardDefinitionId;
        public string[] participantOwnedUnitIds;
        public bool firstClearBasis;
        public int state;
    }
}
