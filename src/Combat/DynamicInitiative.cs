/*
 * Schedules unit activations in one of two modes held by TurnTimeline. In fixed mode each unit
 * waits a constant delay of ceil(1000 / AGI) between turns, and the living unit with the lowest
 * next-action time acts, with ties going to the ordinal-lowest id. In dynamic mode each unit has a
 * gauge that charges at an effective rate until it reaches a threshold, and the clock jumps
 * straight to the next fill. Dynamic changes are staged: PrepareDynamic builds a modified copy and
 * returns it, and nothing changes until CommitDynamic installs it. InitiativeRate validates AGI
 * and the modifier and expresses the charge rate in hundredths.
 */
using System;
namespace IxlaLix.Tactics.Combat;
using System.Collections.Generic;

public sealed class InitiativeRate
{
    public int BaseAgi { get; }
    public int ModifierPercent { get; }
    public long Numerator { get; }
    public int Denominator => 100;

    public InitiativeRate(int baseAgi, int modifierPercent)
    {
        if (baseAgi <= 0) throw new ArgumentOutOfRangeException(nameof(baseAgi), "Base AGI must be positive.");
        if (modifierPercent != -25 && modifierPercent != 0 && modifierPercent != +25)
            throw new ArgumentOutOfRangeException(nameof(modifierPercent), "The initiative modifier must be -25, 0 or 25 percent.");
        BaseAgi = baseAgi; ModifierPercent = modifierPercent;
        // The rate is AGI scaled by the modifier over a fixed denominator of 100; for example, AGI
        // 8 with +25 gives 8 * 125 = 900, which is 9.00 per tick.
        Numerator = checked((long)baseAgi * (100 + modifierPercent));
    }
}

internal sealed class TurnTimeline
{
    /// <summary>
    /// Mutable per-unit dynamic state. Charge climbs toward GaugeThreshold, and ReadyAt records the
    /// clock time at which it filled. Modifier and Remaining hold an active rider and its remaining
    /// activations. ExemptActivation marks the activation in which the rider was granted.
    /// MemberwiseClone copies these fields, so a copy shares the CombatUnit reference but its
    /// counters change independently.
    /// </summary>
    internal sealed class Gauge
    {
        internal CombatUnit Unit;
        internal long Charge;
        internal long? ReadyAt;
        internal int Modifier;
        internal int Remaining;
        internal long? ExemptActivation;
        internal bool Removed;
        internal Gauge(CombatUnit unit) { Unit = unit; }
        internal Gauge Copy() => (Gauge)MemberwiseClone();
    }

    /// <summary>
    /// A full snapshot of dynamic scheduling. Owner is null when no eligible unit can act.
    /// </summary>
    internal sealed class DynamicProjection
    {
        internal long Clock;
        internal long ActivationId;
        internal string Owner;
        internal readonly List<Gauge> Entries = new List<Gauge>();
    }
    private sealed class ScheduledUnit
    {
        internal CombatUnit Unit { get; }
        internal long ActionDelay { get; }
        internal long NextActionTime { get; set; }
        internal ScheduledUnit(CombatUnit unit)
        {
            Unit = unit;
            // Integer ceiling of 1000 / AGI; for example, AGI 3 gives (1000 + 2) / 3 = 334 and AGI
            // 10 gives exactly 100.
            ActionDelay = (TurnDelayScale + unit.AGI - 1L) / unit.AGI;
            // Every unit's first turn comes one delay after time zero, so faster units open the
            // battle.
            NextActionTime = ActionDelay;
        }
    }

    internal const long TurnDelayScale = 1000L;
    private readonly ScheduledUnit[] schedule;
    private const long GaugeThreshold = 10000000L;
    private DynamicProjection dynamicState;
    /// <summary>
    /// Counts activations in fixed mode only; the dynamic projection keeps its own counter.
    /// </summary>
    private long activationId = 1;

