/*
 * Captures, from an accepted attack or ability result, the values a battle presentation needs to
 * replay that action. The two static factories check acceptance and identities, pick an
 * ActionKind, and feed a chain of private constructors. In that chain, each shorter overload
 * passes null or false for the status fields it lacks to the next one, ending at the constructor
 * that assigns every property. All properties are get-only.
 */
using IxlaLix.Tactics.Combat;

namespace IxlaLix.Tactics.Combat.Presentation;

/// <summary>
/// Presentation snapshot captured from an accepted action.
/// </summary>
internal sealed class ResolvedActionPresentation
{
    /// <summary>
    /// Sets how the action is staged: UsesProjectile is true only for MagicBolt, and IsHealing only
    /// for Heal.
    /// </summary>
    internal enum ActionKind
    {
        BasicAttack,
        MagicBolt,
        DamageAbility,
        Heal
    }

    internal ActionKind Kind { get; }
    internal string ActorId { get; }
    internal string TargetId { get; }
    internal string AbilityId { get; }
    internal int MPSpent { get; }
    internal int Damage { get; }
    internal int Healing { get; }
    internal int TargetRemainingHP { get; }
    internal bool TargetDefeated { get; }
    internal bool BattleCompleted { get; }
    internal BattleResult BattleResult { get; }
    internal string InitiativeModifierTargetId { get; }
    internal int InitiativeModifierPercent { get; }
    internal int AppliedInitiativeActivations { get; }
    internal bool InitiativeModifierCancelled { get; }
    internal StatusSnapshot AppliedPeriodicStatus { get; }
    internal SilenceStatus AppliedSilenceStatus { get; }
    internal SleepStatus AppliedSleepStatus { get; }
    internal bool SleepWokenByDirectDamage { get; }
    internal bool SleepApplicationSuppressedByRecovery { get; }

    internal bool UsesProjectile => Kind == ActionKind.MagicBolt;
    internal bool IsHealing => Kind == ActionKind.Heal;

    /// <summary>
    /// Overload for callers without silence or sleep data. The optional parameters let FromAttack
    /// supply only the core combat values, leaving the initiative and periodic fields at null, zero
    /// or false.
    /// </summary>
    private ResolvedActionPresentation(
        ActionKind kind,
        string actorId,
        string targetId,
        string abilityId,
        int mpSpent,
        int damage,
        int healing,
        int targetRemainingHP,
        bool targetDefeated,
        BattleResult battleResult,
        string initiativeTarget = null,
        int initiativePercent = 0,
        int initiativeActivations = 0,
        bool initiativeCancelled = false,
        StatusSnapshot periodicStatus = null)
        : this(kind, actorId, targetId, abilityId, mpSpent, damage, healing,
            targetRemainingHP, targetDefeated, battleResult, initiativeTarget,
            initiativePercent, initiativeActivations, initiativeCancelled,
            periodicStatus, null) { }

    /// <summary>
    /// Adds silence data and forwards a null sleep status with both sleep flags false.
    /// </summary>
    private ResolvedActionPresentation(
        ActionKind kind,
        string actorId,
        string targetId,
        string abilityId,
        int mpSpent,
        int damage,
        int healing,
        int targetRemainingHP,
        bool targetDefeated,
        BattleResult battleResult,
        string initiativeTarget,
        int initiativePercent,
        int initiativeActivations,
        bool initiativeCancelled,
        StatusSnapshot periodicStatus,
        SilenceStatus silenceStatus)
        : this(kind, actorId, targetId, abilityId, mpSpent, damage, healing,
            targetRemainingHP, targetDefeated, battleResult, initiativeTarget,
            initiativePercent, initiativeActivations, initiativeCancelled,
            periodicStatus, silenceStatus, null, false, false) { }

