/*
 * Immutable view models for a unit inventory screen: skill, stat, unit, equipment item, slot and
 * before/after comparison rows. Each constructor copies its arguments into get-only properties.
 * Derived values such as deltas, star text, rarity style and the affix summary are recomputed on
 * every read, using EquipmentUiTheme and EquipmentRarityStyle. The unit view's constructors chain
 * into a single full constructor, which validates its inputs and fills in defaults. No type here
 * holds shared or mutable state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;

namespace IxlaLix.Tactics.Items.Presentation
{
    public sealed class UnitInventorySkillView
    {
        /// <summary>
        /// The shorter constructor leaves DisplayName and Description null. Nothing else is checked
        /// or defaulted, so every string may be stored as null.
        /// </summary>
        public UnitInventorySkillView(string id, int mpCost, string target, string effect, int power)
            : this(id, mpCost, target, effect, power, null, null) { }

        public UnitInventorySkillView(
            string id,
            int mpCost,
            string target,
            string effect,
            int power,
            string displayName,
            string description)
        {
            Id = id;
            MPCost = mpCost;
            Target = target;
            Effect = effect;
            Power = power;
            DisplayName = displayName;
            Description = description;
        }

        public string DisplayName { get; }
        public string Description { get; }
        public string Id { get; }
        public int MPCost { get; }
        public string Target { get; }
        public string Effect { get; }
        public int Power { get; }
    }

    public sealed class UnitInventoryStatView
    {
        public UnitInventoryStatView(string name, int natural, int equipped)
        {
            Name = name; Natural = natural; Equipped = equipped;
        }
        public string Name { get; }
        public int Natural { get; }
        public int Equipped { get; }
        /// <summary>
        /// Recomputed on each read. For example, natural 10 and equipped 14 give 4, and an equipped
        /// value below natural gives a negative delta.
        /// </summary>
        public int Delta => Equipped - Natural;
    }

    public sealed class UnitInventoryUnitView
    {
        /// <summary>
        /// These hold copies of the caller's sequences wrapped as read-only, so later changes to
        /// the source collections do not show through Skills or Stats.
        /// </summary>
        private readonly ReadOnlyCollection<UnitInventorySkillView> skills;
        private readonly ReadOnlyCollection<UnitInventoryStatView> stats;

        /// <summary>
        /// Each shorter constructor forwards to the next longer one with a default. Resonance
        /// becomes 0, tint becomes Color.white, element icon becomes null, character definition id
        /// becomes an empty string, and total experience and ascension become null.
        /// </summary>
        public UnitInventoryUnitView(
            OwnedUnitId id,
            string name,
            int level,
            int naturalStars,
            string family,
            string element,
            Sprite portrait,
            IEnumerable<UnitInventorySkillView> skills,
            IEnumerable<UnitInventoryStatView> stats)
            : this(id, name, level, naturalStars, family, element, portrait, skills, stats,
                0L)
        {
        }

        public UnitInventoryUnitView(
            OwnedUnitId id,
            string name,
            int level,
            int naturalStars,
            string family,
            string element,
            Sprite portrait,
            IEnumerable<UnitInventorySkillView> skills,
            IEnumerable<UnitInventoryStatView> stats,
            long resonance)
            : this(id, name, level, naturalStars, family, element, portrait, skills, stats,
                resonance, Color.white, null)
        {
        }

        public UnitInventoryUnitView(
            OwnedUnitId id,
            string name,
            int level,
            int naturalStars,
            string family,
            string element,
            Sprite portrait,
            IEnumerable<UnitInventorySkillView> skills,
            IEnumerable<UnitInventoryStatView> stats,
            long resonance,
            Color portraitTint,
            Sprite elementIcon)
            : this(id, name, level, naturalStars, family, element, portrait, skills, stats,
                resonance, portraitTint, elementIcon, string.Empty)
        {
        }

        public UnitInventoryUnitView(
            OwnedUnitId id,
            string name,
            int level,
            int naturalStars,
            string family,
            string element,
            Sprite portrait,
            IEnumerable<UnitInventorySkillView> skills,
            IEnumerable<UnitInventoryStatView> stats,
            long resonance,
            Color portraitTint,
            Sprite elementIcon,
            string characterDefinitionId)
            : this(id, name, level, naturalStars, family, element, portrait, skills, stats,
                resonance, portraitTint, elementIcon, characterDefinitionId, null)
        {
        }

        public UnitInventoryUnitView(
            OwnedUnitId id,
            string name,
            int level,
            int naturalStars,
            string family,
            string element,
            Sprite portrait,
            IEnumerable<UnitInventorySkillView> skills,
            IEnumerable<UnitInventoryStatView> stats,
            long resonance,
            Color portraitTint,
            Sprite elementIcon,
            string characterDefinitionId,
            long? totalExperience)
            : this(id, name, level, naturalStars, family, element, portrait, skills, stats,
                resonance, portraitTint, elementIcon, characterDefinitionId, totalExperience,
                null)
        {
        }

        public UnitInventoryUnitView(
            OwnedUnitId id,
            string name,
            int level,
            int naturalStars,
            string family,
            string element,
            Sprite portrait,
            IEnumerable<UnitInventorySkillView> skills,
            IEnumerable<UnitInventoryStatView> stats,
            long resonance,
            Color portraitTint,
            Sprite elementIcon,
            string characterDefinitionId,
            long? totalExperience,
            AscensionRank? ascension)
        {
            // A null ascension is accepted. A non-null value must be a defined member of
            // AscensionRank, so an integer cast to the enum that matches no member throws.
            if (ascension.HasValue
                && !Enum.IsDefined(typeof(AscensionRank), ascension.Value))
                throw new ArgumentOutOfRangeException(nameof(ascension));
            Ascension = ascension;
            // This is a lifted comparison on long?, so a null total experience compares false and
            // passes. Only a negative value throws. Both checks run before any property is set, so
            // a rejected call produces no object.
            if (totalExperience < 0L)
                throw new ArgumentOutOfRangeException(nameof(totalExperience));
            TotalExperience = totalExperience;
            // Only CharacterDefinitionId is normalized: null becomes an empty string, so this
            // property is never null. Name, Family and Element are stored exactly as given.
            CharacterDefinitionId = characterDefinitionId ?? string.Empty;
            Id = id; Name = name; Level = level; NaturalStars = naturalStars;
            Family = family; Element = element; Portrait = portrait;
            Resonance = resonance; PortraitTint = portraitTint; ElementIcon = elementIcon;
            // new List copies the sequence once, enumerating it fully here. A null skills or stats
            // sequence throws ArgumentNullException from the List constructor.
            this.skills = new List<UnitInventorySkillView>(skills).AsReadOnly();
            this.stats = new List<UnitInventoryStatView>(stats).AsReadOnly();
        }

        public string CharacterDefinitionId { get; }
        public OwnedUnitId Id { get; }
        public string Name { get; }
        public int Level { get; }
        public int NaturalStars { get; }
        /// <summary>
        /// This text is produced from NaturalStars on every access rather than cached.
        /// </summary>
        public string NaturalStarText => EquipmentUiTheme.NaturalStars(NaturalStars);
        public string Family { get; }
        public string Element { get; }
        public Sprite Portrait { get; }
        public Color PortraitTint { get; }
        public Sprite ElementIcon { get; }
        public long Resonance { get; }
        public long? TotalExperience { get; }
        public AscensionRank? Ascension { get; }
        public IReadOnlyList<UnitInventorySkillView> Skills => skills;
        public IReadOnlyList<UnitInventoryStatView> Stats => stats;
    }

    public sealed class UnitInventoryItemView
    {
        public UnitInventoryItemView(
            OwnedEquipment item, EquipmentDefinition definition, string setName,
            OwnedUnitId? owner, string ownerName, Sprite icon,
            bool favorite, bool locked)
        {
            // The constructor stores every argument as given without checks. The derived
            // properties below read Item and Definition, so those are expected to be non-null when
            // the derived properties are used.
            Item = item; Definition = definition; SetName = setName; Owner = owner;
            OwnerName = ownerName; Icon = icon; Favorite = favorite; Locked = locked;
        }
        public OwnedEquipment Item { get; }
        public EquipmentDefinition Definition { get; }
        public string SetName { get; }
        public OwnedUnitId? Owner { get; }
        public string OwnerName { get; }
        public Sprite Icon { get; }
        public bool Favorite { get; }
        public bool Locked { get; }
        /// <summary>
        /// Equipped depends only on Owner having a value. OwnerName plays no part in it.
        /// </summary>
        public bool Equipped => Owner.HasValue;
        /// <summary>
        /// Definition.Rarity is read on every access, and a null Definition throws here.
        /// </summary>
        public EquipmentRarityStyle RarityStyle =>
            EquipmentRarityStyle.For(Definition.Rarity);
        /// <summary>
        /// An empty affix list yields the literal "NO AFFIXES". Otherwise each affix becomes its
        /// stat name, a literal plus sign and its value, and the entries are joined with " | ". For
        /// example, two affixes with values 5 and 3 give "StatA +5 | StatB +3", with each name
        /// coming from EquipmentUiTheme.StatName.
        /// </summary>
        public string AffixSummary => Item.GeneratedAffixes.Count == 0
            ? "NO AFFIXES"
            : string.Join(" | ", Item.GeneratedAffixes.Select(value =>
                $"{EquipmentUiTheme.StatName(value.Stat)} +{value.Value}"));
    }

    public sealed class UnitInventorySlotView
    {
        /// <summary>
        /// This pairs an equipment slot with the item view shown in it, storing both exactly as
        /// passed.
        /// </summary>
        public UnitInventorySlotView(EquipmentSlot slot, UnitInventoryItemView item)
        { Slot = slot; Item = item; }
        public EquipmentSlot Slot { get; }
        public UnitInventoryItemView Item { get; }
    }

    public sealed class UnitInventoryComparisonView
    {
        public UnitInventoryComparisonView(string name, int before, int after)
        { Name = name; Before = before; After = after; }
        public string Name { get; }
        public int Before { get; }
        public int After { get; }
        /// <summary>
        /// Recomputed on each read. For example, Before 20 and After 25 give 5, and Before 25 and
        /// After 20 give -5.
        /// </summary>
        public int Delta => After - Before;
        /// <summary>
        /// Formatting of the sign and number is left to EquipmentUiTheme.DeltaText, which receives
        /// the current Delta on each access.
        /// </summary>
        public string DeltaText => EquipmentUiTheme.DeltaText(Delta);
    }
}
