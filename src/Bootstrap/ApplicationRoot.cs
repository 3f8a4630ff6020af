/*
 * Entry points for Alpha training arenas, QA battles and QA 5v5 team preparation, all run through
 * the single live root that the static `current` field holds. Arena selection and QA previews are
 * allowed only after long chains of readiness checks over the session, save, summon, settlement
 * and battle fields. The dynamic-initiative QA battle is built from a snapshot copy with two
 * diagnostic abilities added. F02 QA admission ownership is checked by reference against `current`
 * on the Unity main context, and logout and reconcile re-check that ownership while awaiting. A
 * pilot preview must exist and still match the owner before a launch request is published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaLix.Tactics.Bootstrap
{
    [UnityEngine.DisallowMultipleComponent]
    public sealed partial class ApplicationRoot : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Login cancellation source that RevokeF02QaAdmission cancels along with the admission it
        /// drops.
        /// </summary>
        private CancellationTokenSource f02QaLogin;
        /// <summary>
        /// Admission currently owned by this root; ownership checks compare it by reference, and it
        /// is cleared before logout and on revoke.
        /// </summary>
        private F02ClientQaAdmission f02QaAdmission;
        /// <summary>
        /// Encounter keys accepted by ResolvePilot5v5Provider; each one maps to exactly one
        /// Resources path and one expected encounter id, and any other key throws.
        /// </summary>
        public const string Pilot5v5QaEncounterKey = "pilot";
        public const string Crossroads5v5QaEncounterKey = "crossroads";
        public const string Fire5v5QaEncounterKey = "fire5v5";
        public const string Water5v5QaEncounterKey = "water5v5";
        public const string Wind5v5QaEncounterKey = "wind5v5";
        public const string Light5v5QaEncounterKey = "light5v5";
        public const string Dark5v5QaEncounterKey = "dark5v5";
        /// <summary>
        /// Owned-unit preview; it is set to null whenever a pilot preview is created or a pilot
        /// request is published, so at most one preview path stays live.
        /// </summary>
        private Owned5v5QaTeamPreview owned5v5TeamPreview;
        private long owned5v5PreviewGeneration;
        /// <summary>
        /// Pilot preview and its generation counter; each new preview takes the counter plus one,
        /// so an older preview object no longer equals the stored reference.
        /// </summary>
        private Pilot5v5QaTeamPreview pilot5v5TeamPreview;
        private long pilot5v5PreviewGeneration;
        /// <summary>
        /// Request published by TryPreparePilot5v5QaLaunch once the selection has validated and
        /// composed.
        /// </summary>
        private Pilot5v5Request pendingPilot5v5;
        private Pilot5v5QaBattleLease activePilot5v5;
        private string invalidPilot5v5Request;
        private bool pilot5v5HomePending;
        /// <summary>
        /// Profile location; the QA paths require IsQa with an empty SelectionError, and F02 uses
        /// its QaRoot as the working directory.
        /// </summary>
        AlphaProfileLocation profileLocation;
        AlphaProfileSafety profileSafety;
        AlphaProfileAction? pendingProfileAction;
        AlphaProfileCopyToken profileCopyToken;
        string profileTarget;
        private UnityEngine.Behaviour profileHomeOwner;
        private Func<bool> profileHomeReady;
        /// <summary>
        /// Stage team preview; arena selection and clearing both null it so a preview from an
        /// earlier arena is not reused.
        /// </summary>
        StageTeamPreview stagePreview;
        StageTeamPreview preparedStagePreview;
        Session.M3ApplicationSession preparedStageSession;
        long preparedStageRevision;
        long stagePreviewGeneration;
        StageLaunchAttempt stageLaunchAttempt;
        bool stageLaunchInFlight;
        Session.StageTeamKey? queuedStagePreparation;
        /// <summary>
        /// Confirmed Training key and unit pair; the dynamic-initiative QA battle requires the
        /// stored preset for this key to hold exactly this pair in this order.
        /// </summary>
        Session.StageTeamKey? confirmedTrainingKey;
        IReadOnlyList<Progression.OwnedUnitId> confirmedTrainingPair;
        Session.M3BattleStart pendingTrainingStart;
        Session.M3ApplicationSession pendingTrainingSource;
        long pendingTrainingRevision;
        /// <summary>
        /// The live root instance. The static entry points read it, and the F02 ownership checks
        /// compare against it by reference.
        /// </summary>
        private static ApplicationRoot current;
        private M3ApplicationSessionSeed sessionSeed;
        private Session.M3ApplicationSession m3Session;
        private M5LocalSaveStore saveStore;
        private Persistence.M5MetaState metaState;
        private Persistence.M5SaveStatus saveStatus;
        private string saveStatusDetail;
        /// <summary>
        /// Unsaved changes flag; the QA battle refuses to start while it is set, and SaveIfDirty is
        /// the step that settles it before arena launch.
        /// </summary>
        private bool saveDirty;
        private string testSaveDirectory;
        private bool loadingHome;
        private Session.BattleRunContext activeBattleRunContext;
        private Combat.CombatState registeredM6Battle;
        private M6SettlementCoordinator settlement;
        private Session.SessionMutationAuthority mutationAuthority;
        private M7TransactionCoordinator summon;
        private Summon.SummonBannerDefinition m7Banner;
        private string m7BannerStatusDetail;
        private bool unsupportedSave;
        private bool storageUnavailableAtBoot;
        private bool recoverableStorageBlocked;
        private Session.SessionMutationLease rootLease;
        private PresentationAudioRuntime presentationAudio;
        private IAudioPreferenceStore audioPreferenceStore;

        /// <summary>
        /// Set to one of the five arena keys by TryPrepareAlphaArenaLaunch and to null by
        /// ClearAlphaArenaSelection; compared ordinally with the confirmed Training key's StageId.
        /// </summary>
        public string ActiveAlphaArenaKey { get; private set; }

        /// <summary>
        /// Checks run from cheapest to costliest: key, Home scene and session, pending battle or
        /// settlement, summon authority, and finally a checkpoint save. Selection state changes
        /// only after the save succeeds, so any earlier failure leaves the previous arena
        /// untouched. For example, "fire" from an initialized Home with a dirty save writes the
        /// checkpoint, clears the handoff and sets ActiveAlphaArenaKey to "fire".
        /// </summary>
        public bool TryPrepareAlphaArenaLaunch(string key, out string error)
        {
            error = string.Empty;
            if (key != "fire" && key != "water"
                && key != "wind" && key != "light"
                && key != "dark")
            {
                error = "Choose one of the five Alpha training arenas.";
                return false;
            }
            if (!IsInitialized || m3Session == null || saveStore == null
                || UnityEngine.SceneManagement.SceneManager.GetActiveScene().path != "Assets/_Game/Scenes/01_Home.unity")
            {
                error = "Alpha training must start from the initialized Home session.";
                return false;
            }
            if (registeredM6Battle != null || activeBattleRunContext != null
                || m3Session.M6State.HasUnresolvedRun
                || settlement?.Status.CanRetry == true || !PersistentBoundaryReady())
            {
                error = "Finish the pending Battle, settlement or save operation first.";
                return false;
            }
            // The summon coordinator is read only after EnsureM7Authority; if it is still null or
            // cannot start a mutation, the launch is refused.
            EnsureM7Authority();
            if (summon == null || !summon.GetSnapshot().CanStartMutation)
            {
                error = "Finish the pending Summon, QA confirmation or profile operation first.";
                return false;
            }
            // When the save fails, the caller receives the status detail that SaveIfDirty left
            // behind, not a fixed message.
            if (!SaveIfDirty(IxlaLix.Tactics.Persistence.M5SaveStatus.Saved, "ALPHA TRAINING CHECKPOINT SAVED"))
            {
                error = saveStatusDetail;
                return false;
            }
            // Drops any prepared or confirmed Training team from an earlier arena before the new
            // key is recorded.
            ClearStageTrainingHandoff();
            stagePreview = null;
            ActiveAlphaArenaKey = key;
            return true;
        }
        /// <summary>
        /// Does nothing while a stage launch is in flight or outside the Home scene, so a launch
        /// that is underway keeps its arena key.
        /// </summary>
        public void ClearAlphaArenaSelection()
        {
            if (!stageLaunchInFlight && UnityEngine.SceneManagement.SceneManager.GetActiveScene().path == "Assets/_Game/Scenes/01_Home.unity")
            {
                ClearStageTrainingHandoff();
                stagePreview = null;
                ActiveAlphaArenaKey = null;
            }
        }

        /// <summary>
        /// When not requested, returns false with an empty error and never inspects the snapshot; a
        /// null snapshot throws only when the battle was requested. It then requires the full
        /// readiness chain, refuses if the diagnostic ids already exist, and builds a new state
        /// from a copied catalog and copied units using DynamicInitiativeOptions.QaV1.
        /// </summary>
        public static bool TryCreateDynamicInitiativeQaBattle(
            Combat.EncounterSnapshot snapshot,
            bool requested,
            out Combat.CombatState state,
            out string error)
        {
            // Serves only as the out target for the two catalog lookups below.
            Combat.AbilitySpec existing = default;
            state = null;
            error = string.Empty;
            if (!requested)
            {
                return false;
            }
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }
            ApplicationRoot owner = current;
            // Ready requires an isolated QA profile with no pending profile choice or action, a
            // clean save, no summon, lease, battle or retryable settlement, and a confirmed
            // TrainingArena key whose StageId matches the active arena key. The preset's units
            // must equal the confirmed pair in order, because SequenceEqual is order-sensitive,
            // and the active scene must be the Battle scene.
            bool ready = owner != null && owner.IsInitialized && owner.m3Session != null
                && owner.profileLocation != null && owner.profileLocation.IsQa
                && owner.profileLocation.SelectionError.Length == 0
                && owner.profileSafety != null && !owner.profileSafety.ChoiceRequired
                && !owner.pendingProfileAction.HasValue
                && owner.saveStore != null && !owner.saveDirty && !owner.loadingHome
                && !owner.stageLaunchInFlight && !owner.unsupportedSave
                && !owner.storageUnavailableAtBoot && !owner.recoverableStorageBlocked
                && !(owner.summon?.HasPending ?? false)
                && owner.mutationAuthority != null && !owner.mutationAuthority.HasLease
                && owner.activeBattleRunContext == null && owner.registeredM6Battle == null
                && !owner.m3Session.M6State.HasUnresolvedRun
                && !(owner.settlement?.Status.CanRetry ?? false)
                && owner.confirmedTrainingKey.HasValue && owner.confirmedTrainingPair != null
                && owner.confirmedTrainingKey.Value.SourceKind == Session.StageTeamSourceKind.TrainingArena
                && StringComparer.Ordinal.Equals(owner.ActiveAlphaArenaKey, owner.confirmedTrainingKey.Value.StageId)
                && owner.m3Session.StageTeamPresets.TryGet(owner.confirmedTrainingKey.Value, out Session.StageTeamPreset preset)
                && preset.OwnedUnitIds.SequenceEqual(owner.confirmedTrainingPair)
                && UnityEngine.SceneManagement.SceneManager.GetActiveScene().path == "Assets/_Game/Scenes/10_Battle.unity";
            if (!ready)
            {
                error = "CD-02B requires a ready isolated QA profile and a confirmed Training team. Use the internal QA build, prepare a Training arena, and resolve pending operations first. Official profiles and rewarded activities keep the existing scheduler.";
                return false;
            }
            // If either id is present the call is refused, so an existing catalog entry is never
            // shadowed or duplicated.
            if (snapshot.AbilityCatalog.TryGet("qa.cd02b.slow-strike", out existing)
                || snapshot.AbilityCatalog.TryGet("qa.cd02b.haste-strike", out existing))
            {
                error = "CD-02B diagnostic ability IDs already exist. Preserve the source catalog and reload Training.";
                return false;
            }
            // Copying into a new list leaves the snapshot's own catalog unchanged when the two
            // specs are added.
            var abilities = new List<Combat.AbilitySpec>(snapshot.AbilityCatalog.Abilities);
            // The two diagnostic specs are identical except for the initiative modifier, which is
            // -25 here and +25 for haste-strike.
            abilities.Add(new Combat.AbilitySpec(
                "qa.cd02b.slow-strike",
                0,
                1,
                3,
                default(Combat.AbilityTargetRelation),
                null,
                new Combat.EffectSpec(default(Combat.AbilityEffectKind), 0),
                0,
                null,
                false,
                new Combat.InitiativeModifierSpec(-25)));
            abilities.Add(new Combat.AbilitySpec(
                "qa.cd02b.haste-strike",
                0,
                1,
                3,
                default(Combat.AbilityTargetRelation),
                null,
                new Combat.EffectSpec(default(Combat.AbilityEffectKind), 0),
                0,
                null,
                false,
                new Combat.InitiativeModifierSpec(25)));
            var units = new List<Combat.EncounterUnitSnapshot>(snapshot.Units.Count);
            foreach (Combat.EncounterUnitSnapshot unit in snapshot.Units)
            {
                IEnumerable<string> abilityIds;
                // Only units whose Team is the enum's default value receive the two diagnostic
                // ids. For example, a default-team unit with [a, b] becomes [a, b, slow-strike,
                // haste-strike], and units on every other team keep their lists.
                if (unit.Team != default)
                {
                    abilityIds = unit.AbilityIds;
                }
                else
                {
                    abilityIds = unit.AbilityIds.Concat(
                        new[] { "qa.cd02b.slow-strike", "qa.cd02b.haste-strike" });
                }
                // Each unit is rebuilt with the same id, team, coordinate, facing and stats, so
                // only its ability list can differ.
                units.Add(new Combat.EncounterUnitSnapshot(
                    unit.Id,
                    unit.Team,
                    unit.StartingCoordinate,
                    unit.Facing,
                    unit.Stats,
                    abilityIds));
            }
            // The grid is reused from the source snapshot; units and catalog are the rebuilt
            // copies.
            state = new Combat.CombatState(
                new Combat.EncounterSnapshot(
                    snapshot.Grid,
                    units,
                    new Combat.AbilityCatalog(abilities)),
                Combat.DynamicInitiativeOptions.QaV1);
            return true;
        }

        /// <summary>
        /// Throws off the Unity main context. Otherwise true only when a root exists, holds this
        /// exact admission, and the admission reports IsCurrent.
        /// </summary>
        internal static bool OwnsF02QaAdmission(F02ClientQaAdmission admission)
        {
            RequireF02QaUnityThread();
            return current != null
                && ReferenceEquals(current.f02QaAdmission, admission)
                && admission != null
                && admission.IsCurrent();
        }

        /// <summary>
        /// The admission is detached from the owner before the await, so ownership checks fail for
        /// it during logout. FinishLogout runs in finally even if LogoutAsync throws or is
        /// cancelled. The persisted state is then reconciled with no grant, and a false result
        /// throws.
        /// </summary>
        internal static async Task LogoutF02QaAsync(
            F02ClientQaAdmission admission,
            CancellationToken cancellationToken)
        {
            if (!OwnsF02QaAdmission(admission))
            {
                throw new InvalidOperationException(
                    "The QA session is no longer owned by ApplicationRoot.");
            }
            // Captured before any await, because `current` may point to another root by the time
            // reconciliation runs.
            ApplicationRoot owner = current;
            admission.Attempt.BeginLogout();
            owner.f02QaAdmission = null;
            try
            {
                await admission.LogoutAsync(cancellationToken);
            }
            finally
            {
                admission.Attempt.FinishLogout();
            }
            // Reconciliation takes the ownership check as a predicate, so it can observe the root
            // being replaced or uninitialized mid-flight; obtaining the directory throws when the
            // profile is not an isolated QA profile.
            if (!await F02ClientQaAuthAttempt.ReconcilePendingAsync(
                    null,
                    owner.RequireF02QaRootDirectory(),
                    () => OwnsF02QaRoot(owner),
                    cancellationToken))
            {
                throw new InvalidOperationException(
                    "The QA supervisor has not confirmed the persisted logout.");
            }
        }

        /// <summary>
        /// Returns an already-completed false when this root no longer owns the QA root; otherwise
        /// it delegates with the optional recovered grant and the same re-evaluated ownership
        /// predicate.
        /// </summary>
        internal static Task<bool> ReconcileF02QaAsync(
            CancellationToken cancellationToken,
            IF02ClientQaLaunchGrant recoveredGrant = null)
        {
            RequireF02QaUnityThread();
            ApplicationRoot owner = current;
            if (!OwnsF02QaRoot(owner))
            {
                return Task.FromResult(false);
            }
            return F02ClientQaAuthAttempt.ReconcilePendingAsync(
                recoveredGrant,
                owner.RequireF02QaRootDirectory(),
                () => OwnsF02QaRoot(owner),
                cancellationToken);
        }

        /// <summary>
        /// Only the admission this root currently holds is revoked; a stale or null admission is
        /// ignored.
        /// </summary>
        internal static void RetireF02QaAdmission(F02ClientQaAdmission admission)
        {
            RequireF02QaUnityThread();
            if (current != null && admission != null
                && ReferenceEquals(current.f02QaAdmission, admission))
            {
                current.RevokeF02QaAdmission();
            }
        }

        /// <summary>
        /// Both references are read before the field is cleared, so the revoked admission is
        /// already unowned while its session is abandoned, login is cancelled and it is disposed.
        /// </summary>
        private void RevokeF02QaAdmission()
        {
            CancellationTokenSource login = f02QaLogin;
            F02ClientQaAdmission admission = f02QaAdmission;
            f02QaAdmission = null;
            admission?.Attempt.AbandonOwnedSession();
            try
            {
                // CancellationTokenSource.Cancel wraps exceptions thrown by registered callbacks
                // in an AggregateException; it is logged so that disposal below still runs.
                login?.Cancel();
            }
            catch (AggregateException)
            {
                UnityEngine.Debug.LogError("The F02 QA login cancellation callback failed.", this);
            }
            try
            {
                admission?.Dispose();
            }
            catch (AggregateException)
            {
                UnityEngine.Debug.LogError("The F02 QA session cancellation callback failed.", this);
            }
        }

        /// <summary>
        /// Requires a QA profile with an empty SelectionError; a null location counts as not QA and
        /// throws.
        /// </summary>
        private string RequireF02QaRootDirectory()
        {
            if (!(profileLocation?.IsQa ?? false) || profileLocation.SelectionError.Length != 0)
            {
                throw new InvalidOperationException(
                    "An isolated QA profile is required for F02 authentication.");
            }
            return profileLocation.QaRoot;
        }

        /// <summary>
        /// True only while the given root is still the current one and initialized; it is
        /// re-evaluated as a predicate during async reconciliation.
        /// </summary>
        private static bool OwnsF02QaRoot(ApplicationRoot owner)
        {
            return owner != null && ReferenceEquals(current, owner) && owner.IsInitialized;
        }

        internal static void RequireF02QaUnityThread()
        {
            // Matches the context type by full name. A null context, such as on a thread-pool
            // continuation, also fails and throws.
            if (SynchronizationContext.Current?.GetType().FullName != "UnityEngine.UnitySynchronizationContext")
            {
                throw new InvalidOperationException(
                    "The F02 QA owner requires the Unity main context.");
            }
        }

        /// <summary>
        /// Maps a key to a Resources path and the id the loaded descriptor must carry. For example,
        /// "fire5v5" loads "Qa5v5Fire" and requires Source.Id to equal "encounter.qa.fire5v5.v1"
        /// ordinally. A missing asset, a null Source or an id mismatch throws instead of falling
        /// back.
        /// </summary>
        private static IxlaLix.Tactics.Combat.Authoring.Qa5v5PilotDefinition
            ResolvePilot5v5Provider(string encounterKey)
        {
            string resourcePath;
            string expectedId;
            switch (encounterKey)
            {
                case Pilot5v5QaEncounterKey:
                    resourcePath = "Qa5v5Pilot";
                    expectedId = "encounter.qa.pilot5v5";
                    break;
                case Crossroads5v5QaEncounterKey:
                    resourcePath = "Qa5v5Crossroads";
                    expectedId = "encounter.qa.crossroads5v5.v1";
                    break;
                case Fire5v5QaEncounterKey:
                    resourcePath = "Qa5v5Fire";
                    expectedId = "encounter.qa.fire5v5.v1";
                    break;
                case Water5v5QaEncounterKey:
                    resourcePath = "Qa5v5Water";
                    expectedId = "encounter.qa.water5v5.v1";
                    break;
                case Wind5v5QaEncounterKey:
                    resourcePath = "Qa5v5Wind";
                    expectedId = "encounter.qa.wind5v5.v1";
                    break;
                case Light5v5QaEncounterKey:
                    resourcePath = "Qa5v5Light";
                    expectedId = "encounter.qa.light5v5.v1";
                    break;
                case Dark5v5QaEncounterKey:
                    resourcePath = "Qa5v5Dark";
                    expectedId = "encounter.qa.dark5v5.v1";
                    break;
                default:
                    throw new InvalidOperationException(
                        "Unknown QA encounter key; no fallback is allowed.");
            }
            var descriptor = UnityEngine.Resources.Load<
                IxlaLix.Tactics.Combat.Authoring.Qa5v5PilotDefinition>(
                    resourcePath);
            if (descriptor == null
                || descriptor.Source == null
                || !StringComparer.Ordinal.Equals(descriptor.Source.Id, expectedId))
            {
                throw new InvalidOperationException(
                    "QA encounter descriptor is missing or bound to the wrong encounter: "
                    + resourcePath);
            }
            return descriptor;
        }

        /// <summary>
        /// The error is preset, so every early false return carries the readiness message. Bindings
        /// are indexed by combat kit id, where a duplicate id makes ToDictionary throw. Choices are
        /// ordered by definition id ordinally, and a definition without a binding throws.
        /// Exceptions are turned into an error string.
        /// </summary>
        public static bool TryCreatePilot5v5QaTeamPreview(
            out Pilot5v5QaTeamPreview preview,
            out string error)
        {
            preview = null;
            error = "QA definition preparation requires an internal build and an explicitly isolated, ready Home profile.";
            ApplicationRoot owner = current;
            if (owner == null || !owner.isActiveAndEnabled || !owner.Pilot5v5CanPrepareHome())
            {
                return false;
            }
            try
            {
                owner.EnsureM7Authority();
                if (owner.summon == null || !owner.summon.GetSnapshot().CanStartMutation)
                {
                    return false;
                }
                Dictionary<string, Characters.Composition.CombatKitBinding> bindings =
                    owner.m3Session.CombatKitBindings.ToDictionary(
                        binding => binding.CombatKitId,
                        StringComparer.Ordinal);
                var choices = new List<Pilot5v5QaTeamChoice>();
                foreach (Progression.CharacterDefinition definition in owner.m3Session.CharacterDefinitions
                    .OrderBy(definition => definition.Id.Value, StringComparer.Ordinal))
                {
                    if (!bindings.TryGetValue(definition.CombatKitId, out Characters.Composition.CombatKitBinding binding))
                    {
                        throw new InvalidOperationException(
                            "QA definition has no registered combat kit: " + definition.Id.Value);
                    }
                    choices.Add(new Pilot5v5QaTeamChoice(
                        definition,
                        binding,
                        owner.m3Session.AscensionModifierTable));
                }
                // Default definition ids are converted and validated exactly like a caller's
                // selection, so an invalid default fails preview creation.
                Progression.CharacterDefinitionId[] defaultSelection = pilot5v5DefaultDefinitions
                    .Select(value => new Progression.CharacterDefinitionId(value))
                    .ToArray();
                ValidatePilot5v5TeamSelection(owner.m3Session, defaultSelection);
                // Checked arithmetic turns counter overflow into an exception, reported as an
                // error. The fields are written only after the preview is constructed, so a
                // failure keeps the previous preview.
                long generation = checked(owner.pilot5v5PreviewGeneration + 1L);
                var created = new Pilot5v5QaTeamPreview(owner, generation, choices, defaultSelection);
                owner.pilot5v5PreviewGeneration = generation;
                owner.pilot5v5TeamPreview = created;
                owner.owned5v5TeamPreview = null;
                preview = created;
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                error = "QA definition preparation is unavailable: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Clears the stored preview only when the argument is that same instance; cancelling a
        /// stale preview has no effect.
        /// </summary>
        public static void CancelPilot5v5QaTeamPreview(
            Pilot5v5QaTeamPreview preview)
        {
            var owner = current;
            if (owner != null && preview != null
                && ReferenceEquals(owner.pilot5v5TeamPreview, preview))
                owner.pilot5v5TeamPreview = null;
        }

        /// <summary>
        /// The selection is validated and composed against the pilot descriptor only to prove it is
        /// usable; the presentation output is discarded. Matches and Home readiness are checked
        /// before and after that work, and the request is published, both previews cleared and
        /// compatibility refreshed only if both checks still pass.
        /// </summary>
        public static bool TryPreparePilot5v5QaLaunch(
            Pilot5v5QaTeamPreview preview,
            IReadOnlyList<Progression.CharacterDefinitionId> selection,
            out string error)
        {
            bool success;
            error = "QA definition preview expired or its profile/session changed. Open preparation again.";
            ApplicationRoot owner = current;
            if (preview == null || owner == null || !preview.Matches(owner) || !owner.Pilot5v5CanPrepareHome())
            {
                return false;
            }
            try
            {
                owner.EnsureM7Authority();
                if (owner.summon == null || !owner.summon.GetSnapshot().CanStartMutation)
                {
                    success = false;
                }
                else
                {
                    Progression.CharacterDefinitionId[] validSelection =
                        ValidatePilot5v5TeamSelection(owner.m3Session, selection);
                    Combat.Authoring.Qa5v5PilotDefinition descriptor =
                        ResolvePilot5v5Provider(Pilot5v5QaEncounterKey);
                    if (descriptor == null)
                    {
                        throw new InvalidOperationException(
                            "The original QA 5v5 descriptor is missing.");
                    }
                    Combat.Authoring.EncounterPresentationData unused;
                    ComposePilot5v5Team(
                        owner.m3Session,
                        descriptor,
                        validSelection,
                        out unused);
                    // Ownership and readiness can change while the team is composed, so they are
                    // checked again before anything is published.
                    if (!preview.Matches(owner) || !owner.Pilot5v5CanPrepareHome())
                    {
                        throw new InvalidOperationException("QA profile/session changed before request publication.");
                    }
                    var candidate = new Pilot5v5Request(
                        owner,
                        validSelection,
                        null,
                        Pilot5v5QaEncounterKey);
                    // Publishing the request and clearing both previews happen together, so a
                    // consumed preview cannot prepare a second request.
                    owner.pendingPilot5v5 = candidate;
                    owner.owned5v5TeamPreview = null;
                    owner.pilot5v5TeamPreview = null;
                    owner.RefreshPilot5v5Compatibility();
                    error = string.Empty;
                    success = true;
                }
            }
            catch (Exception caught)
            {
                error = "QA team was not prepared: " + caught.Message;
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Keeps the encounter key of the previous preview, or uses the pilot key when there is no
        /// previous preview, and forwards to the overload that takes an explicit key.
        /// </summary>
        public static bool TryCreateOwned5v5QaTeamPreview(
            Owned5v5QaTeamPreview previous,
            IReadOnlyList<Progression.OwnedUnitId> selection,
            out Owned5v5QaTeamPreview preview,
            out string error)
        {
            return TryCreateOwned5v5QaTeamPreview(
                previous,
                selection,
                previous?.EncounterKey ?? Pilot5v5QaEncounterKey,
                out preview,
                out error);
        }
    }
}
