/*
 * Holds the fixed equipment data in two static read-only lists, twelve item definitions and two
 * set definitions, plus a lookup by id. Building each entry runs the validating constructors of
 * AlphaEquipmentDefinition, AlphaEquipmentSet and AlphaEquipmentSetBonus during static
 * initialization. A malformed entry therefore makes the first use of the class throw a
 * TypeInitializationException, not some later call. Items, loadouts and the rules class turn a
 * stored definition id back into its definition through Get. The stat resolver walks Sets to apply
 * set bonuses.
 */
using System.Collections.Generic;

namespace IxlaLix.Tactics.Items;

/// <summary>Read-only catalog of equipment definitions and set bonuses.</summary>
public static class AlphaEquipmentCatalog
{
    public const string CombatSha256 = "5B87C202B688E3830339B4A4A7D6DF4D85FEB9E3A5C30D39C9D31C13CFA00E38";
    public const string BattleContentSha256 = "C5C7995E006354FBDE00A8CD8D401D178771A3BA57080F0EB2829A0FD53FC5CD";
    public const int Revision = 1;
    /// <summary>
    /// Scans Definitions in order with an ordinal, case-sensitive comparison and returns the first
    /// match. An id that matches nothing throws ArgumentException and never yields null. That
    /// includes null and a different letter case such as "Equipment.arcanist.boots". Callers such
    /// as the item constructor therefore reject unknown ids by exception.
    /// </summary>
    public static AlphaEquipmentDefinition Get(string id){foreach(var d in Definitions)if(System.StringComparer.Ordinal.Equals(d.Id,id))return d;throw new System.ArgumentException("Unknown equipment definition.");}

