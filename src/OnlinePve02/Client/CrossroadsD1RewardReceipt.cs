/*
 * Parses and verifies a server reward receipt for a Crossroads D1 battle against the values the
 * client already holds, and returns an immutable snapshot of the accepted gold and per-slot XP.
 * Read first binds the economic profile and the raw bytes to their expected SHA-256 digests. It
 * then checks every identity field of the parsed JSON against the caller's arguments and bounds
 * the deltas by the campaign checkpoint for the profile. CheckShape separately enforces the exact
 * field set and generic caps. A previously accepted receipt is only re-accepted for byte-identical
 * input.
 */
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Combat;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace IxlaLix.Tactics.OnlinePve02.Client;
internal sealed partial class CrossroadsD1RewardReceipt{private readonly byte[]original;private CrossroadsD1RewardReceipt(byte[]bytes,Guid?operation,int gold,Participant[]participants){original=bytes;OperationId=operation;GoldDelta=gold;Participants=Array.AsReadOnly(participants);}
 /// <summary>
 /// OperationId is null exactly when the battle was lost, because Read passes null for a non-player
 /// winner.
 /// </summary>
 internal Guid? OperationId{get;} internal int GoldDelta{get;} internal IReadOnlyList<Participant>Participants{get;}
 /// <summary>
 /// Each check goes through Need, so any mismatch between the receipt and the expected account,
 /// battle, command, version, digest or outcome rejects the whole receipt.
 /// </summary>
 internal static CrossroadsD1RewardReceipt Read(byte[]body,int receiptBytes,string receiptSha256,string openingProfileSha256,string admittedEconomicProfileSha256,Guid account,Guid battle,Guid startKey,string contextSha256,Guid command,long version,string commandBodySha256,CombatTeam winner,IReadOnlyList<CrossroadsD1KitResolution.Binding>captured,F02ParseBudget budget,CrossroadsD1RewardReceipt previous)
 {F02ParseBudget.Require(budget);Need(admittedEconomicProfileSha256 is {Length:64}&&admittedEconomicProfileSha256.All(c=>c is>='0'and<='9'or>='A'and<='F')&&openingProfileSha256==admittedEconomicProfileSha256&&openingProfileSha256!=CrossroadsD1Frames.Digest(CrossroadsD1Frames.Profile(budget)));Need(body is not null&&receiptBytes>0&&receiptBytes<=4096&&body.Length==receiptBytes&&receiptBytes<=budget.MaximumInputBytes);byte[]original=(byte[])body.Clone();Need(CrossroadsD1Frames.Digest(original)==receiptSha256&&(previous is null||previous.original.SequenceEqual(original)));
  // Floor 0 means the profile maps to no campaign checkpoint, so the defaults apply: a win must
  // pay exactly 75 gold and each unit may gain up to 100 XP.
  Need(captured is{Count:5}&&(winner is CombatTeam.Player or CombatTeam.Enemy));bool won=winner==CombatTeam.Player;int floor=AlphaWindCampaign.FloorForProfile(openingProfileSha256);AlphaWindFloor checkpoint=floor==0?null:AlphaWindCampaign.Get(floor,AlphaWindCampaign.CampaignPinFor(floor));int expectedGold=checkpoint?.Gold??75;int expectedXp=checkpoint?.UnitXp??100;
  // The outcome text must agree with the winner, so a receipt saying "Won" for an enemy victory
  // fails here.
  F02JsonValue n=F02ClientJson.ReadD1Reward(original,budget);Need(n["schema"].Text=="DALVEREX/CROSSROADS-D1/REWARD/1"&&n["profileId"].Text=="crossroads-d1.reward.v1"&&n["activityId"].Text=="activity.m6.dungeon.01"&&n["rewardId"].Text=="reward.m6.dungeon.01"&&n["revision"].Number==1&&n["outcome"].Text==(won?"Won":"Lost")&&F02ClientWire.Id(n["accountId"])==account&&F02ClientWire.Id(n["battleId"])==battle&&F02ClientWire.Id(n["startKey"])==startKey&&F02ClientWire.Id(n["commandId"])==command&&n["contextSha256"].Text==contextSha256&&n["commandBodySha256"].Text==commandBodySha256&&version>0&&n["stateVersion"].Number==version);
  // A lost battle must carry a null operationId and zero gold, and every other currency delta must
  // be zero in both outcomes.
  Need(n["operationId"].IsNull==!won&&n["goldDelta"].Number==(won?expectedGold:0)&&n["profileXpDelta"].Number==0&&n["crystalsDelta"].Number==0&&n["equipmentDelta"].Number==0);
  // Sorting by slot lets index i stand for slot i below, and the distinct count rejects two slots
  // bound to the same unit instance.
  CrossroadsD1KitResolution.Binding[]bindings=captured.OrderBy(binding=>binding.Slot).ToArray();Need(bindings.Select(binding=>binding.InstanceId).Distinct().Count()==5);
  // Participant i must name slot i and the instance captured for that slot. On a loss the XP bound
  // is 0, so any non-zero xpDelta rejects the receipt.
  Participant[]participants=new Participant[5];for(int i=0;i<participants.Length;i++){F02JsonValue p=n["participants"].Items[i];Guid id=F02ClientWire.Id(p["instanceId"]);int delta=F02ClientWire.Int(p["xpDelta"]);Need(bindings[i].Slot==i&&p["slot"].Number==i&&bindings[i].InstanceId==id&&delta>=0&&delta<=(won?expectedXp:0));participants[i]=new(id,delta);}
  // When previous is given it has already matched these exact bytes, so the earlier instance is
  // returned rather than a new equal one.
  return previous??new(original,won?F02ClientWire.Id(n["operationId"]):null,F02ClientWire.Int(n["goldDelta"]),participants);}
 private static void Need(bool condition)=>F02ClientJson.Need(condition);
 private static void Fields(F02JsonValue n,params string[] names)=>F02ClientWire.Object(n,names);
 /// <summary>
 /// NumberStyles.None accepts only plain digits, so signs, spaces and decimal points fail and the
 /// value is never negative. For example, "-1" and "1.0" fail, and "450" passes a maximum of 450.
 /// </summary>
 private static void Integer(F02JsonValue value,int maximum)=>Need(value.Kind==F02JsonKind.Number&&int.TryParse(value.Lexical,NumberStyles.None,CultureInfo.InvariantCulture,out int raw)&&raw<=maximum);
 /// <summary>
 /// Enforces the exact key set, UUID and SHA-256 formats, and loose caps (goldDelta up to 450, slot
 /// 0 to 4, xpDelta up to 1500). The profile-specific amounts are checked later in Read.
 /// </summary>
 internal static void CheckShape(F02JsonValue n){Fields(n,"schema","profileId","activityId","rewardId","revision","accountId","battleId","startKey","contextSha256","commandId","stateVersion","commandBodySha256","outcome","operationId","goldDelta","profileXpDelta","crystalsDelta","equipmentDelta","participants");foreach(string key in new[]{"schema","profileId","activityId","rewardId","outcome"})Need(n[key].Kind==F02JsonKind.String);foreach(string key in new[]{"accountId","battleId","startKey","commandId"})F02ClientWire.Validate(n[key],F02WireKind.Uuid);if(!n["operationId"].IsNull)F02ClientWire.Validate(n["operationId"],F02WireKind.Uuid);F02ClientWire.Validate(n["contextSha256"],F02WireKind.Sha256);F02ClientWire.Validate(n["commandBodySha256"],F02WireKind.Sha256);F02ClientWire.Validate(n["stateVersion"],F02WireKind.Version);Integer(n["revision"],1);Integer(n["goldDelta"],450);Integer(n["profileXpDelta"],0);Integer(n["crystalsDelta"],0);Integer(n["equipmentDelta"],0);Need(n["participants"].Kind==F02JsonKind.Array&&n["participants"].Items.Count==5);foreach(F02JsonValue p in n["participants"].Items){Fields(p,"slot","instanceId","xpDelta");Integer(p["slot"],4);F02ClientWire.Validate(p["instanceId"],F02WireKind.Uuid);Integer(p["xpDelta"],1500);}}
 /// <summary>
 /// Pairs a captured unit instance with the XP it gained; Read fills the array in slot order.
 /// </summary>
 internal readonly struct Participant{internal Participant(Guid instanceId,int xpDelta){InstanceId=instanceId;XpDelta=xpDelta;}internal Guid InstanceId{get;} internal int XpDelta{get;}}}
