/*
 * Builds and drives a Unity screen-space battle HUD. It has a clear board pointer surface, an
 * information area with acting and selected unit cards plus scrolling roster and timeline text, a
 * footer with feedback text beside either a row of command buttons or six facing buttons, and a
 * result panel. Callers store delegates through the Configure methods and then call Build, which
 * creates the whole hierarchy. ConfigureFacing only binds buttons that already exist, so it must
 * come after Build; ConfigureResultNavigation and ConfigureSettlement must come before it.
 * RefreshSettlement rewrites text and chooses the footer controls from a snapshot and command
 * state. TryGetUsableViewport and ApplyProportions lay out regions in pixels divided by the canvas
 * scale factor, and they skip work while a set of cached visual values and the visualDirty flag
 * show nothing changed.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Session;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Combat.Presentation
{
    internal sealed class GreyboxBattleHud : IDisposable
    {
        /// <summary>
        /// Shared background for the information and action regions, the feedback scroll parts and
        /// the facing panel.
        /// </summary>
        private static readonly Color PanelColor =
            new Color(0.035f, 0.025f, 0.075f, 0.96f);
        /// <summary>
        /// Pool of footer buttons, grown on demand by EnsureCommandSlot and only emptied by
        /// Dispose. Unused slots are deactivated, not destroyed. A slot's position in this list is
        /// the index its click listener captured.
        /// </summary>
        private readonly List<CommandButtonSlot> commandSlots =
            new List<CommandButtonSlot>();
        /// <summary>
        /// Unit profiles keyed by InstanceId, read by Profile and the portrait strips; may be null.
        /// </summary>
        private IReadOnlyDictionary<string, BattleUnitProfile> profiles;
        /// <summary>
        /// Indices 0 to 3 are cast to Facing and labelled N, E, S, W; index 4 is confirm and index
        /// 5 is cancel.
        /// </summary>
        private readonly Button[] facingButtons = new Button[6];
        private readonly TextMeshProUGUI[] facingLabels =
            new TextMeshProUGUI[6];
        /// <summary>
        /// Wraps activePanel and activeLabel; RefreshSettlement refreshes it from
        /// snapshot.ActiveUnit.
        /// </summary>
        private BattleUnitCard activeCard;
        private BattleUnitCard selectedCard;
        /// <summary>
        /// Extra note labels under each card, created lazily by RefitSilenceNote and only hidden
        /// afterwards.
        /// </summary>
        private TextMeshProUGUI activeSilenceLabel;
        private TextMeshProUGUI selectedSilenceLabel;
        /// <summary>
        /// Values from the last RefreshSettlement. SetSilenceNoteState and SetSleepNoteState
        /// compare new values against these to decide whether visualDirty must be set.
        /// </summary>
        private int activeSilenceOwnEnds;
        private int selectedSilenceOwnEnds;
        private bool selectedSilenceDetails;
        /// <summary>
        /// True while the acting unit has sleep turns left; it disables the ATTACK slot in the
        /// command menu.
        /// </summary>
        private bool activeSleeping;
        private string activeSleepNote = string.Empty;
        private string selectedSleepNote = string.Empty;
        private BattleHudPortraitStrip rosterPortraits;
        private BattleHudPortraitStrip timelinePortraits;
        private GameObject root;
        private RectTransform boardRegion;
        private RectTransform informationRegion;
        private RectTransform actionRegion;
        private RectTransform activePanel;
        private RectTransform selectedPanel;
        private RectTransform rosterPanel;
        private RectTransform timelinePanel;
        private RectTransform commandViewport;
        private RectTransform commandContent;
        private RectTransform facingPanel;
        /// <summary>
        /// Incremented by every ConfigureFacing call. Each facing listener keeps the value from its
        /// own binding and ignores clicks once this has moved on.
        /// </summary>
        private long facingBindingGeneration;
        private TextMeshProUGUI feedbackLabel;
        private RectTransform feedbackScrollRoot;
        private RectTransform feedbackScrollViewport;
        private ScrollRect feedbackScroll;
        private Scrollbar feedbackScrollbar;
        private ContentSizeFitter feedbackContentFitter;
        /// <summary>
        /// Full feedback string as passed to SetFeedbackText. The label may show a reordered copy
        /// while the scroll view is active.
        /// </summary>
        private string feedbackText;
        /// <summary>
        /// Receipt part of the last feedback. When it changes, the scroll position resets to the
        /// top.
        /// </summary>
        private string feedbackReceiptText;
        /// <summary>
        /// ScrollRect vertical normalized position for the feedback scroll, where 1 is the top. It
        /// survives leaving and re-entering scroll mode.
        /// </summary>
        private float feedbackScrollPosition = 1f;
        /// <summary>
        /// Wrapping mode saved the first time fitted status feedback forces Normal wrapping, and
        /// put back when that feedback goes away.
        /// </summary>
        private TextWrappingModes feedbackOriginalWrapping;
        private bool feedbackWrappingOverridden;
        private TextMeshProUGUI activeLabel;
        private TextMeshProUGUI selectedLabel;
        private TextMeshProUGUI rosterLabel;
        private TextMeshProUGUI timelineLabel;
        /// <summary>
        /// Same save-and-restore pattern as the feedback wrapping, for the timeline label (status
        /// wrapping) and the roster label (element wrapping).
        /// </summary>
        private bool rootTimelineWrapping;
        private TextWrappingModes originalTimelineWrapping;
        private bool elementWrapping;
        private TextWrappingModes rosterOriginalWrapping;
        private GreyboxPointerSurface surface;
        private BattleResultPanel resultPanel;
        /// <summary>
        /// Last layout whose anchors were written by ApplyLayout, so equal layouts from
        /// TryGetUsableViewport are not applied again.
        /// </summary>
        private BattleHudLayout appliedLayout;
        private bool hasAppliedLayout;
        /// <summary>
        /// Inputs of the last full ApplyProportions pass. A visualScale of -1 never equals a valid
        /// scale, so the first pass always runs.
        /// </summary>
        private BattleHudLayout visualLayout;
        private bool hasVisualLayout;
        private bool visualDirty = true;
        private float visualScale = -1f;
        private Vector2 visualCanvasSize;
        private Vector2 visualActionSize;
        private bool visualFacing;
        private bool visualCommands;
        private string visualFeedback;
        /// <summary>
        /// Scale and panel size of the last facing button layout; -1 forces the first layout.
        /// </summary>
        private float facingLayoutScale = -1f;
        private Vector2 facingLayoutSize;
        /// <summary>
        /// Callbacks for the footer. HandleCommandSlot invokes them with ?., so unset ones do
        /// nothing.
        /// </summary>
        private UnityAction moveCommand;
        private UnityAction attackCommand;
        private UnityAction skillsCommand;
        private UnityAction endTurnCommand;
        private UnityAction confirmCommand;
        private UnityAction cancelCommand;
        private Action<string> abilityCommand;
        private UnityAction returnHomeCommand;
        private UnityAction retrySettlementCommand;
        private UnityAction nextActivityCommand;

        /// <summary>
        /// The canvas transform, because boardRegion is created directly under the canvas. It is
        /// null before Build and after Dispose.
        /// </summary>
        internal Transform CanvasRoot =>
            boardRegion != null ? boardRegion.parent : null;

        /// <summary>
        /// Shows or hides only the information and action regions; the board surface and result
        /// panel are left alone. activeSelf is compared first so SetActive is called only on a real
        /// change.
        /// </summary>
        internal void SetEntryHudVisible(bool visible)
        {
            if (informationRegion != null &&
                informationRegion.gameObject.activeSelf != visible)
            {
                informationRegion.gameObject.SetActive(visible);
            }

            if (actionRegion != null &&
                actionRegion.gameObject.activeSelf != visible)
            {
                actionRegion.gameObject.SetActive(visible);
            }
        }

        internal void ConfigureProfiles(
            IReadOnlyDictionary<string, BattleUnitProfile> value)
        {
            profiles = value;
        }

        /// <summary>
        /// Returns null when the unit, the dictionary or the entry is missing. The card and strip
        /// calls receive that null as it is.
        /// </summary>
        private BattleUnitProfile Profile(BattleHudSnapshot.UnitReadout unit)
        {
            return unit != null && profiles != null &&
                profiles.TryGetValue(unit.InstanceId, out BattleUnitProfile profile)
                    ? profile
                    : null;
        }

        /// <summary>
        /// Each argument is required and a null throws. End turn is supplied separately, through
        /// Build.
        /// </summary>
        internal void ConfigureCommands(
            UnityAction move,
            UnityAction attack,
            UnityAction skills,
            UnityAction confirm,
            UnityAction cancel,
            Action<string> ability)
        {
            moveCommand = move ?? throw new ArgumentNullException(
                nameof(move));
            attackCommand = attack ?? throw new ArgumentNullException(
                nameof(attack));
            skillsCommand = skills ?? throw new ArgumentNullException(
                nameof(skills));
            confirmCommand = confirm ?? throw new ArgumentNullException(
                nameof(confirm));
            cancelCommand = cancel ?? throw new ArgumentNullException(
                nameof(cancel));
            abilityCommand = ability ?? throw new ArgumentNullException(
                nameof(ability));
        }

        /// <summary>
        /// Must be called before Build. Build hands the delegate held at that moment to the result
        /// panel, and a later call only changes this field.
        /// </summary>
        internal void ConfigureResultNavigation(UnityAction returnHome)
        {
            returnHomeCommand = returnHome ?? throw new ArgumentNullException(
                nameof(returnHome));
        }

        /// <summary>
        /// Removes every facing listener and binds new ones; passing any null leaves the buttons
        /// with no listeners, which is how Dispose unbinds them. Before Build the buttons are null,
        /// so a call only bumps the generation and binds nothing. The controls are hidden first, so
        /// a rebinding always starts from a hidden, non-interactable panel.
        /// </summary>
        internal void ConfigureFacing(
            Action<Facing> choose,
            Action confirm,
            Action cancel)
        {
            facingBindingGeneration++;
            long generation = facingBindingGeneration;
            HideFacingControls();

            for (int index = 0; index < facingButtons.Length; index++)
            {
                Button button = facingButtons[index];
                if (button == null)
                {
                    continue;
                }

                button.onClick.RemoveAllListeners();
                // A copy per pass is needed because the lambda would otherwise capture the single
                // for-loop variable and see 6 on every click.
                int choice = index;
                if (choose == null || confirm == null || cancel == null)
                {
                    continue;
                }

                button.onClick.AddListener(() =>
                {
                    // The closure can survive Canvas replacement. Revalidate
                    // the exact control and its active hierarchy on every
                    // click so a retired delegate cannot invoke a newer
                    // battle's presenter.
                    if (generation != facingBindingGeneration ||
                        facingPanel == null ||
                        !facingPanel.gameObject.activeInHierarchy ||
                        !button.IsInteractable())
                    {
                        return;
                    }

                    // Index 2 calls choose((Facing)2), index 4 calls confirm and index 5 calls
                    // cancel.
                    if (choice < 4)
                    {
                        choose((Facing)choice);
                    }
                    else if (choice == 4)
                    {
                        confirm();
                    }
                    else
                    {
                        cancel();
                    }
                });
            }
        }

        /// <summary>
        /// Unlike the other Configure methods this accepts nulls. Like ConfigureResultNavigation it
        /// must precede Build to reach the result panel.
        /// </summary>
        internal void ConfigureSettlement(
            UnityAction retry,
            UnityAction next)
        {
            retrySettlementCommand = retry;
            nextActivityCommand = next;
        }

        /// <summary>
        /// Validates the callbacks and scene setup, then builds the whole HUD under one root. The
        /// root stays inactive while children are added and is activated at the end, so Awake and
        /// OnEnable of the added components run once the hierarchy is complete. The EventSystem and
        /// font checks throw after the root object already exists.
        /// </summary>
        internal void Build(
            Transform parent,
            Action<Vector2> boardPress,
            UnityAction endTurn,
            UnityAction restartBattle)
        {
            endTurnCommand = endTurn ?? throw new ArgumentNullException(
                nameof(endTurn));
            if (boardPress == null)
            {
                throw new ArgumentNullException(nameof(boardPress));
            }
            if (restartBattle == null)
            {
                throw new ArgumentNullException(nameof(restartBattle));
            }

            root = new GameObject("Greybox_Interaction");
            root.SetActive(false);
            root.transform.SetParent(parent, false);

            // Throws if there is more than one EventSystem, or if the only one lacks
            // InputSystemUIInputModule. With none, one is created under root, so Dispose destroys
            // it with the HUD.
            var systems = UnityEngine.Object.FindObjectsByType<EventSystem>(
                FindObjectsSortMode.None);
            if (systems.Length > 1 ||
                (systems.Length == 1 &&
                systems[0].GetComponent<InputSystemUIInputModule>() == null))
            {
                throw new InvalidOperationException(
                    "Greybox interaction requires at most one active EventSystem " +
                    "using InputSystemUIInputModule. Resolve scene input setup " +
                    "and reload Battle.");
            }

            if (systems.Length == 0)
            {
                var systemObject = new GameObject("Battle EventSystem");
                systemObject.transform.SetParent(root.transform, false);
                systemObject.AddComponent<EventSystem>();
                var input = systemObject.AddComponent<InputSystemUIInputModule>();
                input.pointerBehavior =
                    UIPointerBehavior.SingleUnifiedPointer;
            }

            // Every label assigns this font asset, so there is nothing to build text with when it
            // is missing.
            if (TMP_Settings.defaultFontAsset == null)
            {
                throw new InvalidOperationException(
                    "Greybox HUD needs the imported TMP default font. Check TMP " +
                    "Essential Resources and reload Battle.");
            }

            // Overlay canvas that scales against 1280x720 with an even width/height blend. At
            // 1920x1080 the scale factor is 1.5; at 2560x720 it is 2^0.5, about 1.41.
            // ApplyProportions divides pixel sizes by this factor.
            var canvasObject = new GameObject(
                "Battle Canvas",
                typeof(RectTransform));
            canvasObject.transform.SetParent(root.transform, false);
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 10;
            var scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = 0.5f;
            canvasObject.AddComponent<GraphicRaycaster>();

            // The clear Image gives the surface a raycast target, so GreyboxPointerSurface
            // receives presses over the board and forwards them to boardPress.
            boardRegion = CreateRect(
                "Board Pointer Surface",
                canvasObject.transform);
            boardRegion.gameObject.AddComponent<Image>().color = Color.clear;
            surface = boardRegion.gameObject
                .AddComponent<GreyboxPointerSurface>();
            surface.Pressed = boardPress;

            informationRegion = CreatePanel(
                "Battle Information",
                canvasObject.transform,
                PanelColor);

            // The four information panels are created with no placement; ApplyLayout sets their
            // anchors.
            activePanel = CreatePanel(
                "Active Unit",
                informationRegion,
                new Color(0.05f, 0.11f, 0.16f, 0.98f));
            activeLabel = CreateLabel(
                activePanel,
                18f,
                TextAlignmentOptions.TopLeft);

            selectedPanel = CreatePanel(
                "Selected Unit",
                informationRegion,
                new Color(0.05f, 0.11f, 0.16f, 0.98f));
            selectedLabel = CreateLabel(
                selectedPanel,
                18f,
                TextAlignmentOptions.TopLeft);

            rosterPanel = CreatePanel(
                "Roster",
                informationRegion,
                new Color(0.035f, 0.075f, 0.11f, 0.98f));
            // Roster and timeline text sit inside masked vertical scroll views, since their length
            // grows with unit and status count.
            rosterLabel = CreateScrollableLabel(rosterPanel, 16f);

            timelinePanel = CreatePanel(
                "Timeline",
                informationRegion,
                new Color(0.035f, 0.075f, 0.11f, 0.98f));
            timelineLabel = CreateScrollableLabel(timelinePanel, 16f);
            // The cards and portrait strips are created after their panels and labels exist, since
            // the cards take both.
            activeCard = new BattleUnitCard(activePanel, activeLabel);
            selectedCard = new BattleUnitCard(selectedPanel, selectedLabel);
            rosterPortraits = new BattleHudPortraitStrip("Roster");
            timelinePortraits = new BattleHudPortraitStrip("Timeline");

            actionRegion = CreatePanel(
                "Action Footer",
                canvasObject.transform,
                PanelColor);
            // The feedback label starts directly under actionRegion; RefitFeedbackScroll may later
            // move it into a scroll viewport.
            feedbackLabel = CreateLabel(
                actionRegion,
                17f,
                TextAlignmentOptions.MidlineLeft);
            commandViewport = CreateCommandViewport(
                actionRegion,
                out commandContent);
            // The facing controls are built inside the command viewport and start hidden.
            BuildFacingControls();

            // The result panel receives whatever navigation delegates were configured before this
            // call.
            resultPanel = new BattleResultPanel();
            resultPanel.Build(
                canvasObject.transform,
                restartBattle,
                returnHomeCommand,
                retrySettlementCommand,
                nextActivityCommand);

            root.SetActive(true);
        }

        /// <summary>
        /// Normal refresh path: forwards to RefreshSettlement with settlement off and no prepared
        /// route.
        /// </summary>
        internal void Refresh(
            BattleHudSnapshot snapshot,
            BattleCommandState commands,
            bool locked,
            string feedback,
            BattleResultNavigationRoute pendingRoute =
                BattleResultNavigationRoute.None)
        {
            RefreshSettlement(
                snapshot,
                commands,
                locked,
                feedback,
                pendingRoute,
                false,
                null,
                false,
                BattleResultNavigationRoute.None);
        }

        /// <summary>
        /// Full refresh. It throws on a null snapshot or command state and returns quietly before
        /// Build or after Dispose. It updates both cards, overlays ability details on the selected
        /// card, records silence and sleep notes, wrapping and roster and timeline text, then
        /// either shows the completed state or the command and facing footer. ApplyProportions runs
        /// last in both branches, so layout sees the final text and visibility.
        /// </summary>
        internal void RefreshSettlement(
            BattleHudSnapshot snapshot,
            BattleCommandState commands,
            bool locked,
            string feedback,
            BattleResultNavigationRoute pendingRoute =
                BattleResultNavigationRoute.None,
            bool usesSettlement = false,
            M6SettlementStatus settlement = null,
            bool hasNext = false,
            BattleResultNavigationRoute preparedRoute =
                BattleResultNavigationRoute.None)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }
            if (commands == null)
            {
                throw new ArgumentNullException(nameof(commands));
            }
            if (activeLabel == null || selectedLabel == null ||
                rosterLabel == null || timelineLabel == null ||
                commandViewport == null || resultPanel == null)
            {
                return;
            }

            activeCard.Refresh(
                "ACTING NOW",
                snapshot.ActiveUnit,
                Profile(snapshot.ActiveUnit));
            selectedCard.Refresh(
                "SELECTED UNIT",
                snapshot.SelectedUnit,
                Profile(snapshot.SelectedUnit));
            // Unit used for the selected card's notes. A staged ability target replaces the
            // selected unit below.
            BattleHudSnapshot.UnitReadout hudSelected = snapshot.SelectedUnit;
            if (commands.SelectedAbility != null)
            {
                // Falls back to None when no target evaluation exists.
                AbilityRejectionReason rejection =
                    commands.AbilityTargets?.RejectionReason ??
                    AbilityRejectionReason.None;
                string details = BattleAbilityReadout.Details(
                    commands.SelectedAbility,
                    rejection);
                // Root abilities get the command name prefixed and the root rules appended; for
                // example DurationActivations 2 appends "ROOT: 2 own ends".
                if (commands.SelectedAbility.Root != null)
                {
                    details = CommandAbilityName(commands.SelectedAbility) + "\n" +
                        details + "\nROOT: " +
                        commands.SelectedAbility.Root.DurationActivations +
                        " own ends\nMovement blocked only.\nPrimary: ordinary damage.\nRefresh replaces duration.";
                }

                // Silence and sleep lines are appended only, with no name prefix.
                if (commands.SelectedAbility.Silence != null)
                {
                    details += "\nSILENCE: " +
                        commands.SelectedAbility.Silence.DurationActivations +
                        " own ends; blocks CASTING.\nRefresh replaces duration.";
                }

                if (commands.SelectedAbility.Sleep != null)
                {
                    details += "\nSLEEP: " +
                        commands.SelectedAbility.Sleep.DurationActivations +
                        " own ends; blocks Move and actions.\nPositive direct damage wakes. No refresh.\nOne own activation of recovery.";
                }

                // The QA status skills share their sources' targeting and
                // power rules; state the local effect schedule directly.
                if (commands.SelectedAbility?.PeriodicStatus != null)
                {
                    // For example, a status with PercentOfMaxHP 5 appends "<Kind>: 5% MaxHP per
                    // stack, cap 2; ...".
                    PeriodicStatusSpec status =
                        commands.SelectedAbility.PeriodicStatus;
                    details = CommandAbilityName(commands.SelectedAbility) +
                        "\n" + details + "\n" + status.Kind +
                        ": " + status.PercentOfMaxHP +
                        "% MaxHP per stack, cap 2; tick on 2 full own ends; application refreshes duration.";
                }

                // AppliesToActor chooses between the haste text on the actor and the slow text on
                // the receiver.
                if (commands.SelectedAbility?.InitiativeModifier != null)
                {
                    details = CommandAbilityName(commands.SelectedAbility) +
                        "\n" + details + "\n" +
                        (commands.SelectedAbility.InitiativeModifier
                            .AppliesToActor
                            ? "Haste +25% on acting unit"
                            : "Slow -25% on receiver") +
                        "; 2 full own activation ends; opposite cancels.";
                }

                // A valid evaluation that produced no ids gets an explicit notice, so an empty
                // highlight is not mistaken for a fault in the display.
                if (commands.AbilityTargets != null &&
                    commands.AbilityTargets.IsValid &&
                    commands.AbilityTargets.TargetIds.Count == 0)
                {
                    details += "\nNo legal target in the current state.";
                }

                // Ordinal id match against the roster. It stays null when nothing is staged or the
                // id is not in the roster.
                BattleHudSnapshot.UnitReadout staged = null;
                if (commands.StagedTargetId != null)
                {
                    foreach (BattleHudSnapshot.UnitReadout unit in
                        snapshot.Roster)
                    {
                        if (StringComparer.Ordinal.Equals(
                            unit.InstanceId,
                            commands.StagedTargetId))
                        {
                            staged = unit;
                            break;
                        }
                    }
                }

                selectedCard.ShowDetails(
                    details,
                    staged);
                hudSelected = staged ?? hudSelected;
            }

            // The details flag lowers the selected card's note (8 instead of 30 pixels up),
            // because ability details fill more of the card.
            SetSilenceNoteState(
                snapshot.ActiveUnit,
                hudSelected,
                commands.SelectedAbility != null);
            SetSleepNoteState(snapshot.ActiveUnit, hudSelected);
            SetRootTimelineWrapping(snapshot);
            // Roster wrapping turns on for elemental affinity or any silence or sleep, because
            // those add extra lines to the roster text.
            SetElementRosterWrapping(
                snapshot.UsesElementalAffinity ||
                HasSilence(snapshot) ||
                HasSleep(snapshot));
            rosterLabel.text = RosterReadout(snapshot);
            timelineLabel.text = TimelineReadout(snapshot);
            // The strips are refreshed against the labels just rewritten. The last argument is
            // false for the roster and true for the timeline, matching the Format calls in
            // RosterReadout and TimelineReadout.
            rosterPortraits.Refresh(
                rosterLabel,
                ElementRows(
                    snapshot.Roster,
                    snapshot.UsesElementalAffinity),
                profiles,
                false);
            // The timeline portraits need plain unit readouts, so each timeline entry is unwrapped
            // in order.
            var timelineRows =
                new List<BattleHudSnapshot.UnitReadout>(
                    snapshot.Timeline.Count);
            foreach (BattleHudSnapshot.TimelineReadout entry in
                snapshot.Timeline)
            {
                timelineRows.Add(entry.Unit);
            }
            timelinePortraits.Refresh(
                timelineLabel,
                ElementRows(
                    timelineRows,
                    snapshot.UsesElementalAffinity),
                profiles,
                true);

            // Completed battle: facing and command controls are hidden, the feedback starts with
            // BATTLE COMPLETE, and the result panel takes over. It returns early so no footer
            // controls are rebuilt.
            if (snapshot.IsCompleted)
            {
                HideFacingControls();
                SetFeedbackText(JoinFeedback(
                    "BATTLE COMPLETE",
                    feedback));
                HideCommandSlots();
                commandViewport.gameObject.SetActive(false);
                resultPanel.RefreshSettlement(
                    snapshot,
                    locked,
                    pendingRoute,
                    usesSettlement,
                    settlement,
                    hasNext,
                    preparedRoute);
                ApplyProportions();
                return;
            }

            // The result panel gets the same arguments in both branches.
            resultPanel.RefreshSettlement(
                snapshot,
                locked,
                pendingRoute,
                usesSettlement,
                settlement,
                hasNext,
                preparedRoute);
            commandViewport.gameObject.SetActive(true);
            // In facing mode the header is "WORLD FACING: <staged> (selected)"; the feedback
            // string passed in is appended by JoinFeedback.
            SetFeedbackText(ContextualFeedback(
                commands,
                snapshot,
                feedback));
            // Facing selection replaces the command row inside the same viewport; every other mode
            // hides facing and shows command slots.
            if (commands.Mode == BattleCommandMode.FacingSelection)
            {
                HideCommandSlots();
                commandContent.gameObject.SetActive(false);
                RefreshFacingControls(commands, locked);
            }
            else
            {
                HideFacingControls();
                commandContent.gameObject.SetActive(true);
                RefreshCommandSlots(commands, locked);
            }

            ApplyProportions();
        }

        /// <summary>
        /// Disables every facing button and every visible command slot without changing visibility
        /// or labels. The next refresh recomputes interactable from its own locked argument and the
        /// command state.
        /// </summary>
        internal void LockCommandInteraction()
        {
            foreach (Button button in facingButtons)
            {
                if (button != null)
                {
                    button.interactable = false;
                }
            }

            foreach (CommandButtonSlot slot in commandSlots)
            {
                if (slot.Rect != null && slot.Rect.gameObject.activeSelf)
                {
                    slot.Button.interactable = false;
                }
            }
        }

        /// <summary>
        /// Builds a layout from the full screen and Screen.safeArea. It returns false with an empty
        /// rect when BattleHudLayout.TryCreate fails. Anchors are rewritten only when the layout
        /// differs from the last applied one, and ApplyProportions runs each time because canvas
        /// scale or text may have changed. It writes to the regions, so it expects Build to have
        /// run.
        /// </summary>
        internal bool TryGetUsableViewport(out Rect viewport)
        {
            viewport = new Rect();
            if (!BattleHudLayout.TryCreate(
                new Rect(0f, 0f, Screen.width, Screen.height),
                Screen.safeArea,
                out BattleHudLayout layout))
            {
                return false;
            }

            if (!hasAppliedLayout || !appliedLayout.Equals(layout))
            {
                ApplyLayout(layout);
                appliedLayout = layout;
                hasAppliedLayout = true;
            }

            ApplyProportions();
            viewport = layout.BoardViewport;
            return true;
        }

        /// <summary>
        /// Turns layout pixel rects into anchors and places the four information panels with a
        /// 5-unit inset. Landscape stacks them in horizontal bands (0.76 to 1, 0.52 to 0.76, 0.27
        /// to 0.52, 0 to 0.27). Portrait uses a two-by-two grid whose top row spans 0.55 to 1.
        /// Setting visualDirty makes the following ApplyProportions run a full pass.
        /// </summary>
        private void ApplyLayout(BattleHudLayout layout)
        {
            visualLayout = layout;
            hasVisualLayout = true;
            visualDirty = true;
            ApplyScreenRect(
                boardRegion,
                layout.BoardViewport,
                layout.ScreenBounds);
            ApplyScreenRect(
                informationRegion,
                layout.InformationRegion,
                layout.ScreenBounds);
            ApplyScreenRect(
                actionRegion,
                layout.ActionRegion,
                layout.ScreenBounds);

            if (layout.IsLandscape)
            {
                SetNormalizedRect(
                    activePanel,
                    new Vector2(0f, 0.76f),
                    Vector2.one,
                    5f);
                SetNormalizedRect(
                    selectedPanel,
                    new Vector2(0f, 0.52f),
                    new Vector2(1f, 0.76f),
                    5f);
                SetNormalizedRect(
                    rosterPanel,
                    new Vector2(0f, 0.27f),
                    new Vector2(1f, 0.52f),
                    5f);
                SetNormalizedRect(
                    timelinePanel,
                    Vector2.zero,
                    new Vector2(1f, 0.27f),
                    5f);
            }
            else
            {
                SetNormalizedRect(
                    activePanel,
                    new Vector2(0f, 0.55f),
                    new Vector2(0.5f, 1f),
                    5f);
                SetNormalizedRect(
                    selectedPanel,
                    new Vector2(0.5f, 0.55f),
                    Vector2.one,
                    5f);
                SetNormalizedRect(
                    rosterPanel,
                    Vector2.zero,
                    new Vector2(0.5f, 0.55f),
                    5f);
                SetNormalizedRect(
                    timelinePanel,
                    new Vector2(0.5f, 0f),
                    new Vector2(1f, 0.55f),
                    5f);
            }

            // Result panel size in pixels: a share of the safe area, capped at 800 by 440 and at
            // the safe size minus 24, never below 0. For a 1920x1080 landscape safe area, the
            // width is min(1075.2, 800, 1896) = 800 and the height is min(496.8, 440, 1056) = 440,
            // centred in the safe area.
            Rect safe = layout.SafeArea;
            float resultWidth = Mathf.Max(
                0f,
                Mathf.Min(
                    safe.width * (layout.IsLandscape ? 0.56f : 0.88f),
                    800f,
                    safe.width - 24f));
            float resultHeight = Mathf.Max(
                0f,
                Mathf.Min(
                    safe.height * (layout.IsLandscape ? 0.46f : 0.32f),
                    440f,
                    safe.height - 24f));
            var resultRect = new Rect(
                safe.center.x - resultWidth * 0.5f,
                safe.center.y - resultHeight * 0.5f,
                resultWidth,
                resultHeight);
            ApplyScreenRect(resultPanel.Root, resultRect, layout.ScreenBounds);
            ApplyProportions();
        }

        /// <summary>
        /// Sizes the footer and scale-dependent fonts. It works in screen pixels (canvas rect size
        /// times scaleFactor) and divides by the scale when writing canvas units. It leaves early
        /// with no layout, before Build, or with a non-finite or non-positive scale or action size.
        /// When scale, sizes, control visibility and feedback text all match the last pass and
        /// nothing marked visualDirty, only the silence notes are refitted.
        /// </summary>
        private void ApplyProportions()
        {
            if (!hasVisualLayout || actionRegion == null || commandContent == null)
            {
                return;
            }

            Canvas canvas = actionRegion.GetComponentInParent<Canvas>();
            float scale = canvas != null ? canvas.scaleFactor : 1f;
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f)
            {
                return;
            }

            // Falls back to the layout's screen size when the action region has no parent canvas.
            Vector2 canvasSize = canvas != null
                ? ((RectTransform)canvas.transform).rect.size
                : visualLayout.ScreenBounds.size;
            Vector2 actionSize = actionRegion.rect.size;
            if (float.IsNaN(actionSize.x) || float.IsNaN(actionSize.y) ||
                float.IsInfinity(actionSize.x) || float.IsInfinity(actionSize.y) ||
                actionSize.x <= 0f || actionSize.y <= 0f)
            {
                return;
            }

            bool facingVisible = facingPanel != null && facingPanel.gameObject.activeSelf;
            bool commandsVisible = commandContent.gameObject.activeSelf;
            // The result panel is told the scale on every call, including cached ones.
            resultPanel?.SetVisualScale(scale);
            if (!visualDirty &&
                visualScale == scale && visualCanvasSize == canvasSize &&
                visualActionSize == actionSize && visualFacing == facingVisible &&
                visualCommands == commandsVisible &&
                StringComparer.Ordinal.Equals(visualFeedback, feedbackText))
            {
                RefitSilenceNotes(scale);
                return;
            }

            visualScale = scale;
            visualCanvasSize = canvasSize;
            visualActionSize = actionSize;
            visualFacing = facingVisible;
            visualCommands = commandsVisible;
            visualFeedback = feedbackText;
            visualDirty = false;
            activeCard?.SetVisualScale(scale);
            selectedCard?.SetVisualScale(scale);
            RefitSilenceNotes(scale);
            rosterPortraits?.SetVisualScale(scale);
            timelinePortraits?.SetVisualScale(scale);
            rosterPortraits?.Refit(rosterLabel);
            timelinePortraits?.Refit(timelineLabel);
            // Every full pass first returns the feedback label to plain mode. RefitFeedbackScroll
            // below may move it back into the scroll view.
            RestoreFeedbackLabel();

            // Feedback with a status receipt wraps normally so it can be fitted by width; the
            // label's own wrapping mode is saved once and restored when such feedback disappears.
            bool fittedStatus = HasFittedStatusFeedback(feedbackText);
            if (fittedStatus)
            {
                if (!feedbackWrappingOverridden)
                {
                    feedbackOriginalWrapping = feedbackLabel.textWrappingMode;
                    feedbackWrappingOverridden = true;
                }
                feedbackLabel.textWrappingMode =
                    TMPro.TextWrappingModes.Normal;
            }
            else if (feedbackWrappingOverridden)
            {
                feedbackLabel.textWrappingMode = feedbackOriginalWrapping;
                feedbackWrappingOverridden = false;
            }
            // Font bounds are pixel sizes divided by scale, so on screen the text stays between 14
            // and 17 pixels whatever the canvas scale.
            feedbackLabel.fontSizeMin = 14f / scale;
            feedbackLabel.fontSizeMax = 17f / scale;
            feedbackLabel.fontSize = 17f / scale;

            float actionWidth = actionSize.x * scale;
            float actionHeight = actionSize.y * scale;
            // Default feedback width is 24% of the footer clamped to 144 to 220 pixels, but never
            // over 40%. A 1000-pixel footer gives min(220, 400) = 220; a 300-pixel footer gives
            // min(144, 120) = 120.
            float feedbackWidth = Mathf.Min(
                Mathf.Clamp(actionWidth * 0.24f, 144f, 220f),
                actionWidth * 0.4f);
            if (fittedStatus)
            {
                // Room the command area may keep: up to 444 pixels for the facing row, otherwise
                // 120. With a 1000-pixel footer and no facing row, the feedback may grow to
                // max(220, 1000 - 120 - 12) = 868.
                float maximumCommandWidth = facingVisible
                    ? Mathf.Min(444f, Mathf.Max(0f, actionWidth - feedbackWidth - 12f))
                    : 120f;
                float availableFeedbackWidth = Mathf.Max(
                    feedbackWidth,
                    actionWidth - maximumCommandWidth - 12f);
                float previousFeedbackWidth = feedbackWidth;
                float currentFeedbackWidth = availableFeedbackWidth;
                // Auto sizing is turned off so GetPreferredValues measures at a fixed font size.
                // The finally block restores it even if measuring throws.
                bool previousEnableAutoSizing =
                    feedbackLabel.enableAutoSizing;
                try
                {
                    feedbackLabel.enableAutoSizing = false;
                    var probeSize = feedbackLabel.GetPreferredValues(
                        feedbackText,
                        Mathf.Max(
                            0f,
                            availableFeedbackWidth - 12f) / scale,
                        float.PositiveInfinity);
                    // If the text overflows even at the widest allowed width, the maximum font
                    // size drops to the minimum, so the search below measures the smallest text.
                    if (probeSize.y * scale > actionHeight - 13f)
                    {
                        feedbackLabel.fontSizeMax = feedbackLabel.fontSizeMin;
                    }

                    feedbackLabel.fontSize = feedbackLabel.fontSizeMax;
                    // Bisection between a width treated as too narrow and one treated as fitting.
                    // Twelve halvings of the 220 to 868 example narrow the gap to about 0.16
                    // pixels, leaving currentFeedbackWidth at about the narrowest width whose
                    // wrapped height fits the footer less 13 pixels. If nothing fits,
                    // currentFeedbackWidth keeps the widest width.
                    for (int iteration = 0; iteration < 12; iteration++)
                    {
                        float candidate =
                            (previousFeedbackWidth +
                                currentFeedbackWidth) * 0.5f;
                        var probed = feedbackLabel.GetPreferredValues(
                            feedbackText,
                            Mathf.Max(0f, candidate - 12f) / scale,
                            float.PositiveInfinity);
                        if (probed.y * scale <= actionHeight - 13f)
                        {
                            currentFeedbackWidth = candidate;
                        }
                        else
                        {
                            previousFeedbackWidth = candidate;
                        }
                    }

                    // One extra pixel absorbs rounding, capped at the widest allowed width.
                    feedbackWidth = Mathf.Min(
                        availableFeedbackWidth,
                        currentFeedbackWidth + 1f);
                }
                finally
                {
                    feedbackLabel.enableAutoSizing = previousEnableAutoSizing;
                    feedbackLabel.fontSize = feedbackLabel.fontSizeMax;
                }
            }

            // Commands get whatever the feedback leaves, minus a 12-pixel gap, never negative.
            float commandWidth = Mathf.Max(
                0f,
                actionWidth - feedbackWidth - 12f);
            SetFooterChild(
                feedbackLabel.rectTransform,
                6f,
                Mathf.Max(0f, feedbackWidth - 12f),
                scale);
            // Passed in pixels. The feedback may switch into the scroll view here, reusing the
            // bounds given to SetFooterChild just before.
            RefitFeedbackScroll(
                feedbackWidth - 12f,
                actionHeight - 12f,
                scale);

            var commandLayout =
                commandContent.GetComponent<HorizontalLayoutGroup>();
            // RectOffset holds integers, so the 4-pixel margin is rounded in canvas units. At
            // scale 1.5 it becomes round(2.67) = 3, and contentWidth starts at 3 * 2 * 1.5 = 9
            // pixels.
            int commandMargin = Mathf.Max(0, Mathf.RoundToInt(4f / scale));
            commandLayout.padding = new RectOffset(
                commandMargin,
                commandMargin,
                commandMargin,
                commandMargin);
            commandLayout.spacing = 6f / scale;
            commandLayout.childForceExpandHeight = false;
            float contentWidth = commandMargin * 2f * scale;
            int rendered = 0;
            // Only visible slots are sized and counted, so hidden pool entries add no width.
            foreach (CommandButtonSlot slot in commandSlots)
            {
                if (!slot.Rect.gameObject.activeSelf)
                {
                    continue;
                }

                bool ability = slot.Kind == CommandKind.Ability;
                slot.Label.fontSizeMin = (ability ? 14f : 16f) / scale;
                slot.Label.fontSizeMax = (ability ? 16f : 18f) / scale;
                slot.Label.fontSize = slot.Label.fontSizeMax;
                SetNormalizedRect(
                    slot.Label.rectTransform,
                    Vector2.zero,
                    Vector2.one,
                    4f / scale);

                // Plain commands take 14% of the footer clamped to 112 to 144 pixels; a 1000-pixel
                // footer gives 140.
                float slotWidth = Mathf.Clamp(actionWidth * 0.14f, 112f, 144f);
                // Ability slots fit their widest label line plus 16 pixels, within 144 to 320,
                // because the labels carry name, cost and availability on separate lines.
                if (ability)
                {
                    float labelWidth = 0f;
                    foreach (string line in
                        slot.Label.text.Split('\n'))
                    {
                        labelWidth = Mathf.Max(
                            labelWidth,
                            slot.Label.GetPreferredValues(
                                line,
                                float.PositiveInfinity,
                                float.PositiveInfinity).x * scale);
                    }

                    slotWidth = Mathf.Clamp(
                        labelWidth + 16f,
                        144f,
                        320f);
                }

                // Height is capped at 60 pixels for abilities and 52 for the rest, and never
                // exceeds the footer less 20, with a floor of 20. A 64-pixel footer gives min(52,
                // 44) = 44 for a plain command.
                float buttonHeight = Mathf.Max(
                    20f,
                    Mathf.Min(
                        ability ? 60f : 52f,
                        actionHeight - 20f));
                var element =
                    slot.Rect.GetComponent<LayoutElement>();
                element.minWidth = slotWidth / scale;
                element.preferredWidth = slotWidth / scale;
                element.minHeight = buttonHeight / scale;
                element.preferredHeight = buttonHeight / scale;
                element.flexibleWidth = 0f;
                element.flexibleHeight = 0f;
                contentWidth += slotWidth;
                // Spacing is added only between slots. Three 140-pixel slots at scale 1.5 total 9
                // + 420 + 12 = 441 pixels.
                if (rendered++ > 0)
                {
                    contentWidth += 6f;
                }
            }

            // The facing row needs a fixed 444 pixels, which matches the six facing buttons at
            // full width plus their gaps. Otherwise the viewport is the measured row width,
            // limited to the space left.
            float viewportWidth = facingVisible ? 444f : contentWidth;
            SetFooterChild(
                commandViewport,
                feedbackWidth + 6f,
                Mathf.Min(commandWidth, viewportWidth),
                scale);
            // The row is rebuilt right away so the content size matches the new LayoutElement
            // values before the facing buttons are laid out.
            LayoutRebuilder.ForceRebuildLayoutImmediate(commandContent);
            LayoutFacingControls();
        }

        /// <summary>
        /// Stores the full text. While the scroll view is active the label shows the receipt-first
        /// copy, so the newest status reads at the top.
        /// </summary>
        private void SetFeedbackText(string text)
        {
            feedbackText = text;
            feedbackLabel.text = feedbackScrollRoot != null &&
                feedbackScrollRoot.gameObject.activeSelf
                    ? FeedbackSummaryFirst(text)
                    : text;
        }

        /// <summary>
        /// Returns where the status receipt begins, or -1 for null or no marker. "LAST STATUS END:"
        /// wins wherever it appears. Otherwise the earliest of the four marker words counts. For
        /// "COMMANDS\nAWAKE: a\nSLEEPING: b", the AWAKE position is returned.
        /// </summary>
        private static int FeedbackReceiptStart(string text)
        {
            if (text == null)
            {
                return -1;
            }

            int receiptStart = text.IndexOf(
                "LAST STATUS END:",
                StringComparison.Ordinal);
            if (receiptStart >= 0)
            {
                return receiptStart;
            }

            // Live affliction and recovery progress uses the same quiet
            // fitted-status fallback as the periodic status marker; the
            // earliest marker starts the receipt.
            int silenceStart = text.IndexOf("SILENCED:", StringComparison.Ordinal);
            int sleepStart = text.IndexOf("SLEEPING:", StringComparison.Ordinal);
            int wakeStart = text.IndexOf("AWAKE:", StringComparison.Ordinal);
            int recoveryStart = text.IndexOf("RECOVERY:", StringComparison.Ordinal);
            // silenceStart ends up holding the smallest non-negative index among the four markers.
            if (sleepStart >= 0 && (silenceStart < 0 || sleepStart < silenceStart))
            {
                silenceStart = sleepStart;
            }
            if (wakeStart >= 0 && (silenceStart < 0 || wakeStart < silenceStart))
            {
                silenceStart = wakeStart;
            }
            if (recoveryStart >= 0 &&
                (silenceStart < 0 || recoveryStart < silenceStart))
            {
                silenceStart = recoveryStart;
            }
            return silenceStart;
        }

        /// <summary>
        /// Moves the receipt ahead of the summary and drops the summary's trailing line breaks.
        /// "COMMANDS\nSILENCED: 2" becomes "SILENCED: 2\nCOMMANDS"; a receipt at index 0 leaves the
        /// text unchanged.
        /// </summary>
        private static string FeedbackSummaryFirst(string text)
        {
            int receiptStart = FeedbackReceiptStart(text);
            if (receiptStart < 0)
            {
                return text;
            }

            string summary = text.Substring(0, receiptStart).TrimEnd(
                '\r',
                '\n');
            return text.Substring(receiptStart) +
                (summary.Length == 0 ? string.Empty : "\n" + summary);
        }

        /// <summary>
        /// Leaves scroll mode. It saves the scroll position and clears any selection inside the
        /// scroll view before that view is deactivated. It then disables the size fitter and hides
        /// the view, puts the label back under the action region with centre pivot, no margin,
        /// midline alignment and auto sizing, and restores the full unreordered text. It does
        /// nothing when scroll mode was never entered or is already off.
        /// </summary>
        private void RestoreFeedbackLabel()
        {
            if (feedbackScrollRoot == null ||
                !feedbackScrollRoot.gameObject.activeSelf)
            {
                return;
            }

            // Clamped because a ScrollRect can report positions slightly outside 0 to 1.
            feedbackScrollPosition = Mathf.Clamp01(
                feedbackScroll.verticalNormalizedPosition);
            var eventSystem = EventSystem.current;
            if (eventSystem != null &&
                eventSystem.currentSelectedGameObject != null &&
                eventSystem.currentSelectedGameObject.transform.IsChildOf(
                    feedbackScrollRoot))
            {
                eventSystem.SetSelectedGameObject(null);
            }

            feedbackContentFitter.enabled = false;
            feedbackScrollRoot.gameObject.SetActive(false);
            feedbackLabel.rectTransform.SetParent(actionRegion, false);
            feedbackLabel.rectTransform.pivot =
                new Vector2(0.5f, 0.5f);
            feedbackLabel.margin = Vector4.zero;
            feedbackLabel.alignment =
                TextAlignmentOptions.MidlineLeft;
            feedbackLabel.enableAutoSizing = true;
            feedbackLabel.text = feedbackText;
        }

        /// <summary>
        /// Decides whether feedback with a receipt needs the scroll view. Width and height are
        /// pixels. Periodic feedback that fits at 14 pixels stays in the plain label. Any other
        /// receipt, and periodic feedback that overflows, moves the label into the scroll view at a
        /// fixed 14-pixel font with the receipt first.
        /// </summary>
        private void RefitFeedbackScroll(float width, float height, float scale)
        {
            int receiptStart = FeedbackReceiptStart(feedbackText);
            string receipt = receiptStart < 0
                ? null
                : feedbackText.Substring(receiptStart);
            if (!StringComparer.Ordinal.Equals(feedbackReceiptText, receipt))
            {
                // Each new receipt starts from its top.
                feedbackScrollPosition = 1f;
            }
            // Updated even when there is no receipt, so a receipt that returns later counts as new
            // and starts from the top.
            feedbackReceiptText = receipt;
            if (receiptStart < 0)
            {
                return;
            }

            // Measure the ordinary label without mutating its settings.
            bool originalAutoSizing = feedbackLabel.enableAutoSizing;
            float originalFontSize = feedbackLabel.fontSize;
            Vector2 unconstrainedSize;
            try
            {
                feedbackLabel.enableAutoSizing = false;
                feedbackLabel.fontSize = 14f / scale;
                unconstrainedSize = feedbackLabel.GetPreferredValues(
                    feedbackText,
                    Mathf.Max(0f, width) / scale,
                    float.PositiveInfinity);
            }
            finally
            {
                feedbackLabel.enableAutoSizing = originalAutoSizing;
                feedbackLabel.fontSize = originalFontSize;
            }

            // The 1-pixel slack absorbs rounding from the scale conversion.
            if (unconstrainedSize.y * scale <= height - 1f &&
                HasPeriodicFeedback(feedbackText))
            {
                return;
            }

            EnsureFeedbackScroll();
            SetFooterChild(
                feedbackScrollRoot,
                6f,
                Mathf.Max(0f, width),
                scale);
            // The clip area stops 20 pixels short of the right edge; the 16-pixel scrollbar sits
            // in that strip.
            feedbackScrollViewport.offsetMin = Vector2.zero;
            feedbackScrollViewport.offsetMax =
                new Vector2(-20f / scale, 0f);
            RectTransform bar =
                (RectTransform)feedbackScrollbar.transform;
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = Vector2.one;
            bar.offsetMin = new Vector2(-16f / scale, 0f);
            bar.offsetMax = Vector2.zero;

            // The label becomes top-anchored content of the clip area. With sizeDelta zero it
            // takes the viewport width, and the size fitter sets its height from the text.
            feedbackLabel.rectTransform.SetParent(
                feedbackScrollViewport,
                false);
            feedbackLabel.rectTransform.anchorMin = new Vector2(0f, 1f);
            feedbackLabel.rectTransform.anchorMax = Vector2.one;
            feedbackLabel.rectTransform.pivot = new Vector2(0.5f, 1f);
            feedbackLabel.rectTransform.anchoredPosition = Vector2.zero;
            feedbackLabel.rectTransform.sizeDelta = Vector2.zero;
            feedbackLabel.margin = new Vector4(
                2f / scale,
                0f,
                2f / scale,
                0f);
            feedbackLabel.alignment = TextAlignmentOptions.TopLeft;
            feedbackLabel.textWrappingMode = TextWrappingModes.Normal;
            feedbackLabel.enableAutoSizing = false;
            feedbackLabel.fontSizeMin = feedbackLabel.fontSizeMax =
                feedbackLabel.fontSize = 14f / scale;
            feedbackLabel.text = FeedbackSummaryFirst(feedbackText);
            feedbackContentFitter.enabled = true;
            feedbackScrollRoot.gameObject.SetActive(true);
            // The label height must be final before the saved position is restored. Otherwise the
            // ScrollRect would clamp the position against the old content size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(
                feedbackLabel.rectTransform);
            feedbackScroll.StopMovement();
            feedbackScroll.verticalNormalizedPosition =
                feedbackScrollPosition;
            // Rebuilding the ScrollRect after layout makes the scrollbar handle match the restored
            // position and new content height at once.
            feedbackScroll.Rebuild(CanvasUpdate.PostLayout);
        }

        /// <summary>
        /// Builds the scroll view once, on first need: a masked clip area with the feedback label
        /// as content, and a permanent bottom-to-top scrollbar. The label is made the content while
        /// still parented under the action region; RefitFeedbackScroll moves it in. The view ends
        /// inactive until RefitFeedbackScroll shows it.
        /// </summary>
        private void EnsureFeedbackScroll()
        {
            if (feedbackScrollRoot != null)
            {
                return;
            }

            feedbackScrollRoot = CreatePanel(
                "Periodic Feedback Scroll",
                actionRegion,
                PanelColor);
            feedbackScrollViewport = CreatePanel(
                "Periodic Feedback Clip",
                feedbackScrollRoot,
                PanelColor);
            SetNormalizedRect(
                feedbackScrollViewport,
                Vector2.zero,
                Vector2.one,
                0f);
            feedbackScrollViewport.gameObject.AddComponent<Mask>().
                showMaskGraphic = true;
            feedbackScroll = feedbackScrollRoot.gameObject.
                AddComponent<ScrollRect>();
            feedbackScroll.viewport = feedbackScrollViewport;
            feedbackScroll.content = feedbackLabel.rectTransform;
            feedbackScroll.horizontal = false;
            feedbackScroll.vertical = true;
            feedbackScroll.movementType = ScrollRect.MovementType.Clamped;
            feedbackScroll.scrollSensitivity = 24f;
            // The fitter stays on the label for its lifetime and is toggled with scroll mode.
            feedbackContentFitter =
                feedbackLabel.gameObject.AddComponent<ContentSizeFitter>();
            feedbackContentFitter.horizontalFit =
                ContentSizeFitter.FitMode.Unconstrained;
            feedbackContentFitter.verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            RectTransform track = CreatePanel(
                "Periodic Feedback Scrollbar",
                feedbackScrollRoot,
                new Color(0.1f, 0.08f, 0.18f));
            RectTransform handle = CreatePanel(
                "Periodic Feedback Handle",
                track,
                new Color(0.78f, 0.73f, 0.89f));
            SetNormalizedRect(handle, Vector2.zero, Vector2.one, 0f);
            feedbackScrollbar = track.gameObject.AddComponent<Scrollbar>();
            feedbackScrollbar.direction = Scrollbar.Direction.BottomToTop;
            feedbackScrollbar.handleRect = handle;
            feedbackScrollbar.targetGraphic =
                handle.GetComponent<Image>();
            feedbackScrollbar.navigation = new Navigation
            {
                mode = Navigation.Mode.Automatic,
            };
            feedbackScroll.verticalScrollbar = feedbackScrollbar;
            feedbackScroll.verticalScrollbarVisibility =
                ScrollRect.ScrollbarVisibility.Permanent;
            feedbackScrollRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Pins a footer child to the left edge and stretches it vertically with 6-pixel top and
        /// bottom margins. Left and width are pixels, converted by scale. At scale 1.5, left 6 and
        /// width 208 give offsetMin (4, 4) and offsetMax (about 142.67, -4).
        /// </summary>
        private static void SetFooterChild(
            RectTransform rect,
            float left,
            float width,
            float scale)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(0f, 1f);
            rect.offsetMin = new Vector2(left, 6f) / scale;
            rect.offsetMax = new Vector2(left + width, -6f) / scale;
        }

        /// <summary>
        /// Creates the facing panel over the whole command viewport with six buttons named in
        /// facingButtons order. The buttons start without listeners until ConfigureFacing binds
        /// them.
        /// </summary>
        private void BuildFacingControls()
        {
            facingPanel = CreatePanel(
                "Facing Selection",
                commandViewport,
                PanelColor);
            SetNormalizedRect(
                facingPanel,
                Vector2.zero,
                Vector2.one,
                0f);

            string[] names =
            {
                "Facing North", "Facing East", "Facing South",
                "Facing West", "Confirm Facing", "Cancel Facing",
            };
            for (int index = 0; index < facingButtons.Length; index++)
            {
                RectTransform rect = CreatePanel(
                    names[index],
                    facingPanel,
                    new Color(0.13f, 0.1f, 0.23f));
                Button button = rect.gameObject.AddComponent<Button>();
                button.targetGraphic =
                    rect.GetComponent<Image>();
                button.colors = new ColorBlock
                {
                    normalColor = new Color(0.55f, 0.48f, 0.73f),
                    highlightedColor = new Color(0.94f, 0.81f, 0.52f),
                    pressedColor = new Color(0.40f, 0.78f, 0.86f),
                    selectedColor = new Color(0.88f, 0.73f, 0.38f),
                    disabledColor = new Color(0.25f, 0.23f, 0.31f, 0.65f),
                    colorMultiplier = 1f,
                    fadeDuration = 0.09f,
                };
                var outline = rect.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0.69f, 0.56f, 0.31f);
                facingButtons[index] = button;
                facingLabels[index] = CreateLabel(
                    rect,
                    18f,
                    TextAlignmentOptions.Center);
            }

            // Navigation wraps around in both directions: index 0's previous is (0 + 5) % 6 = 5,
            // and index 5's next is 0. Up and down mirror left and right.
            for (int index = 0; index < facingButtons.Length; index++)
            {
                Button previous = facingButtons[(index + 5) % 6];
                Button next = facingButtons[(index + 1) % 6];
                facingButtons[index].navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnLeft = previous,
                    selectOnRight = next,
                    selectOnUp = previous,
                    selectOnDown = next,
                };
            }

            HideFacingControls();
        }

        /// <summary>
        /// Places the six buttons in a single left-to-right row centred vertically. Direction
        /// buttons are 56 pixels wide and the other two are 96, with 4-pixel gaps, so the full row
        /// is 416 + 7 * 4 = 444 pixels. On a narrower panel every width is scaled by (width - 28) /
        /// 416. A 300-pixel panel gives about 0.654, making direction buttons about 36.6 pixels.
        /// The result is cached by scale and panel size.
        /// </summary>
        private void LayoutFacingControls()
        {
            if (facingPanel == null)
            {
                return;
            }

            Canvas canvas = facingPanel.GetComponentInParent<Canvas>();
            float scale = canvas != null ? canvas.scaleFactor : 1f;
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f)
            {
                return;
            }

            Vector2 panelSize = facingPanel.rect.size;
            if (float.IsNaN(panelSize.x) || float.IsNaN(panelSize.y) ||
                float.IsInfinity(panelSize.x) || float.IsInfinity(panelSize.y) ||
                panelSize.x <= 0f || panelSize.y <= 0f)
            {
                return;
            }

            if (facingLayoutScale == scale &&
                facingLayoutSize == facingPanel.rect.size)
            {
                return;
            }

            facingLayoutScale = scale;
            facingLayoutSize = facingPanel.rect.size;

            float gap = 4f / scale;
            float compression = Mathf.Min(
                1f,
                Mathf.Max(0f, facingPanel.rect.width * scale - 28f) / 416f);
            // Button height is 48 pixels at most and never taller than the panel minus both gaps.
            float buttonHeight = Mathf.Max(
                0f,
                Mathf.Min(48f / scale, facingPanel.rect.height - gap * 2f));
            float x = gap;
            for (int index = 0; index < facingButtons.Length; index++)
            {
                RectTransform rect = (RectTransform)
                    facingButtons[index].transform;
                float width = (index < 4 ? 56f : 96f) * compression / scale;
                rect.anchorMax = rect.anchorMin = new Vector2(0f, 0.5f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.anchoredPosition = new Vector2(x, 0f);
                rect.sizeDelta = new Vector2(width, buttonHeight);
                x += width + gap;
                facingLabels[index].fontSizeMin = 14f / scale;
                facingLabels[index].fontSizeMax = 18f / scale;
                SetNormalizedRect(
                    facingLabels[index].rectTransform,
                    Vector2.zero,
                    Vector2.one,
                    4f / scale);
            }
        }

        /// <summary>
        /// Shows the facing row and refreshes its state. Every button, confirm and cancel included,
        /// is interactable only when not locked and a facing is staged. The staged direction is
        /// bracketed; a staged value of (Facing)1 shows "[E]". These labels assume Facing values 0
        /// to 3 match N, E, S, W.
        /// </summary>
        private void RefreshFacingControls(
            BattleCommandState commands,
            bool locked)
        {
            bool visibilityChanged =
                !facingPanel.gameObject.activeSelf;
            facingPanel.gameObject.SetActive(true);
            LayoutFacingControls();
            string[] names = { "N", "E", "S", "W" };
            for (int index = 0; index < facingButtons.Length; index++)
            {
                Button button = facingButtons[index];
                button.interactable = !locked &&
                    commands.StagedFacing.HasValue;
                TextMeshProUGUI label = facingLabels[index];
                if (index >= 4)
                {
                    label.text = index == 4 ? "CONFIRM" : "CANCEL";
                    continue;
                }

                bool selected = commands.StagedFacing == (Facing)index;
                label.text = selected
                    ? "[" + names[index] + "]"
                    : names[index];
            }

            // Keyboard and gamepad focus moves to the staged direction only when the row has just
            // appeared, so later refreshes do not take focus away.
            if (visibilityChanged && !locked &&
                EventSystem.current != null &&
                commands.StagedFacing.HasValue)
            {
                EventSystem.current.SetSelectedGameObject(
                    facingButtons[(int)commands.StagedFacing.Value].gameObject);
            }
        }

        /// <summary>
        /// Clears a selection inside the panel before hiding it, so the EventSystem is not left
        /// pointing at an inactive button. All buttons are disabled as well. Before Build it does
        /// nothing.
        /// </summary>
        private void HideFacingControls()
        {
            if (facingPanel == null)
            {
                return;
            }

            var eventSystem = EventSystem.current;
            if (eventSystem != null &&
                eventSystem.currentSelectedGameObject != null &&
                eventSystem.currentSelectedGameObject.transform.IsChildOf(
                    facingPanel))
            {
                eventSystem.SetSelectedGameObject(null);
            }

            foreach (Button button in facingButtons)
            {
                if (button != null)
                {
                    button.interactable = false;
                }
            }
            facingPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Fills slots from index 0 according to the mode, then hides every pool slot past the last
        /// one used. A mode without a case here, such as FacingSelection, fills none, so all slots
        /// are hidden. Hiding a visible slot sets visualDirty, because the row width changes.
        /// </summary>
        private void RefreshCommandSlots(
            BattleCommandState commands,
            bool locked)
        {
            int index = 0;
            switch (commands.Mode)
            {
                case BattleCommandMode.CommandMenu:
                    ConfigureSlot(
                        index++,
                        "MOVE",
                        !locked && commands.CanMove,
                        CommandKind.Move);
                    // Attack needs an action and an awake acting unit. Skills also needs at least
                    // one listed skill.
                    ConfigureSlot(
                        index++,
                        "ATTACK",
                        !locked && commands.CanAct &&
                            !activeSleeping,
                        CommandKind.Attack);
                    ConfigureSlot(
                        index++,
                        "SKILLS",
                        !locked && commands.CanAct &&
                            commands.Skills.Count > 0,
                        CommandKind.Skills);
                    ConfigureSlot(
                        index++,
                        "END TURN",
                        !locked,
                        CommandKind.EndTurn);
                    break;
                case BattleCommandMode.AbilitySelection:
                    foreach (BattleCommandSkill skill in commands.Skills)
                    {
                        // Label for each skill: command name, then "CASTING | " for casting
                        // skills, then the cost, as in "<name>\nCASTING | MP 3". An availability
                        // reason is added on a third line when the skill is not available.
                        string label = CommandAbilityName(skill.Ability) +
                            "\n" +
                            (skill.Ability.RequiresCasting
                                ? "CASTING | "
                                : string.Empty) +
                            "MP " + skill.Ability.MPCost;
                        if (!skill.IsAvailable)
                        {
                            label += "\n" +
                                BattleAbilityReadout.Availability(
                                    skill.RejectionReason);
                        }

                        ConfigureSlot(
                            index++,
                            label,
                            !locked && skill.IsAvailable,
                            CommandKind.Ability,
                            skill.Ability.Id);
                    }
                    // BACK is a Cancel slot and calls the same cancel delegate as CANCEL.
                    ConfigureSlot(index++, "BACK", !locked, CommandKind.Cancel);
                    break;
                case BattleCommandMode.MoveTargeting:
                case BattleCommandMode.AttackTargeting:
                case BattleCommandMode.AbilityTargeting:
                    ConfigureSlot(
                        index++,
                        "CANCEL",
                        !locked,
                        CommandKind.Cancel);
                    break;
                case BattleCommandMode.ConfirmMove:
                    ConfigureSlot(
                        index++,
                        "CONFIRM",
                        !locked && commands.StagedDestination.HasValue,
                        CommandKind.Confirm);
                    ConfigureSlot(
                        index++,
                        "CANCEL",
                        !locked,
                        CommandKind.Cancel);
                    break;
                case BattleCommandMode.ConfirmAction:
                    ConfigureSlot(
                        index++,
                        "CONFIRM",
                        !locked && commands.StagedTargetId != null,
                        CommandKind.Confirm);
                    ConfigureSlot(
                        index++,
                        "CANCEL",
                        !locked,
                        CommandKind.Cancel);
                    break;
            }

            for (int slotIndex = index; slotIndex < commandSlots.Count; slotIndex++)
            {
                if (commandSlots[slotIndex].Rect.gameObject.activeSelf)
                {
                    visualDirty = true;
                }
                commandSlots[slotIndex].Rect.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Creates the slot if needed, then rewrites its kind, ability id, object name, visibility,
        /// text and interactable state. A change in visibility, kind or text sets visualDirty,
        /// because slot widths depend on the label.
        /// </summary>
        private void ConfigureSlot(
            int index,
            string label,
            bool interactable,
            CommandKind kind,
            string abilityId = null)
        {
            EnsureCommandSlot(index);
            CommandButtonSlot slot = commandSlots[index];
            if (!slot.Rect.gameObject.activeSelf ||
                slot.Kind != kind ||
                slot.Label.text != label)
            {
                visualDirty = true;
            }
            slot.Kind = kind;
            slot.AbilityId = abilityId;
            slot.Rect.gameObject
                .name = CommandObjectName(kind, abilityId);
            slot.Rect.gameObject.SetActive(true);
            slot.Label.text = label;
            slot.Button.interactable = interactable;
        }

        /// <summary>
        /// Grows the pool up to the requested index. Each new button captures its own slotIndex, so
        /// a click reaches HandleCommandSlot with that slot's position. The default LayoutElement
        /// sizes last only until ApplyProportions overwrites them.
        /// </summary>
        private void EnsureCommandSlot(int index)
        {
            while (commandSlots.Count <= index)
            {
                int slotIndex = commandSlots.Count;
                RectTransform rect = CreatePanel(
                    "Command",
                    commandContent,
                    new Color(0.13f, 0.1f, 0.23f));
                var element = rect.gameObject.AddComponent<LayoutElement>();
                element.minWidth = 112f;
                element.preferredWidth = 120f;
                element.minHeight = 48f;
                element.flexibleHeight = 0f;
                var image = rect.GetComponent<Image>();
                var button = rect.gameObject.AddComponent<GreyboxTurnButton>();
                button.targetGraphic = image;
                button.colors = new ColorBlock
                {
                    normalColor = new Color(0.55f, 0.48f, 0.73f),
                    highlightedColor = new Color(0.94f, 0.81f, 0.52f),
                    pressedColor = new Color(0.40f, 0.78f, 0.86f),
                    selectedColor = new Color(0.88f, 0.73f, 0.38f),
                    disabledColor = new Color(0.25f, 0.23f, 0.31f, 0.65f),
                    colorMultiplier = 1f,
                    fadeDuration = 0.09f,
                };
                var outline = rect.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0.69f, 0.56f, 0.31f);
                outline.effectDistance = new Vector2(1.5f, -1.5f);
                // Command buttons have navigation off, so directional input does not move focus
                // across the footer row.
                button.navigation = new Navigation
                {
                    mode = Navigation.Mode.None,
                };
                button.onClick.AddListener(() => HandleCommandSlot(slotIndex));
                TextMeshProUGUI label = CreateLabel(
                    rect,
                    18f,
                    TextAlignmentOptions.Center);
                commandSlots.Add(new CommandButtonSlot(
                    rect,
                    button,
                    label));
            }
        }

        /// <summary>
        /// Dispatches on the slot's current Kind, since one slot can hold different commands across
        /// modes. An out-of-range index does nothing; Ability passes the slot's stored id.
        /// </summary>
        private void HandleCommandSlot(int index)
        {
            if (index < 0 || index >= commandSlots.Count)
            {
                return;
            }

            CommandButtonSlot slot = commandSlots[index];
            switch (slot.Kind)
            {
                case CommandKind.Move:
                    moveCommand?.Invoke();
                    break;
                case CommandKind.Attack:
                    attackCommand?.Invoke();
                    break;
                case CommandKind.Skills:
                    skillsCommand?.Invoke();
                    break;
                case CommandKind.EndTurn:
                    endTurnCommand?.Invoke();
                    break;
                case CommandKind.Confirm:
                    confirmCommand?.Invoke();
                    break;
                case CommandKind.Cancel:
                    cancelCommand?.Invoke();
                    break;
                case CommandKind.Ability:
                    abilityCommand?.Invoke(slot.AbilityId);
                    break;
            }
        }

        /// <summary>
        /// GameObject name for a slot, so hierarchy entries follow the command they currently hold;
        /// ability slots use "Skill " plus the id.
        /// </summary>
        private static string CommandObjectName(
            CommandKind kind,
            string abilityId)
        {
            switch (kind)
            {
                case CommandKind.Move:
                    return "Move Command";
                case CommandKind.Attack:
                    return "Attack Command";
                case CommandKind.Skills:
                    return "Skills Command";
                case CommandKind.EndTurn:
                    return "End Turn";
                case CommandKind.Confirm:
                    return "Confirm Command";
                case CommandKind.Cancel:
                    return "Cancel Command";
                case CommandKind.Ability:
                    return "Skill " + abilityId;
                default:
                    return "Command";
            }
        }

        /// <summary>
        /// Builds a one-line header for the current mode and appends the external feedback.
        /// ConfirmMove reads StagedDestination.Value, so that mode expects a staged destination, as
        /// Nullable.Value throws otherwise. A ConfirmAction with an ability reads like
        /// "&lt;ability&gt; → &lt;target&gt;\nMP 4".
        /// </summary>
        private static string ContextualFeedback(
            BattleCommandState commands,
            BattleHudSnapshot snapshot,
            string feedback)
        {
            string context;
            switch (commands.Mode)
            {
                case BattleCommandMode.FacingSelection:
                    context = "WORLD FACING: " +
                        commands.StagedFacing + " (selected)";
                    break;
                case BattleCommandMode.CommandMenu:
                    context = "COMMANDS";
                    break;
                case BattleCommandMode.AbilitySelection:
                    context = "CHOOSE SKILL";
                    break;
                case BattleCommandMode.MoveTargeting:
                    context = "MOVE: choose a highlighted cell";
                    break;
                case BattleCommandMode.AttackTargeting:
                    context = "ATTACK: choose a marked enemy";
                    break;
                case BattleCommandMode.AbilityTargeting:
                    context = commands.SelectedAbility == null
                        ? "CHOOSE TARGET"
                        : CommandAbilityName(
                            commands.SelectedAbility) +
                            ": choose a marked target";
                    break;
                case BattleCommandMode.ConfirmMove:
                    GridCoordinate destination =
                        commands.StagedDestination.Value;
                    context = "MOVE TO (" + destination.X +
                        ", " + destination.Z + ")?";
                    break;
                case BattleCommandMode.ConfirmAction:
                    context = commands.SelectedAbility == null
                        ? "CONFIRM ACTION"
                        : CommandAbilityName(
                            commands.SelectedAbility) + " → " +
                          TargetName(
                            snapshot,
                            commands.StagedTargetId) +
                          "\n" +
                          "MP " + commands.SelectedAbility.MPCost;
                    break;
                default:
                    context = "SELECT ACTIVE PLAYER";
                    break;
            }

            return JoinFeedback(context, feedback);
        }

        /// <summary>
        /// True for any feedback carrying a receipt marker. ApplyProportions uses this to choose
        /// the fitted width search and normal wrapping.
        /// </summary>
        private static bool HasFittedStatusFeedback(string text)
        {
            return HasPeriodicFeedback(text) ||
                FeedbackReceiptStart(text) >= 0;
        }

        private static bool HasPeriodicFeedback(string text)
        {
            return text != null &&
                text.IndexOf(
                    "LAST STATUS END:",
                    StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Null or empty feedback returns the header alone. Periodic feedback joins on one line
        /// with " | ", anything else goes on a new line: "COMMANDS" and "Hit" give "COMMANDS\nHit".
        /// </summary>
        private static string JoinFeedback(string context, string feedback)
        {
            if (string.IsNullOrEmpty(feedback))
            {
                return context;
            }

            return context +
                (HasPeriodicFeedback(feedback) ? " | " : "\n") + feedback;
        }

        /// <summary>
        /// Display name of the first roster unit whose id matches ordinally. A null or unknown id
        /// gives "Target".
        /// </summary>
        private static string TargetName(
            BattleHudSnapshot snapshot,
            string id)
        {
            foreach (BattleHudSnapshot.UnitReadout unit in snapshot.Roster)
            {
                if (StringComparer.Ordinal.Equals(unit.InstanceId, id))
                {
                    return BattleUnitCard.Name(unit);
                }
            }

            return "Target";
        }

        /// <summary>
        /// Forces normal wrapping on the roster label while enabled, saving its own mode once on
        /// the first enable and restoring it when disabled. Only the two transitions set
        /// visualDirty.
        /// </summary>
        private void SetElementRosterWrapping(bool enabled)
        {
            if (enabled)
            {
                if (!elementWrapping)
                {
                    rosterOriginalWrapping =
                        rosterLabel.textWrappingMode;
                    elementWrapping = true;
                    visualDirty = true;
                }
                rosterLabel.textWrappingMode =
                    TMPro.TextWrappingModes.Normal;
                return;
            }

            if (elementWrapping)
            {
                rosterLabel.textWrappingMode = rosterOriginalWrapping;
                elementWrapping = false;
                visualDirty = true;
            }
        }

        /// <summary>
        /// With element labels off, the same list comes back. With them on, a new array holds a
        /// ForElementLabel copy of each row named by its card name, and the order stays the same.
        /// </summary>
        private static IReadOnlyList<BattleHudSnapshot.UnitReadout>
            ElementRows(
                IReadOnlyList<BattleHudSnapshot.UnitReadout> rows,
                bool enabled)
        {
            if (!enabled)
            {
                return rows;
            }

            var adapted =
                new BattleHudSnapshot.UnitReadout[rows.Count];
            for (int index = 0; index < adapted.Length; index++)
            {
                adapted[index] = rows[index].ForElementLabel(
                    BattleUnitCard.Name(rows[index]));
            }

            return adapted;
        }

        /// <summary>
        /// Portrait-strip text for the roster, then one line per silenced unit, then the sleep
        /// lines from SleepReadout.
        /// </summary>
        private static string RosterReadout(BattleHudSnapshot snapshot)
        {
            string readout = BattleHudPortraitStrip.Format(
                ElementRows(
                    snapshot.Roster,
                    snapshot.UsesElementalAffinity),
                false);
            foreach (BattleHudSnapshot.UnitReadout unit in snapshot.Roster)
            {
                if (unit.SilenceRemainingOwnActivations > 0)
                {
                    readout += "\n" +
                        TargetName(snapshot, unit.InstanceId) +
                        " SILENCED: " +
                        unit.SilenceRemainingOwnActivations +
                        " own activations";
                }
            }
            return readout + SleepReadout(snapshot);
        }

        /// <summary>
        /// True as soon as any roster unit has silence turns left.
        /// </summary>
        private static bool HasSilence(BattleHudSnapshot snapshot)
        {
            foreach (BattleHudSnapshot.UnitReadout unit in snapshot.Roster)
            {
                if (unit.SilenceRemainingOwnActivations > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Recovery counts as sleep here, so wrapping stays on while a unit is in its free recovery
        /// activation.
        /// </summary>
        private static bool HasSleep(BattleHudSnapshot snapshot)
        {
            foreach (BattleHudSnapshot.UnitReadout unit in snapshot.Roster)
            {
                if (unit.SleepRemainingOwnActivations > 0 ||
                    unit.SleepRecoveryActive)
                {
                    return true;
                }
            }
            return false;
        }

        // Portraits carry the identity. This compact second line preserves
        // the exact count while allowing sleep and silence notices together.
        private static string CompactSleepNote(
            BattleHudSnapshot.UnitReadout unit)
        {
            // Gives "SLEEP: n" while turns remain, "RECOVERY" during recovery, and an empty string
            // otherwise, including for a null unit.
            if (unit == null || unit.SleepRemainingOwnActivations <= 0)
            {
                return unit != null && unit.SleepRecoveryActive
                    ? "RECOVERY"
                    : string.Empty;
            }
            return "SLEEP: " + unit.SleepRemainingOwnActivations;
        }

        /// <summary>
        /// Records the compact sleep notes for both cards and the acting unit's sleep flag, setting
        /// visualDirty when any of them changed.
        /// </summary>
        private void SetSleepNoteState(
            BattleHudSnapshot.UnitReadout active,
            BattleHudSnapshot.UnitReadout selected)
        {
            string activeNote = CompactSleepNote(active);
            string selectedNote = CompactSleepNote(selected);
            bool sleeping = active != null &&
                active.SleepRemainingOwnActivations > 0;
            if (activeNote != activeSleepNote ||
                selectedNote != selectedSleepNote ||
                sleeping != activeSleeping)
            {
                visualDirty = true;
            }
            activeSleepNote = activeNote;
            selectedSleepNote = selectedNote;
            activeSleeping = sleeping;
        }

        /// <summary>
        /// Sleeping units get a line with turns left and the source unit and ability; recovering
        /// units get a single recovery line. Units with neither add nothing, so the result may be
        /// empty.
        /// </summary>
        private static string SleepReadout(BattleHudSnapshot snapshot)
        {
            string readout = string.Empty;
            foreach (BattleHudSnapshot.UnitReadout unit in snapshot.Roster)
            {
                if (unit.SleepRemainingOwnActivations > 0)
                {
                    readout += "\n" +
                        TargetName(snapshot, unit.InstanceId) +
                        " SLEEP: " + unit.SleepRemainingOwnActivations +
                        " own activations; source " +
                        TargetName(snapshot, unit.SleepSourceUnitId) +
                        " / " + BattleAbilityReadout.Name(
                            unit.SleepSourceAbilityId);
                }
                else if (unit.SleepRecoveryActive)
                {
                    readout += "\n" +
                        TargetName(snapshot, unit.InstanceId) +
                        " SLEEP RECOVERY: one free own activation";
                }
            }

            return readout;
        }

        /// <summary>
        /// Records silence counts for both cards (0 for a null unit) and whether ability details
        /// are showing, setting visualDirty on any change.
        /// </summary>
        private void SetSilenceNoteState(
            BattleHudSnapshot.UnitReadout active,
            BattleHudSnapshot.UnitReadout selected,
            bool details)
        {
            int activeEnds = active?.SilenceRemainingOwnActivations ?? 0;
            int selectedEnds = selected?.SilenceRemainingOwnActivations ?? 0;
            if (activeEnds != activeSilenceOwnEnds ||
                selectedEnds != selectedSilenceOwnEnds ||
                details != selectedSilenceDetails)
            {
                visualDirty = true;
            }

            activeSilenceOwnEnds = activeEnds;
            selectedSilenceOwnEnds = selectedEnds;
            selectedSilenceDetails = details;
        }

        /// <summary>
        /// Runs on every ApplyProportions call, cached or not, so the notes track the latest counts
        /// and scale.
        /// </summary>
        private void RefitSilenceNotes(float scale)
        {
            RefitSilenceNote(
                ref activeSilenceLabel,
                "Active Silence",
                activePanel,
                activeLabel,
                activeSilenceOwnEnds,
                false,
                scale,
                activeSleepNote);
            RefitSilenceNote(
                ref selectedSilenceLabel,
                "Selected Silence",
                selectedPanel,
                selectedLabel,
                selectedSilenceOwnEnds,
                selectedSilenceDetails,
                scale,
                selectedSleepNote);
        }

        /// <summary>
        /// Shows one fixed-size note line at the bottom of a card and raises the card text above
        /// it. Silence and the control note are joined; silence 2 with "SLEEP: 1" gives "SILENCED:
        /// 2 | SLEEP: 1". With nothing to show, an existing note is hidden. The label is created
        /// once and stored through the ref argument.
        /// </summary>
        private static void RefitSilenceNote(
            ref TextMeshProUGUI note,
            string name,
            RectTransform parent,
            TextMeshProUGUI cardText,
            int ownEnds,
            bool details,
            float scale,
            string controlNote)
        {
            if (parent == null || cardText == null)
            {
                return;
            }

            string activeText = ownEnds > 0
                ? "SILENCED: " + ownEnds
                : string.Empty;
            if (!string.IsNullOrEmpty(controlNote))
            {
                activeText += (activeText.Length == 0 ? string.Empty : " | ") +
                    controlNote;
            }
            if (activeText.Length == 0)
            {
                if (note != null)
                {
                    note.gameObject.SetActive(false);
                }
                return;
            }

            if (note == null)
            {
                note = CreateLabel(
                    parent,
                    14f,
                    TextAlignmentOptions.BottomLeft);
                note.gameObject.name = name;
                note.raycastTarget = false;
                note.enableAutoSizing = false;
                note.textWrappingMode = TextWrappingModes.NoWrap;
            }

            note.gameObject.SetActive(true);
            note.text = activeText;
            note.fontSizeMin = note.fontSizeMax = note.fontSize =
                14f / scale;
            // The note sits 8 or 30 pixels above the card's bottom and is 18 pixels tall; the card
            // text's bottom moves to 20 pixels above the note's base.
            float y = details ? 8f : 30f;
            RectTransform noteRect = note.rectTransform;
            noteRect.anchorMin = Vector2.zero;
            noteRect.anchorMax = new Vector2(1f, 0f);
            noteRect.pivot = new Vector2(0.5f, 0f);
            noteRect.offsetMin = new Vector2(8f, y) / scale;
            noteRect.offsetMax = new Vector2(-8f, y + 18f) / scale;

            RectTransform cardRect = cardText.rectTransform;
            cardRect.offsetMin = new Vector2(
                cardRect.offsetMin.x,
                (y + 20f) / scale);
        }

        /// <summary>
        /// Root is checked first, then periodic status (Burn or not), then the initiative modifier.
        /// Only an ability with none of these uses the readout name. A null ability falls through
        /// to BattleAbilityReadout.Name.
        /// </summary>
        private static string CommandAbilityName(AbilitySpec ability)
        {
            // Stable command identity comes from the authored ability, while
            // BattleAbilityReadout remains the one display-copy location.
            if (ability?.Root != null)
            {
                return "QA Root Strike";
            }

            if (ability?.PeriodicStatus != null)
            {
                return ability.PeriodicStatus.Kind ==
                    PeriodicStatusKind.Burn
                    ? "QA Burn Strike"
                    : "QA Regen Heal";
            }

            if (ability?.InitiativeModifier != null)
            {
                return ability.InitiativeModifier.AppliesToActor
                    ? "QA Haste Strike"
                    : "QA Slow Strike";
            }

            return BattleAbilityReadout.Name(ability);
        }

        /// <summary>
        /// The timeline wraps for elemental affinity, any periodic status, or any unit with root,
        /// silence, sleep or recovery, because each adds lines. The label's own mode is saved on
        /// the first switch and restored when none apply, and only those transitions set
        /// visualDirty.
        /// </summary>
        private void SetRootTimelineWrapping(BattleHudSnapshot snapshot)
        {
            bool shouldWrap = snapshot.UsesElementalAffinity ||
                snapshot.Statuses.Count > 0;
            if (!shouldWrap)
            {
                foreach (BattleHudSnapshot.UnitReadout unit in snapshot.Roster)
                {
                    if (unit.RootRemainingOwnActivations > 0 ||
                        unit.SilenceRemainingOwnActivations > 0 ||
                        unit.SleepRemainingOwnActivations > 0 ||
                        unit.SleepRecoveryActive)
                    {
                        shouldWrap = true;
                        break;
                    }
                }
            }

            if (shouldWrap)
            {
                if (!rootTimelineWrapping)
                {
                    originalTimelineWrapping =
                        timelineLabel.textWrappingMode;
                    rootTimelineWrapping = true;
                    visualDirty = true;
                }
                timelineLabel.textWrappingMode =
                    TMPro.TextWrappingModes.Normal;
            }
            else if (rootTimelineWrapping)
            {
                timelineLabel.textWrappingMode =
                    originalTimelineWrapping;
                rootTimelineWrapping = false;
                visualDirty = true;
            }
        }

        /// <summary>
        /// Timeline text is built in a fixed order: the portrait-strip rows, one gauge line per
        /// initiative gauge, root lines, silence lines, periodic status lines, then sleep lines.
        /// </summary>
        private static string TimelineReadout(BattleHudSnapshot snapshot)
        {
            var rows =
                new List<BattleHudSnapshot.UnitReadout>(
                    snapshot.Timeline.Count);
            foreach (BattleHudSnapshot.TimelineReadout entry in
                snapshot.Timeline)
            {
                rows.Add(entry.Unit);
            }
            string readout = BattleHudPortraitStrip.Format(
                ElementRows(
                    rows,
                    snapshot.UsesElementalAffinity),
                true);
            foreach (var gauge in snapshot.InitiativeGauges)
            {
                // Each gauge line shows ChargeNumerator / ChargeDenominator as a figure out of
                // 100. The sign of ModifierPercent picks the Haste or Slow suffix, and a zero
                // modifier adds none.
                readout += "\n" + TargetName(snapshot, gauge.UnitId) +
                    " " + gauge.ChargeNumerator /
                        gauge.ChargeDenominator + "/100";
                if (gauge.ModifierPercent != 0)
                {
                    readout += gauge.ModifierPercent > 0
                        ? " Haste +25% ("
                        : " Slow -25% (";
                    readout += gauge.RemainingOwnActivations +
                        " own activations)";
                }
            }
            foreach (BattleHudSnapshot.UnitReadout unit in snapshot.Roster)
            {
                if (unit.RootRemainingOwnActivations > 0)
                {
                    readout += "\n" +
                        TargetName(snapshot, unit.InstanceId) +
                        " ROOTED: " +
                        unit.RootRemainingOwnActivations +
                        " own activations";
                }
            }
            foreach (BattleHudSnapshot.UnitReadout unit in snapshot.Roster)
            {
                if (unit.SilenceRemainingOwnActivations > 0)
                {
                    readout += "\n" +
                        TargetName(snapshot, unit.InstanceId) +
                        " SILENCED: " +
                        unit.SilenceRemainingOwnActivations +
                        " own activations";
                }
            }
            foreach (StatusSnapshot status in snapshot.Statuses)
            {
                readout += "\n" +
                    TargetName(snapshot, status.TargetId) + " " +
                    status.Kind + " x" + status.Stacks + " (" +
                    status.RemainingOwnActivations + " own ends)";
            }
            return readout + SleepReadout(snapshot);
        }

        /// <summary>
        /// Toggles result panel listeners together with the root, so hidden result buttons stop
        /// responding. Before Build only the listener call can apply.
        /// </summary>
        internal void SetVisible(bool visible)
        {
            resultPanel?.SetListenersEnabled(visible);
            if (root != null)
            {
                root.SetActive(visible);
            }
        }

        /// <summary>
        /// Creates a named UI object under the parent, keeping local placement (worldPositionStays
        /// false).
        /// </summary>
        private static RectTransform CreateRect(string name, Transform parent)
        {
            var obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            return (RectTransform)obj.transform;
        }

        private static RectTransform CreatePanel(
            string name,
            Transform parent,
            Color color)
        {
            RectTransform rect = CreateRect(name, parent);
            rect.gameObject.AddComponent<Image>().color = color;
            return rect;
        }

        /// <summary>
        /// Fills the parent with an 8-unit inset and auto sizes between 11 and the given size. Rich
        /// text is off, so tag-like characters in unit or ability names show as typed, and raycasts
        /// are off, so the label never blocks its button.
        /// </summary>
        private static TextMeshProUGUI CreateLabel(
            RectTransform parent,
            float size,
            TextAlignmentOptions alignment)
        {
            RectTransform rect = CreateRect("Label", parent);
            SetNormalizedRect(rect, Vector2.zero, Vector2.one, 8f);
            var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            text.font = TMP_Settings.defaultFontAsset;
            text.fontSize = size;
            text.color = Color.white;
            text.alignment = alignment;
            text.enableAutoSizing = true;
            text.fontSizeMin = 11f;
            text.fontSizeMax = size;
            text.raycastTarget = false;
            text.richText = false;
            return text;
        }

        /// <summary>
        /// Turns the panel into a masked vertical scroll view. The content is pinned to the top, 16
        /// units narrower and centred, and its height follows the text through the size fitter, so
        /// only overflowing text scrolls.
        /// </summary>
        private static TextMeshProUGUI CreateScrollableLabel(
            RectTransform viewport,
            float size)
        {
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            RectTransform content = CreateRect("Scrollable Content", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(-16f, 0f);
            var text = content.gameObject.AddComponent<TextMeshProUGUI>();
            text.font = TMP_Settings.defaultFontAsset;
            text.fontSize = size;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.raycastTarget = false;
            text.richText = false;
            text.margin = new Vector4(4f, 6f, 4f, 6f);
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 24f;
            return text;
        }

        /// <summary>
        /// Masked horizontal scroll view for the command row. The content is anchored to the left
        /// edge and stretched vertically, and its width follows the HorizontalLayoutGroup's
        /// preferred size. A row wider than the viewport can be scrolled, clamped at both ends.
        /// </summary>
        private static RectTransform CreateCommandViewport(
            Transform parent,
            out RectTransform content)
        {
            RectTransform viewport = CreatePanel(
                "Command Controls",
                parent,
                new Color(0.03f, 0.06f, 0.09f, 0.98f));
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            content = CreateRect("Command Content", viewport);
            content.anchorMin = new Vector2(0f, 0f);
            content.anchorMax = new Vector2(0f, 1f);
            content.pivot = new Vector2(0f, 0.5f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            var layout = content.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = true;
            scroll.vertical = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 24f;
            return viewport;
        }

        /// <summary>
        /// Hides every pool slot and sets visualDirty if any was visible.
        /// </summary>
        private void HideCommandSlots()
        {
            foreach (CommandButtonSlot slot in commandSlots)
            {
                if (slot.Rect.gameObject.activeSelf)
                {
                    visualDirty = true;
                }
                slot.Rect.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Converts a pixel rect into anchors relative to the screen rect, with zero offsets, so
        /// the target covers exactly that part of the full-screen overlay canvas. With a 1920-pixel
        /// screen, a rect ending at x 1344 gets anchorMax.x 0.7.
        /// </summary>
        private static void ApplyScreenRect(
            RectTransform target,
            Rect pixels,
            Rect screen)
        {
            target.anchorMin = new Vector2(
                (pixels.xMin - screen.xMin) / screen.width,
                (pixels.yMin - screen.yMin) / screen.height);
            target.anchorMax = new Vector2(
                (pixels.xMax - screen.xMin) / screen.width,
                (pixels.yMax - screen.yMin) / screen.height);
            target.offsetMin = Vector2.zero;
            target.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Anchors the target to a fraction of its parent and insets all four sides by the same
        /// number of canvas units.
        /// </summary>
        private static void SetNormalizedRect(
            RectTransform target,
            Vector2 minimum,
            Vector2 maximum,
            float inset)
        {
            target.anchorMin = minimum;
            target.anchorMax = maximum;
            target.offsetMin = new Vector2(inset, inset);
            target.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>
        /// Unbinds the facing listeners while the panel still exists, then clears the board
        /// callback, command listeners, cards, strips, result panel and stored delegates, and
        /// resets cached state. Clearing the labels makes any later RefreshSettlement return early.
        /// The root goes inactive right away; Destroy is used in play mode, and DestroyImmediate
        /// otherwise, because Destroy is not allowed outside play mode.
        /// </summary>
        public void Dispose()
        {
            ConfigureFacing(null, null, null);
            if (surface != null)
            {
                surface.Pressed = null;
            }
            foreach (CommandButtonSlot slot in commandSlots)
            {
                slot.Button.onClick.RemoveAllListeners();
            }
            commandSlots.Clear();
            activeCard?.Dispose();
            selectedCard?.Dispose();
            activeSilenceLabel = null;
            selectedSilenceLabel = null;
            activeSilenceOwnEnds = selectedSilenceOwnEnds = 0;
            selectedSilenceDetails = false;
            activeSleeping = false;
            activeSleepNote = selectedSleepNote = string.Empty;
            rosterPortraits?.Dispose();
            timelinePortraits?.Dispose();
            activeCard = null;
            selectedCard = null;
            rosterPortraits = null;
            timelinePortraits = null;
            profiles = null;
            resultPanel?.Dispose();
            moveCommand = null;
            attackCommand = null;
            skillsCommand = null;
            endTurnCommand = null;
            confirmCommand = null;
            cancelCommand = null;
            abilityCommand = null;
            returnHomeCommand = null;
            retrySettlementCommand = null;
            nextActivityCommand = null;
            GameObject ownedRoot = root;
            root = null;
            surface = null;
            boardRegion = null;
            informationRegion = null;
            actionRegion = null;
            activePanel = null;
            selectedPanel = null;
            rosterPanel = null;
            timelinePanel = null;
            commandViewport = null;
            commandContent = null;
            feedbackLabel = null;
            feedbackScrollRoot = null;
            feedbackScrollViewport = null;
            feedbackScroll = null;
            feedbackScrollbar = null;
            feedbackContentFitter = null;
            feedbackText = null;
            feedbackReceiptText = null;
            feedbackScrollPosition = 1f;
            feedbackOriginalWrapping = TextWrappingModes.NoWrap;
            feedbackWrappingOverridden = false;
            activeLabel = null;
            selectedLabel = null;
            rosterLabel = null;
            timelineLabel = null;
            rootTimelineWrapping = false;
            originalTimelineWrapping =
                TextWrappingModes.NoWrap;
            elementWrapping = false;
            rosterOriginalWrapping =
                TextWrappingModes.NoWrap;
            resultPanel = null;
            hasAppliedLayout = false;
            hasVisualLayout = false;
            visualDirty = true;
            visualScale = -1f;
            visualFeedback = null;
            facingLayoutScale = -1f;
            if (ownedRoot == null)
            {
                return;
            }

            ownedRoot.SetActive(false);
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(ownedRoot);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(ownedRoot);
            }
        }

        /// <summary>
        /// One pooled footer button. Its object, button and label stay fixed, while ConfigureSlot
        /// rewrites its Kind and AbilityId for each use.
        /// </summary>
        private sealed class CommandButtonSlot
        {
            internal readonly RectTransform Rect;
            internal readonly GreyboxTurnButton Button;
            internal readonly TextMeshProUGUI Label;
            internal CommandKind Kind;
            internal string AbilityId;

            internal CommandButtonSlot(
                RectTransform rect,
                GreyboxTurnButton button,
                TextMeshProUGUI label)
            {
                Rect = rect;
                Button = button;
                Label = label;
            }
        }

        /// <summary>
        /// Command held by a slot. Ability is the only kind that also uses the slot's AbilityId.
        /// </summary>
        private enum CommandKind
        {
            Move,
            Attack,
            Skills,
            EndTurn,
            Confirm,
            Cancel,
            Ability,
        }
    }
}
