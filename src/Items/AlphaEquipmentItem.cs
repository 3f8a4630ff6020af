/*
 * Models one owned equipment piece and a unit's worn loadout as validated snapshots. An item
 * stores rolled affixes in basis points (10000 is 100 percent) and one boost per three levels. Its
 * constructor checks all of this against the catalog definition, so items from Generate, from
 * Enhance or rebuilt from stored data pass the same checks. A loadout requires its pieces to sit
 * in distinct slots in ascending slot order. ValidateFive checks a group of five loadouts against
 * each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaLix.Tactics.Items;

/// <summary>
/// The range comes from AlphaEquipmentRules.Range: 100 to 300 for AGI and 1000 to 2000 for other
/// stats, in steps of 100, so an AGI value of 250 is rejected.
/// </summary>
public readonly struct AlphaEquipmentAffix{public EquipmentStat Stat{get;} public int BasisPoints{get;} public AlphaEquipmentAffix(EquipmentStat stat,int basisPoints){AlphaEquipmentRules.Range(stat,out var min,out var max);if(basisPoints<min||basisPoints>max||basisPoints%100!=0)throw new ArgumentException("Affix roll outside its original range.");Stat=stat;BasisPoints=basisPoints;}}
/// <summary>
/// A boost can only come at level 3, 6, 9 or 12, and its value must pass the same range check as an
/// affix, done by building one.
/// </summary>
public readonly struct AlphaEquipmentBoost{public int Level{get;} public EquipmentStat Stat{get;} public int BasisPoints{get;} public AlphaEquipmentBoost(int level,EquipmentStat stat,int basisPoints){if(level is not(3 or 6 or 9 or 12))throw new ArgumentOutOfRangeException(nameof(level));var a=new AlphaEquipmentAffix(stat,basisPoints);Level=level;Stat=a.Stat;BasisPoints=a.BasisPoints;}}
public sealed class AlphaEquipmentItem
{
    public Guid Id{get;} public string DefinitionId{get;} public int Level{get;} public long Revision{get;} public IReadOnlyList<AlphaEquipmentAffix> Affixes{get;} public IReadOnlyList<AlphaEquipmentBoost> Boosts{get;}
    public AlphaEquipmentItem(Guid id,string definitionId,int level,long revision,IEnumerable<AlphaEquipmentAffix> affixes,IEnumerable<AlphaEquipmentBoost> boosts)
    {
        // Level must be 0 to 12 and revision at least 1; an unknown definition id throws from
        // AlphaEquipmentCatalog.Get.
        if(id==Guid.Empty||level<0||level>AlphaEquipmentRules.LevelCap||revision<1||affixes==null||boosts==null)throw new ArgumentException("Invalid equipment snapshot.");var d=AlphaEquipmentCatalog.Get(definitionId);var a=affixes.ToArray();var b=boosts.ToArray();
        // Requires exactly the definition's affix count, no stat twice, every stat from the
        // definition's pool, and stats sorted by ascending enum value.
        if(a.Length!=d.AffixCount||a.Select(v=>v.Stat).Distinct().Count()!=a.Length||a.Any(v=>!d.LegalStats.Contains(v.Stat))||!a.Select(v=>(int)v.Stat).SequenceEqual(a.Select(v=>(int)v.Stat).OrderBy(v=>v)))throw new ArgumentException("Affixes must match the original definition in canonical order.");
        // Requires one boost per three levels, but only when the item has affixes. Level 7 needs
        // two boosts, at levels 3 and 6 in that order, each on a stat the item already has. An
        // item with no affixes carries no boosts at any level.
        var earned=a.Length==0?0:level/3;if(b.Length!=earned||b.Where((v,i)=>v.Level!=(i+1)*3||!a.Any(x=>x.Stat==v.Stat)).Any())throw new ArgumentException("Missing or invalid enhancement history.");
        // Affix and boost structs can arrive as default values that never ran their constructors,
        // so each is rebuilt here to recheck its range. An affix plus its boosts may total at most
        // 10000. A 2000 MaxHP affix with four 2000 boosts totals exactly 10000 and passes.
        foreach(var affix in a){_ = new AlphaEquipmentAffix(affix.Stat,affix.BasisPoints);long total=affix.BasisPoints;foreach(var boost in b)if(boost.Stat==affix.Stat){_ = new AlphaEquipmentBoost(boost.Level,boost.Stat,boost.BasisPoints);total=checked(total+boost.BasisPoints);}if(total>10000)throw new ArgumentException("A secondary cannot exceed 100 percent on one item.");}
        Id=id;DefinitionId=d.Id;Level=level;Revision=revision;Affixes=Array.AsReadOnly(a);Boosts=Array.AsReadOnly(b);
    }
    /// <summary>
    /// Adds the affix and any boosts on the given stat; a stat the item lacks gives 0.
    /// </summary>
    public int SecondaryBasisPoints(EquipmentStat stat){int total=0;foreach(var affix in Affixes)if(affix.Stat==stat)total=checked(total+affix.BasisPoints);foreach(var boost in Boosts)if(boost.Stat==stat)total=checked(total+boost.BasisPoints);return total;}
}
public sealed class AlphaEquipmentLoadout
{
    public Guid UnitId{get;} public long Revision{get;} public IReadOnlyList<AlphaEquipmentItem> Items{get;}
    /// <summary>
    /// Revision must be 0 to 2^53−1. Up to six non-null pieces are allowed, with distinct ids, each
    /// in its own slot and listed in ascending slot order.
    /// </summary>
    public AlphaEquipmentLoadout(Guid unit,long revision,IEnumerable<AlphaEquipmentItem> items){if(unit==Guid.Empty||revision<0||revision>9007199254740991||items==null)throw new ArgumentException("Invalid frozen loadout.");var a=items.ToArray();if(a.Length>6||a.Any(v=>v==null)||a.Select(v=>v.Id).Distinct().Count()!=a.Length)throw new ArgumentException("Six distinct pieces maximum.");var slots=a.Select(v=>(int)AlphaEquipmentCatalog.Get(v.DefinitionId).Slot).ToArray();if(slots.Distinct().Count()!=slots.Length||!slots.SequenceEqual(slots.OrderBy(v=>v)))throw new ArgumentException("Canonical slot order required.");UnitId=unit;Revision=revision;Items=Array.AsReadOnly(a);}
    /// <summary>
    /// Requires exactly five loadouts for five different units, all at the first loadout's
    /// revision, with no item id worn in two of them.
    /// </summary>
    public static void ValidateFive(IReadOnlyList<AlphaEquipmentLoadout> five){if(five==null||five.Count!=5||five.Any(v=>v==null)||five.Select(v=>v.UnitId).Distinct().Count()!=5||five.Any(v=>v.Revision!=five[0].Revision))throw new ArgumentException("Five units captured in one revision required.");var ids=five.SelectMany(v=>v.Items).Select(v=>v.Id).ToArray();if(ids.Distinct().Count()!=ids.Length)throw new ArgumentException("An equipment instance cannot be worn by two captured units.");}
}
