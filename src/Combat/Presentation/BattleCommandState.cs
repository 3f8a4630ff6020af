/*
 * Holds the command panel's state for one acting unit as a mode plus the data that mode needs. The
 * Show methods switch into a mode and clear the targeting data left from earlier modes. StageMove,
 * StageTarget and StageFacing record a choice, and the first two also advance to a confirm mode.
 * Each staging call checks the current mode and throws if it is wrong, so Show must come before
 * Stage. A staged destination or target must also be one of the options stored by the matching
 * Show call. Clear resets everything, including CanAct, which starts out true on a new instance.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Combat.Presentation;

internal sealed class BattleCommandState
{
    /// <summary>
    /// One shared empty, read-only list, used so Skills is never null even when a caller passes
    /// null.
    /// </summary>
    private static readonly IReadOnlyList<BattleCommandSkill> NoSkills =
        Array.AsReadOnly(Array.Empty<BattleCommandSkill>());

    internal BattleCommandMode Mode { get; private set; }
    internal string ActorId { get; private set; }
    internal bool CanMove { get; private set; }
    internal bool CanAct { get; private set; } = true;
    internal IReadOnlyList<BattleCommandSkill> Skills { get; private set; } =
        NoSkills;
    internal AbilitySpec SelectedAbility { get; private set; }
    internal MovementRange MovementTargets { get; private set; }
    internal AbilityTargetQueryResult AbilityTargets { get; private set; }
    internal GridCoordinate? StagedDestination { get; private set; }
    internal string StagedTargetId { get; private set; }
    internal Facing? StagedFacing { get; private set; }
    internal long? FacingActionTime { get; private set; }

    /// <summary>
    /// Changes only the CanAct flag; the mode and any staged choices stay as they are.
    /// </summary>
    internal void SetActionAvailability(bool canAct)
    {
        CanAct = canAct;
    }

    /// <summary>
    /// Unlike a fresh instance, where CanAct starts true, Clear leaves CanAct false until a menu is
    /// shown again.
    /// </summary>
    internal void Clear()
    {
        Mode = BattleCommandMode.None;
        ActorId = null;
        CanMove = false;
        CanAct = false;
        Skills = NoSkills;
        SelectedAbility = null;
        MovementTargets = null;
        AbilityTargets = null;
        StagedDestination = null;
        StagedTargetId = null;
        ClearFacing();
    }

    /// <summary>
    /// Also resets CanAct to true. SetActor runs first, so an empty actor ID throws before any
    /// state changes.
    /// </summary>
    internal void ShowCommandMenu(
        string actorId,
        bool canMove,
        IReadOnlyList<BattleCommandSkill> skills)
    {
        SetActor(actorId);
        Mode = BattleCommandMode.CommandMenu;
        CanMove = canMove;
        CanAct = true;
        Skills = skills ?? NoSkills;
        ClearTargeting();
    }

    /// <summary>
    /// Does the same setup as ShowCommandMenu, differing only in the mode it enters.
    /// </summary>
    internal void ShowAbilitySelection(
        string actorId,
        bool canMove,
        IReadOnlyList<BattleCommandSkill> skills)
    {
        SetActor(actorId);
        Mode = BattleCommandMode.AbilitySelection;
        CanMove = canMove;
        CanAct = true;
        Skills = skills ?? NoSkills;
        ClearTargeting();
    }

    /// <summary>
    /// Skills and CanAct stay untouched, so the menu can be shown again with the same list. Facing
    /// is cleared before the actor is checked, so an empty ID still wipes any staged facing.
    /// </summary>
    internal void ShowMoveTargeting(string actorId, MovementRange movementTargets)
    {
        ClearFacing();
        SetActor(actorId);
        Mode = BattleCommandMode.MoveTargeting;
        CanMove = true;
        MovementTargets = movementTargets ??
            throw new ArgumentNullException(nameof(movementTargets));
        SelectedAbility = null;
        AbilityTargets = null;
        StagedDestination = null;
        StagedTargetId = null;
    }

    /// <summary>
    /// Moves to ConfirmMove only if the destination is in the movement range set by
    /// ShowMoveTargeting. Otherwise it throws, and the mode and any earlier staged destination stay
    /// as they were.
    /// </summary>
    internal void StageMove(GridCoordinate destination)
    {
        if (Mode != BattleCommandMode.MoveTargeting || MovementTargets == null)
        {
            throw new InvalidOperationException(
                "A destination can only be staged from MoveTargeting.");
        }

        if (!MovementTargets.IsReachable(destination))
        {
            throw new ArgumentException(
                "Only a currently highlighted movement destination can be staged.",
                nameof(destination));
        }

        StagedDestination = destination;
        Mode = BattleCommandMode.ConfirmMove;
    }

    /// <summary>
    /// The flag decides only whether the mode is AttackTargeting or AbilityTargeting; both modes
    /// keep the ability and its target list the same way. CanMove is left as it was.
    /// </summary>
    internal void ShowActionTargeting(
        string actorId,
        AbilitySpec ability,
        AbilityTargetQueryResult targets,
        bool basicAttack)
    {
        ClearFacing();
        SetActor(actorId);
        SelectedAbility = ability ??
            throw new ArgumentNullException(nameof(ability));
        AbilityTargets = targets ?? throw new ArgumentNullException(nameof(targets));
        Mode = basicAttack
            ? BattleCommandMode.AttackTargeting
            : BattleCommandMode.AbilityTargeting;
        MovementTargets = null;
        StagedDestination = null;
        StagedTargetId = null;
    }

    /// <summary>
    /// Throws unless the state is in one of the two targeting modes and the ID matches one of the
    /// marked target IDs.
    /// </summary>
    internal void StageTarget(string targetId)
    {
        if ((Mode != BattleCommandMode.AttackTargeting &&
             Mode != BattleCommandMode.AbilityTargeting) ||
            AbilityTargets == null)
        {
            throw new InvalidOperationException(
                "A unit can only be staged from action targeting.");
        }

        if (string.IsNullOrEmpty(targetId))
        {
            throw new ArgumentException(
                "A staged target ID is required.",
                nameof(targetId));
        }

        // Compares ordinally, so IDs that differ only in case do not match. The loop checks every
        // entry without stopping early.
        var highlighted = false;
        for (var index = 0; index < AbilityTargets.TargetIds.Count; index++)
        {
            highlighted |= StringComparer.Ordinal.Equals(
                AbilityTargets.TargetIds[index],
                targetId);
        }

        if (!highlighted)
        {
            throw new ArgumentException(
                "Only a currently marked ability target can be staged.",
                nameof(targetId));
        }

        StagedTargetId = targetId;
        Mode = BattleCommandMode.ConfirmAction;
    }

    /// <summary>
    /// Unlike ShowMoveTargeting and ShowActionTargeting, this leaves nothing set, because the menu
    /// and facing modes need no target data.
    /// </summary>
    private void ClearTargeting()
    {
        ClearFacing();
        SelectedAbility = null;
        MovementTargets = null;
        AbilityTargets = null;
        StagedDestination = null;
        StagedTargetId = null;
    }

    /// <summary>
    /// The facing is checked only after the actor is set and targeting is cleared. An undefined
    /// facing therefore throws with the old targeting already gone and the mode unchanged.
    /// </summary>
    internal void ShowFacingSelection(
        string actorId,
        Facing currentFacing,
        long currentActionTime)
    {
        SetActor(actorId);
        ClearTargeting();
        if (!Enum.IsDefined(typeof(Facing), currentFacing))
        {
            throw new ArgumentOutOfRangeException(nameof(currentFacing));
        }

        // The current facing is staged first, so confirming without a change keeps the unit's
        // orientation. The action time is kept alongside it for the caller's use.
        Mode = BattleCommandMode.FacingSelection;
        StagedFacing = currentFacing;
        FacingActionTime = currentActionTime;
    }

    /// <summary>
    /// Unlike the other Stage methods, this keeps the mode, so the player can change the facing any
    /// number of times before confirming.
    /// </summary>
    internal void StageFacing(Facing facing)
    {
        if (Mode != BattleCommandMode.FacingSelection)
        {
            throw new InvalidOperationException(
                "Facing can only be staged in FacingSelection.");
        }

        if (!Enum.IsDefined(typeof(Facing), facing))
        {
            throw new ArgumentOutOfRangeException(nameof(facing));
        }

        StagedFacing = facing;
    }

    private void ClearFacing()
    {
        StagedFacing = null;
        FacingActionTime = null;
    }

    /// <summary>
    /// Rejects null and empty IDs. Every Show method depends on this check.
    /// </summary>
    private void SetActor(string actorId)
    {
        if (string.IsNullOrEmpty(actorId))
        {
            throw new ArgumentException("A command actor ID is required.", nameof(actorId));
        }

        ActorId = actorId;
    }
}
