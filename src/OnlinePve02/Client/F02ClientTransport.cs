/*
 * Sends HTTPS exchanges to one fixed origin for four kinds of call: listing stages, starting a
 * battle, resending a pending command and reading a session snapshot. Each response is checked for
 * status, media type, charset, encoding and cache headers, then read into memory under a byte
 * budget and parsed into an F02TransportReply. Only one exchange may run at a time, guarded by the
 * inFlight flag, and known exception types are turned into outcome values. Dispose cancels the
 * shared lifetime token, and the HttpClient and token source are released by whichever finishes
 * last: Dispose or the running exchange.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace IxlaLix.Tactics.OnlinePve02.Client
{
    public sealed partial class F02ClientTransport : IDisposable
    {
        /// <summary>
        /// Bare origin with path "/"; each request path is resolved against it.
        /// </summary>
        private readonly Uri origin;
        private readonly F02ClientProfile profile;
        private readonly HttpClient client;
        /// <summary>
        /// Cancelled by Dispose; linked into every exchange so disposal aborts a request that is
        /// already running.
        /// </summary>
        private readonly CancellationTokenSource lifetime;
        /// <summary>
        /// Kept as a field because reading Token from a disposed CancellationTokenSource throws,
        /// and the source may be disposed while late calls still need the token.
        /// </summary>
        private readonly CancellationToken lifetimeToken;
        /// <summary>
        /// 0 = live, 1 = Dispose is cancelling, 2 = cancelled and ready for owned resources to be
        /// released.
        /// </summary>
        private int disposed;
        /// <summary>
        /// 1 while an exchange holds the single slot; cleared in ExchangeAsync's finally block.
        /// </summary>
        private int inFlight;
        /// <summary>
        /// Set once by Interlocked.Exchange so the client and token source are disposed exactly
        /// once.
        /// </summary>
        private int ownedResourcesDisposed;

        public F02ClientTransport(
            Uri serviceOrigin,
            HttpMessageHandler ownedHandler,
            F02ClientProfile profile)
        {
            if (serviceOrigin == null) { throw new ArgumentNullException("serviceOrigin"); }
            if (ownedHandler == null) { throw new ArgumentNullException("ownedHandler"); }
            if (profile == null) { throw new ArgumentNullException("profile"); }
            if (!serviceOrigin.IsAbsoluteUri || serviceOrigin.Scheme != Uri.UriSchemeHttps
                || serviceOrigin.Host.Length == 0 || serviceOrigin.UserInfo.Length != 0
                || serviceOrigin.AbsolutePath != "/" || serviceOrigin.Query.Length != 0
                || serviceOrigin.Fragment.Length != 0)
            {
                throw new ArgumentException(
                    "An explicit HTTPS origin without credentials, path, query or fragment is required.",
                    "serviceOrigin");
            }
            origin = serviceOrigin;
            this.profile = profile;
            lifetime = new CancellationTokenSource();
            // The client takes ownership of the handler, and its timeout is infinite, so only the
            // caller's token or Dispose ends an exchange.
            client = new HttpClient(ownedHandler, true) { Timeout = Timeout.InfiniteTimeSpan };
            lifetimeToken = lifetime.Token;
        }

        public Task<F02TransportReply> PostStartAsync(
            Guid requestId,
            F02StartRequest request,
            F02ParseBudget budget,
            CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            F02ParseBudget.Require(budget);
            // The ID becomes the Idempotency-Key header, so the empty GUID is refused.
            if (requestId == Guid.Empty)
            {
                throw new ArgumentException("A nonzero Start request ID is required.", "requestId");
            }
            if (request == null) { throw new ArgumentNullException("request"); }
            // The stage ID, revision and definition hash must match the profile, because the reply
            // is later checked against this same profile in MatchesStart.
            if (request.StageId != profile.StageId || request.StageRevision != profile.StageRevision
                || request.DefinitionSha256 != profile.DefinitionSha256)
            {
                throw new ArgumentException("Start must use this transport's trusted profile.", "request");
            }
            var body = F02ClientCommands.EncodeStartBody(request, budget);
            // Start has no session yet, so Guid.Empty is passed and the path is the battles
            // collection.
            return ExchangeAsync(
                ExchangeKind.Start, Guid.Empty, requestId, body, request, budget, cancellationToken);
        }

        public Task<F02TransportReply> PostPendingAsync(
            F02ClientSession frozen,
            F02ParseBudget budget,
            CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            F02ParseBudget.Require(budget);
            if (frozen == null) { throw new ArgumentNullException("frozen"); }
            if (frozen.Pending == null)
            {
                throw new InvalidOperationException("An existing frozen pending command is required.");
            }
            // Reuses the frozen command's body and its CommandId as the idempotency key, so a
            // resend of the same command carries the same key.
            var body = frozen.Pending.CopyBody(budget);
            return ExchangeAsync(
                ExchangeKind.Command, frozen.CurrentSessionId, frozen.Pending.Request.CommandId,
                body, null, budget, cancellationToken);
        }

        public Task<F02TransportReply> GetSnapshotAsync(
            Guid sessionId, F02ParseBudget budget, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            F02ParseBudget.Require(budget);
            if (sessionId == Guid.Empty)
            {
                throw new ArgumentException("A nonzero session ID is required.", "sessionId");
            }
            // No request ID is passed, so the request is a GET with neither a body nor an
            // idempotency key.
            return ExchangeAsync(
                ExchangeKind.Snapshot, sessionId, null, null, null, budget, cancellationToken);
        }

        public Task<F02TransportReply> GetStagesAsync(
            F02ParseBudget budget, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            F02ParseBudget.Require(budget);
            return ExchangeAsync(
                ExchangeKind.Stages, Guid.Empty, null, null, null, budget, cancellationToken);
        }

        private void ThrowIfDisposed()
        {
            // Any nonzero state counts, so new calls are refused from the moment Dispose begins
            // cancelling.
            if (Volatile.Read(ref disposed) != 0)
            {
                throw new ObjectDisposedException("F02ClientTransport");
            }
        }

        private async Task<F02TransportReply> ExchangeAsync(
            ExchangeKind kind,
            Guid sessionId,
            Guid? requestId,
            byte[] ownedBody,
            F02StartRequest start,
            F02ParseBudget budget,
            CancellationToken cancellationToken)
        {
            // Claims the single exchange slot. The check sits outside the try, so a rejected call
            // does not run the finally block and cannot clear a slot held by another exchange;
            // because the method is async, the rejection comes back as a faulted task.
            if (Interlocked.CompareExchange(ref inFlight, 1, 0) != 0)
            {
                throw new InvalidOperationException("Only one HTTP exchange may be in flight.");
            }
            // Holds the HTTP status once known, so failures after that point still report it; null
            // if no response arrived.
            int? status = null;
            try
            {
                using (var operation = CancellationTokenSource.CreateLinkedTokenSource(
                           cancellationToken, lifetimeToken))
                {
                    var token = operation.Token;
                    // The linked source fires if either the caller's token or the transport
                    // lifetime is cancelled; checking it here stops work on an already cancelled
                    // call before any request is built.
                    token.ThrowIfCancellationRequested();
                    ThrowIfDisposed();
                    // Example: Snapshot for a session gives /api/v3/pve/battles/{id in D format},
                    // and Command appends /commands to that path.
                    var path = kind == ExchangeKind.Stages ? "/api/v3/pve/stages"
                        : kind == ExchangeKind.Start ? "/api/v3/pve/battles"
                        : "/api/v3/pve/battles/" + sessionId.ToString("D")
                            + (kind == ExchangeKind.Command ? "/commands" : "");
                    var method = kind == ExchangeKind.Snapshot || kind == ExchangeKind.Stages
                        ? HttpMethod.Get : HttpMethod.Post;
                    using (var request = new HttpRequestMessage(method, new Uri(origin, path)))
                    {
                        request.Headers.Add("X-Dalverex-Pve-Protocol", "3");
                        // Only Start and Command pass a request ID, so only those POSTs get a JSON
                        // body and an Idempotency-Key header.
                        if (requestId != null)
                        {
                            request.Headers.Add("Idempotency-Key", requestId.Value.ToString("D"));
                            request.Content = new ByteArrayContent(ownedBody);
                            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
                            {
                                CharSet = "utf-8",
                            };
                        }
                        // ResponseHeadersRead returns once headers arrive, so the body is streamed
                        // later through ReadBody under the budget rather than buffered by the
                        // client.
                        using (var response = await client.SendAsync(
                                   request, HttpCompletionOption.ResponseHeadersRead, token)
                                   .ConfigureAwait(false))
                        {
                            if (response == null)
                            {
                                return Failure(F02TransportOutcome.Uncertain, null);
                            }
                            status = (int)response.StatusCode;
                            // Only 200 or a status listed in ErrorStatus goes on; any other code,
                            // such as 500, is reported as InvalidResponse without reading the
                            // body.
                            if (status != 200 && !ErrorStatus(status.Value))
                            {
                                return Failure(F02TransportOutcome.InvalidResponse, status);
                            }
                            var contentType = response.Content?.Headers.ContentType;
                            // Requires application/json, a charset that is absent or utf-8 (quotes
                            // trimmed), and no Content-Encoding, for both success and error
                            // responses.
                            if (contentType == null
                                || !string.Equals(
                                    contentType.MediaType,
                                    "application/json",
                                    StringComparison.OrdinalIgnoreCase)
                                || (!string.IsNullOrEmpty(contentType.CharSet)
                                    && !string.Equals(
                                            contentType.CharSet.Trim('"'),
                                            "utf-8",
                                            StringComparison.OrdinalIgnoreCase))
                                || response.Content.Headers.ContentEncoding.Count != 0)
                            {
                                return Failure(F02TransportOutcome.InvalidResponse, status);
                            }
                            // A success body must be marked Cache-Control no-store; error
                            // responses are not held to this.
                            if (status == 200
                                && response.Headers.CacheControl?.NoStore != true)
                            {
                                return Failure(F02TransportOutcome.InvalidResponse, status);
                            }
                            var bytes = await ReadBody(response.Content, budget, token)
                                .ConfigureAwait(false);
                            // Cancellation and disposal are rechecked after each await and each
                            // parse, so a reply is not returned once the exchange has been
                            // cancelled or the transport disposed.
                            token.ThrowIfCancellationRequested();
                            ThrowIfDisposed();
                            if (status != 200)
                            {
                                var error = F02ClientProjection.ParseError(bytes, budget);
                                token.ThrowIfCancellationRequested();
                                ThrowIfDisposed();
                                return new F02TransportReply(
                                    F02TransportOutcome.Error, status, profile, bytes, null, null, error);
                            }
                            if (kind == ExchangeKind.Stages)
                            {
                                var stages = F02ClientProjection.ParseStages(bytes, profile, budget);
                                token.ThrowIfCancellationRequested();
                                ThrowIfDisposed();
                                return F02TransportReply.FromStages(status, profile, bytes, stages);
                            }
                            if (kind == ExchangeKind.Command)
                            {
                                var receipt = F02ClientProjection.ParseReceipt(bytes, profile, budget);
                                // A receipt must echo both the command ID that was sent and the
                                // session in the path; otherwise the reply is rejected.
                                if (receipt.CommandId != requestId.Value
                                    || receipt.Snapshot.SessionId != sessionId)
                                {
                                    return Failure(F02TransportOutcome.InvalidResponse, status);
                                }
                                token.ThrowIfCancellationRequested();
                                ThrowIfDisposed();
                                return new F02TransportReply(
                                    F02TransportOutcome.Receipt, status, profile, bytes, receipt, null, null);
                            }
                            var snapshot = F02ClientProjection.ParseSnapshot(bytes, profile, budget);
                            // A Start snapshot must match the request through MatchesStart; a
                            // plain snapshot only needs to carry the requested session ID.
                            if (kind == ExchangeKind.Start
                                    ? !MatchesStart(snapshot, start)
                                    : snapshot.SessionId != sessionId)
                            {
                                return Failure(F02TransportOutcome.InvalidResponse, status);
                            }
                            token.ThrowIfCancellationRequested();
                            ThrowIfDisposed();
                            return new F02TransportReply(
                                F02TransportOutcome.Snapshot, status, profile, bytes, null, snapshot, null);
                        }
                    }
                }
            }
            catch (BodyLimitException)
            {
                // Raised by ReadBody or BoundedBodySink when the body exceeds the budget.
                return Failure(F02TransportOutcome.BudgetExceeded, status);
            }
            catch (OperationCanceledException)
            {
                return Failure(F02TransportOutcome.Cancelled, status);
            }
            catch (ObjectDisposedException)
                when (Volatile.Read(ref disposed) != 0 || cancellationToken.IsCancellationRequested)
            {
                return Failure(F02TransportOutcome.Cancelled, status);
            }
            catch (InvalidDataException) { return Failure(F02TransportOutcome.InvalidResponse, status); }
            catch (FormatException) { return Failure(F02TransportOutcome.InvalidResponse, status); }
            catch (OverflowException) { return Failure(F02TransportOutcome.InvalidResponse, status); }
            catch (SerializationException) { return Failure(F02TransportOutcome.InvalidResponse, status); }
            catch (XmlException) { return Failure(F02TransportOutcome.InvalidResponse, status); }
            catch (HttpRequestException) { return Failure(F02TransportOutcome.Uncertain, status); }
            catch (IOException) { return Failure(F02TransportOutcome.Uncertain, status); }
            finally
            {
                // Frees the slot before DisposeOwnedIfIdle, so a Dispose that arrived during the
                // exchange can release the client here.
                Volatile.Write(ref inFlight, 0);
                DisposeOwnedIfIdle();
            }
        }

        private bool MatchesStart(F02Snapshot snapshot, F02StartRequest request)
        {
            // A freshly started battle must be at state version 0 and echo the requested stage,
            // revision and hash.
            if (snapshot.StateVersion != 0
                || snapshot.StageId != request.StageId
                || snapshot.StageRevision != request.StageRevision
                || snapshot.DefinitionSha256 != request.DefinitionSha256)
            {
                return false;
            }
            int index = 0;
            // Walks the profile's player units in order and pairs each with the next requested
            // instance ID. Example: profile units P1, E1, P2, request IDs [a, b], bindings P1→a
            // and P2→b gives index 2, which equals the count, so the result is true.
            foreach (var unit in profile.Trusted.Snapshot.Units)
            {
                if (unit.Team != Combat.CombatTeam.Player) { continue; }
                F02Binding binding = null;
                foreach (var candidate in snapshot.Bindings)
                {
                    // The first binding with an ordinally equal kernel unit ID is taken.
                    if (string.Equals(candidate.KernelUnitId, unit.Id, StringComparison.Ordinal))
                    {
                        binding = candidate;
                        break;
                    }
                }
                // Fails if there are fewer request IDs than player units, a player unit has no
                // binding, or the bound instance differs from the ID at that position.
                if (index >= request.UnitInstanceIds.Count || binding == null
                    || binding.OwnedUnitInstanceId != request.UnitInstanceIds[index++])
                {
                    return false;
                }
            }
            // Rejects leftover request IDs: with [a, b, c] in the example above, index stops at 2
            // and 2 != 3.
            return index == request.UnitInstanceIds.Count;
        }

        /// <summary>
        /// A failure reply carries the outcome, status and profile but no body or parsed content.
        /// </summary>
        private F02TransportReply Failure(F02TransportOutcome outcome, int? status)
        {
            return new F02TransportReply(outcome, status, profile, null, null, null, null);
        }

        /// <summary>
        /// Statuses whose JSON body is parsed as an error reply; every other non-200 code is
        /// treated as invalid.
        /// </summary>
        private static bool ErrorStatus(int value)
        {
            return value == 400 || value == 401 || value == 403 || value == 404
                || value == 409 || value == 410 || value == 422 || value == 429 || value == 503;
        }

        private async static Task<byte[]> ReadBody(
            HttpContent content,
            F02ParseBudget budget,
            CancellationToken token)
        {
            // The budget's smaller limit is the cap for the bytes kept.
            int limit = Math.Min(budget.MaximumInputBytes, budget.MaximumOutputBytes);
            var declared = content.Headers.ContentLength;
            // Fails early on a declared Content-Length over the cap; a missing length compares
            // false and is enforced by the sink instead.
            if (declared > limit) { throw new BodyLimitException(); }
            token.ThrowIfCancellationRequested();
            using (var sink = new BoundedBodySink(limit, token))
            {
                var cancellation = new ContentCancellationLease(content);
                // Cancellation disposes the content so a stalled CopyToAsync is interrupted
                // instead of waiting indefinitely.
                var registration = token.Register(cancellation.DisposeContent);
                try
                {
                    await content.CopyToAsync(sink).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    return sink.CopyBytes();
                }
                finally
                {
                    // Runs on every path, so the registration is released only after any running
                    // DisposeContent callback has finished.
                    await cancellation.DrainAsync(registration).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// A late-owning stream must quiesce every response registration without
        /// joining its handler thread; a join is a cancellation deadlock.
        /// </summary>
        private sealed class ContentCancellationLease
        {
            private readonly HttpContent content;
            private readonly object gate = new object();
            /// <summary>
            /// Continuations run asynchronously, so DrainAsync does not resume inline on the
            /// cancelling thread while that thread is still inside DisposeContent.
            /// </summary>
            private readonly TaskCompletionSource<bool> drained =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            private bool sealedForDrain;
            /// <summary>
            /// Count of DisposeContent calls currently running outside the lock.
            /// </summary>
            private int activeBodies;

            internal ContentCancellationLease(HttpContent content)
            {
                this.content = content;
            }

            internal void DisposeContent()
            {
                lock (gate)
                {
                    // After DrainAsync has sealed the lease, a late callback does nothing.
                    if (sealedForDrain) { return; }
                    activeBodies++;
                }
                try { content.Dispose(); }
                finally
                {
                    lock (gate)
                    {
                        activeBodies--;
                        // The last callback to finish after sealing completes the drain.
                        if (sealedForDrain && activeBodies == 0) { drained.TrySetResult(true); }
                    }
                }
            }

            internal async Task DrainAsync(CancellationTokenRegistration registration)
            {
                lock (gate)
                {
                    // Sealing blocks new callbacks; if none are running, the drain completes at
                    // once, otherwise the last running callback completes it.
                    sealedForDrain = true;
                    if (activeBodies == 0) { drained.TrySetResult(true); }
                }
                await drained.Task.ConfigureAwait(false);
                registration.Dispose();
            }
        }

        private sealed partial class BoundedBodySink : Stream
        {
            /// <summary>
            /// Byte cap for everything written; exceeding it raises BodyLimitException.
            /// </summary>
            private readonly int maximum;
            private readonly CancellationToken operationToken;
            private readonly MemoryStream retained = new MemoryStream();
            /// <summary>
            /// Serialises writes with Dispose, so no write reaches the MemoryStream after it is
            /// disposed.
            /// </summary>
            private readonly object writeGate = new object();
            private bool closed;

            internal BoundedBodySink(int maximum, CancellationToken token)
            {
                this.maximum = maximum;
                operationToken = token;
            }
            private void BeforeWrite(int count, CancellationToken token)
            {
                if (closed) { throw new ObjectDisposedException(nameof(BoundedBodySink)); }
                operationToken.ThrowIfCancellationRequested();
                token.ThrowIfCancellationRequested();
                // Written as a subtraction so a large count cannot overflow. Example: maximum
                // 1000, 900 retained, a write of 150 gives 150 > 100, so it throws and nothing is
                // appended.
                if (count > maximum - retained.Length) { throw new BodyLimitException(); }
            }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { lock (writeGate) return !closed; } }
            public override long Length { get { lock (writeGate) return retained.Length; } }
            public override long Position { get { return Length; } set { throw new NotSupportedException(); } }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (buffer == null) { throw new ArgumentNullException("buffer"); }
                if (offset < 0 || count < 0 || offset > buffer.Length - count)
                {
                    throw new ArgumentOutOfRangeException("count");
                }
                lock (writeGate)
                {
                    // Only the operation token is checked here; the synchronous overloads have no
                    // token of their own.
                    BeforeWrite(count, CancellationToken.None);
                    retained.Write(buffer, offset, count);
                }
            }
            public override Task WriteAsync(
                byte[] buffer, int offset, int count, CancellationToken token)
            {
                // The write is in memory, so the task is already complete when returned.
                token.ThrowIfCancellationRequested();
                Write(buffer, offset, count);
                return Task.CompletedTask;
            }
            public override void Write(ReadOnlySpan<byte> buffer)
            {
                lock (writeGate)
                {
                    BeforeWrite(buffer.Length, CancellationToken.None);
                    retained.Write(buffer);
                }
            }
            public override ValueTask WriteAsync(
                ReadOnlyMemory<byte> buffer, CancellationToken token = default(CancellationToken))
            {
                token.ThrowIfCancellationRequested();
                Write(buffer.Span);
                return default(ValueTask);
            }
            public override void WriteByte(byte value)
            {
                lock (writeGate)
                {
                    BeforeWrite(1, CancellationToken.None);
                    retained.WriteByte(value);
                }
            }
            public override void Flush()
            {
                // A zero-length check, so flushing fails once the sink is closed or cancelled.
                lock (writeGate) { BeforeWrite(0, CancellationToken.None); }
            }
            public override Task FlushAsync(CancellationToken token)
            {
                lock (writeGate) { BeforeWrite(0, token); }
                return Task.CompletedTask;
            }
            internal byte[] CopyBytes()
            {
                lock (writeGate)
                {
                    // The same check refuses to hand out bytes after closing or cancellation.
                    BeforeWrite(0, CancellationToken.None);
                    return retained.ToArray();
                }
            }
            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Repeated Dispose calls are no-ops after the first, because closed is only
                    // set once.
                    lock (writeGate)
                    {
                        if (!closed)
                        {
                            closed = true;
                            retained.Dispose();
                        }
                    }
                }
                base.Dispose(disposing);
            }
        }

        private enum ExchangeKind { Start, Command, Snapshot, Stages }

        /// <summary>
        /// Private marker that ExchangeAsync maps to the BudgetExceeded outcome.
        /// </summary>
        private sealed class BodyLimitException : Exception
        {
        }

        private void DisposeOwnedIfIdle()
        {
            // Proceeds only when Dispose has finished cancelling (state 2) and no exchange holds
            // the slot; Dispose and ExchangeAsync both call this, and the exchange on
            // ownedResourcesDisposed lets only one of them release the resources.
            if (Volatile.Read(ref disposed) != 2 || Volatile.Read(ref inFlight) != 0
                || Interlocked.Exchange(ref ownedResourcesDisposed, 1) != 0)
            {
                return;
            }
            // Disposing the client also disposes the handler it owns.
            try { client.Dispose(); }
            finally { lifetime.Dispose(); }
        }

        public void Dispose()
        {
            // Only the first call moves 0 to 1 and goes on; later calls return at once.
            if (Interlocked.CompareExchange(ref disposed, 1, 0) != 0) { return; }
            // Cancels the lifetime token, so any running exchange sees it through its linked
            // source.
            try { lifetime.Cancel(); }
            finally
            {
                // Set in finally so the state reaches 2 even if a cancellation callback throws,
                // leaving the resources releasable by this call or by the exchange still running.
                Volatile.Write(ref disposed, 2);
                DisposeOwnedIfIdle();
            }
        }
    }
}
