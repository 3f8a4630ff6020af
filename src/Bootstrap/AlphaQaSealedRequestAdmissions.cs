/*
 * Admission contracts: the base exposes operation and account ids, a service origin, a profile
 * hash, an expiry and a lifetime token, with currency and session-binding checks; the subtypes add
 * a Guid-keyed, bool-returning consume call for a start, snapshot or command.
 */
using System;
using System.Threading;
using IxlaLix.Tactics.Core;

namespace IxlaLix.Tactics.Bootstrap
{
internal interface IF02GoogleQaAdmission {
    Guid OperationId { get; } Guid AccountId { get; } Uri ServiceOrigin { get; }
    string ProfileSha256 { get; } DateTimeOffset ExpiresAt { get; }
    CancellationToken Lifetime { get; } bool IsCurrent(); bool TryBindSession(); }
internal interface IF02GoogleQaStartAdmission : IF02GoogleQaAdmission {
    bool TryConsumeStart(Guid idempotencyKey); }
internal interface IF02GoogleQaSnapshotAdmission : IF02GoogleQaAdmission {
    Guid BattleId { get; } bool TryConsumeSnapshot(Guid battleId); }
internal interface IF02GoogleQaCommandAdmission : IF02GoogleQaAdmission {
    Guid BattleId { get; } bool TryConsumeCommand(Guid battleId); }
}
