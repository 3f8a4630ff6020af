/*
 * A single bonus of a positive amount to one stat. The constructor rejects undefined stats and any
 * value of zero or less, so every constructed instance raises its stat.
 */
using System;

namespace IxlaLix.Tactics.Items;

public readonly struct EquipmentStatModifier
{
    public EquipmentStat Stat { get; }

    public int Value { get; }

    public EquipmentStatModifier(EquipmentStat stat, int value)
    {
        if (!Enum.IsDefined(typeof(EquipmentStat), stat))
        {
            throw new ArgumentOutOfRangeException(nameof(stat));
        }

        // Zero is rejected too, so a constructed modifier never leaves its stat unchanged.
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "Equipment stat modifier value must be strictly positive."
            );
        }

        Stat = stat;
        Value = value;
    }
}
