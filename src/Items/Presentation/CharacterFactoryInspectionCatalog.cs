/*
 * Builds a read-only lookup of exactly four entries, each matched against a fixed table of
 * identities and expected prefab names. An entry's position in that table decides its kind. The
 * first two must borrow a named native template that points at a different prefab; the last two
 * must have no template and pass the roster geometry check. On each entry, ValidateForDisplay
 * chooses the same branch: playback validation when a template is present, geometry validation
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace IxlaLix.Tactics.Items.Presentation
{
    using UI = IxlaLix.Tactics.UI.Presentation;

    /// <summary>Exactly four pilot bindings: two with a borrowed native clip template, two static.</summary>
    public sealed class CharacterFactoryInspectionCatalog : ScriptableObject
    {
        public const string ResourceName = "CharacterFactoryInspectionCatalog";
        /// <summary>
        /// Parallel tables: Ids[i] must bind a prefab named Names[i], and indices 0 and 1 take the
        /// native path while 2 and 3 stay static.
        /// </summary>
        private static readonly string[] Ids = { "character.alpha.knight.fire", "character.alpha.mage.fire", "character.alpha.wolf.fire", "character.legendary.oracle.fire" };
        private static readonly string[] Names = { "KnightMaleFire", "MageFemaleFire", "WolfFire", "OracleFire" };
        [Serializable]
        public sealed class Entry
        {
            [SerializeField] private string definitionId;
            [SerializeField] private GameObject prefab;
            [SerializeField] private UI.GoldenSamplePreviewDefinition nativeTemplate;
            public string DefinitionId => definitionId;
            public GameObject Prefab => prefab;
            public UI.GoldenSamplePreviewDefinition NativeTemplate => nativeTemplate;
            public bool HasNativePlayback => nativeTemplate != null;
            /// <summary>
            /// The playback check runs against this entry's own prefab, not the template's.
            /// </summary>
            public void ValidateForDisplay()
            {
                if (nativeTemplate != null)
                {
                    nativeTemplate.ValidateForPlayback(prefab);
                    return;
                }
                AlphaRosterPresentationCatalog.ValidateGeometry(prefab);
            }
        }
        [SerializeField] private Entry[] entries = Array.Empty<Entry>();
        public IReadOnlyDictionary<string, Entry> CreateIndex()
        {
            if (entries == null || entries.Length != 4)
            {
                throw new InvalidOperationException("Factory inspection requires exactly four existing pilot bindings.");
            }
            var index = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (var entry in entries)
            {
                // Gives -1 for a null entry or an unknown id. Example: "character.alpha.wolf.fire"
                // gives 2, so its prefab must be named "WolfFire" and it must have no template.
                var expected = entry == null ? -1 : Array.IndexOf(Ids, entry.DefinitionId);
                // TryAdd is evaluated last, so only entries that pass the id and name checks are
                // added, and a repeated id fails here.
                if (expected < 0 || entry.Prefab == null || entry.Prefab.name != Names[expected] || !index.TryAdd(entry.DefinitionId, entry))
                {
                    throw new InvalidOperationException("Factory inspection has a missing, foreign or duplicate pilot binding.");
                }
                if (expected < 2)
                {
                    // Index 0 needs a template named "NativeKnightControlPreview", index 1 one
                    // named "FireMageFemalePreview", and neither template may reference the
                    // entry's own prefab.
                    if (entry.NativeTemplate == null || entry.NativeTemplate.Prefab == entry.Prefab || entry.NativeTemplate.name != (expected == 0 ? "NativeKnightControlPreview" : "FireMageFemalePreview"))
                    {
                        throw new InvalidOperationException("Native factory inspection must bind the generated prefab and a borrowed clip template.");
                    }
                    // Only the template's own data is checked here; checking playback against the
                    // entry prefab is left to ValidateForDisplay.
                    entry.NativeTemplate.ValidateData();
                }
                else
                {
                    if (entry.NativeTemplate != null)
                    {
                        throw new InvalidOperationException("Wolf and Oracle inspection remain explicitly static.");
                    }
                    AlphaRosterPresentationCatalog.ValidateGeometry(entry.Prefab);
                }
            }
            if (Ids.Any(id => !index.ContainsKey(id)))
            {
                throw new InvalidOperationException("Factory inspection is missing an existing pilot identity.");
            }
            return new ReadOnlyDictionary<string, Entry>(index);
        }
    }
}
