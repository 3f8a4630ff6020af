namespace IxlaLix.Tactics.Combat;

/// <summary>The closed V1 combat effect set.</summary>
public enum AbilityEffectKind { PhysicalDamage, MagicDamage, Heal }

/// <summary>
/// AllyIncludingSelf lets an actor target itself.
/// </summary>
public enum AbilityTargetRelation { Enemy, AllyIncludingSelf }

/// <summary>Structured ability rejection vocabulary. It cannot contain message text.</summary>
public enum AbilityRejectionReason
{
    /// <summary>
    /// None is 0, so a default value means accepted. Values follow declaration order, so new
    /// reasons go at the end to keep stored numbers stable.
    /// </summary>
    None = 0, BattleCompleted, InvalidActorId, UnknownActor, ActorNotAlive, NotActiveUnit,
    InvalidAbilityId, UnknownAbility, AbilityNotOwned, InsufficientMP,
    InvalidTargetId, UnknownTarget, TargetNotAlive, InvalidTargetRelation, TargetOutOfRange,
    TargetHeightDifferenceExceeded, TargetNotWounded, TargetHealingSuppressed,
    ActionAlreadyUsed, DynamicInitiativeRequired, PeriodicStatusesRequired, ActorSilenced,
    ActorSleeping
}
