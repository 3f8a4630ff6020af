/*
 * Thin static entry points that reject a null session and hand battle-run preparation or
 * cancellation to the session itself. The candidate pairs the session produced by preparation with
 * its run context, so callers receive both together.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Combat;

namespace IxlaLix.Tactics.Session
{
    /// <summary>
    /// Both values are required, and the internal constructor means only code in this assembly can
    /// create a candidate.
    /// </summary>
    public sealed class M6BattleRunCandidate
    {
        public M3ApplicationSession Session { get; }
        public BattleRunContext Context { get; }

        internal M6BattleRunCandidate(M3ApplicationSession session, BattleRunContext context)
        {
            Session = session ?? throw new ArgumentNullException(nameof(session));
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }
    }

    public static class M6BattleRunPreparation
    {
        /// <summary>
        /// This overload builds a run from an encounter template and presentation identities
        /// through PrepareBattleRun.
        /// </summary>
        public static M6BattleRunCandidate Prepare(
            M3ApplicationSession session,
            ActivityCatalog catalog,
            ActivityId activityId,
            EncounterSnapshot encounterTemplate,
            IEnumerable<M3BattlePresentationIdentity> presentationIdentities)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            return session.PrepareBattleRun(
                catalog, activityId, encounterTemplate, presentationIdentities);
        }

        /// <summary>
        /// This overload starts from an already prepared battle start and stage team key through
        /// PrepareStageBattleRun.
        /// </summary>
        public static M6BattleRunCandidate Prepare(
            M3ApplicationSession session,
            ActivityCatalog catalog,
            ActivityId activityId,
            M3BattleStart preparedStart,
            StageTeamKey key)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            return session.PrepareStageBattleRun(catalog, activityId, preparedStart, key);
        }

        /// <summary>
        /// CancelPendingRun throws when nothing is pending or a terminal receipt already exists, so
        /// a run with recorded terminal evidence must go through settlement and cannot be cancelled
        /// here.
        /// </summary>
        public static M3ApplicationSession CancelInterruptedPendingRun(
            M3ApplicationSession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            return session.WithM6State(session.M6State.CancelPendingRun());
        }
    }
}
