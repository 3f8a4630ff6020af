/*
 * Validates and builds the closed set of five legendary Oracle characters from authored
 * CharacterDefinitionAssets. CreateDefinitions builds each entry through
 * CharacterDefinitionAsset.CreateDefinition, checks it against a fixed slot order of ids and
 * elements plus a required family, rarity and kit id, and requires every entry to share one kit
 * asset, which it hands back through the out parameter.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Progression;
using UnityEngine;

namespace IxlaLix.Tactics.Characters.Authoring
{
    public sealed class LegendaryCharacterCatalogAsset : ScriptableObject
    {
        [SerializeField] private CharacterDefinitionAsset[] characters = Array.Empty<CharacterDefinitionAsset>();

        /// <summary>
        /// A null serialized array is exposed as an empty read-only list rather than null.
        /// </summary>
        public IReadOnlyList<CharacterDefinitionAsset> Characters =>
            Array.AsReadOnly(characters ?? Array.Empty<CharacterDefinitionAsset>());

        public IReadOnlyList<CharacterDefinition> CreateDefinitions(out UnitDefinition sharedKit)
        {
            // The count is fixed at five because the two parallel tables below have exactly one
            // slot per index.
            if (characters is null || characters.Length != 5)
            {
                throw new InvalidOperationException("Legendary Oracle catalog requires exactly five entries.");
            }
            // Index-aligned with elements: slot 2, for example, must carry the id
            // character.legendary.oracle.wind and the Wind element, so the order of the authored
            // array matters.
            string[] idSuffixes = { "fire", "water", "wind", "light", "dark" };
            CharacterElement[] elements =
            {
                CharacterElement.Fire, CharacterElement.Water, CharacterElement.Wind,
                CharacterElement.Light, CharacterElement.Dark,
            };
            CharacterDefinition[] definitions = new CharacterDefinition[5];
            UnitDefinition firstKit = null;
            for (int index = 0; index < definitions.Length; index++)
            {
                CharacterDefinitionAsset asset = characters[index];
                if (asset == null)
                {
                    throw new InvalidOperationException("Missing legendary Oracle definition.");
                }
                // CreateDefinition throws when an entry has no kit, so firstKit is non-null once
                // all five entries pass.
                CharacterDefinition definition = asset.CreateDefinition();
                if (!StringComparer.Ordinal.Equals(definition.Id.Value,
                        "character.legendary.oracle." + idSuffixes[index])
                    || definition.Element != elements[index]
                    || definition.Family != CharacterFamily.Healer
                    || definition.NativeRarity != NativeRarity.FiveStar
                    || !StringComparer.Ordinal.Equals(definition.CombatKitId,
                        "unit.alpha.high-priest"))
                {
                    throw new InvalidOperationException(
                        "Legendary Oracle identity/element/family/rarity/kit differs from the closed catalog.");
                }
                // Reference equality, not Id equality: two separate kit assets with the same Id
                // still fail this check.
                if (index == 0) { firstKit = asset.CombatKit; }
                else if (!ReferenceEquals(firstKit, asset.CombatKit))
                {
                    throw new InvalidOperationException(
                        "Oracle definitions must retain the exact same authored combat-kit asset.");
                }
                definitions[index] = definition;
            }
            // sharedKit is assigned only after all five entries pass; every failure leaves by
            // exception.
            sharedKit = firstKit;
            return Array.AsReadOnly(definitions);
        }
    }
}
