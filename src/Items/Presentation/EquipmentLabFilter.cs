/*
 * Immutable value type holding optional slot, rarity and set criteria plus an equipped-state
 * filter; All leaves all three criteria null, with equipped set to All.
 */
namespace IxlaLix.Tactics.Items.Presentation
{
    /// <summary>Shared no-context filter.</summary>
    public readonly struct EquipmentLabFilter
    {
        /// <summary>Creates an immutable filter.</summary>
        public EquipmentLabFilter(EquipmentSlot? slot, EquipmentRarity? rarity, EquipmentSetId? setId, EquipmentEquippedFilter equipped)
        {
            // The constructor only stores the arguments; a null criterion means no restriction on
            // that field, as All shows.
            Slot = slot;
            Rarity = rarity;
            SetId = setId;
            Equipped = equipped;
        }
        /// <summary>Optional slot.</summary>
        public EquipmentSlot? Slot { get; }
        /// <summary>Optional rarity.</summary>
        public EquipmentRarity? Rarity { get; }
        /// <summary>Optional equipment set.</summary>
        public EquipmentSetId? SetId { get; }
        /// <summary>Equipped state.</summary>
        public EquipmentEquippedFilter Equipped { get; }
        /// <summary>Unrestricted filter.</summary>
        public static EquipmentLabFilter All { get { return new EquipmentLabFilter(null, null, null, EquipmentEquippedFilter.All); } }
    }
}
