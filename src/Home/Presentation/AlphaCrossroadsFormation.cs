/*
 * Holds the Alpha formation edit state: a versioned, validated snapshot of up to five slotted
 * units, and a controller that reads it and saves changes through caller-supplied delegates. Every
 * selection passes through CopySelection, which checks it and returns a sorted read-only copy, so
 * SameSelection can compare two selections element by element. The controller allows one request
 * at a time. It keeps the last accepted snapshot in Current and the unresolved save in Pending,
 * and uses a reload flag to force a fresh read before any new save or replay. Server rejections
 * are turned into a typed conflict exception, which discards the pending save.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// One unit placed in one formation position. CopySelection accepts only positions 0 to 4 and a
    /// non-empty unit id.
    /// </summary>
    internal readonly struct AlphaFormationSlot
    {
        internal AlphaFormationSlot(int slotIndex, Guid unitInstanceId)
        {
            SlotIndex = slotIndex;
            UnitInstanceId = unitInstanceId;
        }

        internal int SlotIndex { get; }
        internal Guid UnitInstanceId { get; }
    }

    internal sealed class AlphaFormationSnapshot
    {
        /// <summary>
        /// Version 0 must carry an empty selection, and every later version must carry 1 to 5
        /// slots.
        /// </summary>
        internal AlphaFormationSnapshot(long version, IReadOnlyList<AlphaFormationSlot> selection)
        {
            if (version < 0) throw new ArgumentOutOfRangeException(nameof(version));
            Version = version;
            Selection = CopySelection(selection, version == 0);
        }

        internal long Version { get; }
        internal IReadOnlyList<AlphaFormationSlot> Selection { get; }

        /// <summary>
        /// Checks every slot, then returns a sorted copy, so later changes to the caller's list do
        /// not affect the result. The ternary binds as initialRevision ? count != 0 : (count &lt; 1
        /// || count &gt; 5).
        /// </summary>
        internal static IReadOnlyList<AlphaFormationSlot> CopySelection(
            IReadOnlyList<AlphaFormationSlot> selection, bool initialRevision)
        {
            if (selection == null) throw new ArgumentNullException(nameof(selection));
            int count = selection.Count;
            if (initialRevision ? count != 0 : count < 1 || count > 5)
                throw new ArgumentException("Invalid Alpha formation size.", nameof(selection));

            var units = new HashSet<Guid>();
            var copy = new AlphaFormationSlot[count];
            // Bitmask of slot indices already seen. For example, after indices 0 and 3 it holds
            // 0b1001; another slot at index 3 finds bit 8 set and is rejected.
            int slots = 0;
            for (int i = 0; i < count; i++)
            {
                var slot = selection[i];
                if (slot.SlotIndex < 0 || slot.SlotIndex >= 5 ||
                    slot.UnitInstanceId == Guid.Empty || !units.Add(slot.UnitInstanceId) ||
                    (slots & (1 << slot.SlotIndex)) != 0)
                    throw new ArgumentException("Invalid Alpha formation slot.", nameof(selection));
                slots |= 1 << slot.SlotIndex;
                copy[i] = slot;
            }

            // Sorting by slot index gives every stored selection a canonical order, and
            // SameSelection depends on that order.
            Array.Sort(copy, (left, right) => left.SlotIndex.CompareTo(right.SlotIndex));
            return Array.AsReadOnly(copy);
        }

        /// <summary>
        /// Compares position by position, so both lists must already be sorted by slot index, as
        /// CopySelection leaves them.
        /// </summary>
        internal static bool SameSelection(IReadOnlyList<AlphaFormationSlot> left,
            IReadOnlyList<AlphaFormationSlot> right)
        {
            if (left.Count != right.Count) return false;
            for (int i = 0; i < left.Count; i++)
                if (left[i].SlotIndex != right[i].SlotIndex ||
                    left[i].UnitInstanceId != right[i].UnitInstanceId)
                    return false;
            return true;
        }
    }

    /// <summary>
    /// Immutable, deep-copied write intent and fresh idempotency key for Alpha formation.
    /// A replay is legal only when the caller proves that the snapshot version is unchanged.
    /// </summary>
    internal sealed class AlphaFormationSave
    {
        internal AlphaFormationSave(long expectedVersion,
            IReadOnlyList<AlphaFormationSlot> selection)
        {
            // long.MaxValue is excluded so that ExpectedVersion + 1, which the controller checks
            // the reply against, cannot overflow.
            if (expectedVersion < 0 || expectedVersion == long.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(expectedVersion));
            ExpectedVersion = expectedVersion;
            Selection = AlphaFormationSnapshot.CopySelection(selection, false);
            // Each new save gets its own key, and a replay resends this same instance. A key is
            // therefore never reused for a different selection.
            IdempotencyKey = Guid.NewGuid();
        }

        internal long ExpectedVersion { get; }
        internal IReadOnlyList<AlphaFormationSlot> Selection { get; }
        internal Guid IdempotencyKey { get; }
    }

    internal sealed class AlphaFormationConflictException : Exception
    {
        private AlphaFormationConflictException(AlphaFormationConflict conflict)
            : base("The Alpha formation save was rejected.") => Conflict = conflict;

        internal AlphaFormationConflict Conflict { get; }

        /// <summary>
        /// Returns null instead of throwing when the response is not a recognised rejection, and
        /// leaves the caller to decide how to fail. The response must have exactly the two fields
        /// code and traceId, and the traceId must not be blank.
        /// </summary>
        internal static AlphaFormationConflictException FromResponse(HttpStatusCode status,
            IReadOnlyDictionary<string, string> fields)
        {
            if (fields?.Count != 2) return null;
            string code = null, trace = null;
            foreach (var pair in fields)
            {
                if (pair.Key == "code") code = pair.Value;
                else if (pair.Key == "traceId") trace = pair.Value;
                else return null;
            }

            if (string.IsNullOrWhiteSpace(trace)) return null;
            // Only these three status and code pairs map to a conflict. A matching code sent with
            // a different HTTP status returns null.
            if (status == HttpStatusCode.Conflict && code == "IdempotencyConflict")
                return new AlphaFormationConflictException(AlphaFormationConflict.IdempotencyKey);
            if (status == HttpStatusCode.Conflict && code == "FormationVersionConflict")
                return new AlphaFormationConflictException(AlphaFormationConflict.Version);
            if (status == HttpStatusCode.NotFound && code == "FormationUnitUnavailable")
                return new AlphaFormationConflictException(AlphaFormationConflict.UnitUnavailable);
            return null;
        }
    }

    /// <summary>Reusable Alpha Crossroads formation edit controller. It never touches combat.</summary>
    internal sealed class AlphaCrossroadsFormation
    {
        private readonly Func<CancellationToken, Task<AlphaFormationSnapshot>> read;
        private readonly Func<AlphaFormationSave, CancellationToken, Task<AlphaFormationSnapshot>> save;
        private readonly CancellationToken sessionLifetime;
        /// <summary>
        /// Set to 1 by RunAsync while a request is in flight. It is changed only through
        /// Interlocked and Volatile.
        /// </summary>
        private int busy;
        /// <summary>
        /// Set while the last read or save outcome is unknown or stale. Until ReadAsync succeeds,
        /// it blocks new saves and replays.
        /// </summary>
        private bool requiresReload;

        internal AlphaCrossroadsFormation(
            Func<CancellationToken, Task<AlphaFormationSnapshot>> read,
            Func<AlphaFormationSave, CancellationToken, Task<AlphaFormationSnapshot>> save,
            CancellationToken sessionLifetime)
        {
            this.read = read ?? throw new ArgumentNullException(nameof(read));
            this.save = save ?? throw new ArgumentNullException(nameof(save));
            // A token that can never be cancelled is refused, so ending the session can always
            // stop in-flight work.
            if (!sessionLifetime.CanBeCanceled)
                throw new ArgumentException("A revocable Alpha formation session is required.",
                    nameof(sessionLifetime));
            this.sessionLifetime = sessionLifetime;
        }

        internal AlphaFormationSnapshot Current { get; private set; }
        internal AlphaFormationSave Pending { get; private set; }
        /// <summary>
        /// Also true before any snapshot has been loaded, so the first SaveAsync needs a ReadAsync
        /// first.
        /// </summary>
        internal bool RequiresReload => Current == null || requiresReload;
        internal bool CanRetryPending => Pending != null && !RequiresReload;

        /// <summary>Restores a reconnect without trusting a request that never received a verdict.</summary>
        internal void ResumePending(AlphaFormationSnapshot lastObserved, AlphaFormationSave pending)
        {
            // Valid only on a fresh controller. The observed snapshot must not be older than the
            // version the pending save expected.
            if (Current != null || Pending != null)
                throw new InvalidOperationException("Reconnect requires a new Alpha formation controller.");
            if (lastObserved == null || pending == null || lastObserved.Version < pending.ExpectedVersion)
                throw new ArgumentException("Invalid pending Alpha formation.");
            Current = lastObserved;
            Pending = pending;
            // The saved request never received a verdict, so a read must come first. Only then
            // does CanRetryPending allow RetryPendingAsync.
            requiresReload = true;
        }

        internal Task<AlphaFormationSnapshot> ReadAsync(CancellationToken cancellationToken) =>
            RunAsync(async token =>
            {
                // Set before awaiting, so a read that throws or is cancelled leaves the controller
                // still requiring a reload.
                requiresReload = true;
                var result = await read(token);
                token.ThrowIfCancellationRequested();
                // A snapshot older than Current is treated as a bad reply, not as an update that
                // would move the version backwards.
                if (result == null || (Current != null && result.Version < Current.Version))
                    throw InvalidReply();
                PublishIfCurrent(result);
                requiresReload = false;
                return result;
            }, cancellationToken);

        internal Task<AlphaFormationSnapshot> SaveAsync(
            IReadOnlyList<AlphaFormationSlot> selection, CancellationToken cancellationToken) =>
            RunAsync(token =>
            {
                if (Pending != null)
                    throw new InvalidOperationException("An Alpha formation save is still unresolved.");
                if (RequiresReload)
                    throw new InvalidOperationException("Read the Alpha formation before saving.");
                // Pending is recorded before sending. If the call fails without a conflict
                // verdict, the same request and key stay available for a replay after a reload.
                Pending = new AlphaFormationSave(Current.Version, selection);
                return SendPendingAsync(false, token);
            }, cancellationToken);

        internal Task<AlphaFormationSnapshot> RetryPendingAsync(CancellationToken cancellationToken) =>
            RunAsync(token =>
            {
                if (!CanRetryPending)
                    throw new InvalidOperationException(
                        "Read the Alpha formation before replaying a pending save.");
                return SendPendingAsync(true, token);
            }, cancellationToken);

        private async Task<AlphaFormationSnapshot> SendPendingAsync(
            bool replay, CancellationToken token)
        {
            var request = Pending;
            try
            {
                token.ThrowIfCancellationRequested();
                var result = await save(request, token);
                token.ThrowIfCancellationRequested();
                // The reply must be exactly one version past the expected one and carry the sent
                // selection. For example, a save expecting version 7 accepts only version 8.
                if (result == null || result.Version != request.ExpectedVersion + 1 ||
                    !AlphaFormationSnapshot.SameSelection(request.Selection, result.Selection))
                    throw InvalidReply();
                PublishIfCurrent(result);
                Pending = null;
                // After a replay, the result may not be the server's latest state, so a fresh read
                // is required. A first-time save leaves the controller ready to save again.
                requiresReload = replay;
                return result;
            }
            catch (AlphaFormationConflictException)
            {
                // If cancellation has been requested, this throws a cancellation exception
                // instead. Pending and the reload flag then stay as they were, and the request's
                // outcome counts as unresolved.
                token.ThrowIfCancellationRequested();
                Pending = null;
                requiresReload = true;
                throw;
            }
        }

        /// <summary>
        /// Rejects a reply that claims Current's version with a different selection. It then
        /// replaces Current only when the reply has a newer version.
        /// </summary>
        private void PublishIfCurrent(AlphaFormationSnapshot result)
        {
            if (Current != null && Current.Version == result.Version &&
                !AlphaFormationSnapshot.SameSelection(Current.Selection, result.Selection))
                throw InvalidReply();
            if (Current == null || result.Version > Current.Version) Current = result;
        }

        private async Task<AlphaFormationSnapshot> RunAsync(
            Func<CancellationToken, Task<AlphaFormationSnapshot>> action, CancellationToken cancellationToken)
        {
            // Combines the session lifetime with the caller's token, so either one cancels the
            // action. The source is disposed once the action finishes.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                sessionLifetime, cancellationToken);
            // A call that is already cancelled fails here before taking the busy flag, so it
            // cannot block other calls.
            linked.Token.ThrowIfCancellationRequested();
            // A second call made while one is running fails at once instead of queueing. The
            // finally block frees the flag even when the action throws.
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
                throw new InvalidOperationException("An Alpha formation request is already running.");
            try { return await action(linked.Token); }
            finally { Volatile.Write(ref busy, 0); }
        }

        private static System.IO.InvalidDataException InvalidReply() =>
            new System.IO.InvalidDataException("Invalid Alpha formation response.");
    }
}
