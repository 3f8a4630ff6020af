/*
 * Declares two enums, each numbered from zero, so a default value reads as Locked or None.
 */
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Session
{
    public enum ActivityAvailability
    {
        Locked = 0,
        Available = 1,
        Complete = 2,
    }

    public enum M6SettlementPhase
    {
        None = 0,
        RetryRequired = 1,
        Committed = 2,
    }
}
