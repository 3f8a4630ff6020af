/*
 * Builds a read-only view of home state from a session, a crystal balance and an optional banner.
 * It copies collection, pity and grant data from the session's M7 state and derives per-entry
 * rates from the banner and the current pity. It exposes the last receipt only when both of its
 * fingerprints are present. Cost, test grant and maximum pity are constants, not session data.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Summon;

namespace IxlaLix.Tactics.Session
{
    public sealed class M7HomeSnapshot
    {
        public M7CommandResult Result { get; }
        public M7CollectionSnapshot Collection { get; }
        public string IntentToken { get; }
        public long Crystals { get; }
        public long Cost => 100;
        public bool TestGrantConsumed { get; }
        public int Pity { get; }
        public IReadOnlyList<M7OutcomeRate> Rates { get; }
        public string LastOutcomeDefinitionId { get; }
        public string LastOwnedUnitId { get; }
        public long LastResonanceAdded { get; }
        public string BannerId { get; }
        public int BannerRevision { get; }
        public string BannerTitle { get; }
        public string BannerStatusDetail { get; }
        public long TestGrantAmount => 1200;
        public int MaximumPity => 9;
        public bool HasPending { get; }
        public bool IsResultReady { get; }
        public bool CanStartMutation { get; }
        public string MutationBlockReason { get; }
        public bool HasDurableReceipt { get; }
        public string LastOperationId { get; }
        public string LastOutcomeKind { get; }
        public long LastCost { get; }
        public int LastPityBefore { get; }
        public int LastPityAfter { get; }
        public long LastResonanceBalance { get; }

        public M7HomeSnapshot(
            M3ApplicationSession session,
            long crystals,
            string intentToken,
            M7CommandResult result,
            SummonBannerDefinition banner = null,
            bool hasPending = false,
            bool isResultReady = false,
            bool canStartMutation = true,
            string mutationBlockReason = "",
            string bannerStatusDetail = "")
        {
            Collection = new M7CollectionSnapshot(session);
            Crystals = crystals;
            IntentToken = intentToken ?? string.Empty;
            Result = result;
            BannerId = banner?.Id ?? string.Empty;
            BannerRevision = banner?.Revision ?? 0;
            BannerTitle = banner?.DisplayTitle ?? string.Empty;
            // Empty whenever a banner is supplied. Without one, the caller's detail is used,
            // falling back to the built-in message when that detail is null or empty.
            BannerStatusDetail = banner == null
                ? string.IsNullOrEmpty(bannerStatusDetail)
                    ? "No approved acquisition catalog is active."
                    : bannerStatusDetail
                : string.Empty;
            HasPending = hasPending;
            IsResultReady = isResultReady;
            // Mutation is offered only when the caller allows it and nothing is pending or waiting
            // to be shown. For example, canStartMutation true with isResultReady true still yields
            // false.
            CanStartMutation = canStartMutation && !hasPending && !isResultReady;
            MutationBlockReason = mutationBlockReason ?? string.Empty;
            TestGrantConsumed = session.M7State.TestGrantConsumed;
            // Reads only the first pity entry, so the session must hold at least one.
            Pity = session.M7State.BannerPity[0].ConsecutiveWithoutFourStar;
            var rates = new List<M7OutcomeRate>();
            // With no banner the rate list stays empty.
            if (banner != null)
            {
                foreach (var entry in banner.Entries)
                {
                    // The third argument departs from the weight only when pity equals 9. Then the
                    // entry with the literal definition ID gets 100 and every other entry gets 0.
                    // Example: entries A weight 70 and light-healer weight 30 give A 0 and
                    // light-healer 100 at pity 9, and 70 and 30 at pity 8.
                    rates.Add(new M7OutcomeRate(
                        entry.DefinitionId.Value,
                        entry.Weight,
                        Pity == 9
                            ? string.Equals(entry.DefinitionId.Value, "character.m7.light-healer", StringComparison.Ordinal) ? 100 : 0
                            : entry.Weight));
                }
            }
            Rates = rates.AsReadOnly();
            var receipt = session.M7State.LastReceipt;
            // A receipt missing either fingerprint is treated as absent, so HasDurableReceipt is
            // false and every Last field below falls back to empty or zero.
            if (receipt != null && (string.IsNullOrEmpty(receipt.BaseFingerprint) || string.IsNullOrEmpty(receipt.AfterFingerprint)))
            {
                receipt = null;
            }
            HasDurableReceipt = receipt != null;
            LastOperationId = receipt?.OperationId ?? string.Empty;
            LastOutcomeKind = receipt?.OutcomeKind.ToString() ?? string.Empty;
            LastCost = receipt?.Cost ?? 0;
            LastPityBefore = receipt?.PityBefore ?? 0;
            LastPityAfter = receipt?.PityAfter ?? 0;
            LastResonanceBalance = receipt?.ResonanceAfter ?? 0;
            LastOutcomeDefinitionId = receipt?.OutcomeDefinitionId.Value ?? string.Empty;
            // An invalid owned-unit ID on a kept receipt also yields an empty string.
            LastOwnedUnitId = receipt != null && receipt.NewOwnedUnitId.IsValid ? receipt.NewOwnedUnitId.Value : string.Empty;
            LastResonanceAdded = receipt?.ResonanceAdded ?? 0;
        }
    }
}
