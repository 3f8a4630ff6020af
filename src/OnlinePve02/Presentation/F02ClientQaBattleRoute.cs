/*
 * Owns one QA battle route in the Unity scene. Static factories check the thread and scene inputs,
 * obtain an admission lease, build the route and bind an entry handle that shows the Start
 * control. BeginAsync, RetryUncertainStartAsync and ReconnectAsync all pass through Enter, which
 * checks that the admission and parent are still current and lets only one operation run at a time
 * through the working flag. The route holds the admission, the entry and reconnect handles, a
 * retained client session and, for bound leases, the armed start custody. LogoutAndDrainAsync or
 * Dispose retire the route once, and each releases the handles through DrainPresentationAsync,
 * whose chained task is exposed as DrainCompletion.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.OnlinePve02.Client;
using UnityEngine;
using UnityEngine.EventSystems;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    /// <summary>
    /// Created only through the static factories, since the constructor is private; a route whose
    /// discovery fails is logged out and drained before the error leaves the factory.
    /// </summary>
    internal sealed class F02ClientQaBattleRoute : IDisposable
    {
        /// <summary>
        /// Opens a route from a launch grant: ApplicationRoot admits the grant into a trusted
        /// admission, and the session provider's unit order is passed to discovery. The input
        /// module must sit on the same GameObject as the given EventSystem, and the parent must be
        /// active in the hierarchy.
        /// </summary>
        internal static async Task<F02ClientQaBattleRoute> OpenAsync(IF02ClientQaLaunchGrant grant,
            Transform parent, EventSystem events, BaseInputModule input, F02ParseBudget budget,
            int eventLines, float cellSize, float elevationStep,
            IReadOnlyDictionary<string, GameObject> visuals, string locale, CancellationToken cancellationToken)
        {
            ApplicationRoot.RequireF02QaUnityThread();
            if (parent == null || !parent.gameObject.activeInHierarchy || events == null || input == null
                || input.GetComponent<EventSystem>() != events || budget == null)
            {
                throw new InvalidOperationException("The explicit QA scene inputs are unavailable.");
            }

            var definition = F02TrustedDefinition.Create();
            // The grant is admitted before any route exists, so if admission throws there is
            // nothing to log out.
            return await DiscoverOwnedAsync(await ApplicationRoot.AdmitF02QaAsync(grant, cancellationToken),
                definition, F02ClientQaSessionProvider.OrderedUnits(), parent, events, input, budget,
                eventLines, cellSize, elevationStep, visuals, locale, cancellationToken);
        }

        /// <summary>
        /// Opens a route for an existing session owner: the owner binds the start-admission proof
        /// into a lease, and no unit order is passed, so discovery receives null.
        /// </summary>
        internal static async Task<F02ClientQaBattleRoute> OpenAsync(AlphaGoogleQaSession owner,
            IF02GoogleQaStartAdmission proof, Transform parent, EventSystem events,
            BaseInputModule input, F02ParseBudget budget, int eventLines, float cellSize,
            float elevationStep, IReadOnlyDictionary<string, GameObject> visuals, string locale,
            CancellationToken cancellationToken)
        {
            ApplicationRoot.RequireF02QaUnityThread();
            if (owner == null || parent == null || !parent.gameObject.activeInHierarchy || events == null
                || input == null || input.GetComponent<EventSystem>() != events || budget == null)
            {
                throw new InvalidOperationException("The explicit Google QA scene inputs are unavailable.");
            }
            // Checked before the proof is bound, so a cancelled call leaves the owner without a
            // new lease.
            cancellationToken.ThrowIfCancellationRequested();
            var definition = F02TrustedDefinition.Create();
            return await DiscoverOwnedAsync(owner.BindGoogleStartAdmission(proof), definition,
                null, parent, events, input, budget, eventLines, cellSize, elevationStep, visuals, locale,
                cancellationToken);
        }

        /// <summary>
        /// Builds a route from a lease that is already bound and skips the thread and scene-input
        /// checks of the OpenAsync overloads; DiscoverOwnedAsync still calls RequireCurrent after
        /// discovery.
        /// </summary>
        internal static Task<F02ClientQaBattleRoute> DiscoverGoogleHomeAsync(
            AlphaGoogleQaSession.BoundF02Lease lease, Transform parent, EventSystem events,
            BaseInputModule input, F02ParseBudget budget, int eventLines, float cellSize,
            float elevationStep, IReadOnlyDictionary<string, GameObject> visuals,
            string locale, CancellationToken token)
        {
            return DiscoverOwnedAsync(lease, F02TrustedDefinition.Create(), null, parent, events, input,
                budget, eventLines, cellSize, elevationStep, visuals, locale, token);
        }

        private static async Task<F02ClientQaBattleRoute> DiscoverOwnedAsync(
            IF02ClientQaAdmissionLease admission, F02Definition definition,
            IReadOnlyList<Guid> orderedUnits, Transform parent, EventSystem events,
            BaseInputModule input, F02ParseBudget budget, int eventLines, float cellSize,
            float elevationStep, IReadOnlyDictionary<string, GameObject> visuals,
            string locale, CancellationToken cancellationToken)
        {
            // The route is built before discovery so that a failure can be cleaned up through the
            // route's own logout path.
            var route = new F02ClientQaBattleRoute(admission, parent, events, input, definition, budget,
                eventLines, cellSize, elevationStep, visuals);
            try
            {
                // Guid.NewGuid is passed as the id source. RequireCurrent afterwards rejects the
                // result if the admission or parent stopped being current during the await.
                route.entry = await F02ClientQaBattleEntryBinding.DiscoverAsync(admission, orderedUnits,
                    locale, parent, events, input, route.definition, budget, eventLines, cellSize,
                    elevationStep, visuals, Guid.NewGuid, cancellationToken);
                route.RequireCurrent();
                return route;
            }
            catch (Exception failure)
            {
                // Cleanup uses CancellationToken.None so a cancelled caller token cannot stop
                // logout. If cleanup also fails, both errors go out together; otherwise throw
                // rethrows the original failure unchanged.
                try { await route.LogoutAndDrainAsync(CancellationToken.None); }
                catch (Exception logoutFailure)
                {
                    throw new AggregateException(failure, logoutFailure);
                }
                throw;
            }
        }

        /// <summary>
        /// Starts the battle under startId. For a bound lease the prepared formation is confirmed
        /// first, and when the lease has a typed start the encoded Start body is armed under that
        /// id and held in startCustody before the entry sends it.
        /// </summary>
        internal async Task BeginAsync(Guid startId, CancellationToken cancellationToken)
        {
            Enter();
            try
            {
                if (entry == null)
                {
                    throw new InvalidOperationException("This route has no Start control.");
                }
                if (admission is AlphaGoogleQaSession.BoundF02Lease started)
                {
                    await started.ConfirmPreparedFormationAsync(cancellationToken);
                    // Confirmation was awaited, so currency and cancellation are checked again
                    // before anything is armed.
                    RequireCurrent();
                    cancellationToken.ThrowIfCancellationRequested();
                    if (started.HasTypedStart)
                    {
                        var body = F02ClientCommands.EncodeStartBody(entry.PreparedStart, budget);
                        startCustody = new GoogleQaPendingStart(started.ArmStart(startId, body));
                    }
                }
                await entry.BeginAsync(startId, cancellationToken);
                // Once the entry exposes a confirmed session it is retained for later reconnects
                // and the armed custody is disposed; if no session appears, the custody stays
                // held.
                if (admission is AlphaGoogleQaSession.BoundF02Lease)
                {
                    retained = entry.Shell?.Controller?.Session;
                    if (retained != null) { startCustody?.Dispose(); }
                }
            }
            finally
            {
                // Enter set working and nothing clears it before this point, so any custody still
                // held is sealed as uncertain on every exit, including failure or cancellation,
                // before the flag is cleared.
                if (working) { startCustody?.SealUncertain(); }
                working = false;
            }
        }

        /// <summary>
        /// Resends the frozen Start request held by the entry, and fails unless the entry reports
        /// one pending; the route's own start custody is not touched here.
        /// </summary>
        internal async Task RetryUncertainStartAsync(CancellationToken cancellationToken)
        {
            Enter();
            try
            {
                if (entry == null || !entry.CanRetryPending)
                {
                    throw new InvalidOperationException("No frozen Start request is available to retry.");
                }
                await entry.RetryPendingAsync(cancellationToken);
            }
            finally { working = false; }
        }

        /// <summary>
        /// Turns a bound start lease into a snapshot lease for the confirmed battle. The session
        /// comes from the reconnect shell, else the entry shell, else the retained session, and its
        /// current snapshot's session id is bound together with the proof. The start lease is
        /// disposed only after the snapshot lease has replaced it, then the shared reconnect path
        /// runs.
        /// </summary>
        internal Task ReconnectAsync(IF02GoogleQaSnapshotAdmission proof, CancellationToken cancellationToken)
        {
            ApplicationRoot.RequireF02QaUnityThread();
            cancellationToken.ThrowIfCancellationRequested();
            // Checked here without Enter because the admission is swapped before the overload
            // below calls Enter against the new lease.
            if (retired || working || parent == null || !parent.gameObject.activeInHierarchy
                || !(admission is AlphaGoogleQaSession.BoundF02Lease start))
            {
                throw new InvalidOperationException("The Google QA route cannot begin a Snapshot.");
            }
            var confirmed = reconnect?.Shell ?? entry?.Shell;
            var previous = confirmed?.Controller?.Session ?? retained;
            if (previous == null)
            {
                throw new InvalidOperationException("A confirmed battle is required for Snapshot.");
            }
            var snapshot = start.BindSnapshotAdmission(proof, previous.CurrentSnapshot.SessionId);
            retained = previous;
            admission = snapshot;
            start.Dispose();
            return ReconnectAsync(cancellationToken);
        }

        /// <summary>
        /// Rebinds the battle view to the retained session. The existing entry and reconnect
        /// handles are drained first, so the new reconnect handle is the only presentation left
        /// afterwards.
        /// </summary>
        internal async Task ReconnectAsync(CancellationToken cancellationToken)
        {
            Enter();
            try
            {
                var confirmed = reconnect?.Shell ?? entry?.Shell;
                retained = confirmed?.Controller?.Session
                    ?? retained;
                if (retained == null)
                {
                    throw new InvalidOperationException("No confirmed battle can be reconnected.");
                }
                await DrainPresentationAsync();
                cancellationToken.ThrowIfCancellationRequested();
                RequireCurrent();
                reconnect = await F02ClientQaBattleEntryBinding.ReconnectAsync(admission, retained,
                    parent, events, input, definition, budget, eventLines, cellSize, elevationStep, visuals,
                    Guid.NewGuid, cancellationToken);
                RequireCurrent();
                // A trusted admission keeps no session after reconnecting; other leases keep the
                // reconnected session so a later snapshot can find it.
                retained = admission is F02ClientQaAdmission ? null : reconnect.Shell?.Controller?.Session;
            }
            catch (Exception failure)
            {
                // On failure any partly built presentation is drained too; if draining also fails,
                // both errors go out together.
                try { await DrainPresentationAsync(); }
                catch (Exception drainFailure) { throw new AggregateException(failure, drainFailure); }
                throw;
            }
            finally { working = false; }
        }

        /// <summary>
        /// Retires the route once and returns one shared task, so repeat calls get the same
        /// completion. It refuses while an operation runs and after Dispose, which retires without
        /// setting a logout task. A trusted admission logs out through ApplicationRoot while the
        /// presentation drains at the same time; other leases are disposed at once.
        /// </summary>
        internal Task LogoutAndDrainAsync(CancellationToken cancellationToken)
        {
            ApplicationRoot.RequireF02QaUnityThread();
            if (logoutCompletion != null) { return logoutCompletion; }
            if (working)
            {
                throw new InvalidOperationException("Wait for the active QA route operation before logout.");
            }
            if (retired)
            {
                throw new InvalidOperationException("The retired QA route requires supervisor reconciliation.");
            }
            retired = true;
            startCustody?.Dispose();
            retained = null;
            if (admission is F02ClientQaAdmission trusted)
            {
                logoutCompletion = Task.WhenAll(
                    ApplicationRoot.LogoutF02QaAsync(trusted, cancellationToken),
                    DrainPresentationAsync());
            }
            else
            {
                ((IDisposable)admission).Dispose();
                logoutCompletion = DrainPresentationAsync();
            }
            return logoutCompletion;
        }

        /// <summary>
        /// Synchronous retirement: a trusted admission is retired in ApplicationRoot rather than
        /// logged out, and draining starts in finally even if that throws. The drain is not awaited
        /// here; callers can wait on DrainCompletion.
        /// </summary>
        public void Dispose()
        {
            ApplicationRoot.RequireF02QaUnityThread();
            if (retired)
            {
                return;
            }
            retired = true;
            startCustody?.Dispose();
            retained = null;
            try
            {
                if (admission is F02ClientQaAdmission trusted)
                {
                    ApplicationRoot.RetireF02QaAdmission(trusted);
                }
                else
                {
                    ((IDisposable)admission).Dispose();
                }
            }
            finally { DrainPresentationAsync(); }
        }

        internal Task DrainCompletion => drain;

        /// <summary>
        /// Non-null only while the route is live and holds a retained session; it returns the
        /// entry's shell, not the reconnect shell.
        /// </summary>
        internal F02ClientQaBattleShell StartedShell => retired || retained == null
            ? null
            : entry?.Shell;

        /// <summary>
        /// Exposes the custody only while its record is still pending.
        /// </summary>
        internal GoogleQaPendingStart PendingGoogleStart =>
            startCustody != null && startCustody.IsPending ? startCustody : null;

        /// <summary>
        /// Hands the start custody to the caller: it is sealed as uncertain and removed from the
        /// route either way, then returned if still pending or disposed otherwise. The local named
        /// retained is the custody, not the session field.
        /// </summary>
        internal GoogleQaPendingStart TakeUncertainStart()
        {
            var retained = startCustody;
            if (retained == null) { return null; }
            retained.SealUncertain();
            startCustody = null;
            if (retained.IsPending) { return retained; }
            retained.Dispose();
            return null;
        }

        /// <summary>
        /// A trusted admission counts as current only while ApplicationRoot still owns it; other
        /// leases answer for themselves. The route also stops being current once retired or when
        /// its parent is destroyed or inactive.
        /// </summary>
        private void RequireCurrent()
        {
            var current = admission is F02ClientQaAdmission trusted
                ? ApplicationRoot.OwnsF02QaAdmission(trusted)
                : admission.IsCurrent();
            if (retired || !current || parent == null || !parent.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("This explicit QA route is no longer current.");
            }
        }

        /// <summary>
        /// Guards every operation: checks currency, then takes the working flag, which each caller
        /// clears in its finally.
        /// </summary>
        private void Enter()
        {
            RequireCurrent();
            if (working) { throw new InvalidOperationException("A QA route operation is already running."); }
            working = true;
        }

        /// <summary>
        /// Takes both handles off the route before disposing them, so a later drain cannot reach
        /// them again, and chains the new work onto the previous drain, so DrainCompletion waits
        /// for every drain started so far.
        /// </summary>
        private Task DrainPresentationAsync()
        {
            var currentEntry = entry;
            var currentReconnect = reconnect;
            entry = null;
            reconnect = null;
            drain = Task.WhenAll(drain, RetireAsync(currentEntry, currentEntry?.DrainCompletion),
                RetireAsync(currentReconnect, currentReconnect?.DrainCompletion));
            return drain;
        }

        /// <summary>
        /// Disposes the handle, then awaits its completion even if Dispose threw; a null owner or
        /// completion is skipped.
        /// </summary>
        private static async Task RetireAsync(IDisposable owner, Task completion)
        {
            try { owner?.Dispose(); }
            finally { if (completion != null) { await completion; } }
        }

        private F02ClientQaBattleRoute(IF02ClientQaAdmissionLease admission, Transform parent,
            EventSystem events, BaseInputModule input, F02Definition definition,
            F02ParseBudget budget, int eventLines, float cellSize, float elevationStep,
            IReadOnlyDictionary<string, GameObject> visuals)
        {
            this.admission = admission;
            this.parent = parent;
            this.events = events;
            this.input = input;
            this.budget = budget;
            this.eventLines = eventLines;
            this.cellSize = cellSize;
            this.elevationStep = elevationStep;
            this.visuals = visuals;
            this.definition = definition;
        }

        private readonly Transform parent;
        private readonly EventSystem events;
        private readonly BaseInputModule input;
        private readonly F02Definition definition;
        private readonly F02ParseBudget budget;
        private readonly int eventLines;
        private readonly float cellSize;
        private readonly float elevationStep;
        private readonly IReadOnlyDictionary<string, GameObject> visuals;
        /// <summary>
        /// Replaced when a start lease becomes a snapshot lease in ReconnectAsync(proof).
        /// </summary>
        private IF02ClientQaAdmissionLease admission;
        private F02ClientQaEntryHandle entry;
        private F02ClientQaReconnectHandle reconnect;
        /// <summary>
        /// Session kept across drains so a later reconnect can rebuild the view; cleared on
        /// retirement.
        /// </summary>
        private F02ClientSession retained;
        /// <summary>
        /// Set once by LogoutAndDrainAsync; later calls return it.
        /// </summary>
        private Task logoutCompletion;
        private bool working;
        private bool retired;
        /// <summary>
        /// Custody of an armed Start for bound leases; given up through TakeUncertainStart or
        /// disposed.
        /// </summary>
        private GoogleQaPendingStart startCustody;
        /// <summary>
        /// Starts completed, so the first drain has nothing earlier to wait for.
        /// </summary>
        private Task drain = Task.CompletedTask;
    }

    /// <summary>
    /// Public view of an armed start record: it exposes the account, key, lifetime and a copy of
    /// the body, and matches by account, key and body SHA-256 hash, while sealing and disposal stay
    /// internal to the assembly.
    /// </summary>
    public sealed class GoogleQaPendingStart
    {
        private readonly AlphaGoogleQaSession.ConfirmedStart record;

        internal GoogleQaPendingStart(AlphaGoogleQaSession.ConfirmedStart record)
        {
            this.record = record;
        }

        public Guid AccountId => record.Account;
        public Guid Key => record.Key;
        public CancellationToken Lifetime => record.Lifetime;
        public byte[] CopyBody() { return record.CopyBody(); }
        public bool Matches(Guid account, Guid key, string bodySha256)
        {
            return record.Matches(account, key, bodySha256);
        }
        internal bool IsPending => record.IsPending;
        internal void SealUncertain() { record.SealUncertain(); }
        internal void Dispose() { record.Dispose(); }
        /// <summary>
        /// Ties custody to the receiving owner: when its lifetime ends, this start is disposed
        /// (at once if that lifetime has already ended).
        /// </summary>
        internal void RevokeWith(CancellationToken lifetime) { lifetime.Register(Dispose); }
    }
}
