/*
 * Launch grant contract: an operation id, lifetime and expiry with a currency check, plus
 * asynchronous calls that take a ticket and read auth finality for a correlation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaLix.Tactics.Bootstrap
{
internal interface IF02ClientQaLaunchGrant {
    Guid OperationId { get; } CancellationToken Lifetime { get; }
    DateTimeOffset ExpiresAt { get; } bool IsCurrent();
    Task<F02ClientQaSteamMockTicket> TakeTicketAsync(CancellationToken cancellationToken);
    Task<F02ClientQaAuthFinality> ReadAuthFinalityAsync(F02ClientQaAuthCorrelation correlation, CancellationToken cancellationToken);
}
}
