/*
 * Holds the root's activity, checkpoint, reset and summon command surface, working through the
 * single `current` instance that Awake assigns. Static Try methods return false when no root
 * exists, throw when the root exists but has no initialized session, and otherwise turn content
 * failures into an error string. Summon commands pass through RunM7, which checks the blocking
 * flags, lazily builds the mutation authority and summon coordinator in EnsureM7Authority,
 * preflights storage, and then lets PublishM7Result copy the coordinator's session and meta back
 * into the root. ActivateSession swaps the live session and disposes the coordinator, so the next
 * EnsureM7Authority call rebuilds it against the new session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Characters.Authoring;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Core;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Summon;
using IxlaLix.Tactics.Summon.Authoring;
using UnityEngine;
namespace IxlaLix.Tactics.Bootstrap
{
    public sealed partial class ApplicationRoot : MonoBehaviour
    {
        /// <summary>
        /// Checks that the retained pending run still matches the authored content and the current
        /// team, and throws on the first mismatch. It rebuilds a run context from the same activity
        /// and compares it with the stored participants.
        /// </summary>
        private void ValidateM6RunIdentity(M6ContentCatalog content)
        {
            // The returned definitions are discarded, so this loop matters only through what Get
            // does with an id the catalog no longer holds.
            foreach (ActivityId retainedId in m3Session.M6State.ActivityProgress.CompletedActivityIds)
            {
                content.Activities.Get(retainedId);
            }
            IxlaLix.Tactics.Session.PendingBattleRun durable = m3Session.M6State.PendingRun;
            // Settlement without a pending run is an error here, not a no-op.
            if (durable == null)
            {
                throw new InvalidOperationException("Settlement requires the retained durable run identity.");
            }
            ActivityDefinition activity = content.Activities.Get(durable.ActivityId);
            // Ordinal comparison is exact and case-sensitive, so "Boss" and "boss" count as
            // different ids.
            if (!StringComparer.Ordinal.Equals(activity.EncounterDefinitionId, durable.EncounterDefinitionId)
                || !StringComparer.Ordinal.Equals(activity.RewardDefinitionId, durable.RewardDefinitionId))
            {
                throw new InvalidOperationException("The durable run does not resolve to its current authored activity/encounter/reward.");
            }
            // The unit id fills both slots of each identity here, whereas
            // TryPrepareM6ActivityLaunch passes a resolved display name as the second value.
            EncounterSnapshot encounter = content.GetEncounter(durable.ActivityId).CreateSnapshot();
            IEnumerable<M3BattlePresentationIdentity> presentation = encounter.Units.Select(
                unit => new M3BattlePresentationIdentity(unit.Id, unit.Id));
            // By default the rebuild uses the session's current selection. A run with stage-team
            // provenance uses the preset stored under that stage key instead.
            IReadOnlyList<OwnedUnitId> ownedUnits = m3Session.SelectedOwnedUnitIds;
            if (durable.StageTeamProvenance.HasValue)
            {
                StageTeamKey stage = durable.StageTeamProvenance.Value;
                StageTeamPreset anchor;
                if (!m3Session.StageTeamPresets.TryGet(stage, out anchor))
                {
                    throw new InvalidOperationException(
                        "Durable stage-team preset anchor is missing for '" + stage.StageId + "'.");
                }
                // Each unit in the preset must still be in the roster; one missing unit rejects
                // the whole run.
                foreach (OwnedUnitId ownedId in anchor.OwnedUnitIds)
                {
                    if (!m3Session.Roster.Contains(ownedId))
                    {
                        throw new InvalidOperationException(
                            "Durable stage-team anchor contains unavailable owned unit '" + ownedId.Value + "'.");
                    }
                }
                ownedUnits = anchor.OwnedUnitIds;
            }
            // The session copy carries the same progress but passes a null pending run and a null
            // receipt, so Prepare sees no unresolved run while it rebuilds.
            BattleRunContext rebuilt = M6BattleRunPreparation.Prepare(
                new M3ApplicationSession(
                    m3Session.Roster,
                    ownedUnits,
                    m3Session.CharacterDefinitions,
                    m3Session.CombatKitBindings,
                    m3Session.AscensionModifierTable,
                    m3Session.EncounterTemplate,
                    m3Session.CreateBattleStart().PresentationIdentities,
                    m3Session.EquipmentCatalog,
                    m3Session.EquipmentState,
                    m3Session.EquipmentSetCatalog,
                    new M6PersistentState(
                        m3Session.M6State.ActivityProgress,
                        0L,
                        (PendingBattleRun)null,
                        (TerminalSettlementReceipt)null),
                    m3Session.M7State,
                    null,
                    m3Session.StageTeamPresets),
                content.Activities,
                durable.ActivityId,
                encounter,
                presentation).Context;
            // Comparing counts first keeps the indexed loop below inside the bounds of both lists.
            if (rebuilt.Participants.Count != durable.Participants.Count)
            {
                throw new InvalidOperationException("Durable participants disagree with the authored encounter's owned mapping.");
            }
            // The match is positional: the same unit pairs in a different order still fail.
            for (int index = 0; index < rebuilt.Participants.Count; index++)
            {
                if (!StringComparer.Ordinal.Equals(rebuilt.Participants[index].EncounterUnitId, durable.Participants[index].EncounterUnitId)
                    || rebuilt.Participants[index].OwnedUnitId != durable.Participants[index].OwnedUnitId)
                {
                    throw new InvalidOperationException("Durable participants disagree with the authored encounter's owned mapping.");
                }
            }
        }
        /// <summary>
        /// Adopts the settlement result. The session is swapped only when it is a different object,
        /// and saveDirty is cleared whether or not the save succeeded; CanNavigate alone decides
        /// between Saved and SaveFailed.
        /// </summary>
        private void PublishSettlementState()
        {
            if (!ReferenceEquals(m3Session, settlement.Session))
            {
                ActivateSession(settlement.Session);
            }
            metaState = settlement.Meta;
            saveDirty = false;
            saveStatus = settlement.Status.CanNavigate ? M5SaveStatus.Saved : M5SaveStatus.SaveFailed;
            saveStatusDetail = settlement.Status.Detail;
        }
        /// <summary>
        /// Returns false with an empty error when there is no root. It throws when the root is
        /// uninitialized, and returns false with the exception message when the content or read
        /// model fails. entries is never null.
        /// </summary>
        public static bool TryGetM6ActivitySelection(out IReadOnlyList<M6ActivitySelectionEntry> entries, out string error)
        {
            entries = Array.Empty<M6ActivitySelectionEntry>();
            error = string.Empty;
            if (current == null) { return false; }
            if (!current.IsInitialized || current.m3Session == null)
            {
                throw new InvalidOperationException("The live ApplicationRoot has no valid application session.");
            }
            try
            {
                M6ContentCatalog content = current.ResolveM6Content();
                entries = content.CreateReadModel(current.m3Session.M6State.ActivityProgress);
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }
        /// <summary>
        /// Finds the selection entry for the activity of the active run. It returns false when
        /// there is no root, no active context or no unresolved run, and throws if the activity is
        /// missing from the read model.
        /// </summary>
        public static bool TryGetActiveM6BattlePresentation(out M6ActivitySelectionEntry entry)
        {
            entry = null;
            if (current == null
                || current.activeBattleRunContext == null
                || !current.m3Session.M6State.HasUnresolvedRun)
            {
                return false;
            }
            if (!current.IsInitialized || current.m3Session == null)
            {
                throw new InvalidOperationException("The live ApplicationRoot has no valid application session.");
            }
            // The read model is rebuilt on every call and searched linearly by activity id.
            IReadOnlyList<M6ActivitySelectionEntry> entries = current.ResolveM6Content()
                .CreateReadModel(current.m3Session.M6State.ActivityProgress);
            ActivityId id = current.activeBattleRunContext.ActivityId;
            for (int index = 0; index < entries.Count; index++)
            {
                if (entries[index].Id == id)
                {
                    entry = entries[index];
                    return true;
                }
            }
            throw new InvalidOperationException("Active activity '" + id.Value + "' is absent from the canonical M6 content catalog.");
        }
        /// <summary>
        /// Validates everything a launch needs before delegating to TryPrepareM6BattleRun. The QA
        /// route and an in-flight stage launch are refused with a message, and any exception
        /// becomes the error text.
        /// </summary>
        public static bool TryPrepareM6ActivityLaunch(ActivityId activityId, out string error)
        {
            error = string.Empty;
            if (current == null) { return false; }
            if (current.Pilot5v5QaBlocksMeta)
            {
                error = "Finish or cancel the explicit QA 5v5 route first.";
                return false;
            }
            if (current.stageLaunchInFlight)
            {
                error = "Retry the pending stage confirmation first.";
                return false;
            }
            if (!current.IsInitialized || current.m3Session == null)
            {
                throw new InvalidOperationException("The live ApplicationRoot has no valid application session.");
            }
            try
            {
                M6ContentCatalog content = current.ResolveM6Content();
                ActivityDefinition activity = content.Activities.Get(activityId);
                // The reward lookup is for validation only; its result is unused.
                content.Rewards.Get(activity.RewardDefinitionId);
                SliceEncounterDefinition encounter = content.GetEncounter(activityId);
                if (encounter == null)
                {
                    throw new InvalidOperationException("Activity '" + activityId.Value + "' has no authored encounter.");
                }
                EncounterSnapshot snapshot = encounter.CreateSnapshot();
                EncounterPresentationData presentation = encounter.CreatePresentationData();
                if (presentation == null)
                {
                    throw new InvalidOperationException("Activity '" + activityId.Value + "' returned no presentation data.");
                }
                // The array runs parallel to snapshot.Units: slot 0 describes unit 0, and so on.
                var presentationIdentities = new M3BattlePresentationIdentity[snapshot.Units.Count];
                for (int index = 0; index < presentationIdentities.Length; index++)
                {
                    string encounterUnitId = snapshot.Units[index].Id;
                    presentationIdentities[index] = new M3BattlePresentationIdentity(
                        encounterUnitId,
                        presentation.ResolveDisplayName(encounterUnitId));
                }
                // The prepared context is received only because the signature requires it; this
                // method reports success or failure alone.
                BattleRunContext unconsumedContext;
                return TryPrepareM6BattleRun(
                    content.Activities,
                    activityId,
                    snapshot,
                    presentationIdentities,
                    out unconsumedContext,
                    out error);
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }
        /// <summary>
        /// Hands out the live session object itself, not a snapshot.
        /// </summary>
        public static bool TryGetEquipmentLabSession(out IxlaLix.Tactics.Session.M3ApplicationSession session)
        {
            session = null;
            if (current == null) { return false; }
            if (!current.IsInitialized || current.m3Session == null)
            {
                throw new InvalidOperationException("The live ApplicationRoot has no valid application session.");
            }
            session = current.m3Session;
            return true;
        }
        /// <summary>
        /// This one also requires metaState, because the snapshot is built from it.
        /// </summary>
        public static bool TryGetM5MetaSnapshot(out M5MetaSnapshot snapshot)
        {
            snapshot = null;
            if (current == null) { return false; }
            if (!current.IsInitialized || current.m3Session == null || current.metaState == null)
            {
                throw new InvalidOperationException("The live ApplicationRoot has no valid M5 local session.");
            }
            snapshot = current.CreateMetaSnapshot();
            return true;
        }
        /// <summary>
        /// Returns true when there is no root. It returns false without saving while storage or
        /// leases are not ready, a settlement is retryable, a completed battle still has an
        /// unresolved run, or a terminal receipt is unresolved. Otherwise it saves only if the
        /// session is dirty.
        /// </summary>
        public static bool TryCheckpointM5()
        {
            if (current == null) { return true; }
            if (!current.PersistentBoundaryReady()) { return false; }
            if (current.settlement?.Status.CanRetry == true) { return false; }
            if (current.registeredM6Battle?.IsCompleted == true && current.m3Session.M6State.HasUnresolvedRun)
            {
                return false;
            }
            if (current.m3Session.M6State.TerminalReceipt?.State == TerminalSettlementReceiptState.Unresolved)
            {
                return false;
            }
            return current.SaveIfDirty(M5SaveStatus.Saved, "Local save is current at the scene transition checkpoint.");
        }
        /// <summary>
        /// Reset is refused during the QA route, while a battle is registered, while a run is
        /// unresolved or a settlement is retryable, and when PersistentBoundaryReady fails. That
        /// last check can itself update the storage flags through its preflight.
        /// </summary>
        public static bool TryResetM5LocalSave(out M3ApplicationSession replacementSession)
        {
            replacementSession = null;
            if (current == null || !current.IsInitialized || current.Pilot5v5QaBlocksMeta) { return false; }
            if (current.registeredM6Battle != null
                || current.m3Session.M6State.HasUnresolvedRun
                || current.settlement?.Status.CanRetry == true)
            {
                return false;
            }
            if (!current.PersistentBoundaryReady()) { return false; }
            return current.ResetLocalSave(out replacementSession);
        }
        /// <summary>
        /// False until the summon coordinator has been created.
        /// </summary>
        public bool HasPendingAlphaRosterUnlock
        {
            get { return summon?.HasPendingAlphaRosterUnlock ?? false; }
        }
        /// <summary>
        /// The lambda reads the summon field when RunM7 invokes it, after EnsureM7Authority has had
        /// the chance to create it, so a null coordinator at call time is not a problem.
        /// </summary>
        public M7CommandResult TryUnlockAlphaRoster()
        {
            return RunM7(() => summon.TryUnlockAlphaRoster());
        }
        public M7CommandResult TryClaimM7TestCrystals()
        {
            return RunM7(() => summon.TryClaimTestCrystals());
        }
        public bool HasPendingLegendaryAlphaUnlock
        {
            get { return summon?.HasPendingLegendaryAlphaUnlock ?? false; }
        }
        public M7CommandResult TryUnlockLegendaryAlpha()
        {
            return RunM7(() => summon.TryUnlockLegendaryAlpha());
        }
        /// <summary>
        /// The first fallback comes before EnsureM7Authority, which would throw without a session,
        /// meta and save store. The second fallback keeps the current crystal count but disables
        /// the refill.
        /// </summary>
        public AlphaQaCrystalSnapshot GetAlphaQaCrystalSnapshot()
        {
            if (!IsInitialized || m3Session == null || metaState == null || saveStore == null)
            {
                return new AlphaQaCrystalSnapshot(
                    0L,
                    string.Empty,
                    false,
                    false,
                    false,
                    "QA refill unavailable until the application profile is initialized.");
            }
            EnsureM7Authority();
            if (summon == null || unsupportedSave || storageUnavailableAtBoot)
            {
                return new AlphaQaCrystalSnapshot(
                    metaState?.Crystals ?? 0L,
                    string.Empty,
                    false,
                    false,
                    false,
                    "QA refill unavailable while profile storage is unavailable or unsupported.");
            }
            return summon.GetAlphaQaCrystalSnapshot();
        }
        /// <summary>
        /// retainedSummonLookup makes a pending operation still run this command, instead of just
        /// returning the stored result.
        /// </summary>
        public M7CommandResult TryAddAlphaQaCrystals(long amount, string intentToken)
        {
            return RunM7(() => summon.TryAddAlphaQaCrystals(amount, intentToken), retainedSummonLookup: true);
        }
        /// <summary>
        /// Checks only the QA route and stage launch, then goes straight to the coordinator. It
        /// skips the storage flags, the preflight and the prior-state save that RunM7 performs.
        /// </summary>
        public M7CommandResult TryAcknowledgeAlphaQaCrystals(string intentToken)
        {
            if (Pilot5v5QaBlocksMeta)
            {
                return new M7CommandResult(M7CommandStatus.MutationBlocked, "Finish or cancel the explicit QA 5v5 route first.", string.Empty);
            }
            if (stageLaunchInFlight)
            {
                return new M7CommandResult(M7CommandStatus.MutationBlocked, "Retry the retained stage confirmation first.", string.Empty);
            }
            EnsureM7Authority();
            return summon != null
                ? summon.TryAcknowledgeAlphaQaCrystals(intentToken)
                : new M7CommandResult(M7CommandStatus.MutationBlocked, "No active profile.", string.Empty);
        }
        public M7CommandResult TrySummon(string bannerId, string intentToken)
        {
            return RunM7(() => summon.TrySummon(bannerId, intentToken), retainedSummonLookup: true);
        }
        public M7CommandResult TrySetM7Team(OwnedUnitId first, OwnedUnitId second)
        {
            return RunM7(() => summon.TrySetTeam(first, second));
        }
        /// <summary>
        /// With nothing pending, the coordinator's Retry result is returned as is. With a pending
        /// operation, the result is published so the root adopts the coordinator's session and
        /// meta.
        /// </summary>
        public M7CommandResult TryRetryM7Operation()
        {
            if (Pilot5v5QaBlocksMeta) { return new M7CommandResult(M7CommandStatus.MutationBlocked, "Finish or cancel the explicit QA 5v5 route first.", string.Empty); }
            if (stageLaunchInFlight) { return new M7CommandResult(M7CommandStatus.MutationBlocked, "Retry the retained stage confirmation first.", string.Empty); }
            EnsureM7Authority();
            if (unsupportedSave)
            {
                return new M7CommandResult(M7CommandStatus.UnsupportedSaveVersion, saveStatusDetail, string.Empty);
            }
            if (storageUnavailableAtBoot)
            {
                return new M7CommandResult(M7CommandStatus.SaveFailedRetryable, saveStatusDetail, string.Empty);
            }
            if (!summon.HasPending)
            {
                return summon.Retry();
            }
            return PublishM7Result(summon.Retry());
        }
        /// <summary>
        /// The acknowledgement result is returned without publishing, so the root's session and
        /// meta are left untouched.
        /// </summary>
        public M7CommandResult TryAcknowledgeM7Result(string committedOperationId)
        {
            if (Pilot5v5QaBlocksMeta) { return new M7CommandResult(M7CommandStatus.MutationBlocked, "Finish or cancel the explicit QA 5v5 route first.", string.Empty); }
            if (stageLaunchInFlight) { return new M7CommandResult(M7CommandStatus.MutationBlocked, "Retry the retained stage confirmation first.", string.Empty); }
            EnsureM7Authority();
            return summon.TryAcknowledge(committedOperationId);
        }
        /// <summary>
        /// While storage is blocked or unsupported, it builds a snapshot with a matching error
        /// status and the mutation flag set to false. Otherwise it returns the coordinator's own
        /// snapshot.
        /// </summary>
        public M7HomeSnapshot GetM7Snapshot()
        {
            EnsureM7Authority();
            if (unsupportedSave || storageUnavailableAtBoot || recoverableStorageBlocked)
            {
                return new M7HomeSnapshot(
                    m3Session,
                    metaState.Crystals,
                    string.Empty,
                    new M7CommandResult(
                        unsupportedSave ? M7CommandStatus.UnsupportedSaveVersion : M7CommandStatus.SaveFailedRetryable,
                        saveStatusDetail,
                        string.Empty),
                    m7Banner,
                    summon.HasPending,
                    summon.IsResultReady,
                    false,
                    saveStatusDetail,
                    m7BannerStatusDetail);
            }
            return summon.GetSnapshot();
        }
        /// <summary>
        /// Guard order matters: blocking routes, then authority setup, then storage flags,
        /// preflight, any pending operation, and active battle or settlement. After that the
        /// session is saved if dirty, and a failed save stops the command before it runs.
        /// </summary>
        private M7CommandResult RunM7(
            Func<M7CommandResult> command,
            bool retainedSummonLookup = false)
        {
            if (Pilot5v5QaBlocksMeta)
            {
                return new M7CommandResult(M7CommandStatus.MutationBlocked, "Finish or cancel the explicit QA 5v5 route first.", string.Empty);
            }
            if (stageLaunchInFlight)
            {
                return new M7CommandResult(M7CommandStatus.MutationBlocked, "Retry the retained stage confirmation first.", string.Empty);
            }
            EnsureM7Authority();
            if (unsupportedSave)
            {
                return new M7CommandResult(M7CommandStatus.UnsupportedSaveVersion, saveStatusDetail, string.Empty);
            }
            if (storageUnavailableAtBoot)
            {
                return new M7CommandResult(M7CommandStatus.SaveFailedRetryable, saveStatusDetail, string.Empty);
            }
            M5SaveFailureReason reason;
            string error;
            // A failed preflight maps UnsupportedSaveVersion to its own status and every other
            // reason to SaveFailedRetryable.
            if (!TryPersistentPreflight(out reason, out error))
            {
                return new M7CommandResult(
                    reason == M5SaveFailureReason.UnsupportedSaveVersion
                        ? M7CommandStatus.UnsupportedSaveVersion
                        : M7CommandStatus.SaveFailedRetryable,
                    error,
                    string.Empty);
            }
            // While an operation awaits retry or acknowledgement, ordinary commands get the stored
            // result back rather than starting a second operation.
            if (summon.HasPending)
            {
                return retainedSummonLookup ? command() : summon.Result;
            }
            if (registeredM6Battle != null || m3Session.M6State.HasUnresolvedRun || settlement?.Status.CanRetry == true)
            {
                return new M7CommandResult(M7CommandStatus.MutationBlocked, "Battle or settlement remains active.", string.Empty);
            }
            if (!SaveIfDirty(M5SaveStatus.Saved, "PRIOR SESSION STATE SAVED"))
            {
                return new M7CommandResult(
                    M7CommandStatus.SaveFailedRetryable,
                    saveStatusDetail,
                    string.Empty);
            }
            return PublishM7Result(command());
        }
        /// <summary>
        /// Copies the coordinator's state into the root. The session subscriptions move only when
        /// the coordinator holds a different session object, meta is always copied, and only a
        /// Committed result clears saveDirty and marks the save current.
        /// </summary>
        private M7CommandResult PublishM7Result(M7CommandResult result)
        {
            if (!ReferenceEquals(m3Session, summon.Session))
            {
                UnsubscribeSession(m3Session);
                m3Session = summon.Session;
                SubscribeSession(m3Session);
            }
            metaState = summon.Meta;
            if (result.Status == M7CommandStatus.Committed)
            {
                saveDirty = false;
                saveStatus = M5SaveStatus.Saved;
                saveStatusDetail = result.Detail;
            }
            return result;
        }
        /// <summary>
        /// On success this clears recoverableStorageBlocked. On failure it sets that flag,
        /// recomputes unsupportedSave from this failure's reason, and marks the authority
        /// incompatible.
        /// </summary>
        private bool TryPersistentPreflight(out M5SaveFailureReason reason, out string error)
        {
            if (saveStore.TryPreflight(out reason, out error))
            {
                recoverableStorageBlocked = false;
                return true;
            }
            recoverableStorageBlocked = true;
            unsupportedSave = reason == M5SaveFailureReason.UnsupportedSaveVersion;
            if (mutationAuthority != null)
            {
                mutationAuthority.SetIncompatibleState(true);
            }
            // If saveStatus is RecoveredBackupRepairFailed and the reason is not
            // UnsupportedSaveVersion, the status and detail are kept. An unsupported reason
            // overwrites them in every case.
            if (unsupportedSave || saveStatus != M5SaveStatus.RecoveredBackupRepairFailed)
            {
                saveStatus = unsupportedSave ? M5SaveStatus.UnsupportedSaveVersion : M5SaveStatus.SaveFailed;
                saveStatusDetail = error;
            }
            return false;
        }
        /// <summary>
        /// Reports whether persistent work may proceed. A true result means no stage launch, no
        /// storage block, no pending summon, no held lease and a passing preflight, and it also
        /// refreshes the authority's incompatible flag.
        /// </summary>
        private bool PersistentBoundaryReady()
        {
            if (stageLaunchInFlight) { return false; }
            if (unsupportedSave || storageUnavailableAtBoot || summon?.HasPending == true || mutationAuthority?.HasLease == true)
            {
                return false;
            }
            M5SaveFailureReason reason;
            string error;
            if (saveStore != null && !TryPersistentPreflight(out reason, out error))
            {
                return false;
            }
            if (mutationAuthority != null)
            {
                // The storage flags are left out of this expression because they are already false
                // once the checks above pass.
                mutationAuthority.SetIncompatibleState(
                    Pilot5v5QaBlocksMeta
                    || stageLaunchInFlight
                    || registeredM6Battle != null
                    || m3Session?.M6State.HasUnresolvedRun == true
                    || settlement?.Status.CanRetry == true);
            }
            return true;
        }
        /// <summary>
        /// Throws without a session, meta and save store. On first use it creates the authority and
        /// rebinds m3Session to a copy carrying it. On every call it recomputes the incompatible
        /// flag, and it builds the banner and coordinator when the coordinator is missing.
        /// </summary>
        private void EnsureM7Authority()
        {
            if (m3Session == null || metaState == null || saveStore == null)
            {
                throw new InvalidOperationException("A live session and save store are required.");
            }
            if (mutationAuthority == null)
            {
                mutationAuthority = new SessionMutationAuthority();
                // m3Session is replaced by the authority-bound session before Initialize, so the
                // authority is initialized with that bound session.
                m3Session = M7SessionTransactions.WithAuthority(m3Session, mutationAuthority);
                mutationAuthority.Initialize(m3Session);
            }
            mutationAuthority.SetIncompatibleState(
                Pilot5v5QaBlocksMeta
                || stageLaunchInFlight
                || unsupportedSave
                || storageUnavailableAtBoot
                || recoverableStorageBlocked
                || registeredM6Battle != null
                || m3Session.M6State.HasUnresolvedRun
                || settlement?.Status.CanRetry == true);
            if (summon == null)
            {
                // A failed banner build leaves m7Banner null and records the message. The next
                // coordinator rebuild tries again, and the coordinator meanwhile receives a null
                // banner together with the failure detail.
                if (m7Banner == null && sessionSeed?.SummonContent != null)
                {
                    try
                    {
                        m7Banner = sessionSeed.SummonContent.CreateBanner();
                        m7BannerStatusDetail = string.Empty;
                    }
                    catch (ArgumentException exception)
                    {
                        m7BannerStatusDetail = exception.Message;
                    }
                    catch (InvalidOperationException exception)
                    {
                        m7BannerStatusDetail = exception.Message;
                    }
                }
                // The blocking predicate is a lambda over live fields, so the coordinator reads
                // the current state each time it calls it. Unlike the incompatible flag above, it
                // leaves out the storage flags.
                summon = new M7TransactionCoordinator(
                    m3Session,
                    metaState,
                    saveStore,
                    m7Banner,
                    null,
                    () =>
                        Pilot5v5QaBlocksMeta
                        || stageLaunchInFlight
                        || registeredM6Battle != null
                        || m3Session.M6State.HasUnresolvedRun
                        || settlement?.Status.CanRetry == true,
                    null,
                    null,
                    m7BannerStatusDetail);
            }
        }
        /// <summary>
        /// Returns null when there is no authority. Otherwise it acquires a lease at the
        /// authority's current revision, stores it in rootLease and throws if the session is
        /// leased, stale or incompatible.
        /// </summary>
        private SessionMutationLease AcquireRootLease(SessionMutationKind kind)
        {
            if (Pilot5v5QaBlocksMeta)
            {
                throw new InvalidOperationException("The explicit QA 5v5 route blocks persistent mutation.");
            }
            if (stageLaunchInFlight)
            {
                throw new InvalidOperationException("The retained stage launch owns persistent publication.");
            }
            if (mutationAuthority == null) { return null; }
            SessionMutationLease lease;
            if (!mutationAuthority.TryAcquire(m3Session, mutationAuthority.Revision, kind, out lease))
            {
                throw new InvalidOperationException("The persistent session is leased, stale or incompatible.");
            }
            rootLease = lease;
            return lease;
        }
        /// <summary>
        /// Makes replacement the live session. During a stage launch only the exact retained
        /// candidate is accepted. With an authority, the replacement is rebound to it and published
        /// under a lease unless the candidate was already published.
        /// </summary>
        private void ActivateSession(IxlaLix.Tactics.Session.M3ApplicationSession replacement)
        {
            if (stageLaunchInFlight && !ReferenceEquals(stageLaunchAttempt?.Candidate, replacement))
            {
                throw new InvalidOperationException(
                    "Only the exact retained stage candidate may publish during confirmation.");
            }
            if (mutationAuthority != null)
            {
                if (!ReferenceEquals(replacement.MutationAuthority, mutationAuthority))
                {
                    replacement = M7SessionTransactions.WithAuthority(replacement, mutationAuthority);
                }
                if (!StageCandidateAlreadyPublished(replacement))
                {
                    // An active rootLease is reused, otherwise a new M6 lease is taken. Either way
                    // the using block disposes that lease once publication ends.
                    var lease = rootLease != null && rootLease.IsActive
                        ? rootLease
                        : AcquireRootLease(SessionMutationKind.M6);
                    using (lease)
                    {
                        if (!mutationAuthority.TryPublish(lease, replacement))
                        {
                            throw new InvalidOperationException("Persistent session revision changed before publication.");
                        }
                    }
                }
            }
            // The summon coordinator is disposed and cleared because it was bound to the old
            // session; EnsureM7Authority builds a new one on next use.
            RevokeF02QaAdmission();
            UnsubscribeSession(m3Session);
            summon?.Dispose();
            summon = null;
            m3Session = replacement;
            SubscribeSession(m3Session);
            if (mutationAuthority != null)
            {
                mutationAuthority.SetIncompatibleState(
                    Pilot5v5QaBlocksMeta
                    || stageLaunchInFlight
                    || unsupportedSave
                    || storageUnavailableAtBoot
                    || recoverableStorageBlocked
                    || registeredM6Battle != null
                    || m3Session.M6State.HasUnresolvedRun
                    || settlement?.Status.CanRetry == true);
            }
        }
        /// <summary>
        /// Keeps one root across scenes: a second instance destroys its own object. Persistence is
        /// set up before composition, and audio is created only if composition initialized.
        /// </summary>
        private void Awake()
        {
            if (current != null && current != this)
            {
                Destroy(gameObject);
                return;
            }
            current = this;
            DontDestroyOnLoad(gameObject);
            InitializePersistence();
            lifetime.TryInitialize(ComposeApplication);
            if (lifetime.IsInitialized)
            {
                presentationAudio = PresentationAudioRuntime.Create(
                    transform,
                    Resources.Load<PresentationAudioCatalog>("BattleEvolutionAudio"),
                    audioPreferenceStore);
            }
        }
    }
}
