/*
 * Adds any Alpha character units the session roster lacks and returns the result as a prepared
 * change instead of modifying anything. PrepareUnlock checks every family-element pair against the
 * session's character definitions. It skips definitions that are already owned and appends a new
 * level-1, A0 unit under a reserved owned ID for each one that is not. A missing definition or an
 * owned-ID collision aborts the operation and returns the source session and crystal count
 * untouched.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Progression;
namespace IxlaLix.Tactics.Session {
public static class AlphaRosterSessionTransactions {
/// <summary>
/// Twelve families times five elements gives the 60 definitions that the Unchanged message counts;
/// for example, "wolf" and "wind" form "character.alpha.wolf.wind".
/// </summary>
static readonly string[] Families=new[]{"etherling","fairy","wolf","eagle","knight","archer","mage","priest","lancer","hunter","warlock","high-priest"};
static readonly string[] Elements=new[]{"fire","water","wind","light","dark"};
/// <summary>Pure alpha-only preparation. Does not save, replace or create account truth. Existing units are preserved bit-for-bit; nothing is invented for missing catalog definitions.</summary>
public static M7PreparedSessionChange PrepareUnlock(M3ApplicationSession source,long crystals){
if(source==null)throw new System.ArgumentNullException("source"); if(crystals<0)throw new System.ArgumentOutOfRangeException("crystals");
var defs=new HashSet<CharacterDefinitionId>();
foreach(var d in source.CharacterDefinitions)defs.Add(d.Id);
var owned=new HashSet<CharacterDefinitionId>();
foreach(var unit in source.Roster.Units)owned.Add(unit.CharacterDefinitionId);
var units=new List<OwnedUnit>(source.Roster.Units);
var levelTable=M3InitialLevelProgression.Create();
int created=0;
foreach(var f in Families)foreach(var e in Elements){
string id=f+"."+e; var def=new CharacterDefinitionId("character.alpha."+id);
// A rejection returns the original source session, so any units already appended to the local list
// in earlier iterations are discarded.
if(!defs.Contains(def))return Rejected(M7CommandStatus.InvalidContent,"Missing Alpha definition: "+def.Value,source,crystals);
if(owned.Contains(def))continue;
var oid=new OwnedUnitId("owned.alpha-test."+id);
if(source.Roster.Contains(oid))return Rejected(M7CommandStatus.IdentifierCollision,"Reserved Alpha owned ID is already used: "+oid.Value,source,crystals);
units.Add(new OwnedUnit(oid,def,0,AscensionRank.A0,levelTable)); created++;
}
// created stays zero only when every one of the pairs was already owned.
if(created==0)return Rejected(M7CommandStatus.Unchanged,"All 60 Alpha definitions are already owned. No save or reset is needed.",source,crystals);
var changed=source.CopyForM7(new OwnedRoster(units),source.SelectedOwnedUnitIds,source.M7State);
return new M7PreparedSessionChange(M7CommandStatus.Committed,"Prepared missing Alpha units at Lv.1 / A0. Existing progress, equipment and team are preserved.",changed,crystals);
}
static M7PreparedSessionChange Rejected(M7CommandStatus status,string detail,M3ApplicationSession source,long crystals)=>new M7PreparedSessionChange(status,detail,source,crystals);
}}
