/*
 * Validates the JSON shape of a Crossroads D1 battle start payload across four schema generations,
 * each adding checks on top of the last. A single private Check runs for all four entry points,
 * with flags that select the schema and context version strings, kit-aware state validation,
 * progression fields on captured units and equipment. It checks the context, the initial and
 * current states, and up to five opening NPC steps. From version 2 onward it also requires unit
 * and result ID lists in strictly ascending ordinal order. Every check funnels through Need, so
 * the first failed condition rejects the payload.
 */
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Combat;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace IxlaLix.Tactics.OnlinePve02.Client;
internal static partial class CrossroadsD1StartShape
{
 internal static void Need(bool value) => F02ClientJson.Need(value);
 private static void Fields(F02JsonValue n, params string[] names) => F02ClientWire.Object(n, names);
 private static void Value(F02JsonValue n,string value) => Need(n.Kind==F02JsonKind.String && n.Lexical==value);
 /// <summary>
 /// The value must be a string and must not be empty.
 /// </summary>
 private static void Text(F02JsonValue n) => Need(n.Kind==F02JsonKind.String && !string.IsNullOrEmpty(n.Lexical));
 private static void Wire(F02JsonValue n,F02WireKind kind)=>F02ClientWire.Validate(n,kind);
 /// <summary>
 /// NumberStyles.None rejects signs and whitespace, so the lower bound is effectively non-negative,
 /// and both bounds are inclusive.
 /// </summary>
 private static void Int(F02JsonValue n,int min,int max)=>Need(n.Kind==F02JsonKind.Number && int.TryParse(n.Lexical,NumberStyles.None,CultureInfo.InvariantCulture,out int value) && value>=min && value<=max);
 /// <summary>
 /// The text must be exactly 28 characters with seven fractional digits and a trailing Z. The
 /// seventh fractional digit, at index 26, must be '0'. It must also format back to the identical
 /// string, which rejects any non-canonical spelling of the same instant.
 /// </summary>
 private static void Utc(F02JsonValue n)=>Need(n.Kind==F02JsonKind.String && DateTime.TryParseExact(n.Lexical,"yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out _) && n.Lexical.Length==28 && n.Lexical[26]=='0' && DateTime.TryParseExact(n.Lexical,"yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out DateTime value) && value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",CultureInfo.InvariantCulture)==n.Lexical);
 /// <summary>
 /// Unknown keys map to 0; for example "facts" allows 44 items and "abilityIds" allows 4.
 /// </summary>
 internal static int ArrayLimit(string key)=>key switch{"entities" or "units" or "gauges" or "turnOrder" or "survivingEntityIds" or "defeatedEntityIds"=>10,"capturedUnits" or "openingRoots"=>5,"facts"=>44,"path"=>144,"abilityIds"=>4,"kitSnapshot"=>128,"items"=>6,"affixes" or "boosts"=>4,_=>0};
 private static void Array(F02JsonValue n,int min,int max)=>Need(n.Kind==F02JsonKind.Array && n.Items.Count>=min && n.Items.Count<=max);
 /// <summary>
 /// Version 1 schema: no progression fields, no ordering checks.
 /// </summary>
 internal static void Check(F02JsonValue n)=>Check(n,false);
 internal static void CheckP2(F02JsonValue n)=>Check(n,true);
 /// <summary>
 /// Kits imply version 2 checks too, because the p2 flag is passed as true.
 /// </summary>
 internal static void CheckKits(F02JsonValue n)=>Check(n,true,true);
 internal static void CheckEquipment(F02JsonValue n)=>Check(n,true,true,true);
 /// <summary>
 /// From version 3 on, states go through the kit-aware validator instead of the generic state wire
 /// check.
 /// </summary>
 private static void State(F02JsonValue n,bool kits){if(kits)CrossroadsD1KitStateWire.Check(n);else Wire(n,F02WireKind.State);}
 /// <summary>
 /// stateVersion must be exactly 0, and openingRoots holds at most five NPC steps.
 /// </summary>
 private static void Check(F02JsonValue n,bool p2,bool kits=false,bool equipment=false){Fields(n,"schema","context","contextSha256","stateVersion","initialState","initialStateSha256","openingRoots","state","stateSha256","openingTranscriptSha256");Value(n["schema"],equipment?"DALVEREX/CROSSROADS-D1/START/4":kits?"DALVEREX/CROSSROADS-D1/START/3":p2?"DALVEREX/CROSSROADS-D1/START/2":"DALVEREX/CROSSROADS-D1/START/1");Context(n["context"],p2,kits,equipment);Int(n["stateVersion"],0,0);foreach(string key in new[]{"contextSha256","initialStateSha256","stateSha256","openingTranscriptSha256"})Wire(n[key],F02WireKind.Sha256);State(n["initialState"],kits);State(n["state"],kits);Array(n["openingRoots"],0,5);foreach(var item in n["openingRoots"].Items)Link(item,kits);
  // The ordering rule covers the initial state, every opening step's resulting state and the
  // current state.
  if(p2){CheckStateWireOrder(n["initialState"]);foreach(var item in n["openingRoots"].Items)CheckStateWireOrder(item["stateAfter"]);CheckStateWireOrder(n["state"]);}}
 private static void CheckStateWireOrder(F02JsonValue state){NeedOrdinal(state["units"].Items.Select(unit=>unit["entityId"].Lexical));F02JsonValue result=state["result"];if(!result.IsNull){NeedOrdinal(result["survivingEntityIds"].Items.Select(id=>id.Lexical));NeedOrdinal(result["defeatedEntityIds"].Items.Select(id=>id.Lexical));}}
 /// <summary>
 /// The comparison is strict, so duplicates fail as well as descending pairs: ["a","a"] is
 /// rejected. An empty sequence passes.
 /// </summary>
 private static void NeedOrdinal(IEnumerable<string> ids){string?prev=null;foreach(string id in ids){Need(prev is null || string.CompareOrdinal(prev,id)<0);prev=id;}}
 /// <summary>
 /// createdAt must sort ordinally before expiresAt. This works because the fixed-width canonical
 /// UTC format puts text order in line with time order.
 /// </summary>
 private static void Context(F02JsonValue n,bool p2,bool kits,bool equipment)
 {Fields(n,"domain","environment","accountId","battleId","requestKey","formationVersion","profileSha256","createdAt","expiresAt","entities","capturedUnits");Value(n["domain"],equipment?"DALVEREX/CROSSROADS-D1/CONTEXT/4":kits?"DALVEREX/CROSSROADS-D1/CONTEXT/3":p2?"DALVEREX/CROSSROADS-D1/CONTEXT/2":"DALVEREX/CROSSROADS-D1/CONTEXT/1");Value(n["environment"],"QA");foreach(string id in new[]{"accountId","battleId","requestKey"})Wire(n[id],F02WireKind.Uuid);Wire(n["formationVersion"],F02WireKind.ActivationVersion);Wire(n["profileSha256"],F02WireKind.Sha256);Utc(n["createdAt"]);Utc(n["expiresAt"]);Need(string.CompareOrdinal(n["createdAt"].Lexical,n["expiresAt"].Lexical)<0);Array(n["entities"],10,10);foreach(F02JsonValue v in n["entities"].Items)Wire(v,F02WireKind.Binding);Array(n["capturedUnits"],5,5);
  // In version 2 and later the slot must equal the array index, XP and level are bounded,
  // ascension rank must be 0, and the eight stats must be canonical non-negative ints. Version 1
  // only requires each slot to lie between 0 and 4.
  for(int i=0;i<n["capturedUnits"].Items.Count;i++){F02JsonValue u=n["capturedUnits"].Items[i];if(p2){string[] fields=["slot","actorId","instanceId","definitionId","revision","sourceSha256","kitId","totalXp","level","ascensionRank","stats"];Fields(u,equipment?[.. fields,"equipment"]:fields);if(equipment)CrossroadsD1EquipmentWire.Check(u["equipment"]);CanonicalInt(u["slot"],i,i);CanonicalInt(u["totalXp"],0,240100);CanonicalInt(u["level"],1,50);CanonicalInt(u["ascensionRank"],0,0);F02JsonValue stats=u["stats"];string[] statFields=["maxHP","maxMP","physicalAttack","magicAttack","physicalDefense","magicDefense","agi","movement"];Fields(stats,statFields);foreach(string key in statFields)CanonicalInt(stats[key],0,int.MaxValue);}else Fields(u,"slot","actorId","instanceId","definitionId","revision","sourceSha256","kitId");Int(u["slot"],0,4);Int(u["revision"],1,int.MaxValue);Wire(u["instanceId"],F02WireKind.Uuid);Wire(u["sourceSha256"],F02WireKind.Sha256);Text(u["actorId"]);Text(u["definitionId"]);Text(u["kitId"]);}}
 /// <summary>
 /// Rejects leading zeros: "0" and "7" pass, "07" fails, so each number has one spelling.
 /// </summary>
 private static void CanonicalInt(F02JsonValue n,int min,int max){Int(n,min,max);Need(n.Lexical.Length==1 || n.Lexical[0]!='0');}
 /// <summary>
 /// Each opening root must be an OpeningNpc step driven by the fixed enemy response policy. Either
 /// activation version may be null, and the step may carry up to 44 facts.
 /// </summary>
 private static void Link(F02JsonValue n,bool kits){Fields(n,"index","origin","actorEntityId","activationBefore","activationAfter","preStateSha256","postStateSha256","intent","facts","stateAfter","transcriptSha256");Int(n["index"],0,4);Value(n["origin"],"OpeningNpc");Wire(n["actorEntityId"],F02WireKind.Uuid);foreach(string key in new[]{"activationBefore","activationAfter"})if(!n[key].IsNull)Wire(n[key],F02WireKind.ActivationVersion);foreach(string key in new[]{"preStateSha256","postStateSha256","transcriptSha256"})Wire(n[key],F02WireKind.Sha256);Fields(n["intent"],"kind","policy");Value(n["intent"]["kind"],"NpcPolicy");Value(n["intent"]["policy"],"G4/f95/EnemyResponsePolicy");State(n["stateAfter"],kits);Array(n["facts"],0,44);foreach(F02JsonValue fact in n["facts"].Items)Wire(fact,F02WireKind.Fact);}
}
