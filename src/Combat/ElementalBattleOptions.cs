/*
 * Validates a unit-ID-to-element mapping and stores it read-only, sorted ordinally by ID, so
 * enumeration order does not depend on input order. IDs must be nonempty, free of whitespace and
 * unique, and each element must be a defined enum value. The first bad entry throws, and then no
 * options object is created.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxlaLix.Tactics.Combat
{
    public sealed class ElementalBattleOptions
    {
        public IReadOnlyDictionary<string, CombatElement> UnitElements { get; }

        public ElementalBattleOptions(
            IEnumerable<KeyValuePair<string, CombatElement>> unitElements)
        {
            if (unitElements == null) throw new ArgumentNullException(nameof(unitElements));
            // The entries go into a new dictionary, so later changes to the source sequence do not
            // reach these options.
            var copy = new SortedDictionary<string, CombatElement>(
                StringComparer.Ordinal);
            foreach (var entry in unitElements)
            {
                if (string.IsNullOrEmpty(entry.Key))
                {
                    throw new ArgumentException("Unit IDs must be nonempty and contain no whitespace.", nameof(unitElements));
                }
                foreach (char value in entry.Key)
                {
                    if (char.IsWhiteSpace(value))
                    {
                        throw new ArgumentException("Unit IDs must contain no whitespace.", nameof(unitElements));
                    }
                }
                // Ordinal comparison treats "a" and "A" as different, so only exact duplicates are
                // rejected.
                if (copy.ContainsKey(entry.Key))
                {
                    throw new ArgumentException("Unit IDs must be ordinally unique.", nameof(unitElements));
                }
                if (!Enum.IsDefined(typeof(CombatElement), entry.Value))
                {
                    throw new ArgumentOutOfRangeException(nameof(unitElements), "Element must be defined.");
                }
                copy.Add(entry.Key, entry.Value);
            }
            UnitElements = new ReadOnlyDictionary<string, CombatElement>(copy);
        }
    }

}
