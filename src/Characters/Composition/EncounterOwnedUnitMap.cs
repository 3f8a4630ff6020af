/*
 * Holds a one-to-one mapping from encounter unit IDs to owned-unit IDs: the constructor rejects
 * blank or whitespace-containing keys, invalid owned IDs, and repeats on either side, then stores
 * the entries sorted by ordinal key for enumeration alongside an ordinal dictionary for TryGet.
 * OwnedEncounterComposer builds it from the Player slots it fills, and OwnedEncounterComposition
 * checks it against the snapshot's Player units.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Characters.Composition
{
    public sealed class EncounterOwnedUnitMap : IEnumerable<KeyValuePair<string, OwnedUnitId>>
    {
        /// <summary>
        /// Sorted array backing Entries, Count and enumeration; the dictionary holds the same pairs
        /// for lookup.
        /// </summary>
        private readonly KeyValuePair<string, OwnedUnitId>[] entries;
        private readonly Dictionary<string, OwnedUnitId> ownedUnitIdsByEncounterId;

        public int Count => entries.Length;

        public IReadOnlyList<KeyValuePair<string, OwnedUnitId>> Entries { get; }

        public EncounterOwnedUnitMap(
            IEnumerable<KeyValuePair<string, OwnedUnitId>> entries)
        {
            if (entries == null)
            {
                throw new ArgumentNullException("entries");
            }

            var copies = new List<KeyValuePair<string, OwnedUnitId>>();
            ownedUnitIdsByEncounterId = new Dictionary<string, OwnedUnitId>(
                StringComparer.Ordinal);
            // Guards the value side, so two encounter IDs cannot point at the same owned unit.
            var usedOwnedIds = new HashSet<OwnedUnitId>();

            foreach (KeyValuePair<string, OwnedUnitId> entry in entries)
            {
                ValidateEncounterId(entry.Key, "entries");
                if (!entry.Value.IsValid)
                {
                    throw new ArgumentException(
                        "Encounter-to-owned mappings require valid owned-unit IDs.",
                        "entries");
                }

                // Key uniqueness is checked before value uniqueness, so an entry repeating both
                // reports the duplicate encounter ID.
                if (!ownedUnitIdsByEncounterId.TryAdd(entry.Key, entry.Value))
                {
                    throw new ArgumentException(
                        "Encounter unit IDs must be unique; duplicate ID '" + entry.Key + "'.",
                        "entries");
                }

                if (!usedOwnedIds.Add(entry.Value))
                {
                    throw new ArgumentException(
                        "Owned unit ID '" + entry.Value.Value +
                        "' cannot appear more than once.",
                        "entries");
                }

                copies.Add(entry);
            }

            // Sorting by ordinal key makes Entries and enumeration independent of input order;
            // keys "p2", "P1", "p1" come out as "P1", "p1", "p2".
            copies.Sort(delegate(
                KeyValuePair<string, OwnedUnitId> left,
                KeyValuePair<string, OwnedUnitId> right)
            {
                return StringComparer.Ordinal.Compare(left.Key, right.Key);
            });

            this.entries = copies.ToArray();
            Entries = Array.AsReadOnly(this.entries);
        }

        public bool TryGet(
            string encounterUnitId,
            out OwnedUnitId ownedUnitId)
        {
            // The query goes through the same validation, so a null, empty or
            // whitespace-containing ID throws instead of returning false.
            ValidateEncounterId(encounterUnitId, "encounterUnitId");
            return ownedUnitIdsByEncounterId.TryGetValue(
                encounterUnitId,
                out ownedUnitId);
        }

        public IEnumerator<KeyValuePair<string, OwnedUnitId>> GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<string, OwnedUnitId>>)entries)
                .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Rejects null and "" first, then any character char.IsWhiteSpace accepts, including inner
        /// spaces, tabs and newlines, so "a b" fails.
        /// </summary>
        private static void ValidateEncounterId(string encounterUnitId, string parameterName)
        {
            if (string.IsNullOrEmpty(encounterUnitId))
            {
                throw new ArgumentException(
                    "Encounter unit ID must be nonempty and contain no whitespace.",
                    parameterName);
            }

            foreach (char character in encounterUnitId)
            {
                if (char.IsWhiteSpace(character))
                {
                    throw new ArgumentException(
                        "Encounter unit ID must contain no whitespace.",
                        parameterName);
                }
            }
        }
    }
}
