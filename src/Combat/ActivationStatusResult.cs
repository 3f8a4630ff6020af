/*
 * Carries the outcome of ending one unit's activation: the actor, the ID of the ended activation,
 * the periodic-status ticks it reported, and the battle result. Ticks are copied into a read-only
 * list in the order they were given, and each Tick records one status application to one target
 * with its damage, healing and resulting HP.
 */
using System.Collections.Generic;

namespace IxlaLix.Tactics.Combat
{
    /// <summary>Public evidence of a report that owned and ended its activation.</summary>
    public sealed class ActivationStatusResult
    {
        public string ActorId { get; }
        public long EndedActivationId { get; }
        public IReadOnlyList<Tick> Ticks { get; }
        public BattleResult BattleResult { get; }

        internal ActivationStatusResult(
            string actorId,
            long activationId,
            IEnumerable<Tick> ticks,
            BattleResult battleResult)
        {
            ActorId = actorId;
            EndedActivationId = activationId;
            // A copy of the sequence, so the list the caller passes cannot later change the
            // report.
            Ticks = new List<Tick>(ticks).AsReadOnly();
            BattleResult = battleResult;
        }

        /// <summary>
        /// One periodic-status application to a single target. Healing that was blocked is flagged
        /// separately from the amounts actually applied.
        /// </summary>
        public sealed class Tick
        {
            public PeriodicStatusKind Kind { get; }
            public string TargetId { get; }
            public int Stacks { get; }
            public int ActualDamage { get; }
            public int ActualHealing { get; }
            public bool HealingBlocked { get; }
            public int TargetRemainingHP { get; }
            public bool TargetDefeated { get; }

            internal Tick(
                PeriodicStatusKind kind,
                string targetId,
                int stacks,
                int damage,
                int healing,
                bool blocked,
                int remainingHP)
            {
                Kind = kind;
                TargetId = targetId;
                Stacks = stacks;
                ActualDamage = damage;
                ActualHealing = healing;
                HealingBlocked = blocked;
                TargetRemainingHP = remainingHP;
                // Defeat is derived only from remaining HP being exactly zero. It is not passed in
                // separately.
                TargetDefeated = remainingHP == 0;
            }
        }
    }
}
