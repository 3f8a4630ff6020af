/*
 * Keeps one unfinished equipment request per account as a small SHA-256-sealed file and, once the
 * request is confirmed, keeps an archive that pairs it with the receipt's original bytes. Pin
 * walks from the profile to the journal root and the operations folder, checks each one, and
 * compares an anchor record against their identities. Every later action runs while those handles
 * are held. A Lease adds a per-account lock file, then Reserve writes the pending record and
 * Confirm archives the receipt before deleting that record. All records are written through
 * Publish and read back through ReadRecord and ReadExact, so each file passes the same length and
 * hash checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// Stores only this Windows profile's unfinished equipment request
    /// and the matching original-byte custody archive.
    /// </summary>
    internal sealed class AlphaEquipmentOperationJournal
    {
        private const string PendingSchema = "DALVEREX/ALPHA/EQUIPMENT-PENDING/1";
        private const string VictoryPendingSchema = "DALVEREX/ALPHA/EQUIPMENT-PENDING/2";
        private const string ArchiveSchema = "DALVEREX/ALPHA/EQUIPMENT-ARCHIVE/1";
        private const string CustodySchema = "DALVEREX/ALPHA/EQUIPMENT-CUSTODY/1";
        /// <summary>
        /// Size caps in bytes, with the 32-byte hash included; pending records and the anchor must
        /// fit in 512 bytes.
        /// </summary>
        private const int PendingLimit = 512;
        private const int ArchiveLimit = 16384;
        /// <summary>
        /// Win32 CreateFile access, share and disposition values passed to the native OpenFile.
        /// </summary>
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint ShareNone = 0;
        private const uint ShareRead = 1;
        private const uint CreateNew = 1;
        private const uint OpenExisting = 3;
        private const uint OpenAlways = 4;
        /// <summary>
        /// MOVEFILE_WRITE_THROUGH alone, without the replace-existing flag, so publishing onto a
        /// path that already exists fails.
        /// </summary>
        private const uint MoveWriteThrough = 8;
        /// <summary>
        /// UTF-8 without a byte-order mark that throws on invalid data; BinaryWriter and
        /// BinaryReader use it for every length-prefixed string.
        /// </summary>
        internal static readonly System.Text.Encoding Utf8 =
            new System.Text.UTF8Encoding(false, true);
        private readonly string profile;
        private readonly string sid;
        private readonly string root;
        internal readonly string directory;
        /// <summary>
        /// The anchor file lives in the root beside the operations folder and holds the sealed
        /// custody record built in Pin.
        /// </summary>
        private readonly string anchor;
        private readonly string kind;
        private readonly string custodySchema;
        private readonly int archiveLimit;

        internal Uri Origin { get; }

        /// <summary>
        /// kind names the anchor, each account's record and lock, the temporary files and the
        /// publish error; the founder journal opens its own folder with its own names and limit.
        /// </summary>
        internal AlphaEquipmentOperationJournal(Uri origin, string profile,
            string sid, string folder, string operations, string kind,
            string custodySchema, int archiveLimit)
        {
            // An origin that is not the public D1 origin is rejected before any file is touched.
            if (!AlphaGoogleApiClient.MatchesPublicD1Origin(origin))
                throw new ArgumentException("origin");
            Origin = origin;
            this.profile = profile;
            this.sid = sid;
            root = Path.Combine(profile, folder);
            this.kind = kind;
            this.custodySchema = custodySchema;
            this.archiveLimit = archiveLimit;
            directory = Path.Combine(root, operations);
            anchor = Path.Combine(root, kind + ".identity");
            // Pin(true) creates the folders and anchor on first use and checks them on every later
            // use; the handles are released right away.
            using (Pin(true)) { }
        }

        /// <summary>
        /// Item1 is used as the profile path and Item2 as the sid that owns every file checked
        /// here.
        /// </summary>
        internal static AlphaEquipmentOperationJournal OpenForCurrentWindowsProfile(
            Uri origin)
        {
            var profile = AlphaQaJournalFiles.Native.ReadLocalAppDataProfile();
            return new AlphaEquipmentOperationJournal(origin, profile.Item1,
                profile.Item2, "IxlaLixTactics-AlphaEquipment", "Operations",
                "equipment", CustodySchema, ArchiveLimit);
        }

        internal Lease Acquire(Guid account)
        {
            return new Lease(this, account);
        }

        /// <summary>
        /// Each handle is added to custody as soon as it opens, so a failure partway disposes only
        /// what was opened, in reverse order. With initialize false, a missing root is never
        /// created, and opening it is left to fail.
        /// </summary>
        private IDisposable Pin(bool initialize)
        {
            var custody = new CustodyHandles();
            try
            {
                custody.Add(AlphaQaJournalFiles.DirectoryChain.Open(profile));
                var parent = AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                    profile, out AlphaQaJournalFiles.Identity parentIdentity);
                custody.Add(parent);
                AlphaQaJournalFiles.Native.RequireProfileParent(parent, sid);
                // Creation is decided once from the root's absence, and the same flag later
                // governs the operations folder and the anchor.
                bool create = initialize &&
                    !AlphaQaJournalFiles.Native.ExistsAtPinnedParent(root);
                if (create)
                    AlphaQaJournalFiles.Native.CreatePrivateDirectory(root);
                var rootHandle = AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                    root, out AlphaQaJournalFiles.Identity rootIdentity);
                custody.Add(rootHandle);
                AlphaQaJournalFiles.Native.RequirePrivateDirectory(rootHandle, sid);
                if (create)
                {
                    // A fresh root must not already contain the operations folder or the anchor;
                    // finding either one means the root was not freshly made.
                    if (AlphaQaJournalFiles.Native.ExistsAtPinnedParent(directory) ||
                        AlphaQaJournalFiles.Native.ExistsAtPinnedParent(anchor))
                        throw InvalidRecord();
                    AlphaQaJournalFiles.Native.CreatePrivateDirectory(directory);
                }
                var child = AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                    directory, out AlphaQaJournalFiles.Identity childIdentity);
                custody.Add(child);
                AlphaQaJournalFiles.Native.RequirePrivateDirectory(child, sid);
                // The expected anchor is rebuilt on every pin from the schema, origin, sid and
                // both folder identities. If either folder is replaced, the stored anchor no
                // longer matches.
                var record = Seal(writer =>
                {
                    writer.Write(custodySchema);
                    writer.Write(Origin.AbsoluteUri);
                    writer.Write(sid);
                    writer.Write(rootIdentity.Canonical);
                    writer.Write(childIdentity.Canonical);
                });
                if (create)
                    Publish(anchor, record);
                // Sharing only reads keeps other writers out of the anchor while the pin is held.
                var anchorHandle = AlphaQaJournalFiles.Native.OpenFile(
                    anchor, GenericRead, ShareRead, OpenExisting);
                custody.Add(anchorHandle);
                AlphaQaJournalFiles.Native.RequirePrivateFile(anchorHandle, sid);
                var stream = new FileStream(anchorHandle, FileAccess.Read);
                custody.Add(stream);
                // The anchor is read under the pending limit, so it must be between 33 and 512
                // bytes and equal the rebuilt record byte for byte.
                if (!BytesEqual(ReadExact(stream, PendingLimit), record))
                    throw InvalidRecord();
                return custody;
            }
            catch
            {
                custody.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns null only when the file does not exist; a file that exists but is malformed
        /// throws through ReadExact.
        /// </summary>
        internal byte[] ReadRecord(string path, int limit)
        {
            if (!AlphaQaJournalFiles.Native.ExistsAtPinnedParent(path))
                return null;
            using (var handle = AlphaQaJournalFiles.Native.OpenFile(path,
                GenericRead, ShareRead, OpenExisting))
            {
                AlphaQaJournalFiles.Native.RequirePrivateFile(handle, sid);
                using (var stream = new FileStream(handle, FileAccess.Read))
                    return ReadExact(stream, limit);
            }
        }

        private static byte[] ReadExact(FileStream stream, int limit)
        {
            // A record needs at least one content byte beyond the 32-byte hash. For example, a
            // 100-byte file holds 68 content bytes and then their SHA-256 hash.
            if (stream.Length <= 32 || stream.Length > limit)
                throw InvalidRecord();
            var bytes = new byte[(int)stream.Length];
            int position = 0;
            while (position < bytes.Length)
            {
                // Read may return fewer bytes than asked, so the loop continues until the whole
                // length is filled, and a zero return means the file shrank.
                int count = stream.Read(bytes, position, bytes.Length - position);
                if (count == 0)
                    throw InvalidRecord();
                position += count;
            }
            using (var hash = SHA256.Create())
            {
                int content = bytes.Length - 32;
                // An extra byte after the expected length, or a trailing hash that does not match,
                // rejects the record.
                if (stream.ReadByte() != -1 ||
                    !hash.ComputeHash(bytes, 0, content).SequenceEqual(
                        bytes.Skip(content)))
                    throw InvalidRecord();
            }
            return bytes;
        }

        internal void Publish(string path, byte[] record)
        {
            // The temporary name is random and opened with CreateNew, so it never overwrites an
            // existing file. It sits in the target's folder, so the move stays on one volume.
            var temporary = Path.Combine(Path.GetDirectoryName(path),
                Guid.NewGuid().ToString("N") + "." + kind + "-write");
            using (var handle = AlphaQaJournalFiles.Native.OpenFile(temporary,
                GenericRead | GenericWrite, ShareNone, CreateNew))
            using (var stream = new FileStream(handle, FileAccess.Write))
            {
                AlphaQaJournalFiles.Native.RequirePrivateFile(handle, sid);
                stream.Write(record, 0, record.Length);
                // Flush(true) pushes the bytes to disk before the rename makes them visible under
                // the real name.
                stream.Flush(true);
            }
            if (!AlphaQaJournalFiles.Native.MoveFileExW(temporary, path,
                MoveWriteThrough))
                throw AlphaQaJournalFiles.Native.Error(
                    "Cannot publish the " + kind + " custody record.");
            // The published file is read back under the larger archive limit so both pending
            // records and archives can be checked with one call.
            if (!BytesEqual(ReadRecord(path, archiveLimit), record))
                throw InvalidRecord();
        }

        /// <summary>
        /// The caller's fields go first, followed by their SHA-256 hash, which is the layout
        /// ReadExact checks.
        /// </summary>
        internal static byte[] Seal(Action<BinaryWriter> write)
        {
            using (var memory = new MemoryStream())
            {
                // leaveOpen is true so the writer can be disposed, flushing its content, before
                // memory.ToArray is read.
                using (var writer = new BinaryWriter(memory, Utf8, true))
                    write(writer);
                var content = memory.ToArray();
                using (var hash = SHA256.Create())
                    return content.Concat(hash.ComputeHash(content)).ToArray();
            }
        }

        internal static Guid ReadId(BinaryReader reader)
        {
            var text = reader.ReadString();
            Guid id;
            // Only the lowercase hyphenated "D" form is accepted; the round-trip comparison
            // rejects uppercase or braced text that would still parse. The empty Guid is rejected
            // as well.
            if (!Guid.TryParseExact(text, "D", out id) || id == Guid.Empty ||
                text != id.ToString("D"))
                throw InvalidRecord();
            return id;
        }

        internal static bool BytesEqual(byte[] a, byte[] b)
        {
            return a != null && a.SequenceEqual(b);
        }

        private static IOException InvalidRecord()
        {
            return new IOException("The original equipment custody record differs.");
        }

        /// <summary>
        /// Pairs a request with its journal key; the key later names the receipt archive.
        /// </summary>
        internal sealed class Pending
        {
            internal Pending(Guid key, AlphaEquipmentRequest request)
            {
                if (key == Guid.Empty || request == null)
                    throw new ArgumentException("Invalid retained equipment operation.");
                Key = key;
                Request = request;
            }

            internal Guid Key { get; }
            internal AlphaEquipmentRequest Request { get; }
        }

        /// <summary>
        /// Holds the pin and an exclusive per-account lock file, so two leases for the same account
        /// cannot be held at once.
        /// </summary>
        internal sealed class Lease : IDisposable
        {
            private readonly AlphaEquipmentOperationJournal owner;
            private readonly Guid account;
            private IDisposable pin;
            /// <summary>
            /// The lock-file handle; when it is null the lease has been disposed, and RequireLease
            /// checks this.
            /// </summary>
            private IDisposable writer;

            /// <summary>
            /// The pending record's path is the account Guid with the journal kind as its
            /// extension; the lock file adds "-lock" to the same path.
            /// </summary>
            private string CurrentPath
            {
                get
                {
                    return Path.Combine(owner.directory,
                        account.ToString("D") + "." + owner.kind);
                }
            }

            internal Lease(AlphaEquipmentOperationJournal owner, Guid account)
            {
                if (account == Guid.Empty)
                    throw new ArgumentException("account");
                this.owner = owner;
                this.account = account;
                pin = owner.Pin(false);
                try
                {
                    // OpenAlways creates the lock file if it is absent, and ShareNone makes a
                    // second open fail while this lease holds it.
                    SafeFileHandle handle = AlphaQaJournalFiles.Native.OpenFile(
                        CurrentPath + "-lock",
                        GenericRead | GenericWrite, ShareNone, OpenAlways);
                    writer = handle;
                    AlphaQaJournalFiles.Native.RequirePrivateFile(handle,
                        owner.sid);
                }
                catch
                {
                    // Releases the lock and the pin if opening or checking the lock fails.
                    Dispose();
                    throw;
                }
            }

            internal Pending Read()
            {
                RequireLease();
                byte[] bytes = owner.ReadRecord(CurrentPath, PendingLimit);
                if (bytes == null)
                    return null;
                // The last 32 bytes are the hash ReadExact already checked, so only the content
                // before them is parsed.
                using (var memory = new MemoryStream(bytes, 0,
                    bytes.Length - 32, false))
                using (var reader = new BinaryReader(memory, Utf8))
                {
                    string schema = reader.ReadString();
                    // The account inside the file must match this lease, so a record copied from
                    // another account's path is rejected.
                    if ((schema != PendingSchema &&
                            schema != VictoryPendingSchema) ||
                        reader.ReadString() != owner.Origin.AbsoluteUri ||
                        ReadId(reader) != account)
                        throw InvalidRecord();
                    Guid expected = ReadId(reader);
                    string action = reader.ReadString();
                    Guid? item = OptionalId(reader.ReadString());
                    Guid? unit = OptionalId(reader.ReadString());
                    int slot = reader.ReadInt32();
                    long revision = reader.ReadInt64();
                    long cost = reader.ReadInt64();
                    string code = reader.ReadString();
                    // A battle id is present only under the second schema, and the field order
                    // here must match Encode.
                    Guid? battle = schema == VictoryPendingSchema
                        ? (Guid?)ReadId(reader) : null;
                    bool victoryAction = action == "Victory"
                        || action == "VictoryChoice"
                        || action == "SellVictory"
                        || action == "BattlePing"
                        || action == "AbandonBattle";
                    // Every byte must be used, and the battle-bearing schema must appear exactly
                    // when the action is one of the five victory or battle actions.
                    if (memory.Position != memory.Length ||
                        (schema == VictoryPendingSchema) != victoryAction)
                        throw InvalidRecord();
                    // Stored sentinels become nulls again: -1 for slot, revision and cost, and an
                    // empty code string.
                    return new Pending(expected, new AlphaEquipmentRequest(action,
                        item, unit, slot < 0 ? (int?)null : slot,
                        revision < 0 ? (long?)null : revision,
                        cost < 0 ? (long?)null : cost,
                        code.Length == 0 ? null : code, battle));
                }
            }

            /// <summary>
            /// An empty string means no id; any other text must be a canonical, non-empty Guid.
            /// </summary>
            private static Guid? OptionalId(string text)
            {
                if (text.Length == 0)
                    return null;
                Guid id;
                if (!Guid.TryParseExact(text, "D", out id) ||
                    id == Guid.Empty || id.ToString("D") != text)
                    throw InvalidRecord();
                return id;
            }

            internal Pending Reserve(AlphaEquipmentRequest request)
            {
                // Only one unfinished operation per account may exist, and Read also enforces that
                // the lease is still held.
                if (Read() != null)
                    throw new InvalidOperationException(
                        "Recover the existing equipment operation.");
                var pending = new Pending(Guid.NewGuid(), request);
                owner.Publish(CurrentPath, Encode(pending));
                // Returns the record as re-parsed from disk, not the object that was written.
                return Read() ?? throw InvalidRecord();
            }

            internal void Confirm(Pending expected, AlphaEquipmentReceipt receipt)
            {
                RequireLease();
                // Re-encoding the expected operation must reproduce the stored bytes exactly, so a
                // stale or changed Pending is rejected.
                byte[] expectedBytes = Encode(expected);
                if (!BytesEqual(owner.ReadRecord(CurrentPath, PendingLimit),
                    expectedBytes))
                    throw InvalidRecord();
                // The archive name combines the account and the operation key, so each confirmed
                // operation gets its own receipt file.
                string archivePath = Path.Combine(owner.directory,
                    account.ToString("D") + "." + expected.Key.ToString("D") +
                    ".equipment-receipt");
                byte[] original = receipt.CopyOriginal();
                // The archive holds the exact pending bytes and the receipt's original bytes, each
                // with a length prefix, under one seal.
                byte[] archive = Seal(writer =>
                {
                    writer.Write(ArchiveSchema);
                    writer.Write(expectedBytes.Length);
                    writer.Write(expectedBytes);
                    writer.Write(original.Length);
                    writer.Write(original);
                });
                // If an identical archive already exists, a retry after an interruption can
                // continue; a different one throws.
                byte[] existing = owner.ReadRecord(archivePath, ArchiveLimit);
                if (existing == null)
                    owner.Publish(archivePath, archive);
                else if (!BytesEqual(existing, archive))
                    throw InvalidRecord();
                // The pending record is checked again right before deletion, so only the record
                // that was archived is removed.
                if (!BytesEqual(owner.ReadRecord(CurrentPath, PendingLimit),
                    expectedBytes))
                    throw InvalidRecord();
                File.Delete(CurrentPath);
                // Deletion is confirmed by reading back nothing at the path.
                if (owner.ReadRecord(CurrentPath, PendingLimit) != null)
                    throw InvalidRecord();
            }

            /// <summary>
            /// A present Battle selects the second schema. Nulls are written as -1 or as an empty
            /// string so that Read can map them back.
            /// </summary>
            private byte[] Encode(Pending pending)
            {
                return Seal(writer =>
                {
                    writer.Write(pending.Request.Battle == null
                        ? PendingSchema : VictoryPendingSchema);
                    writer.Write(owner.Origin.AbsoluteUri);
                    writer.Write(account.ToString("D"));
                    writer.Write(pending.Key.ToString("D"));
                    writer.Write(pending.Request.Action);
                    writer.Write(pending.Request.Item?.ToString("D") ?? "");
                    writer.Write(pending.Request.Unit?.ToString("D") ?? "");
                    writer.Write(pending.Request.Slot ?? -1);
                    writer.Write(pending.Request.Revision ?? -1L);
                    writer.Write(pending.Request.Cost ?? -1L);
                    writer.Write(pending.Request.Code ?? "");
                    if (pending.Request.Battle != null)
                        writer.Write(pending.Request.Battle.Value.ToString("D"));
                });
            }

            private void RequireLease()
            {
                if (writer == null)
                    throw new ObjectDisposedException("Lease");
            }

            public void Dispose()
            {
                // The lock is released first, and the finally block makes sure the pin is still
                // released if that throws.
                try { writer?.Dispose(); }
                finally
                {
                    writer = null;
                    pin?.Dispose();
                    pin = null;
                }
            }
        }

        private sealed class CustodyHandles : IDisposable
        {
            private readonly List<IDisposable> handles = new List<IDisposable>();

            internal void Add(IDisposable handle)
            {
                handles.Add(handle);
            }

            public void Dispose()
            {
                // Disposal runs in reverse order of addition, so the anchor stream closes before
                // its handle and the folders close child before parent.
                for (int index = handles.Count - 1; index >= 0; index--)
                    handles[index].Dispose();
            }
        }
    }
}
