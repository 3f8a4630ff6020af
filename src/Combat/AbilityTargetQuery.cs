/*
 * Answers, without changing any state, whether the active unit may use an ability now and which
 * cells and units that ability can reach. Calculate and EvaluateTarget both run ValidateContext
 * first, and a context rejection ends the call at once, with empty lists from Calculate. Calculate
 * then passes every grid cell through the distance-and-height check and every unit through
 * ValidateTarget, and sorts the accepted IDs. RangeCells applies the same geometric check from any
 * origin, with no combat state. The checks run in a fixed order, so each method reports only the
 * first rule that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaLix.Tactics.Combat
{
    /// <summary>Read-only ability target evaluation against current combat state.</summary>
    public static class AbilityTargetQuery
    {
        /// <summary>
        /// Shared empty inputs for rejected results; the result constructor copies them into its
        /// own arrays, so handing out the same instance does not expose it.
        /// </summary>
        private static readonly GridCoordinate[] NoCells = Array.Empty<GridCoordinate>();
        private static readonly string[] NoTargets = Array.Empty<string>();

        public static AbilityTargetQueryResult Calculate(CombatState state, string actorId, string abilityId)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));

            // Calculate uses actor and ability below only when this returns None.
            var rejection = ValidateContext(state, actorId, abilityId, out var actor, out var ability);
            if (rejection != AbilityRejectionReason.None)
                return new AbilityTargetQueryResult(rejection, NoCells, NoTargets);

            var cells = new List<GridCoordinate>();
            foreach (GridCell cell in state.Grid.Cells)
            {
                // Range cells depend only on distance and elevation, not on occupancy, team or
                // unit liveness, so they can differ from the cells of valid targets.
                if (IsWithinRangeAndHeight(state, actor, ability, cell.Coordinate, out _))
                    cells.Add(cell.Coordinate);
            }

            var ids = new List<string>();
            // Each unit gets the full target validation: ID, liveness, team relation, range,
            // height and the heal rules. Only units that pass it are kept, and the reason is
            // discarded.
            foreach (CombatUnit unit in state.Units)
                if (ValidateTarget(state, actor, ability, unit.Id, out _) == AbilityRejectionReason.None)
                    ids.Add(unit.Id);
            // An ordinal sort keeps the ID order independent of the order of state.Units and of
            // the current culture.
            ids.Sort(StringComparer.Ordinal);

            return new AbilityTargetQueryResult(AbilityRejectionReason.None, cells, ids);
        }

        /// <summary>
        /// Single-target form of Calculate: it returns the first failing context rule, otherwise
        /// the first failing target rule, otherwise None.
        /// </summary>
        public static AbilityRejectionReason EvaluateTarget(CombatState state, string actorId, string abilityId, string targetId)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            var rejection = ValidateContext(state, actorId, abilityId, out var actor, out var ability);
            return rejection != AbilityRejectionReason.None
                ? rejection
                : ValidateTarget(state, actor, ability, targetId, out _);
        }

        /// <summary>
        /// The order of the checks decides which reason is reported. For example, a completed
        /// battle reports BattleCompleted even when the actor ID is blank. Both outs start as null,
        /// but actor or ability may already be set when a later check rejects, so callers should
        /// read them only on None.
        /// </summary>
        internal static AbilityRejectionReason ValidateContext(
            CombatState state,
            string actorId,
            string abilityId,
            out CombatUnit actor,
            out AbilitySpec ability)
        {
            actor = null; ability = null;
            if (state.IsCompleted) return AbilityRejectionReason.BattleCompleted;
            if (InvalidId(actorId)) return AbilityRejectionReason.InvalidActorId;
            if (!state.TryGetUnit(actorId, out actor)) return AbilityRejectionReason.UnknownActor;
            if (!actor.IsAlive) return AbilityRejectionReason.ActorNotAlive;
            // Only the unit whose ID matches ActiveUnitId ordinally may act.
            if (!StringComparer.Ordinal.Equals(actor.Id, state.ActiveUnitId)) return AbilityRejectionReason.NotActiveUnit;
            if (InvalidId(abilityId)) return AbilityRejectionReason.InvalidAbilityId;
            if (!state.AbilityCatalog.TryGet(abilityId, out ability)) return AbilityRejectionReason.UnknownAbility;
            if (!OwnsAbility(actor, abilityId)) return AbilityRejectionReason.AbilityNotOwned;
            // CanAct is consulted only under dynamic initiative. Without it, this check never
            // rejects.
            if (state.UsesDynamicInitiative && !state.CanAct) return AbilityRejectionReason.ActionAlreadyUsed;
            // An ability carrying any initiative, root, silence or sleep payload is refused in
            // battles that do not use dynamic initiative.
            if ((ability.InitiativeModifier != null
                    || ability.Root != null
                    || ability.Silence != null
                    || ability.Sleep != null)
                && !state.UsesDynamicInitiative)
                return AbilityRejectionReason.DynamicInitiativeRequired;
            if (ability.PeriodicStatus != null && !state.UsesPeriodicStatuses)
                return AbilityRejectionReason.PeriodicStatusesRequired;
            // Equal MP passes: a unit with 5 MP may use an ability that costs 5.
            if (actor.CurrentMP < ability.MPCost) return AbilityRejectionReason.InsufficientMP;
            // Silence blocks only abilities that require casting. Sleep, checked next, blocks
            // every ability.
            if (ability.RequiresCasting && state.GetSilenceStatus(actor.Id) != null)
                return AbilityRejectionReason.ActorSilenced;
            if (state.GetSleepStatus(actor.Id) != null)
                return AbilityRejectionReason.ActorSleeping;
            return AbilityRejectionReason.None;
        }

        /// <summary>
        /// target is set by TryGetUnit and stays set even when a later rule rejects it.
        /// </summary>
        internal static AbilityRejectionReason ValidateTarget(
            CombatState state,
            CombatUnit actor,
            AbilitySpec ability,
            string targetId,
            out CombatUnit target)
        {
            target = null;
            if (InvalidId(targetId)) return AbilityRejectionReason.InvalidTargetId;
            if (!state.TryGetUnit(targetId, out target)) return AbilityRejectionReason.UnknownTarget;
            if (!target.IsAlive) return AbilityRejectionReason.TargetNotAlive;

            // Every relation other than Enemy is treated as same-team, so the actor itself passes
            // this check for such abilities.
            var relationMatches = ability.TargetRelation == AbilityTargetRelation.Enemy
                ? target.Team != actor.Team
                : target.Team == actor.Team;
            if (!relationMatches) return AbilityRejectionReason.InvalidTargetRelation;
            // Passes on the exact reason, either TargetOutOfRange or
            // TargetHeightDifferenceExceeded.
            if (!IsWithinRangeAndHeight(state, actor, ability, target.Coordinate, out var rangeReason))
                return rangeReason;
            // A heal on a full-HP target is refused unless the ability also applies Regen. A null
            // PeriodicStatus yields null here, which is not Regen, so the heal is refused.
            if (ability.Effect.Kind == AbilityEffectKind.Heal
                && target.CurrentHP >= target.MaxHP)
            {
                if (ability.PeriodicStatus?.Kind != PeriodicStatusKind.Regen)
                    return AbilityRejectionReason.TargetNotWounded;
            }

            // Runs after the wounded check, so a suppressed target at full HP reports
            // TargetNotWounded. A heal that removes suppression skips this rule.
            if (ability.Effect.Kind == AbilityEffectKind.Heal
                && !ability.RemovesHealingSuppression
                && state.GetHealingSuppressionDuration(target.Id) != null)
                return AbilityRejectionReason.TargetHealingSuppressed;

            return AbilityRejectionReason.None;
        }

        private static bool IsWithinRangeAndHeight(
            CombatState state,
            CombatUnit actor,
            AbilitySpec ability,
            GridCoordinate coordinate,
            out AbilityRejectionReason rejection)
        {
            return IsWithinRangeAndHeight(state.Grid, actor.Coordinate, ability, coordinate, out rejection);
        }

        /// <summary>
        /// Public form of the range scan that needs only a grid, an origin and the ability. It
        /// returns coordinates in the grid's cell order.
        /// </summary>
        public static IReadOnlyList<GridCoordinate> RangeCells(
            CombatGrid grid,
            GridCoordinate origin,
            AbilitySpec ability)
        {
            if (grid == null) throw new ArgumentNullException(nameof(grid));
            if (ability == null) throw new ArgumentNullException(nameof(ability));
            // The result is discarded. GetCell throws for an origin outside the grid, so a bad
            // origin fails before the scan.
            grid.GetCell(origin);

            var cells = new List<GridCoordinate>();
            foreach (GridCell cell in grid.Cells)
            {
                if (IsWithinRangeAndHeight(grid, origin, ability, cell.Coordinate, out _))
                    cells.Add(cell.Coordinate);
            }
            return cells.AsReadOnly();
        }

        private static bool IsWithinRangeAndHeight(
            CombatGrid grid,
            GridCoordinate origin,
            AbilitySpec ability,
            GridCoordinate coordinate,
            out AbilityRejectionReason rejection)
        {
            // Manhattan distance on X and Z, computed in long so that extreme coordinates cannot
            // overflow int. For example, origin (2,3) and target (5,1) give 3+2=5. Both range
            // bounds are inclusive, so with a range of 2..4 this target is out of range.
            long distance = Math.Abs((long)origin.X - coordinate.X)
                + Math.Abs((long)origin.Z - coordinate.Z);
            if (distance < ability.MinimumRange || distance > ability.MaximumRange)
            {
                rejection = AbilityRejectionReason.TargetOutOfRange;
                return false;
            }
            // Height is checked only when the ability sets a limit. A difference equal to the
            // limit passes: elevations 4 and 1 with a limit of 2 give a delta of 3, which is
            // rejected.
            if (ability.MaximumAbsoluteTargetHeightDifference.HasValue)
            {
                // GetCell throws for coordinates outside the grid. Both callers in this file pass
                // grid cells or the actor's position.
                int actorElevation = grid.GetCell(origin).Elevation;
                int targetElevation = grid.GetCell(coordinate).Elevation;
                long delta = Math.Abs((long)actorElevation - targetElevation);
                if (delta > ability.MaximumAbsoluteTargetHeightDifference.Value)
                {
                    rejection = AbilityRejectionReason.TargetHeightDifferenceExceeded;
                    return false;
                }
            }
            rejection = AbilityRejectionReason.None;
            return true;
        }

        /// <summary>
        /// Case-sensitive ordinal membership test over the actor's ability list.
        /// </summary>
        private static bool OwnsAbility(CombatUnit actor, string abilityId)
        {
            foreach (string owned in actor.AbilityIds)
                if (StringComparer.Ordinal.Equals(owned, abilityId)) return true;
            return false;
        }

        /// <summary>
        /// An ID is invalid if it is null, empty, or contains any whitespace anywhere. For example,
        /// "a b" and "x\t" are both rejected.
        /// </summary>
        private static bool InvalidId(string id)
        {
            if (string.IsNullOrEmpty(id)) return true;
            foreach (char character in id)
                if (char.IsWhiteSpace(character)) return true;
            return false;
        }
    }

    /// <summary>Typed ordered target query result. No gameplay state is mutated.</summary>
    public sealed class AbilityTargetQueryResult
    {
        public bool IsValid => RejectionReason == AbilityRejectionReason.None;
        public AbilityRejectionReason RejectionReason { get; }
        public IReadOnlyList<GridCoordinate> RangeCells { get; }
        public IReadOnlyList<string> TargetIds { get; }

        internal AbilityTargetQueryResult(
            AbilityRejectionReason rejectionReason,
            IEnumerable<GridCoordinate> rangeCells,
            IEnumerable<string> targetIds)
        {
            RejectionReason = rejectionReason;
            // Copies the inputs into new arrays behind read-only wrappers, so later changes to the
            // caller's lists do not show through.
            RangeCells = Array.AsReadOnly(new List<GridCoordinate>(rangeCells).ToArray());
            TargetIds = Array.AsReadOnly(new List<string>(targetIds).ToArray());
        }
    }
}
