/*
 * Connects one CombatState to a greybox battle scene and drives it. The scene has a 3D board view,
 * a HUD with command buttons, actor motion and action effects. Initialization runs once: it checks
 * the same-GameObject setup, builds the HUD and then the view, registers every unit for motion,
 * and may play an entry intro. Player input comes from board presses and HUD callbacks and moves
 * through BattleCommandState modes. Confirmed commands go to the state (Move, BasicAttack,
 * UseAbility, EndTurn), and coroutines animate the approved results. Refresh is the shared
 * follow-up: it revalidates staged commands against the live state, syncs the view and HUD, and
 * starts enemy responses. The inputLocked flag and the actionRoutine handle keep a second command
 * or presentation from starting while one is still running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.SceneNavigation;
using IxlaLix.Tactics.Session;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Combat.Presentation
{
    /// <summary>
    /// One presenter per GameObject. InitializeCore also checks at runtime that exactly one
    /// presenter and one GreyboxBattleRoot share this object.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GreyboxBattlePresenter : MonoBehaviour
    {
        /// <summary>
        /// World units per grid cell. The view, action feedback, actor motion and path animation
        /// all use it, so they agree on board scale.
        /// </summary>
        [SerializeField, Min(0.1f)] private float cellSize = 1.25f;
        /// <summary>
        /// World height added per elevation level when a unit's surface position is computed for a
        /// cell.
        /// </summary>
        [SerializeField, Min(0.01f)] private float elevationStep = 0.5f;
        /// <summary>
        /// Duration of each single-cell step in AnimatePath. At 0.18, a path of three coordinates
        /// has two steps and takes about 0.36 seconds.
        /// </summary>
        [SerializeField, Min(0.05f)] private float movementSecondsPerCell = 0.18f;
        /// <summary>
        /// Base duration for the action phases. At 0.3, enactment is max(0.08, 0.165) = 0.165 s,
        /// projectile is max(0.12, 0.36) = 0.36 s, impact and defeat are 0.3 s each, and the final
        /// hold is max(0.1, 0.15) = 0.15 s.
        /// </summary>
        [SerializeField, Min(0.05f)] private float attackFeedbackSeconds = 0.3f;
        /// <summary>
        /// Pause before an enemy activation resolves. The same pause is added again between an
        /// enemy's move and its following action.
        /// </summary>
        [SerializeField, Min(0.05f)] private float enemyActionDelaySeconds = 0.35f;

        /// <summary>
        /// Holds the current command mode, the commanding unit id, the staged destination, target
        /// or facing, and the cached movement and target queries. The field is readonly, so it is
        /// cleared and refilled rather than replaced.
        /// </summary>
        private readonly BattleCommandState commands = new();
        /// <summary>
        /// Set at the start of InitializeCore, even if that attempt later throws, and also by
        /// AbortInitialization. Once set, every Configure method and any further Initialize call
        /// throws.
        /// </summary>
        private bool initializationAttempted;
        /// <summary>
        /// Frame on which the entry intro was built, or -1 when there is none. Update passes a zero
        /// delta on that frame, so the intro does not advance on the same frame it was created.
        /// </summary>
        private int entryIntroCreationFrame = -1;
        /// <summary>
        /// True while a move, action, enemy response, facing confirmation, navigation or entry
        /// intro is in progress. Most handlers return early while it is set, and
        /// TryStartEnemyResponse will not start a response.
        /// </summary>
        private bool inputLocked;
        private BattleEntryIntro entryIntro;
        private CombatState state;
        private EncounterPresentationData presentationData;
        /// <summary>
        /// Ids already registered with actorMotion. HashSet.Add returns false for a known id, which
        /// lets RegisterJoinedMotionViews register only units that joined later.
        /// </summary>
        private HashSet<string> motionUnitIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts as an empty read-only ordinal map, so lookups work when no profiles were
        /// configured. Teardown sets it to null, which is why every lookup uses ?. on it.
        /// </summary>
        private IReadOnlyDictionary<string, BattleUnitProfile> presentationProfiles =
            new ReadOnlyDictionary<string, BattleUnitProfile>(
                new Dictionary<string, BattleUnitProfile>(StringComparer.Ordinal));
        /// <summary>
        /// True only while an intro exists and reports itself running. It blocks End Turn, facing
        /// selection and automatic selection.
        /// </summary>
        internal bool IsEntryIntroPlaying => entryIntro is { IsRunning: true };
        /// <summary>
        /// The view, HUD, feedback and motion helpers are created in InitializeCore and disposed
        /// and nulled on teardown. Later code therefore null-checks them or first calls
        /// EnsureViewReady.
        /// </summary>
        private GreyboxBattleView view;
        private GreyboxBattleHud hud;
        private GreyboxActionFeedback actionFeedback;
        private BattleActorMotion actorMotion;
        /// <summary>
        /// The action currently being animated. While it is non-null, automatic selection stays
        /// off, and InterruptActionPresentation knows to stop presentation effects.
        /// </summary>
        private ResolvedActionPresentation pendingAction;
        private M1SceneNavigation navigation;
        /// <summary>
        /// Unit that owns the open command menu. TryGetCommandActor only accepts a command whose
        /// actor id equals this value.
        /// </summary>
        private string selectedUnitId;
        internal void ConfigurePilotResultNavigation(
            Func<Func<bool>, bool> restart,
            Func<Func<bool>, bool> returnHome)
        {
            // Pilot callbacks are read by TryBeginResultNavigation and checked against settlement
            // in InitializeCore, so they are only accepted before initialization.
            if (initializationAttempted)
            {
                throw new InvalidOperationException("Configure QA navigation before initialization.");
            }
            // Rejects the case where exactly one callback is null. Passing two nulls is allowed
            // and leaves result navigation on the direct navigation calls.
            if ((restart == null) != (returnHome == null))
            {
                throw new ArgumentException("Both QA navigation callbacks are required.");
            }
            // Each callback receives the matching navigation method and returns whether navigation
            // started. TryBeginResultNavigation catches any exception it throws.
            pilotRestart = restart;
            pilotReturnHome = returnHome;
        }

        internal void ConfigureArena(BattleArenaThemeProfile profile)
        {
            // The theme is passed to the view and used for the intro title fallback, so it must be
            // set before InitializeCore reads it. A null profile is stored as is.
            if (initializationAttempted)
            {
                throw new InvalidOperationException("Configure the arena before presentation initializes.");
            }
            arenaTheme = profile;
        }
        /// <summary>
        /// Inspecting another unit is tied to the state instance and the activation id. This lets
        /// ValidateUnitInspection drop the inspection once the activation moves on.
        /// </summary>
        private string inspectedUnitId;
        private CombatState inspectedState;
        private long? inspectedActivationId;
        /// <summary>
        /// Records the state, actor, action time and activation for which the menu was last opened
        /// automatically. The menu then opens at most once per such combination, so a player who
        /// cancels is not pushed back into the menu on the next Refresh.
        /// </summary>
        private CombatState automaticallySelectedState;
        private string automaticallySelectedActorId;
        private long? automaticallySelectedActionTime;
        private long? automaticallySelectedActivationId;
        /// <summary>
        /// Activation id captured when the command menu opens. Under dynamic initiative,
        /// TryGetCommandActor rejects the command once the live activation id differs.
        /// </summary>
        private long? commandActivationId;
        /// <summary>
        /// The facing fields are a snapshot taken by HandleEndTurn. TryGetFacingActor compares each
        /// one with the live state to decide whether facing selection is still current.
        /// </summary>
        private long? facingActivationId;
        /// <summary>
        /// The lastSound fields record which unit, action time and activation already got the Turn
        /// cue, so it plays once per activation.
        /// </summary>
        private long? lastSoundActivationId;
        /// <summary>
        /// Activation id captured when an action presentation starts. CompletePresentedAction
        /// compares it with the live id to see whether the same activation continues.
        /// </summary>
        private long? presentedActivationId;
        /// <summary>
        /// The last activation-end status result with ticks, together with the state it came from.
        /// It is appended to feedback for as long as that state instance is current.
        /// </summary>
        private CombatState statusFeedbackState;
        private ActivationStatusResult statusFeedbackReceipt;
        /// <summary>
        /// Running move, action or enemy coroutine. While it is non-null, End Turn, facing
        /// selection and new enemy responses are blocked.
        /// </summary>
        private Coroutine actionRoutine;
        private CombatState facingState;
        private string facingActorId;
        private long? facingActionTime;
        /// <summary>
        /// Incremented by every ClearFacingPresentation. The HUD facing callbacks capture the value
        /// current when they were made and ignore presses after it changes. For example, buttons
        /// made at generation 3 do nothing once a clear raises it to 4.
        /// </summary>
        private long facingGeneration;
        /// <summary>
        /// Route whose navigation was started. While it is not None, further navigation and
        /// settlement retry are refused, and re-enabling the presenter keeps input locked.
        /// </summary>
        private BattleResultNavigationRoute pendingNavigation;
        /// <summary>
        /// Route for which a fresh battle was prepared. Once it is set, TryBeginResultNavigation
        /// allows only that route.
        /// </summary>
        private BattleResultNavigationRoute preparedM6Route;
        private Func<M6SettlementStatus> settleTerminal;
        private Func<Func<bool>, bool> pilotRestart;
        private Func<Func<bool>, bool> pilotReturnHome;
        /// <summary>
        /// Status returned by settleTerminal or by a successful retry. It decides whether the retry
        /// and navigation buttons act.
        /// </summary>
        private M6SettlementStatus settlementStatus;
        /// <summary>
        /// Makes sure settleTerminal is invoked at most once, even when its status forbids
        /// navigation. Later attempts go through HandleRetrySettlement.
        /// </summary>
        private bool terminalAttempted;
        private string lastSoundActiveUnitId;
        private long? lastSoundActionTime;
        /// <summary>
        /// Makes the victory or defeat cue play only once per presenter.
        /// </summary>
        private bool outcomeSoundPlayed;
        private BattleArenaThemeProfile arenaTheme;

        /// <summary>
        /// State is assigned near the end of InitializeCore and cleared by every teardown path.
        /// This property is therefore false both before initialization and after an abort.
        /// </summary>
        public bool IsInitialized => state != null;
        internal EncounterPresentationData PresentationData => presentationData;
        internal IReadOnlyDictionary<string, BattleUnitProfile> PresentationProfiles =>
            presentationProfiles;

        /// <summary>
        /// Initialization-owned presentation binding. Callers cannot reassign or mutate it
        /// after initialization.
        /// </summary>
        internal void ConfigurePresentationProfiles(
            IReadOnlyDictionary<string, BattleUnitProfile> profiles)
        {
            if (initializationAttempted)
            {
                throw new InvalidOperationException(
                    "Battle profiles must be configured before initialization.");
            }
            // Entries are copied into a fresh ordinal dictionary, so the binding does not depend
            // on the caller's dictionary or its comparer. A null argument gives an empty binding.
            var immutable = new Dictionary<string, BattleUnitProfile>(StringComparer.Ordinal);
            if (profiles != null)
            {
                foreach (var binding in profiles)
                {
                    // An empty key, a null profile or a key already copied throws. The field is
                    // assigned only after the loop, so a rejected call leaves the previous binding
                    // in place.
                    if (string.IsNullOrEmpty(binding.Key) || binding.Value == null ||
                        !immutable.TryAdd(binding.Key, binding.Value))
                    {
                        throw new ArgumentException(
                            "Battle binding requires a unique encounter identity and immutable profile.",
                            nameof(profiles));
                    }
                }
            }
            presentationProfiles = new ReadOnlyDictionary<string, BattleUnitProfile>(immutable);
        }

        /// <summary>
        /// All public and internal Initialize overloads end in InitializeCore. This one uses empty
        /// presentation data, no settlement callback, no visual bindings and no intro.
        /// </summary>
        public void Initialize(CombatState combatState) =>
            Initialize(combatState, EncounterPresentationData.Empty);

        public void Initialize(
            CombatState combatState,
            EncounterPresentationData encounterPresentationData) =>
            Initialize(combatState, encounterPresentationData, null);

        /// <summary>
        /// A settlement callback enables the settlement buttons and the one-time settlement call in
        /// RefreshHud. It cannot be combined with pilot navigation.
        /// </summary>
        internal void Initialize(
            CombatState combatState,
            EncounterPresentationData encounterPresentationData,
            Func<M6SettlementStatus> terminalSettlement) =>
            InitializeWithVisuals(
                combatState,
                encounterPresentationData,
                terminalSettlement,
                null);

        /// <summary>
        /// Visual bindings are passed to the view's BuildWithVisuals unchanged. Null is accepted
        /// here because the other overloads pass it.
        /// </summary>
        internal void InitializeWithVisuals(
            CombatState combatState,
            EncounterPresentationData encounterPresentationData,
            Func<M6SettlementStatus> terminalSettlement,
            IReadOnlyDictionary<string, GameObject> visualBindings) =>
            InitializeCore(
                combatState,
                encounterPresentationData,
                terminalSettlement,
                visualBindings,
                playEntryIntro: false,
                entryTitle: null);

        /// <summary>
        /// Same as InitializeWithVisuals, but it can also play the entry intro, with an optional
        /// title override.
        /// </summary>
        internal void InitializeWithEntryIntro(
            CombatState combatState,
            EncounterPresentationData encounterPresentationData,
            Func<M6SettlementStatus> terminalSettlement,
            IReadOnlyDictionary<string, GameObject> visualBindings,
            bool playEntryIntro = false,
            string entryTitle = null) =>
            InitializeCore(
                combatState,
                encounterPresentationData,
                terminalSettlement,
                visualBindings,
                playEntryIntro,
                entryTitle);

        private void InitializeCore(
            CombatState combatState,
            EncounterPresentationData encounterPresentationData,
            Func<M6SettlementStatus> terminalSettlement,
            IReadOnlyDictionary<string, GameObject> visualBindings,
            bool playEntryIntro,
            string entryTitle)
        {
            // Any exception from validation or from building the HUD, view or helpers runs
            // AbortInitialization, which disposes whatever was built and deactivates the
            // GameObject. The exception is then rethrown to the caller.
            try
            {
                if (initializationAttempted)
                {
                    throw new InvalidOperationException(
                        "Presenter initialized twice. Only GreyboxBattleRoot may initialize it; reload Battle.");
                }
                // Set before the argument checks, so a call that fails on a null argument still
                // blocks any retry, and the caller must reload.
                initializationAttempted = true;
                if (combatState == null)
                {
                    throw new ArgumentNullException(nameof(combatState));
                }
                if (encounterPresentationData == null)
                {
                    throw new ArgumentNullException(nameof(encounterPresentationData));
                }
                // The component must be active and enabled, and this GameObject must carry exactly
                // one presenter and exactly one GreyboxBattleRoot.
                if (!isActiveAndEnabled ||
                    GetComponents<GreyboxBattlePresenter>().Length != 1 ||
                    GetComponents<GreyboxBattleRoot>().Length != 1)
                {
                    throw new InvalidOperationException(
                        "Presenter requires one enabled same-root association. Run Create or Repair Greybox Battle outside Play.");
                }
                // Result navigation needs exactly one enabled M1SceneNavigation on this same
                // object. Any other count, or a disabled one, fails initialization.
                var navigationComponents = GetComponents<M1SceneNavigation>();
                if (navigationComponents.Length != 1 || !navigationComponents[0].isActiveAndEnabled)
                {
                    throw new InvalidOperationException(
                        "Presenter requires one enabled same-root M1SceneNavigation. Run Create or Repair M1 Navigation outside Play.");
                }
                navigation = navigationComponents[0];
                // The Min attributes only bound values edited in the Inspector. Serialized data or
                // scripts can still hold NaN, infinity or smaller values, so each field is checked
                // again against the same minimums.
                if (float.IsNaN(cellSize) || float.IsInfinity(cellSize) || cellSize < 0.1f ||
                    float.IsNaN(elevationStep) || float.IsInfinity(elevationStep) || elevationStep < 0.01f ||
                    float.IsNaN(movementSecondsPerCell) || float.IsInfinity(movementSecondsPerCell) || movementSecondsPerCell < 0.05f ||
                    float.IsNaN(attackFeedbackSeconds) || float.IsInfinity(attackFeedbackSeconds) || attackFeedbackSeconds < 0.05f ||
                    float.IsNaN(enemyActionDelaySeconds) || float.IsInfinity(enemyActionDelaySeconds) || enemyActionDelaySeconds < 0.05f)
                {
                    throw new InvalidOperationException(
                        "Greybox size, elevation and feedback durations must be finite and respect their Inspector minimums. Fix Presenter values and reload Battle.");
                }
                // A settlement callback and pilot navigation are mutually exclusive. Checking
                // pilotRestart alone is enough because ConfigurePilotResultNavigation accepts the
                // callbacks only in pairs.
                if (terminalSettlement != null && pilotRestart != null)
                {
                    throw new InvalidOperationException("QA result navigation cannot share an M6 settlement route.");
                }
                settleTerminal = terminalSettlement;
                // The HUD is built before the view because its safe-area viewport sizes the view's
                // camera. Profiles and callbacks are set before Build.
                hud = new GreyboxBattleHud();
                hud.ConfigureProfiles(presentationProfiles);
                hud.ConfigureCommands(
                    HandleMoveCommand,
                    HandleAttackCommand,
                    HandleSkillsCommand,
                    HandleConfirmCommand,
                    HandleCancelCommand,
                    HandleAbilityCommand);
                hud.ConfigureResultNavigation(HandleReturnHome);
                // The settlement retry and next-activity buttons are wired only when a settlement
                // callback exists.
                if (settleTerminal != null)
                {
                    hud.ConfigureSettlement(HandleRetrySettlement, HandleNextActivity);
                }
                hud.Build(
                    transform,
                    HandleBoardPress,
                    HandleEndTurn,
                    HandleRestartBattle);
                // If the HUD cannot report a usable safe-area viewport, initialization fails
                // instead of building a camera with no valid viewport.
                if (!hud.TryGetUsableViewport(out var initialViewport))
                {
                    throw new InvalidOperationException(
                        "Battle HUD did not provide a valid initial safe-area viewport. Check Game view resolution and device safe-area reporting, then reload Battle.");
                }
                // The view receives the arena theme, the illustrated profiles and a billboard
                // material from Resources. It must use 3D units, and it is built for the current
                // state, cell size, elevation, viewport and screen size.
                view = new GreyboxBattleView();
                view.ConfigureArena(arenaTheme);
                view.ConfigureIllustratedProfiles(
                    presentationProfiles,
                    Resources.Load<Material>("LegendaryOracleBillboard"));
                view.RequireThreeDimensionalUnits();
                view.BuildWithVisuals(
                    transform,
                    combatState,
                    cellSize,
                    elevationStep,
                    initialViewport,
                    Screen.width,
                    Screen.height,
                    visualBindings);
                actionFeedback = new GreyboxActionFeedback(transform, cellSize);
                actorMotion = new BattleActorMotion(cellSize);
                // Each unit's view and visual root are registered with actorMotion, using the
                // archetype from its profile when one exists. Recording the ids lets
                // RegisterJoinedMotionViews skip these units later.
                foreach (var unit in combatState.Units)
                {
                    BattleUnitProfile profile = null;
                    presentationProfiles?.TryGetValue(unit.Id, out profile);
                    actorMotion.Register(
                        unit.Id,
                        view.UnitView(unit.Id),
                        view.VisualRoot(unit.Id),
                        profile?.Archetype);
                    motionUnitIds.Add(unit.Id);
                }
                // Aligns the illustrated profiles once before the first frame. LateUpdate repeats
                // this every frame after that.
                view.AlignIllustratedProfiles(view.CameraRotation, actorMotion);
                // Data and state are assigned only after every visual exists. Update, Refresh and
                // the handlers all return while state is null, so they stay idle until this point.
                presentationData = encounterPresentationData;
                state = combatState;
                // The intro plays only if the battle is not already completed. It locks input and
                // hides the entry HUD until CompleteEntryIntro runs. The title is the non-blank
                // entryTitle, else the arena theme title, else the Garden theme title.
                if (playEntryIntro && !state.IsCompleted)
                {
                    inputLocked = true;
                    entryIntro = new BattleEntryIntro();
                    entryIntroCreationFrame = Time.frameCount;
                    entryIntro.Build(
                        hud.CanvasRoot,
                        !string.IsNullOrWhiteSpace(entryTitle)
                            ? entryTitle
                            : arenaTheme?.Title ?? BattleArenaThemeProfile.Garden().Title,
                        CompleteEntryIntro);
                    hud.SetEntryHudVisible(false);
                }
                // The first Refresh may auto-select the active player and change the text to
                // "Choose a command." If an enemy is active and no intro locked input, this call
                // starts its response.
                Refresh("Select the active Player unit.");
            }
            catch
            {
                AbortInitialization();
                throw;
            }
        }

        private void HandleBoardPress(Vector2 screenPosition)
        {
            // Presses are ignored with no state, with a missing view, while input is locked or
            // after the battle has ended.
            if (state == null || view == null || inputLocked || state.IsCompleted)
            {
                return;
            }
            if (!EnsureViewReady())
            {
                return;
            }
            // If the active unit is not a living Player unit, any staged command belongs to a
            // previous activation, so it is cleared.
            if (!TryGetActivePlayer(out var actor))
            {
                ClearCommandPresentation();
                Refresh("Enemy activation is resolving.");
                return;
            }
            // TryPick reports a unit id or a board cell. A miss gives a hint that depends on the
            // current targeting mode.
            if (!view.TryPick(screenPosition, out var tappedUnit, out var tappedCell))
            {
                Refresh(TargetingFeedback("No battle target selected."));
                return;
            }
            // With no command or only the menu open, tapping another living unit inspects it and
            // leaves commands with the active actor. Tapping the active actor ends any inspection
            // and continues to the mode switch.
            if ((commands.Mode == BattleCommandMode.None ||
                 commands.Mode == BattleCommandMode.CommandMenu) &&
                tappedUnit != null &&
                state.TryGetUnit(tappedUnit, out var tappedActor) && tappedActor.IsAlive)
            {
                if (!StringComparer.Ordinal.Equals(tappedUnit, actor.Id))
                {
                    inspectedUnitId = tappedUnit;
                    inspectedState = state;
                    inspectedActivationId = state.ActiveActivationId;
                    Refresh($"Inspecting {PresentationName(tappedUnit)}. Commands remain with {PresentationName(actor.Id)}.");
                    return;
                }
                ClearUnitInspection();
            }

            switch (commands.Mode)
            {
                // Only a tap on the active actor opens the menu from the None mode. Any other tap
                // only gives guidance.
                case BattleCommandMode.None:
                    if (StringComparer.Ordinal.Equals(tappedUnit, actor.Id))
                    {
                        ApplicationRoot.TryPlayPresentationSound(PresentationSoundCue.UiClick);
                        ShowCommandMenu(actor);
                        Refresh("Choose a command.");
                    }
                    else
                    {
                        Refresh("Select the active Player unit before choosing a command.");
                    }
                    break;
                case BattleCommandMode.MoveTargeting:
                    // A move needs an empty cell, meaning no unit was hit, that is inside the
                    // cached reachable set. The staged destination waits for CONFIRM.
                    if (tappedUnit != null ||
                        commands.MovementTargets == null ||
                        !commands.MovementTargets.IsReachable(tappedCell))
                    {
                        Refresh("Choose a highlighted legal movement cell.");
                        break;
                    }
                    commands.StageMove(tappedCell);
                    Refresh($"Destination ({tappedCell.X}, {tappedCell.Z}) staged. Confirm or cancel.");
                    break;
                case BattleCommandMode.AttackTargeting:
                // Attack and skill targeting both go through StageActionTarget. A tap on a cell
                // passes a null unit id, which is rejected there.
                case BattleCommandMode.AbilityTargeting:
                    StageActionTarget(tappedUnit);
                    break;
                case BattleCommandMode.CommandMenu:
                    Refresh("Choose MOVE, ATTACK, SKILLS or END TURN.");
                    break;
                case BattleCommandMode.AbilitySelection:
                    Refresh("Choose a skill from the command footer.");
                    break;
                case BattleCommandMode.ConfirmMove:
                case BattleCommandMode.ConfirmAction:
                    Refresh("Use CONFIRM or CANCEL for the staged command.");
                    break;
                case BattleCommandMode.FacingSelection:
                    Refresh("Choose a world direction, then CONFIRM or CANCEL.");
                    break;
            }
        }

        private void HandleMoveCommand()
        {
            if (!CanUseCommandMenu(out var actor))
            {
                return;
            }
            // Checked in this order: movement already used, then Root, then Sleep. When a unit is
            // both rooted and sleeping, the Root message is shown.
            if (state.HasActiveUnitMoved)
            {
                ShowCommandMenu(actor);
                Refresh("Movement has already been used for this activation.");
                return;
            }
            if (!CanActorMove(actor))
            {
                ShowCommandMenu(actor);
                var root = state.GetRootStatus(actor.Id);
                var sleep = state.GetSleepStatus(actor.Id);
                Refresh(root != null
                    ? "ROOTED (" + root.RemainingOwnActivations + "): Move blocked."
                    : sleep != null ? "SLEEPING (" + sleep.RemainingOwnActivations + "): Move blocked." : "Movement unavailable.");
                return;
            }
            // The movement query is computed now and cached in commands. ValidateCommandActor
            // recomputes it on each Refresh, so a stale reachable set is not used.
            commands.ShowMoveTargeting(actor.Id, MovementQuery.Calculate(state, actor.Id));
            Refresh("Choose a highlighted legal movement cell.");
        }

        private void HandleAttackCommand()
        {
            // When the state reports that no action is possible, the button does nothing. The menu
            // already shows availability through SetActionAvailability.
            if (!CanUseCommandMenu(out var actor) || !state.CanAct)
            {
                return;
            }
            var ability = state.AbilityCatalog.GetRequired("BasicAttack");
            var targetQuery = AbilityTargetQuery.Calculate(state, actor.Id, "BasicAttack");
            // An invalid query shows its reason and stays in the menu. A valid query with zero
            // targets still enters targeting mode and says no targets exist.
            if (!targetQuery.IsValid)
            {
                Refresh($"Attack unavailable: {targetQuery.RejectionReason}.");
                return;
            }
            commands.ShowActionTargeting(actor.Id, ability, targetQuery, basicAttack: true);
            Refresh(targetQuery.TargetIds.Count == 0
                ? "No legal BasicAttack targets are currently available."
                : "Choose a marked enemy target.");
        }

        private void HandleSkillsCommand()
        {
            if (!CanUseCommandMenu(out var actor) || !state.CanAct)
            {
                return;
            }
            // BuildSkills leaves out BasicAttack and ids missing from the catalog. Each skill
            // carries its current rejection reason, so the footer can show which skills are
            // usable.
            var skills = BuildSkills(actor);
            if (skills.Count == 0)
            {
                Refresh("This unit has no active skills.");
                return;
            }
            commands.ShowAbilitySelection(actor.Id, CanActorMove(actor), skills);
            Refresh("Choose a skill. Availability is read from the authoritative query.");
        }

        private void HandleAbilityCommand(string abilityId)
        {
            // Skill buttons act only while the skill list is open and the command actor is still
            // current.
            if (inputLocked || commands.Mode != BattleCommandMode.AbilitySelection ||
                !TryGetCommandActor(out var actor))
            {
                return;
            }
            BattleCommandSkill skill = null;
            // The loop does not stop at the first match, so if an id appears twice, the last
            // matching skill is used.
            foreach (var candidate in commands.Skills)
            {
                if (StringComparer.Ordinal.Equals(candidate.Ability.Id, abilityId))
                {
                    skill = candidate;
                }
            }
            if (skill == null)
            {
                return;
            }
            // The query is recomputed because the state may have changed since the list was built.
            // If it is now invalid, the list is rebuilt to show the fresh reasons.
            var query = AbilityTargetQuery.Calculate(state, actor.Id, skill.Ability.Id);
            if (!query.IsValid)
            {
                commands.ShowAbilitySelection(actor.Id, CanActorMove(actor), BuildSkills(actor));
                Refresh($"{BattleAbilityReadout.Name(skill.Ability)} unavailable: {query.RejectionReason}.");
                return;
            }
            commands.ShowActionTargeting(actor.Id, skill.Ability, query, basicAttack: false);
            Refresh(query.TargetIds.Count == 0
                ? $"{BattleAbilityReadout.Name(skill.Ability)} has no legal targets in the current state."
                : $"Choose a marked target for {BattleAbilityReadout.Name(skill.Ability)}.");
        }

        private void StageActionTarget(string unitId)
        {
            if (commands.SelectedAbility == null || commands.AbilityTargets == null)
            {
                return;
            }
            // A null unit, meaning a cell was tapped, or a unit outside the cached targets is
            // evaluated again only to get a rejection reason to show.
            if (unitId == null || !Contains(commands.AbilityTargets.TargetIds, unitId))
            {
                var rejection = AbilityTargetQuery.EvaluateTarget(
                    state,
                    commands.ActorId,
                    commands.SelectedAbility.Id,
                    unitId);
                Refresh($"Target rejected: {rejection}. Choose a marked legal target.");
                return;
            }
            commands.StageTarget(unitId);
            Refresh($"{PresentationName(unitId)} staged. Confirm or cancel.");
        }

        private void HandleConfirmCommand()
        {
            // A lost view aborts initialization before any confirm logic runs.
            if (state != null && !EnsureViewReady())
            {
                return;
            }
            // Facing confirmation is handled before the lock and completion checks. ConfirmFacing
            // performs its own stricter check through TryGetFacingActor.
            if (commands.Mode == BattleCommandMode.FacingSelection)
            {
                ConfirmFacing();
                return;
            }
            if (state == null || inputLocked || state.IsCompleted)
            {
                return;
            }
            if (commands.Mode == BattleCommandMode.ConfirmMove)
            {
                ConfirmMove();
            }
            else if (commands.Mode == BattleCommandMode.ConfirmAction)
            {
                ConfirmAction();
            }
        }

        private void ConfirmMove()
        {
            // A missing destination or an actor that is no longer current means the staged move
            // belongs to an earlier state, so it is discarded.
            if (!commands.StagedDestination.HasValue || !TryGetCommandActor(out var actor))
            {
                ClearCommandPresentation();
                Refresh("Move confirmation expired; select the active Player again.");
                return;
            }
            var actorId = actor.Id;
            var destination = commands.StagedDestination.Value;
            // Input is locked before calling Move, and unlocked again if the state rejects the
            // move.
            inputLocked = true;
            var result = state.Move(actorId, destination);
            if (!result.Accepted)
            {
                inputLocked = false;
                // After a rejection: if the same actor is still active and can move, targeting
                // reopens with a fresh query. If it is active but cannot move, the menu reopens.
                // Otherwise commands are cleared.
                if (TryGetActivePlayer(out var activePlayer) && StringComparer.Ordinal.Equals(activePlayer.Id, actorId) &&
                    CanActorMove(activePlayer))
                {
                    commands.ShowMoveTargeting(
                        activePlayer.Id,
                        MovementQuery.Calculate(state, activePlayer.Id));
                }
                else if (TryGetActivePlayer(out activePlayer) && StringComparer.Ordinal.Equals(activePlayer.Id, actorId))
                {
                    ShowCommandMenu(activePlayer);
                }
                else
                {
                    ClearCommandPresentation();
                }
                Refresh($"Move rejected: {result.RejectionReason}.");
                return;
            }
            // Commands and markers are cleared before the animation starts, so no stale highlights
            // show while the unit walks the path the state approved.
            commands.Clear();
            ClearCommandMarkers();
            RefreshHud(locked: true, "Following the approved path.");
            actionRoutine = StartCoroutine(AnimateApprovedPath(actorId, result.Path));
        }

        private void ConfirmAction()
        {
            // Ability, actor and target are read before the actor check, so the same values are
            // evaluated and submitted.
            var ability = commands.SelectedAbility;
            var actorId = commands.ActorId;
            var targetId = commands.StagedTargetId;
            if (ability == null || targetId == null || !TryGetCommandActor(out var actor))
            {
                ClearCommandPresentation();
                Refresh("Action confirmation expired; select the active Player again.");
                return;
            }
            // The target is evaluated again against the live state before submission. A rejection
            // returns to targeting without calling the state.
            var rejection = AbilityTargetQuery.EvaluateTarget(state, actorId, ability.Id, targetId);
            if (rejection != AbilityRejectionReason.None)
            {
                RestoreActionTargeting(ability, $"Action rejected before submission: {rejection}.");
                return;
            }
            inputLocked = true;
            // BasicAttack goes through the state's attack method. Every other ability uses
            // UseAbility, and its presentation also needs the ability's effect kind.
            if (StringComparer.Ordinal.Equals(ability.Id, "BasicAttack"))
            {
                var attackResult = state.BasicAttack(actorId, targetId);
                if (!attackResult.Accepted)
                {
                    inputLocked = false;
                    RestoreActionTargeting(ability, $"Attack rejected: {attackResult.RejectionReason}.");
                    return;
                }
                // On acceptance, the HUD command buttons are locked and the action is animated by
                // ResolvePresentedAction, which finishes with CompletePresentedAction.
                ClearCommandPresentation();
                ClearCommandMarkers();
                hud.LockCommandInteraction();
                var attack = ResolvedActionPresentation.FromAttack(actorId, targetId, attackResult);
                actionRoutine = StartCoroutine(ResolvePresentedAction(attack));
                return;
            }

            var abilityResult = state.UseAbility(actorId, ability.Id, targetId);
            if (!abilityResult.Accepted)
            {
                inputLocked = false;
                RestoreActionTargeting(ability, $"{BattleAbilityReadout.Name(ability)} rejected: {abilityResult.RejectionReason}.");
                return;
            }
            ClearCommandPresentation();
            ClearCommandMarkers();
            hud.LockCommandInteraction();
            var presentation = ResolvedActionPresentation.FromAbility(abilityResult, ability.Effect.Kind);
            actionRoutine = StartCoroutine(ResolvePresentedAction(presentation));
        }

        private void RestoreActionTargeting(AbilitySpec ability, string feedback)
        {
            // If the active player changed, there is nothing to return to, so commands are cleared
            // and only the feedback is shown.
            if (!TryGetActivePlayer(out var actor) || !StringComparer.Ordinal.Equals(actor.Id, commands.ActorId))
            {
                ClearCommandPresentation();
                Refresh(feedback);
                return;
            }
            // With a valid fresh query, targeting reopens for the same ability. An invalid
            // BasicAttack returns to the menu, and an invalid skill returns to the skill list.
            var query = AbilityTargetQuery.Calculate(state, actor.Id, ability.Id);
            if (query.IsValid)
            {
                commands.ShowActionTargeting(
                    actor.Id,
                    ability,
                    query,
                    StringComparer.Ordinal.Equals(ability.Id, "BasicAttack"));
            }
            else if (StringComparer.Ordinal.Equals(ability.Id, "BasicAttack"))
            {
                ShowCommandMenu(actor);
            }
            else
            {
                commands.ShowAbilitySelection(actor.Id, CanActorMove(actor), BuildSkills(actor));
            }
            Refresh(feedback);
        }

        private void HandleCancelCommand()
        {
            // As in confirm, a lost view aborts before any cancel logic runs.
            if (state != null && !EnsureViewReady())
            {
                return;
            }
            // Cancelling facing returns to the menu. ClearFacingPresentation, called inside, puts
            // the unit back to its stored facing.
            if (commands.Mode == BattleCommandMode.FacingSelection)
            {
                if (!TryGetFacingActor(out var facingActor))
                {
                    ClearCommandPresentation();
                    Refresh("Facing selection expired; select the active Player again.");
                    return;
                }
                ClearFacingPresentation();
                ShowCommandMenu(facingActor);
                Refresh("Facing selection cancelled. Choose a command.");
                return;
            }
            if (state == null || inputLocked || state.IsCompleted ||
                !TryGetCommandActor(out var actor))
            {
                return;
            }
            // Each mode steps back one level. ConfirmMove goes to MoveTargeting, or to the menu if
            // the unit can no longer move. Move and attack targeting go to the menu. The skill
            // list goes to the menu. Skill targeting goes to the skill list. ConfirmAction returns
            // to targeting for the same ability. The None and CommandMenu modes have no case and
            // do nothing.
            switch (commands.Mode)
            {
                case BattleCommandMode.ConfirmMove:
                    if (CanActorMove(actor))
                    {
                        commands.ShowMoveTargeting(
                            actor.Id,
                            MovementQuery.Calculate(state, actor.Id));
                    }
                    else
                    {
                        ShowCommandMenu(actor);
                    }
                    Refresh("Move destination cleared.");
                    break;
                case BattleCommandMode.MoveTargeting:
                case BattleCommandMode.AttackTargeting:
                    ShowCommandMenu(actor);
                    Refresh("Command cancelled.");
                    break;
                case BattleCommandMode.AbilitySelection:
                    ShowCommandMenu(actor);
                    Refresh("Skill selection closed.");
                    break;
                case BattleCommandMode.AbilityTargeting:
                    commands.ShowAbilitySelection(actor.Id, CanActorMove(actor), BuildSkills(actor));
                    Refresh("Skill target selection cancelled.");
                    break;
                case BattleCommandMode.ConfirmAction:
                    var selectedAbility = commands.SelectedAbility;
                    var query = AbilityTargetQuery.Calculate(state, actor.Id, selectedAbility.Id);
                    if (query.IsValid)
                    {
                        commands.ShowActionTargeting(
                            actor.Id,
                            selectedAbility,
                            query,
                            StringComparer.Ordinal.Equals(selectedAbility.Id, "BasicAttack"));
                    }
                    else if (StringComparer.Ordinal.Equals(selectedAbility.Id, "BasicAttack"))
                    {
                        ShowCommandMenu(actor);
                    }
                    else
                    {
                        commands.ShowAbilitySelection(actor.Id, CanActorMove(actor), BuildSkills(actor));
                    }
                    Refresh("Staged target cleared.");
                    break;
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the billboards face the camera's final rotation
        /// for the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!EnsureViewReady())
            {
                return;
            }
            view.AlignIllustratedProfiles(view.CameraRotation, actorMotion);
        }

        private void Update()
        {
            if (state == null || hud == null)
            {
                return;
            }
            if (!EnsureViewReady())
            {
                return;
            }
            // The return value is ignored. Whatever viewport the HUD reports is applied to the
            // camera every frame, so safe-area and resolution changes are followed.
            hud.TryGetUsableViewport(out var viewport);
            view.UpdateCameraViewport(viewport, Screen.width, Screen.height);
            actorMotion?.TickIdle(Time.deltaTime);
            // The intro uses unscaled time, so it advances even when the time scale is zero. On
            // its creation frame it receives zero.
            var unscaledDelta = Time.frameCount == entryIntroCreationFrame
                ? 0f
                : Time.unscaledDeltaTime;
            entryIntro?.Tick(unscaledDelta);
            // The HUD stays hidden until the intro reports that the HUD is ready, and is shown
            // again once there is no intro.
            hud.SetEntryHudVisible(entryIntro == null || entryIntro.HudReady);
            // Facing selection can expire without any input, for example when the activation or
            // the lock changes. It is polled every frame and cleared when stale.
            if (facingState != null && !TryGetFacingActor(out _))
            {
                ClearCommandPresentation();
                Refresh("Facing selection expired; select the active Player again.");
            }
        }

        private IEnumerator AnimateApprovedPath(string unitId, MovementPath path)
        {
            // The activation id is captured before the animation. The menu reopens only if the
            // same player and the same activation are still current afterwards.
            var movingActivationId = state.ActiveActivationId;
            yield return AnimatePath(unitId, path);
            actionRoutine = null;
            inputLocked = false;
            if (TryGetActivePlayer(out var actor) &&
                StringComparer.Ordinal.Equals(actor.Id, unitId) &&
                state.ActiveActivationId == movingActivationId)
            {
                ShowCommandMenu(actor);
            }
            else
            {
                ClearCommandPresentation();
            }
            Refresh("Movement consumed. ATTACK, SKILLS and END TURN remain available.");
        }

        private IEnumerator AnimatePath(string unitId, MovementPath path)
        {
            // The first coordinate is the starting cell, so the loop starts at index 1. A path
            // with one coordinate has no steps and plays no move sound.
            if (path.Coordinates.Count > 1)
            {
                ApplicationRoot.TryPlayPresentationSound(PresentationSoundCue.MoveConfirm);
            }
            var unitView = view.UnitView(unitId);
            for (var index = 1; index < path.Coordinates.Count; index++)
            {
                var start = unitView.localPosition;
                // Each step interpolates from the unit's current local position to the target
                // cell's surface position, using scaled time. Motion receives the step's
                // displacement converted from the parent's local space to world space.
                var destination = GreyboxViewLayout.SurfacePosition(
                    state.Grid.GetCell(path.Coordinates[index]),
                    cellSize,
                    elevationStep);
                actorMotion?.BeginMove(unitId, unitView.parent.TransformVector(destination - start));
                var elapsed = 0f;
                while (elapsed < movementSecondsPerCell)
                {
                    elapsed += Time.deltaTime;
                    unitView.localPosition = Vector3.Lerp(
                        start,
                        destination,
                        Mathf.Clamp01(elapsed / movementSecondsPerCell));
                    actorMotion?.SetMovement(Mathf.Clamp01(elapsed / movementSecondsPerCell));
                    yield return null;
                }
                // Snaps to the exact cell position after the step, then ends the step's motion
                // pose before the next step begins.
                unitView.localPosition = destination;
                actorMotion?.EndMove();
            }
        }

        private IEnumerator ResolvePresentedAction(ResolvedActionPresentation action)
        {
            // Used for player actions. The enemy path calls PresentResolvedAction and
            // CompletePresentedAction itself.
            yield return PresentResolvedAction(action);
            CompletePresentedAction(action);
        }

        private IEnumerator PresentResolvedAction(ResolvedActionPresentation action)
        {
            // Recording the action and the activation lets CompletePresentedAction and
            // InterruptActionPresentation know what was in flight.
            pendingAction = action;
            presentedActivationId = state.ActiveActivationId;
            // Sleep outcomes are shown in the HUD before the animation starts, not only in the
            // final summary.
            if (action.AppliedSleepStatus != null || action.SleepWokenByDirectDamage ||
                action.SleepApplicationSuppressedByRecovery)
            {
                RefreshHud(locked: true, ResolvedFeedback(action));
            }
            var actorView = view.UnitView(action.ActorId);
            var targetView = view.UnitView(action.TargetId);
            BattleUnitProfile actorProfile = null;
            presentationProfiles?.TryGetValue(action.ActorId, out actorProfile);
            // Pose: healing uses Heal, a basic attack or physical shot uses Physical, and anything
            // else uses Cast.
            actorMotion?.BeginAction(
                action.ActorId,
                action.TargetId,
                action.IsHealing
                    ? BattleActorMotion.ActionPose.Heal
                    : action.Kind == ResolvedActionPresentation.ActionKind.BasicAttack ||
                      BattleElementFeedback.IsPhysicalShot(action.AbilityId)
                        ? BattleActorMotion.ActionPose.Physical
                        : BattleActorMotion.ActionPose.Cast);
            actionFeedback.BeginStyled(
                action,
                actorView,
                targetView,
                view.CameraRotation,
                actorProfile?.Element);
            // The launch cue follows the same split: Physical for a basic attack, Ranged for a
            // physical shot, Cast otherwise.
            ApplicationRoot.TryPlayPresentationSound(
                action.Kind == ResolvedActionPresentation.ActionKind.BasicAttack
                    ? PresentationSoundCue.Physical
                    : BattleElementFeedback.IsPhysicalShot(action.AbilityId)
                        ? PresentationSoundCue.Ranged
                        : PresentationSoundCue.Cast);

            var enactmentDuration = Mathf.Max(0.08f, attackFeedbackSeconds * 0.55f);
            yield return AnimateFeedbackPhase(
                enactmentDuration,
                progress =>
                {
                    actionFeedback.SetActorCue(progress);
                    actorMotion?.SetActor(progress);
                });
            // Only projectile actions and physical shots get a travel phase. A MagicBolt also
            // plays the Magic cue at launch.
            if (action.UsesProjectile || BattleElementFeedback.IsPhysicalShot(action.AbilityId))
            {
                if (action.Kind == ResolvedActionPresentation.ActionKind.MagicBolt)
                {
                    ApplicationRoot.TryPlayPresentationSound(PresentationSoundCue.Magic);
                }
                yield return AnimateFeedbackPhase(
                    Mathf.Max(0.12f, attackFeedbackSeconds * 1.2f),
                    actionFeedback.SetProjectile);
            }
            // The impact cue is Heal for healing. For damage above zero it is MagicImpact for a
            // MagicBolt that is not a physical shot, and Impact otherwise. Zero damage plays no
            // impact cue.
            if (action.IsHealing)
            {
                ApplicationRoot.TryPlayPresentationSound(PresentationSoundCue.Heal);
            }
            else if (action.Damage > 0)
            {
                ApplicationRoot.TryPlayPresentationSound(
                    action.Kind == ResolvedActionPresentation.ActionKind.MagicBolt &&
                    !BattleElementFeedback.IsPhysicalShot(action.AbilityId)
                        ? PresentationSoundCue.MagicImpact
                        : PresentationSoundCue.Impact);
            }

            yield return AnimateFeedbackPhase(attackFeedbackSeconds, progress =>
            {
                actionFeedback.SetImpact(progress);
                // The hit reaction plays only for damaging actions that are not heals.
                if (!action.IsHealing && action.Damage > 0)
                {
                    actorMotion?.SetHit(progress);
                }
            });
            // The defeat phase runs only when the target was defeated.
            if (action.TargetDefeated)
            {
                yield return AnimateFeedbackPhase(attackFeedbackSeconds, progress =>
                {
                    actionFeedback.ShowDefeated(progress);
                    actorMotion?.SetDefeat(progress);
                });
            }

            // Final hold in scaled time, so the result stays visible before control returns.
            yield return new WaitForSeconds(
                Mathf.Max(0.1f, attackFeedbackSeconds * 0.5f));
        }

        /// <summary>
        /// Calls apply every frame with progress clamped to 0..1, then once more with exactly 1, so
        /// the end state is always applied. For example, 0.3 s at 0.1 s frames gives about 0.33,
        /// 0.67 and 1, then 1 again.
        /// </summary>
        private static IEnumerator AnimateFeedbackPhase(float duration, Action<float> apply)
        {
            float elapsed = 0;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                apply(Mathf.Clamp01(elapsed / duration));
                yield return null;
            }
            apply(1);
        }

        private void CompletePresentedAction(ResolvedActionPresentation action)
        {
            // Motion and feedback are reset before the unlock, so the next command starts from a
            // clean pose.
            actorMotion?.ResetAll(clearTravel: true);
            actionFeedback.Clear();
            pendingAction = null;
            actionRoutine = null;
            inputLocked = false;
            ClearCommandPresentation();
            ClearCommandMarkers();
            // Under dynamic initiative, if the same activation and the same player actor are still
            // current, the menu reopens so that unit can keep acting. In every other case,
            // automatic selection decides.
            if (state.UsesDynamicInitiative && state.ActiveActivationId == presentedActivationId &&
                TryGetActivePlayer(out var actor) &&
                StringComparer.Ordinal.Equals(actor.Id, action.ActorId))
            {
                ShowCommandMenu(actor);
            }
            else
            {
                TryAutomaticallySelectActivePlayer();
            }
            // Syncs the view and registers joined units before the HUD refresh. RefreshHud runs
            // unlocked here, so a finished battle can trigger settlement, and an enemy response
            // then starts if an enemy is now active.
            view.Synchronize(state, cellSize, elevationStep, selectedUnitId);
            RegisterJoinedMotionViews();
            RefreshHud(locked: false, ResolvedFeedback(action));
            TryStartEnemyResponse();
        }

        private string PresentationName(string id)
        {
            // Uses the localized name when it exists and differs from the id. Otherwise the unit
            // is named by team, and an id not found in the state is labelled an enemy.
            var localized = presentationData?.ResolveDisplayName(id);
            if (!string.IsNullOrEmpty(localized) && !StringComparer.Ordinal.Equals(localized, id))
            {
                return localized;
            }
            return state != null && state.TryGetUnit(id, out var unit) &&
                   unit.Team == CombatTeam.Player
                ? "Ally unit"
                : "Enemy unit";
        }

        private string ResolvedFeedback(
            ResolvedActionPresentation action)
        {
            var actionName = BattleAbilityReadout.Name(action.AbilityId);
            if (state != null && state.AbilityCatalog.TryGet(action.AbilityId, out var ability) && ability.Root != null)
            {
                actionName = "QA Root Strike";
            }
            // Builds text such as "A attacked B: 5 damage.\nB: 7 HP." and then appends the
            // optional status sentences.
            var actionVerb = action.Kind == ResolvedActionPresentation.ActionKind.BasicAttack
                ? "attacked"
                : $"used {actionName} on";
            var outcome = action.IsHealing
                ? $"{action.Healing} healing"
                : $"{action.Damage} damage";
            var mp = action.MPSpent > 0 ? $", MP {action.MPSpent}" : string.Empty;
            // A cancelled initiative modifier takes precedence over a new one. A positive percent
            // is shown as Haste, any other as Slow.
            var initiative = action.InitiativeModifierCancelled
                ? $" Slow/Haste cancelled on {PresentationName(action.InitiativeModifierTargetId)}."
                : action.AppliedInitiativeActivations > 0
                    ? $" {(action.InitiativeModifierPercent > 0 ? "Haste +25%" : "Slow -25%")} on {PresentationName(action.InitiativeModifierTargetId)} for {action.AppliedInitiativeActivations} full own activations."
                    : string.Empty;
            var periodic = action.AppliedPeriodicStatus == null
                ? string.Empty
                : $" {action.AppliedPeriodicStatus.Kind} x{action.AppliedPeriodicStatus.Stacks} on {PresentationName(action.AppliedPeriodicStatus.TargetId)} for {action.AppliedPeriodicStatus.RemainingOwnActivations} full own ends.";
            var silence = action.AppliedSilenceStatus == null
                ? string.Empty
                : $" SILENCED: {PresentationName(action.AppliedSilenceStatus.TargetId)} for {action.AppliedSilenceStatus.RemainingOwnActivations} full own activations.";
            var sleep = action.AppliedSleepStatus == null
                ? string.Empty
                : $" SLEEPING: {PresentationName(action.AppliedSleepStatus.TargetId)} for {action.AppliedSleepStatus.RemainingOwnActivations} full own activations.";
            var sleepWake = action.SleepWokenByDirectDamage
                ? $" AWAKE: {PresentationName(action.TargetId)}; Sleep recovery active."
                : string.Empty;
            var sleepSuppressed = action.SleepApplicationSuppressedByRecovery
                ? $" RECOVERY: Sleep application blocked on {PresentationName(action.TargetId)}; primary damage resolved."
                : string.Empty;
            return $"{PresentationName(action.ActorId)} {actionVerb} " +
                $"{PresentationName(action.TargetId)}: {outcome}{mp}.\n" +
                $"{PresentationName(action.TargetId)}: {action.TargetRemainingHP} HP" +
                (action.TargetDefeated ? ". DEFEATED." : ".") + initiative + periodic + silence + sleep + sleepWake + sleepSuppressed;
        }

        private void HandleRestartBattle()
        {
            // All three result buttons share TryBeginResultNavigation with their own route.
            TryBeginResultNavigation(BattleResultNavigationRoute.Restart);
        }

        private void HandleReturnHome()
        {
            TryBeginResultNavigation(BattleResultNavigationRoute.ReturnHome);
        }

        private void HandleNextActivity()
        {
            TryBeginResultNavigation(BattleResultNavigationRoute.NextActivity);
        }

        private void HandleRetrySettlement()
        {
            // A retry is allowed only after completion, with input unlocked, no navigation pending
            // and a status that allows retry.
            if (settleTerminal == null || state == null || !state.IsCompleted ||
                inputLocked || pendingNavigation != BattleResultNavigationRoute.None ||
                settlementStatus is not { CanRetry: true })
            {
                return;
            }
            // The stored status is replaced only when the retry returns an updated one. The HUD is
            // refreshed either way.
            if (ApplicationRoot.TryRetryM6Settlement(out var updated))
            {
                settlementStatus = updated;
            }
            Refresh("Settlement retry completed.");
        }

        private void TryBeginResultNavigation(BattleResultNavigationRoute route)
        {
            // Navigation needs a completed battle, unlocked input, no pending route and an idle
            // scene navigation.
            if (route == BattleResultNavigationRoute.None || state == null || !state.IsCompleted ||
                inputLocked || pendingNavigation != BattleResultNavigationRoute.None ||
                navigation == null || navigation.IsLoading)
            {
                return;
            }
            // With settlement, the status must allow navigation. Once a route has been prepared,
            // only that same route may proceed.
            if (settleTerminal != null &&
                (settlementStatus is not { CanNavigate: true } ||
                    preparedM6Route != BattleResultNavigationRoute.None && preparedM6Route != route))
            {
                return;
            }
            // Restart and NextActivity prepare a fresh battle once, the first time they are
            // chosen. ReturnHome needs no preparation. A failed preparation leaves nothing
            // prepared and shows the error.
            if (settleTerminal != null && preparedM6Route == BattleResultNavigationRoute.None &&
                (route == BattleResultNavigationRoute.Restart ||
                    route == BattleResultNavigationRoute.NextActivity))
            {
                var prepared = route == BattleResultNavigationRoute.Restart
                    ? ApplicationRoot.TryPrepareM6Replay(out var error)
                    : ApplicationRoot.TryQueueM6NextStagePreparation(out error);
                if (!prepared)
                {
                    Refresh($"Fresh Battle could not be prepared: {error}");
                    return;
                }
                preparedM6Route = route;
            }
            // Locks everything and clears command visuals before starting navigation, so no input
            // arrives while the scene loads.
            pendingNavigation = route;
            inputLocked = true;
            actionFeedback?.Clear();
            pendingAction = null;
            ClearCommandPresentation();
            ClearCommandMarkers();
            RefreshHud(locked: true, string.Empty);
            string pilotError = null;
            bool started;
            // Restart uses the restart navigation. Every other route uses the return-home
            // navigation. Pilot callbacks wrap the same calls.
            if (pilotRestart == null)
            {
                started = route == BattleResultNavigationRoute.Restart
                    ? navigation.TryRestartBattle()
                    : navigation.TryReturnHome();
            }
            else
            {
                try
                {
                    started = route == BattleResultNavigationRoute.Restart
                        ? pilotRestart(navigation.TryRestartBattle)
                        : pilotReturnHome(navigation.TryReturnHome);
                }
                catch (Exception exception)
                {
                    started = false;
                    pilotError = exception.Message;
                }
            }
            // On failure, the pending route and the lock are released so another button can be
            // tried. A prepared route stays recorded.
            if (!started)
            {
                pendingNavigation = BattleResultNavigationRoute.None;
                inputLocked = false;
                Refresh(pilotError != null
                    ? "QA navigation blocked: " + pilotError
                    : route == BattleResultNavigationRoute.Restart
                    ? "Restart could not begin. Check Battle scene navigation setup."
                    : "Return Home could not begin. Check Home scene navigation setup.");
            }
        }

        private void HandleEndTurn()
        {
            // End Turn only opens facing selection from the command menu, with no coroutine
            // running, no intro and no navigation. The activation actually ends in ConfirmFacing.
            if (!initializationAttempted || !isActiveAndEnabled || actionRoutine != null ||
                pendingNavigation != BattleResultNavigationRoute.None || IsEntryIntroPlaying ||
                (navigation != null && navigation.IsLoading) ||
                !CanUseCommandMenu(out var actor) || state.CurrentActionTime == null)
            {
                return;
            }
            // Clears any earlier facing session, which also bumps the generation, then snapshots
            // the state, actor, action time and activation that TryGetFacingActor will check.
            ClearFacingPresentation();
            facingState = state;
            facingActorId = actor.Id;
            facingActionTime = state.CurrentActionTime;
            facingActivationId = state.ActiveActivationId;
            commands.ShowFacingSelection(actor.Id, actor.Facing, facingActionTime.Value);
            // The HUD callbacks capture this generation and do nothing once
            // ClearFacingPresentation has advanced it.
            var generation = facingGeneration;
            hud?.ConfigureFacing(
                direction =>
                {
                    if (generation == facingGeneration)
                    {
                        HandleFacingCommand(direction);
                    }
                },
                () =>
                {
                    if (generation == facingGeneration)
                    {
                        HandleConfirmCommand();
                    }
                },
                () =>
                {
                    if (generation == facingGeneration)
                    {
                        HandleCancelCommand();
                    }
                });
            Refresh("World facing staged: " + actor.Facing + ". CONFIRM ends this activation.");
        }

        private bool TryGetFacingActor(out CombatUnit actor)
        {
            actor = null;
            // Every snapshot field must still match the live state, and nothing may be locked,
            // running or loading. Any mismatch means the selection has expired.
            if (view == null || !view.IsReady || !initializationAttempted || !isActiveAndEnabled ||
                inputLocked || actionRoutine != null || pendingNavigation != BattleResultNavigationRoute.None ||
                IsEntryIntroPlaying ||
                (navigation != null && navigation.IsLoading) || !ReferenceEquals(state, facingState) ||
                state == null || commands.Mode != BattleCommandMode.FacingSelection ||
                !commands.StagedFacing.HasValue || !facingActivationId.HasValue ||
                state.ActiveActivationId != facingActivationId ||
                !facingActionTime.HasValue || state.CurrentActionTime != facingActionTime ||
                commands.FacingActionTime != facingActionTime ||
                !TryGetCommandActor(out actor))
            {
                return false;
            }
            return StringComparer.Ordinal.Equals(actor.Id, facingActorId);
        }

        private void HandleFacingCommand(Facing facing)
        {
            // Enum.IsDefined rejects integer values cast to Facing that are not declared members.
            // Any failure clears the selection.
            if (!TryGetFacingActor(out var actor) || !Enum.IsDefined(typeof(Facing), facing))
            {
                ClearCommandPresentation();
                Refresh("Facing selection expired; select the active Player again.");
                return;
            }
            commands.StageFacing(facing);
            Refresh("World facing staged: " + facing + ". CONFIRM ends this activation.");
        }

        private void ConfirmFacing()
        {
            if (!TryGetFacingActor(out var actor))
            {
                ClearCommandPresentation();
                Refresh("Facing selection expired; select the active Player again.");
                return;
            }
            // Values are copied first because ClearCommandPresentation, called below, wipes the
            // facing snapshot and commands.
            var actorId = actor.Id;
            var facing = commands.StagedFacing.Value;
            var activationStamp = facingActivationId.Value;
            var endingState = state;
            inputLocked = true;
            hud?.LockCommandInteraction();
            ClearCommandPresentation();
            string feedback;
            try
            {
                // Passing the activation stamp ties EndTurn to the activation the player saw. The
                // status receipt is then read from the same state instance.
                state.EndTurn(actorId, facing, activationStamp);
                CaptureStatusEndReceipt(endingState, actorId, activationStamp);
                feedback = StringComparer.Ordinal.Equals(actorId, state.ActiveUnitId)
                    ? "The same unit received another activation. Select it to command."
                    : "Activation advanced.";
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or ArgumentException or OverflowException)
            {
                feedback = "End Turn rejected: " + exception.Message;
                if (TryGetActivePlayer(out var eligibleActor))
                {
                    ShowCommandMenu(eligibleActor);
                }
            }
            finally
            {
                inputLocked = false;
            }
            Refresh(feedback);
        }

        private void ClearFacingPresentation()
        {
            // Puts the preview back to the unit's stored facing, then invalidates the HUD facing
            // callbacks by bumping the generation and removing them.
            if (facingState != null && facingActorId != null &&
                facingState.TryGetUnit(facingActorId, out var unit))
            {
                view?.PreviewFacing(unit.Id, unit.Facing);
            }
            facingGeneration++;
            facingState = null;
            facingActorId = null;
            facingActionTime = null;
            facingActivationId = null;
            hud?.ConfigureFacing(null, null, null);
        }

        private bool CanUseCommandMenu(out CombatUnit actor)
        {
            actor = null;
            // A menu command needs a ready view, unlocked input, the CommandMenu mode and a
            // current command actor.
            return EnsureViewReady() && !inputLocked &&
                commands.Mode == BattleCommandMode.CommandMenu &&
                TryGetCommandActor(out actor);
        }

        private bool EnsureViewReady()
        {
            // After initialization, a view that is no longer ready tears the presenter down.
            // Before initialization, when state is still null, this only returns false.
            if (view != null && view.IsReady)
            {
                return true;
            }
            if (state != null)
            {
                AbortInitialization();
            }
            return false;
        }

        private bool TryGetActivePlayer(out CombatUnit actor)
        {
            actor = null;
            return state != null && !state.IsCompleted &&
                state.TryGetUnit(state.ActiveUnitId, out actor) &&
                actor.IsAlive && actor.Team == CombatTeam.Player;
        }

        private bool TryGetCommandActor(out CombatUnit actor)
        {
            actor = null;
            // The command actor must be the living active Player unit and equal selectedUnitId.
            // Its activation id must match, except that a null id is accepted without dynamic
            // initiative. For example, a menu opened at activation 7 is rejected once activation 8
            // begins.
            if (TryGetActivePlayer(out var activeActor) &&
                commands.ActorId != null && state.TryGetUnit(commands.ActorId, out actor) &&
                actor.IsAlive && actor.Team == CombatTeam.Player &&
                StringComparer.Ordinal.Equals(actor.Id, activeActor.Id) &&
                ((!commandActivationId.HasValue && !state.UsesDynamicInitiative) ||
                    commandActivationId == state.ActiveActivationId) &&
                StringComparer.Ordinal.Equals(selectedUnitId, actor.Id))
            {
                return true;
            }
            return false;
        }

        private bool TryAutomaticallySelectActivePlayer()
        {
            // Automatic selection needs an idle presenter with no open mode and an active player
            // that has a current action time.
            if (!initializationAttempted || !isActiveAndEnabled || view == null || !view.IsReady ||
                inputLocked || IsEntryIntroPlaying || actionRoutine != null || pendingAction != null ||
                pendingNavigation != BattleResultNavigationRoute.None || (navigation != null && navigation.IsLoading) ||
                commands.Mode != BattleCommandMode.None ||
                !TryGetActivePlayer(out var actor) || state.CurrentActionTime == null)
            {
                return false;
            }
            var current = state.CurrentActionTime.Value;
            // Skips when this exact state, actor, action time and activation was already
            // auto-selected.
            if (ReferenceEquals(automaticallySelectedState, state) &&
                StringComparer.Ordinal.Equals(automaticallySelectedActorId, actor.Id) &&
                automaticallySelectedActionTime == current &&
                automaticallySelectedActivationId == state.ActiveActivationId)
            {
                return false;
            }
            ShowCommandMenu(actor);
            automaticallySelectedState = state;
            automaticallySelectedActorId = actor.Id;
            automaticallySelectedActionTime = current;
            automaticallySelectedActivationId = state.ActiveActivationId;
            return true;
        }

        /// <summary>
        /// HasActiveUnitMoved refers to the active unit, so this is meaningful only for the active
        /// actor. Root and Sleep each block movement.
        /// </summary>
        private bool CanActorMove(CombatUnit actor) =>
            state != null && actor != null && !state.HasActiveUnitMoved &&
            state.GetRootStatus(actor.Id) == null && state.GetSleepStatus(actor.Id) == null;

        private void ShowCommandMenu(CombatUnit actor)
        {
            // Opening the menu ends any facing session, so its callbacks go stale.
            if (facingState != null)
            {
                ClearFacingPresentation();
            }
            selectedUnitId = actor.Id;
            // Records the activation that owns this menu. TryGetCommandActor compares against it.
            commandActivationId = state.ActiveActivationId;
            commands.ShowCommandMenu(
                actor.Id,
                CanActorMove(actor),
                BuildSkills(actor));
            commands.SetActionAvailability(state.CanAct);
        }

        private IReadOnlyList<BattleCommandSkill> BuildSkills(CombatUnit actor)
        {
            var skills = new List<BattleCommandSkill>();
            // BasicAttack has its own button, and ids missing from the catalog are skipped. Each
            // skill keeps its current query rejection reason.
            foreach (var abilityId in actor.AbilityIds)
            {
                if (StringComparer.Ordinal.Equals(abilityId, "BasicAttack") ||
                    !state.AbilityCatalog.TryGet(abilityId, out var ability))
                {
                    continue;
                }
                var query = AbilityTargetQuery.Calculate(state, actor.Id, ability.Id);
                skills.Add(new BattleCommandSkill(ability, query.RejectionReason));
            }
            return skills.AsReadOnly();
        }

        private void ClearCommandPresentation()
        {
            // Clears inspection, facing, selection, commands and command activation. Board markers
            // are left to ClearCommandMarkers or the next Refresh.
            ClearUnitInspection();
            ClearFacingPresentation();
            selectedUnitId = null;
            commands.Clear();
            commandActivationId = null;
        }

        private void ClearCommandMarkers()
        {
            if (view == null)
            {
                return;
            }
            // Passing null hides the reachable cells, the staged destination and the target
            // markers.
            view.ShowReachable(null);
            view.ShowStagedDestination(null);
            view.ShowTargets(null, null);
        }

        private void ValidateCommandActor()
        {
            // Called from each Refresh. It rebuilds the current mode's data from the live state,
            // or clears commands when the actor or facing session is no longer current.
            if (facingState != null && !TryGetFacingActor(out _))
            {
                ClearCommandPresentation();
                return;
            }
            if (state == null || state.IsCompleted)
            {
                ClearCommandPresentation();
                return;
            }
            if (commands.Mode == BattleCommandMode.None)
            {
                // With no open mode, only the selection is kept in step with the active player.
                if (selectedUnitId != null &&
                    (!TryGetActivePlayer(out var activeActor) ||
                     !StringComparer.Ordinal.Equals(selectedUnitId, activeActor.Id)))
                {
                    selectedUnitId = null;
                }
                return;
            }
            if (!TryGetCommandActor(out var actor))
            {
                ClearCommandPresentation();
                return;
            }
            var mode = commands.Mode;
            switch (mode)
            {
                case BattleCommandMode.CommandMenu:
                    ShowCommandMenu(actor);
                    break;
                case BattleCommandMode.AbilitySelection:
                    commands.ShowAbilitySelection(
                        actor.Id,
                        CanActorMove(actor),
                        BuildSkills(actor));
                    break;
                case BattleCommandMode.MoveTargeting:
                case BattleCommandMode.ConfirmMove:
                    if (!CanActorMove(actor))
                    {
                        ShowCommandMenu(actor);
                        break;
                    }
                    // The movement query is recomputed, and the staged destination survives only
                    // if it is still reachable.
                    var oldDestination = commands.StagedDestination;
                    var q = MovementQuery.Calculate(state, actor.Id);
                    commands.ShowMoveTargeting(actor.Id, q);
                    if (mode == BattleCommandMode.ConfirmMove &&
                        oldDestination.HasValue && q.IsReachable(oldDestination.Value))
                    {
                        commands.StageMove(oldDestination.Value);
                    }
                    break;
                case BattleCommandMode.AttackTargeting:
                case BattleCommandMode.AbilityTargeting:
                case BattleCommandMode.ConfirmAction:
                    // The target query is recomputed. An invalid one falls back to the menu for
                    // BasicAttack or to the skill list for a skill. The staged target is restored
                    // only if it is still legal.
                    var selectedAbility = commands.SelectedAbility;
                    var oldTarget = commands.StagedTargetId;
                    if (selectedAbility == null)
                    {
                        ShowCommandMenu(actor);
                        break;
                    }
                    var t = AbilityTargetQuery.Calculate(
                        state,
                        actor.Id,
                        selectedAbility.Id);
                    if (!t.IsValid)
                    {
                        if (StringComparer.Ordinal.Equals(selectedAbility.Id, "BasicAttack"))
                        {
                            ShowCommandMenu(actor);
                        }
                        else
                        {
                            commands.ShowAbilitySelection(
                                actor.Id,
                                CanActorMove(actor),
                                BuildSkills(actor));
                        }
                        break;
                    }
                    commands.ShowActionTargeting(
                        actor.Id,
                        selectedAbility,
                        t,
                        StringComparer.Ordinal.Equals(selectedAbility.Id, "BasicAttack"));
                    if (mode == BattleCommandMode.ConfirmAction &&
                        Contains(t.TargetIds, oldTarget))
                    {
                        commands.StageTarget(oldTarget);
                    }
                    break;
            }
        }

        private string TargetingFeedback(string fallback)
        {
            // Gives a mode-specific hint when a board press misses. Other modes use the caller's
            // fallback text.
            switch (commands.Mode)
            {
                case BattleCommandMode.MoveTargeting:
                    return "Choose a highlighted legal movement cell.";
                case BattleCommandMode.AttackTargeting:
                case BattleCommandMode.AbilityTargeting:
                    return "Choose a marked legal unit target.";
                default:
                    return fallback;
            }
        }

        private static bool Contains(IReadOnlyList<string> values, string value)
        {
            // Ordinal linear search. A null list or value gives false.
            if (values == null || value == null)
            {
                return false;
            }
            for (var index = 0; index < values.Count; index++)
            {
                if (StringComparer.Ordinal.Equals(values[index], value))
                {
                    return true;
                }
            }
            return false;
        }

        private void ClearUnitInspection()
        {
            inspectedUnitId = null;
            inspectedState = null;
            inspectedActivationId = null;
        }

        private void ValidateUnitInspection()
        {
            if (inspectedUnitId == null)
            {
                return;
            }
            // Inspection is dropped when the state instance, the activation or the player turn
            // changes, when a targeting mode opens, when input locks, or when the unit dies or
            // disappears.
            if (state == null || state.IsCompleted || inputLocked || !ReferenceEquals(inspectedState, state) ||
                !inspectedActivationId.HasValue ||
                inspectedActivationId != state.ActiveActivationId ||
                !TryGetActivePlayer(out _) ||
                (commands.Mode != BattleCommandMode.None && commands.Mode != BattleCommandMode.CommandMenu) ||
                !state.TryGetUnit(inspectedUnitId, out var inspected) || !inspected.IsAlive)
            {
                ClearUnitInspection();
            }
        }

        private void RefreshHud(
            bool locked,
            string feedback)
        {
            // Inspection is checked first because the snapshot below shows the inspected unit
            // ahead of the selected one.
            ValidateUnitInspection();
            commands.SetActionAvailability(state.CanAct);
            feedback = WithStatusEndFeedback(feedback);
            var snapshot = BattleHudSnapshot.Create(
                state,
                inspectedUnitId ?? selectedUnitId,
                presentationData ?? EncounterPresentationData.Empty);
            // Settlement runs once, on the first unlocked refresh that sees a completed battle.
            if (settleTerminal != null && snapshot.IsCompleted && !locked && !terminalAttempted)
            {
                terminalAttempted = true;
                settlementStatus = settleTerminal();
            }
            // Asked on every refresh, so the next-activity button follows the current
            // availability.
            var hasNextActivity = settleTerminal != null &&
                ApplicationRoot.TryGetM6NextActivity(out _);
            hud.RefreshSettlement(
                snapshot,
                commands,
                locked,
                feedback,
                pendingNavigation,
                settleTerminal != null,
                settlementStatus,
                hasNextActivity,
                preparedM6Route);
            RefreshPresentationSound(locked);
        }

        private void CaptureStatusEndReceipt(
            CombatState endingState,
            string endingActorId,
            long? endingStamp)
        {
            // The receipt is kept only for the same state instance, a result with ticks, and the
            // matching activation and actor. A second capture for the same activation is ignored.
            if (!ReferenceEquals(state, endingState) || endingState == null ||
                !endingStamp.HasValue)
            {
                return;
            }
            var result = endingState.LastActivationStatusResult;
            if (result == null || result.Ticks.Count == 0 ||
                result.EndedActivationId != endingStamp.Value ||
                !StringComparer.Ordinal.Equals(result.ActorId, endingActorId))
            {
                return;
            }
            if (ReferenceEquals(statusFeedbackState, endingState) &&
                statusFeedbackReceipt?.EndedActivationId == result.EndedActivationId)
            {
                return;
            }
            statusFeedbackState = endingState;
            statusFeedbackReceipt = result;
        }

        private string WithStatusEndFeedback(string feedback)
        {
            // The summary is added to every refresh's feedback while the receipt's state is
            // current. Each tick adds a line such as "Burn x2: 4 damage; 6 HP". Any kind other
            // than Burn reports healing.
            if (!ReferenceEquals(statusFeedbackState, state) || statusFeedbackReceipt == null)
            {
                return feedback;
            }
            var result = statusFeedbackReceipt;
            var summary = "LAST STATUS END: " + PresentationName(result.ActorId) +
                " [activation " + result.EndedActivationId + "]";
            foreach (var tick in result.Ticks)
            {
                summary += "\n" + tick.Kind + " x" + tick.Stacks + ": " +
                    (tick.Kind == PeriodicStatusKind.Burn
                        ? tick.ActualDamage + " damage"
                        : tick.ActualHealing + " healing" +
                            (tick.HealingBlocked ? " (HEAL BLOCKED)" : "")) +
                    "; " + tick.TargetRemainingHP + " HP" +
                    (tick.TargetDefeated ? "; DEFEATED" : "");
            }
            return string.IsNullOrEmpty(feedback)
                ? summary
                : feedback + "\n" + summary;
        }

        private void RefreshPresentationSound(bool locked)
        {
            // Sounds wait until the presenter is unlocked and idle.
            if (state == null || locked || inputLocked || actionRoutine != null)
            {
                return;
            }
            // The victory or defeat cue plays once, chosen by the winning team.
            if (state.IsCompleted)
            {
                if (!outcomeSoundPlayed && state.Result != null)
                {
                    outcomeSoundPlayed = true;
                    ApplicationRoot.TryPlayPresentationSound(
                        state.Result.WinningTeam == CombatTeam.Player
                            ? PresentationSoundCue.Victory
                            : PresentationSoundCue.Defeat);
                }
                return;
            }
            var activeId = state.ActiveUnitId;
            var actionTime = state.CurrentActionTime;
            // The Turn cue plays once per combination of unit, action time and activation.
            if (activeId == null || actionTime == null ||
                (StringComparer.Ordinal.Equals(lastSoundActiveUnitId, activeId) &&
                 lastSoundActionTime == actionTime &&
                 lastSoundActivationId == state.ActiveActivationId))
            {
                return;
            }
            lastSoundActiveUnitId = activeId;
            lastSoundActionTime = actionTime;
            lastSoundActivationId = state.ActiveActivationId;
            ApplicationRoot.TryPlayPresentationSound(PresentationSoundCue.Turn);
        }

        private void Refresh(string feedback)
        {
            // Central update after every change. It validates commands, may auto-select, syncs the
            // view and motion, sets markers, refreshes the HUD, and may start an enemy response.
            if (state == null || hud == null)
            {
                return;
            }
            if (!EnsureViewReady())
            {
                return;
            }
            ValidateCommandActor();
            if (TryAutomaticallySelectActivePlayer())
            {
                // Exact string matches replace the generic prompt with "Choose a command." when
                // the menu was just opened automatically. Any other text is kept.
                if (feedback == "Select the active Player unit.")
                {
                    feedback = "Choose a command.";
                }
                else if (feedback == "Interaction restored. Select the active Player unit.")
                {
                    feedback = "Interaction restored. Choose a command.";
                }
            }
            view.Synchronize(state, cellSize, elevationStep, selectedUnitId);
            RegisterJoinedMotionViews();
            // While facing selection is current, the staged facing is previewed on the unit, after
            // Synchronize has drawn the stored facing.
            if (TryGetFacingActor(out var facingActor))
            {
                view.PreviewFacing(facingActor.Id, commands.StagedFacing.Value);
            }

            // Markers show only while the player can interact. Move markers appear in move modes,
            // and target markers in attack, skill and confirm-action modes.
            var interactive = !inputLocked && !state.IsCompleted;
            var showMoveMarkers = commands.Mode == BattleCommandMode.MoveTargeting ||
                commands.Mode == BattleCommandMode.ConfirmMove;
            var showTargetMarkers = commands.Mode == BattleCommandMode.AttackTargeting ||
                commands.Mode == BattleCommandMode.AbilityTargeting ||
                commands.Mode == BattleCommandMode.ConfirmAction;
            view.ShowReachable(interactive && showMoveMarkers
                ? commands.MovementTargets
                : null);
            view.ShowStagedDestination(
                interactive && commands.Mode == BattleCommandMode.ConfirmMove
                    ? commands.StagedDestination
                    : null);
            view.ShowTargets(
                interactive && showTargetMarkers
                    ? commands.AbilityTargets?.TargetIds
                    : null,
                interactive && commands.Mode == BattleCommandMode.ConfirmAction
                    ? commands.StagedTargetId
                    : null);
            RefreshHud(inputLocked, feedback);
            TryStartEnemyResponse();
        }

        private void RegisterJoinedMotionViews()
        {
            // Only dynamic initiative battles can gain units. New units are registered with motion
            // once, using their profile archetype.
            if (state == null || !state.UsesDynamicInitiative || actorMotion == null || view == null ||
                !view.IsReady) return;
            foreach (var unit in state.Units)
            {
                if (!motionUnitIds.Add(unit.Id)) continue;
                BattleUnitProfile profile = null;
                presentationProfiles?.TryGetValue(unit.Id, out profile);
                actorMotion.Register(
                    unit.Id, view.UnitView(unit.Id), view.VisualRoot(unit.Id), profile?.Archetype);
            }
        }

        private void TryStartEnemyResponse()
        {
            // Starts only when the presenter is idle and the active unit is a living enemy.
            if (inputLocked || actionRoutine != null || state.IsCompleted ||
                !state.TryGetUnit(state.ActiveUnitId, out var actor) ||
                !actor.IsAlive || actor.Team != CombatTeam.Enemy)
            {
                return;
            }
            ClearCommandPresentation();
            inputLocked = true;
            ClearCommandMarkers();
            RefreshHud(locked: true, "Enemy activation is resolving.");
            actionRoutine = StartCoroutine(ResolveEnemyActivation());
        }

        /// <summary>
        /// Idempotently closes the entry presentation. Normal play begins here.
        /// </summary>
        private void CompleteEntryIntro()
        {
            // The intro is disposed first. Input stays locked if navigation began during the
            // intro.
            CancelEntryIntro();
            if (state == null || !isActiveAndEnabled)
            {
                return;
            }
            inputLocked = pendingNavigation != BattleResultNavigationRoute.None ||
                (navigation != null && navigation.IsLoading);
            Refresh(inputLocked
                ? "Navigation is pending."
                : "Select the active Player unit.");
        }

        private void CancelEntryIntro()
        {
            // Also restores HUD visibility, so it can be called when no intro exists.
            entryIntro?.Dispose();
            entryIntro = null;
            entryIntroCreationFrame = -1;
            hud?.SetEntryHudVisible(true);
        }

        internal void AbortInitialization()
        {
            // Marks initialization as attempted, so no later Initialize call succeeds on this
            // presenter.
            initializationAttempted = true;
            CancelEntryIntro();
            InterruptActionPresentation(synchronizeView: false);
            inputLocked = false;
            ClearCommandPresentation();
            // State is nulled before SetActive(false), so the OnDisable triggered by deactivation
            // returns at once.
            state = null;
            automaticallySelectedState = null;
            automaticallySelectedActorId = null;
            automaticallySelectedActionTime = null;
            automaticallySelectedActivationId = null;
            motionUnitIds.Clear();
            statusFeedbackState = null;
            statusFeedbackReceipt = null;
            presentationData = null;
            presentationProfiles = null;
            navigation = null;
            settleTerminal = null;
            settlementStatus = null;
            preparedM6Route = BattleResultNavigationRoute.None;
            pendingNavigation = BattleResultNavigationRoute.None;
            actorMotion?.Dispose();
            actorMotion = null;
            actionFeedback?.Dispose();
            actionFeedback = null;
            pilotRestart = null;
            pilotReturnHome = null;
            hud?.Dispose();
            hud = null;
            view?.Dispose();
            view = null;
            // Deactivation stops Update, LateUpdate and coroutines for the rest of this object's
            // life.
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // Same teardown as AbortInitialization, without deactivating the GameObject.
            CancelEntryIntro();
            InterruptActionPresentation(synchronizeView: false);
            inputLocked = false;
            ClearCommandPresentation();
            state = null;
            automaticallySelectedState = null;
            automaticallySelectedActorId = null;
            automaticallySelectedActionTime = null;
            automaticallySelectedActivationId = null;
            motionUnitIds.Clear();
            statusFeedbackState = null;
            statusFeedbackReceipt = null;
            presentationData = null;
            presentationProfiles = null;
            navigation = null;
            settleTerminal = null;
            settlementStatus = null;
            preparedM6Route = BattleResultNavigationRoute.None;
            pendingNavigation = BattleResultNavigationRoute.None;
            actorMotion?.Dispose();
            actorMotion = null;
            actionFeedback?.Dispose();
            actionFeedback = null;
            pilotRestart = null;
            pilotReturnHome = null;
            hud?.Dispose();
            hud = null;
            view?.Dispose();
            view = null;
        }

        private void OnDisable()
        {
            // Before initialization there is nothing to pause.
            if (state == null)
            {
                return;
            }
            CancelEntryIntro();
            // The interrupted action is dropped, and the view is redrawn from the state. The state
            // keeps the result while input locks and the HUD hides until OnEnable.
            InterruptActionPresentation(synchronizeView: true);
            inputLocked = true;
            ClearCommandPresentation();
            ClearCommandMarkers();
            hud?.SetVisible(false);
        }

        private void OnEnable()
        {
            // Unity may call OnEnable before initialization, when state is still null, so nothing
            // is done then.
            if (state == null)
            {
                return;
            }
            if (!EnsureViewReady())
            {
                return;
            }
            actionFeedback?.Clear();
            pendingAction = null;
            // Input stays locked only if navigation is pending or loading.
            inputLocked = pendingNavigation != BattleResultNavigationRoute.None ||
                (navigation != null && navigation.IsLoading);
            ClearCommandPresentation();
            hud?.SetVisible(true);
            // Reapplies the viewport, which may have changed while the presenter was disabled.
            if (hud != null && view != null)
            {
                hud.TryGetUsableViewport(out var viewport);
                view.UpdateCameraViewport(viewport, Screen.width, Screen.height);
            }
            Refresh(inputLocked
                ? "Navigation is pending."
                : "Interaction restored. Select the active Player unit.");
        }

        private void InterruptActionPresentation(bool synchronizeView)
        {
            ClearFacingPresentation();
            // Effects are stopped only when an action was actually in flight.
            var hadPendingAction = actionRoutine != null || pendingAction != null;
            if (actionRoutine != null)
            {
                StopCoroutine(actionRoutine);
            }
            if (hadPendingAction)
            {
                ApplicationRoot.StopPresentationEffects();
            }
            actorMotion?.ResetAll(clearTravel: true);
            actionRoutine = null;
            pendingAction = null;
            presentedActivationId = null;
            actionFeedback?.Clear();
            // The redraw passes no selected unit, because commands are being cleared.
            if (synchronizeView && state != null && view != null)
            {
                view.Synchronize(state, cellSize, elevationStep, null);
            }
        }

        private IEnumerator ResolveEnemyActivation()
        {
            // Rechecks after the delay, because the battle may have ended or the activation may
            // have changed meanwhile.
            yield return new WaitForSeconds(enemyActionDelaySeconds);
            if (state == null || state.IsCompleted ||
                !state.TryGetUnit(state.ActiveUnitId, out var actor) ||
                !actor.IsAlive || actor.Team != CombatTeam.Enemy)
            {
                actionRoutine = null;
                inputLocked = false;
                Refresh("Enemy response was no longer applicable.");
                yield break;
            }

            // The state and activation are captured before TryResolve, so the status receipt is
            // matched to the activation that was active when the enemy began.
            var responseState = state;
            var responseActivationId = state.ActiveActivationId;
            if (!EnemyResponsePolicy.TryResolve(state, out var response))
            {
                actionRoutine = null;
                inputLocked = false;
                Refresh("Enemy response was not required.");
                yield break;
            }
            CaptureStatusEndReceipt(
                responseState,
                response.EnemyUnitId,
                responseActivationId);
            // Animates the response's move path first, if there is one.
            if (response.Move != null)
            {
                yield return AnimatePath(response.EnemyUnitId, response.Move.Path);
            }

            ResolvedActionPresentation presentation = null;
            if (response.Ability != null)
            {
                // A move followed by an action gets a second pause between them.
                if (response.Move != null)
                {
                    yield return new WaitForSeconds(enemyActionDelaySeconds);
                }
                // An attack response uses the attack presentation. Any other ability takes its
                // effect kind from the catalog.
                if (response.Attack != null)
                {
                    presentation = ResolvedActionPresentation.FromAttack(
                        response.EnemyUnitId,
                        response.AttackedUnitId,
                        response.Attack);
                }
                else
                {
                    var abilityEffect = state.AbilityCatalog.GetRequired(response.Ability.AbilityId);
                    presentation = ResolvedActionPresentation.FromAbility(
                        response.Ability,
                        abilityEffect.Effect.Kind);
                }
                yield return PresentResolvedAction(presentation);
            }
            // Without an action, the presenter unlocks and reports only a move or a plain end.
            if (presentation != null)
            {
                CompletePresentedAction(presentation);
            }
            else
            {
                actionRoutine = null;
                inputLocked = false;
                Refresh(response.Move != null
                    ? $"{PresentationName(response.EnemyUnitId)} moved and ended its activation."
                    : $"{PresentationName(response.EnemyUnitId)} ended its activation.");
            }
        }

    }
}
