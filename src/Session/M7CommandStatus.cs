/*
 * Lists the result codes a command can report. Committed is zero, so a status that was never set
 * reads as Committed.
 */
namespace IxlaLix.Tactics.Session
{
    public enum M7CommandStatus
    {
        Committed = 0,
        Unchanged = 1,
        MutationBlocked = 2,
        StaleSession = 3,
        StaleIntent = 4,
        InvalidSelection = 5,
        InvalidContent = 6,
        InsufficientCrystals = 7,
        ResonanceCapacityExceeded = 8,
        ArithmeticOverflow = 9,
        IdentifierCollision = 10,
        SaveFailedRetryable = 11,
        CommitStatusUnknown = 12,
        UnsupportedSaveVersion = 13,
    }
}
