/*
 * Keeps one save slot in a directory as a primary JSON file plus a backup, and loads from
 * whichever of the two is valid. Load first checks schema versions, plus the attached safety
 * context if there is one. It then tries the primary and then the backup. A usable backup is
 * re-encoded and written back as the primary, and files that fail are renamed with a ".corrupt"
 * suffix. Save encodes the envelope and skips the write when the primary already holds identical
 * text. Otherwise PublishPayload writes and re-decodes a candidate file, copies a still-valid
 * primary into the backup, and swaps the candidate into place. The primaryNeedsRepair flag links
 * Load to the next Save so that a primary that Load passed over is not copied into the backup.
 */
using System;
using System.IO;
using System.Text;
using IxlaLix.Tactics.Core;
using UnityEngine;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Summon;
using IxlaLix.Tactics.Summon.Authoring;
using UnityEngine.InputSystem;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Bootstrap
{
    public sealed class M5LocalSaveStore
    {
        public const string PrimaryFileName = "profile-v1.json";
        public const string BackupFileName = "profile-v1.backup.json";
        /// <summary>
        /// Scratch names used only while PublishPayload runs; the catch blocks in Load and Save
        /// delete them after a failed publish, and Reset deletes them along with the slot.
        /// </summary>
        private const string CandidateFileName = "profile-v1.candidate.json";
        private const string BackupCandidateFileName = "profile-v1.backup.candidate.json";
        /// <summary>
        /// Holds the old destination while FallbackReplace swaps files by two moves; PublishPayload
        /// deletes it once both swaps have succeeded.
        /// </summary>
        private const string PreviousFileName = "profile-v1.previous.json";
        private readonly M5JsonSaveCodec codec;
        /// <summary>
        /// Set when Load returns the backup without republishing it as the primary. While it is
        /// true, the next Save publishes without copying the current primary into the backup. A
        /// successful publish clears it, and so does a Save whose payload already matches the
        /// primary.
        /// </summary>
        private bool primaryNeedsRepair;
        /// <summary>
        /// Null until AttachSafety runs. When null, there are no link checks, no payload
        /// validation, no pre-write snapshots and no commit records.
        /// </summary>
        private AlphaProfileSafety safety;

        /// <summary>
        /// Attaching the same instance again is a no-op, while attaching a different instance
        /// throws. The context must name this exact directory.
        /// </summary>
        public void AttachSafety(AlphaProfileSafety context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (safety != null && !ReferenceEquals(safety, context)) throw new InvalidOperationException("Save safety is already attached.");
            // Trailing separators are trimmed only from this store's path before the
            // case-insensitive compare. So "C:\Saves\slot1\" matches a context path
            // "c:\saves\slot1", but it would not match a context path given as "c:\saves\slot1\".
            if (!StringComparer.OrdinalIgnoreCase.Equals(DirectoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), context.DirectoryPath)) throw new ArgumentException("Safety context must own this exact slot.", nameof(context));
            safety = context;
        }

        public string DirectoryPath { get; }
        public string PrimaryPath => Path.Combine(DirectoryPath, PrimaryFileName);
        public string BackupPath => Path.Combine(DirectoryPath, BackupFileName);
        /// <summary>
        /// Incremented only when Save actually publishes. Saves that match the existing primary,
        /// and the republish Load performs, leave it unchanged.
        /// </summary>
        public int WriteCount { get; private set; }
        /// <summary>
        /// Reset to None at the start of every Save, so it describes only the most recent call.
        /// </summary>
        public M5SaveFailureReason LastWriteFailureReason { get; private set; }

        public M5LocalSaveStore(string directoryPath, M5JsonSaveCodec codec = null)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                throw new ArgumentException("Save directory is required.", nameof(directoryPath));
            }

            // Resolved to a full path once, so PrimaryPath, BackupPath and the AttachSafety
            // comparison all use the same absolute form.
            DirectoryPath = Path.GetFullPath(directoryPath);
            this.codec = codec ?? new M5JsonSaveCodec();
        }

        /// <summary>
        /// Reports storage and data problems through the result kind instead of throwing. The
        /// optional semanticValidator can reject an envelope that decodes, and a rejected file is
        /// treated like a corrupt one.
        /// </summary>
        public M5SaveLoadResult Load(Func<M5SaveEnvelopeDto, bool> semanticValidator = null)
        {
            // A failed safety preflight maps to UnsupportedSaveVersion only for that exact reason;
            // every other reason is reported as StorageUnavailable. No file is read or moved on
            // this path.
            if (safety != null && !TryPreflight(out var safetyReason, out var safetyError))
            {
                return new M5SaveLoadResult(safetyReason == M5SaveFailureReason.UnsupportedSaveVersion ? M5SaveLoadKind.UnsupportedSaveVersion : M5SaveLoadKind.StorageUnavailable, null, safetyError, safetyReason, false);
            }

            if (!InspectVersions(out var versionError, out var versionReason))
            {
                // A newer schema in either file stops the load with both files left untouched, so
                // an older client cannot overwrite newer data.
                if (versionReason == M5SaveFailureReason.UnsupportedSaveVersion)
                {
                    return new M5SaveLoadResult(
                        M5SaveLoadKind.UnsupportedSaveVersion,
                        null,
                        versionError,
                        versionReason,
                        false);
                }
                // Any other inspection failure, such as an unreadable primary, tries the backup
                // first. Nothing is republished here; the repair flag only stops the next Save
                // from copying the primary into the backup.
                if (TryReadValid(BackupPath, semanticValidator, out var recovered, out _, out var backupMigrated))
                {
                    primaryNeedsRepair = true;
                    return new M5SaveLoadResult(
                        M5SaveLoadKind.RecoveredBackupRepairFailed,
                        recovered,
                        "Recovered the valid last-known-good backup; primary repair failed [" + versionReason + "]: version preflight is unavailable. " + versionError,
                        versionReason,
                        backupMigrated);
                }
                // If the backup is unusable, a primary that still reads is returned as is, without
                // republishing and without changing the repair flag.
                if (TryReadValid(PrimaryPath, semanticValidator, out var primaryOnly, out _, out var primaryMigrated))
                {
                    return new M5SaveLoadResult(M5SaveLoadKind.Primary, primaryOnly, "Loaded the valid primary read-only; local-save version preflight is unavailable [" + versionReason + "]. " + versionError, versionReason, primaryMigrated);
                }
                return new M5SaveLoadResult(
                    M5SaveLoadKind.StorageUnavailable,
                    null,
                    versionError,
                    versionReason,
                    false);
            }
            var primaryExists = File.Exists(PrimaryPath);
            var backupExists = File.Exists(BackupPath);
            if (!primaryExists && !backupExists)
            {
                return new M5SaveLoadResult(
                    M5SaveLoadKind.Missing,
                    null,
                    "No local save exists.",
                    M5SaveFailureReason.None,
                    false);
            }

            // A primary that decodes and passes the validator wins. Clearing the flag lets the
            // next Save copy it into the backup before replacing it.
            if (primaryExists && TryReadValid(PrimaryPath, semanticValidator, out var primary, out _, out var primaryWasMigrated))
            {
                primaryNeedsRepair = false;
                return new M5SaveLoadResult(
                    M5SaveLoadKind.Primary,
                    primary,
                    primaryWasMigrated
                        ? "Loaded and migrated a supported prior-schema primary local save."
                        : "Loaded the primary local save.",
                    M5SaveFailureReason.None,
                    primaryWasMigrated);
            }

            var backupError = string.Empty;
            if (backupExists && TryReadValid(
                    BackupPath,
                    semanticValidator,
                    out var backup,
                    out backupError,
                    out var backupWasMigrated))
            {
                primaryNeedsRepair = true;
                // Moving the bad primary aside first means PublishPayload finds no primary and
                // simply moves the candidate in. If the quarantine fails, its message is carried
                // into the result and the republish overwrites the primary in place.
                var primaryReason = primaryExists ? Quarantine(PrimaryPath) : string.Empty;
                try
                {
                    // Passing false leaves the backup file as it is. The new primary is the backup
                    // envelope re-encoded through the codec, not a byte copy of the backup file.
                    PublishPayload(codec.Encode(backup), preserveCurrentPrimary: false);
                    primaryNeedsRepair = false;
                    return new M5SaveLoadResult(
                        M5SaveLoadKind.RecoveredBackup,
                        backup,
                        "Primary save was invalid; recovered and republished the last-known-good backup. " + primaryReason,
                        M5SaveFailureReason.None,
                        false);
                }
                catch (Exception exception)
                {
                    // Removes the scratch files a partial publish may have left. TryDelete ignores
                    // IO and access errors, so the caller still receives the recovered backup.
                    TryDelete(Path.Combine(DirectoryPath, CandidateFileName));
                    TryDelete(Path.Combine(DirectoryPath, BackupCandidateFileName));
                    var reason = ClassifyFailure(exception);
                    return new M5SaveLoadResult(M5SaveLoadKind.RecoveredBackupRepairFailed, backup, "Recovered the valid last-known-good backup; primary repair failed [" + reason + "]: " + exception.Message + ". " + primaryReason, reason, false);
                }
            }

            // Reached only when no file passed. Each existing file is read again just to collect
            // its error and is then quarantined; quarantine messages are not included here.
            var failures = new System.Collections.Generic.List<string>();
            if (primaryExists)
            {
                // The first read of the primary discarded its error text, so the file is decoded
                // again here to put that error into the message.
                TryReadValid(PrimaryPath, semanticValidator, out _, out var primaryError, out _);
                failures.Add("primary: " + primaryError);
                Quarantine(PrimaryPath);
            }
            if (backupExists)
            {
                TryReadValid(
                    BackupPath,
                    semanticValidator,
                    out _,
                    out var error,
                    out _);
                // The error from this second read is preferred. The error from the earlier backup
                // attempt is used only when this one comes back empty.
                failures.Add("backup: " + (string.IsNullOrEmpty(error) ? backupError : error));
                Quarantine(BackupPath);
            }
            return new M5SaveLoadResult(
                M5SaveLoadKind.CorruptWithoutRecovery,
                null,
                "No valid local save or backup remained. " + string.Join(" | ", failures),
                M5SaveFailureReason.InvalidPayload,
                false);
        }

        /// <summary>
        /// Returns true once the slot holds the payload, with wrote true only when files were
        /// actually published. On failure it returns false with error text and
        /// LastWriteFailureReason set, because exceptions are caught and classified rather than
        /// thrown.
        /// </summary>
        public bool Save(M5SaveEnvelopeDto envelope, out bool wrote, out string error)
        {
            wrote = false;
            error = string.Empty;
            LastWriteFailureReason = M5SaveFailureReason.None;
            try
            {
                // Versions are checked before encoding, so a slot that holds a newer schema is
                // never overwritten.
                if (!InspectVersions(out error, out var versionReason)) { LastWriteFailureReason = versionReason; return false; }
                var payload = codec.Encode(envelope);
                if (safety != null)
                {
                    // The safety context checks the encoded text first. Only then does BeforeWrite
                    // run, and either one can veto the write with its own reason.
                    if (!safety.ValidatePayload(payload, out var payloadReason, out error)) { LastWriteFailureReason = payloadReason; return false; }
                    if (!safety.BeforeWrite(out var safetyWriteReason, out error)) { LastWriteFailureReason = safetyWriteReason; return false; }
                }
                if (File.Exists(PrimaryPath))
                {
                    var current = File.ReadAllText(PrimaryPath, Encoding.UTF8);
                    // Text that compares ordinally equal and still decodes means the slot already
                    // holds this save. The write is skipped, but the commit is still recorded and
                    // the repair flag cleared.
                    if (StringComparer.Ordinal.Equals(current, payload) && codec.TryDecode(current, out _, out _))
                    {
                        primaryNeedsRepair = false;
                        safety?.RecordCommitted(envelope);
                        return true;
                    }
                }
                // The current primary is copied into the backup unless an earlier Load marked it
                // for repair.
                PublishPayload(payload, preserveCurrentPrimary: !primaryNeedsRepair);
                primaryNeedsRepair = false;
                wrote = true;
                WriteCount++;
                safety?.RecordCommitted(envelope);
                return true;
            }
            catch (Exception exception)
            {
                // Whatever stage threw, any candidate files are removed. The exception type then
                // decides the reported failure reason.
                TryDelete(Path.Combine(DirectoryPath, CandidateFileName));
                TryDelete(Path.Combine(DirectoryPath, BackupCandidateFileName));
                error = exception.Message;
                LastWriteFailureReason = ClassifyFailure(exception);
                return false;
            }
        }

        /// <summary>
        /// Returns null when preflight fails or when the primary is missing or does not decode. It
        /// uses no semantic validator, never falls back to the backup, and changes no files or
        /// flags.
        /// </summary>
        public M5SaveEnvelopeDto ReadCommittedPrimary()
        {
            if (!TryPreflight(out _, out _)) return null;
            return TryReadValid(PrimaryPath, null, out var envelope, out _, out _) ? envelope : null;
        }

        /// <summary>
        /// The order matters here. The safety snapshot is forced before anything is deleted, and
        /// version inspection then refuses to wipe a slot that holds a newer schema. Each failure
        /// reason maps to a specific exception type.
        /// </summary>
        public void Reset()
        {
            if (safety != null && !safety.BeforeWrite(out var safetyReason, out var safetyMessage, forceSnapshot: true))
            {
                throw new IOException(safetyMessage);
            }
            if (!InspectVersions(out var error, out var reason))
            {
                if (reason == M5SaveFailureReason.UnsupportedSaveVersion) throw new NotSupportedException(error);
                if (reason == M5SaveFailureReason.AccessDenied) throw new UnauthorizedAccessException(error);
                throw new IOException(error);
            }
            // A missing directory returns early, after the safety snapshot has run but before
            // MarkExplicitReset.
            if (!Directory.Exists(DirectoryPath)) return;
            foreach (var file in Directory.EnumerateFiles(DirectoryPath))
            {
                var name = Path.GetFileName(file);
                // Only this store's fixed names and their quarantine copies (".corrupt",
                // ".corrupt.1" and so on) are deleted, compared case-sensitively. Other files in
                // the directory stay.
                if (StringComparer.Ordinal.Equals(name, PrimaryFileName) ||
                    StringComparer.Ordinal.Equals(name, BackupFileName) ||
                    StringComparer.Ordinal.Equals(name, CandidateFileName) ||
                    StringComparer.Ordinal.Equals(name, BackupCandidateFileName) ||
                    StringComparer.Ordinal.Equals(name, PreviousFileName) ||
                    name.StartsWith("profile-v1.json.corrupt", StringComparison.Ordinal) ||
                    name.StartsWith("profile-v1.backup.json.corrupt", StringComparison.Ordinal))
                {
                    File.Delete(file);
                }
            }
            // Reached only if every matching delete succeeded, because a File.Delete failure
            // propagates before this call.
            safety?.MarkExplicitReset();
        }

        /// <summary>
        /// Returns true only for a newer schema. For other inspection failures it returns false,
        /// even though the error text is still filled in.
        /// </summary>
        public bool HasUnsupportedVersion(out string error)
        {
            InspectVersions(out error, out var reason);
            return reason == M5SaveFailureReason.UnsupportedSaveVersion;
        }
        /// <summary>
        /// The attached safety context is consulted only after the version inspection passes.
        /// Without a context, the version result alone decides.
        /// </summary>
        public bool TryPreflight(out M5SaveFailureReason reason, out string error)
        {
            if (!InspectVersions(out error, out reason)) return false;
            return safety == null || safety.Inspect(out reason, out error);
        }
        /// <summary>
        /// Returns true only when no read failed and neither file has a newer schema. Missing files
        /// are skipped, so an empty slot passes. Only the first read failure is kept, and a newer
        /// schema overrides it in both reason and message.
        /// </summary>
        private bool InspectVersions(out string error, out M5SaveFailureReason reason)
        {
            error = string.Empty;
            reason = M5SaveFailureReason.None;
            string unsupported = null;
            if (safety != null)
            {
                try
                {
                    // Link rejection runs only when safety is attached, and it covers the
                    // directory and both slot files before any content is read.
                    AlphaProfileSafety.RejectLink(DirectoryPath);
                    AlphaProfileSafety.RejectLink(PrimaryPath);
                    AlphaProfileSafety.RejectLink(BackupPath);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)
                {
                    reason = ClassifyFailure(exception);
                    error = exception.Message;
                    return false;
                }
            }
            foreach (var path in new[] { PrimaryPath, BackupPath })
            {
                string payload;
                try { payload = File.ReadAllText(path, Encoding.UTF8); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    if (reason == M5SaveFailureReason.None)
                    {
                        reason = ClassifyFailure(exception);
                        error = "Cannot safely inspect local-save version at '" + Path.GetFileName(path) + "': " + exception.Message;
                    }
                    continue;
                }
                // Schema versions up to 4 are accepted. A payload whose version cannot be read is
                // left for decoding to judge. Only the first newer file is reported: a primary at
                // schema 5 and a backup at schema 6 produce a message naming the primary.
                if (M5JsonStructureValidator.TryReadSchemaVersion(
                        payload,
                        out var version,
                        out _) &&
                    version > 4 &&
                    unsupported == null)
                {
                    unsupported = "UnsupportedSaveVersion at '" + Path.GetFileName(path) +
                        "': schema " + version +
                        ". Both primary and backup are preserved; use a compatible newer client.";
                }
            }
            if (unsupported != null)
            {
                error = unsupported;
                reason = M5SaveFailureReason.UnsupportedSaveVersion;
            }
            return reason == M5SaveFailureReason.None;
        }

        /// <summary>
        /// Never throws, because read and decode exceptions become error text. The migration flag
        /// comes straight from the codec's WasMigrated info.
        /// </summary>
        private bool TryReadValid(
            string path,
            Func<M5SaveEnvelopeDto, bool> semanticValidator,
            out M5SaveEnvelopeDto envelope,
            out string error,
            out bool migratedFromV1)
        {
            envelope = null;
            error = string.Empty;
            migratedFromV1 = false;
            try
            {
                var payload = File.ReadAllText(path, Encoding.UTF8);
                if (!codec.TryDecodeVersioned(
                        payload,
                        out envelope,
                        out error,
                        out var info))
                {
                    return false;
                }
                migratedFromV1 = info.WasMigrated;
                if (semanticValidator != null && !semanticValidator(envelope))
                {
                    // The envelope is cleared so that callers cannot use data the validator
                    // rejected.
                    envelope = null;
                    error = "Save data could not resolve against canonical content.";
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// The candidate is written and then decoded again from disk before any live file is
        /// touched. A payload that cannot be read back throws with both the primary and the backup
        /// intact.
        /// </summary>
        private void PublishPayload(string payload, bool preserveCurrentPrimary)
        {
            Directory.CreateDirectory(DirectoryPath);
            var candidatePath = Path.Combine(DirectoryPath, CandidateFileName);
            var backupCandidatePath = Path.Combine(
                DirectoryPath,
                BackupCandidateFileName);
            var previousPath = Path.Combine(DirectoryPath, PreviousFileName);
            // Clears a stale candidate, because WriteFlushed opens with CreateNew and would fail
            // if the file already existed.
            DeleteIfExists(candidatePath);
            WriteFlushed(candidatePath, payload);
            if (!codec.TryDecode(
                    File.ReadAllText(candidatePath, Encoding.UTF8),
                    out _,
                    out var decodeError))
            {
                throw new InvalidDataException(
                    "Candidate save validation failed: " + decodeError);
            }

            // Only a primary that still decodes becomes the backup. It is copied to a backup
            // candidate and then swapped in, so the backup is never left half-written.
            if (preserveCurrentPrimary &&
                File.Exists(PrimaryPath) &&
                TryReadValid(
                    PrimaryPath,
                    null,
                    out _,
                    out _,
                    out _))
            {
                DeleteIfExists(backupCandidatePath);
                CopyFlushed(PrimaryPath, backupCandidatePath);
                ReplaceOrMove(
                    backupCandidatePath,
                    BackupPath,
                    previousPath);
            }

            // The primary is swapped last, so if the backup step throws, the old primary is still
            // in place.
            ReplaceOrMove(candidatePath, PrimaryPath, previousPath);
            DeleteIfExists(candidatePath);
            DeleteIfExists(backupCandidatePath);
            DeleteIfExists(previousPath);
        }

        /// <summary>
        /// Moves the candidate directly when the destination is absent. Otherwise it uses
        /// File.Replace, and falls back to two moves when that call is unsupported or raises an
        /// IOException.
        /// </summary>
        private static void ReplaceOrMove(
            string candidate,
            string destination,
            string previous)
        {
            if (!File.Exists(destination))
            {
                File.Move(candidate, destination);
                return;
            }

            try
            {
                File.Replace(candidate, destination, null);
            }
            catch (PlatformNotSupportedException)
            {
                FallbackReplace(candidate, destination, previous);
            }
            catch (IOException)
            {
                FallbackReplace(candidate, destination, previous);
            }
        }

        /// <summary>
        /// The destination is moved aside to previous first. If moving the candidate in fails,
        /// previous is moved back when the destination is still missing, and the exception is
        /// rethrown. Between the two moves, the destination does not exist.
        /// </summary>
        private static void FallbackReplace(
            string candidate,
            string destination,
            string previous)
        {
            DeleteIfExists(previous);
            File.Move(destination, previous);
            try
            {
                File.Move(candidate, destination);
                File.Delete(previous);
            }
            catch
            {
                if (!File.Exists(destination) && File.Exists(previous))
                {
                    File.Move(previous, destination);
                }
                throw;
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark. WriteThrough plus Flush(true) push the bytes to
        /// disk before the file is renamed into place.
        /// </summary>
        private static void WriteFlushed(string path, string payload)
        {
            var bytes = new UTF8Encoding(false).GetBytes(payload);
            using var stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }

        /// <summary>
        /// Copies the source bytes unchanged, with the same CreateNew and flush-to-disk behaviour
        /// as WriteFlushed.
        /// </summary>
        private static void CopyFlushed(string source, string destination)
        {
            var bytes = File.ReadAllBytes(source);
            using var stream = new FileStream(
                destination,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }

        /// <summary>
        /// Returns an empty string on success or when the source is missing, and a message when the
        /// move fails. Names are tried in order: "x.corrupt", then "x.corrupt.1", "x.corrupt.2", up
        /// to the first free one.
        /// </summary>
        private static string Quarantine(string source)
        {
            if (!File.Exists(source))
            {
                return string.Empty;
            }
            var destination = source + ".corrupt";
            var suffix = 0;
            while (File.Exists(destination))
            {
                destination = source + ".corrupt." + (++suffix);
            }
            try
            {
                File.Move(source, destination);
                return string.Empty;
            }
            catch (IOException exception)
            {
                return "Primary evidence remains in place; quarantine failed: " + exception.Message;
            }
            catch (UnauthorizedAccessException exception)
            {
                return "Primary evidence remains in place; quarantine failed: " + exception.Message;
            }
        }
        /// <summary>
        /// The checks run in order. A DirectoryNotFoundException is an IOException and so counts as
        /// IoFailure. The InvalidDataException thrown by PublishPayload matches none of these types
        /// and becomes PublicationFailure.
        /// </summary>
        private static M5SaveFailureReason ClassifyFailure(Exception exception)
        {
            if (exception is UnauthorizedAccessException) return M5SaveFailureReason.AccessDenied;
            if (exception is IOException) return M5SaveFailureReason.IoFailure;
            if (exception is ArgumentException || exception is NotSupportedException) return M5SaveFailureReason.InvalidPayload;
            return M5SaveFailureReason.PublicationFailure;
        }
        private static void DeleteIfExists(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Best-effort cleanup: IO and access errors are ignored so that the caller's own error
        /// reporting proceeds.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { DeleteIfExists(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
