/*
 * Rebuilds an owned encounter composition with equipment applied to each unit's stats. Every
 * encounter unit is copied in order. Units found in the owned-unit map get their stats replaced by
 * EquipmentStatResolver's result, and unmapped units keep their stats unchanged. The grid, ability
 * catalog and owned-unit map carry over as they are.
 */
using System;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;
namespace IxlaLix.Tactics.Session {
internal static class EquipmentBattleStatComposer {
    public static OwnedEncounterComposition Compose(OwnedEncounterComposition source,OwnedRoster roster,OwnedEquipmentState equipmentState,EquipmentCatalog equipmentCatalog,EquipmentSetCatalog setCatalog){
        // The (object) casts make these plain reference checks, regardless of any == overloads on
        // the parameter types.
        if((object)source==null)throw new ArgumentNullException("source");
        if((object)roster==null)throw new ArgumentNullException("roster");
        if((object)equipmentState==null)throw new ArgumentNullException("equipmentState");
        if((object)equipmentCatalog==null)throw new ArgumentNullException("equipmentCatalog");
        if((object)setCatalog==null)throw new ArgumentNullException("setCatalog");
        var units=new EncounterUnitSnapshot[source.Snapshot.Units.Count];
        for(int i=0;i<units.Length;i++){
            var encounterUnit=source.Snapshot.Units[i];
            var stats=encounterUnit.Stats;
            OwnedUnitId ownedId;
            if(source.OwnedUnitMap.TryGet(encounterUnit.Id,out ownedId)){
                var resolution=EquipmentStatResolver.Resolve(stats,roster,ownedId,equipmentState,equipmentCatalog,setCatalog);
                // A failed resolution aborts the whole composition rather than falling back to
                // base stats, and the message names both IDs and the reason.
                if(!resolution.Succeeded)throw new System.InvalidOperationException("Fresh-Battle equipment stat resolution failed for encounter unit '"+encounterUnit.Id+"' "+"and owned unit '"+ownedId.Value+"': "+resolution.FailureReason+".");
                stats=resolution.Stats;
            }
            units[i]=new EncounterUnitSnapshot(encounterUnit.Id,encounterUnit.Team,encounterUnit.StartingCoordinate,encounterUnit.Facing,stats,encounterUnit.AbilityIds);
        }
        return new OwnedEncounterComposition(new EncounterSnapshot(source.Snapshot.Grid,units,source.Snapshot.AbilityCatalog),source.OwnedUnitMap);
    }
}}
