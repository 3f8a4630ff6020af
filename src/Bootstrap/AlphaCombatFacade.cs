/*
 * Defines immutable read-only views of an account's equipment inventory, its won battles and the
 * receipt of an equipment action, plus the internal request that checks an action before turning
 * it into a JSON body. Each view clones the arrays it is given, so later changes by the caller do
 * not show through. The request constructor either throws ArgumentException or leaves a fully
 * validated request whose Body matches its fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxlaLix.Tactics.Characters.Authoring;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Core;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Summon;
using IxlaLix.Tactics.Summon.Authoring;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// Pairs an item with the unit wearing it, or null when it is unequipped.
    /// </summary>
    public sealed class AlphaEquipmentOwnedItem
    {
        internal AlphaEquipmentOwnedItem(AlphaEquipmentItem item,Guid? unit,bool available)
        {
            Item=item;EquippedUnitId=unit;Available=available;
        }
        public AlphaEquipmentItem Item{get;}
        public Guid? EquippedUnitId{get;}
        public bool Available{get;}
    }

    public sealed class AlphaEquipmentInventory
    {
        internal AlphaEquipmentInventory(
            Guid account,long revision,long gold,AlphaEquipmentOwnedItem[] items,Guid? next,bool more)
        {
            AccountId=account;
            Revision=revision;
            Gold=gold;
            // The array is cloned before being wrapped, so the caller cannot alter the listed
            // items afterwards.
            Items=Array.AsReadOnly((AlphaEquipmentOwnedItem[])items.Clone());
            NextCursor=next;
            HasMore=more;
        }
        public Guid AccountId{get;}
        public long Revision{get;}
        public long Gold{get;}
        public IReadOnlyList<AlphaEquipmentOwnedItem> Items{get;}
        /// <summary>
        /// Paging state: NextCursor and HasMore stay internal, so outside code sees only one page.
        /// </summary>
        internal Guid? NextCursor{get;}
        internal bool HasMore{get;}
    }

    public sealed class AlphaEquipmentVictories
    {
        internal AlphaEquipmentVictories(Guid account,Guid[] battles,Guid? cursor,bool more)
        {
            AccountId=account;
            BattleIds=Array.AsReadOnly((Guid[])battles.Clone());
            NextCursor=cursor;
            HasMore=more;
        }
        public Guid AccountId{get;}
        public IReadOnlyList<Guid> BattleIds{get;}
        internal Guid? NextCursor{get;}
        public bool HasMore{get;}
    }

    public sealed class AlphaEquipmentReceipt
    {
        /// <summary>
        /// Holds a private copy of the raw reply bytes; CopyOriginal hands out a new clone each
        /// time, so the stored copy cannot be changed.
        /// </summary>
        private readonly byte[] original;
        /// <summary>
        /// Chains to the full constructor with Guid.Empty as the account.
        /// </summary>
        internal AlphaEquipmentReceipt(
            byte[] bytes,int length,string action,string outcome,Guid? operation,long revision,
            long before,long after,Guid[] affected,Guid? battle=null):this(
            bytes,length,action,outcome,operation,revision,before,after,affected,battle,Guid.Empty){}
        internal AlphaEquipmentReceipt(
            byte[] bytes,int length,string action,string outcome,Guid? operation,long revision,
            long before,long after,Guid[] affected,Guid? battle,Guid account)
        {
            // Copies only the first length bytes, so length must not exceed bytes.Length.
            AccountId=account;original=new byte[length];Buffer.BlockCopy(bytes,0,original,0,length);
            Action=action;Outcome=outcome;OperationId=operation;Revision=revision;GoldBefore=before;
            GoldAfter=after;AffectedItemIds=Array.AsReadOnly((Guid[])affected.Clone());BattleId=battle;
        }
        public Guid AccountId{get;}
        public string Action{get;}
        public string Outcome{get;}
        public Guid? OperationId{get;}
        public Guid? BattleId{get;}
        public long Revision{get;}
        public long GoldBefore{get;}
        public long GoldAfter{get;}
        public IReadOnlyList<Guid> AffectedItemIds{get;}
        internal byte[] CopyOriginal(){return (byte[])original.Clone();}
    }

    internal sealed class AlphaEquipmentRequest
    {
        internal string Action{get;}
        internal Guid? Item{get;}
        internal Guid? Unit{get;}
        internal int? Slot{get;}
        internal long? Revision{get;}
        internal long? Cost{get;}
        internal string Code{get;}
        internal Guid? Battle{get;}
        internal string Body{get;}
        internal AlphaEquipmentRequest(
            string action,Guid? item,Guid? unit,int? slot,long? revision,long? cost,string code,
            Guid? battle=null)
        {
            // Null item or unit passes this check; only Guid.Empty is refused. The revision bound
            // 9007199254740991 is 2^53-1, and a null revision fails the pattern here.
            bool ok=item!=Guid.Empty&&unit!=Guid.Empty&&revision is>=0and<=
                9007199254740991L;
            switch(action)
            {case"Equip":ok=ok&&item is{}&&unit is{}&&slot==null&&revision is{}&&cost==null&&code==null;break;
            // Unequip names a unit and a slot from 0 to 5, never an item.
            case"Unequip":ok=ok&&item==null&&unit is{}&&slot is>=0and<=5&&revision is{}&&cost==null&&
                code==null;break;
            // Enhance needs a revision above zero and a cost from 1 to 100000.
            case"Enhance":ok=ok&&item is{}&&unit==null&&slot==null&&revision>0&&
                cost is>0and<=100000L&&code==null;break;
            // Code replaces ok outright, so a null revision is accepted here. "AB-123" passes;
            // "-AB123", "ab1234" or a five-character code fail.
            case"Code":ok=item==null&&unit==null&&slot==null&&revision==null&&cost==null&&code!=null&&
                code.Length>=6&&code.Length<=48&&code[0]!='-'&&code.All(
                    ch=>ch is(>='A'and<='Z')or(>='0'and<='9')or'-');break;
            // Battle actions carry only a non-empty battle id.
            case"Victory":case"VictoryChoice":case"BattlePing":case"AbandonBattle":
                ok=battle is{}&&battle!=Guid.Empty&&item is null&&unit is null&&
                    slot is null&&revision is null&&cost is null&&code is null;break;
            case"SellVictory":
                ok=battle is{}&&battle!=Guid.Empty&&item is{}&&item!=Guid.Empty&&unit is null&&slot is null&&
                    revision is>0and<=9007199254740991L&&cost is 10 or 20 or 30 or 40 or 50&&code==null;break;
            default:ok=false;break;}
                // An item and a unit with the same Guid are refused.
                if(item is{}i&&unit is{}u&&i==u)ok=false;
                // A battle id is allowed only on the five battle actions.
                if(action!="Victory"&&action!="VictoryChoice"&&action!="SellVictory"&&action!="BattlePing"&&action!="AbandonBattle"&&battle is{})ok=false;
            if(!ok)throw new ArgumentException("Invalid equipment action.");
            Action=action;Item=item;Unit=unit;Slot=slot;Revision=revision;Cost=cost;Code=code;
            Battle=battle;
            // For Equip at revision 7 the body is
            // {"action":"Equip","itemId":"…","unitId":"…","slot":null,"expectedRevision":"7","expectedGoldCost":null,"code":null};
            // revision is sent quoted, cost is not.
            Body="{\"action\":\""+action+"\",\"itemId\":"+Id(item)+",\"unitId\":"+Id(unit)+
                ",\"slot\":"+Number(slot)+",\"expectedRevision\":"+
                (revision is{}r?"\""+Number(r)+"\"":"null")+",\"expectedGoldCost\":"+Number(cost)+
                ",\"code\":"+(code is{}c?"\""+c+"\"":"null")+"}";
            // Drops the closing brace, appends battleId and closes the object again.
            if(battle is{})Body=Body.Substring(0,Body.Length-1)+",\"battleId\":"+Id(battle)+"}";
        }
        /// <summary>
        /// Returns a fixed name, so logging the request shows none of its ids or code.
        /// </summary>
        public override string ToString(){return "AlphaEquipmentRequest";}
        internal static string Id(Guid? id){return id is{}v?"\""+v.ToString("D")+"\"":"null";}
        internal static string Number(long? n){return n?.ToString(CultureInfo.InvariantCulture)??"null";}
    }
}
