/*
 * Rejection reasons and outcome kinds that a summon attempt reports; None marks a successful
 * resolution.
 */
namespace IxlaLix.Tactics.Summon;

public enum SummonRejectionReason
{
    None = 0,
    InvalidContent = 1,
    SeedNotInitialized = 2,
    InsufficientCrystals = 3,
    ResonanceCapacityExceeded = 4,
    ArithmeticOverflow = 5,
    IdentifierCollision = 6,
}

public enum SummonOutcomeKind
{
    NewOwnedUnit = 0,
    ResonanceConversion = 1,
}
