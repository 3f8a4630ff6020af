/*
 * Keeps one live operation record per account in a journal directory, plus archive and audit
 * records, with every change published to disk before it takes effect. Each public method pins the
 * directory chain (Pin), takes a per-account lock file (Lock), then reads the stored record and
 * checks it byte for byte against the caller's Operation (RequireLocked). It then writes a
 * successor through Publish, which writes a temporary file, moves it into place and reads it back.
 * A record is the binary encoding from Encode followed by its SHA-256, and ReadLocked accepts only
 * records that re-encode to the same bytes. When opened for a Windows profile, each pin also
 * checks the custody directories and an anchor file binding origin, user SID and directory
 * identities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// One instance owns one journal directory. The Operation values it hands out carry its private
    /// seal, so every mutating call must receive an Operation this same instance produced.
    /// </summary>
    internal sealed class AlphaCrossroadsD1OperationJournal
    {
        /// <summary>
        /// Byte bound on the start body and on a pending command body. CopyBounded enforces it on
        /// construction and ReadBody enforces it on decode.
        /// </summary>
        private const int MaximumBodyBytes = 1024 * 1024;
        /// <summary>
        /// Upper bound on a full encoded record including its trailing 32-byte hash. Encode
        /// enforces it when writing and ReadRecord enforces it when reading live and archived
        /// operations.
        /// </summary>
        private const int RecordLimit = 2101248;
        /// <summary>
        /// First string of every operation record; ReadLocked rejects a record whose first string
        /// differs.
        /// </summary>
        private const string Schema = "DALVEREX/D1/OPERATION/2";
        /// <summary>
        /// First line of the custody anchor file built by EncodeCustodyAnchor.
        /// </summary>
        private const string CustodySchema = "DALVEREX/D1/WINDOWS-CUSTODY/1";
        private const string CustodyRoot = "IxlaLixTactics-AlphaNetwork";
        private const string CustodyChild = "CrossroadsD1";
        /// <summary>
        /// File name of the anchor inside the custody root, beside the journal directory rather
        /// than inside it.
        /// </summary>
        private const string CustodyAnchor = "CrossroadsD1.identity";
        /// <summary>
        /// UTF-8 without a byte order mark that throws on invalid bytes, so a damaged string in a
        /// record fails decoding instead of being silently replaced.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly string directory;
        /// <summary>
        /// Identity of the journal directory captured at open; each Pin compares the directory it
        /// reaches against it.
        /// </summary>
        private readonly AlphaQaJournalFiles.Identity identity;
        /// <summary>
        /// Set only by the Windows profile path; when set, Pin rebuilds the full custody chain
        /// through WindowsCustody instead of only opening the directory chain.
        /// </summary>
        private readonly string windowsProfile;
        /// <summary>
        /// User SID used for the private-file checks on lock, record and temporary files; when null
        /// those checks are skipped.
        /// </summary>
        private readonly string windowsUser;
        internal Uri Origin { get; }
        /// <summary>
        /// Per-instance token passed to every Operation built here. BelongsTo compares by
        /// reference, so a byte-identical Operation from another instance is still rejected.
        /// </summary>
        private readonly object seal = new object();

        /// <summary>
        /// Only OpenWindowsProfile is shown calling this, and it passes the already verified child
        /// directory identity as admittedIdentity.
        /// </summary>
        private AlphaCrossroadsD1OperationJournal(
            string directory,
            Uri origin,
            AlphaQaJournalFiles.Identity admittedIdentity,
            string windowsProfile = null,
            string windowsUser = null)
        {
            if (!SupportsCustodyOrigin(origin)) { throw new ArgumentException("origin"); }
            this.directory = directory;
            identity = admittedIdentity;
            Origin = origin;
            this.windowsProfile = windowsProfile;
            this.windowsUser = windowsUser;
            // Pins once and releases at once, so construction throws if the directory identity or
            // custody anchor does not verify right now.
            using (Pin()) { }
        }
        /// <summary>
        /// Accepts the private QA origin and the public D1 origin; every other origin is refused by
        /// both the constructor and OpenWindowsProfile.
        /// </summary>
        private static bool SupportsCustodyOrigin(Uri origin) =>
            AlphaGoogleQaSession.MatchesPrivateQaOrigin(origin)
            || AlphaGoogleApiClient.MatchesPublicD1Origin(origin);
        /// <summary>
        /// Public D1 origins get their own custody root, so their anchor and journals never share a
        /// directory with the private QA root.
        /// </summary>
        private static string CustodyRootFor(Uri origin) =>
            AlphaGoogleApiClient.MatchesPublicD1Origin(origin)
                ? "IxlaLixTactics-AlphaPublicNetwork" : CustodyRoot;
        /// <summary>
        /// Reads the current user's local application data profile and SID from the native helper
        /// and opens the journal under it.
        /// </summary>
        internal static AlphaCrossroadsD1OperationJournal OpenForCurrentWindowsProfile(
            Uri origin)
        {
            var (profile, user) = AlphaQaJournalFiles.Native.ReadLocalAppDataProfile();
            return OpenWindowsProfile(profile, user, origin);
        }
        /// <summary>
        /// Builds or revalidates the chain profile, root, CrossroadsD1 child and identity anchor,
        /// keeping each parent handle open while the next level is checked.
        /// </summary>
        private static AlphaCrossroadsD1OperationJournal OpenWindowsProfile(
            string profile, string userSid, Uri origin)
        {
            if (!SupportsCustodyOrigin(origin)) { throw new ArgumentException("origin"); }
            // The custody root sits directly under the profile, and the journal directory is the
            // CrossroadsD1 child of that root.
            var root = Path.Combine(profile, CustodyRootFor(origin));
            var child = Path.Combine(root, CustodyChild);
            // The profile directory chain stays open until the journal is constructed, so the path
            // cannot be swapped while it is being checked.
            using (AlphaQaJournalFiles.DirectoryChain.Open(profile))
            {
                // Open the real profile parent without following or
                // replacing a possible profile reparse point.
                using (var profileHandle = AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                    profile, out _))
                {
                    AlphaQaJournalFiles.Native.RequireProfileParent(
                        profileHandle, userSid);
                    // First-run creation alone owns the identity anchor;
                    // later openings only revalidate an existing anchor.
                    var createFirstRun = !AlphaQaJournalFiles.Native.ExistsAtPinnedParent(
                        root);
                    // The root is created only when it did not exist; an existing root is never
                    // recreated, only checked.
                    if (createFirstRun)
                    {
                        AlphaQaJournalFiles.Native.CreatePrivateDirectory(root);
                    }
                    using (var rootHandle =
                        AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                            root, out var rootIdentity))
                    {
                        // The root must pass the private-directory check for this SID before
                        // anything inside it is created or read.
                        AlphaQaJournalFiles.Native.RequirePrivateDirectory(
                            rootHandle, userSid);
                        // The anchor lives in the root beside the child directory, so replacing
                        // the child does not replace the anchor.
                        var anchorPath = Path.Combine(root, CustodyAnchor);
                        if (createFirstRun)
                        {
                            // A freshly created root should be empty. A child or anchor already
                            // present means the directory was filled by something else, so
                            // creation stops instead of adopting it.
                            if (AlphaQaJournalFiles.Native.ExistsAtPinnedParent(child)
                                || AlphaQaJournalFiles.Native.ExistsAtPinnedParent(
                                    anchorPath))
                            {
                                throw new IOException(
                                    "Unexpected files during first Crossroads "
                                    + "custody creation.");
                            }
                            AlphaQaJournalFiles.Native.CreatePrivateDirectory(child);
                        }
                        using (var childHandle =
                            AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                                child, out var childIdentity))
                        {
                            AlphaQaJournalFiles.Native.RequirePrivateDirectory(
                                childHandle, userSid);
                            // The expected anchor bytes depend on both directory identities. If
                            // the child is later replaced, its new identity yields different bytes
                            // and ReadCustodyAnchor throws.
                            var anchor = EncodeCustodyAnchor(
                                origin, userSid, rootIdentity, childIdentity);
                            if (createFirstRun)
                            {
                                // Written only on first run; on later runs a missing or different
                                // anchor makes ReadCustodyAnchor throw rather than being
                                // rewritten.
                                PublishCustodyAnchor(
                                    root, anchorPath, anchor, userSid);
                            }
                            // The anchor stream stays open until this method returns, which covers
                            // the constructor's own first Pin.
                            using var anchorHandle =
                                ReadCustodyAnchor(anchorPath, anchor, userSid);
                            // The journal directory is the child, and its identity becomes the one
                            // each Pin must find again.
                            return new AlphaCrossroadsD1OperationJournal(
                                child, origin, childIdentity, profile, userSid);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Five newline-separated fields with a trailing newline. The file must match these bytes
        /// exactly, so any change to this layout invalidates every existing anchor.
        /// </summary>
        private static byte[] EncodeCustodyAnchor(
            Uri origin,
            string sid,
            AlphaQaJournalFiles.Identity root,
            AlphaQaJournalFiles.Identity child) =>
            Utf8.GetBytes(
                string.Join(
                    "\n",
                    CustodySchema,
                    origin.AbsoluteUri,
                    sid,
                    root.Canonical,
                    child.Canonical)
                + "\n");
        /// <summary>
        /// Writes the anchor to a uniquely named file under the root, checks it is private before
        /// writing the content, flushes it to disk, then moves it to the anchor name.
        /// </summary>
        private static void PublishCustodyAnchor(
            string root, string path, byte[] expected, string userSid)
        {
            // The random name keeps a concurrent or crashed attempt from colliding with this
            // temporary file.
            var temporary = Path.Combine(
                root, Guid.NewGuid().ToString("N") + ".identity-pending");
            using (var handle = AlphaQaJournalFiles.Native.OpenFile(
                temporary,
                AlphaQaJournalFiles.Native.Read
                | AlphaQaJournalFiles.Native.Write,
                0,
                AlphaQaJournalFiles.Native.CreateNew))
            using (var stream = new FileStream(handle, FileAccess.Write))
            {
                // Ownership is checked on the new handle before any content is written into it.
                AlphaQaJournalFiles.Native.RequirePrivateFile(handle, userSid);
                stream.Write(expected, 0, expected.Length);
                // Flush(true) pushes the bytes to disk before the move, so the published name
                // never points at an unflushed file.
                stream.Flush(true);
            }
            // No replace flag is passed, so an anchor that appeared in the meantime makes the move
            // fail instead of being overwritten.
            if (!AlphaQaJournalFiles.Native.MoveFileExW(
                temporary, path,
                AlphaQaJournalFiles.Native.WriteThrough))
            {
                throw AlphaQaJournalFiles.Native.Error(
                    "Cannot publish the Crossroads custody anchor.");
            }
        }
        /// <summary>
        /// Returns the open stream so callers can keep the anchor held while they work; on any
        /// failure the handle is released before rethrowing.
        /// </summary>
        private static FileStream ReadCustodyAnchor(
            string path, byte[] expected, string userSid)
        {
            var handle = AlphaQaJournalFiles.Native.OpenFile(
                path,
                AlphaQaJournalFiles.Native.Read,
                1u,
                AlphaQaJournalFiles.Native.OpenExisting);
            FileStream stream = null;
            try
            {
                AlphaQaJournalFiles.Native.RequirePrivateFile(handle, userSid);
                stream = new FileStream(handle, FileAccess.Read);
                // A length mismatch is rejected before any byte comparison.
                if (stream.Length != expected.Length) { throw AnchorMismatch(); }
                for (var index = 0; index < expected.Length; index++)
                {
                    // Byte-by-byte comparison with the expected anchor; the first difference
                    // throws AnchorMismatch.
                    if (stream.ReadByte() != expected[index]) { throw AnchorMismatch(); }
                }
                // Bytes appended after the expected content also count as a mismatch.
                if (stream.ReadByte() != -1) { throw AnchorMismatch(); }
                return stream;
            }
            catch
            {
                // Once the FileStream exists it owns the handle, so only one of the two is
                // disposed.
                if (stream == null) { handle.Dispose(); }
                else { stream.Dispose(); }
                throw;
            }
        }
        /// <summary>
        /// Returns null when no record exists. Passing archivedStart reads the immutable archive
        /// for that start key instead of the live slot.
        /// </summary>
        internal Operation Read(Guid account, Guid? archivedStart = null)
        {
            using (Pin())
            using (Lock(account))
            {
                return ReadLocked(account, archivedStart);
            }
        }
        /// <summary>
        /// Re-reads the stored operation, live or archived, and returns it only if it still encodes
        /// to the same bytes as the caller's copy.
        /// </summary>
        internal Operation RequireOriginal(Operation expected)
        {
            if (expected == null || !expected.BelongsTo(seal))
            {
                throw new InvalidOperationException(
                    "Read the original operation from the admitted journal.");
            }
            using (Pin())
            using (Lock(expected.Account))
            {
                return RequireLocked(expected, allowArchived: true);
            }
        }
        /// <summary>
        /// Refuses when the account already has a live operation or an archive under the same key,
        /// so a start key is never reused. The new record starts at sequence 1 with no battle,
        /// pending command or history floor.
        /// </summary>
        internal Operation Reserve(
            Guid account,
            Guid key,
            string profile,
            long revision,
            Slot[] slots,
            byte[] start)
        {
            using (Pin())
            using (Lock(account))
            {
                if (ReadLocked(account) != null
                    || ReadLocked(account, key) != null)
                {
                    throw new InvalidOperationException(
                        "Recover the existing Crossroads operation.");
                }
                // Publish validates the values through Encode, so an empty key, a non-digest
                // profile or a bad slot set throws before any file is written.
                return Publish(new Operation(
                    seal, Origin, account, key, profile, revision, slots,
                    start, Guid.Empty, "", "", null, 1, null));
            }
        }
        /// <summary>
        /// Replaces a settled operation with a new start under a new key, first archiving the old
        /// record and optionally writing an expiry audit for it.
        /// </summary>
        internal Operation ArchiveAndReserve(
            Operation expected,
            Guid key,
            string profile,
            long revision,
            Slot[] slots,
            byte[] start,
            CrossroadsD1HistoryTarget expiryTarget = null,
            string expiredAt = null)
        {
            using (Pin())
            using (Lock(expected.Account))
            {
                // Throws unless the caller's Operation still matches the live record exactly.
                var saved = RequireLocked(expected);
                // The old operation must have a bound battle and either no pending command or an
                // expiry target. The new key must differ from the old start key and have no
                // archive yet. For example, a saved operation with a pending command and a null
                // expiryTarget is refused.
                var hasExpiryAudit = saved.Battle != Guid.Empty
                    && (saved.Pending == null || expiryTarget != null)
                    && key != saved.StartKey
                    && ReadLocked(saved.Account, key) == null;
                if (!hasExpiryAudit)
                {
                    throw new InvalidOperationException(
                        "Settle the original Crossroads operation before "
                        + "starting a distinct battle.");
                }
                // The successor continues the sequence of the saved record; checked arithmetic
                // throws on overflow instead of wrapping to a negative sequence.
                var successor = new Operation(
                    seal, Origin, saved.Account, key, profile, revision, slots,
                    start, Guid.Empty, "", "", null, checked(saved.Sequence + 1),
                    null);
                // Encoding here only validates the successor, so bad input fails before the
                // archive or audit is written.
                Encode(successor);
                // Built before any write so that a rejected expiry target leaves the disk
                // unchanged.
                var expiryAudit = expiryTarget == null
                    ? null : EncodeExpiry(saved, expiryTarget, expiredAt);
                // An archive may already exist from an earlier attempt that stopped before
                // completing, so it is compared rather than rewritten.
                var immutable = ReadLocked(
                    saved.Account, saved.StartKey);
                if (immutable == null)
                {
                    // First retire the exact original as an immutable audit.
                    Publish(saved, replace: false, archivedStart: saved.StartKey);
                }
                else if (!Encode(immutable).SequenceEqual(Encode(saved)))
                {
                    // An existing archive must be byte-identical to the current record; anything
                    // else stops the transition.
                    throw new IOException(
                        "The immutable Crossroads archive differs from the "
                        + "current operation.");
                }
                if (expiryAudit != null)
                {
                    // The expiry audit path is the archive path with an extra suffix.
                    var expiryPath = PathFor(
                        saved.Account, saved.StartKey) + ".expiry";
                    // Written only when absent so a retried call does not fail on an existing
                    // file; RequireExpiryRecord then checks the contents either way.
                    if (ReadRecord(expiryPath, 2048) == null)
                    {
                        PublishRecord(
                            expiryPath, expiryAudit, replace: false);
                    }
                    RequireExpiryRecord(saved, expiryAudit);
                }
                // Only after the archive and optional audit are verified is the live slot
                // overwritten with the successor.
                return Publish(successor, true);
            }
        }
        /// <summary>
        /// Records a server-side closure of a battle that ended with no item or gold change,
        /// archives the operation and empties the live slot.
        /// </summary>
        internal void ArchiveServerClosed(
            Operation expected, AlphaEquipmentReceipt receipt)
        {
            using (Pin())
            using (Lock(expected.Account))
            {
                var saved = RequireLocked(expected);
                // Only for the public D1 origin. The receipt must name this account and its bound
                // battle, come from a BattlePing or AbandonBattle action with an Abandoned or
                // Expired outcome, and carry no operation id, no affected items and equal gold
                // before and after.
                if (!AlphaGoogleApiClient.MatchesPublicD1Origin(Origin)
                    || receipt == null
                    || receipt.AccountId != saved.Account
                    || receipt.BattleId != saved.Battle
                    || saved.Battle == Guid.Empty
                    || (receipt.Action != "BattlePing"
                        && receipt.Action != "AbandonBattle")
                    || (receipt.Outcome != "Abandoned"
                        && receipt.Outcome != "Expired")
                    || receipt.OperationId != null
                    || receipt.AffectedItemIds.Count != 0
                    || receipt.GoldBefore != receipt.GoldAfter)
                {
                    throw InvalidRecord();
                }
                // Same archive-or-compare step as ArchiveAndReserve: the original is preserved
                // before the live slot is cleared.
                var immutable = ReadLocked(saved.Account, saved.StartKey);
                if (immutable == null)
                {
                    // Preserve the exact original before clearing the mutable
                    // operation slot.
                    Publish(
                        saved,
                        replace: false,
                        archivedStart: saved.StartKey);
                }
                else if (!Encode(immutable).SequenceEqual(Encode(saved)))
                {
                    throw InvalidRecord();
                }
                // The closure record holds a schema string, the SHA-256 of the saved record's
                // encoding and the outcome string.
                using (var buffer = new MemoryStream())
                using (var writer = new BinaryWriter(buffer, Utf8, true))
                {
                    writer.Write("DALVEREX/D1/ARCHIVED-SERVER-CLOSURE/1");
                    using (var hash = SHA256.Create())
                    {
                        writer.Write(hash.ComputeHash(Encode(saved)));
                    }
                    writer.Write(receipt.Outcome);
                    var closure = buffer.ToArray();
                    var closurePath = PathFor(
                        saved.Account, saved.StartKey) + ".closed";
                    // Written only when absent so a retry after a partial run can continue.
                    if (ReadRecord(closurePath, 2048) == null)
                    {
                        PublishRecord(
                            closurePath, closure, replace: false);
                    }
                    // Read back and compared even when just written, so a stale closure from
                    // another outcome stops the call.
                    var closed = ReadRecord(closurePath, 2048);
                    if (!closed.SequenceEqual(closure))
                    {
                        throw InvalidRecord();
                    }
                }
                // The live record is deleted last, after the archive and closure records are both
                // in place.
                File.Delete(PathFor(saved.Account));
                // Confirms the live slot is really empty before returning.
                if (ReadLocked(saved.Account) != null) { throw InvalidRecord(); }
            }
        }
        /// <summary>
        /// Builds the expiry audit bytes after checking the target against the operation.
        /// </summary>
        private byte[] EncodeExpiry(
            Operation operation, CrossroadsD1HistoryTarget target,
            string expiredAt)
        {
            // Public D1 origin only. The target must be an anchor of this operation, expiredAt
            // must be exactly 27 characters, and the target version must not be lower than the
            // history floor or the pending command's predecessor version.
            if (!AlphaGoogleApiClient.MatchesPublicD1Origin(Origin)
                || !IsAnchor(operation, target)
                || string.IsNullOrEmpty(expiredAt)
                || expiredAt.Length != 27
                || target.Version < (operation.HistoryFloor?.Version ?? 0)
                || target.Version < (operation.Pending?.Predecessor.Version ?? 0))
            {
                throw InvalidRecord();
            }
            // Layout: schema string, SHA-256 of the operation's encoding, expiredAt, then the
            // target's version and three digests.
            using (var hash = SHA256.Create())
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer, Utf8, true))
            {
                writer.Write("DALVEREX/D1/ARCHIVED-EXPIRY/1");
                writer.Write(hash.ComputeHash(Encode(operation)));
                writer.Write(expiredAt);
                writer.Write(target.Version);
                writer.Write(target.StateSha256);
                writer.Write(target.TranscriptSha256);
                writer.Write(target.ReceiptSha256);
                return buffer.ToArray();
            }
        }
        /// <summary>
        /// Throws unless the expiry file exists and holds exactly the expected bytes.
        /// </summary>
        private void RequireExpiryRecord(Operation operation, byte[] expected)
        {
            var record = ReadRecord(
                PathFor(operation.Account, operation.StartKey) + ".expiry",
                2048);
            if (record == null || !record.SequenceEqual(expected))
            {
                throw new IOException(
                    "The immutable Crossroads expiry audit differs from the "
                    + "original operation.");
            }
        }
        /// <summary>
        /// Binds the battle id, context digest and opening receipt to an operation. If a battle is
        /// already bound, identical values return the saved record and different values throw, so a
        /// repeated call does not advance the sequence.
        /// </summary>
        internal Operation BindOpening(
            Operation expected,
            Guid battle,
            string context,
            string receipt)
        {
            using (Pin())
            using (Lock(expected.Account))
            {
                // allowArchived lets an operation already moved to its archive still be matched
                // here.
                var saved = RequireLocked(expected, allowArchived: true);
                if (saved.Battle != Guid.Empty)
                {
                    if (saved.Battle != battle || saved.Context != context
                        || saved.OpeningReceipt != receipt)
                    {
                        throw InvalidRecord();
                    }
                    return saved;
                }
                // Copy keeps every other field and raises the sequence by one.
                return Publish(Copy(saved, battle, context, receipt, null), true);
            }
        }
        /// <summary>
        /// Records one outgoing command before it is sent; only one pending command may exist at a
        /// time.
        /// </summary>
        internal Operation ReserveCommand(
            Operation expected, Guid key, byte[] bytes,
            CrossroadsD1HistoryTarget predecessor)
        {
            using (Pin())
            using (Lock(expected.Account))
            {
                var saved = RequireLocked(expected);
                if (saved.Pending != null)
                {
                    throw new InvalidOperationException(
                        "Recover the original Crossroads command.");
                }
                // The PendingCommand constructor copies the bytes through CopyBounded, so an empty
                // or oversized body throws here. Publish then rejects a key that is empty or
                // equals the start key.
                var pending = new PendingCommand(key, bytes, predecessor);
                return Publish(Copy(saved, saved.Battle, saved.Context,
                    saved.OpeningReceipt, pending), true);
            }
        }
        /// <summary>
        /// Raises the history floor for a pending command to an authenticated target; the floor
        /// never moves backwards.
        /// </summary>
        internal Operation RetainHistoryFloor(
            Operation expected, CrossroadsD1HistoryTarget target)
        {
            using (Pin())
            using (Lock(expected.Account))
            {
                var saved = RequireLocked(expected);
                // A floor can be set only while a command is pending, and the target must belong
                // to this operation and be at least the predecessor's version.
                if (saved.Pending == null
                    || !IsAnchor(saved, target)
                    || target.Version < saved.Pending.Predecessor.Version)
                {
                    throw new InvalidOperationException(
                        "History must prove the original pending operation "
                        + "before retaining its target.");
                }
                // Example: with a floor at version 7, a version 7 target with different digests
                // throws, the same version 7 anchor returns the saved record unchanged, and a
                // version 9 target is published.
                var floor = saved.HistoryFloor;
                if (floor != null)
                {
                    if (target.Version < floor.Version
                        || (target.Version == floor.Version
                            && !SameAnchor(target, floor)))
                    {
                        throw new InvalidOperationException(
                            "The authenticated History target regressed.");
                    }
                    if (SameAnchor(target, floor)) { return saved; }
                }
                return Publish(Copy(saved, saved.Battle, saved.Context,
                    saved.OpeningReceipt, saved.Pending, floor: target), true);
            }
        }
        /// <summary>
        /// Retires a pending command the server rejected, after writing an immutable audit of the
        /// request and rejection proof, and moves the floor to the verified head.
        /// </summary>
        internal Operation RetireRejectedCommand(
            Operation expected, CrossroadsD1CommandRejection rejection,
            CrossroadsD1HistoryTarget verifiedHead)
        {
            using (Pin())
            using (Lock(expected.Account))
            {
                var saved = RequireLocked(expected);
                var pending = saved.Pending;
                var predecessor = rejection.Predecessor;
                var floor = saved.HistoryFloor;
                // Public D1 origin only. The rejection must name the pending key and its exact
                // predecessor anchor, and the verified head must belong to this operation, be at
                // least the predecessor's version, and not regress below or diverge at the current
                // floor.
                if (!AlphaGoogleApiClient.MatchesPublicD1Origin(Origin)
                    || pending == null
                    || pending.Key != rejection.Command
                    || !IsAnchor(saved, predecessor)
                    || !SameAnchor(predecessor, pending.Predecessor)
                    || !IsAnchor(saved, verifiedHead)
                    || verifiedHead.Version < predecessor.Version
                    || (floor != null
                        && (verifiedHead.Version < floor.Version
                            || (verifiedHead.Version == floor.Version
                                && !SameAnchor(verifiedHead, floor)))))
                {
                    throw new InvalidOperationException(
                        "The sealed rejection does not match the original "
                        + "pending command.");
                }
                // CopyBody returns a fresh array, so hashing and writing it cannot change the
                // retained command.
                var body = pending.CopyBody();
                using (var hash = SHA256.Create())
                {
                    // BitConverter gives uppercase hex pairs joined by dashes; removing them
                    // yields the 64-character uppercase form that IsDigest accepts.
                    var digest = BitConverter.ToString(
                        hash.ComputeHash(body)).Replace("-", "");
                    if (digest != rejection.RequestSha256)
                    {
                        throw InvalidRecord();
                    }
                    var proof = rejection.CopyProof();
                    // The successor clears the pending command and sets the floor to the verified
                    // head.
                    var successor = Copy(
                        saved, saved.Battle, saved.Context,
                        saved.OpeningReceipt, null, floor: verifiedHead);
                    // Reserialize the complete successor before writing audit.
                    Encode(successor);
                    // Audit layout: schema, origin, account, start key, battle, context, opening
                    // receipt, command key, predecessor anchor, then length-prefixed request body
                    // and proof.
                    using (var buffer = new MemoryStream())
                    using (var writer = new BinaryWriter(buffer, Utf8, true))
                    {
                        writer.Write("DALVEREX/D1/REJECTED-COMMAND/1");
                        writer.Write(Origin.AbsoluteUri);
                        writer.Write(saved.Account.ToString("D"));
                        writer.Write(saved.StartKey.ToString("D"));
                        writer.Write(saved.Battle.ToString("D"));
                        writer.Write(saved.Context);
                        writer.Write(saved.OpeningReceipt);
                        writer.Write(pending.Key.ToString("D"));
                        WriteAnchor(writer, pending.Predecessor);
                        writer.Write(body.Length);
                        writer.Write(body);
                        writer.Write(proof.Length);
                        writer.Write(proof);
                        // One audit per account and command key, so a retry for the same rejection
                        // lands on the same file.
                        var auditPath = Path.Combine(
                            directory,
                            $"{saved.Account:D}.{pending.Key:D}.d1-rejected");
                        var record = buffer.ToArray();
                        // Written only when absent; the read-back below then requires the stored
                        // audit to equal this call's bytes.
                        if (ReadRecord(auditPath, 1052160) == null)
                        {
                            PublishRecord(auditPath, record, replace: false);
                        }
                        var immutable = ReadRecord(
                            auditPath, 1052160);
                        if (immutable == null
                            || !immutable.SequenceEqual(record))
                        {
                            throw new IOException(
                                "The immutable Crossroads command rejection "
                                + "audit differs.");
                        }
                        // The pending command is cleared only after the audit is confirmed on
                        // disk.
                        return Publish(successor, true);
                    }
                }
            }
        }
        /// <summary>
        /// Clears the pending command when its key matches; the battle and history floor are kept
        /// and the sequence rises by one.
        /// </summary>
        internal Operation ConfirmCommand(Operation expected, Guid key)
        {
            using (Pin())
            using (Lock(expected.Account))
            {
                var saved = RequireLocked(expected);
                if (saved.Pending == null || saved.Pending.Key != key)
                {
                    throw new InvalidOperationException(
                        "The confirmed command differs from the retained command.");
                }
                return Publish(Copy(saved, saved.Battle, saved.Context,
                    saved.OpeningReceipt, null), true);
            }
        }
        /// <summary>
        /// Undoes a Start that was reserved but never sent, either restoring the settled
        /// predecessor operation or deleting the live slot.
        /// </summary>
        internal void CancelUndispatchedStart(
            Operation expected,
            Operation predecessor,
            CrossroadsD1WriteDispatch dispatch,
            CrossroadsD1HistoryTarget expiryTarget = null,
            string expiredAt = null)
        {
            // Checked before any file is touched; a write that entered sending cannot be released
            // this way.
            RequireUndispatched(dispatch);
            using (Pin())
            using (Lock(expected.Account))
            {
                var saved = RequireLocked(expected);
                // Only a fresh Start with no battle and no pending command qualifies.
                if (saved.Battle != Guid.Empty || saved.Pending != null)
                {
                    throw new InvalidOperationException(
                        "Only a new, undispatched Start can be released.");
                }
                // With a predecessor, the record before ArchiveAndReserve is put back in the live
                // slot instead of leaving it empty.
                if (predecessor != null)
                {
                    // The predecessor must come from this instance and this account, have a bound
                    // battle, and carry an expiry target whenever it still had a pending command.
                    if (predecessor.Account != saved.Account
                        || !predecessor.BelongsTo(seal)
                        || predecessor.Battle == Guid.Empty
                        || (predecessor.Pending != null && expiryTarget == null))
                    {
                        throw new InvalidOperationException(
                            "The original settled operation differs.");
                    }
                    // The expiry audit written during ArchiveAndReserve must match one rebuilt
                    // from the same target and expiredAt.
                    if (expiryTarget != null)
                    {
                        RequireExpiryRecord(
                            predecessor,
                            EncodeExpiry(predecessor, expiryTarget, expiredAt));
                    }
                    // The archived copy must equal the predecessor exactly before it is
                    // republished as the live record.
                    var archived = ReadLocked(
                        predecessor.Account, predecessor.StartKey);
                    if (archived == null || !Encode(archived)
                        .SequenceEqual(Encode(predecessor)))
                    {
                        throw new IOException(
                            "The original operation archive is unavailable.");
                    }
                    // Restore the durable predecessor rather than deleting the
                    // operation.
                    Publish(predecessor, true);
                }
                else
                {
                    // Without a predecessor the live slot is removed, and a re-read confirms it is
                    // gone.
                    File.Delete(PathFor(saved.Account));
                    if (ReadLocked(saved.Account) != null)
                    {
                        throw new IOException(
                            "The undispatched Start was not released.");
                    }
                }
            }
        }
        /// <summary>
        /// An undispatched command is released the same way a confirmed one is cleared: through
        /// ConfirmCommand with the same key check.
        /// </summary>
        internal Operation CancelUndispatchedCommand(
            Operation expected, Guid key, CrossroadsD1WriteDispatch dispatch)
        {
            RequireUndispatched(dispatch);
            return ConfirmCommand(expected, key);
        }
        /// <summary>
        /// A null dispatch is treated like a possibly dispatched one and refused.
        /// </summary>
        private static void RequireUndispatched(
            CrossroadsD1WriteDispatch dispatch)
        {
            if (dispatch == null || dispatch.EnteredSend)
            {
                throw new InvalidOperationException(
                    "A possibly dispatched write must be recovered.");
            }
        }
        /// <summary>
        /// Builds the next record from the prior one. Identity, profile, revision, slots and start
        /// body carry over, and the sequence rises by one. A null floor keeps the prior floor, so
        /// Copy cannot clear it.
        /// </summary>
        private Operation Copy(
            Operation prior, Guid battle, string context, string receipt,
            PendingCommand pending,
            CrossroadsD1HistoryTarget floor = null)
        {
            return new Operation(
                seal, Origin, prior.Account, prior.StartKey, prior.Profile,
                prior.Revision, prior.Slots.ToArray(), prior.CopyStartBody(),
                battle, context, receipt, pending, checked(prior.Sequence + 1),
                floor ?? prior.HistoryFloor);
        }
        /// <summary>
        /// Reads the stored record and requires it to encode to the same bytes as the caller's
        /// copy, which includes the sequence. For example, a caller holding sequence 3 after the
        /// journal reached 4 is refused.
        /// </summary>
        private Operation RequireLocked(
            Operation expected, bool allowArchived = false)
        {
            var saved = ReadLocked(expected.Account);
            // When allowed, a missing live record or one with a different start key falls back to
            // the archive for the expected start key.
            if (allowArchived && saved?.StartKey != expected.StartKey)
            {
                saved = ReadLocked(expected.Account, expected.StartKey);
            }
            // The seal check rejects Operations from other instances; the byte comparison rejects
            // any field difference, including a stale sequence.
            if (!expected.BelongsTo(seal) || saved == null
                || !Encode(expected).SequenceEqual(Encode(saved)))
            {
                throw new InvalidOperationException(
                    "The retained Crossroads operation changed.");
            }
            return saved;
        }
        /// <summary>
        /// Returns a disposable that holds the directory chain open for the call. Profile journals
        /// rebuild the whole custody chain; other journals check only the directory identity.
        /// </summary>
        private IDisposable Pin()
        {
            if (windowsProfile != null)
            {
                return new WindowsCustody(
                    windowsProfile, directory, windowsUser, Origin, identity);
            }
            var opened = AlphaQaJournalFiles.DirectoryChain.Open(directory);
            // The last directory of the opened chain must still be the one admitted at open;
            // otherwise the chain is released and the call fails.
            if (opened.Last.Equals(identity)) { return opened; }
            opened.Dispose();
            throw new IOException(
                "The Crossroads journal directory identity changed.");
        }
        /// <summary>
        /// Opens the per-account lock file, creating it if absent, and returns the handle held for
        /// the caller's using block. Each read-check-publish sequence for one account runs under
        /// it. The file is never deleted here.
        /// </summary>
        private IDisposable Lock(Guid account)
        {
            if (account == Guid.Empty) { throw new ArgumentException("account"); }
            var handle = AlphaQaJournalFiles.Native.OpenFile(
                Path.Combine(directory, $"{account:D}.d1-lock"),
                AlphaQaJournalFiles.Native.Read
                | AlphaQaJournalFiles.Native.Write, 0,
                AlphaQaJournalFiles.Native.OpenAlways);
            try
            {
                // For profile journals the lock file must also pass the private-file check for the
                // user.
                if (windowsUser != null)
                {
                    AlphaQaJournalFiles.Native.RequirePrivateFile(
                        handle, windowsUser);
                }
                return handle;
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }
        /// <summary>
        /// The live record is "&lt;account&gt;.d1-operation"; an archive is
        /// "&lt;account&gt;.&lt;start&gt;.d1-archive". Audit records append suffixes to the archive
        /// path.
        /// </summary>
        private string PathFor(Guid account, Guid? archivedStart = null) =>
            Path.Combine(directory, archivedStart == null
                ? $"{account:D}.d1-operation"
                : $"{account:D}.{archivedStart.Value:D}.d1-archive");

        /// <summary>
        /// Writes the encoded operation, then reads the file back and returns the decoded copy, so
        /// callers always get what is actually stored.
        /// </summary>
        private Operation Publish(
            Operation operation, bool replace = false,
            Guid? archivedStart = null)
        {
            // Encoding first validates the operation, so invalid values never reach disk.
            var expected = Encode(operation);
            PublishRecord(PathFor(operation.Account, archivedStart),
                expected, replace);
            // Read-back catches a move that reported success but left different bytes at the
            // target.
            var saved = ReadLocked(operation.Account, archivedStart);
            if (saved == null || !Encode(saved).SequenceEqual(expected))
            {
                throw new IOException("Crossroads journal readback failed.");
            }
            return saved;
        }

        /// <summary>
        /// Writes a temporary file in the journal directory itself, so the final move stays inside
        /// one directory and replaces or creates the target in a single step.
        /// </summary>
        private void PublishRecord(
            string path, byte[] record, bool replace)
        {
            var temporary = Path.Combine(
                directory, $"{Guid.NewGuid():N}.d1-pending");
            using (var handle = AlphaQaJournalFiles.Native.OpenFile(
                temporary,
                AlphaQaJournalFiles.Native.Read
                | AlphaQaJournalFiles.Native.Write,
                0,
                AlphaQaJournalFiles.Native.CreateNew))
            using (var stream = new FileStream(handle, FileAccess.Write))
            {
                if (windowsUser != null)
                {
                    AlphaQaJournalFiles.Native.RequirePrivateFile(
                        handle, windowsUser);
                }
                stream.Write(record, 0, record.Length);
                // Flush(true) pushes the bytes to disk before the rename makes them visible.
                stream.Flush(true);
            }
            // Archives and audits pass replace false so an existing file makes the move fail; only
            // live-slot updates pass true.
            var moveFlags = AlphaQaJournalFiles.Native.WriteThrough
                            | (replace ? AlphaQaJournalFiles.Native.Replace
                                : 0);
            if (!AlphaQaJournalFiles.Native.MoveFileExW(
                temporary, path, moveFlags))
            {
                throw AlphaQaJournalFiles.Native.Error(
                    "Atomic Crossroads journal publication failed.");
            }
        }

        /// <summary>
        /// Returns null when no file of that name exists; otherwise returns the exact file bytes
        /// within the limit.
        /// </summary>
        private byte[] ReadRecord(string path, int limit)
        {
            if (Directory.GetFiles(directory, Path.GetFileName(path)).Length == 0)
            {
                return null;
            }
            using (var handle = AlphaQaJournalFiles.Native.OpenFile(
                path,
                AlphaQaJournalFiles.Native.Read,
                1u,
                AlphaQaJournalFiles.Native.OpenExisting))
            using (var stream = new FileStream(handle, FileAccess.Read))
            {
                if (windowsUser != null)
                {
                    AlphaQaJournalFiles.Native.RequirePrivateFile(
                        handle, windowsUser);
                }
                // Records need more than 32 bytes because the last 32 are the SHA-256 of the rest.
                if (stream.Length <= 32 || stream.Length > limit)
                {
                    throw InvalidRecord();
                }
                // The cast is within range because the length was just bounded by an int limit.
                var buffer = new byte[(int)stream.Length];
                var offset = 0;
                // Stream.Read may return fewer bytes than asked, so reading loops until the buffer
                // is full; a zero read before that means the file shrank.
                while (offset < buffer.Length)
                {
                    var read = stream.Read(
                        buffer, offset, buffer.Length - offset);
                    if (read == 0) { throw InvalidRecord(); }
                    offset += read;
                }
                // A byte past the expected length means the file grew while being read.
                if (stream.ReadByte() != -1) { throw InvalidRecord(); }
                return buffer;
            }
        }

        /// <summary>
        /// Decodes and verifies a stored record, returning null when it does not exist. It throws
        /// InvalidDataException for any hash, schema, origin, account or layout mismatch.
        /// </summary>
        private Operation ReadLocked(
            Guid account, Guid? archivedStart = null)
        {
            var record = ReadRecord(
                PathFor(account, archivedStart), RecordLimit);
            if (record == null) { return null; }
            // The payload is everything before the trailing 32-byte hash.
            var length = record.Length - 32;
            using (var hash = SHA256.Create())
            {
                // The stored hash must equal the SHA-256 of the payload.
                if (!hash.ComputeHash(record, 0, length).SequenceEqual(
                    record.Skip(length)))
                {
                    throw InvalidRecord();
                }
                using (var source = new MemoryStream(record, 0, length, false))
                using (var reader = new BinaryReader(source, Utf8))
                {
                    // A record from another schema, origin or account is refused even if its hash
                    // is intact.
                    if (reader.ReadString() != Schema
                        || reader.ReadString() != Origin.AbsoluteUri
                        || ReadId(reader) != account)
                    {
                        throw InvalidRecord();
                    }
                    var sequence = reader.ReadInt64();
                    var start = ReadId(reader);
                    // An archive file must hold the start key its name claims.
                    if (archivedStart != null && archivedStart.Value != start)
                    {
                        throw InvalidRecord();
                    }
                    var profile = reader.ReadString();
                    var revision = reader.ReadInt64();
                    // The layout has exactly five slots, matching the count Validate requires.
                    var slots = new Slot[5];
                    for (var index = 0; index < slots.Length; index++)
                    {
                        slots[index] = new Slot(
                            ReadId(reader), reader.ReadString(),
                            reader.ReadInt32());
                    }
                    var body = ReadBody(reader);
                    var battle = ReadId(reader);
                    var context = reader.ReadString();
                    var openingReceipt = reader.ReadString();
                    PendingCommand pending = null;
                    // A tag byte of 0 means no pending command and 1 means one follows; any other
                    // value is invalid.
                    switch (reader.ReadByte())
                    {
                        case 0: break;
                        case 1:
                        {
                            var key = ReadId(reader);
                            var pendingBody = ReadBody(reader);
                            pending = new PendingCommand(
                                key, pendingBody,
                                ReadAnchor(reader, account, battle, context));
                            break;
                        }
                        default: throw InvalidRecord();
                    }
                    CrossroadsD1HistoryTarget floor = null;
                    switch (reader.ReadByte())
                    {
                        case 0: break;
                        case 1:
                            floor = ReadAnchor(reader, account, battle, context);
                            break;
                        default: throw InvalidRecord();
                    }
                    var operation = new Operation(
                        seal, Origin, account, start, profile, revision,
                        slots, body, battle, context, openingReceipt,
                        pending, sequence, floor);
                    // Re-encoding must reproduce the file exactly. This rejects trailing bytes and
                    // non-canonical encodings, and runs Validate on the decoded values.
                    if (source.Position != source.Length
                        || !Encode(operation).SequenceEqual(record))
                    {
                        throw InvalidRecord();
                    }
                    return operation;
                }
            }
        }

        /// <summary>
        /// Layout: schema, origin, account, sequence, start key, profile, revision, five slots,
        /// start body, battle, context, receipt, optional pending command, optional floor, then
        /// SHA-256 of all of it. ReadLocked reads fields in this same order.
        /// </summary>
        private static byte[] Encode(Operation value)
        {
            Validate(value);
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer, Utf8, true))
            {
                using (var hash = SHA256.Create())
                {
                    writer.Write(Schema);
                    writer.Write(value.Origin.AbsoluteUri);
                    // Guids are written as 16 raw bytes, which ReadId reads back with ReadExact.
                    writer.Write(value.Account.ToByteArray());
                    writer.Write(value.Sequence);
                    writer.Write(value.StartKey.ToByteArray());
                    writer.Write(value.Profile);
                    writer.Write(value.Revision);
                    foreach (var slot in value.Slots)
                    {
                        writer.Write(slot.Instance.ToByteArray());
                        writer.Write(slot.Definition);
                        writer.Write(slot.Revision);
                    }
                    // Bodies are written as a 4-byte length followed by the bytes, matching
                    // ReadBody.
                    WriteBody(writer, value.CopyStartBody());
                    writer.Write(value.Battle.ToByteArray());
                    writer.Write(value.Context);
                    writer.Write(value.OpeningReceipt);
                    var pending = value.Pending;
                    writer.Write((byte)(pending == null ? 0 : 1));
                    if (pending != null)
                    {
                        writer.Write(pending.Key.ToByteArray());
                        WriteBody(writer, pending.CopyBody());
                        WriteAnchor(writer, pending.Predecessor);
                    }
                    var floor = value.HistoryFloor;
                    writer.Write((byte)(floor == null ? 0 : 1));
                    if (floor != null) { WriteAnchor(writer, floor); }
                    // The hash covers everything written so far and is appended after it, adding
                    // 32 bytes to the record.
                    var data = buffer.ToArray();
                    buffer.Write(hash.ComputeHash(data), 0, 32);
                    // The limit applies to the full record, hash included.
                    if (buffer.Length > RecordLimit) { throw InvalidRecord(); }
                    return buffer.ToArray();
                }
            }
        }

        /// <summary>
        /// Throws InvalidDataException unless the operation meets the record invariants; Encode
        /// calls it, so no invalid record can be written or accepted on read.
        /// </summary>
        private static void Validate(Operation value)
        {
            // Account, start key, positive revision and sequence, digest profile, and five slots
            // with distinct non-empty instances, positive revisions and non-blank definitions of
            // at most 256 UTF-8 bytes.
            if (value.Account == Guid.Empty || value.StartKey == Guid.Empty
                || value.Revision <= 0 || value.Sequence <= 0
                || !IsDigest(value.Profile)
                || value.Slots.Count != 5
                || value.Slots.Select(slot => slot.Instance)
                    .Distinct().Count() != 5
                || value.Slots.Any(slot =>
                    slot.Instance == Guid.Empty || slot.Revision <= 0
                    || string.IsNullOrWhiteSpace(slot.Definition)
                    || Utf8.GetByteCount(slot.Definition) > 256))
            {
                throw InvalidRecord();
            }
            // Before a battle is bound, context and receipt must be empty strings and there can be
            // no pending command or floor.
            if (value.Battle == Guid.Empty)
            {
                if (value.Context != "" || value.OpeningReceipt != ""
                    || value.Pending != null || value.HistoryFloor != null)
                {
                    throw InvalidRecord();
                }
                return;
            }
            // Once a battle is bound, context and opening receipt must both be 64-character
            // uppercase hex digests.
            if (!IsDigest(value.Context) || !IsDigest(value.OpeningReceipt))
            {
                throw InvalidRecord();
            }
            if (value.HistoryFloor != null && !IsAnchor(value, value.HistoryFloor))
            {
                throw InvalidRecord();
            }
            var pending = value.Pending;
            // A pending key may not be empty or equal the start key, and its predecessor must be
            // an anchor of this operation.
            if (pending != null
                && (pending.Key == Guid.Empty || pending.Key == value.StartKey
                    || !IsAnchor(value, pending.Predecessor)))
            {
                throw InvalidRecord();
            }
        }

        /// <summary>
        /// An anchor must name this account, battle and context, have a version in range and three
        /// digests. At version 0 its receipt must be the opening receipt.
        /// </summary>
        private static bool IsAnchor(
            Operation value, CrossroadsD1HistoryTarget anchor)
        {
            return anchor != null
                && anchor.AccountId == value.Account
                && anchor.Battle == value.Battle
                && anchor.ContextSha256 == value.Context
                && anchor.Version >= 0
                && anchor.Version <= 9007199254740991L
                && IsDigest(anchor.StateSha256)
                && IsDigest(anchor.TranscriptSha256)
                && IsDigest(anchor.ReceiptSha256)
                && (anchor.Version != 0
                    || anchor.ReceiptSha256 == value.OpeningReceipt);
        }

        /// <summary>
        /// Compares version and the three digests only; callers check ownership separately with
        /// IsAnchor.
        /// </summary>
        private static bool SameAnchor(
            CrossroadsD1HistoryTarget first, CrossroadsD1HistoryTarget second)
        {
            return first.Version == second.Version
                && first.ReceiptSha256 == second.ReceiptSha256
                && first.StateSha256 == second.StateSha256
                && first.TranscriptSha256 == second.TranscriptSha256;
        }

        /// <summary>
        /// Reads the four anchor fields in the order WriteAnchor writes them.
        /// </summary>
        private static CrossroadsD1HistoryTarget ReadAnchor(
            BinaryReader reader, Guid account, Guid battle, string context)
        {
            var version = reader.ReadInt64();
            var state = reader.ReadString();
            var transcript = reader.ReadString();
            var receipt = reader.ReadString();
            return new CrossroadsD1HistoryTarget(
                account, battle, context,
                version, state, transcript, receipt);
        }

        private static void WriteAnchor(
            BinaryWriter writer, CrossroadsD1HistoryTarget anchor)
        {
            writer.Write(anchor.Version);
            writer.Write(anchor.StateSha256);
            writer.Write(anchor.TranscriptSha256);
            writer.Write(anchor.ReceiptSha256);
        }
        /// <summary>
        /// Exactly 64 characters of 0-9 and A-F; lowercase hex fails, so digests must be uppercase.
        /// </summary>
        private static bool IsDigest(string value) =>
            value != null && value.Length == 64
            && value.All(c => (c >= '0' && c <= '9')
                || (c >= 'A' && c <= 'F'));
        /// <summary>
        /// Rejects null, empty or oversized bodies and returns a copy, so callers cannot change
        /// stored bytes afterwards.
        /// </summary>
        private static byte[] CopyBounded(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0
                || bytes.Length > MaximumBodyBytes)
            {
                throw InvalidRecord();
            }
            return (byte[])bytes.Clone();
        }
        private static Guid ReadId(BinaryReader reader) =>
            new Guid(ReadExact(reader, 16));
        /// <summary>
        /// A length of zero, a negative length or one above the body bound is invalid before any
        /// bytes are read.
        /// </summary>
        private static byte[] ReadBody(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            if (length <= 0 || length > MaximumBodyBytes)
            {
                throw InvalidRecord();
            }
            return ReadExact(reader, length);
        }
        /// <summary>
        /// BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so the
        /// length is checked here.
        /// </summary>
        private static byte[] ReadExact(BinaryReader reader, int length)
        {
            var value = reader.ReadBytes(length);
            if (value.Length != length) { throw InvalidRecord(); }
            return value;
        }
        private static void WriteBody(BinaryWriter writer, byte[] bytes)
        {
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        private static InvalidDataException InvalidRecord() =>
            new InvalidDataException("Invalid Crossroads operation record.");
        private static IOException AnchorMismatch() =>
            new IOException(
                "The historical Crossroads custody anchor differs.");
        /// <summary>
        /// One of the five slots: an instance id, a definition string and a revision, all checked
        /// by Validate.
        /// </summary>
        internal readonly struct Slot
        {
            internal Slot(Guid instance, string definition, int revision)
            {
                Instance = instance;
                Definition = definition;
                Revision = revision;
            }
            internal Guid Instance { get; }
            internal string Definition { get; }
            internal int Revision { get; }
        }
        /// <summary>
        /// A command recorded before sending. Its body is copied in and copied out, so no caller
        /// can change it after creation.
        /// </summary>
        internal sealed class PendingCommand
        {
            private readonly byte[] body;

            internal PendingCommand(
                Guid key, byte[] bytes, CrossroadsD1HistoryTarget predecessor)
            {
                Key = key;
                body = CopyBounded(bytes);
                Predecessor = predecessor
                    ?? throw new ArgumentNullException("predecessor");
            }

            internal Guid Key { get; }
            internal CrossroadsD1HistoryTarget Predecessor { get; }

            internal byte[] CopyBody() => (byte[])body.Clone();
        }
        /// <summary>
        /// An immutable snapshot of one stored record. Slots and start body are copied on input and
        /// the body is copied on output, so a held Operation cannot drift from what was encoded.
        /// </summary>
        internal sealed class Operation
        {
            /// <summary>
            /// Compared by reference in BelongsTo; the journal passes its seal here.
            /// </summary>
            private readonly object provenance;
            private readonly byte[] startBody;
            internal Operation(
                object provenance,
                Uri origin,
                Guid account,
                Guid start,
                string profile,
                long revision,
                Slot[] slots,
                byte[] body,
                Guid battle,
                string context,
                string openingReceipt,
                PendingCommand pending,
                long sequence,
                CrossroadsD1HistoryTarget historyFloor = null)
            {
                this.provenance = provenance;
                Origin = origin;
                Account = account;
                StartKey = start;
                Profile = profile;
                Revision = revision;
                Slots = Array.AsReadOnly((Slot[])slots.Clone());
                startBody = CopyBounded(body);
                Battle = battle;
                Context = context;
                OpeningReceipt = openingReceipt;
                Pending = pending;
                Sequence = sequence;
                HistoryFloor = historyFloor;
            }
            internal Uri Origin { get; }
            internal Guid Account { get; }
            internal Guid StartKey { get; }
            internal string Profile { get; }
            internal long Revision { get; }
            internal IReadOnlyList<Slot> Slots { get; }
            internal Guid Battle { get; }
            internal string Context { get; }
            internal string OpeningReceipt { get; }
            internal PendingCommand Pending { get; }
            internal long Sequence { get; }
            internal CrossroadsD1HistoryTarget HistoryFloor { get; }
            internal byte[] CopyStartBody() => (byte[])startBody.Clone();
            internal bool BelongsTo(object expected) =>
                ReferenceEquals(provenance, expected);
        }

        /// <summary>
        /// Re-walks profile, custody root, journal directory and anchor on every pin, holding each
        /// handle until disposal so no level can be swapped mid-call.
        /// </summary>
        private sealed class WindowsCustody : IDisposable
        {
            /// <summary>
            /// Handles are added in opening order so Dispose can release them in reverse.
            /// </summary>
            private readonly List<IDisposable> handles = new List<IDisposable>();

            internal WindowsCustody(
                string profile,
                string child,
                string userSid,
                Uri origin,
                AlphaQaJournalFiles.Identity expected)
            {
                try
                {
                    // Pin the real profile before policy validation and keep
                    // every custody handle open while the pin is held.
                    handles.Add(
                        AlphaQaJournalFiles.DirectoryChain.Open(profile));
                    SafeFileHandle profileHandle =
                        AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                            profile, out _);
                    handles.Add(profileHandle);
                    AlphaQaJournalFiles.Native.RequireProfileParent(
                        profileHandle, userSid);
                    var root = Path.Combine(
                        profile,
                        AlphaCrossroadsD1OperationJournal.CustodyRootFor(
                            origin));
                    SafeFileHandle rootHandle =
                        AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                            root, out var rootIdentity);
                    handles.Add(rootHandle);
                    AlphaQaJournalFiles.Native.RequirePrivateDirectory(
                        rootHandle, userSid);
                    var childHandle = AlphaQaJournalFiles.Native
                        .OpenPolicyDirectory(child, out var childIdentity);
                    handles.Add(childHandle);
                    AlphaQaJournalFiles.Native.RequirePrivateDirectory(
                        childHandle, userSid);
                    // The journal directory must still be the one admitted when the journal was
                    // opened.
                    if (!expected.Equals(childIdentity))
                    {
                        throw new IOException(
                            "The Crossroads custody directory was replaced.");
                    }
                    // The anchor is rebuilt from the current identities and compared with the
                    // file, and its stream is kept open with the other handles.
                    handles.Add(AlphaCrossroadsD1OperationJournal.ReadCustodyAnchor(
                        Path.Combine(
                            root,
                            AlphaCrossroadsD1OperationJournal.CustodyAnchor),
                        AlphaCrossroadsD1OperationJournal.EncodeCustodyAnchor(
                            origin, userSid, rootIdentity, childIdentity),
                        userSid));
                }
                catch
                {
                    // Any failure releases the handles already opened before rethrowing.
                    Dispose();
                    throw;
                }
            }
            /// <summary>
            /// Releases handles last-opened first, so each parent stays open until its children are
            /// closed.
            /// </summary>
            public void Dispose()
            {
                for (var index = handles.Count - 1; index >= 0; index--)
                {
                    handles[index].Dispose();
                }
            }
        }
    }
}
