/*
 * Stores how many activations healing suppression lasts; any value below 1 throws
 * ArgumentOutOfRangeException.
 */
using System;

namespace IxlaLix.Tactics.Combat
{
    public sealed class HealingSuppressionSpec
    {
        public int DurationActivations { get; }

        public HealingSuppressionSpec(int durationActivations)
        {
            if (durationActivations <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(durationActivations));
            }
            DurationActivations = durationActivations;
        }
    }
}
