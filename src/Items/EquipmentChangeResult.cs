/*
 * Carries the outcome of an equipment change: whether it was accepted, the rejection reason, and
 * the resulting equipment state, which is never null. The constructor requires accepted results to
 * have reason None and rejected ones to have some other declared reason, so the two cases cannot
 * disagree.
 */
using System;

namespace IxlaLix.Tactics.Items
{
    public sealed class EquipmentChangeResult
    {
        public bool Accepted { get; }
        public EquipmentChangeRejectionReason RejectionReason { get; }
        public OwnedEquipmentState State { get; }

        private EquipmentChangeResult(
            bool accepted,
            EquipmentChangeRejectionReason rejectionReason,
            OwnedEquipmentState state)
        {
            if (state is null)
                throw new ArgumentNullException(nameof(state));
            if (!Enum.IsDefined(
                    typeof(EquipmentChangeRejectionReason),
                    rejectionReason))
                throw new ArgumentOutOfRangeException(nameof(rejectionReason));
            // Together these two checks make Reject(state, EquipmentChangeRejectionReason.None)
            // throw ArgumentException, which leaves Accept as the only way to build an accepted
            // result.
            if (accepted && rejectionReason != EquipmentChangeRejectionReason.None)
                throw new ArgumentException(
                    "Accepted equipment changes cannot have a rejection reason.",
                    nameof(rejectionReason));
            if (!accepted
                && rejectionReason == EquipmentChangeRejectionReason.None)
                throw new ArgumentException(
                    "Rejected equipment changes require a rejection reason.",
                    nameof(rejectionReason));

            Accepted = accepted;
            RejectionReason = rejectionReason;
            State = state;
        }

        internal static EquipmentChangeResult Accept(OwnedEquipmentState state)
        {
            return new EquipmentChangeResult(
                true,
                EquipmentChangeRejectionReason.None,
                state);
        }

        public static EquipmentChangeResult Reject(
            OwnedEquipmentState state,
            EquipmentChangeRejectionReason reason)
        {
            // This is public, unlike Accept, so code outside the assembly can build rejections but
            // never an accepted change.
            return new EquipmentChangeResult(false, reason, state);
        }
    }
}
