/*
 * Builds an M3ApplicationSession from serialized seed data. Each owned-unit seed yields a roster
 * entry plus a character definition and a combat-kit binding. Optional content sources then
 * replace or extend the definition and kit sets under exact count and reference checks: a Summon
 * catalog, additional characters, a legendary catalog, and guardian variants. The encounter
 * template supplies the battle snapshot and display names, and equipment content supplies catalogs
 * and initial state, or empty defaults. The two-argument CreateSession runs the parameterless one
 * first and layers caller-supplied definitions and kits on top; any inconsistency throws rather
 * than being skipped.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Characters.Authoring;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Session;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap;

public sealed class M3ApplicationSessionSeed : ScriptableObject
{
    /// <summary>
    /// Each entry becomes one roster unit, in the same order; CreateSession rejects a null array or
    /// a null entry.
    /// </summary>
    [SerializeField] private OwnedUnitSeed[] ownedUnits = Array.Empty<OwnedUnitSeed>();
    /// <summary>
    /// Wrapped one-to-one into OwnedUnitId values in array order; CreateSession does not compare
    /// them against the roster.
    /// </summary>
    [SerializeField] private string[] selectedOwnedUnitIds = Array.Empty<string>();

    /// <summary>
    /// Required: CreateSession throws InvalidOperationException when this is null.
    /// </summary>
    [SerializeField]
    private EncounterDefinition encounterTemplate;

    /// <summary>
    /// Extra available characters; characters that share a combat-kit ID must reference the same
    /// kit asset, which is bound once.
    /// </summary>
    [SerializeField] private CharacterDefinitionAsset[] additionalCharacters = Array.Empty<CharacterDefinitionAsset>();
    /// <summary>
    /// Must be either empty or exactly five variants with one shared kit, as checked in
    /// CreateSession.
    /// </summary>
    [SerializeField] private CharacterDefinitionAsset[] guardianCharacters = Array.Empty<CharacterDefinitionAsset>();
    /// <summary>
    /// Optional: when null, CreateSession uses an empty catalog, empty inventory, no loadouts and
    /// an empty set catalog.
    /// </summary>
    [SerializeField] private EquipmentContentAsset equipmentContent;
    [SerializeField] private M6ContentCatalogAsset m6Content;
    /// <summary>
    /// When set, its definitions and kits replace the ones built from the owned-unit seeds.
    /// </summary>
    [SerializeField] private Summon.Authoring.SummonContentCatalogAsset summonContent;
    /// <summary>
    /// When set, CreateSession requires exactly 64 definitions and 14 kits before it adds the
    /// legendary definitions.
    /// </summary>
    [SerializeField] private LegendaryCharacterCatalogAsset legendaryCharacters;

    public Summon.Authoring.SummonContentCatalogAsset SummonContent => summonContent;
    public EncounterDefinition EncounterTemplate => encounterTemplate;
    public M6ContentCatalogAsset M6Content => m6Content;

    /// <summary>
    /// Starts from the seed's own session and merges the caller's definitions and kits into copies
    /// of its sets. A null item, or an ID already in the base or earlier in the argument, throws
    /// ArgumentException, so nothing is overwritten. Example: base IDs A and B plus available C
    /// gives A, B, C; available C, C throws on the second C.
    /// </summary>
    public M3ApplicationSession CreateSession(
        IEnumerable<CharacterDefinition> availableDefinitions,
        IEnumerable<CombatKitBinding> availableKits)
    {
        if (availableDefinitions is null)
            throw new ArgumentNullException(nameof(availableDefinitions));
        if (availableKits is null)
            throw new ArgumentNullException(nameof(availableKits));
        // The seed is validated first, so seed errors surface before the arguments' contents are
        // examined.
        var baseSession = CreateSession();
        var definitions = new Dictionary<CharacterDefinitionId, CharacterDefinition>();
        foreach (var definition in baseSession.CharacterDefinitions)
            definitions.Add(definition.Id, definition);
        foreach (var definition in availableDefinitions)
        {
            if (definition is null || definitions.ContainsKey(definition.Id))
                throw new ArgumentException(
                    "Available definitions must be unique additions.",
                    nameof(availableDefinitions));

            definitions.Add(definition.Id, definition);
        }

        // Ordinal keys: kit IDs that differ only by letter case are separate entries.
        var kits = new Dictionary<string, CombatKitBinding>(StringComparer.Ordinal);
        foreach (var binding in baseSession.CombatKitBindings)
            kits.Add(binding.CombatKitId, binding);
        foreach (var binding in availableKits)
        {
            if (binding is null || kits.ContainsKey(binding.CombatKitId))
                throw new ArgumentException(
                    "Available kits must be non-null unique additions.",
                    nameof(availableKits));

            kits.Add(binding.CombatKitId, binding);
        }

        // Everything except definitions and kits comes from the base session; presentation
        // identities are taken from a fresh battle start of that base session.
        return new M3ApplicationSession(
            baseSession.Roster,
            baseSession.SelectedOwnedUnitIds,
            definitions.Values,
            kits.Values,
            baseSession.AscensionModifierTable,
            baseSession.EncounterTemplate,
            baseSession.CreateBattleStart().PresentationIdentities,
            baseSession.EquipmentCatalog,
            baseSession.EquipmentState,
            baseSession.EquipmentSetCatalog,
            baseSession.M6State,
            baseSession.M7State,
            baseSession.MutationAuthority,
            baseSession.StageTeamPresets);
    }

    /// <summary>
    /// Runs in a fixed order: seeds into roster, Summon replacement, additional characters,
    /// legendary, guardians, then selection, encounter and equipment. Each later step's count
    /// checks depend on the exact totals left by the earlier ones.
    /// </summary>
    public M3ApplicationSession CreateSession()
    {
        if (encounterTemplate is null)
            throw new InvalidOperationException(
                "The M3 application-session seed is missing its encounter template.");

        if (ownedUnits is null)
            throw new InvalidOperationException(
                "The M3 application-session seed has a null owned-unit collection.");

        if (selectedOwnedUnitIds is null)
            throw new InvalidOperationException(
                "The M3 application-session seed has a null selection.");

        // One progression table is created here and shared by every owned unit built below.
        var progressionTable = M3InitialLevelProgression.Create();
        var roster = new OwnedUnit[ownedUnits.Length];
        var definitions = new Dictionary<CharacterDefinitionId, CharacterDefinition>();
        var kits = new Dictionary<string, CombatKitBinding>(StringComparer.Ordinal);

        for (var index = 0; index < ownedUnits.Length; index++)
        {
            var seed = ownedUnits[index];
            if (seed is null)
                throw new InvalidOperationException(
                    $"The M3 owned-unit seed at index {index} is null.");

            // Returns the unit and hands back its definition and kit binding through the out
            // arguments.
            roster[index] = seed.CreateOwnedUnit(
                progressionTable,
                out var definition,
                out var kit);

            // Two seeds that produce the same definition ID, such as two seeds pointing at one
            // character asset, throw here.
            if (!definitions.TryAdd(definition.Id, definition))
                throw new InvalidOperationException(
                    $"The M3 seed contains duplicate character ID '{definition.Id.Value}'.");

            // TryAdd keeps the first binding for a kit ID; later seeds with the same kit ID are
            // ignored without error.
            kits.TryAdd(kit.CombatKitId, kit);
        }

        // Every seed's source asset must be the very same object as an entry in the catalog's
        // AvailableCharacters; an equal but separate asset fails.
        if (summonContent is not null)
        {
            foreach (var seed in ownedUnits)
            {
                var authoritative = false;
                foreach (var available in summonContent.AvailableCharacters)
                    if (ReferenceEquals(available, seed.Source))
                        authoritative = true;
                if (!authoritative)
                    throw new InvalidOperationException(
                        "The Summon catalog must retain the exact authored starter definition reference.");
            }
            // After the check, the seed-derived definitions and kits are discarded in favor of the
            // catalog's own, and duplicates from the catalog throw through Add.
            definitions.Clear();
            foreach (var definition in summonContent.CreateCharacterDefinitions())
                definitions.Add(definition.Id, definition);
            kits.Clear();
            foreach (var binding in summonContent.CreateCombatKitBindings())
                kits.Add(binding.CombatKitId, binding);
        }

        if (additionalCharacters is null)
            throw new InvalidOperationException(
                "The additional available-character collection is null.");

        // Records which asset each additional kit ID came from, so several characters can share a
        // kit only through the same asset reference.
        var additionalKitAssets = new Dictionary<string, UnitDefinition>(StringComparer.Ordinal);
        foreach (var asset in additionalCharacters)
        {
            if (asset is null)
                throw new InvalidOperationException(
                    "An additional available CharacterDefinitionAsset is missing.");
            var definition = asset.CreateDefinition();
            if (!definitions.TryAdd(definition.Id, definition))
                throw new InvalidOperationException(
                    "Duplicate available character ID: " + definition.Id.Value);
            var kitAsset = asset.CombatKit;
            // Example: two characters with kit ID k and the same asset create one binding; a
            // different asset throws; k already present from seeds or the Summon catalog throws.
            if (additionalKitAssets.TryGetValue(definition.CombatKitId, out var existing))
            {
                if (!ReferenceEquals(kitAsset, existing))
                    throw new InvalidOperationException(
                        "Conflicting reusable combat-kit asset: " + definition.CombatKitId);
            }
            else
            {
                if (kits.ContainsKey(definition.CombatKitId))
                    throw new InvalidOperationException(
                        "Additional combat-kit ID conflicts with existing content: " +
                        definition.CombatKitId);
                kits.Add(definition.CombatKitId,
                    UnitDefinitionCombatKitBindingFactory.Create(kitAsset));
                additionalKitAssets.Add(definition.CombatKitId, kitAsset);
            }
        }

        // Stays default when no legendary catalog is set.
        UnitDefinition legendaryKitAsset = default;
        if (legendaryCharacters is not null)
        {
            // Exact precondition, so any change to the earlier content totals makes this step
            // throw.
            if (definitions.Count != 64 || kits.Count != 14)
                throw new InvalidOperationException(
                    "Legendary Oracle requires the retained64 available definitions and14 existing kits.");
            // The check below reads the kit asset through this out argument.
            var legendary = legendaryCharacters.CreateDefinitions(
                out legendaryKitAsset);
            // The legendary kit must be one added through additionalCharacters, matching both by
            // ID and by reference, and already in kits; no binding is added, so the kit count
            // stays 14.
            if (!additionalKitAssets.TryGetValue(legendaryKitAsset.Id, out var authoredKit) ||
                !ReferenceEquals(legendaryKitAsset, authoredKit) ||
                !kits.ContainsKey(legendaryKitAsset.Id))
                throw new InvalidOperationException(
                    "Legendary Oracle requires the exact existing HighPriest combat-kit asset binding.");
            foreach (var definition in legendary)
            {
                if (!definitions.TryAdd(definition.Id, definition))
                    throw new InvalidOperationException(
                        "Duplicate legendary available character ID: " + definition.Id.Value);
            }
            // The legendary catalog must add exactly five definitions, taking 64 to 69, with the
            // kit total unchanged.
            if (definitions.Count != 69 || kits.Count != 14)
                throw new InvalidOperationException(
                    "Legendary Oracle must produce69 available definitions and14 existing kits.");
        }

        if (guardianCharacters is null)
            throw new InvalidOperationException("Guardian content array is null.");
        // An empty array skips this step; a non-empty one needs the 69 and 14 totals produced by
        // the legendary step.
        if (guardianCharacters.Length > 0)
        {
            if (definitions.Count != 69 || kits.Count != 14 ||
                guardianCharacters.Length != 5)
                throw new InvalidOperationException(
                    "Guardian content requires the retained69 definitions/14 kits and exactly five new variants.");
            // Each expected ID maps to its required element. Matched entries are removed, so a
            // repeated ID fails its second lookup and a missing variant leaves an entry behind.
            var expectedGuardianElements = new Dictionary<string, CharacterElement>(StringComparer.Ordinal)
            {
                ["character.legendary.guardian.fire"] = CharacterElement.Fire,
                ["character.legendary.guardian.water"] = CharacterElement.Water,
                ["character.legendary.guardian.wind"] = CharacterElement.Wind,
                ["character.legendary.guardian.light"] = CharacterElement.Light,
                ["character.legendary.guardian.dark"] = CharacterElement.Dark,
            };
            UnitDefinition guardianKitAsset = null;
            var pendingGuardians = new List<CharacterDefinition>(5);
            foreach (var asset in guardianCharacters)
            {
                if (asset is null)
                    throw new InvalidOperationException("Guardian definition is missing.");
                var definition = asset.CreateDefinition();
                // Each variant must have a known ID, that ID's element, Warrior family, five-star
                // rarity, a non-null kit asset, and the shared kit ID.
                if (!expectedGuardianElements.TryGetValue(definition.Id.Value, out var element) ||
                    definition.Element != element || definition.Family != CharacterFamily.Warrior ||
                    definition.NativeRarity != NativeRarity.FiveStar ||
                    asset.CombatKit is null ||
                    !StringComparer.Ordinal.Equals(
                        definition.CombatKitId, "unit.legendary.guardian"))
                    throw new InvalidOperationException(
                        "Guardian identity, element, rarity, family or kit is invalid.");
                expectedGuardianElements.Remove(definition.Id.Value);
                // The first variant's kit asset becomes the reference that every other variant
                // must match by identity.
                if (guardianKitAsset is null)
                    guardianKitAsset = asset.CombatKit;
                else if (!ReferenceEquals(guardianKitAsset, asset.CombatKit))
                    throw new InvalidOperationException(
                        "Guardian variants must share the same authored kit asset.");
                pendingGuardians.Add(definition);
            }
            // All five IDs must have been matched, and the shared kit's ID must be new.
            if (expectedGuardianElements.Count != 0 || guardianKitAsset is null ||
                kits.ContainsKey(guardianKitAsset.Id))
                throw new InvalidOperationException(
                    "Guardian content is incomplete or conflicts with an existing kit.");
            // One binding serves all five variants: kits go from 14 to 15, and definitions go from
            // 69 to 74.
            kits.Add(guardianKitAsset.Id, UnitDefinitionCombatKitBindingFactory.Create(guardianKitAsset));
            foreach (var definition in pendingGuardians)
            {
                if (!definitions.TryAdd(definition.Id, definition))
                    throw new InvalidOperationException(
                        "Duplicate Guardian available identity: " + definition.Id.Value);
            }
            if (definitions.Count != 74 || kits.Count != 15)
                throw new InvalidOperationException(
                    "Guardian content must reconstruct exactly74 available definitions and15 kits.");
        }

        // Selection strings are wrapped without validation.
        var selectedOwnedIds = new OwnedUnitId[selectedOwnedUnitIds.Length];
        for (var index = 0; index < selectedOwnedIds.Length; index++)
            selectedOwnedIds[index] =
                new OwnedUnitId(selectedOwnedUnitIds[index]);

        // The snapshot's unit order decides the order of battleIdentities.
        var encounterSnapshot = encounterTemplate.CreateSnapshot();
        var presentationData = encounterTemplate.CreatePresentationData();
        if (presentationData is null)
            throw new InvalidOperationException(
                "The M3 encounter template returned null presentation data.");

        var battleIdentities =
            new M3BattlePresentationIdentity[encounterSnapshot.Units.Count];

        // Each snapshot unit gets one identity, whose name is resolved from the presentation data
        // by that unit's ID.
        for (var index = 0; index < battleIdentities.Length; index++)
        {
            var unitId = encounterSnapshot.Units[index].Id;

            battleIdentities[index] =
                new M3BattlePresentationIdentity(
                    unitId,
                    presentationData.ResolveDisplayName(unitId));
        }

        EquipmentCatalog equipmentCatalog;
        OwnedEquipmentState equipmentState;
        EquipmentSetCatalog setCatalog;

        if (equipmentContent is null)
        {
            equipmentCatalog = new EquipmentCatalog(
                Array.Empty<EquipmentDefinition>());
            equipmentState = new OwnedEquipmentState(
                new EquipmentInventory(Array.Empty<OwnedEquipment>()),
                Array.Empty<EquipmentLoadout>());
            setCatalog = new EquipmentSetCatalog(
                Array.Empty<EquipmentSetDefinition>());
        }
        else
        {
            // Validation runs before any catalog or state is built from the content.
            equipmentContent.ValidateComplete();
            equipmentCatalog = equipmentContent.CreateEquipmentCatalog();
            // Converts the content's raw unit ID string into an OwnedUnitId for each loadout.
            equipmentState = equipmentContent.CreateInitialState(
                (unitId, entries) =>
                    new EquipmentLoadout(new OwnedUnitId(unitId), entries));
            setCatalog = equipmentContent.CreateSetCatalog();
        }

        return new M3ApplicationSession(
            new OwnedRoster(roster),
            selectedOwnedIds,
            definitions.Values,
            kits.Values,
            M3InitialAscensionModifiers.Create(),
            encounterSnapshot,
            battleIdentities,
            equipmentCatalog,
            equipmentState,
            setCatalog);
    }

    /// <summary>
    /// Serialized per-unit entry that pairs an owned ID, a character asset, total experience and
    /// ascension rank.
    /// </summary>
    [Serializable]
    private sealed class OwnedUnitSeed
    {
        [SerializeField] private string ownedUnitId = string.Empty;
        [SerializeField] private CharacterDefinitionAsset characterDefinition;
        [SerializeField] private long totalExperience;
        [SerializeField] private AscensionRank ascensionRank;
        public CharacterDefinitionAsset Source => characterDefinition;

        public OwnedUnit CreateOwnedUnit(
            LevelProgressionTable progressionTable,
            out CharacterDefinition definition,
            out CombatKitBinding binding)
        {
            if (characterDefinition == null)
                throw new InvalidOperationException(
                    "An M3 owned-unit seed is missing its CharacterDefinitionAsset.");

            // The definition and binding come from the same asset, and a new binding is built for
            // every seed.
            definition = characterDefinition.CreateDefinition();
            binding = UnitDefinitionCombatKitBindingFactory.Create(
                characterDefinition.CombatKit);

            // The unit refers to its character only through the definition's ID.
            return new OwnedUnit(
                new OwnedUnitId(ownedUnitId),
                definition.Id,
                totalExperience,
                ascensionRank,
                progressionTable);
        }
    }
}
