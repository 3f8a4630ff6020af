/*
 * Offers a single read-only battle snapshot through a QA start channel. BindProfile must succeed
 * first: it checks that the account matches the channel and obtains a lease from the session, and
 * IsCurrent follows that lease. ReadAsync may run only once, reads the battle anchor through the
 * lease, and rechecks cancellation and the lease after awaiting. OpenPanelAsync builds a read-only
 * panel from that feed on the Unity thread, disposing it on any failure. Dispose releases the
 * lease and the channel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.OnlinePve02.Client;
using UnityEngine;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    public sealed class GoogleQaHomeSnapshotOffer : IDisposable
    {
        private readonly GoogleQaWindowsStartChannel.SnapshotChannel channel;
        private readonly F02ParseBudget budget;
        private AlphaGoogleQaSession.BoundF02Lease lease;
        /// <summary>
        /// Starts at 0 and becomes 1 when a read begins, never going back.
        /// </summary>
        private int attempted;

        internal GoogleQaHomeSnapshotOffer(GoogleQaWindowsStartChannel.SnapshotChannel channel,
            F02ParseBudget budget)
        {
            this.channel = channel ?? throw new ArgumentNullException(nameof(channel));
            this.budget = budget ?? throw new ArgumentNullException(nameof(budget));
        }

        public bool IsCurrent => lease?.IsCurrent() == true;
        public bool CanRead => IsCurrent && Volatile.Read(ref attempted) == 0;

        public bool BindProfile(AlphaGoogleQaSession owner, Guid accountId)
        {
            // Returns false instead of throwing for a null owner, an empty or mismatched account,
            // or a second bind.
            if (owner == null || accountId == Guid.Empty || accountId != channel.AccountId || lease != null) return false;
            // Only InvalidOperationException counts as a refusal; other exceptions propagate.
            try { lease = owner.BindGoogleSnapshotAdmission(channel); } catch (InvalidOperationException) { return false; }
            return IsCurrent;
        }

        internal async Task<F02ClientPresentationFeed> ReadAsync(CancellationToken token)
        {
            // Two callers can both pass CanRead, but only one gets 0 back from Exchange; a failed
            // or cancelled read still uses up the attempt.
            if (!CanRead || Interlocked.Exchange(ref attempted, 1) != 0)
                throw new InvalidOperationException("This Snapshot is unavailable.");
            var anchor = await F02ClientQaBattleEntryBinding.ReadBoundGoogleBattleAnchorAsync(
                lease, channel.BattleId, budget, token);
            token.ThrowIfCancellationRequested();
            // The lease can lapse during the await, and a stale result is reported as
            // cancellation.
            if (!IsCurrent) throw new OperationCanceledException();
            return anchor.ReadOnlyFeed;
        }

        public async Task<F02ClientBattlePanel> OpenPanelAsync(RectTransform parent, CancellationToken token)
        {
            ApplicationRoot.RequireF02QaUnityThread();
            var feed = await ReadAsync(token);
            // Checked again because the code after the await may resume elsewhere.
            ApplicationRoot.RequireF02QaUnityThread();
            var panel = F02ClientBattlePanel.CreateReadOnly(parent, budget);
            try
            {
                panel.Bind(feed);
                token.ThrowIfCancellationRequested();
                if (!IsCurrent) throw new OperationCanceledException();
                return panel;
            }
            catch { panel.Dispose(); throw; }
        }

        public void Dispose()
        {
            // Exchange lets the lease be disposed at most once, even when Dispose runs again.
            Interlocked.Exchange(ref lease, null)?.Dispose();
            channel.Dispose();
        }
    }
}
