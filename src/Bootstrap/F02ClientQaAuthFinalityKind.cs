/*
 * Lists three auth finality states: pending and two closed outcomes.
 */
using IxlaLix.Tactics.Session;

namespace IxlaLix.Tactics.Bootstrap
{
    internal enum F02ClientQaAuthFinalityKind
    { Pending, TicketClosedWithoutSession, PersistedLogoutAndBearerRejected }
}
