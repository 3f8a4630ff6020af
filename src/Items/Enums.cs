namespace IxlaLix.Tactics.Items;

/// <summary>Injectable replay-safe randomness. Application fixes the seed/new-game stream.</summary>
public interface IDeterministicRandomSource
{
    /// <summary>
    /// The bound must be positive. The result lies in [0, bound).
    /// </summary>
    int NextInt(int exclusiveUpperBound);
}

/// <summary>Fixed presentation ordering; not slot identity.</summary>
public enum EquipmentRarity
{
    /// <summary>
    /// Members take implicit values by position, so inserting or reordering shifts every later
    /// value and the presentation order.
    /// </summary>
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary
}

/// <summary>Exactly six gear slots per unit.</summary>
public enum EquipmentSlot
{
    Weapon,
    Head,
    Armor,
    Gloves,
    Boots,
    Accessory
}

/// <summary>Integer-only affix modifier targets.</summary>
public enum EquipmentStat
{
    MaxHP,
    MaxMP,
    PhysicalAttack,
    MagicAttack,
    PhysicalDefense,
    MagicDefense,
    AGI
}

/// <summary>Closed fixed two/four/six set-bonus threshold set.</summary>
public enum EquipmentSetThreshold
{
    /// <summary>
    /// Values equal the piece counts, so a cast yields the count directly.
    /// </summary>
    TwoPieces = 2,
    FourPieces = 4,
    SixPieces = 6
}

/// <summary>Validation categories; display text is a presentation concern outside this domain layer.</summary>
public enum EquipmentStatResolutionFailureReason
{
    /// <summary>
    /// None is zero, so default(T) reads as no failure.
    /// </summary>
    None,
    InvalidUnitId,
    UnitNotOwned,
    EquipmentDefinitionMissing,
    EquipmentSlotMismatch,
    EquipmentSetDefinitionMissing,
    ArithmeticOverflow,
    InvalidResolvedStats
}

/// <summary>Atomic-roll validation categories; display text is a presentation concern.</summary>
public enum LootRollFailureReason
{
    /// <summary>
    /// None is zero, so an unset reason reads as success.
    /// </summary>
    None,
    NoOutputIds,
    InvalidOwnedEquipmentId,
    DuplicateOwnedEquipmentId,
    EquipmentDefinitionMissing,
    AffixDefinitionsInvalid
}

/// <summary>Atomic-acquisition rejection categories; display text is a presentation concern.</summary>
public enum EquipmentAcquisitionRejectionReason
{
    None,
    DuplicateOwnedEquipmentId,
    EquipmentDefinitionMissing,
    MutationBlocked,
    StaleSession
}

/// <summary>Stable rejection categories; display text is a presentation concern outside this domain layer.</summary>
public enum EquipmentChangeRejectionReason
{
    None,
    InvalidUnitId,
    UnitNotOwned,
    InvalidEquipmentId,
    EquipmentNotOwned,
    EquipmentDefinitionMissing,
    InvalidSlot,
    LoadoutNotFound,
    SlotEmpty,
    MutationBlocked,
    StaleSession
}
