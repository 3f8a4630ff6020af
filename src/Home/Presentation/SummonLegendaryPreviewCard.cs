using System;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// Deterministic exhibition value. It deliberately exposes no acquisition,
    /// EndField result pool, currency/refund result, owned item, or EndField.2
    /// save semantics, and its presentation key is not an ownership identity.
    /// </summary>
    public sealed class SummonLegendaryPreviewCard : IEquatable<SummonLegendaryPreviewCard>
    {
        /// <summary>
        /// PreviewKey is left out of equality, but it is derived from Element alone, so equal cards
        /// have equal keys.
        /// </summary>
        public string PreviewKey { get; }
        public CharacterElement Element { get; }
        public string WorkingTitle => "Oráculo Errante";
        public int DisplayStars => 5; // Visual only; this is not native rarity.
        public string Disclosure =>
            "VISUAL PREVIEW — NOT ACQUIRABLE HERE / NO COST / NO GRANT HERE";

        /// <summary>
        /// An unsupported element throws here, so Element is always one of the five slots.
        /// </summary>
        public SummonLegendaryPreviewCard(CharacterElement element)
        {
            string slot;
            switch (element)
            {
                case CharacterElement.Fire: slot = "fire"; break;
                case CharacterElement.Water: slot = "water"; break;
                case CharacterElement.Wind: slot = "wind"; break;
                case CharacterElement.Light: slot = "light"; break;
                case CharacterElement.Dark: slot = "dark"; break;
                default: throw new ArgumentOutOfRangeException(nameof(element));
            }
            Element = element;
            PreviewKey = "oracle-preview." + slot;
        }

        /// <summary>
        /// Equality and hash use Element only.
        /// </summary>
        public bool Equals(SummonLegendaryPreviewCard other)
            => other != null && Element == other.Element;
        public override bool Equals(object other)
            => Equals(other as SummonLegendaryPreviewCard);
        public override int GetHashCode() => Element.GetHashCode();
    }
}
