/*
 * Turns one verified Google start admission into a confirmed battle start for a single account.
 * The steps run in order: BindProfile ties the proof to a session when the observed account
 * matches, PrepareAsync discovers the Home route on the Unity thread, and ConfirmAsync begins the
 * battle. A caller can first claim recovery through TryOwnRecovery; that caller then receives any
 * uncertain pending start when the offer is disposed. recoveryGate guards the recovery and
 * disposal state, and Dispose releases the proof, the binding and the route together.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.OnlinePve02.Client;
using UnityEngine;

namespace IxlaLix.Tactics.OnlinePve02.Presentation;

// Google proof is consumed once into an inactive Home-owned card. The runtime
// discovers the signed-in Home character before this exact-account offer lets
// the player confirm the first encounter.
public sealed class GoogleQaHomeBattleOffer : IDisposable
{
    /// <summary>
    /// Set to null only by Dispose. BindProfile and TryOwnRecovery reject a null proof.
    /// </summary>
    private IF02GoogleQaStartAdmission? proof;
    private readonly F02ParseBudget budget;
    private readonly int eventLines;
    private readonly float cellSize;
    private readonly float elevationStep;
    private readonly IReadOnlyDictionary<string, GameObject>? visuals;
    private readonly string locale;
    private AlphaGoogleQaSession.BoundF02Lease? bound;
    private F02ClientQaBattleRoute? route;
    /// <summary>
    /// Both ConfirmAsync and Dispose set attempted. Once it is set, IsAvailable stays false, so the
    /// offer cannot be prepared or confirmed again.
    /// </summary>
    private bool attempted, disposed;
    /// <summary>
    /// Recorded by TryOwnRecovery so that Dispose can refuse to retire a recovery-owned start from
    /// any other thread.
    /// </summary>
    private int recoveryOwnerThread;
    private CancellationToken recoveryLifetime;
    private Action<GoogleQaPendingStart>? receivePending;
    private readonly object recoveryGate = new();

    internal GoogleQaHomeBattleOffer(GoogleQaWindowsStartChannel verified,
        F02ParseBudget budget, int eventLines, float cellSize, float elevationStep,
        IReadOnlyDictionary<string, GameObject>? visuals, string locale)
    {
        proof = verified ?? throw new ArgumentNullException(nameof(verified));
        AccountId = verified.AccountId;
        this.budget = budget ?? throw new ArgumentNullException(nameof(budget));
        this.visuals = visuals;
        // The negated comparisons also reject NaN, because every comparison with NaN is false. For
        // example, a cellSize of NaN or 0 throws here.
        if (eventLines < 1 || !(cellSize > 0f) || float.IsInfinity(cellSize) ||
            !(elevationStep > 0f) || float.IsInfinity(elevationStep))
        {
            throw new ArgumentException("The admitted battle presentation bounds are invalid.");
        }

        // Matching is exact, so "pt-br" or "en-US" is rejected.
        if (locale is not ("pt-BR" or "en" or "zh-CN")) { throw new ArgumentException(nameof(locale)); }
        this.eventLines = eventLines;
        this.cellSize = cellSize;
        this.elevationStep = elevationStep;
        this.locale = locale;
    }

    public bool IsAvailable => !attempted && bound is not null && bound.IsCurrent();
    public bool ReadyForConfirmation => IsAvailable && route is not null;
    public bool IsCurrent => bound is not null && bound.IsCurrent();
    public Guid AccountId { get; }
    public GoogleQaPendingStart? PendingStart
    {
        get
        {
            // While a recovery receiver is registered this returns null. The receiver gets the
            // pending start only through Dispose.
            lock (recoveryGate) { return !disposed && receivePending is null ? route?.PendingGoogleStart : null; }
        }
    }
    public bool HasUnconfirmedStart => route?.PendingGoogleStart is not null;

    public bool TryOwnRecovery(CancellationToken lifetime, Action<GoogleQaPendingStart> receive)
    {
        ApplicationRoot.RequireF02QaUnityThread();
        lock (recoveryGate)
        {
            // Recovery must be claimed before binding, only once, and with a lifetime token that
            // can still be cancelled. Any violation returns false instead of throwing.
            if (disposed || attempted || proof is null || bound is not null ||
                receivePending is not null || receive is null ||
                !lifetime.CanBeCanceled || lifetime.IsCancellationRequested)
            {
                return false;
            }

            recoveryOwnerThread = Thread.CurrentThread.ManagedThreadId;
            receivePending = receive;
            recoveryLifetime = lifetime;
            return true;
        }
    }

    public F02ClientQaBattleShell? StartedShell =>
        attempted && IsCurrent ? route?.StartedShell : null;

    public bool BindProfile(AlphaGoogleQaSession owner, Guid observedAccount)
    {
        // A mismatched account or a repeated bind returns false and leaves the proof unspent.
        if (proof is null || bound is not null || proof.AccountId != observedAccount) { return false; }
        try
        {
            bound = owner.BindGoogleStartAdmission(proof);
            // The result reports whether the fresh binding is current and not yet attempted.
            return IsAvailable;
        }
        catch (InvalidOperationException)
        {
            // The exact-account proof is already spent; leaked scene objects
            // must not be able to build a weaker Start channel afterwards.
            Dispose();
            return false;
        }
    }

    // Discovers the signed-in Home character; performs no Start side effect.
    public async Task PrepareAsync(Transform sceneRoot, CancellationToken token)
    {
        ApplicationRoot.RequireF02QaUnityThread();
        if (!IsAvailable || route is not null || sceneRoot == null)
        {
            throw new InvalidOperationException("This battle is not waiting for preparation.");
        }

        var hosts = sceneRoot.GetComponentsInChildren<UnityEngine.EventSystems.EventSystem>();
        // Exactly one EventSystem with an active input module is required. Zero hosts, or two,
        // throw.
        if (hosts.Length != 1 || hosts[0].currentInputModule == null)
        {
            throw new InvalidOperationException("The dedicated QA input host is unavailable.");
        }

        var value = await F02ClientQaBattleRoute.DiscoverGoogleHomeAsync(
            bound!, sceneRoot, hosts[0], hosts[0].currentInputModule,
            budget, eventLines, cellSize, elevationStep, visuals, locale, token);
        // If availability was lost or the token fired during discovery, the new route is not kept.
        // It is logged out and drained with CancellationToken.None so cleanup cannot be cut short,
        // and then cancellation is reported.
        if (IsAvailable && !token.IsCancellationRequested) { route = value; return; }
        await value.LogoutAndDrainAsync(CancellationToken.None);
        throw new OperationCanceledException(token);
    }

    public async Task ConfirmAsync(CancellationToken token)
    {
        ApplicationRoot.RequireF02QaUnityThread();
        if (!ReadyForConfirmation) { throw new InvalidOperationException("A prepared battle must be confirmed."); }
        // Set before awaiting, so a failed or cancelled BeginAsync cannot be retried on this
        // offer.
        attempted = true;
        await route!.BeginAsync(Guid.NewGuid(), token);
    }

    public void Dispose()
    {
        F02ClientQaBattleRoute? currentRoute;
        Action<GoogleQaPendingStart>? receiver;
        CancellationToken lifetime;
        lock (recoveryGate)
        {
            if (disposed) { return; }
            // The thread check applies only when recovery was claimed. Otherwise Dispose may run
            // from any thread.
            if (receivePending is not null)
            {
                ApplicationRoot.RequireF02QaUnityThread();
                if (Thread.CurrentThread.ManagedThreadId != recoveryOwnerThread)
                {
                    throw new InvalidOperationException(
                        "Only the Home owner thread may retire this Google Start.");
                }
            }

            // State is captured and cleared under the lock, while the receiver callback and the
            // disposals run outside it.
            disposed = true;
            currentRoute = route;
            route = null;
            attempted = true;
            receiver = receivePending;
            receivePending = null;
            lifetime = recoveryLifetime;
        }

        try
        {
            if (receiver is not null)
            {
                // The uncertain start is revoked with the recovery lifetime before the receiver
                // gets it.
                var pending = currentRoute?.TakeUncertainStart();
                if (pending is not null) { pending.RevokeWith(lifetime); receiver(pending); }
            }
        }
        finally
        {
            // Runs even if the receiver throws, so the binding, proof and route are still
            // released.
            bound?.Dispose(); bound = null;
            (proof as IDisposable)?.Dispose(); proof = null;
            currentRoute?.Dispose();
        }
    }
}
