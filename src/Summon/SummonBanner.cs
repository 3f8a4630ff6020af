/*
 * Builds an immutable banner of weighted character outcomes, sorted by ID, and checks it against
 * the fixed M7 policy. The constructor validates the entries, sorts them and sums their weights.
 * ValidateCanonical then compares the sorted entries position by position with the approved list
 * and looks each one up in a catalog index built by CreateDefinitionIndex. RequireText is a shared
 * argument check that the RNG code also calls.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Summon;

/// <summary>
/// One weighted outcome. The weight is strictly positive, so every entry owns at least one bucket
/// in the cumulative selection.
/// </summary>
public sealed class SummonBannerEntry
{
    public CharacterDefinitionId DefinitionId { get; }
    public int Weight { get; }

    public SummonBannerEntry(CharacterDefinitionId definitionId, int weight)
    {
        if (!definitionId.IsValid) throw new ArgumentException("Definition ID must be valid.", nameof(definitionId));
        if (weight <= 0) throw new ArgumentOutOfRangeException(nameof(weight));
        DefinitionId = definitionId;
        Weight = weight;
    }
}

/// <summary>Immutable banner catalog.</summary>
public sealed class SummonBannerDefinition
{
    public string Id { get; }
    public int Revision { get; }
    public string DisplayTitle { get; }
    public IReadOnlyList<SummonBannerEntry> Entries { get; }
    public int TotalWeight { get; }

    public SummonBannerDefinition(string id, int revision, string displayTitle, IEnumerable<SummonBannerEntry> entries)
    {
        RequireText(id, nameof(id));
        RequireText(displayTitle, nameof(displayTitle));
        if (revision <= 0) throw new ArgumentOutOfRangeException(nameof(revision));
        if (entries is null) throw new ArgumentNullException(nameof(entries));
        var ordered = new List<SummonBannerEntry>();
        var ids = new HashSet<CharacterDefinitionId>();
        int total = 0;
        // Entries are read once, and a null entry or a repeated definition ID throws. The running
        // total uses checked arithmetic, so weights summing past int.MaxValue throw
        // OverflowException instead of wrapping.
        foreach (SummonBannerEntry entry in entries)
        {
            if (entry is null) throw new ArgumentException("Banner entries cannot be null.", nameof(entries));
            if (!ids.Add(entry.DefinitionId)) throw new ArgumentException("Duplicate banner definition ID.", nameof(entries));
            total = checked(total + entry.Weight);
            ordered.Add(entry);
        }
        // An empty sequence throws here, so TotalWeight is at least 1 and the bucket range 0 to
        // TotalWeight-1 is never empty.
        if (ordered.Count == 0) throw new ArgumentException("A banner requires outcomes.", nameof(entries));
        // The ordinal sort by ID makes Entries independent of input order, so the same set of
        // entries always yields the same cumulative bucket layout and lines up with the positional
        // checks in ValidateCanonical.
        ordered.Sort((left, right) => StringComparer.Ordinal.Compare(left.DefinitionId.Value, right.DefinitionId.Value));
        Id = id;
        Revision = revision;
        DisplayTitle = displayTitle;
        Entries = ordered.AsReadOnly();
        TotalWeight = total;
    }

    public void ValidateCanonical(IReadOnlyList<CharacterDefinition> definitions)
    {
        if (!StringComparer.Ordinal.Equals(Id, M7SummonPolicy.BannerId)
            || Revision != M7SummonPolicy.BannerRevision
            || !StringComparer.Ordinal.Equals(DisplayTitle, M7SummonPolicy.BannerTitle))
            throw new ArgumentException("M7 banner identity, revision or title differs from the approved policy.");
        // Sorted order is assumed below: the expected arrays are listed in ordinal ID order, so
        // index i of each array describes Entries[i]. The weights 30+30+10+30 give the required
        // total of 100.
        if (Entries.Count != 4 || TotalWeight != 100) throw new ArgumentException("M7 requires exactly four approved weighted outcomes.");
        var index = CreateDefinitionIndex(definitions);
        var expectedIds = new[] { "character.m3.caster-support", "character.m3.player-melee", "character.m7.light-healer", "character.m7.wind-warrior" };
        var expectedWeights = new[] { 30, 30, 10, 30 };
        var rarities = new[] { NativeRarity.ThreeStar, NativeRarity.ThreeStar, NativeRarity.FourStar, NativeRarity.ThreeStar };
        var elements = new[] { CharacterElement.Fire, CharacterElement.Water, CharacterElement.Light, CharacterElement.Wind };
        for (int order = 0; order < expectedIds.Length; order++)
        {
            SummonBannerEntry entry = Entries[order];
            if (!StringComparer.Ordinal.Equals(entry.DefinitionId.Value, expectedIds[order]) || entry.Weight != expectedWeights[order])
                throw new ArgumentException("M7 banner outcome/weight differs from the approved policy: " + expectedIds[order]);
            // Each outcome must also exist in the supplied catalog with the listed rarity and
            // element, and the third entry is the only four-star.
            if (!index.TryGetValue(entry.DefinitionId, out CharacterDefinition? definition)
                || definition.NativeRarity != rarities[order] || definition.Element != elements[order])
                throw new ArgumentException("M7 definition is missing or has unsupported rarity/element: " + expectedIds[order]);
        }
    }

    /// <summary>
    /// Maps catalog definitions by ID. A null definition or a repeated ID throws, so a later entry
    /// cannot replace an earlier one.
    /// </summary>
    internal static Dictionary<CharacterDefinitionId, CharacterDefinition> CreateDefinitionIndex(IReadOnlyList<CharacterDefinition> definitions)
    {
        if (definitions is null) throw new ArgumentNullException(nameof(definitions));
        var index = new Dictionary<CharacterDefinitionId, CharacterDefinition>();
        foreach (CharacterDefinition definition in definitions)
        {
            if (definition is null || !index.TryAdd(definition.Id, definition)) throw new ArgumentException("Character catalog contains null or duplicate definitions.", nameof(definitions));
        }
        return index;
    }

    internal static void RequireText(string value, string parameter)
    {
        // Null throws ArgumentNullException, while empty or whitespace-only text throws
        // ArgumentException, so callers can tell the two cases apart.
        if (value is null) throw new ArgumentNullException(parameter);
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Value cannot be empty or whitespace.", parameter);
    }
}
