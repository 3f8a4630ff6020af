using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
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
    /// before the purchase is sent, and the reply that settled it. The custody, sealing and
    /// publishing are the equipment journal's, over the founder's own folder and names.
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
        private readonly AlphaEquipmentOperationJournal files;

        private AlphaFounderOrderJournal(AlphaEquipmentOperationJournal files)
        {
            this.files = files;
        }

        internal static AlphaFounderOrderJournal OpenForCurrentWindowsProfile(
            Uri origin)
        {
            var profile = AlphaQaJournalFiles.Native.ReadLocalAppDataProfile();
            // Founder orders are sold only through the public origin, which the journal checks.
            return new AlphaFounderOrderJournal(new AlphaEquipmentOperationJournal(origin,
                profile.Item1, profile.Item2, "IxlaLixTactics-AlphaFounder", "Orders",
                "founder", CustodySchema, ArchiveLimit));
        }

        internal Lease Acquire(Guid account)
        {
            return new Lease(this, account);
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
            private readonly AlphaEquipmentOperationJournal files;
            private readonly Guid account;
            /// <summary>
            /// The equipment journal's lease on this account: the custody pin and the lock file
            /// beside the founder record.
            /// </summary>
            private IDisposable held;

            private string CurrentPath
            {
                get
                {
                    return Path.Combine(files.directory,
                        account.ToString("D") + ".founder");
                }
            }

            internal Lease(AlphaFounderOrderJournal owner, Guid account)
            {
                files = owner.files;
                this.account = account;
                held = files.Acquire(account);
            }

            internal Pending Read()
            {
                RequireLease();
                byte[] bytes = files.ReadRecord(CurrentPath, PendingLimit);
                if (bytes == null)
                    return null;
                using (var memory = new MemoryStream(bytes, 0,
                    bytes.Length - 32, false))
                using (var reader = new BinaryReader(memory,
                    AlphaEquipmentOperationJournal.Utf8))
                {
                    if (reader.ReadString() != PendingSchema ||
                        reader.ReadString() != files.Origin.AbsoluteUri ||
                        AlphaEquipmentOperationJournal.ReadId(reader) != account)
                        throw InvalidRecord();
                    Guid key = AlphaEquipmentOperationJournal.ReadId(reader);
                    Guid policy = AlphaEquipmentOperationJournal.ReadId(reader);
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
                files.Publish(CurrentPath, Encode(pending));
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
                if (!AlphaEquipmentOperationJournal.BytesEqual(
                    files.ReadRecord(CurrentPath, PendingLimit), expectedBytes))
                    throw InvalidRecord();
                if (shop.AccountId != account || shop.PolicyId != expected.PolicyId ||
                    !shop.Orders.Any(order => order.RequestKey == expected.Key &&
                        order.PolicyId == expected.PolicyId &&
                        order.ProductId == expected.ProductId))
                    return false;
                string archivePath = Path.Combine(files.directory,
                    account.ToString("D") + "." + expected.Key.ToString("D") +
                    ".founder-receipt");
                byte[] original = shop.CopyOriginal();
                byte[] archive = AlphaEquipmentOperationJournal.Seal(writer =>
                {
                    writer.Write(ArchiveSchema);
                    writer.Write(expectedBytes.Length);
                    writer.Write(expectedBytes);
                    writer.Write(original.Length);
                    writer.Write(original);
                });
                // A later reply for the same key may differ (the order moved on), so an existing
                // archive is kept as the first settlement rather than compared.
                if (files.ReadRecord(archivePath, ArchiveLimit) == null)
                    files.Publish(archivePath, archive);
                if (!AlphaEquipmentOperationJournal.BytesEqual(
                    files.ReadRecord(CurrentPath, PendingLimit), expectedBytes))
                    throw InvalidRecord();
                File.Delete(CurrentPath);
                if (files.ReadRecord(CurrentPath, PendingLimit) != null)
                    throw InvalidRecord();
                return true;
            }

            private byte[] Encode(Pending pending)
            {
                return AlphaEquipmentOperationJournal.Seal(writer =>
                {
                    writer.Write(PendingSchema);
                    writer.Write(files.Origin.AbsoluteUri);
                    writer.Write(account.ToString("D"));
                    writer.Write(pending.Key.ToString("D"));
                    writer.Write(pending.PolicyId.ToString("D"));
                    writer.Write(pending.ProductId);
                    writer.Write(pending.AmountMinor);
                });
            }

            private void RequireLease()
            {
                if (held == null)
                    throw new ObjectDisposedException("Lease");
            }

            public void Dispose()
            {
                held?.Dispose();
                held = null;
            }
        }
    }
}