    internal TurnTimeline(IReadOnlyList<CombatUnit> units)
    {
        schedule = new ScheduledUnit[units.Count];
        for (var index = 0; index < units.Count; index++) schedule[index] = new ScheduledUnit(units[index]);
    }
    internal bool IsDynamic => dynamicState != null;
    /// <summary>
    /// Null whenever no unit is active, in either mode.
    /// </summary>
    internal long? ActiveActivationId => ActiveUnitId == null ? (long?)null : (IsDynamic ? dynamicState.ActivationId : activationId);
    /// <summary>
    /// The fixed schedule is still built through this(units) before the dynamic projection is
    /// created.
    /// </summary>
    internal TurnTimeline(IReadOnlyList<CombatUnit> units, DynamicInitiativeOptions options) : this(units)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));
        var state = new DynamicProjection();
        foreach (var unit in units) state.Entries.Add(new Gauge(unit));
        // All gauges start at zero charge, so this advances the clock to the first fill and picks
        // the opening owner.
        SelectDynamicOwner(state);
        dynamicState = state;
    }
    internal string ActiveUnitId => IsDynamic ? dynamicState.Owner : SelectActive()?.Unit.Id;
    internal long? CurrentActionTime => IsDynamic ? (dynamicState.Owner == null ? (long?)null : dynamicState.Clock) : SelectActive()?.NextActionTime;

    internal IReadOnlyList<TurnEntry> GetTurnOrder()
    {
        if (IsDynamic)
        {
            var result = new List<TurnEntry>();
            foreach (var gauge in dynamicState.Entries)
            {
                if (!Eligible(gauge)) continue;
                // Delay is the time to fill an empty gauge at the current effective rate.
                // Completed is ReadyAt if the gauge is already full, otherwise the clock plus the
                // remaining charge over the rate, rounded up. For example, an empty gauge at rate
                // 900 gives ceil(10,000,000 / 900) = 11112.
                var rate = EffectiveRate(dynamicState, gauge);
                var delay = Ceiling(GaugeThreshold, rate);
                long completed = gauge.ReadyAt ?? checked(dynamicState.Clock + Ceiling(GaugeThreshold - gauge.Charge, rate));
                result.Add(new TurnEntry(gauge.Unit.Id, delay, completed));
            }
            // Sorts by time and then ordinal id, the same rule the owner selection uses, so the
            // list's head matches the next actor.
            result.Sort((left,right) => Compare(left.NextActionTime,left.UnitId,right.NextActionTime,right.UnitId));
            return result.AsReadOnly();
        }
        var fixedOrder = new List<TurnEntry>();
        foreach (var scheduled in schedule)
            if (scheduled.Unit.IsAlive) fixedOrder.Add(new TurnEntry(scheduled.Unit.Id, scheduled.ActionDelay, scheduled.NextActionTime));
        fixedOrder.Sort((left, right) => Compare(left.NextActionTime, left.UnitId, right.NextActionTime, right.UnitId));
        return fixedOrder.AsReadOnly();
    }

    internal void EndTurn(CombatUnit unit)
    {
        // Validation runs first, so a throw leaves the schedule unchanged.
        var active = ValidateCanEndTurn(unit);
        active.NextActionTime += active.ActionDelay;
        activationId++;
    }
    internal void ValidateEndTurn(CombatUnit unit) => ValidateCanEndTurn(unit);

    private ScheduledUnit ValidateCanEndTurn(CombatUnit unit)
    {
        var active = SelectActive();
        if (active == null || !ReferenceEquals(active.Unit, unit))
            throw new InvalidOperationException("Only the active living unit may end its activation.");
        // Both sums are computed and discarded so that an OverflowException surfaces here, before
        // EndTurn mutates anything. ValidateEndTurn uses this to pre-check without side effects.
        checked { _ = active.NextActionTime + active.ActionDelay; _ = activationId + 1; }
        return active;
    }

    /// <summary>Deterministically chooses the lowest NextActionTime and id. Ties never use hidden order.</summary>
    private ScheduledUnit SelectActive()
    {
        // Stays null when no unit is alive.
        ScheduledUnit selected = null;
        foreach (var candidate in schedule)
        {
            if (!candidate.Unit.IsAlive) continue;
            if (selected == null || Compare(candidate.NextActionTime, candidate.Unit.Id,
                selected.NextActionTime, selected.Unit.Id) < 0) selected = candidate;
        }
        return selected;
    }

    private static int Compare(long leftTime, string leftId, long rightTime, string rightId)
    {
        var byTime = leftTime.CompareTo(rightTime);
        return byTime != 0 ? byTime : StringComparer.Ordinal.Compare(leftId, rightId);
    }

    internal IReadOnlyList<InitiativeGaugeEntry> GetGauges()
    {
        var result = new List<InitiativeGaugeEntry>();
        // Fixed mode has no gauges, so it reports an empty list.
        if (!IsDynamic) return result.AsReadOnly();
        foreach (var gauge in dynamicState.Entries)
            if (Eligible(gauge))
                result.Add(new InitiativeGaugeEntry(gauge.Unit.Id, gauge.Charge, RawRate(gauge),
                    EffectiveRate(dynamicState, gauge), gauge.ReadyAt, gauge.Modifier, gauge.Remaining));
        // Unlike the turn order, gauges are listed by ordinal id alone.
        result.Sort((a,b) => StringComparer.Ordinal.Compare(a.UnitId,b.UnitId));
        return result.AsReadOnly();
    }

    /// <summary>
    /// Works on a copy and applies steps in a fixed order. First it completes the owner's
    /// activation, then removes a unit, adds a joining unit at zero charge, applies a rider, and
    /// finally picks a new owner if the seat is empty. Completion clears Owner before the rider
    /// step, so a rider given to the actor as it finishes is not exempt and counts its next
    /// activation. An unknown id makes Find throw KeyNotFoundException before anything is
    /// committed.
    /// </summary>
    internal DynamicProjection PrepareDynamic(string actorId, bool completeActivation, string removedId,
        CombatUnit joined, string receiverId, InitiativeModifierSpec rider, out int applied, out bool cancelled)
    {
        if (!IsDynamic) throw new InvalidOperationException("Dynamic scheduling is not enabled.");
        var state = new DynamicProjection { Clock = dynamicState.Clock, ActivationId = dynamicState.ActivationId,
            Owner = dynamicState.Owner };
        foreach (var entry in dynamicState.Entries) state.Entries.Add(entry.Copy());
        if (completeActivation)
        {
            // Throws InvalidOperationException unless actorId is the current owner.
            if (!StringComparer.Ordinal.Equals(actorId,state.Owner)) throw new InvalidOperationException("Only the current owner may complete an activation.");
            var actor = Find(state, actorId); actor.Charge = 0L; actor.ReadyAt = null;
            // The activation that granted a rider does not consume it. For example, a 2-activation
            // rider granted to the owner in activation 5 still has 2 remaining after activation 5
            // completes, 1 after the next, and then resets Modifier to 0.
            if (actor.Remaining > 0 && actor.ExemptActivation != state.ActivationId)
            { actor.Remaining--; if (actor.Remaining == 0) actor.Modifier = 0; }
            actor.ExemptActivation = null; state.Owner = null;
        }
        if (removedId != null)
        {
            // A removed gauge stays in the list but is ineligible, and all of its state is
            // cleared.
            var removed = Find(state, removedId); removed.Removed = true; removed.Charge = 0L; removed.ReadyAt = null;
            removed.Modifier = 0; removed.Remaining = 0; removed.ExemptActivation = null;
            if (StringComparer.Ordinal.Equals(state.Owner, removedId)) state.Owner = null;
        }
        if (joined != null) state.Entries.Add(new Gauge(joined));
        applied = 0; cancelled = false;
        if (rider != null && receiverId != null)
        {
            var receiver = Find(state, receiverId);
            if (Eligible(receiver))
            {
                // An opposite modifier cancels the existing one to 0 instead of replacing it. A
                // matching one, or one applied to a unit with no modifier, sets the value and
                // restarts the duration.
                if (receiver.Modifier != 0 && receiver.Modifier != rider.ModifierPercent)
                { receiver.Modifier = 0; receiver.Remaining = 0; receiver.ExemptActivation = null; cancelled = true; }
                else { receiver.Modifier = rider.ModifierPercent; receiver.Remaining = rider.DurationActivations;
                    // The rider is exempt for the current activation only when the receiver is the
                    // unit acting right now.
                    receiver.ExemptActivation = StringComparer.Ordinal.Equals(state.Owner,receiverId) ? state.ActivationId : (long?)null;
                    applied = receiver.Remaining; }
            }
        }
        // Runs last, so removed units cannot be chosen and joined units can be.
        if (state.Owner == null) SelectDynamicOwner(state);
        return state;
    }
    internal void CommitDynamic(DynamicProjection next) => dynamicState = next;
    private static bool Eligible(Gauge gauge) => !gauge.Removed && gauge.Unit.IsAlive;
    /// <summary>
    /// Goes through InitiativeRate, so an AGI of zero or less throws ArgumentOutOfRangeException
    /// here.
    /// </summary>
    private static long RawRate(Gauge gauge) => new InitiativeRate(gauge.Unit.AGI, gauge.Modifier).Numerator;
    private static long EffectiveRate(DynamicProjection value, Gauge gauge)
    {
        long minimum = long.MaxValue;
        foreach (var candidate in value.Entries)
            if (Eligible(candidate)) minimum = Math.Min(minimum, RawRate(candidate));
        // Caps each rate at eight times the slowest eligible raw rate and at 100,000. For example,
        // with a slowest rate of 300, a unit at 3000 charges at min(3000, 2400, 100000) = 2400.
        // Every caller passes an eligible gauge, so minimum is always finite.
        return Math.Min(RawRate(gauge), Math.Min(checked(minimum * 8L), 100000L));
    }
    private static long Ceiling(long numerator, long denominator)
        => numerator / denominator + (numerator % denominator == 0L ? 0 : 1);
    private static Gauge Find(DynamicProjection value, string id)
    {
        foreach (var gauge in value.Entries) if (StringComparer.Ordinal.Equals(gauge.Unit.Id,id)) return gauge;
        throw new KeyNotFoundException(id);
    }
    /// <summary>
    /// If any eligible gauge is already full, the earliest ReadyAt wins, with ties broken by id.
    /// Otherwise the clock jumps by the shortest fill wait, and every eligible gauge charges by
    /// wait times its rate. All gauges that fill are stamped with the same time, and the lowest id
    /// among them acts. With no eligible units, Owner becomes null and the clock does not move.
    /// ActivationId advances only when an owner is chosen.
    /// </summary>
    private static void SelectDynamicOwner(DynamicProjection value)
    {
        Gauge selected = null; long wait = long.MaxValue;
        foreach (var gauge in value.Entries)
        {
            if (!Eligible(gauge)) continue;
            if (gauge.ReadyAt != null && (selected == null || Compare(gauge.ReadyAt.Value,gauge.Unit.Id,
                selected.ReadyAt.Value,selected.Unit.Id) < 0)) selected = gauge;
            if (gauge.ReadyAt == null) wait = Math.Min(wait,Ceiling(GaugeThreshold - gauge.Charge,EffectiveRate(value,gauge)));
        }
        if (selected == null && wait != long.MaxValue)
        {
            long destination = checked(value.Clock + wait);
            foreach (var gauge in value.Entries)
            {
                if (!Eligible(gauge)) continue;
                // Clamped at the threshold so faster gauges do not overshoot. This branch only
                // runs when no eligible gauge was already full.
                gauge.Charge = Math.Min(GaugeThreshold,checked(gauge.Charge + wait * EffectiveRate(value,gauge)));
                if (gauge.Charge == GaugeThreshold)
                {
                    gauge.ReadyAt = destination;
                    // Every gauge filled in this step shares one ReadyAt, so the id alone decides.
                    if (selected == null || StringComparer.Ordinal.Compare(gauge.Unit.Id,selected.Unit.Id) < 0) selected = gauge;
                }
            }
            value.Clock = destination;
        }
        value.Owner = selected?.Unit.Id;
        if (selected != null) value.ActivationId = checked(value.ActivationId + 1L);
    }
}
