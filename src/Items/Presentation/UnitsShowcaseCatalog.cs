/*
 * Keeps unit showcase bindings in a Unity asset and turns them into a read-only lookup keyed by
 * definition id. Each Entry copies its serialized fields into a UnitShowcaseSource. CreateIndex
 * gathers those sources and throws if the array is null, an entry is null or an id repeats.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;

namespace IxlaLix.Tactics.Items.Presentation
{
    public sealed class UnitsShowcaseCatalog : ScriptableObject
    {
        public const string ResourceName = "UnitsShowcaseCatalog";

        /// <summary>
        /// Starts as an empty array, so a newly created asset indexes to an empty dictionary.
        /// </summary>
        [SerializeField]
        private Entry[] entries = Array.Empty<Entry>();

        [Serializable]
        public sealed class Entry
        {
            [SerializeField]
            private string definitionId;

            [SerializeField]
            private GameObject prefab;

            [SerializeField]
            private Renderer primaryBody;

            [SerializeField]
            private Mesh bodyMesh;

            [SerializeField]
            private float verifiedBodyVolume;

            public string DefinitionId => definitionId;
            public GameObject Prefab => prefab;
            public Renderer PrimaryBody => primaryBody;
            public Mesh BodyMesh => bodyMesh;
            public float VerifiedBodyVolume => verifiedBodyVolume;

            /// <summary>
            /// Builds a new source on every call without validating anything here; the id it
            /// carries becomes the index key.
            /// </summary>
            public UnitShowcaseSource CreateSource()
            {
                return new UnitShowcaseSource(
                    definitionId,
                    prefab,
                    primaryBody,
                    bodyMesh,
                    verifiedBodyVolume);
            }
        }

        public IReadOnlyDictionary<string, UnitShowcaseSource> CreateIndex()
        {
            if (entries == null)
            {
                throw new InvalidOperationException(
                    "Units showcase bindings are missing.");
            }

            // Ordinal comparison makes keys case-sensitive, so "Knight" and "knight" would be
            // indexed as two separate entries.
            var index = new Dictionary<string, UnitShowcaseSource>(StringComparer.Ordinal);

            foreach (var entry in entries)
            {
                if (entry == null)
                {
                    throw new InvalidOperationException(
                        "Units showcase entry is missing.");
                }

                var source = entry.CreateSource();

                // A repeated id makes the whole call fail instead of keeping either the first or
                // the last entry.
                if (!index.TryAdd(source.DefinitionId, source))
                {
                    throw new InvalidOperationException(
                        "Duplicate Units showcase identity: " + source.DefinitionId);
                }
            }

            // The wrapper stops callers from adding or removing entries through the returned
            // dictionary.
            return new System.Collections.ObjectModel.ReadOnlyDictionary<string, UnitShowcaseSource>(
                index);
        }
    }
}
