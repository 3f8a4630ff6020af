/*
 * Checks parsed JSON trees against the fixed message shapes of the F02 online PvE protocol, then
 * reads checked values into typed results. Validate is the entry point: it takes a root node and
 * the expected F02WireKind, and works through an explicit stack of node and kind pairs. Each case
 * checks its own scalar fields with the small helpers above it and pushes nested objects with
 * their own kinds. Union kinds (Fact, ClientIntent) read the "kind" field and push the same node
 * again under the concrete kind. The accessors at the end convert node text into Guid, long, int
 * and combat enums.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Combat=IxlaLix.Tactics.Combat;
namespace IxlaLix.Tactics.OnlinePve02.Client
{
    internal static partial class F02ClientWire
    {
        /// <summary>
        /// Every check in this class hands its pass/fail condition to F02ClientJson.Need, so what a
        /// failed check does is decided there.
        /// </summary>
        private static void Need(bool value) { F02ClientJson.Need(value); }
        /// <summary>An object node whose key set is exactly the names given.</summary>
        internal static void Object(F02JsonValue n,params string[] names){ Need(n.Kind==F02JsonKind.Object&&n.Fields.Count==names.Length&&names.All(n.Fields.ContainsKey)); }
        /// <summary>
        /// Length is counted in code points rather than UTF-16 chars: a high surrogate skips the
        /// char after it, so a surrogate pair counts once. For example, "a" followed by one emoji
        /// is 3 chars but counts as 2 against minimum and maximum.
        /// </summary>
        private static void String(F02JsonValue n,int minimum,int maximum){ Need(n.Kind==F02JsonKind.String); int c=0; for(int i=0;i<n.Lexical.Length;i++){ if(char.IsHighSurrogate(n.Lexical[i])) i++; c++; } Need(c>=minimum&&c<=maximum); }
        /// <summary>
        /// The lexical text goes to long.Parse after the kind check, so a fraction, an exponent or
        /// a value outside the long range makes the parse throw before the range test. Bool checks
        /// only the node kind, never which literal it holds.
        /// </summary>
        private static void Number(F02JsonValue n,long minimum,long maximum){ Need(n.Kind==F02JsonKind.Number); var v=long.Parse(n.Lexical,NumberStyles.Integer,CultureInfo.InvariantCulture); Need(v>=minimum&&v<=maximum);} private static void Bool(F02JsonValue n)=>Need(n.Kind==F02JsonKind.Boolean);
        /// <summary>
        /// The round-trip comparison with id.ToString("D"), which writes lowercase hex, accepts
        /// only the canonical lowercase hyphenated form. Uppercase hex and the all-zero Guid are
        /// both rejected, even though TryParseExact alone would accept uppercase.
        /// </summary>
        private static void Uuid(F02JsonValue n){ String(n,36,36); Guid id; Need(Guid.TryParseExact(n.Lexical,"D",out id)&&id!=Guid.Empty&&StringComparer.Ordinal.Equals(n.Lexical,id.ToString("D"))); }
        /// <summary>
        /// Only uppercase hex digits are accepted, the opposite of the lowercase rule for UUIDs.
        /// For example, a 64-char digest containing "a" fails.
        /// </summary>
        private static void Hash(F02JsonValue n){ String(n,64,64); Need(n.Lexical.All(c=>(c>='0'&&c<='9')||(c>='A'&&c<='F'))); }
        /// <summary>
        /// Checks an integer carried as a JSON string: 1 to 19 ASCII digits, with no leading zero
        /// unless the whole value is "0". "007" fails and "0" passes only when positive is false.
        /// Some 19-digit strings exceed long.MaxValue, so TryParse is the final range guard.
        /// </summary>
        private static void Decimal(F02JsonValue n,bool positive){ String(n,1,19); Need(n.Lexical.All(c=>c>='0'&&c<='9')&&(n.Lexical.Length==1||n.Lexical[0]!='0')); long v; Need(long.TryParse(n.Lexical,NumberStyles.None,CultureInfo.InvariantCulture,out v)&&v>=(positive?1L:0L)); }
        private static void Array(F02JsonValue n,int minimum,int maximum){ Need(n.Kind==F02JsonKind.Array&&n.Items.Count>=minimum&&n.Items.Count<=maximum); }
        /// <summary>
        /// The "$value" key means the items are themselves strings; any other key means each item
        /// must be an object whose value at that key is a string. Duplicates are found by ordinal
        /// comparison. Because Uuid accepts only canonical lowercase, string uniqueness matches
        /// Guid uniqueness for UUID lists.
        /// </summary>
        private static void Unique(F02JsonValue n,string key){ var seen=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal); foreach(var item in n.Items){ F02JsonValue v=item; if(key!="$value"){ Need(item.Kind==F02JsonKind.Object&&item.Fields.ContainsKey(key)); v=item[key]; } Need(v.Kind==F02JsonKind.String&&seen.Add(v.Lexical)); } }
        /// <summary>
        /// Uses an explicit stack instead of recursion, so deep or long payloads do not grow the
        /// call stack. A parent's inline checks always run before any of its pushed children are
        /// popped. Children are popped in last-in, first-out order, which affects only which
        /// failure is reported first.
        /// </summary>
        internal static void Validate(F02JsonValue root,F02WireKind kind){
            var stack=new System.Collections.Generic.Stack<System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>>();
            stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(root,kind));
            while(stack.Count>0){
                var entry=stack.Pop();
                var n=entry.Key;
                var currentKind=entry.Value;
                switch(currentKind){
                    // The stage list is only a bounded array; each element is checked later as a
                    // Stage.
                    case F02WireKind.Stages:Array(n,0,65536); foreach(var nested in n.Items) stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(nested,F02WireKind.Stage)); break;
                    case F02WireKind.Uuid:Uuid(n);break;
                    case F02WireKind.Sha256:Hash(n);break;
                    // Allows 0 up to 2^53−1, keeping state versions within the range of integers a
                    // double holds exactly.
                    case F02WireKind.Version:Number(n,0L,9007199254740991L);break;
                    // Activation versions travel as decimal strings and must be at least 1;
                    // ExactInt64Decimal below allows 0.
                    case F02WireKind.ActivationVersion:Decimal(n,true);break;
                    case F02WireKind.ExactInt64Decimal:Decimal(n,false);break;
                    case F02WireKind.Facing:String(n,0,4096); Need(new[]{"North","East","South","West"}.Contains(n.Lexical,StringComparer.Ordinal));break;
                    // The intent is pushed as ClientIntent, so its "kind" chooses which intent
                    // shape is checked next.
                    case F02WireKind.Command:Object(n,"commandId","expectedStateVersion","expectedActivationVersion","actorEntityId","intent");stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["commandId"],F02WireKind.Uuid));stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["expectedStateVersion"],F02WireKind.Version));stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["expectedActivationVersion"],F02WireKind.ActivationVersion));stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["actorEntityId"],F02WireKind.Uuid));stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["intent"],F02WireKind.ClientIntent));break;
                    // Number runs before each long.Parse so the parse always sees an integer in
                    // int range; the protocol version must then be exactly 3. unitInstanceIds must
                    // hold exactly two distinct strings, and each one is then pushed for the full
                    // UUID check.
                    case F02WireKind.Start:Object(n,"protocolVersion","stageId","stageRevision","definitionSha256","unitInstanceIds","locale"); Number(n["protocolVersion"],int.MinValue,int.MaxValue);Need(long.Parse(n["protocolVersion"].Lexical,CultureInfo.InvariantCulture)==3L);String(n["stageId"],1,256);Number(n["stageRevision"],1,int.MaxValue);stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["definitionSha256"],F02WireKind.Sha256));Array(n["unitInstanceIds"],2,2);Unique(n["unitInstanceIds"],"$value");foreach(var id in n["unitInstanceIds"].Items)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(id,F02WireKind.Uuid));String(n["locale"],0,4096);Need(new[]{"pt-BR","en","zh-CN"}.Contains(n["locale"].Lexical,StringComparer.Ordinal));break;
                    // The feature flags are fixed: dynamicInitiative must be true and the other
                    // three must be false, with Bool confirming the node kind before its literal
                    // is compared. enabledCommands may list only the four command names, each at
                    // most once.
                    case F02WireKind.Capabilities:Object(n,"definitionVersion","definitionSha256","dynamicInitiative","periodicStatuses","elementalAffinity","cooldownsSupported","enabledCommands","enabledAbilityIds","enabledStatusIds");Number(n["definitionVersion"],1,int.MaxValue);stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["definitionSha256"],F02WireKind.Sha256));Bool(n["dynamicInitiative"]);Need(n["dynamicInitiative"].Lexical=="true");Bool(n["periodicStatuses"]);Need(n["periodicStatuses"].Lexical=="false");Bool(n["elementalAffinity"]);Need(n["elementalAffinity"].Lexical=="false");Bool(n["cooldownsSupported"]);Need(n["cooldownsSupported"].Lexical=="false");Array(n["enabledCommands"],0,65536);Unique(n["enabledCommands"],"$value");foreach(var c in n["enabledCommands"].Items){String(c,0,4096);Need(new[]{"Move","BasicAttack","UseAbility","EndTurn"}.Contains(c.Lexical,StringComparer.Ordinal));}Array(n["enabledAbilityIds"],0,65536);Unique(n["enabledAbilityIds"],"$value");foreach(var a in n["enabledAbilityIds"].Items)String(a,1,256);Array(n["enabledStatusIds"],0,65536);Unique(n["enabledStatusIds"],"$value");foreach(var s in n["enabledStatusIds"].Items)String(s,1,256);break;
                    // protocolVersion must equal 3 as in Start; capabilities are checked later as
                    // their own node.
                    case F02WireKind.Stage:Object(n,"id","revision","protocolVersion","rulesetVersion","capabilities","available");String(n["id"],1,256);Number(n["revision"],1,int.MaxValue);Number(n["protocolVersion"],int.MinValue,int.MaxValue);Need(long.Parse(n["protocolVersion"].Lexical,CultureInfo.InvariantCulture)==3L);String(n["rulesetVersion"],1,256);stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["capabilities"],F02WireKind.Capabilities));Bool(n["available"]);break;
                    // Fields are checked inline rather than pushed. ownedUnitInstanceId may be
                    // null, and kernelUnitId may be any string up to 4096 code points, including
                    // empty.
                    case F02WireKind.Binding:Object(n,"entityId","ownedUnitInstanceId","kernelUnitId","team","controller");Uuid(n["entityId"]);if(!n["ownedUnitInstanceId"].IsNull)Uuid(n["ownedUnitInstanceId"]);String(n["kernelUnitId"],0,4096);String(n["team"],0,4096);Need(new[]{"Player","Enemy"}.Contains(n["team"].Lexical,StringComparer.Ordinal));String(n["controller"],0,4096);Need(new[]{"Account","ServerNpc"}.Contains(n["controller"].Lexical,StringComparer.Ordinal));break;
                    // Only one status id, "status.root", is accepted, and it must have at least
                    // one remaining own activation.
                    case F02WireKind.RootStatus:Object(n,"id","sourceEntityId","sourceAbilityId","targetEntityId","remainingOwnActivations");String(n["id"],0,4096);Need(n["id"].Lexical=="status.root");Uuid(n["sourceEntityId"]);String(n["sourceAbilityId"],0,4096);Uuid(n["targetEntityId"]);Number(n["remainingOwnActivations"],1,int.MaxValue);break;
                    // Coordinates, hp and mp must be non-negative, and maxHp must be at least 1.
                    // root is checked as a RootStatus only when it is not null.
                    case F02WireKind.Unit:Object(n,"entityId","team","x","z","facing","hp","maxHp","mp","maxMp","isAlive","abilityIds","root");Uuid(n["entityId"]);String(n["team"],0,4096);Need(new[]{"Player","Enemy"}.Contains(n["team"].Lexical,StringComparer.Ordinal));Number(n["x"],0,int.MaxValue);Number(n["z"],0,int.MaxValue);String(n["facing"],0,4096);Need(new[]{"North","East","South","West"}.Contains(n["facing"].Lexical,StringComparer.Ordinal));Number(n["hp"],0,int.MaxValue);Number(n["maxHp"],1,int.MaxValue);Number(n["mp"],0,int.MaxValue);Number(n["maxMp"],0,int.MaxValue);Bool(n["isAlive"]);Array(n["abilityIds"],0,65536);Unique(n["abilityIds"],"$value");foreach(var a in n["abilityIds"].Items)String(a,0,4096);if(!n["root"].IsNull)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["root"],F02WireKind.RootStatus));break;
                    // The gauge uses fixed-point fractions with constant denominators:
                    // chargeDenominator must be 100000, threshold 100 and rateDenominator 100. The
                    // numerators are decimal strings of at least 0, so they can exceed int range.
                    // readyAtTick may be null, and modifierPercent may be any int, including
                    // negative values.
                    case F02WireKind.Gauge:Object(n,"entityId","chargeNumerator","chargeDenominator","threshold","rawRateNumerator","effectiveRateNumerator","rateDenominator","isReady","readyAtTick","modifierPercent","remainingOwnActivations");Uuid(n["entityId"]);Decimal(n["chargeNumerator"],false);Number(n["chargeDenominator"],int.MinValue,int.MaxValue);Need(long.Parse(n["chargeDenominator"].Lexical,CultureInfo.InvariantCulture)==100000L);Number(n["threshold"],int.MinValue,int.MaxValue);Need(long.Parse(n["threshold"].Lexical,CultureInfo.InvariantCulture)==100L);Decimal(n["rawRateNumerator"],false);Decimal(n["effectiveRateNumerator"],false);Number(n["rateDenominator"],int.MinValue,int.MaxValue);Need(long.Parse(n["rateDenominator"].Lexical,CultureInfo.InvariantCulture)==100L);Bool(n["isReady"]);if(!n["readyAtTick"].IsNull)Decimal(n["readyAtTick"],false);Number(n["modifierPercent"],int.MinValue,int.MaxValue);Number(n["remainingOwnActivations"],0,int.MaxValue);break;
                    // The domain string names the projection codec. The digest is checked inline
                    // with Hash rather than pushed, and bindings must be unique by kernelUnitId
                    // before each one is pushed.
                    case F02WireKind.Projection:Object(n,"domain","protocolVersion","sessionId","definitionSha256","stateVersion","bindings","state");String(n["domain"],0,4096);Need(n["domain"].Lexical=="F02/PUBLIC-PROJECTION/1");Number(n["protocolVersion"],int.MinValue,int.MaxValue);Need(long.Parse(n["protocolVersion"].Lexical,CultureInfo.InvariantCulture)==3L);Uuid(n["sessionId"]);Hash(n["definitionSha256"]);Number(n["stateVersion"],0L,9007199254740991L);Array(n["bindings"],0,65536);Unique(n["bindings"],"kernelUnitId");foreach(var b in n["bindings"].Items)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(b,F02WireKind.Binding));stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["state"],F02WireKind.State));break;
                    // activationVersion may be null, and projectionCodec must equal the domain
                    // string that Projection itself requires. expiresAt must first match an RFC
                    // 3339-style shape: date, "T", time, optional fraction, and "Z" or a ±hh:mm
                    // offset. DateTimeOffset.TryParse then rejects values that match the shape but
                    // are not real dates or times.
                    case F02WireKind.Snapshot:Object(n,"sessionId","protocolVersion","stageId","stageRevision","definitionSha256","stateVersion","activationVersion","bindings","projection","projectionCodec","projectionSha256","transcriptSha256","expiresAt","expired");stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["sessionId"],F02WireKind.Uuid));Number(n["protocolVersion"],int.MinValue,int.MaxValue);Need(long.Parse(n["protocolVersion"].Lexical,CultureInfo.InvariantCulture)==3L);String(n["stageId"],1,256);Number(n["stageRevision"],1,int.MaxValue);stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["definitionSha256"],F02WireKind.Sha256));stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["stateVersion"],F02WireKind.Version));if(!n["activationVersion"].IsNull)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["activationVersion"],F02WireKind.ActivationVersion));Array(n["bindings"],0,65536);foreach(var b in n["bindings"].Items)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(b,F02WireKind.Binding));stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["projection"],F02WireKind.Projection));String(n["projectionCodec"],0,4096);Need(n["projectionCodec"].Lexical=="F02/PUBLIC-PROJECTION/1");stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["projectionSha256"],F02WireKind.Sha256));stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["transcriptSha256"],F02WireKind.Sha256));String(n["expiresAt"],0,4096);{DateTimeOffset value;Need(System.Text.RegularExpressions.Regex.IsMatch(n["expiresAt"].Lexical,@"\A[0-9]{4}-[0-9]{2}-[0-9]{2}[Tt][0-9]{2}:[0-9]{2}:[0-9]{2}(\.[0-9]+)?([Zz]|[+-][0-9]{2}:[0-9]{2})\z",System.Text.RegularExpressions.RegexOptions.CultureInvariant)&&DateTimeOffset.TryParse(n["expiresAt"].Lexical,CultureInfo.InvariantCulture,DateTimeStyles.None,out value));}Bool(n["expired"]);break;
                    // Results carry no rewards: rewardOperationId must be null and all three grant
                    // counts must be exactly 0. simulated and canonicalCombatIntegrated must both
                    // be true. outcome is limited to "Won" or "Lost".
                    case F02WireKind.Result:Object(n,"sessionId","outcome","resultOperationId","rewardOperationId","goldGranted","profileXpGranted","unitXpGranted","simulated","canonicalCombatIntegrated");stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["sessionId"],F02WireKind.Uuid));String(n["outcome"],0,4096);Need(new[]{"Won","Lost"}.Contains(n["outcome"].Lexical,StringComparer.Ordinal));stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["resultOperationId"],F02WireKind.Uuid));Need(n["rewardOperationId"].IsNull);Number(n["goldGranted"],int.MinValue,int.MaxValue);Need(long.Parse(n["goldGranted"].Lexical,CultureInfo.InvariantCulture)==0);Number(n["profileXpGranted"],int.MinValue,int.MaxValue);Need(long.Parse(n["profileXpGranted"].Lexical,CultureInfo.InvariantCulture)==0);Number(n["unitXpGranted"],int.MinValue,int.MaxValue);Need(long.Parse(n["unitXpGranted"].Lexical,CultureInfo.InvariantCulture)==0);Bool(n["simulated"]);Need(n["simulated"].Lexical=="true");Bool(n["canonicalCombatIntegrated"]);Need(n["canonicalCombatIntegrated"].Lexical=="true");break;
                    // The payload goes through the Fact union, so its "kind" chooses the concrete
                    // fact shape.
                    case F02WireKind.Event:Object(n,"stateVersion","rootIndex","factIndex","actorEntityId","origin","payload");stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["stateVersion"],F02WireKind.Version));Number(n["rootIndex"],0,int.MaxValue);Number(n["factIndex"],0,int.MaxValue);stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["actorEntityId"],F02WireKind.Uuid));String(n["origin"],0,4096);Need(new[]{"PlayerCommand","ServerNpcRoot"}.Contains(n["origin"].Lexical,StringComparer.Ordinal));stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["payload"],F02WireKind.Fact));break;
                    // Each receipt nests a full Snapshot and its events, and the result is checked
                    // only when present.
                    case F02WireKind.Receipt:Object(n,"commandId","stateVersion","snapshot","events","result");stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["commandId"],F02WireKind.Uuid));stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["stateVersion"],F02WireKind.Version));stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["snapshot"],F02WireKind.Snapshot));Array(n["events"],0,65536);foreach(var ev in n["events"].Items)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(ev,F02WireKind.Event));if(!n["result"].IsNull)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["result"],F02WireKind.Result));break;
                    // nextStateVersion may be null, for example on a last page.
                    case F02WireKind.EventPage:Object(n,"sessionId","items","nextStateVersion","hasMore");stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["sessionId"],F02WireKind.Uuid));Array(n["items"],0,65536);foreach(var receipt in n["items"].Items)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(receipt,F02WireKind.Receipt));if(!n["nextStateVersion"].IsNull)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["nextStateVersion"],F02WireKind.Version));Bool(n["hasMore"]);break;
                    // traceId may be empty, up to 128 code points, while code must have at least
                    // one.
                    case F02WireKind.Error:Object(n,"code","traceId","canonicalReason");String(n["code"],1,256);String(n["traceId"],0,128);if(!n["canonicalReason"].IsNull)String(n["canonicalReason"],1,256);break;
                    case F02WireKind.Coordinate:Object(n,"x","z");Number(n["x"],0,int.MaxValue);Number(n["z"],0,int.MaxValue);break;
                    case F02WireKind.Turn:Object(n,"entityId","actionDelay","nextActionTime");Uuid(n["entityId"]);Decimal(n["actionDelay"],true);Decimal(n["nextActionTime"],false);break;
                    // Both entity-id lists must be duplicate-free strings and then canonical
                    // UUIDs, checked inline.
                    case F02WireKind.CombatResult:Object(n,"winningTeam","survivingEntityIds","defeatedEntityIds");String(n["winningTeam"],0,4096);Need(new[]{"Player","Enemy"}.Contains(n["winningTeam"].Lexical,StringComparer.Ordinal));Array(n["survivingEntityIds"],0,65536);Unique(n["survivingEntityIds"],"$value");foreach(var id in n["survivingEntityIds"].Items)Uuid(id);Array(n["defeatedEntityIds"],0,65536);Unique(n["defeatedEntityIds"],"$value");foreach(var id in n["defeatedEntityIds"].Items)Uuid(id);break;
                    // The three uses* flags must match the fixed Capabilities values: dynamic
                    // initiative on, the other two off. The active-unit fields are each optional.
                    // units, gauges and turnOrder must each be unique by entityId before their
                    // elements are pushed.
                    case F02WireKind.State:Object(n,"usesDynamicInitiative","usesPeriodicStatuses","usesElementalAffinity","activeEntityId","activeActivationVersion","currentActionTime","hasActiveUnitMoved","canAct","completed","units","gauges","turnOrder","result");Bool(n["usesDynamicInitiative"]);Need(n["usesDynamicInitiative"].Lexical=="true");Bool(n["usesPeriodicStatuses"]);Need(n["usesPeriodicStatuses"].Lexical=="false");Bool(n["usesElementalAffinity"]);Need(n["usesElementalAffinity"].Lexical=="false");if(!n["activeEntityId"].IsNull)Uuid(n["activeEntityId"]);if(!n["activeActivationVersion"].IsNull)Decimal(n["activeActivationVersion"],true);if(!n["currentActionTime"].IsNull)Decimal(n["currentActionTime"],false);Bool(n["hasActiveUnitMoved"]);Bool(n["canAct"]);Bool(n["completed"]);Array(n["units"],0,65536);Unique(n["units"],"entityId");foreach(var u in n["units"].Items)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(u,F02WireKind.Unit));Array(n["gauges"],0,65536);Unique(n["gauges"],"entityId");foreach(var gauge in n["gauges"].Items)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(gauge,F02WireKind.Gauge));Array(n["turnOrder"],0,65536);Unique(n["turnOrder"],"entityId");foreach(var turn in n["turnOrder"].Items)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(turn,F02WireKind.Turn));if(!n["result"].IsNull)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["result"],F02WireKind.CombatResult));break;
                    // Each concrete intent checks its kind literal again even after dispatch,
                    // because a caller may pass an Intent* kind directly as the root kind.
                    case F02WireKind.IntentMove:Object(n,"kind","x","z");String(n["kind"],0,4096);Need(n["kind"].Lexical=="Move");Number(n["x"],0,int.MaxValue);Number(n["z"],0,int.MaxValue);break;
                    case F02WireKind.IntentBasicAttack:Object(n,"kind","targetEntityId");String(n["kind"],0,4096);Need(n["kind"].Lexical=="BasicAttack");Uuid(n["targetEntityId"]);break;
                    case F02WireKind.IntentUseAbility:Object(n,"kind","abilityId","targetEntityId");String(n["kind"],0,4096);Need(n["kind"].Lexical=="UseAbility");String(n["abilityId"],0,4096);Uuid(n["targetEntityId"]);break;
                    case F02WireKind.IntentEndTurn:Object(n,"kind","facing");String(n["kind"],0,4096);Need(n["kind"].Lexical=="EndTurn");String(n["facing"],0,4096);Need(new[]{"North","East","South","West"}.Contains(n["facing"].Lexical,StringComparer.Ordinal));break;
                    // Each path step is pushed and checked as a Coordinate object with
                    // non-negative x and z.
                    case F02WireKind.FactMoved:Object(n,"kind","entityId","path","totalCost");String(n["kind"],0,4096);Need(n["kind"].Lexical=="Moved");Uuid(n["entityId"]);Array(n["path"],0,65536);foreach(var coordinate in n["path"].Items)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(coordinate,F02WireKind.Coordinate));Number(n["totalCost"],0,int.MaxValue);break;
                    // Both facings are limited to the four compass names, and before may equal
                    // after.
                    case F02WireKind.FactFacingChanged:Object(n,"kind","entityId","before","after");String(n["kind"],0,4096);Need(n["kind"].Lexical=="FacingChanged");Uuid(n["entityId"]);String(n["before"],0,4096);Need(new[]{"North","East","South","West"}.Contains(n["before"].Lexical,StringComparer.Ordinal));String(n["after"],0,4096);Need(new[]{"North","East","South","West"}.Contains(n["after"].Lexical,StringComparer.Ordinal));break;
                    case F02WireKind.FactHpChanged:Object(n,"kind","entityId","before","after");String(n["kind"],0,4096);Need(n["kind"].Lexical=="HpChanged");Uuid(n["entityId"]);Number(n["before"],0,int.MaxValue);Number(n["after"],0,int.MaxValue);break;
                    case F02WireKind.FactMpChanged:Object(n,"kind","entityId","before","after");String(n["kind"],0,4096);Need(n["kind"].Lexical=="MpChanged");Uuid(n["entityId"]);Number(n["before"],0,int.MaxValue);Number(n["after"],0,int.MaxValue);break;
                    // A null before or after stands for no root status on that side, and only
                    // non-null sides are checked as RootStatus.
                    case F02WireKind.FactRootChanged:Object(n,"kind","entityId","before","after");String(n["kind"],0,4096);Need(n["kind"].Lexical=="RootChanged");Uuid(n["entityId"]);if(!n["before"].IsNull)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["before"],F02WireKind.RootStatus));if(!n["after"].IsNull)stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n["after"],F02WireKind.RootStatus));break;
                    // Every field other than kind may be null, and activation versions that are
                    // present must be at least 1.
                    case F02WireKind.FactActivationChanged:Object(n,"kind","beforeEntityId","afterEntityId","beforeActivationVersion","afterActivationVersion");String(n["kind"],0,4096);Need(n["kind"].Lexical=="ActivationChanged");if(!n["beforeEntityId"].IsNull)Uuid(n["beforeEntityId"]);if(!n["afterEntityId"].IsNull)Uuid(n["afterEntityId"]);if(!n["beforeActivationVersion"].IsNull)Decimal(n["beforeActivationVersion"],true);if(!n["afterActivationVersion"].IsNull)Decimal(n["afterActivationVersion"],true);break;
                    case F02WireKind.FactAttackResolved:Object(n,"kind","actorEntityId","targetEntityId","damage","targetRemainingHp","targetDefeated");String(n["kind"],0,4096);Need(n["kind"].Lexical=="AttackResolved");Uuid(n["actorEntityId"]);Uuid(n["targetEntityId"]);Number(n["damage"],0,int.MaxValue);Number(n["targetRemainingHp"],0,int.MaxValue);Bool(n["targetDefeated"]);break;
                    // abilityId may be any string up to 4096 code points, including empty, and the
                    // resource and damage amounts are non-negative ints.
                    case F02WireKind.FactAbilityResolved:Object(n,"kind","actorEntityId","targetEntityId","abilityId","mpSpent","damage","healing","targetRemainingHp","targetDefeated");String(n["kind"],0,4096);Need(n["kind"].Lexical=="AbilityResolved");Uuid(n["actorEntityId"]);Uuid(n["targetEntityId"]);String(n["abilityId"],0,4096);Number(n["mpSpent"],0,int.MaxValue);Number(n["damage"],0,int.MaxValue);Number(n["healing"],0,int.MaxValue);Number(n["targetRemainingHp"],0,int.MaxValue);Bool(n["targetDefeated"]);break;
                    // Same list rules as CombatResult, plus the "BattleCompleted" kind literal.
                    case F02WireKind.FactBattleCompleted:Object(n,"kind","winningTeam","survivingEntityIds","defeatedEntityIds");String(n["kind"],0,4096);Need(n["kind"].Lexical=="BattleCompleted");String(n["winningTeam"],0,4096);Need(new[]{"Player","Enemy"}.Contains(n["winningTeam"].Lexical,StringComparer.Ordinal));Array(n["survivingEntityIds"],0,65536);Unique(n["survivingEntityIds"],"$value");foreach(var id in n["survivingEntityIds"].Items)Uuid(id);Array(n["defeatedEntityIds"],0,65536);Unique(n["defeatedEntityIds"],"$value");foreach(var id in n["defeatedEntityIds"].Items)Uuid(id);break;
                    // Only the presence and string kind of "kind" are checked here. The same node
                    // is pushed again under its concrete kind, and that case applies the exact key
                    // set. An unknown kind value throws InvalidDataException.
                    case F02WireKind.Fact:Need(n.Kind==F02JsonKind.Object&&n.Fields.ContainsKey("kind")&&n["kind"].Kind==F02JsonKind.String);switch(n["kind"].Lexical){case "Moved":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.FactMoved));break;case "FacingChanged":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.FactFacingChanged));break;case "HpChanged":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.FactHpChanged));break;case "MpChanged":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.FactMpChanged));break;case "RootChanged":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.FactRootChanged));break;case "ActivationChanged":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.FactActivationChanged));break;case "AttackResolved":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.FactAttackResolved));break;case "AbilityResolved":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.FactAbilityResolved));break;case "BattleCompleted":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.FactBattleCompleted));break;default:throw new InvalidDataException("Invalid F02 union.");}break;
                    // Same dispatch pattern as Fact, over the four intent kinds.
                    case F02WireKind.ClientIntent:Need(n.Kind==F02JsonKind.Object&&n.Fields.ContainsKey("kind")&&n["kind"].Kind==F02JsonKind.String);switch(n["kind"].Lexical){case "Move":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.IntentMove));break;case "BasicAttack":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.IntentBasicAttack));break;case "UseAbility":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.IntentUseAbility));break;case "EndTurn":stack.Push(new System.Collections.Generic.KeyValuePair<F02JsonValue,F02WireKind>(n,F02WireKind.IntentEndTurn));break;default:throw new InvalidDataException("Invalid F02 union.");}break;
                // Reached for any F02WireKind value without a case above.
                default:throw new InvalidDataException("Invalid F02 shape.");
                }
            }
        }
        /// <summary>
        /// ParseExact with "D" throws FormatException unless the text is in the hyphenated 36-char
        /// form.
        /// </summary>
        internal static Guid Id(F02JsonValue n) => Guid.ParseExact(n.Text,"D");
        /// <summary>
        /// Null maps to null; any other node is parsed as a decimal string by DecimalValue.
        /// </summary>
        internal static long? NullableDecimal(F02JsonValue n) => n.IsNull?(long?)null:DecimalValue(n);
        internal static long? NullableNumber(F02JsonValue n) => n.IsNull?(long?)null:n.Number;
        /// <summary>
        /// long.Parse with its default integer style accepts surrounding whitespace and a leading
        /// sign, so the digits-only rule comes only from Decimal during validation.
        /// </summary>
        internal static long DecimalValue(F02JsonValue n) => long.Parse(n.Text,CultureInfo.InvariantCulture);
        /// <summary>
        /// The checked cast throws OverflowException when the number is outside int range, instead
        /// of wrapping it.
        /// </summary>
        internal static Guid? NullableId(F02JsonValue n)=>n.IsNull?(Guid?)null:Id(n); internal static int Int(F02JsonValue n)=>checked((int)n.Number);
        /// <summary>
        /// Both mappings fall through to a default: any text other than North, East or South
        /// becomes West, and any text other than Player becomes Enemy.
        /// </summary>
        internal static Combat.Facing FacingValue(F02JsonValue n)=>n.Text=="North"?Combat.Facing.North:n.Text=="East"?Combat.Facing.East:n.Text=="South"?Combat.Facing.South:Combat.Facing.West;internal static Combat.CombatTeam Team(F02JsonValue n)=>n.Text=="Player"?Combat.CombatTeam.Player:Combat.CombatTeam.Enemy;
    }
}
