/*
 * Checks a fixed set of four character assets and one banner against hard-coded expectations, and
 * builds character definitions, combat kit bindings and the banner definition from them.
 * ValidateCharacters is the core check, and every public builder calls it again rather than
 * caching its result. ValidateComplete chains the character build, the kit bindings, the banner's
 * canonical check and then position-by-position entry and weight checks. The first mismatch throws
 * an InvalidOperationException, so later problems stay unreported until it is resolved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxlaLix.Tactics.Characters.Authoring;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Summon.Authoring;

/// <summary>Exact four-character M7 summon validation surface over existing canonical content references.</summary>
public sealed class SummonContentCatalogAsset : ScriptableObject
{
    /// <summary>
    /// These ids are in ordinal ascending order. Each index has a meaning elsewhere: the stat
    /// expectations, the kit pairing (0 with 2, 1 with 3), the banner entry order and the weights
    /// all use these positions.
    /// </summary>
    private static readonly string[] OrderedIds =
    {
        "character.m3.caster-support",
        "character.m3.player-melee",
        "character.m7.light-healer",
        "character.m7.wind-warrior"
    };

    [SerializeField] private CharacterDefinitionAsset[] availableCharacters = Array.Empty<CharacterDefinitionAsset>();
    [SerializeField] private SummonBannerAsset banner;

    public IReadOnlyList<CharacterDefinitionAsset> AvailableCharacters => Array.AsReadOnly(availableCharacters ?? Array.Empty<CharacterDefinitionAsset>());
    public SummonBannerAsset Banner => banner;

    public IReadOnlyList<CharacterDefinition> CreateCharacterDefinitions()
    {
        Dictionary<string, CharacterDefinitionAsset> characters = ValidateCharacters();
        var definitions = new List<CharacterDefinition>();
        // The indexer cannot miss because ValidateCharacters has already required each id to be
        // present.
        foreach (var id in OrderedIds) definitions.Add(characters[id].CreateDefinition());
        return definitions.AsReadOnly();
    }

    public IReadOnlyList<CombatKitBinding> CreateCombatKitBindings()
    {
        Dictionary<string, CharacterDefinitionAsset> characters = ValidateCharacters();
        var bindings = new List<CombatKitBinding>();
        // Only indices 0 and 1 are bound because ValidateCharacters requires 2 and 3 to reuse
        // those same kit objects.
        bindings.Add(UnitDefinitionCombatKitBindingFactory.Create(characters[OrderedIds[0]].CombatKit));
        bindings.Add(UnitDefinitionCombatKitBindingFactory.Create(characters[OrderedIds[1]].CombatKit));
        // After the ordinal sort, "unit.m2.caster-support" comes before "unit.m2.player-melee",
        // giving a stable result order.
        bindings.Sort((left, right) => StringComparer.Ordinal.Compare(left.CombatKitId, right.CombatKitId));
        ValidateAbilityIds(bindings);
        return bindings.AsReadOnly();
    }

    public SummonBannerDefinition CreateBanner()
    {
        // The banner is converted twice, once inside ValidateComplete and again for the returned
        // value.
        ValidateComplete();
        return banner.CreateDefinition();
    }

    public void ValidateComplete()
    {
        IReadOnlyList<CharacterDefinition> characters = CreateCharacterDefinitions();
        // The result is discarded. The call runs only for its kit and ability checks.
        _ = CreateCombatKitBindings();
        // Character and kit errors are reported before a missing banner.
        if (banner == null) throw new InvalidOperationException("The M7 catalog requires a banner reference.");
        banner.CreateDefinition().ValidateCanonical(characters);
        // Exactly four entries, so each entry lines up with one OrderedIds position.
        if (banner.Entries.Count != OrderedIds.Length)
            throw new InvalidOperationException("The M7 banner requires exactly four outcomes.");
        // Repeats the full character validation to get the id lookup for the reference checks
        // below.
        var availableById = ValidateCharacters();
        // Parallel to OrderedIds: 30 + 30 + 10 + 30 = 100, with the lower value at index 2.
        int[] weights = { 30, 30, 10, 30 };
        for (var index = 0; index < OrderedIds.Length; index++)
        {
            SummonBannerAsset.Entry entry = banner.Entries[index];
            var id = OrderedIds[index];
            // Compares asset object references, so a different asset carrying the same id still
            // fails.
            if (entry == null || entry.Character != availableById[id])
                throw new InvalidOperationException($"Banner entry {index} must reference the available canonical character '{id}' in ordinal order.");
            if (entry.Weight != weights[index])
                throw new InvalidOperationException($"Banner weight for '{id}' must be {weights[index]}.");
        }
    }

    /// <summary>
    /// Requires exactly four non-null assets with distinct ids, all four of them being OrderedIds.
    /// Together these force the set to equal OrderedIds exactly. The result maps each id to its
    /// asset.
    /// </summary>
    private Dictionary<string, CharacterDefinitionAsset> ValidateCharacters()
    {
        if (availableCharacters == null || availableCharacters.Length != 4)
            throw new InvalidOperationException("The M7 available catalog requires exactly four approved characters.");
        var byId = new Dictionary<string, CharacterDefinitionAsset>(StringComparer.Ordinal);
        foreach (var asset in availableCharacters)
        {
            if (asset == null) throw new InvalidOperationException("The M7 available catalog contains a missing character reference.");
            // The definition is built only so its own errors surface. The result is unused.
            asset.CreateDefinition();
            if (!byId.TryAdd(asset.CharacterDefinitionId, asset))
                throw new InvalidOperationException($"Duplicate available CharacterDefinitionId '{asset.CharacterDefinitionId}'.");
        }
        foreach (var id in OrderedIds)
            if (!byId.ContainsKey(id)) throw new InvalidOperationException($"The M7 available catalog is missing approved character '{id}'.");
        // Expected stats are passed in order: HP, MP, physical attack, magic attack, physical
        // defense, magic defense, AGI, movement.
        ValidateCharacter(byId[OrderedIds[0]], "Caster Support", CharacterFamily.Healer, CharacterElement.Fire, NativeRarity.ThreeStar, "unit.m2.caster-support", 14, 9, 3, 6, 1, 2, 12, 4);
        ValidateCharacter(byId[OrderedIds[1]], "Player Melee", CharacterFamily.Warrior, CharacterElement.Water, NativeRarity.ThreeStar, "unit.m2.player-melee", 18, 0, 6, 0, 2, 1, 10, 4);
        ValidateCharacter(byId[OrderedIds[2]], "Lysara — Dawn Keeper", CharacterFamily.Healer, CharacterElement.Light, NativeRarity.FourStar, "unit.m2.caster-support", 16, 10, 3, 7, 1, 2, 12, 4);
        ValidateCharacter(byId[OrderedIds[3]], "Aerin — Wind Vanguard", CharacterFamily.Warrior, CharacterElement.Wind, NativeRarity.ThreeStar, "unit.m2.player-melee", 17, 0, 6, 0, 1, 2, 11, 4);
        // Reference comparison of kit objects, not just matching kit ids.
        if (byId[OrderedIds[0]].CombatKit != byId[OrderedIds[2]].CombatKit ||
            byId[OrderedIds[1]].CombatKit != byId[OrderedIds[3]].CombatKit)
            throw new InvalidOperationException("M7 characters must share the existing support/melee kit references with their respective M3 characters.");
        return byId;
    }

    private static void ValidateCharacter(
        CharacterDefinitionAsset asset, string name, CharacterFamily family, CharacterElement element, NativeRarity rarity, string kitId,
        int hp, int mp, int physicalAttack, int magicAttack, int physicalDefense, int magicDefense, int agi, int movement)
    {
        var id = asset.CharacterDefinitionId;
        if (!StringComparer.Ordinal.Equals(asset.DisplayName, name))
            throw new InvalidOperationException($"Character '{id}' DisplayName must be '{name}'.");
        if (asset.Family != family || asset.Element != element || asset.NativeRarity != rarity)
            throw new InvalidOperationException($"Character '{id}' must have Family {family}, Element {element} and NativeRarity {rarity}.");
        // A null kit is reported the same way as a wrong kit id.
        if (asset.CombatKit == null || !StringComparer.Ordinal.Equals(asset.CombatKit.Id, kitId))
            throw new InvalidOperationException($"Character '{id}' must reference combat kit '{kitId}'.");
        int[] actual =
        {
            asset.LevelOneMaxHP, asset.LevelOneMaxMP, asset.LevelOnePhysicalAttack, asset.LevelOneMagicAttack,
            asset.LevelOnePhysicalDefense, asset.LevelOneMagicDefense, asset.LevelOneAGI, asset.LevelOneMovement
        };
        int[] fifty =
        {
            asset.LevelFiftyMaxHP, asset.LevelFiftyMaxMP, asset.LevelFiftyPhysicalAttack, asset.LevelFiftyMagicAttack,
            asset.LevelFiftyPhysicalDefense, asset.LevelFiftyMagicDefense, asset.LevelFiftyAGI, asset.LevelFiftyMovement
        };
        // The names, actual, fifty and expected arrays share one index order.
        string[] names = { "MaxHP", "MaxMP", "PhysicalAttack", "MagicAttack", "PhysicalDefense", "MagicDefense", "AGI", "Movement" };
        int[] expected = { hp, mp, physicalAttack, magicAttack, physicalDefense, magicDefense, agi, movement };
        for (var index = 0; index < expected.Length; index++)
        {
            if (actual[index] != expected[index])
                throw new InvalidOperationException($"Character '{id}' LevelOne{names[index]} must be {expected[index]} (actual {actual[index]}).");
            // Level fifty must equal level one for every stat except MaxHP, which gains 49. For
            // example, Caster Support's HP of 14 requires a LevelFiftyMaxHP of 63.
            var expectedFifty = expected[index] + (index == 0 ? 49 : 0);
            if (fifty[index] != expectedFifty)
                throw new InvalidOperationException($"Character '{id}' LevelFifty{names[index]} must be {expectedFifty} (actual {fifty[index]}).");
        }
    }

    private static void ValidateAbilityIds(IReadOnlyList<CombatKitBinding> bindings)
    {
        foreach (var binding in bindings)
        {
            // Any kit id other than the melee one is held to the three-ability list.
            string[] expected = StringComparer.Ordinal.Equals(binding.CombatKitId, "unit.m2.player-melee")
                ? new[] { "BasicAttack" } : new[] { "BasicAttack", "Heal", "MagicBolt" };
            // Checking the count first keeps the positional loop below within range.
            if (binding.AbilityIds.Count != expected.Length)
                throw new InvalidOperationException($"Combat kit '{binding.CombatKitId}' has an unexpected ability count.");
            // Abilities must match in exact order, not just as a set.
            for (var index = 0; index < expected.Length; index++)
                if (!StringComparer.Ordinal.Equals(binding.AbilityIds[index], expected[index]))
                    throw new InvalidOperationException($"Combat kit '{binding.CombatKitId}' must contain canonical ability '{expected[index]}'.");
        }
    }
}
