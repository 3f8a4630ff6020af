using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using IxlaLix.Tactics.Core;
using IxlaLix.Tactics.Persistence;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap
{
    public sealed class AlphaFounderPurchase
    {
        public Guid RequestKey{get;}public Guid OrderId{get;}public string State{get;}
        public string CopyAndPaste{get;}public DateTimeOffset? ExpiresAt{get;}
        public Guid? DeliveryId{get;}public IReadOnlyList<Guid> EquipmentItemIds{get;}
        /// <summary>
        /// The ID array is copied, and equipment must not be null.
        /// </summary>
        internal AlphaFounderPurchase(Guid key,Guid order,string state,string code,DateTimeOffset? expiry,Guid? delivery,Guid[] equipment)
        {
            RequestKey=key;OrderId=order;State=state;CopyAndPaste=code;ExpiresAt=expiry;
            DeliveryId=delivery;EquipmentItemIds=Array.AsReadOnly((Guid[])equipment.Clone());
        }
    }

    public sealed class AlphaFounderShop
    {
        public Guid AccountId{get;}public bool CanCreateTest{get;}
        public IReadOnlyList<AlphaFounderPurchase> Orders{get;}
        internal AlphaFounderShop(Guid account,bool canCreate,AlphaFounderPurchase[] orders)
        {
            AccountId=account;CanCreateTest=canCreate;
            // Only the array is copied. The purchases themselves are shared, and they have only
            // getters.
            Orders=Array.AsReadOnly((AlphaFounderPurchase[])orders.Clone());
        }
    }

    /// <summary>
    /// Stores only this Windows profile's one unconfirmed founder purchase per account, written
    /// before the purchase is sent, and the reply that settled it.
    /// </summary>
    internal sealed class AlphaFounderOrderJournal
    {
        private const string PendingSchema = "DALVEREX/ALPHA/FOUNDER-PENDING/1";
        private const string ArchiveSchema = "DALVEREX/ALPHA/FOUNDER-ARCHIVE/1";
        private const string CustodySchema = "DALVEREX/ALPHA/FOUNDER-CUSTODY/1";
        /// <summary>
        /// Both size limits include the trailing 32-byte hash. An archive holds the pending
        /// record and a founder reply of at most 32768 bytes.
        /// </summary>
        private const int PendingLimit = 512;
        private const int ArchiveLimit = 34816;
        /// <summary>
        /// Win32 CreateFile access, share and creation values.
        /// </summary>
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint ShareNone = 0;
        private const uint ShareRead = 1;
        private const uint CreateNew = 1;
        private const uint OpenExisting = 3;
        private const uint OpenAlways = 4;
        private const uint MoveWriteThrough = 8;
        /// <summary>
        /// No byte-order mark is written, and invalid bytes throw while reading instead of being
        /// replaced.
        /// </summary>
        private static readonly System.Text.Encoding Utf8 =
            new System.Text.UTF8Encoding(false, true);
        private readonly string profile;
        private readonly string sid;
        private readonly string root;
        private readonly string directory;
        private readonly string anchor;

        internal Uri Origin { get; }

        private AlphaFounderOrderJournal(Uri origin, string profile,
            string sid, string folder)
        {
            // Founder orders are sold only through the public origin.
            if (!AlphaGoogleApiClient.MatchesPublicD1Origin(origin))
                throw new ArgumentException("origin");
            Origin = origin;
            this.profile = profile;
            this.sid = sid;
            root = Path.Combine(profile, folder);
            directory = Path.Combine(root, "Orders");
            anchor = Path.Combine(root, "founder.identity");
            // Creates or validates the layout once, then releases the handles straight away. Each
            // Lease pins again without creating anything.
            using (Pin(true)) { }
        }

        internal static AlphaFounderOrderJournal OpenForCurrentWindowsProfile(
            Uri origin)
        {
            var profile = AlphaQaJournalFiles.Native.ReadLocalAppDataProfile();
            return new AlphaFounderOrderJournal(origin, profile.Item1,
                profile.Item2, "IxlaLixTactics-AlphaFounder");
        }

        internal Lease Acquire(Guid account)
        {
            return new Lease(this, account);
        }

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
                bool create = initialize &&
                    !AlphaQaJournalFiles.Native.ExistsAtPinnedParent(root);
                if (create)
                    AlphaQaJournalFiles.Native.CreatePrivateDirectory(root);
                var rootHandle = AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                    root, out AlphaQaJournalFiles.Identity rootIdentity);
                custody.Add(rootHandle);
                AlphaQaJournalFiles.Native.RequirePrivateDirectory(rootHandle, sid);
                // A root created just now must not already contain Orders or the anchor.
                if (create)
                {
                    if (AlphaQaJournalFiles.Native.ExistsAtPinnedParent(directory) ||
                        AlphaQaJournalFiles.Native.ExistsAtPinnedParent(anchor))
                        throw InvalidRecord();
                    AlphaQaJournalFiles.Native.CreatePrivateDirectory(directory);
                }
                var child = AlphaQaJournalFiles.Native.OpenPolicyDirectory(
                    directory, out AlphaQaJournalFiles.Identity childIdentity);
                custody.Add(child);
                AlphaQaJournalFiles.Native.RequirePrivateDirectory(child, sid);
                // The anchor binds the origin, the profile SID and the identities of both
                // directories, so a replaced or recreated folder fails the comparison below.
                var record = Seal(writer =>
                {
                    writer.Write(CustodySchema);
                    writer.Write(Origin.AbsoluteUri);
                    writer.Write(sid);
                    writer.Write(rootIdentity.Canonical);
                    writer.Write(childIdentity.Canonical);
                });
                if (create)
                    Publish(anchor, record);
                var anchorHandle = AlphaQaJournalFiles.Native.OpenFile(
                    anchor, GenericRead, ShareRead, OpenExisting);
                custody.Add(anchorHandle);
                AlphaQaJournalFiles.Native.RequirePrivateFile(anchorHandle, sid);
                var stream = new FileStream(anchorHandle, FileAccess.Read);
                custody.Add(stream);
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

        private byte[] ReadRecord(string path, int limit)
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
            // A record is its content followed by the 32-byte SHA-256 of that content.
            if (stream.Length <= 32 || stream.Length > limit)
                throw InvalidRecord();
            var bytes = new byte[(int)stream.Length];
            int position = 0;
            while (position < bytes.Length)
            {
                int count = stream.Read(bytes, position, bytes.Length - position);
                if (count == 0)
                    throw InvalidRecord();
                position += count;
            }
            using (var hash = SHA256.Create())
            {
                int content = bytes.Length - 32;
                if (stream.ReadByte() != -1 ||
                    !hash.ComputeHash(bytes, 0, content).SequenceEqual(
                        bytes.Skip(content)))
                    throw InvalidRecord();
            }
            return bytes;
        }

        private void Publish(string path, byte[] record)
        {
            var temporary = Path.Combine(Path.GetDirectoryName(path),
                Guid.NewGuid().ToString("N") + ".founder-write");
            using (var handle = AlphaQaJournalFiles.Native.OpenFile(temporary,
                GenericRead | GenericWrite, ShareNone, CreateNew))
            using (var stream = new FileStream(handle, FileAccess.Write))
            {
                AlphaQaJournalFiles.Native.RequirePrivateFile(handle, sid);
                stream.Write(record, 0, record.Length);
                stream.Flush(true);
            }
            // Without MOVEFILE_REPLACE_EXISTING a published record is never overwritten.
            if (!AlphaQaJournalFiles.Native.MoveFileExW(temporary, path,
                MoveWriteThrough))
                throw AlphaQaJournalFiles.Native.Error(
                    "Cannot publish the founder custody record.");
            if (!BytesEqual(ReadRecord(path, ArchiveLimit), record))
                throw InvalidRecord();
        }

        private static byte[] Seal(Action<BinaryWriter> write)
        {
            using (var memory = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memory, Utf8, true))
                    write(writer);
                var content = memory.ToArray();
                using (var hash = SHA256.Create())
                    return content.Concat(hash.ComputeHash(content)).ToArray();
            }
        }

        private static Guid ReadId(BinaryReader reader)
        {
            var text = reader.ReadString();
            Guid id;
            // Only the lowercase "D" form is accepted, which keeps the encoding unique.
            if (!Guid.TryParseExact(text, "D", out id) || id == Guid.Empty ||
                text != id.ToString("D"))
                throw InvalidRecord();
            return id;
        }

        private static bool BytesEqual(byte[] a, byte[] b)
        {
            return a != null && a.SequenceEqual(b);
        }

        private static IOException InvalidRecord()
        {
            return new IOException("The original founder custody record differs.");
        }

        /// <summary>
        /// One reserved purchase: its Idempotency-Key, the quote policy it was made under and the
        /// offer's product and amount. Commercial means a commercial (current or legacy) policy.
        /// </summary>
        internal sealed class Pending
        {
            internal Pending(Guid key, Guid policy, string product, int amount)
            {
                if (key == Guid.Empty || policy == Guid.Empty || string.IsNullOrEmpty(product)
                    || product.Length > 64 || amount <= 0)
                    throw new ArgumentException("Invalid retained founder purchase.");
                Key = key;
                PolicyId = policy;
                ProductId = product;
                AmountMinor = amount;
            }

            internal Guid Key { get; }
            internal Guid PolicyId { get; }
            internal string ProductId { get; }
            internal int AmountMinor { get; }
            internal bool IsCommercial =>
                PolicyId == AlphaGoogleApiClient.FounderCommercialPolicy ||
                PolicyId == AlphaGoogleApiClient.FounderLegacyCommercialPolicy;
        }

        internal sealed class Lease : IDisposable
        {
            private readonly AlphaFounderOrderJournal owner;
            private readonly Guid account;
            private IDisposable pin;
            private IDisposable writer;

            private string CurrentPath
            {
                get
                {
                    return Path.Combine(owner.directory,
                        account.ToString("D") + ".founder");
                }
            }

            internal Lease(AlphaFounderOrderJournal owner, Guid account)
            {
                if (account == Guid.Empty)
                    throw new ArgumentException("account");
                this.owner = owner;
                this.account = account;
                pin = owner.Pin(false);
                try
                {
                    // Share mode none lets only one Lease per account hold this lock at a time.
                    SafeFileHandle handle = AlphaQaJournalFiles.Native.OpenFile(
                        CurrentPath + "-lock",
                        GenericRead | GenericWrite, ShareNone, OpenAlways);
                    writer = handle;
                    AlphaQaJournalFiles.Native.RequirePrivateFile(handle,
                        owner.sid);
                }
                catch
                {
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
                using (var memory = new MemoryStream(bytes, 0,
                    bytes.Length - 32, false))
                using (var reader = new BinaryReader(memory, Utf8))
                {
                    if (reader.ReadString() != PendingSchema ||
                        reader.ReadString() != owner.Origin.AbsoluteUri ||
                        ReadId(reader) != account)
                        throw InvalidRecord();
                    Guid key = ReadId(reader);
                    Guid policy = ReadId(reader);
                    string product = reader.ReadString();
                    int amount = reader.ReadInt32();
                    if (memory.Position != memory.Length)
                        throw InvalidRecord();
                    try { return new Pending(key, policy, product, amount); }
                    catch (ArgumentException) { throw InvalidRecord(); }
                }
            }

            /// <summary>
            /// Records the purchase before anything is sent. A purchase already retained must be
            /// recovered first.
            /// </summary>
            internal Pending Reserve(Guid key, AlphaFounderPackageOffer offer, Guid policy)
            {
                if (offer == null)
                    throw new ArgumentNullException(nameof(offer));
                if (Read() != null)
                    throw new InvalidOperationException(
                        "Recover the original founder purchase.");
                var pending = new Pending(key, policy, offer.ProductId, offer.AmountMinor);
                owner.Publish(CurrentPath, Encode(pending));
                // The caller holds exactly what was stored.
                return Read() ?? throw InvalidRecord();
            }

            /// <summary>
            /// The purchase is settled when the admitted reply, for this account and the
            /// purchase's policy, lists an order with its key and product. The reply is then
            /// archived and the pending record removed. Otherwise the record stays and false is
            /// returned.
            /// </summary>
            internal bool Resolve(Pending expected, AlphaFounderPackageShop shop)
            {
                RequireLease();
                if (expected == null || shop == null)
                    throw new ArgumentNullException(expected == null ? nameof(expected) : nameof(shop));
                byte[] expectedBytes = Encode(expected);
                if (!BytesEqual(owner.ReadRecord(CurrentPath, PendingLimit),
                    expectedBytes))
                    throw InvalidRecord();
                if (shop.AccountId != account || shop.PolicyId != expected.PolicyId ||
                    !shop.Orders.Any(order => order.RequestKey == expected.Key &&
                        order.PolicyId == expected.PolicyId &&
                        order.ProductId == expected.ProductId))
                    return false;
                string archivePath = Path.Combine(owner.directory,
                    account.ToString("D") + "." + expected.Key.ToString("D") +
                    ".founder-receipt");
                byte[] original = shop.CopyOriginal();
                byte[] archive = Seal(writer =>
                {
                    writer.Write(ArchiveSchema);
                    writer.Write(expectedBytes.Length);
                    writer.Write(expectedBytes);
                    writer.Write(original.Length);
                    writer.Write(original);
                });
                // A later reply for the same key may differ (the order moved on), so an existing
                // archive is kept as the first settlement rather than compared.
                if (owner.ReadRecord(archivePath, ArchiveLimit) == null)
                    owner.Publish(archivePath, archive);
                if (!BytesEqual(owner.ReadRecord(CurrentPath, PendingLimit),
                    expectedBytes))
                    throw InvalidRecord();
                File.Delete(CurrentPath);
                if (owner.ReadRecord(CurrentPath, PendingLimit) != null)
                    throw InvalidRecord();
                return true;
            }

            private byte[] Encode(Pending pending)
            {
                return Seal(writer =>
                {
                    writer.Write(PendingSchema);
                    writer.Write(owner.Origin.AbsoluteUri);
                    writer.Write(account.ToString("D"));
                    writer.Write(pending.Key.ToString("D"));
                    writer.Write(pending.PolicyId.ToString("D"));
                    writer.Write(pending.ProductId);
                    writer.Write(pending.AmountMinor);
                });
            }

            private void RequireLease()
            {
                if (writer == null)
                    throw new ObjectDisposedException("Lease");
            }

            public void Dispose()
            {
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
                for (int index = handles.Count - 1; index >= 0; index--)
                    handles[index].Dispose();
            }
        }
    }
}
