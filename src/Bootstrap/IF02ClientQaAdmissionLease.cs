/*
 * Lease contract exposing a service origin, bearer, expiry, lifetime token and a currency check.
 */
using System;
using System.Threading;

namespace IxlaLix.Tactics.Bootstrap
{
internal interface IF02ClientQaAdmissionLease {
    Uri ServiceOrigin { get; } string Bearer { get; } DateTimeOffset ExpiresAt { get; }
    CancellationToken Lifetime { get; } bool IsCurrent(); } }
