/*
 * Builds and lays out a Unity UI battle panel for a client presentation feed, in three variants:
 * an interactive panel that reports intents through a caller callback, a read-only panel, and a
 * command HUD bound to an authenticated frame from an owner object. CreateD1 checks that it runs
 * on Unity's main context and that the frame is current, and resolves a display name and portrait
 * for every frame binding. It then builds a base panel and moves that panel's commands, facing
 * buttons, end button and status, target and feedback texts into a dock under the given slot
 * before presenting the frame. LayoutD1Dock places the dock's pieces from the dock's current size,
 * switches to a narrow arrangement below 760 units of width, and lays the skill rows out as a
 * horizontal strip that can scroll.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.OnlinePve02.Client;
using IxlaLix.Tactics.OnlinePve02;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UiColor = UnityEngine.Color;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    [DisallowMultipleComponent]
    public sealed partial class F02ClientBattlePanel : MonoBehaviour, IDisposable
    {
        /// <summary>
        /// Callback delegates with the same shapes as the onIntent and onApplied parameters of
        /// Create.
        /// </summary>
        private Action<F02ClientPresentationFeed, Guid, F02Intent> requested;
        private Action<F02ClientPresentationFeed,
            IReadOnlyList<F02Event>> applied;
        private F02ParseBudget budget;
        private F02ClientPresentationFeed current;
        private RectTransform unitArea;
        private RectTransform skillArea;
        private RectTransform commands;
        private RectTransform readoutViewport;
        private RectTransform readoutContent;
        private RectTransform skillContent;
        private TMP_Text disclaimer;
        private TMP_FontAsset panelFont;
        private Material ownedFontMaterial;
        private GameObject ownedRoot;
        private ScrollRect readoutScroll;
        private ScrollRect skillScroll;
        private RectMask2D panelMask;
        private RectMask2D readoutMask;
        private RectMask2D skillMask;
        private Image readoutHit;
        private Image skillHit;
        private bool applyingLayout;
        private bool compactLayout;
        private bool constructionStartedActive;
        private int renderEpoch;
        private int layoutEpoch;
        private F02ClientPresentationFeed layoutHead;
        private string layoutTargetText;
        private string layoutFeedbackText;
        private TMP_Text status;
        private TMP_Text targetText;
        private TMP_Text eventText;
        private TMP_Text feedback;
        private TMP_InputField xInput;
        private TMP_InputField zInput;
        private Button move;
        private Button attack;
        private Button end;
        private Guid? target;
        private Facing chosenFacing;
        private int eventLines;
        private bool initialized;
        private bool disposed;
        private bool d1ReadOnly;
        private bool d1Interactive;
        private bool d1MovementFeedbackBusy;
        private CrossroadsD1GoogleStartObservation d1Owner;
        private CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame d1Frame;
        private RectTransform d1Dock;
        private RectTransform d1Compass;
        private TMP_Text d1DirectionStatus;
        private Vector2 d1DockLayoutSize;
        private Dictionary<Guid, string> d1Names;
        private Dictionary<Guid, Sprite> d1Portraits;
        private Guid? d1Inspected;
        private RectTransform d1Details;
        private TMP_Text d1DetailText;
        private TMP_Text d1DetailName;
        private TMP_Text d1DetailState;
        private TMP_Text d1DetailVitals;
        private TMP_Text d1ActionsTitle;
        private Image d1DetailPortrait;
        private bool d1Showing;
        /// <summary>
        /// Managed thread id recorded by CreateD1 on the thread that built the HUD.
        /// </summary>
        private int d1Thread;
        private RectTransform d1Result;
        private Guid d1AdditionalRewardBattle;
        private string d1AdditionalRewardText;
        private TMP_Text d1ResultTitle;
        private TMP_Text d1ResultReward;
        private TMP_Text d1ResultUnits;
        private TMP_Text d1ResultEquipmentNote;
        private TMP_Text d1ResultGoldState;
        private RectTransform d1ResultCard;
        private Button d1ResultBack;
        private Button d1ResultRecover;
        private Button d1ResultEquipment;
        private Action<Guid> d1VictoryEquipment;
        private Action d1ResultReturn;
        private bool d1ResultLeaving;
        private Button d1AutoButton;
        private bool d1AutoOn;
        private bool d1AutoLoading;
        private bool d1AutoDispatch;
        private bool d1AutoLocked;
        private string d1AutoNote;
        private CancellationTokenSource d1AutoRead;
        private float d1AutoNextAction;
        private int d1AutoCommands;
        private Func<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame,
            F02Intent, Task> d1Confirm;
        private Func<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame,
            Task> d1Recover;
        private Func<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame,
            bool> d1CanRecover;
        private CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame d1DraftFrame;
        private CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame d1MoveSelection;
        private F02Intent d1Draft;
        private Button d1ConfirmButton;
        private Button d1CancelButton;
        private Button d1RecoverButton;
        private Button d1CameraButton;
        private Button d1ResetCameraButton;
        private Action<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame>
            d1ToggleCamera;
        private Action<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame>
            d1ResetCamera;
        private Action<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame,
            Guid> d1FocusCamera;
        private bool d1CameraOverview;
        private bool d1ClickBusy;
        private Func<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame,
            CombatState> d1KitReadQuery;
        private string d1TargetingAbility;
        private Func<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame,
            string, F02ClientWorldView.AbilityPreview> d1TargetPreview;
        private CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame d1KitTextFrame;
        private CombatState d1KitTextState;

        public F02ClientPresentationFeed CurrentFeed => current;
        public TMP_Text StatusText => status;
        public TMP_Text EventText => eventText;
        public TMP_Text FeedbackText => feedback;
        public TMP_Text TargetText => targetText;
        public TMP_InputField MoveXInput => xInput;
        public TMP_InputField MoveZInput => zInput;
        public Button MoveButton => move;
        public Button AttackButton => attack;
        public Button EndTurnButton => end;
        /// <summary>
        /// Each read wraps the live dictionary in a new ReadOnlyDictionary, so callers see later
        /// changes but cannot add or remove buttons through it.
        /// </summary>
        public IReadOnlyDictionary<Guid, Button> UnitButtons =>
            new ReadOnlyDictionary<Guid, Button>(units);
        public IReadOnlyDictionary<string, Button> SkillButtons =>
            new ReadOnlyDictionary<string, Button>(skills);
        /// <summary>
        /// Read-only view over the live facing button list.
        /// </summary>
        public IReadOnlyList<Button> FacingButtons => facings.AsReadOnly();
        public Facing SelectedFacing => chosenFacing;

        /// <summary>
        /// onIntent is required and throws when null; onApplied is optional.
        /// </summary>
        public static F02ClientBattlePanel Create(RectTransform parent,
            F02ParseBudget budget, int maximumVisibleEventLines,
            Action<F02ClientPresentationFeed, Guid, F02Intent> onIntent,
            Action<F02ClientPresentationFeed,
                IReadOnlyList<F02Event>> onApplied = null)
        {
            if (onIntent == null)
                throw new ArgumentNullException(nameof(onIntent));
            return CreatePanel(parent, budget, maximumVisibleEventLines,
                onIntent, onApplied);
        }

        /// <summary>
        /// Read-only panels get one visible event line and no callbacks.
        /// </summary>
        internal static F02ClientBattlePanel CreateReadOnly(RectTransform parent,
            F02ParseBudget budget) => CreatePanel(parent, budget, 1, null, null);

        /// <summary>
        /// Yields the frame only while it is showing, the panel is not disposed, the component is
        /// active and enabled, and the owner still reports this frame as current; otherwise null.
        /// </summary>
        internal CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame
            CurrentD1Frame => d1Showing && !disposed && isActiveAndEnabled &&
                d1Owner.IsCurrentAuthenticatedPresentationFrame(d1Frame)
                    ? d1Frame : null;

        internal static F02ClientBattlePanel CreateD1(RectTransform parent,
            RectTransform dockSlot, F02ParseBudget budget,
            CrossroadsD1GoogleStartObservation owner,
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame,
            CrossroadsD1VerifiedContent content)
        {
            // Compares the context's type name, so calls from a thread pool thread or a host
            // without Unity's synchronization context throw before any UI is built.
            if (SynchronizationContext.Current?.GetType().FullName !=
                "UnityEngine.UnitySynchronizationContext")
                throw new InvalidOperationException(
                    "Create the Crossroads HUD on the Unity main context.");
            if (owner == null)
                throw new ArgumentNullException(nameof(owner));
            if (content == null)
                throw new ArgumentNullException(nameof(content));
            // A stale frame is rejected before names, portraits or UI objects are created.
            if (!owner.IsCurrentAuthenticatedPresentationFrame(frame))
                throw new InvalidOperationException(
                    "The Crossroads HUD frame is no longer current.");

            // ToArray enumerates the resolved presentation once. Below, Item1 is matched against
            // kernel unit ids, Item2 is the portrait lookup key and Item3 is the verified name.
            var presentation = owner.ResolvePublicPresentation(
                frame, content).ToArray();
            // Ordinal keys; a duplicate Item1 makes ToDictionary throw.
            var identities = presentation.ToDictionary(item => item.Item1,
                item => item.Item3, StringComparer.Ordinal);
            // Resources.Load returns null when no such asset exists, which becomes an exception
            // here.
            var catalog = Resources.Load<BattlePortraitCatalog>("BattlePortraits") ??
                throw new InvalidOperationException("The battle portrait catalog is missing.");
            var portraitIndex = catalog.CreateIndex();
            // Portraits are keyed by entity id. Single throws when a binding's kernel unit id
            // matches no presentation entry or several, and a key missing from the portrait index
            // throws with that key in the message.
            var portraits = frame.Bindings.ToDictionary(
                binding => binding.EntityId,
                binding =>
                {
                    var entry = presentation.Single(item =>
                        item.Item1 == binding.KernelUnitId);
                    if (!portraitIndex.TryGetValue(entry.Item2, out var sprite))
                        throw new InvalidOperationException(
                            "Battle portrait missing: " + entry.Item2);
                    return sprite;
                });
            // Maps captured kernel actor ids to definition ids; duplicate actor ids throw.
            var capturedDefinitions = frame.CapturedUnits.ToDictionary(
                unit => unit.KernelActorId, unit => unit.DefinitionId,
                StringComparer.Ordinal);
            var names = frame.Bindings.ToDictionary(binding => binding.EntityId,
                binding =>
                {
                    // Units absent from the captured list leave definition null, so D1DisplayName
                    // falls back to the verified name for them.
                    capturedDefinitions.TryGetValue(
                        binding.KernelUnitId, out var definition);
                    return D1DisplayName(
                        binding.Team, definition, identities[binding.KernelUnitId]);
                });
            // The base panel gets no callbacks. If any later step throws, the catch disposes the
            // partly built panel and rethrows, so no half-built HUD is left behind.
            var result = CreatePanel(parent, budget, 1, null, null);
            try
            {
                result.d1Thread = Thread.CurrentThread.ManagedThreadId;
                // The HUD is marked read-only, and the base panel's command area, facing buttons,
                // end button and text lines are hidden before the first presentation.
                result.d1ReadOnly = true;
                result.d1Owner = owner;
                result.d1Names = names;
                result.d1Portraits = portraits;
                result.CreateD1Dock(dockSlot);
                result.commands.gameObject.SetActive(false);
                foreach (var facing in result.facings)
                    facing.gameObject.SetActive(false);
                result.end.gameObject.SetActive(false);
                result.targetText.gameObject.SetActive(false);
                result.feedback.gameObject.SetActive(false);
                result.eventText.gameObject.SetActive(false);
                result.PresentD1(null, frame);
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Player units map known definition ids to fixed labels; units of any other team map known
        /// verified names. Anything unmatched, including a null definition id, returns verifiedName
        /// unchanged. For example, an enemy whose verified name is "Mage — Alpha kit" is shown as
        /// "Mago".
        /// </summary>
        private static string D1DisplayName(CombatTeam team,
            string definitionId, string verifiedName)
        {
            if (team == CombatTeam.Player) return definitionId switch
            {
                "character.alpha.knight.fire" => "Cavaleiro das Brasas",
                "character.alpha.archer.fire" => "Arqueiro Rubro",
                "character.alpha.mage.fire" => "Mago Escarlate",
                "character.alpha.priest.fire" => "Sacerdote das Chamas",
                "character.alpha.wolf.fire" => "Lobo Vulcânico",
                _ => verifiedName
            };
            return verifiedName switch
            {
                "Knight — Alpha kit" => "Cavaleiro",
                "Archer — Alpha kit" => "Arqueiro",
                "Mage — Alpha kit" => "Mago",
                "Priest — Alpha kit" => "Sacerdote",
                "Lobo — Alpha kit" => "Lobo",
                _ => verifiedName
            };
        }

        /// <summary>
        /// Builds the dock under the slot and moves the base panel's controls and texts into it.
        /// Reparenting uses worldPositionStays false, so every moved element keeps its local
        /// anchors, which LayoutD1Dock later sets.
        /// </summary>
        private void CreateD1Dock(RectTransform slot)
        {
            if (slot == null) throw new ArgumentNullException(nameof(slot));
            // The dock fills its slot, and its plate takes raycasts, so clicks on empty dock space
            // stop at the dock.
            d1Dock = Rect(slot, "Crossroads Command Dock", 0, 0, 1, 1);
            var dockPlate = FantasyUiTheme.AddPanel(
                d1Dock, FantasyUiTheme.Midnight);
            dockPlate.raycastTarget = true;
            FantasyUiTheme.AddOutline(
                dockPlate, FantasyUiTheme.GoldDark, 2f);
            // The dock starts inactive.
            d1Dock.gameObject.SetActive(false);
            commands.SetParent(d1Dock, false);
            d1Compass = Rect(d1Dock, "Crossroads Direction Compass",
                0, 0, 0.4f, 1);
            var compassPlate = FantasyUiTheme.AddPanel(
                d1Compass, FantasyUiTheme.DeepBlue);
            compassPlate.raycastTarget = false;
            FantasyUiTheme.AddOutline(
                compassPlate, FantasyUiTheme.GoldDark, 2f);
            var compassTitle = Label(Rect(
                d1Compass, "Compass Title", 0, 0.77f, 1, 1),
                "Direção ao encerrar turno", 14);
            compassTitle.color = FantasyUiTheme.Gold;
            var readoutBox = Rect(d1Compass, "Compass Readout", 0.54f, 0.07f, 1, 0.75f);
            readoutBox.offsetMin = Vector2.one;
            readoutBox.offsetMax = -Vector2.one;
            d1DirectionStatus = Label(readoutBox, "", 12);
            d1DirectionStatus.alignment = TextAlignmentOptions.Left;
            // Facing buttons move into the compass area, and the end button moves to the dock
            // root.
            foreach (var facing in facings)
                facing.transform.SetParent(d1Compass, false);
            end.transform.SetParent(d1Dock, false);
            status.color = FantasyUiTheme.Gold;
            status.fontStyle = FontStyles.Bold;
            d1Details = Rect(
                d1Dock, "Selected Unit Details", 0, 0, 0.3f, 1);
            var detailPlate = FantasyUiTheme.AddPanel(d1Details,
                new Color32(19, 43, 55, 255));
            detailPlate.raycastTarget = false;
            TacticalUiDecoration.Add(d1Details, "Selected unit frame",
                TacticalUiSymbol.Plate, UiColor.white, false);
            d1DetailPortrait = Rect(d1Details, "Selected Unit Portrait",
                0.04f, 0.46f, 0.27f, 0.94f).gameObject.AddComponent<Image>();
            d1DetailPortrait.preserveAspect = true;
            d1DetailPortrait.raycastTarget = false;
            d1DetailState = Label(Rect(d1Details,
                "Selected Unit State", 0.31f, 0.79f, 0.96f, 0.96f), "", 11);
            d1DetailState.color = FantasyUiTheme.Gold;
            d1DetailState.fontStyle = FontStyles.Bold;
            d1DetailName = Label(
                Rect(d1Details, "Selected Unit Name",
                    0.31f, 0.57f, 0.96f, 0.79f), "", 16);
            d1DetailName.fontStyle = FontStyles.Bold;
            d1DetailName.enableAutoSizing = true;
            d1DetailName.fontSizeMin = 12;
            d1DetailName.fontSizeMax = 16;
            d1DetailVitals = Label(Rect(d1Details,
                "Selected Unit Vitals", 0.31f, 0.42f, 0.96f, 0.56f), "", 12);
            d1DetailVitals.color = FantasyUiTheme.Cyan;
            d1DetailText = Label(Rect(d1Details, "Selected Unit Information",
                0.05f, 0.24f, 0.95f, 0.4f), "", 12);
            // Detail, status, target and feedback texts use no wrapping with an ellipsis, so each
            // stays on one line inside its fixed box.
            d1DetailText.textWrappingMode = TextWrappingModes.NoWrap;
            d1DetailText.overflowMode = TextOverflowModes.Ellipsis;
            // The parents of these labels are moved, not the labels themselves, so each label
            // stays inside its own box.
            status.transform.parent.SetParent(d1Dock, false);
            targetText.transform.parent.SetParent(d1Dock, false);
            feedback.transform.parent.SetParent(d1Dock, false);
            status.fontSize = 15;
            status.textWrappingMode = TextWrappingModes.NoWrap;
            status.overflowMode = TextOverflowModes.Ellipsis;
            targetText.fontSize = 12;
            feedback.fontSize = 13;
            targetText.textWrappingMode = TextWrappingModes.NoWrap;
            targetText.overflowMode = TextOverflowModes.Ellipsis;
            feedback.textWrappingMode = TextWrappingModes.NoWrap;
            feedback.overflowMode = TextOverflowModes.Ellipsis;
            d1ActionsTitle = Label(
                Rect(d1Dock, "Action Group Title",
                    0.32f, 0.80f, 1, 0.98f), "AÇÕES", 12);
            d1ActionsTitle.color = FantasyUiTheme.Gold;
            // The actions title starts hidden.
            d1ActionsTitle.gameObject.SetActive(false);
            // Unity UI draws later siblings on top, so the compass is drawn above the other dock
            // children.
            d1Compass.transform.SetAsLastSibling();
        }

        /// <summary>
        /// True only when this live panel's dock is a direct child of the given slot.
        /// </summary>
        internal bool HasD1Dock(RectTransform slot) =>
            !disposed && slot != null && d1Dock != null &&
            d1Dock.parent == slot;

        /// <summary>
        /// Runs the full layout again only when an interactive dock's size differs from the size
        /// recorded at the last layout, so calling it repeatedly costs little.
        /// </summary>
        internal void RefreshD1DockLayout()
        {
            if (d1Interactive && d1Dock != null &&
                d1DockLayoutSize != d1Dock.rect.size)
                ApplyResponsiveLayout();
        }

        /// <summary>
        /// Returns true at once when there is no dock or it is not interactive. Otherwise any
        /// placement helper that returns false stops the layout and returns false, and the final
        /// result comes from LayoutAlive.
        /// </summary>
        private bool LayoutD1Dock(bool changed)
        {
            if (d1Dock == null || !d1Interactive) return true;
            // Records the size that RefreshD1DockLayout compares against.
            d1DockLayoutSize = d1Dock.rect.size;
            var mobile = d1DockLayoutSize.x < 760f;
            // The compass fraction is 240 units of the dock width, clamped to between 0.2 and
            // 0.29. At width 1000 it is 0.24, so left is 0.258; at 800, 0.3 clamps to 0.29; at
            // 1300, about 0.185 clamps to 0.2. In the narrow layout it is 0, so left is 0.018.
            var compassWidth = mobile ? 0f : Mathf.Clamp(
                240f / d1DockLayoutSize.x, 0.200f, 0.290f);
            var left = compassWidth + 0.018f;
            // In the narrow layout, details and compass get fixed widths of 0.29 and 0.4, and the
            // details are hidden further down.
            if (!Normal(d1Details, 0, 0.03f, mobile ? 0.290f : compassWidth, 0.97f, 3)) return false;
            if (!Normal(d1Compass, 0f, 0.03f,
                    mobile ? 0.400f : compassWidth, 0.97f, 3) ||
                !LayoutD1Compass()) return false;
            if (!Normal(Box(status), left, 0.81f, 0.77f, 0.98f, 1) ||
                !Normal(Box(targetText), left, 0.68f, 0.77f, 0.81f, 1) ||
                !Normal(Box(feedback), left, 0.01f, 0.985f, 0.12f, 1) ||
                !Normal(Box(d1ActionsTitle), left, 0.64f, 0.48f, 0.68f, 1) ||
                !Normal(commands, left, 0.37f, 0.985f, 0.63f, 0) ||
                !NormalControl(attack, 0, 0, 0.255f, 1)) return false;
            if (!Normal(skillArea, 0.265f, 0, 1, 1, 3)) return false;
            // A null draft gives a null Kind, so direct is true only for an EndTurn draft in the
            // narrow layout. In that case the confirm button starts at 0.42 instead of at left.
            var direct = mobile && d1Draft?.Kind == "EndTurn";
            if (!NormalControl(end, left, 0.12f,
                    left + (1 - left) * 0.42f, 0.35f)) return false;
            if (!NormalControl(d1ConfirmButton, direct ? 0.42f : left,
                    0.12f, 0.730f, 0.35f) ||
                !NormalControl(d1CancelButton, 0.745f, 0.12f, 0.985f, 0.35f) ||
                !NormalControl(d1RecoverButton, left, 0.12f, 0.985f, 0.35f) ||
                !NormalControl(d1CameraButton, 0.79f, 0.79f, 0.885f, 0.97f) ||
                !NormalControl(d1ResetCameraButton, 0.895f, 0.79f, 0.985f,
                    0.97f) ||
                !NormalControl(d1AutoButton, 0.05f, 0.025f, 0.95f, 0.25f))
                return false;
            // The details block is hidden in the narrow layout and while an EndTurn draft is
            // pending.
            d1Details.gameObject.SetActive(!mobile && d1Draft?.Kind != "EndTurn");
            // The auto button's anchors are set above, before it is reparented. In the wide layout
            // it moves into the details block and keeps those anchors relative to that block. In
            // the narrow layout it moves to the dock and is placed again.
            if (mobile)
            {
                d1AutoButton.transform.SetParent(d1Dock, false);
                if (!NormalControl(d1AutoButton, 0.780f, 0.620f, 0.985f, 0.800f))
                    return false;
            }
            else d1AutoButton.transform.SetParent(d1Details, false);
            // The skill strip width is the dock width times (0.985 - left) times 0.735, minus 6,
            // and never below 1. At a width of 1000 with left 0.258, that is 1000 × 0.727 × 0.735
            // - 6 ≈ 528.3.
            var availableWidth = Mathf.Max(1, d1DockLayoutSize.x *
                (0.985f - left) * 0.735f - 6);
            var rowHeight = Mathf.Max(1, d1DockLayoutSize.y * 0.26f - 6);
            // With no rows, one full-width row is used. Otherwise the width is shared equally but
            // each row is at least 132: with five rows, 528.3 / 5 ≈ 105.7 rises to 132, so the
            // content is 660 wide.
            var rowWidth = skillRows.Count == 0
                ? availableWidth
                : Mathf.Max(132, availableWidth / skillRows.Count);
            var contentWidth = Mathf.Max(availableWidth,
                skillRows.Count * rowWidth);
            // A changed layout resets the scroll to the start. Otherwise the current offset is
            // clamped to between (available - content) and 0, about -131.7 to 0 in the example
            // above, so shrinking content cannot leave blank space.
            var scrollLeft = changed ? 0 : Mathf.Clamp(skillContent.offsetMin.x,
                availableWidth - contentWidth, 0);
            if (!Place(skillContent, scrollLeft, 0, contentWidth, rowHeight))
                return false;
            // Row i starts at i × rowWidth and is 6 units narrower than its slot, which leaves a
            // gap between rows.
            for (var index = 0; index < skillRows.Count; index++)
                if (!Place(skillRows[index], index * rowWidth, 0,
                        rowWidth - 6, rowHeight)) return false;
            return LayoutAlive();
        }
    }
}
