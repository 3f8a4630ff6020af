/*
 * Holds the nested types of AlphaGoogleApiClient: login and session data, profile pages,
 * order-reply parsing, and the admission objects that gate economic actions. Admission objects
 * (PublicD1AdmissionV2, PublicAdmission) answer a RequireEconomicPin-style question: given
 * account, observation owner, start key, action, operation and battle, they return a profile
 * digest or null. EconomicCapability's factories ask such a delegate for the pin, read the
 * authenticated formation from the server, and give up if a formation write moved the shared
 * FormationGeneration during that read. AlphaSession's per-instance ObservationOwner is the
 * identity every check compares by reference. PixOrderReader parses an order reply in one forward
 * pass over a byte buffer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace IxlaLix.Tactics.Bootstrap
{
internal sealed partial class AlphaGoogleApiClient : IDisposable
{
    internal sealed partial class EconomicCapability
    {
    /// <summary>
    /// Builds a capability for a fresh Start (previous null) or for recovering one under a new
    /// session. Recovery requires the same account and Start key but a different ObservationOwner,
    /// so the previous session object cannot be reused. The pin from authority must be a D1 digest
    /// and, on recovery, equal the previous profile. The formation is read only to detect a
    /// concurrent write; on recovery the previous OriginalFormation is kept instead of the new
    /// selection.
    /// </summary>
    internal static async Task<EconomicCapability> AdmitEconomicFormationAsync(AlphaGoogleApiClient api,
        AlphaSession current, EconomicCapability previous, Guid originalStart, RequireEconomicPin authority,
        CancellationToken token)
{
        if (api == null || current == null || originalStart == Guid.Empty || authority == null ||
            !api.SupportsEconomicD1Transport() || current.AccountId == Guid.Empty ||
            !api.origin.Equals(current.ServiceOrigin) || !IsSessionToken(current.AccessToken))
{
            throw new InvalidOperationException("Economic formation admission is unavailable.");
        }
        if (previous != null && (previous.session.AccountId != current.AccountId ||
            previous.session.ObservationOwner == current.ObservationOwner ||
            previous.StartKey != originalStart))
{
            throw new InvalidOperationException("Recovery requires a new owner of the original account and Start.");
        }
        var action = previous == null ? EconomicAction.Start : EconomicAction.RecoverStart;
        token.ThrowIfCancellationRequested();
        var pin = authority(current.AccountId,current.ObservationOwner,originalStart,action,originalStart,null);
        if (!IsD1Digest(pin) || (previous != null && pin != previous.ProfileSha256))
{
            throw new InvalidOperationException("The economic profile is not admitted for this operation.");
        }
        // GetValue keyed by the session creates one FormationGeneration per session on first use;
        // the snapshot taken here is compared by reference after the read.
        var formationState = api.formationGenerations.GetValue(current,_ => new FormationGeneration());
        var formationObserved = Volatile.Read(ref formationState.Current);
        var selection = await api.SendFormationCoreAsync(current,null,Guid.Empty,_=>{},token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // Any formation write during the await replaces Current, so a changed reference means the
        // selection just read may already be stale.
        if (!ReferenceEquals(formationObserved,Volatile.Read(ref formationState.Current)))
            throw new InvalidOperationException("Read the authenticated formation again after a formation write.");
        var original = previous?.OriginalFormation ?? selection;
        // A formation with version 0 or any count other than five cannot seed a Start.
        if (original.Version <= 0 || original.Selection.Count != 5)
{
            throw new InvalidOperationException("The original Start requires five owned units.");
        }
        var result = new EconomicCapability(current,authority,originalStart,pin,original,
            previous != null,formationState,formationObserved);
        // Check runs the constructed capability against the same action and key, so a delegate
        // that admitted the pin but refuses the full check fails before the capability is
        // returned.
        result.Check(current,action,originalStart,null);
        return result;
    }

    /// <summary>
    /// Rebuilds a RecoverStart capability from an operation journal rather than from a live
    /// previous capability. The journal must belong to this client's origin and the operation to
    /// the current account; the pin must match the profile recorded with the original Start.
    /// </summary>
    internal static async Task<EconomicCapability> RecoverEconomicFormationAsync(AlphaGoogleApiClient api,
        AlphaSession current, AlphaCrossroadsD1OperationJournal journal,
        AlphaCrossroadsD1OperationJournal.Operation expected,
        RequireEconomicPin authority, CancellationToken token)
{
        if (api == null || current == null || journal == null || expected == null || authority == null ||
            !api.SupportsEconomicD1Transport() || !api.origin.Equals(journal.Origin) ||
            current.AccountId != expected.Account || !api.origin.Equals(current.ServiceOrigin) ||
            !IsSessionToken(current.AccessToken))
{
            throw new InvalidOperationException("Economic recovery requires the original account and admitted custody.");
        }
        var original = journal.RequireOriginal(expected);
        token.ThrowIfCancellationRequested();
        var pin = authority(current.AccountId,current.ObservationOwner,original.StartKey,
            EconomicAction.RecoverStart,original.StartKey,null);
        if (!IsD1Digest(pin) || pin != original.Profile)
{
            throw new InvalidOperationException("The original economic profile is not admitted.");
        }
        var formationState = api.formationGenerations.GetValue(current,_ => new FormationGeneration());
        var formationObserved = Volatile.Read(ref formationState.Current);
        await api.SendFormationCoreAsync(current,null,Guid.Empty,_=>{},token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (!ReferenceEquals(formationObserved,Volatile.Read(ref formationState.Current)))
            throw new InvalidOperationException("Read the authenticated formation again after a formation write.");
        // The journal is re-checked after the server read so the recorded original still holds
        // after the await.
        journal.RequireOriginal(original);
        // Journal slots become indexed formation slots in recorded order, owned by the current
        // session's ObservationOwner.
        var slots = original.Slots.Select((row,index) => new AlphaQaFormationSlot(index,row.Instance)).ToArray();
        var snapshot = new AlphaQaFormationSnapshot(original.Revision,
            Array.AsReadOnly(slots),current.ObservationOwner);
        var result = new EconomicCapability(current,authority,original.StartKey,pin,snapshot,true,
            formationState,formationObserved);
        // The recorded Start body is checked against the rebuilt capability before the action
        // check.
        result.CheckStartBody(original.CopyStartBody());
        result.Check(current,EconomicAction.RecoverStart,original.StartKey,null);
        return result;
    }
    }

    /// <summary>
    /// Strict reader for one order-reply JSON object in bytes[0..length): every key is known, no
    /// key repeats, and nothing but whitespace may follow the closing brace.
    /// </summary>
    sealed class PixOrderReader
    {
        /// <summary>
        /// Raw reply bytes; only the first length bytes are read.
        /// </summary>
        readonly byte[] bytes;
        readonly int length;
        /// <summary>
        /// Read position; it only moves forward, and each helper advances it past what it consumed.
        /// </summary>
        int offset;

        internal PixOrderReader(byte[] bytes, int length)
        {
            this.bytes = bytes;
            this.length = length;
        }

        /// <summary>
        /// Reads the top-level object, then checks required fields and the state-specific receipt
        /// rules. Any failure throws the value of InvalidPixReply().
        /// </summary>
        internal PixQaOrderReply Read()
        {
            Require('{');
            Guid orderId = Guid.Empty;
            Guid receiptOrderId = Guid.Empty;
            Guid? operationId = null;
            Guid? itemId = null;
            string state = null;
            // Flags that catch repeated keys and missing required keys, since Guid.Empty and null
            // already mark the other fields as unread.
            bool hasProduct = false, hasRevision = false, receiptRead = false;
            do
            {
                string name = ReadString();
                Require(':');
                switch (name)
                {
                    case "orderId":
                        if (orderId != Guid.Empty) throw InvalidPixReply();
                        orderId = ReadId();
                        break;
                    case "productId":
                        // The product must be exactly this string; any other value or a repeat
                        // rejects the reply.
                        if (hasProduct ||
                            ReadString() != "synthetic-pix-witness") throw InvalidPixReply();
                        hasProduct = true;
                        break;
                    case "revision":
                        if (hasRevision) throw InvalidPixReply();
                        // Revision is a single character token. For "revision":10 the '1' is
                        // taken, then Take(',') sees '0', Require('}') fails and the reply is
                        // rejected.
                        Require('1');
                        hasRevision = true;
                        break;
                    case "state":
                        if (state != null) throw InvalidPixReply();
                        state = ReadString();
                        break;
                    case "receipt":
                        if (receiptRead) throw InvalidPixReply();
                        receiptRead = true;
                        // The receipt is either an object with orderId, operationId and itemId,
                        // each exactly once, or the literal null.
                        if (Take('{'))
                        {
                            do
                            {
                                string receiptName = ReadString();
                                Require(':');
                                switch (receiptName)
                                {
                                    case "orderId":
                                        if (receiptOrderId == Guid.Empty)
                                            receiptOrderId = ReadId();
                                        else throw InvalidPixReply();
                                        break;
                                    case "operationId":
                                        if (!operationId.HasValue)
                                            operationId = ReadId();
                                        else throw InvalidPixReply();
                                        break;
                                    case "itemId":
                                        if (!itemId.HasValue)
                                            itemId = ReadId();
                                        else throw InvalidPixReply();
                                        break;
                                    default: throw InvalidPixReply();
                                }
                            } while (Take(','));
                            Require('}');
                            // An object receipt must carry all three ids; only the null form
                            // leaves them unset.
                            if (receiptOrderId == Guid.Empty || !operationId.HasValue ||
                                !itemId.HasValue) throw InvalidPixReply();
                        }
                        else
                        {
                            // Compares raw bytes with the characters of "null" one by one, so
                            // "nul" at the end of the buffer or "nulx" both throw.
                            SkipSpace();
                            const string nullLiteral = "null";
                            for (int index = 0; index < nullLiteral.Length; index++)
                            {
                                char expected = nullLiteral[index];
                                if (offset == length || bytes[offset++] != expected)
                                    throw InvalidPixReply();
                            }
                        }
                        break;
                    default: throw InvalidPixReply();
                }
            } while (Take(','));
            Require('}');
            SkipSpace();
            // Requires the whole buffer to be consumed, the three mandatory fields, and a receipt
            // order id equal to the top-level one when present.
            if (offset != length || orderId == Guid.Empty || !hasProduct ||
                !hasRevision || !receiptRead ||
                (receiptOrderId != Guid.Empty && receiptOrderId != orderId))
                throw InvalidPixReply();
            // AwaitingPayment, ConfirmedPendingDelivery and ClosedUnpaid forbid an operation id,
            // Delivered requires one, InReview accepts either, and any other state is rejected.
            switch (state)
            {
                case "AwaitingPayment":
                case "ConfirmedPendingDelivery":
                case "ClosedUnpaid":
                    if (operationId.HasValue) throw InvalidPixReply();
                    break;
                case "Delivered":
                    if (!operationId.HasValue) throw InvalidPixReply();
                    break;
                case "InReview":
                    break;
                default: throw InvalidPixReply();
            }
            return new PixQaOrderReply(orderId, state, operationId, itemId);
        }

        /// <summary>
        /// Reads a quoted GUID in 36-character "D" form. Round-tripping through ToString("D"),
        /// which prints lowercase, means uppercase hex parses but is rejected; the all-zero GUID is
        /// rejected too.
        /// </summary>
        Guid ReadId()
        {
            string value = ReadString();
            Guid id;
            if (value.Length != 36 || !Guid.TryParseExact(value, "D", out id) ||
                id == Guid.Empty || id.ToString("D") != value)
                throw InvalidPixReply();
            return id;
        }

        string ReadString()
        {
            Require('"');
            var builder = new StringBuilder(36);
            while (offset < length)
            {
                int value = bytes[offset++];
                if (value == '"') return builder.ToString();
                if (value == '\\')
                {
                    // A backslash must be followed by u and at least four more bytes before the
                    // end, so short escapes throw instead of reading past length.
                    if (offset >= length || bytes[offset++] != 'u' ||
                        length - offset < 4) throw InvalidPixReply();
                    value = 0;
                    for (int digit = 0; digit < 4; digit++)
                    {
                        int current = bytes[offset++];
                        // Letters map to 10 to 15: 'A' is 65 and 65 - 55 = 10, 'a' is 97 and 97 -
                        // 87 = 10.
                        if (current >= '0' && current <= '9') current -= '0';
                        else if (current >= 'A' && current <= 'F') current -= 55;
                        else if (current >= 'a' && current <= 'f') current -= 87;
                        else throw InvalidPixReply();
                        value = value * 16 + current;
                    }
                }
                if (value < 32 || value > 126 || builder.Length == 36)
                    throw InvalidPixReply();
                builder.Append((char)value);
            }
            // Reaching the end of the buffer without a closing quote rejects the reply.
            throw InvalidPixReply();
        }

        void SkipSpace()
        {
            while (offset < length && IsJsonSpace(bytes[offset])) offset++;
        }

        /// <summary>
        /// Skips whitespace and consumes one expected character if it is next; otherwise it leaves
        /// the position after the whitespace and returns false.
        /// </summary>
        bool Take(char expected)
        {
            SkipSpace();
            if (offset == length || bytes[offset] != expected) return false;
            offset++;
            return true;
        }

        void Require(char expected)
        {
            if (!Take(expected)) throw InvalidPixReply();
        }
    }

    /// <summary>
    /// One page of an account profile; NextCursor is null when no further page is given.
    /// </summary>
    internal sealed class AlphaProfilePage
    {
        internal AlphaProfilePage(Guid accountId, string displayName, long profileXp,
            List<AlphaOwnedUnit> ownedUnits, Guid? nextCursor)
        {
            AccountId = accountId;
            DisplayName = displayName;
            ProfileXp = profileXp;
            // Copies the incoming list, so later changes by the caller do not reach OwnedUnits; a
            // null list throws in the List constructor.
            OwnedUnits = new List<AlphaOwnedUnit>(ownedUnits).AsReadOnly();
            NextCursor = nextCursor;
        }

        internal Guid AccountId { get; private set; }
        internal string DisplayName { get; private set; }
        internal long ProfileXp { get; private set; }
        internal IReadOnlyList<AlphaOwnedUnit> OwnedUnits { get; private set; }
        internal Guid? NextCursor { get; private set; }
    }

    internal sealed class AlphaOwnedUnit
    {
        internal AlphaOwnedUnit(Guid instanceId, string definitionId,
            int definitionRevision, long xp)
        {
            InstanceId = instanceId;
            DefinitionId = definitionId;
            DefinitionRevision = definitionRevision;
            Xp = xp;
        }

        internal Guid InstanceId { get; private set; }
        internal string DefinitionId { get; private set; }
        internal int DefinitionRevision { get; private set; }
        internal long Xp { get; private set; }
    }

    /// <summary>
    /// Carries the HTTP status with which the profile API refused a request.
    /// </summary>
    internal sealed class AlphaProfileRejectedException : Exception
    {
        internal AlphaProfileRejectedException(HttpStatusCode status)
            : base("The Alpha profile API declined the request.")
        {
            Status = status;
        }

        internal HttpStatusCode Status { get; private set; }
    }

    /// <summary>
    /// Records whether automation was unlocked for one specific session and why.
    /// </summary>
    internal sealed class AutomationAccess
{
        readonly AlphaSession session; internal bool Unlocked { get; private set; }
        internal string Reason { get; private set; }
        internal AutomationAccess(AlphaSession session, bool unlocked, string reason){this.session=session;Unlocked=unlocked;Reason=reason;}
        /// <summary>
        /// True only for the exact session instance given at construction and only before that
        /// session expires.
        /// </summary>
        internal bool Matches(AlphaSession current){return ReferenceEquals(session,current)&&current.ExpiresAt>DateTimeOffset.UtcNow;}
}

    /// <summary>
    /// Authorization URL with its state value and the time after which the request is no longer
    /// used.
    /// </summary>
    internal sealed class BrowserRequest
    {
        internal BrowserRequest(Uri url, string state, DateTimeOffset expiresAt)
        {
            AuthorizationUrl = url;
            State = state;
            ExpiresAt = expiresAt;
        }

        internal Uri AuthorizationUrl { get; private set; }
        internal string State { get; private set; }
        internal DateTimeOffset ExpiresAt { get; private set; }
    }

    internal sealed partial class PublicD1AdmissionV2
    {
        /// <summary>
        /// Profile digests that BindFresh and BindRetained choose among by the admission's flags.
        /// </summary>
        const string Schema = "DALVEREX/ALPHA/D1-ADMISSION/2";
        const string P2EconomicProfile="0803DFDA5A6472B047558F7267549E1B22AB8A99784A693550365A6A376E5150";
const string KitsEconomicProfile="C0103A87FF7E35A7C7ECA2045EA752DB7A9A815D62D9520A4991528B6AA238A4";
const string EquipmentEconomicProfile="4EF95269F961E819C6753514B5AAE232B2CAC7ACF8F20F1FAEEFFB90B61E71C8";
        const string BalanceEconomicProfile="50E6E28274EF32F618A3F7BB9E95C6D0EA7045C3D3FE8FD384CC2BA70F8341DB";
/// <summary>
/// Maps floor 1 to ProfilePageSize onto WindPins[floor-1]; floor 0 or any floor above
/// ProfilePageSize throws.
/// </summary>
public static string WindProfile(int floor){if(floor<1||floor>ProfilePageSize)throw new ArgumentOutOfRangeException("floor");return WindPins[floor-1];}
    /// <summary>
    /// Position within a block of ten: 1 to 10 give themselves, 11 gives 1, 23 gives 3.
    /// </summary>
    static int LocalFloor(int index){return ((index-1)%10)+1;}
/// <summary>
/// True when both indices are in range and fall in the same block of ten, such as 12 and 19 but not
/// 10 and 11.
/// </summary>
static bool SameCampaign(int a,int b){return a>=1&&a<=ProfilePageSize&&b>=1&&b<=ProfilePageSize&&((a-1)/10)==((b-1)/10);}
    /// <summary>
    /// Indices 1 to 10 map to the wind path; later blocks of ten map to fire, water, light and
    /// dark. For example 23 is in 21 to 30 and gives ".../water/3".
    /// </summary>
    static string CampaignPath(int index){return index<=10?"/api/v1/alpha/d1-admission-v7/wind/"+index.ToString(CultureInfo.InvariantCulture):"/api/v1/alpha/d1-admission-v8/"+(index<=20?"fire":index<=30?"water":index<=40?"light":"dark")+"/"+LocalFloor(index).ToString(CultureInfo.InvariantCulture);}
    readonly int windFloor,windCleared;readonly int[] windActions;readonly bool balance;readonly int balanceActions;
    /// <summary>
    /// A floor is unlocked up to one past the cleared count within the admitted floor's block. With
    /// windFloor 12 and windCleared 3, floors 11 to 14 are unlocked and 11 to 13 are cleared.
    /// </summary>
    internal bool IsWindUnlocked(int floor){return SameCampaign(windFloor,floor)&&LocalFloor(floor)<=windCleared+1&&IsLive();}
    internal bool IsWindCleared(int floor){return SameCampaign(windFloor,floor)&&LocalFloor(floor)<=windCleared&&IsLive();}
    readonly AlphaSession session;
    readonly DateTimeOffset expiry;readonly bool startAllowed;readonly int p1Actions,p2Actions,kitsActions;readonly bool kits,equipment;readonly int equipmentActions;
    /// <summary>
    /// Optional arguments default to no equipment, balance or wind admission; windFloor 0 means no
    /// wind floor is admitted.
    /// </summary>
    private PublicD1AdmissionV2(AlphaSession session, DateTimeOffset expiry,
        bool startAllowed, int p1Actions, int p2Actions, int kitsActions, bool kits,
        int equipmentActions=0,bool equipment=false,
        int balanceActions = 0, bool balance = false,int windFloor=0,
        int windCleared=0,int[] windActions=null)
    {
        this.session=session;
        this.expiry=expiry;this.startAllowed=startAllowed;
        this.windFloor=windFloor;this.windCleared=windCleared;
        // Clones the action masks so the caller's array cannot change them later; with none given,
        // every floor's mask is zero.
        this.windActions=(int[])(windActions ?? new int[ProfilePageSize]).Clone();
        this.p1Actions=p1Actions;this.p2Actions=p2Actions;
this.kitsActions = kitsActions;this.kits = kits; this.equipment=equipment;this.equipmentActions=equipmentActions;this.balance=balance;this.balanceActions=balanceActions;
}

    /// <summary>
    /// Binds a new Start. The profile and mask are chosen in priority order wind floor, balance,
    /// equipment, kits, then P2, so a set windFloor wins over every flag. Returns null for an empty
    /// key, when Start is not allowed, or once expired.
    /// </summary>
    internal RequireEconomicPin BindFresh(Guid startKey)
{
        if (startKey==Guid.Empty || !startAllowed || !IsLive()) return null;
        return Bind(startKey, windFloor!=0?WindProfile(windFloor):balance?BalanceEconomicProfile:equipment?EquipmentEconomicProfile:kits?KitsEconomicProfile:P2EconomicProfile,
            windFloor!=0?windActions[windFloor-1]:balance?balanceActions:equipment?equipmentActions:kits?kitsActions:p2Actions,
            true);
    }

    /// <summary>
    /// Binds a delegate for a Start already made under originalProfileSha256, using the action mask
    /// recorded for that profile. Kits, equipment and balance profiles count only if their flag is
    /// set, wind pins only if a wind floor is set. No match gives mask 0 and a null result; the
    /// delegate never admits a new Start.
    /// </summary>
    internal RequireEconomicPin BindRetained(Guid startKey, string originalProfileSha256)
{
        int actions=originalProfileSha256==CombatProfile?p1Actions:
originalProfileSha256==P2EconomicProfile?p2Actions:
kits&&originalProfileSha256==KitsEconomicProfile?kitsActions:
equipment&&originalProfileSha256==EquipmentEconomicProfile?equipmentActions:
balance&&originalProfileSha256==BalanceEconomicProfile?balanceActions:
windFloor!=0&&Array.IndexOf(WindPins,originalProfileSha256)>=0?windActions[Array.IndexOf(WindPins,originalProfileSha256)]:0;
        if (startKey==Guid.Empty || actions==0 || !IsLive()) return null;
        return Bind(startKey, originalProfileSha256, actions,false);
    }

    /// <summary>
    /// Live only while both the admission expiry and the session expiry lie ahead.
    /// </summary>
    bool IsLive()
{
        var now=DateTimeOffset.UtcNow;
        return now<expiry && now<session.ExpiresAt;
}

    /// <summary>
    /// Returns a closure over this admission: every call re-checks account, owner identity, start
    /// key and liveness, so the delegate stops admitting once either expiry passes.
    /// </summary>
    RequireEconomicPin Bind(Guid startKey,string pin,int actions,bool allowStart)
{
        return delegate(Guid account, object owner, Guid start, EconomicAction action,
            Guid operation, Guid? battle)
        {
            if (account!=session.AccountId || owner!=session.ObservationOwner ||
                start!=startKey || !IsLive()) return null;
            // Start bypasses the action mask and depends only on allowStart, with the operation
            // equal to the start key and no battle.
            if (action==EconomicAction.Start)
{
                return allowStart && operation==startKey && !battle.HasValue?
                    pin:null;
            }
            // Other actions need their bit set in the mask, indexed by the enum's integer value
            // and limited to 1 to 4; for example a mask of 6 (binary 110) admits only values 1 and
            // 2.
            int bit=(int)action;
            if (bit<1 || bit>4 || (actions&(1<<bit))==0) return null;
            switch (action)
{
                case EconomicAction.RecoverStart:
return operation==startKey&&!battle.HasValue?pin:null;
                case EconomicAction.Command:
                case EconomicAction.RecoverCommand:
                    return operation!=Guid.Empty && operation!=startKey &&
                        battle.GetValueOrDefault()!=Guid.Empty?pin:null;
                case EconomicAction.History:
                    return operation==Guid.Empty &&
                        battle.GetValueOrDefault()!=Guid.Empty?pin:null;
                default:
                    return null;
            }
        };
    }

}

/// <summary>
/// Simpler admission that answers with CombatProfile whenever the action's bit is set in its mask
/// and the ids fit the action.
/// </summary>
sealed class PublicAdmission
    {
        readonly AlphaSession session;
        readonly DateTimeOffset expiry;
        readonly int actions;

        internal PublicAdmission(AlphaSession session, DateTimeOffset expiry, int actions)
        {
            this.session = session;
            this.expiry = expiry;
            this.actions = actions;
        }

        internal string Check(Guid account, object owner, Guid start,
            EconomicAction action, Guid operation, Guid? battle)
        {
            const string economicProfile =
                CombatProfile;
            // Unlike Bind, Start also goes through the mask; the action's value must index
            // AdmissionActions and its bit must be set in actions.
            if (account != session.AccountId || owner != session.ObservationOwner ||
                start == Guid.Empty || DateTimeOffset.UtcNow >= expiry ||
                (int)action < 0 || (int)action >= AdmissionActions.Length ||
                (actions & (1 << (int)action)) == 0)
            {
                return null;
            }
            // Start and recovery bind the operation to the start key with no battle; commands need
            // a distinct non-empty operation and a battle; History needs no operation but a
            // battle.
            switch (action)
{
                case EconomicAction.Start:
                case EconomicAction.RecoverStart:
                    return operation == start && !battle.HasValue ?
                        economicProfile : null;
                case EconomicAction.Command:
                case EconomicAction.RecoverCommand:
                    return operation != Guid.Empty && operation != start &&
                        battle.GetValueOrDefault() != Guid.Empty ?
                        economicProfile : null;
                case EconomicAction.History:
                    return operation == Guid.Empty &&
                        battle.GetValueOrDefault() != Guid.Empty ?
                        economicProfile : null;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// JSON body serialized with the member names below for the login start request.
    /// </summary>
    [DataContract]
    sealed class StartBody
    {
        [DataMember(Name = "redirectUri")] public string RedirectUri { get; set; }
        [DataMember(Name = "codeChallenge")] public string CodeChallenge { get; set; }
    }

    [DataContract]
    sealed class CompleteBody
    {
        [DataMember(Name = "state")] public string State { get; set; }
        [DataMember(Name = "authorizationCode")] public string AuthorizationCode { get; set; }
        [DataMember(Name = "codeVerifier")] public string CodeVerifier { get; set; }
        /// <summary>
        /// Left out of the serialized JSON when null, because EmitDefaultValue is false.
        /// </summary>
        [DataMember(Name = "inviteCode", EmitDefaultValue = false)] public string InviteCode { get; set; }
    }

    /// <summary>
    /// Authenticated session for one account at one service origin.
    /// </summary>
    internal sealed class AlphaSession
    {

        internal AlphaSession(Uri serviceOrigin, Guid accountId, string accessToken,
            DateTimeOffset expiresAt)
        {
            ServiceOrigin = serviceOrigin;
            AccountId = accountId;
            AccessToken = accessToken;
            ExpiresAt = expiresAt;
        }

        internal Uri ServiceOrigin { get; private set; }
        internal Guid AccountId { get; private set; }
        internal string AccessToken { get; private set; }
        internal DateTimeOffset ExpiresAt { get; private set; }
        /// <summary>
        /// A new object per session instance; admissions compare it by reference, so a re-created
        /// session with the same account counts as a different owner.
        /// </summary>
        internal object ObservationOwner { get; } = new object();
    }

    /// <summary>
    /// Carries the HTTP status with which the login API refused a request.
    /// </summary>
    internal sealed class AlphaLoginRejectedException : Exception
    {
        internal AlphaLoginRejectedException(HttpStatusCode status)
            : base("The Alpha login API declined the request.")
        {
            Status = status;
        }

        internal HttpStatusCode Status { get; private set; }
    }
}
}
