/*
 * Guards a save-slot directory so that no profile file is written, copied or recovered without
 * first being checked and snapshotted. Inspect checks the slot's profile files and metadata,
 * taking an exclusive lock file beside the slot that it holds until Dispose. BeforeWrite then
 * snapshots the known files into a per-slot backup folder. After the caller writes,
 * RecordCommitted refreshes metadata and the completion marker. For copies and recoveries,
 * PrepareCopy or PrepareRecovery records file hashes in a token, and PublishCopy re-checks those
 * hashes under the source's lock before publishing. New profiles are built in a staging directory
 * and moved into place, and nearly every path is first checked by RejectLink.
 */
namespace IxlaLix.Tactics.Bootstrap;

using IxlaLix.Tactics.Persistence;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public sealed class AlphaProfileSafety : IDisposable
{
    public const string MetadataFileName = "alpha-profile-info.json";
    public const string ManifestFileName = "snapshot-manifest.json";
    public const string CompleteFileName = "alpha-profile-complete";
    /// <summary>
    /// The only names that snapshots copy or that manifests may list; the order matters because
    /// token hash arrays follow it, with primary at index 0 and backup at index 1.
    /// </summary>
    static readonly string[] KnownFiles = { "profile-v1.json", "profile-v1.backup.json", MetadataFileName };
    readonly M5JsonSaveCodec codec = new();
    readonly Func<M5SaveEnvelopeDto, string> validateContent;
    readonly string buildIdentity;
    readonly bool requireComplete;
    readonly string choiceDetail;
    FileStream ownership;
    /// <summary>
    /// backedUp is set only after a snapshot succeeds, so a failed snapshot is retried on the next
    /// write; allowEmptyAfterReset lets Inspect accept a missing primary until RecordCommitted
    /// clears it.
    /// </summary>
    bool backedUp, disposed, allowEmptyAfterReset;
    /// <summary>
    /// Called with a stage name after each step of PublishNew when set; left null, those calls do
    /// nothing.
    /// </summary>
    Action<string> publicationStep;
    public string DirectoryPath { get; }
    public string CatalogIdentity { get; }
    public string BackupRoot => GetBackupRoot(DirectoryPath);
    public string LastSnapshotPath { get; private set; } = string.Empty;
    public string MetadataWarning { get; private set; } = string.Empty;
    public bool ChoiceRequired { get; }

    public AlphaProfileSafety(string directoryPath, Func<M5SaveEnvelopeDto, string> validateContent, string catalogIdentity, string buildIdentity, bool requireComplete = false, bool choiceRequired = false, string choiceDetail = "")
    {
        // A path whose trimmed length does not exceed its trimmed root is a root: "C:\" trims to
        // "C:" (2) against root "C:" (2) and throws, while "/saves" (6) against root "" (0)
        // passes.
        string full = Path.GetFullPath(directoryPath ?? throw new ArgumentNullException(nameof(directoryPath)));
        if (full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length <= Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length)
            throw new ArgumentException("A filesystem root cannot be a save slot.", nameof(directoryPath));
        // Trailing separators are removed so that DirectoryPath + ".safety.lock" names a sibling
        // file and GetBackupRoot resolves to the slot's parent.
        DirectoryPath = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        this.validateContent = validateContent ?? throw new ArgumentNullException(nameof(validateContent));
        CatalogIdentity = catalogIdentity ?? throw new ArgumentNullException(nameof(catalogIdentity));
        this.buildIdentity = buildIdentity ?? string.Empty;
        this.requireComplete = requireComplete;
        ChoiceRequired = choiceRequired;
        this.choiceDetail = choiceDetail ?? string.Empty;
    }

    /// <summary>
    /// Runs its checks in a fixed order and reports each failure through reason and detail instead
    /// of throwing; true means the slot may be written.
    /// </summary>
    public bool Inspect(out M5SaveFailureReason reason, out string detail)
    {
        reason = M5SaveFailureReason.None; detail = string.Empty;
        try
        {
            if (disposed) throw new ObjectDisposedException(nameof(AlphaProfileSafety));
            // A pending profile choice blocks before any lock or file access, so nothing on disk
            // is touched.
            if (ChoiceRequired) return Block(M5SaveFailureReason.ProfileChoiceRequired, choiceDetail.Length == 0 ? "Choose COPY EXISTING or START NEW ISOLATED. The original profile is untouched." : choiceDetail, out reason, out detail);
            // The lock is taken before any profile read, and AcquireOwnership creates the parent
            // directory if it is missing.
            RejectLink(DirectoryPath); RejectLink(BackupRoot); AcquireOwnership();
            if (requireComplete && (!Directory.Exists(DirectoryPath) || !File.Exists(Path.Combine(DirectoryPath, CompleteFileName))))
                return Block(M5SaveFailureReason.ExplicitRecoveryRequired, "The isolated profile is not completely published. No seed, repair or save is permitted.", out reason, out detail);
            string metadata = ReadOptional(Path.Combine(DirectoryPath, MetadataFileName));
            if (metadata != null)
            {
                Metadata parsed = JsonUtility.FromJson<Metadata>(metadata);
                // Because && binds tighter than ||, this rejects null metadata, any format other
                // than 1, or a schema that is neither 3 nor 4.
                if (parsed == null || parsed.format != 1 || parsed.schema != 3 && parsed.schema != 4)
                    return Block(M5SaveFailureReason.IncompatibleContent, "Unsupported profile safety metadata. Preserve this slot and use the matching newer build.", out reason, out detail);
            }
            bool primary = false, backup = false;
            // Both files are validated whenever present; an invalid one blocks at once, even if
            // the other one is valid.
            foreach (string name in new[] { "profile-v1.json", "profile-v1.backup.json" })
            {
                string payload = ReadOptional(Path.Combine(DirectoryPath, name));
                if (payload is null) continue;
                if (name == "profile-v1.json") primary = true; else backup = true;
                if (!ValidatePayload(payload, out M5SaveFailureReason payloadReason, out string payloadDetail))
                    return Block(payloadReason, name + ": " + payloadDetail + " Files are preserved; no fallback or reset is permitted.", out reason, out detail);
            }
            // A missing primary passes only for a slot with no other evidence (no backup file,
            // metadata, completion requirement or backup root), or after MarkExplicitReset.
            if (!primary && !allowEmptyAfterReset && (backup || metadata != null || requireComplete || Directory.Exists(BackupRoot)))
                return Block(M5SaveFailureReason.ExplicitRecoveryRequired, "Primary save is missing. Recovery evidence is retained; explicitly copy a verified snapshot into a NEW QA slot.", out reason, out detail);
            return true;
        }
        catch (Exception exception) when (IsStorageException(exception))
        { return Block(exception is UnauthorizedAccessException ? M5SaveFailureReason.AccessDenied : M5SaveFailureReason.IoFailure, "Save safety inspection unavailable: " + exception.Message, out reason, out detail); }
    }

    // A verified snapshot precedes the first durable write in this session, and any forced one.
    public bool BeforeWrite(out M5SaveFailureReason reason, out string error, bool forceSnapshot = false)
    {
        // A snapshot is taken only when at least one known file exists, and then on the first
        // write of this instance or whenever forced.
        if (!Inspect(out reason, out error)) return false;
        try { if (KnownFiles.Any(name => File.Exists(Path.Combine(DirectoryPath, name))) && (!backedUp || forceSnapshot)) { CreateBackup(); backedUp = true; } return true; }
        catch (Exception exception) when (IsStorageException(exception)) { return Block(M5SaveFailureReason.IoFailure, "Verified backup failed; original write was blocked: " + exception.Message, out reason, out error); }
    }

    /// <summary>
    /// Skips Inspect, so it snapshots whatever is on disk; it still takes the slot lock and throws
    /// once disposed.
    /// </summary>
    public string CreateBackup()
    {
        if (disposed) throw new ObjectDisposedException(nameof(AlphaProfileSafety));
        AcquireOwnership();
        LastSnapshotPath = Snapshot(DirectoryPath, BackupRoot, buildIdentity, CatalogIdentity);
        return LastSnapshotPath;
    }

    /// <summary>
    /// A payload is valid only if it decodes and the content validator returns null or empty; a
    /// validator exception becomes the error text.
    /// </summary>
    public bool ValidatePayload(string payload, out M5SaveFailureReason reason, out string error)
    {
        reason = M5SaveFailureReason.None;
        if (!codec.TryDecodeVersioned(payload, out M5SaveEnvelopeDto envelope, out error, out SaveDecodeInfo info))
        {
            // The decode info separates a save version this build cannot read from a payload that
            // is simply malformed.
            reason = info.UnsupportedSaveVersion ? M5SaveFailureReason.UnsupportedSaveVersion : M5SaveFailureReason.InvalidPayload;
            return false;
        }
        try { error = validateContent(envelope); } catch (Exception exception) { error = exception.Message; }
        if (!string.IsNullOrEmpty(error)) { reason = M5SaveFailureReason.IncompatibleContent; return false; }
        return true;
    }

    /// <summary>
    /// Call after profile-v1.json has been written, because the metadata records the hash of the
    /// primary on disk; storage failures only set MetadataWarning.
    /// </summary>
    public void RecordCommitted(M5SaveEnvelopeDto envelope)
    {
        MetadataWarning = string.Empty;
        try
        {
            WriteMetadata(DirectoryPath, envelope);
            string marker = Path.Combine(DirectoryPath, CompleteFileName);
            // WriteNew refuses existing files, so the marker is written only once and is never
            // rewritten.
            if (!File.Exists(marker)) WriteNew(marker, Encoding.UTF8.GetBytes("complete-v1\n"));
            allowEmptyAfterReset = false;
        }
        catch (Exception exception) when (IsStorageException(exception))
        { MetadataWarning = "Gameplay save is committed, but version metadata is unavailable: " + exception.Message; }
    }

    internal void MarkExplicitReset() => allowEmptyAfterReset = true;

    /// <summary>
    /// Builds a hash list aligned with KnownFiles, using an empty string for each absent file, and
    /// throws InvalidDataException on bad metadata, an invalid payload or a missing primary.
    /// </summary>
    public AlphaProfileCopyToken PrepareCopy(string sourceDirectory)
    {
        string source = Path.GetFullPath(sourceDirectory); RejectLink(source);
        var hashes = new List<string>();
        foreach (string name in KnownFiles)
        {
            string path = Path.Combine(source, name), payload = ReadOptional(path);
            hashes.Add(payload is null ? string.Empty : HashFile(path));
            if (payload is null) continue;
            if (name == MetadataFileName)
            {
                Metadata metadata = JsonUtility.FromJson<Metadata>(payload);
                if (metadata == null || metadata.format != 1 || metadata.schema != 3 && metadata.schema != 4)
                    throw new InvalidDataException("Source profile has unsupported safety metadata.");
            }
            else if (!ValidatePayload(payload, out _, out string error)) throw new InvalidDataException(error);
        }
        if (hashes[0].Length == 0) throw new InvalidDataException("A valid source primary is required; recovery is never automatic.");
        return new AlphaProfileCopyToken(source, hashes.ToArray(), string.Empty);
    }

    /// <summary>
    /// The snapshot must be an immediate child of this slot's BackupRoot, compared
    /// case-insensitively: the StartsWith test rejects outside paths and the parent test rejects
    /// nested folders.
    /// </summary>
    public AlphaProfileCopyToken PrepareRecovery(string snapshotDirectory)
    {
        string source = Path.GetFullPath(snapshotDirectory);
        if (!source.StartsWith(Path.GetFullPath(BackupRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !StringComparer.OrdinalIgnoreCase.Equals(Path.GetDirectoryName(source), Path.GetFullPath(BackupRoot)))
            throw new InvalidDataException("Recovery must use a direct snapshot of this slot.");
        VerifySnapshot(source);
        var hashes = new List<string>(); string sourceFile = null;
        foreach (string name in KnownFiles)
        {
            string path = Path.Combine(source, name), payload = ReadOptional(path);
            hashes.Add(payload is null ? string.Empty : HashFile(path));
            if (payload is null) continue;
            if (name == MetadataFileName)
            {
                Metadata metadata = JsonUtility.FromJson<Metadata>(payload);
                if (metadata == null || metadata.format != 1 || metadata.schema != 3 && metadata.schema != 4) throw new InvalidDataException("Snapshot metadata requires a compatible newer build.");
            }
            else if (ValidatePayload(payload, out M5SaveFailureReason invalid, out string error)) sourceFile ??= name;
            else if (invalid != M5SaveFailureReason.ExplicitRecoveryRequired) throw new InvalidDataException(error);
        }
        if (sourceFile is null) throw new InvalidDataException("Snapshot contains no compatible valid primary or backup.");
        // Unlike a copy token, a recovery token also carries the manifest hash and the snapshot's
        // creation time, and its file name may be the backup.
        return new AlphaProfileCopyToken(source, hashes.ToArray(), HashFile(Path.Combine(source, ManifestFileName)), sourceFile, ReadSnapshotUtc(source).ToString("o", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// An empty ManifestHash marks a copy token from PrepareCopy; a non-empty one marks a recovery
    /// token from PrepareRecovery.
    /// </summary>
    public void PublishCopy(AlphaProfileCopyToken token, string targetDirectory)
    {
        if (token is null) throw new ArgumentNullException(nameof(token));
        RejectLink(token.SourceDirectory); RejectLink(token.SourceDirectory + ".safety.lock"); RejectLink(targetDirectory);
        using FileStream sourceLock = new(token.SourceDirectory + ".safety.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (token.ManifestHash.Length != 0)
        {
            VerifySnapshot(token.SourceDirectory);
            // A manifest whose hash differs from the confirmed one means the snapshot was replaced
            // after confirmation.
            if (HashFile(Path.Combine(token.SourceDirectory, ManifestFileName)) != token.ManifestHash) throw new InvalidDataException("Snapshot confirmation is stale.");
        }
        AlphaProfileCopyToken fresh = token.ManifestHash.Length == 0 ? PrepareCopy(token.SourceDirectory) : PrepareRecovery(token.SourceDirectory);
        if (!token.Hashes.SequenceEqual(fresh.Hashes, StringComparer.Ordinal)) throw new InvalidDataException("Source changed after confirmation. Inspect and confirm it again.");
        // For copies, the source is snapshotted into its own backup root before publishing; the
        // second comparison then proves the snapshot holds the same bytes that are published.
        if (token.ManifestHash.Length == 0) Snapshot(token.SourceDirectory, GetBackupRoot(token.SourceDirectory), buildIdentity, CatalogIdentity);
        fresh = token.ManifestHash.Length == 0 ? PrepareCopy(token.SourceDirectory) : PrepareRecovery(token.SourceDirectory);
        if (!token.Hashes.SequenceEqual(fresh.Hashes, StringComparer.Ordinal)) throw new InvalidDataException("Source changed during the safety snapshot.");
        // PrimarySha256 picks the token hash for SourceFileName, so the staged copy is checked
        // against the confirmed hash.
        PublishNew(targetDirectory, File.ReadAllBytes(Path.Combine(token.SourceDirectory, token.SourceFileName)), token.PrimarySha256);
    }

    public void PublishFresh(M5SaveEnvelopeDto envelope, string targetDirectory)
    {
        // The bytes are UTF-8 without a byte-order mark, and their own hash is the expected value
        // that PublishNew checks.
        byte[] primary = new UTF8Encoding(false).GetBytes(codec.Encode(envelope));
        PublishNew(targetDirectory, primary, HashBytes(primary));
    }

    /// <summary>
    /// The target must not exist yet. Staging sits in the target's parent, so the final
    /// Directory.Move renames within one directory. The marker is written last, so a directory
    /// without it never finished publishing.
    /// </summary>
    void PublishNew(string targetDirectory, byte[] primary, string expectedHash)
    {
        string target = Path.GetFullPath(targetDirectory); RejectLink(target);
        if (Directory.Exists(target) || File.Exists(target)) throw new IOException("Refusing to overwrite an existing profile.");
        if (!ValidatePayload(Encoding.UTF8.GetString(primary), out _, out string error)) throw new InvalidDataException(error);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string parent = Path.GetDirectoryName(target), staging = Path.Combine(parent, ".stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging); publicationStep?.Invoke("STAGING_CREATED");
        string primaryPath = Path.Combine(staging, "profile-v1.json");
        WriteNew(primaryPath, primary);
        publicationStep?.Invoke("PRIMARY_WRITTEN");
        // The primary is re-read from disk and hashed, so a bad write is caught before metadata or
        // the marker exist.
        if (HashFile(primaryPath) != expectedHash) throw new IOException("Copied primary verification failed.");
        codec.TryDecode(File.ReadAllText(primaryPath, Encoding.UTF8), out M5SaveEnvelopeDto envelope, out _);
        WriteMetadata(staging, envelope);
        publicationStep?.Invoke("METADATA_WRITTEN");
        WriteNew(Path.Combine(staging, CompleteFileName), Encoding.UTF8.GetBytes("complete-v1\n"));
        publicationStep?.Invoke("COMPLETE_WRITTEN");
        Directory.Move(staging, target);
        publicationStep?.Invoke("DIRECTORY_PUBLISHED");
    }

    /// <summary>
    /// Always writes schema 4, which Inspect accepts along with 3; the hash comes from the primary
    /// already in that directory, so it must be written first.
    /// </summary>
    void WriteMetadata(string directory, M5SaveEnvelopeDto envelope)
    {
        Metadata metadata = new()
        {
            format = 1,
            schema = 4,
            build = buildIdentity,
            catalog = CatalogIdentity,
            profile = envelope.profileId,
            primarySha256 = HashFile(Path.Combine(directory, "profile-v1.json"))
        };
        AtomicMetadata(Path.Combine(directory, MetadataFileName), JsonUtility.ToJson(metadata, true));
    }

    /// <summary>
    /// Idempotent. The lock file sits beside the slot rather than inside it, so it can exist before
    /// the slot does and is never part of a snapshot; FileShare.None keeps other openers out while
    /// it is held.
    /// </summary>
    void AcquireOwnership()
    {
        if (ownership != null) return;
        string parent = Path.GetDirectoryName(DirectoryPath);
        RejectLink(DirectoryPath); RejectLink(DirectoryPath + ".safety.lock"); Directory.CreateDirectory(parent);
        ownership = new FileStream(DirectoryPath + ".safety.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Copies the known files into a staging folder beside backupRoot and writes a manifest of
    /// names, lengths and hashes. It verifies the copies, confirms the source did not change, and
    /// then moves the folder into backupRoot under a timestamp-plus-GUID name.
    /// </summary>
    static string Snapshot(string source, string backupRoot, string build, string catalog)
    {
        RejectLink(source); RejectLink(backupRoot);
        // The root is checked again after creation, because it may not have existed at the first
        // check.
        Directory.CreateDirectory(backupRoot); RejectLink(backupRoot);
        string path = Path.Combine(backupRoot, DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ") + "-" + Guid.NewGuid().ToString("N")[..16]);
        string staging = Path.Combine(Path.GetDirectoryName(backupRoot), ".snap-" + Guid.NewGuid().ToString("N")[..16]);
        RejectLink(staging);
        if (Directory.Exists(path) || File.Exists(path) || Directory.Exists(staging) || File.Exists(staging))
            throw new IOException("Snapshot identity already exists; no backup was overwritten.");
        Directory.CreateDirectory(staging);
        var entries = new List<SnapshotEntry>();
        foreach (string name in KnownFiles)
        {
            string sourcePath = Path.Combine(source, name);
            // A missing source file is skipped, so it is absent from the manifest, which
            // VerifySnapshot then requires.
            byte[] bytes; try { RejectLink(sourcePath); bytes = File.ReadAllBytes(sourcePath); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            string hash = HashBytes(bytes), destination = Path.Combine(staging, name);
            WriteNew(destination, bytes);
            // Each copy must match both the bytes that were read and a fresh hash of the source
            // file.
            if (hash != HashFile(destination) || hash != HashFile(sourcePath)) throw new IOException("Backup/source verification failed: " + name);
            entries.Add(new SnapshotEntry { name = name, length = bytes.Length, sha256 = hash });
        }
        SnapshotManifest manifest = new()
        {
            format = 1,
            createdUtc = DateTime.UtcNow.ToString("o"),
            build = build,
            catalog = catalog,
            files = entries.ToArray()
        };
        WriteNew(Path.Combine(staging, ManifestFileName), Encoding.UTF8.GetBytes(JsonUtility.ToJson(manifest, true)));
        VerifySnapshot(staging);
        // The source must still match the manifest exactly: a file that appears, disappears or
        // changes after being copied aborts the snapshot before publication.
        foreach (string name in KnownFiles)
        {
            string current = Path.Combine(source, name);
            RejectLink(current);
            SnapshotEntry expected = entries.SingleOrDefault(value => value.name == name);
            if (File.Exists(current) != (expected != null) || expected != null && HashFile(current) != expected.sha256)
                throw new IOException("Source changed before snapshot publication: " + name);
        }
        RejectLink(path);
        Directory.Move(staging, path);
        // Verifying again after the move checks the published folder itself, not just the staging
        // copy.
        VerifySnapshot(path);
        return path;
    }

    /// <summary>
    /// Requires manifest format 1, with each entry a known, unique name whose length and hash
    /// match. A known file must be present exactly when it is listed; files not in KnownFiles are
    /// ignored.
    /// </summary>
    static void VerifySnapshot(string directory)
    {
        RejectLink(directory);
        string manifestPath = Path.Combine(directory, ManifestFileName); RejectLink(manifestPath);
        SnapshotManifest manifest = JsonUtility.FromJson<SnapshotManifest>(File.ReadAllText(manifestPath, Encoding.UTF8));
        if (manifest == null || manifest.format != 1 || manifest.files == null) throw new InvalidDataException("Invalid snapshot manifest.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (SnapshotEntry entry in manifest.files)
        {
            if (entry == null || !KnownFiles.Contains(entry.name, StringComparer.Ordinal) || !seen.Add(entry.name))
                throw new InvalidDataException("Invalid or duplicated snapshot path.");
            string path = Path.Combine(directory, entry.name); RejectLink(path);
            if (new FileInfo(path).Length != entry.length || HashFile(path) != entry.sha256) throw new InvalidDataException("Snapshot integrity failed: " + entry.name);
        }
        foreach (string name in KnownFiles)
            if (File.Exists(Path.Combine(directory, name)) != seen.Contains(name)) throw new InvalidDataException("Snapshot inventory does not match its manifest.");
    }

    /// <summary>
    /// Verifies every snapshot folder and throws on the first invalid one rather than skipping it.
    /// The newest createdUtc wins, and on a tie the later name in ordinal order wins because of
    /// &gt;=.
    /// </summary>
    internal string GetLatestSnapshot()
    {
        RejectLink(BackupRoot);
        if (!Directory.Exists(BackupRoot)) return string.Empty;
        string latest = string.Empty; DateTime latestTime = DateTime.MinValue;
        foreach (string directory in Directory.GetDirectories(BackupRoot).OrderBy(value => value, StringComparer.Ordinal))
        {
            VerifySnapshot(directory);
            DateTime created = ReadSnapshotUtc(directory);
            if (latest.Length == 0 || created >= latestTime) { latest = directory; latestTime = created; }
        }
        return latest;
    }

    /// <summary>
    /// Only a round-trip "o" timestamp that parses as UTC is accepted;
    /// DateTime.UtcNow.ToString("o") ends in Z, which RoundtripKind parses as Utc.
    /// </summary>
    static DateTime ReadSnapshotUtc(string directory)
    {
        string path = Path.Combine(directory, ManifestFileName); RejectLink(path);
        SnapshotManifest manifest = JsonUtility.FromJson<SnapshotManifest>(File.ReadAllText(path, Encoding.UTF8));
        if (manifest is null || !DateTime.TryParseExact(manifest.createdUtc, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime created) || created.Kind != DateTimeKind.Utc)
            throw new InvalidDataException("Snapshot has no valid UTC creation time. Preserve its evidence: " + directory);
        return created;
    }

    /// <summary>
    /// Writes the text to a random temporary file in the same directory, then uses File.Replace
    /// over an existing file or File.Move when there is none.
    /// </summary>
    internal static void AtomicMetadata(string path, string text)
    {
        RejectLink(path);
        string temporary = Path.Combine(Path.GetDirectoryName(path), ".meta-" + Guid.NewGuid().ToString("N"));
        WriteNew(temporary, new UTF8Encoding(false).GetBytes(text));
        if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
    }

    /// <summary>
    /// A missing file or directory gives null; a linked path or any other I/O error propagates.
    /// </summary>
    static string ReadOptional(string path)
    {
        try { RejectLink(path); return File.ReadAllText(path, Encoding.UTF8); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Checks every existing ancestor from the root down and throws IOException on the first
    /// reparse point. Components that do not exist are skipped; "/a/b/c" checks "/", "/a", "/a/b"
    /// and then "/a/b/c".
    /// </summary>
    internal static void RejectLink(string path)
    {
        var chain = new List<string>(); string current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            chain.Add(current);
            // Stops at a root whose directory name is itself; elsewhere GetDirectoryName returns
            // null at the root and ends the loop.
            if (StringComparer.Ordinal.Equals(Path.GetDirectoryName(current), current)) break;
            current = Path.GetDirectoryName(current);
        }
        for (int index = chain.Count - 1; index >= 0; --index)
        {
            current = chain[index];
            try { if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Linked save paths are not supported: " + Path.GetFileName(current)); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    static void WriteNew(string path, byte[] bytes)
    {
        RejectLink(path);
        // CreateNew throws if the file already exists. WriteThrough and Flush(true) push the bytes
        // to disk before the method returns.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, System.IO.FileOptions.WriteThrough);
        stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
    }

    /// <summary>
    /// Places backups in a ".backups" folder beside the slot, under the first 32 hex characters of
    /// the SHA-256 of the trimmed full path. The path is upper-cased where the separator is '\', so
    /// case variants share one folder.
    /// </summary>
    public static string GetBackupRoot(string directory)
    {
        string full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        using SHA256 hasher = SHA256.Create();
        string hash = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(Path.DirectorySeparatorChar == '\\' ? full.ToUpperInvariant() : full))).Replace("-", string.Empty)[..32];
        return Path.Combine(Path.GetDirectoryName(full), ".backups", hash);
    }

    /// <summary>
    /// Returns 64 uppercase hex characters, the same form as HashBytes, so the two can be compared
    /// as strings.
    /// </summary>
    public static string HashFile(string path)
    {
        RejectLink(path);
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using SHA256 hasher = SHA256.Create(); return BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", string.Empty);
    }
    static string HashBytes(byte[] bytes) { using SHA256 hasher = SHA256.Create(); return BitConverter.ToString(hasher.ComputeHash(bytes)).Replace("-", string.Empty); }
    /// <summary>
    /// Exception types outside this list propagate to the caller unchanged.
    /// </summary>
    static bool IsStorageException(Exception exception) => exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException or ObjectDisposedException;
    /// <summary>
    /// Always returns false, so callers can return its result directly.
    /// </summary>
    static bool Block(M5SaveFailureReason failure, string message, out M5SaveFailureReason reason, out string detail) { reason = failure; detail = message; return false; }

    /// <summary>
    /// Releases the slot lock and can be called repeatedly.
    /// </summary>
    public void Dispose()
    {
        ownership?.Dispose(); ownership = null; disposed = true;
    }

    /// <summary>
    /// JsonUtility serializes only public fields of [Serializable] types, which is why these are
    /// plain fields.
    /// </summary>
    [Serializable]
    sealed class Metadata
    {
        public int format, schema;
        public string build, catalog, profile, primarySha256;
    }

    [Serializable]
    sealed class SnapshotManifest
    {
        public int format;
        public string createdUtc, build, catalog;
        public SnapshotEntry[] files;
    }

    [Serializable]
    sealed class SnapshotEntry
    {
        public string name;
        public long length;
        public string sha256;
    }
}

/// <summary>
/// Immutable record of a confirmed source: Hashes is cloned so later changes to the caller's array
/// cannot alter the confirmation.
/// </summary>
public sealed class AlphaProfileCopyToken
{
    public string SourceDirectory { get; }
    /// <summary>
    /// Index 0 is the primary and 1 the backup, following the KnownFiles order.
    /// </summary>
    public string PrimarySha256 => Hashes[SourceFileName == "profile-v1.json" ? 0 : 1];
    internal string[] Hashes { get; }
    internal string ManifestHash { get; }
    internal string SourceFileName { get; }
    internal string SnapshotCreatedUtc { get; }
    internal AlphaProfileCopyToken(string source, string[] hashes, string manifestHash, string sourceFileName = "profile-v1.json", string snapshotCreatedUtc = "")
    {
        SourceDirectory = source;
        Hashes = (string[])hashes.Clone();
        ManifestHash = manifestHash;
        SourceFileName = sourceFileName;
        SnapshotCreatedUtc = snapshotCreatedUtc;
    }
}
