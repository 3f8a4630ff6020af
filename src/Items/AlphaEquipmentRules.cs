/*
 * Holds the rules that create, level and apply equipment. Generate and Enhance use an
 * IDeterministicRandomSource in a fixed order, so the same sequence of random values yields the
 * same item. Every draw goes through Draw, which rejects results outside the bound. Both return
 * new AlphaEquipmentItem instances, whose constructor rechecks the result. Resolve turns a base
 * CombatStats and a list of worn items into equipped stats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Combat;
namespace IxlaLix.Tactics.Items;
public static class AlphaEquipmentRules
{
    /// <summary>
    /// Costs are indexed by current level: 10 to go from level 0 to 1 and 550 from 11 to 12, so
    /// reaching level 12 from 0 costs 2080 in total.
    /// </summary>
    public const int LevelCap=12;static readonly int[] Costs={10,15,25,40,60,90,130,180,240,320,420,550};
    /// <summary>
    /// AGI covers 100 to 300 basis points; every other stat covers 1000 to 2000.
    /// </summary>
    public static void Range(EquipmentStat stat,out int min,out int max){if(!Enum.IsDefined(typeof(EquipmentStat),stat))throw new ArgumentOutOfRangeException(nameof(stat));min=stat==EquipmentStat.AGI?100:1000;max=stat==EquipmentStat.AGI?300:2000;}
    public static int NextCost(int level){if(level<0||level>=LevelCap)throw new ArgumentOutOfRangeException(nameof(level));return Costs[level];}
    /// <summary>
    /// The flat main value grows by one per level, so Warden Plate (base 4) at level 5 gives 9.
    /// </summary>
    public static int MainValue(AlphaEquipmentItem item)=>checked(AlphaEquipmentCatalog.Get(item.DefinitionId).MainValue+item.Level);
    /// <summary>
    /// For each affix it draws a pool index, then a roll, and removes the chosen stat so none
    /// repeats. The affixes are sorted by stat value because the item constructor demands that
    /// order. A new item starts at level 0 and revision 1, with no boosts.
    /// </summary>
    public static AlphaEquipmentItem Generate(Guid id,string definitionId,IDeterministicRandomSource random){if(random==null)throw new ArgumentNullException(nameof(random));var d=AlphaEquipmentCatalog.Get(definitionId);var pool=d.LegalStats.ToList();var affixes=new List<AlphaEquipmentAffix>();for(int i=0;i<d.AffixCount;i++){var index=Draw(random,pool.Count);var stat=pool[index];pool.RemoveAt(index);affixes.Add(new AlphaEquipmentAffix(stat,Roll(stat,random)));}return new AlphaEquipmentItem(id,d.Id,0,1,affixes.OrderBy(r=>(int)r.Stat),Array.Empty<AlphaEquipmentBoost>());}
    /// <summary>
    /// Enhance raises level and revision by one, and at levels 3, 6, 9 and 12 it adds a boost on a
    /// randomly drawn existing affix. Resolve sums flat main values plus reached set bonuses, and
    /// secondary basis points, per stat. It then computes base + flat + base*bp/10000 with integer
    /// division, so base 50, flat 3 and 1500 bp give 50+3+7 = 60. Movement passes through
    /// unchanged. Roll picks one of (max−min)/100+1 steps, 3 for AGI and 11 otherwise.
    /// </summary>
    public static AlphaEquipmentItem Enhance(AlphaEquipmentItem item,IDeterministicRandomSource random){if(item==null||random==null)throw new ArgumentNullException();if(item.Level>=LevelCap)throw new ArgumentOutOfRangeException(nameof(item));int level=item.Level+1;var boosts=item.Boosts.ToList();if(level%3==0&&item.Affixes.Count>0){var a=item.Affixes[Draw(random,item.Affixes.Count)];boosts.Add(new AlphaEquipmentBoost(level,a.Stat,Roll(a.Stat,random)));}return new AlphaEquipmentItem(item.Id,item.DefinitionId,level,checked(item.Revision+1),item.Affixes,boosts);}    public static CombatStats Resolve(CombatStats baseline,IReadOnlyList<AlphaEquipmentItem> loadout){if(baseline==null||loadout==null)throw new ArgumentNullException();if(loadout.Count>6)throw new ArgumentException("Six equipment slots maximum.");var slots=new HashSet<EquipmentSlot>();var equipment=new HashSet<Guid>();var major=new long[7];var secondary=new long[7];var set=new Dictionary<string,int>(StringComparer.Ordinal);foreach(var piece in loadout){if(piece==null)throw new ArgumentException("Null item.");var d=AlphaEquipmentCatalog.Get(piece.DefinitionId);if(!slots.Add(d.Slot)||!equipment.Add(piece.Id))throw new ArgumentException("Duplicate slot or instance.");major[(int)d.MainStat]=checked(major[(int)d.MainStat]+MainValue(piece));foreach(var a in piece.Affixes)secondary[(int)a.Stat]=checked(secondary[(int)a.Stat]+piece.SecondaryBasisPoints(a.Stat));set.TryGetValue(d.SetId,out int count);set[d.SetId]=count+1;}foreach(var s in AlphaEquipmentCatalog.Sets)if(set.TryGetValue(s.Id,out int c))foreach(var b in s.Bonuses)if(c>=b.Count)foreach(var m in b.Modifiers)major[(int)m.Stat]=checked(major[(int)m.Stat]+m.Value);int[] baseStats={baseline.MaxHP,baseline.MaxMP,baseline.PhysicalAttack,baseline.MagicAttack,baseline.PhysicalDefense,baseline.MagicDefense,baseline.AGI};int[] result=new int[7];for(int i=0;i<7;i++)result[i]=checked((int)(baseStats[i]+major[i]+(baseStats[i]*secondary[i])/10000));return new CombatStats(result[0],result[1],result[2],result[3],result[4],result[5],result[6],baseline.Movement);}    static int Roll(EquipmentStat stat,IDeterministicRandomSource random){Range(stat,out var min,out var max);return min+Draw(random,(max-min)/100+1)*100;}static int Draw(IDeterministicRandomSource random,int count){int v=random.NextInt(count);if(v<0||v>=count)throw new InvalidOperationException("RNG returned a value outside its bound.");return v;}
}
