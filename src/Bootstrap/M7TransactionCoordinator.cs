/*
 * Coordinates the session's persistent changes so that only one runs at a time. These are team
 * selection, roster unlocks, test Crystal grants, the QA Crystal refill and summons, which may
 * first commit an RNG seed. Each Try method gates on CanStart, then Begin takes a lease from the
 * mutation authority, pins the base fingerprint and encoded payload, and builds and encodes a
 * candidate session and meta. PersistCandidate writes the candidate and reads the primary back,
 * and Publish swaps Session and Meta in only when the read-back encoding equals the candidate. A
 * failed save keeps the lease and candidate so Retry reruns the same write. Summon results and QA
 * refills stay blocking until they are acknowledged with tokens built from a per-instance nonce
 * and a counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.IO;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Summon;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// One coordinator serialises all M7 wallet/team/summon transactions. It owns an authority
    /// lease, publishes only a durable re-decoded candidate and retains the exact failed candidate.
    /// </summary>
    public sealed class M7TransactionCoordinator : IDisposable
    {
        /// <summary>
        /// Counter for QA refill tokens, kept separate from intentGeneration so the QA and summon
        /// token sequences never interfere.
        /// </summary>
        private long qaGeneration;
        /// <summary>
        /// qaReadyIntent is the token currently offered for a refill. qaRetainedIntent is the token
        /// of the refill that was accepted. qaPending runs from acceptance to publication, and
        /// qaAwaitingAcknowledgment from publication until TryAcknowledgeAlphaQaCrystals.
        /// </summary>
        private string qaReadyIntent;
        private string qaRetainedIntent;
        private bool qaPending;
        private bool qaAwaitingAcknowledgment;
        private readonly M5JsonSaveCodec codec = new M5JsonSaveCodec();
        private readonly M5LocalSaveStore store;
        private readonly SessionMutationAuthority authority;
        private readonly SummonBannerDefinition banner;
        private readonly string bannerStatusDetail;
        private readonly Func<ulong> seedSource;
        private readonly Func<bool> incompatible;
        /// <summary>
        /// Returns null on success and error text on failure, matching the default built from
        /// store.Save in the constructor.
        /// </summary>
        private readonly Func<M5SaveEnvelopeDto, string> persist;
        private readonly Func<M5SaveEnvelopeDto> readPrimary;
        /// <summary>
        /// Every token starts with this nonce, so a token issued by another coordinator instance
        /// can never match ordinally here.
        /// </summary>
        private readonly string lifetimeNonce = Guid.NewGuid().ToString("N");
        private long intentGeneration;
        /// <summary>
        /// readyIntent is the token offered for the next summon. retainedIntent is the token of the
        /// last accepted summon, kept so that resubmitting it returns the same outcome instead of
        /// drawing again.
        /// </summary>
        private string readyIntent;
        private string retainedIntent;
        /// <summary>
        /// Committed summon result replayed for a resubmitted retained token once the lease has
        /// been released.
        /// </summary>
        private M7CommandResult retainedSummonResult;
        private string acknowledgedOperation;
        private bool resultReady;
        private bool disposed;
        /// <summary>
        /// Set by a failed storage preflight and cleared by the next successful one, which also
        /// releases the authority's incompatible flag.
        /// </summary>
        private bool storageBlocked;
        /// <summary>
        /// A non-null lease is the single marker of a pending operation, and HasPending is derived
        /// from it.
        /// </summary>
        private SessionMutationLease lease;
        private M3ApplicationSession candidate;
        private M5MetaState candidateMeta;
        private M5SaveEnvelopeDto candidateEnvelope;
        /// <summary>
        /// Pinned in Begin. PersistCandidate recomputes the live fingerprint against
        /// baseFingerprint and compares the read-back primary against basePayload and
        /// candidatePayload to tell an untouched save from one this candidate wrote.
        /// </summary>
        private string baseFingerprint;
        private string basePayload;
        private string candidatePayload;
        /// <summary>
        /// Kind of the leased operation. Publish uses it to decide whether an operation id and
        /// resultReady apply.
        /// </summary>
        private SessionMutationKind pendingKind;

        /// <summary>
        /// Issues a QA token on demand the first time a grant is possible. While a refill is
        /// pending or awaiting acknowledgment, the retained token is shown so the UI resubmits or
        /// acknowledges that same refill.
        /// </summary>
        public AlphaQaCrystalSnapshot GetAlphaQaCrystalSnapshot()
        {
            M7HomeSnapshot home = GetSnapshot();
            // A grant is offered only when the home snapshot has no block reason and no saved
            // refill is still waiting for acknowledgment.
            bool canGrant = home.CanStartMutation && !qaAwaitingAcknowledgment;
            if (canGrant && qaReadyIntent == null)
                IssueQaIntent();
            return new AlphaQaCrystalSnapshot(Meta.Crystals, qaPending || qaAwaitingAcknowledgment
                ? qaRetainedIntent
                : canGrant ? qaReadyIntent : string.Empty,
                canGrant, qaPending && HasPending, qaAwaitingAcknowledgment,
                qaAwaitingAcknowledgment ? "SAVED — TEST Crystals added once. Continue before another refill." : home.MutationBlockReason);
        }

        /// <summary>
        /// Checks run in a fixed order. A resubmitted retained token is answered first, with the
        /// pending Result or Unchanged, so a double submission never credits twice. Only then is
        /// the ready token, the amount and CanStart checked.
        /// </summary>
        public M7CommandResult TryAddAlphaQaCrystals(long amount, string intentToken)
        {
            if (disposed)
                return Status(M7CommandStatus.MutationBlocked, "This Root lifetime has ended.");
            if (!string.IsNullOrEmpty(qaRetainedIntent)
                && StringComparer.Ordinal.Equals(intentToken, qaRetainedIntent))
            {
                return qaPending && HasPending ? Result : Status(M7CommandStatus.Unchanged,
                    "This QA refill was already saved; no further credit.");
            }
            if (string.IsNullOrEmpty(intentToken) || !StringComparer.Ordinal.Equals(intentToken, qaReadyIntent))
                return Status(M7CommandStatus.StaleIntent, "Use the current explicit QA confirmation; no credit occurred.");
            if (!AlphaQaCrystalRefill.IsAllowedAmount(amount))
                return Status(M7CommandStatus.InvalidContent, "Only the two explicit QA test amounts are allowed.");
            if (!CanStart(out M7CommandResult blocked)) return blocked;
            // The token moves from ready to retained before Begin, so any repeat of it during or
            // after the save takes the retained branch above.
            qaRetainedIntent = intentToken;
            qaReadyIntent = null;
            qaPending = true;

            // Rebuilds the flag list without any earlier used marker so the candidate carries
            // exactly one.
            var metaFlags = new List<M5MetaFlag>();
            foreach (M5MetaFlag flag in Meta.MetaFlags)
            {
                if (!StringComparer.Ordinal.Equals(flag.Id, "alpha.qa.crystal-refill.used"))
                    metaFlags.Add(flag);
            }
            // Durable used-once activation travels with Crystals; consuming/saving it
            // only after Crystals succeeds could otherwise duplicate or retain availability.
            metaFlags.Add(new M5MetaFlag("alpha.qa.crystal-refill.used", true));
            M7CommandResult result = Begin(SessionMutationKind.TestGrant, () =>
                AlphaQaCrystalRefill.Prepare(Session, Meta.Crystals, amount), metaFlags: metaFlags);
            // If preparation was rejected, no lease remains and the QA state is rolled back.
            // Because qaReadyIntent is already null, the next snapshot issues a fresh token. If
            // the save only failed, the lease stays and the retained token lets Retry or a
            // resubmission finish the same refill.
            if (!HasPending && result.Status != M7CommandStatus.Committed)
            {
                qaPending = false;
                qaRetainedIntent = null;
            }
            return result;
        }

        /// <summary>
        /// Closes the post-save confirmation. Only the retained token is accepted, and only once
        /// nothing is pending.
        /// </summary>
        public M7CommandResult TryAcknowledgeAlphaQaCrystals(string intentToken)
        {
            if (disposed)
                return Status(M7CommandStatus.MutationBlocked, "This Root lifetime has ended.");
            if (string.IsNullOrEmpty(intentToken)
                || !StringComparer.Ordinal.Equals(intentToken, qaRetainedIntent))
            {
                return Status(M7CommandStatus.StaleIntent, "Only the current QA refill may be acknowledged.");
            }
            if (HasPending)
                return Status(M7CommandStatus.MutationBlocked, "Retry the pending save first.");
            if (!qaAwaitingAcknowledgment)
                return Status(M7CommandStatus.Unchanged, "QA confirmation already closed.");
            // Clearing the flag and issuing a fresh token re-enables refills. qaRetainedIntent is
            // kept, so the old token still answers Unchanged in TryAddAlphaQaCrystals.
            qaAwaitingAcknowledgment = false;
            IssueQaIntent();
            return Status(M7CommandStatus.Unchanged, "QA confirmation closed; no persistent mutation.");
        }

        private void IssueQaIntent()
        {
            // checked makes the counter throw OverflowException instead of wrapping to a token
            // that was already used.
            qaGeneration = checked(qaGeneration + 1L);
            // For example, the third QA token is the nonce followed by ".qa.3".
            qaReadyIntent = lifetimeNonce + ".qa." + qaGeneration.ToString(CultureInfo.InvariantCulture);
        }

        private void CompleteQaPublication()
        {
            // Publish calls this for every kind of operation. The qaPending guard limits the move
            // to awaiting acknowledgment to a QA refill.
            if (!qaPending) return;
            qaPending = false;
            qaAwaitingAcknowledgment = true;
        }

        public M3ApplicationSession Session { get; private set; }
        public M5MetaState Meta { get; private set; }
        public bool HasPending => lease != null;
        public bool HasPendingAlphaRosterUnlock
            => HasPending && pendingKind == SessionMutationKind.AlphaRosterUnlock;
        public bool HasPendingLegendaryAlphaUnlock
            => HasPending && pendingKind == SessionMutationKind.LegendaryAlphaUnlock;
        /// <summary>
        /// Starts as Unchanged "Ready." so callers have a result before any operation runs.
        /// </summary>
        public M7CommandResult Result { get; private set; } = new M7CommandResult(M7CommandStatus.Unchanged, "Ready.");
        public bool IsResultReady => resultReady;

        public M7TransactionCoordinator(
            M3ApplicationSession session,
            M5MetaState meta,
            M5LocalSaveStore store,
            SummonBannerDefinition banner = null,
            Func<ulong> seedSource = null,
            Func<bool> incompatible = null,
            Func<M5SaveEnvelopeDto, string> persist = null,
            Func<M5SaveEnvelopeDto> readPrimary = null,
            string bannerStatusDetail = "")
        {
            // session is null-checked explicitly because it is read again below to find or attach
            // a mutation authority.
            if (session == null) throw new ArgumentNullException(nameof(session));
            Meta = meta ?? throw new ArgumentNullException(nameof(meta));
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.banner = banner;
            this.bannerStatusDetail = bannerStatusDetail ?? string.Empty;
            this.seedSource = seedSource ?? CreateSeed;
            this.incompatible = incompatible ?? (() => false);
            // The default persister adapts store.Save to the null-on-success convention and
            // discards its other out value.
            this.persist = persist ?? (envelope => store.Save(envelope, out _, out string error) ? null : error);
            // Injected readers raise and publication failures are reconciled on Root main only.
            this.readPrimary = readPrimary ?? (() => store.ReadCommittedPrimary());
            // A session that already has an authority is reused as-is. Otherwise a new authority
            // is attached to a rebuilt session and initialized once against that rebuilt Session.
            authority = session.MutationAuthority ?? new SessionMutationAuthority();
            Session = session.MutationAuthority == null ? M7SessionTransactions.WithAuthority(session, authority) : session;
            if (session.MutationAuthority == null)
                authority.Initialize(Session);
            // Issues the first summon token so a snapshot taken straight after construction can
            // offer a draw.
            IssueIntent();
        }

        /// <summary>
        /// The block reason is the first matching condition in priority order. For example, a
        /// pending save shows its Result detail even when a summon result is also unacknowledged.
        /// </summary>
        public M7HomeSnapshot GetSnapshot()
        {
            SessionMutationStatus gameplayStatus = authority.CheckMutation(Session);
            string reason = disposed ? "This Root lifetime has ended."
                : HasPending ? Result.Detail
                : resultReady ? "Continue or open Collection to acknowledge the committed result."
                : storageBlocked ? "Storage reconciliation is required before another operation."
                : incompatible() || Session.M6State.HasUnresolvedRun ? "Battle or settlement remains active."
                : gameplayStatus != SessionMutationStatus.Ready ? "Session mutation is unavailable: " + gameplayStatus
                : string.Empty;
            // The QA confirmation message is used only when nothing of higher priority blocks.
            if (qaAwaitingAcknowledgment && string.IsNullOrEmpty(reason))
                reason = "Continue from the saved QA refill confirmation first.";
            bool canStart = string.IsNullOrEmpty(reason);
            // The summon token is hidden while a save is pending, a result is unacknowledged or
            // the instance is disposed.
            return new M7HomeSnapshot(Session, Meta.Crystals, HasPending || resultReady || disposed ? string.Empty : readyIntent,
                Result, banner, HasPending, resultReady, canStart, reason, bannerStatusDetail);
        }

        /// <summary>
        /// Each simple wrapper runs CanStart and then Begin. The prepare delegate runs inside Begin
        /// after the lease is held, so it sees the Session and Crystals being pinned.
        /// </summary>
        public M7CommandResult TryUnlockAlphaRoster()
        {
            if (!CanStart(out M7CommandResult blocked)) return blocked;
            return Begin(SessionMutationKind.AlphaRosterUnlock,
                () => AlphaRosterSessionTransactions.PrepareUnlock(Session, Meta.Crystals));
        }

        public M7CommandResult TryUnlockLegendaryAlpha()
        {
            if (!CanStart(out M7CommandResult blocked)) return blocked;
            return Begin(SessionMutationKind.LegendaryAlphaUnlock,
                () => LegendaryAlphaSessionTransactions.PrepareUnlock(Session, Meta.Crystals));
        }

        public M7CommandResult TryClaimTestCrystals()
        {
            if (!CanStart(out M7CommandResult blocked)) return blocked;
            return Begin(SessionMutationKind.TestGrant,
                () => M7SessionTransactions.PrepareTestGrant(Session, Meta.Crystals));
        }

        public M7CommandResult TrySetTeam(OwnedUnitId first, OwnedUnitId second)
        {
            if (!CanStart(out M7CommandResult blocked)) return blocked;
            return Begin(SessionMutationKind.Selection,
                () => M7SessionTransactions.PrepareSelection(Session, first, second, Meta.Crystals));
        }

        public M7CommandResult TrySummon(string bannerId, string intentToken)
        {
            if (disposed)
                return Status(M7CommandStatus.MutationBlocked, "This Root lifetime has ended.");
            // Retained exact intent is checked before Idle so non-additive failures can retry the
            // same candidate; a different additive summon cannot race it.
            if (!string.IsNullOrEmpty(retainedIntent)
                && StringComparer.Ordinal.Equals(intentToken, retainedIntent))
            {
                return HasPending && pendingKind == SessionMutationKind.Summon
                    ? Result
                    : retainedSummonResult ?? Status(M7CommandStatus.StaleIntent, "No retained draw result belongs to this intent.");
            }
            // Only the current ready token may start a new draw. A stale or empty token is
            // rejected before any state changes.
            if (string.IsNullOrEmpty(intentToken) || !StringComparer.Ordinal.Equals(intentToken, readyIntent))
                return Status(M7CommandStatus.StaleIntent, "Use the current Root-issued intent; no draw occurred.");
            // A pending seed initialization falls through here, and CanStart then returns its
            // pending Result.
            if (HasPending && pendingKind != SessionMutationKind.SeedInitialization)
                return Status(M7CommandStatus.MutationBlocked, "Another persistent operation is pending; no draw occurred.");
            if (!CanStart(out M7CommandResult blocked)) return blocked;
            if (banner == null || !StringComparer.Ordinal.Equals(banner.Id, bannerId))
                return Status(M7CommandStatus.InvalidContent, "No approved acquisition catalog is active.");
            try { banner.ValidateCanonical(Session.CharacterDefinitions); }
            catch (ArgumentException exception)
            {
                return Status(M7CommandStatus.InvalidContent, exception.Message);
            }
            // The 100-Crystal minimum is checked before seeding, so a seed revision is not
            // committed for a draw that would be refused for Crystals.
            if (Meta.Crystals < 100L)
                return Status(M7CommandStatus.InsufficientCrystals, "At least 100 TEST Crystals are required.");
            // Seeding and drawing are two separate Begin calls. If the seed save does not commit,
            // its outcome is returned and its lease stays pending. After it publishes, Session
            // already holds the seed when PrepareSummon runs.
            if (!Session.M7State.SeedInitialized)
            {
                // RNG initialization is an explicit logical owner decision. It is committed as its
                // own additive durable revision; the drawn candidate then commits the advanced draws.
                M7CommandResult initialised = Begin(SessionMutationKind.SeedInitialization,
                    () => new M7PreparedSessionChange(M7CommandStatus.Committed, "Prepared RNG initialization.",
                        M7SessionTransactions.WithState(Session, Session.M7State.WithSeed(seedSource())), Meta.Crystals));
                if (initialised.Status != M7CommandStatus.Committed)
                    return initialised;
            }
            return Begin(SessionMutationKind.Summon,
                () => M7SessionTransactions.PrepareSummon(Session, banner, Meta.ProfileId, Meta.Crystals),
                intentToken);
        }

        /// <summary>
        /// A repeat acknowledgment of the same operation id answers Unchanged. Otherwise the id
        /// must match the committed result and no save may be pending.
        /// </summary>
        public M7CommandResult TryAcknowledge(string operationId)
        {
            if (disposed)
                return Status(M7CommandStatus.MutationBlocked, "This Root lifetime has ended.");
            if (!string.IsNullOrEmpty(acknowledgedOperation)
                && StringComparer.Ordinal.Equals(operationId, acknowledgedOperation))
            {
                return new M7CommandResult(M7CommandStatus.Unchanged, "Result already acknowledged.", operationId);
            }
            if (HasPending || !resultReady || !StringComparer.Ordinal.Equals(operationId, Result.CommittedOperationId))
                return Status(M7CommandStatus.StaleIntent, "Only the current committed result can be acknowledged.");
            // Clearing resultReady and issuing a new token unblocks CanStart. retainedIntent is
            // kept, so the old summon token still replays retainedSummonResult.
            acknowledgedOperation = operationId;
            resultReady = false;
            IssueIntent();
            return new M7CommandResult(M7CommandStatus.Unchanged, "Presentation acknowledged; no persistent mutation.", operationId);
        }

        /// <summary>
        /// Retries the exact candidate that is leased. With nothing pending, it returns the last
        /// Result unchanged.
        /// </summary>
        public M7CommandResult Retry()
        {
            if (disposed)
                return Status(M7CommandStatus.MutationBlocked, "This Root lifetime has ended.");
            return HasPending ? PersistCandidate() : Result;
        }

        /// <summary>
        /// A failed preflight blocks storage and marks the authority incompatible. An unsupported
        /// save version gets its own status, and every other reason is reported as retryable.
        /// </summary>
        private bool TryStoragePreflight(out M7CommandResult failure)
        {
            failure = null;
            if (!store.TryPreflight(out M5SaveFailureReason reason, out string detail))
            {
                storageBlocked = true;
                authority.SetIncompatibleState(true);
                failure = Status(reason == M5SaveFailureReason.UnsupportedSaveVersion
                    ? M7CommandStatus.UnsupportedSaveVersion : M7CommandStatus.SaveFailedRetryable, detail);
                return false;
            }
            // The incompatible flag is restored from the live gameplay checks rather than simply
            // cleared.
            if (storageBlocked)
            {
                // Only the storage condition that prevented the update is released. The pinned
                // gameplay incompatibility remains explicit and must not be overwritten.
                authority.SetIncompatibleState(incompatible() || Session.M6State.HasUnresolvedRun);
                storageBlocked = false;
            }
            return true;
        }

        /// <summary>
        /// The order matters. Storage preflight runs before the pending check, so a storage failure
        /// is reported ahead of a pending Result.
        /// </summary>
        private bool CanStart(out M7CommandResult blocked)
        {
            blocked = null;
            if (disposed)
                blocked = Status(M7CommandStatus.MutationBlocked, "This Root lifetime has ended.");
            else if (!TryStoragePreflight(out M7CommandResult storage)) blocked = storage;
            else if (HasPending) blocked = Result;
            else if (qaAwaitingAcknowledgment)
                blocked = Status(M7CommandStatus.MutationBlocked, "Continue from the QA refill confirmation first.");
            else if (resultReady || incompatible() || Session.M6State.HasUnresolvedRun ||
                     authority.CheckMutation(Session) != SessionMutationStatus.Ready)
                blocked = Status(M7CommandStatus.MutationBlocked, "Finish the current Battle, settlement or persistent operation first.");
            return blocked == null;
        }

        private M7CommandResult Begin(SessionMutationKind kind, Func<M7PreparedSessionChange> prepare,
            string intent = null, IEnumerable<M5MetaFlag> metaFlags = null)
        {
            // The lease is taken at the authority's current revision. PersistCandidate later
            // requires that revision to be unchanged.
            if (!authority.TryAcquire(Session, authority.Revision, kind, out lease))
                return Status(M7CommandStatus.MutationBlocked, "Persistent session revision is leased or retired.");
            try
            {
                // The long base payload is retained so a non-additive failure can retry the same
                // candidate; the fingerprint is derived at each validation boundary.
                baseFingerprint = M5SessionPersistence.Fingerprint(Session, Meta);
                basePayload = codec.Encode(M5SessionPersistence.Capture(Session, Meta));
                M7PreparedSessionChange prepared = prepare();
                // A rejected preparation releases the lease immediately, so nothing stays pending.
                if (!prepared.Accepted)
                {
                    lease.Dispose();
                    lease = null;
                    return Status(prepared.Status, prepared.Detail);
                }
                candidate = prepared.Session;
                candidateMeta = new M5MetaState(Meta.ProfileId, Meta.Gold, prepared.Crystals,
                    metaFlags ?? Meta.MetaFlags);
                pendingKind = kind;

                // The candidate fingerprint is computed before the receipt carries fingerprints.
                // The receipt then records both the base fingerprint and that fingerprint.
                if (kind == SessionMutationKind.Summon)
                {
                    // Two-step receipt pinning computes exact before/candidate envelope hashes.
                    string candidateFingerprint = M5SessionPersistence.Fingerprint(candidate, candidateMeta);
                    SummonReceipt receipt = candidate.M7State.LastReceipt.WithFingerprints(baseFingerprint, candidateFingerprint);
                    candidate = M7SessionTransactions.WithState(candidate, candidate.M7State.WithReceipt(receipt));
                }
                candidateEnvelope = M5SessionPersistence.Capture(candidate, candidateMeta);
                // Its return value is not used. Any exception thrown while reconstructing the
                // candidate envelope rejects it through the catch before anything is written.
                M5SessionPersistence.Reconstruct(Session, candidateEnvelope);
                candidatePayload = codec.Encode(candidateEnvelope);
                if (kind == SessionMutationKind.Summon)
                {
                    retainedIntent = intent;
                    readyIntent = null;
                }
                // A placeholder status. Every path through PersistCandidate overwrites Result.
                Result = Status(M7CommandStatus.SaveFailedRetryable, "Candidate prepared; persistence pending.");
                return PersistCandidate();
            }
            catch (Exception exception)
            {
                lease?.Dispose();
                lease = null;
                candidate = null;
                candidateMeta = null;
                return Status(exception is OverflowException ? M7CommandStatus.ArithmeticOverflow
                    : M7CommandStatus.InvalidContent, "Preparation rejected without publication: " + exception.Message);
            }
        }

        /// <summary>
        /// Revalidates the pinned source, reconciles with what is already on disk, writes, then
        /// reads back. Every path that does not publish keeps the lease, so Retry repeats the same
        /// candidate.
        /// </summary>
        private M7CommandResult PersistCandidate()
        {
            if (!TryStoragePreflight(out M7CommandResult storageFailure))
                return Result = storageFailure;
            // The lease must still be active, and the session object, authority revision and
            // recomputed fingerprint must all still match what Begin pinned.
            if (lease == null || !lease.IsActive || !ReferenceEquals(Session, lease.Source)
                || authority.Revision != lease.Revision || !StringComparer.Ordinal.Equals(baseFingerprint,
                    M5SessionPersistence.Fingerprint(Session, Meta)))
            {
                return Result = Status(M7CommandStatus.MutationBlocked,
                    "The prepared source no longer matches its pinned revision/fingerprint.");
            }
            if (pendingKind == SessionMutationKind.Summon)
            {
                try { banner.ValidateCanonical(Session.CharacterDefinitions); }
                catch (ArgumentException exception)
                {
                    return Result = Status(M7CommandStatus.InvalidContent, exception.Message);
                }
            }
            // If the primary already equals the candidate, an earlier write landed, so the
            // candidate is published without writing again.
            string current = ReadPrimaryPayload();
            if (StringComparer.Ordinal.Equals(current, candidatePayload))
                return Publish();  // Reconcile a write that timed out after replacing primary.
            // A primary file that exists but cannot be read, or that equals neither base nor
            // candidate, is left untouched and reported as unknown.
            if ((current == null && File.Exists(store.PrimaryPath)) ||
                (current != null && !StringComparer.Ordinal.Equals(current, basePayload)))
            {
                return Result = Status(M7CommandStatus.CommitStatusUnknown,
                    "Primary differs from both pinned base and candidate; preserve it and Retry reconciliation.");
            }
            string error;
            // A throwing persister is treated like one that returned error text.
            try { error = persist(candidateEnvelope); }
            catch (Exception exception) { error = exception.Message; }
            bool reported = error == null;
            string committed = ReadPrimaryPayload();
            // Publication depends only on the read-back matching the candidate, even if the
            // persister reported an error.
            if (StringComparer.Ordinal.Equals(committed, candidatePayload)) return Publish();
            // Only a reported failure with the primary still at base, or still absent, counts as
            // retryable. A reported success that does not read back as the candidate becomes
            // CommitStatusUnknown.
            bool unchanged = (!reported && StringComparer.Ordinal.Equals(committed, basePayload)) ||
                             (!reported && committed == null && !File.Exists(store.PrimaryPath));
            return Result = Status(unchanged ? M7CommandStatus.SaveFailedRetryable : M7CommandStatus.CommitStatusUnknown,
                "No durable candidate publication confirmed. Retry retains the same candidate. " + error);
        }

        /// <summary>
        /// Decodes by reconstructing against Session and re-encodes with the same codec, so
        /// comparisons run over canonical encodings. Any failure becomes null, which
        /// PersistCandidate tells apart from a missing file with File.Exists.
        /// </summary>
        private string ReadPrimaryPayload()
        {
            try
            {
                M5SaveEnvelopeDto envelope = readPrimary();
                if (envelope == null) return null;
                M5SessionPersistence.Reconstruct(Session, envelope);
                return codec.Encode(envelope);
            }
            catch (Exception) { return null; }
        }

        private M7CommandResult Publish()
        {
            // If the authority refuses, the lease and candidate stay in place, so HasPending stays
            // true and CanStart keeps returning this Result.
            if (!authority.TryPublish(lease, candidate))
            {
                Result = Status(M7CommandStatus.MutationBlocked,
                    "Durable candidate exists but session activation was rejected; no second operation is allowed.");
                return Result;
            }
            Session = candidate;
            Meta = candidateMeta;
            // Only a summon yields an operation id and a result that needs acknowledgment. Other
            // kinds publish with an empty id.
            string operation = pendingKind == SessionMutationKind.Summon ? Session.M7State.LastReceipt.OperationId : string.Empty;
            resultReady = pendingKind == SessionMutationKind.Summon;
            lease = null;
            candidate = null;
            candidateMeta = null;
            candidateEnvelope = null;
            candidatePayload = null;
            basePayload = null;
            Result = new M7CommandResult(M7CommandStatus.Committed, "Durable persistent candidate published.", operation);
            CompleteQaPublication();
            if (resultReady)
                retainedSummonResult = Result;
            return Result;
        }

        /// <summary>
        /// Produces nonce-dot-counter tokens. Checked arithmetic throws rather than reusing a
        /// value.
        /// </summary>
        private void IssueIntent()
        {
            intentGeneration = checked(intentGeneration + 1L);
            readyIntent = lifetimeNonce + "." + intentGeneration.ToString(CultureInfo.InvariantCulture);
        }

        private static M7CommandResult Status(M7CommandStatus status, string detail) => new M7CommandResult(status, detail);
        /// <summary>
        /// Folds eight cryptographic random bytes big-endian into one value. For example, bytes 01
        /// through 08 give 0x0102030405060708.
        /// </summary>
        private static ulong CreateSeed()
        {
            byte[] bytes = new byte[8];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            ulong seed = 0;
            foreach (byte value in bytes) seed = (seed << 8) | value;
            return seed;
        }

        /// <summary>
        /// Idempotent. Releasing the lease and clearing the summon tokens means no later token can
        /// match, and each public command method checks disposed before acting.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            lease?.Dispose();
            lease = null;
            readyIntent = null;
            retainedIntent = null;
            candidate = null;
            candidateMeta = null;
            candidateEnvelope = null;
        }
    }
}
