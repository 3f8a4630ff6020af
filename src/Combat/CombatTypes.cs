/*
 * Declares the team, facing and move-rejection vocabularies, and the result of a move attempt,
 * whose acceptance is derived only from whether its rejection reason is None.
 */
namespace IxlaLix.Tactics.Combat;

public enum CombatTeam { Player, Enemy }
public enum Facing { North, East, South, West }
public enum MoveRejectionReason
{
    None = 0, InvalidUnitId, UnknownUnit, UnitNotAlive, NotActiveUnit, MoveAlreadyUsed,
    DestinationOutsideGrid, SameCoordinate, DestinationUnreachable, BattleCompleted,
    Rooted, Sleeping,
}

/// <summary>Completed, structured result of an attempted legal movement.</summary>
public sealed class MoveResult
{
    public bool Accepted => RejectionReason == MoveRejectionReason.None;
    public MoveRejectionReason RejectionReason { get; }
    public MovementPath Path { get; }
    private MoveResult(MoveRejectionReason rejectionReason, MovementPath path)
    { RejectionReason = rejectionReason; Path = path; }
    internal static MoveResult Accept(MovementPath path) => new MoveResult(MoveRejectionReason.None, path);
    /// <summary>
    /// A rejected result always carries a null path, so callers must check Accepted before reading
    /// Path.
    /// </summary>
    internal static MoveResult Reject(MoveRejectionReason reason) => new MoveResult(reason, null);
}
