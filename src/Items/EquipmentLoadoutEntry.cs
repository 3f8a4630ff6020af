/*
 * Pairs an equipment slot with the owned item placed in it, compared by value on both fields. The
 * constructor requires a declared slot and a valid ID, though default(EquipmentLoadoutEntry)
 * bypasses it.
 */
using System;

namespace IxlaLix.Tactics.Items
{
    public readonly struct EquipmentLoadoutEntry : IEquatable<EquipmentLoadoutEntry>
    {
        public EquipmentSlot Slot { get; }
        public OwnedEquipmentId EquipmentId { get; }

        public EquipmentLoadoutEntry(EquipmentSlot slot, OwnedEquipmentId equipmentId)
        {
            if (!Enum.IsDefined(typeof(EquipmentSlot), slot))
                throw new ArgumentOutOfRangeException(nameof(slot));
            if (!equipmentId.IsValid)
                throw new ArgumentException(
                    "Owned equipment ID must be valid.",
                    nameof(equipmentId));

            Slot = slot;
            EquipmentId = equipmentId;
        }

        public bool Equals(EquipmentLoadoutEntry other)
        {
            return Slot == other.Slot && EquipmentId.Equals(other.EquipmentId);
        }

        public override bool Equals(object? obj)
        {
            return obj is EquipmentLoadoutEntry other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Multiplying the slot by 397 and XORing the ID hash gives equal entries equal hashes,
            // and the same item in different slots usually hashes differently.
            return ((int)Slot * 397) ^ EquipmentId.GetHashCode();
        }

        public static bool operator ==(
            EquipmentLoadoutEntry left,
            EquipmentLoadoutEntry right) => left.Equals(right);

        public static bool operator !=(
            EquipmentLoadoutEntry left,
            EquipmentLoadoutEntry right) => !left.Equals(right);
    }
}