    /// <summary>
    /// Twelve entries, one per slot (weapon, head, armor, gloves, boots, accessory) for each of the
    /// two sets. After rarity come the main stat, the flat main value and the affix count. The
    /// constructor requires the affix count to equal the rarity's integer value, so the Legendary
    /// accessories carry 4 affixes and the Common pieces carry 0. Every entry lists all seven stats
    /// as legal affixes. Generate draws AffixCount of them without repeats.
    /// </summary>
    public static readonly IReadOnlyList<AlphaEquipmentDefinition> Definitions = System.Array.AsReadOnly(new[]{
        new AlphaEquipmentDefinition("equipment.arcanist.accessory","Astral Charm",EquipmentSlot.Accessory,EquipmentRarity.Legendary,EquipmentStat.MaxMP,3,4,"set.arcanist",new[]{EquipmentStat.MaxHP,EquipmentStat.MaxMP,EquipmentStat.PhysicalAttack,EquipmentStat.MagicAttack,EquipmentStat.PhysicalDefense,EquipmentStat.MagicDefense,EquipmentStat.AGI}),
        new AlphaEquipmentDefinition("equipment.arcanist.armor","Mystic Robe",EquipmentSlot.Armor,EquipmentRarity.Uncommon,EquipmentStat.MagicDefense,2,1,"set.arcanist",new[]{EquipmentStat.MaxHP,EquipmentStat.MaxMP,EquipmentStat.PhysicalAttack,EquipmentStat.MagicAttack,EquipmentStat.PhysicalDefense,EquipmentStat.MagicDefense,EquipmentStat.AGI}),
        new AlphaEquipmentDefinition("equipment.arcanist.boots","Windstep Boots",EquipmentSlot.Boots,EquipmentRarity.Common,EquipmentStat.AGI,1,0,"set.arcanist",new[]{EquipmentStat.MaxHP,EquipmentStat.MaxMP,EquipmentStat.PhysicalAttack,EquipmentStat.MagicAttack,EquipmentStat.PhysicalDefense,EquipmentStat.MagicDefense,EquipmentStat.AGI}),
        new AlphaEquipmentDefinition("equipment.arcanist.gloves","Spellweave Gloves",EquipmentSlot.Gloves,EquipmentRarity.Rare,EquipmentStat.MagicAttack,2,2,"set.arcanist",new[]{EquipmentStat.MaxHP,EquipmentStat.MaxMP,EquipmentStat.PhysicalAttack,EquipmentStat.MagicAttack,EquipmentStat.PhysicalDefense,EquipmentStat.MagicDefense,EquipmentStat.AGI}),
        new AlphaEquipmentDefinition("equipment.arcanist.head","Oracle Circlet",EquipmentSlot.Head,EquipmentRarity.Rare,EquipmentStat.MaxMP,3,2,"set.arcanist",new[]{EquipmentStat.MaxHP,EquipmentStat.MaxMP,EquipmentStat.PhysicalAttack,EquipmentStat.MagicAttack,EquipmentStat.PhysicalDefense,EquipmentStat.MagicDefense,EquipmentStat.AGI}),
        new AlphaEquipmentDefinition("equipment.arcanist.weapon","Arcane Rod",EquipmentSlot.Weapon,EquipmentRarity.Epic,EquipmentStat.MagicAttack,3,3,"set.arcanist",new[]{EquipmentStat.MaxHP,EquipmentStat.MaxMP,EquipmentStat.PhysicalAttack,EquipmentStat.MagicAttack,EquipmentStat.PhysicalDefense,EquipmentStat.MagicDefense,EquipmentStat.AGI}),
        new AlphaEquipmentDefinition("equipment.vanguard.accessory","Warden Sigil",EquipmentSlot.Accessory,EquipmentRarity.Legendary,EquipmentStat.MaxHP,3,4,"set.vanguard",new[]{EquipmentStat.MaxHP,EquipmentStat.MaxMP,EquipmentStat.PhysicalAttack,EquipmentStat.MagicAttack,EquipmentStat.PhysicalDefense,EquipmentStat.MagicDefense,EquipmentStat.AGI}),
        new AlphaEquipmentDefinition("equipment.vanguard.armor","Warden Plate",EquipmentSlot.Armor,EquipmentRarity.Epic,EquipmentStat.MaxHP,4,3,"set.vanguard",new[]{EquipmentStat.MaxHP,EquipmentStat.MaxMP,EquipmentStat.PhysicalAttack,EquipmentStat.MagicAttack,EquipmentStat.PhysicalDefense,EquipmentStat.MagicDefense,EquipmentStat.AGI}),
        new AlphaEquipmentDefinition("equipment.vanguard.boots","Warden Greaves",EquipmentSlot.Boots,EquipmentRarity.Rare,EquipmentStat.AGI,1,2,"set.vanguard",new[]{EquipmentStat.MaxHP,EquipmentStat.MaxMP,EquipmentStat.PhysicalAttack,EquipmentStat.MagicAttack,EquipmentStat.PhysicalDefense,EquipmentStat.MagicDefense,EquipmentStat.AGI}),
        new AlphaEquipmentDefinition("equipment.vanguard.gloves","Warden Grips",EquipmentSlot.Gloves,EquipmentRarity.Common,EquipmentStat.PhysicalAttack,1,0,"set.vanguard",new[]{EquipmentStat.MaxHP,EquipmentStat.MaxMP,EquipmentStat.PhysicalAttack,EquipmentStat.MagicAttack,EquipmentStat.PhysicalDefense,EquipmentStat.MagicDefense,EquipmentStat.AGI}),
        new AlphaEquipmentDefinition("equipment.vanguard.head","Warden Helm",EquipmentSlot.Head,EquipmentRarity.Uncommon,EquipmentStat.PhysicalDefense,1,1,"set.vanguard",new[]{EquipmentStat.MaxHP,EquipmentStat.MaxMP,EquipmentStat.PhysicalAttack,EquipmentStat.MagicAttack,EquipmentStat.PhysicalDefense,EquipmentStat.MagicDefense,EquipmentStat.AGI}),
        new AlphaEquipmentDefinition("equipment.vanguard.weapon","Warden Blade",EquipmentSlot.Weapon,EquipmentRarity.Rare,EquipmentStat.PhysicalAttack,2,2,"set.vanguard",new[]{EquipmentStat.MaxHP,EquipmentStat.MaxMP,EquipmentStat.PhysicalAttack,EquipmentStat.MagicAttack,EquipmentStat.PhysicalDefense,EquipmentStat.MagicDefense,EquipmentStat.AGI})});

    /// <summary>
    /// Each set grants flat modifiers at 2, 4 and 6 worn pieces, and Resolve applies every
    /// threshold reached, so they stack. Six vanguard pieces add +1 PhysicalDefense, +2
    /// PhysicalAttack and +4 MaxHP, while three pieces add only the +1 PhysicalDefense. These set
    /// ids must match the SetId values in Definitions, because Resolve counts worn pieces by that
    /// id.
    /// </summary>
    public static readonly IReadOnlyList<AlphaEquipmentSet> Sets = System.Array.AsReadOnly(new[]{
        new AlphaEquipmentSet("set.arcanist",new[]{new AlphaEquipmentSetBonus(2,new[]{new EquipmentStatModifier(EquipmentStat.MagicDefense,1)}),new AlphaEquipmentSetBonus(4,new[]{new EquipmentStatModifier(EquipmentStat.MagicAttack,2)}),new AlphaEquipmentSetBonus(6,new[]{new EquipmentStatModifier(EquipmentStat.MaxMP,4)})}),
        new AlphaEquipmentSet("set.vanguard",new[]{new AlphaEquipmentSetBonus(2,new[]{new EquipmentStatModifier(EquipmentStat.PhysicalDefense,1)}),new AlphaEquipmentSetBonus(4,new[]{new EquipmentStatModifier(EquipmentStat.PhysicalAttack,2)}),new AlphaEquipmentSetBonus(6,new[]{new EquipmentStatModifier(EquipmentStat.MaxHP,4)})})});
}
