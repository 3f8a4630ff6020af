/*
 * Bridges a Start exchange to a battle shell on the Unity main thread, using UI objects it borrows
 * but does not own. The constructor checks the borrowed parent, EventSystem and input module and
 * hands the transport to a Start coordinator. RunAsync allows one attempt at a time: it runs the
 * exchange and, if the coordinator hands over a started session, builds a shell and publishes it
 * only when the attempt is still current and the UI still live. Any failure, cancellation without
 * a possible retry, or loss of the UI disposes the bridge. DrainCompletion completes once the
 * bridge is disposed and no attempt is running, and carries every cleanup failure gathered along
 * the way.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.OnlinePve02.Client;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace IxlaLix.Tactics.OnlinePve02.Presentation;

/// Unity/main-thread Start-to-Battle bridge with fail-closed retry and Dispose.
public sealed partial class F02ClientQaStartToBattle : IDisposable
{
    private readonly int ownerThread;
    private readonly Transform parent;
    private readonly EventSystem? events;
    private readonly BaseInputModule? input;
    /// <summary>
    /// Captured once; BorrowedUiIsLive fails if the parent or EventSystem later moves to another
    /// scene or this scene unloads.
    /// </summary>
    private readonly Scene scene;
    private readonly F02Definition definition;
    private readonly F02ParseBudget budget;
    private readonly int eventLines;
    private readonly float cellSize;
    private readonly float elevationStep;
    private readonly IReadOnlyDictionary<string, GameObject>? visuals;
    private readonly Func<Guid>? commandIdSupplier;
    private readonly F02ClientStartCoordinator start;
    /// <summary>
    /// Asynchronous continuations keep code awaiting DrainCompletion from running inline inside
    /// TrySetResult, which is called during Dispose or RunAsync's finally.
    /// </summary>
    private readonly TaskCompletionSource<bool> drained =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Non-null while RunAsync is in progress; it blocks a second run and holds back drain
    /// completion until the attempt unwinds.
    /// </summary>
    private Attempt? active;
    private F02ClientQaBattleShell? shell;
    private bool disposed;
    /// <summary>
    /// Keeps CompleteDrainIfReady from starting the drain while Dispose is still replacing
    /// startDrain and shellDrain.
    /// </summary>
    private bool disposalInProgress;
    private Task startDrain = Task.CompletedTask;
    private Task shellDrain = Task.CompletedTask;
    /// <summary>
    /// A shell build or rejection failure that was thrown to one caller; it is stored so
    /// DrainCompletion reports it as well.
    /// </summary>
    private Exception? unpublishedCleanupFailure;

    public F02ClientQaStartToBattle(
        Transform parent,
        EventSystem? borrowedEvents,
        BaseInputModule? borrowedInput,
        F02Definition trustedDefinition,
        F02ParseBudget budget,
        int maximumVisibleEventLines,
        float cellSize,
        float elevationStep,
        IReadOnlyDictionary<string, GameObject>? kernelVisualBindings,
        F02ClientTransport ownedTransport,
        Func<Guid>? commandIdSupplier)
    {
        RequireUnityContext();
        ownerThread = Thread.CurrentThread.ManagedThreadId;
        if (parent == null) throw new ArgumentNullException(nameof(parent));
        this.parent = parent;
        events = borrowedEvents;
        input = borrowedInput;
        scene = parent.gameObject.scene;
        if (!BorrowedUiIsLive())
            throw new ArgumentException(
                "Borrow an active non-Canvas parent and its scene's current EventSystem and enabled input module.",
                nameof(parent));
        if (maximumVisibleEventLines <= 0) throw new ArgumentOutOfRangeException(nameof(maximumVisibleEventLines));
        // NaN fails the greater-than test and infinities are rejected explicitly, so only finite
        // positive sizes pass.
        if (!PositiveFinite(cellSize)) throw new ArgumentOutOfRangeException(nameof(cellSize));
        if (!PositiveFinite(elevationStep)) throw new ArgumentOutOfRangeException(nameof(elevationStep));
        definition = trustedDefinition ?? throw new ArgumentNullException(nameof(trustedDefinition));
        this.budget = budget ?? throw new ArgumentNullException(nameof(budget));
        eventLines = maximumVisibleEventLines;
        this.cellSize = cellSize;
        this.elevationStep = elevationStep;
        this.commandIdSupplier = commandIdSupplier ?? throw new ArgumentNullException(nameof(commandIdSupplier));
        // The bindings are copied with an ordinal comparer, so later changes to the caller's
        // dictionary do not reach shell construction; null leaves visuals null.
        if (kernelVisualBindings is not null)
        {
            var copy = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            foreach (var pair in kernelVisualBindings) copy.Add(pair.Key, pair.Value);
            visuals = copy;
        }
        start = new F02ClientStartCoordinator(
            ownedTransport,
            F02ClientProfile.Create(definition),
            budget);
    }

    /// The ready shell while this bridge is undisposed and its borrowed UI is live.
    public F02ClientQaBattleShell? Shell
    {
        get
        {
            RequireUnityThread();
            return !disposed && shell != null &&
                   !shell.IsDisposed && BorrowedUiIsLive()
                ? shell
                : null;
        }
    }
    public F02TransportOutcome? LastOutcome => start.LastOutcome;
    public bool CanRetryPending
    {
        get
        {
            RequireUnityThread();
            return !disposed && active is null && start.CanRetryPending && BorrowedUiIsLive();
        }
    }
    public Task DrainCompletion => drained.Task;

    public Task BeginAsync(Guid startId, F02StartRequest request, CancellationToken cancellationToken = default) =>
        RunAsync(() => start.BeginAsync(startId, request, cancellationToken), cancellationToken);

    public Task RetryPendingAsync(CancellationToken cancellationToken = default) =>
        RunAsync(() => start.RetryPendingAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// Marks the attempt so RunAsync and BuildShellAsync will not publish a shell, and asks the
    /// coordinator to abort its exchange.
    /// </summary>
    public void CancelInFlight()
    {
        RequireUnityThread();
        if (disposed || active is null) return;
        active.Cancelled = true;
        start.CancelInFlight();
    }

    private async Task RunAsync(Func<Task> exchange, CancellationToken token)
    {
        RequireUnityThread();
        RequireUnityContext();
        if (disposed) throw new ObjectDisposedException(nameof(F02ClientQaStartToBattle));
        // Once the coordinator has handed its session over, this bridge never runs another
        // exchange.
        if (active is not null || start.HasTransferred)
            throw new InvalidOperationException("A Start is already running or a shell has already claimed it.");
        if (!BorrowedUiIsLive()) throw new InvalidOperationException("The borrowed QA UI is no longer live.");
        token.ThrowIfCancellationRequested();
        // A fresh object per run, so BuildShellAsync can tell by reference whether its attempt is
        // still the active one.
        var attempt = new Attempt();
        active = attempt;
        try
        {
            await exchange();
            if (disposed) return;
            if (!BorrowedUiIsLive()) { Dispose(); return; }
            // A cancelled attempt keeps the bridge alive only if the coordinator still allows a
            // retry; otherwise the bridge is disposed.
            if (attempt.Cancelled || token.IsCancellationRequested)
            {
                if (!start.CanRetryPending) Dispose();
                return;
            }

            if (start.TryTakeStarted(out var admitted, out var transport))
                await BuildShellAsync(attempt, token, admitted!, transport!);
        }
        finally
        {
            // Runs on success and on failure; clearing active before CompleteDrainIfReady lets a
            // Dispose that happened during the exchange finish its drain now.
            if (!disposed && !BorrowedUiIsLive()) Dispose();
            active = null;
            CompleteDrainIfReady();
        }
    }

    private async Task BuildShellAsync(
        Attempt attempt,
        CancellationToken token,
        F02ClientSession admitted,
        F02ClientTransport transport)
    {
        F02ClientQaBattleShell? newShell;
        try
        {
            newShell = await F02ClientQaBattleShell.CreateAsync(
                parent,
                events,
                input,
                definition,
                admitted,
                budget,
                eventLines,
                cellSize,
                elevationStep,
                visuals,
                transport,
                commandIdSupplier);
        }
        catch (Exception failure)
        {
            // The shell never took the transport, so it is disposed here; the failure is stored
            // for DrainCompletion, the bridge is disposed, and the failure is rethrown with its
            // original stack.
            Exception cleanupFailure = failure;
            try { transport.Dispose(); }
            catch (Exception disposeFailure) { cleanupFailure = new AggregateException(failure, disposeFailure); }

            unpublishedCleanupFailure = cleanupFailure;
            Dispose();
            ExceptionDispatchInfo.Capture(cleanupFailure).Throw();
            return;
        }

        Exception? rejected = null;
        try
        {
            // The conditions are checked again after reading readiness, and the attempt must still
            // be the active one; only then is the shell published, and a shell that is no longer
            // ready becomes a rejection.
            if (!disposed && !attempt.Cancelled && !token.IsCancellationRequested &&
                BorrowedUiIsLive())
            {
                var ready = newShell != null && !newShell.IsDisposed && newShell.IsReady;
                if (BorrowedUiIsLive() &&
                    ReferenceEquals(active, attempt) && !disposed && !attempt.Cancelled &&
                    !token.IsCancellationRequested)
                {
                    if (!ready)
                        throw new InvalidOperationException("The constructed QA shell is no longer ready.");
                    shell = newShell;
                    return;
                }
            }
        }
        catch (Exception failure)
        {
            rejected = failure;
        }

        // Each path that did not publish ends here. The new shell was never stored in the shell
        // field, so Dispose cannot close it and it is closed explicitly; a quiet rejection such as
        // cancellation throws nothing.
        Dispose();
        try { await CloseShellAsync(newShell!); }
        catch (Exception cleanupFailure)
        {
            rejected = rejected is null ? cleanupFailure : new AggregateException(rejected, cleanupFailure);
        }

        if (rejected is not null)
        {
            unpublishedCleanupFailure = rejected;
            ExceptionDispatchInfo.Capture(rejected).Throw();
        }
    }

    /// <summary>
    /// Idempotent, on the owner thread only. Cancels a running attempt, disposes the Start
    /// coordinator (and the transport it still holds) and closes a published shell. Their
    /// failures are not thrown here; DrainCompletion reports them once no attempt is running.
    /// </summary>
    public void Dispose()
    {
        RequireUnityThread();
        if (disposed) return;
        disposed = true;
        disposalInProgress = true;
        try
        {
            if (active is not null) active.Cancelled = true;
            // The drain is taken before disposal so that the coordinator's own failures during
            // disposal still reach DrainCompletion.
            startDrain = start.DrainCompletion;
            // The coordinator reports its own cancellation and disposal failures to startDrain.
            try { start.Dispose(); } catch (Exception) { }
            shellDrain = CloseShellAsync(shell);
        }
        finally
        {
            disposalInProgress = false;
            CompleteDrainIfReady();
        }
    }

    private void CompleteDrainIfReady()
    {
        // The drain is started here, or again from RunAsync's finally once the attempt unwinds;
        // TrySetResult and TrySetException ignore a second completion.
        if (!disposed || disposalInProgress || active is not null) return;
        _ = FinishDrainAsync(startDrain, shellDrain, unpublishedCleanupFailure, drained);
    }

    private static Task CloseShellAsync(F02ClientQaBattleShell? value) =>
        value is null
            ? Task.CompletedTask
            : CloseAsync(value.Dispose, () => value.DrainCompletion);

    /// <summary>
    /// A dispose failure does not skip the drain. If both fail they are aggregated; if only dispose
    /// failed, it is rethrown after the drain completes.
    /// </summary>
    private static async Task CloseAsync(Action dispose, Func<Task> drain)
    {
        Exception? primary = null;
        try { dispose(); }
        catch (Exception failure) { primary = failure; }
        try { await drain().ConfigureAwait(false); }
        catch (Exception drainFailure)
        {
            if (primary is not null) throw new AggregateException(primary, drainFailure);
            throw;
        }

        if (primary is not null) ExceptionDispatchInfo.Capture(primary).Throw();
    }

    private static async Task FinishDrainAsync(
        Task startDrain,
        Task shellDrain,
        Exception? unpublishedFailure,
        TaskCompletionSource<bool> completion)
    {
        // Failures are collected in a fixed order: the unpublished failure, then the coordinator's
        // drain, then the shell's drain. Completion succeeds only when none occurred.
        List<Exception>? errors = null;
        if (unpublishedFailure is not null)
            (errors ??= new List<Exception>()).Add(unpublishedFailure);
        try { await startDrain.ConfigureAwait(false); }
        catch (Exception failure) { (errors ??= new List<Exception>()).Add(failure); }
        try { await shellDrain.ConfigureAwait(false); }
        catch (Exception failure) { (errors ??= new List<Exception>()).Add(failure); }
        if (errors is null) completion.TrySetResult(true);
        else completion.TrySetException(errors);
    }

    /// <summary>
    /// Example: the parent being placed under a Canvas, another EventSystem becoming current, or
    /// the input module being disabled each make this false.
    /// </summary>
    private bool BorrowedUiIsLive() =>
        parent != null && parent.gameObject.activeInHierarchy &&
        scene.isLoaded &&
        parent.gameObject.scene == scene &&
        parent.GetComponentInParent<Canvas>() == null &&
        events != null && events.isActiveAndEnabled &&
        EventSystem.current == events &&
        events.gameObject.scene == scene &&
        input != null && input.isActiveAndEnabled &&
        input.GetComponent<EventSystem>() == events;

    private static bool PositiveFinite(float value) =>
        value > 0f && !float.IsInfinity(value);

    private void RequireUnityThread()
    {
        if (Thread.CurrentThread.ManagedThreadId != ownerThread)
            throw new InvalidOperationException(
                "Use the QA Start bridge on its captured Unity thread.");
    }

    private static void RequireUnityContext()
    {
        if (SynchronizationContext.Current?.GetType().FullName !=
            "UnityEngine.UnitySynchronizationContext")
            throw new InvalidOperationException(
                "Use the QA Start bridge on the Unity main context.");
    }

    /// <summary>
    /// A reference type so that RunAsync, CancelInFlight and BuildShellAsync all see the same flag.
    /// </summary>
    private sealed class Attempt { internal bool Cancelled; }
}
