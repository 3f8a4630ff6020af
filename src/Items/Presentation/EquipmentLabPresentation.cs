/*
 * Declares two option sets: four sort keys and a three-way equipped-state filter.
 */
namespace IxlaLix.Tactics.Items.Presentation
{
    public enum EquipmentLabSort
    {
        Rarity,
        Slot,
        Name,
        EquippedState,
    }

    public enum EquipmentEquippedFilter
    {
        All,
        Equipped,
        Unequipped,
    }
}
