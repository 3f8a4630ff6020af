/*
 * Connects an admitted QA lease to the F02 battle client in three ways: entry discovery,
 * rebuilding a retained session, and a read-then-confirm command flow for a Google lease. Routes
 * get an authenticated handler from CreateHandler and wrap it in an F02ClientTransport. The
 * one-shot Google reads and confirmations dispose the handler and await its drain before they
 * return; reconnection instead hands the handler to the returned handle. RequireAdmission runs
 * before work and again after awaits, so a lease that is revoked or no longer current stops a
 * route between steps. In the Google flow, an anchor opens a session from a fresh Snapshot, stages
 * one command for the active account unit, and lets exactly one confirmation bind command
 * admission and post the staged body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.OnlinePve02.Client;
namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    internal static class F02ClientQaBattleEntryBinding
    {
        /// <summary>
        /// Discovers the one trusted stage under an admitted lease. Without an explicit unit
        /// order, a Google lease reads its prepared formation for the two owned units in slot
        /// order. The entry's handler is this class's own CreateHandler, so a private QA lease
        /// keeps its pinned transport; admission currency and the lease lifetime gate the entry.
        /// </summary>
        internal static async Task<F02ClientQaEntryHandle> DiscoverAsync(
            IF02ClientQaAdmissionLease admission,
            IReadOnlyList<Guid> orderedUnits,
            string locale,
            Transform parent,
            EventSystem events,
            BaseInputModule input,
            F02Definition definition,
            F02ParseBudget budget,
            int eventLines,
            float cellSize,
            float elevationStep,
            IReadOnlyDictionary<string, GameObject> visuals,
            Func<Guid> commandIdSupplier,
            CancellationToken cancellationToken)
        {
            // The lifetime token is captured before any await, and it is the token given to the
            // entry.
            CancellationToken lifetime = RequireAdmission(admission);
            // A null order can only be filled in by a BoundF02Lease; any other lease type fails
            // here.
            if (orderedUnits == null)
            {
                AlphaGoogleQaSession.BoundF02Lease lease =
                    admission as AlphaGoogleQaSession.BoundF02Lease;
                if (lease == null)
                {
                    throw new InvalidOperationException(
                        "The QA Battle requires its ordered owned units.");
                }
                orderedUnits = await lease.ReadOrderedFormationIdsAsync(cancellationToken);
                // The return value is discarded. This call only throws if the lease was revoked or
                // stopped being current while the formation was being read.
                RequireAdmission(admission);
            }
            // IsCurrent is passed as a method group so the entry can re-check currency later. The
            // handler factory runs CreateHandler each time it is called, so each handler goes
            // through the admission check again.
            return new F02ClientQaEntryHandle(await F02ClientQaEntry.DiscoverAsync(
                admission.ServiceOrigin,
                admission.Bearer,
                admission.ExpiresAt,
                orderedUnits,
                locale,
                parent,
                events,
                input,
                definition,
                budget,
                eventLines,
                cellSize,
                elevationStep,
                visuals,
                commandIdSupplier,
                admission.IsCurrent,
                lifetime,
                cancellationToken,
                delegate { return CreateHandler(admission); }));
        }

        /// <summary>
        /// Rebuilds the battle of a retained session: one fresh Snapshot of that battle is
        /// observed on the retained session (so a pending command keeps its original key for
        /// recovery), and a new shell takes the transport. The handle is revoked when the lease
        /// lifetime ends.
        /// </summary>
        internal static async Task<F02ClientQaReconnectHandle> ReconnectAsync(
            IF02ClientQaAdmissionLease admission,
            F02ClientSession retained,
            Transform parent,
            EventSystem events,
            BaseInputModule input,
            F02Definition definition,
            F02ParseBudget budget,
            int eventLines,
            float cellSize,
            float elevationStep,
            IReadOnlyDictionary<string, GameObject> visuals,
            Func<Guid> commandIdSupplier,
            CancellationToken cancellationToken)
        {
            if (retained == null) { throw new ArgumentNullException("retained"); }
            if (budget == null) { throw new ArgumentNullException("budget"); }
            // The check compares the context's type by its full name string. The captured context
            // is then passed on to the returned handle.
            SynchronizationContext unityContext = SynchronizationContext.Current;
            if (unityContext == null || unityContext.GetType().FullName !=
                "UnityEngine.UnitySynchronizationContext")
            {
                throw new InvalidOperationException(
                    "Reconnect the QA battle on the Unity main context.");
            }
            // The snapshot read is cancelled when the caller cancels or the lease lifetime ends.
            // The handle gets the lease lifetime token itself, not this linked source, which is
            // disposed in finally.
            CancellationTokenSource operation = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken, RequireAdmission(admission));
            F02ClientAuthenticatedHandler handler = CreateHandler(admission);
            F02ClientTransport transport = null;
            try
            {
                // The transport parses with the retained snapshot's profile, so the new reply is
                // read the same way as the retained session.
                transport = new F02ClientTransport(admission.ServiceOrigin, handler,
                    retained.CurrentSnapshot.Projection.Profile);
                F02TransportReply reply = await transport.GetSnapshotAsync(
                    retained.CurrentSessionId, budget, operation.Token);
                // A reply that arrived after cancellation is still discarded.
                operation.Token.ThrowIfCancellationRequested();
                // The lifetime is re-read after the await. This both re-checks admission and
                // supplies the token for the handle.
                CancellationToken lifetime = RequireAdmission(admission);
                // A Snapshot for a different session id is rejected rather than observed. For
                // example, a reply for battle B when the retained session is battle A throws.
                if (reply.Outcome != F02TransportOutcome.Snapshot ||
                    reply.Snapshot.SessionId != retained.CurrentSessionId)
                {
                    throw new InvalidOperationException(
                        "The retained battle Snapshot is unavailable.");
                }
                // Next is the session after the observation; that session, not retained, is what
                // the shell receives.
                F02ClientSession current = retained.ObserveSnapshot(
                    reply.CopyBody(budget), budget).Next;
                // On success the transport is not disposed here; it passes to the shell, and the
                // handler passes to the handle.
                F02ClientQaBattleShell shell = await F02ClientQaBattleShell.CreateAsync(
                    parent, events, input, definition, current, budget, eventLines, cellSize,
                    elevationStep, visuals, transport, commandIdSupplier);
                return new F02ClientQaReconnectHandle(shell, handler, lifetime, unityContext);
            }
            catch (Exception failure)
            {
                // The transport wraps the handler; before it exists the handler is disposed
                // itself. Its drain is awaited before the failure is rethrown, and a drain
                // failure is combined with it.
                if (transport != null) { transport.Dispose(); } else { handler.Dispose(); }
                try { await handler.DrainCompletion; }
                catch (Exception drainFailure) { throw new AggregateException(failure, drainFailure); }
                throw;
            }
            finally { operation.Dispose(); }
        }

        /// <summary>
        /// Returns only the Snapshot. The anchor and its ability to prepare a command are dropped.
        /// </summary>
        internal static async Task<F02Snapshot> ReadFreshGoogleSnapshotAsync(
            AlphaGoogleQaSession owner,
            GoogleQaWindowsStartChannel.SnapshotChannel bootProof,
            F02ParseBudget budget,
            CancellationToken cancellationToken)
        {
            return (await ReadGoogleBattleAnchorAsync(
                owner,
                bootProof,
                budget,
                cancellationToken)).Snapshot;
        }

        internal static async Task<GoogleBattleAnchor> ReadGoogleBattleAnchorAsync(
            AlphaGoogleQaSession owner,
            GoogleQaWindowsStartChannel.SnapshotChannel bootProof,
            F02ParseBudget budget,
            CancellationToken cancellationToken)
        {
            if (owner == null) { throw new ArgumentNullException("owner"); }
            if (bootProof == null) { throw new ArgumentNullException("bootProof"); }
            if (budget == null) { throw new ArgumentNullException("budget"); }
            // Cancellation is checked before binding, so a cancelled call binds no lease.
            cancellationToken.ThrowIfCancellationRequested();
            // The bound lease is disposed once the anchor has been read. The anchor still holds it
            // as the source for BindCommandAdmission.
            using (AlphaGoogleQaSession.BoundF02Lease lease =
                owner.BindGoogleSnapshotAdmission(bootProof))
            {
                return await ReadBoundGoogleBattleAnchorAsync(
                    lease,
                    bootProof.BattleId,
                    budget,
                    cancellationToken);
            }
        }

        /// <summary>
        /// The caller owns the lease; this method does not dispose it.
        /// </summary>
        internal static async Task<GoogleBattleAnchor> ReadBoundGoogleBattleAnchorAsync(
            AlphaGoogleQaSession.BoundF02Lease lease,
            Guid battleId,
            F02ParseBudget budget,
            CancellationToken cancellationToken)
        {
            // The profile comes from the trusted definition, not from the lease, and the same
            // profile is used for both the transport and the session that is opened.
            F02ClientProfile profile = F02ClientProfile.Create(
                F02TrustedDefinition.Create());
            CancellationTokenSource operation = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken, RequireAdmission(lease));
            F02ClientAuthenticatedHandler handler;
            GoogleBattleAnchor anchor;
            try
            {
                // The handler is created inside the outer try, so the linked source is still
                // disposed if CreateHandler throws.
                handler = CreateHandler(lease);
                try
                {
                    // Order matters: the transport is disposed first, then the handler, and then
                    // its drain is awaited.
                    using (F02ClientTransport transport = new F02ClientTransport(
                        lease.ServiceOrigin,
                        handler,
                        profile))
                    {
                        anchor = await ReadBoundAnchorAsync(
                            transport,
                            lease,
                            battleId,
                            profile,
                            budget,
                            operation.Token);
                    }
                }
                finally
                {
                    handler.Dispose();
                    await handler.DrainCompletion.ConfigureAwait(false);
                }
                // After the drain, cancellation and admission are checked again, so no anchor is
                // returned for a lease that was revoked while the read or drain was running.
                operation.Token.ThrowIfCancellationRequested();
                RequireAdmission(lease);
                return anchor;
            }
            finally { operation.Dispose(); }
        }
        private static async Task<GoogleBattleAnchor> ReadBoundAnchorAsync(
            F02ClientTransport transport,
            AlphaGoogleQaSession.BoundF02Lease lease,
            Guid battleId,
            F02ClientProfile profile,
            F02ParseBudget budget,
            CancellationToken token)
        {
            F02TransportReply reply = await transport.GetSnapshotAsync(
                battleId,
                budget,
                token);
            token.ThrowIfCancellationRequested();
            // FromSnapshot validates the reply, so a cancelled token is the only thing checked
            // here.
            return GoogleBattleAnchor.FromSnapshot(
                lease,
                battleId,
                reply,
                profile,
                budget);
        }
        /// <summary>
        /// Holds a session opened from a confirmed battle Snapshot. Any number of commands can be
        /// prepared from it, but at most one of them can be confirmed.
        /// </summary>
        internal sealed class GoogleBattleAnchor
        {
            private readonly AlphaGoogleQaSession.BoundF02Lease source;
            private readonly F02ClientSession received;
            /// <summary>
            /// This is 0 until a Confirm succeeds and 1 afterwards. It is written under
            /// confirmationGate and read without the lock through Volatile in PrepareCommand.
            /// </summary>
            private int confirmed;
            private readonly object confirmationGate = new object();
            private GoogleBattleAnchor(
                AlphaGoogleQaSession.BoundF02Lease source,
                F02ClientSession received)
            {
                this.source = source;
                this.received = received;
            }
            /// <summary>
            /// Confirm compares a frozen session's snapshot against this value by reference.
            /// </summary>
            internal F02Snapshot Snapshot { get { return received.CurrentSnapshot; } }
            /// <summary>
            /// Each read builds a new feed from the received session.
            /// </summary>
            internal F02ClientPresentationFeed ReadOnlyFeed
            {
                get { return F02ClientPresentationFeed.FromSession(received); }
            }
            internal static GoogleBattleAnchor FromSnapshot(
                AlphaGoogleQaSession.BoundF02Lease source,
                Guid battle,
                F02TransportReply reply,
                F02ClientProfile profile,
                F02ParseBudget budget)
            {
                // Admission is checked before the reply is inspected.
                RequireAdmission(source);
                if (reply.Outcome != F02TransportOutcome.Snapshot ||
                    reply.Snapshot.SessionId != battle)
                {
                    throw new InvalidOperationException(
                        "The confirmed battle Snapshot is unavailable.");
                }
                return new GoogleBattleAnchor(
                    source,
                    F02ClientSession.Open(
                        reply.CopyBody(budget),
                        profile,
                        budget));
            }
            internal PreparedGoogleCommand PrepareCommand(
                Guid actor,
                F02Intent intent,
                F02ParseBudget budget)
            {
                // The actor must be the Snapshot's active entity and must have a binding whose
                // controller is "Account". Once any command has been confirmed, no more commands
                // can be prepared.
                if (Volatile.Read(ref confirmed) != 0 ||
                    !Snapshot.Projection.State.ActiveEntityId.HasValue ||
                    Snapshot.Projection.State.ActiveEntityId.Value != actor ||
                    !System.Linq.Enumerable.Any(
                        Snapshot.Bindings,
                        delegate(F02Binding b)
                        {
                            return b.EntityId == actor && b.Controller == "Account";
                        }))
                {
                    throw new InvalidOperationException(
                        "Choose the active account unit from the confirmed Snapshot.");
                }
                // Each preparation stages under a new command id. Two preparations give two frozen
                // sessions, and only the first to confirm gets through.
                return new PreparedGoogleCommand(
                    this,
                    received.Stage(Guid.NewGuid(), actor, intent, budget));
            }
            internal AlphaGoogleQaSession.BoundF02Lease Confirm(
                IF02GoogleQaCommandAdmission channel,
                F02ClientSession frozen,
                F02ParseBudget budget)
            {
                // The lock makes the check and the set of confirmed a single step, so two
                // concurrent confirmations cannot both bind admission.
                lock (confirmationGate)
                {
                    // The frozen session must carry this anchor's exact Snapshot object and must
                    // have a pending command.
                    if (confirmed != 0 ||
                        !object.ReferenceEquals(frozen.CurrentSnapshot,
                                                Snapshot) ||
                        frozen.Pending == null)
                    {
                        throw new InvalidOperationException(
                            "This confirmation needs the original, unused battle Snapshot.");
                    }
                    F02PendingCommand pending = frozen.Pending;
                    // If binding throws, confirmed stays 0 and a later confirmation can try again.
                    AlphaGoogleQaSession.BoundF02Lease h =
                        source.BindCommandAdmission(
                        channel,
                        frozen.CurrentSessionId,
                        pending.Request.CommandId,
                        pending.CopyBody(budget));
                    Volatile.Write(ref confirmed, 1);
                    return h;
                }
            }
        }
        /// <summary>
        /// Holds custody of one staged command. Dispose cancels CustodyLifetime, which is linked
        /// into any confirmation that is in flight.
        /// </summary>
        internal sealed class PreparedGoogleCommand : IDisposable
        {
            private readonly GoogleBattleAnchor anchor;
            private readonly object custody = new object();
            private readonly CancellationTokenSource custodyEnd =
                new CancellationTokenSource();
            /// <summary>
            /// This stays empty until an unresolved confirmation records the lease's handed-off
            /// owner, and MatchesRetainedCommand can only return true after that.
            /// </summary>
            private Guid uncertainAccount;
            private bool released;
            internal PreparedGoogleCommand(
                GoogleBattleAnchor anchor,
                F02ClientSession frozen)
            {
                this.anchor = anchor;
                Frozen = frozen;
                CustodyLifetime = custodyEnd.Token;
            }
            internal CancellationToken CustodyLifetime { get; private set; }
            internal F02ClientSession Frozen { get; private set; }
            /// <summary>
            /// Matches only after custody records an uncertain account. Account, battle and command
            /// key must all match, and the digest must be 64 characters. The body hash is formatted
            /// by BitConverter as uppercase hex without dashes and compared ordinally, so a
            /// lowercase digest of the same body returns false.
            /// </summary>
            internal bool MatchesRetainedCommand(
                Guid account,
                Guid battle,
                Guid key,
                string bodySha256,
                F02ParseBudget budget)
            {
                lock (custody)
                {
                    if (released ||
                        uncertainAccount == Guid.Empty ||
                        account != uncertainAccount ||
                        battle != Frozen.CurrentSessionId ||
                        key != Frozen.Pending.Request.CommandId ||
                        bodySha256 == null ||
                        bodySha256.Length != 64)
                    {
                        return false;
                    }
                    using (SHA256 h = SHA256.Create())
                    {
                        return string.Equals(
                            BitConverter.ToString(h.ComputeHash(
                                Frozen.Pending.CopyBody(budget))).Replace("-", ""),
                            bodySha256,
                            StringComparison.Ordinal);
                    }
                }
            }
            /// <summary>
            /// Flags are set under the lock, while the cancel runs outside it, so callbacks on
            /// CustodyLifetime do not run while custody is held. A second call returns early, so
            /// the source is never cancelled or disposed twice.
            /// </summary>
            public void Dispose()
            {
                lock (custody)
                {
                    if (released) { return; }
                    released = true;
                    uncertainAccount = Guid.Empty;
                }
                try { custodyEnd.Cancel(); }
                finally { custodyEnd.Dispose(); }
            }
            internal async Task<F02ClientSession> ConfirmAsync(
                GoogleQaWindowsStartChannel.CommandChannel commandProof,
                F02ParseBudget budget,
                CancellationToken cancellationToken)
            {
                // Both checks run before anchor.Confirm, so a cancelled call or a disposed command
                // does not use up the anchor's single confirmation.
                cancellationToken.ThrowIfCancellationRequested();
                CustodyLifetime.ThrowIfCancellationRequested();
                // The lease returned by Confirm is disposed when confirmation finishes. The
                // operation ends on caller cancellation, on the end of the lease lifetime, or on
                // Dispose of this command.
                using (AlphaGoogleQaSession.BoundF02Lease lease =
                    anchor.Confirm(commandProof, Frozen, budget))
                using (CancellationTokenSource operation = CancellationTokenSource
                    .CreateLinkedTokenSource(new[] {
                        cancellationToken,
                        RequireAdmission(lease),
                        CustodyLifetime }))
                {
                    F02ClientAuthenticatedHandler handler = CreateHandler(lease);
                    // The drain delegate disposes the handler and returns its drain.
                    // FinishConfirmationAsync awaits it after the submission settles, whether the
                    // submission succeeded or failed.
                    return await FinishConfirmationAsync(
                        SubmitWithHandlerAsync(
                            handler,
                            lease,
                            budget,
                            operation.Token),
                        delegate { handler.Dispose(); return handler.DrainCompletion; },
                        lease,
                        budget,
                        operation.Token);
                }
            }
            /// <summary>
            /// A submission failure is held until the drain completes and is then rethrown with its
            /// original stack. A result that comes in after cancellation, or for a lease that is no
            /// longer current, is replaced by recovery of Frozen.
            /// </summary>
            private async Task<F02ClientSession> FinishConfirmationAsync(
                Task<F02ClientSession> submitted,
                Func<Task> drain,
                AlphaGoogleQaSession.BoundF02Lease lease,
                F02ParseBudget budget,
                CancellationToken token)
            {
                bool resolved = false;
                try
                {
                    F02ClientSession result = null;
                    object failure = null;
                    try
                    {
                        result = await submitted;
                    }
                    catch (Exception error) { failure = error; }
                    await drain().ConfigureAwait(false);
                    if (failure != null)
                    {
                        Exception exception = failure as Exception;
                        if (exception != null)
                        {
                            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                                .Capture(exception).Throw();
                        }
                        throw (Exception)failure;
                    }
                    if (token.IsCancellationRequested || !lease.IsCurrent())
                    {
                        return Frozen.RequireRecovery(
                            F02RecoveryReason.ResponseUncertain,
                            budget);
                    }
                    // The command is resolved only when the resulting session has no pending
                    // command left.
                    resolved = result.Pending == null;
                    return result;
                }
                finally
                {
                    // Whenever the command ends unresolved, including on failure, and the lease
                    // reports a handed-off owner, that owner is recorded unless custody was
                    // already released.
                    lock (custody)
                    {
                        if (!released && !resolved &&
                            lease.HandedOffCommandOwner != Guid.Empty)
                        {
                            uncertainAccount = lease.HandedOffCommandOwner;
                        }
                    }
                }
            }
            private async Task<F02ClientSession> SubmitWithHandlerAsync(
                F02ClientAuthenticatedHandler handler,
                AlphaGoogleQaSession.BoundF02Lease lease,
                F02ParseBudget budget,
                CancellationToken token)
            {
                // The transport is disposed when the post completes. The handler itself is
                // disposed later by the drain delegate.
                using (F02ClientTransport transport = new F02ClientTransport(
                           lease.ServiceOrigin,
                           handler,
                           Frozen.CurrentSnapshot.Projection.Profile))
                {
                    return await SubmitFrozenAsync(
                        transport,
                        lease,
                        budget,
                        token);
                }
            }
            private async Task<F02ClientSession> SubmitFrozenAsync(
                F02ClientTransport transport,
                AlphaGoogleQaSession.BoundF02Lease lease,
                F02ParseBudget budget,
                CancellationToken token)
            {
                // A non-empty handed-off owner means this lease has already posted a command, so a
                // second post is refused.
                if (lease.HandedOffCommandOwner != Guid.Empty)
                {
                    throw new InvalidOperationException(
                        "This command has already been handed to the transport.");
                }
                F02TransportReply reply = await transport.PostPendingAsync(
                    Frozen,
                    budget,
                    token);
                // Only a Receipt that arrives under a live token and a current lease is observed.
                // For example, a Receipt that arrives just after cancellation still becomes a
                // ResponseUncertain recovery.
                return !token.IsCancellationRequested && lease.IsCurrent() &&
                    reply.Outcome == F02TransportOutcome.Receipt
                    ? Frozen.ObserveReceipt(reply.CopyBody(budget), budget).Next
                    : Frozen.RequireRecovery(
                        F02RecoveryReason.ResponseUncertain,
                        budget);
            }
        }
        /// <summary>
        /// The private-QA handler, with its pinned transport factory, is chosen only when the lease
        /// is a BoundF02Lease and its origin matches the private QA origin; all other leases get
        /// the standard handler.
        /// </summary>
        private static F02ClientAuthenticatedHandler CreateHandler(
            IF02ClientQaAdmissionLease lease)
        {
            RequireAdmission(lease);
            Uri origin = lease.ServiceOrigin;
            AlphaGoogleQaSession.BoundF02Lease bound =
                lease as AlphaGoogleQaSession.BoundF02Lease;
            return bound != null &&
                AlphaGoogleQaSession.MatchesPrivateQaOrigin(origin)
                    ? F02ClientAuthenticatedHandler.CreatePrivateQa(
                        origin,
                        bound.Bearer,
                        bound.ExpiresAt,
                        bound.CreatePrivateTransport)
                    : F02ClientAuthenticatedHandler.Create(
                        origin,
                        lease.Bearer,
                        lease.ExpiresAt,
                        false);
        }
        /// <summary>
        /// Checks run in a fixed order: null lease, non-revocable lifetime, a lifetime that is
        /// already cancelled (which throws OperationCanceledException), and then currency. The
        /// lifetime token is returned so callers can link it.
        /// </summary>
        private static CancellationToken RequireAdmission(IF02ClientQaAdmissionLease lease)
        {
            if (lease == null)
            {
                throw new InvalidOperationException(
                    "The QA Battle requires an admitted Root session.");
            }
            CancellationToken token = lease.Lifetime;
            if (!token.CanBeCanceled)
            {
                throw new InvalidOperationException(
                    "The admitted QA session must be revocable.");
            }
            token.ThrowIfCancellationRequested();
            if (!lease.IsCurrent())
            {
                throw new InvalidOperationException(
                    "The QA session no longer admits this Battle route.");
            }
            return token;
        }
    }
}
