/*
 * Holds serialized key–portrait pairs and builds a case-sensitive lookup from key to sprite.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.UI.Presentation
{
    public sealed class BattlePortraitCatalog : ScriptableObject
    {
        /// <summary>
        /// Throws on a null entry, blank key, missing sprite or repeated key; keys compare
        /// ordinally, so "Hero" and "hero" are distinct. An empty array gives an empty index.
        /// </summary>
        public IReadOnlyDictionary<string, Sprite> CreateIndex()
        {
            var index = new Dictionary<string, Sprite>(StringComparer.Ordinal);
            foreach (var entry in entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.visualKey) ||
                    entry.portrait == null ||
                    !index.TryAdd(entry.visualKey, entry.portrait))
                    throw new InvalidOperationException("Missing or repeated battle portrait binding.");
            }
            return index;
        }

        [Serializable]
        sealed class Entry
        {
            public string visualKey;
            public Sprite portrait;
        }

        /// <summary>
        /// Defaults to an empty array so CreateIndex works on a fresh asset.
        /// </summary>
        [SerializeField]
        Entry[] entries = Array.Empty<Entry>();
    }
}
