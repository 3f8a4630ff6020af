/*
 * Runs one QA login at a time against a simulated backend and keeps a file journal so that a login
 * cut short can be reconciled later. F02ClientQaSessionProvider.RedeemAsync takes a single-use
 * ticket from the launch grant and journals a pending correlation through F02ClientQaAuthAttempt
 * before it posts the login. It then checks the profile and a fixed two-unit inventory before
 * returning an F02ClientQaAdmission that holds the bearer. The attempt moves through phases
 * guarded by a static current slot, in this order: Reserve, DispatchLogin, ObserveLoginSession,
 * PublishSession, then logout or abandonment into Pending. Only ReconcilePendingAsync frees a
 * Pending attempt, once the grant returns a finality proof that matches the journaled ticket and
 * session digests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// Auth state machine for one operation. The static current field holds at most one live
    /// attempt, and Require rejects calls on any attempt that is no longer current or is in the
    /// wrong phase.
    /// </summary>
    internal sealed class F02ClientQaAuthAttempt
    {
        /// <summary>
        /// Preparing is the enum's default value, so a freshly constructed attempt starts there
        /// without an assignment. No method accepts Pending through Require, so the only way out of
        /// Pending is Release inside ReconcilePendingAsync.
        /// </summary>
        private enum Phase { Preparing, LoginInFlight, Owned, LogoutInFlight, Pending }

        /// <summary>
        /// Shared by all attempts. Reserve and Recover set it and only Release clears it. While it
        /// is non-null, Reserve refuses every new operation.
        /// </summary>
        private static F02ClientQaAuthAttempt current;
        private readonly IF02ClientQaLaunchGrant grant;
        private readonly Guid operation;
        private readonly Journal journal;
        private Phase phase;
        private F02ClientQaAuthCorrelation correlation;
        /// <summary>
        /// Stops overlapping readbacks for the same attempt. ReconcilePendingAsync sets it and
        /// resets it in its finally block.
        /// </summary>
        private bool readbackInFlight;

        private F02ClientQaAuthAttempt(
            IF02ClientQaLaunchGrant grant,
            Guid operation,
            Journal journal)
        {
            this.grant = grant;
            this.operation = operation;
            this.journal = journal;
        }

        /// <summary>
        /// Claims the process-wide slot for a new operation. It opens the journal and refuses if
        /// any operation there is still unclosed or if this operation id already has a pending
        /// record, so an id can be dispatched at most once. On any refusal or journal error the
        /// fence handle is disposed before the exception is rethrown, and current is left
        /// untouched.
        /// </summary>
        internal static F02ClientQaAuthAttempt Reserve(
            IF02ClientQaLaunchGrant grant,
            string qaRoot)
        {
            Guid operation = grant.OperationId;
            // An empty operation id or an occupied slot fails before any file is touched.
            if (operation == Guid.Empty ||
                current != null)
                throw new InvalidOperationException(
                    "The QA operation requires reconciliation or has already been used.");
            Journal candidate = new Journal(qaRoot);
            try
            {
                // ReadPending also throws on a malformed journal, and that exception goes through
                // the catch below so the handle is closed.
                if (candidate.ReadPending() != null ||
                    candidate.HasRecord(operation))
                    throw new InvalidOperationException(
                        "The QA operation requires reconciliation or has already been used.");
                // The new attempt owns the journal handle; Release disposes it.
                current = new F02ClientQaAuthAttempt(grant, operation, candidate);
                return current;
            }
            catch
            {
                candidate.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Validates that the grant still carries the reserved operation, that the challenge is
        /// non-empty and that the ticket digest is exactly 64 hex characters, and then writes the
        /// pending record. If the write throws, the phase stays Preparing, so FinishLogin just
        /// releases the slot.
        /// </summary>
        internal void DispatchLogin(Guid challenge, string ticketSha256)
        {
            Require(Phase.Preparing);
            if (grant.OperationId != operation ||
                challenge == Guid.Empty ||
                !F02ClientQaSessionProvider.IsHex(ticketSha256, 64, 64))
                throw new InvalidOperationException(
                    "The login dispatch does not match the reserved QA operation.");
            // The session digest is null here; Entry.Add rejects a pending record that carries
            // one.
            correlation = new F02ClientQaAuthCorrelation(
                operation, F02ClientQaSessionProvider.Account,
                challenge, ticketSha256, null);
            journal.Write(correlation, "pending");
            // The phase changes only after the write succeeds. From here on, an unfinished login
            // ends in Pending instead of being released.
            phase = Phase.LoginInFlight;
        }

        /// <summary>
        /// Records the digest of the returned access token. It runs once per attempt: a second call
        /// finds SessionSha256 already set and throws. The phase stays LoginInFlight until
        /// PublishSession.
        /// </summary>
        internal void ObserveLoginSession(string sessionSha256)
        {
            Require(Phase.LoginInFlight);
            if (correlation.SessionSha256 != null ||
                !F02ClientQaSessionProvider.IsHex(sessionSha256, 64, 64))
                throw new InvalidOperationException(
                    "The login response does not match the pending QA operation.");
            // The correlation is replaced, not mutated. The new one keeps the dispatched challenge
            // and ticket digest, which Entry.GetPending later requires the session record to
            // share.
            correlation = new F02ClientQaAuthCorrelation(
                operation, correlation.Account, correlation.Challenge,
                correlation.TicketSha256, sessionSha256);
            journal.Write(correlation, "session");
        }

        /// <summary>
        /// Moves the attempt to Owned, but only after ObserveLoginSession has set a session digest.
        /// </summary>
        internal void PublishSession()
        {
            Require(Phase.LoginInFlight);
            if (correlation.SessionSha256 == null)
                throw new InvalidOperationException(
                    "The QA session was not observed.");
            phase = Phase.Owned;
        }

        /// <summary>
        /// Cleanup hook for the login path; it returns quietly on an attempt that is no longer
        /// current. From Preparing nothing was sent, so the slot and journal are released. From
        /// LoginInFlight the request may already have reached the backend, so the attempt is parked
        /// as Pending. Owned and later phases are left unchanged.
        /// </summary>
        internal void FinishLogin()
        {
            if (!ReferenceEquals(current, this)) return;
            if (phase == Phase.Preparing)
                Release();
            else if (phase == Phase.LoginInFlight)
                phase = Phase.Pending;
        }

        /// <summary>
        /// Owned becomes LogoutInFlight. FinishLogout still parks the attempt as Pending, and the
        /// slot is freed only when ReconcilePendingAsync gets a matching finality proof.
        /// </summary>
        internal void BeginLogout()
        {
            Require(Phase.Owned);
            phase = Phase.LogoutInFlight;
        }

        internal void FinishLogout()
        {
            Require(Phase.LogoutInFlight);
            phase = Phase.Pending;
        }

        /// <summary>
        /// Gives up an Owned session without logging out. Like a finished logout, it leaves the
        /// attempt Pending and holding the slot until reconciliation.
        /// </summary>
        internal void AbandonOwnedSession()
        {
            Require(Phase.Owned);
            phase = Phase.Pending;
        }

        /// <summary>
        /// Tries to close the one outstanding operation, using the live attempt or, if there is
        /// none, one rebuilt from the journal for recoveredGrant. If the attempt is Pending and
        /// tied to the same grant and operation, it asks the grant for a finality proof. Only a
        /// matching proof writes a closed record, frees the slot and returns true. A mismatch or a
        /// lost race returns false and leaves the attempt Pending; cancellation and journal errors
        /// surface as exceptions.
        /// </summary>
        internal static async Task<bool> ReconcilePendingAsync(
            IF02ClientQaLaunchGrant recoveredGrant,
            string qaRoot,
            Func<bool> ownsReadback,
            CancellationToken cancellationToken)
        {
            // Ownership is checked before any journal access and again after the await, so a
            // caller that loses ownership in between cannot close the record.
            if (!ownsReadback()) return false;
            cancellationToken.ThrowIfCancellationRequested();
            // With no live attempt, Recover adopts the journal's pending record as a new current
            // attempt that is already in Pending.
            F02ClientQaAuthAttempt attempt = current ??
                Recover(recoveredGrant, qaRoot);
            // A null recoveredGrant skips only the identity check, so a live attempt can be
            // reconciled with its own grant. A different grant object is refused even if it
            // carries the same operation id.
            if (attempt == null ||
                attempt.phase != Phase.Pending ||
                attempt.readbackInFlight ||
                (recoveredGrant != null &&
                 !ReferenceEquals(recoveredGrant, attempt.grant)) ||
                attempt.grant.OperationId != attempt.operation)
                return false;
            // Set before the await, so a concurrent second call sees it and returns false instead
            // of starting another readback.
            attempt.readbackInFlight = true;
            try
            {
                F02ClientQaAuthFinality proof = await attempt.grant
                    .ReadAuthFinalityAsync(attempt.correlation,
                        cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Rechecked after the await because current, the grant's operation or readback
                // ownership may have changed while the readback ran.
                if (!ReferenceEquals(current, attempt) ||
                    attempt.grant.OperationId != attempt.operation ||
                    !ownsReadback() ||
                    !MatchesFinality(attempt.correlation, proof))
                    return false;
                // The closed record stores the proof's correlation, which can carry a session
                // digest the journal never had. GetPending accepts this when no session record
                // exists, because SameTicket compares only the challenge and the ticket digest.
                attempt.journal.Write(proof.Correlation, "closed");
                attempt.Release();
                return true;
            }
            finally
            {
                attempt.readbackInFlight = false;
            }
        }

        /// <summary>
        /// Rebuilds an attempt from the journal's only pending correlation, but only when that
        /// correlation belongs to the given grant's operation; otherwise it closes the fence handle
        /// and returns null. The rebuilt attempt goes straight to Pending with the stored
        /// correlation, so it can only be reconciled, not resumed.
        /// </summary>
        private static F02ClientQaAuthAttempt Recover(
            IF02ClientQaLaunchGrant grant,
            string qaRoot)
        {
            if (grant == null || grant.OperationId == Guid.Empty) return null;
            Journal candidate = new Journal(qaRoot);
            try
            {
                F02ClientQaAuthCorrelation pending = candidate.ReadPending();
                if (pending == null ||
                    pending.Operation != grant.OperationId)
                {
                    candidate.Dispose();
                    return null;
                }
                current = new F02ClientQaAuthAttempt(
                    grant, pending.Operation, candidate)
                {
                    correlation = pending,
                    phase = Phase.Pending
                };
                return current;
            }
            catch
            {
                candidate.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Frees the fence handle and the process-wide slot together, after which Reserve can
        /// accept a new operation.
        /// </summary>
        private void Release()
        {
            journal.Dispose();
            current = null;
        }

        /// <summary>
        /// Operation, account, challenge and ticket digest must agree exactly.
        /// TicketClosedWithoutSession passes only when neither side has a session digest, for
        /// example a login that never reached ObserveLoginSession. PersistedLogoutAndBearerRejected
        /// needs a 64-hex session digest in the proof. That digest must equal the journaled one, or
        /// may be any such digest when the journal had none, as after an interruption between
        /// sending and ObserveLoginSession. Any other kind, or a null proof, yields false.
        /// </summary>
        private static bool MatchesFinality(
            F02ClientQaAuthCorrelation expected,
            F02ClientQaAuthFinality proof)
        {
            F02ClientQaAuthCorrelation observed = proof?.Correlation;
            if (observed == null ||
                expected.Operation != observed.Operation ||
                expected.Account != observed.Account ||
                expected.Challenge != observed.Challenge ||
                !string.Equals(
                    expected.TicketSha256, observed.TicketSha256,
                    StringComparison.Ordinal))
                return false;
            if (proof.Kind ==
                F02ClientQaAuthFinalityKind.TicketClosedWithoutSession)
                return expected.SessionSha256 == null &&
                       observed.SessionSha256 == null;
            return proof.Kind ==
                       F02ClientQaAuthFinalityKind
                           .PersistedLogoutAndBearerRejected &&
                   F02ClientQaSessionProvider.IsHex(
                       observed.SessionSha256, 64, 64) &&
                   (expected.SessionSha256 == null ||
                    string.Equals(
                        expected.SessionSha256, observed.SessionSha256,
                        StringComparison.Ordinal));
        }

        /// <summary>
        /// Gate for every phase transition except FinishLogin: the attempt must be current and in
        /// exactly the expected phase, otherwise InvalidOperationException is thrown.
        /// </summary>
        private void Require(Phase expected)
        {
            if (!ReferenceEquals(current, this) || phase != expected)
                throw new InvalidOperationException(
                    "The response does not belong to the current QA operation and phase.");
        }

        /// <summary>
        /// File journal under qaRoot/.f02-auth-fence. Each operation has up to three files named by
        /// its N-format id, a phase and ".state", and each file holds one pipe-separated line. The
        /// constructor opens fence.lock with FileShare.None and keeps the handle until Dispose.
        /// </summary>
        private sealed class Journal : IDisposable
        {
            private const string Marker = "dalverex-f02-auth-v1";
            private readonly string directory;
            private readonly FileStream writer;

            internal Journal(string qaRoot)
            {
                if (string.IsNullOrWhiteSpace(qaRoot))
                    throw new InvalidOperationException(
                        "An isolated QA metadata directory is required.");
                directory = Path.Combine(qaRoot, ".f02-auth-fence");
                AlphaProfileSafety.RejectLink(directory);
                Directory.CreateDirectory(directory);
                string fence = Path.Combine(directory, "fence.lock");
                AlphaProfileSafety.RejectLink(fence);
                writer = new FileStream(
                    fence, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }

            /// <summary>
            /// Only the pending file is checked. DispatchLogin writes one before anything else for
            /// an operation, so its presence means the id was used.
            /// </summary>
            internal bool HasRecord(Guid operation) =>
                File.Exists(RecordPath(operation, "pending"));

            /// <summary>
            /// Scans the whole journal, not one operation. Every entry must be a plain file with a
            /// valid name and at most 256 bytes. Records are grouped by operation id and each group
            /// is checked by Entry. Returns the single unclosed correlation (a session record is
            /// preferred over pending), or null when every group is closed or only fence.lock
            /// exists. Throws if two operations are open or anything is malformed.
            /// </summary>
            internal F02ClientQaAuthCorrelation ReadPending()
            {
                Dictionary<Guid, Entry> records =
                    new Dictionary<Guid, Entry>();
                foreach (string entry in Directory.EnumerateFileSystemEntries(
                    directory))
                {
                    string name = Path.GetFileName(entry);
                    AlphaProfileSafety.RejectLink(entry);
                    // File.Exists is false for directories, so any subdirectory makes the journal
                    // invalid.
                    if (!File.Exists(entry))
                        throw new InvalidDataException(
                            "The QA auth journal contains an unexpected entry.");
                    if (name == "fence.lock") continue;
                    // A name with this prefix is reported as an interrupted publication, and the
                    // journal is refused instead of skipping it.
                    if (name.StartsWith(
                        ".meta-", StringComparison.Ordinal))
                        throw new InvalidDataException(
                            "The QA auth journal has an interrupted publication.");
                    // A valid name splits into the id, the phase and "state". The id must equal
                    // its own ToString("N"), so only the lowercase form written by RecordPath
                    // passes, and the empty GUID is refused. The size limit is read from FileInfo
                    // before the file body is opened.
                    string[] parts = name.Split('.');
                    Guid operation;
                    if (parts.Length != 3 || parts[2] != "state" ||
                        !Guid.TryParseExact(
                            parts[0], "N", out operation) ||
                        parts[0] != operation.ToString("N") ||
                        operation == Guid.Empty ||
                        new FileInfo(entry).Length > 256)
                        throw new InvalidDataException(
                            "The QA auth journal is invalid.");
                    if (!records.TryGetValue(operation, out Entry record))
                    {
                        record = new Entry();
                        records.Add(operation, record);
                    }
                    // The phase from the file name is passed to Read, which requires the file body
                    // to name the same phase.
                    record.Add(parts[1], Read(entry, operation, parts[1]));
                }
                F02ClientQaAuthCorrelation pending = null;
                // At most one operation may be open. GetPending also throws on an inconsistent
                // group, so a single bad operation blocks the whole journal.
                foreach (Entry record in records.Values)
                {
                    F02ClientQaAuthCorrelation candidate = record.GetPending();
                    if (candidate == null) continue;
                    if (pending != null)
                        throw new InvalidDataException(
                            "Multiple QA auth operations require reconciliation.");
                    pending = candidate;
                }
                return pending;
            }

            /// <summary>
            /// Parses marker|phase|account|challenge|ticket digest|session digest. The account must
            /// be the provider's fixed Account, and the operation comes from the file name, not the
            /// body. An empty sixth field means no session digest yet.
            /// </summary>
            private static F02ClientQaAuthCorrelation Read(
                string path,
                Guid operation,
                string phase)
            {
                string[] values = File.ReadAllText(path).Split('|');
                if (values.Length != 6 || values[0] != Marker ||
                    values[1] != phase ||
                    values[2] != F02ClientQaSessionProvider.Account.ToString("N") ||
                    !Guid.TryParseExact(values[3], "N", out Guid challenge) ||
                    challenge == Guid.Empty ||
                    !F02ClientQaSessionProvider.IsHex(values[4], 64, 64) ||
                    (values[5].Length != 0 &&
                     !F02ClientQaSessionProvider.IsHex(values[5], 64, 64)))
                    throw new InvalidDataException(
                        "The QA auth correlation is invalid.");
                return new F02ClientQaAuthCorrelation(
                    operation, F02ClientQaSessionProvider.Account,
                    challenge, values[4],
                    values[5].Length == 0 ? null : values[5]);
            }

            /// <summary>
            /// Records are write-once: an existing file for the same operation and phase throws
            /// instead of being overwritten. A pending line has six fields joined by five pipes and
            /// ends with an empty field, because its session digest is null.
            /// </summary>
            internal void Write(
                F02ClientQaAuthCorrelation correlation,
                string phase)
            {
                string path = RecordPath(correlation.Operation, phase);
                if (File.Exists(path))
                    throw new InvalidOperationException(
                        "The QA auth record already exists.");
                AlphaProfileSafety.AtomicMetadata(
                    path,
                    string.Join("|", new[]
                    {
                        Marker, phase,
                        correlation.Account.ToString("N"),
                        correlation.Challenge.ToString("N"),
                        correlation.TicketSha256,
                        correlation.SessionSha256 ?? ""
                    }));
            }

            public void Dispose() => writer.Dispose();

            /// <summary>
            /// Builds the exact name that ReadPending parses back.
            /// </summary>
            private string RecordPath(Guid operation, string phase) =>
                Path.Combine(
                    directory,
                    operation.ToString("N") + "." + phase + ".state");

            /// <summary>
            /// Collects the records of one operation. Each phase may appear once; a pending record
            /// must have no session digest, a session record must have one, and a closed record may
            /// have either.
            /// </summary>
            private sealed class Entry
            {
                private F02ClientQaAuthCorrelation pending;
                private F02ClientQaAuthCorrelation session;
                private F02ClientQaAuthCorrelation closed;

                internal void Add(
                    string phase,
                    F02ClientQaAuthCorrelation value)
                {
                    switch (phase)
                    {
                        case "pending":
                            if (pending == null &&
                                value.SessionSha256 == null)
                                pending = value;
                            else
                                throw new InvalidDataException(
                                    "The QA auth phase is invalid.");
                            break;
                        case "session":
                            if (session == null && value.SessionSha256 != null)
                                session = value;
                            else
                                throw new InvalidDataException(
                                    "The QA auth phase is invalid.");
                            break;
                        case "closed":
                            if (closed == null)
                                closed = value;
                            else
                                throw new InvalidDataException(
                                    "The QA auth phase is invalid.");
                            break;
                        default:
                            throw new InvalidDataException(
                                "The QA auth phase is invalid.");
                    }
                }

                /// <summary>
                /// Throws when a group has no pending record, when a session or closed record
                /// differs from pending in challenge or ticket digest, or when closed and session
                /// records disagree on the session digest. For example, pending plus session
                /// returns the session correlation, adding a closed record makes it return null,
                /// and a lone closed file throws.
                /// </summary>
                internal F02ClientQaAuthCorrelation GetPending()
                {
                    if (pending == null ||
                        (session != null &&
                         !SameTicket(pending, session)) ||
                        (closed != null &&
                         (!SameTicket(pending, closed) ||
                          (session != null &&
                           !string.Equals(
                               session.SessionSha256,
                               closed.SessionSha256,
                               StringComparison.Ordinal)))))
                        throw new InvalidDataException(
                            "The QA auth records disagree.");
                    return closed != null
                        ? null
                        : session ?? pending;
                }

                private static bool SameTicket(
                    F02ClientQaAuthCorrelation first,
                    F02ClientQaAuthCorrelation second) =>
                    first.Challenge == second.Challenge &&
                    string.Equals(
                        first.TicketSha256, second.TicketSha256,
                        StringComparison.Ordinal);
            }
        }
    }

    /// <summary>
    /// Single-use ticket frame: hex text of even length between 16 and 4096 characters, plus a
    /// non-empty challenge.
    /// </summary>
    internal sealed class F02ClientQaSteamMockTicket
    {
        private string ticket;
        internal readonly Guid Challenge;

        internal F02ClientQaSteamMockTicket(string ticket, Guid challenge)
        {
            if (!F02ClientQaSessionProvider.IsHex(ticket, 16, 4096) ||
                challenge == Guid.Empty)
                throw new ArgumentException(
                    "The QA ticket frame is invalid.");
            this.ticket = ticket;
            Challenge = challenge;
        }

        /// <summary>
        /// Interlocked.Exchange gives the ticket text to exactly one caller and leaves null behind,
        /// so any later Consume, even on another thread, throws.
        /// </summary>
        internal string Consume() =>
            Interlocked.Exchange(ref ticket, null) ??
            throw new InvalidOperationException(
                "The QA ticket was already consumed.");
    }

    /// <summary>
    /// Lease over a validated session. It keeps the bearer only until disposal and exposes a
    /// Lifetime token that is linked to the grant's lifetime and also cancels itself at ExpiresAt.
    /// </summary>
    internal sealed class F02ClientQaAdmission :
        IF02ClientQaAdmissionLease, IDisposable
    {
        private readonly IF02ClientQaLaunchGrant grant;
        private readonly CancellationTokenSource lifetimeSource;
        private string bearer;
        private int retired;

        internal F02ClientQaAdmission(
            IF02ClientQaLaunchGrant grant,
            F02ClientQaAuthAttempt attempt,
            string bearer,
            DateTimeOffset expiresAt)
        {
            this.grant = grant;
            Attempt = attempt;
            this.bearer = bearer;
            ExpiresAt = expiresAt;
            lifetimeSource =
                CancellationTokenSource.CreateLinkedTokenSource(
                    grant.Lifetime);
            Lifetime = lifetimeSource.Token;
            // CancelAfter throws on negative spans other than the infinite one, so a past expiry
            // is clamped to zero, which requests cancellation without delay.
            TimeSpan remaining = expiresAt - DateTimeOffset.UtcNow;
            lifetimeSource.CancelAfter(
                remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        }

        internal F02ClientQaAuthAttempt Attempt { get; }
        public Uri ServiceOrigin => F02ClientQaSessionProvider.Origin;
        /// <summary>
        /// Each read re-validates the lease and throws once it is retired, cancelled, expired or
        /// its grant is no longer current. Dispose nulls the field, and Volatile.Read sees that
        /// too.
        /// </summary>
        public string Bearer =>
            IsCurrent() && Volatile.Read(ref bearer) is string value
                ? value
                : throw new InvalidOperationException(
                    "The QA session is no longer current.");
        public DateTimeOffset ExpiresAt { get; }
        public CancellationToken Lifetime { get; }

        public bool IsCurrent() =>
            Volatile.Read(ref retired) == 0 &&
            !Lifetime.IsCancellationRequested &&
            ExpiresAt > DateTimeOffset.UtcNow &&
            grant.IsCurrent();

        /// <summary>
        /// Retires the lease before contacting the backend. The bearer is copied out and Dispose
        /// runs in finally, so the lease is dead even if reading Bearer throws. The network logout
        /// then uses the copy and cannot revive the lease.
        /// </summary>
        internal async Task LogoutAsync(CancellationToken cancellationToken)
        {
            string logoutBearer;
            try
            {
                logoutBearer = Bearer;
            }
            finally
            {
                Dispose();
            }
            await F02ClientQaSessionProvider.LogoutAsync(
                logoutBearer, grant, cancellationToken);
        }

        /// <summary>
        /// Idempotent. The first caller flips retired, clears the bearer, cancels Lifetime and
        /// disposes the source; later calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref retired, 1) != 0) return;
            Interlocked.Exchange(ref bearer, null);
            try
            {
                lifetimeSource.Cancel();
            }
            finally
            {
                lifetimeSource.Dispose();
            }
        }
    }

    /// <summary>
    /// Static client for the QA backend. Every request targets Origin, and each reply is checked
    /// against the fixed account and inventory fixture.
    /// </summary>
    internal static class F02ClientQaSessionProvider
    {
        /// <summary>
        /// Read on every use, so a missing configuration fails only the request that needs it.
        /// </summary>
        internal static Uri Origin => AlphaServiceOrigin.Current ??
            throw new InvalidOperationException("No Alpha service origin is configured.");
        internal static readonly Guid Account =
            new Guid("10000000-0000-0000-0000-000000000001");
        private static readonly Guid FixtureOperation = new Guid(
            "1412fddd-83d7-49e1-90e4-cc4c6771026c");
        private static readonly Guid SlotA = new Guid(
            "33315272-e89c-4621-94f1-4519cee21818");
        private static readonly Guid SlotC = new Guid(
            "9487477a-269a-4562-91d5-c76e28390252");
        private const string LoginPath = "/api/v2/auth/steam";
        private const string ProfilePath = "/api/v2/profile";
        private const string InventoryPath = "/api/v1/inventory";
        private const string LogoutPath = "/api/v1/auth/logout";
        /// <summary>
        /// Body cap in bytes (16 KiB). It is enforced both on Content-Length and on the bytes
        /// actually read.
        /// </summary>
        private const int MaximumBodyBytes = 16 * 1024;

        /// <summary>
        /// DTOs for JsonUtility, which maps public fields by name, so these field names must match
        /// the JSON keys exactly.
        /// </summary>
        [Serializable]
        private sealed class LoginBody
        {
            public string ticket;
            public string identity;
            public string challengeId;
        }

        [Serializable]
        private sealed class LoginReply
        {
            public string accountId;
            public string accessToken;
            public string expiresAt;
            public bool simulated;
        }

        [Serializable]
        private sealed class ProfileReply
        {
            public string accountId;
            public bool simulated;
        }

        [Serializable]
        private sealed class InventoryReply
        {
            public InventoryItem[] items;
            public string nextCursor;
            public bool hasMore;
        }

        [Serializable]
        private sealed class InventoryItem
        {
            public string id;
            public string kind;
            public string definitionId;
            public int definitionRevision;
            public string sourceOperation;
            public string revokedAt;
            public string consumedAt;
        }

        /// <summary>
        /// Returns a new array on each call, SlotA first, so a caller that changes it affects no
        /// other caller.
        /// </summary>
        internal static Guid[] OrderedUnits() => new[] { SlotA, SlotC };

        /// <summary>
        /// Checked before and between awaited steps. The grant must exist, carry a non-empty
        /// operation, have a cancellable lifetime that is not yet cancelled, be before ExpiresAt
        /// and report itself current.
        /// </summary>
        internal static void RequireGrant(IF02ClientQaLaunchGrant grant)
        {
            if (grant == null ||
                grant.OperationId == Guid.Empty ||
                !grant.Lifetime.CanBeCanceled ||
                grant.Lifetime.IsCancellationRequested ||
                grant.ExpiresAt <= DateTimeOffset.UtcNow ||
                !grant.IsCurrent())
                throw new InvalidOperationException(
                    "The exact private QA operation is not current.");
        }

        /// <summary>
        /// Order: take and consume the ticket, digest it, build the login request, journal it
        /// through DispatchLogin, send it, validate the reply, journal the token digest, then
        /// confirm the profile and inventory with the bearer. RequireGrant between steps stops the
        /// flow if the grant lapses. This method never calls PublishSession, so the attempt is
        /// still LoginInFlight when the admission is returned.
        /// </summary>
        internal static async Task<F02ClientQaAdmission> RedeemAsync(
            IF02ClientQaLaunchGrant grant,
            F02ClientQaAuthAttempt attempt,
            CancellationToken cancellationToken)
        {
            RequireGrant(grant);
            using CancellationTokenSource operation =
                CancellationTokenSource.CreateLinkedTokenSource(
                    grant.Lifetime, cancellationToken);
            // One token covers the whole redemption. It cancels when the grant lifetime ends, when
            // the caller cancels or when the grant's ExpiresAt passes.
            CancellationToken token = operation.Token;
            // Clamped at zero because CancelAfter rejects negative spans other than the infinite
            // one.
            TimeSpan remaining = grant.ExpiresAt - DateTimeOffset.UtcNow;
            operation.CancelAfter(
                remaining > TimeSpan.Zero
                    ? remaining
                    : TimeSpan.Zero);
            F02ClientQaSteamMockTicket ticket =
                await grant.TakeTicketAsync(token);
            token.ThrowIfCancellationRequested();
            RequireGrant(grant);
            if (ticket == null)
                throw new InvalidOperationException(
                    "No admitted SteamMock ticket was delivered.");
            string material = ticket.Consume();
            string ticketDigest = AuthDigest(material);
            using HttpClient client = CreateClient();
            using HttpRequestMessage request =
                new HttpRequestMessage(HttpMethod.Post, new Uri(
                    Origin, LoginPath))
                {
                    Content = new StringContent(
                        JsonUtility.ToJson(new LoginBody
                        {
                            ticket = material,
                            identity = "dalverex-backend-v2",
                            challengeId = ticket.Challenge.ToString("D")
                        }),
                        Encoding.UTF8,
                        "application/json")
                };
            // The pending record is written only after the request is fully built and the grant
            // rechecked, and before ReadAsync sends it. A failure before DispatchLogin leaves the
            // attempt in Preparing. After it, the backend may have seen the ticket, and the
            // journal already says so.
            token.ThrowIfCancellationRequested();
            RequireGrant(grant);
            attempt.DispatchLogin(ticket.Challenge, ticketDigest);
            LoginReply login = await ReadAsync<LoginReply>(
                client, request, token);
            // The backend must flag the session as simulated, name the fixed Account in D format,
            // and return a 64-hex token with a parseable expiry still in the future.
            if (!login.simulated ||
                !Matches(login.accountId, Account) ||
                !IsHex(login.accessToken, 64, 64) ||
                !DateTimeOffset.TryParse(
                    login.expiresAt,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTimeOffset expiry) ||
                expiry <= DateTimeOffset.UtcNow)
                throw new InvalidOperationException(
                    "The backend did not confirm the admitted SteamMock session.");
            // Only the token's digest is journaled. This comes before the profile call, so the
            // journal records the session even if a later check fails.
            attempt.ObserveLoginSession(AuthDigest(login.accessToken));
            RequireGrant(grant);
            using HttpRequestMessage profileRequest = WithBearer(
                HttpMethod.Get, ProfilePath, login.accessToken);
            ProfileReply profile = await ReadAsync<ProfileReply>(
                client, profileRequest, token);
            if (!profile.simulated || !Matches(profile.accountId, Account))
                throw new InvalidOperationException(
                    "The QA profile does not match the admitted account.");
            RequireGrant(grant);
            using HttpRequestMessage inventoryRequest = WithBearer(
                HttpMethod.Get, InventoryPath, login.accessToken);
            InventoryReply inventory = await ReadAsync<InventoryReply>(
                client, inventoryRequest, token);
            if (!MatchesFixture(inventory))
                throw new InvalidOperationException(
                    "The QA inventory does not match the admitted owned-unit fixture.");
            token.ThrowIfCancellationRequested();
            RequireGrant(grant);
            // For example, a login expiry of 12:30 and a grant expiry of 12:10 give an admission
            // that expires at 12:10.
            return new F02ClientQaAdmission(
                grant, attempt, login.accessToken,
                expiry < grant.ExpiresAt ? expiry : grant.ExpiresAt);
        }

        /// <summary>
        /// Revokes a bearer and proves it. The logout POST must answer 204, then a profile GET with
        /// the same bearer must answer 401. Any other status throws, including 200 on the check.
        /// Only status codes are inspected.
        /// </summary>
        internal static async Task LogoutAsync(
            string bearer,
            IF02ClientQaLaunchGrant grant,
            CancellationToken cancellationToken)
        {
            RequireGrant(grant);
            using CancellationTokenSource operation =
                CancellationTokenSource.CreateLinkedTokenSource(
                    grant.Lifetime, cancellationToken);
            CancellationToken token = operation.Token;
            TimeSpan remaining = grant.ExpiresAt - DateTimeOffset.UtcNow;
            operation.CancelAfter(
                remaining > TimeSpan.Zero
                    ? remaining
                    : TimeSpan.Zero);
            using HttpClient client = CreateClient();
            using HttpRequestMessage logout =
                WithBearer(HttpMethod.Post, LogoutPath, bearer);
            using HttpResponseMessage response = await client.SendAsync(
                logout,
                HttpCompletionOption.ResponseHeadersRead,
                token);
            if (response.StatusCode != System.Net.HttpStatusCode.NoContent)
                throw new InvalidOperationException(
                    "The backend did not confirm logout.");
            using HttpRequestMessage verify = WithBearer(
                HttpMethod.Get, ProfilePath, bearer);
            using HttpResponseMessage rejected = await client.SendAsync(
                verify,
                HttpCompletionOption.ResponseHeadersRead,
                token);
            if (rejected.StatusCode !=
                System.Net.HttpStatusCode.Unauthorized)
                throw new InvalidOperationException(
                    "The backend did not reject the revoked session.");
        }

        /// <summary>
        /// Creates a new client per call with redirects, cookies, default credentials and the proxy
        /// turned off. A 3xx reply is therefore returned as it is, and the status checks reject it.
        /// </summary>
        private static HttpClient CreateClient() =>
            new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseDefaultCredentials = false,
                UseProxy = false
            });

        private static HttpRequestMessage WithBearer(
            HttpMethod method,
            string path,
            string bearer) =>
            new HttpRequestMessage(method, new Uri(Origin, path))
            {
                Headers =
                {
                    Authorization =
                        new AuthenticationHeaderValue("Bearer", bearer)
                }
            };

        /// <summary>
        /// Requires status 200 and a media type of exactly application/json; MediaType leaves out
        /// parameters such as charset. A declared Content-Length over the cap fails early. A
        /// missing length passes that lifted comparison and is then caught by the bounded read.
        /// </summary>
        private static async Task<T> ReadAsync<T>(
            HttpClient client,
            HttpRequestMessage request,
            CancellationToken token)
            where T : class
        {
            using HttpResponseMessage response = await client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                token);
            if (response.StatusCode !=
                    System.Net.HttpStatusCode.OK ||
                response.Content == null ||
                response.Content.Headers.ContentType?.MediaType !=
                    "application/json" ||
                response.Content.Headers.ContentLength >
                    MaximumBodyBytes)
                throw new InvalidOperationException(
                    "The QA backend response did not match the admitted contract.");
            using Stream input =
                await response.Content.ReadAsStreamAsync();
            // The buffer is one byte larger than the cap, so filling it completely proves the body
            // is too long without reading the rest. A 20,000-byte body stops at 16,385 bytes and
            // is rejected, while a 500-byte body ends when ReadAsync returns 0.
            byte[] bytes = new byte[MaximumBodyBytes + 1];
            try
            {
                int total = 0;
                while (total < bytes.Length)
                {
                    int read = await input.ReadAsync(
                        bytes, total, bytes.Length - total, token);
                    if (read == 0) break;
                    total += read;
                }
                token.ThrowIfCancellationRequested();
                if (total == 0 || total > MaximumBodyBytes)
                    throw new InvalidOperationException(
                        "The QA backend body exceeded the admitted contract.");
                // Strict decoder with no BOM that throws on invalid bytes.
                // DecoderFallbackException derives from ArgumentException, so bad UTF-8 and
                // malformed JSON both surface as the same invalid-body error.
                UTF8Encoding strictUtf8 = new UTF8Encoding(
                    false, true);
                T value;
                try
                {
                    value = JsonUtility.FromJson<T>(
                        strictUtf8.GetString(bytes, 0, total));
                }
                catch (ArgumentException)
                {
                    throw new InvalidOperationException(
                        "The QA backend body was invalid.");
                }
                // A null result is treated like a parse failure.
                if (value == null)
                    throw new InvalidOperationException(
                        "The QA backend body was invalid.");
                return value;
            }
            finally
            {
                // Zeroed whether or not decoding succeeded, because the bytes can hold the access
                // token.
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Accepts only the two-unit fixture: one page with two items, each an unrevoked and
        /// unconsumed unit-training revision 1 from FixtureOperation, one with id SlotA and one
        /// with id SlotC.
        /// </summary>
        private static bool MatchesFixture(InventoryReply reply)
        {
            if (reply.hasMore ||
                !string.IsNullOrEmpty(reply.nextCursor) ||
                reply.items?.Length != 2)
                return false;
            int seen = 0;
            foreach (InventoryItem item in reply.items)
            {
                if (item == null ||
                    item.kind != "Unit" ||
                    item.definitionId != "unit-training" ||
                    item.definitionRevision != 1 ||
                    !Matches(item.sourceOperation, FixtureOperation) ||
                    !string.IsNullOrEmpty(item.revokedAt) ||
                    !string.IsNullOrEmpty(item.consumedAt))
                    return false;
                // Bit 1 marks SlotA and bit 2 marks SlotC. A duplicate such as two SlotA items
                // leaves seen at 1, so the final check fails.
                if (Matches(item.id, SlotA))
                    seen |= 1;
                else if (Matches(item.id, SlotC))
                    seen |= 2;
                else
                    return false;
            }
            return seen == 3;
        }

        /// <summary>
        /// Only the hyphenated D format parses; braces, parentheses or the 32-digit N form fail.
        /// </summary>
        private static bool Matches(string text, Guid expected) =>
            Guid.TryParseExact(text, "D", out Guid parsed) &&
            parsed == expected;

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters, a form IsHex with
        /// bounds 64 and 64 accepts. The input's byte copy is zeroed afterwards.
        /// </summary>
        private static string AuthDigest(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            try
            {
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(
                        sha.ComputeHash(bytes)).Replace("-", string.Empty);
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Bounds are inclusive and the length must be even; Uri.IsHexDigit accepts either letter
        /// case. For example, IsHex("0aF", 2, 4) is false because 3 is odd, and null is always
        /// false.
        /// </summary>
        internal static bool IsHex(string value, int min, int max)
        {
            if (value == null ||
                value.Length < min ||
                value.Length > max ||
                (value.Length & 1) != 0)
                return false;
            foreach (char character in value)
                if (!Uri.IsHexDigit(character))
                    return false;
            return true;
        }
    }
}
