namespace IxlaLix.Tactics.Combat;

/// <summary>One living unit's position in the turn order.</summary>
public sealed class TurnEntry
{
    public string UnitId { get; }
    /// <summary>
    /// In fixed mode this is the time added after each turn. In dynamic mode it is the ticks needed
    /// to fill an empty gauge at the current effective rate.
    /// </summary>
    public long ActionDelay { get; }
    public long NextActionTime { get; }
    internal TurnEntry(string unitId, long actionDelay, long nextActionTime)
    { UnitId = unitId; ActionDelay = actionDelay; NextActionTime = nextActionTime; }
}
