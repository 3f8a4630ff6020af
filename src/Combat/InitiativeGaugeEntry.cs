/*
 * A read-only view of one unit's initiative gauge. Charge uses a fixed denominator of 100000 and
 * rates use a fixed denominator of 100. It also holds an optional tick at which the unit is ready,
 * plus an active modifier percent with its remaining own activations.
 */
namespace IxlaLix.Tactics.Combat
{
    public sealed class InitiativeGaugeEntry
    {
        public string UnitId { get; }
        public long ChargeNumerator { get; }
        public int ChargeDenominator => 100000;
        public int Threshold => 100;
        public long RawRateNumerator { get; }
        public long EffectiveRateNumerator { get; }
        public int RateDenominator => 100;
        /// <summary>
        /// True exactly when ReadyAtTick has a value.
        /// </summary>
        public bool IsReady => ReadyAtTick.HasValue;
        public long? ReadyAtTick { get; }
        public int ModifierPercent { get; }
        public int RemainingOwnActivations { get; }

        internal InitiativeGaugeEntry(string id, long charge, long raw, long effective, long? ready, int modifier, int remaining)
        {
            UnitId = id;
            ChargeNumerator = charge;
            RawRateNumerator = raw;
            EffectiveRateNumerator = effective;
            ReadyAtTick = ready;
            ModifierPercent = modifier;
            RemainingOwnActivations = remaining;
        }
    }
}
