using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Combat.Authoring
{
    /// <summary>
    /// A complete immutable set of display identities for one snapshotted encounter.
    /// </summary>
    public sealed class EncounterPresentationData
    {
        /// <summary>Identifies presentation content that matches exactly one encounter snapshot.</summary>
        public readonly struct UnitIdentity
        {
            /// <summary>Stable encounter instance identity shared with execution and logs.</summary>
            public string InstanceId { get; }

            /// <summary>Nonempty display identity used only by presentation.</summary>
            public string DisplayName { get; }

            /// <summary>
            /// Creates one immutable presentation identity.
            /// </summary>
            /// <param name="instanceId">Encounter instance identity.</param>
            /// <param name="displayName">Nonempty presentation name.</param>
            public UnitIdentity(string instanceId, string displayName)
                : this(instanceId, displayName, null) { }

            /// <summary>
            /// Creates one immutable presentation identity with an optional authored character visual key.
            /// </summary>
            /// <param name="instanceId">Encounter instance identity.</param>
            /// <param name="displayName">Nonempty presentation name.</param>
            /// <param name="visualKey">Optional shared character visual contract key.</param>
            public UnitIdentity(
                string instanceId,
                string displayName,
                string visualKey)
            {
                // A visual key is optional. When one is supplied, it must meet the same nonempty,
                // no-whitespace rule as instance IDs.
                if (visualKey != null)
                {
                    ValidateInstanceId(visualKey);
                }

                ValidateInstanceId(instanceId);
                // A display name may contain spaces, but it needs at least one non-whitespace
                // character.
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    throw new ArgumentException(
                        "Display name must be nonempty.",
                        nameof(displayName));
                }

                InstanceId = instanceId;
                DisplayName = displayName;
                VisualKey = visualKey;
            }

            /// <summary>Optional stable shared character visual/state contract key.</summary>
            public string VisualKey { get; }
        }

        /// <summary>A concrete presentation instance with no display identities.</summary>
        public static EncounterPresentationData Empty { get; }
            = new(Array.Empty<UnitIdentity>());

        /// <summary>
        /// The lookup holds display names only. Visual keys can be reached only through Units.
        /// </summary>
        private readonly Dictionary<string, string> displayNamesByInstanceId;

        /// <summary>
        /// Creates immutable encounter display identities.
        /// </summary>
        /// <param name="units">Exact display identities by encounter instance ID.</param>
        public EncounterPresentationData(IEnumerable<UnitIdentity> units)
        {
            if (units == null)
            {
                throw new ArgumentNullException(nameof(units));
            }

            // The input is enumerated exactly once into a private copy, so later changes to the
            // caller's collection never show up here.
            var copy = new List<UnitIdentity>();
            displayNamesByInstanceId = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (UnitIdentity unit in units)
            {
                // This check runs again because default(UnitIdentity) skips the constructor and
                // carries null fields.
                ValidateInstanceId(unit.InstanceId);
                if (string.IsNullOrWhiteSpace(unit.DisplayName))
                {
                    throw new ArgumentException(
                        "Display name must be nonempty.",
                        nameof(units));
                }

                // Duplicates are found by ordinal comparison. The first repeated ID throws, and
                // nothing is kept.
                if (!displayNamesByInstanceId.TryAdd(
                    unit.InstanceId,
                    unit.DisplayName))
                {
                    throw new ArgumentException(
                        "Presentation instance IDs must be unique; duplicate ID '" +
                        unit.InstanceId + "'.",
                        nameof(units));
                }

                copy.Add(unit);
            }

            // Ordinal sorting makes Units independent of input order, e.g. "qa5.enemy.01.knight"
            // always precedes "qa5.player.01.knight".
            copy.Sort((left, right) =>
                StringComparer.Ordinal.Compare(left.InstanceId, right.InstanceId));
            Units = copy.AsReadOnly();
        }

        /// <summary>Exact unit display identities ordered by encounter instance ID.</summary>
        public IReadOnlyList<UnitIdentity> Units { get; }

        /// <summary>
        /// Attempts to resolve display presentation for one encounter instance.
        /// </summary>
        /// <param name="instanceId">Encounter instance identity.</param>
        /// <param name="displayName">Resolved display identity, or null when absent.</param>
        /// <returns>True when this immutable instance has display presentation.</returns>
        public bool TryGetDisplayName(string instanceId, out string displayName)
        {
            // A null ID returns false instead of reaching Dictionary.TryGetValue, which throws on
            // a null key.
            displayName = null;
            return instanceId != null &&
                displayNamesByInstanceId.TryGetValue(instanceId, out displayName);
        }

        /// <summary>
        /// Resolves a nonempty display identity, preserving the ID when absent.
        /// </summary>
        /// <param name="instanceId">Encounter instance identity.</param>
        /// <returns>The optional display identity, falling back to the exact ID.</returns>
        public string ResolveDisplayName(string instanceId)
        {
            // Unlike TryGetDisplayName, this method throws for null, empty or
            // whitespace-containing IDs before it falls back to the ID itself.
            ValidateInstanceId(instanceId);
            return displayNamesByInstanceId.TryGetValue(instanceId, out string displayName)
                ? displayName
                : instanceId;
        }

        private static void ValidateInstanceId(string instanceId)
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                throw new ArgumentException(
                    "Encounter instance ID must be nonempty and contain no whitespace.",
                    nameof(instanceId));
            }

            foreach (char character in instanceId)
            {
                if (char.IsWhiteSpace(character))
                {
                    throw new ArgumentException(
                        "Encounter instance ID must contain no whitespace.",
                        nameof(instanceId));
                }
            }
        }
    }
}
