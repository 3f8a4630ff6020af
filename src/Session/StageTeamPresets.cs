/*
 * Defines stage keys, two-unit team presets and an immutable, sorted collection of presets. A key
 * pairs a defined source kind with a non-blank stage ID, compared ordinally. A preset holds
 * exactly two distinct valid owned-unit IDs. The collection rejects duplicate keys and orders
 * entries by source kind, then stage ID. WithPreset returns a new collection with one key replaced
 * or added and leaves the original untouched.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Session
{
    public enum StageTeamSourceKind
    {
        Activity = 1,
        TrainingArena = 2,
    }

    public readonly struct StageTeamKey : IEquatable<StageTeamKey>
    {
        public StageTeamSourceKind SourceKind { get; }
        public string StageId { get; }
        /// <summary>
        /// False for default(StageTeamKey), since 0 is not a defined source kind and StageId is
        /// null.
        /// </summary>
        public bool IsValid => Enum.IsDefined(typeof(StageTeamSourceKind), SourceKind) && !string.IsNullOrWhiteSpace(StageId);

        public StageTeamKey(StageTeamSourceKind sourceKind, string stageId)
        {
            if (!Enum.IsDefined(typeof(StageTeamSourceKind), sourceKind)) throw new ArgumentOutOfRangeException(nameof(sourceKind));
            if (string.IsNullOrWhiteSpace(stageId)) throw new ArgumentException("Stage ID is required.", nameof(stageId));
            SourceKind = sourceKind;
            StageId = stageId;
        }

        public bool Equals(StageTeamKey other) =>
            SourceKind == other.SourceKind && StringComparer.Ordinal.Equals(StageId, other.StageId);
        public override bool Equals(object obj) => obj is StageTeamKey key && Equals(key);
        /// <summary>
        /// A null StageId hashes as an empty string, so a default key does not throw.
        /// </summary>
        public override int GetHashCode() => ((int)SourceKind * 397) ^ StringComparer.Ordinal.GetHashCode(StageId ?? string.Empty);
        public static bool operator ==(StageTeamKey left, StageTeamKey right) => left.Equals(right);
        public static bool operator !=(StageTeamKey left, StageTeamKey right) => !left.Equals(right);
    }

    public sealed class StageTeamPreset
    {
        public StageTeamKey Key { get; }
        public IReadOnlyList<OwnedUnitId> OwnedUnitIds { get; }

        public StageTeamPreset(StageTeamKey key, IEnumerable<OwnedUnitId> ownedUnitIds)
        {
            if (!key.IsValid) throw new ArgumentException("Stage key must be valid.", nameof(key));
            if (ownedUnitIds == null) throw new ArgumentNullException(nameof(ownedUnitIds));
            // Copies the sequence once, so it is enumerated a single time and later changes to the
            // source cannot alter the preset.
            var values = new List<OwnedUnitId>(ownedUnitIds);
            // Example: the same valid ID twice, or three IDs, is rejected.
            if (values.Count != 2 || !values[0].IsValid || !values[1].IsValid || values[0] == values[1])
            {
                throw new ArgumentException(
                    "Stage team requires exactly two distinct valid owned-unit IDs.",
                    nameof(ownedUnitIds));
            }
            Key = key;
            OwnedUnitIds = Array.AsReadOnly(values.ToArray());
        }
    }

    public sealed class StageTeamPresets
    {
        public IReadOnlyList<StageTeamPreset> Entries { get; }
        public int Count => Entries.Count;

        public StageTeamPresets(IEnumerable<StageTeamPreset> entries)
        {
            if (entries == null) throw new ArgumentNullException(nameof(entries));
            var values = new List<StageTeamPreset>();
            var keys = new HashSet<StageTeamKey>();
            foreach (var entry in entries)
            {
                // A duplicate key throws rather than one entry overriding the other.
                if (entry == null || !entry.Key.IsValid || !keys.Add(entry.Key))
                {
                    throw new ArgumentException("Stage presets require non-null unique valid keys.", nameof(entries));
                }
                values.Add(entry);
            }
            // Orders by source kind first, then by ordinal stage ID, so the result does not depend
            // on input order. Activity "z" sorts before TrainingArena "a" because Activity is 1
            // and TrainingArena is 2.
            values.Sort((a, b) => a.Key.SourceKind == b.Key.SourceKind
                ? StringComparer.Ordinal.Compare(a.Key.StageId, b.Key.StageId)
                : a.Key.SourceKind.CompareTo(b.Key.SourceKind));
            Entries = Array.AsReadOnly(values.ToArray());
        }

        public bool TryGet(StageTeamKey key, out StageTeamPreset preset)
        {
            // Linear search over the sorted entries using ordinal key equality.
            foreach (var candidate in Entries)
            {
                if (candidate.Key == key) { preset = candidate; return true; }
            }
            preset = null;
            return false;
        }

        public StageTeamPresets WithPreset(StageTeamPreset preset)
        {
            if (preset == null) throw new ArgumentNullException(nameof(preset));
            // Drops any entry with the same key and appends the new preset, letting the
            // constructor revalidate and re-sort.
            var values = new List<StageTeamPreset>();
            foreach (var existing in Entries)
            {
                if (existing.Key != preset.Key) values.Add(existing);
            }
            values.Add(preset);
            return new StageTeamPresets(values);
        }
    }
}
