/*
 * Pairs a pending battle run with a freshly built battle start and refuses the pairing unless both
 * name the same participants. The constructor copies the start's encounter-to-owned-unit map,
 * requires equal counts, and checks that each pending participant's encounter unit ID maps to that
 * participant's owned ID. The count check together with the lookups rules out both extra and
 * missing units. The token, activity and definition IDs are read through from the pending run.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Summon;
namespace IxlaLix.Tactics.Session {
/// <summary>Session-owned battle participation context. It is rebuilt from owned truth immediately before a simulation.</summary>
public sealed class BattleRunContext {
    readonly BattleRunParticipant[] participants;
    public PendingBattleRun PendingRun{get;}
    public BattleRunToken RunToken=>PendingRun.Token;
    public ActivityId ActivityId=>PendingRun.ActivityId;
    public string EncounterDefinitionId=>PendingRun.EncounterDefinitionId;
    public string RewardDefinitionId=>PendingRun.RewardDefinitionId;
    public M3BattleStart BattleStart{get;}
    public IReadOnlyList<BattleRunParticipant> Participants{get;}
    public BattleRunContext(PendingBattleRun pendingRun,M3BattleStart battleStart){
        PendingRun=pendingRun??throw new System.ArgumentNullException(nameof(pendingRun));
        BattleStart=battleStart??throw new System.ArgumentNullException(nameof(battleStart));
        // Dictionary.Add throws if the map yields the same encounter ID twice.
        var encounterMap=new Dictionary<string,OwnedUnitId>(StringComparer.Ordinal);
        foreach(var pair in BattleStart.OwnedUnitMap)encounterMap.Add(pair.Key,pair.Value);
        if(encounterMap.Count!=pendingRun.Participants.Count)throw new System.ArgumentException("Pending participants do not match the fresh Battle composition.",nameof(pendingRun));
        foreach(var participant in pendingRun.Participants){OwnedUnitId expected;if(!encounterMap.TryGetValue(participant.EncounterUnitId,out expected)||expected!=participant.OwnedUnitId)throw new System.ArgumentException("Pending participants do not match the fresh Battle composition.",nameof(pendingRun));}
        // The participants are copied into a private array, so the exposed read-only list does not
        // share storage with the pending run's list.
        participants=new BattleRunParticipant[pendingRun.Participants.Count];
        for(int i=0;i<participants.Length;i++)participants[i]=pendingRun.Participants[i];
        Participants=System.Array.AsReadOnly(participants);
    }
}}
