using System;
using IxlaLix.Tactics.Combat;

namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// Immutable Character Definition contract.
    /// </summary>
    public sealed class CharacterDefinition
    {
        /// <summary>
        /// Stable definition identity.
        /// </summary>
        public CharacterDefinitionId Id { get; }

        /// <summary>
        /// Authored display name.
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// Authored combat family.
        /// </summary>
        public CharacterFamily Family { get; }

        /// <summary>
        /// Authored elemental identity.
        /// </summary>
        public CharacterElement Element { get; }

        /// <summary>
        /// Native 1-5 star rarity.
        /// </summary>
        public NativeRarity NativeRarity { get; }

        /// <summary>
        /// Native Level 1 and Level 50 raw stat anchors.
        /// </summary>
        public CombatStatGrowth Growth { get; }

        /// <summary>
        /// Stable reference into the authored combat-kit data.
        /// </summary>
        public string CombatKitId { get; }

        /// <summary>
        /// Creates a definition with required identity, family, element, rarity, growth, and kit metadata.
        /// </summary>
        public CharacterDefinition(
            CharacterDefinitionId id,
            string displayName,
            CharacterFamily family,
            CharacterElement element,
            NativeRarity nativeRarity,
            CombatStatGrowth growth,
            string combatKitId)
        {
            // default(CharacterDefinitionId) holds no text and fails IsValid.
            if (!id.IsValid)
            {
                throw new ArgumentException("Character definition ID must be valid.", nameof(id));
            }

            // Null is checked apart from whitespace so that callers get ArgumentNullException for
            // null and ArgumentException for blank text.
            if (displayName == null)
            {
                throw new ArgumentNullException(nameof(displayName));
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentException(
                    "Display name cannot be empty or whitespace-only.",
                    nameof(displayName));
            }

            // Enum.IsDefined rejects numeric casts outside the named members, such as
            // (CharacterFamily)9.
            if (!Enum.IsDefined(typeof(CharacterFamily), family))
            {
                throw new ArgumentOutOfRangeException(nameof(family));
            }

            if (!Enum.IsDefined(typeof(CharacterElement), element))
            {
                throw new ArgumentOutOfRangeException(nameof(element));
            }

            // NativeRarity has no zero member, so a default value is rejected here.
            if (!Enum.IsDefined(typeof(NativeRarity), nativeRarity))
            {
                throw new ArgumentOutOfRangeException(nameof(nativeRarity));
            }

            // Only null is checked here. Any CombatStatGrowth instance has already passed its own
            // anchor-order and Movement checks.
            if (growth == null)
            {
                throw new ArgumentNullException(nameof(growth));
            }

            if (combatKitId == null)
            {
                throw new ArgumentNullException(nameof(combatKitId));
            }

            // Uses the same null-then-whitespace split as the display name.
            if (string.IsNullOrWhiteSpace(combatKitId))
            {
                throw new ArgumentException(
                    "Combat-kit ID cannot be empty or whitespace-only.",
                    nameof(combatKitId));
            }

            Id = id;
            DisplayName = displayName;
            Family = family;
            Element = element;
            NativeRarity = nativeRarity;
            Growth = growth;
            CombatKitId = combatKitId;
        }
    }
}
