/*
 * Runs one signed-in Alpha session and lets only one server call run at a time. The shared `gate`
 * lock guards `session`, `busy`, `disposed`, `reconciliationRequired` and the F02 generation
 * source, and every entry point checks them before it starts. Most calls go through `Begin`/`End`
 * or `WithD1SessionAsync`. These set `busy`, link the caller's token to `lifetime`, and clear
 * `busy` afterwards, releasing resources if disposal finished in the meantime. Founder, Pix,
 * equipment, scroll and training writes reserve a journal entry under a lease before sending, then
 * recheck that the same session object is still current before they record the outcome. F02 leases
 * tie an admission proof to the current session generation token, which `RetireSession` cancels,
 * and the nested delegating handlers allow only the single admitted HTTP request shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// Lifecycle owner for one explicitly established Alpha Google/server session.
    /// </summary>
    public sealed partial class AlphaGoogleQaSession : IDisposable
    {
        /// <summary>
        /// Single lock for all mutable session state. The nested access classes also take it
        /// through `owner.gate` before calling their `RequireInFlightOwner` checks, which read the
        /// owner's fields directly.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Cancelled by `Dispose`. Operation tokens are linked to it, so disposal aborts calls in
        /// flight. It is disposed only in `ReleaseResources`, after no operation holds `busy`.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Opened lazily by `FounderJournal` with the origin of the session current at that first
        /// call, then reused by later founder calls.
        /// </summary>
        private AlphaFounderOrderJournal? founderOrders;
        /// <summary>
        /// Last founder quote that was read or returned, together with the observation owner it was
        /// read under. The create methods accept only an offer object taken from this exact quote,
        /// compared by reference, and only for the same owner.
        /// </summary>
        private AlphaFounderPackageShop? founderLastQuote;
        private object? founderQuoteOwner;
        /// <summary>
        /// Post transport (used for write timeouts) and history transport (used for read timeouts).
        /// They are set by the factory methods. Public reads and the access objects need both,
        /// while `SendD1Async` needs only the first and `ReadD1HistoryAsync` only the second.
        /// </summary>
        private CrossroadsD1TransportCapability? d1Transport;
        private CrossroadsD1TransportCapability? d1HistoryTransport;
        private readonly AlphaGoogleApiClient api;
        /// <summary>
        /// Sign-in delegate. Its arguments are the client, the invite code, the operation token,
        /// and a callback that `SignInAsync` uses to learn that code redemption was attempted.
        /// </summary>
        private readonly Func<AlphaGoogleApiClient, string?, CancellationToken, Action?, Task<AlphaGoogleApiClient.AlphaSession>> signIn;
        /// <summary>
        /// Null before sign-in and after `RetireSession` or `ReleaseResources`. Checks compare it
        /// by reference, so a new sign-in with the same account still counts as a different owner.
        /// </summary>
        private AlphaGoogleApiClient.AlphaSession? session;
        /// <summary>
        /// Allows one operation at a time. It is set under `gate` by `Begin`, `WithD1SessionAsync`
        /// and the Pix path, and cleared by the same path that set it.
        /// </summary>
        private bool busy;
        private bool disposed;
        /// <summary>
        /// True once `Dispose` has finished cancelling `lifetime`. Whoever clears `busy` after that
        /// point calls `ReleaseResources`, so the client and token sources are never disposed under
        /// a running operation.
        /// </summary>
        private bool disposalCancellationCompleted;
        /// <summary>
        /// Set when the server-side outcome of a sign-in or logout cannot be proven. Once it is
        /// set, `Begin` throws and most ownership checks fail.
        /// </summary>
        private bool reconciliationRequired;
        /// <summary>
        /// Source for the F02 generation token. It is created lazily by the first F02 bind.
        /// `RetireSession` cancels it and sets it to null, so every lease and route bound to the
        /// old token stops being current.
        /// </summary>
        private CancellationTokenSource? f02SessionTermination;

        /// <summary>
        /// Reads the founder shop without a purchase key (null), bounded by the post transport's
        /// timeout. The profile must match the current session's account both before and after the
        /// call.
        /// </summary>
        public async Task<AlphaFounderShop> ReadFounderShopAsync(
            AlphaGoogleQaProfile profile,
            CancellationToken token)
        {
            // `RequireCurrentD1Observation` throws when the session is missing, busy, expired or
            // owned by another observer. Comparing its account also rejects a profile from another
            // account.
            if (
                profile == null ||
                RequireCurrentD1Observation(profile.ObservationOwner) != profile.AccountId
            ) throw new InvalidOperationException("Current profile required.");
            AlphaFounderShop shop = await WithD1SessionAsync(
                profile.ObservationOwner,
                token,
                (current, ct) => api.FounderShopAsync(
                    current,
                    null,
                    d1Transport!.Timeout,
                    ct)).ConfigureAwait(false);
            // `busy` has been cleared by now, so this recheck catches a sign-out or new sign-in
            // that happened after the server replied. A reply for another account or a lost owner
            // is reported as cancellation, and the shop is not returned.
            if (
                shop.AccountId != profile.AccountId ||
                RequireCurrentD1Observation(profile.ObservationOwner) !=
                    profile.AccountId
            ) throw new OperationCanceledException();
            return shop;
        }

        /// <summary>
        /// Like `ReadFounderShopAsync`, but passes a caller-supplied non-empty key so the server
        /// creates a test entry idempotently. The same key repeats the same request.
        /// </summary>
        public async Task<AlphaFounderShop> CreateFounderTestAsync(
            AlphaGoogleQaProfile profile,
            Guid key,
            CancellationToken token)
        {
            // An empty key is rejected here, before any session is taken.
            if (
                profile == null ||
                key == Guid.Empty ||
                RequireCurrentD1Observation(profile.ObservationOwner) !=
                    profile.AccountId
            ) throw new InvalidOperationException("Current profile required.");
            AlphaFounderShop shop = await WithD1SessionAsync(
                profile.ObservationOwner,
                token,
                (current, ct) => api.FounderShopAsync(
                    current,
                    key,
                    d1Transport!.Timeout,
                    ct)).ConfigureAwait(false);
            if (
                shop.AccountId != profile.AccountId ||
                RequireCurrentD1Observation(profile.ObservationOwner) !=
                    profile.AccountId
            ) throw new OperationCanceledException();
            return shop;
        }

        // Reads the present origin before choosing the payment mode. If an original
        // commercial purchase is pending, it is recovered first.
        public async Task<AlphaFounderPackageShop> ReadFounderCommercialAsync(
            AlphaGoogleQaProfile profile,
            int page,
            CancellationToken token)
        {
            // Cancellation is checked before the journal lease is acquired, so a cancelled call
            // takes no lease.
            token.ThrowIfCancellationRequested();
            using AlphaFounderOrderJournal.Lease lease = FounderJournal(profile).Acquire(profile.AccountId);
            // The lease serialises journal access for this account, and the pending entry is the
            // single reserved founder purchase, if there is one.
            AlphaFounderOrderJournal.Pending? pending = lease.Read();
            // A pending test order must be settled through the package path before a commercial
            // read is allowed.
            if (pending != null && !pending.IsCommercial)
                throw new InvalidOperationException("Recover the original test first.");
            // With a pending commercial order, its key and policy are sent and the page is forced
            // to 0, so the server reports that order's outcome. Without one, the requested page is
            // read with no key.
            AlphaFounderPackageShop shop = await WithD1SessionAsync(
                profile.ObservationOwner,
                token,
                (current, ct) => api.FounderCommercialAsync(
                    current,
                    null,
                    null,
                    pending?.Key,
                    pending == null ? page : 0,
                    d1Transport!.Timeout,
                    ct,
                    pending?.PolicyId)).ConfigureAwait(false);
            // A reply for another account, or a session change, discards the reply before the
            // journal or the cached quote is touched.
            if (
                shop.AccountId != profile.AccountId ||
                RequireCurrentD1Observation(profile.ObservationOwner) !=
                    profile.AccountId
            ) throw new OperationCanceledException();
            // The boolean result of `Resolve` is not checked here, so a read that does not settle
            // the pending order still returns the shop. `RetryFounderOriginalAsync` can resend it
            // later.
            if (pending != null) lease.Resolve(pending, shop);
            // Cached so that `CreateFounderCommercialAsync` and `RetryFounderOriginalAsync` accept
            // offers only from this quote and this observer.
            founderLastQuote = shop;
            founderQuoteOwner = profile.ObservationOwner;
            return shop;
        }

        /// <summary>
        /// Starts a real-payment purchase. It requires the last cached quote to be commercial, have
        /// real payments enabled and belong to this observer, and the offer must be one of that
        /// quote's own objects and be purchasable.
        /// </summary>
        public async Task<AlphaFounderPackageShop> CreateFounderCommercialAsync(
            AlphaGoogleQaProfile profile,
            AlphaFounderPackageOffer offer,
            Guid key,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The journal is fetched first because `FounderJournal` also checks that the profile
            // is current. A stale profile therefore fails with "Current profile required." before
            // the quote checks run.
            AlphaFounderOrderJournal journal = FounderJournal(profile);
            if (
                key == Guid.Empty ||
                offer == null ||
                founderLastQuote == null ||
                !founderLastQuote.IsCommercial ||
                !founderLastQuote.RealPaymentsEnabled ||
                founderQuoteOwner != profile.ObservationOwner ||
                !founderLastQuote.Offers.Any(o => ReferenceEquals(o, offer)) ||
                !offer.CanPurchase
            ) throw new InvalidOperationException(
                "Current admitted commercial quote required.");
            using AlphaFounderOrderJournal.Lease lease = journal.Acquire(profile.AccountId);
            // `Reserve` writes the key, offer and policy to the journal before sending. If the
            // response is lost, the same key stays pending for `RetryFounderOriginalAsync` or a
            // commercial read to settle.
            return await SendFounderOriginal(
                profile,
                lease,
                lease.Reserve(key, offer, founderLastQuote.PolicyId),
                token).ConfigureAwait(false);
        }

        /// <summary>
        /// Gate shared by the founder methods. It throws unless the profile belongs to the current
        /// session, then returns the journal, opening it on first use.
        /// </summary>
        private AlphaFounderOrderJournal FounderJournal(
            AlphaGoogleQaProfile profile)
        {
            if (
                profile == null ||
                RequireCurrentD1Observation(profile.ObservationOwner) !=
                    profile.AccountId
            ) throw new InvalidOperationException("Current profile required.");
            // `session` cannot be null here because the observation check above has just
            // succeeded. The journal stays bound to this first origin for the rest of the
            // instance's life.
            founderOrders ??= AlphaFounderOrderJournal
                .OpenForCurrentWindowsProfile(session!.ServiceOrigin);
            return founderOrders;
        }

        /// <summary>
        /// Reports the reserved founder purchase for the profile's account without any server call.
        /// It returns null when the journal holds nothing.
        /// </summary>
        public AlphaFounderPendingPurchase? PendingFounderPurchase(
            AlphaGoogleQaProfile profile)
        {
            using AlphaFounderOrderJournal.Lease lease = FounderJournal(profile).Acquire(profile.AccountId);
            AlphaFounderOrderJournal.Pending? pending = lease.Read();
            return pending == null
                ? null
                : new AlphaFounderPendingPurchase(
                    pending.ProductId,
                    pending.AmountMinor,
                    pending.IsCommercial);
        }

        /// <summary>
        /// Package (test) counterpart of `ReadFounderCommercialAsync`. A pending commercial order
        /// blocks it, and the read itself carries no key or product.
        /// </summary>
        public async Task<AlphaFounderPackageShop> ReadFounderPackagesAsync(
            AlphaGoogleQaProfile profile,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using AlphaFounderOrderJournal.Lease lease = FounderJournal(profile).Acquire(profile.AccountId);
            AlphaFounderOrderJournal.Pending? pending = lease.Read();
            // `pending?.IsCommercial == true` is false both when nothing is pending and when a
            // test order is pending, so only a commercial order blocks the read.
            if (pending?.IsCommercial == true)
                throw new InvalidOperationException(
                    "Recover the commercial original first.");
            AlphaFounderPackageShop shop = await WithD1SessionAsync(
                profile.ObservationOwner,
                token,
                (current, ct) => api.FounderPackagesAsync(
                    current,
                    null,
                    null,
                    d1Transport!.Timeout,
                    ct)).ConfigureAwait(false);
            if (
                shop.AccountId != profile.AccountId ||
                RequireCurrentD1Observation(profile.ObservationOwner) !=
                    profile.AccountId
            ) throw new OperationCanceledException();
            // A pending test order is settled from this plain read, and the boolean result of
            // `Resolve` is not checked.
            if (pending != null) lease.Resolve(pending, shop);
            founderLastQuote = shop;
            founderQuoteOwner = profile.ObservationOwner;
            return shop;
        }

        /// <summary>
        /// Creates a test package order. It needs a cached non-commercial quote from this observer
        /// containing this exact offer object, with test creation allowed.
        /// </summary>
        public async Task<AlphaFounderPackageShop> CreateFounderPackageTestAsync(
            AlphaGoogleQaProfile profile,
            AlphaFounderPackageOffer offer,
            Guid key,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            AlphaFounderOrderJournal journal = FounderJournal(profile);
            if (
                key == Guid.Empty ||
                offer == null ||
                founderLastQuote == null ||
                founderQuoteOwner != profile.ObservationOwner ||
                !founderLastQuote.Offers.Any(o => ReferenceEquals(o, offer)) ||
                !offer.CanCreateTest ||
                founderLastQuote.IsCommercial
            ) throw new InvalidOperationException(
                "Current admitted quote required.");
            using AlphaFounderOrderJournal.Lease lease = journal.Acquire(profile.AccountId);
            // The key is reserved in the journal before sending, in the same way as the commercial
            // path.
            return await SendFounderOriginal(
                profile,
                lease,
                lease.Reserve(key, offer, founderLastQuote.PolicyId),
                token).ConfigureAwait(false);
        }

        /// <summary>
        /// Resends the reserved founder purchase with its original key and product, so the server
        /// can answer idempotently instead of creating a second order.
        /// </summary>
        public async Task<AlphaFounderPackageShop> RetryFounderOriginalAsync(
            AlphaGoogleQaProfile profile,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using AlphaFounderOrderJournal.Lease lease = FounderJournal(profile).Acquire(profile.AccountId);
            // An empty journal is an error here because there is nothing to resend.
            AlphaFounderOrderJournal.Pending pending = lease.Read()
                ?? throw new InvalidOperationException(
                    "No original purchase to retry.");
            // A commercial retry needs a fresh admitted commercial quote, with real payments
            // enabled, that still offers the same product as purchasable. A test retry needs no
            // quote.
            if (pending.IsCommercial && (
                founderLastQuote == null ||
                !founderLastQuote.IsCommercial ||
                !founderLastQuote.RealPaymentsEnabled ||
                founderQuoteOwner != profile.ObservationOwner ||
                !founderLastQuote.Offers.Any(
                    o => o.ProductId == pending.ProductId &&
                        o.CanPurchase)
            )) throw new InvalidOperationException(
                "Refresh the admitted original offer first.");
            return await SendFounderOriginal(
                profile,
                lease,
                pending,
                token).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a reserved order. Commercial orders go through `FounderCommercialAsync` with key,
        /// product and policy; test orders go through `FounderPackagesAsync` with key and product.
        /// The reply must settle the journal entry before it is returned.
        /// </summary>
        private async Task<AlphaFounderPackageShop> SendFounderOriginal(
            AlphaGoogleQaProfile profile,
            AlphaFounderOrderJournal.Lease lease,
            AlphaFounderOrderJournal.Pending pending,
            CancellationToken token)
        {
            AlphaFounderPackageShop shop = await WithD1SessionAsync(
                profile.ObservationOwner,
                token,
                (current, ct) => pending.IsCommercial
                    ? api.FounderCommercialAsync(
                        current,
                        pending.Key,
                        pending.ProductId,
                        null,
                        0,
                        d1Transport!.Timeout,
                        ct,
                        pending.PolicyId)
                    : api.FounderPackagesAsync(
                        current,
                        pending.Key,
                        pending.ProductId,
                        d1Transport!.Timeout,
                        ct)).ConfigureAwait(false);
            // A reply for another account, or a lost owner, leaves the journal entry reserved for
            // a later retry.
            if (
                shop.AccountId != profile.AccountId ||
                RequireCurrentD1Observation(profile.ObservationOwner) !=
                    profile.AccountId
            ) throw new OperationCanceledException();
            // If `Resolve` reports the entry unsettled, it stays in the journal and the caller
            // gets an error rather than the shop.
            if (!lease.Resolve(pending, shop))
                throw new InvalidOperationException(
                    "Original purchase remains unconfirmed.");
            founderLastQuote = shop;
            founderQuoteOwner = profile.ObservationOwner;
            return shop;
        }

        /// <summary>
        /// Reads campaign index 1 by default.
        /// </summary>
        public Task<WindCampaignProgress> ReadWindCampaignProgressAsync(
            AlphaGoogleQaProfile profile,
            CancellationToken token)
        {
            return ReadWindCampaignProgressAsync(profile, 1, token);
        }

        /// <summary>
        /// Returns a progress view that answers only while the same session and account are still
        /// current.
        /// </summary>
        public async Task<WindCampaignProgress> ReadWindCampaignProgressAsync(
            AlphaGoogleQaProfile profile,
            int campaignIndex,
            CancellationToken token)
        {
            if (profile == null || RequireCurrentD1Observation(
                profile.ObservationOwner) != profile.AccountId)
                throw new InvalidOperationException(
                    "Current public owner required.");
            // `campaignIndex` is passed as the floor argument of the wind admission read.
            AlphaGoogleApiClient.PublicD1AdmissionV2 snapshot = await ReadPublicD1AdmissionWindAsync(
                profile.ObservationOwner,
                campaignIndex,
                token);
            // Both the caller's token and the owner are rechecked after the await. A change of
            // owner throws here instead of returning a snapshot bound to a departed session.
            token.ThrowIfCancellationRequested();
            if (RequireCurrentD1Observation(profile.ObservationOwner) != profile.AccountId)
                throw new InvalidOperationException("Public owner changed.");
            // The view keeps the owner, observer and account and rechecks them on every query.
            return new WindCampaignProgress(this, profile, snapshot);
        }

        /// <summary>
        /// Prepares the economic PIN authorisation for this owner over the history transport. Both
        /// transports must be configured even though only the history one is used.
        /// </summary>
        internal Task<AlphaGoogleApiClient.RequireEconomicPin> ReadPublicD1AdmissionAsync(
            object observationOwner,
            CancellationToken token)
        {
            if (d1Transport == null || d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "The public D1 transports are unavailable.");
            return WithD1SessionAsync(
                observationOwner,
                token,
                (current, deadline) => api.PrepareEconomicAuthorizationAsync(
                    current,
                    d1HistoryTransport,
                    deadline));
        }

        /// <summary>
        /// Reads the version 2 public admission snapshot over the history transport, inside one
        /// busy session slot.
        /// </summary>
        internal Task<AlphaGoogleApiClient.PublicD1AdmissionV2> ReadPublicD1AdmissionV2Async(
            object observationOwner,
            CancellationToken token)
        {
            if (d1Transport == null || d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "The public D1 transports are unavailable.");
            return WithD1SessionAsync(
                observationOwner,
                token,
                (current, deadline) => api.ReadPublicD1AdmissionV2Async(
                    current,
                    d1HistoryTransport,
                    deadline));
        }

        // Wind admission read with session/availability floor
        internal Task<AlphaGoogleApiClient.PublicD1AdmissionV2> ReadPublicD1AdmissionWindAsync(
            object observationOwner,
            int floor,
            CancellationToken token)
        {
            // Both transports must exist. `floor` is passed unchanged to the client.
            if (d1Transport == null || d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "Public D1 transports unavailable.");
            return WithD1SessionAsync(
                observationOwner,
                token,
                (current, deadline) => api.ReadPublicD1AdmissionWindAsync(
                    current,
                    d1HistoryTransport,
                    floor,
                    deadline));
        }

        // Balance admission read
        internal Task<AlphaGoogleApiClient.PublicD1AdmissionV2> ReadPublicD1AdmissionBalanceAsync(
            object observationOwner,
            CancellationToken token)
        {
            // Balance admission read over the history transport, with the same preconditions as
            // the other public admission reads.
            if (d1Transport == null || d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "Public D1 transports unavailable.");
            return WithD1SessionAsync(
                observationOwner,
                token,
                (current, deadline) => api.ReadPublicD1AdmissionBalanceAsync(
                    current,
                    d1HistoryTransport,
                    deadline));
        }

        // Equipment admission read.
        internal Task<AlphaGoogleApiClient.PublicD1AdmissionV2> ReadPublicD1AdmissionEquipmentAsync(
            object observationOwner,
            CancellationToken token)
        {
            // Equipment admission read over the history transport.
            if (d1Transport == null || d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "Public D1 transports unavailable.");
            return WithD1SessionAsync(
                observationOwner,
                token,
                (current, deadline) => api.ReadPublicD1AdmissionEquipmentAsync(
                    current,
                    d1HistoryTransport,
                    deadline));
        }

        // Alpha Kit admission read.
        internal Task<AlphaGoogleApiClient.PublicD1AdmissionV2> ReadPublicD1AdmissionKitsAsync(
            object observationOwner,
            CancellationToken token)
        {
            // Kit admission read over the history transport.
            if (d1Transport == null || d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "The public D1 transports are unavailable.");
            return WithD1SessionAsync(
                observationOwner,
                token,
                (current, deadline) => api.ReadPublicD1AdmissionKitsAsync(
                    current,
                    d1HistoryTransport,
                    deadline));
        }

        /// <summary>
        /// Builds a private QA session with only the history transport set. `d1Transport` stays
        /// null, so `SendD1Async` and the reads that need both transports throw on this instance.
        /// </summary>
        internal static AlphaGoogleQaSession CreatePrivateQaSessionWithD1HistoryCandidate(
            Uri origin,
            byte[] rootDer,
            string rootSha256,
            string leafSha256,
            CrossroadsD1TransportCapability capability)
        {
            // Checked before the private client is created, so a null capability builds no
            // transport.
            if (capability == null) throw new ArgumentNullException(nameof(capability));
            AlphaGoogleQaSession created = CreatePrivateQaSession(
                origin,
                rootDer,
                rootSha256,
                leafSha256);
            created.d1HistoryTransport =
                capability;
            return created;
        }

        /// <summary>
        /// Overload that forwards with no economic capability.
        /// </summary>
        internal Task<CrossroadsD1HistoryReply> ReadD1HistoryAsync(
            object observationOwner,
            Guid battle,
            string? expectedContext,
            long afterStateVersion,
            CrossroadsD1HistoryTarget through,
            CancellationToken cancellationToken) => ReadD1HistoryAsync(
                observationOwner,
                battle,
                expectedContext,
                afterStateVersion,
                through,
                cancellationToken,
                null);

        /// <summary>
        /// Reads D1 history after a given state version, through the history transport, inside one
        /// busy session slot. The optional economic capability is passed through to the client.
        /// </summary>
        internal async Task<CrossroadsD1HistoryReply> ReadD1HistoryAsync(
            object observationOwner,
            Guid battle,
            string? expectedContext,
            long afterStateVersion,
            CrossroadsD1HistoryTarget through,
            CancellationToken cancellationToken,
            AlphaGoogleApiClient.EconomicCapability? economic)
        {
            // Only the history transport is required here. The post transport may be absent.
            if (d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "Crossroads D1 History is disabled.");
            return await WithD1SessionAsync(
                observationOwner,
                cancellationToken,
                (current, token) => api.ReadD1HistoryAsync(
                    current,
                    d1HistoryTransport,
                    battle,
                    expectedContext,
                    afterStateVersion,
                    through,
                    token,
                    economic)).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a private QA session with only the post transport set. History reads and public
        /// admission reads then throw.
        /// </summary>
        internal static AlphaGoogleQaSession CreatePrivateQaSessionWithD1TransportCandidate(
            Uri origin,
            byte[] rootDer,
            string rootSha256,
            string leafSha256,
            CrossroadsD1TransportCapability capability)
        {
            if (capability == null) throw new ArgumentNullException(nameof(capability));
            AlphaGoogleQaSession created = CreatePrivateQaSession(
                origin,
                rootDer,
                rootSha256,
                leafSha256);
            created.d1Transport = capability;
            return created;
        }

        // The Post configuration and the History configuration remain separate.
        internal static AlphaGoogleQaSession CreatePrivateQaSessionWithD1TransportCandidate(
            Uri origin,
            byte[] rootDer,
            string rootSha256,
            string leafSha256,
            CrossroadsD1TransportCapability postCapability,
            CrossroadsD1TransportCapability historyCapability) =>
            CreateD1ComposedSession(
                postCapability,
                historyCapability,
                () =>
                {
                    // This origin check runs inside `createDependencies`, which
                    // `CreateD1ComposedSession` calls only after both capabilities have passed
                    // their null checks. A null capability is therefore reported before a wrong
                    // origin is.
                    if (!MatchesPrivateQaOrigin(origin))
                        throw new ArgumentException(
                            "The private TLS configuration is bound to the Windows QA origin.",
                            nameof(origin));
                    // Returns the pinned private client and the Windows sign-in delegate as the
                    // tuple the composer expects.
                    return
                    (
                        AlphaGoogleApiClient.CreatePrivateQaTransport(
                            rootDer,
                            rootSha256,
                            leafSha256),
                        new AlphaGoogleWindowsLogin().SignInAsync
                    );
                });

        /// <summary>
        /// Builds a public economic session with separate post and history transports over a public
        /// client for the given origin. No private origin check applies here.
        /// </summary>
        internal static AlphaGoogleQaSession CreatePublicEconomicD1Session(
            Uri origin,
            CrossroadsD1TransportCapability postCapability,
            CrossroadsD1TransportCapability historyCapability) =>
            CreateD1ComposedSession(
                postCapability,
                historyCapability,
                () =>
                (
                    AlphaGoogleApiClient.CreatePublicEconomicD1Transport(origin),
                    new AlphaGoogleWindowsLogin().SignInAsync
                ));

        /// <summary>
        /// Shared builder. It null-checks both capabilities, then calls the factory that creates
        /// the client and sign-in delegate, then sets both transports in the object initializer.
        /// </summary>
        private static AlphaGoogleQaSession CreateD1ComposedSession(
            CrossroadsD1TransportCapability? postCapability,
            CrossroadsD1TransportCapability? historyCapability,
            Func<(
                AlphaGoogleApiClient Client,
                Func<AlphaGoogleApiClient, string?, CancellationToken, Action?, Task<AlphaGoogleApiClient.AlphaSession>> SignIn
            )> createDependencies)
        {
            // Both checks run before `createDependencies`, so no client is created for an invalid
            // pair.
            if (postCapability == null)
                throw new ArgumentNullException(nameof(postCapability));
            if (historyCapability == null)
                throw new ArgumentNullException(nameof(historyCapability));
            (
                AlphaGoogleApiClient Client,
                Func<AlphaGoogleApiClient, string?, CancellationToken, Action?, Task<AlphaGoogleApiClient.AlphaSession>> SignIn
            ) dependencies = createDependencies();
            // The transports are assigned after the constructor runs. The new session has no
            // signed-in session yet, so nothing can use them before they are set.
            return new AlphaGoogleQaSession(
                dependencies.Client,
                dependencies.SignIn)
            {
                d1Transport = postCapability,
                d1HistoryTransport = historyCapability,
            };
        }

        /// <summary>
        /// Overload that forwards with no economic capability and no write dispatch.
        /// </summary>
        internal Task<CrossroadsD1TransportReply> SendD1Async(
            object observationOwner,
            CrossroadsD1RequestKind action,
            Guid key,
            Guid? battle,
            string? expectedContext,
            byte[] body,
            CancellationToken cancellationToken) => SendD1Async(
                observationOwner,
                action,
                key,
                battle,
                expectedContext,
                body,
                cancellationToken,
                null);

        /// <summary>
        /// Sends one D1 write of the given kind with its idempotency key, optional battle and
        /// expected context, through the post transport.
        /// </summary>
        internal async Task<CrossroadsD1TransportReply> SendD1Async(
            object observationOwner,
            CrossroadsD1RequestKind action,
            Guid key,
            Guid? battle,
            string? expectedContext,
            byte[] body,
            CancellationToken cancellationToken,
            AlphaGoogleApiClient.EconomicCapability? economic,
            CrossroadsD1WriteDispatch? dispatch = null)
        {
            // Only the post transport is required for writes.
            if (d1Transport == null)
                throw new InvalidOperationException(
                    "Crossroads D1 transport is disabled.");
            return await WithD1SessionAsync(
                observationOwner,
                cancellationToken,
                (current, token) => api.SendD1Async(
                    current,
                    d1Transport,
                    action,
                    key,
                    battle,
                    expectedContext,
                    body,
                    token,
                    economic,
                    dispatch)).ConfigureAwait(false);
        }

        // Reads the first or returning formation witness inside the
        // transaction-owned session boundary.
        internal Task<AlphaGoogleApiClient.EconomicCapability> ReadEconomicFormationAsync(
            object observationOwner,
            Guid startKey,
            AlphaGoogleApiClient.RequireEconomicPin externalAuthority,
            AlphaGoogleApiClient.EconomicCapability? previous,
            CancellationToken cancellationToken)
        {
            // Both transports must exist, although the formation witness itself is built by
            // `EconomicCapability`.
            if (d1Transport == null || d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "The private D1 transports are unavailable.");
            return WithD1SessionAsync(
                observationOwner,
                cancellationToken,
                (current, token) =>
                {
                    // This null check runs inside the session callback, so it fires only after the
                    // session slot has been claimed. `WithD1SessionAsync` then clears `busy` in
                    // its `finally`.
                    if (externalAuthority == null)
                        throw new ArgumentNullException(
                            nameof(externalAuthority));
                    // Admits a new or returning formation witness from the previous capability and
                    // start key. The PIN is obtained through the wrapper below.
                    return AlphaGoogleApiClient.EconomicCapability.AdmitEconomicFormationAsync(
                        api,
                        current,
                        previous,
                        startKey,
                        (account, owner, start, action, operationKey, battle) =>
                        {
                            // The session is checked before and after the external PIN callback,
                            // because that callback can run for a long time. A sign-out, disposal
                            // or expiry during it stops the formation before the PIN value is
                            // used.
                            RequireLiveD1Session(current);
                            string value = externalAuthority(
                                account,
                                owner,
                                start,
                                action,
                                operationKey,
                                battle);
                            RequireLiveD1Session(current);
                            return value;
                        },
                        token);
                });
        }

        /// <summary>
        /// Rebuilds an economic capability for an operation retained in the D1 journal. The PIN
        /// callback is wrapped with the same liveness checks as for a new formation.
        /// </summary>
        internal Task<AlphaGoogleApiClient.EconomicCapability> ReadRetainedEconomicFormationAsync(
            object observationOwner,
            AlphaCrossroadsD1OperationJournal journal,
            AlphaCrossroadsD1OperationJournal.Operation original,
            AlphaGoogleApiClient.RequireEconomicPin externalAuthority,
            CancellationToken cancellationToken)
        {
            if (d1Transport == null || d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "The private D1 transports are unavailable.");
            // Here the null check runs before the session slot is claimed, so a missing callback
            // never sets `busy`.
            if (externalAuthority == null)
                throw new ArgumentNullException(nameof(externalAuthority));
            return WithD1SessionAsync(
                observationOwner,
                cancellationToken,
                (current, token) =>
                    AlphaGoogleApiClient.EconomicCapability.RecoverEconomicFormationAsync(
                        api,
                        current,
                        journal,
                        original,
                        (account, owner, start, action, operationKey, battle) =>
                        {
                            // The same before-and-after liveness check as in the new-formation
                            // path, tied to the session captured for this slot.
                            RequireLiveD1Session(current);
                            string value = externalAuthority(
                                account,
                                owner,
                                start,
                                action,
                                operationKey,
                                battle);
                            RequireLiveD1Session(current);
                            return value;
                        },
                        token));
        }

        /// <summary>
        /// Throws unless `expected` is still the current session object, the instance is not
        /// disposed or awaiting reconciliation, and the session has not expired. Unlike
        /// `RequireCurrentD1Observation`, it does not refuse while `busy` is set, so it can be
        /// called from inside a session slot.
        /// </summary>
        private void RequireLiveD1Session(
            AlphaGoogleApiClient.AlphaSession expected)
        {
            lock (gate)
            {
                // `session` is compared by reference, so a fresh sign-in for the same account
                // fails this check.
                if (
                    disposed ||
                    reconciliationRequired ||
                    !ReferenceEquals(session, expected) ||
                    expected.ExpiresAt <= DateTimeOffset.UtcNow
                ) throw new InvalidOperationException(
                    "The authenticated D1 owner has changed.");
            }
        }

        // One transaction-owned duration/session.
        private async Task<T> WithD1SessionAsync<T>(
            object observationOwner,
            CancellationToken cancellationToken,
            Func<AlphaGoogleApiClient.AlphaSession, CancellationToken, Task<T>> send)
        {
            // Runs one callback as the sole operation on the current session. Under `gate` it
            // checks the owner, expiry and origin, then claims `busy` and captures the session. It
            // passes the linked token to `send` and releases the slot in `finally`.
            CancellationTokenSource? duration = null;
            // `captured` stays null when the admission check throws. The `finally` block uses that
            // to avoid clearing a `busy` flag that belongs to another operation.
            AlphaGoogleApiClient.AlphaSession? captured = null;
            try
            {
                lock (gate)
                {
                    // The observer must be the exact object the session was issued with. For
                    // example, a profile held from before a re-sign-in carries the old observer
                    // and is refused here.
                    if (
                        disposed ||
                        busy ||
                        reconciliationRequired ||
                        session == null ||
                        observationOwner == null ||
                        !ReferenceEquals(
                            observationOwner,
                            session.ObservationOwner) ||
                        session.ExpiresAt <= DateTimeOffset.UtcNow ||
                        !api.AcceptsD1SessionOrigin(session.ServiceOrigin)
                    ) throw new InvalidOperationException(
                        "Alpha Crossroads needs an authenticated Alpha session.");
                    // Linking to `lifetime` lets `Dispose` cancel the callback. Linking to the
                    // caller's token lets the caller cancel it.
                    duration = CancellationTokenSource
                        .CreateLinkedTokenSource(
                            lifetime.Token,
                            cancellationToken);
                    busy = true;
                    captured = session;
                }
                // The callback is started outside the lock, so its network work never holds
                // `gate`. It runs with the captured session, not with whatever `session` holds
                // later.
                Task<T> operation = send(
                    captured,
                    duration.Token);
                return await operation.ConfigureAwait(false);
            }
            finally
            {
                // The linked source is disposed before `busy` is cleared. A callback that outlives
                // this call would then see a disposed source rather than a live one.
                duration?.Dispose();
                lock (gate)
                {
                    // Only the call that claimed the slot releases it.
                    if (captured != null)
                    {
                        busy = false;
                        // If `Dispose` ran while this slot was busy, it skipped
                        // `ReleaseResources`, so the release happens here once the slot is free.
                        if (disposalCancellationCompleted) ReleaseResources();
                    }
                }
            }
        }

        /// <summary>
        /// Runs `release` under `gate` only while the same observer owns a live, undisposed session
        /// on an accepted origin. Otherwise it does nothing. Because `release` runs inside the
        /// lock, it must not block on another operation that needs `gate`.
        /// </summary>
        internal void ReleaseOwnedD1Reservation(
            object observationOwner,
            Action release)
        {
            lock (gate)
            {
                if (!disposed &&
                    session != null &&
                    ReferenceEquals(observationOwner, session.ObservationOwner) &&
                    api.AcceptsD1SessionOrigin(session.ServiceOrigin))
                    release();
            }
        }

        /// <summary>
        /// Returns the current session's account when the observer owns it and nothing is busy.
        /// Callers compare that account with their profile's. It throws while any operation holds
        /// `busy`, so it cannot be called from inside a session slot.
        /// </summary>
        internal Guid RequireCurrentD1Observation(object observationOwner)
        {
            lock (gate)
            {
                if (
                    disposed ||
                    busy ||
                    reconciliationRequired ||
                    session == null ||
                    observationOwner == null ||
                    !ReferenceEquals(
                        observationOwner,
                        session.ObservationOwner) ||
                    session.ExpiresAt <= DateTimeOffset.UtcNow ||
                    !api.AcceptsD1SessionOrigin(session.ServiceOrigin)
                ) throw new InvalidOperationException(
                    "The original authenticated QA session is unavailable.");
                return session.AccountId;
            }
        }

        /// <summary>
        /// Opens equipment access only when the client supports public equipment and both
        /// transports are configured. The journal is opened for the configured service origin, not
        /// for the session's.
        /// </summary>
        public EquipmentAccess OpenPublicEquipment()
        {
            if (!api.SupportsPublicEquipment || d1Transport == null ||
                d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "Equipment requires the admitted public session transport.");
            // The journal is bound to the configured service origin. RequireInFlightOwner then
            // admits only sessions with that same origin.
            return new EquipmentAccess(
                this,
                AlphaEquipmentOperationJournal.OpenForCurrentWindowsProfile(
                    AlphaServiceOrigin.Current));
        }

        /// <summary>
        /// Reports, without throwing, whether the profile belongs to the current live public
        /// session. It checks the account, the observer identity and that the origin matches the
        /// public D1 origin.
        /// </summary>
        public bool IsCurrentEquipmentProfile(AlphaGoogleQaProfile profile)
        {
            lock (gate)
            {
                return profile != null && profile.AccountId != Guid.Empty &&
                    !disposed && !reconciliationRequired && session != null &&
                    session.ExpiresAt > DateTimeOffset.UtcNow &&
                    api.SupportsPublicEquipment &&
                    AlphaGoogleApiClient.MatchesPublicD1Origin(session.ServiceOrigin) &&
                    profile.AccountId == session.AccountId &&
                    ReferenceEquals(
                        profile.ObservationOwner,
                        session.ObservationOwner);
            }
        }

        // QA-only proof bridge. The revocable route remains subordinate to the
        // captured session/session-termination tokens and lease lifetime.
        internal BoundF02Lease BindGoogleStartAdmission(
            IF02GoogleQaStartAdmission proof)
        {
            // No generation is required, so the lease binds to whichever F02 generation is current
            // or is created now.
            return BindGoogleAdmission(proof, null);
        }

        /// <summary>
        /// A snapshot admission must name a battle. An empty id is rejected before any session
        /// check.
        /// </summary>
        internal BoundF02Lease BindGoogleSnapshotAdmission(
            IF02GoogleQaSnapshotAdmission proof)
        {
            if (proof == null || proof.BattleId == Guid.Empty)
                throw new InvalidOperationException(
                    "A fresh Snapshot admission must identify a battle.");
            return BindGoogleAdmission(proof, null);
        }

        /// <summary>
        /// Binds a Google QA admission proof to the current session. It validates the proof,
        /// captures the current F02 generation token, and builds a `GoogleActionRoute` lease
        /// through `BindF02Lease`. It returns the lease only after the proof accepts binding.
        /// </summary>
        private BoundF02Lease BindGoogleAdmission(
            IF02GoogleQaAdmission proof,
            CancellationToken? requiredGeneration,
            Guid commandKey = default,
            byte[]? commandBody = null)
        {
            if (proof == null) throw new ArgumentNullException(nameof(proof));
            // The proof must implement exactly one action interface. For example, an object
            // implementing both Start and Snapshot counts 2 and is rejected.
            int actions =
                (proof is IF02GoogleQaStartAdmission ? 1 : 0) +
                (proof is IF02GoogleQaSnapshotAdmission ? 1 : 0) +
                (proof is IF02GoogleQaCommandAdmission ? 1 : 0);
            // A command proof also needs a non-empty key and a non-empty frozen body, because
            // `CommandOnlyHandler` compares requests against them.
            if (
                actions != 1 ||
                (proof is IF02GoogleQaCommandAdmission && (
                    commandKey == Guid.Empty ||
                    commandBody == null ||
                    commandBody.Length == 0))
            ) throw new InvalidOperationException(
                "A Google admission must identify exactly one action.");
            // The proof must carry ids, name the private QA origin, exactly match the fixed
            // profile hash value (ordinal comparison), have a cancellable live lifetime, be
            // unexpired, and report itself current.
            if (
                proof.OperationId == Guid.Empty ||
                proof.AccountId == Guid.Empty ||
                !MatchesPrivateQaOrigin(proof.ServiceOrigin) ||
                !string.Equals(
                    proof.ProfileSha256,
                    "45BF81FEACB6747A822A760AF7F2D8A84D343B430C36393BDC219BFA89B8DD52",
                    StringComparison.Ordinal) ||
                !proof.Lifetime.CanBeCanceled ||
                proof.Lifetime.IsCancellationRequested ||
                proof.ExpiresAt <= DateTimeOffset.UtcNow ||
                !proof.IsCurrent()
            ) throw new InvalidOperationException(
                "A verified current Google battle admission is required.");
            CancellationToken sessionToken;
            lock (gate)
            {
                // The proof's account must own the current live session. `MatchesF02Origin`
                // compares the session origin with the proof origin exactly.
                if (
                    disposed ||
                    busy ||
                    reconciliationRequired ||
                    session == null ||
                    session.AccountId != proof.AccountId ||
                    !MatchesF02Origin(
                        session.ServiceOrigin,
                        proof.ServiceOrigin) ||
                    session.ExpiresAt <= DateTimeOffset.UtcNow)
                    throw new InvalidOperationException(
                        "The admitted account does not own the current Alpha session.");
                // The first bind of a session creates the generation source. Later binds reuse it
                // until `RetireSession` replaces the session.
                f02SessionTermination ??=
                    new CancellationTokenSource();
                sessionToken = f02SessionTermination.Token;
                // Leases that bind snapshot or command follow-ups pass their own generation token.
                // A token from an earlier session's source differs from the current one and is
                // refused.
                if (
                    requiredGeneration is { } required &&
                    required != sessionToken
                ) throw new InvalidOperationException(
                    "The retained battle belongs to an earlier Google session.");
            }
            // The route clones the command body, so the caller can reuse its array afterwards.
            BoundF02Lease lease = BindF02Lease(
                proof.AccountId,
                new GoogleActionRoute(
                    this,
                    sessionToken,
                    proof,
                    commandKey,
                    commandBody));
            try
            {
                // `TryBindSession` is the proof's own single-bind gate. The lease must also still
                // be current after binding.
                if (proof.TryBindSession() && lease.IsCurrent()) return lease;
                throw new InvalidOperationException(
                    "The Google battle admission was already bound or expired.");
            }
            catch { lease.Dispose(); throw; }
        }

        /// <summary>
        /// Checks that the current live session belongs to `accountId`, captures it together with
        /// the owner and generation tokens, and builds a lease whose lifetime ends when any of
        /// them, or the route's own token, is cancelled.
        /// </summary>
        internal BoundF02Lease BindF02Lease(
            Guid accountId,
            IF02ClientQaAdmissionLease admittedRoute)
        {
            if (accountId == Guid.Empty)
                throw new ArgumentException(
                    "A confirmed Alpha account is required.",
                    nameof(accountId));
            if (admittedRoute == null)
                throw new ArgumentNullException(nameof(admittedRoute));
            AlphaGoogleApiClient.AlphaSession captured;
            CancellationToken ownerToken;
            CancellationToken sessionToken;
            // The session, the generation source and the owner token are read under one lock, so
            // all three belong to the same moment.
            lock (gate)
            {
                if (
                    disposed ||
                    busy ||
                    reconciliationRequired ||
                    session == null ||
                    session.AccountId != accountId ||
                    session.ExpiresAt <= DateTimeOffset.UtcNow
                ) throw new InvalidOperationException(
                    "No current confirmed Alpha session for this F02 route.");
                captured = session;
                f02SessionTermination ??=
                    new CancellationTokenSource();
                sessionToken = f02SessionTermination.Token;
                // Reading `lifetime.Token` is done under `gate` so that it happens before any
                // `ReleaseResources` call could dispose the source.
                ownerToken = lifetime.Token;
            }
            // The route checks run outside the lock because they call into the route, which may
            // itself read session state.
            CancellationToken routeToken = admittedRoute.Lifetime;
            // A route that cannot be cancelled could never be revoked, so it is refused, as is one
            // that is already cancelled or no longer current.
            if (
                !routeToken.CanBeCanceled ||
                routeToken.IsCancellationRequested ||
                !admittedRoute.IsCurrent()
            ) throw new InvalidOperationException(
                "A separate current and revocable F02 admission is required.");
            // The route's bearer must equal the captured access token exactly, which binds the
            // route to this session object rather than only to the account.
            if (
                !MatchesF02Origin(
                    captured.ServiceOrigin,
                    admittedRoute.ServiceOrigin) ||
                !string.Equals(
                    captured.AccessToken,
                    admittedRoute.Bearer,
                    StringComparison.Ordinal)
            ) throw new InvalidOperationException(
                "The confirmed Alpha session and F02 admission differ.");
            var lease = new BoundF02Lease(
                this,
                captured,
                admittedRoute,
                ownerToken,
                sessionToken,
                routeToken);
            // The lease is checked once more after construction, because its linked source may
            // already be cancelled or expired.
            if (lease.IsCurrent()) return lease;
            lease.Dispose();
            throw new InvalidOperationException(
                "The confirmed Alpha session and F02 admission differ.");
        }

        private static bool MatchesF02Origin(Uri expected, Uri? actual)
        {
            return actual != null && actual.IsAbsoluteUri && string.Equals(
                expected.AbsoluteUri,
                actual.AbsoluteUri,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the current session only while the given token belongs to the live generation
        /// source. A token from a retired generation gets null even after a new sign-in.
        /// </summary>
        private AlphaGoogleApiClient.AlphaSession? ReadCurrentF02Session(
            CancellationToken sessionToken)
        {
            lock (gate)
            {
                return !disposed &&
                    !reconciliationRequired &&
                    f02SessionTermination != null &&
                    f02SessionTermination.Token == sessionToken
                    ? session
                    : null;
            }
        }

        /// <summary>
        /// Reads the default formation. A null body and an empty key select a read.
        /// </summary>
        public Task<AlphaQaFormationSnapshot> ReadFormationAsync(
            CancellationToken cancellationToken) => FormationAsync(
                null,
                Guid.Empty,
                cancellationToken);

        /// <summary>
        /// Saves the default formation after validating and serialising the selection.
        /// </summary>
        public Task<AlphaQaFormationSnapshot> SaveFormationAsync(
            long expectedVersion,
            IReadOnlyList<AlphaQaFormationSlot> selection,
            Guid idempotencyKey,
            CancellationToken cancellationToken) => SaveFormationPresetCore(
                null,
                expectedVersion,
                selection,
                idempotencyKey,
                cancellationToken);

        public Task<AlphaQaFormationSnapshot> ReadFormationPresetAsync(
            string preset,
            CancellationToken token)
        {
            // Only the five listed preset names are accepted. Matching is exact and
            // case-sensitive, so "fire" is rejected.
            RequireFormationPreset(preset);
            return FormationAsync(null, Guid.Empty, token, preset: preset);
        }

        public Task<AlphaQaFormationSnapshot> SaveFormationPresetAsync(
            string preset,
            long expectedVersion,
            IReadOnlyList<AlphaQaFormationSlot> selection,
            Guid key,
            CancellationToken token)
        {
            RequireFormationPreset(preset);
            return SaveFormationPresetCore(preset, expectedVersion, selection, key, token);
        }

        private static void RequireFormationPreset(string preset)
        {
            if (preset != "Fire" && preset != "Water" && preset != "Wind" &&
                preset != "Light" && preset != "Dark") throw new ArgumentException(
                "preset");
        }

        private Task<AlphaQaFormationSnapshot> SaveFormationPresetCore(
            string? preset,
            long expectedVersion,
            IReadOnlyList<AlphaQaFormationSlot> selection,
            Guid idempotencyKey,
            CancellationToken cancellationToken)
        {
            // The expected version must lie in 0 to `long.MaxValue - 1`.
            if (expectedVersion < 0 || expectedVersion == long.MaxValue)
                throw new ArgumentOutOfRangeException(
                    nameof(expectedVersion));
            if (idempotencyKey == Guid.Empty)
                throw new ArgumentException(
                    "A save key is required.",
                    nameof(idempotencyKey));
            // Between one and five slots may be given, and empty slots are omitted.
            if (
                selection == null ||
                selection.Count < 1 ||
                selection.Count > 5
            ) throw new ArgumentException(
                "Select one to five owned units.",
                nameof(selection));
            // `guids` is indexed by slot. An empty Guid marks a free slot, which is how a second
            // entry for the same slot is detected.
            var guids = new Guid[5];
            var seenUnits = new HashSet<Guid>();
            foreach (AlphaQaFormationSlot item in selection)
            {
                // Each entry needs a slot in 0 to 4, a non-empty unit, a slot not used before and
                // a unit not used before. For example, two entries for slot 2, or the same unit in
                // slots 0 and 3, both throw.
                if (
                    item.SlotIndex is < 0 or >= 5 ||
                    item.UnitInstanceId == Guid.Empty ||
                    guids[item.SlotIndex] != Guid.Empty ||
                    !seenUnits.Add(item.UnitInstanceId)
                ) throw new ArgumentException(
                    "Invalid Alpha formation selection.",
                    nameof(selection));
                guids[item.SlotIndex] = item.UnitInstanceId;
            }
            // The JSON is written by hand in slot order, whatever order the input list has. For
            // version 7 with entries for slots 3 and 0, the output is
            // `{"expectedVersion":7,"selection":[{"slotIndex":0,...},{"slotIndex":3,...}]}`.
            var body = new StringBuilder(
                "{\"expectedVersion\":");
            body.Append(expectedVersion.ToString(
                CultureInfo.InvariantCulture)).Append(",\"selection\":[");
            int emitted = 0;
            for (int slot = 0; slot < 5; slot++)
            {
                if (guids[slot] == Guid.Empty) continue;
                // A comma is written before every emitted element except the first.
                if (emitted++ != 0) body.Append(',');
                body.Append("{\"slotIndex\":")
                    .Append(slot.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"unitInstanceId\":\"")
                    .Append(guids[slot].ToString("D"))
                    .Append("\"}");
            }
            body.Append("]}");
            // The body is sent as UTF-8 bytes, and the idempotency key makes a repeated save with
            // the same key a single save.
            return FormationAsync(
                Encoding.UTF8.GetBytes(body.ToString()),
                idempotencyKey,
                cancellationToken,
                preset: preset);
        }

        /// <summary>
        /// Runs one formation read (null body) or save, optionally for a preset. It checks under
        /// `gate` that no other operation is busy, but it does not set `busy` itself, so other
        /// operations are not blocked while it runs.
        /// </summary>
        private async Task<AlphaQaFormationSnapshot> FormationAsync(
            byte[]? body,
            Guid key,
            CancellationToken token,
            AlphaGoogleApiClient.AlphaSession? expectedOwner = null,
            string? preset = null)
        {
            CancellationTokenSource? operation = null;
            AlphaGoogleApiClient.AlphaSession current;
            try
            {
                lock (gate)
                {
                    // Cancellation is checked under the lock, before the session is validated.
                    token.ThrowIfCancellationRequested();
                    // `expectedOwner` lets an F02 lease require that the session it captured is
                    // still the current object. Other callers pass null and accept any current
                    // session.
                    if (
                        disposed ||
                        busy ||
                        reconciliationRequired ||
                        session == null ||
                        (expectedOwner != null &&
                            !ReferenceEquals(expectedOwner, session)) ||
                        session.ExpiresAt <= DateTimeOffset.UtcNow ||
                        !api.AcceptsD1SessionOrigin(session.ServiceOrigin)
                    ) throw new InvalidOperationException(
                        "There is no current Alpha formation session.");
                    current = session;
                    // Linked to `lifetime` so that disposal aborts the call. It is disposed in
                    // `finally` on every exit.
                    operation =
                        CancellationTokenSource.CreateLinkedTokenSource(
                            lifetime.Token,
                            token);
                }
                // A null body reads the formation; the client bounds each call by its own
                // formation deadline.
                Task<AlphaQaFormationSnapshot> task = preset == null
                    ? api.SendFormationAsync(
                        current,
                        body,
                        key,
                        operation.Token)
                    : api.SendFormationPresetAsync(
                        current,
                        body,
                        key,
                        preset,
                        operation.Token);
                return await task.ConfigureAwait(false);
            }
            finally
            {
                operation?.Dispose();
            }
        }

        /// <summary>
        /// Creates a new Pix QA order with the given intent key.
        /// </summary>
        internal Task<PixQaOrderReply> CreatePixQaOrderAsync(
            AlphaGoogleQaProfile profile,
            AlphaPixQaOrderJournal journal,
            Guid intentKey,
            CancellationToken token) =>
            ObservePixQaOrderAsync(profile, journal, intentKey, false, token);

        /// <summary>
        /// Asks the server again for the order held under the original key, instead of creating a
        /// new one.
        /// </summary>
        internal Task<PixQaOrderReply> RecoverPixQaOrderAsync(
            AlphaGoogleQaProfile profile,
            AlphaPixQaOrderJournal journal,
            Guid originalKey,
            CancellationToken token) =>
            ObservePixQaOrderAsync(profile, journal, originalKey, true, token);

        /// <summary>
        /// Uses `Monitor.Enter`/`Exit` by hand, because the lock must be released around the await
        /// and taken again after it, which a `lock` block cannot do. Under the lock it checks the
        /// owner, takes the journal lease and claims `busy`. It sends without the lock, then
        /// rechecks and records the reply under the lock.
        /// </summary>
        private async Task<PixQaOrderReply> ObservePixQaOrderAsync(
            AlphaGoogleQaProfile profile,
            AlphaPixQaOrderJournal journal,
            Guid key,
            bool recover,
            CancellationToken token)
        {
            // A null profile, a null journal or an empty account is refused before the lock is
            // taken.
            if (profile == null || journal == null || profile.AccountId == Guid.Empty)
                throw new InvalidOperationException(
                    "A current profile and Windows pixOrder journal are required.");

            // `claimed` tells the `finally` block whether this call owns `busy` and must clear it.
            // `lease` and `operation` are disposed there whatever the outcome.
            CancellationTokenSource? operation = null;
            AlphaGoogleApiClient.AlphaSession? expectedOwner = null;
            IDisposable? lease = null;
            bool claimed = false;

            try
            {
                // From here on, every exit must leave `gate` released. The `finally` block checks
                // `Monitor.IsEntered` to release it if a throw left it held.
                Monitor.Enter(gate);
                expectedOwner = session;
                // Busy is an occupied lifecycle, not a stable public observation.
                if (expectedOwner == null || busy)
                    throw new InvalidOperationException(
                        "The original QA session is no longer current.");
                // An expired session is retired here, and the call ends with an Unauthorized
                // exception.
                RequirePixOwner(expectedOwner, token);
                // The journal must belong to the same origin as the session, so orders are never
                // recorded under another origin.
                if (
                    profile.AccountId != expectedOwner.AccountId ||
                    !journal.Origin.Equals(expectedOwner.ServiceOrigin)
                ) throw new InvalidOperationException(
                        "Current profile and Windows pixOrder journal are required.");

                operation = CancellationTokenSource.CreateLinkedTokenSource(
                    lifetime.Token,
                    token);
                // Both a new order and a recovery hold the lease of the account's request key.
                lease = journal.AcquireAttempt(profile.AccountId, key);
                busy = true;
                claimed = true;
                // The lock is released before the network call, while `busy` keeps other
                // operations out.
                Monitor.Exit(gate);
                // A new order reserves its key in the journal before it is sent.
                Task<PixQaOrderReply> task = api.SendPixQaOrderAsync(
                    expectedOwner,
                    journal,
                    key,
                    recover,
                    operation.Token);

                // If this await throws, the gate is not held. The `finally` block re-enters it to
                // clear `busy`.
                PixQaOrderReply reply = await task.ConfigureAwait(false);
                // The lock is taken again for the post-reply recheck and the journal write.
                Monitor.Enter(gate);

                try
                {
                    // A sign-out, disposal or new session during the call, or expiry, abandons the
                    // reply here, and nothing is recorded.
                    RequirePixOwner(expectedOwner, token);
                    // The profile's observer must still be the one the session was issued with.
                    // Otherwise the reply is not recorded.
                    if (
                        !journal.Origin.Equals(expectedOwner.ServiceOrigin) ||
                        !ReferenceEquals(
                            profile.ObservationOwner,
                            expectedOwner.ObservationOwner)
                    ) throw new InvalidOperationException(
                        "The original QA session is no longer current.");
                    // A client-linked duration or caller cancellation must abandon late custody and omit its observation.
                    token.ThrowIfCancellationRequested();
                    operation.Token.ThrowIfCancellationRequested();
                }
                catch
                {
                    // Clears the claim and releases the lock here, so the `finally` block sees
                    // neither and does not clear or release a second time.
                    busy = false;
                    claimed = false;
                    if (disposalCancellationCompleted) ReleaseResources();
                    Monitor.Exit(gate);
                    throw;
                }

                // Written under the gate, after the recheck: the order, its state and any
                // receipt are recorded against the original key.
                journal.Record(
                    expectedOwner.AccountId,
                    key,
                    reply.OrderId,
                    reply.State,
                    reply.OperationId,
                    reply.ItemId);
                // After a recorded reply the slot is released under the same lock as the write,
                // and resources are freed if disposal completed meanwhile.
                busy = false;
                claimed = false;
                if (disposalCancellationCompleted) ReleaseResources();
                Monitor.Exit(gate);
                return reply;
            }
            finally
            {
                // Reached with the lock free and `claimed` true only when the send or its await
                // threw. The lock is re-entered to clear `busy`.
                if (claimed && !Monitor.IsEntered(gate)) Monitor.Enter(gate);
                // Reached with the lock held when a check or `AcquireAttempt` threw before the
                // lock was released. If the claim was never made, it only releases the lock.
                if (Monitor.IsEntered(gate))
                {
                    if (claimed)
                    {
                        busy = false;
                        if (disposalCancellationCompleted) ReleaseResources();
                    }
                    Monitor.Exit(gate);
                }

                // The token source and journal lease are disposed after the lock is released, on
                // every path.
                operation?.Dispose();
                lease?.Dispose();
            }
        }

        /// <summary>
        /// Callers hold `gate`. `RetireSession` takes it again, which is allowed because `Monitor`
        /// locks are re-entrant on the same thread. Cancellation is checked first, then identity,
        /// then expiry.
        /// </summary>
        private void RequirePixOwner(
            AlphaGoogleApiClient.AlphaSession expected,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (
                disposed ||
                reconciliationRequired ||
                !ReferenceEquals(session, expected)
            ) throw new InvalidOperationException(
                "The original QA session is no longer current.");

            // An expired session is retired, which clears it and cancels the F02 generation,
            // before Unauthorized is reported.
            if (expected.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                RetireSession();
                throw new AlphaGoogleQaException(
                    HttpStatusCode.Unauthorized,
                    false);
            }
        }

        /// <summary>
        /// The private QA transport serves the one configured service origin.
        /// </summary>
        public static bool MatchesPrivateQaOrigin(Uri? origin)
        {
            // Delegates to `AlphaServiceOrigin.Matches`. A null origin is passed through to that
            // check.
            return AlphaServiceOrigin.Matches(origin);
        }

        /// <summary>
        /// Public factory for the pinned private QA client. The origin is checked before the pinned
        /// transport is built.
        /// </summary>
        public static AlphaGoogleQaSession CreatePrivateQaSession(
            Uri origin,
            byte[] rootDer,
            string rootSha256,
            string leafSha256)
        {
            if (!MatchesPrivateQaOrigin(origin))
                throw new ArgumentException(
                    "The private TLS configuration is bound to the Windows QA origin.",
                    nameof(origin));
            // This instance has no D1 transports, so only the sign-in, profile, formation and Pix
            // paths can be used on it.
            return new AlphaGoogleQaSession(
                AlphaGoogleApiClient.CreatePrivateQaTransport(
                    rootDer,
                    rootSha256,
                    leafSha256),
                new AlphaGoogleWindowsLogin().SignInAsync);
        }

        public ScrollsAccess OpenPublicScrolls(byte[] playableCatalog)
        {
            // The catalog is configured on the client before the capability check, so it stays
            // applied even when the check then throws.
            api.ConfigureAlphaScrollCatalog(playableCatalog);
            // Scroll access needs public scroll support and both transports, and its journal is
            // opened for the configured origin.
            if (!api.SupportsPublicScrolls || d1Transport == null ||
                d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "Scrolls requires the admitted public session transport.");
            return new ScrollsAccess(
                this,
                AlphaScrollOperationJournal.OpenForCurrentWindowsProfile(
                    AlphaServiceOrigin.Current));
        }

        /// <summary>
        /// Reads whether auto battle is unlocked for the current public session. The answer stays
        /// bound to that session, as IsCurrentBattleAutomation checks.
        /// </summary>
        internal Task<AlphaGoogleApiClient.AutomationAccess> ReadPublicBattleAutomationAsync(
            object observationOwner,
            CancellationToken token)
        {
            if (d1Transport == null || d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "Public D1 transports unavailable.");
            // The answer carries the session it was read for. `IsCurrentBattleAutomation` later
            // checks that binding with `access.Matches`.
            return WithD1SessionAsync(
                observationOwner,
                token,
                (current, deadline) => api.ReadBattleAutomationAsync(
                    current,
                    d1HistoryTransport.Timeout,
                    deadline));
        }

        /// <summary>
        /// True only while the same observer owns an undisposed session, the access is unlocked,
        /// and it matches that session object's state.
        /// </summary>
        internal bool IsCurrentBattleAutomation(
            object observationOwner,
            AlphaGoogleApiClient.AutomationAccess access)
        {
            lock (gate)
            {
                return !disposed &&
                    !reconciliationRequired &&
                    session != null &&
                    ReferenceEquals(observationOwner, session.ObservationOwner) &&
                    access != null &&
                    access.Unlocked &&
                    access.Matches(session);
            }
        }

        /// <summary>
        /// Public constructor. It builds a default client for the origin and uses Windows sign-in,
        /// with no D1 transports.
        /// </summary>
        public AlphaGoogleQaSession(Uri origin)
            : this(new AlphaGoogleApiClient(origin), new AlphaGoogleWindowsLogin().SignInAsync)
        {
        }

        /// <summary>
        /// Shared constructor. Both dependencies are required, and the transports are left for the
        /// factories to set.
        /// </summary>
        internal AlphaGoogleQaSession(
            AlphaGoogleApiClient api,
            Func<AlphaGoogleApiClient, string?, CancellationToken, Action?, Task<AlphaGoogleApiClient.AlphaSession>> signIn)
        {
            this.api = api ?? throw new ArgumentNullException(nameof(api));
            this.signIn = signIn ?? throw new ArgumentNullException(nameof(signIn));
        }

        /// <summary>
        /// Signs in once. It redeems the invite through the delegate, reads the profile, and
        /// publishes the session under `gate` only if the instance is still live. On any failure it
        /// revokes an issued session. If redemption may have consumed the code without proof, it
        /// sets reconciliation.
        /// </summary>
        public async Task<AlphaGoogleQaProfile> SignInAsync(string? inviteCode, CancellationToken cancellationToken)
        {
            // `Begin` claims `busy`, so no other session operation can run while sign-in is in
            // progress.
            CancellationTokenSource operation = Begin(cancellationToken);
            AlphaGoogleApiClient.AlphaSession? issued = null;
            // Set by the delegate's callback once redemption starts. Afterwards a failure can no
            // longer be assumed to have left the code unused.
            bool attemptedRedemption = false;
            try
            {
                // Read without the lock. `busy`, claimed by `Begin`, keeps the other `Begin`-based
                // operations from changing it concurrently.
                if (session != null) throw new InvalidOperationException("An Alpha session is already active.");
                issued = await signIn(
                    api,
                    inviteCode,
                    operation.Token,
                    () => attemptedRedemption = true).ConfigureAwait(false);
                // A cancellation that arrives after issuance still goes to the catch block, which
                // revokes the issued session.
                operation.Token.ThrowIfCancellationRequested();
                // The profile is read with the new session before it is published. A profile
                // failure therefore leaves `session` null and the token is revoked.
                var profile = new AlphaGoogleQaProfile(
                    await api.ReadProfileAsync(issued, null, lifetime.Token, operation.Token).ConfigureAwait(false),
                    issued.ObservationOwner);
                lock (gate)
                {
                    // Disposal during sign-in turns into cancellation, and the catch block then
                    // revokes the session that was never published.
                    if (disposed) throw new OperationCanceledException(operation.Token);
                    operation.Token.ThrowIfCancellationRequested();
                    session = issued;
                }
                return profile;
            }
            catch (Exception error)
            {
                // An accepted code is consumed once even if its response vanished. Clean up the
                // unobserved token; only a proven unconsumed rejection permits an exact retry.
                if (issued != null)
                    try { await api.RevokeSessionAsync(issued, CancellationToken.None).ConfigureAwait(false); }
                    catch (AlphaGoogleApiClient.AlphaLoginRejectedException rejected) when (rejected.Status == HttpStatusCode.Unauthorized) { }
                    catch (Exception) { throw RequireReconciliation(); }
                // Once the POST started, timeout/cancellation/malformed response cannot prove
                // one-time consumption. Never reclassify it as a retryable definitive failure.
                else if (attemptedRedemption && !DefinitiveRejection(error))
                    throw RequireReconciliation();
                // A login or profile rejection is reported with its status and without
                // reconciliation. For example, a 403 from redemption becomes
                // `AlphaGoogleQaException(403, false)`. Other errors are rethrown unchanged.
                HttpStatusCode? status = GetStatus(error);
                if (status != null) throw new AlphaGoogleQaException((HttpStatusCode)status, false);
                throw;
            }
            finally { End(operation); }
        }

        /// <summary>
        /// Reads a profile page (after an optional cursor) for the active session. An expiry, or a
        /// 401 from the server, retires the session and is reported as Unauthorized.
        /// </summary>
        public async Task<AlphaGoogleQaProfile> ReadProfileAsync(Guid? after, CancellationToken cancellationToken)
        {
            CancellationTokenSource operation = Begin(cancellationToken);
            try
            {
                if (session == null) throw new InvalidOperationException("There is no active Alpha session.");
                // A session already known to be expired is retired before any request is made.
                if (session.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    RetireSession();
                    throw new AlphaGoogleQaException(HttpStatusCode.Unauthorized, false);
                }
                try
                {
                    // Passing `lifetime.Token` as well as the operation token lets the client tell
                    // disposal apart from caller cancellation.
                    AlphaGoogleApiClient.AlphaProfilePage page = await api.ReadProfileAsync(session, after, lifetime.Token, operation.Token).ConfigureAwait(false);
                    operation.Token.ThrowIfCancellationRequested();
                    return new AlphaGoogleQaProfile(page, session.ObservationOwner);
                }
                catch (AlphaGoogleApiClient.AlphaProfileRejectedException rejected)
                {
                    // Only 401 retires the session. Other profile rejections are reported with
                    // their status, and the session is kept.
                    if (rejected.Status == HttpStatusCode.Unauthorized) RetireSession();
                    throw new AlphaGoogleQaException(rejected.Status, false);
                }
                catch (Exception error) when (session.ExpiresAt <= DateTimeOffset.UtcNow && (error is InvalidOperationException || error is OperationCanceledException))
                {
                    // The filter is evaluated when the exception is caught. A timeout or invalid
                    // state that happens after expiry is therefore reported as Unauthorized rather
                    // than as its raw type.
                    RetireSession();
                    throw new AlphaGoogleQaException(HttpStatusCode.Unauthorized, false);
                }
            }
            finally { End(operation); }
        }

        /// <summary>
        /// Signs out. The session is detached locally before revocation, so it is unusable even if
        /// the server call fails.
        /// </summary>
        public async Task LogoutAsync(CancellationToken cancellationToken)
        {
            CancellationTokenSource operation = Begin(cancellationToken);
            try
            {
                AlphaGoogleApiClient.AlphaSession? active = RetireSession();
                // With no active session, logout is a no-op.
                if (active == null) return;
                // A 401 means the server no longer has the session and is reported with that
                // status. Any other failure leaves the server state unknown, so reconciliation is
                // required.
                try { await api.RevokeSessionAsync(active, operation.Token).ConfigureAwait(false); }
                catch (AlphaGoogleApiClient.AlphaLoginRejectedException rejected) when (rejected.Status == HttpStatusCode.Unauthorized)
                { throw new AlphaGoogleQaException(rejected.Status, false); }
                catch (Exception error) { throw RequireReconciliation(GetStatus(error)); }
            }
            finally { End(operation); }
        }

        /// <summary>
        /// Marks the instance disposed and cancels `lifetime`. It frees resources right away only
        /// if no operation holds `busy`; otherwise the finishing operation frees them. A second
        /// call returns at once.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                // `disposed` is set first and under the lock, so new operations are refused before
                // cancellation starts.
                disposed = true;
            }
            try
            {
                // Cancel runs outside the lock because it invokes registered callbacks
                // synchronously.
                lifetime.Cancel();
            }
            finally
            {
                lock (gate)
                {
                    disposalCancellationCompleted = true;
                    // A busy operation releases the resources itself on exit, because
                    // `disposalCancellationCompleted` is now true.
                    if (!busy) ReleaseResources();
                }
            }
        }

        /// <summary>
        /// Claims the single operation slot for the sign-in, profile and logout paths. Checks run
        /// in order: disposed throws `ObjectDisposedException`, busy throws
        /// `InvalidOperationException`, and pending reconciliation throws `AlphaGoogleQaException`.
        /// </summary>
        private CancellationTokenSource Begin(CancellationToken cancellationToken)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(AlphaGoogleQaSession));
                if (busy) throw new InvalidOperationException("An Alpha operation is already in progress.");
                if (reconciliationRequired) throw new AlphaGoogleQaException(null, true);
                // The returned source combines the caller's token with `lifetime`, and `End`
                // disposes it.
                CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
                busy = true;
                return operation;
            }
        }

        /// <summary>
        /// Releases the slot claimed by `Begin`. It must be called exactly once per `Begin`, which
        /// is why callers put it in `finally`.
        /// </summary>
        private void End(CancellationTokenSource operation)
        {
            operation.Dispose();
            lock (gate)
            {
                busy = false;
                if (disposalCancellationCompleted) ReleaseResources();
            }
        }

        /// <summary>
        /// Detaches the current session and the F02 generation source under the lock. Leases bound
        /// to that generation then become non-current, and `ReadCurrentF02Session` returns null for
        /// them.
        /// </summary>
        private AlphaGoogleApiClient.AlphaSession? RetireSession()
        {
            AlphaGoogleApiClient.AlphaSession? active;
            CancellationTokenSource? termination;
            lock (gate)
            {
                active = session;
                session = null;
                termination = f02SessionTermination;
                f02SessionTermination = null;
            }
            // Cancelled outside the lock, so registered callbacks, which Cancel runs
            // synchronously, do not run while `gate` is held.
            CancelF02Session(termination);
            return active;
        }

        /// <summary>
        /// Null is ignored. `AggregateException` from callbacks is swallowed, and the source is
        /// disposed in every case.
        /// </summary>
        private static void CancelF02Session(
            CancellationTokenSource? source)
        {
            if (source == null) return;
            try { source.Cancel(); }
            catch (AggregateException) { }
            finally { source.Dispose(); }
        }

        /// <summary>
        /// Called with `gate` held, after disposal, once no operation is busy. It disposes the
        /// client and `lifetime` and drops the session and generation source.
        /// </summary>
        private void ReleaseResources()
        {
            session = null;
            f02SessionTermination?.Dispose();
            f02SessionTermination = null;
            api.Dispose();
            lifetime.Dispose();
        }

        /// <summary>
        /// Sets the flag and returns the exception for the caller to throw, optionally carrying the
        /// HTTP status.
        /// </summary>
        private AlphaGoogleQaException RequireReconciliation(HttpStatusCode? status = null)
        {
            reconciliationRequired = true;
            return new AlphaGoogleQaException(status, true);
        }

        // Only a definitive login rejection proves the server code was not consumed.
        // Classify all other issuance errors as reconciliation.
        private static bool DefinitiveRejection(Exception error)
        {
            // Only these four statuses prove the code was not consumed. For example, 429 returns
            // true, while 500 or a timeout returns false and leads to reconciliation.
            if (error is AlphaGoogleApiClient.AlphaLoginRejectedException rejected)
                return rejected.Status is HttpStatusCode.BadRequest or
                    HttpStatusCode.Unauthorized or
                    HttpStatusCode.Forbidden or
                    HttpStatusCode.TooManyRequests;
            return false;
        }

        /// <summary>
        /// Extracts a status from login and profile rejections only. Anything else yields null.
        /// </summary>
        private static HttpStatusCode? GetStatus(Exception error) =>
            error switch
            {
                AlphaGoogleApiClient.AlphaLoginRejectedException login => login.Status,
                AlphaGoogleApiClient.AlphaProfileRejectedException profile => profile.Status,
                _ => null
            };

        /// <summary>
        /// Snapshot of wind campaign progress that answers only while its owning session and
        /// account are still current.
        /// </summary>
        public sealed class WindCampaignProgress
        {
            private readonly AlphaGoogleQaSession owner;
            private readonly object observationOwner;
            private readonly Guid account;
            private readonly AlphaGoogleApiClient.PublicD1AdmissionV2 snapshot;

            internal WindCampaignProgress(
                AlphaGoogleQaSession owner,
                AlphaGoogleQaProfile profile,
                AlphaGoogleApiClient.PublicD1AdmissionV2 snapshot)
            {
                this.owner = owner;
                observationOwner = profile.ObservationOwner;
                account = profile.AccountId;
                this.snapshot = snapshot;
            }

            /// <summary>
            /// Any ownership failure, including another operation holding `busy`, reads as false
            /// rather than throwing.
            /// </summary>
            private bool Current
            {
                get
                {
                    try { return owner.RequireCurrentD1Observation(observationOwner) == account; }
                    catch (InvalidOperationException) { return false; }
                }
            }

            /// <summary>
            /// A departed or busy session makes every floor report locked.
            /// </summary>
            public bool IsWindUnlocked(int floor) =>
                Current && snapshot.IsWindUnlocked(floor);

            public bool IsWindCleared(int floor) =>
                Current && snapshot.IsWindCleared(floor);
        }

        /// <summary>
        /// Equipment operations for one session. Reads are paged over the history transport, and
        /// writes are journaled under an account lease and sent over the post transport.
        /// </summary>
        public sealed class EquipmentAccess
        {
            private readonly AlphaGoogleQaSession owner;
            private readonly AlphaEquipmentOperationJournal journal;
            internal EquipmentAccess(
                AlphaGoogleQaSession owner,
                AlphaEquipmentOperationJournal journal)
            {
                // The journal must carry the public D1 origin, and both transports must exist. The
                // constructor refuses any other setup.
                if (owner == null || !owner.api.SupportsPublicEquipment ||
                    journal == null || !AlphaGoogleApiClient.MatchesPublicD1Origin(
                        journal.Origin) || owner.d1Transport == null ||
                    owner.d1HistoryTransport == null)
                    throw new InvalidOperationException(
                        "Equipment requires the public transport and separate custody.");
                this.owner = owner;
                this.journal = journal;
            }

            /// <summary>
            /// The profile is checked before and after the journal read, so a pending answer is not
            /// returned once the owner has changed.
            /// </summary>
            public bool HasPending(AlphaGoogleQaProfile profile)
            {
                RequireOwner(profile);
                using AlphaEquipmentOperationJournal.Lease lease =
                    journal.Acquire(profile.AccountId);
                AlphaEquipmentOperationJournal.Pending? pending = lease.Read();
                RequireOwner(profile);
                return pending != null;
            }

            /// <summary>
            /// Reads up to 16 pages inside one session slot and merges their items. Every page must
            /// report the same revision and gold as the first, otherwise the read fails.
            /// </summary>
            public Task<AlphaEquipmentInventory> ReadAsync(
                AlphaGoogleQaProfile profile,
                CancellationToken token)
            {
                RequireOwner(profile);
                return owner.WithD1SessionAsync(
                    profile.ObservationOwner,
                    token,
                    async (current, deadline) =>
                    {
                        var items = new List<AlphaEquipmentOwnedItem>();
                        Guid? cursor = null;
                        AlphaEquipmentInventory? first = null;
                        // The cap is 16 pages. A 17th page throws below rather than returning a
                        // partial inventory.
                        for (int page = 0; page < 16; page++)
                        {
                            AlphaEquipmentInventory reply = await owner.api
                                .ReadEquipmentAsync(
                                    current,
                                    cursor,
                                    owner.d1HistoryTransport!.Timeout,
                                    deadline)
                                .ConfigureAwait(false);
                            // `RequireInFlightOwner` reads the owner's fields directly, so it runs
                            // under the owner's lock. It also checks cancellation.
                            lock (owner.gate)
                            {
                                RequireInFlightOwner(current, profile, deadline);
                            }
                            // For example, a first page at revision 5 and a second at revision 6
                            // means the inventory changed between pages, so the read is abandoned.
                            if (first == null) first = reply;
                            else if (
                                reply.Revision != first.Revision ||
                                reply.Gold != first.Gold
                            ) throw new InvalidOperationException(
                                "Inventory changed while reading pages.");
                            items.AddRange(reply.Items);
                            // The merged result takes revision and gold from the first page and
                            // has no cursor.
                            if (!reply.HasMore)
                                return new AlphaEquipmentInventory(
                                    profile.AccountId,
                                    first.Revision,
                                    first.Gold,
                                    items.ToArray(),
                                    null,
                                    false);
                            cursor = reply.NextCursor;
                        }
                        throw new InvalidOperationException(
                            "Equipment inventory exceeds the current presentation bound.");
                    });
            }

            /// <summary>
            /// Reads up to 16 pages of victory battle ids. Unlike the inventory read, hitting the
            /// cap returns the ids so far with the next cursor and the last flag set to true.
            /// </summary>
            public Task<AlphaEquipmentVictories> ReadVictoriesAsync(
                AlphaGoogleQaProfile profile,
                CancellationToken token)
            {
                RequireOwner(profile);
                return owner.WithD1SessionAsync(
                    profile.ObservationOwner,
                    token,
                    async (current, deadline) =>
                    {
                        var all = new List<Guid>();
                        Guid? cursor = null;
                        for (int page = 0; page < 16; page++)
                        {
                            AlphaEquipmentVictories reply = await owner.api
                                .ReadEquipmentVictoriesAsync(
                                    current,
                                    cursor,
                                    owner.d1HistoryTransport!.Timeout,
                                    deadline)
                                .ConfigureAwait(false);
                            lock (owner.gate)
                            {
                                RequireInFlightOwner(current, profile, deadline);
                            }
                            all.AddRange(reply.BattleIds);
                            if (!reply.HasMore)
                                return new AlphaEquipmentVictories(
                                    profile.AccountId,
                                    all.ToArray(),
                                    null,
                                    false);
                            cursor = reply.NextCursor;
                        }
                        return new AlphaEquipmentVictories(
                            profile.AccountId,
                            all.ToArray(),
                            cursor,
                            true);
                    });
            }

            /// <summary>
            /// Reserves and sends a new victory claim for the battle (mode 0).
            /// </summary>
            public Task<AlphaEquipmentReceipt> ClaimVictoryAsync(
                AlphaGoogleQaProfile profile,
                Guid battle,
                CancellationToken token)
            {
                return SubmitAsync(
                    profile,
                    new AlphaEquipmentRequest(
                    "Victory",
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    battle),
                    0,
                    token);
            }

            /// <summary>
            /// Reserves and sends a new battle ping, which goes through the same journaled path as
            /// other new requests.
            /// </summary>
            public async Task<AlphaEquipmentReceipt> BattlePingAsync(
                AlphaGoogleQaProfile profile,
                Guid battle,
                CancellationToken token)
            {
                return await SubmitAsync(
                    profile,
                    new AlphaEquipmentRequest(
                        "BattlePing",
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        battle),
                    0,
                    token).ConfigureAwait(false);
            }

            public Task<AlphaEquipmentReceipt> AbandonBattleAsync(
                AlphaGoogleQaProfile profile,
                Guid battle,
                CancellationToken token) =>
                SubmitAsync(
                    profile,
                    new AlphaEquipmentRequest(
                        "AbandonBattle",
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        battle),
                    0,
                    token);

            /// <summary>
            /// Mode 3 resends the retained request, and only if it is a ping or an abandon for the
            /// same battle.
            /// </summary>
            public Task<AlphaEquipmentReceipt> RetryBattleLifecycleAsync(
                AlphaGoogleQaProfile profile,
                Guid battle,
                CancellationToken token) =>
                SubmitAsync(profile, null, 3, token, battle);

            /// <summary>
            /// Requests the victory choice preview as a new journaled request.
            /// </summary>
            public Task<AlphaEquipmentReceipt> PreviewVictoryAsync(
                AlphaGoogleQaProfile profile,
                Guid battle,
                CancellationToken token)
            {
                return SubmitAsync(
                    profile,
                    new AlphaEquipmentRequest(
                        "VictoryChoice",
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        battle),
                    0,
                    token);
            }

            /// <summary>
            /// Sells a victory item at a stated price against an expected revision.
            /// </summary>
            public Task<AlphaEquipmentReceipt> SellVictoryAsync(
                AlphaGoogleQaProfile profile,
                Guid battle,
                Guid item,
                long revision,
                int price,
                CancellationToken token)
            {
                return SubmitAsync(
                    profile,
                    new AlphaEquipmentRequest(
                        "SellVictory",
                        item,
                        null,
                        null,
                        revision,
                        price,
                        null,
                        battle),
                    0,
                    token);
            }

            public Task<AlphaEquipmentReceipt> EquipAsync(
                AlphaGoogleQaProfile profile,
                Guid item,
                Guid unit,
                long revision,
                CancellationToken token) => SubmitAsync(
                    profile,
                    new AlphaEquipmentRequest(
                        "Equip",
                        item,
                        unit,
                        null,
                        revision,
                        null,
                        null,
                        null),
                    0,
                    token);

            public Task<AlphaEquipmentReceipt> UnequipAsync(
                AlphaGoogleQaProfile profile,
                Guid unit,
                int slot,
                long revision,
                CancellationToken token) => SubmitAsync(
                    profile,
                    new AlphaEquipmentRequest(
                        "Unequip",
                        null,
                        unit,
                        slot,
                        revision,
                        null,
                        null,
                        null),
                    0,
                    token);

            public Task<AlphaEquipmentReceipt> EnhanceAsync(
                AlphaGoogleQaProfile profile,
                Guid item,
                long revision,
                int cost,
                CancellationToken token) => SubmitAsync(
                    profile,
                    new AlphaEquipmentRequest(
                        "Enhance",
                        item,
                        null,
                        null,
                        revision,
                        cost,
                        null,
                        null),
                    0,
                    token);

            public Task<AlphaEquipmentReceipt> RedeemAsync(
                AlphaGoogleQaProfile profile,
                string code,
                CancellationToken token) => SubmitAsync(
                    profile,
                    new AlphaEquipmentRequest(
                        "Code",
                        null,
                        null,
                        null,
                        null,
                        null,
                        code,
                        null),
                    0,
                    token);

            /// <summary>
            /// Mode 1 asks the server for the outcome of the retained request. The true flag passed
            /// to the client marks it as a recovery.
            /// </summary>
            public Task<AlphaEquipmentReceipt> RecoverAsync(
                AlphaGoogleQaProfile profile,
                CancellationToken token) => SubmitAsync(
                    profile,
                    null,
                    1,
                    token);

            /// <summary>
            /// Mode 2 resends the retained request with its original key, without the recovery
            /// flag.
            /// </summary>
            public Task<AlphaEquipmentReceipt> RetryOriginalAsync(
                AlphaGoogleQaProfile profile,
                CancellationToken token) => SubmitAsync(
                    profile,
                    null,
                    2,
                    token);

            /// <summary>
            /// Shared journaled write. Inside one session slot it takes the account lease and,
            /// under the owner's lock, either reserves a new request (mode 0) or reads the retained
            /// one (modes 1 to 3). It sends with the original key, then confirms the receipt after
            /// rechecking ownership.
            /// </summary>
            private Task<AlphaEquipmentReceipt> SubmitAsync(
                AlphaGoogleQaProfile profile,
                AlphaEquipmentRequest? request,
                int mode,
                CancellationToken token,
                Guid? lifecycleBattle = null)
            {
                // Cancellation and ownership are checked before the session slot is claimed.
                token.ThrowIfCancellationRequested();
                RequireOwner(profile);
                return owner.WithD1SessionAsync(
                    profile.ObservationOwner,
                    token,
                    async (current, deadline) =>
                    {
                        using AlphaEquipmentOperationJournal.Lease lease =
                            journal.Acquire(profile.AccountId);
                        AlphaEquipmentOperationJournal.Pending original;
                        lock (owner.gate)
                        {
                            RequireInFlightOwner(current, profile, deadline);
                            // Mode 0 writes the new request into the journal before sending, so a
                            // lost reply can be recovered with the same key. The other modes
                            // require a retained entry.
                            original = mode == 0
                                ? lease.Reserve(request!)
                                : (lease.Read() ?? throw new InvalidOperationException(
                                    "Original equipment operation missing."));
                            // For example, retrying battle B when the retained entry is an
                            // `Equip`, or a ping for battle A, is refused.
                            if (
                                mode == 3 && (
                                    lifecycleBattle is not { } expectedBattle ||
                                    original.Request.Battle != expectedBattle ||
                                    original.Request.Action is not ("BattlePing" or "AbandonBattle")))
                                throw new InvalidOperationException(
                                    "Only the original battle lifecycle request can be repeated here.");
                        }
                        AlphaEquipmentReceipt reply = await owner.api
                            .EquipmentActionAsync(
                                current,
                                original.Request,
                                original.Key,
                                mode == 1,
                                owner.d1Transport!.Timeout,
                                deadline)
                            .ConfigureAwait(false);
                        // The receipt is confirmed only if the same session and profile are still
                        // current. Otherwise the entry stays pending for recovery.
                        lock (owner.gate)
                        {
                            RequireInFlightOwner(current, profile, deadline);
                            lease.Confirm(original, reply);
                        }
                        return reply;
                    });
            }

            /// <summary>
            /// Throws unless the profile belongs to the current session. It fails while another
            /// operation is busy, so it is used outside session slots.
            /// </summary>
            private void RequireOwner(AlphaGoogleQaProfile profile)
            {
                if (
                    profile == null ||
                    owner.RequireCurrentD1Observation(profile.ObservationOwner) !=
                        profile.AccountId
                ) throw new InvalidOperationException(
                    "Equipment requires the current Alpha profile.");
            }

            /// <summary>
            /// In-flight ownership check. The session must still be the captured object, with the
            /// same observer and account, unexpired, and on the journal's origin.
            /// </summary>
            private void RequireInFlightOwner(
                AlphaGoogleApiClient.AlphaSession session,
                AlphaGoogleQaProfile profile,
                CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                if (
                    owner.disposed ||
                    owner.reconciliationRequired ||
                    !ReferenceEquals(owner.session, session) ||
                    !ReferenceEquals(
                        session.ObservationOwner,
                        profile.ObservationOwner) ||
                    session.AccountId != profile.AccountId ||
                    session.ExpiresAt <= DateTimeOffset.UtcNow ||
                    !session.ServiceOrigin.Equals(journal.Origin)
                ) throw new InvalidOperationException(
                    "The original equipment owner changed.");
            }
        }

        private sealed partial class GoogleActionRoute : IF02ClientQaAdmissionLease
        {
            /// <summary>
            /// Route for one Google admission proof, bound to one session generation token. Its
            /// bearer comes from the session, never from the proof.
            /// </summary>
            private readonly AlphaGoogleQaSession owner;
            private readonly CancellationToken generation;
            internal readonly IF02GoogleQaAdmission Proof;
            internal readonly Guid CommandKey;
            internal readonly byte[]? CommandBody;
            internal GoogleActionRoute(
                AlphaGoogleQaSession owner,
                CancellationToken generation,
                IF02GoogleQaAdmission proof,
                Guid commandKey,
                byte[]? commandBody)
            {
                this.owner = owner;
                this.generation = generation;
                Proof = proof;
                CommandKey = commandKey;
                // Cloned so that later changes to the caller's array cannot change what
                // `CommandOnlyHandler` will accept.
                CommandBody = commandBody == null
                    ? null
                    : (byte[])commandBody.Clone();
            }

            public Uri ServiceOrigin => Proof.ServiceOrigin;
            public DateTimeOffset ExpiresAt => Proof.ExpiresAt;
            public CancellationToken Lifetime => Proof.Lifetime;

            /// <summary>
            /// Current while this session generation is live and the proof is current and
            /// unexpired. Proof members that throw are read as "not current".
            /// </summary>
            public bool IsCurrent()
            {
                // The generation is checked first, so a retired session makes the route
                // non-current without consulting the proof.
                if (
                    generation.IsCancellationRequested ||
                    owner.ReadCurrentF02Session(generation) == null
                ) return false;
                try
                {
                    // All three proof conditions must hold at the moment of the call. Throws of
                    // the two listed types are turned into false.
                    return Proof.IsCurrent() &&
                        !Proof.Lifetime.IsCancellationRequested &&
                        Proof.ExpiresAt > DateTimeOffset.UtcNow;
                }
                catch (Exception error) when (
                    error is InvalidOperationException or OperationCanceledException
                )
                {
                    return false;
                }
            }
            /// <summary>
            /// Returns the live session's access token only while the route is current. A
            /// generation change between the two reads throws instead of returning null.
            /// </summary>
            public string Bearer
            {
                get
                {
                    if (!IsCurrent()) throw new InvalidOperationException(
                        "The Start admission ended.");
                    return owner.ReadCurrentF02Session(generation)?.AccessToken ??
                        throw new InvalidOperationException(
                            "The Alpha session changed.");
                }
            }
        }

        /// <summary>
        /// Restricts the pinned transport to stage discovery (GET) and one battle Start (POST),
        /// whose idempotency key must consume the Start proof. If a Start confirmation is armed,
        /// the body must also match it byte for byte.
        /// </summary>
        private sealed class StartOnlyHandler : DelegatingHandler
        {
            private readonly BoundF02Lease lease;
            private readonly IF02GoogleQaStartAdmission proof;

            internal StartOnlyHandler(
                HttpMessageHandler pinned,
                BoundF02Lease lease,
                IF02GoogleQaStartAdmission proof) : base(pinned)
            {
                this.lease = lease;
                this.proof = proof;
            }

            protected override async Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request,
                CancellationToken cancellationToken)
            {
                using CancellationTokenSource linked =
                    CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        lease.Lifetime);
                // The linked token also ends when the lease's lifetime ends, so the request is
                // refused before anything is checked.
                linked.Token.ThrowIfCancellationRequested();
                if (!lease.IsCurrent()) throw new InvalidOperationException(
                    "The Google Start admission ended.");
                // GET `/api/v3/pve/stages` passes without using up the admission. Everything else
                // must be the single Start.
                if (!(
                    request.Method == HttpMethod.Get &&
                    request.RequestUri!.AbsolutePath ==
                        "/api/v3/pve/stages"
                ))
                {
                    // A Start must be a POST to `/api/v3/pve/battles` that carries an
                    // Idempotency-Key header.
                    if (
                        request.Method != HttpMethod.Post ||
                        request.RequestUri!.AbsolutePath !=
                        "/api/v3/pve/battles" ||
                        !request.Headers.TryGetValues(
                            "Idempotency-Key",
                            out IEnumerable<string>? keys)
                    ) throw new InvalidOperationException(
                        "The Google admission only permits discovery and one Start.");
                    using var values = keys.GetEnumerator();
                    // Exactly one header value is accepted, and it must be a non-empty Guid in "D"
                    // format. A second value, or a value like "{...}" in braces, is refused.
                    if (
                        !values.MoveNext() ||
                        !Guid.TryParseExact(
                            values.Current,
                            "D",
                            out Guid key) ||
                        key == Guid.Empty ||
                        values.MoveNext()
                    ) throw new InvalidOperationException(
                        "This Start needs its own unused admission.");
                    // Start wire content stays local; only the verified
                    // proof may pass the body/key bridge to the decorated handler.
                    ConfirmedStart? attempt = lease.StartConfirmation;
                    // Without an armed confirmation, the proof itself consumes the key, so each
                    // key starts at most one battle.
                    if (attempt == null)
                    {
                        if (!lease.IsCurrent() || !proof.TryConsumeStart(key))
                            throw new InvalidOperationException(
                                "This Start needs its own unused admission.");
                    }
                    else
                    {
                        // With a confirmation, the body must be a byte array of the confirmed
                        // length before it is read. This avoids reading an unexpected content
                        // type.
                        if (
                            request.Content?.GetType() !=
                                typeof(ByteArrayContent) ||
                            !attempt.AllowsLength(
                                request.Content.Headers.ContentLength)
                        ) throw new InvalidOperationException(
                            "The Google Start content differs from its confirmation.");
                        byte[] actual = await request.Content
                            .ReadAsByteArrayAsync()
                            .ConfigureAwait(false);
                        // Reading the content awaited, so the lease is rechecked before the key is
                        // consumed.
                        if (!lease.IsCurrent())
                            throw new InvalidOperationException(
                                "The Google Start admission ended.");
                        // `Consume` compares the body bytes and consumes the proof under the
                        // confirmation's lock, and it keeps a copy for recovery.
                        attempt.Consume(
                            proof,
                            key,
                            actual,
                            linked.Token);
                    }
                }
                // The request is sent with the linked token, so lease termination cancels it in
                // flight.
                HttpResponseMessage reply = await base
                    .SendAsync(request, linked.Token)
                    .ConfigureAwait(false);
                // A reply that arrives after the lease ended is disposed and reported as
                // cancellation, so a stale response is never returned.
                if (
                    !lease.IsCurrent() ||
                    linked.IsCancellationRequested
                )
                {
                    reply.Dispose();
                    throw new OperationCanceledException(linked.Token);
                }
                return reply;
            }
        }

        /// <summary>
        /// Holds the exact Start body confirmed for one account and key. After the handler hands
        /// the body off, it keeps a copy so an uncertain Start can later be matched by hash.
        /// </summary>
        internal sealed class ConfirmedStart : IDisposable
        {
            /// <summary>
            /// `expected` holds the body awaiting hand-off and `handedOff` holds the body that was
            /// sent. `sealedForRecovery` stops further hand-off, and a pending uncertain Start
            /// needs both the seal and a handed-off body.
            /// </summary>
            private byte[]? expected;
            private byte[]? handedOff;
            private bool sealedForRecovery;
            private bool disposed;
            private readonly object gate = new object();
            /// <summary>
            /// Cancelled and disposed by `Dispose`. Its token is exposed as `Lifetime`.
            /// </summary>
            private readonly CancellationTokenSource custody =
                new CancellationTokenSource();

            internal ConfirmedStart(Guid account, Guid key, byte[] body)
            {
                Account = account;
                Key = key;
                // Cloned so that the confirmation does not follow later edits to the caller's
                // array.
                expected = (byte[])body.Clone();
                Lifetime = custody.Token;
            }

            internal Guid Account { get; }
            internal Guid Key { get; }
            internal CancellationToken Lifetime { get; }

            /// <summary>
            /// False once the body has been handed off or sealed, because `expected` is then null.
            /// </summary>
            internal bool AllowsLength(long? length)
            {
                lock (gate)
                {
                    return expected != null && length == expected.Length;
                }
            }

            /// <summary>
            /// Hands off a Start at most once. The proof's account, the key and the bytes must
            /// match, and the proof must accept consumption. The bytes are compared before the
            /// proof is consumed, so a mismatched body does not use up the admission.
            /// </summary>
            internal void Consume(
                IF02GoogleQaStartAdmission proof,
                Guid key,
                byte[] actual,
                CancellationToken token)
            {
                lock (gate)
                {
                    token.ThrowIfCancellationRequested();
                    if (
                        disposed ||
                        sealedForRecovery ||
                        handedOff != null ||
                        proof.AccountId != Account ||
                        key != Key ||
                        !EqualBytes(expected, actual) ||
                        !proof.TryConsumeStart(key)
                    ) throw new InvalidOperationException(
                        "The Google Start differs from its live confirmation.");
                    // The sent copy is kept for recovery, and `expected` is cleared so a second
                    // hand-off fails.
                    handedOff = (byte[])actual.Clone();
                    expected = null;
                }
            }

            /// <summary>
            /// Freezes the confirmation. No further hand-off is accepted, and an already handed-off
            /// body becomes pending recovery.
            /// </summary>
            internal void SealUncertain()
            {
                lock (gate)
                {
                    sealedForRecovery = true;
                    expected = null;
                }
            }

            /// <summary>
            /// Pending only when the confirmation has been sealed, a body was actually handed off,
            /// and it is not disposed.
            /// </summary>
            internal bool IsPending
            {
                get
                {
                    lock (gate)
                        return !disposed &&
                            sealedForRecovery &&
                            handedOff != null;
                }
            }

            /// <summary>
            /// Returns a copy, so callers cannot alter the retained body.
            /// </summary>
            internal byte[] CopyBody()
            {
                lock (gate)
                {
                    if (!IsPending)
                        throw new InvalidOperationException(
                            "No uncertain Google Start is in custody.");
                    return (byte[])handedOff!.Clone();
                }
            }

            /// <summary>
            /// Compares the SHA-256 of the handed-off body, written as uppercase hex without
            /// dashes, with `sha256` by ordinal comparison. A lowercase hex value of the same hash
            /// therefore does not match, and any length other than 64 is rejected before hashing.
            /// </summary>
            internal bool Matches(
                Guid account,
                Guid key,
                string? sha256)
            {
                lock (gate)
                {
                    if (
                        !IsPending ||
                        account != Account ||
                        key != Key ||
                        sha256 == null ||
                        sha256.Length != 64
                    ) return false;
                    using SHA256 hash = SHA256.Create();
                    return string.Equals(
                        BitConverter.ToString(hash.ComputeHash(
                            handedOff!)).Replace("-", ""),
                        sha256,
                        StringComparison.Ordinal);
                }
            }

            /// <summary>
            /// Null or different-length inputs are never equal. Otherwise it compares byte by byte.
            /// </summary>
            private static bool EqualBytes(byte[]? first, byte[]? second)
            {
                if (
                    first == null ||
                    second == null ||
                    first.Length != second.Length
                ) return false;
                for (int index = 0; index < first.Length; index++)
                    if (first[index] != second[index]) return false;
                return true;
            }

            /// <summary>
            /// Clears both bodies and cancels `Lifetime`. Repeated calls return after the first.
            /// </summary>
            public void Dispose()
            {
                lock (gate)
                {
                    if (disposed) return;
                    disposed = true;
                    expected = null;
                    handedOff = null;
                }
                try { custody.Cancel(); }
                finally { custody.Dispose(); }
            }
        }

        /// <summary>
        /// Binds one F02 route to a captured session. Its lifetime ends on disposal, session
        /// retirement, route revocation or the earlier of the session and proof expiry. It also
        /// records which Start, Snapshot or Command it admits.
        /// </summary>
        internal sealed class BoundF02Lease : IF02ClientQaAdmissionLease, IDisposable
        {
            private readonly AlphaGoogleQaSession owner;
            private readonly CancellationToken sessionToken;
            private readonly CancellationToken routeToken;
            /// <summary>
            /// Set to null by `Dispose`. Every check reads it once into a local so that a
            /// concurrent `Dispose` cannot change it mid-check.
            /// </summary>
            private IF02ClientQaAdmissionLease? route;
            private CancellationTokenSource? termination;
            /// <summary>
            /// First formation read by a Start lease. `ConfirmPreparedFormationAsync` later
            /// requires the saved formation to be unchanged.
            /// </summary>
            private AlphaQaFormationSnapshot? preparedFormation;
            /// <summary>
            /// Battle of a snapshot admission. It stays empty for other routes, so
            /// `BindCommandAdmission` fails on them.
            /// </summary>
            private readonly Guid snapshotBattle;
            private readonly Guid commandOwner;
            /// <summary>
            /// Goes from 0 to 1 when the single command is handed off. It is changed only by
            /// `Interlocked`.
            /// </summary>
            private int commandHandedOff;
            private readonly Guid startOwner;
            private ConfirmedStart? confirmedStart;

            internal bool HasTypedStart =>
                route is GoogleActionRoute actionRoute &&
                actionRoute.Proof is IF02GoogleQaStartAdmission;

            /// <summary>
            /// Arms the one allowed Start confirmation for a current Start lease with a non-empty
            /// key and body. A second call fails.
            /// </summary>
            internal ConfirmedStart ArmStart(Guid key, byte[] body)
            {
                if (
                    !(route is GoogleActionRoute actionRoute) ||
                    actionRoute.Proof
                        is not IF02GoogleQaStartAdmission proof ||
                    !IsCurrent() ||
                    proof.AccountId != startOwner ||
                    key == Guid.Empty ||
                    body == null ||
                    body.Length == 0
                ) throw new InvalidOperationException(
                    "A current Google Start confirmation is required.");
                var created = new ConfirmedStart(
                    startOwner,
                    key,
                    body);
                // Only the first concurrent caller installs its confirmation. The loser disposes
                // its own copy and throws.
                if (Interlocked.CompareExchange(
                    ref confirmedStart,
                    created,
                    null) == null) return created;
                created.Dispose();
                throw new InvalidOperationException(
                    "This Google Start was already confirmed.");
            }

            internal ConfirmedStart? StartConfirmation =>
                Volatile.Read(ref confirmedStart);

            /// <summary>
            /// Reports the command owner only after a command has been handed off, and empty
            /// before.
            /// </summary>
            internal Guid HandedOffCommandOwner =>
                Volatile.Read(ref commandHandedOff) == 1
                    ? commandOwner
                    : Guid.Empty;

            /// <summary>
            /// The proof must be this route's own proof, the lease must be current, and the proof
            /// must accept consumption, before the one-time flag is set. A repeat call returns
            /// false at the flag.
            /// </summary>
            internal bool TryHandoffCommand(
                IF02GoogleQaCommandAdmission proof)
            {
                if (
                    !(route is GoogleActionRoute actionRoute) ||
                    actionRoute.Proof != proof ||
                    !IsCurrent() ||
                    !proof.TryConsumeCommand(proof.BattleId)
                ) return false;
                return Interlocked.CompareExchange(
                    ref commandHandedOff,
                    1,
                    0) == 0;
            }

            internal BoundF02Lease(
                AlphaGoogleQaSession owner,
                AlphaGoogleApiClient.AlphaSession captured,
                IF02ClientQaAdmissionLease route,
                CancellationToken ownerToken,
                CancellationToken sessionToken,
                CancellationToken routeToken)
            {
                this.owner = owner;
                this.sessionToken = sessionToken;
                this.routeToken = routeToken;
                startOwner = captured.AccountId;
                ServiceOrigin = captured.ServiceOrigin;
                this.route = route;
                // A snapshot proof records its battle, so command binding can later require the
                // same one.
                if (route is GoogleActionRoute start &&
                    start.Proof is IF02GoogleQaSnapshotAdmission snapshot)
                    snapshotBattle = snapshot.BattleId;
                if (route is GoogleActionRoute command &&
                    command.Proof is IF02GoogleQaCommandAdmission)
                    commandOwner = captured.AccountId;
                // The lease ends at whichever comes first. For example, a session expiring at
                // 10:30 with a proof expiring at 10:05 gives 10:05.
                DateTimeOffset proofEnds = route.ExpiresAt;
                ExpiresAt = captured.ExpiresAt <= proofEnds
                    ? captured.ExpiresAt
                    : proofEnds;
                // Any of the owner, generation and route tokens cancels the lease.
                termination = CancellationTokenSource
                    .CreateLinkedTokenSource(
                        ownerToken,
                        sessionToken,
                        routeToken);
                Lifetime = termination.Token;
                // `CancelAfter` takes at most `int.MaxValue` milliseconds, about 24.8 days. A
                // longer remaining time sets no timer, and expiry is then enforced by the
                // `ExpiresAt` checks in `IsCurrent`. An already passed time cancels at once.
                TimeSpan remaining = ExpiresAt - DateTimeOffset.UtcNow;
                if (remaining.TotalMilliseconds <= int.MaxValue)
                    termination.CancelAfter(
                        remaining > TimeSpan.Zero
                            ? remaining
                            : TimeSpan.Zero);
            }

            public Uri ServiceOrigin { get; }
            public DateTimeOffset ExpiresAt { get; }
            public CancellationToken Lifetime { get; }

            /// <summary>
            /// Returns the two unit ids in slot order. For a Start lease, the first read is also
            /// kept for later confirmation.
            /// </summary>
            internal async Task<IReadOnlyList<Guid>>
                ReadOrderedFormationIdsAsync(CancellationToken token)
            {
                AlphaQaFormationSnapshot current =
                    await ReadCurrentFormationAsync(token)
                        .ConfigureAwait(false);
                if (
                    route is GoogleActionRoute actionRoute &&
                    actionRoute.Proof
                        is IF02GoogleQaStartAdmission
                )
                {
                    // Only the first read is stored. A later read must match it, so a formation
                    // changed between reads is refused.
                    AlphaQaFormationSnapshot? raced =
                        Interlocked.CompareExchange(
                            ref preparedFormation,
                            current,
                            null);
                    if (raced != null)
                        RequireSameFormation(raced, current);
                }
                return Array.AsReadOnly(new[]
                {
                    current.Selection[0].UnitInstanceId,
                    current.Selection[1].UnitInstanceId
                });
            }

            /// <summary>
            /// Fails if no formation was prepared, or if the current saved formation differs in
            /// version or in either slot.
            /// </summary>
            internal async Task ConfirmPreparedFormationAsync(
                CancellationToken token)
            {
                AlphaQaFormationSnapshot? expected = Volatile.Read(
                    ref preparedFormation);
                if (expected == null)
                    throw new InvalidOperationException(
                        "The Google battle has no confirmed formation.");
                RequireSameFormation(
                    expected,
                    await ReadCurrentFormationAsync(token)
                        .ConfigureAwait(false));
            }

            /// <summary>
            /// Compares the version and both slots. Both snapshots already hold exactly two
            /// entries, as `ReadCurrentFormationAsync` enforces.
            /// </summary>
            private static void RequireSameFormation(
                AlphaQaFormationSnapshot expected,
                AlphaQaFormationSnapshot current)
            {
                bool Matches(int index) =>
                    expected.Selection[index].SlotIndex ==
                        current.Selection[index].SlotIndex &&
                    expected.Selection[index].UnitInstanceId ==
                        current.Selection[index].UnitInstanceId;
                if (
                    current.Version == expected.Version &&
                    Matches(0) &&
                    Matches(1)
                ) return;
                throw new InvalidOperationException(
                    "The saved formation changed. Review it before starting the battle.");
            }

            /// <summary>
            /// Reads the default formation with the session this lease is bound to, as the required
            /// owner. It then checks that the lease and generation survived the read, and that the
            /// saved formation has exactly two distinct units in ascending slots.
            /// </summary>
            private async Task<AlphaQaFormationSnapshot>
                ReadCurrentFormationAsync(CancellationToken token)
            {
                CancellationTokenSource? all = null;
                try
                {
                    token.ThrowIfCancellationRequested();
                    // Snapshot and command routes may not read formations. A route that is not a
                    // `GoogleActionRoute` is not refused here.
                    if (
                        route is GoogleActionRoute actionRoute &&
                        actionRoute.Proof
                            is not IF02GoogleQaStartAdmission
                    ) throw new InvalidOperationException(
                        "Only a Google Start admission permits formation reads.");
                    AlphaGoogleApiClient.AlphaSession? bound =
                        owner.ReadCurrentF02Session(sessionToken);
                    if (bound == null || !IsCurrent()) throw new InvalidOperationException(
                        "The bound F02 session is no longer current.");
                    all = CancellationTokenSource.CreateLinkedTokenSource(
                        token,
                        Lifetime);
                    // Passing `bound` makes `FormationAsync` refuse if the current session is no
                    // longer that exact object.
                    AlphaQaFormationSnapshot reply = await owner
                        .FormationAsync(null, Guid.Empty, all.Token, bound)
                        .ConfigureAwait(false);
                    all.Token.ThrowIfCancellationRequested();
                    // The session is reread and compared by reference, so a re-sign-in during the
                    // read is detected even for the same account.
                    if (
                        !IsCurrent() ||
                        !ReferenceEquals(
                            bound,
                            owner.ReadCurrentF02Session(sessionToken))
                    ) throw new InvalidOperationException(
                        "The bound F02 session changed during the formation read.");
                    IReadOnlyList<AlphaQaFormationSlot> selection =
                        reply.Selection;
                    // Version 0 means nothing is saved yet, and any count other than two is
                    // refused.
                    if (
                        reply.Version <= 0 ||
                        selection.Count != 2
                    ) throw new InvalidOperationException(
                        "F02 requires a saved formation with exactly two units.");
                    AlphaQaFormationSlot first = selection[0];
                    AlphaQaFormationSlot second = selection[1];
                    // The bounds and the ordering check together keep both slots within 0 to 4.
                    // For example, slots 1 and 3 pass, while 3 and 1, or 2 and 2, fail.
                    if (
                        first.SlotIndex < 0 ||
                        second.SlotIndex >= 5 ||
                        first.SlotIndex >= second.SlotIndex ||
                        first.UnitInstanceId == Guid.Empty ||
                        second.UnitInstanceId == Guid.Empty ||
                        first.UnitInstanceId == second.UnitInstanceId
                    ) throw new InvalidOperationException(
                        "F02 requires distinct owned units in confirmed slot order.");
                    return reply;
                }
                finally
                {
                    all?.Dispose();
                }
            }

            /// <summary>
            /// Returns the access token only when the route's bearer still equals it and the
            /// session object is unchanged across the check.
            /// </summary>
            public string Bearer
            {
                get
                {
                    IF02ClientQaAdmissionLease? proof = route;
                    if (proof != null && IsCurrent())
                    {
                        AlphaGoogleApiClient.AlphaSession? authenticated =
                            owner.ReadCurrentF02Session(sessionToken);
                        if (
                            authenticated != null &&
                            string.Equals(
                                authenticated.AccessToken,
                                proof.Bearer,
                                StringComparison.Ordinal) &&
                            IsCurrent() &&
                            ReferenceEquals(
                                owner.ReadCurrentF02Session(sessionToken),
                                authenticated)
                        ) return authenticated.AccessToken;
                    }
                    throw new InvalidOperationException(
                        "The bound F02 session is no longer current.");
                }
            }

            // The same retained Battle needs a fresh, unused Snapshot admission.
            internal BoundF02Lease BindSnapshotAdmission(
                IF02GoogleQaSnapshotAdmission proof,
                Guid retainedBattle)
            {
                // The new proof must name `retainedBattle`. If this lease is itself a snapshot
                // lease, that battle must also equal this lease's own battle.
                if (
                    retainedBattle == Guid.Empty ||
                    proof == null ||
                    proof.BattleId != retainedBattle ||
                    !(
                        route is not GoogleActionRoute actionRoute ||
                        !(actionRoute.Proof
                            is IF02GoogleQaSnapshotAdmission retained) ||
                        retained.BattleId == retainedBattle
                    )
                ) throw new InvalidOperationException(
                    "The Snapshot admission must match the retained Google battle.");
                // Passes this lease's generation token, so the new binding is refused if the
                // session has changed since.
                return owner.BindGoogleAdmission(
                    proof,
                    sessionToken);
            }

            /// <summary>
            /// Allowed only on a snapshot lease for the same battle. The key and frozen body become
            /// the single accepted command request.
            /// </summary>
            internal BoundF02Lease BindCommandAdmission(
                IF02GoogleQaCommandAdmission proof,
                Guid battle,
                Guid key,
                byte[] frozenBody)
            {
                if (
                    battle == Guid.Empty ||
                    battle != snapshotBattle ||
                    proof == null ||
                    proof.BattleId != battle
                ) throw new InvalidOperationException(
                    "The Command admission must match the authenticated Snapshot.");
                return owner.BindGoogleAdmission(
                    proof,
                    sessionToken,
                    key,
                    frozenBody);
            }

            /// <summary>
            /// Builds the pinned private F02 handler for this origin and wraps it in the handler
            /// for the admitted action. A plain route gets the unwrapped pinned handler.
            /// </summary>
            internal HttpMessageHandler CreatePrivateTransport()
            {
                IF02ClientQaAdmissionLease? proof = route;
                if (proof == null || !IsCurrent())
                    throw new InvalidOperationException(
                        "The bound F02 session is no longer current.");
                HttpMessageHandler pinned = owner.api
                    .CreatePrivateF02Transport(ServiceOrigin);
                // The lease is rechecked after the handler is built, and the handler is disposed
                // if the lease ended meanwhile.
                if (!IsCurrent())
                {
                    pinned.Dispose();
                    throw new InvalidOperationException(
                        "The bound F02 session is no longer current.");
                }
                if (proof is not GoogleActionRoute actionRoute)
                    return pinned;
                if (
                    actionRoute.Proof
                        is IF02GoogleQaStartAdmission startProof
                ) return new StartOnlyHandler(pinned, this, startProof);
                if (
                    actionRoute.Proof
                        is IF02GoogleQaCommandAdmission commandProof
                ) return new CommandOnlyHandler(
                    pinned,
                    this,
                    commandProof,
                    actionRoute.CommandKey,
                    actionRoute.CommandBody!);
                if (
                    actionRoute.Proof
                        is IF02GoogleQaSnapshotAdmission snapshotProof
                ) return new SnapshotOnlyHandler(
                    pinned,
                    this,
                    snapshotProof);
                // A route with none of the three proof types gets no transport, and the pinned
                // handler is disposed.
                pinned.Dispose();
                throw new InvalidOperationException(
                    "The bound F02 session is no longer current.");
            }

            /// <summary>
            /// Checks the lease's own state first, without calling into the proof. It then checks
            /// the proof: it must still be current, keep the same lifetime token, carry the same
            /// origin and be unexpired. Throws of the listed types count as false.
            /// </summary>
            public bool IsCurrent()
            {
                IF02ClientQaAdmissionLease? proof = route;
                if (
                    proof == null ||
                    Volatile.Read(ref termination) == null ||
                    Lifetime.IsCancellationRequested ||
                    ExpiresAt <= DateTimeOffset.UtcNow ||
                    owner.ReadCurrentF02Session(sessionToken) == null
                ) return false;
                try
                {
                    // If the route now reports a different lifetime token, the lease fails the
                    // check, even though that token may not be cancelled.
                    return proof.IsCurrent() &&
                        proof.Lifetime == routeToken &&
                        MatchesF02Origin(ServiceOrigin, proof.ServiceOrigin) &&
                        proof.ExpiresAt > DateTimeOffset.UtcNow &&
                        !Lifetime.IsCancellationRequested &&
                        owner.ReadCurrentF02Session(sessionToken) != null;
                }
                catch (Exception error) when (
                    error is InvalidOperationException or OperationCanceledException
                )
                {
                    return false;
                }
            }

            /// <summary>
            /// Drops the route and cancels the termination source exactly once, because
            /// `Interlocked.Exchange` hands each of them to a single caller.
            /// </summary>
            public void Dispose()
            {
                Interlocked.Exchange(ref route, null);
                CancelF02Session(Interlocked.Exchange(
                    ref termination,
                    null));
            }
        }

        /// <summary>
        /// Allows exactly one POST to the battle's commands URL, with the confirmed key and the
        /// byte-identical frozen body. The command is handed off on the lease before it is sent.
        /// </summary>
        private sealed class CommandOnlyHandler : DelegatingHandler
        {
            private readonly BoundF02Lease lease;
            private readonly IF02GoogleQaCommandAdmission proof;
            private readonly string uri;
            private readonly string key;
            private readonly byte[] frozen;

            internal CommandOnlyHandler(
                HttpMessageHandler pinned,
                BoundF02Lease lease,
                IF02GoogleQaCommandAdmission proof,
                Guid commandKey,
                byte[] commandBody) : base(pinned)
            {
                this.lease = lease;
                this.proof = proof;
                // Built from the lease origin and battle id. For example, for battle `b` the URL
                // is `<origin>/api/v3/pve/battles/b/commands`, compared as an absolute URI.
                uri = new Uri(
                    lease.ServiceOrigin,
                    "/api/v3/pve/battles/" +
                        proof.BattleId.ToString("D") +
                        "/commands").AbsoluteUri;
                key = commandKey.ToString("D");
                // Cloned so that the comparison copy cannot be changed through the route's array.
                frozen = (byte[])commandBody.Clone();
            }

            protected override async Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request,
                CancellationToken cancellationToken)
            {
                using CancellationTokenSource linked =
                    CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        lease.Lifetime);
                linked.Token.ThrowIfCancellationRequested();
                // The method, URL, content type and declared length are checked before the body is
                // read.
                if (
                    !lease.IsCurrent() ||
                    request.Method != HttpMethod.Post ||
                    request.RequestUri?.AbsoluteUri != uri ||
                    request.Content?.GetType() !=
                        typeof(ByteArrayContent) ||
                    request.Content.Headers.ContentLength !=
                        frozen.Length ||
                    !request.Headers.TryGetValues(
                        "Idempotency-Key",
                        out IEnumerable<string>? keys)
                ) throw new InvalidOperationException(
                    "The Google Command request differs from its confirmation.");
                // Exactly one header value, equal to the confirmed key in "D" format.
                using (var values = keys.GetEnumerator())
                {
                    if (
                        !values.MoveNext() ||
                        values.Current != key ||
                        values.MoveNext()
                    ) throw new InvalidOperationException(
                        "The Google Command key differs from its confirmation.");
                }
                // The actual bytes are compared because the declared length alone does not fix the
                // body.
                byte[] actual = await request.Content
                    .ReadAsByteArrayAsync()
                    .ConfigureAwait(false);
                if (actual.Length != frozen.Length)
                    throw new InvalidOperationException(
                        "The Google Command length changed.");
                for (int index = 0; index < frozen.Length; index++)
                    if (frozen[index] != actual[index])
                        throw new InvalidOperationException(
                            "The Google Command body changed.");
                linked.Token.ThrowIfCancellationRequested();
                // The one-time hand-off comes last, after every check, so a rejected request does
                // not use up the command.
                if (!lease.TryHandoffCommand(proof))
                    throw new InvalidOperationException(
                        "This Google Command needs a current unused admission.");
                HttpResponseMessage reply = await base
                    .SendAsync(request, linked.Token)
                    .ConfigureAwait(false);
                // A reply that arrives after the lease ended, or after cancellation, is disposed
                // and reported as cancelled.
                if (
                    lease.IsCurrent() &&
                    !linked.IsCancellationRequested
                ) return reply;
                reply.Dispose();
                throw new OperationCanceledException(linked.Token);
            }
        }

        /// <summary>
        /// Allows one GET of the admitted battle's snapshot URL with no content.
        /// </summary>
        private sealed class SnapshotOnlyHandler : DelegatingHandler
        {
            private readonly BoundF02Lease lease;
            private readonly IF02GoogleQaSnapshotAdmission proof;
            private readonly Uri snapshotUri;

            internal SnapshotOnlyHandler(
                HttpMessageHandler pinned,
                BoundF02Lease lease,
                IF02GoogleQaSnapshotAdmission proof) : base(pinned)
            {
                this.lease = lease;
                this.proof = proof;
                // For battle `b`, the snapshot URL is `<origin>/api/v3/pve/battles/b`.
                snapshotUri = new Uri(
                    lease.ServiceOrigin,
                    "/api/v3/pve/battles/" + proof.BattleId.ToString("D"));
            }

            protected override async Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request,
                CancellationToken cancellationToken)
            {
                using CancellationTokenSource linked =
                    CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        lease.Lifetime);
                linked.Token.ThrowIfCancellationRequested();
                // The proof is consumed only after the request shape passes, because it is the
                // last condition checked.
                if (
                    !lease.IsCurrent() ||
                    request.Method != HttpMethod.Get ||
                    request.RequestUri == null ||
                    !string.Equals(
                        request.RequestUri.AbsoluteUri,
                        snapshotUri.AbsoluteUri,
                        StringComparison.Ordinal) ||
                    request.Content != null ||
                    !proof.TryConsumeSnapshot(proof.BattleId)
                ) throw new InvalidOperationException(
                    "Only one Snapshot of the admitted battle is available.");
                HttpResponseMessage reply = await base
                    .SendAsync(request, linked.Token)
                    .ConfigureAwait(false);
                if (
                    lease.IsCurrent() &&
                    !linked.IsCancellationRequested
                ) return reply;
                reply.Dispose();
                throw new OperationCanceledException(linked.Token);
            }
        }

        /// <summary>
        /// Scroll operations for one session. Inventory and reward reads go through session slots,
        /// and use and recovery are journaled under an account lease.
        /// </summary>
        public sealed class ScrollsAccess
        {
            private readonly AlphaGoogleQaSession owner;
            private readonly AlphaScrollOperationJournal journal;

            internal ScrollsAccess(
                AlphaGoogleQaSession owner,
                AlphaScrollOperationJournal journal)
            {
                // The journal must carry the public D1 origin, and both transports must exist.
                if (owner == null || !owner.api.SupportsPublicScrolls ||
                    journal == null || !AlphaGoogleApiClient.MatchesPublicD1Origin(
                        journal.Origin) || owner.d1Transport == null ||
                    owner.d1HistoryTransport == null)
                    throw new InvalidOperationException(
                        "Scrolls requires the public transport and separate custody.");
                this.owner = owner;
                this.journal = journal;
            }

            /// <summary>
            /// Checks ownership before and after reading the journal, so a pending result is not
            /// reported for a departed owner.
            /// </summary>
            public bool HasPending(AlphaGoogleQaProfile profile)
            {
                RequireOwner(profile);
                using AlphaScrollOperationJournal.Lease lease =
                    journal.Acquire(profile.AccountId);
                AlphaScrollOperationJournal.Pending? pending = lease.Read();
                RequireOwner(profile);
                return pending != null;
            }

            public Task<AlphaScrollInventory> ReadAsync(
                AlphaGoogleQaProfile profile,
                CancellationToken token)
            {
                RequireOwner(profile);
                return owner.WithD1SessionAsync(
                    profile.ObservationOwner,
                    token,
                    (current, deadline) => owner.api.ReadScrollInventoryAsync(
                        current,
                        owner.d1HistoryTransport!.Timeout,
                        deadline));
            }

            // Whether this terminal Trial grants Scroll selection.
            public Task<bool> ReadDungeonRewardAsync(
                AlphaGoogleQaProfile profile,
                Guid battle,
                CancellationToken token)
            {
                // Reads the reward answer for one battle over the history transport, inside a
                // session slot.
                RequireOwner(profile);
                return owner.WithD1SessionAsync(
                    profile.ObservationOwner,
                    token,
                    (current, deadline) => owner.api.ReadDungeonScrollRewardAsync(
                        current,
                        battle,
                        owner.d1HistoryTransport!.Timeout,
                        deadline));
            }

            /// <summary>
            /// Reserves a new scroll use for an item, with an optional definition.
            /// </summary>
            public Task<AlphaScrollReceipt> UseAsync(
                AlphaGoogleQaProfile profile,
                Guid item,
                string? definition,
                CancellationToken token) =>
                SubmitAsync(profile, new AlphaScrollRequest(item, definition), false, token);

            /// <summary>
            /// Recovery reads the retained request, so `default` is passed in place of a request.
            /// </summary>
            public Task<AlphaScrollReceipt> RecoverAsync(
                AlphaGoogleQaProfile profile,
                CancellationToken token) =>
                SubmitAsync(profile, default, true, token);

            /// <summary>
            /// Shared journaled write. It reserves or reads the entry under the owner's lock, sends
            /// with the original key and the recovery flag, and confirms under the lock after
            /// rechecking ownership.
            /// </summary>
            private Task<AlphaScrollReceipt> SubmitAsync(
                AlphaGoogleQaProfile profile,
                AlphaScrollRequest request,
                bool recover,
                CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                RequireOwner(profile);
                return owner.WithD1SessionAsync(
                    profile.ObservationOwner,
                    token,
                    async (current, deadline) =>
                    {
                        using AlphaScrollOperationJournal.Lease lease =
                            journal.Acquire(profile.AccountId);
                        AlphaScrollOperationJournal.Pending original;
                        lock (owner.gate)
                        {
                            RequireInFlightOwner(
                                current,
                                profile,
                                deadline);
                            // Recovery requires a retained entry. A new use is reserved before
                            // sending, so a lost reply keeps its key.
                            original = recover
                                ? (lease.Read() ?? throw new InvalidOperationException(
                                    "No retained scrolls operation."))
                                : lease.Reserve(request);
                        }
                        AlphaScrollReceipt reply = await owner.api
                            .ReadScrollReceiptAsync(
                                current,
                                original.Request,
                                original.Key,
                                recover,
                                owner.d1Transport!.Timeout,
                                deadline)
                            .ConfigureAwait(false);
                        // An owner change during the call leaves the entry unconfirmed, for
                        // `RecoverAsync` to settle later.
                        lock (owner.gate)
                        {
                            RequireInFlightOwner(current, profile, deadline);
                            lease.Confirm(original, reply);
                        }
                        return reply;
                    });
            }

            /// <summary>
            /// Fails while another operation holds `busy`, so it is used outside session slots.
            /// </summary>
            private void RequireOwner(AlphaGoogleQaProfile profile)
            {
                if (profile == null || owner.RequireCurrentD1Observation(
                    profile.ObservationOwner) != profile.AccountId)
                    throw new InvalidOperationException(
                        "Scrolls requires the current Alpha profile.");
            }

            /// <summary>
            /// Same in-flight rule as for equipment. The captured session must still be current,
            /// owned by the profile, unexpired, and on the journal's origin.
            /// </summary>
            private void RequireInFlightOwner(
                AlphaGoogleApiClient.AlphaSession session,
                AlphaGoogleQaProfile profile,
                CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                if (owner.disposed || owner.reconciliationRequired ||
                    !ReferenceEquals(owner.session, session) ||
                    !ReferenceEquals(
                        session.ObservationOwner,
                        profile.ObservationOwner) ||
                    session.AccountId != profile.AccountId ||
                    session.ExpiresAt <= DateTimeOffset.UtcNow ||
                    !session.ServiceOrigin.Equals(journal.Origin))
                    throw new InvalidOperationException(
                        "The original scrolls owner changed.");
            }
        }

        /// <summary>
        /// Opens training access only when the client supports public training and both transports
        /// exist. The journal is bound to the configured origin.
        /// </summary>
        public TrainingAccess OpenPublicTraining()
        {
            if (!api.SupportsPublicTraining || d1Transport == null ||
                d1HistoryTransport == null)
                throw new InvalidOperationException(
                    "Training requires the admitted public session transport.");
            return new TrainingAccess(
                this,
                AlphaTrainingOperationJournal.OpenForCurrentWindowsProfile(
                    AlphaServiceOrigin.Current));
        }

        /// <summary>
        /// Training operations for one session, with the same read and journaled-write structure as
        /// scroll access.
        /// </summary>
        public sealed class TrainingAccess
        {
            private readonly AlphaGoogleQaSession owner;
            private readonly AlphaTrainingOperationJournal journal;

            internal TrainingAccess(
                AlphaGoogleQaSession owner,
                AlphaTrainingOperationJournal journal)
            {
                // The public origin and both transports are required.
                if (owner == null || !owner.api.SupportsPublicTraining ||
                    journal == null || !AlphaGoogleApiClient.MatchesPublicD1Origin(
                        journal.Origin) || owner.d1Transport == null ||
                    owner.d1HistoryTransport == null)
                    throw new InvalidOperationException(
                        "Training requires the public transport and separate custody.");
                this.owner = owner;
                this.journal = journal;
            }

            /// <summary>
            /// Ownership is checked before and after the journal read.
            /// </summary>
            public bool HasPending(AlphaGoogleQaProfile profile)
            {
                RequireOwner(profile);
                using AlphaTrainingOperationJournal.Lease lease =
                    journal.Acquire(profile.AccountId);
                AlphaTrainingOperationJournal.Pending? pending = lease.Read();
                RequireOwner(profile);
                return pending != null;
            }

            public Task<AlphaTrainingInventory> ReadAsync(
                AlphaGoogleQaProfile profile,
                CancellationToken token)
            {
                RequireOwner(profile);
                return owner.WithD1SessionAsync(
                    profile.ObservationOwner,
                    token,
                    (current, deadline) => owner.api.ReadTrainingInventoryAsync(
                        current,
                        owner.d1HistoryTransport!.Timeout,
                        deadline));
            }

            /// <summary>
            /// A battle claim passes the battle id with no unit.
            /// </summary>
            public Task<AlphaTrainingReceipt> ClaimAsync(
                AlphaGoogleQaProfile profile,
                Guid battle,
                CancellationToken token) =>
                SubmitAsync(
                    profile,
                    new AlphaTrainingRequest(battle, null),
                    false,
                    token);

            /// <summary>
            /// Using an item passes the item and the target unit.
            /// </summary>
            public Task<AlphaTrainingReceipt> UseAsync(
                AlphaGoogleQaProfile profile,
                Guid item,
                Guid unit,
                CancellationToken token) =>
                SubmitAsync(
                    profile,
                    new AlphaTrainingRequest(item, unit),
                    false,
                    token);

            /// <summary>
            /// Recovery resends the retained request with its original key and the recovery flag
            /// set.
            /// </summary>
            public Task<AlphaTrainingReceipt> RecoverAsync(
                AlphaGoogleQaProfile profile,
                CancellationToken token) =>
                SubmitAsync(profile, default, true, token);

            /// <summary>
            /// Reserves or reads the entry under the owner's lock, sends with the original key, and
            /// confirms only after the in-flight owner check passes again.
            /// </summary>
            private Task<AlphaTrainingReceipt> SubmitAsync(
                AlphaGoogleQaProfile profile,
                AlphaTrainingRequest request,
                bool recover,
                CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                RequireOwner(profile);
                return owner.WithD1SessionAsync(
                    profile.ObservationOwner,
                    token,
                    async (current, deadline) =>
                    {
                        using AlphaTrainingOperationJournal.Lease lease =
                            journal.Acquire(profile.AccountId);
                        AlphaTrainingOperationJournal.Pending original;
                        lock (owner.gate)
                        {
                            RequireInFlightOwner(
                                current,
                                profile,
                                deadline);
                            // Recovery without a retained entry throws. A new request is journaled
                            // before any network call.
                            original = recover
                                ? (lease.Read() ?? throw new InvalidOperationException(
                                    "No retained training operation."))
                                : lease.Reserve(request);
                        }
                        AlphaTrainingReceipt reply = await owner.api
                            .ReadTrainingReceiptAsync(
                                current,
                                original.Request,
                                original.Key,
                                recover,
                                owner.d1Transport!.Timeout,
                                deadline)
                            .ConfigureAwait(false);
                        // The receipt is confirmed only if the captured session is still the
                        // owner's current one.
                        lock (owner.gate)
                        {
                            RequireInFlightOwner(current, profile, deadline);
                            lease.Confirm(original, reply);
                        }
                        return reply;
                    });
            }

            /// <summary>
            /// Throws unless the profile's observer owns the current session and nothing is busy.
            /// </summary>
            private void RequireOwner(AlphaGoogleQaProfile profile)
            {
                if (profile == null || owner.RequireCurrentD1Observation(
                    profile.ObservationOwner) != profile.AccountId)
                    throw new InvalidOperationException(
                        "Training requires the current Alpha profile.");
            }

            /// <summary>
            /// Called under the owner's lock. It checks cancellation, then the session identity,
            /// observer, account, expiry and journal origin.
            /// </summary>
            private void RequireInFlightOwner(
                AlphaGoogleApiClient.AlphaSession session,
                AlphaGoogleQaProfile profile,
                CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                if (owner.disposed || owner.reconciliationRequired ||
                    !ReferenceEquals(owner.session, session) ||
                    !ReferenceEquals(
                        session.ObservationOwner,
                        profile.ObservationOwner) ||
                    session.AccountId != profile.AccountId ||
                    session.ExpiresAt <= DateTimeOffset.UtcNow ||
                    !session.ServiceOrigin.Equals(journal.Origin))
                    throw new InvalidOperationException(
                        "The original training owner changed.");
            }
        }
    }
}
