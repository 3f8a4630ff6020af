/*
 * Holds validated, read-only profile data. M5MetaFlag pairs an ID with a boolean. M5MetaState
 * bundles a profile ID, two non-negative currency totals and uniquely named flags. M5MetaSnapshot
 * copies a state's ID and totals together with a save status and owned counts. Each constructor
 * throws an ArgumentException-derived exception on bad input, so an existing instance satisfies
 * these rules.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Persistence
{
    /// <summary>Immutable local-profile wallet and meta flags.</summary>
    public sealed class M5MetaState
    {
        private readonly M5MetaFlag[] metaFlags;

        public string ProfileId { get; }
        public long Gold { get; }
        public long Crystals { get; }
        public IReadOnlyList<M5MetaFlag> MetaFlags { get; }

        public M5MetaState(string profileId, long gold, long crystals)
            : this(profileId, gold, crystals, Array.Empty<M5MetaFlag>())
        {
        }

        public M5MetaState(
            string profileId,
            long gold,
            long crystals,
            IEnumerable<M5MetaFlag> metaFlags)
        {
            if (string.IsNullOrWhiteSpace(profileId))
            {
                throw new ArgumentException(
                    "Local profile ID is required.", nameof(profileId));
            }
            if (gold < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(gold));
            }
            if (crystals < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(crystals));
            }
            if (metaFlags == null)
            {
                throw new ArgumentNullException(nameof(metaFlags));
            }

            // The caller's sequence is enumerated once and copied, so later changes to it do not
            // reach this state. A null entry throws, and so does a repeated ID under ordinal
            // comparison: "gold" and "Gold" may coexist, but two "gold" flags fail.
            List<M5MetaFlag> sortedFlags = new List<M5MetaFlag>();
            HashSet<string> identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (M5MetaFlag flag in metaFlags)
            {
                if (flag == null)
                {
                    throw new ArgumentException(
                        "Meta flags cannot contain null.", nameof(metaFlags));
                }
                if (!identifiers.Add(flag.Id))
                {
                    throw new ArgumentException(
                        "Duplicate meta flag '" + flag.Id + "'.", nameof(metaFlags));
                }
                sortedFlags.Add(flag);
            }
            // Sorting by ordinal ID gives the same order for equal flag sets whatever order they
            // arrived in. Uppercase sorts first, so "Zeta" comes before "alpha".
            sortedFlags.Sort((left, right) =>
                StringComparer.Ordinal.Compare(left.Id, right.Id));

            ProfileId = profileId;
            Gold = gold;
            Crystals = crystals;
            this.metaFlags = sortedFlags.ToArray();
            // Wraps the private array read-only, so callers cannot add or replace flags through
            // MetaFlags.
            MetaFlags = Array.AsReadOnly(this.metaFlags);
        }
    }

    /// <summary>Immutable meta flag.</summary>
    public sealed class M5MetaFlag
    {
        public string Id { get; }
        public bool Value { get; }

        public M5MetaFlag(string id, bool value)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Meta flag ID is required.", nameof(id));
            }
            Id = id;
            Value = value;
        }
    }

    /// <summary>Immutable presentation snapshot of validated local meta counts.</summary>
    public sealed class M5MetaSnapshot
    {
        public int SchemaVersion { get; }
        public M5SaveStatus Status { get; }
        public string StatusDetail { get; }
        public string ProfileId { get; }
        public long Gold { get; }
        public long Crystals { get; }
        public int OwnedUnitCount { get; }
        public int OwnedEquipmentCount { get; }

        public M5MetaSnapshot(
            M5SaveStatus status,
            string statusDetail,
            M5MetaState meta,
            int ownedUnitCount,
            int ownedEquipmentCount)
        {
            // Rejects numbers cast to M5SaveStatus that name no member.
            if (!Enum.IsDefined(typeof(M5SaveStatus), status))
            {
                throw new ArgumentOutOfRangeException(nameof(status));
            }
            if (string.IsNullOrWhiteSpace(statusDetail))
            {
                throw new ArgumentException(
                    "Save status detail is required.", nameof(statusDetail));
            }
            if (meta == null)
            {
                throw new ArgumentNullException(nameof(meta));
            }
            if (ownedUnitCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(ownedUnitCount));
            }
            if (ownedEquipmentCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(ownedEquipmentCount));
            }

            // SchemaVersion comes from M5SaveContract.SchemaVersion, not from any argument. Only
            // the profile ID and currency totals are read from meta; its flags are not carried
            // over.
            SchemaVersion = M5SaveContract.SchemaVersion;
            Status = status;
            StatusDetail = statusDetail;
            ProfileId = meta.ProfileId;
            Gold = meta.Gold;
            Crystals = meta.Crystals;
            OwnedUnitCount = ownedUnitCount;
            OwnedEquipmentCount = ownedEquipmentCount;
        }
    }
}
