/*
 * Gates QA-only 5v5 battle launches and alpha profile actions on the application root, refusing
 * both unless the booted session is idle. A 5v5 request waits in pendingPilot5v5 until
 * TryCreatePilot5v5QaBattle builds a CombatState and moves it to activePilot5v5 as a lease. Update
 * and OnDisable drop stale requests and previews, and RefreshPilot5v5Compatibility keeps the
 * mutation authority flagged incompatible while such work or a storage problem exists. Profile
 * changes run prepare, then confirm or cancel, from a bound Home owner: preparation records the
 * action, source and target, and confirmation publishes into a new directory, builds a replacement
 * store, session, authority and coordinator, and only then swaps them into the root.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Core;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Summon;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxlaLix.Tactics.Bootstrap
{
    public sealed partial class ApplicationRoot : MonoBehaviour
    {
        /// <summary>Compiles one QA 5v5 request only from its booted session; never publishes home.</summary>
        public static bool TryCreatePilot5v5QaBattle(Behaviour battleOwner, out CombatState state,
            out EncounterPresentationData data, out Pilot5v5QaBattleLease lease, out string error)
        {
            // Outputs are reset first, so every false return leaves nulls; the returns for a
            // missing root or a missing request give false with an empty error, and only the
            // invalid-request path and the catch fill it.
            state = null; data = null; lease = null; error = string.Empty;
            var app = current; if (app == null) return false;
            // A request that Update marked invalid blocks creation until CancelPilot5v5QaLaunch
            // clears the message.
            if (!string.IsNullOrEmpty(app.invalidPilot5v5Request)) { error = app.invalidPilot5v5Request; return false; }
            var request = app.pendingPilot5v5; if (request == null) return false;
            try
            {
                // All gate failures are thrown inside the try, so callers get error text rather
                // than an exception; the Battle scene must be active and the owner must be enabled
                // inside that same scene.
                if (app.activePilot5v5 != null || !request.Matches(app) ||
                    !app.Pilot5v5BaseReady("Assets/_Game/Scenes/10_Battle.unity") ||
                    HasConflictingPilot5v5Arguments() || battleOwner == null ||
                    !battleOwner.isActiveAndEnabled || battleOwner.gameObject.scene != SceneManager.GetActiveScene())
                    throw new InvalidOperationException("QA 5v5 launch is stale, conflicting or no longer isolated/ready.");
                var provider = ResolvePilot5v5Provider(request.EncounterKey);
                if (provider == null) throw new InvalidOperationException("QA 5v5 Resource descriptor is missing. Repair the internal package outside Play.");
                EncounterPresentationData localPresentation;
                EncounterSnapshot snapshot;
                // Owned unit ids take priority over definition ids; when neither list is given,
                // the provider's default snapshot and presentation are used unchanged.
                if (request.SelectedOwnedUnitIds != null)
                    snapshot = ComposeOwned5v5Team(request.Session, provider, request.SelectedOwnedUnitIds, out localPresentation).Snapshot;
                else if (request.SelectedDefinitionIds == null)
                {
                    snapshot = provider.CreateSnapshot();
                    localPresentation = provider.CreatePresentationData();
                }
                else snapshot = ComposePilot5v5Team(request.Session, provider, request.SelectedDefinitionIds, out localPresentation);

                var battleState = new CombatState(snapshot, DynamicInitiativeOptions.QaV1);
                var localLease = new Pilot5v5QaBattleLease(app, request, battleOwner);
                // Matches is checked again after composition and lease construction, so a session
                // change in between aborts before any root field is written.
                if (!request.Matches(app)) throw new InvalidOperationException("QA 5v5 session changed before publication.");
                // The request is cleared and the lease stored together, then compatibility is
                // recomputed; the out values are assigned only after this switch succeeds.
                app.pendingPilot5v5 = null; app.activePilot5v5 = localLease; app.RefreshPilot5v5Compatibility();
                state = battleState; data = localPresentation; lease = localLease;
                return true;
            }
            catch (Exception exception) { error = "QA 5v5 could not initialize: " + exception.Message; return false; }
        }

        /// <summary>Cancels only Home-prepared composition; no active lease, Battle, settlement, save or meta mutation.</summary>
        public static void CancelPilot5v5QaLaunch()
        {
            var app = current;
            // Nothing changes when no QA block is in effect or a lease is already active, so a
            // launched battle cannot be cancelled here.
            if (app == null || !app.Pilot5v5QaBlocksMeta || app.activePilot5v5 != null) return;
            app.pendingPilot5v5 = null; app.invalidPilot5v5Request = null; app.RefreshPilot5v5Compatibility();
        }

        /// <summary>
        /// Every condition must hold: an isolated QA profile with no selection error or pending
        /// choice, nothing unsaved or loading, no summon pending or awaiting its result, an
        /// unleased authority that is the session's own, no battle, unresolved run or retryable
        /// settlement, and the given scene active. A null summon or settlement counts as idle
        /// because "?. != true" treats null as false.
        /// </summary>
        bool Pilot5v5BaseReady(string scene) =>
            current == this && IsInitialized && m3Session != null && metaState != null &&
            profileLocation != null && profileLocation.IsQa &&
            profileLocation.SelectionError.Length == 0 && profileSafety != null &&
            !profileSafety.ChoiceRequired && !pendingProfileAction.HasValue &&
            saveStore != null && !saveDirty && !loadingHome && !stageLaunchInFlight &&
            !unsupportedSave && !storageUnavailableAtBoot && !recoverableStorageBlocked &&
            summon?.HasPending != true && summon?.IsResultReady != true &&
            mutationAuthority != null && ReferenceEquals(m3Session.MutationAuthority, mutationAuthority) &&
            !mutationAuthority.HasLease && activeBattleRunContext == null && registeredM6Battle == null &&
            !m3Session.M6State.HasUnresolvedRun && settlement?.Status.CanRetry != true &&
            SceneManager.GetActiveScene().path == scene;

        /// <summary>
        /// Returns true as soon as any listed flag appears among the current process arguments; the
        /// arguments are read again on each call.
        /// </summary>
        static bool HasConflictingPilot5v5Arguments()
        {
            // Flags must match an argument exactly. A value such as "--dalverex-cd02b=1" does not count
            // as a conflict.
            foreach (var flag in new[] { "--dalverex-cd02b", "--dalverex-cd03a", "--dalverex-cd03c", "--dalverex-cd03e", "--dalverex-cd03f",
                "--dalverex-cd03g2", "--dalverex-cd03g4" })
                if (Array.Exists(Environment.GetCommandLineArgs(), value =>
                    StringComparer.Ordinal.Equals(value, flag))) return true;
            return false;
        }

        /// <summary>
        /// The incompatible flag is recomputed from the full set of blocking conditions on every
        /// call, so clearing one condition leaves the flag set while any other still holds. Without
        /// an authority nothing is recorded.
        /// </summary>
        void RefreshPilot5v5Compatibility()
        {
            var authority = mutationAuthority; if (authority == null) return;
            authority.SetIncompatibleState(Pilot5v5QaBlocksMeta || stageLaunchInFlight || unsupportedSave ||
                storageUnavailableAtBoot || recoverableStorageBlocked || registeredM6Battle != null ||
                (m3Session?.M6State.HasUnresolvedRun ?? false) || (settlement?.Status.CanRetry ?? false));
        }

        /// <summary>
        /// Previews are checked every frame whether or not QA blocks meta; the Home and request
        /// checks below run only while the block is in effect.
        /// </summary>
        void Update()
        {
            if (owned5v5TeamPreview != null && (!owned5v5TeamPreview.Matches(this) || !Pilot5v5CanPrepareHome()))
                owned5v5TeamPreview = null;
            if (pilot5v5TeamPreview != null && (!pilot5v5TeamPreview.Matches(this) || !Pilot5v5CanPrepareHome()))
                pilot5v5TeamPreview = null;
            if (!Pilot5v5QaBlocksMeta) return;
            // The Home-pending marker clears once the Home scene is active, and the authority flag
            // is then recomputed.
            if (pilot5v5HomePending && SceneManager.GetActiveScene().path == "Assets/_Game/Scenes/01_Home.unity")
            { pilot5v5HomePending = false; RefreshPilot5v5Compatibility(); }
            // A request whose session no longer matches is turned into an error message that
            // TryCreatePilot5v5QaBattle reports and CancelPilot5v5QaLaunch clears.
            if (pendingPilot5v5 != null && !pendingPilot5v5.Matches(this))
            { pendingPilot5v5 = null; invalidPilot5v5Request = "QA 5v5 profile/session changed. Cancel this request and prepare again."; RefreshPilot5v5Compatibility(); }
        }

        /// <summary>
        /// Previews are always discarded; pending, active and invalid QA state is reset only while
        /// the QA block is in effect, followed by a compatibility refresh.
        /// </summary>
        void OnDisable()
        { owned5v5TeamPreview = null; pilot5v5TeamPreview = null;
            if (!Pilot5v5QaBlocksMeta) return;
            pendingPilot5v5 = null; activePilot5v5 = null; invalidPilot5v5Request = null; pilot5v5HomePending = false;
            RefreshPilot5v5Compatibility(); }

        /// <summary>
        /// Runs once: an existing safety object makes later calls no-ops. A missing location falls
        /// back to an explicit fixture at the save store directory, so saveStore must already be
        /// set.
        /// </summary>
        void AttachProfileSafety(M3ApplicationSession canonical)
        {
            if (profileSafety != null) return;
            profileLocation = profileLocation ?? AlphaProfileLocation.ExplicitFixture(saveStore.DirectoryPath);
            profileSafety = CreateProfileSafety(saveStore.DirectoryPath, canonical,
                profileLocation.RequiresComplete, profileLocation.ChoiceRequired);
            saveStore.AttachSafety(profileSafety);
        }

        /// <summary>
        /// The validator closure captures the canonical session; build identity joins
        /// Application.version and Application.buildGUID with a slash, and a missing location
        /// passes an empty selection error.
        /// </summary>
        AlphaProfileSafety CreateProfileSafety(string directory, M3ApplicationSession canonical,
            bool complete = false, bool choice = false) =>
            new AlphaProfileSafety(directory, envelope => ValidateProfileContent(canonical, envelope),
                CatalogFingerprint(canonical), Application.version + "/" + Application.buildGUID,
                complete, choice, profileLocation?.SelectionError ?? string.Empty);

        /// <summary>
        /// An empty return means accepted, anything else is the rejection reason; exceptions become
        /// a message. Reconstruct runs first, and M6 content is resolved only when the envelope
        /// holds at least one completed activity, pending run or settlement receipt.
        /// </summary>
        string ValidateProfileContent(M3ApplicationSession canonical, M5SaveEnvelopeDto envelope)
        {
            try
            {
                M5SessionPersistence.Reconstruct(canonical, envelope);
                if (envelope.completedActivityIds.Length == 0 && envelope.pendingBattleRuns.Length == 0 &&
                    envelope.terminalSettlementReceipts.Length == 0) return string.Empty;
                var content = ResolveM6Content();
                // The lookups are made only for their failure: if one throws, the catch reports
                // that the build cannot resolve the profile.
                foreach (var id in envelope.completedActivityIds)
                    content.Activities.Get(new ActivityId(id));
                foreach (var run in envelope.pendingBattleRuns)
                {
                    var activity = content.Activities.Get(new ActivityId(run.activityId));
                    content.Rewards.Get(run.rewardDefinitionId);
                    // Pending runs must match the activity's encounter and reward ids; settlement
                    // receipts below are checked against the reward id only.
                    if (!StringComparer.Ordinal.Equals(activity.EncounterDefinitionId, run.encounterDefinitionId) ||
                        !StringComparer.Ordinal.Equals(activity.RewardDefinitionId, run.rewardDefinitionId))
                        return "Pending Battle content does not match the current activity: " + run.activityId;
                }
                foreach (var receipt in envelope.terminalSettlementReceipts)
                {
                    var activity = content.Activities.Get(new ActivityId(receipt.activityId));
                    content.Rewards.Get(receipt.rewardDefinitionId);
                    if (!StringComparer.Ordinal.Equals(activity.RewardDefinitionId, receipt.rewardDefinitionId))
                        return "Settlement reward does not match the current activity: " + receipt.activityId;
                }
                return string.Empty;
            }
            catch (Exception e) { return "Current build cannot safely resolve this profile: " + e.Message; }
        }

        /// <summary>
        /// Each fact carries a kind prefix and the list is sorted ordinally before hashing, so the
        /// result does not depend on enumeration order. Activity facts join only when the seed has
        /// M6 content. With 12 characters the result reads "12 characters / " plus 64 uppercase hex
        /// digits, since SHA-256 gives 32 bytes and the dashes are removed.
        /// </summary>
        string CatalogFingerprint(M3ApplicationSession canonical)
        {
            var facts = canonical.CharacterDefinitions.Select(value => "character:" + value.Id.Value)
                .Concat(canonical.CombatKitBindings.Select(value => "kit:" + value.CombatKitId))
                .Concat(canonical.EquipmentCatalog.Definitions.Select(value => "equipment:" + value.Id.Value))
                .Concat(canonical.EquipmentSetCatalog.Definitions.Select(value => "set:" + value.Id.Value));
            if (sessionSeed?.M6Content != null) facts = facts.Concat(ResolveM6Content().Activities.Definitions
                .Select(value => "activity:" + value.Id.Value + "/" + value.EncounterDefinitionId + "/" + value.RewardDefinitionId));
            var order = string.Join("\n", facts.OrderBy(value => value, StringComparer.Ordinal));
            using var sha = SHA256.Create();
            return canonical.CharacterDefinitions.Count + " characters / " + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(order))).Replace("-", string.Empty);
        }

        /// <summary>Read-only branded status; action state is changed only by explicit Home choices.</summary>
        public static bool TryGetAlphaProfileSafety(out AlphaProfileSafetySnapshot snapshot)
        {
            snapshot = null;
            if (current?.profileSafety == null) return false;
            var app = current;
            // A profile-safety message takes precedence over the save status text, and any
            // metadata warning is appended on its own line.
            var detail = app.profileSafetyDetail.Length == 0 ? app.saveStatusDetail : app.profileSafetyDetail;
            if (app.profileSafety.MetadataWarning.Length != 0)
                detail += "\n" + app.profileSafety.MetadataWarning;
            // The change-ready flag needs a QA location without selection error and a passing
            // ProfileChangeReady; pending reflects whether an action is prepared.
            snapshot = new AlphaProfileSafetySnapshot(
                app.profileLocation.IsQa ? "ISOLATED ALPHA QA" : "LOCAL PROFILE",
                app.saveStore.DirectoryPath, app.profileSafety.CatalogIdentity, detail,
                app.profileSafety.LastSnapshotPath, app.profileSafety.ChoiceRequired,
                app.profileLocation.IsQa && app.profileLocation.SelectionError.Length == 0 && app.ProfileChangeReady(), app.pendingProfileAction.HasValue);
            return true;
        }

        /// <summary>Claims Home commands only while booted Home is simultaneously active.</summary>
        public static bool TryBindAlphaProfileHome(Behaviour owner, Func<bool> isReady)
        {
            var app = current;
            if (app == null || !app.IsInitialized || owner == null || !owner.isActiveAndEnabled || isReady == null) return false;
            var scene = SceneManager.GetActiveScene();
            // Binding requires the active Home scene to be loaded and to contain the owner.
            if (!scene.IsValid() || !scene.isLoaded || scene.path != "Assets/_Game/Scenes/01_Home.unity" || owner.gameObject.scene != scene) return false;
            // A different owner that is still enabled keeps the binding; a disabled previous owner
            // can be replaced.
            if (app.profileHomeOwner != null && !ReferenceEquals(app.profileHomeOwner, owner) && app.profileHomeOwner.isActiveAndEnabled) return false;
            // Switching to a new owner cancels any prepared change before the owner and its
            // readiness callback are stored; rebinding the same owner keeps the prepared change.
            if (!ReferenceEquals(app.profileHomeOwner, owner)) CancelAlphaProfileChange(); app.profileHomeOwner = owner; app.profileHomeReady = isReady; return true;
        }

        /// <summary>
        /// Rechecks the bound owner and Home scene each call; a readiness callback that throws is
        /// treated as not ready.
        /// </summary>
        bool InStableHomeProfileContext()
        {
            if (!IsInitialized || !isActiveAndEnabled || loadingHome || profileHomeOwner == null || !profileHomeOwner.isActiveAndEnabled || profileHomeReady == null) return false;
            var scene = SceneManager.GetActiveScene();
            if (!scene.IsValid() || !scene.isLoaded || scene.path != "Assets/_Game/Scenes/01_Home.unity" || profileHomeOwner.gameObject.scene != scene) return false;
            try { return profileHomeReady(); } catch (Exception) { return false; }
        }

        /// <summary>
        /// Adds to the stable Home check the absence of a stage launch, battle, unresolved run,
        /// retryable settlement, summon work, authority lease and unsaved changes.
        /// </summary>
        bool ProfileChangeReady()
        {
            return !stageLaunchInFlight && InStableHomeProfileContext() && registeredM6Battle == null &&
                activeBattleRunContext == null && m3Session?.M6State.HasUnresolvedRun != true &&
                settlement?.Status.CanRetry != true && summon?.HasPending != true &&
                summon?.IsResultReady != true && mutationAuthority?.HasLease != true && !saveDirty;
        }

        /// <summary>Creates a complete backup from the current saved profile without replacing it.</summary>
        public static bool TryBackupAlphaProfile(out string detail)
        {
            // This default text is what callers receive when the gate below fails.
            detail = "Backup requires initialized stable Home with no Battle, transition, transaction or unsaved state.";
            if (current?.profileSafety == null || !current.ProfileChangeReady()) return false;
            try
            {
                // While a choice is still required, the backup is taken from OriginalDirectory
                // with a fresh seed session, and the temporary safety object is disposed by the
                // using declaration.
                if (current.profileSafety.ChoiceRequired)
                {
                    // Safety-slot backup still branches from the original copy, never its new primary.
                    using var originalSafety = current.CreateProfileSafety(
                        current.profileLocation.OriginalDirectory, current.sessionSeed.CreateSession());
                    detail = "Verified original snapshot: " + originalSafety.CreateBackup();
                }
                else detail = "Verified snapshot: " + current.profileSafety.CreateBackup();
                current.profileSafetyDetail = detail;
                return true;
            }
            catch (Exception error)
            {
                // The failure text goes both to the caller and to profileSafetyDetail, where
                // TryGetAlphaProfileSafety shows it.
                detail = current.profileSafetyDetail = "Backup failed; no profile was changed: " + error.Message;
                return false;
            }
        }

        /// <summary>Prepares one read-only publication; no meta, Save slot or authority is changed.</summary>
        public static bool TryPrepareAlphaProfileChange(AlphaProfileAction action, out string detail)
        {
            // Unlike backup, this gate also requires an isolated QA location with no selection
            // error.
            detail = "Profile change is unavailable while Battle, a transaction or unsaved state is active.";
            if (current?.profileSafety == null || !current.profileLocation.IsQa || current.profileLocation.SelectionError.Length != 0 || !current.ProfileChangeReady()) return false;
            var app = current;
            // Earlier preparation is cleared first, so a failed preparation leaves no pending
            // action or copy token.
            app.pendingProfileAction = null; app.profileCopyToken = null;
            try
            {
                if (!Enum.IsDefined(typeof(AlphaProfileAction), action)) throw new ArgumentOutOfRangeException("action");
                // Only snapshot recovery avoids publishing to the primary location, writing to a
                // new recovery directory instead; every other action requires ChoiceRequired, so
                // an established slot is never overwritten.
                var publishesPrimary = action != AlphaProfileAction.RecoverLatestSnapshot;
                if (publishesPrimary && !app.profileSafety.ChoiceRequired) throw new InvalidOperationException("An existing slot cannot be replaced.");
                app.profileTarget = publishesPrimary ? app.profileLocation.DirectoryPath : app.profileLocation.NewRecoveryDirectory();
                // CopyExisting takes its source from the original directory; StartFreshIsolated
                // gets no token and later publishes a fresh seed.
                if (action == AlphaProfileAction.CopyExisting) app.profileCopyToken = app.profileSafety.PrepareCopy(app.profileLocation.OriginalDirectory);
                else if (action == AlphaProfileAction.RecoverLatestSnapshot)
                {
                    var snapshot = app.profileSafety.GetLatestSnapshot();
                    if (string.IsNullOrEmpty(snapshot)) throw new InvalidOperationException("No verified snapshot is available for this slot.");
                    app.profileCopyToken = app.profileSafety.PrepareRecovery(snapshot);
                }
                // Decoding and reconstructing the source into a throwaway session checks it loads
                // in this build before the action is recorded; a throw lands in the catch.
                if (app.profileCopyToken != null)
                {
                    var json = File.ReadAllText(Path.Combine(app.profileCopyToken.SourceDirectory, app.profileCopyToken.SourceFileName));
                    new M5JsonSaveCodec().TryDecode(json, out var envelope, out var error);
                    M5SessionPersistence.Reconstruct(app.sessionSeed.CreateSession(), envelope);
                }
                // The action is recorded only after every check has passed.
                app.pendingProfileAction = action;
                // The confirmation text shows the primary hash for a copy, and adds the snapshot
                // directory name and creation time only when the token has a manifest hash.
                app.profileSafetyDetail = detail = "CONFIRM " + action + " into a NEW isolated profile. Original files remain untouched.\n" +
                    (app.profileCopyToken == null ? "Fresh QA seed; no original progress is imported." : "Primary SHA-256: " + app.profileCopyToken.PrimarySha256 +
                    (app.profileCopyToken.ManifestHash.Length == 0 ? string.Empty : "\nSNAPSHOT ID " + Path.GetFileName(app.profileCopyToken.SourceDirectory) + "\nSNAPSHOT UTC " + app.profileCopyToken.SnapshotCreatedUtc));
                return true;
            }
            catch (Exception error) { app.profileSafetyDetail = detail = error.Message; return false; }
        }

        /// <summary>Clears only the in-memory pending target; authority/save state is untouched.</summary>
        public static void CancelAlphaProfileChange()
        {
            // Only in-memory preparation is cleared, including the status detail; no files, store
            // or authority are touched.
            if (current == null) return; current.pendingProfileAction = null;
            current.profileCopyToken = null; current.profileTarget = null; current.profileSafetyDetail = string.Empty;
        }

        /// <summary>Immediately publishes the sealed candidate and atomically switches implementation objects.</summary>
        public static bool TryConfirmAlphaProfileChange(out string detail)
        {
            detail = "No safe profile change is pending.";
            if (current == null || !current.pendingProfileAction.HasValue || !current.ProfileChangeReady()) return false;
            var root = current;
            // These locals hold candidate objects the root does not yet own, so the catch can
            // dispose them; each is set to null once handed to the root.
            AlphaProfileSafety changeSafety = null;
            IxlaLix.Tactics.Session.SessionMutationAuthority replacementAuthority = null;
            M7TransactionCoordinator replacementSummon = null;
            try
            {
                var candidateSession = root.sessionSeed.CreateSession();
                var action = root.pendingProfileAction.Value;
                // A fresh start publishes a captured initial meta for the seed session; other
                // actions publish the prepared copy token.
                if (action == AlphaProfileAction.StartFreshIsolated)
                    root.profileSafety.PublishFresh(M5SessionPersistence.Capture(
                        candidateSession, CreateInitialMeta()), root.profileTarget);
                else root.profileSafety.PublishCopy(root.profileCopyToken, root.profileTarget);
                // The new safety object is created with complete set to true for the published
                // target.
                changeSafety = root.CreateProfileSafety(root.profileTarget, candidateSession, true);
                var newStore = new M5LocalSaveStore(root.profileTarget, null);
                newStore.AttachSafety(changeSafety);
                var load = newStore.Load();
                // Any load result other than a primary load aborts with the load's own detail.
                if (load.Kind != M5SaveLoadKind.Primary) throw new IOException(load.Detail);
                var newSession = M5SessionPersistence.Reconstruct(candidateSession, load.Envelope);
                var newMeta = M5SessionPersistence.ReadMeta(load.Envelope);
                // The new authority is bound to the session and flagged incompatible when the
                // loaded profile carries an unresolved run.
                var authority = replacementAuthority = new SessionMutationAuthority();
                newSession = M7SessionTransactions.WithAuthority(newSession, authority);
                authority.Initialize(newSession);
                authority.SetIncompatibleState(newSession.M6State.HasUnresolvedRun);
                // The blocking predicate reads root fields at call time, so after the swap it
                // reflects the new session and battle state.
                var transaction = replacementSummon = new M7TransactionCoordinator(
                    newSession, newMeta, newStore, root.m7Banner, null,
                    () => root.stageLaunchInFlight || root.registeredM6Battle != null || root.m3Session.M6State.HasUnresolvedRun || root.settlement?.Status.CanRetry == true,
                    null, null, root.m7BannerStatusDetail);

                // Publication and implementation construction are complete; switch atomically.
                root.profileLocation.SelectPublished(root.profileTarget);
                // Swap order: QA admission is revoked and the old session unsubscribed before its
                // replacement is installed, and the old summon and authority are disposed or
                // retired before the new ones take their place.
                root.RevokeF02QaAdmission();
                root.UnsubscribeSession(root.m3Session);
                root.saveStore = newStore;
                root.summon?.Dispose(); root.mutationAuthority?.Retire();
                // Setting changeSafety to null keeps the catch from disposing the instance now
                // owned by the root.
                root.profileSafety.Dispose(); root.profileSafety = changeSafety; changeSafety = null;
                root.m3Session = newSession; root.metaState = newMeta;
                root.mutationAuthority = authority; root.summon = transaction; replacementAuthority = null; replacementSummon = null;
                root.activeBattleRunContext = null; root.registeredM6Battle = null; root.settlement = null;
                // All storage flags are reset, then saveDirty is derived again from
                // HasInterruptedPendingRun.
                root.saveDirty = root.unsupportedSave = root.storageUnavailableAtBoot = root.recoverableStorageBlocked = false;
                root.saveDirty = root.HasInterruptedPendingRun;
                root.saveStatus = M5SaveStatus.LoadedPrimary;
                root.saveStatusDetail = newSession.M6State.HasUnresolvedRun
                    ? "ISOLATED QA PROFILE LOADED; EXISTING BATTLE CHECKPOINT/RETRY REQUIRED"
                    : "VERIFIED ISOLATED QA PROFILE LOADED";
                // The new session is subscribed before pending state is cleared;
                // CancelAlphaProfileChange also empties the detail, which the next line then sets.
                root.SubscribeSession(newSession);
                CancelAlphaProfileChange();
                detail = root.profileSafetyDetail = "Isolated QA profile loaded. It is an independent copy, never merged back. Do not open newer profiles in older builds.";
                return true;
            }
            catch (Exception error)
            {
                // Nothing live or live-owned has changed. Clean only the failed candidate's temporary state.
                changeSafety?.Dispose(); replacementSummon?.Dispose(); replacementAuthority?.Retire();
                // Only the pending action is cleared here; the copy token and target remain until
                // the next preparation or cancel.
                root.pendingProfileAction = null;
                detail = root.profileSafetyDetail = "Profile publication failed; the previous live session and original files remain unchanged: " + error.Message;
                return false;
            }
        }
    }
}
