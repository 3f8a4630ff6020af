/*
 * Records the outcome of one enemy response. It holds the acting enemy, the unit it pursued, the
 * move, the action target and ability result, a BasicAttack-style attack view, and whether the
 * turn ended. All fields are set once in the constructor.
 */
namespace IxlaLix.Tactics.Combat
{
    public sealed class EnemyResponseResult
    {
        public string EnemyUnitId { get; }
        public string PursuedUnitId { get; }
        public MoveResult Move { get; }
        public string ActionTargetUnitId { get; }
        public AbilityResult Ability { get; }
        /// <summary>
        /// EnemyResponsePolicy fills this and Attack only when the ability used was BasicAttack.
        /// </summary>
        public string AttackedUnitId { get; }
        public AttackResult Attack { get; }
        public bool EndedTurn { get; }

        /// <summary>
        /// This shorter form is for responses without an ability use and leaves ActionTargetUnitId
        /// and Ability null.
        /// </summary>
        internal EnemyResponseResult(
            string enemyUnitId,
            string pursuedUnitId,
            MoveResult move,
            string attackedUnitId,
            AttackResult attack,
            bool endedTurn)
            : this(
                enemyUnitId,
                pursuedUnitId,
                move,
                null,
                null,
                attackedUnitId,
                attack,
                endedTurn)
        {
        }

        internal EnemyResponseResult(
            string enemyUnitId,
            string pursuedUnitId,
            MoveResult move,
            string actionTargetUnitId,
            AbilityResult ability,
            string attackedUnitId,
            AttackResult attack,
            bool endedTurn)
        {
            EnemyUnitId = enemyUnitId;
            PursuedUnitId = pursuedUnitId;
            Move = move;
            ActionTargetUnitId = actionTargetUnitId;
            Ability = ability;
            AttackedUnitId = attackedUnitId;
            Attack = attack;
            EndedTurn = endedTurn;
        }
    }
}
