/*
 * Holds an authored summon banner (id, revision, title and a list of weighted character entries)
 * as a Unity asset. CreateDefinition turns it into a SummonBannerDefinition by building each
 * referenced character's definition and keeping only its Id alongside the entry's weight.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxlaLix.Tactics.Characters.Authoring;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Summon.Authoring;

public sealed class SummonBannerAsset : ScriptableObject
{
    [Serializable]
    public sealed class Entry
    {
        [SerializeField] private CharacterDefinitionAsset character;
        [SerializeField] private int weight;
        public CharacterDefinitionAsset Character => character;
        public int Weight => weight;
    }

    [SerializeField] private string bannerId = string.Empty;
    [SerializeField] private int revision = 1;
    [SerializeField] private string displayTitle = string.Empty;
    [SerializeField] private Entry[] entries = Array.Empty<Entry>();

    public string BannerId => bannerId;
    public int Revision => revision;
    public string DisplayTitle => displayTitle;
    /// <summary>
    /// A null array is exposed as an empty list here, whereas CreateDefinition throws on it.
    /// </summary>
    public IReadOnlyList<Entry> Entries => Array.AsReadOnly(entries ?? Array.Empty<Entry>());

    public SummonBannerDefinition CreateDefinition()
    {
        if (entries == null) throw new InvalidOperationException("Banner entries are required.");
        var definitions = new List<SummonBannerEntry>(entries.Length);
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = entries[index];
            // Index in the message is the entry's zero-based array position.
            if (entry == null || entry.Character == null)
                throw new InvalidOperationException($"Banner entry {index} requires a character reference.");
            // The whole definition is built so that its construction errors surface here, but only
            // its Id reaches the banner. Weights pass through unchecked.
            CharacterDefinition character = entry.Character.CreateDefinition();
            definitions.Add(new SummonBannerEntry(character.Id, entry.Weight));
        }
        return new SummonBannerDefinition(bannerId, revision, displayTitle, definitions);
    }
}