    private ResolvedActionPresentation(
        ActionKind kind,
        string actorId,
        string targetId,
        string abilityId,
        int mpSpent,
        int damage,
        int healing,
        int targetRemainingHP,
        bool targetDefeated,
        BattleResult battleResult,
        string initiativeTarget,
        int initiativePercent,
        int initiativeActivations,
        bool initiativeCancelled,
        StatusSnapshot periodicStatus,
        SilenceStatus silenceStatus,
        SleepStatus sleepStatus,
        bool sleepWoken,
        bool sleepSuppressed)
    {
        Kind = kind;
        ActorId = actorId;
        TargetId = targetId;
        AbilityId = abilityId;
        MPSpent = mpSpent;
        Damage = damage;
        Healing = healing;
        TargetRemainingHP = targetRemainingHP;
        TargetDefeated = targetDefeated;
        BattleResult = battleResult;
        // Derived, not passed: any non-null result marks the battle as finished. FromAttack passes
        // null, so every snapshot it builds reports BattleCompleted as false.
        BattleCompleted = battleResult != null;
        InitiativeModifierTargetId = initiativeTarget;
        InitiativeModifierPercent = initiativePercent;
        AppliedInitiativeActivations = initiativeActivations;
        InitiativeModifierCancelled = initiativeCancelled;
        AppliedPeriodicStatus = periodicStatus;
        AppliedSilenceStatus = silenceStatus;
        AppliedSleepStatus = sleepStatus;
        SleepWokenByDirectDamage = sleepWoken;
        SleepApplicationSuppressedByRecovery = sleepSuppressed;
    }

    /// <summary>
    /// Basic attacks spend no MP and heal nothing, so those values are fixed at zero and the
    /// ability identity is the constant "BasicAttack". Initiative and status fields take the short
    /// constructor's defaults. Both identities are checked before the result.
    /// </summary>
    internal static ResolvedActionPresentation FromAttack(
        string actorId, string targetId, AttackResult result)
    {
        RequireId(actorId, nameof(actorId));
        RequireId(targetId, nameof(targetId));
        if (result == null) throw new System.ArgumentNullException(nameof(result));
        if (!result.Accepted)
            throw new System.ArgumentException(
                "Only an accepted BasicAttack result can be presented.", nameof(result));

        return new ResolvedActionPresentation(
            ActionKind.BasicAttack,
            actorId,
            targetId,
            "BasicAttack",
            mpSpent: 0,
            result.Damage,
            healing: 0,
            result.TargetRemainingHP,
            result.TargetDefeated,
            battleResult: null);
    }

    internal static ResolvedActionPresentation FromAbility(
        AbilityResult result, AbilityEffectKind effectKind)
    {
        if (result == null) throw new System.ArgumentNullException(nameof(result));
        // Acceptance is checked before the result's identities, so a rejected result throws for
        // rejection even when its identities are blank.
        if (!result.Accepted)
            throw new System.ArgumentException(
                "Only an accepted ability result can be presented.", nameof(result));

        RequireId(result.ActorId, nameof(result.ActorId));
        RequireId(result.TargetId, nameof(result.TargetId));
        RequireId(result.AbilityId, nameof(result.AbilityId));

        // Heal takes precedence over the identity check: a Heal effect is staged as Heal even when
        // the ability is MagicBolt. Otherwise only the exact ordinal identity "MagicBolt" gets the
        // projectile kind; "magicbolt" or any other ability becomes DamageAbility.
        ActionKind kind = effectKind == AbilityEffectKind.Heal
            ? ActionKind.Heal
            : (System.StringComparer.Ordinal.Equals(result.AbilityId,
                "MagicBolt")
                ? ActionKind.MagicBolt
                : ActionKind.DamageAbility);

        // Unlike FromAttack, this takes every field from the result, including the battle result
        // that sets BattleCompleted.
        return new ResolvedActionPresentation(
            kind,
            result.ActorId,
            result.TargetId,
            result.AbilityId,
            result.MPSpent,
            result.Damage,
            result.Healing,
            result.TargetRemainingHP,
            result.TargetDefeated,
            result.BattleResult,
            result.InitiativeModifierTargetId,
            result.InitiativeModifierPercent,
            result.AppliedInitiativeActivations,
            result.InitiativeModifierCancelled,
            result.AppliedPeriodicStatus,
            result.AppliedSilenceStatus,
            result.AppliedSleepStatus,
            result.SleepWokenByDirectDamage,
            result.SleepApplicationSuppressedByRecovery);
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only identities with the same message, naming the
    /// offending parameter.
    /// </summary>
    private static void RequireId(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new System.ArgumentException(
                "Presentation action IDs cannot be empty.", parameterName);
    }
}
