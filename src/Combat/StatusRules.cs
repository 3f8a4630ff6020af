/*
 * Defines the status vocabulary with validation only. Burn and regen specs carry fixed parameters.
 * Boss options hold a validated, unique, ordinally sorted id list. Root, silence and sleep each
 * have a spec with a positive duration and a record with validated ids and a positive remaining
 * count. A snapshot of a burn or regen instance derives its stack count from its source list.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Combat;

public enum PeriodicStatusKind { Burn, Regen }

/// <summary>Fixed source-blind periodic damage or healing applied during an own activation.</summary>
public sealed class PeriodicStatusSpec
{
    public PeriodicStatusKind Kind { get; }
    public string Id => Kind == PeriodicStatusKind.Burn ? "status.burn.i" : "status.regen.i";
    /// <summary>
    /// Burn deals 5 percent and regen restores 3 percent of maximum HP. Both kinds cap at 2 stacks
    /// and last 2 activations.
    /// </summary>
    public int PercentOfMaxHP => Kind == PeriodicStatusKind.Burn ? 5 : 3;
    public int MaximumStacks => 2;
    public int DurationActivations => 2;

    public PeriodicStatusSpec(PeriodicStatusKind kind)
    {
        // Rejects undefined values cast to the enum.
        if (kind != PeriodicStatusKind.Burn && kind != PeriodicStatusKind.Regen)
            throw new ArgumentOutOfRangeException(nameof(kind));
        Kind = kind;
    }
}

public sealed class PeriodicStatusOptions
{
    public IReadOnlyList<string> BossUnitIds { get; }

    /// <summary>
    /// Null throws ArgumentNullException and a repeated id throws ArgumentException. An empty
    /// sequence gives an empty list.
    /// </summary>
    public PeriodicStatusOptions(IEnumerable<string> bossUnitIds)
    {
        if (bossUnitIds == null) throw new ArgumentNullException(nameof(bossUnitIds));
        var values = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in bossUnitIds)
        {
            AbilitySpec.ValidateId(id, nameof(bossUnitIds));
            if (!seen.Add(id)) throw new ArgumentException("Boss IDs must be unique.", nameof(bossUnitIds));
            values.Add(id);
        }
        // Sorting makes the stored order independent of the input order.
        values.Sort(StringComparer.Ordinal);
        BossUnitIds = values.AsReadOnly();
    }
}

/// <summary>Source-blind inability to move during one unit's own activations.</summary>
public sealed class RootSpec
{
    public string Id => "status.root";
    public int DurationActivations { get; }
    /// <summary>
    /// A duration of zero or less throws ArgumentOutOfRangeException.
    /// </summary>
    public RootSpec(int durationActivations)
    { if (durationActivations <= 0) throw new ArgumentOutOfRangeException(nameof(durationActivations)); DurationActivations = durationActivations; }
}

public sealed class RootStatus
{
    public string Id => "status.root";
    public string SourceUnitId { get; }
    public string SourceAbilityId { get; }
    public string TargetId { get; }
    public int RemainingOwnActivations { get; }
    /// <summary>
    /// Each id goes through the same check as ability ids, and a record cannot be built with a
    /// remaining count below 1.
    /// </summary>
    internal RootStatus(string sourceUnitId, string sourceAbilityId, string targetId, int remainingOwnActivations)
    {
        AbilitySpec.ValidateId(sourceUnitId, nameof(sourceUnitId)); AbilitySpec.ValidateId(sourceAbilityId, nameof(sourceAbilityId));
        AbilitySpec.ValidateId(targetId, nameof(targetId));
        if (remainingOwnActivations <= 0) throw new ArgumentOutOfRangeException(nameof(remainingOwnActivations));
        SourceUnitId = sourceUnitId; SourceAbilityId = sourceAbilityId; TargetId = targetId; RemainingOwnActivations = remainingOwnActivations;
    }
}

public sealed class SilenceSpec
{
    public string Id => "status.silence";
    public int DurationActivations { get; }
    public SilenceSpec(int durationActivations)
    { if (durationActivations <= 0) throw new ArgumentOutOfRangeException(nameof(durationActivations)); DurationActivations = durationActivations; }
}

public sealed class SilenceStatus
{
    public string Id => "status.silence";
    public string SourceUnitId { get; }
    public string SourceAbilityId { get; }
    public string TargetId { get; }
    public int RemainingOwnActivations { get; }
    internal SilenceStatus(string sourceUnitId, string sourceAbilityId,
        string targetId, int remainingOwnActivations)
    {
        AbilitySpec.ValidateId(sourceUnitId, nameof(sourceUnitId));
        AbilitySpec.ValidateId(sourceAbilityId, nameof(sourceAbilityId));
        AbilitySpec.ValidateId(targetId, nameof(targetId));
        if (remainingOwnActivations <= 0) throw new ArgumentOutOfRangeException(nameof(remainingOwnActivations));
        SourceUnitId = sourceUnitId; SourceAbilityId = sourceAbilityId;
        TargetId = targetId; RemainingOwnActivations = remainingOwnActivations;
    }
}

public sealed class SleepSpec
{
    public string Id => "status.sleep";
    public int DurationActivations { get; }
    public SleepSpec(int durationActivations)
    { if (durationActivations <= 0) throw new ArgumentOutOfRangeException(nameof(durationActivations)); DurationActivations = durationActivations; }
}

public sealed class SleepStatus
{
    public string Id => "status.sleep";
    public string SourceUnitId { get; }
    public string SourceAbilityId { get; }
    public string TargetId { get; }
    public int RemainingOwnActivations { get; }
    internal SleepStatus(string sourceUnitId, string sourceAbilityId, string targetId, int remainingOwnActivations)
    {
        AbilitySpec.ValidateId(sourceUnitId, nameof(sourceUnitId)); AbilitySpec.ValidateId(sourceAbilityId, nameof(sourceAbilityId));
        AbilitySpec.ValidateId(targetId, nameof(targetId));
        if (remainingOwnActivations <= 0) throw new ArgumentOutOfRangeException(nameof(remainingOwnActivations));
        SourceUnitId = sourceUnitId; SourceAbilityId = sourceAbilityId; TargetId = targetId; RemainingOwnActivations = remainingOwnActivations;
    }
}

/// <summary>Complete observation of one source-blind burn or regen status instance.</summary>
public sealed class StatusSnapshot
{
    public PeriodicStatusKind Kind { get; }
    public string Id => Kind == PeriodicStatusKind.Burn ? "status.burn.i" : "status.regen.i";
    public string TargetId { get; }
    /// <summary>
    /// Counted from the source list, so a source listed twice counts as two stacks.
    /// </summary>
    public int Stacks => SourceUnitIds.Count;
    public int RemainingOwnActivations { get; }
    public IReadOnlyList<string> SourceUnitIds { get; }
    public string LastAppliedBy { get; }
    public long? ExemptActivationId { get; }

    internal StatusSnapshot(PeriodicStatusKind kind, string targetId, int remaining,
        IEnumerable<string> origins, string lastAppliedBy, long? exempt)
    {
        Kind = kind; TargetId = targetId; RemainingOwnActivations = remaining;
        // Copying into a new list keeps the snapshot fixed if the caller's sequence changes later.
        SourceUnitIds = new List<string>(origins).AsReadOnly();
        LastAppliedBy = lastAppliedBy; ExemptActivationId = exempt;
    }
}
