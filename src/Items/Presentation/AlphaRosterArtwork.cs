/*
 * Builds one lookup from character definition ids to portrait, tint, element icon, thumbnail and
 * archetype, validating the asset catalogs as it goes. The family catalog pairs each of twelve
 * masters with five ids and gives each id the tint at its position. AlphaRosterArtwork requires
 * that index and the presentation catalog to cover the same 60 ids, merges them, then lets the
 * optional illustrated, legacy, oracle and guardian catalogs replace or add entries after checking
 * each against the base entries. Any mismatch throws InvalidOperationException during
 * construction; afterwards the instance is only read through the lookup methods.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.Items.Presentation
{
    /// <summary>
    /// Twelve explicit tinted opaque family masters plus five authored identities each.
    /// </summary>
    public sealed class AlphaFamilyPortraitCatalog : ScriptableObject
    {
        /// <summary>
        /// Asset name the parameterless AlphaRosterArtwork constructor passes to Resources.Load.
        /// </summary>
        public const string ResourceName = "AlphaFamilyPortraits";

        [Serializable] public sealed class Entry
        {
            [SerializeField] string archetype = string.Empty;
            [SerializeField] Sprite portrait;
            /// <summary>
            /// Order matters: the id at position i receives elementTints[i] in CreateIndex.
            /// </summary>
            [SerializeField] string[] definitionIds = Array.Empty<string>();
            public string Archetype => archetype;
            public Sprite Portrait => portrait;
            /// <summary>
            /// A null array reads as empty, so a family with no ids fails the five-id check instead
            /// of throwing NullReferenceException.
            /// </summary>
            public IReadOnlyList<string> DefinitionIds => Array.AsReadOnly(definitionIds ?? Array.Empty<string>());
        }
        /// <summary>
        /// One resolved identity; only CreateIndex builds these because the constructor is
        /// internal.
        /// </summary>
        public readonly struct Binding
        {
            public string DefinitionId { get; }
            public string Archetype { get; }
            public Sprite Portrait { get; }
            public Color Tint { get; }
            internal Binding(string id,string archetype,Sprite portrait,Color tint)
            {DefinitionId=id;Archetype=archetype;Portrait=portrait;Tint=tint;}
        }

        [SerializeField] Entry[] entries = Array.Empty<Entry>();
        /// <summary>
        /// Five colours shared by every family: the ith id of each family gets the ith colour.
        /// </summary>
        [SerializeField] Color[] elementTints = Array.Empty<Color>();
        public IReadOnlyList<Entry> Families => Array.AsReadOnly(entries ?? Array.Empty<Entry>());

        public IReadOnlyDictionary<string, Binding> CreateIndex()
        {
            // Twelve families of five ids give 60 bindings, the count AlphaRosterArtwork demands.
            if (entries == null || entries.Length != 12 || elementTints == null || elementTints.Length != 5)
                throw new InvalidOperationException("Family portrait catalog requires12 masters and5 authored palette colors.");
            // Alpha must be exactly 1f, so a colour with alpha 0.999 is rejected.
            foreach (var color in elementTints)
                if (!Valid(color.r) || !Valid(color.g) || !Valid(color.b) || color.a != 1f)
                    throw new InvalidOperationException("Family portrait tints must be finite RGB0..1 with alpha1.");
            var archetypes = new HashSet<string>(StringComparer.Ordinal);
            var sprites = new HashSet<Sprite>();
            var bindings = new Dictionary<string, Binding>(StringComparer.Ordinal);
            foreach (var entry in entries)
            {
                // The sets make archetype names and portrait sprites unique across families;
                // because of short-circuiting, Add runs only after the earlier checks pass.
                if (entry == null || string.IsNullOrWhiteSpace(entry.Archetype) || entry.Portrait == null
                    || entry.DefinitionIds.Count != 5 || !archetypes.Add(entry.Archetype)
                    || !sprites.Add(entry.Portrait))
                    throw new InvalidOperationException(
                        "Each family requires one unique archetype/master and exactly5 identities.");
                for (var i = 0; i < 5; i++)
                {
                    var id = entry.DefinitionIds[i];
                    // TryAdd fails on an id repeated within a family or across families. Example:
                    // the third id of any family is bound with elementTints[2].
                    if (string.IsNullOrWhiteSpace(id) || !bindings.TryAdd(id,
                        new Binding(id, entry.Archetype, entry.Portrait, elementTints [i])))
                        throw new InvalidOperationException(
                            "Duplicate/missing opaque family portrait identity: " + id);
                }
            }
            // Wrapped read-only so callers cannot change the validated bindings.
            return new ReadOnlyDictionary<string, Binding>(bindings);
        }
        /// <summary>
        /// Accepts only values in the inclusive range 0..1 and rejects NaN and infinity.
        /// </summary>
        static bool Valid(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 1f;
    }

    /// <summary>
    /// Twelve opaque family portraits are the only standing semantic. Exact element codes remain a recolor.
    /// </summary>
    public sealed class AlphaRosterArtwork
    {
        /// <summary>
        /// Ordinal keys; filled only during construction, first with the 60 base ids, then with
        /// overlays and additions.
        /// </summary>
        readonly Dictionary<string, Artwork> indexed = new(StringComparer.Ordinal);
        /// <summary>
        /// Resources.Load returns null for an absent asset, so a missing families or presentation
        /// asset throws later, while missing optional catalogs are skipped.
        /// </summary>
        public AlphaRosterArtwork()
            : this(Resources.Load<AlphaFamilyPortraitCatalog>(AlphaFamilyPortraitCatalog.ResourceName),
                Resources.Load<AlphaRosterPresentationCatalog>("AlphaRosterPresentation"),
                Resources.Load<IllustratedPortraitCatalog>("IllustratedPortraits"),
                Resources.Load<IllustratedPortraitCatalog>("LegacyIllustratedPortraits"),
                Resources.Load<IllustratedPortraitCatalog>("LegendaryOraclePortraits"),
                Resources.Load<AlphaRosterPresentationCatalog>("GuardianPresentation"))
        {
        }

        /// <summary>
        /// Chains to the five-catalog constructor first, so the knight entries already exist when
        /// the guardian aliases look them up.
        /// </summary>
        public AlphaRosterArtwork(AlphaFamilyPortraitCatalog families,
            AlphaRosterPresentationCatalog variants,
            IllustratedPortraitCatalog illustrated, IllustratedPortraitCatalog legacy,
            IllustratedPortraitCatalog legendary,
            AlphaRosterPresentationCatalog guardians) : this(families, variants, illustrated, legacy, legendary)
        {
            if (guardians == null) return;
            // Exactly five guardian entries are required, and each must be one of the five
            // expected ids.
            var authored = guardians.CreateIndex();
            if (authored.Count != 5) throw new InvalidOperationException("Guardian artwork requires five explicit variants.");
            foreach (var element in new[] { "fire", "water", "wind", "light", "dark" })
            {
                // Example: element "water" pairs character.legendary.guardian.water with
                // character.alpha.knight.water.
                var id = "character.legendary.guardian." + element;
                if (!authored.TryGetValue(id, out var art) || !indexed.TryGetValue(
                        "character.alpha.knight." + element, out var knight))
                    throw new InvalidOperationException("Guardian artwork alias has no corresponding Knight: " + id);
                // The guardian keeps its own portrait and icon but takes the knight's tint. Add
                // throws if the id is already indexed.
                indexed.Add(id, new Artwork(art.Portrait, knight.Tint, art.ElementIcon,
                    "Guardian / PROVISIONAL 3D"));
            }
        }

        /// <summary>
        /// Without optional catalogs, null is passed for each down the constructor chain.
        /// </summary>
        public AlphaRosterArtwork(AlphaFamilyPortraitCatalog families,
            AlphaRosterPresentationCatalog variants)
            : this(families, variants, null)
        {
        }

        public AlphaRosterArtwork(AlphaFamilyPortraitCatalog families,
            AlphaRosterPresentationCatalog variants, IllustratedPortraitCatalog illustrated)
            : this(families, variants, illustrated, null)
        {
        }

        public AlphaRosterArtwork(AlphaFamilyPortraitCatalog families,
            AlphaRosterPresentationCatalog variants,
            IllustratedPortraitCatalog illustrated, IllustratedPortraitCatalog legacy)
            : this(families, variants, illustrated, legacy, null)
        {
        }

        public AlphaRosterArtwork(AlphaFamilyPortraitCatalog families,
            AlphaRosterPresentationCatalog variants,
            IllustratedPortraitCatalog illustrated, IllustratedPortraitCatalog legacy,
            IllustratedPortraitCatalog legendary)
        {
            if (families == null || variants == null) throw new InvalidOperationException(
                "Alpha artwork Resources catalogs are missing.");
            // CreateIndex throws on its own if the family catalog breaks its structural rules.
            var tints = families.CreateIndex();
            var authored = variants.CreateIndex();
            // With both counts at 60 and every authored id found in the tints below, the two
            // catalogs have the same key set.
            if (tints.Count != 60 || authored.Count != 60)
                throw new InvalidOperationException(
                    "Alpha artwork requires the same exact60 identities in both catalogs.");
            foreach (var kvp in authored)
            {
                // The archetype must agree across both catalogs and an element icon must be
                // present.
                if (!tints.TryGetValue(kvp.Key, out var tint) || !StringComparer.Ordinal.Equals(
                        tint.Archetype, kvp.Value.Archetype) || kvp.Value.ElementIcon == null)
                    throw new InvalidOperationException(
                        "Missing/conflicting family artwork binding: " + kvp.Key);
                // Base entry: family master portrait, positional tint and the element icon from
                // the presentation catalog. The thumbnail defaults to the portrait.
                indexed.Add(kvp.Key, new Artwork(tint.Portrait, tint.Tint,
                    kvp.Value.ElementIcon, kvp.Value.Archetype));
            }

            if (illustrated != null)
            {
                foreach (var kvp in illustrated.CreateIndex())
                {
                    // An illustrated entry may only replace an id that is already indexed, keeping
                    // its archetype and icon. It runs before the legacy and oracle blocks, so it
                    // can only target the base ids.
                    if (!indexed.TryGetValue(kvp.Key, out var target)
                            || !StringComparer.Ordinal.Equals(kvp.Value.Archetype, target.Archetype)
                            || kvp.Value.ElementIcon != target.Icon)
                        throw new InvalidOperationException(
                            "Illustrated portrait disagrees with the existing identity/archetype/element: " + kvp.Key);
                    // The indexer overwrites the base entry, and the white tint leaves the
                    // illustrated portrait uncoloured.
                    indexed[kvp.Key] = new Artwork(kvp.Value.Portrait, Color.white,
                        target.Icon, target.Archetype, kvp.Value.Thumbnail);
                }
            }
            if (legacy != null)
            {
                // Maps each legacy id to its required archetype and to the base id whose element
                // icon it must reuse.
                var expected = new Dictionary<string, (string archetype, string family)>(StringComparer.Ordinal)
                {
                    ["character.m3.player-melee"] = ("Warrior", "character.alpha.knight.fire"),
                    ["character.m3.caster-support"] = ("Healer", "character.alpha.priest.water"),
                    ["character.m7.wind-warrior"] = ("Warrior", "character.alpha.knight.wind"),
                    ["character.m7.light-healer"] = ("Healer", "character.alpha.priest.light"),
                };
                var legacies = legacy.CreateIndex();
                // Equal counts plus every key being found in expected means the catalog holds
                // exactly these four ids.
                if (legacies.Count != expected.Count)
                    throw new InvalidOperationException("Legacy portraits require the four existing protected identities.");
                foreach (var kvp in legacies)
                {
                    if (!expected.TryGetValue(kvp.Key, out var expectation)
                            || kvp.Value.Archetype != expectation.archetype
                            || kvp.Value.ElementIcon != authored[expectation.family].ElementIcon)
                        throw new InvalidOperationException(
                            "Legacy portrait identity/family/element differs: " + kvp.Key);
                    // Add rather than the indexer, so a legacy id that clashes with an existing
                    // one throws.
                    indexed.Add(kvp.Key, new Artwork(kvp.Value.Portrait, Color.white,
                        kvp.Value.ElementIcon, kvp.Value.Archetype, kvp.Value.Thumbnail));
                }
            }
            if (legendary != null)
            {
                // Each oracle is tied to the priest of the same element; only the priest's icon is
                // used for checking.
                var alias = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["character.legendary.oracle.fire"] = "character.alpha.priest.fire",
                    ["character.legendary.oracle.water"] = "character.alpha.priest.water",
                    ["character.legendary.oracle.wind"] = "character.alpha.priest.wind",
                    ["character.legendary.oracle.light"] = "character.alpha.priest.light",
                    ["character.legendary.oracle.dark"] = "character.alpha.priest.dark",
                };
                var oracles = legendary.CreateIndex();
                if (oracles.Count != 5)
                    throw new InvalidOperationException("Oracle artwork requires exactly five approved identities.");
                foreach (var kvp in oracles)
                {
                    // The archetype must be exactly "Oracle", which is also stored on the entry.
                    if (!alias.TryGetValue(kvp.Key, out var element) || kvp.Value.Archetype != "Oracle"
                            || kvp.Value.ElementIcon != authored[element].ElementIcon)
                        throw new InvalidOperationException(
                            "Oracle portrait identity/archetype/element differs: " + kvp.Key);
                    indexed.Add(kvp.Key, new Artwork(kvp.Value.Portrait, Color.white,
                        kvp.Value.ElementIcon, "Oracle", kvp.Value.Thumbnail));
                }
            }
        }

        /// <summary>
        /// A null or unknown id returns false with null sprites and a white tint instead of
        /// throwing.
        /// </summary>
        public bool TryGet(string definitionId, out Sprite portrait, out Color tint, out Sprite elementIcon)
        {
            if (definitionId != null && indexed.TryGetValue(definitionId, out var art))
            {
                portrait = art.Portrait; tint = art.Tint; elementIcon = art.Icon; return true;
            }
            portrait = null; tint = Color.white; elementIcon = null; return false;
        }

        /// <summary>
        /// The returned thumbnail is the portrait when the entry was built without a separate
        /// thumbnail.
        /// </summary>
        public bool TryGetThumbnail(string definitionId, out Sprite thumbnail)
        {
            if (definitionId != null && indexed.TryGetValue(definitionId, out var art))
            {
                thumbnail = art.Thumbnail; return true;
            }
            thumbnail = null; return false;
        }

        /// <summary>
        /// Returns the caller's fallback for a null or unindexed id.
        /// </summary>
        public string GetArchetype(string definitionId, string fallback)
            => definitionId != null && indexed.TryGetValue(definitionId, out var art) ? art.Archetype : fallback;

        readonly struct Artwork
        {
            internal readonly Sprite Portrait, Icon, Thumbnail;
            internal readonly Color Tint;
            internal readonly string Archetype;
            /// <summary>
            /// A null thumbnail falls back to the portrait, so indexed entries with a portrait
            /// always have a thumbnail.
            /// </summary>
            internal Artwork(Sprite portrait, Color tint, Sprite icon, string archetype, Sprite thumbnail = null)
            { Portrait = portrait; Tint = tint; Icon = icon; Archetype = archetype; Thumbnail = thumbnail != null ? thumbnail : portrait; }
        }
    }
}
