/*
 * Defines the immutable result and request types exchanged with the alpha service: founder package
 * shop data, scrolls, training, QA formation and profile data. Also holds a pinned-certificate TLS
 * check and a Windows browser sign-in wrapper. Most types are built through internal constructors
 * that clone incoming arrays and expose them as read-only lists, so later edits to the caller's
 * arrays do not reach them. Receipts and the shop keep a private copy of the raw response bytes
 * and hand them out only as fresh copies. AlphaScrollCatalog turns a hash-pinned JSON document
 * into a definition lookup, and the login class runs browser authorization before redeeming the
 * code through AlphaGoogleApiClient.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using IxlaLix.Tactics.Items;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// Reward counts are read from fixed positions of the b array. Only the commercial overload can
    /// set CanPurchase; the plain constructor always leaves it false.
    /// </summary>
    public sealed class AlphaFounderPackageOffer
    {
        public string ProductId { get; }
        public int AmountMinor { get; }
        public bool CanCreateTest { get; }
        public bool CanPurchase { get; }
        public int ElementalFive { get; }
        public int LightDark { get; }
        public int Gold { get; }
        public int Essence { get; }
        public int Aura { get; }
        public int Wings { get; }
        internal AlphaFounderPackageOffer(string id,int amount,bool can,int[] b){ProductId=id;AmountMinor=amount;CanCreateTest=can;ElementalFive=b[0];LightDark=b[1];Gold=b[2];Essence=b[3];Aura=b[5];Wings=b[6];}
        /// <summary>
        /// Chains to the plain constructor with CanCreateTest forced to false, then rejects
        /// commercial == false with ArgumentException. The can flag moves into CanPurchase instead,
        /// so (id, 500, true, b, true) yields CanCreateTest false and CanPurchase true.
        /// </summary>
        internal AlphaFounderPackageOffer(string id, int amount, bool can, int[] b, bool commercial) : this(id, amount, false, b) { if (!commercial) throw new ArgumentException("commercial"); CanPurchase = can; }
    }
    public sealed class AlphaFounderPackageOrder
    {
        public Guid PolicyId { get; }
        public Guid RequestKey { get; }
        public Guid OrderId { get; }
        public string ProductId { get; }
        public string State { get; }
        public DateTimeOffset? CreatedAt { get; }
        public string CopyAndPaste { get; }
        public DateTimeOffset? ExpiresAt { get; }
        public Guid? DeliveryId { get; }
        public IReadOnlyList<Guid> EquipmentItemIds { get; }
        /// <summary>
        /// createdAt is optional and defaults to null. ids must be non-null because it is cloned
        /// unconditionally.
        /// </summary>
        internal AlphaFounderPackageOrder(Guid policy, Guid key, Guid order, string product, string state, string code, DateTimeOffset? expiry, Guid? delivery, Guid[] ids, DateTimeOffset? createdAt = null)
        { CreatedAt = createdAt; PolicyId = policy; RequestKey = key; OrderId = order; ProductId = product; State = state; CopyAndPaste = code; ExpiresAt = expiry; DeliveryId = delivery;
            // Cloning before wrapping means later writes to the caller's ids array do not show
            // through EquipmentItemIds.
            EquipmentItemIds = Array.AsReadOnly((Guid[])ids.Clone()); }
    }
    public sealed class AlphaFounderPackageShop
    {
        /// <summary>
        /// Raw response bytes, cloned on the way in and on every read, so no caller holds a
        /// reference to this buffer.
        /// </summary>
        readonly byte[] original;
        public Guid AccountId { get; }
        public Guid PolicyId { get; }
        public IReadOnlyList<AlphaFounderPackageOffer> Offers { get; }
        public IReadOnlyList<AlphaFounderPackageOrder> Orders { get; }
        public bool IsCommercial { get; }
        public bool RealPaymentsEnabled { get; }
        public Guid? RequestedKey { get; }
        public int HistoryPage { get; }
        public bool HasMore { get; }
        /// <summary>
        /// Returns a new array on each call; changing the result never alters the stored bytes.
        /// </summary>
        internal byte[] CopyOriginal()
        {
            return (byte[])original.Clone();
        }
        /// <summary>
        /// offers, orders and wire are all cloned, and a null for any of them throws. The optional
        /// flags default to false, 0 or null when omitted.
        /// </summary>
        internal AlphaFounderPackageShop(Guid account,Guid policy,AlphaFounderPackageOffer[] offers,AlphaFounderPackageOrder[] orders,byte[] wire, bool commercial = false, bool enabled = false, Guid? requestedKey = null, int historyPage = 0, bool hasMore = false) { IsCommercial = commercial; RealPaymentsEnabled = enabled; RequestedKey = requestedKey; HistoryPage = historyPage; HasMore = hasMore; AccountId = account;PolicyId=policy;Offers=Array.AsReadOnly((AlphaFounderPackageOffer[])offers.Clone());Orders=Array.AsReadOnly((AlphaFounderPackageOrder[])orders.Clone());original=(byte[])wire.Clone(); }
    }
    public sealed class AlphaFounderPendingPurchase
    {
        public string ProductId { get; }
        public int AmountMinor { get; }
        public bool IsCommercial { get; }
        internal AlphaFounderPendingPurchase(string product, int amount, bool commercial = false) { ProductId=product; AmountMinor=amount; IsCommercial=commercial; }
    }
    internal sealed class PixQaOrderReply
    {
        internal const string Offer="synthetic-pix-witness";
        /// <summary>
        /// ProductId and Revision ignore constructor input: they always report the Offer constant
        /// and 1.
        /// </summary>
        internal Guid OrderId{get;}internal string ProductId=>Offer;internal int Revision=>1;internal string State{get;}internal Guid? OperationId{get;}internal Guid? ItemId{get;}
        internal PixQaOrderReply(Guid orderId,string state,Guid? operationId,Guid? itemId){OrderId=orderId;State=state;OperationId=operationId;ItemId=itemId;}
    }
    public sealed class AlphaScrollBalance
    {
        internal AlphaScrollBalance(string definition, long count, Guid? first){DefinitionId=definition;AvailableCount=count;FirstAvailableItemId=first;}
        public string DefinitionId { get; }
        public long AvailableCount { get; }
        public Guid? FirstAvailableItemId { get; }
    }
    public sealed class AlphaScrollInventory
    {
        /// <summary>
        /// items is cloned before wrapping, so the inventory's Items list is detached from the
        /// caller's array.
        /// </summary>
        internal AlphaScrollInventory(Guid account,int misses,AlphaScrollBalance[] items){AccountId=account;LightDarkMisses=misses;Items=Array.AsReadOnly((AlphaScrollBalance[])items.Clone());}
        public Guid AccountId { get; }
        public int LightDarkMisses { get; }
        public IReadOnlyList<AlphaScrollBalance> Items { get; }
    }
    public sealed class AlphaScrollUnit
    {
        internal AlphaScrollUnit(Guid instance,AlphaScrollDefinition definition){InstanceId=instance;Definition=definition;}
        public Guid InstanceId { get; }
        public AlphaScrollDefinition Definition { get; }
    }
    public sealed class AlphaScrollDefinition
    {
        internal AlphaScrollDefinition(string id,int revision,string source,string kit,string name,string element,int rarity)
        { DefinitionId=id;Revision=revision;SourceSha256=source;KitId=kit;DisplayName=name;Element=element;Rarity=rarity; }
        public string DefinitionId { get; }
        public int Revision { get; }
        public string SourceSha256 { get; }
        public string KitId { get; }
        public string DisplayName { get; }
        public string Element { get; }
        public int Rarity { get; }
    }
    public sealed class AlphaScrollReceipt
    {
        readonly byte[] original;
        /// <summary>
        /// Copies only the first length bytes of bytes, so a larger reused buffer can be passed in.
        /// A length beyond the buffer's size makes Buffer.BlockCopy throw ArgumentException.
        /// </summary>
        internal AlphaScrollReceipt(byte[] bytes,int length,AlphaScrollOutcome outcome,Guid? operation,AlphaScrollUnit unit,int? before,int? after,bool hard){original=new byte[length];Buffer.BlockCopy(bytes,0,original,0,length);Outcome=outcome;OperationId=operation;Unit=unit;LightDarkPityBefore=before;LightDarkPityAfter=after;HardPityApplied=hard;}
        public AlphaScrollOutcome Outcome { get; }
        public Guid? OperationId { get; }
        public AlphaScrollUnit Unit { get; }
        public int? LightDarkPityBefore { get; }
        public int? LightDarkPityAfter { get; }
        public bool HardPityApplied { get; }
        internal byte[] CopyOriginal(){return (byte[])original.Clone();}
    }
    internal readonly struct AlphaScrollRequest
    {
        /// <summary>
        /// Rejects an empty subject or a definition id that
        /// AlphaGoogleApiClient.IsAlphaScrollDefinition does not accept, before any field is set.
        /// </summary>
        internal AlphaScrollRequest(Guid subject,string definition){if(subject==Guid.Empty||!AlphaGoogleApiClient.IsAlphaScrollDefinition(definition))throw new ArgumentException("Invalid scroll.");Subject=subject;DefinitionId=definition;}
        internal Guid Subject{get;}
        internal string DefinitionId{get;}
        /// <summary>
        /// Example: a subject formatted with "D" (lowercase hex with hyphens) becomes
        /// "/&lt;subject&gt;/use".
        /// </summary>
        internal string Route=>"/"+Subject.ToString("D")+"/use";
    }
    public sealed class AlphaScrollCatalog
    {
        /// <summary>
        /// Uppercase hex SHA-256 that Load compares against the catalog bytes. BitConverter output
        /// with dashes removed is uppercase, so the comparison only matches uppercase text.
        /// </summary>
        internal const string Pin="20B3AF223548E1AF04AC1B1E50806BD0A7118E3E4F2F18CD9C1B3307873B6CDA";
        readonly Dictionary<string,AlphaScrollDefinition> definitions;
        AlphaScrollCatalog(Dictionary<string,AlphaScrollDefinition> values){definitions=values;}
        /// <summary>
        /// Returns null when id is null, unknown, or stored under a different revision; an exact id
        /// and revision match is required.
        /// </summary>
        public AlphaScrollDefinition Find(string id,int revision){AlphaScrollDefinition item;return id!=null&&definitions.TryGetValue(id,out item)&&item.Revision==revision?item:null;}
        public static AlphaScrollCatalog Load(byte[] source)
        {
            // The length check runs before hashing. Parsing uses a private clone, so changes to
            // source after the check cannot affect what is read.
            if(source==null||source.Length!=82594)throw new InvalidDataException("Invalid playable catalog.");var bytes=(byte[])source.Clone();
            using(var hash=SHA256.Create())if(BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","")!=Pin)throw new InvalidDataException("Invalid playable catalog.");
            // Quotas cap nesting depth and array and string sizes at the file length, bounding
            // what the JSON reader will accept.
            var quotas=new XmlDictionaryReaderQuotas{MaxDepth=16,MaxArrayLength=82594,MaxStringContentLength=82594};
            // UTF8Encoding(false, true) throws on invalid byte sequences instead of substituting
            // replacement characters.
            using(var reader=JsonReaderWriterFactory.CreateJsonReader(bytes,0,bytes.Length,new UTF8Encoding(false,true),quotas,null)){
                // JsonReaderWriterFactory presents the JSON as XML, so the "definitions" member
                // becomes a child element. Exactly 69 entries are required.
                var rows=XElement.Load(reader).Element("definitions").Elements().ToArray();if(rows.Length!=69)throw new InvalidDataException("Invalid playable catalog.");
                var result=new Dictionary<string,AlphaScrollDefinition>(StringComparer.Ordinal);
                // Each field is read by element name, and numbers are parsed with the invariant
                // culture so local settings do not change the result.
                foreach(var row in rows){var id=row.Element("definitionId").Value;var item=new AlphaScrollDefinition(id,int.Parse(row.Element("definitionRevision").Value,CultureInfo.InvariantCulture),row.Element("sourceSha256").Value,row.Element("kitId").Value,row.Element("displayName").Value,row.Element("element").Value,int.Parse(row.Element("rarity").Value,CultureInfo.InvariantCulture));
                    // A revision other than 1 or a repeated definitionId (TryAdd returns false)
                    // rejects the whole catalog, not just that row.
                    if(item.Revision!=1||!result.TryAdd(id,item))throw new InvalidDataException("Invalid playable catalog.");}
                return new AlphaScrollCatalog(result);
            }
        }
    }
    public sealed class AlphaTrainingInventory
    {
        /// <summary>
        /// victories is cloned, so UnclaimedBattleIds stays fixed even if the caller reuses its
        /// array.
        /// </summary>
        internal AlphaTrainingInventory(Guid account,long available,Guid? firstItem,Guid[] victories,bool more){AccountId=account;AvailableCount=available;FirstAvailableItemId=firstItem;UnclaimedBattleIds=Array.AsReadOnly((Guid[])victories.Clone());HasMore=more;}
        public Guid AccountId { get; }
        public long AvailableCount { get; }
        public Guid? FirstAvailableItemId { get; }
        public IReadOnlyList<Guid> UnclaimedBattleIds { get; }
        public bool HasMore { get; }
    }
    public sealed class AlphaTrainingReceipt
    {
        readonly byte[] original;
        /// <summary>
        /// Same pattern as the scroll receipt: keeps only the first length bytes of buffer and
        /// clones items.
        /// </summary>
        internal AlphaTrainingReceipt(byte[] buffer,int length,Guid? operation,Guid[] items,int xpDelta,AlphaTrainingOutcome outcome)
        {original=new byte[length];Buffer.BlockCopy(buffer,0,original,0,length);OperationId=operation;ItemIds=Array.AsReadOnly((Guid[])items.Clone());ExperienceDelta=xpDelta;Outcome=outcome;}
        public Guid? OperationId { get; }
        public IReadOnlyList<Guid> ItemIds { get; }
        public int ExperienceDelta { get; }
        public AlphaTrainingOutcome Outcome { get; }
        internal byte[] CopyOriginal(){return (byte[])original.Clone();}
    }
    internal readonly struct AlphaTrainingRequest
    {
        /// <summary>
        /// unit == Guid.Empty is false for a null unit, so null passes. A supplied unit must be
        /// non-empty and differ from subject.
        /// </summary>
        internal AlphaTrainingRequest(Guid subject,Guid? unit=null){if(subject==Guid.Empty||unit==Guid.Empty||(unit.HasValue&&unit.Value==subject))throw new ArgumentException("Invalid training target.");Subject=subject;Unit=unit;}
        internal Guid Subject{get;}internal Guid? Unit{get;}
        /// <summary>
        /// With no unit the route is "/claims/&lt;subject&gt;"; with a unit it is
        /// "/&lt;subject&gt;/use/&lt;unit&gt;", both using "D" formatting.
        /// </summary>
        internal string Route=>!Unit.HasValue?"/claims/"+Subject.ToString("D"):"/"+Subject.ToString("D")+"/use/"+Unit.Value.ToString("D");
    }
    public readonly struct AlphaQaFormationSlot
    {
        public AlphaQaFormationSlot(int slotIndex,Guid unitInstanceId){SlotIndex=slotIndex;UnitInstanceId=unitInstanceId;}
        public int SlotIndex { get; }
        public Guid UnitInstanceId { get; }
    }
    public sealed class AlphaQaFormationSnapshot
    {
        /// <summary>
        /// observationOwner defaults to null. Selection stores the list reference exactly as
        /// passed.
        /// </summary>
        internal AlphaQaFormationSnapshot(long version,IReadOnlyList<AlphaQaFormationSlot> selection,object observationOwner=null){ObservationOwner=observationOwner;Version=version;Selection=selection;}
        internal object ObservationOwner{get;}
        public long Version { get; }
        public IReadOnlyList<AlphaQaFormationSlot> Selection { get; }
    }
    public sealed class AlphaGoogleQaException : Exception
    {
        /// <summary>
        /// The message depends only on requiresReconciliation. Response fields are copied into a
        /// new ordinal-keyed dictionary and wrapped read-only, while a null argument stays null.
        /// </summary>
        internal AlphaGoogleQaException(HttpStatusCode? status,bool requiresReconciliation,IReadOnlyDictionary<string,string> responseFields=null):base(requiresReconciliation?"Alpha operation requires reconciliation.":"Alpha request declined.")
        { Status=status;RequiresReconciliation=requiresReconciliation;ResponseFields=responseFields==null?null:new ReadOnlyDictionary<string,string>(new Dictionary<string,string>(responseFields,StringComparer.Ordinal)); }
        public HttpStatusCode? Status { get; }
        public IReadOnlyDictionary<string,string> ResponseFields { get; }
        public bool RequiresReconciliation { get; }
    }
    public sealed class AlphaGoogleQaProfile
    {
        /// <summary>
        /// Builds one AlphaGoogleQaUnit per owned unit in page order and carries NextCursor through
        /// for fetching the next page.
        /// </summary>
        internal AlphaGoogleQaProfile(AlphaGoogleApiClient.AlphaProfilePage profile,object observationOwner=null)
        {
            ObservationOwner=observationOwner;AccountId=profile.AccountId;DisplayName=profile.DisplayName;ProfileXp=profile.ProfileXp;
            var units=new List<AlphaGoogleQaUnit>(profile.OwnedUnits.Count);foreach(var unit in profile.OwnedUnits)units.Add(new AlphaGoogleQaUnit(unit));
            OwnedUnits=units.AsReadOnly();NextCursor=profile.NextCursor;
        }
        internal object ObservationOwner{get;}
        public Guid AccountId { get; }
        public string DisplayName { get; }
        public long ProfileXp { get; }
        public IReadOnlyList<AlphaGoogleQaUnit> OwnedUnits { get; }
        public Guid? NextCursor { get; }
    }
    public sealed class AlphaGoogleQaUnit
    {
        internal AlphaGoogleQaUnit(AlphaGoogleApiClient.AlphaOwnedUnit unit){InstanceId=unit.InstanceId;DefinitionId=unit.DefinitionId;DefinitionRevision=unit.DefinitionRevision;Xp=unit.Xp;}
        public Guid InstanceId { get; }
        public string DefinitionId { get; }
        public int DefinitionRevision { get; }
        public long Xp { get; }
    }

    internal sealed class AlphaGoogleQaTlsTrust
    {
        /// <summary>
        /// Standard object identifier of the TLS server-authentication extended key usage.
        /// </summary>
        const string ServerAuthentication="1.3.6.1.5.5.7.3.1";
        readonly Uri origin;readonly byte[] rootDer;readonly string rootSha256;readonly string leafSha256;
        internal AlphaGoogleQaTlsTrust(Uri approvedOrigin,byte[] approvedRootDer,string approvedRootSha256,string approvedLeafSha256)
        {
            // The origin must be a bare HTTPS root: absolute, with a host, no user info, path
            // exactly "/", and no query or fragment.
            if(approvedOrigin==null||!approvedOrigin.IsAbsoluteUri||approvedOrigin.Scheme!=Uri.UriSchemeHttps||approvedOrigin.Host.Length==0||approvedOrigin.UserInfo.Length!=0||approvedOrigin.AbsolutePath!="/"||approvedOrigin.Query.Length!=0||approvedOrigin.Fragment.Length!=0)throw new ArgumentException("QA TLS requires an explicit HTTPS origin.");
            // The root certificate must be 1 to 16384 bytes, and both pins must be 64 uppercase
            // hex characters.
            if(approvedRootDer==null||approvedRootDer.Length==0||approvedRootDer.Length>16384||!IsSha256(approvedRootSha256)||!IsSha256(approvedLeafSha256))throw new ArgumentException("QA TLS requires the reviewed root and leaf pins.");
            // The root bytes are cloned first, then checked against the root pin, so the stored
            // copy is the one that was verified.
            rootDer=(byte[])approvedRootDer.Clone();if(!Matches(rootDer,approvedRootSha256))throw new ArgumentException("QA TLS root pin mismatch.");
            rootSha256=approvedRootSha256;leafSha256=approvedLeafSha256;origin=approvedOrigin;
        }
        internal bool AllowsDestination(Uri target)
        {
            // Only scheme, IDN host and port are compared with the origin, so any path or query on
            // the same host and port is allowed.
            return target!=null&&target.IsAbsoluteUri&&target.Scheme==Uri.UriSchemeHttps&&target.IdnHost==origin.IdnHost&&target.Port==origin.Port&&target.UserInfo.Length==0;
        }
        internal bool Validate(X509Certificate2 leaf,X509Chain platformChain,SslPolicyErrors errors)
        {
            // Any policy error other than RemoteCertificateChainErrors, such as a name mismatch or
            // a missing certificate, rejects at once.
            if(leaf==null||(errors&~SslPolicyErrors.RemoteCertificateChainErrors)!=0)return false;
            // Chain errors are tolerated only when the platform chain reports statuses and every
            // status is within UntrustedRoot or PartialChain. That is the case where the pinned
            // root is absent from the system store.
            if(errors!=SslPolicyErrors.None&&(platformChain==null||platformChain.ChainStatus.Length==0||!OnlyStatuses(platformChain,X509ChainStatusFlags.UntrustedRoot|X509ChainStatusFlags.PartialChain)))return false;
            try{var usage=leaf.Extensions["2.5.29.37"];
                if(!Matches(leaf.RawData,leafSha256)||usage==null||!new X509EnhancedKeyUsageExtension(usage,usage.Critical).EnhancedKeyUsages.Cast<Oid>().Any(oid=>oid.Value==ServerAuthentication))return false;
                // The pinned root is supplied through ExtraStore and server authentication is
                // required as the application policy. Revocation is not checked.
                using(var pinnedRoot=new X509Certificate2(rootDer))using(var custom=new X509Chain()){
                    custom.ChainPolicy.ExtraStore.Add(pinnedRoot);custom.ChainPolicy.ApplicationPolicy.Add(new Oid(ServerAuthentication));
                    custom.ChainPolicy.VerificationFlags=X509VerificationFlags.NoFlag;custom.ChainPolicy.RevocationMode=X509RevocationMode.NoCheck;
                    // The built chain must be exactly two elements, leaf then root, each matching
                    // its pin. A failed build with no status is rejected.
                    var built=custom.Build(leaf);if(custom.ChainElements.Count!=2||!Matches(custom.ChainElements[0].Certificate.RawData,leafSha256)||!Matches(custom.ChainElements[1].Certificate.RawData,rootSha256)||(!built&&custom.ChainStatus.Length==0))return false;
                    // UntrustedRoot is the only status accepted, both on the whole chain and on
                    // every element, because the pinned root is not installed as trusted.
                    return OnlyStatuses(custom,X509ChainStatusFlags.UntrustedRoot)&&!custom.ChainElements.Cast<X509ChainElement>().Any(element=>element.ChainElementStatus.Any(status=>(status.Status&~X509ChainStatusFlags.UntrustedRoot)!=0));
                }
            }catch(CryptographicException){return false;}
        }
        static bool OnlyStatuses(X509Chain chain,X509ChainStatusFlags allowed)
        {
            return chain.ChainStatus.All(status=>(status.Status&~allowed)==0);
        }
        static bool IsSha256(string value)
        {
            // Only digits and uppercase A to F pass, so lowercase pins are rejected at
            // construction.
            return value!=null&&value.Length==64&&value.All(c=>(c>='0'&&c<='9')||(c>='A'&&c<='F'));
        }
        /// <summary>
        /// Ordinal comparison of uppercase hex, matching the format IsSha256 enforces.
        /// </summary>
        static bool Matches(byte[] bytes,string pin){using(var hash=SHA256.Create())return StringComparer.Ordinal.Equals(BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-",""),pin);}
    }

    internal sealed class AlphaGoogleWindowsLogin
    {
        /// <summary>
        /// running is 0 when idle and 1 while a sign-in is active on this instance.
        /// </summary>
        readonly GoogleWindowsAuthorization browser;int running;
        internal AlphaGoogleWindowsLogin():this(new GoogleWindowsAuthorization()){}
        internal AlphaGoogleWindowsLogin(GoogleWindowsAuthorization browser){this.browser=browser??throw new ArgumentNullException(nameof(browser));}
        internal async Task<AlphaGoogleApiClient.AlphaSession> SignInAsync(Uri origin,string inviteCode,CancellationToken cancellationToken)
        {
            // This overload creates its own client for origin and disposes it once sign-in
            // finishes or fails.
            using(var api=new AlphaGoogleApiClient(origin))return await SignInAsync(api,inviteCode,cancellationToken);
        }
        internal async Task<AlphaGoogleApiClient.AlphaSession> SignInAsync(AlphaGoogleApiClient api,string inviteCode,CancellationToken cancellationToken,Action beforeRedeem=null)
        {
            if(api==null)throw new ArgumentNullException(nameof(api));
            cancellationToken.ThrowIfCancellationRequested();
            // Exchange returns the previous value, so a second concurrent caller throws here.
            // Because this happens before the try block, the first caller's flag stays set.
            if(Interlocked.Exchange(ref running,1)!=0)throw new InvalidOperationException("Alpha login is already in progress.");
            // The finally block resets running on success, failure or cancellation, allowing the
            // next sign-in.
            try
            {
                // The browser helper invokes this callback with its redirect URI and challenge.
                // The callback asks the API to start the flow and passes the authorization URL,
                // state and expiry back.
                var authorization=await browser.AuthorizeAsync(async(redirect,challenge,token)=>
                {var request=await api.StartAsync(new Uri(redirect,UriKind.Absolute),challenge,token);return new GoogleWindowsAuthorizationStart(request.AuthorizationUrl.AbsoluteUri,request.State,request.ExpiresAt);},cancellationToken);
                // Cancellation is checked again after the browser returns, so no redeem is
                // attempted for a cancelled login.
                cancellationToken.ThrowIfCancellationRequested();
                // beforeRedeem runs after authorization succeeds and before the code is exchanged
                // for a session.
                beforeRedeem?.Invoke();
                return await api.CompleteAsync(authorization.State,authorization.AuthorizationCode,authorization.CodeVerifier,inviteCode,cancellationToken);
            }
            finally{Volatile.Write(ref running,0);}
        }
    }
}
