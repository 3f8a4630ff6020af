/*
 * Immutable outcome of an attack command, built only through Accept or Reject. Accepted is derived
 * from the rejection reason being None.
 */
namespace IxlaLix.Tactics.Combat
{
    /// <summary>Immutable result of an attack command.</summary>
    public sealed class AttackResult
    {
        public bool Accepted => RejectionReason == AttackRejectionReason.None;
        public AttackRejectionReason RejectionReason { get; }
        public int Damage { get; }
        public int TargetRemainingHP { get; }
        public bool TargetDefeated { get; }

        private AttackResult(AttackRejectionReason rejectionReason, int damage, int targetRemainingHP, bool targetDefeated)
        {
            RejectionReason = rejectionReason;
            Damage = damage;
            TargetRemainingHP = targetRemainingHP;
            TargetDefeated = targetDefeated;
        }

        internal static AttackResult Accept(int damage, int targetRemainingHP, bool targetDefeated)
        {
            return new AttackResult(AttackRejectionReason.None, damage, targetRemainingHP, targetDefeated);
        }

        internal static AttackResult Reject(AttackRejectionReason reason)
        {
            // A rejection zeroes both the damage and the HP fields, so a TargetRemainingHP of 0
            // means defeat only when Accepted is true.
            return new AttackResult(reason, 0, 0, false);
        }
    }
}
