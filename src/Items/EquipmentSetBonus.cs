/*
 * Defines the flat stat modifiers granted at one set threshold. The constructor requires a
 * declared threshold and at least one modifier, each naming a declared stat with a positive value,
 * with no stat repeated. It then stores the modifiers sorted by the stat enum's underlying value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxlaLix.Tactics.Items
{
    public sealed class EquipmentSetBonus
    {
        private readonly ReadOnlyCollection<EquipmentStatModifier> modifiers;

        public EquipmentSetThreshold Threshold { get; }
        public IReadOnlyList<EquipmentStatModifier> Modifiers => modifiers;

        public EquipmentSetBonus(
            EquipmentSetThreshold threshold,
            IEnumerable<EquipmentStatModifier> modifiers)
        {
            if (!Enum.IsDefined(typeof(EquipmentSetThreshold), threshold))
                throw new ArgumentOutOfRangeException(nameof(threshold));
            if (modifiers is null)
                throw new ArgumentNullException(nameof(modifiers));

            List<EquipmentStatModifier> sortedModifiers = new();
            HashSet<EquipmentStat> seenStats = new();
            foreach (EquipmentStatModifier modifier in modifiers)
            {
                if (!Enum.IsDefined(typeof(EquipmentStat), modifier.Stat)
                    || modifier.Value <= 0)
                    throw new ArgumentException(
                        "Every set modifier must be a defined positive flat modifier.",
                        nameof(modifiers));

                // Repeats are rejected rather than summed: two entries for the same stat with
                // values 5 and 3 throw instead of becoming 8.
                if (!seenStats.Add(modifier.Stat))
                    throw new ArgumentException(
                        "A set threshold cannot modify the same stat more than once.",
                        nameof(modifiers));

                sortedModifiers.Add(modifier);
            }

            // This is checked after the loop, so an empty sequence fails here, while invalid
            // entries fail earlier with their own message.
            if (sortedModifiers.Count == 0)
                throw new ArgumentException(
                    "A set bonus requires at least one modifier.",
                    nameof(modifiers));

            sortedModifiers.Sort((left, right) =>
                left.Stat.CompareTo(right.Stat));
            Threshold = threshold;
            this.modifiers = sortedModifiers.AsReadOnly();
        }
    }
}
