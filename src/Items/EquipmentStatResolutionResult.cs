/*
 * The outcome of a stat resolution: either success carrying stats with reason None, or failure
 * with a reason other than None and no stats. Only the internal Success and Failure factories
 * create instances. The private constructor enforces these pairings.
 */
using System;
using CombatStats = IxlaLix.Tactics.Combat.CombatStats;

namespace IxlaLix.Tactics.Items;

public sealed class EquipmentStatResolutionResult
{
    public bool Succeeded { get; }

    public EquipmentStatResolutionFailureReason FailureReason { get; }

    /// <summary>
    /// Non-null exactly when Succeeded is true.
    /// </summary>
    public CombatStats? Stats { get; }

    private EquipmentStatResolutionResult(
        bool succeeded,
        EquipmentStatResolutionFailureReason failureReason,
        CombatStats? stats)
    {
        // Together the four checks forbid mixed states; for example, Failure(None) throws
        // ArgumentException, and Success(null) throws ArgumentNullException.
        if (succeeded && failureReason != EquipmentStatResolutionFailureReason.None)
        {
            throw new ArgumentException(
                "Successful resolution cannot have a failure reason.",
                nameof(failureReason)
            );
        }

        if (succeeded && stats is null)
        {
            throw new ArgumentNullException(nameof(stats));
        }

        if (!succeeded && failureReason == EquipmentStatResolutionFailureReason.None)
        {
            throw new ArgumentException(
                "Failed resolution requires a failure reason.",
                nameof(failureReason)
            );
        }

        if (!succeeded && stats is not null)
        {
            throw new ArgumentException(
                "Failed resolution cannot publish stats.",
                nameof(stats)
            );
        }

        Succeeded = succeeded;
        FailureReason = failureReason;
        Stats = stats;
    }

    internal static EquipmentStatResolutionResult Success(CombatStats stats) =>
        new(
            succeeded: true,
            failureReason: EquipmentStatResolutionFailureReason.None,
            stats: stats
        );

    internal static EquipmentStatResolutionResult Failure(
        EquipmentStatResolutionFailureReason reason) =>
        new(
            succeeded: false,
            failureReason: reason,
            stats: null
        );
}
