/*
 * Two receipt states, with Unresolved as the zero default.
 */
namespace IxlaLix.Tactics.Session
{
    public enum TerminalSettlementReceiptState
    {
        Unresolved = 0,
        Consumed = 1,
    }
}
