/*
 * Serializable save records for summoning, holding fields only with no behaviour. One state object
 * holds the seed, the algorithm id, the last summon sequence, per-banner pity counters,
 * per-character resonance balances and recent receipts. Each receipt stores one summon's before
 * and after values.
 */
using System;

namespace IxlaLix.Tactics.Persistence
{
    [Serializable]
    public sealed class M7SummonStateDto
    {
        public bool testGrantConsumed;
        public bool seedInitialized;
        public string seedHex;
        public string algorithmId;
        public long lastSummonSequence;
        public M7BannerPityDto[] bannerPity;
        public M7ResonanceDto[] resonance;
        public M7SummonReceiptDto[] lastSummonReceipts;
    }

    [Serializable]
    public sealed class M7BannerPityDto
    {
        public string bannerId;
        /// <summary>
        /// The revision sits beside the banner id, so a pity entry can be matched with a receipt's
        /// bannerId and bannerRevision.
        /// </summary>
        public int revision;
        public int consecutiveWithoutFourStar;
    }

    [Serializable]
    public sealed class M7ResonanceDto
    {
        public string characterDefinitionId;
        public long balance;
    }

    [Serializable]
    public sealed class M7SummonReceiptDto
    {
        public string operationId;
        public long sequence;
        public string bannerId;
        public int bannerRevision;
        public string algorithmId;
        public string outcomeDefinitionId;
        public long cost;
        /// <summary>
        /// These hold the pity counter before and after this one summon, the same quantity as
        /// consecutiveWithoutFourStar in M7BannerPityDto.
        /// </summary>
        public int pityBefore;
        public int pityAfter;
        public int outcomeKind;
        public string newOwnedUnitId;
        public long resonanceAdded;
        public long resonanceAfter;
        public string baseFingerprint;
        public string afterFingerprint;
    }
}
