/*
 * Immutable countdown of how many activations remain for one unit. Each reported activation of
 * that same unit yields a new instance one lower, and the count stops at zero. Any other unit's
 * activation, or a count that is already zero, returns the same instance unchanged.
 */
using System;

namespace IxlaLix.Tactics.Combat
{
    /// <summary>Activation-counted remaining lifetime for an affected unit.</summary>
    public sealed class AffectedActivationDuration
    {
        public string AffectedUnitId { get; }
        public int RemainingActivations { get; }

        public AffectedActivationDuration(string affectedUnitId, int remainingActivations)
        {
            ValidateUnitId(affectedUnitId, nameof(affectedUnitId));
            // Zero is allowed and represents a spent duration. Only negative values throw.
            if (remainingActivations < 0)
                throw new ArgumentOutOfRangeException(
                    nameof(remainingActivations),
                    "Remaining activations cannot be negative.");
            AffectedUnitId = affectedUnitId;
            RemainingActivations = remainingActivations;
        }

        /// <summary>
        /// Reports only the actual activation order execution of the affected unit.
        /// </summary>
        public AffectedActivationDuration AfterReportedActivation(string activatedUnitId)
        {
            // The activated ID is validated even when it will not match, so a malformed ID throws
            // rather than being ignored.
            ValidateUnitId(activatedUnitId, nameof(activatedUnitId));
            // For example, with "u1" at 2, AfterReportedActivation("u1") returns a new instance at
            // 1, while "u2" returns this. The comparison is ordinal and case-sensitive.
            if (RemainingActivations > 0
                && StringComparer.Ordinal.Equals(AffectedUnitId, activatedUnitId))
                return new AffectedActivationDuration(AffectedUnitId, RemainingActivations - 1);
            return this;
        }

        /// <summary>
        /// Same ID rule as the target query, nonempty with no whitespace, but this version throws
        /// instead of returning a reason.
        /// </summary>
        private static void ValidateUnitId(string unitId, string parameterName)
        {
            if (string.IsNullOrEmpty(unitId))
                throw new ArgumentException(
                    "Unit ID must be nonempty and contain no whitespace.",
                    parameterName);
            foreach (char character in unitId)
                if (char.IsWhiteSpace(character))
                    throw new ArgumentException("Unit ID must contain no whitespace.", parameterName);
        }
    }
}
