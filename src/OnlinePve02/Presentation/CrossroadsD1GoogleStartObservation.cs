/*
 * Tracks one battle observation tied to a session, an observation owner and an account. It carries
 * the battle from a confirmed five-unit formation through an authenticated Start or Recover
 * opening, then command receipts and History reconciliation, up to a terminal reward receipt.
 * Static Prepare and Reopen factories resolve the formation, build a CrossroadsD1StartReader and,
 * for economic use, bind a transport capability whose owner check fails once the instance is
 * superseded. All mutable fields share one lock; asynchronous steps set an in-flight flag under
 * it, await outside it, then recheck session and owner before publishing a new head. With a
 * journal attached, each Start or Command is reserved durably before sending and confirmed,
 * retired or cancelled afterwards, and transfers to a new owner build a fresh instance and mark
 * this one superseded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Presentation;
using IxlaLix.Tactics.OnlinePve02.Client;
using UnityEngine;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    /// <summary>
    /// Assigns exactly one admitted session to one QA profile. It owns no credentials,
    /// renegotiates nothing and rejects every other Google account. The transferred
    /// immutable reader may start only the original pending request for the capture
    /// account; a different profile remains a recovery-boundary error.
    /// </summary>
    internal sealed class CrossroadsD1GoogleStartObservation
    {
        /// <summary>
        /// Session queried by RequireCurrentSession: its RequireCurrentD1Observation for
        /// observationOwner must keep returning account, and that check is repeated after every
        /// await before any state is published.
        /// </summary>
        private readonly AlphaGoogleQaSession session;
        /// <summary>
        /// Owner passed to every session call. Its reference identity matters: transfers refuse a
        /// target owner that is the same object, and AdmissionFor compares owners by reference.
        /// </summary>
        private readonly object observationOwner;
        /// <summary>
        /// Parser for Start and Recover bodies; its ProfileSha256 is the value every admission
        /// delegate must return before a write may proceed.
        /// </summary>
        private readonly CrossroadsD1StartReader reader;
        private readonly Guid account;
        /// <summary>
        /// Key of the original Start. It is sent with each Start and Recover, serves as the journal
        /// start key, and is refused as the key of any new command.
        /// </summary>
        private readonly Guid requestKey;
        private readonly long formationVersion;
        /// <summary>
        /// Parse limits for the reader; they also cap an original Start body at
        /// min(MaximumInputBytes, 1 MiB) and the authenticated root count at MaximumArrayItems.
        /// </summary>
        private readonly F02ParseBudget bounds;
        /// <summary>
        /// Single lock for all mutable state below. Awaits happen outside it, so each resumed step
        /// re-enters the lock and revalidates before changing anything.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Null for plain observations. When set, RequireTransportMode insists on
        /// economicTransport, and terminal reads call it to confirm the session is still admitted
        /// for this profile.
        /// </summary>
        private readonly EconomicAdmission economicAdmission;
        /// <summary>
        /// Capability bound through ForObservation to RequireTransportOwner, so it refuses further
        /// use once this instance is superseded; RefreshEconomicStartAdmissionAsync may replace it
        /// before the Start is sent.
        /// </summary>
        private AlphaGoogleApiClient.EconomicCapability economicTransport;
        /// <summary>
        /// Head on which retainedEconomicReceipt was published; settlement and expiry checks
        /// compare it by reference with the current terminal head.
        /// </summary>
        private CrossroadsD1StartReader.CommandHead rewardHead;
        /// <summary>
        /// Dispatch of a Start or Command whose send is not yet known to have begun. While it
        /// exists with EnteredSend false, transfer is refused, and the finally blocks may undo the
        /// reservation.
        /// </summary>
        private CrossroadsD1WriteDispatch activeNewWrite;
        /// <summary>
        /// Reward receipt verified against a terminal head; it is published only together with
        /// rewardHead and is carried to a successor on transfer.
        /// </summary>
        private CrossroadsD1RewardReceipt retainedEconomicReceipt;
        /// <summary>
        /// Reservation token of ObserveEconomicAttachmentAsync; only the call that set it clears
        /// it, so a late finally cannot release another call's reservation.
        /// </summary>
        private object economicReadInFlight;
        /// <summary>
        /// True while PrepareOpeningRecovery runs the admission delegate, which makes the
        /// observation look busy to anything the delegate calls back into.
        /// </summary>
        private bool checkingRecoveryAdmission;
        /// <summary>
        /// True for instances made by reopening or transfer; they may only Recover the retained
        /// Start, never issue a new one.
        /// </summary>
        private readonly bool recoverOnly;
        /// <summary>
        /// Last opening parsed by InspectLocalStartOrRecovery; it anchors the next local read, and
        /// authenticated openings must have the same body.
        /// </summary>
        private CrossroadsD1StartReader.Opening previousLocal;
        /// <summary>
        /// Head bound by BindLocalBattle and advanced by local receipts and History; it is kept
        /// apart from authenticatedHead.
        /// </summary>
        private CrossroadsD1StartReader.CommandHead localHead;
        /// <summary>
        /// Local command retained by RetainLocalCommand until InspectLocalCommandReceipt accepts
        /// its receipt.
        /// </summary>
        private CrossroadsD1StartReader.CommandHead.OriginalCommand pending;
        /// <summary>
        /// Set once the observation is handed to another owner; from then on RequireCurrentSession
        /// and RequireTransportOwner throw.
        /// </summary>
        private bool superseded;
        /// <summary>
        /// Root budget of the local head; ReconnectLocal rebuilds with it and a repeated
        /// BindLocalBattle must present the same value.
        /// </summary>
        private int rootLimit;
        /// <summary>
        /// Context and receipt digests of the local opening; a repeated BindLocalBattle or a
        /// ReconnectLocal must present the same pair.
        /// </summary>
        private string openingContextSha256;
        private string openingReceiptSha256;
        /// <summary>
        /// Exact bytes of the first Start or Recover body sent. Once set, every later opening
        /// request must send identical bytes, and transfers carry a clone.
        /// </summary>
        private byte[] retainedOriginalRequest;
        /// <summary>
        /// Journal holding the durable Start and command records; null for plain observations and
        /// set at most once per instance.
        /// </summary>
        private AlphaCrossroadsD1OperationJournal journal;
        /// <summary>
        /// Latest journal record for this Start. Each journal call returns a replacement, and
        /// RequireOriginal is called before use so a record changed elsewhere is caught.
        /// </summary>
        private AlphaCrossroadsD1OperationJournal.Operation durableOperation;
        /// <summary>
        /// Instance, definition and revision of the five confirmed units in slot order; written
        /// into the journal reservation and compared slot by slot on a Start retry.
        /// </summary>
        private AlphaCrossroadsD1OperationJournal.Slot[] capturedSlots;
        /// <summary>
        /// Command the journal still held as pending when this observation was reopened; History
        /// reconciliation rebinds it onto its proven predecessor head.
        /// </summary>
        private AlphaCrossroadsD1OperationJournal.PendingCommand coldPending;
        /// <summary>
        /// Settled operation of an earlier observation; when present, reserving this Start archives
        /// it with ArchiveAndReserve instead of a plain Reserve.
        /// </summary>
        private AlphaCrossroadsD1OperationJournal.Operation settledPredecessor;
        /// <summary>
        /// History target and expiry time proven by the last History pass; while Target is set, new
        /// commands and retries are refused.
        /// </summary>
        private (CrossroadsD1HistoryTarget Target, string ExpiredAt) verifiedExpiry;
        /// <summary>
        /// Expiry proof of the settled predecessor, passed to the journal when archiving it or when
        /// cancelling this unsent Start.
        /// </summary>
        private (CrossroadsD1HistoryTarget Target, string ExpiredAt) predecessorExpiry;
        /// <summary>
        /// History position this observation still has to prove. It comes from the journal floor or
        /// from a History pass that left a command bound, and is cleared when a command confirms at
        /// that position or History settles.
        /// </summary>
        private CrossroadsD1HistoryTarget unreconciledHistory;
        /// <summary>
        /// Delegate returning the admitted profile hash for an action, operation and battle;
        /// installed once by RequirePublicWriteAdmission and consulted before each durable write.
        /// </summary>
        private AlphaGoogleApiClient.RequireEconomicPin beforePublicReservation;
        /// <summary>
        /// Headless admission; when present it decides every write itself, brings its own journal,
        /// and blocks the delegate path and transfers.
        /// </summary>
        private readonly GoogleQaEconomicBattleBinding.PublicD1HeadlessAdmission headlessAdmission;
        /// <summary>
        /// Codec bundle for profiles resolved outside the plain arena; the constructor falls back
        /// to the headless admission's codecs.
        /// </summary>
        private readonly GoogleQaEconomicBattleBinding.PublicD1CodecBundle verifiedCodecs;
        /// <summary>
        /// Automation access last read; CanUseAutomation asks the session whether it is still
        /// current.
        /// </summary>
        private AlphaGoogleApiClient.AutomationAccess automationAccess;
        /// <summary>
        /// Wind admission last proven by ReadAutomationUnlockAsync; WindAutomationLive checks it
        /// against the profile's floor.
        /// </summary>
        private AlphaGoogleApiClient.PublicD1AdmissionV2 windAutomationAdmission;
        /// <summary>
        /// Random operation id used by CanSubmitNewCommand to query command admission before a real
        /// command key exists.
        /// </summary>
        private Guid commandAdmissionProbe;
        /// <summary>
        /// Opening carried over from the observation this one replaced; used as the Recover anchor
        /// until this instance captures its own.
        /// </summary>
        private CrossroadsD1StartReader.Opening recoveryEvidence;
        /// <summary>
        /// Opening returned by this instance's own Start or Recover reply; required before an
        /// authenticated head can be built.
        /// </summary>
        private CrossroadsD1StartReader.Opening authenticatedOpening;
        /// <summary>
        /// Set while an opening capture or an admission refresh awaits the network;
        /// RequireIdleAuthenticatedObservation rejects other work meanwhile.
        /// </summary>
        private bool authenticatedCaptureInFlight;
        /// <summary>
        /// Receipt digest of the authenticated opening reply, used as the version-0 receipt in
        /// History passes and head binding.
        /// </summary>
        private string authenticatedOpeningReceipt;
        /// <summary>
        /// Current verified battle head, null until BindAuthenticatedBattle; replaced by confirmed
        /// commands and History passes.
        /// </summary>
        private CrossroadsD1StartReader.CommandHead authenticatedHead;
        /// <summary>
        /// Head carried over from a replaced observation. It must be re-proven through History,
        /// except at version 0 where the opening receipt suffices.
        /// </summary>
        private CrossroadsD1StartReader.CommandHead predecessorEvidence;
        /// <summary>
        /// Receipt digest of the reply that produced authenticatedHead; part of every History
        /// target and predecessor comparison.
        /// </summary>
        private string authenticatedHeadReceipt;
        /// <summary>
        /// Head produced by this observation's own last confirmed command; a RecoverCommand can
        /// re-verify that command's receipt against it, and TakeFreshOwnFacts reads its facts.
        /// </summary>
        private CrossroadsD1StartReader.CommandHead lastAuthenticatedOwn;
        /// <summary>
        /// Frame shown when the last own command was sent; TakeFreshOwnFacts releases that
        /// command's facts once, and only to a caller passing this frame.
        /// </summary>
        private AuthenticatedPresentationFrame lastOwnFeedbackPredecessor;
        /// <summary>
        /// Command reserved or sent on the authenticated head that is not yet confirmed, rejected
        /// or cancelled.
        /// </summary>
        private CrossroadsD1StartReader.CommandHead.OriginalCommand authenticatedPending;
        /// <summary>
        /// Root budget fixed by the first authenticated bind; zero means unbound, and later binds
        /// must use the same value.
        /// </summary>
        private int authenticatedRootLimit;
        /// <summary>
        /// Set while a command send or a History pass is in flight on the authenticated battle.
        /// </summary>
        private bool authenticatedBattleInFlight;
        /// <summary>
        /// Cached frame reused while opening, head and pending stay the same references, so callers
        /// can test frames by identity.
        /// </summary>
        private PresentationCapture presentationCapture;
        /// <summary>
        /// Journal record of an unbound Start to resend; makes the next Start capture revalidate
        /// and reuse it instead of reserving a new one.
        /// </summary>
        private AlphaCrossroadsD1OperationJournal.Operation retryReservedStart;

        /// <summary>
        /// Returns the profile hash the given session and owner are admitted for. Callers compare
        /// it with reader.ProfileSha256; in the Can* probes a thrown InvalidOperationException
        /// counts as refusal.
        /// </summary>
        internal delegate string EconomicAdmission(
            AlphaGoogleQaSession currentSession,
            object currentOwner,
            Guid accountId,
            Guid originalStartKey,
            long expectedFormationVersion);

        /// <summary>
        /// Called only by the factories and transfer methods, which fill journal, pending and
        /// evidence fields through object initializers after construction.
        /// </summary>
        private CrossroadsD1GoogleStartObservation(
            AlphaGoogleQaSession session,
            object owner,
            CrossroadsD1StartReader reader,
            Guid account,
            Guid requestKey,
            long formationVersion,
            F02ParseBudget bounds,
            bool recoverOnly = false,
            EconomicAdmission economicAdmission = null,
            GoogleQaEconomicBattleBinding.PublicD1HeadlessAdmission headlessAdmission = null,
            GoogleQaEconomicBattleBinding.PublicD1CodecBundle verifiedCodecs = null)
        {
            this.session = session;
            observationOwner = owner;
            this.reader = reader;
            this.account = account;
            this.requestKey = requestKey;
            this.formationVersion = formationVersion;
            this.bounds = bounds;
            this.recoverOnly = recoverOnly;
            this.economicAdmission = economicAdmission;
            this.headlessAdmission = headlessAdmission;
            // An explicit codec bundle wins; otherwise the headless admission's bundle is used,
            // and both may be null for the plain arena.
            this.verifiedCodecs = verifiedCodecs ?? headlessAdmission?.Codecs;
        }

        /// <summary>
        /// Throws before any session call when the asset is missing; otherwise loads verified
        /// content from the asset bytes and delegates.
        /// </summary>
        internal static CrossroadsD1GoogleStartObservation Prepare(
            AlphaGoogleQaSession session,
            Guid originalKey,
            AlphaQaFormationSnapshot saved,
            IReadOnlyList<AlphaGoogleQaProfile> collectionPages,
            TextAsset qaContent,
            F02ParseBudget bounds)
        {
            if (qaContent == null) throw new InvalidOperationException("The pinned Crossroads content is unavailable.");
            return Prepare(session, originalKey, saved, collectionPages,
                CrossroadsD1VerifiedContent.Load(qaContent.bytes), bounds);
        }

        /// <summary>
        /// Builds a plain observation with no economic admission, so the non-economic reader is
        /// used and no transport is bound.
        /// </summary>
        internal static CrossroadsD1GoogleStartObservation Prepare(
            AlphaGoogleQaSession session,
            Guid originalKey,
            AlphaQaFormationSnapshot saved,
            IReadOnlyList<AlphaGoogleQaProfile> collectionPages,
            CrossroadsD1VerifiedContent verifiedContent,
            F02ParseBudget bounds)
        {
            return PrepareObservation(
                session, originalKey, saved, collectionPages, verifiedContent, bounds, null);
        }

        /// <summary>
        /// Same as the plain Prepare, except the delegate picks the economic reader and must keep
        /// returning the profile on every later check.
        /// </summary>
        internal static CrossroadsD1GoogleStartObservation PrepareEconomic(
            AlphaGoogleQaSession session,
            Guid originalKey,
            AlphaQaFormationSnapshot saved,
            IReadOnlyList<AlphaGoogleQaProfile> collectionPages,
            CrossroadsD1VerifiedContent verifiedContent,
            F02ParseBudget bounds,
            EconomicAdmission admission)
        {
            if (admission == null) throw new ArgumentNullException(nameof(admission));
            return PrepareObservation(
                session, originalKey, saved, collectionPages, verifiedContent, bounds, admission);
        }

        /// <summary>
        /// Non-headless entry: reads the current economic formation for startKey and builds an
        /// observation whose transport is bound to that capability.
        /// </summary>
        internal static Task<CrossroadsD1GoogleStartObservation> PrepareEconomicTransportAsync(
            AlphaGoogleQaSession session,
            Guid startKey,
            AlphaGoogleQaProfile currentProfile,
            IReadOnlyList<AlphaGoogleQaProfile> collectionPages,
            CrossroadsD1VerifiedContent content,
            F02ParseBudget bounds,
            AlphaGoogleApiClient.RequireEconomicPin authority,
            CancellationToken token,
            GoogleQaEconomicBattleBinding.PublicD1CodecBundle codecs = null)
        {
            return PrepareEconomicTransportCoreAsync(session, startKey, currentProfile,
                collectionPages, content, bounds, authority, token, null, codecs);
        }

        /// <summary>
        /// Headless entry: the admission must be fresh and must admit Start for its own key before
        /// any network read happens.
        /// </summary>
        internal static Task<CrossroadsD1GoogleStartObservation>
            PrepareEconomicTransportAsync(
                GoogleQaEconomicBattleBinding.PublicD1HeadlessAdmission admission,
                IReadOnlyList<AlphaGoogleQaProfile> collectionPages,
                F02ParseBudget bounds,
                CancellationToken token)
        {
            if (admission == null || !admission.IsFresh)
                throw new InvalidOperationException("A fresh public D1 admission is required.");
            admission.RequireAction(AlphaGoogleApiClient.EconomicAction.Start, admission.StartKey, null, token);
            return PrepareEconomicTransportCoreAsync(admission.Owner, admission.StartKey,
                admission.CurrentProfile, collectionPages, admission.Codecs.Arena, bounds,
                new AlphaGoogleApiClient.RequireEconomicPin(admission.TransportPin), token,
                admission);
        }

        private static async Task<CrossroadsD1GoogleStartObservation>
            PrepareEconomicTransportCoreAsync(
                AlphaGoogleQaSession session,
                Guid startKey,
                AlphaGoogleQaProfile currentProfile,
                IReadOnlyList<AlphaGoogleQaProfile> collectionPages,
                CrossroadsD1VerifiedContent content,
                F02ParseBudget bounds,
                AlphaGoogleApiClient.RequireEconomicPin authority,
                CancellationToken token,
                GoogleQaEconomicBattleBinding.PublicD1HeadlessAdmission headlessAdmission,
                GoogleQaEconomicBattleBinding.PublicD1CodecBundle codecs = null)
        {
            // A codec bundle is accepted only together with its own arena and a current authority.
            if (codecs != null && (!ReferenceEquals(codecs.Arena, content) || authority == null))
                throw new InvalidOperationException("P2 requires the pinned arena and current authority.");
            if (session == null || currentProfile == null) throw new ArgumentNullException();
            // The formation snapshot is rebuilt from the capability, so the Start is built from
            // what the server reports rather than from any caller-held formation.
            var capability = await session.ReadEconomicFormationAsync(
                currentProfile.ObservationOwner, startKey, authority, null, token)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // The capability must describe the profile's account; an account switch during the
            // await aborts preparation.
            if (currentProfile.AccountId != capability.Account)
                throw new InvalidOperationException("Profile account changed.");
            var original = new AlphaQaFormationSnapshot(capability.OriginalFormation.Version,
                capability.OriginalFormation.Selection, capability.Owner);
            // Headless preparation also pins the profile hash the admission was granted for, and
            // rechecks Start admission after the await.
            if (headlessAdmission != null
                && capability.ProfileSha256 != headlessAdmission.ProfilePin)
                throw new InvalidOperationException(
                    "A new headless Start requires the admitted P2 profile.");
            headlessAdmission?.RequireAction(AlphaGoogleApiClient.EconomicAction.Start, startKey,
                null, token);
            var observation = PrepareObservation(session, startKey, original, collectionPages,
                content, bounds, AdmissionFor(session, capability), headlessAdmission, codecs);
            // Headless admissions bring their own journal, so it is set here directly rather than
            // through RequireDurableOperations, which refuses headless instances.
            if (headlessAdmission != null)
            {
                observation.journal = headlessAdmission.Journal;
                headlessAdmission.CompleteFreshPreparation();
            }
            // Bound last, once the observation exists, so the capability's owner check consults
            // this instance's superseded flag.
            observation.economicTransport = capability.ForObservation(observation.RequireTransportOwner);
            return observation;
        }

        /// <summary>
        /// Rebuilds an observation that resends an original Start the journal holds as reserved but
        /// never bound to a battle, provided the current formation still matches the journal record
        /// exactly.
        /// </summary>
        internal static async Task<CrossroadsD1GoogleStartObservation>
            PrepareOriginalStartRetryAsync(
                AlphaGoogleQaSession session,
                AlphaGoogleQaProfile profile,
                IReadOnlyList<AlphaGoogleQaProfile> pages,
                AlphaCrossroadsD1OperationJournal journal,
                AlphaCrossroadsD1OperationJournal.Operation original,
                CrossroadsD1VerifiedContent arena,
                F02ParseBudget bounds,
                AlphaGoogleApiClient.RequireEconomicPin authority,
                GoogleQaEconomicBattleBinding.PublicD1CodecBundle codecs,
                CancellationToken token)
        {
            // Accepted only with journal, record and codecs present, no battle and no pending
            // command, and a profile that is either the single listed one or has a nonzero wind
            // floor.
            if (journal == null || original == null || codecs == null ||
                original.Battle != Guid.Empty ||
                (original.Pending != null ||
                 (original.Profile != "0803DFDA5A6472B047558F7267549E1B22AB8A99784A693550365A6A376E5150" &&
                  AlphaWindCampaign.FloorForProfile(original.Profile) == 0)))
                throw new InvalidOperationException(
                    "Only the original unbound public P2 Start can be retried.");
            // RequireOriginal is called again after the await so a record changed in the meantime
            // fails the retry.
            var expected = journal.RequireOriginal(original);
            var observation = await PrepareEconomicTransportAsync(session, expected.StartKey,
                profile, pages, arena, bounds, authority, token, codecs)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            expected = journal.RequireOriginal(expected);
            // Account, profile, revision and slot count must equal the record; for example a
            // formation raised from revision 12 to 13 fails here.
            if (observation.account != expected.Account ||
                observation.reader.ProfileSha256 != expected.Profile ||
                observation.formationVersion != expected.Revision ||
                observation.capturedSlots.Length != expected.Slots.Count)
                throw new InvalidOperationException(
                    "The original formation changed; this pending Start cannot be replaced.");
            // Slots are compared in order, so two units swapped between slots fail even though the
            // set of instances is unchanged.
            for (var i = 0; i < observation.capturedSlots.Length; i++)
            {
                if (observation.capturedSlots[i].Instance != expected.Slots[i].Instance ||
                    observation.capturedSlots[i].Definition != expected.Slots[i].Definition ||
                    observation.capturedSlots[i].Revision != expected.Slots[i].Revision)
                    throw new InvalidOperationException(
                        "Retry requires the five original owned instances.");
            }
            observation.RequireDurableOperations(journal);
            // Both fields point at the record, so the Start capture revalidates and reuses it
            // instead of reserving a new operation.
            observation.retryReservedStart = observation.durableOperation = expected;
            return observation;
        }

        /// <summary>
        /// Attaches the journal to a fresh economic observation. When previous is given it must
        /// first prove its battle settled or expired, and that operation becomes the predecessor
        /// archived on reservation.
        /// </summary>
        internal void RequireDurableOperations(AlphaCrossroadsD1OperationJournal admittedJournal,
            CrossroadsD1GoogleStartObservation previous = null,
            ExpiryRotationProof expectedExpiry = null)
        {
            if (headlessAdmission != null)
                throw new InvalidOperationException(
                    "The headless public admission already owns its original journal.");
            if (admittedJournal == null) throw new ArgumentNullException(nameof(admittedJournal));
            (CrossroadsD1HistoryTarget Target, string ExpiredAt) previousExpiry = default;
            // Runs under previous's lock before this lock is taken, so the two gates are never
            // held at the same time.
            var settled = previous?.RequireSettledOperation(
                admittedJournal, account, expectedExpiry, out previousExpiry);
            lock (gate)
            {
                RequireCurrentSession();
                RequireIdleAuthenticatedObservation();
                // Custody goes only to an unsent, non-recovery economic Start that has no journal
                // yet.
                if (economicTransport == null || recoverOnly
                    || retainedOriginalRequest != null || journal != null)
                    throw new InvalidOperationException(
                        "Assign custody to a fresh admitted economic observation.");
                journal = admittedJournal;
                settledPredecessor = settled;
                predecessorExpiry = previousExpiry;
            }
        }

        /// <summary>
        /// Installs the write-admission delegate once; headless observations and those lacking
        /// transport or journal are refused.
        /// </summary>
        internal void RequirePublicWriteAdmission(AlphaGoogleApiClient.RequireEconomicPin admission)
        {
            lock (gate)
            {
                RequireCurrentSession();
                RequireIdleAuthenticatedObservation();
                if (headlessAdmission != null || economicTransport == null || journal == null ||
                    beforePublicReservation != null)
                    throw new InvalidOperationException(
                        "Public write admission requires the original economic custody.");
                beforePublicReservation = admission
                    ?? throw new ArgumentNullException(nameof(admission));
                // A random probe id lets CanSubmitNewCommand ask whether a Command would be
                // admitted without naming a real command key.
                commandAdmissionProbe = Guid.NewGuid();
            }
        }

        /// <summary>
        /// Probe used before offering a command: false after a verified expiry; with no delegate it
        /// follows the transport's requirement; otherwise the delegate must return this profile for
        /// a Command on the probe id.
        /// </summary>
        internal bool CanSubmitNewCommand(Guid battle)
        {
            lock (gate)
            {
                if (verifiedExpiry.Target != null) return false;
                if (beforePublicReservation == null)
                    return economicTransport?.RequiresPublicWriteAdmission != true;
                try
                {
                    RequireCurrentSession();
                    return beforePublicReservation(account, observationOwner, requestKey,
                        AlphaGoogleApiClient.EconomicAction.Command,
                        commandAdmissionProbe, battle) == reader.ProfileSha256;
                }
                catch (InvalidOperationException) { return false; }
            }
        }

        /// <summary>
        /// True when nothing is pending; otherwise asks the delegate about RecoverCommand for the
        /// pending key, mapping a refusal or a stale session to false.
        /// </summary>
        internal bool CanRecoverPendingCommand(Guid battle)
        {
            lock (gate)
            {
                if (authenticatedPending == null) return true;
                if (beforePublicReservation == null)
                    return economicTransport?.RequiresPublicWriteAdmission != true;
                try
                {
                    RequireCurrentSession();
                    return beforePublicReservation(account, observationOwner, requestKey,
                        AlphaGoogleApiClient.EconomicAction.RecoverCommand,
                        authenticatedPending.Key, battle) == reader.ProfileSha256;
                }
                catch (InvalidOperationException) { return false; }
            }
        }

        /// <summary>
        /// Runs under the lock before any durable reservation. A headless admission decides alone;
        /// otherwise the delegate must return this profile, or, with no delegate, the transport
        /// must not demand admission.
        /// </summary>
        private void CheckPublicWriteAdmission(AlphaGoogleApiClient.EconomicAction action,
            Guid operation, Guid? battle)
        {
            if (headlessAdmission != null)
            {
                headlessAdmission.RequireAction(action, operation, battle, default);
                return;
            }
            if (beforePublicReservation != null
                ? beforePublicReservation(account, observationOwner, requestKey, action,
                    operation, battle) != reader.ProfileSha256
                : economicTransport?.RequiresPublicWriteAdmission == true)
                throw new InvalidOperationException(
                    "The current economic admission does not permit this new write.");
            RequireCurrentSession();
        }

        /// <summary>
        /// True either with an expiry proof for the current head, returned so the next observation
        /// can archive it, or when the journal operation is settled and the reward is published on
        /// the terminal head; any failure reads as false.
        /// </summary>
        internal bool HasSettledOperation(out ExpiryRotationProof expectedExpiry)
        {
            expectedExpiry = null;
            lock (gate)
            {
                try
                {
                    RequireIdleAuthenticatedObservation();
                    RequireCurrentSession();
                    if (IsVerifiedExpired())
                    {
                        expectedExpiry = new ExpiryRotationProof(requestKey,
                            verifiedExpiry.Target, verifiedExpiry.ExpiredAt);
                        return true;
                    }
                    return IsDurablySettled() && RequireEconomicTerminal() == rewardHead;
                }
                catch (InvalidOperationException) { return false; }
            }
        }

        /// <summary>
        /// Confirms that the same session and owner still see the expiry recorded in
        /// expectedExpiry; any difference in target fields or timestamp throws.
        /// </summary>
        internal void RequireExpiryRevalidation(AlphaGoogleQaSession expectedSession,
            object expectedOwner, ExpiryRotationProof expectedExpiry)
        {
            lock (gate)
            {
                RequireCurrentSession();
                RequireIdleAuthenticatedObservation();
                if (!ReferenceEquals(session, expectedSession)
                    || !ReferenceEquals(observationOwner, expectedOwner)
                    || !IsVerifiedExpired()
                    || !expectedExpiry.Matches(requestKey, verifiedExpiry.Target,
                        verifiedExpiry.ExpiredAt))
                    throw new InvalidOperationException(
                        "History does not prove the same expiry for the current owner.");
            }
        }

        /// <summary>
        /// With unfinishedOnly, an expired battle whose head reached a completed state is not
        /// reported.
        /// </summary>
        internal bool HasVerifiedExpiry(bool unfinishedOnly = false)
        {
            lock (gate)
            {
                try
                {
                    RequireCurrentSession();
                    RequireIdleAuthenticatedObservation();
                    return IsVerifiedExpired()
                        && (!unfinishedOnly || !authenticatedHead.State.Completed);
                }
                catch (InvalidOperationException) { return false; }
            }
        }

        /// <summary>
        /// Expiry counts only when nothing is pending or unreconciled and the proven target names
        /// the current head exactly; a completed head also needs its reward published on that head,
        /// and that check can throw.
        /// </summary>
        private bool IsVerifiedExpired()
        {
            return verifiedExpiry.Target != null && authenticatedPending == null
                && coldPending == null && unreconciledHistory == null
                && authenticatedHead != null
                && verifiedExpiry.Target.Battle == authenticatedHead.Battle
                && verifiedExpiry.Target.ContextSha256 == authenticatedHead.ContextSha256
                && verifiedExpiry.Target.Version == authenticatedHead.Version
                && verifiedExpiry.Target.StateSha256 == authenticatedHead.StateSha256
                && verifiedExpiry.Target.TranscriptSha256 == authenticatedHead.Tip
                && verifiedExpiry.Target.ReceiptSha256 == authenticatedHeadReceipt
                && (!authenticatedHead.State.Completed || RequireEconomicTerminal() == rewardHead);
        }

        /// <summary>
        /// Settled means the journal record holds no pending command, no History floor is open and
        /// a reward receipt was retained.
        /// </summary>
        private bool IsDurablySettled()
        {
            return journal != null && durableOperation != null
                && durableOperation.Pending == null && unreconciledHistory == null
                && retainedEconomicReceipt != null;
        }

        /// <summary>
        /// Runs on the previous observation: with an expiry the caller's proof must match it;
        /// without one the caller must pass no proof and the operation must be settled with its
        /// reward on the terminal head.
        /// </summary>
        private AlphaCrossroadsD1OperationJournal.Operation RequireSettledOperation(
            AlphaCrossroadsD1OperationJournal admittedJournal, Guid expectedAccount,
            ExpiryRotationProof expectedExpiry,
            out (CrossroadsD1HistoryTarget Target, string ExpiredAt) expiry)
        {
            lock (gate)
            {
                RequireCurrentSession();
                RequireIdleAuthenticatedObservation();
                var expired = IsVerifiedExpired();
                if (account != expectedAccount || !ReferenceEquals(journal, admittedJournal)
                    || (expired
                        ? expectedExpiry?.Matches(requestKey, verifiedExpiry.Target,
                            verifiedExpiry.ExpiredAt) != true
                        : expectedExpiry != null || !IsDurablySettled()
                            || RequireEconomicTerminal() != rewardHead))
                    throw new InvalidOperationException(
                        "Verify the original battle disposition before starting another battle.");
                expiry = expired
                    ? verifiedExpiry
                    : default((CrossroadsD1HistoryTarget, string));
                // Returns the journal's current copy of the record, so the archive step works on
                // fresh data.
                return journal.RequireOriginal(durableOperation);
            }
        }

        /// <summary>
        /// Rebuilds a recover-only observation for the Start the journal retains for this account,
        /// or for archivedStart when given.
        /// </summary>
        internal static Task<CrossroadsD1GoogleStartObservation> ReopenEconomicTransportAsync(
            AlphaGoogleQaSession currentSession,
            AlphaGoogleQaProfile currentProfile,
            AlphaCrossroadsD1OperationJournal journal,
            CrossroadsD1VerifiedContent content,
            F02ParseBudget bounds,
            AlphaGoogleApiClient.RequireEconomicPin authority,
            CancellationToken token,
            Guid? archivedStart = null,
            GoogleQaEconomicBattleBinding.PublicD1CodecBundle codecs = null)
        {
            return ReopenEconomicTransportCoreAsync(currentSession, currentProfile, journal,
                content, bounds, authority, token, archivedStart, null, null, codecs);
        }

        /// <summary>
        /// Headless reopen needs a non-fresh admission that admits RecoverStart for its own key;
        /// journal and original record come from the admission.
        /// </summary>
        internal static Task<CrossroadsD1GoogleStartObservation> ReopenEconomicTransportAsync(
            GoogleQaEconomicBattleBinding.PublicD1HeadlessAdmission admission,
            F02ParseBudget bounds,
            CancellationToken token)
        {
            if (admission == null || admission.IsFresh)
                throw new InvalidOperationException(
                    "Admission to the original public D1 operation is required.");
            admission.RequireAction(AlphaGoogleApiClient.EconomicAction.RecoverStart,
                admission.StartKey, null, token);
            return ReopenEconomicTransportCoreAsync(admission.Owner, admission.CurrentProfile,
                admission.Journal, admission.Codecs.Arena, bounds,
                new AlphaGoogleApiClient.RequireEconomicPin(admission.TransportPin), token,
                null, admission.Original, admission);
        }

        private static async Task<CrossroadsD1GoogleStartObservation> ReopenEconomicTransportCoreAsync(
            AlphaGoogleQaSession currentSession,
            AlphaGoogleQaProfile currentProfile,
            AlphaCrossroadsD1OperationJournal journal,
            CrossroadsD1VerifiedContent content,
            F02ParseBudget bounds,
            AlphaGoogleApiClient.RequireEconomicPin authority,
            CancellationToken token,
            Guid? archivedStart,
            AlphaCrossroadsD1OperationJournal.Operation expected,
            GoogleQaEconomicBattleBinding.PublicD1HeadlessAdmission headlessAdmission,
            GoogleQaEconomicBattleBinding.PublicD1CodecBundle codecs = null)
        {
            if (currentSession == null || currentProfile == null || journal == null || content == null)
                throw new ArgumentNullException();
            token.ThrowIfCancellationRequested();
            var owner = currentProfile.ObservationOwner;
            // Throws unless the owner is current; the returned account must match the profile
            // before the journal is read.
            var account = currentSession.RequireCurrentD1Observation(owner);
            if (account != currentProfile.AccountId)
                throw new InvalidOperationException("The profile belongs to another Google session.");
            // With an expected record the journal must still hold it; otherwise the latest record
            // for the account, or the archived one, is used.
            var original = expected == null
                ? journal.Read(account, archivedStart)
                : journal.RequireOriginal(expected);
            if (original == null)
                throw new InvalidOperationException(
                    "No original Crossroads operation is retained.");
            // Headless reopen accepts only the record for this account and the admitted profile.
            if (headlessAdmission != null
                && (original.Account != account
                    || original.Profile != headlessAdmission.ProfilePin))
                throw new InvalidOperationException(
                    "The original public D1 operation is unavailable.");
            var capability = await currentSession.ReadRetainedEconomicFormationAsync(
                owner, journal, original, authority, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // After the capability read, the owner's account, the start key and, for codec or
            // headless use, the profile must all be unchanged.
            if (currentSession.RequireCurrentD1Observation(owner) != account
                || capability.StartKey != original.StartKey
                || ((headlessAdmission != null || codecs != null)
                    && capability.ProfileSha256 != original.Profile))
                throw new InvalidOperationException("The recovered economic owner changed.");
            headlessAdmission?.RequireAction(AlphaGoogleApiClient.EconomicAction.RecoverStart,
                original.StartKey, null, token);
            // Slot indexes follow the journal order, which matches the slot-ordered capturedSlots
            // written at reservation.
            var confirmed = original.Slots.Select(
                (slot, index) => new CrossroadsD1KitResolution.ConfirmedUnit(
                    index, slot.Instance, slot.Definition, slot.Revision)).ToArray();
            var recoveredCodecs = codecs ?? headlessAdmission?.Codecs;
            var reader = CreateAdmittedEconomicReader(recoveredCodecs, content,
                capability.ProfileSha256, account, original.StartKey,
                original.Revision, confirmed, bounds);
            // Recover-only, carrying the journal's body, pending command and History floor, so the
            // first History pass must reconcile those before any new command.
            var observation = new CrossroadsD1GoogleStartObservation(
                currentSession, owner, reader, account, original.StartKey,
                original.Revision, bounds, true, AdmissionFor(currentSession, capability),
                headlessAdmission, codecs)
                {
                    journal = journal, durableOperation = journal.RequireOriginal(original),
                    retainedOriginalRequest = original.CopyStartBody(),
                    coldPending = original.Pending,
                    unreconciledHistory = original.HistoryFloor
                };
            observation.economicTransport = capability.ForObservation(observation.RequireTransportOwner);
            return observation;
        }

        internal Guid? ReadPendingEconomicCommandKey()
        {
            lock (gate)
            {
                RequireCurrentSession();
                RequireIdleAuthenticatedObservation();
                return authenticatedPending?.Key;
            }
        }

        /// <summary>
        /// Re-reads the capability for a Start not yet sent. The capture flag keeps other work out
        /// during the await, and the new capability must describe the same profile, version and
        /// unit selection.
        /// </summary>
        internal async Task RefreshEconomicStartAdmissionAsync(
            AlphaGoogleApiClient.RequireEconomicPin authority,
            CancellationToken token)
        {
            lock (gate)
            {
                RequireCurrentSession();
                RequireIdleAuthenticatedObservation();
                if (headlessAdmission != null || economicTransport == null || recoverOnly
                    || retainedOriginalRequest != null || authenticatedOpening != null)
                    throw new InvalidOperationException(
                        "Only an unsent economic Start can refresh its admission.");
                authenticatedCaptureInFlight = true;
            }
            try
            {
                var capability = await session.ReadEconomicFormationAsync(
                    observationOwner, requestKey, authority, null, token)
                    .ConfigureAwait(false);
                lock (gate)
                {
                    token.ThrowIfCancellationRequested();
                    RequireCurrentSession();
                    var original = economicTransport.OriginalFormation;
                    if (capability.ProfileSha256 != reader.ProfileSha256
                        || capability.OriginalFormation.Version != formationVersion
                        || !capability.OriginalFormation.Selection
                            .SequenceEqual(original.Selection))
                        throw new InvalidOperationException(
                            "The formation changed. Prepare a new Start for the confirmed revision.");
                    economicTransport = capability.ForObservation(RequireTransportOwner);
                }
            }
            finally
            {
                // Cleared in finally so a failed or cancelled refresh leaves the observation idle
                // again.
                lock (gate) authenticatedCaptureInFlight = false;
            }
        }

        /// <summary>
        /// Reads a capability for a new owner, presenting the current transport, then hands the
        /// original Start to a new observation and supersedes this one.
        /// </summary>
        internal async Task<CrossroadsD1GoogleStartObservation> RecoverEconomicTransportAsync(
            AlphaGoogleQaSession currentSession,
            AlphaGoogleQaProfile currentProfile,
            AlphaGoogleApiClient.RequireEconomicPin authority,
            CancellationToken token)
        {
            if (currentSession == null || currentProfile == null) throw new ArgumentNullException();
            lock (gate)
            {
                // Transfer is refused while a new write may still be undone, since whether its
                // reservation stands is not yet settled.
                if (headlessAdmission != null || superseded || NewWriteIsReversible
                    || economicTransport == null || retainedOriginalRequest == null)
                    throw new InvalidOperationException("There is no transferable economic Start.");
            }
            var capability = await currentSession.ReadEconomicFormationAsync(
                currentProfile.ObservationOwner, requestKey, authority, economicTransport, token)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return PrepareOpeningRecovery(currentSession, currentProfile,
                AdmissionFor(currentSession, capability), capability);
        }

        /// <summary>
        /// True while a write exists whose send has not begun.
        /// </summary>
        private bool NewWriteIsReversible => activeNewWrite != null && !activeNewWrite.EnteredSend;

        /// <summary>
        /// Clears activeNewWrite when it is this attempt and reports whether the attempt can be
        /// undone: never sent and not transferred.
        /// </summary>
        private bool ReleaseIfUnsent(CrossroadsD1WriteDispatch attempt)
        {
            if (attempt == null || activeNewWrite != attempt) return false;
            activeNewWrite = null;
            return !superseded && !attempt.EnteredSend;
        }

        /// <summary>
        /// Returns the published reward only when it belongs to the current terminal head.
        /// </summary>
        internal CrossroadsD1RewardReceipt ReadAuthenticatedEconomicReceipt()
        {
            lock (gate)
            {
                RequireIdleAuthenticatedObservation();
                var terminal = RequireEconomicTerminal();
                if (terminal != rewardHead)
                    throw new InvalidOperationException("Recover the original terminal reward.");
                return retainedEconomicReceipt;
            }
        }

        /// <summary>
        /// Without codecs the arena is returned unchanged; with codecs the caller must pass the
        /// bundle's own arena, and the profile's arena is returned instead.
        /// </summary>
        internal CrossroadsD1VerifiedContent PresentationContent(
            CrossroadsD1VerifiedContent original)
        {
            if (verifiedCodecs == null) return original;
            if (!ReferenceEquals(original, verifiedCodecs.Arena))
                throw new InvalidOperationException("Wrong presentation source.");
            return verifiedCodecs.ArenaFor(reader.ProfileSha256);
        }

        /// <summary>
        /// One listed profile resolves through the arena alone; any other needs a codec bundle that
        /// supports the profile with the matching arena, and also uses the frame's witnesses.
        /// </summary>
        internal IReadOnlyList<(string Owner, string UnitIdentity, string ActionId)>
            ResolvePublicPresentation(AuthenticatedPresentationFrame frame,
                CrossroadsD1VerifiedContent arena)
        {
            if (!IsCurrentAuthenticatedPresentationFrame(frame))
                throw new InvalidOperationException("The presentation frame is not current.");
            if (reader.ProfileSha256
                == "A0069C4129D01ABBEFACE31763A44BBD9667B07DC59EE23E1BC58E3A4DA456CB")
                return arena.ResolvePresentationIdentities(
                    frame.Bindings, frame.CapturedUnits);
            if (verifiedCodecs == null
                || !verifiedCodecs.Supports(reader.ProfileSha256)
                || !ReferenceEquals(
                    arena, verifiedCodecs.ArenaFor(reader.ProfileSha256)))
                throw new InvalidOperationException(
                    "The authenticated P2 presentation library is unavailable.");
            return verifiedCodecs.ResolvePresentation(
                reader.ProfileSha256, frame.Bindings,
                frame.CapturedUnits, frame.CapturedWitnesses);
        }

        /// <summary>
        /// Like ResolvePublicPresentation but reports failure as false; codec lookups also need
        /// exactly five captured witnesses.
        /// </summary>
        internal bool TryResolvePublicAbility(
            AuthenticatedPresentationFrame frame,
            CrossroadsD1VerifiedContent arena,
            string abilityId,
            out AbilitySpec ability)
        {
            ability = null;
            if (arena == null || !IsCurrentAuthenticatedPresentationFrame(frame)) return false;
            if (reader.ProfileSha256
                == "A0069C4129D01ABBEFACE31763A44BBD9667B07DC59EE23E1BC58E3A4DA456CB")
                return arena.Snapshot.AbilityCatalog.TryGet(abilityId, out ability);
            if (verifiedCodecs == null
                || !verifiedCodecs.Supports(reader.ProfileSha256)
                || !ReferenceEquals(arena,
                    verifiedCodecs.ArenaFor(reader.ProfileSha256))
                || frame.CapturedWitnesses?.Count != 5) return false;
            return verifiedCodecs.TryGetVerifiedAbility(
                reader.ProfileSha256, abilityId, out ability);
        }

        /// <summary>
        /// Returns null for a stale frame or one without a kit snapshot; the frame is rechecked
        /// after the preview is built.
        /// </summary>
        internal CombatState CreateVerifiedKitPreview(
            AuthenticatedPresentationFrame frame)
        {
            lock (gate)
            {
                if (frame == null || frame.State.KitSnapshot == null
                    || !IsCurrentAuthenticatedPresentationFrame(frame)) return null;
                var state = authenticatedHead.CreateKitPreviewState();
                if (!IsCurrentAuthenticatedPresentationFrame(frame))
                    throw new InvalidOperationException(
                        "The kit preview owner changed.");
                return state;
            }
        }

        /// <summary>
        /// Floor 0 means no wind gate; otherwise the stored wind admission must clear that floor.
        /// </summary>
        private bool WindAutomationLive
        {
            get
            {
                var floor = AlphaWindCampaign.FloorForProfile(reader.ProfileSha256);
                return floor == 0 || windAutomationAdmission?.IsWindCleared(floor) == true;
            }
        }

        /// <summary>
        /// Each await is followed by a frame and cancellation check, so an admission read for an
        /// outdated frame is discarded rather than stored.
        /// </summary>
        internal async Task<bool> ReadAutomationUnlockAsync(
            AuthenticatedPresentationFrame expected, CancellationToken token)
        {
            if (!IsCurrentAuthenticatedPresentationFrame(expected)
                || expected.State.KitSnapshot == null || expected.HasPendingCommand
                || expected.IsCompleted) return false;
            var floor = AlphaWindCampaign.FloorForProfile(reader.ProfileSha256);
            if (floor != 0)
            {
                var admission = await session.ReadPublicD1AdmissionWindAsync(
                    observationOwner, floor, token);
                if (!IsCurrentAuthenticatedPresentationFrame(expected)
                    || token.IsCancellationRequested || !admission.IsWindCleared(floor))
                    return false;
                windAutomationAdmission = admission;
            }
            var access = await session.ReadPublicBattleAutomationAsync(
                observationOwner, token);
            if (!IsCurrentAuthenticatedPresentationFrame(expected)
                || token.IsCancellationRequested) return false;
            automationAccess = access;
            return session.IsCurrentBattleAutomation(observationOwner, access);
        }

        /// <summary>
        /// Automation needs a current, undecided frame with no pending command, a live wind gate
        /// and automation access the session still accepts.
        /// </summary>
        internal bool CanUseAutomation(AuthenticatedPresentationFrame frame) =>
            frame != null && IsCurrentAuthenticatedPresentationFrame(frame)
            && frame.State.KitSnapshot != null && !frame.HasPendingCommand
            && !frame.IsCompleted && WindAutomationLive
            && session.IsCurrentBattleAutomation(observationOwner, automationAccess);

        /// <summary>
        /// True while an own command sent from this frame is in flight, or after it confirmed if
        /// the head is still that command's result and the frame is the one it was sent from.
        /// </summary>
        internal bool IsAwaitingAutomationCommandFrame(
            AuthenticatedPresentationFrame frame)
        {
            lock (gate)
            {
                if (frame == null || !session.IsCurrentBattleAutomation(
                        observationOwner, automationAccess)) return false;
                if (authenticatedBattleInFlight
                    && ReferenceEquals(presentationCapture?.Frame, frame)) return true;
                return authenticatedPending == null
                    && ReferenceEquals(lastOwnFeedbackPredecessor, frame)
                    && lastAuthenticatedOwn != null
                    && ReferenceEquals(authenticatedHead, lastAuthenticatedOwn);
            }
        }

        /// <summary>
        /// Returns a delegate that admits only the exact session, owner, account, start key and
        /// formation version captured in capability, answering with its profile hash.
        /// </summary>
        private static EconomicAdmission AdmissionFor(
            AlphaGoogleQaSession expectedSession,
            AlphaGoogleApiClient.EconomicCapability capability)
        {
            return (current, owner, accountId, start, version) =>
            {
                if (!ReferenceEquals(expectedSession, current)
                    || !ReferenceEquals(owner, capability.Owner)
                    || accountId != capability.Account
                    || start != capability.StartKey
                    || version != capability.OriginalFormation.Version)
                    throw new InvalidOperationException(
                        "The economic formation capture changed.");
                return capability.ProfileSha256;
            };
        }

        /// <summary>
        /// Owner check handed to the capability; it throws after transfer.
        /// </summary>
        private void RequireTransportOwner()
        {
            lock (gate)
            {
                if (superseded)
                    throw new InvalidOperationException(
                        "The economic observation was transferred.");
            }
        }

        /// <summary>
        /// Resolves the selected units from the collection pages, builds the matching reader and
        /// records the slots; units in pages but not selected are ignored.
        /// </summary>
        private static CrossroadsD1GoogleStartObservation PrepareObservation(
            AlphaGoogleQaSession session,
            Guid originalKey,
            AlphaQaFormationSnapshot saved,
            IReadOnlyList<AlphaGoogleQaProfile> collectionPages,
            CrossroadsD1VerifiedContent verifiedContent,
            F02ParseBudget bounds,
            EconomicAdmission admission,
            GoogleQaEconomicBattleBinding.PublicD1HeadlessAdmission headlessAdmission = null,
            GoogleQaEconomicBattleBinding.PublicD1CodecBundle codecs = null)
        {
            // A codec bundle requires an admission delegate and its own arena.
            if (codecs != null &&
                (!ReferenceEquals(codecs.Arena, verifiedContent) || admission == null))
                throw new InvalidOperationException(
                    "P2 requires authenticated pinned content.");
            if (session == null || saved == null || collectionPages == null ||
                verifiedContent == null)
                throw new ArgumentException(
                    "The original Google session, confirmed formation, collection and pinned content are required.");
            var owner = saved.ObservationOwner;
            // Throws unless the owner is current; the result is the account every collection page
            // must belong to.
            var account = session.RequireCurrentD1Observation(owner);
            if (saved.Version <= 0 || saved.Selection.Count != 5 || originalKey == Guid.Empty)
                throw new InvalidOperationException(
                    "Crossroads requires five confirmed units and the original request key.");
            var selectedBySlot = new Dictionary<Guid, int>();
            // Dictionary.Add throws on a repeated instance id, so one unit cannot fill two slots.
            foreach (var slot in saved.Selection) selectedBySlot.Add(slot.UnitInstanceId, slot.SlotIndex);
            var confirmed = new List<CrossroadsD1KitResolution.ConfirmedUnit>(5);
            var captured = new HashSet<Guid>();
            foreach (var page in collectionPages)
            {
                if (page == null || page.AccountId != account || page.ObservationOwner != owner)
                    throw new InvalidOperationException(
                        "The collection page belongs to another Google session.");
                foreach (var unit in page.OwnedUnits)
                    if (selectedBySlot.TryGetValue(unit.InstanceId, out var slot))
                    {
                        // A selected instance seen in two pages throws rather than being confirmed
                        // twice.
                        if (!captured.Add(unit.InstanceId))
                            throw new InvalidOperationException(
                                "A selected instance appears more than once in the supplied pages.");
                        confirmed.Add(new CrossroadsD1KitResolution.ConfirmedUnit(
                            slot, unit.InstanceId, unit.DefinitionId, unit.DefinitionRevision));
                    }
            }
            // With admission, the delegate chooses the profile and the economic reader is built;
            // otherwise a plain reader over the verified content is used.
            var created = admission != null
                ? CreateAdmittedEconomicReader(codecs ?? headlessAdmission?.Codecs, verifiedContent,
                    admission(session, owner, account, originalKey, saved.Version), account,
                    originalKey, saved.Version, confirmed, bounds)
                : new CrossroadsD1StartReader(
                    "QA", account, originalKey, saved.Version,
                    confirmed, verifiedContent.Catalog, verifiedContent.Identity,
                    verifiedContent.Snapshot, bounds);
            // Rechecked after the reader is built, since the admission delegate ran in between.
            if (session.RequireCurrentD1Observation(owner) != account)
                throw new InvalidOperationException(
                    "The confirmed formation owner changed.");
            // Slots are sorted by slot index, so slot 0 comes first regardless of page order.
            return new CrossroadsD1GoogleStartObservation(session, owner, created,
                account, originalKey, saved.Version, bounds, false, admission,
                headlessAdmission, codecs)
            { capturedSlots = confirmed.OrderBy(unit => unit.Slot).Select(unit =>
                new AlphaCrossroadsD1OperationJournal.Slot(unit.InstanceId,
                    unit.DefinitionId, unit.Revision)).ToArray() };
        }

        /// <summary>
        /// Uses the codec bundle's reader when present, else an economic reader over the arena's
        /// catalog, identity and snapshot.
        /// </summary>
        private static CrossroadsD1StartReader CreateAdmittedEconomicReader(
            GoogleQaEconomicBattleBinding.PublicD1CodecBundle codecs,
            CrossroadsD1VerifiedContent arena, string profile, Guid account, Guid key,
            long version,
            IReadOnlyList<CrossroadsD1KitResolution.ConfirmedUnit> confirmed,
            F02ParseBudget bounds)
        {
            return codecs != null
                ? codecs.CreateReader(profile, account, key,
                    version, confirmed, bounds)
                : CrossroadsD1StartReader.ForEconomicProfile(profile,
                    "QA", account, key,
                    version, confirmed, arena.Catalog, arena.Identity,
                    arena.Snapshot, bounds);
        }

        /// <summary>
        /// No-op without a headless admission.
        /// </summary>
        private void RequireHeadlessAdmission(
            AlphaGoogleApiClient.EconomicAction action, Guid operation, Guid? battle)
        {
            if (headlessAdmission != null)
                headlessAdmission.RequireAction(action, operation, battle, default);
        }

        /// <summary>
        /// Recovery order: Recover the opening with the retained body, bind the head once, replay
        /// History, then capture a frame that must hold the same state object.
        /// </summary>
        internal async Task<AuthenticatedPresentationFrame> RestoreEconomicFrameAsync(
            int maximumRoots, F02ParseBudget pageBudget, int maximumBundlesPerPage,
            int maximumReceiptBytes, int maximumHistoryBundles, int maximumPages,
            int maximumTotalBytes, CancellationToken token)
        {
            byte[] originalRequest;
            lock (gate)
            {
                RequireCurrentSession();
                RequireIdleAuthenticatedObservation();
                if (economicTransport == null || !recoverOnly || retainedOriginalRequest == null)
                    throw new InvalidOperationException(
                        "Rebind the original economic observation first.");
                // maximumRoots must lie within 1..MaximumArrayItems and, once bound, equal the
                // retained limit.
                if (maximumRoots <= 0 || maximumRoots > bounds.MaximumArrayItems
                    || (authenticatedRootLimit != 0 && maximumRoots != authenticatedRootLimit))
                    throw new ArgumentOutOfRangeException(nameof(maximumRoots));
                originalRequest = retainedOriginalRequest;
            }
            await CaptureAuthenticatedOpeningAsync(CrossroadsD1RequestKind.Recover,
                originalRequest, token).ConfigureAwait(false);
            lock (gate)
            {
                // Binds only on the first restore; a later restore keeps the existing head.
                if (authenticatedRootLimit == 0) BindAuthenticatedBattle(maximumRoots);
            }
            var state = await CaptureAuthenticatedHistoryAsync(pageBudget,
                maximumBundlesPerPage, maximumReceiptBytes, maximumHistoryBundles,
                maximumPages, maximumTotalBytes, token).ConfigureAwait(false);
            var frame = CaptureAuthenticatedPresentationFrame();
            if (!ReferenceEquals(frame.State, state))
                throw new InvalidOperationException(
                    "The recovered battle changed before presentation.");
            return frame;
        }

        /// <summary>
        /// Sends Start or Recover with the original body, verifies the reply against the anchor
        /// opening and battle, binds the journal record and publishes the authenticated opening.
        /// </summary>
        internal async Task<CrossroadsD1StartReader.Opening> CaptureAuthenticatedOpeningAsync(
            CrossroadsD1RequestKind kind,
            byte[] originalRequest,
            CancellationToken cancellationToken)
        {
            // An economic observation without transport fails before anything is reserved.
            RequireTransportMode();
            CrossroadsD1WriteDispatch transportAttempt = null;
            byte[] captured = null;
            var reserving = false;
            try
            {
                CrossroadsD1StartReader.Opening anchor;
                Task<CrossroadsD1TransportReply> sent;
                lock (gate)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    RequireCurrentSession();
                    RequireIdleAuthenticatedObservation();
                    if (kind != CrossroadsD1RequestKind.Start && kind != CrossroadsD1RequestKind.Recover)
                        throw new ArgumentException("An explicit Start or Recover is required.", nameof(kind));
                    if (kind == CrossroadsD1RequestKind.Start &&
                        (recoverOnly || retainedOriginalRequest != null))
                        throw new InvalidOperationException(
                            "Use explicit recovery for the original Start request.");
                    // The body must be 1..min(MaximumInputBytes, 1 MiB) bytes; with
                    // MaximumInputBytes 4096, a 5000-byte body is refused.
                    if (originalRequest == null || originalRequest.Length == 0 || originalRequest.Length >
                        Math.Min(bounds.MaximumInputBytes, 1024 * 1024))
                        throw new ArgumentException("Invalid original Start request.", nameof(originalRequest));
                    // A clone, so later changes to the caller's array cannot alter what is
                    // retained or sent.
                    captured = (byte[])originalRequest.Clone();
                    authenticatedCaptureInFlight = reserving = true;
                    if (retainedOriginalRequest == null)
                    {
                        // An economic Start body is {profileSha256, expectedFormationVersion},
                        // which its transport checks itself (EconomicCapability.CheckStartBody).
                        if (economicTransport == null) ValidateOriginalRequest(captured);
                        // A journaled observation can open only with Start, and it reserves before
                        // any send.
                        if (journal != null)
                        {
                            if (kind != CrossroadsD1RequestKind.Start)
                                throw new InvalidOperationException(
                                    "Recover the retained original request.");
                            // Admission is checked before reserving, so a refused write leaves no
                            // journal record.
                            CheckPublicWriteAdmission(
                                AlphaGoogleApiClient.EconomicAction.Start, requestKey, null);
                            cancellationToken.ThrowIfCancellationRequested();
                            // Reservation is both the first durable write and the
                            // admission proof. No request is emitted unless marking
                            // this immutable operation "pending" reported success.
                            if (retryReservedStart != null)
                            {
                                // On a retry the reserved record must still be unbound, not
                                // pending, for this key and with the same bytes.
                                durableOperation = journal.RequireOriginal(retryReservedStart);
                                if (durableOperation.Battle != Guid.Empty
                                    || durableOperation.Pending != null
                                    || durableOperation.StartKey != requestKey
                                    || !captured.SequenceEqual(
                                        durableOperation.CopyStartBody()))
                                    throw new InvalidOperationException(
                                        "The retained Start changed before its explicit retry.");
                            }
                            else durableOperation = settledPredecessor == null
                                ? journal.Reserve(account, requestKey, reader.ProfileSha256,
                                    formationVersion, capturedSlots, captured)
                                : journal.ArchiveAndReserve(settledPredecessor, requestKey,
                                    reader.ProfileSha256, formationVersion, capturedSlots, captured,
                                    predecessorExpiry.Target, predecessorExpiry.ExpiredAt);
                        }
                        // Only a transport Start gets a dispatch; its EnteredSend decides in
                        // finally whether the reservation can be undone.
                        if (kind == CrossroadsD1RequestKind.Start && economicTransport != null)
                            activeNewWrite = transportAttempt = new CrossroadsD1WriteDispatch();
                        // Retained before the send, so a later Recover must resend exactly these
                        // bytes.
                        retainedOriginalRequest = captured;
                    }
                    else if (!captured.SequenceEqual(retainedOriginalRequest))
                        throw new InvalidOperationException(
                            "Recover requires the retained original Start request.");
                    // Recover anchors on the opening already seen, by this instance or its
                    // predecessor; Start has no anchor.
                    anchor = kind == CrossroadsD1RequestKind.Recover
                        ? authenticatedOpening ?? recoveryEvidence
                        : null;
                    var anchorReceipt = anchor == null ? null :
                        CrossroadsD1Frames.Digest(anchor.ContextFrame.ToArray());
                    // Once the journal has bound a battle, its stored context is the anchor value
                    // sent, replacing the opening's digest.
                    if (journal != null)
                    {
                        durableOperation = journal.RequireOriginal(durableOperation);
                        if (durableOperation.Battle != Guid.Empty)
                            anchorReceipt = durableOperation.Context;
                    }
                    // The send task starts under the lock, right after the reservation, but is
                    // awaited outside it.
                    sent = session.SendD1Async(observationOwner, kind,
                        requestKey, null, anchorReceipt, retainedOriginalRequest, cancellationToken,
                        economicTransport, transportAttempt);
                }
                var reply = await sent.ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // The expected battle comes from the anchor, replaced by the journal's bound
                // battle when that is nonzero.
                var acceptedBattle = anchor?.Entities.Identity.BattleId;
                var durableBattle = durableOperation?.Battle;
                if (durableBattle is Guid currentBattle && currentBattle != Guid.Empty)
                    acceptedBattle = currentBattle;
                var opening = reader.Read(reply.CopyBody(), acceptedBattle, anchor,
                    reply.ContextSha256);
                lock (gate)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    RequireCurrentSession();
                    // Headless admission is checked again for the same action once the reply is
                    // in.
                    RequireHeadlessAdmission(kind == CrossroadsD1RequestKind.Start
                        ? AlphaGoogleApiClient.EconomicAction.Start
                        : AlphaGoogleApiClient.EconomicAction.RecoverStart,
                        requestKey, null);
                    // With a local head already bound, the authenticated opening must have the
                    // same body as the local one.
                    if (localHead != null) RequireSameOpening(previousLocal, opening);
                    // Records battle, context and receipt in the journal before the opening is
                    // published.
                    if (journal != null)
                        durableOperation = journal.BindOpening(durableOperation,
                            opening.Entities.Identity.BattleId, reply.ContextSha256,
                            reply.ReceiptSha256);
                    // Drops any pending own-command feedback, since the opening starts a new
                    // presentation.
                    lastOwnFeedbackPredecessor = null;
                    authenticatedOpening = opening;
                    authenticatedOpeningReceipt = reply.ReceiptSha256;
                    return opening;
                }
            }
            finally
            {
                // If the Start never entered the send and the retained body is still this capture,
                // it is undone: without a journal the body is dropped so Start may be tried again;
                // with a journal and an admission the record is cancelled through the session's
                // reservation release.
                lock (gate)
                {
                    try
                    {
                        if (ReleaseIfUnsent(transportAttempt) && retainedOriginalRequest == captured)
                            if (journal == null) retainedOriginalRequest = null;
                            else if (beforePublicReservation != null || headlessAdmission != null)
                                session.ReleaseOwnedD1Reservation(observationOwner, () =>
                                {
                                    journal.CancelUndispatchedStart(durableOperation,
                                        settledPredecessor, transportAttempt,
                                        predecessorExpiry.Target, predecessorExpiry.ExpiredAt);
                                    durableOperation = null;
                                    retainedOriginalRequest = null;
                                });
                    }
                    finally
                    {
                        // The capture flag is cleared only by the call that set it.
                        if (reserving) authenticatedCaptureInFlight = false;
                    }
                }
            }
        }

        /// <summary>
        /// Only checks that knownAbilityCatalogRootCount lies within 0..MaximumArrayItems; the rest
        /// is left to the reader.
        /// </summary>
        private void ValidateOriginalRequest(byte[] captured)
        {
            F02ClientJson.Read(captured, bounds, body =>
            {
                var rootLimit = F02ClientWire.Int(body["knownAbilityCatalogRootCount"]);
                if (rootLimit < 0 || rootLimit > bounds.MaximumArrayItems)
                    throw new FormatException("Unsupported known ability root limit.");
            }, _ => 0);
        }

        /// <summary>
        /// The original economic Start body: the profile this observation reads and the formation
        /// version it captured, both as strings, e.g.
        /// {"profileSha256":"0803…5150","expectedFormationVersion":"12"}.
        /// </summary>
        internal byte[] CreateEconomicStartRequest() =>
            System.Text.Encoding.UTF8.GetBytes("{\"profileSha256\":\"" + reader.ProfileSha256 +
                "\",\"expectedFormationVersion\":\"" +
                formationVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"}");

        /// <summary>
        /// Transfer for a plain observation: no admission and no transport.
        /// </summary>
        internal CrossroadsD1GoogleStartObservation PrepareAuthenticatedOpeningRecovery(
            AlphaGoogleQaSession currentSession,
            AlphaGoogleQaProfile currentProfile)
        {
            return PrepareOpeningRecovery(currentSession, currentProfile, null);
        }

        internal CrossroadsD1GoogleStartObservation PrepareEconomicOpeningRecovery(
            AlphaGoogleQaSession currentSession,
            AlphaGoogleQaProfile currentProfile,
            EconomicAdmission admission)
        {
            return PrepareOpeningRecovery(currentSession, currentProfile,
                admission ?? throw new ArgumentNullException(nameof(admission)));
        }

        /// <summary>
        /// Creates the successor for a new owner of the same account, carrying the retained body,
        /// evidence, pending command, receipt and journal state, then supersedes this instance.
        /// </summary>
        private CrossroadsD1GoogleStartObservation PrepareOpeningRecovery(
            AlphaGoogleQaSession currentSession,
            AlphaGoogleQaProfile currentProfile,
            EconomicAdmission admission,
            AlphaGoogleApiClient.EconomicCapability capability = null)
        {
            if (currentSession == null || currentProfile == null)
                throw new ArgumentException(
                    "Recovery requires the current Google session and profile.");
            lock (gate)
            {
                // Refused for headless instances, during a reversible write or a nested admission
                // check, without a retained body, or when a local head or command exists but no
                // authenticated battle was bound.
                if (headlessAdmission != null || superseded || NewWriteIsReversible
                    || checkingRecoveryAdmission
                    || retainedOriginalRequest == null
                    || (authenticatedRootLimit == 0 && (localHead != null || pending != null)))
                    throw new InvalidOperationException(
                        "The observation has no transferable authenticated request.");
                var owner = currentProfile.ObservationOwner;
                // The new owner must be a different object that the session currently maps to the
                // same account.
                if (ReferenceEquals(owner, observationOwner) || currentProfile.AccountId != account ||
                    currentSession.RequireCurrentD1Observation(owner) != account)
                    throw new InvalidOperationException(
                        "Recovery requires a new current owner of the original account.");
                // Admission and capability must be present exactly when this instance had them.
                if ((admission == null) != (economicAdmission == null)
                    || (capability == null) != (economicTransport == null))
                    throw new InvalidOperationException(
                        "Recovery requires current admission to the original profile.");
                // Snapshot of the head evidence, compared after the delegate returns to detect any
                // change it caused.
                var expectedEvidence = (object)authenticatedHead ?? predecessorEvidence;
                if (admission != null)
                {
                    checkingRecoveryAdmission = true;
                    try
                    {
                        if (admission(currentSession, owner, account, requestKey,
                                formationVersion) != reader.ProfileSha256)
                            throw new InvalidOperationException(
                                "The new session lacks economic admission.");
                    }
                    finally { checkingRecoveryAdmission = false; }
                    // The delegate runs while the lock is held, so transfer state, evidence and
                    // owner currency are rechecked after it returns.
                    if (superseded || !ReferenceEquals(expectedEvidence,
                            (object)authenticatedHead ?? predecessorEvidence)
                        || currentSession.RequireCurrentD1Observation(owner) != account)
                        throw new InvalidOperationException(
                            "The recovery observation changed during admission.");
                }
                // Authenticated heads travel as predecessorEvidence and openings as
                // recoveryEvidence; the successor must capture its own opening and pass History
                // before using them.
                var transferred = new CrossroadsD1GoogleStartObservation(currentSession, owner,
                    reader, account, requestKey, formationVersion, bounds, true, admission,
                    null, verifiedCodecs)
                    { retainedOriginalRequest = (byte[])retainedOriginalRequest.Clone(),
                      recoveryEvidence = authenticatedOpening ?? recoveryEvidence,
                      predecessorEvidence = authenticatedHead ?? predecessorEvidence,
                      authenticatedHeadReceipt = authenticatedHeadReceipt,
                      retainedEconomicReceipt = retainedEconomicReceipt,
                      authenticatedPending = authenticatedPending,
                      lastAuthenticatedOwn = lastAuthenticatedOwn,
                      authenticatedRootLimit = authenticatedRootLimit,
                      journal = journal, durableOperation = durableOperation,
                      coldPending = coldPending, unreconciledHistory = unreconciledHistory };
                if (currentSession.RequireCurrentD1Observation(owner) != account)
                    throw new InvalidOperationException("The recovery owner changed.");
                if (capability != null)
                    transferred.economicTransport = capability.ForObservation(
                        transferred.RequireTransportOwner);
                // Set only after every check, so a failed transfer leaves this instance usable.
                superseded = true;
                return transferred;
            }
        }

        /// <summary>
        /// Builds the authenticated head from this instance's opening at maximumRoots; idempotent
        /// once bound.
        /// </summary>
        internal F02State BindAuthenticatedBattle(int maximumRoots)
        {
            lock (gate)
            {
                RequireCurrentSession();
                RequireIdleAuthenticatedObservation();
                if (authenticatedRootLimit != 0 && maximumRoots != authenticatedRootLimit)
                    throw new InvalidOperationException("The retained authenticated root budget differs.");
                if (authenticatedHead != null) return authenticatedHead.State;
                // A carried head beyond version 0 needs History, since the opening alone cannot
                // prove it.
                if (predecessorEvidence != null && predecessorEvidence.Version != 0)
                    throw new InvalidOperationException(
                        "Authenticate History before binding a retained predecessor.");
                var bound = CreateAuthenticatedOpeningHead(maximumRoots);
                // A carried version-0 head is accepted only when its receipt equals this opening's
                // receipt.
                if (predecessorEvidence != null
                    && authenticatedHeadReceipt != authenticatedOpeningReceipt)
                    throw new InvalidOperationException(
                        "The authenticated opening does not match the retained predecessor.");
                // A command pending on the old head is re-retained on the new head object with the
                // same bytes and key.
                var previousPending = authenticatedPending;
                var retained = previousPending == null ? null :
                    bound.RetainOriginal(previousPending.Bytes.ToArray(), previousPending.Key);
                RequireCurrentSession();
                authenticatedPending = retained;
                authenticatedRootLimit = maximumRoots;
                authenticatedHead = bound;
                authenticatedHeadReceipt = authenticatedOpeningReceipt;
                predecessorEvidence = null;
                return bound.State;
            }
        }

        /// <summary>
        /// For admitted observations without a transport: reads the reward attachment through
        /// readAttachment and publishes it onto the same completed head.
        /// </summary>
        internal async Task<CrossroadsD1RewardReceipt> ObserveEconomicAttachmentAsync(
            Func<CancellationToken, Task<(byte[] Bytes, int Length, string Sha256)>> readAttachment,
            CancellationToken cancellationToken)
        {
            if (economicTransport != null)
                throw new InvalidOperationException(
                    "The bound observation uses only the authenticated reply attachment.");
            if (readAttachment == null) throw new ArgumentNullException(nameof(readAttachment));
            // Private token identifying this call's reservation in economicReadInFlight.
            var reservation = new object();
            CrossroadsD1StartReader.CommandHead head;
            lock (gate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                RequireIdleAuthenticatedObservation();
                head = RequireEconomicTerminal();
                economicReadInFlight = reservation;
            }
            try
            {
                // Admission is asked outside the lock; the terminal head is rechecked around it
                // before anything is published.
                RequireEconomicAdmission();
                Task<(byte[] Bytes, int Length, string Sha256)> read;
                lock (gate)
                {
                    RequireSameTerminal(head, cancellationToken);
                    // The read starts under the lock, so it begins only while the terminal is
                    // unchanged.
                    read = readAttachment(cancellationToken);
                }
                var raw = await read.ConfigureAwait(false);
                lock (gate) RequireSameTerminal(head, cancellationToken);
                RequireEconomicAdmission();
                lock (gate)
                {
                    // Publish only onto the same unpublished terminal the
                    // economic request owned.
                    RequireSameTerminal(head, cancellationToken);
                    // Verified against the head, profile and any previously retained receipt
                    // before replacing it.
                    var receipt = head.ReadEconomicAttachment(
                        raw.Bytes, raw.Length, raw.Sha256, reader.ProfileSha256,
                        retainedEconomicReceipt);
                    RequireCurrentSession();
                    retainedEconomicReceipt = receipt;
                    return receipt;
                }
            }
            finally
            {
                // Cleared only if the token is still this call's.
                lock (gate) if (ReferenceEquals(economicReadInFlight, reservation))
                    economicReadInFlight = null;
            }
        }

        /// <summary>
        /// Throws unless the delegate returns this profile for the current owner.
        /// </summary>
        private void RequireEconomicAdmission()
        {
            if (economicAdmission(session, observationOwner, account, requestKey,
                    formationVersion) != reader.ProfileSha256)
                throw new InvalidOperationException(
                    "The current session needs economic admission.");
        }

        private void RequireSameTerminal(CrossroadsD1StartReader.CommandHead expected, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(expected, RequireEconomicTerminal()))
                throw new InvalidOperationException("The terminal observation changed.");
        }

        /// <summary>
        /// The terminal head must be bound from this instance's opening, with no carried evidence
        /// or pending command, and its state completed.
        /// </summary>
        private CrossroadsD1StartReader.CommandHead RequireEconomicTerminal()
        {
            RequireCurrentSession();
            if (economicAdmission == null)
                throw new InvalidOperationException("The current session needs economic admission.");
            var head = RequireAuthenticatedHead();
            if (authenticatedOpening == null || predecessorEvidence != null || authenticatedPending != null || !head.State.Completed)
                throw new InvalidOperationException("Recover the authenticated terminal before observing its receipt.");
            return head;
        }

        internal F02State ReadAuthenticatedBattle()
        {
            lock (gate)
            {
                RequireCurrentSession();
                return RequireAuthenticatedHead().State;
            }
        }

        /// <summary>
        /// Captures every input needed by the AppHost's first authenticated battle
        /// render atomically under the observation owner. Resolvers then receive an
        /// immutable value and never need to reach back into something already moved
        /// to Unity's main thread.
        /// </summary>
        internal sealed class AuthenticatedPresentationFrame
        {
            internal Guid BattleId { get; }
            internal string ContextSha256 { get; }
            internal long StateVersion { get; }
            internal F02State State { get; }
            internal IReadOnlyList<F02Binding> Bindings { get; }
            internal IReadOnlyList<CrossroadsD1KitResolution.Binding> CapturedUnits { get; }
            internal IReadOnlyList<CrossroadsD1P2Library.Witness> CapturedWitnesses { get; }
            internal bool HasPendingCommand { get; }
            internal bool IsCompleted => State.Completed;

            /// <summary>
            /// Takes identity and state from the head and bindings, units and witnesses from the
            /// opening.
            /// </summary>
            internal AuthenticatedPresentationFrame(
                CrossroadsD1StartReader.Opening opening,
                CrossroadsD1StartReader.CommandHead head,
                bool hasPendingCommand)
            {
                BattleId = head.Battle;
                ContextSha256 = head.ContextSha256;
                StateVersion = head.Version;
                State = head.State;
                Bindings = opening.Entities.Bindings;
                CapturedUnits = opening.CapturedUnits;
                CapturedWitnesses = opening.CapturedWitnesses;
                HasPendingCommand = hasPendingCommand;
            }
        }

        /// <summary>
        /// Keeps the inputs a frame was made from, so Matches can tell by reference whether the
        /// frame is still current.
        /// </summary>
        private sealed class PresentationCapture
        {
            private readonly CrossroadsD1StartReader.Opening opening;
            private readonly CrossroadsD1StartReader.CommandHead head;
            private readonly CrossroadsD1StartReader.CommandHead.OriginalCommand pending;
            internal AuthenticatedPresentationFrame Frame { get; }

            internal PresentationCapture(
                CrossroadsD1StartReader.Opening opening,
                CrossroadsD1StartReader.CommandHead head,
                CrossroadsD1StartReader.CommandHead.OriginalCommand pending)
            {
                this.opening = opening;
                this.head = head;
                this.pending = pending;
                Frame = new AuthenticatedPresentationFrame(opening, head, pending != null);
            }

            internal bool Matches(
                CrossroadsD1StartReader.Opening currentOpening,
                CrossroadsD1StartReader.CommandHead currentHead,
                CrossroadsD1StartReader.CommandHead.OriginalCommand currentPending) =>
                ReferenceEquals(opening, currentOpening) && ReferenceEquals(head, currentHead)
                && ReferenceEquals(pending, currentPending);
        }

        /// <summary>
        /// Evidence that a start key's battle expired at a given History target, handed from the
        /// expired observation to its successor.
        /// </summary>
        internal sealed class ExpiryRotationProof
        {
            private readonly CrossroadsD1HistoryTarget target;
            private readonly string timestamp;

            internal ExpiryRotationProof(Guid startKey,
                CrossroadsD1HistoryTarget target, string timestamp)
            {
                StartKey = startKey;
                this.target = target;
                this.timestamp = timestamp;
            }

            internal Guid StartKey { get; }

            /// <summary>
            /// All seven target fields, the start key and the timestamp must match; a null current
            /// target never matches.
            /// </summary>
            internal bool Matches(Guid startKey, CrossroadsD1HistoryTarget current,
                string expiredAt)
            {
                return StartKey == startKey && current != null && timestamp == expiredAt
                    && target.AccountId == current.AccountId
                    && target.Battle == current.Battle
                    && target.ContextSha256 == current.ContextSha256
                    && target.Version == current.Version
                    && target.StateSha256 == current.StateSha256
                    && target.TranscriptSha256 == current.TranscriptSha256
                    && target.ReceiptSha256 == current.ReceiptSha256;
            }
        }

        /// <summary>
        /// Returns the cached frame while opening, head and pending are unchanged, otherwise builds
        /// a new one.
        /// </summary>
        internal CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame
            CaptureAuthenticatedPresentationFrame()
        {
            lock (gate)
            {
                RequireCurrentSession();
                RequireIdleAuthenticatedObservation();
                var opening = authenticatedOpening
                    ?? throw new InvalidOperationException(
                        "Capture an authenticated opening with this session first.");
                var head = RequireAuthenticatedHead();
                if (presentationCapture == null || !presentationCapture.Matches(
                        opening, head, authenticatedPending))
                    presentationCapture = new PresentationCapture(
                        opening, head, authenticatedPending);
                return presentationCapture.Frame;
            }
        }

        /// <summary>
        /// A frame is current only if it is the cached one, still matches the live references, and
        /// the session is current and idle.
        /// </summary>
        internal bool IsCurrentAuthenticatedPresentationFrame(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            lock (gate)
            {
                if (frame == null || presentationCapture == null
                    || !ReferenceEquals(presentationCapture.Frame, frame)
                    || !presentationCapture.Matches(authenticatedOpening,
                        authenticatedHead, authenticatedPending)) return false;
                try
                {
                    RequireCurrentSession();
                    RequireIdleAuthenticatedObservation();
                    return true;
                }
                catch (InvalidOperationException) { return false; }
            }
        }

        /// <summary>
        /// Releases the facts of the last own command once: previous must be the frame it was sent
        /// from, the head must still be its result, and versions must step by one, e.g. 7 to 8.
        /// </summary>
        internal IReadOnlyList<F02Fact> TakeFreshOwnFacts(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame,
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame previous)
        {
            lock (gate)
            {
                if (previous == null || !IsCurrentAuthenticatedPresentationFrame(frame)
                    || !ReferenceEquals(authenticatedHead, lastAuthenticatedOwn)
                    || !ReferenceEquals(previous, lastOwnFeedbackPredecessor)
                    || previous.BattleId != frame.BattleId
                    || previous.ContextSha256 != frame.ContextSha256
                    || previous.StateVersion + 1 != frame.StateVersion)
                    return Array.Empty<F02Fact>();
                lastOwnFeedbackPredecessor = null;
                // Flattens the facts of every root in order.
                return Array.AsReadOnly(lastAuthenticatedOwn.Roots
                    .SelectMany(root => root.Facts).ToArray());
            }
        }

        internal bool IsCurrentPendingCommand(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame,
            Guid originalKey)
        {
            // Empty keys never match; the pending key and the frame must both be current.
            lock (gate) return originalKey != Guid.Empty
                && authenticatedPending?.Key == originalKey
                && IsCurrentAuthenticatedPresentationFrame(frame);
        }

        /// <summary>
        /// New command on the current head; observedState must be that head's state.
        /// </summary>
        internal Task<F02State> CaptureAuthenticatedCommandAsync(
            F02State observedState, Guid key, byte[] originalRequest,
            CancellationToken cancellationToken) =>
            CaptureAuthenticatedCommandReceiptAsync(
                CrossroadsD1RequestKind.Command, observedState, key,
                originalRequest, cancellationToken);

        /// <summary>
        /// Re-asks for the receipt of the pending command, or of the last own confirmed command
        /// when nothing is pending.
        /// </summary>
        internal Task<F02State> RecoverAuthenticatedCommandAsync(Guid key,
            CancellationToken cancellationToken) =>
            CaptureAuthenticatedCommandReceiptAsync(CrossroadsD1RequestKind.RecoverCommand,
                null, key, null, cancellationToken);

        /// <summary>
        /// Resends the unchanged pending command under public write admission.
        /// </summary>
        internal Task<F02State> RetryPendingAuthenticatedCommandAsync(
            Guid key, CancellationToken token) =>
            CaptureAuthenticatedCommandReceiptAsync(CrossroadsD1RequestKind.Command, null,
                key, null, token, true);

        /// <summary>
        /// True when no History floor is open, or when the floor names exactly this head and its
        /// receipt.
        /// </summary>
        private bool RetryHistoryIsAtHead(CrossroadsD1StartReader.CommandHead head)
        {
            var target = unreconciledHistory;
            return target == null || (head != null && target.AccountId == account
                && target.Battle == head.Battle && target.ContextSha256 == head.ContextSha256
                && target.Version == head.Version && target.StateSha256 == head.StateSha256
                && target.TranscriptSha256 == head.Tip
                && target.ReceiptSha256 == authenticatedHeadReceipt);
        }

        /// <summary>
        /// Probe with the same conditions the retry path checks before sending; an admission
        /// refusal reads as false.
        /// </summary>
        internal bool CanRetryPendingAuthenticatedCommand(
            AuthenticatedPresentationFrame frame, Guid key)
        {
            lock (gate)
            {
                if (!IsCurrentAuthenticatedPresentationFrame(frame)
                    || verifiedExpiry.Target != null || frame.IsCompleted
                    || authenticatedPending == null
                    || authenticatedPending.Key != key
                    || !authenticatedPending.BelongsTo(authenticatedHead)
                    || lastAuthenticatedOwn?.MatchedRequest?.Key == key
                    || !RetryHistoryIsAtHead(authenticatedHead)
                    || economicTransport?.RequiresPublicWriteAdmission != true
                    || journal == null) return false;
                try
                {
                    CheckPublicWriteAdmission(
                        AlphaGoogleApiClient.EconomicAction.Command, key,
                        frame.BattleId);
                    return true;
                }
                catch (InvalidOperationException) { return false; }
            }
        }

        /// <summary>
        /// Sends a command or recovers its receipt on the authenticated head, reserving new
        /// commands in the journal first, then applies the reply as a new head, a re-verified
        /// receipt, or a sealed rejection.
        /// </summary>
        private async Task<F02State> CaptureAuthenticatedCommandReceiptAsync(
            CrossroadsD1RequestKind kind,
            F02State observedState, Guid key, byte[] originalRequest,
            CancellationToken cancellationToken, bool retryOriginal = false)
        {
            RequireTransportMode();
            CrossroadsD1StartReader.CommandHead sent = null;
            CrossroadsD1StartReader.CommandHead.OriginalCommand sentPending = null;
            CrossroadsD1WriteDispatch transportAttempt = null;
            var previousFeedback = default(AuthenticatedPresentationFrame);
            var reserved = false;
            try
            {
                CrossroadsD1StartReader.CommandHead liveVerifiedCommand;
                AuthenticatedPresentationFrame sentFrame;
                Task<CrossroadsD1TransportReply> transport;
                lock (gate)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    RequireCurrentSession();
                    RequireIdleAuthenticatedObservation();
                    // Head, current frame and feedback predecessor are captured before the send so
                    // the reply handling and finally can tell whether anything moved.
                    sent = RequireAuthenticatedHead();
                    var currentFrame = presentationCapture?.Frame;
                    sentFrame = IsCurrentAuthenticatedPresentationFrame(currentFrame) ? currentFrame : null;
                    previousFeedback = lastOwnFeedbackPredecessor;
                    authenticatedBattleInFlight = reserved = true;
                    liveVerifiedCommand = null;
                    if (kind == CrossroadsD1RequestKind.Command)
                    {
                        if (retryOriginal)
                        {
                            sentPending = authenticatedPending;
                            // A retry must be this head's pending command, not yet confirmed, with
                            // no expiry and History at head, under public admission with a
                            // journal.
                            if (verifiedExpiry.Target != null || !RetryHistoryIsAtHead(sent)
                                || sentPending == null || sentPending.Key != key
                                || !sentPending.BelongsTo(sent) || sent.State.Completed
                                || lastAuthenticatedOwn?.MatchedRequest?.Key == key
                                || (economicTransport?.RequiresPublicWriteAdmission != true)
                                || journal == null)
                                throw new InvalidOperationException(
                                    "Only the unchanged original pending command may be retried.");
                            CheckPublicWriteAdmission(
                                AlphaGoogleApiClient.EconomicAction.Command, key,
                                sent.Battle);
                        }
                        else
                        {
                            // A new command needs no pending or expiry, no open History floor, the
                            // caller's state to be the head's, and a key that is neither the Start
                            // key nor the last confirmed command's key.
                            if (verifiedExpiry.Target != null || authenticatedPending != null
                                || unreconciledHistory != null || sent.State != observedState
                                || key == requestKey || lastAuthenticatedOwn?.MatchedRequest.Key == key)
                                throw new InvalidOperationException(
                                    "The command observation is stale or its key requires recovery.");
                            sentPending = sent.RetainOriginal(originalRequest, key);
                            if (journal != null)
                            {
                                CheckPublicWriteAdmission(
                                    AlphaGoogleApiClient.EconomicAction.Command, key,
                                    sent.Battle);
                                cancellationToken.ThrowIfCancellationRequested();
                                // The journal stores the head the command was built on, which
                                // later rejections and History must prove.
                                var target = new CrossroadsD1HistoryTarget(account, sent.Battle,
                                    sent.ContextSha256, sent.Version, sent.StateSha256,
                                    sent.Tip, authenticatedHeadReceipt);
                                durableOperation = journal.ReserveCommand(
                                    durableOperation, key, sentPending.Bytes.ToArray(), target);
                            }
                        }
                        if (economicTransport != null)
                            activeNewWrite = transportAttempt = new CrossroadsD1WriteDispatch();
                        // Set before sending, so a failure leaves the command pending unless
                        // finally can undo it.
                        authenticatedPending = sentPending;
                    }
                    else
                    {
                        // Recovery targets the pending command, or when none is pending, the
                        // command of lastAuthenticatedOwn; when the head is that command's result
                        // the reply only re-verifies it.
                        sentPending = authenticatedPending;
                        if (sentPending != null && sent == lastAuthenticatedOwn
                            && lastAuthenticatedOwn.MatchedRequest?.Key == sentPending.Key)
                            liveVerifiedCommand = lastAuthenticatedOwn;
                        if (sentPending == null)
                        {
                            liveVerifiedCommand = lastAuthenticatedOwn;
                            sentPending = liveVerifiedCommand?.MatchedRequest;
                        }
                        if (sentPending == null || sentPending.Key != key)
                            throw new InvalidOperationException("Recovery requires the retained original command.");
                    }
                    // With a journal, the record must still hold this key and a byte-identical
                    // body.
                    if (journal != null)
                    {
                        durableOperation = journal.RequireOriginal(durableOperation);
                        var retained = durableOperation.Pending;
                        if (retained == null || retained.Key != key
                            || !retained.CopyBody().SequenceEqual(sentPending.Bytes))
                            throw new InvalidOperationException("The journal does not retain this command.");
                    }
                    lastOwnFeedbackPredecessor = null;
                    var sentBytes = sentPending.Bytes.ToArray();
                    transport = session.SendD1Async(observationOwner, kind, key,
                        sent.Battle, sent.ContextSha256, sentBytes, cancellationToken,
                        economicTransport, transportAttempt);
                }
                var reply = await transport.ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // A rejection is accepted only for a RecoverCommand of an unconfirmed command and
                // must match the pending command and its journal entry; it then reaches the caller
                // as a VerifiedRejection.
                if (reply.Rejection != null)
                {
                    lock (gate)
                    {
                        RequireCurrentSession();
                        RequireHeadlessAdmission(
                            AlphaGoogleApiClient.EconomicAction.RecoverCommand, key, sent.Battle);
                        if (kind != CrossroadsD1RequestKind.RecoverCommand
                            || liveVerifiedCommand != null)
                            throw new InvalidOperationException(
                                "A sealed rejection requires the original unconfirmed command.");
                        RequireMatchingRejection(reply.Rejection);
                    }
                    throw new VerifiedRejection(reply.Rejection);
                }
                var body = reply.CopyBody();
                var updated = sent;
                // No mutable header, status, length, exception text or receipt trailer
                // has been interpreted. The body is opaque, typed and byte-bounded here.
                if (liveVerifiedCommand == null)
                    updated = sent.InspectOwn(sentPending, body, reply.ReceiptSha256);
                else
                    liveVerifiedCommand.RecoverOwn(sentPending, body, reply.ReceiptSha256);
                lock (gate)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    RequireCurrentSession();
                    RequireHeadlessAdmission(kind == CrossroadsD1RequestKind.RecoverCommand ?
                        AlphaGoogleApiClient.EconomicAction.RecoverCommand :
                        AlphaGoogleApiClient.EconomicAction.Command, key, sent.Battle);
                    // The live head when re-verifying, otherwise the new head.
                    var authoritative = liveVerifiedCommand ?? updated;
                    // Computed before authenticatedHead is replaced, while its receipt still
                    // belongs to sent.
                    var restoredIdentity = RetryHistoryIsAtHead(sent);
                    // Non-terminal replies read any reward with false; only a terminal head reads
                    // it through ReadTransportReward, which requires an attachment.
                    if (!authoritative.State.Completed)
                        reply.Reward?.ReadForVerifiedPageOrCommand(false);
                    if (liveVerifiedCommand == null)
                    {
                        authenticatedHead = updated;
                        authenticatedHeadReceipt = reply.ReceiptSha256;
                        lastAuthenticatedOwn = updated;
                        lastOwnFeedbackPredecessor = sentFrame;
                        if (restoredIdentity)
                            unreconciledHistory = null;
                    }
                    // Published after the head update above, since RetainTransportReward records
                    // authenticatedHead.
                    if (authoritative.State.Completed && economicTransport != null)
                        RetainTransportReward(reply.Reward, authoritative, true);
                    // Confirmation runs after the head is updated.
                    if (journal != null)
                        durableOperation = journal.ConfirmCommand(durableOperation, key);
                    authenticatedPending = null;
                    // A retried command closes the History floor whether or not the head matched
                    // it.
                    if (retryOriginal)
                        unreconciledHistory = null;
                    return updated.State;
                }
            }
            finally
            {
                lock (gate)
                {
                    try
                    {
                        // If the command never entered the send and head and pending are
                        // unchanged, the reservation is undone: directly without a journal, or
                        // with a journal cancel through the session's reservation release when
                        // admission is present.
                        var settled = ReleaseIfUnsent(transportAttempt);
                        if (!retryOriginal && settled
                            && ReferenceEquals(authenticatedHead, sent)
                            && ReferenceEquals(authenticatedPending, sentPending))
                        {
                            if (journal == null)
                            {
                                authenticatedPending = null;
                                lastOwnFeedbackPredecessor = previousFeedback;
                            }
                            else if (beforePublicReservation != null || headlessAdmission != null)
                                session.ReleaseOwnedD1Reservation(observationOwner, () =>
                                {
                                    durableOperation = journal.CancelUndispatchedCommand(
                                        durableOperation, key, transportAttempt);
                                    authenticatedPending = null;
                                    lastOwnFeedbackPredecessor = previousFeedback;
                                });
                        }
                    }
                    finally
                    {
                        if (reserved) authenticatedBattleInFlight = false;
                    }
                }
            }
        }

        /// <summary>
        /// Carries a verified rejection out of the command path to
        /// RecoverAndReconcileEconomicCommandAsync.
        /// </summary>
        private sealed class VerifiedRejection : Exception
        {
            internal VerifiedRejection(CrossroadsD1CommandRejection proof) => Proof = proof;
            internal CrossroadsD1CommandRejection Proof { get; }
        }

        /// <summary>
        /// A rejection must name the pending command, match its fingerprint and request digest, and
        /// prove a predecessor equal both to the current head and to the journal's stored
        /// predecessor.
        /// </summary>
        private void RequireMatchingRejection(CrossroadsD1CommandRejection proof)
        {
            var request = authenticatedPending;
            var retained = durableOperation?.Pending;
            var head = RequireAuthenticatedHead();
            var predecessor = proof.Predecessor;
            var stored = retained?.Predecessor;
            if (economicTransport?.RequiresPublicWriteAdmission != true || journal == null
                || request == null || retained == null
                || request.Key != proof.Command || retained.Key != proof.Command
                || !request.BelongsTo(head)
                || !retained.CopyBody().SequenceEqual(request.Bytes)
                || proof.Fingerprint != request.Fingerprint
                || proof.RequestSha256 != CrossroadsD1Frames.Digest(request.Bytes.ToArray())
                || predecessor.AccountId != account || predecessor.Battle != head.Battle
                || predecessor.ContextSha256 != head.ContextSha256
                || predecessor.Version != head.Version || predecessor.StateSha256 != head.StateSha256
                || predecessor.TranscriptSha256 != head.Tip
                || predecessor.ReceiptSha256 != authenticatedHeadReceipt
                || stored.AccountId != predecessor.AccountId || stored.Battle != predecessor.Battle
                || stored.ContextSha256 != predecessor.ContextSha256
                || stored.Version != predecessor.Version || stored.StateSha256 != predecessor.StateSha256
                || stored.TranscriptSha256 != predecessor.TranscriptSha256
                || stored.ReceiptSha256 != predecessor.ReceiptSha256)
                throw new InvalidOperationException(
                    "The sealed rejection differs from the authenticated original command.");
        }

        /// <summary>
        /// Recovers the command; a verified rejection, or reconcilePositive, is followed by a
        /// History pass before the frame is captured.
        /// </summary>
        internal async Task<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame>
            RecoverAndReconcileEconomicCommandAsync(
                Guid key,
                F02ParseBudget pageBudget,
                int bundlesPerPage,
                int maximumReceiptBytes,
                int maximumHistoryBundles,
                int maximumPages,
                int maximumTotalBytes,
                CancellationToken token,
                bool reconcilePositive = true)
        {
            CrossroadsD1CommandRejection rejection = null;
            F02State state = null;
            try
            {
                state = await RecoverAuthenticatedCommandAsync(key, token)
                    .ConfigureAwait(false);
            }
            catch (VerifiedRejection rejected)
            {
                rejection = rejected.Proof;
            }
            if (rejection != null || reconcilePositive)
                state = await CaptureAuthenticatedHistoryCoreAsync(pageBudget, bundlesPerPage,
                    maximumReceiptBytes, maximumHistoryBundles, maximumPages,
                    maximumTotalBytes, token, rejection).ConfigureAwait(false);
            var frame = CaptureAuthenticatedPresentationFrame();
            if (!ReferenceEquals(frame.State, state))
                throw new InvalidOperationException(
                    "The reconciled battle changed before presentation.");
            return frame;
        }

        internal Task<F02State> CaptureAuthenticatedHistoryAsync(F02ParseBudget pageBudget, int maximumBundlesPerPage,
            int maximumReceiptBytes, int maximumHistoryBundles, int maximumPages, int maximumTotalBytes,
            CancellationToken cancellationToken)
        {
            return CaptureAuthenticatedHistoryCoreAsync(pageBudget, maximumBundlesPerPage,
                maximumReceiptBytes, maximumHistoryBundles, maximumPages, maximumTotalBytes,
                cancellationToken, null);
        }

        /// <summary>
        /// Replays History pages from version 0 to the server's target, proving any carried
        /// predecessor, journal floor, cold command or rejection on the way, then publishes the
        /// resulting head, reward and expiry.
        /// </summary>
        private async Task<F02State> CaptureAuthenticatedHistoryCoreAsync(F02ParseBudget pageBudget, int maximumBundlesPerPage,
            int maximumReceiptBytes, int maximumHistoryBundles, int maximumPages, int maximumTotalBytes,
            CancellationToken cancellationToken, CrossroadsD1CommandRejection rejection)
        {
            RequireTransportMode();
            F02ParseBudget.Require(pageBudget);
            // Bundles per page are capped at min(MaximumArrayItems, 65536) and receipts at 1 MiB;
            // the remaining limits need only be positive.
            if (maximumBundlesPerPage <= 0 || maximumBundlesPerPage > Math.Min(pageBudget.MaximumArrayItems, 65536)
                || maximumReceiptBytes <= 0 || maximumReceiptBytes > 1024 * 1024
                || maximumHistoryBundles <= 0 || maximumPages <= 0 || maximumTotalBytes <= 0)
                throw new ArgumentOutOfRangeException(nameof(pageBudget), "Explicit bounded History limits are required.");
            CrossroadsD1StartReader.CommandHead startHead, currentPredecessor;
            string predecessorReceipt, openingReceipt;
            bool hasVisibleLocalHistory;
            AlphaCrossroadsD1OperationJournal.PendingCommand retainedColdPending;
            CrossroadsD1HistoryTarget floor;
            lock (gate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                RequireCurrentSession();
                RequireIdleAuthenticatedObservation();
                // Carried predecessor evidence means the head must come from History rather than
                // from this instance's replies.
                hasVisibleLocalHistory = predecessorEvidence != null;
                retainedColdPending = coldPending;
                floor = unreconciledHistory;
                if (journal != null)
                    journal.RequireOriginal(durableOperation);
                // A rejection is verified only once the command is bound to a head in this
                // instance.
                if (rejection != null)
                {
                    if (hasVisibleLocalHistory || retainedColdPending != null)
                        throw new InvalidOperationException(
                            "Bind the original pending command before verifying its rejection.");
                    RequireMatchingRejection(rejection);
                }
                else if (authenticatedPending != null && !hasVisibleLocalHistory)
                    throw new InvalidOperationException(
                        "Recover the outstanding command before advancing through History.");
                // Rebuilt from the opening each pass, so History is always replayed from version
                // 0.
                startHead = CreateAuthenticatedOpeningHead(authenticatedRootLimit);
                openingReceipt = authenticatedOpeningReceipt;
                currentPredecessor = predecessorEvidence ?? authenticatedHead ?? startHead;
                predecessorReceipt = authenticatedHeadReceipt ?? openingReceipt;
                lastOwnFeedbackPredecessor = null;
                authenticatedBattleInFlight = true;
            }
            try
            {
                // A version-0 predecessor with the opening receipt needs no History proof; the
                // same holds for a missing or version-0 floor.
                var sawPredecessor = currentPredecessor.Version == 0
                    && predecessorReceipt == openingReceipt;
                var sawFloor = floor == null
                    || (floor.Version == 0 && floor.ReceiptSha256 == openingReceipt);
                // Separate head, advanced only up to the cold command's predecessor.
                var coldHead = retainedColdPending == null ? null : startHead;
                CrossroadsD1HistoryTarget target = null;
                string expiredAt = null;
                var commandSeen = false;
                CrossroadsD1HistoryReader pageReader = null;
                for (var page = 0; page < maximumPages; page++)
                {
                    // Version after which the next page starts; 0 for the first page.
                    var after = pageReader?.NextStateVersion ?? 0L;
                    Task<CrossroadsD1HistoryReply> read;
                    lock (gate)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        RequireCurrentSession();
                        read = session.ReadD1HistoryAsync(observationOwner, startHead.Battle,
                            startHead.ContextSha256, after, target, cancellationToken,
                            economicTransport);
                    }
                    var reply = await read.ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (headlessAdmission != null)
                        lock (gate)
                            RequireHeadlessAdmission(
                                AlphaGoogleApiClient.EconomicAction.History, Guid.Empty,
                                startHead.Battle);
                    // The first reply fixes target and expiry for the whole pass; later pages are
                    // requested against that target.
                    if (target == null)
                    {
                        target = reply.Target;
                        expiredAt = reply.ExpiredAt;
                        // The target may not fall behind the known predecessor or floor, nor
                        // exceed maximumHistoryBundles versions.
                        if (target.Version < currentPredecessor.Version
                            || target.Version > maximumHistoryBundles
                            || (floor != null && target.Version < floor.Version))
                            throw new InvalidOperationException(
                                "The History target differs from the retained head or exceeds its budget.");
                        pageReader = CrossroadsD1HistoryReader.CreateAnchored(startHead,
                            startHead.Battle, startHead.ContextSha256, target.Version,
                            target.StateSha256, target.TranscriptSha256, target.ReceiptSha256,
                            openingReceipt, pageBudget, maximumBundlesPerPage, maximumReceiptBytes);
                    }
                    var body = reply.CopyBody();
                    // The cumulative byte budget shrinks per page; 9000 bytes left and a 4000-byte
                    // page leave 5000.
                    if (body.Length > maximumTotalBytes)
                        throw new InvalidOperationException("The cumulative History byte budget was exceeded.");
                    maximumTotalBytes -= body.Length;
                    pageReader = pageReader.ReadPage(body);
                    // For an expired battle with a cold command, History is searched for that
                    // command so its absence can be proven.
                    Guid? rejectedCommand = rejection != null
                        ? rejection.Command
                        : (expiredAt == null ? null : retainedColdPending?.Key);
                    if (rejectedCommand.HasValue && !commandSeen)
                        commandSeen = HistoryContainsCommand(body, rejectedCommand.Value,
                            pageBudget, maximumBundlesPerPage, maximumReceiptBytes);
                    if (retainedColdPending != null
                        && coldHead.Version < retainedColdPending.Predecessor.Version)
                        coldHead = ReadRetainedHistoryPrefix(body, coldHead,
                            retainedColdPending.Predecessor, pageBudget, maximumBundlesPerPage,
                            maximumReceiptBytes);
                    // When the predecessor version falls in this page's range (after,
                    // NextStateVersion], its receipt is checked against the page bundle.
                    if (currentPredecessor.Version > after
                        && currentPredecessor.Version <= pageReader.NextStateVersion)
                        sawPredecessor = RequireHistoryPrefix(body, currentPredecessor.Version,
                            after, target, predecessorReceipt, pageBudget,
                            maximumBundlesPerPage, maximumReceiptBytes);
                    if (floor != null && floor.Version > after
                        && floor.Version <= pageReader.NextStateVersion)
                        sawFloor = RequireHistoryPrefix(body, floor.Version, after, target,
                            floor.ReceiptSha256, pageBudget, maximumBundlesPerPage,
                            maximumReceiptBytes);
                    // Non-final pages read any reward with false and fetch the next page.
                    if (pageReader.HasMore)
                    {
                        reply.Reward?.ReadForVerifiedPageOrCommand(false);
                        continue;
                    }
                    lock (gate)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        RequireCurrentSession();
                        RequireHeadlessAdmission(
                            AlphaGoogleApiClient.EconomicAction.History, Guid.Empty,
                            startHead.Battle);
                        if (!sawPredecessor || !sawFloor)
                            throw new InvalidOperationException(
                                "History does not prove the retained predecessor and target.");
                        // Terminal only if this page added versions and the completed head's state
                        // is completed.
                        var terminal = pageReader.NextStateVersion > after
                            && pageReader.CompletedHead.State.Completed;
                        if (!terminal)
                            reply.Reward?.ReadForVerifiedPageOrCommand(false);
                        // Rejection: the command must be absent from History; the head becomes the
                        // predecessor when History ended there, the reward is read on a terminal
                        // head, and the journal retires the command.
                        if (rejection != null)
                        {
                            RequireMatchingRejection(rejection);
                            if (commandSeen)
                                throw new InvalidOperationException(
                                    "History contradicts the sealed command rejection.");
                            var rejectedHead = pageReader.CompletedHead.Version ==
                                currentPredecessor.Version ? currentPredecessor : pageReader.CompletedHead;
                            var publishedReward = terminal
                                ? ReadTransportReward(reply.Reward, rejectedHead) : null;
                            RequireCurrentSession();
                            durableOperation = journal.RetireRejectedCommand(
                                durableOperation, rejection, target);
                            authenticatedPending = null;
                            authenticatedHead = rejectedHead;
                            authenticatedHeadReceipt = target.ReceiptSha256;
                            unreconciledHistory = null;
                            if (publishedReward != null)
                            {
                                retainedEconomicReceipt = publishedReward;
                                rewardHead = rejectedHead;
                            }
                            if (expiredAt != null)
                                verifiedExpiry = (target, expiredAt);
                            return rejectedHead.State;
                        }
                        // The cold command's predecessor must match the replayed prefix; at
                        // version 0 its receipt must be the opening's.
                        var verifyColdArchive = false;
                        if (retainedColdPending != null)
                        {
                            var retainedPredecessor = retainedColdPending.Predecessor;
                            if (coldHead.Version != retainedPredecessor.Version
                                || coldHead.StateSha256 != retainedPredecessor.StateSha256
                                || coldHead.Tip != retainedPredecessor.TranscriptSha256
                                || coldHead.ContextSha256 != retainedPredecessor.ContextSha256
                                || (retainedPredecessor.Version == 0
                                    && retainedPredecessor.ReceiptSha256 != openingReceipt))
                                throw new InvalidOperationException(
                                    "History does not prove the original command predecessor.");
                            var rebound = coldHead.RetainOriginal(
                                retainedColdPending.CopyBody(), retainedColdPending.Key);
                            durableOperation = journal.RetainHistoryFloor(
                                durableOperation, target);
                            // If the battle expired and History lacks the command, the cold
                            // command is archived with the expiry below instead of being rebound.
                            verifyColdArchive = expiredAt != null && !commandSeen;
                            if (!verifyColdArchive)
                            {
                                authenticatedHead = coldHead;
                                authenticatedHeadReceipt = retainedPredecessor.ReceiptSha256;
                                authenticatedPending = rebound;
                                coldPending = null;
                                unreconciledHistory = target;
                                return coldHead.State;
                            }
                        }
                        // A command pending on a carried head stays bound; History then only
                        // proves the head and records the floor.
                        var boundCommand = hasVisibleLocalHistory && authenticatedPending != null;
                        if (boundCommand && journal != null)
                            durableOperation = journal.RetainHistoryFloor(
                                durableOperation, target);
                        // A bound command, or History ending at the predecessor, keeps the
                        // predecessor object so the pending binding still refers to it.
                        if (boundCommand
                            || pageReader.CompletedHead.Version == currentPredecessor.Version)
                            authenticatedHead = currentPredecessor;
                        else
                        {
                            authenticatedHead = pageReader.CompletedHead;
                            authenticatedHeadReceipt = target.ReceiptSha256;
                        }
                        predecessorEvidence = null;
                        // The reward is read on a terminal head but published only when no command
                        // is bound.
                        if (economicTransport != null && terminal)
                            RetainTransportReward(reply.Reward, pageReader.CompletedHead,
                                !boundCommand);
                        if (boundCommand && journal != null)
                            unreconciledHistory = target;
                        else unreconciledHistory = null;
                        // Expiry is recorded only when a completed head has its reward published
                        // on it.
                        if (expiredAt != null && journal != null && !boundCommand)
                        {
                            if (authenticatedHead.State.Completed
                                && (retainedEconomicReceipt == null
                                    || !ReferenceEquals(
                                        rewardHead, authenticatedHead)))
                                throw new InvalidOperationException(
                                    "The original terminal reward was not verified.");
                            if (verifyColdArchive) coldPending = null;
                            verifiedExpiry = (target, expiredAt);
                        }
                        return authenticatedHead.State;
                    }
                }
                // Reached only when maximumPages pages were read and History still had more.
                throw new InvalidOperationException("The History page budget was exceeded.");
            }
            finally { lock (gate) authenticatedBattleInFlight = false; }
        }

        /// <summary>
        /// A terminal reply must carry an attachment; it is verified against the terminal head and
        /// this transport's profile.
        /// </summary>
        private CrossroadsD1RewardReceipt ReadTransportReward(
            CrossroadsD1ReplyReward reward,
            CrossroadsD1StartReader.CommandHead terminal)
        {
            var attachment = reward?.ReadForVerifiedPageOrCommand(true)
                ?? throw new InvalidDataException("The terminal attachment is missing.");
            var receipt = terminal.ReadEconomicAttachment(
                attachment.CopyBytes(), attachment.Length, attachment.Sha256,
                economicTransport.ProfileSha256, retainedEconomicReceipt);
            RequireCurrentSession();
            return receipt;
        }

        /// <summary>
        /// Records authenticatedHead as rewardHead, so callers set the head before publishing.
        /// </summary>
        private void RetainTransportReward(
            CrossroadsD1ReplyReward reward,
            CrossroadsD1StartReader.CommandHead terminal,
            bool publish)
        {
            var receipt = ReadTransportReward(reward, terminal);
            if (publish)
            {
                retainedEconomicReceipt = receipt;
                rewardHead = authenticatedHead;
            }
        }

        /// <summary>
        /// Checks the receipt of one version in the page; the index is version - after - 1, so
        /// after 10 and version 12 read bundle 1. The text cap is the base64 length of
        /// maximumReceiptBytes: 1000 bytes give 4 * (1002 / 3) = 1336.
        /// </summary>
        private static bool RequireHistoryPrefix(
            byte[] body, long version, long after,
            CrossroadsD1HistoryTarget target,
            string knownReceipt,
            F02ParseBudget pageBudget, int maximumBundlesPerPage, int maximumReceiptBytes)
        {
            if (version == target.Version) return knownReceipt == target.ReceiptSha256;
            var maximumTextBytes = Math.Min(Math.Min(pageBudget.MaximumInputBytes, 1024 * 1024),
                4 * ((maximumReceiptBytes + 2) / 3));
            var root = F02ClientJson.ReadD1History(body, pageBudget,
                maximumBundlesPerPage, maximumTextBytes);
            return root["bundles"].Items[checked((int)(version - after - 1))]
                ["receiptSha256"].Text == knownReceipt;
        }

        /// <summary>
        /// Decodes each bundle's receipt with this instance's bounds and root limit and compares
        /// its commandId with key.
        /// </summary>
        private bool HistoryContainsCommand(byte[] body, Guid key,
            F02ParseBudget pageBudget, int maximumBundles, int maximumReceiptBytes)
        {
            var maximumTextBytes = Math.Min(Math.Min(pageBudget.MaximumInputBytes, 1024 * 1024),
                4 * ((maximumReceiptBytes + 2) / 3));
            var root = F02ClientJson.ReadD1History(
                body, pageBudget, maximumBundles, maximumTextBytes);
            foreach (var bundle in root["bundles"].Items)
                if (F02ClientWire.Id(CrossroadsD1CommandShape.Read(Convert.FromBase64String(
                    bundle["receiptBase64"].Text), bounds, authenticatedRootLimit,
                    false)["commandId"]) == key) return true;
            return false;
        }

        /// <summary>
        /// Applies bundles up to the anchor version onto prior; the bundle at the anchor version
        /// must carry the anchor's receipt.
        /// </summary>
        private static CrossroadsD1StartReader.CommandHead ReadRetainedHistoryPrefix(
            byte[] body,
            CrossroadsD1StartReader.CommandHead prior,
            CrossroadsD1HistoryTarget anchor,
            F02ParseBudget budget,
            int maximumBundles,
            int maximumReceiptBytes)
        {
            var maximumTextBytes = Math.Min(Math.Min(budget.MaximumInputBytes, 1024 * 1024),
                checked(4 * ((maximumReceiptBytes + 2) / 3)));
            var root = F02ClientJson.ReadD1History(body, budget, maximumBundles,
                maximumTextBytes);
            // History is ordered by global version.
            foreach (var bundle in root["bundles"].Items)
            {
                var version = bundle["stateVersion"].Number;
                if (version > anchor.Version) break;
                var receipt = bundle["receiptSha256"].Text;
                if (version == anchor.Version && receipt != anchor.ReceiptSha256)
                    throw new InvalidOperationException(
                        "History changed the original predecessor receipt.");
                prior = prior.InspectHistory(
                    Convert.FromBase64String(bundle["receiptBase64"].Text),
                    receipt);
            }
            return prior;
        }

        /// <summary>
        /// Builds a version-0 head from this instance's opening body, battle, context digest and
        /// opening receipt.
        /// </summary>
        private CrossroadsD1StartReader.CommandHead CreateAuthenticatedOpeningHead(int maximumRoots)
        {
            if (authenticatedOpening == null)
                throw new InvalidOperationException(
                    "Capture an authenticated opening with this session first.");
            return CrossroadsD1StartReader.CommandHead.FromOpening(reader,
                authenticatedOpening.OriginalBody.ToArray(),
                authenticatedOpening.Entities.Identity.BattleId,
                CrossroadsD1Frames.Digest(authenticatedOpening.ContextFrame.ToArray()),
                authenticatedOpeningReceipt, maximumRoots);
        }

        private CrossroadsD1StartReader.CommandHead RequireAuthenticatedHead() =>
            authenticatedHead ?? throw new InvalidOperationException(
                "Bind the authenticated battle with this session first.");

        /// <summary>A battle host owns one state transition at a time. A read,
        /// header/trailer mutation or History reconstruction therefore reserves
        /// the observation until either its response is accepted or it fails.</summary>
        private void RequireIdleAuthenticatedObservation()
        {
            // All four reservations count: opening capture, battle command or History, economic
            // read, and recovery admission check.
            if (authenticatedCaptureInFlight || authenticatedBattleInFlight
                || economicReadInFlight != null || checkingRecoveryAdmission)
                throw new InvalidOperationException(
                    "An authenticated battle observation is already in progress.");
        }

        /// <summary>
        /// Parses a locally supplied Start or Recover body, anchored on the previous local opening.
        /// </summary>
        internal CrossroadsD1StartReader.Opening InspectLocalStartOrRecovery(
            byte[] originalBody,
            Guid? expectedBattle = null,
            string expectedContextSha256 = null)
        {
            lock (gate)
            {
                RequireCurrentSession();
                var opening = reader.Read(originalBody, expectedBattle,
                    previousLocal, expectedContextSha256);
                RequireCurrentSession();
                previousLocal = opening;
                return opening;
            }
        }

        /// <summary>
        /// Binds the local head once; a repeated call must give the same battle, context, receipt
        /// and root budget and gets the existing state.
        /// </summary>
        internal F02State BindLocalBattle(Guid originalBattle, string originalContextSha256,
            string originalReceiptSha256, int maximumRoots)
        {
            lock (gate)
            {
                RequireCurrentSession();
                if (previousLocal == null)
                    throw new InvalidOperationException("Inspect the original Start response first.");
                // Local binding requires any authenticated or carried opening to have the same
                // body.
                RequireSameOpening(authenticatedOpening, previousLocal);
                RequireSameOpening(recoveryEvidence, previousLocal);
                if (localHead != null)
                {
                    if (localHead.Battle != originalBattle || maximumRoots != rootLimit ||
                        openingContextSha256 != originalContextSha256 ||
                        openingReceiptSha256 != originalReceiptSha256)
                        throw new InvalidOperationException("The retained Start context differs.");
                    RequireCurrentSession();
                    return localHead.State;
                }
                var bound = CrossroadsD1StartReader.CommandHead.FromOpening(reader,
                    previousLocal.OriginalBody.ToArray(), originalBattle,
                    originalContextSha256, originalReceiptSha256, maximumRoots);
                RequireCurrentSession();
                localHead = bound;
                rootLimit = maximumRoots;
                openingContextSha256 = originalContextSha256;
                openingReceiptSha256 = originalReceiptSha256;
                return bound.State;
            }
        }

        /// <summary>
        /// Retains a local command on the current local head; repeating it with the same key and
        /// bytes returns the same object, while a different command waits until the receipt
        /// arrives.
        /// </summary>
        internal CrossroadsD1StartReader.CommandHead.OriginalCommand RetainLocalCommand(
            F02State observedState, Guid key, byte[] originalRequest)
        {
            lock (gate)
            {
                var head = RequireLocalState(observedState);
                if (pending != null)
                {
                    if (key != pending.Key || originalRequest == null
                    || originalRequest.Length != pending.Bytes.Count
                    || !pending.Bytes.SequenceEqual(originalRequest))
                        throw new InvalidOperationException("The original command is still awaiting its receipt.");
                    RequireCurrentSession();
                    return pending;
                }
                var retained = head.RetainOriginal(originalRequest, key);
                RequireCurrentSession();
                pending = retained;
                return retained;
            }
        }

        /// <summary>
        /// A receipt for the command already applied re-verifies without changing the head; a
        /// receipt for the pending command advances it.
        /// </summary>
        internal F02State InspectLocalCommandReceipt(
            CrossroadsD1StartReader.CommandHead.OriginalCommand original,
            byte[] receipt,
            string independentReceiptSha256)
        {
            lock (gate)
            {
                RequireCurrentSession();
                if (localHead == null || original == null)
                    throw new InvalidOperationException("The original local command is required.");
                if (ReferenceEquals(original, localHead.MatchedRequest))
                {
                    localHead.RecoverOwn(original, receipt, independentReceiptSha256);
                    RequireCurrentSession();
                    return localHead.State;
                }
                if (!ReferenceEquals(original, pending))
                    throw new InvalidOperationException("This observation did not retain that command.");
                var updated = localHead.InspectOwn(original, receipt, independentReceiptSha256);
                RequireCurrentSession();
                localHead = updated;
                pending = null;
                return updated.State;
            }
        }

        /// <summary>
        /// Applies a History receipt to the local head; refused while a local command awaits its
        /// receipt.
        /// </summary>
        internal F02State InspectLocalHistory(
            F02State observedState, byte[] receipt, string independentReceiptSha256)
        {
            lock (gate)
            {
                var head = RequireLocalState(observedState);
                if (pending != null)
                    throw new InvalidOperationException("Recover the outstanding command with its original request.");
                var updated = head.InspectHistory(receipt, independentReceiptSha256);
                RequireCurrentSession();
                localHead = updated;
                return updated.State;
            }
        }

        /// <summary>
        /// Moves a local observation to a new owner by replaying the full local receipt history
        /// from the opening; the rebuilt head must equal the one observed.
        /// </summary>
        internal CrossroadsD1GoogleStartObservation ReconnectLocal(
            AlphaGoogleQaSession currentSession,
            AlphaGoogleQaProfile currentProfile,
            Guid originalBattle,
            string originalContextSha256,
            string originalReceiptSha256,
            IReadOnlyList<(byte[] Receipt, string ReceiptSha256)> history)
        {
            if (currentSession == null || currentProfile == null || history == null)
                throw new ArgumentException("Reconnection requires the current profile and the original receipt history.");
            lock (gate)
            {
                var owner = currentProfile.ObservationOwner;
                var currentAccount = currentSession.RequireCurrentD1Observation(owner);
                // Only a plain, unauthenticated, untransferred observation with a bound local head
                // can reconnect, and history must hold one receipt per version, e.g. three for
                // version 3.
                if (economicAdmission != null || superseded || authenticatedCaptureInFlight
                    || authenticatedBattleInFlight || authenticatedRootLimit != 0
                    || ReferenceEquals(owner, observationOwner) || localHead == null
                    || currentProfile.AccountId != currentAccount ||
                    previousLocal.Entities.Identity.AccountId != currentAccount ||
                    localHead.Battle != originalBattle ||
                    openingContextSha256 != originalContextSha256 ||
                    openingReceiptSha256 != originalReceiptSha256 ||
                    history.Count != localHead.Version)
                    throw new InvalidOperationException("The original account, battle and complete local history are required.");
                RequireSameOpening(authenticatedOpening, previousLocal);
                RequireSameOpening(recoveryEvidence, previousLocal);
                var rebuilt = CrossroadsD1StartReader.CommandHead.FromOpening(reader,
                    previousLocal.OriginalBody.ToArray(), originalBattle,
                    originalContextSha256, originalReceiptSha256, rootLimit);
                for (var i = 0; i < history.Count; i++)
                    rebuilt = rebuilt.InspectHistory(history[i].Receipt, history[i].ReceiptSha256);
                // Version, transcript tip and state hash must all equal the head last observed.
                if (rebuilt.Version != localHead.Version || rebuilt.Tip != localHead.Tip ||
                    rebuilt.StateSha256 != localHead.StateSha256)
                    throw new InvalidOperationException("The recovered history differs from the last observed battle state.");
                var transferred = new CrossroadsD1GoogleStartObservation(currentSession,
                    owner, reader, account, requestKey, formationVersion, bounds, true,
                    null, null, verifiedCodecs) {
                    retainedOriginalRequest = retainedOriginalRequest == null ? null :
                        (byte[])retainedOriginalRequest.Clone(),
                    recoveryEvidence = previousLocal };
                transferred.previousLocal = previousLocal;
                transferred.localHead = rebuilt;
                transferred.rootLimit = rootLimit;
                transferred.openingContextSha256 = openingContextSha256;
                transferred.openingReceiptSha256 = openingReceiptSha256;
                // A pending local command moves onto the rebuilt head with its bytes and key.
                if (pending != null)
                    transferred.pending = rebuilt.RetainOriginal(
                        pending.Bytes.ToArray(), pending.Key);
                currentSession.RequireCurrentD1Observation(owner);
                superseded = true;
                return transferred;
            }
        }

        /// <summary>
        /// An admitted observation without transport must not reach the network paths.
        /// </summary>
        private void RequireTransportMode()
        {
            if (economicAdmission != null && economicTransport == null)
                throw new InvalidOperationException(
                    "The QA transport does not admit economic observations.");
        }

        /// <summary>
        /// Central guard: throws after transfer or when the owner now maps to another account.
        /// </summary>
        private void RequireCurrentSession()
        {
            if (superseded)
                throw new InvalidOperationException("The battle observation was transferred to another session.");
            if (session.RequireCurrentD1Observation(observationOwner) != account)
                throw new InvalidOperationException("The battle observation belongs to another account.");
        }

        /// <summary>
        /// A null known opening passes; otherwise bodies must be byte-equal unless the references
        /// are the same.
        /// </summary>
        private static void RequireSameOpening(
            CrossroadsD1StartReader.Opening known,
            CrossroadsD1StartReader.Opening proposed)
        {
            if (known != null && !ReferenceEquals(known, proposed) &&
                (proposed == null || !known.OriginalBody.SequenceEqual(proposed.OriginalBody)))
                throw new InvalidOperationException("The authenticated and retained Start responses differ.");
        }

        /// <summary>
        /// observedState must be the local head's state object itself.
        /// </summary>
        private CrossroadsD1StartReader.CommandHead RequireLocalState(F02State observedState)
        {
            RequireCurrentSession();
            if (localHead == null || !ReferenceEquals(localHead.State, observedState))
                throw new InvalidOperationException("The local battle observation is stale.");
            return localHead;
        }

        /// <summary>
        /// Returns the opening from this instance's own reply; carried recovery evidence does not
        /// count.
        /// </summary>
        internal CrossroadsD1StartReader.Opening ReadAuthenticatedOpening()
        {
            lock (gate)
            {
                RequireCurrentSession();
                return authenticatedOpening ?? throw new InvalidOperationException(
                    "An admitted D1 HTTPS Start or recovery response from this Google session is required.");
            }
        }
    }
}
