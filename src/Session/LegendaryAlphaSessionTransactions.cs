/*
 * Prepares, without saving, the five elemental Oracle units for any that the roster lacks. It
 * first validates each Oracle definition's element, Healer family, five-star rarity and
 * high-priest combat kit. It then adds a level-1, A0 unit under a reserved owned ID for each
 * Oracle not yet owned. Result wraps every outcome and leaves the crystal count unchanged.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Progression;
namespace IxlaLix.Tactics.Session {
/// <summary>Pure prepared-change for explicit ALPHA INTERNAL QA only. It never claims or alters account-wide Alpha ownership.</summary>
public static class LegendaryAlphaSessionTransactions {
    public static M7PreparedSessionChange PrepareUnlock(M3ApplicationSession source,long crystals){
        if(source==null)throw new ArgumentNullException("source");
        if(crystals<0)throw new ArgumentOutOfRangeException("crystals");
        // names and elements are parallel arrays: index i pairs a suffix with the element its
        // definition must have, so index 2 is "wind" with CharacterElement.Wind.
        var names=new[]{"fire","water","wind","light","dark"}; var elements=new[]{CharacterElement.Fire,CharacterElement.Water,CharacterElement.Wind,CharacterElement.Light,CharacterElement.Dark};
        // Dictionary.Add throws if two definitions share an ID.
        var byId=new Dictionary<CharacterDefinitionId,CharacterDefinition>(); foreach(var d in source.CharacterDefinitions)byId.Add(d.Id,d);
        var owned=new HashSet<CharacterDefinitionId>(); foreach(var unit in source.Roster.Units)owned.Add(unit.CharacterDefinitionId);
        // All five definitions are validated before any unit is added, so one bad definition
        // rejects the whole change even when the other Oracles are already owned.
        for(int i=0;i<names.Length;i++){var id=new CharacterDefinitionId("character.legendary.oracle."+names[i]);CharacterDefinition d;if(!byId.TryGetValue(id,out d)||d.Element!=elements[i]||d.Family!=CharacterFamily.Healer||d.NativeRarity!=NativeRarity.FiveStar||!StringComparer.Ordinal.Equals(d.CombatKitId,"unit.alpha.high-priest"))return Result(M7CommandStatus.InvalidContent,"Missing or conflicting Oracle content: "+id.Value,source,crystals);}        var units=new List<OwnedUnit>(source.Roster.Units);var levelTable=M3InitialLevelProgression.Create();
        foreach(var suffix in names){var id=new CharacterDefinitionId("character.legendary.oracle."+suffix);if(!owned.Contains(id)){var oid=new OwnedUnitId("owned.alpha-legendary.oracle."+suffix);if(source.Roster.Contains(oid))return Result(M7CommandStatus.IdentifierCollision,"Reserved Oracle QA owned ID is already used: "+oid.Value,source,crystals);units.Add(new OwnedUnit(oid,id,0,AscensionRank.A0,levelTable));} }
        // The unit count grows only when a unit is appended, so equal counts mean every Oracle was
        // already owned.
        if(units.Count==source.Roster.Count)return Result(M7CommandStatus.Unchanged,"All five Oracle definitions are already owned; nothing is saved or reset.",source,crystals);
        return Result(M7CommandStatus.Committed,"Prepared missing Oracle units for explicit ALPHA INTERNAL QA access, Lv.1/A0; not yet saved.",source.CopyForM7(new OwnedRoster(units),source.SelectedOwnedUnitIds,source.M7State),crystals);
    }
    static M7PreparedSessionChange Result(M7CommandStatus status,string detail,M3ApplicationSession source,long crystals)=>new M7PreparedSessionChange(status,detail,source,crystals);
}}
