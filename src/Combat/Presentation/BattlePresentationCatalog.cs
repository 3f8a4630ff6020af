/*
 * Turns authored catalog entries into validated, read-only display profiles and binds them to the
 * units of an encounter. CreateIndex builds each serialized Entry through the BattleUnitProfile
 * constructor, so every rule of that constructor is enforced while the index is built, and it
 * rejects any repeat of a definition identity. CreateBindings rebuilds that index on every call
 * and maps each unit's instance identity to the profile named by its visual key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxlaLix.Tactics.Combat.Authoring;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation;

/// <summary>
/// Immutable display data for one unit definition; the constructor rejects any incomplete or
/// malformed record, so a built instance always carries every field.
/// </summary>
public sealed class BattleUnitProfile
{
    public string DefinitionId { get; }
    public string Archetype { get; }
    public string Element { get; }
    public int NativeStars { get; }
    public Sprite Portrait { get; }
    public Sprite Thumbnail { get; }
    public Sprite ElementIcon { get; }

    public BattleUnitProfile(string definitionId, string archetype, string element,
        int nativeStars, Sprite portrait, Sprite thumbnail, Sprite elementIcon)
    {
        // The identity must be nonblank and, by the loop below, free of any whitespace character,
        // so "a b" fails even though it is not blank.
        if (string.IsNullOrWhiteSpace(definitionId))
            throw new ArgumentException("Battle profile needs an opaque definition identity.", nameof(definitionId));
        foreach (char ch in definitionId)
            if (char.IsWhiteSpace(ch)) throw new ArgumentException(
                "Battle profile identity contains whitespace.", nameof(definitionId));
        if (string.IsNullOrWhiteSpace(archetype)) throw new ArgumentException(
            "Battle profile needs an archetype.", nameof(archetype));
        // Comparison is ordinal and case-sensitive: only these five exact spellings pass, so
        // "fire" or null throws.
        if (element != "Fire" && element != "Water" && element != "Wind" &&
            element != "Light" && element != "Dark")
            throw new ArgumentException("Battle profile element must be explicitly authored.", nameof(element));
        if (nativeStars < 1 || nativeStars > 5) throw new ArgumentOutOfRangeException(nameof(nativeStars));
        // Unity's overloaded equality also treats a destroyed sprite as null here.
        if (portrait == null || thumbnail == null || elementIcon == null)
            throw new ArgumentException("Battle profile requires prepared portrait, thumbnail and element icon.");
        DefinitionId = definitionId; Archetype = archetype; Element = element;
        NativeStars = nativeStars; Portrait = portrait; Thumbnail = thumbnail; ElementIcon = elementIcon;
    }
}

/// <summary>
/// A visual index only; identity remains the immutable definition template.
/// </summary>
public sealed class BattlePresentationCatalog : ScriptableObject
{
    public const string ResourceName = "BattlePresentationProfiles";

    [Serializable]
    private sealed class Entry
    {
        [SerializeField] internal string definitionId;
        [SerializeField] internal string archetype;
        [SerializeField] internal string element;
        [SerializeField] internal int nativeStars;
        [SerializeField] internal Sprite portrait;
        [SerializeField] internal Sprite thumbnail;
        [SerializeField] internal Sprite elementIcon;

        /// <summary>
        /// Runs the profile constructor's validation on every call, so a badly authored entry
        /// surfaces as an exception from CreateIndex.
        /// </summary>
        internal BattleUnitProfile Copy() => new BattleUnitProfile(
            definitionId, archetype, element, nativeStars, portrait, thumbnail, elementIcon);
    }

    [SerializeField] private Entry[] entries = Array.Empty<Entry>();

    /// <summary>
    /// Rebuilds the index from scratch on each call. A null or empty entries array, a null entry,
    /// any invalid entry, or two entries with the same ordinal identity throws, so no partial index
    /// is ever returned.
    /// </summary>
    public IReadOnlyDictionary<string, BattleUnitProfile> CreateIndex()
    {
        if (entries == null || entries.Length == 0)
            throw new InvalidOperationException("Battle presentation catalog is empty.");
        // Ordinal comparison keeps identities that differ only in case, such as "Unit" and "unit",
        // as distinct keys.
        Dictionary<string, BattleUnitProfile> copied =
            new Dictionary<string, BattleUnitProfile>(StringComparer.Ordinal);
        foreach (Entry source in entries)
        {
            if (source == null) throw new InvalidOperationException(
                "Battle presentation entry is missing.");
            BattleUnitProfile profile = source.Copy();
            if (!copied.TryAdd(profile.DefinitionId, profile)) throw new InvalidOperationException(
                "Duplicate ordinal battle presentation identity: " + profile.DefinitionId);
        }
        return new ReadOnlyDictionary<string, BattleUnitProfile>(copied);
    }

    /// <summary>
    /// Units with a null or unlisted visual key are left out without any report, so callers must
    /// handle an absent instance. Several units that share one visual key each map to the same
    /// profile, while a repeated instance identity throws from Dictionary.Add.
    /// </summary>
    public IReadOnlyDictionary<string, BattleUnitProfile> CreateBindings(
        EncounterPresentationData identities)
    {
        if (identities == null) throw new ArgumentNullException(nameof(identities));
        IReadOnlyDictionary<string, BattleUnitProfile> index = CreateIndex();
        Dictionary<string, BattleUnitProfile> answer =
            new Dictionary<string, BattleUnitProfile>(StringComparer.Ordinal);
        foreach (EncounterPresentationData.UnitIdentity identity in identities.Units)
            if (identity.VisualKey != null && index.TryGetValue(identity.VisualKey, out BattleUnitProfile profile))
                answer.Add(identity.InstanceId, profile);
        return new ReadOnlyDictionary<string, BattleUnitProfile>(answer);
    }
}
