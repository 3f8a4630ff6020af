/*
 * Prepares summon-related session changes without publishing them: a summon through
 * SummonResolver, a one-time test crystal grant, and an ordered two-unit team selection. Each
 * Prepare method returns a status, a detail message, the session to use and a crystal balance.
 * Rejected and unchanged requests return the source session and the incoming balance. The
 * collection snapshot is a read-only view built from a session's roster, character definitions and
 * summon resonance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Summon;

namespace IxlaLix.Tactics.Session
{
    public sealed class M7CommandResult
    {
        public M7CommandStatus Status { get; }
        public string Detail { get; }
        public string CommittedOperationId { get; }
        /// <summary>
        /// Retry is offered only for a retryable save failure or an unknown commit status.
        /// </summary>
        public bool CanRetry => Status == M7CommandStatus.SaveFailedRetryable ||
            Status == M7CommandStatus.CommitStatusUnknown;

        /// <summary>
        /// Null text is stored as an empty string, so readers never see null.
        /// </summary>
        public M7CommandResult(M7CommandStatus status, string detail,
            string committedOperationId = "")
        {
            if (!Enum.IsDefined(typeof(M7CommandStatus), status))
                throw new ArgumentOutOfRangeException(nameof(status));
            Status = status;
            Detail = detail ?? string.Empty;
            CommittedOperationId = committedOperationId ?? string.Empty;
        }
    }

    public sealed class M7PreparedSessionChange
    {
        public M7CommandStatus Status { get; }
        public string Detail { get; }
        public M3ApplicationSession Session { get; }
        public long Crystals { get; }
        /// <summary>
        /// Unchanged counts as not accepted; only Committed does.
        /// </summary>
        public bool Accepted => Status == M7CommandStatus.Committed;

        public M7PreparedSessionChange(M7CommandStatus status, string detail,
            M3ApplicationSession session, long crystals)
        {
            if (!Enum.IsDefined(typeof(M7CommandStatus), status))
                throw new ArgumentOutOfRangeException(nameof(status));
            // The balance must be non-negative and a session is always required, even when a
            // request is rejected.
            if (crystals < 0) throw new ArgumentOutOfRangeException(nameof(crystals));
            Status = status;
            Detail = detail ?? string.Empty;
            Session = session ?? throw new ArgumentNullException(nameof(session));
            Crystals = crystals;
        }
    }

    public static class M7SessionTransactions
    {
        /// <summary>
        /// This and WithAuthority below are null-checked wrappers over the session's own With
        /// methods.
        /// </summary>
        public static M3ApplicationSession WithState(M3ApplicationSession source,
            M7SummonState state) => (source ?? throw new ArgumentNullException(nameof(source)))
            .WithM7State(state);

        public static M3ApplicationSession WithAuthority(M3ApplicationSession source,
            SessionMutationAuthority authority) => (source ??
            throw new ArgumentNullException(nameof(source))).WithMutationAuthority(authority);

        public static M7PreparedSessionChange PrepareSummon(M3ApplicationSession source,
            SummonBannerDefinition banner, string profileId, long crystals)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            var result = SummonResolver.Prepare(source.Roster, source.CharacterDefinitions,
                source.M7State, banner, profileId, crystals);
            if (!result.Accepted)
            {
                // Known rejection reasons map to matching statuses, and any other reason maps to
                // InvalidContent. The detail carries the reason's enum name.
                M7CommandStatus status = result.RejectionReason switch
                {
                    SummonRejectionReason.InsufficientCrystals =>
                        M7CommandStatus.InsufficientCrystals,
                    SummonRejectionReason.ResonanceCapacityExceeded =>
                        M7CommandStatus.ResonanceCapacityExceeded,
                    SummonRejectionReason.ArithmeticOverflow =>
                        M7CommandStatus.ArithmeticOverflow,
                    SummonRejectionReason.IdentifierCollision =>
                        M7CommandStatus.IdentifierCollision,
                    _ => M7CommandStatus.InvalidContent
                };
                return new M7PreparedSessionChange(status,
                    result.RejectionReason.ToString(), source, crystals);
            }
            // Committed here means prepared only. The copy takes the resolver's roster and state,
            // keeps the current team selection, and uses the resolver's remaining crystals as the
            // balance.
            return new M7PreparedSessionChange(M7CommandStatus.Committed,
                "Prepared acquisition; not published.",
                source.CopyForM7(result.Roster, source.SelectedOwnedUnitIds, result.State),
                result.RemainingCrystals);
        }

        public static M7PreparedSessionChange PrepareTestGrant(M3ApplicationSession source,
            long crystals)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (crystals < 0) throw new ArgumentOutOfRangeException(nameof(crystals));
            // The grant is tracked in the summon state, so a second call returns Unchanged with
            // nothing altered.
            if (source.M7State.TestGrantConsumed)
            {
                return new M7PreparedSessionChange(M7CommandStatus.Unchanged,
                    "TEST grant already consumed for this save lifecycle.", source, crystals);
            }
            try
            {
                // The checked addition turns overflow into ArithmeticOverflow below. For example,
                // 500 becomes 1700. The consumed flag is set in the returned session, so the flag
                // and the balance change together.
                long next = checked(crystals + 1200L);
                return new M7PreparedSessionChange(M7CommandStatus.Committed,
                    "Prepared TEST grant.", source.WithM7State(source.M7State
                    .WithGrantConsumed()), next);
            }
            catch (OverflowException)
            {
                return new M7PreparedSessionChange(M7CommandStatus.ArithmeticOverflow,
                    "TEST grant would overflow the Crystals wallet; nothing changed.",
                    source, crystals);
            }
        }

        public static M7PreparedSessionChange PrepareSelection(M3ApplicationSession source,
            OwnedUnitId first, OwnedUnitId second, long crystals)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // Both ids must be valid, distinct and owned; otherwise the source is returned as an
            // invalid selection.
            if (!first.IsValid || !second.IsValid || first == second ||
                !source.Roster.Contains(first) || !source.Roster.Contains(second))
            {
                return new M7PreparedSessionChange(M7CommandStatus.InvalidSelection,
                    "Choose exactly two distinct owned units in slot order.", source,
                    crystals);
            }
            // Order matters because it is slot order. The same pair in the same order is
            // Unchanged, but the swapped order counts as a new selection.
            if (source.SelectedOwnedUnitIds.Count == 2 && source.SelectedOwnedUnitIds[0] ==
                first && source.SelectedOwnedUnitIds[1] == second)
            {
                return new M7PreparedSessionChange(M7CommandStatus.Unchanged,
                    "Team already selected.", source, crystals);
            }
            // Roster and summon state are kept, and only the selection is replaced with [first,
            // second].
            return new M7PreparedSessionChange(M7CommandStatus.Committed,
                "Prepared ordered team selection.", source.CopyForM7(source.Roster,
                new[] { first, second }, source.M7State), crystals);
        }
    }

    public sealed class M7CollectionEntry
    {
        public string OwnedUnitId { get; }
        public string CharacterDefinitionId { get; }
        public string DisplayName { get; }
        public int Level { get; }
        public long Resonance { get; }
        internal M7CollectionEntry(OwnedUnit unit, CharacterDefinition definition,
            long resonance)
        {
            OwnedUnitId = unit.OwnedUnitId.Value;
            CharacterDefinitionId = definition.Id.Value;
            DisplayName = definition.DisplayName;
            Level = unit.Level;
            Resonance = resonance;
        }
    }

    public sealed class M7CollectionSnapshot
    {
        public IReadOnlyList<M7CollectionEntry> Units { get; }
        public IReadOnlyList<string> SelectedOwnedUnitIds { get; }

        /// <summary>
        /// Entries follow roster order. Resonance is read per character definition, so units
        /// sharing a definition show the same value. The lookup throws if a unit's definition is
        /// missing or if two definitions share an id.
        /// </summary>
        public M7CollectionSnapshot(M3ApplicationSession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            var definitions = new Dictionary<CharacterDefinitionId, CharacterDefinition>();
            foreach (CharacterDefinition definition in session.CharacterDefinitions)
                definitions.Add(definition.Id, definition);
            var units = new List<M7CollectionEntry>();
            foreach (OwnedUnit unit in session.Roster.Units)
            {
                units.Add(new M7CollectionEntry(unit, definitions[unit.CharacterDefinitionId],
                    session.M7State.GetResonance(unit.CharacterDefinitionId)));
            }
            Units = units.AsReadOnly();
            var selected = new List<string>();
            foreach (OwnedUnitId id in session.SelectedOwnedUnitIds) selected.Add(id.Value);
            SelectedOwnedUnitIds = selected.AsReadOnly();
        }
    }

    public sealed class M7OutcomeRate
    {
        public string CharacterDefinitionId { get; }
        public int BaseWeight { get; }
        public int NextWeight { get; }
        internal M7OutcomeRate(string id, int weight, int nextWeight)
        {
            CharacterDefinitionId = id;
            BaseWeight = weight;
            NextWeight = nextWeight;
        }
    }
}
