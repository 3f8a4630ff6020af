/*
 * Defines the immutable shapes of catalog data: an equipment definition, a set and its threshold
 * bonuses. Each constructor validates its input, throws ArgumentException on any breach, and then
 * stores copied arrays behind read-only wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaLix.Tactics.Items;
public sealed class AlphaEquipmentDefinition
{
    public string Id{get;} public string Name{get;} public EquipmentSlot Slot{get;} public EquipmentRarity Rarity{get;} public EquipmentStat MainStat{get;} public int MainValue{get;} public int AffixCount{get;} public string SetId{get;} public IReadOnlyList<EquipmentStat> LegalStats{get;}
    /// <summary>
    /// Rejects blank text, undefined enum values, a main value of zero or less, and an affix count
    /// that differs from the rarity's integer value. The stat pool must hold no repeats and at
    /// least as many stats as the affix count, so Generate can draw that many distinct stats.
    /// </summary>
    public AlphaEquipmentDefinition(string id,string name,EquipmentSlot slot,EquipmentRarity rarity,EquipmentStat main,int value,int count,string set,IEnumerable<EquipmentStat> stats){if(string.IsNullOrWhiteSpace(id)||string.IsNullOrWhiteSpace(name)||string.IsNullOrWhiteSpace(set)||!Enum.IsDefined(typeof(EquipmentSlot),slot)||!Enum.IsDefined(typeof(EquipmentRarity),rarity)||!Enum.IsDefined(typeof(EquipmentStat),main)||value<=0||count!=(int)rarity||stats==null)throw new ArgumentException("Invalid online equipment definition.");var s=stats.ToArray();if(s.Length<count||s.Distinct().Count()!=s.Length||s.Any(v=>!Enum.IsDefined(typeof(EquipmentStat),v)))throw new ArgumentException("Invalid affix pool.");Id=id;Name=name;Slot=slot;Rarity=rarity;MainStat=main;MainValue=value;AffixCount=count;SetId=set;LegalStats=Array.AsReadOnly(s);}
}
public sealed class AlphaEquipmentSetBonus
{
    public int Count{get;} public IReadOnlyList<EquipmentStatModifier> Modifiers{get;}
    /// <summary>
    /// Accepts only 2, 4 or 6 pieces as a threshold; the modifier list may be empty.
    /// </summary>
    public AlphaEquipmentSetBonus(int count,IEnumerable<EquipmentStatModifier> values){if(count is not(2 or 4 or 6)||values==null)throw new ArgumentException("Invalid set threshold.");Count=count;Modifiers=Array.AsReadOnly(values.ToArray());}
}
public sealed class AlphaEquipmentSet
{
    public string Id{get;} public IReadOnlyList<AlphaEquipmentSetBonus> Bonuses{get;}
    /// <summary>
    /// Requires exactly three bonuses in the order 2, 4, 6, so {4, 2, 6} is rejected.
    /// </summary>
    public AlphaEquipmentSet(string id,IEnumerable<AlphaEquipmentSetBonus> bonuses){if(string.IsNullOrWhiteSpace(id)||bonuses==null)throw new ArgumentException("Invalid set.");var b=bonuses.ToArray();if(b.Length!=3||!b.Select(v=>v.Count).SequenceEqual(new[]{2,4,6}))throw new ArgumentException("Set thresholds must be 2/4/6.");Id=id;Bonuses=Array.AsReadOnly(b);}
}
