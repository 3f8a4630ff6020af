/*
 * Sends one Start request for an owner and, on success, hands the resulting session and the
 * transport to the caller. BeginAsync freezes the request's encoded body and launches a Flight.
 * RunAsync posts it, opens a session from a snapshot reply, and waits for in-progress cancellation
 * callbacks. FinishFlightLocked then records the outcome under gate. A drained uncertain or
 * cancelled Start can be resent with RetryPendingAsync under the same ID and identical bytes.
 * TryTakeStarted transfers ownership once a session is ready, while Dispose cancels the active
 * flight and defers the transport's disposal until the send ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaLix.Tactics.OnlinePve02.Client;

public sealed class F02ClientStartCoordinator : IDisposable
{
    /// <summary>
    /// State for one send attempt; every Begin or retry creates a new Flight, so callbacks from an
    /// older one are recognised by ReferenceEquals(active, flight) and ignored.
    /// </summary>
    private sealed class Flight
    {
        internal readonly F02ClientTransport Transport;
        internal readonly Guid Id;
        internal readonly F02StartRequest Request;
        internal readonly CancellationTokenSource Cancellation = new();
        internal readonly TaskCompletionSource<bool> Completion = NewCompletion();
        internal CancellationTokenRegistration CallerRegistration;
        /// <summary>
        /// Created when CancellationBodies goes from 0 to 1 and completed when it returns to 0,
        /// letting RunAsync wait until no thread is inside Cancel before disposing the token
        /// source.
        /// </summary>
        internal TaskCompletionSource<bool>? CancellationBodiesZero;
        /// <summary>
        /// Counts RequestCancellation calls that are currently inside Cancellation.Cancel; read and
        /// changed only under gate.
        /// </summary>
        internal int CancellationBodies;
        internal bool Cancelled;
        /// <summary>
        /// Set by RunAsync once the post and parsing are over; after that RequestCancellation only
        /// marks Cancelled and no longer touches the token source.
        /// </summary>
        internal bool SendEnded;
        internal Exception? SetupFailure;
        internal Exception? CancellationFailure;
        /// <summary>
        /// Transport handed over by Dispose while this flight was active; RunAsync disposes it only
        /// after the send ends, so the transport is not disposed under a running post.
        /// </summary>
        internal F02ClientTransport? DisposeAfterSend;

        internal Flight(
            F02ClientTransport transport,
            Guid id,
            F02StartRequest request)
        {
            Transport = transport;
            Id = id;
            Request = request;
        }
    }

    private readonly F02ClientProfile profile;
    private readonly F02ParseBudget budget;
    private readonly object gate = new();
    private readonly TaskCompletionSource<bool> drained = NewCompletion();
    private readonly List<Exception> drainErrors = [];
    /// <summary>
    /// Null after TryTakeStarted or Dispose; a flight keeps its own reference in Flight.Transport.
    /// </summary>
    private F02ClientTransport? transport;
    private Flight? active;
    /// <summary>
    /// pending, pendingId and frozenBody form the single retained Start intent. They survive failed
    /// flights so a retry can reuse them, and only TryTakeStarted clears them.
    /// </summary>
    private F02StartRequest? pending;
    private Guid? pendingId;
    private byte[]? frozenBody;
    private F02ClientSession? ready;
    private F02TransportReply? lastReply;
    private F02TransportOutcome? lastOutcome;
    private Exception? lastFailure;
    /// <summary>
    /// Set by FinishFlightLocked only for a cancelled or uncertain outcome that ended without
    /// errors; any new flight, a transfer or Dispose clears it.
    /// </summary>
    private bool retryAllowed;
    private bool disposed;
    private bool transferred;
    /// <summary>
    /// disposeEnded marks that Dispose has run to its end, and drainEnded makes the drain
    /// completion happen at most once.
    /// </summary>
    private bool disposeEnded;
    private bool drainEnded;

    public F02ClientStartCoordinator(
        F02ClientTransport ownedTransport,
        F02ClientProfile profile,
        F02ParseBudget budget)
    {
        if (ownedTransport is null)
            throw new ArgumentNullException(nameof(ownedTransport));
        if (profile is null) throw new ArgumentNullException(nameof(profile));
        F02ParseBudget.Require(budget);
        this.profile = profile;
        this.budget = budget;
        transport = ownedTransport;
    }

    /// <summary>
    /// Each property takes gate, so a reader sees values written by a flight finishing on another
    /// thread.
    /// </summary>
    public bool IsDisposed { get { lock (gate) { return disposed; } } }
    public bool IsBusy { get { lock (gate) { return active is not null; } } }
    public bool HasTransferred { get { lock (gate) { return transferred; } } }
    public Guid? PendingStartId { get { lock (gate) { return pendingId; } } }
    public F02StartRequest? PendingStart { get { lock (gate) { return pending; } } }
    public F02TransportReply? LastReply { get { lock (gate) { return lastReply; } } }
    public F02TransportOutcome? LastOutcome
    {
        get { lock (gate) { return lastOutcome; } }
    }
    public Exception? LastFailure { get { lock (gate) { return lastFailure; } } }
    public bool CanRetryPending { get { lock (gate) { return RetryReady(); } } }
    public Task DrainCompletion => drained.Task;

    /// <summary>
    /// Returns a clone, so callers cannot alter the bytes that a retry is compared against.
    /// </summary>
    public byte[] CopyPendingBody()
    {
        lock (gate)
        {
            return frozenBody is null ?
                throw new InvalidOperationException("No retained Start intent.") :
                (byte[])frozenBody.Clone();
        }
    }

    /// <summary>
    /// The request is validated and encoded before taking the lock. Any pending, active or ready
    /// state blocks a second Begin, even after a failed flight, and the returned task is the
    /// flight's Completion.
    /// </summary>
    public Task BeginAsync(
        Guid startId,
        F02StartRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (startId == Guid.Empty)
            throw new ArgumentException("A nonzero Start ID is required.", nameof(startId));
        byte[] body = ValidateRequest(request);
        Flight flight;
        lock (gate)
        {
            RequireOwner();
            if (pending is not null || active is not null || ready is not null)
                throw new InvalidOperationException(
                    "This owner already has one Start intent.");
            pending = request;
            pendingId = startId;
            frozenBody = body;
            flight = new Flight(transport!, startId, request);
            active = flight;
            retryAllowed = false;
            lastReply = null;
            lastOutcome = null;
            lastFailure = null;
        }
        return Launch(flight, cancellationToken);
    }

    public Task RetryPendingAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        F02StartRequest request;
        Guid id;
        byte[] original, copy;
        lock (gate)
        {
            RequireOwner();
            if (!RetryReady())
                throw new InvalidOperationException(
                    "No drained uncertain/cancelled Start is retryable.");
            request = pending!;
            id = pendingId!.Value;
            original = frozenBody!;
        }
        // Re-encodes outside the lock and refuses the retry if the request now encodes
        // differently, so different content is never sent under the same Start ID.
        copy = ValidateRequest(request);
        if (!SameBytes(original, copy))
            throw new InvalidOperationException("Retained Start bytes changed.");
        Flight flight;
        lock (gate)
        {
            RequireOwner();
            // Re-checks after the unlocked encoding, because Dispose, TryTakeStarted or another
            // retry may have run in between.
            if (!RetryReady() || !ReferenceEquals(pending, request) ||
                pendingId != id)
                throw new InvalidOperationException(
                    "The retained Start changed while preparing retry.");
            flight = new Flight(transport!, id, request);
            active = flight;
            retryAllowed = false;
            lastReply = null;
            lastOutcome = null;
            lastFailure = null;
        }
        return Launch(flight, cancellationToken);
    }

    /// <summary>
    /// Succeeds only when a session is ready, no flight is active, and the owner is neither
    /// disposed nor transferred. The session and transport move out together, and every later Begin
    /// or Retry throws through RequireOwner.
    /// </summary>
    public bool TryTakeStarted(
        out F02ClientSession? session,
        out F02ClientTransport? ownedTransport)
    {
        lock (gate)
        {
            session = null;
            ownedTransport = null;
            if (disposed || transferred || active is not null || ready is null)
                return false;
            session = ready;
            ownedTransport = transport;
            ready = null;
            transport = null;
            transferred = true;
            pending = null;
            pendingId = null;
            frozenBody = null;
            retryAllowed = false;
            return true;
        }
    }

    /// <summary>
    /// Does nothing when disposed or idle; otherwise cancels the flight that is active at the
    /// moment of the call.
    /// </summary>
    public void CancelInFlight()
    {
        Flight? flight;
        lock (gate)
        {
            if (disposed) return;
            flight = active;
        }
        if (flight is not null) RequestCancellation(flight);
    }

    private byte[] ValidateRequest(F02StartRequest? request)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        // Compares stage, revision and definition with the profile using ordinal string equality,
        // then returns the encoded Start body.
        if (!StringComparer.Ordinal.Equals(request.StageId, profile.StageId) ||
            request.StageRevision != profile.StageRevision ||
            !StringComparer.Ordinal.Equals(
                request.DefinitionSha256,
                profile.DefinitionSha256))
        {
            throw new ArgumentException(
                "Start must match this owner's trusted profile.",
                nameof(request));
        }
        return F02ClientCommands.EncodeStartBody(request, budget);
    }

    private bool RetryReady() => !disposed && !transferred && active is null &&
        ready is null && pending is not null && pendingId is not null &&
        retryAllowed;

    private void RequireOwner()
    {
        if (disposed) throw new ObjectDisposedException(nameof(F02ClientStartCoordinator));
        if (transferred) throw new InvalidOperationException("Start ownership was transferred.");
    }

    /// <summary>
    /// A registration failure is stored and rethrown inside RunAsync, so it reaches the caller
    /// through the same Completion path. RunAsync is not awaited here; callers observe Completion
    /// instead.
    /// </summary>
    private Task Launch(Flight flight, CancellationToken callerToken)
    {
        try
        {
            flight.CallerRegistration = callerToken.Register(
                () => RequestCancellation(flight));
        }
        catch (Exception exception)
        {
            flight.SetupFailure = exception;
        }
        _ = RunAsync(flight);
        return flight.Completion.Task;
    }

    private void RequestCancellation(Flight flight)
    {
        lock (gate)
        {
            // Cancelled is set before the SendEnded check, so a request arriving after the send
            // but before FinishFlightLocked still reports the flight as cancelled.
            if (!ReferenceEquals(active, flight)) return;
            flight.Cancelled = true;
            if (flight.SendEnded) return;
            if (flight.CancellationBodies++ == 0)
                flight.CancellationBodiesZero = NewCompletion();
        }
        try
        {
            flight.Cancellation.Cancel();
        }
        catch (Exception exception)
        {
            // An exception from Cancel, thrown by a registered callback, is kept for the flight's
            // result and rethrown; finally still decrements the counter so RunAsync is not left
            // waiting.
            lock (gate)
                flight.CancellationFailure = Combine(
                    flight.CancellationFailure,
                    exception);
            throw;
        }
        finally
        {
            TaskCompletionSource<bool>? zero = null;
            lock (gate)
            {
                if (--flight.CancellationBodies == 0)
                    zero = flight.CancellationBodiesZero;
            }
            zero?.TrySetResult(true);
        }
    }

    private async Task RunAsync(Flight flight)
    {
        F02TransportReply? reply = null;
        F02ClientSession? candidate = null;
        Exception? failure = null;
        List<Exception> cleanup = [];
        try
        {
            // Cancellation of the flight's own token is caught below as a normal end rather than a
            // failure; any other exception, including a failed Open, becomes the failure.
            if (flight.SetupFailure is not null) throw flight.SetupFailure;
            flight.Cancellation.Token.ThrowIfCancellationRequested();
            reply = await flight.Transport.PostStartAsync(
                    flight.Id,
                    flight.Request,
                    budget,
                    flight.Cancellation.Token)
                .ConfigureAwait(false);
            if (reply is null)
                throw new InvalidOperationException("Start transport returned no reply.");
            // Only a Snapshot reply opens a session; other outcomes are only recorded as the last
            // reply.
            if (reply.Outcome == F02TransportOutcome.Snapshot)
                candidate = F02ClientSession.Open(
                    reply.CopyBody(budget),
                    profile,
                    budget);
        }
        catch (OperationCanceledException) when (flight.Cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            failure = exception;
        }

        Task wait;
        lock (gate)
        {
            // After SendEnded, no new RequestCancellation enters Cancel, so waiting for the
            // counter to reach zero makes it safe to dispose the token source.
            flight.SendEnded = true;
            wait = flight.CancellationBodies == 0 ?
                Task.CompletedTask :
                flight.CancellationBodiesZero!.Task;
        }
        await wait.ConfigureAwait(false);
        try { flight.CallerRegistration.Dispose(); }
        catch (Exception exception) { cleanup.Add(exception); }
        try { flight.Cancellation.Dispose(); }
        catch (Exception exception) { cleanup.Add(exception); }

        F02ClientTransport? disposeTransport;
        lock (gate)
        {
            disposeTransport = flight.DisposeAfterSend;
            flight.DisposeAfterSend = null;
            // Without a deferred transport the flight finishes in this same lock; otherwise the
            // transport is disposed outside the lock first and its error joins cleanup.
            if (disposeTransport is null)
            {
                FinishFlightLocked(flight, reply, candidate, failure, cleanup);
            }
        }
        if (disposeTransport is not null)
        {
            try { disposeTransport.Dispose(); }
            catch (Exception exception) { cleanup.Add(exception); }
            lock (gate)
            {
                FinishFlightLocked(flight, reply, candidate, failure, cleanup);
            }
        }
        // Called here as well as in Dispose, because either the flight or Dispose may be the last
        // to end.
        CompleteDrainIfReady();
    }

    private void FinishFlightLocked(
        Flight flight,
        F02TransportReply? reply,
        F02ClientSession? candidate,
        Exception? failure,
        List<Exception> cleanup)
    {
        if (flight.CancellationFailure is not null)
            cleanup.Add(flight.CancellationFailure);
        drainErrors.AddRange(cleanup);
        Exception? final = Combine(failure, Combine(cleanup));
        // If the owner was disposed or the flight cancelled, the outcome is Cancelled and no
        // session is kept; a retry is allowed only when not disposed and no error occurred.
        if (disposed || flight.Cancelled)
        {
            lastReply = null;
            lastOutcome = F02TransportOutcome.Cancelled;
            retryAllowed = !disposed && final is null;
            ready = null;
        }
        else
        {
            lastReply = reply;
            lastOutcome = reply?.Outcome;
            // An Uncertain reply without errors allows a retry. A Snapshot reply whose Open failed
            // gives a non-null final, so it is neither ready nor retryable.
            retryAllowed = final is null && reply is not null &&
                (reply.Outcome == F02TransportOutcome.Uncertain ||
                 reply.Outcome == F02TransportOutcome.Cancelled);
            if (final is null && candidate is not null) ready = candidate;
        }
        lastFailure = final;
        active = null;
        // Completion is settled under gate; NewCompletion's option stops awaiting code from
        // running inline on this thread.
        if (final is null) flight.Completion.TrySetResult(true);
        else flight.Completion.TrySetException(final);
    }

    public void Dispose()
    {
        Flight? flight;
        F02ClientTransport? immediate;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            ready = null;
            retryAllowed = false;
            flight = active;
            immediate = transport;
            transport = null;
            // With a flight running, the transport goes to the flight to dispose after its send;
            // otherwise it is disposed right here.
            if (flight is not null)
            {
                flight.DisposeAfterSend = immediate;
                immediate = null;
            }
        }
        List<Exception> errors = [];
        try
        {
            if (flight is not null)
            {
                try { RequestCancellation(flight); }
                catch (Exception exception) { errors.Add(exception); }
            }
            if (immediate is not null)
            {
                try { immediate.Dispose(); }
                catch (Exception exception) { errors.Add(exception); }
            }
        }
        finally
        {
            // Runs in finally so the drain can still complete when cancellation or disposal
            // throws; those errors are also added to the drain result.
            lock (gate)
            {
                drainErrors.AddRange(errors);
                disposeEnded = true;
            }
            CompleteDrainIfReady();
        }
        if (errors.Count != 0)
            throw new AggregateException(
                "Start owner cancellation/disposal failed.",
                errors);
    }

    private void CompleteDrainIfReady()
    {
        Exception? final;
        lock (gate)
        {
            // Completes only once disposed, once Dispose has finished, and once no flight is
            // active; drainEnded makes this a single completion.
            if (!disposed || !disposeEnded || active is not null || drainEnded)
                return;
            drainEnded = true;
            final = Combine(drainErrors);
        }
        if (final is null) drained.TrySetResult(true);
        else drained.TrySetException(final);
    }

    /// <summary>
    /// Runs continuations asynchronously so completing a source while holding gate never runs
    /// awaiting code inline under the lock.
    /// </summary>
    private static TaskCompletionSource<bool> NewCompletion() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Returns the non-null one, or both wrapped in an AggregateException when both are present.
    /// </summary>
    private static Exception? Combine(Exception? first, Exception? second) =>
        first is null ? second : second is null ? first :
            new AggregateException(first, second);
    private static Exception? Combine(List<Exception> errors) =>
        errors.Count == 0 ? null :
        errors.Count == 1 ? errors[0] : new AggregateException(errors);
    private static bool SameBytes(byte[] first, byte[] second)
    {
        if (first.Length != second.Length) return false;
        for (int index = 0; index < first.Length; index++)
            if (first[index] != second[index]) return false;
        return true;
    }
}

/// <summary>
/// Holds the outcome of one transport call, with an optional retained raw body and the parsed forms
/// that go with it.
/// </summary>
public sealed class F02TransportReply
{
    private readonly byte[]? raw;
    private readonly F02ClientProfile profile;

    public F02TransportOutcome Outcome { get; }
    public int? HttpStatusCode { get; }
    public F02Receipt? Receipt { get; }
    public F02Snapshot? Snapshot { get; }
    public F02Error? Error { get; }
    public IReadOnlyList<F02Stage>? Stages { get; }

    internal F02TransportReply(
        F02TransportOutcome outcome,
        int? status,
        F02ClientProfile profile,
        byte[]? ownedRaw = null,
        F02Receipt? receipt = null,
        F02Snapshot? snapshot = null,
        F02Error? error = null)
    {
        Outcome = outcome;
        HttpStatusCode = status;
        this.profile = profile;
        raw = ownedRaw;
        Receipt = receipt;
        Snapshot = snapshot;
        Error = error;
    }

    private F02TransportReply(
        F02ClientProfile profile,
        int? status,
        byte[] ownedRaw,
        IReadOnlyList<F02Stage> stages) :
        this(F02TransportOutcome.Stages, status, profile, ownedRaw) =>
        Stages = F02Copy.List(stages);

    internal static F02TransportReply FromStages(
        int? status,
        F02ClientProfile profile,
        byte[] ownedRaw,
        IReadOnlyList<F02Stage> stages) =>
        new(profile, status, ownedRaw, stages);

    /// <summary>
    /// Re-parses the retained body according to Outcome before cloning. A missing body, an
    /// over-budget copy, or an outcome without a parser throws.
    /// </summary>
    public byte[] CopyBody(F02ParseBudget budget)
    {
        F02ParseBudget.Require(budget);
        if (raw is null)
            throw new InvalidOperationException("No admitted response body is retained.");
        if (raw.Length > budget.MaximumOutputBytes)
            throw new InvalidDataException("Response copy exceeds the caller budget.");
        if (Outcome == F02TransportOutcome.Receipt)
            F02ClientProjection.ParseReceipt(raw, profile, budget);
        else if (Outcome == F02TransportOutcome.Snapshot)
            F02ClientProjection.ParseSnapshot(raw, profile, budget);
        else if (Outcome == F02TransportOutcome.Error)
            F02ClientProjection.ParseError(raw, budget);
        else if (Outcome == F02TransportOutcome.Stages)
            F02ClientProjection.ParseStages(raw, profile, budget);
        else throw new InvalidOperationException("No admitted response body is retained.");
        return (byte[])raw.Clone();
    }
}
