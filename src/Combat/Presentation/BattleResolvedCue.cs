using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation
{
    /// <summary>
    /// One confirmed outcome for BattleUnitFeedback to play: either a walk along a world-space
    /// path, or an action on a target. A movement cue names its mover as the target too, because
    /// the feedback checks every cue's target against the bound roster.
    /// </summary>
    public sealed class BattleResolvedCue
    {
        private readonly Vector3[] movementPath;

        public string ActorId { get; }
        public string TargetId { get; }
        public BattleFeedbackKind Kind { get; }
        public int Damage { get; }
        public int Healing { get; }
        public bool Animate { get; }
        public bool IsMovement => movementPath != null;
        /// <summary>
        /// Null for an action cue. The feedback reads points 0 and 1, so a walk needs two.
        /// </summary>
        public IReadOnlyList<Vector3> MovementPath => movementPath;

        /// <summary>
        /// A walk. The path is copied, so later changes to the caller's array do not reach it.
        /// </summary>
        public BattleResolvedCue(string actorId, Vector3[] path)
        {
            ActorId = actorId;
            TargetId = actorId;
            movementPath = (Vector3[])path.Clone();
        }

        /// <summary>
        /// An action. A null actor gives a target-only cue (for example an HP change with no source).
        /// </summary>
        public BattleResolvedCue(string actorId, string targetId, BattleFeedbackKind kind,
            int damage, int healing, bool animate)
        {
            ActorId = actorId;
            TargetId = targetId;
            Kind = kind;
            Damage = damage;
            Healing = healing;
            Animate = animate;
        }
    }
}
