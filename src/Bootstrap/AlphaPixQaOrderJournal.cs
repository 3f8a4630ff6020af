/*
 * Keeps one small checksummed text record per account and request key, tracking a sandbox Pix
 * order from reservation through its states and receipt. Each public operation first pins the
 * directory by comparing its identity with the one captured at construction. All of them except
 * AcquireAttempt then hold writer.lock while reading or republishing records. Reserve creates a
 * record with no order, and Record later adds the order id, state and receipt under the rules in
 * Validate. Writes go to a flushed temporary file that is moved over the record and read back, and
 * every read rechecks checksum, binding fields and state rules.
 */
namespace IxlaLix.Tactics.Bootstrap
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// Account/request keyed, atomically republished Sandbox Pix intent.
    /// An account may hold only one open order at a time.
    /// </summary>
    internal sealed class AlphaPixQaOrderJournal
    {
        /// <summary>
        /// A record must be between 1 and 512 bytes; ReadText rejects anything outside that range,
        /// including an empty file.
        /// </summary>
        private const int RecordLimit = 512;
        /// <summary>
        /// Written as the sixth field of every record and required to match on read, so a record
        /// carrying another product value fails the binding check.
        /// </summary>
        private const string Product = "synthetic-pix-witness";
        /// <summary>
        /// Directory identity taken when the journal was built; PinDirectory compares the currently
        /// opened chain against it before any file access.
        /// </summary>
        private readonly AlphaQaJournalFiles.Identity directoryIdentity;

        internal Uri Origin { get; }
        internal string DirectoryPath { get; }
        private AlphaPixQaOrderJournal(string directory, Uri origin, AlphaQaJournalFiles.Identity identity)
        {
            // Origin.AbsoluteUri is written into every record and checked on read, so records are
            // bound to the origin accepted here.
            if (!AlphaGoogleQaSession.MatchesPrivateQaOrigin(origin))
            {
                throw new ArgumentException("Invalid Pix QA origin.", nameof(origin));
            }

            DirectoryPath = directory;
            Origin = origin;
            this.directoryIdentity = identity;
        }

        /// <summary>
        /// Opens a lease file named from the account and request key and returns the open handle,
        /// which the caller owns and disposes. The directory pin is held only while the file is
        /// opened, and writer.lock is not taken.
        /// </summary>
        internal IDisposable AcquireAttempt(Guid accountId, Guid requestKey)
        {
            CheckId(accountId);
            CheckId(requestKey);
            using (this.PinDirectory())
            {
                return AlphaQaJournalFiles.Native.OpenFile(
                    Path.Combine(
                        DirectoryPath,
                        accountId.ToString("D") + "." + requestKey.ToString("D") + ".lease"),
                    0xC0000000u,
                    0,
                    4u);
            }
        }

        /// <summary>
        /// Creates the first record for a request. Every record already on file for the account is
        /// read and validated first. A duplicate request key, or any existing order not in
        /// Delivered or ClosedUnpaid, throws, so an account has at most one open order. For
        /// example, with one record in AwaitingPayment, every new key is refused until that order
        /// reaches one of those two states.
        /// </summary>
        internal void Reserve(Guid accountId, Guid requestKey)
        {
            CheckId(accountId);
            CheckId(requestKey);
            using (this.PinDirectory())
            using (this.LockJournal())
            {
                foreach (var existing in this.Enumerate(accountId))
                {
                    Entry e = this.ReadEntry(accountId, existing);
                    if (existing == requestKey || (e.State != "Delivered" && e.State != "ClosedUnpaid"))
                    {
                        throw new InvalidOperationException("The original Pix order must be recovered.");
                    }
                }

                // The reservation has no order, state or receipt, which Validate allows; replace
                // is passed as false, unlike in Record.
                this.Publish(new Entry(accountId, requestKey, null, null, null, null), false);
            }
        }

        /// <summary>
        /// Returns the account's request keys in sorted order, but reads and validates each record
        /// first. One corrupt or mismatched record makes the whole call throw rather than return a
        /// partial list.
        /// </summary>
        internal Guid[] Keys(Guid accountId)
        {
            CheckId(accountId);
            using (this.PinDirectory())
            using (this.LockJournal())
            {
                Guid[] result = this.Enumerate(accountId);
                foreach (var id in result)
                {
                    this.ReadEntry(accountId, id);
                }

                return result;
            }
        }

        internal Entry Read(Guid accountId, Guid requestKey)
        {
            CheckId(accountId);
            CheckId(requestKey);
            using (this.PinDirectory())
            using (this.LockJournal())
            {
                // ReadEntry either returns a fully validated entry or throws; no null is returned.
                return this.ReadEntry(accountId, requestKey);
            }
        }

        /// <summary>
        /// Moves a reserved request to a new state and receipt. The new entry is validated before
        /// any file is touched, then compared with the stored one. A stored order id can never
        /// change, and once a receipt (operation and item ids) is stored, it must be repeated
        /// exactly.
        /// </summary>
        internal void Record(Guid accountId, Guid requestKey, Guid orderId, string state, Guid? operationId, Guid? itemId)
        {
            CheckId(accountId);
            CheckId(requestKey);
            CheckId(orderId);
            var updated = new Entry(accountId, requestKey, orderId, state, operationId, itemId);
            Validate(updated);
            using (this.PinDirectory())
            using (this.LockJournal())
            {
                Entry current = this.ReadEntry(accountId, requestKey);
                if ((current.OrderId.HasValue && current.OrderId.Value != orderId)
                    || (current.OperationId.HasValue && (current.OperationId != operationId || current.ItemId != itemId)))
                {
                    throw new InvalidDataException("The original Pix identity or receipt changed.");
                }

                // Repeating the stored state and receipt writes nothing, so retries are
                // idempotent. For example, a second AwaitingPayment call with no receipt returns
                // here.
                if (current.State == state && current.OperationId == operationId && current.ItemId == itemId)
                {
                    return;
                }

                // replace is true because the record file already exists from Reserve.
                this.Publish(updated, true);
            }
        }

        /// <summary>
        /// Lists request keys for one account from record file names. The pattern match is followed
        /// by an exact ordinal prefix check, and each remainder must parse as a canonical,
        /// non-empty Guid, otherwise the listing throws. Sorting gives callers an order that does
        /// not depend on directory enumeration.
        /// </summary>
        private Guid[] Enumerate(Guid account)
        {
            string prefix = account.ToString("D") + ".";
            var result = new List<Guid>();
            foreach (var path in Directory.EnumerateFileSystemEntries(DirectoryPath, prefix + "*.pix1"))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                if (!name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Invalid Pix journal filename.");
                }

                result.Add(ParseId(name.Substring(prefix.Length)));
            }

            result.Sort();
            return result.ToArray();
        }

        /// <summary>
        /// Returns the opened directory chain only if its last element matches the identity taken
        /// at construction. On a mismatch it disposes the chain before throwing, so nothing stays
        /// open. Callers keep the returned chain open with using around their file work.
        /// </summary>
        private AlphaQaJournalFiles.DirectoryChain PinDirectory()
        {
            var chain = AlphaQaJournalFiles.DirectoryChain.Open(DirectoryPath);
            if (chain.Last.Equals(this.directoryIdentity))
            {
                return chain;
            }

            chain.Dispose();
            throw new IOException("Pix journal directory identity changed.");
        }

        /// <summary>
        /// Opens writer.lock in the journal directory. The using blocks in Reserve, Keys, Read and
        /// Record keep this handle open for the whole read, check and write sequence. It is always
        /// opened after PinDirectory, so it lives in the verified directory.
        /// </summary>
        private SafeFileHandle LockJournal()
        {
            return AlphaQaJournalFiles.Native.OpenFile(
                Path.Combine(DirectoryPath, "writer.lock"),
                0xC0000000u,
                0,
                4u);
        }

        private string RecordPath(Guid account, Guid key)
        {
            return Path.Combine(DirectoryPath, account.ToString("D") + "." + key.ToString("D") + ".pix1");
        }

        /// <summary>
        /// Serialises an entry as eleven tab-separated fields, with "-" for each absent value, then
        /// a newline, the SHA-256 digest of that line and a final newline.
        /// </summary>
        private void Publish(Entry entry, bool replace)
        {
            string body = string.Join("\t", new[] {
                "AWTPIX1",
                "Sandbox",
                Origin.AbsoluteUri,
                entry.AccountId.ToString("D"),
                entry.RequestKey.ToString("D"),
                Product,
                "1",
                Format(entry.OrderId),
                entry.State ?? "-",
                Format(entry.OperationId),
                Format(entry.ItemId)});
            byte[] bytes = Encoding.ASCII.GetBytes(body + "\n" + Digest(body) + "\n");
            // Random name with a .pending extension, so Enumerate's *.pix1 pattern never lists a
            // half-written file.
            string temporaryPath = Path.Combine(DirectoryPath, Guid.NewGuid().ToString("N") + ".pending");
            using (var handle = AlphaQaJournalFiles.Native.OpenFile(
                       temporaryPath,
                       0x40000000u,
                       0,
                       1u))
            using (var stream = new FileStream(handle, FileAccess.Write))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the move, so the rename publishes
                // content that has already been written.
                stream.Flush(true);
            }

            string destination = this.RecordPath(entry.AccountId, entry.RequestKey);
            // The temporary file is moved onto the record path; the replace bit is added only when
            // replace is true.
            if (!AlphaQaJournalFiles.Native.MoveFileExW(
                    temporaryPath,
                    destination,
                    8u | (replace ? 1u : 0u)))
            {
                throw AlphaQaJournalFiles.Native.Error("Atomic Pix journal publication failed.");
            }

            // Reads the destination back and compares it with the bytes written; any difference
            // throws, even though the move has already happened.
            if (!string.Equals(ReadText(destination), Encoding.ASCII.GetString(bytes), StringComparison.Ordinal))
            {
                throw new IOException("Pix journal readback failed.");
            }
        }

        /// <summary>
        /// Parses a record. Splitting "line\ndigest\n" on '\n' must yield exactly three parts with
        /// an empty last one, and the digest must equal the recomputed hash of the first line. The
        /// fields must then repeat the fixed tag, environment, this journal's origin, the requested
        /// account and key, the product and the version. A file renamed to another key therefore
        /// fails.
        /// </summary>
        private Entry ReadEntry(Guid account, Guid key)
        {
            string[] lines = ReadText(this.RecordPath(account, key)).Split('\n');
            if (lines.Length != 3 || lines[2].Length != 0 || lines[1] != Digest(lines[0]))
            {
                throw new InvalidDataException("Invalid Pix journal checksum.");
            }

            string[] parts = lines[0].Split('\t');
            if (parts.Length != 11 ||
                parts[0] != "AWTPIX1" ||
                parts[1] != "Sandbox" ||
                parts[2] != Origin.AbsoluteUri ||
                parts[3] != account.ToString("D") ||
                parts[4] != key.ToString("D") ||
                parts[5] != Product ||
                parts[6] != "1")
            {
                throw new InvalidDataException("Invalid Pix journal binding.");
            }

            var result = new Entry(
                account,
                key,
                OptionalId(parts[7]),
                parts[8] == "-" ? null : parts[8],
                OptionalId(parts[9]),
                OptionalId(parts[10]));
            // Validate also runs on read, so a record with a correct checksum but an impossible
            // state or receipt is still rejected.
            Validate(result);
            return result;
        }

        private static string ReadText(string path)
        {
            using (var handle = AlphaQaJournalFiles.Native.OpenFile(
                       path,
                       0x80000000u,
                       0,
                       3u))
            using (var stream = new FileStream(handle, FileAccess.Read))
            {
                if (stream.Length < 1 || stream.Length > RecordLimit)
                {
                    throw new InvalidDataException("Invalid Pix journal length.");
                }

                var bytes = new byte[(int)stream.Length];
                int used = 0;
                // Loops because Read may return fewer bytes than requested; a zero count before
                // the buffer is full throws.
                while (used < bytes.Length)
                {
                    int count = stream.Read(bytes, used, bytes.Length - used);
                    if (count == 0)
                    {
                        throw new EndOfStreamException();
                    }

                    used += count;
                }

                // Bytes above 127 are rejected explicitly, because Encoding.ASCII would otherwise
                // decode them to '?'.
                foreach (var value in bytes)
                {
                    if (value > 127)
                    {
                        throw new InvalidDataException("Invalid Pix journal encoding.");
                    }
                }

                return Encoding.ASCII.GetString(bytes);
            }
        }

        /// <summary>
        /// Operation and item ids must be both present or both absent and never Guid.Empty, and an
        /// order id is present exactly when a state is. The state then decides the receipt. A
        /// reservation (null), AwaitingPayment, ConfirmedPendingDelivery and ClosedUnpaid forbid
        /// one, Delivered requires one, InReview allows either, and any other state throws.
        /// </summary>
        private static void Validate(Entry entry)
        {
            bool identified = entry.OperationId.HasValue;
            if (identified != entry.ItemId.HasValue ||
                entry.ItemId == Guid.Empty ||
                (identified && entry.OperationId!.Value == Guid.Empty) ||
                entry.OrderId.HasValue != (entry.State != null))
            {
                throw new InvalidDataException("Invalid Pix journal receipt.");
            }

            switch (entry.State)
            {
                case null:
                case "AwaitingPayment":
                case "ConfirmedPendingDelivery":
                case "ClosedUnpaid":
                    if (identified)
                    {
                        throw new InvalidDataException("Invalid Pix journal state.");
                    }

                    break;
                case "Delivered":
                    if (!identified)
                    {
                        throw new InvalidDataException("Invalid Pix journal state.");
                    }

                    break;
                case "InReview":
                    break;
                default:
                    throw new InvalidDataException("Invalid Pix journal state.");
            }
        }

        private static string Format(Guid? id)
        {
            return id == null ? "-" : id.Value.ToString("D");
        }

        private static Guid? OptionalId(string value)
        {
            return value == "-" ? (Guid?)null : ParseId(value);
        }

        /// <summary>
        /// Accepts only the exact "D" form that round-trips through ToString("D"), which is
        /// lowercase. Uppercase hex and the empty Guid therefore fail, which keeps file names and
        /// fields canonical.
        /// </summary>
        private static Guid ParseId(string value)
        {
            Guid result;
            if (!Guid.TryParseExact(value, "D", out result) || result == Guid.Empty || value != result.ToString("D"))
            {
                throw new InvalidDataException("Invalid Pix journal identifier.");
            }

            return result;
        }

        /// <summary>
        /// Guid.Empty is never accepted as an account, request or order id.
        /// </summary>
        private static void CheckId(Guid value)
        {
            if (value == Guid.Empty)
            {
                throw new ArgumentException("An original identifier is required.");
            }
        }

        /// <summary>
        /// Uppercase hexadecimal SHA-256 of the ASCII text: 64 characters once BitConverter's
        /// dashes are removed.
        /// </summary>
        private static string Digest(string text)
        {
            using (var digest = SHA256.Create())
            {
                return BitConverter.ToString(digest.ComputeHash(Encoding.ASCII.GetBytes(text))).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Immutable snapshot of one record; a null OrderId and State mean the request is only
        /// reserved.
        /// </summary>
        internal sealed class Entry
        {
            internal Guid AccountId { get; }
            internal Guid RequestKey { get; }
            internal Guid? OrderId { get; }
            internal string State { get; }
            internal Guid? OperationId { get; }
            internal Guid? ItemId { get; }

            internal Entry(Guid account, Guid key, Guid? order, string state, Guid? operation, Guid? item)
            {
                AccountId = account;
                RequestKey = key;
                OrderId = order;
                State = state;
                OperationId = operation;
                ItemId = item;
            }
        }
    }
}
