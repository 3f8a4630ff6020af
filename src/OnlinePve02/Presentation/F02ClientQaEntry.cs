/*
 * Discovers the single online stage and wraps the resulting Start-to-Battle bridge in an entry
 * that can be used only while the QA session admits it. DiscoverAsync checks the Unity context and
 * the admission, builds the profile, the start request and an authenticated handler, then hands
 * them to DiscoverCoreAsync. DiscoverCoreAsync creates the transport, fetches the stages, builds
 * the bridge and constructs the entry, disposing whatever it already created if any step fails.
 * The entry gates each member on the Unity thread, on not being disposed and on a current
 * admission, and allows one Start plus retries the bridge reports as possible. Ending the session
 * disposes the handler at once and schedules the entry's own Dispose on the Unity context;
 * F02ClientQaEntryHandle is a public wrapper that only forwards to the entry.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.OnlinePve02.Client;
using UnityEngine;
using UnityEngine.EventSystems;

namespace IxlaLix.Tactics.OnlinePve02.Presentation;

/// One QA admission whose factory bearer never leaves its handler.
internal sealed partial class F02ClientQaEntry : IDisposable
{
    private readonly F02ClientQaStartToBattle owner;
    private readonly F02StartRequest request;
    private readonly Func<bool> admissionIsCurrent;
    private readonly CancellationToken sessionLifetime;
    private readonly CancellationTokenRegistration revokeOnSessionEnd;
    /// <summary>
    /// Captured in the constructor, which runs after DiscoverCoreAsync's awaits resume on the
    /// captured Unity context, so this is the Unity thread's id.
    /// </summary>
    private readonly int unityThreadId;
    /// <summary>
    /// Set before the exchange starts, so even a failed or cancelled Start cannot be sent again
    /// through BeginAsync; only RetryPendingAsync can follow.
    /// </summary>
    private bool startRequested;
    private bool disposed;

    private F02ClientQaEntry(
        F02ClientQaStartToBattle owner,
        F02StartRequest request,
        F02ClientAuthenticatedHandler handler,
        Func<bool> admissionIsCurrent,
        CancellationToken sessionLifetime,
        SynchronizationContext unityContext)
    {
        this.owner = owner;
        this.request = request;
        this.admissionIsCurrent = admissionIsCurrent;
        this.sessionLifetime = sessionLifetime;
        unityThreadId = Thread.CurrentThread.ManagedThreadId;
        // Completes only when both the bridge and the handler have drained, so callers see the
        // transport and handler teardown together.
        DrainCompletion = Task.WhenAll(owner.DrainCompletion, handler.DrainCompletion);
        // If the session token is already cancelled, this callback runs synchronously inside the
        // constructor; otherwise it runs on whichever thread cancels. The handler is disposed
        // right there, but Dispose must run on the Unity thread, so it is posted to the Unity
        // context instead, and the finally still posts it when handler disposal throws.
        revokeOnSessionEnd = sessionLifetime.Register(() =>
        {
            try { handler.Dispose(); }
            finally
            {
                unityContext.Post(static value => ((F02ClientQaEntry)value!).Dispose(), this);
            }
        });
    }

    internal Task DrainCompletion { get; }
    internal F02StartRequest PreparedStart => request;

    /// <summary>
    /// Throws instead of returning false when the entry is disposed, off-thread or no longer
    /// admitted.
    /// </summary>
    internal bool CanRetryPending
    {
        get
        {
            RequireCurrentEntry();
            return owner.CanRetryPending;
        }
    }

    internal F02ClientQaBattleShell? Shell
    {
        get
        {
            RequireCurrentEntry();
            return owner.Shell;
        }
    }

    internal async Task BeginAsync(Guid startId, CancellationToken cancellationToken = default)
    {
        RequireCurrentEntry();
        if (startRequested)
            throw new InvalidOperationException("This discovery has already received its Start action.");
        if (startId == Guid.Empty)
            throw new ArgumentException("A nonempty Start ID is required.", nameof(startId));
        // Linking makes either the session ending or the caller cancelling abort this one attempt;
        // the source is disposed when the method returns.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(
            sessionLifetime,
            cancellationToken);
        // Checked before startRequested is set, so a call that is already cancelled does not use
        // up the single Start.
        attempt.Token.ThrowIfCancellationRequested();
        startRequested = true;
        await RunAndRetireAsync(() => owner.BeginAsync(startId, request, attempt.Token));
    }

    internal async Task RetryPendingAsync(CancellationToken cancellationToken = default)
    {
        RequireCurrentEntry();
        if (!owner.CanRetryPending)
            throw new InvalidOperationException("This entry has no retryable Start.");
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(sessionLifetime, cancellationToken);
        await RunAndRetireAsync(() => owner.RetryPendingAsync(attempt.Token));
    }

    /// <summary>
    /// Runs an exchange and then retires the entry if the session or admission ended meanwhile. On
    /// failure the original exception is rethrown with its stack, unless retiring also throws, in
    /// which case both are raised together in an AggregateException.
    /// </summary>
    private async Task RunAndRetireAsync(Func<Task> run)
    {
        try
        {
            await run();
        }
        catch (Exception failure)
        {
            try
            {
                RetireIfAdmissionEnded();
            }
            catch (Exception cleanupFailure)
            {
                throw new AggregateException(failure, cleanupFailure);
            }
            throw;
        }

        RetireIfAdmissionEnded();
    }

    /// <summary>
    /// After each exchange, an entry whose session has ended or whose admission is no longer
    /// current is disposed rather than left usable.
    /// </summary>
    private void RetireIfAdmissionEnded()
    {
        if (!disposed && (sessionLifetime.IsCancellationRequested || !admissionIsCurrent()))
            Dispose();
    }

    /// <summary>
    /// Idempotent, on the Unity thread only. Ends the session registration and disposes the
    /// bridge, the outermost owner: it owns the transport, which wraps the handler.
    /// DrainCompletion reports when both have drained.
    /// </summary>
    public void Dispose()
    {
        RequireUnityThread();
        if (disposed) return;
        disposed = true;
        // The session registration is dropped first so the callback cannot later post a second
        // Dispose; the bridge is disposed in the finally even when that throws.
        try { revokeOnSessionEnd.Dispose(); }
        finally { owner.Dispose(); }
    }

    private void RequireCurrentEntry()
    {
        RequireUnityThread();
        if (disposed) throw new ObjectDisposedException(nameof(F02ClientQaEntry));
        RequireCurrentAdmission(admissionIsCurrent, sessionLifetime);
    }

    private void RequireUnityThread()
    {
        if (Thread.CurrentThread.ManagedThreadId != unityThreadId)
            throw new InvalidOperationException("Use or revoke the QA entry on the Unity thread.");
    }

    private static void RequireCurrentAdmission(
        Func<bool> admissionIsCurrent,
        CancellationToken sessionLifetime)
    {
        // An uncancellable token such as CancellationToken.None is rejected, because the entry
        // could then never be revoked.
        if (admissionIsCurrent is null || !sessionLifetime.CanBeCanceled)
            throw new InvalidOperationException("The QA entry requires a revocable session scope.");
        sessionLifetime.ThrowIfCancellationRequested();
        if (!admissionIsCurrent())
            throw new InvalidOperationException("The QA session no longer admits online entry.");
    }

    internal static Task<F02ClientQaEntry> DiscoverAsync(
        Uri serviceOrigin,
        string bearer,
        DateTimeOffset expiresAt,
        IReadOnlyList<Guid> orderedTwoOwnedIds,
        string locale,
        Transform parent,
        EventSystem? borrowedEvents,
        BaseInputModule? borrowedInput,
        F02Definition trustedDefinition,
        F02ParseBudget budget,
        int maximumVisibleEventLines,
        float cellSize,
        float elevationStep,
        IReadOnlyDictionary<string, GameObject> kernelVisualBindings,
        Func<Guid> commandIdSupplier,
        Func<bool> admissionIsCurrent,
        CancellationToken sessionLifetime,
        CancellationToken cancellationToken = default,
        Func<F02ClientAuthenticatedHandler>? admittedHandlerFactory = null)
    {
        // The context is matched by type name, so discovery must start on Unity's main
        // synchronization context, which the later awaits then resume on.
        var unityContext = SynchronizationContext.Current;
        if (unityContext?.GetType().FullName != "UnityEngine.UnitySynchronizationContext")
            throw new InvalidOperationException("Discover the QA stage on the Unity main context.");
        RequireCurrentAdmission(admissionIsCurrent, sessionLifetime);
        cancellationToken.ThrowIfCancellationRequested();
        var profile = F02ClientProfile.Create(trustedDefinition);
        var request = F02StartRequest.Create(profile, orderedTwoOwnedIds, locale, budget);
        // A supplied factory replaces the default handler built from the origin, bearer and
        // expiry; a factory that returns null is treated as an error.
        var handler = admittedHandlerFactory is not null
            ? admittedHandlerFactory() ?? throw new InvalidOperationException("The QA entry received no handler.")
            : F02ClientAuthenticatedHandler.Create(serviceOrigin, bearer, expiresAt, false);
        // From here on, DiscoverCoreAsync owns the handler and disposes it if discovery fails.
        return DiscoverCoreAsync(
            serviceOrigin,
            handler,
            profile,
            request,
            parent,
            borrowedEvents,
            borrowedInput,
            trustedDefinition,
            budget,
            maximumVisibleEventLines,
            cellSize,
            elevationStep,
            kernelVisualBindings,
            commandIdSupplier,
            admissionIsCurrent,
            sessionLifetime,
            unityContext,
            cancellationToken);
    }

    private static async Task<F02ClientQaEntry> DiscoverCoreAsync(
        Uri serviceOrigin,
        F02ClientAuthenticatedHandler handler,
        F02ClientProfile profile,
        F02StartRequest request,
        Transform parent,
        EventSystem? borrowedEvents,
        BaseInputModule? borrowedInput,
        F02Definition trustedDefinition,
        F02ParseBudget budget,
        int maximumVisibleEventLines,
        float cellSize,
        float elevationStep,
        IReadOnlyDictionary<string, GameObject> kernelVisualBindings,
        Func<Guid> commandIdSupplier,
        Func<bool> admissionIsCurrent,
        CancellationToken sessionLifetime,
        SynchronizationContext unityContext,
        CancellationToken cancellationToken)
    {
        // Tracks the outermost object built so far, so the catch disposes only that one and lets
        // it tear down what it wraps.
        F02ClientTransport? transport = null;
        F02ClientQaStartToBattle? owner = null;
        try
        {
            using var discovery = CancellationTokenSource.CreateLinkedTokenSource(
                sessionLifetime,
                cancellationToken);
            discovery.Token.ThrowIfCancellationRequested();
            RequireCurrentAdmission(admissionIsCurrent, sessionLifetime);
            transport = new F02ClientTransport(serviceOrigin, handler, profile);
            var reply = await transport.GetStagesAsync(budget, discovery.Token);
            // Checked again after the network await, because the session or admission may have
            // ended while the stages were being fetched.
            discovery.Token.ThrowIfCancellationRequested();
            RequireCurrentAdmission(admissionIsCurrent, sessionLifetime);
            // Exactly one stage must come back and it must be available; zero stages, two stages
            // or one unavailable stage all fail discovery.
            if (reply.Outcome != F02TransportOutcome.Stages ||
                reply.Stages.Count != 1 ||
                !reply.Stages[0].Available)
                throw new InvalidOperationException("Stage discovery did not admit one available trusted F02 stage.");
            owner = new F02ClientQaStartToBattle(
                parent,
                borrowedEvents,
                borrowedInput,
                trustedDefinition,
                budget,
                maximumVisibleEventLines,
                cellSize,
                elevationStep,
                kernelVisualBindings,
                transport,
                commandIdSupplier);
            discovery.Token.ThrowIfCancellationRequested();
            RequireCurrentAdmission(admissionIsCurrent, sessionLifetime);
            return new F02ClientQaEntry(
                owner,
                request,
                handler,
                admissionIsCurrent,
                sessionLifetime,
                unityContext);
        }
        catch (Exception failure)
        {
            var cleanupFailures = new List<Exception>();
            try
            {
                if (owner is not null) owner.Dispose();
                else if (transport is not null) transport.Dispose();
                else handler.Dispose();
            }
            catch (Exception cleanupFailure) { cleanupFailures.Add(cleanupFailure); }

            // The handler's drain is always awaited; the bridge's drain is added only once the
            // bridge exists, so a failure after the transport but before the bridge waits on the
            // handler alone.
            var drain = owner is null
                ? handler.DrainCompletion
                : Task.WhenAll(owner.DrainCompletion, handler.DrainCompletion);
            try { await drain.ConfigureAwait(false); }
            catch (Exception drainFailure)
            {
                // drain.Exception carries every inner failure of the combined task, whereas
                // awaiting it surfaces only the first.
                if (drain.Exception is not null) cleanupFailures.AddRange(drain.Exception.InnerExceptions);
                else cleanupFailures.Add(drainFailure);
            }

            // Without cleanup failures the original exception is rethrown unchanged, including a
            // cancellation; otherwise it leads the aggregate, followed by the cleanup failures.
            if (cleanupFailures.Count == 0) throw;
            cleanupFailures.Insert(0, failure);
            throw new AggregateException(cleanupFailures);
        }
    }
}

/// Single-use capability to the entry's only Start endpoint.
public sealed class F02ClientQaEntryHandle : IDisposable
{
    /// <summary>
    /// Every public member forwards to this entry, so the entry's thread, disposal and admission
    /// checks apply to each of them.
    /// </summary>
    private readonly F02ClientQaEntry entry;

    internal F02ClientQaEntryHandle(F02ClientQaEntry entry) => this.entry = entry;

    /// <summary>
    /// Passes no handler factory, so the public path always builds the default handler from the
    /// bearer and expiry.
    /// </summary>
    public static async Task<F02ClientQaEntryHandle> DiscoverAsync(
        Uri serviceOrigin,
        string bearer,
        DateTimeOffset expiresAt,
        IReadOnlyList<Guid> orderedTwoOwnedIds,
        string locale,
        Transform parent,
        EventSystem? borrowedEvents,
        BaseInputModule? borrowedInput,
        F02Definition trustedDefinition,
        F02ParseBudget budget,
        int maximumVisibleEventLines,
        float cellSize,
        float elevationStep,
        IReadOnlyDictionary<string, GameObject> kernelVisualBindings,
        Func<Guid> commandIdSupplier,
        Func<bool> admissionIsCurrent,
        CancellationToken sessionLifetime,
        CancellationToken cancellationToken = default) =>
        new(await F02ClientQaEntry.DiscoverAsync(
            serviceOrigin,
            bearer,
            expiresAt,
            orderedTwoOwnedIds,
            locale,
            parent,
            borrowedEvents,
            borrowedInput,
            trustedDefinition,
            budget,
            maximumVisibleEventLines,
            cellSize,
            elevationStep,
            kernelVisualBindings,
            commandIdSupplier,
            admissionIsCurrent,
            sessionLifetime,
            cancellationToken));

    public F02ClientQaBattleShell? Shell => entry.Shell;

    internal F02StartRequest PreparedStart => entry.PreparedStart;
    public bool CanRetryPending => entry.CanRetryPending;
    public Task DrainCompletion => entry.DrainCompletion;
    public Task BeginAsync(Guid startId, CancellationToken cancellationToken = default) =>
        entry.BeginAsync(startId, cancellationToken);

    public Task RetryPendingAsync(CancellationToken cancellationToken = default) =>
        entry.RetryPendingAsync(cancellationToken);

    public void Dispose() => entry.Dispose();
}
