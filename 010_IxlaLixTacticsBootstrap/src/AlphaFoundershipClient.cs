using System;
using System.Collections.Generic;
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
}
