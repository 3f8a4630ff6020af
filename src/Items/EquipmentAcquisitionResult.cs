/*
 * Carries the outcome of an equipment acquisition: whether it was accepted, the rejection reason
 * if it was not, and the equipment state to use afterwards. The constructor is private and ties
 * acceptance to the reason, so only the two factory methods create instances.
 */
using System;

namespace IxlaLix.Tactics.Items
{
    public sealed class EquipmentAcquisitionResult
    {
        public bool Accepted { get; }
        public EquipmentAcquisitionRejectionReason RejectionReason { get; }
        public OwnedEquipmentState State { get; }

        /// <summary>
        /// Throws when state is null, when the reason is not a declared enum value, or when
        /// acceptance and a None reason disagree; for example, Reject(state, None) fails here.
        /// </summary>
        private EquipmentAcquisitionResult(
            bool accepted,
            EquipmentAcquisitionRejectionReason rejectionReason,
            OwnedEquipmentState state)
        {
            if (state is null) throw new ArgumentNullException(nameof(state));
            if (!Enum.IsDefined(typeof(EquipmentAcquisitionRejectionReason), rejectionReason))
                throw new ArgumentOutOfRangeException(nameof(rejectionReason));
            if (accepted != (rejectionReason == EquipmentAcquisitionRejectionReason.None))
                throw new ArgumentException("Acquisition result acceptance and reason disagree.", nameof(rejectionReason));

            Accepted = accepted;
            RejectionReason = rejectionReason;
            State = state;
        }

        internal static EquipmentAcquisitionResult Accept(OwnedEquipmentState state)
        {
            return new EquipmentAcquisitionResult(true, EquipmentAcquisitionRejectionReason.None, state);
        }

        public static EquipmentAcquisitionResult Reject(
            OwnedEquipmentState state,
            EquipmentAcquisitionRejectionReason reason)
        {
            return new EquipmentAcquisitionResult(false, reason, state);
        }
    }
}
