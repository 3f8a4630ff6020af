/*
 * Static entry points that reach the single live root through `current`: a QA-only battle built
 * from a Training encounter, thin wrappers over the presentation audio service, boot entry, and
 * the M6 battle-run lifecycle. A run moves through a fixed order: TryPrepareM6BattleRun saves a
 * pending run and sets activeBattleRunContext; TryBindM6Battle ties a CombatState to that context;
 * TrySettleM6Battle hands the terminal result to the settlement coordinator; UnbindM6Battle
 * releases the binding. activeBattleRunContext, registeredM6Battle, settlement and the save-status
 * fields are shared across these calls. Changes to the session are made while holding an M6 root
 * lease, and later calls compare objects by reference against what earlier calls stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Core;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Characters.Authoring;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Summon;
using IxlaLix.Tactics.Summon.Authoring;
using UnityEngine;
using UnityEngine.InputSystem;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using Scene = UnityEngine.SceneManagement.Scene;
using LoadSceneMode = UnityEngine.SceneManagement.LoadSceneMode;

namespace IxlaLix.Tactics.Bootstrap
{
    public sealed partial class ApplicationRoot : MonoBehaviour
    {
        /// <summary>
        /// Builds a combat state from a Training encounter by adding five diagnostic status
        /// abilities, per-unit elements and QA initiative options. It returns false with an empty
        /// error when not requested, false with a message when the root is not in a ready QA
        /// Training state or an ID collides, and true with a new state otherwise.
        /// </summary>
        public static bool TryCreateStatusCompositionQaBattle(
            EncounterSnapshot snapshot,
            bool requested,
            out CombatState state,
            out string error)
        {
            state = null;
            error = string.Empty;
            // The request flag is checked before the null check, so a null snapshot is tolerated
            // as long as nothing was requested.
            if (!requested) return false;
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

            var root = current;
            // Every condition must pass. The profile must be an isolated QA profile with no
            // pending choice, save, load, launch, summon, lease, run or retryable settlement. The
            // confirmed Training pair must equal the stored preset in the same order, because
            // SequenceEqual is order-sensitive. The arena key must match the confirmed stage ID by
            // ordinal comparison, and the active scene must be the Battle scene.
            if (root == null
                || !root.IsInitialized
                || root.m3Session == null
                || root.profileLocation == null
                || !root.profileLocation.IsQa
                || root.profileLocation.SelectionError.Length != 0
                || root.profileSafety == null
                || root.profileSafety.ChoiceRequired
                || root.pendingProfileAction.HasValue
                || root.saveStore == null
                || root.saveDirty
                || root.loadingHome
                || root.stageLaunchInFlight
                || root.unsupportedSave
                || root.storageUnavailableAtBoot
                || root.recoverableStorageBlocked
                || (root.summon?.HasPending ?? false)
                || root.mutationAuthority == null
                || root.mutationAuthority.HasLease
                || root.activeBattleRunContext != null
                || root.registeredM6Battle != null
                || root.m3Session.M6State.HasUnresolvedRun
                || (root.settlement?.Status.CanRetry ?? false)
                || !root.confirmedTrainingKey.HasValue
                || root.confirmedTrainingPair == null
                || root.confirmedTrainingKey.Value.SourceKind != StageTeamSourceKind.TrainingArena
                || !StringComparer.Ordinal.Equals(root.ActiveAlphaArenaKey, root.confirmedTrainingKey.Value.StageId)
                || !root.m3Session.StageTeamPresets.TryGet(
                    root.confirmedTrainingKey.Value,
                    out var confirmed)
                || !confirmed.OwnedUnitIds.SequenceEqual(root.confirmedTrainingPair)
                || UnityEngine.SceneManagement.SceneManager.GetActiveScene().path
                   != "Assets/_Game/Scenes/10_Battle.unity")
            {
                // All gate failures share this one message, so a caller cannot tell which
                // condition failed.
                error =
                    "CD-03F requires a ready isolated QA profile and a confirmed Training team. " +
                    "Use the internal QA build, prepare a Training arena, and resolve pending operations first. " +
                    "Official profiles and rewarded activities keep the existing scheduler.";
                return false;
            }

            // These IDs serve twice: they are checked for collisions below and appended to every
            // player unit. They must stay in step with the AbilitySpec entries added to the
            // catalog.
            string[] statusAbilityIds =
            {
                "qa.cd02b.slow-strike",
                "qa.cd02b.haste-strike",
                "qa.cd03a.burn-strike",
                "qa.cd03a.regen",
                "qa.cd03e.root-strike"
            };
            // If any diagnostic ID already exists, the method refuses rather than letting a second
            // spec with that ID into the new catalog. state stays null.
            foreach (string statusAbilityId in statusAbilityIds)
            {
                if (snapshot.AbilityCatalog.TryGet(statusAbilityId, out _))
                {
                    error = "CD-03F diagnostic ability ID already exists. Preserve the source catalog and reload Training.";
                    return false;
                }
            }

            // Copies the source catalog and appends the five specs. All target enemies at range 0
            // to 1 except regen, which uses range 0 to 0 on allies including self. Each carries
            // one status: an initiative modifier of -25 or +25, Burn, Regen, or root with value 2.
            var abilities = new List<AbilitySpec>(snapshot.AbilityCatalog.Abilities)
            {
                new(
                    "qa.cd02b.slow-strike",
                    minimumRange: 0,
                    maximumRange: 1,
                    mpCost: 3,
                    targetRelation: AbilityTargetRelation.Enemy,
                    maximumAbsoluteTargetHeightDifference: null,
                    effect: new(AbilityEffectKind.PhysicalDamage, 0),
                    enemyPriority: 0,
                    healingSuppression: null,
                    removesHealingSuppression: false,
                    initiativeModifier: new InitiativeModifierSpec(-25)),
                new(
                    "qa.cd02b.haste-strike",
                    minimumRange: 0,
                    maximumRange: 1,
                    mpCost: 3,
                    targetRelation: AbilityTargetRelation.Enemy,
                    maximumAbsoluteTargetHeightDifference: null,
                    effect: new(AbilityEffectKind.PhysicalDamage, 0),
                    enemyPriority: 0,
                    healingSuppression: null,
                    removesHealingSuppression: false,
                    initiativeModifier: new InitiativeModifierSpec(25)),
                new(
                    "qa.cd03a.burn-strike",
                    minimumRange: 0,
                    maximumRange: 1,
                    mpCost: 3,
                    targetRelation: AbilityTargetRelation.Enemy,
                    maximumAbsoluteTargetHeightDifference: null,
                    effect: new(AbilityEffectKind.PhysicalDamage, 0),
                    enemyPriority: 0,
                    healingSuppression: null,
                    removesHealingSuppression: false,
                    initiativeModifier: null,
                    root: null,
                    periodicStatus: new(PeriodicStatusKind.Burn)),
                new(
                    "qa.cd03a.regen",
                    minimumRange: 0,
                    maximumRange: 0,
                    mpCost: 3,
                    targetRelation: AbilityTargetRelation.AllyIncludingSelf,
                    maximumAbsoluteTargetHeightDifference: null,
                    effect: new(AbilityEffectKind.Heal, 0),
                    enemyPriority: 0,
                    healingSuppression: null,
                    removesHealingSuppression: false,
                    initiativeModifier: null,
                    root: null,
                    periodicStatus: new(PeriodicStatusKind.Regen)),
                new(
                    "qa.cd03e.root-strike",
                    minimumRange: 0,
                    maximumRange: 1,
                    mpCost: 3,
                    targetRelation: AbilityTargetRelation.Enemy,
                    maximumAbsoluteTargetHeightDifference: null,
                    effect: new(AbilityEffectKind.PhysicalDamage, 0),
                    enemyPriority: 0,
                    healingSuppression: null,
                    removesHealingSuppression: false,
                    initiativeModifier: null,
                    root: new(2))
            };

            // Picks the enemy whose ID sorts first by ordinal comparison. Enemies "e2" and "e10"
            // give "e10", because '1' sorts before '2'. With no enemies the ID is null and no unit
            // matches it below.
            var qaOpponentId = snapshot.Units
                .Where(unit => unit.Team == CombatTeam.Enemy)
                .OrderBy(unit => unit.Id, StringComparer.Ordinal)
                .FirstOrDefault()?.Id;
            // Units are rebuilt because each snapshot carries its own ability list. Player units
            // gain all five diagnostic IDs, the chosen opponent gains only root-strike, and every
            // other unit keeps its list unchanged.
            var units = new List<EncounterUnitSnapshot>(snapshot.Units.Count);
            foreach (var unit in snapshot.Units)
            {
                IEnumerable<string> abilityIds = unit.Team == CombatTeam.Player
                    ? unit.AbilityIds.Concat(statusAbilityIds)
                    : StringComparer.Ordinal.Equals(unit.Id, qaOpponentId)
                        ? unit.AbilityIds.Concat(new[] { "qa.cd03e.root-strike" })
                        : unit.AbilityIds;
                units.Add(new EncounterUnitSnapshot(
                    unit.Id,
                    unit.Team,
                    unit.StartingCoordinate,
                    unit.Facing,
                    unit.Stats,
                    abilityIds));
            }
            var elements = new List<KeyValuePair<string, CombatElement>>(snapshot.Units.Count);
            // Elements alternate per team in ordinal ID order. For PlayerOne units "a", "b", "c"
            // this gives Fire, Wind, Fire; for PlayerTwo units "x", "y" it gives Water, Fire.
            // Units on any other team get no entry.
            foreach (var team in new[] { CombatTeam.Player, CombatTeam.Enemy })
            {
                // The index restarts for each team, so each team's alternation begins with its
                // first element.
                int index = 0;
                foreach (var unit in snapshot.Units.Where(unit => unit.Team == team)
                             .OrderBy(unit => unit.Id, StringComparer.Ordinal))
                {
                    var element = team == CombatTeam.Player
                        ? index % 2 == 0 ? CombatElement.Fire : CombatElement.Wind
                        : index % 2 == 0 ? CombatElement.Water : CombatElement.Fire;
                    elements.Add(new(unit.Id, element));
                    index++;
                }
            }
            // The new snapshot reuses the original grid with the rebuilt units and extended
            // catalog. It is paired with the QA initiative options, periodic-status options given
            // an empty array, and the element assignments.
            state = new CombatState(
                new EncounterSnapshot(snapshot.Grid, units, new AbilityCatalog(abilities)),
                DynamicInitiativeOptions.QaV1,
                new PeriodicStatusOptions(Array.Empty<string>()),
                new ElementalBattleOptions(elements));
            return true;
        }
        /// <summary>
        /// Both outputs are always assigned. Without a root or audio service the caller gets the
        /// default preferences, saved false, and a false return.
        /// </summary>
        public static bool TryGetPresentationAudioPreferences(out PresentationAudioPreferences preferences, out bool saved)
        {
            preferences = PresentationAudioPreferences.Default;
            saved = false;
            if (current == null || current.presentationAudio == null) return false;
            preferences = current.presentationAudio.Preferences;
            saved = current.presentationAudio.PreferencesSaved;
            return true;
        }

        /// <summary>
        /// Returns false without a root or audio service, and otherwise passes on whatever result
        /// the service's TrySetPreferences gives.
        /// </summary>
        public static bool TrySetPresentationAudioPreferences(PresentationAudioPreferences preferences)
        {
            return current != null && current.presentationAudio != null && current.presentationAudio.TrySetPreferences(preferences);
        }

        /// <summary>
        /// Plays the cue with no owner and returns false when no root or audio service exists.
        /// </summary>
        public static bool TryPlayPresentationSound(PresentationSoundCue cue)
        {
            return current != null && current.presentationAudio != null && current.presentationAudio.Play(cue);
        }

        /// <summary>
        /// Tells the audio service whether this owner's summon has focus, returning false without a
        /// root or audio service.
        /// </summary>
        public static bool TrySetSummonAudioFocus(UnityEngine.Object owner, bool focused)
            => current != null && current.presentationAudio != null
               && current.presentationAudio.SetSummonFocus(owner, focused);

        /// <summary>
        /// Like TryPlayPresentationSound, but passes the owner along with the cue.
        /// </summary>
        public static bool TryPlaySummonPresentationSound(
            PresentationSoundCue cue,
            UnityEngine.Object owner)
            => current != null && current.presentationAudio != null
               && current.presentationAudio.Play(cue, owner);

        /// <summary>
        /// Preview playback also requires the root to be in a stable home profile context. That
        /// check runs before the audio service is looked up.
        /// </summary>
        public static bool TryPlayAlphaAudioPreview(
            PresentationSoundCue cue,
            UnityEngine.Object owner,
            bool legacy)
            => current != null && current.InStableHomeProfileContext()
               && current.presentationAudio != null
               && current.presentationAudio.PlayAlphaPreview(cue, owner, legacy);

        /// <summary>
        /// Does nothing when there is no root or audio service.
        /// </summary>
        public static void StopPresentationEffects()
        {
            if (current != null && current.presentationAudio != null)
                current.presentationAudio.StopEffects();
        }

        public bool IsInitialized => lifetime.IsInitialized;
        public bool HasM3Session => m3Session != null;

        /// <summary>
        /// Runs at the subsystem-registration stage of Unity's startup, so a static root from an
        /// earlier play session does not carry over when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSession()
        {
            current = null;
        }

        /// <summary>
        /// Creates a root only when none exists, and then loads home only if the current root
        /// reports initialized. A second call with a live root skips creation and the seed check.
        /// </summary>
        internal static void EnterFromBoot(M3ApplicationSessionSeed seed)
        {
            if (current == null)
            {
                // The seed is required only on the creation path.
                if (seed == null)
                    throw new InvalidOperationException(
                        "Boot is missing the M3 application-session seed. Run Create or Repair M3 Session.");
                var session = seed.CreateSession();
                var initializationObject = new GameObject("ApplicationRoot");
                // The object is kept inactive while the component is added, so Unity delays Awake
                // until sessionSeed and m3Session have been assigned. Activating it afterwards
                // lets the component start with both in place.
                initializationObject.SetActive(false);
                var root = initializationObject.AddComponent<ApplicationRoot>();
                root.sessionSeed = seed;
                root.m3Session = session;
                initializationObject.SetActive(true);
            }

            if (current != null && current.IsInitialized)
                current.LoadHome();
        }

        /// <summary>
        /// Returns false only when no root exists. An uninitialized root, a QA 5v5 route or an
        /// unresolved persistent boundary throws instead.
        /// </summary>
        public static bool TryCreateM3BattleStart(out M3BattleStart battleStart)
        {
            battleStart = null;
            if (current == null)
                return false;
            if (!current.IsInitialized || current.m3Session == null)
                throw new InvalidOperationException(
                    "The live ApplicationRoot has no valid M3 application session. Reload Boot after running Create or Repair M3 Session.");
            if (current.Pilot5v5QaBlocksMeta)
                throw new InvalidOperationException("An explicit QA 5v5 route cannot publish an ordinary M3 party.");
            if (!current.PersistentBoundaryReady())
                throw new InvalidOperationException("Persistent operation is unresolved; Battle publication is blocked.");
            // Priority order: the unresolved run's own BattleStart, then a start for the confirmed
            // Training team, then the session's ordinary start. Returning the exact stored
            // instance matters, because TryBindM6Battle checks it by reference.
            if (current.activeBattleRunContext != null
                && current.m3Session.M6State.HasUnresolvedRun)
                battleStart = current.activeBattleRunContext.BattleStart;
            else if (current.confirmedTrainingKey.HasValue)
                battleStart = current.CreateConfirmedTrainingStart();
            else
                battleStart = current.m3Session.CreateBattleStart();
            return true;
        }
        /// <summary>
        /// Builds a candidate run, saves it, and only then activates it, so a failed save leaves
        /// the live session untouched. Having no root gives false with an empty error. A missing
        /// session or meta state throws, but exceptions raised inside the lease are turned into an
        /// error message.
        /// </summary>
        internal static bool TryPrepareM6BattleRun(
            ActivityCatalog catalog,
            ActivityId activityId,
            EncounterSnapshot encounterTemplate,
            IEnumerable<M3BattlePresentationIdentity> presentationIdentities,
            out BattleRunContext context,
            out string error)
        {
            context = null;
            error = string.Empty;
            if (current == null) return false;
            if (!current.IsInitialized || current.m3Session == null
                                       || current.metaState == null)
                throw new InvalidOperationException(
                    "The live ApplicationRoot has no valid application session.");
            if (!current.PersistentBoundaryReady())
            {
                error = "A persistent operation or unsupported save blocks Battle launch.";
                return false;
            }
            if (current.HasInterruptedPendingRun)
            {
                // Reports the stored save detail when there is one, otherwise a generic cleanup
                // message.
                error = string.IsNullOrWhiteSpace(current.saveStatusDetail)
                    ? "Interrupted Battle-run cleanup must be persisted before another launch."
                    : current.saveStatusDetail;
                return false;
            }

            try
            {
                using (current.AcquireRootLease(SessionMutationKind.M6))
                {
                    var candidate = M6BattleRunPreparation.Prepare(
                        current.m3Session, catalog, activityId,
                        encounterTemplate, presentationIdentities);
                    var envelope = M5SessionPersistence.Capture(
                        candidate.Session, current.metaState);
                    // On a failed save the status is marked SaveFailed with a prefixed detail. The
                    // candidate session is dropped, and the lease is released when the using block
                    // exits.
                    if (!current.saveStore.Save(envelope, out _, out error))
                    {
                        current.saveStatus = M5SaveStatus.SaveFailed;
                        current.saveStatusDetail = "BATTLE RUN SAVE FAILED • " + error;
                        return false;
                    }

                    // After a successful save, the candidate becomes the live session. Any arena
                    // key, earlier binding and settlement are cleared so nothing from a previous
                    // battle stays attached.
                    current.ActivateSession(candidate.Session);
                    current.ActiveAlphaArenaKey = null;
                    current.activeBattleRunContext = candidate.Context;
                    current.registeredM6Battle = null;
                    current.settlement = null;
                    current.saveDirty = false;
                    current.saveStatus = M5SaveStatus.Saved;
                    current.saveStatusDetail = "PENDING BATTLE RUN SAVED";
                    context = current.activeBattleRunContext;
                    return true;
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }

        public static bool TryBindM6Battle(
            M3BattleStart start,
            CombatState state,
            out BattleRunContext context,
            out string error)
        {
            context = null;
            error = string.Empty;
            // These cases return false with an empty error: no root, a stage launch in flight, or
            // no active context.
            if (current == null || current.stageLaunchInFlight
                || current.activeBattleRunContext == null)
                return false;
            // The start must be the very instance stored at preparation, no battle may be bound
            // yet, and the run must still be unresolved.
            if (!ReferenceEquals(start, current.activeBattleRunContext.BattleStart)
                || current.registeredM6Battle != null
                || !current.m3Session.M6State.HasUnresolvedRun)
            {
                error = "The Battle handoff is not the single current fresh M6 launch.";
                return false;
            }

            // The coordinator is created on first bind and then reused.
            current.settlement ??= current.CreateSettlementCoordinator();
            if (!current.settlement.BindBattle(current.activeBattleRunContext, state))
            {
                // A retryable coordinator status supplies its own detail; any other bind failure
                // gets a fixed mismatch message.
                error = current.settlement.Status.CanRetry
                    ? current.settlement.Status.Detail
                    : "The M6 Battle state does not match the fresh persisted launch.";
                return false;
            }
            current.registeredM6Battle = state;
            context = current.activeBattleRunContext;
            return true;
        }

        public static void UnbindM6Battle(BattleRunContext context, CombatState state)
        {
            // Calls whose context or state do not match the current binding by reference are
            // ignored.
            if (current == null || context == null || state == null
                || !ReferenceEquals(context, current.activeBattleRunContext)
                || !ReferenceEquals(state, current.registeredM6Battle))
                return;
            current.settlement?.UnbindBattle(context, state);
            current.registeredM6Battle = null;
            // The context is kept while the run is still unresolved, so settlement can continue
            // against it after unbinding.
            if (!current.m3Session.M6State.HasUnresolvedRun)
                current.activeBattleRunContext = null;
            current.EnsureM7Authority();
        }

        /// <summary>
        /// Returns false with a null status unless a coordinator exists, the context and state
        /// match the current binding, and the persistent boundary is ready. Otherwise status is set
        /// even when the result is not accepted.
        /// </summary>
        public static bool TrySettleM6Battle(
            BattleRunContext context,
            CombatState state,
            BattleResult result,
            out M6SettlementStatus status)
        {
            status = null;
            if (current == null || current.settlement == null
                || context == null
                || !ReferenceEquals(context, current.activeBattleRunContext)
                || !ReferenceEquals(state, current.registeredM6Battle)
                || !current.PersistentBoundaryReady())
                return false;
            // The lease is held across both acceptance and publication, so they happen as one
            // mutation.
            using var lease = current.AcquireRootLease(SessionMutationKind.M6);
            bool accepted = current.settlement.AcceptTerminal(context, state, result);
            // State is published only when the coordinator has left the None phase.
            if (current.settlement.Status.Phase != M6SettlementPhase.None)
                current.PublishSettlementState();
            status = current.settlement.Status;
            return accepted;
        }

        public static bool TryRetryM6Settlement(out M6SettlementStatus status)
        {
            status = null;
            if (current == null || !current.PersistentBoundaryReady()) return false;
            // When there is no coordinator in memory but the session holds an unresolved terminal
            // receipt, a coordinator is rebuilt from session state so the retry can proceed.
            if (current.settlement == null
                && current.m3Session.M6State.TerminalReceipt?.State
                   == TerminalSettlementReceiptState.Unresolved)
                current.settlement = current.CreateSettlementCoordinator();
            if (current.settlement == null) return false;
            using var lease = current.AcquireRootLease(SessionMutationKind.M6);
            bool success = current.settlement.Retry();
            if (current.settlement.Status.Phase != M6SettlementPhase.None)
                current.PublishSettlementState();
            status = current.settlement.Status;
            return success;
        }

        public static bool TryGetM6SettlementStatus(out M6SettlementStatus status)
        {
            status = current?.settlement?.Status;
            // Without a coordinator, a committed receipt whose rewards are unresolved is reported
            // as a RetryRequired status using the current save detail. Idle counts as no status.
            if (status == null && current?.m3Session?.M6State.TerminalReceipt?.State
                == TerminalSettlementReceiptState.Unresolved)
                status = new M6SettlementStatus(
                    M6SettlementPhase.RetryRequired,
                    current.saveStatusDetail, null);
            // Only a non-None phase counts as a status, so an idle coordinator makes this return
            // false even though status may be set.
            return status != null && status.Phase != M6SettlementPhase.None;
        }

        public static bool TryPrepareM6Replay(out string error)
        {
            // This default message stays in place on every false return that does not write its
            // own error.
            error = "The current M6 result must be durably settled before Replay.";
            // A pending stage launch marked as a replay resumes first, before the settlement check
            // below.
            if (current?.stageLaunchAttempt?.Preview.Replay == true)
                return current.ResumeStageLaunch(
                    current.stageLaunchAttempt, out error);
            if (current?.stageLaunchInFlight == true
                || current?.settlement?.Status.CanNavigate != true
                || current.activeBattleRunContext == null) return false;
            // Runs launched from a stage team are replayed through the explicit stage path. All
            // others relaunch the same activity ID.
            if (current.activeBattleRunContext.PendingRun.StageTeamProvenance.HasValue)
                return current.PrepareExplicitStageReplay(out error);
            return TryPrepareM6ActivityLaunch(
                current.activeBattleRunContext.ActivityId, out error);
        }

        /// <summary>
        /// Picks the first entry, in the order the read model yields them, whose sort order is
        /// above the current activity's and which is not Locked. With current order 2 and
        /// candidates yielded as 1, 3 (locked) and 4, the result is 4.
        /// </summary>
        public static bool TryGetM6NextActivity(out M6ActivitySelectionEntry entry)
        {
            entry = null;
            if (current?.settlement?.Status.CanNavigate != true
                || current.activeBattleRunContext == null) return false;
            var content = current.ResolveM6Content();
            int currentOrder = content.Activities
                .Get(current.activeBattleRunContext.ActivityId).SortOrder;
            foreach (var candidate in content.CreateReadModel(
                         current.m3Session.M6State.ActivityProgress))
            {
                if (content.Activities.Get(candidate.Id).SortOrder > currentOrder
                    && candidate.Availability != ActivityAvailability.Locked)
                {
                    entry = candidate;
                    return true;
                }
            }
            return false;
        }

        public static bool TryPrepareM6NextActivity(out string error)
        {
            error = "No next unlocked activity is available.";
            // If no next entry exists, the default error remains. Otherwise the launch call's own
            // error replaces it.
            return TryGetM6NextActivity(out var entry)
                   && TryPrepareM6ActivityLaunch(entry.Id, out error);
        }
        /// <summary>
        /// The coordinator gets the session, meta state and content catalogs, plus callbacks it
        /// calls later. The content resolved here is captured by the run-identity validator.
        /// </summary>
        private M6SettlementCoordinator CreateSettlementCoordinator()
        {
            var content = ResolveM6Content();
            return new M6SettlementCoordinator(
                m3Session, metaState, content.Activities, content.Rewards,
                fixedReward =>
                {
                    // Looks for the first authored reward in the seed whose first-clear affix ID
                    // matches the fixed reward's ID by ordinal comparison. It builds the
                    // definition a second time to return it, and throws when no reward matches.
                    foreach (var reward in sessionSeed.M6Content.Rewards)
                    {
                        if (reward.FirstClearAffix != null
                            && StringComparer.Ordinal.Equals(
                                reward.FirstClearAffix.CreateDefinition().Id.Value,
                                fixedReward.AffixDefinitionIdValue))
                            return reward.FirstClearAffix.CreateDefinition();
                    }
                    throw new InvalidOperationException("The authored first-clear affix cannot be resolved.");
                },
                envelope =>
                {
                    // Converts the store's bool-and-out result into the callback's form: null
                    // means saved, and a string carries the save error.
                    if (!saveStore.Save(envelope, out _, out string saveError))
                        return saveError;
                    return null;
                },
                saveStore.ReadCommittedPrimary,
                () => ValidateM6RunIdentity(content));
        }
    }
}
