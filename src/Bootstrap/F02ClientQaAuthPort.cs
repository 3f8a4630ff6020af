/*
 * Two immutable carriers for a login operation: F02ClientQaAuthCorrelation groups the operation,
 * account and challenge GUIDs with ticket and session digest strings, and F02ClientQaAuthFinality
 * pairs one correlation with a finality kind.
 */
using System;
using IxlaLix.Tactics.Session;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>Identifiers and digests that correlate one login operation.</summary>
    internal sealed class F02ClientQaAuthCorrelation
    {
        /// <summary>
        /// Values are stored exactly as given; nothing here checks the GUIDs or the digest strings,
        /// so empty or null values are kept.
        /// </summary>
        internal F02ClientQaAuthCorrelation(Guid operation, Guid account, Guid challenge,
            String ticketSha256, String sessionSha256)
        {
            Operation = operation;
            Account = account;
            Challenge = challenge;
            TicketSha256 = ticketSha256;
            SessionSha256 = sessionSha256;
        }

        internal Guid Operation { get; }
        internal Guid Account { get; }
        internal Guid Challenge { get; }
        internal String TicketSha256 { get; }
        internal String SessionSha256 { get; }
    }

    /// <summary>Terminal outcome of one login operation.</summary>
    internal sealed class F02ClientQaAuthFinality
    {
        /// <summary>
        /// The correlation is stored unchecked and may be null.
        /// </summary>
        internal F02ClientQaAuthFinality(F02ClientQaAuthCorrelation correlation,
            F02ClientQaAuthFinalityKind kind)
        {
            Correlation = correlation;
            Kind = kind;
        }

        internal F02ClientQaAuthCorrelation Correlation { get; }
        internal F02ClientQaAuthFinalityKind Kind { get; }
    }
}
