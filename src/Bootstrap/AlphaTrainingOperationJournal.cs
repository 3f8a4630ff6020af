/*
 * Keeps at most one pending training settlement per account, including its optional unit, as a
 * hash-sealed file under a fixed per-user directory, and archives the receipt once the settlement
 * is confirmed. Construction verifies or creates the directory layout and its identity anchor.
 * Acquire hands out a Lease that re-pins that chain and holds a per-account lock file until it is
 * disposed. Reserve, Read and Confirm on the lease write, parse and retire the pending record.
 * Confirm publishes an archive that pairs the pending bytes with the receipt before deleting the
 * pending file. All files share the Seal layout of a payload followed by its SHA-256 hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// Fixed-root lease for one retained training settlement. The pending
    /// record stores the complete request, including its optional unit;
    /// confirming archives the original receipt under the operation key and
    /// clears the pending record.
    /// </summary>
    internal sealed class AlphaTrainingOperationJournal
    {
        /// <summary>One exact retained training settlement.</summary>
        internal sealed class Pending
        {
            /// <summary>
            /// Rejects an empty key or subject, so both newly reserved and parsed operations carry
            /// real identifiers. The optional unit is checked only by ReadId when it is parsed.
            /// </summary>
            internal Pending(Guid key, AlphaTrainingRequest request)
            {
                if (key == Guid.Empty
                    || request.Subject == Guid.Empty)
                {
                    throw new ArgumentException(
                        "Invalid retained training operation.");
                }
                Key = key;
                Request = request;
            }

            internal Guid Key { get; }
            internal AlphaTrainingRequest Request { get; }
        }

        /// <summary>Exclusive per-account hold on the pending training record.</summary>
        internal sealed class Lease : IDisposable
        {
            private readonly AlphaTrainingOperationJournal owner;
            private readonly Guid account;
            /// <summary>
            /// Pin handles from owner.Pin(false) that keep the directory chain and anchor open for
            /// the lease's lifetime; Dispose releases them after the lock.
            /// </summary>
            private IDisposable pin;
            /// <summary>
            /// The open lock file handle. While it is non-null the lease counts as live for
            /// RequireLease.
            /// </summary>
            private IDisposable writer;

            /// <summary>
            /// Pending record path built from the lowercase D-format account GUID plus ".training".
            /// The lock file appends "-lock" to it, and archives reuse the same account text.
            /// </summary>
            private string CurrentPath =>
                Path.Combine(
                    owner.directory,
                    account.ToString("D") + ".training");

            /// <summary>
            /// Pins first, then opens or creates the account's lock file with OpenAlways, passing 0
            /// as the share argument. Any failure after pinning runs Dispose, so the pin and any
            /// opened handle are released before the exception continues.
            /// </summary>
            internal Lease(AlphaTrainingOperationJournal owner, Guid account)
            {
                if (account == Guid.Empty)
                {
                    throw new ArgumentException("account");
                }
                this.owner = owner;
                this.account = account;
                pin = owner.Pin(false);
                try
                {
                    Microsoft.Win32.SafeHandles.SafeFileHandle handle =
                        AlphaQaJournalFiles.Native.OpenFile(
                            CurrentPath + "-lock",
                            AlphaQaJournalFiles.Native.Read
                                | AlphaQaJournalFiles.Native.Write,
                            0,
                            OpenAlways);
                    // Stored before RequirePrivateFile runs, so a failed ownership check still
                    // leaves the handle for Dispose to close.
                    writer = handle;
                    AlphaQaJournalFiles.Native.RequirePrivateFile(
                        handle,
                        owner.sid);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Returns null when no pending file exists. ReadRecord has already checked size and
            /// hash, so only the payload, without the last 32 bytes, is parsed. Fields follow
            /// Encode's order, and the origin and account must match this journal and lease.
            /// </summary>
            internal Pending Read()
            {
                RequireLease();
                byte[] record = owner.ReadRecord(CurrentPath, PendingLimit);
                if (record == null)
                {
                    return null;
                }
                using (MemoryStream stream = new MemoryStream(
                    record,
                    0,
                    record.Length - 32,
                    false))
                using (BinaryReader reader = new BinaryReader(stream, Utf8))
                {
                    if (reader.ReadString() != PendingSchema
                        || reader.ReadString() != owner.Origin.AbsoluteUri
                        || ReadId(reader) != account)
                    {
                        throw InvalidRecord();
                    }
                    Guid key = ReadId(reader);
                    Guid subject = ReadId(reader);
                    Guid? unit = null;
                    // The unit is stored as a marker byte: 0 means no unit, and 1 means a D-format
                    // unit ID follows. Any other marker throws. Example: a request with a unit
                    // writes byte 1 and then the ID string, while one without writes only byte 0.
                    byte marker = reader.ReadByte();
                    if (marker == 1)
                    {
                        unit = ReadId(reader);
                    }
                    else if (marker != 0)
                    {
                        throw InvalidRecord();
                    }
                    // Bytes left over after the last field throw, so a payload with trailing data
                    // is never accepted as a valid request.
                    if (stream.Position != stream.Length)
                    {
                        throw InvalidRecord();
                    }
                    return new Pending(
                        key,
                        new AlphaTrainingRequest(subject, unit));
                }
            }

            /// <summary>
            /// Throws while any pending record exists, so a pending training operation must be
            /// confirmed before a new one is reserved. A fresh random key is assigned. The result
            /// is re-read from disk, so the returned Pending matches exactly what Confirm will
            /// compare against.
            /// </summary>
            internal Pending Reserve(AlphaTrainingRequest request)
            {
                if (Read() != null)
                {
                    throw new InvalidOperationException(
                        "Recover the existing training operation.");
                }
                Pending pending = new Pending(Guid.NewGuid(), request);
                owner.Publish(CurrentPath, Encode(pending));
                return Read() ?? throw InvalidRecord();
            }

            /// <summary>
            /// Requires the on-disk pending record to equal a fresh Encode of expected, including
            /// the unit marker and unit ID. The archive is then published at a path unique to
            /// account and key, or, if it is already present, must equal the rebuilt archive byte
            /// for byte. A Confirm interrupted after the archive step can therefore run again and
            /// finish.
            /// </summary>
            internal void Confirm(Pending expected, AlphaTrainingReceipt receipt)
            {
                RequireLease();
                byte[] expectedBytes = Encode(expected);
                if (!BytesEqual(
                        owner.ReadRecord(CurrentPath, PendingLimit),
                        expectedBytes))
                {
                    throw InvalidRecord();
                }
                string archivePath = Path.Combine(
                    owner.directory,
                    account.ToString("D")
                        + "."
                        + expected.Key.ToString("D")
                        + ".training-receipt");
                byte[] original = receipt.CopyOriginal();
                // Archive payload: the schema, a 4-byte length and the complete sealed pending
                // bytes, then a 4-byte length and the original receipt bytes, sealed again.
                // Example: a 170-byte pending record and a 500-byte receipt contribute 4+170+4+500
                // bytes after the schema string, followed by 32 hash bytes.
                byte[] archive = Seal(archiveWriter =>
                {
                    archiveWriter.Write(ArchiveSchema);
                    archiveWriter.Write(expectedBytes.Length);
                    archiveWriter.Write(expectedBytes);
                    archiveWriter.Write(original.Length);
                    archiveWriter.Write(original);
                });
                // Null means the archive file is absent; an archive that exists but exceeds 8 KiB
                // or fails its hash throws and is left in place.
                byte[] existing = owner.ReadRecord(archivePath, ArchiveLimit);
                if (existing == null)
                {
                    owner.Publish(archivePath, archive);
                }
                else if (!BytesEqual(existing, archive))
                {
                    throw InvalidRecord();
                }
                // The pending record is re-read just before deletion, so only the exact record
                // being confirmed gets removed.
                if (!BytesEqual(
                        owner.ReadRecord(CurrentPath, PendingLimit),
                        expectedBytes))
                {
                    throw InvalidRecord();
                }
                File.Delete(CurrentPath);
                // File.Delete returns quietly when the file is missing, so this read confirms that
                // the pending record is actually gone.
                if (owner.ReadRecord(CurrentPath, PendingLimit) != null)
                {
                    throw InvalidRecord();
                }
            }

            /// <summary>
            /// Builds the pending payload in the order Read parses it, with GUIDs as lowercase
            /// D-format strings and the unit marker followed by a unit ID only when one is present.
            /// Its output must be repeatable byte for byte, because Confirm relies on exact
            /// comparison.
            /// </summary>
            private byte[] Encode(Pending pending)
            {
                return Seal(recordWriter =>
                {
                    recordWriter.Write(PendingSchema);
                    recordWriter.Write(owner.Origin.AbsoluteUri);
                    recordWriter.Write(account.ToString("D"));
                    recordWriter.Write(pending.Key.ToString("D"));
                    recordWriter.Write(pending.Request.Subject.ToString("D"));
                    recordWriter.Write(
                        (byte)(pending.Request.Unit.HasValue ? 1 : 0));
                    if (pending.Request.Unit.HasValue)
                    {
                        recordWriter.Write(
                            pending.Request.Unit.Value.ToString("D"));
                    }
                });
            }

            /// <summary>
            /// Checks only the lock handle; a lease whose writer was cleared by Dispose throws
            /// here.
            /// </summary>
            private void RequireLease()
            {
                if (writer == null)
                {
                    throw new ObjectDisposedException("Lease");
                }
            }

            /// <summary>
            /// Closes the lock before the pin. The finally block still releases the pin if closing
            /// the lock throws, and the nulled fields make repeated calls harmless.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    writer?.Dispose();
                }
                finally
                {
                    writer = null;
                    pin?.Dispose();
                    pin = null;
                }
            }
        }

        /// <summary>
        /// Schema tags lead each record kind, keeping the pending, archive and anchor bytes
        /// distinct.
        /// </summary>
        private const string PendingSchema = "DALVEREX/ALPHA/TRAINING-PENDING/1";
        private const string ArchiveSchema = "DALVEREX/ALPHA/TRAINING-ARCHIVE/1";
        private const string CustodySchema = "DALVEREX/ALPHA/TRAINING-CUSTODY/1";
        /// <summary>
        /// Size ceilings, hash included, for ReadExact: 512 bytes for pending records and the
        /// anchor, and 8 KiB for archives and Publish's read-back check.
        /// </summary>
        private const int PendingLimit = 512;
        private const int ArchiveLimit = 8 * 1024;
        private const uint OpenAlways = 4;
        private const uint MoveWriteThrough = 8;
        /// <summary>
        /// BOM-less UTF-8 that throws on invalid bytes, shared by every writer and reader so
        /// strings encode the same way on each pass.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// root joins the profile and the app folder, directory is root's Operations child holding
        /// the pending, lock and archive files, and anchor is the identity file in root.
        /// </summary>
        private readonly string profile;
        private readonly string sid;
        private readonly string root;
        private readonly string directory;
        private readonly string anchor;

        /// <summary>Exact authenticity origin corresponding to the pinned roots.</summary>
        internal Uri Origin { get; }

        /// <summary>
        /// Requires MatchesPublicD1Origin to accept the origin, then derives the paths and pins
        /// once in initializing mode, releasing the handles immediately. A journal is only
        /// constructed if its layout can be verified or created now.
        /// </summary>
        private AlphaTrainingOperationJournal(
            Uri origin,
            string profile,
            string sid,
            string folder)
        {
            if (!AlphaGoogleApiClient.MatchesPublicD1Origin(origin))
            {
                throw new ArgumentException("origin");
            }
            Origin = origin;
            this.profile = profile;
            this.sid = sid;
            root = Path.Combine(profile, folder);
            directory = Path.Combine(root, "Operations");
            anchor = Path.Combine(root, "training.identity");
            using (Pin(true))
            {
                // Initialization pins every root through every app-owned suffix.
            }
        }

        /// <summary>
        /// Reads the profile path and SID with ReadLocalAppDataProfile and uses a fixed folder
        /// name, so training journals for one user share one root.
        /// </summary>
        internal static AlphaTrainingOperationJournal
            OpenForCurrentWindowsProfile(Uri origin)
        {
            (string profile, string sid) =
                AlphaQaJournalFiles.Native.ReadLocalAppDataProfile();
            return new AlphaTrainingOperationJournal(
                origin,
                profile,
                sid,
                "IxlaLixTactics-AlphaTraining");
        }

        /// <summary>
        /// Returns a new Lease per call; dispose it to close the lock file and drop the pinned
        /// handles.
        /// </summary>
        internal Lease Acquire(Guid account)
        {
            return new Lease(this, account);
        }

        /// <summary>
        /// Walks the profile chain, profile, root and Operations directories, then the anchor,
        /// checking each with the matching Require call and collecting every handle in one
        /// CustodyHandles. On success that collection is returned and stays open as the pin. On
        /// failure all handles gathered so far are disposed before rethrowing.
        /// </summary>
        private IDisposable Pin(bool initialize)
        {
            CustodyHandles handles = new CustodyHandles();
            try
            {
                handles.Add(
                    AlphaQaJournalFiles.DirectoryChain.Open(profile));
                Microsoft.Win32.SafeHandles.SafeFileHandle profileHandle =
                    AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                        profile,
                        out _);
                handles.Add(profileHandle);
                AlphaQaJournalFiles.Native.RequireProfileParent(
                    profileHandle,
                    sid);
                // Only the initializing call creates anything, and only when root is missing. A
                // lease's Pin(false) requires the full layout to exist already.
                bool create = initialize
                    && !AlphaQaJournalFiles.Native.ExistsAtPinnedParent(root);
                if (create)
                {
                    AlphaQaJournalFiles.Native.CreatePrivateDirectory(root);
                }
                Microsoft.Win32.SafeHandles.SafeFileHandle rootHandle =
                    AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                        root,
                        out AlphaQaJournalFiles.Identity rootIdentity);
                handles.Add(rootHandle);
                AlphaQaJournalFiles.Native.RequirePrivateDirectory(
                    rootHandle,
                    sid);
                // After this call creates root, an Operations directory or anchor already present
                // inside it causes a throw, instead of being taken over.
                if (create)
                {
                    if (AlphaQaJournalFiles.Native.ExistsAtPinnedParent(
                            directory)
                        || AlphaQaJournalFiles.Native.ExistsAtPinnedParent(
                            anchor))
                    {
                        throw InvalidRecord();
                    }
                    AlphaQaJournalFiles.Native.CreatePrivateDirectory(
                        directory);
                }
                Microsoft.Win32.SafeHandles.SafeFileHandle childHandle =
                    AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                        directory,
                        out AlphaQaJournalFiles.Identity childIdentity);
                handles.Add(childHandle);
                AlphaQaJournalFiles.Native.RequirePrivateDirectory(
                    childHandle,
                    sid);
                // The expected anchor combines the schema, origin URI, SID and the Canonical
                // identities of root and Operations from OpenPolicyDirectory. Any change in those
                // inputs makes the stored anchor stop matching.
                byte[] expected = Seal(writer =>
                {
                    writer.Write(CustodySchema);
                    writer.Write(Origin.AbsoluteUri);
                    writer.Write(sid);
                    writer.Write(rootIdentity.Canonical);
                    writer.Write(childIdentity.Canonical);
                });
                // The anchor is written only during initialization and only after both directory
                // identities have been read.
                if (create)
                {
                    Publish(anchor, expected);
                }
                Microsoft.Win32.SafeHandles.SafeFileHandle anchorHandle =
                    AlphaQaJournalFiles.Native.OpenFile(
                        anchor,
                        AlphaQaJournalFiles.Native.Read,
                        AlphaQaJournalFiles.Native.FileShareReadOnly,
                        AlphaQaJournalFiles.Native.OpenExisting);
                handles.Add(anchorHandle);
                AlphaQaJournalFiles.Native.RequirePrivateFile(anchorHandle, sid);
                FileStream stream = new FileStream(
                    anchorHandle,
                    FileAccess.Read);
                handles.Add(stream);
                // The anchor is read through the handle kept in the pin, must fit the 512-byte
                // limit, and must equal the expected bytes exactly.
                if (!BytesEqual(ReadExact(stream, PendingLimit), expected))
                {
                    throw InvalidRecord();
                }
                return handles;
            }
            catch
            {
                handles.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Separates a missing record (null, when ExistsAtPinnedParent says so) from a bad one: an
        /// existing file that fails RequirePrivateFile, the limit or the hash throws.
        /// </summary>
        private byte[] ReadRecord(string path, int limit)
        {
            if (!AlphaQaJournalFiles.Native.ExistsAtPinnedParent(path))
            {
                return null;
            }
            using (Microsoft.Win32.SafeHandles.SafeFileHandle handle =
                AlphaQaJournalFiles.Native.OpenFile(
                    path,
                    AlphaQaJournalFiles.Native.Read,
                    AlphaQaJournalFiles.Native.FileShareReadOnly,
                    AlphaQaJournalFiles.Native.OpenExisting))
            {
                AlphaQaJournalFiles.Native.RequirePrivateFile(handle, sid);
                using (FileStream stream = new FileStream(
                    handle,
                    FileAccess.Read))
                {
                    return ReadExact(stream, limit);
                }
            }
        }

        /// <summary>
        /// Requires a length above 32 and at most limit, fills a buffer with the whole file, then
        /// checks that no byte remains and that the last 32 bytes are the SHA-256 of the rest.
        /// Example: a 300-byte file is valid only if bytes 268 to 299 hash its first 268.
        /// </summary>
        private static byte[] ReadExact(FileStream stream, int limit)
        {
            if (stream.Length <= 32 || stream.Length > limit)
            {
                throw InvalidRecord();
            }
            byte[] bytes = new byte[(int)stream.Length];
            int offset = 0;
            while (offset < bytes.Length)
            {
                int read = stream.Read(
                    bytes,
                    offset,
                    bytes.Length - offset);
                // A zero-byte read before the buffer fills means the file got shorter after Length
                // was taken.
                if (read == 0)
                {
                    throw InvalidRecord();
                }
                offset += read;
            }
            using (SHA256 sha = SHA256.Create())
            {
                int payloadLength = bytes.Length - 32;
                // Reading one more byte must hit the end, which rejects a file that grew during
                // the read.
                if (stream.ReadByte() != -1
                    || !sha.ComputeHash(bytes, 0, payloadLength)
                        .SequenceEqual(bytes.Skip(payloadLength)))
                {
                    throw InvalidRecord();
                }
            }
            return bytes;
        }

        /// <summary>
        /// Writes the record to a new, uniquely named temp file in the destination's directory,
        /// flushes it to disk, moves it onto path via MoveFileExW given only MoveWriteThrough, and
        /// then reads the result back to confirm an exact match. The read-back uses ArchiveLimit
        /// regardless of the record kind.
        /// </summary>
        private void Publish(string path, byte[] record)
        {
            string temp = Path.Combine(
                Path.GetDirectoryName(path),
                Guid.NewGuid().ToString("N") + ".training-write");
            using (Microsoft.Win32.SafeHandles.SafeFileHandle handle =
                AlphaQaJournalFiles.Native.OpenFile(
                    temp,
                    AlphaQaJournalFiles.Native.Read
                        | AlphaQaJournalFiles.Native.Write,
                    0,
                    AlphaQaJournalFiles.Native.CreateNew))
            using (FileStream stream = new FileStream(
                handle,
                FileAccess.Write))
            {
                AlphaQaJournalFiles.Native.RequirePrivateFile(handle, sid);
                stream.Write(record, 0, record.Length);
                // Flush(true) forces the bytes to disk before the rename makes them visible under
                // the final name.
                stream.Flush(true);
            }
            if (!AlphaQaJournalFiles.Native.MoveFileExW(
                    temp,
                    path,
                    MoveWriteThrough))
            {
                throw AlphaQaJournalFiles.Native.Error(
                    "Cannot publish the training custody record.");
            }
            if (!BytesEqual(
                    ReadRecord(path, ArchiveLimit),
                    record))
            {
                throw InvalidRecord();
            }
        }

        /// <summary>
        /// Runs write on a BinaryWriter over a memory stream and appends the SHA-256 of the result,
        /// giving payload plus 32 bytes. The writer leaves the stream open, so disposing it only
        /// flushes, and ToArray then captures the full payload.
        /// </summary>
        private static byte[] Seal(Action<BinaryWriter> write)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(
                    stream,
                    Utf8,
                    true))
                {
                    write(writer);
                }
                byte[] payload = stream.ToArray();
                using (SHA256 sha = SHA256.Create())
                {
                    return payload.Concat(sha.ComputeHash(payload)).ToArray();
                }
            }
        }

        /// <summary>
        /// Accepts only non-empty GUIDs written in exact lowercase D form. Example:
        /// "0F8FAD5B-D9CB-469F-A165-70867728950E" parses, but it is not equal to its own
        /// ToString("D") output, so it is rejected.
        /// </summary>
        private static Guid ReadId(BinaryReader reader)
        {
            string text = reader.ReadString();
            if (!Guid.TryParseExact(
                    text,
                    "D",
                    out Guid value)
                || value == Guid.Empty
                || text != value.ToString("D"))
            {
                throw InvalidRecord();
            }
            return value;
        }

        /// <summary>
        /// An absent record, passed as a null left side, simply compares as unequal.
        /// </summary>
        private static bool BytesEqual(byte[] left, byte[] right) =>
            left != null && left.SequenceEqual(right);

        /// <summary>
        /// All integrity failures in this class surface as this single IOException.
        /// </summary>
        private static IOException InvalidRecord() =>
            new IOException("The original training custody record differs.");
        /// <summary>
        /// Releases handles in the reverse order they were added, closing the anchor stream and
        /// handle before the directory handles acquired before them.
        /// </summary>
        private sealed class CustodyHandles : IDisposable
        {
            internal void Add(IDisposable handle)
            {
                handles.Add(handle);
            }

            public void Dispose()
            {
                for (int i = handles.Count - 1; i >= 0; i--)
                {
                    handles[i].Dispose();
                }
            }

            private readonly List<IDisposable> handles =
                new List<IDisposable>();
        }
    }
}
