/*
 * Tracks one client's view of an online session as immutable values: every operation returns a new
 * F02ClientSession and leaves the current one unchanged. Open parses the first snapshot, and Stage
 * records a single pending command. ObserveSnapshot and ObserveReceipt fold server replies in,
 * advance only on a strictly higher state version, and return the next session together with a
 * disposition. Stage, RequireRecovery and both Observe methods first re-parse the retained raw
 * bytes through ValidateRetained. Conflicts never discard state; they only raise the recovery
 * reason through Merge.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IxlaLix.Tactics.OnlinePve02.Client;

/// <summary>
/// Pairs a request with its encoded body; the session passes in the body array it encoded, and
/// outside code only ever receives copies of it.
/// </summary>
public sealed class F02PendingCommand
{
    private readonly byte[] body;
    public F02CommandRequest Request { get; }

    internal F02PendingCommand(F02CommandRequest request, byte[] ownedBody)
    {
        Request = request;
        body = ownedBody;
    }

    /// <summary>
    /// Parses the body as a command, then re-encodes the request and requires the stored bytes to
    /// match that fresh encoding byte for byte, so a body that no longer corresponds to its request
    /// fails through Need.
    /// </summary>
    internal void Validate(F02ParseBudget budget)
    {
        F02ParseBudget.Require(budget);
        F02ClientJson.Read(body, F02WireKind.Command, budget);
        byte[] canonical = F02ClientCommands.EncodeCommandBody(Request, budget);
        F02ClientJson.Need(F02ClientSession.BytesEqual(body, canonical));
    }

    /// <summary>
    /// Validates first and refuses a body longer than the caller's output limit; the clone can be
    /// changed freely without touching the retained body.
    /// </summary>
    public byte[] CopyBody(F02ParseBudget budget)
    {
        Validate(budget);
        F02ClientJson.Need(body.Length <= budget.MaximumOutputBytes);
        return (byte[])body.Clone();
    }
}

/// <summary>
/// The caller should continue from Next; the session it was produced from is never altered.
/// </summary>
public sealed class F02SessionTransition
{
    public F02ClientSession Next { get; }
    public F02SessionDisposition Disposition { get; }

    internal F02SessionTransition(
        F02ClientSession next,
        F02SessionDisposition disposition)
    {
        Next = next;
        Disposition = disposition;
    }
}

public sealed class F02ClientSession
{
    private readonly F02ClientProfile profile;
    /// <summary>
    /// Raw bytes of whatever set CurrentSnapshot: a snapshot body, or a receipt body when
    /// anchorIsReceipt is true; ValidateRetained picks the matching parser from this flag.
    /// </summary>
    private readonly byte[] anchorRaw;
    private readonly bool anchorIsReceipt;
    /// <summary>
    /// Raw bytes of LastReceipt, kept so that a repeated receipt for the same command can be
    /// compared byte for byte in ObserveReceipt.
    /// </summary>
    private readonly byte[] lastReceiptRaw;

    public F02Snapshot CurrentSnapshot { get; }
    public Guid CurrentSessionId => CurrentSnapshot.SessionId;
    public F02PendingCommand? Pending { get; }
    public F02Receipt? LastReceipt { get; }
    public F02RecoveryReason RecoveryReason { get; }
    /// <summary>
    /// Any reason above None blocks Stage until a snapshot or receipt with a higher state version
    /// resets the reason to None.
    /// </summary>
    public bool RecoveryRequired => RecoveryReason != F02RecoveryReason.None;
    /// <summary>
    /// Once set, this stays set: both Observe methods OR the stored flag with the incoming
    /// snapshot's Expired, so it never returns to false.
    /// </summary>
    public bool ExpiryObserved { get; }

    private F02ClientSession(
        F02ClientProfile profile,
        F02Snapshot snapshot,
        byte[] ownedAnchor,
        bool anchorIsReceipt,
        F02PendingCommand? pending,
        F02Receipt? lastReceipt,
        byte[]? ownedLastReceipt,
        F02RecoveryReason reason,
        bool expiryObserved)
    {
        this.profile = profile;
        CurrentSnapshot = snapshot;
        anchorRaw = ownedAnchor;
        this.anchorIsReceipt = anchorIsReceipt;
        Pending = pending;
        LastReceipt = lastReceipt;
        lastReceiptRaw = ownedLastReceipt;
        RecoveryReason = reason;
        ExpiryObserved = expiryObserved;
    }

    /// <summary>
    /// Copies the input with a size check, parses it, and starts with the snapshot as anchor,
    /// nothing pending, no receipt, no recovery reason, and expiry taken from the snapshot.
    /// </summary>
    public static F02ClientSession Open(
        byte[] snapshotUtf8,
        F02ClientProfile profile,
        F02ParseBudget budget)
    {
        F02ParseBudget.Require(budget);
        if (profile is null) throw new ArgumentNullException(nameof(profile));
        byte[] raw = OwnInput(snapshotUtf8, budget);
        F02Snapshot snapshot = F02ClientProjection.ParseSnapshot(raw, profile, budget);
        return new F02ClientSession(
            profile,
            snapshot,
            raw,
            false,
            null,
            null,
            null,
            F02RecoveryReason.None,
            snapshot.Expired);
    }

    public F02ClientSession Stage(
        Guid commandId,
        Guid actorEntityId,
        F02Intent intent,
        F02ParseBudget budget)
    {
        // Each guard below must hold: nothing already pending, no recovery needed, no expiry seen,
        // the stage not completed, and an activation version present.
        ValidateRetained(budget);
        if (Pending is not null ||
            RecoveryRequired ||
            ExpiryObserved ||
            CurrentSnapshot.Projection.State.Completed ||
            CurrentSnapshot.ActivationVersion is null)
        {
            throw new InvalidOperationException(
                "The received session is not ready for a new pending command.");
        }
        // A reused last-receipt ID is refused because ObserveReceipt would treat a receipt
        // carrying it as a duplicate of LastReceipt rather than an answer to the new command.
        if (commandId == Guid.Empty ||
            (LastReceipt is not null && LastReceipt.CommandId == commandId))
        {
            throw new ArgumentException(
                "A nonzero command ID distinct from the retained receipt is required.",
                nameof(commandId));
        }
        F02CommandRequest request = F02CommandRequest.Create(
            CurrentSnapshot,
            commandId,
            actorEntityId,
            intent,
            budget);
        // Encoded once here; F02PendingCommand.Validate later compares these bytes against a fresh
        // encoding of the same request.
        byte[] body = F02ClientCommands.EncodeCommandBody(request, budget);
        return With(
            CurrentSnapshot,
            anchorRaw,
            anchorIsReceipt,
            new F02PendingCommand(request, body),
            LastReceipt,
            lastReceiptRaw,
            RecoveryReason,
            ExpiryObserved);
    }

    public F02ClientSession RequireRecovery(
        F02RecoveryReason reason,
        F02ParseBudget budget)
    {
        ValidateRetained(budget);
        // Accepts only reasons above None up to and including IntegrityOrAnchorConflict; None
        // itself is rejected, so this method can only raise the reason.
        if (reason is <= F02RecoveryReason.None or
            > F02RecoveryReason.IntegrityOrAnchorConflict)
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }
        return With(
            CurrentSnapshot,
            anchorRaw,
            anchorIsReceipt,
            Pending,
            LastReceipt,
            lastReceiptRaw,
            Merge(RecoveryReason, reason),
            ExpiryObserved);
    }

    public F02SessionTransition ObserveSnapshot(
        byte[] snapshotUtf8,
        F02ParseBudget budget)
    {
        ValidateRetained(budget);
        byte[] raw = OwnInput(snapshotUtf8, budget);
        F02Snapshot next = F02ClientProjection.ParseSnapshot(raw, profile, budget);
        // A different session, stage, definition, expiry or binding set, or the same version with
        // different hashes or activation version, is a conflict, and the session's data is kept as
        // is.
        if (!SameContext(next) ||
            (next.StateVersion == CurrentSnapshot.StateVersion && !SameCore(next)))
        {
            return Conflict(F02RecoveryReason.IntegrityOrAnchorConflict);
        }
        bool expired = ExpiryObserved || next.Expired;
        // Only a strictly higher version is applied. With current version 4, an incoming 5
        // replaces the snapshot and anchor and clears the reason, keeping Pending; an incoming 4
        // with equal core, or a 3, is StaleIgnored.
        if (next.StateVersion > CurrentSnapshot.StateVersion)
        {
            F02ClientSession updated = With(
                next,
                raw,
                false,
                Pending,
                LastReceipt,
                lastReceiptRaw,
                F02RecoveryReason.None,
                expired);
            return Transition(updated, F02SessionDisposition.Applied);
        }
        // A stale snapshot changes nothing except possibly recording expiry.
        F02ClientSession unchanged = With(
            CurrentSnapshot,
            anchorRaw,
            anchorIsReceipt,
            Pending,
            LastReceipt,
            lastReceiptRaw,
            RecoveryReason,
            expired);
        return Transition(unchanged, F02SessionDisposition.StaleIgnored);
    }

    public F02SessionTransition ObserveReceipt(
        byte[] receiptUtf8,
        F02ParseBudget budget)
    {
        ValidateRetained(budget);
        byte[] raw = OwnInput(receiptUtf8, budget);
        F02Receipt receipt = F02ClientProjection.ParseReceipt(
            raw,
            profile,
            budget);
        // For the same command as the retained receipt, identical bytes return this session as
        // ExactDuplicate; any difference is an integrity conflict.
        if (LastReceipt is not null && receipt.CommandId == LastReceipt.CommandId)
        {
            return BytesEqual(raw, lastReceiptRaw!) ?
                Transition(this, F02SessionDisposition.ExactDuplicate) :
                Conflict(F02RecoveryReason.IntegrityOrAnchorConflict);
        }
        F02Snapshot next = receipt.Snapshot;
        if (!SameContext(next) ||
            (next.StateVersion == CurrentSnapshot.StateVersion && !SameCore(next)))
        {
            return Conflict(F02RecoveryReason.IntegrityOrAnchorConflict);
        }
        // The receipt must answer the pending command at a version above the one it expected. With
        // an expected version of 7, a receipt at 7 is UncorrelatedReceipt, and a receipt at 8
        // proceeds.
        if (Pending is null ||
            receipt.CommandId != Pending.Request.CommandId ||
            receipt.StateVersion <= Pending.Request.ExpectedStateVersion)
        {
            return Conflict(F02RecoveryReason.UncorrelatedReceipt);
        }
        bool expired = ExpiryObserved || next.Expired;
        if (next.StateVersion > CurrentSnapshot.StateVersion)
        {
            // The receipt becomes both the anchor (anchorIsReceipt true) and the last receipt,
            // using the same array, and the pending command is cleared.
            F02ClientSession updated = With(
                next,
                raw,
                true,
                null,
                receipt,
                raw,
                F02RecoveryReason.None,
                expired);
            return Transition(updated, F02SessionDisposition.Applied);
        }
        // Even without advancing, the receipt settles the pending command: Pending is cleared, the
        // receipt is kept, ResponseUncertain drops to None, and other reasons stay.
        F02RecoveryReason nextReason = RecoveryReason ==
            F02RecoveryReason.ResponseUncertain ?
            F02RecoveryReason.None :
            RecoveryReason;
        F02ClientSession stale = With(
            CurrentSnapshot,
            anchorRaw,
            anchorIsReceipt,
            null,
            receipt,
            raw,
            nextReason,
            expired);
        return Transition(stale, F02SessionDisposition.StaleIgnored);
    }

    /// <summary>
    /// Re-parses everything retained under the caller's budget, so a budget tighter than the one
    /// used earlier can make every later operation throw.
    /// </summary>
    private void ValidateRetained(F02ParseBudget budget)
    {
        F02ParseBudget.Require(budget);
        if (anchorIsReceipt)
            F02ClientProjection.ParseReceipt(anchorRaw, profile, budget);
        else
            F02ClientProjection.ParseSnapshot(anchorRaw, profile, budget);
        if (lastReceiptRaw is not null)
            F02ClientProjection.ParseReceipt(lastReceiptRaw, profile, budget);
        Pending?.Validate(budget);
    }

    private bool SameContext(F02Snapshot incoming)
    {
        F02Snapshot current = CurrentSnapshot;
        return incoming.SessionId == current.SessionId &&
            incoming.ProtocolVersion == current.ProtocolVersion &&
            incoming.StageId == current.StageId &&
            incoming.StageRevision == current.StageRevision &&
            incoming.DefinitionSha256 == current.DefinitionSha256 &&
            incoming.ExpiresAt == current.ExpiresAt &&
            SameBindings(incoming.Bindings, current.Bindings);
    }

    /// <summary>
    /// Equal core means equal projection and transcript hashes and the same activation version; the
    /// snapshot context is checked separately.
    /// </summary>
    private bool SameCore(F02Snapshot incoming) =>
        incoming.ProjectionSha256 == CurrentSnapshot.ProjectionSha256 &&
        incoming.TranscriptSha256 == CurrentSnapshot.TranscriptSha256 &&
        incoming.ActivationVersion == CurrentSnapshot.ActivationVersion;

    /// <summary>
    /// Matches bindings by EntityId regardless of order, using the first candidate with that ID.
    /// The counts must be equal, and every left binding needs a right one with equal unit, kernel
    /// unit, team and controller.
    /// </summary>
    private static bool SameBindings(
        IReadOnlyList<F02Binding> left,
        IReadOnlyList<F02Binding> right)
    {
        if (left.Count != right.Count) return false;
        foreach (F02Binding first in left)
        {
            F02Binding? second = null;
            foreach (F02Binding candidate in right)
            {
                if (first.EntityId != candidate.EntityId) continue;
                second = candidate;
                break;
            }
            if (second is null ||
                first.OwnedUnitInstanceId != second.OwnedUnitInstanceId ||
                first.KernelUnitId != second.KernelUnitId ||
                first.Team != second.Team ||
                first.Controller != second.Controller)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Rejects null, checks the size before copying, and returns a clone so later changes to the
    /// caller's array cannot reach the session.
    /// </summary>
    private static byte[] OwnInput(byte[]? raw, F02ParseBudget budget)
    {
        if (raw is null) throw new ArgumentNullException(nameof(raw));
        F02ClientJson.Need(raw.Length <= budget.MaximumInputBytes);
        return (byte[])raw.Clone();
    }

    internal static bool BytesEqual(byte[] left, byte[] right)
    {
        if (left.Length != right.Length) return false;
        for (int index = 0; index < left.Length; index++)
            if (left[index] != right[index]) return false;
        return true;
    }

    /// <summary>
    /// Keeps the larger reason by enum order, so a later, lower reason cannot lower
    /// IntegrityOrAnchorConflict.
    /// </summary>
    private static F02RecoveryReason Merge(
        F02RecoveryReason left,
        F02RecoveryReason right) => left < right ? right : left;

    /// <summary>
    /// Keeps every retained value and raises only the recovery reason, reporting RecoveryRequired.
    /// </summary>
    private F02SessionTransition Conflict(F02RecoveryReason reason)
    {
        F02ClientSession next = With(
            CurrentSnapshot,
            anchorRaw,
            anchorIsReceipt,
            Pending,
            LastReceipt,
            lastReceiptRaw,
            Merge(RecoveryReason, reason),
            ExpiryObserved);
        return Transition(next, F02SessionDisposition.RecoveryRequired);
    }

    private F02ClientSession With(
        F02Snapshot snapshot,
        byte[] raw,
        bool receiptAnchor,
        F02PendingCommand? pending,
        F02Receipt? last,
        byte[]? lastRaw,
        F02RecoveryReason reason,
        bool expired) => new(
            profile,
            snapshot,
            raw,
            receiptAnchor,
            pending,
            last,
            lastRaw,
            reason,
            expired);

    private static F02SessionTransition Transition(
        F02ClientSession next,
        F02SessionDisposition disposition) => new(next, disposition);
}
