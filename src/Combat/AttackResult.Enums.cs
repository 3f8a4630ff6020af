namespace IxlaLix.Tactics.Combat;

public enum AttackRejectionReason
{
    /// <summary>
    /// None is 0, so a default value means accepted. New reasons go at the end to keep existing
    /// numbers.
    /// </summary>
    None = 0, InvalidAttackerId, UnknownAttacker, AttackerNotAlive, NotActiveUnit,
    InvalidTargetId, UnknownTarget, SelfTarget, TargetNotAlive, FriendlyTarget,
    TargetNotAdjacent, BattleCompleted, ActionAlreadyUsed, ActorSleeping,
}

/// <summary>Deterministic gameplay element vocabulary. No language text, visuals or direction identity.</summary>
public enum CombatElement { Fire, Water, Wind, Light, Dark }
