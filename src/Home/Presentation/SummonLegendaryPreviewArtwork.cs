/*
 * Holds five elemental portrait sprites in a fixed Fire, Water, Wind, Light, Dark order and
 * returns the one for a given element. The caller either supplies exactly five sprites or uses the
 * parameterless constructor, which loads them from Resources; null entries are kept and returned
 * unchanged.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Progression;
using UnityEngine;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// Owns exactly five explicitly injected non-Result raster preview
    /// identities. No duplicate tiers, no collection/UID model, and no unrelated
    /// global Resource cache are consulted when an instance supplies sources.
    /// </summary>
    public sealed class SummonLegendaryPreviewArtwork
    {
        private readonly Sprite[] portraits;

        /// <summary>
        /// Resources.Load returns null for a missing asset, so absent files become null slots
        /// rather than errors.
        /// </summary>
        public SummonLegendaryPreviewArtwork()
            : this(new[]
            {
                Resources.Load<Sprite>("SummonLegendaryPreview/oracle_fire"),
                Resources.Load<Sprite>("SummonLegendaryPreview/oracle_water"),
                Resources.Load<Sprite>("SummonLegendaryPreview/oracle_wind"),
                Resources.Load<Sprite>("SummonLegendaryPreview/oracle_light"),
                Resources.Load<Sprite>("SummonLegendaryPreview/oracle_dark")
            })
        {
        }

        public SummonLegendaryPreviewArtwork(IReadOnlyList<Sprite> sources)
        {
            if (sources == null) throw new ArgumentNullException(nameof(sources));
            if (sources.Count != 5)
                throw new ArgumentException("Preview requires exactly five elemental slots.",
                    nameof(sources));
            portraits = new Sprite[5];
            // Copies into a private array, so later changes to the caller's list do not alter the
            // lookup.
            for (int i = 0; i < 5; i++) portraits[i] = sources[i];
        }

        /// <summary>
        /// Slot order matches ElementAt in the gallery; any other element value throws.
        /// </summary>
        public Sprite Get(CharacterElement element)
        {
            switch (element)
            {
                case CharacterElement.Fire: return portraits[0];
                case CharacterElement.Water: return portraits[1];
                case CharacterElement.Wind: return portraits[2];
                case CharacterElement.Light: return portraits[3];
                case CharacterElement.Dark: return portraits[4];
                default: throw new ArgumentOutOfRangeException(nameof(element));
            }
        }
    }
}
