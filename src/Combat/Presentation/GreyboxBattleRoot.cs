/*
 * Builds and starts one battle when Unity calls Start. It checks the scene setup, reads
 * command-line QA pilot flags, and takes the combat state and unit presentation data from one of
 * three sources: an offline 5v5 QA launch, an M3 battle-start handoff, or the serialized encounter
 * definition. It then wires visual bindings, arena theme, enemy roles, presentation profiles and a
 * map label into the single presenter. The lease, run context and state are stored early so the
 * catch can undo them, while the other fields are committed only after every step succeeds. On any
 * exception it tears everything down, aborts the presenters, deactivates the GameObject and logs
 * the error; LateUpdate and OnDestroy then maintain and release what a successful start created.
 */
using System;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Session;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation
{
    /// <summary>
    /// Scene-owned presentation entry point. Exactly one root is expected beside one
    /// enabled GreyboxBattlePresenter on the same GameObject.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GreyboxBattleRoot : MonoBehaviour
    {
        /// <summary>
        /// Serialized encounter used only when neither a QA launch nor an M3 handoff supplies the
        /// battle; Start throws if it is needed and null.
        /// </summary>
        [SerializeField] private EncounterDefinition definition;

        /// <summary>
        /// Checked before anything else in Start: it must use the shader named exactly "Universal
        /// Render Pipeline/Lit", that shader must be supported on the running platform, and the
        /// _EMISSION keyword must be enabled, or initialization fails with the repair message.
        /// </summary>
        [SerializeField] private Material litRetentionMaterial;

        /// <summary>
        /// May be null, in which case no catalog bindings are created; the QA path then throws, and
        /// the non-QA path passes null bindings into the enemy binding merge.
        /// </summary>
        [SerializeField] private BattleVisualCatalog visualCatalog;

        /// <summary>
        /// Never cleared, so a second Start throws at once, and its catch then tears down the
        /// battle the first call built.
        /// </summary>
        private bool initializationAttempted;

        /// <summary>
        /// Assigned right after the combat state is chosen, before presentation work, so the catch
        /// and OnDestroy can pass it to UnbindM6Battle even when a later step throws; assigned
        /// again in the final commit.
        /// </summary>
        private CombatState state;

        /// <summary>
        /// Set only in the final commit, after every Start step has succeeded.
        /// </summary>
        private GreyboxBattlePresenter presenter;

        /// <summary>
        /// Created only for handoff battles whose active activity is a tutorial; disposed on
        /// failure or destroy.
        /// </summary>
        private M6TutorialGuidance tutorialGuidance;

        /// <summary>
        /// Comes from the M3 handoff; stays null for QA and definition-driven battles.
        /// </summary>
        private EncounterOwnedUnitMap ownedUnitMap;

        /// <summary>
        /// True only after a successful start that came from an M3 handoff.
        /// </summary>
        private bool usesM3Session;
        /// <summary>
        /// Filled directly by the out parameter of TryCreatePilot5v5QaBattle, so the catch can
        /// dispose it even if a later step throws; supplies the arena key, encounter title and
        /// result navigation for the QA launch.
        /// </summary>
        private ApplicationRoot.Pilot5v5QaBattleLease pilot5v5Lease;
        /// <summary>
        /// Holds the context returned by TryBindM6Battle; drives the settlement callback and is
        /// unbound in the catch and in OnDestroy.
        /// </summary>
        private BattleRunContext battleRunContext;

        public EncounterDefinition Definition
        {
            get { return definition; }
        }

        public Material LitRetentionMaterial
        {
            get { return litRetentionMaterial; }
        }

        public BattleVisualCatalog VisualCatalog
        {
            get { return visualCatalog; }
        }

        public bool IsInitialized
        {
            // The state field is set before the presenter is initialized, so requiring the
            // presenter field too keeps this false until the final commit; the presenter must also
            // report itself initialized.
            get { return state != null && presenter != null && presenter.IsInitialized; }
        }

        public EncounterOwnedUnitMap OwnedUnitMap
        {
            get { return ownedUnitMap; }
        }

        public bool UsesM3Session
        {
            get { return usesM3Session; }
        }

        private void Start()
        {
            // Declared outside the try so the catch can dispose guidance that was built but not
            // yet committed.
            M6TutorialGuidance candidateGuidance = null;
            try
            {
                if (initializationAttempted)
                {
                    throw new InvalidOperationException(
                        "Battle initialization was attempted twice. Reload Battle; do not invoke the root lifecycle manually.");
                }

                // Set before any validation, so even a start that fails the material check uses up
                // the single attempt.
                initializationAttempted = true;

                if (litRetentionMaterial == null ||
                    litRetentionMaterial.shader == null ||
                    litRetentionMaterial.shader.name != "Universal Render Pipeline/Lit" ||
                    !litRetentionMaterial.shader.isSupported ||
                    !litRetentionMaterial.IsKeywordEnabled("_EMISSION"))
                {
                    throw new InvalidOperationException(
                        "Greybox Lit build-retention material is missing or unsupported. " +
                        "Exit Play, run Create or Repair Greybox Battle, then rebuild the Player.");
                }

                // GetComponents also returns disabled components, so a disabled duplicate
                // presenter still breaks the count of one.
                var roots = GetComponents<GreyboxBattleRoot>();
                var presenters = GetComponents<GreyboxBattlePresenter>();
                if (roots.Length != 1 ||
                    presenters.Length != 1 ||
                    !presenters[0].enabled)
                {
                    throw new InvalidOperationException(
                        "Battle requires exactly one root and one enabled presenter on the same GameObject. " +
                        "Exit Play and run Create or Repair Greybox Battle; resolve duplicates first.");
                }

                var candidatePresenter = presenters[0];
                bool dynamicInitiativePilot;
                bool rootPilot;
                bool status5v5CompositionPilot;
                bool silence5v5Pilot;
                bool sleep5v5Pilot;
                // Throws on conflicting or unsupported flags before any battle is created, so a
                // bad command line aborts even a QA 5v5 launch; at most one of the five outputs
                // comes back true.
                ReadSleepQaPilotRequests(
                    Environment.GetCommandLineArgs(),
                    out dynamicInitiativePilot,
                    out rootPilot,
                    out status5v5CompositionPilot,
                    out silence5v5Pilot,
                    out sleep5v5Pilot);
                EncounterOwnedUnitMap candidateOwnedUnitMap = null;
                CombatState candidateState;
                var candidateDefinition = default(EncounterPresentationData);
                string qaError;
                // A false return with no error means no QA launch is pending and the normal paths
                // run; a false return with an error aborts. On success the state and presentation
                // come from the launch and the snapshot stays null.
                bool qaPilot = ApplicationRoot.TryCreatePilot5v5QaBattle(
                    this,
                    out candidateState,
                    out candidateDefinition,
                    out pilot5v5Lease,
                    out qaError);
                if (!qaPilot && !string.IsNullOrEmpty(qaError)) throw new InvalidOperationException(qaError);

                M3BattleStart m3Start = null;
                // The M3 handoff is consulted only when no QA launch took over.
                bool hasHandoff = !qaPilot && ApplicationRoot.TryCreateM3BattleStart(out m3Start);
                EncounterSnapshot snapshot;
                EncounterPresentationData candidatePresentation;

                if (qaPilot)
                {
                    snapshot = null;
                    candidatePresentation = candidateDefinition;
                }
                else if (hasHandoff)
                {
                    snapshot = m3Start.Snapshot;
                    candidateOwnedUnitMap = m3Start.OwnedUnitMap;
                    // Copies each handoff identity into presentation data at the same index,
                    // keeping its encounter unit ID, display name and visual key.
                    var presentationIdentities =
                        new EncounterPresentationData.UnitIdentity[m3Start.PresentationIdentities.Count];
                    for (int unitIndex = 0; unitIndex < presentationIdentities.Length; unitIndex++)
                    {
                        var identity = m3Start.PresentationIdentities[unitIndex];
                        presentationIdentities[unitIndex] = new EncounterPresentationData.UnitIdentity(
                            identity.EncounterUnitId,
                            identity.DisplayName,
                            identity.VisualKey);
                    }

                    candidatePresentation = new EncounterPresentationData(presentationIdentities);
                }
                else
                {
                    if (definition == null)
                    {
                        throw new InvalidOperationException(
                            "Definition is missing. Exit Play and run Create or Repair Greybox Battle.");
                    }

                    // Both the snapshot and the presentation data come from the serialized
                    // definition in this fallback path.
                    snapshot = definition.CreateSnapshot();
                    candidatePresentation = definition.CreatePresentationData();
                }

                // The message asks for empty data instead of null, because empty data lets units
                // fall back to their IDs.
                if (candidatePresentation == null)
                {
                    throw new InvalidOperationException(
                        "Encounter definition returned null presentation data. Return empty data for ID fallback.");
                }

                // A QA launch keeps the state it already built and ignores every pilot flag. The
                // flag readers let at most one flag through, so at most one of the pilot branches
                // below can match.
                if (qaPilot)
                {
                    candidateState = candidateState;
                }
                else if (sleep5v5Pilot)
                {
                    string statusPilotError;
                    if (!ApplicationRoot.TryCreateSleepQaBattle(
                            snapshot, true, out candidateState, out statusPilotError))
                    {
                        throw new InvalidOperationException(statusPilotError);
                    }
                }
                else if (silence5v5Pilot)
                {
                    string silencePilotError;
                    if (!ApplicationRoot.TryCreateSilenceQaBattle(
                            snapshot, true, out candidateState, out silencePilotError))
                    {
                        throw new InvalidOperationException(silencePilotError);
                    }
                }
                else if (status5v5CompositionPilot)
                {
                    string composedPilotError;
                    if (!ApplicationRoot.TryCreateStatusCompositionQaBattle(
                            snapshot, true, out candidateState, out composedPilotError))
                    {
                        throw new InvalidOperationException(composedPilotError);
                    }
                }
                else if (rootPilot)
                {
                    string rootPilotError;
                    if (!ApplicationRoot.TryCreateRootQaBattle(
                            snapshot, true, out candidateState, out rootPilotError))
                    {
                        throw new InvalidOperationException(rootPilotError);
                    }
                }
                else
                {
                    // With no pilot flag this is called with false; a false return then falls back
                    // to a plain CombatState built from the snapshot, and only a requested
                    // --dalverex-cd02b pilot turns that failure into an exception.
                    string pilotError;
                    if (!ApplicationRoot.TryCreateDynamicInitiativeQaBattle(
                            snapshot, dynamicInitiativePilot, out candidateState, out pilotError))
                    {
                        if (dynamicInitiativePilot) throw new InvalidOperationException(pilotError);
                        candidateState = new CombatState(snapshot);
                    }
                }
                // Stays null unless a handoff exists; a bind that fails without a message is
                // tolerated and the battle proceeds, while a message aborts.
                BattleRunContext candidateContext = null;
                if (hasHandoff)
                {
                    string attachError;
                    if (!ApplicationRoot.TryBindM6Battle(m3Start, candidateState,
                            out candidateContext, out attachError) &&
                        !string.IsNullOrEmpty(attachError))
                    {
                        throw new InvalidOperationException(attachError);
                    }
                }
                // Stored before any presentation work so that a throw from here on still lets the
                // catch unbind this context and state.
                battleRunContext = candidateContext;
                state = candidateState;
                var candidateVisualCatalog = visualCatalog;

                // Bindings are keyed by unit instance ID from the presentation data.
                var candidateBindings = candidateVisualCatalog == null
                    ? null
                    : candidateVisualCatalog.CreateBindings(candidatePresentation);

                if (qaPilot)
                {
                    // QA is mandatory-prefab and offline; fallback and fallback smoke are unavailable.
                    if (candidateBindings == null || candidateBindings.Count != 10)
                    {
                        throw new InvalidOperationException("QA 5v5 requires ten existing 3D bindings; fallback is unavailable.");
                    }

                    // Beyond the count, every presentation unit needs its own non-null binding and
                    // ValidatePrefab runs on each, so ten bindings keyed to other IDs still fail.
                    foreach (var identity in candidatePresentation.Units)
                    {
                        GameObject binding;
                        if (!candidateBindings.TryGetValue(identity.InstanceId, out binding) || binding == null)
                        {
                            throw new InvalidOperationException("QA 5v5 visual binding is missing: " + identity.InstanceId);
                        }

                        BattleVisualCatalog.ValidatePrefab(binding);
                    }

                    // The lease's Restart and ReturnHome actions become the presenter's result
                    // navigation for the offline run.
                    var lease = pilot5v5Lease;
                    candidatePresenter.ConfigurePilotResultNavigation(
                        lease.Restart,
                        lease.ReturnHome);
                }

                // May be null when no ApplicationRoot exists; a null arena key is then passed
                // below.
                var applicationForArena = FindFirstObjectByType<ApplicationRoot>();
                BattleArenaThemeProfile chosenArenaTheme;
                if (qaPilot)
                {
                    // An unrecognized QA arena key falls back to the Garden theme, so the QA path
                    // always has a theme.
                    if (!BattleArenaThemeProfile.TryCreate(pilot5v5Lease.ArenaKey, out chosenArenaTheme))
                    {
                        chosenArenaTheme = BattleArenaThemeProfile.Garden();
                    }
                }
                else
                {
                    // The return value is ignored; the code below allows for a null theme through
                    // ?.Theme, the Garden title fallback and the map label override.
                    BattleArenaThemeProfile.TryCreate(
                        applicationForArena != null ? applicationForArena.ActiveAlphaArenaKey : null,
                        out chosenArenaTheme);
                }
                candidatePresenter.ConfigureArena(chosenArenaTheme);

                // Keys are encounter unit IDs, compared ordinally. Only "m2-unit-03-enemy-melee"
                // depends on the arena: it takes the Elite role in a Dark-themed arena and Melee
                // otherwise. The map is only merged for non-QA battles.
                var audioRoleProfiles = new System.Collections.Generic.Dictionary<string, BattleEnemyVisualRole>(
                    System.StringComparer.Ordinal)
                {
                    {
                        "m2-unit-03-enemy-melee",
                        chosenArenaTheme?.Theme == BattleArenaTheme.Dark
                            ? BattleEnemyVisualRole.Elite
                            : BattleEnemyVisualRole.Melee
                    },
                    {
                        "m2-unit-04-enemy-caster",
                        BattleEnemyVisualRole.Magic
                    },
                    { "m6-tutorial-enemy-01", BattleEnemyVisualRole.Melee },
                    { "m6-dungeon-01-enemy-01", BattleEnemyVisualRole.Melee },
                    { "m6-dungeon-01-enemy-02", BattleEnemyVisualRole.Melee },
                    { "m6-dungeon-02-enemy-melee", BattleEnemyVisualRole.Melee },
                    { "m6-dungeon-02-enemy-caster", BattleEnemyVisualRole.Magic }
                };
                // Only non-QA battles merge enemy visual roles into the bindings; QA keeps its
                // validated catalog bindings unchanged.
                if (!qaPilot)
                {
                    candidateBindings = BattleEnemyVisualBindings.Merge(
                        candidateState,
                        candidatePresentation,
                        visualCatalog,
                        candidateBindings,
                        audioRoleProfiles,
                        chosenArenaTheme);
                }

                // Resources.Load returns null when no asset of that type is found at that path,
                // and the presenter then receives null profiles.
                var candidatePresentationCatalog = Resources.Load<BattlePresentationCatalog>(
                    "BattlePresentationProfiles");
                candidatePresenter.ConfigurePresentationProfiles(
                    candidatePresentationCatalog == null
                        ? null
                        : candidatePresentationCatalog.CreateBindings(candidatePresentation));

                // Example: a QA encounter title "Trial" yields "Trial / OFFLINE / NO REWARDS".
                // Outside QA the label is the theme title, or the Garden title when no theme was
                // chosen.
                string candidateMapLabel = qaPilot
                    ? pilot5v5Lease.EncounterTitle + " / OFFLINE / NO REWARDS"
                    : chosenArenaTheme?.Title ?? BattleArenaThemeProfile.Garden().Title;
                M6ActivitySelectionEntry presentation;
                // The active activity's map label replaces the default only when no arena theme
                // was chosen.
                if (chosenArenaTheme == null && ApplicationRoot.TryGetActiveM6BattlePresentation(out presentation))
                    candidateMapLabel = presentation.MapLabel;
                // The settlement callback reads candidateState.Result when it is invoked, not now.
                // If settling fails and yields no status, a None status (no retry, no navigation) is returned,
                // so the presenter always receives a non-null status.
                candidatePresenter.InitializeWithEntryIntro(
                    candidateState,
                    candidatePresentation,
                    candidateContext == null
                        ? null
                        : () =>
                        {
                            M6SettlementStatus status;
                            return ApplicationRoot.TrySettleM6Battle(
                                candidateContext,
                                candidateState,
                                candidateState.Result,
                                out status) || status != null
                                    ? status
                                    : new M6SettlementStatus(
                                        M6SettlementPhase.None,
                                        "The terminal Battle result was not accepted. Reload is unsafe; contact support.",
                                        null);
                        },
                    candidateBindings,
                    true,
                    candidateMapLabel);
                // Guidance is built only for handoff battles whose active activity IsTutorial
                // accepts.
                M6ActivitySelectionEntry activeM6Battle;
                if (hasHandoff &&
                    ApplicationRoot.TryGetActiveM6BattlePresentation(out activeM6Battle) &&
                    M6TutorialGuidance.IsTutorial(activeM6Battle))
                {
                    candidateGuidance = new M6TutorialGuidance();
                    candidateGuidance.Build(transform, activeM6Battle.Guidance);
                    // Hidden while the entry intro plays; LateUpdate shows it once the intro ends.
                    candidateGuidance.SetVisible(!candidatePresenter.IsEntryIntroPlaying);
                }
                // Commit: the fields take the candidate values only here, after every earlier step
                // has succeeded.
                presenter = candidatePresenter;
                state = candidateState;
                tutorialGuidance = candidateGuidance;
                // Ownership moves to the field; clearing the local keeps the catch from disposing
                // the same object through both references.
                candidateGuidance = null;
                ownedUnitMap = candidateOwnedUnitMap;
                usesM3Session = hasHandoff;
            }
            catch (Exception exception)
            {
                // Disposes both the uncommitted and the committed guidance, then the lease; each
                // field is nulled so OnDestroy does not dispose them again.
                candidateGuidance?.Dispose();
                if (tutorialGuidance != null) tutorialGuidance.Dispose();
                tutorialGuidance = null;
                if (pilot5v5Lease != null) pilot5v5Lease.Dispose();
                pilot5v5Lease = null;
                // Runs on every failure, whether or not a QA launch was in progress.
                ApplicationRoot.CancelPilot5v5QaLaunch();
                // Receives whatever context and state were stored before the throw, either of
                // which may still be null.
                ApplicationRoot.UnbindM6Battle(battleRunContext, state);
                battleRunContext = null;
                state = null;
                presenter = null;
                ownedUnitMap = null;
                usesM3Session = false;
                // Aborts every presenter on the object, including duplicates that failed the count
                // check.
                var components = GetComponents<GreyboxBattlePresenter>();
                for (int index = 0; index < components.Length; index++)
                {
                    components[index].AbortInitialization();
                }

                // Deactivating the object stops LateUpdate; the log passes this component as its
                // context object.
                gameObject.SetActive(false);
                Debug.LogError(
                    "Greybox Battle initialization failed; battle root disabled. " +
                    "Check the encounter definition and same-root presenter, then reload Battle. " +
                    exception.Message,
                    this);
            }
        }

        private static void ReadQaPilotRequests(
            string[] arguments,
            out bool dynamic,
            out bool root)
        {
            bool composition;
            ReadStatusCompositionQaPilotRequests(arguments, out dynamic, out root, out composition);
            if (composition)
            {
                throw new InvalidOperationException(
                    "CD-03F requires its explicit composition route; legacy pilot parsing cannot enable it.");
            }
        }

        private static void ReadStatusCompositionQaPilotRequests(
            string[] arguments,
            out bool dynamic,
            out bool root,
            out bool composition)
        {
            // A null argument array throws ArgumentNullException. A flag counts only as an exact,
            // case-sensitive whole argument, so "--DALVEREX-CD02B" or "--dalverex-cd02b=1" is not
            // matched.
            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }

            dynamic = Array.Exists(
                arguments,
                value => StringComparer.Ordinal.Equals(value, "--dalverex-cd02b"));
            root = Array.Exists(
                arguments,
                value => StringComparer.Ordinal.Equals(value, "--dalverex-cd03e"));
            composition = Array.Exists(
                arguments,
                value => StringComparer.Ordinal.Equals(value, "--dalverex-cd03f"));
            bool status = Array.Exists(
                arguments,
                value => StringComparer.Ordinal.Equals(value, "--dalverex-cd03a"));
            bool silence = Array.Exists(
                arguments,
                value => StringComparer.Ordinal.Equals(value, "--dalverex-cd03c"));

            // More than one of these five flags throws. After that, --dalverex-cd03a or --dalverex-cd03c on
            // its own still throws.
            if ((dynamic ? 1 : 0) + (root ? 1 : 0) + (status ? 1 : 0) + (silence ? 1 : 0) + (composition ? 1 : 0) > 1)
            {
                throw new InvalidOperationException(
                    "Conflicting QA pilot flags. Select exactly one isolated Training pilot.");
            }

            if (status || silence)
            {
                throw new InvalidOperationException(
                    "This QA candidate supports CD-02B, CD-03E or composed CD-03F. " +
                    "Use the separate CD-03A/CD-03C candidate for those pilots.");
            }
        }

        private static void ReadSilenceQaPilotRequests(
            string[] arguments,
            out bool dynamic,
            out bool root,
            out bool composition,
            out bool silence)
        {
            // The silence output here is the --dalverex-cd03g2 flag; the --dalverex-cd03c flag
            // checked by the inner reader is a different flag, which that reader rejects.
            ReadStatusCompositionQaPilotRequests(arguments, out dynamic, out root, out composition);
            silence = Array.Exists(
                arguments,
                value => StringComparer.Ordinal.Equals(value, "--dalverex-cd03g2"));
            // Example: --dalverex-cd03g2 together with --dalverex-cd02b throws here, while
            // --dalverex-cd03g2 alone passes with every other output false.
            if (silence && (dynamic || root || composition))
            {
                throw new InvalidOperationException(
                    "Conflicting QA pilot flags. Select exactly one isolated Training pilot.");
            }
        }

        /// <summary>
        /// Each reader layer adds one flag and rejects it when combined with any earlier one.
        /// Together with the checks below, at most one of --dalverex-cd02b, --dalverex-cd03e, --dalverex-cd03f,
        /// --dalverex-cd03g2 and --dalverex-cd03g4 is accepted. For example, --dalverex-cd03e with --dalverex-cd03g4
        /// throws.
        /// </summary>
        private static void ReadSleepQaPilotRequests(
            string[] arguments,
            out bool dynamic,
            out bool root,
            out bool composition,
            out bool silence,
            out bool sleep)
        {
            ReadSilenceQaPilotRequests(arguments, out dynamic, out root, out composition, out silence);
            sleep = Array.Exists(
                arguments,
                value => StringComparer.Ordinal.Equals(value, "--dalverex-cd03g4"));
            // Example: --dalverex-cd03g4 alone returns sleep true and all other outputs false,
            // which Start maps to the sleep pilot branch.
            if (sleep && (dynamic || root || composition || silence))
            {
                throw new InvalidOperationException(
                    "Conflicting QA pilot flags. Select exactly one isolated Training pilot.");
            }
        }

        private void LateUpdate()
        {
            // Runs every frame: guidance is hidden whenever the presenter is inactive or disabled,
            // or its entry intro is playing, and shown otherwise.
            if (tutorialGuidance != null && presenter != null)
                tutorialGuidance.SetVisible(presenter.isActiveAndEnabled && !presenter.IsEntryIntroPlaying);
        }

        private void OnDestroy()
        {
            // Mirrors the catch teardown but neither cancels a QA launch nor aborts presenters;
            // the fields are nulled, so guidance and lease already released by a failed start are
            // not disposed again.
            if (tutorialGuidance != null) tutorialGuidance.Dispose();
            tutorialGuidance = null;
            if (pilot5v5Lease != null) pilot5v5Lease.Dispose();
            pilot5v5Lease = null;
            ApplicationRoot.UnbindM6Battle(battleRunContext, state);
            battleRunContext = null;
            state = null;
            presenter = null;
            ownedUnitMap = null;
            usesM3Session = false;
        }
    }
}
