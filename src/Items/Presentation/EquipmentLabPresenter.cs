/*
 * Builds and drives a runtime uGUI equipment workspace for the Home scene. It owns a developer lab
 * screen, a units screen and an inventory screen, and all of them read from and write to the live
 * application session that ApplicationRoot hands out. Initialization runs once, then one Open
 * method shows one screen at a time. Every user action changes the selection, the filter or the
 * session and then calls Refresh, which rebuilds snapshots and re-renders whichever screens are
 * open. Callbacks passed to the screen views capture the session, the selection and render-version
 * counters so that clicks from an outdated render are dropped. Test loot goes into a reward modal
 * and reaches the session only when the player accepts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.SceneNavigation;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Items.Presentation
{
    /// <summary>
    /// Single presenter component that builds its UI under the Home canvas it is given. It keeps
    /// the selection, filter, favorite and lock state for the lab, units and inventory screens, and
    /// removes everything it created when it is destroyed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EquipmentLabPresenter : MonoBehaviour
    {
        /// <summary>
        /// Theme colours are copied into static fields once when the class is first used, so the
        /// rest of the code can refer to them by short names.
        /// </summary>
        private static readonly Color Charcoal = EquipmentUiTheme.Charcoal;
        private static readonly Color Brown = EquipmentUiTheme.Brown;
        private static readonly Color Purple = EquipmentUiTheme.Purple;
        private static readonly Color Gold = EquipmentUiTheme.Gold;
        private static readonly Color Ivory = EquipmentUiTheme.Ivory;
        private static readonly Color Cyan = EquipmentUiTheme.Cyan;
        private static readonly Color Positive = EquipmentUiTheme.Positive;
        private static readonly Color Negative = EquipmentUiTheme.Negative;

        /// <summary>
        /// Records where the inventory screen was opened from, so that BackFromInventory returns
        /// either to the units screen or all the way to Home.
        /// </summary>
        private enum InventoryEntrySource { Home, Units }

        /// <summary>
        /// Authoring asset with definitions, sets, icons and loot tables. InitializeInternal
        /// refuses to run without it and validates it before building any UI.
        /// </summary>
        [SerializeField]
        private EquipmentContentAsset content;

        /// <summary>
        /// Live session this presenter reads from and mutates. It is set at initialization and
        /// replaced only by RebindSession, and it is compared by reference to detect staleness.
        /// </summary>
        private M3ApplicationSession session;
        private M1SceneNavigation navigation;
        private RectTransform homeCanvas;
        private GameObject openButtonObject;
        private GameObject unitsButtonObject;
        private GameObject inventoryButtonObject;
        private GameObject labRoot;
        private UnitsScreenView unitsScreen;
        private InventoryScreenView inventoryScreen;
        private RectTransform labViewport;
        private RectTransform bodyContent;
        private RectTransform mainRegion;
        private Transform unitContent;
        private Transform slotContent;
        private Transform detailPanel;
        private Transform detailContent;
        private Transform inventoryPanel;
        private RectTransform inventoryToolbar;
        private Transform inventoryContent;
        /// <summary>
        /// Toolbar buttons in creation order. LayoutToolbarWide and LayoutToolbarNarrow position
        /// them by their index in this list, so the order fixes their placement on screen.
        /// </summary>
        private readonly List<RectTransform> inventoryToolbarButtons = new List<RectTransform>();
        private TextMeshProUGUI slotFilterLabel;
        private TextMeshProUGUI rarityFilterLabel;
        private TextMeshProUGUI setFilterLabel;
        private TextMeshProUGUI equippedFilterLabel;
        private TextMeshProUGUI sortLabel;
        private Button itemActionButton;
        private TextMeshProUGUI itemActionLabel;
        private GameObject rewardModal;
        private RectTransform rewardCard;
        private Image rewardCardImage;
        private Outline rewardCardOutline;
        private Transform rewardContent;
        /// <summary>
        /// Unit whose equipment is shown. Refresh and RebindSession reset it to the first roster
        /// unit whenever it is no longer in the roster.
        /// </summary>
        private OwnedUnitId selectedUnitId;
        /// <summary>
        /// Item shown in the detail view and targeted by equip actions. Null means nothing is
        /// selected, and that case disables applying.
        /// </summary>
        private OwnedEquipmentId? selectedItemId;
        /// <summary>
        /// Current inventory filter. OpenEquipmentSlot temporarily replaces it with a slot-only
        /// filter, and inventoryReturnFilter holds the previous value so it can be restored.
        /// </summary>
        private EquipmentLabFilter filter = EquipmentLabFilter.All;
        private EquipmentLabSort sort;
        /// <summary>
        /// Favorite and lock marks live only in memory, as the "NOT SAVED" notice says. The first
        /// RebindSession overload clears them and the second prunes them to items still in the
        /// inventory.
        /// </summary>
        private readonly HashSet<OwnedEquipmentId> favorites = new HashSet<OwnedEquipmentId>();
        private readonly HashSet<OwnedEquipmentId> locks = new HashSet<OwnedEquipmentId>();
        /// <summary>
        /// Rolled test loot waiting for Accept or Discard. While it is non-null, CanChangeTeam
        /// refuses team edits.
        /// </summary>
        private OwnedEquipment pendingReward;
        /// <summary>
        /// Counter used both in generated reward ids and in the loot seed. It starts at 1 and only
        /// ever increases.
        /// </summary>
        private int rewardOrdinal = 1;
        /// <summary>
        /// Last team command outcome, shown on the units screen instead of the default hint when it
        /// is non-empty.
        /// </summary>
        private string teamStatus = string.Empty;
        /// <summary>
        /// Message from the last rejected equip or unequip. It is cleared whenever the inspected
        /// item, unit or screen changes.
        /// </summary>
        private string equipmentActionFeedback = string.Empty;
        private bool initialized;
        private bool narrow;
        /// <summary>
        /// Re-entrancy guard for ApplyResponsiveLayout, whose forced layout rebuilds can raise
        /// dimension-change callbacks.
        /// </summary>
        private bool applyingLayout;
        private InventoryEntrySource inventoryEntrySource;
        private Action<bool> setShellVisible;
        private Action openActivitySelectFromUnits;
        /// <summary>
        /// Generation counters for callbacks handed to the views. Each render or context change
        /// increments them, and a callback whose captured value differs from the current one is
        /// ignored.
        /// </summary>
        private long teamRenderVersion;
        private long inventoryRenderVersion;
        /// <summary>
        /// Equipment slot the units screen opened in the inventory. It is passed back to the units
        /// view on refresh and cleared by ClearEquipmentInspection.
        /// </summary>
        private EquipmentSlot? inspectedEquipmentSlot;
        /// <summary>
        /// Filter that was active before OpenEquipmentSlot narrowed it. Only the first narrowing
        /// saves it, so several slot inspections in a row still restore the original filter.
        /// </summary>
        private EquipmentLabFilter? inventoryReturnFilter;
        /// <summary>
        /// Puts back the filter saved by OpenEquipmentSlot and forgets it. It does nothing when no
        /// slot-narrowed filter is active.
        /// </summary>
        private void RestoreInventoryFilter()
        {
            if (!inventoryReturnFilter.HasValue) return;
            filter = inventoryReturnFilter.Value;
            inventoryReturnFilter = null;
        }

        /// <summary>
        /// Ends any slot inspection. It restores the filter, invalidates outstanding inventory
        /// callbacks by bumping their generation, and drops the inspected slot and the action
        /// feedback.
        /// </summary>
        private void ClearEquipmentInspection()
        {
            RestoreInventoryFilter();
            inventoryRenderVersion++;
            inspectedEquipmentSlot = null;
            equipmentActionFeedback = string.Empty;
        }

        /// <summary>
        /// The lab counts as open only while its root object is active. Before initialization all
        /// three Is...Open flags are false, because the views and root do not exist yet.
        /// </summary>
        public bool IsOpen => labRoot != null && labRoot.activeSelf;
        public bool IsUnitsOpen => unitsScreen != null && unitsScreen.IsOpen;
        public bool IsInventoryOpen => inventoryScreen != null && inventoryScreen.IsOpen;
        public EquipmentContentAsset Content => content;
        public OwnedUnitId SelectedUnitId => selectedUnitId;
        public string TeamStatus => teamStatus;
        public OwnedEquipment PendingReward => pendingReward;
        public int FavoriteCount => favorites.Count;
        public int LockedCount => locks.Count;
        /// <summary>
        /// False before initialization. After that it reflects the last width and height decision
        /// made by ApplyResponsiveLayout.
        /// </summary>
        public bool IsWideLayout => initialized && !narrow;

        /// <summary>
        /// Builds a team snapshot for a battle without touching the presenter's filter or sort. It
        /// returns false with a player-facing message if the presenter, the session or the roster
        /// is not usable.
        /// </summary>
        public bool TryCaptureBattleTeam(out UnitInventorySnapshot snapshot, out string error)
        {
            snapshot = null;
            error = string.Empty;
            if (!initialized || !isActiveAndEnabled || content == null)
            {
                error = "Units preview is not initialized. Reopen Home.";
                return false;
            }
            if (!ApplicationRoot.TryGetEquipmentLabSession(out M3ApplicationSession currentSession))
            {
                error = "Current application session is unavailable. Reopen Home.";
                return false;
            }
            if (currentSession.Roster.Count == 0)
            {
                error = "Current collection has no owned units.";
                return false;
            }
            // Uses the selected unit if it is still owned, otherwise the first roster unit. For
            // example, after the selected unit is released, the snapshot is built around the
            // roster's first unit.
            var inspected = selectedUnitId.IsValid && currentSession.Roster.Contains(selectedUnitId)
                ? selectedUnitId
                : currentSession.Roster.Units[0].OwnedUnitId;
            try
            {
                // Passes no selected item, the All filter and rarity sort, so the snapshot depends
                // only on the team and ownership, plus the favorite and lock sets.
                snapshot = UnitInventorySnapshot.Create(
                    currentSession, content, inspected, null, EquipmentLabFilter.All,
                    EquipmentLabSort.Rarity, favorites, locks);
                return true;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OverflowException)
            {
                error = "Current team preview is invalid: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Legacy entry point: builds its own Units, Inventory and developer buttons on the Home
        /// canvas and has no shell visibility callback.
        /// </summary>
        public void Initialize(RectTransform canvas, M1SceneNavigation sceneNavigation)
        {
            InitializeInternal(canvas, sceneNavigation, true, null, null);
        }

        /// <summary>
        /// Home-shell entry point. The shell's own visibility is toggled through homeVisibility
        /// instead of creating Home buttons, so the callback is mandatory.
        /// </summary>
        public void InitializeForHomeShell(RectTransform canvas, M1SceneNavigation sceneNavigation, Action<bool> homeVisibility)
        {
            if (homeVisibility == null)
            {
                throw new ArgumentNullException(nameof(homeVisibility));
            }

            InitializeInternal(canvas, sceneNavigation, false, homeVisibility, null);
        }

        /// <summary>
        /// Same as the shell overload but also routes Enter Battle on the units screen to an
        /// activity selection callback instead of direct battle entry.
        /// </summary>
        public void InitializeForHomeShell(
            RectTransform canvas,
            M1SceneNavigation sceneNavigation,
            Action<bool> homeVisibility,
            Action activitySelection)
        {
            if (homeVisibility == null) throw new ArgumentNullException(nameof(homeVisibility));
            if (activitySelection == null) throw new ArgumentNullException(nameof(activitySelection));
            InitializeInternal(canvas, sceneNavigation, false, homeVisibility, activitySelection);
        }

        /// <summary>
        /// Full shell setup plus a unit showcase. The delegated initialization must run first,
        /// because it creates unitsScreen, which receives the camera, parent and the catalog loaded
        /// from Resources.
        /// </summary>
        public void InitializeForHomeShell(
            RectTransform canvas,
            M1SceneNavigation sceneNavigation,
            Action<bool> homeVisibility,
            Action activitySelection,
            UnitShowcaseCameraOwner showcaseCamera,
            Transform showcaseParent)
        {
            InitializeForHomeShell(canvas, sceneNavigation, homeVisibility, activitySelection);
            unitsScreen.ConfigureShowcase(
                showcaseCamera, showcaseParent,
                Resources.Load<UnitsShowcaseCatalog>("UnitsShowcaseCatalog"));
        }

        /// <summary>
        /// One-time setup. Every check runs before initialized is set, so a thrown check leaves the
        /// presenter uninitialized and still callable again.
        /// </summary>
        private void InitializeInternal(
            RectTransform canvas,
            M1SceneNavigation sceneNavigation,
            bool createLegacyHomeButtons,
            Action<bool> homeVisibility,
            Action activitySelection)
        {
            if (initialized)
            {
                throw new InvalidOperationException("Equipment Lab was initialized twice.");
            }

            if (canvas == null || sceneNavigation == null)
            {
                throw new ArgumentNullException();
            }

            if (content == null)
            {
                throw new InvalidOperationException("Equipment Lab content is missing. Run Create or Repair Equipment Lab.");
            }

            if (!ApplicationRoot.TryGetEquipmentLabSession(out session))
            {
                throw new InvalidOperationException("Equipment Lab requires the live application session. Enter Home through Boot.");
            }

            // Validates the authoring asset before any UI is built, so incomplete content fails
            // here rather than during a later refresh.
            content.ValidateComplete();
            if (session.Roster.Count == 0)
            {
                throw new InvalidOperationException("Equipment Lab requires at least one owned unit.");
            }

            initialized = true;
            homeCanvas = canvas;
            navigation = sceneNavigation;
            setShellVisible = homeVisibility;
            openActivitySelectFromUnits = activitySelection;
            // The first roster unit is the initial selection. The empty-roster check above
            // guarantees it exists.
            selectedUnitId = session.Roster.Units[0].OwnedUnitId;

            if (createLegacyHomeButtons)
            {
                CreateOpenButton();
            }

            // Builds the lab UI before the two screen views and the reward modal, so the modal,
            // created last under the same canvas, is the last sibling and draws above them.
            CreateLab();
            // The view raises user actions back into presenter methods. The presenter keeps all
            // state and the view only renders what Refresh passes it.
            unitsScreen = new UnitsScreenView(
                homeCanvas,
                Close,
                OpenInventoryFromUnits,
                EnterBattleFromUnits,
                SelectUnit,
                SelectItemFromUnits,
                AssignInspectedUnit,
                SwapTeam);
            // Favorite and lock toggles are wrapped in lambdas that bind the matching set to the
            // shared Toggle method.
            inventoryScreen = new InventoryScreenView(
                homeCanvas,
                BackFromInventory,
                OpenUnits,
                CycleSlotFilter,
                CycleRarityFilter,
                CycleSetFilter,
                CycleEquippedFilter,
                CycleSort,
                GenerateTestLoot,
                SelectItem,
                ApplySelectedItem,
                id => Toggle(favorites, id),
                id => Toggle(locks, id));
            CreateRewardModal();
            // The lab starts hidden. Home buttons are left visible because SetHomeButtons has not
            // yet been called with false.
            labRoot.SetActive(false);
        }

        public void Open()
        {
            if (!initialized)
            {
                throw new InvalidOperationException("Equipment Lab is not initialized.");
            }

            // Opening the lab always ends any slot inspection first, so it starts with the user's
            // own filter rather than a slot-narrowed one.
            ClearEquipmentInspection();
            HideScreens();
            labRoot.SetActive(true);
            SetHomeButtons(false);
            // Refresh must follow SetActive, because Refresh returns early when no screen is open.
            Refresh();
            ApplyResponsiveLayout();
        }

        public void OpenUnits()
        {
            if (!initialized)
            {
                throw new InvalidOperationException("Units screen is not initialized.");
            }

            // Restores the filter but keeps inspectedEquipmentSlot, so the units view can still
            // show which slot was being inspected.
            RestoreInventoryFilter();
            HideScreens();
            unitsScreen.Show();
            SetHomeButtons(false);
            Refresh();
            ApplyResponsiveLayout();
        }

        public void OpenInventory()
        {
            ClearEquipmentInspection();
            // Opening from Home starts fresh and makes Back return to Home.
            inventoryEntrySource = InventoryEntrySource.Home;
            ShowInventory();
        }

        /// <summary>
        /// Full reset onto another session. Selection falls back to the first unit, and the
        /// favorites, locks and pending reward are discarded, because they belonged to the previous
        /// session's items.
        /// </summary>
        public void RebindSession(M3ApplicationSession replacement)
        {
            if (!initialized) throw new InvalidOperationException("Equipment Lab is not initialized.");
            if (replacement == null) throw new ArgumentNullException(nameof(replacement));
            if (replacement.Roster.Count == 0) throw new InvalidOperationException("Equipment Lab requires at least one owned unit.");
            ClearEquipmentInspection();
            teamRenderVersion++;
            session = replacement;
            selectedUnitId = session.Roster.Units[0].OwnedUnitId;
            selectedItemId = null;
            pendingReward = null;
            favorites.Clear();
            locks.Clear();
            if (rewardModal != null) rewardModal.SetActive(false);
            Refresh();
        }

        /// <summary>
        /// Softer rebind that keeps as much context as the new session allows. The preferred unit,
        /// or the current one when none is given, stays selected if it is still owned, and marks
        /// survive for items that still exist.
        /// </summary>
        public void RebindSession(M3ApplicationSession replacement, OwnedUnitId? preferredInspectionId)
        {
            if (!initialized) throw new InvalidOperationException("Equipment Lab is not initialized.");
            if (replacement == null) throw new ArgumentNullException(nameof(replacement));
            if (replacement.Roster.Count == 0) throw new InvalidOperationException("Equipment Lab requires at least one owned unit.");
            OwnedUnitId preferred = preferredInspectionId ?? selectedUnitId;
            // Inspection is kept only when both the session object and the inspected unit stay the
            // same, for example when a team command returns the same session.
            if (!ReferenceEquals(session, replacement) || preferred != selectedUnitId)
            {
                ClearEquipmentInspection();
            }
            teamRenderVersion++;
            session = replacement;
            selectedUnitId = preferred.IsValid && replacement.Roster.Contains(preferred)
                ? preferred : replacement.Roster.Units[0].OwnedUnitId;
            // Drops the selected item only if the new inventory no longer contains it.
            if (selectedItemId.HasValue && !replacement.EquipmentState.Inventory.TryGet(selectedItemId.Value, out _))
                selectedItemId = null;
            pendingReward = null;
            favorites.RemoveWhere(id => !replacement.EquipmentState.Inventory.TryGet(id, out _));
            locks.RemoveWhere(id => !replacement.EquipmentState.Inventory.TryGet(id, out _));
            if (rewardModal != null) rewardModal.SetActive(false);
            Refresh();
        }

        /// <summary>
        /// Entering from the units screen keeps the selected item and any inspected slot, so the
        /// inventory opens focused on what the unit view pointed at.
        /// </summary>
        private void OpenInventoryFromUnits()
        {
            RestoreInventoryFilter();
            inventoryEntrySource = InventoryEntrySource.Units;
            ShowInventory();
        }

        /// <summary>
        /// Shared by all inventory entry points. HideScreens bumps the inventory generation, so any
        /// stale inventory callback is voided before the new render.
        /// </summary>
        private void ShowInventory()
        {
            if (!initialized)
            {
                throw new InvalidOperationException("Inventory screen is not initialized.");
            }

            HideScreens();
            inventoryScreen.Show();
            SetHomeButtons(false);
            Refresh();
            ApplyResponsiveLayout();
        }

        /// <summary>
        /// Returns to Home and invalidates outstanding team callbacks. A pending reward is
        /// discarded rather than kept for later.
        /// </summary>
        public void Close()
        {
            ClearEquipmentInspection();
            HideScreens();
            teamRenderVersion++;
            SetHomeButtons(true);
            inventoryEntrySource = InventoryEntrySource.Home;
            pendingReward = null;
            if (rewardModal != null) rewardModal.SetActive(false);
        }

        private void CreateOpenButton()
        {
            // Battle stays the first Home action; the new pair is appended below.
            if (homeCanvas.Find("Enter Greybox Battle") is RectTransform battleButton)
            {
                battleButton.anchoredPosition = new Vector2(0f, 150f);
            }

            // Home buttons are stacked downward at y 62, -18 and -92, below the battle button that
            // was moved to 150.
            Button unitsButton = CreateButton(homeCanvas, "Units", "UNITS", Gold, new Vector2(520f, 68f), new Vector2(0, 62f));
            unitsButton.onClick.AddListener(OpenUnits);
            unitsButtonObject = unitsButton.gameObject;

            Button inventoryButton = CreateButton(homeCanvas, "Inventory", "INVENTORY", Purple, new Vector2(520f, 68f), new Vector2(0, -18f));
            inventoryButton.onClick.AddListener(OpenInventory);
            inventoryButtonObject = inventoryButton.gameObject;

            Button devButton = CreateButton(homeCanvas, "Equipment Lab", "DEV: EQUIPMENT LAB", Brown, new Vector2(520f, 56f), new Vector2(0, -92f));
            devButton.onClick.AddListener(Open);
            openButtonObject = devButton.gameObject;
        }

        private void CreateLab()
        {
            // Full-canvas root for the lab. Hiding this object hides the whole lab.
            labRoot = CreateRect(homeCanvas, "M4 Equipment Lab", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
            var background = labRoot.AddComponent<Image>();
            background.color = Charcoal;

            // Top bar pinned to the canvas top with a fixed height of 68. The lab viewport below
            // is inset 76 from the top, which is 68 plus an 8 gap.
            RectTransform top = CreateRect(labRoot.transform, "Top Bar", new Vector2(0, 1), Vector2.one, Vector2.zero, new Vector2(0, 68f));
            top.anchorMin = new Vector2(0, 1);
            top.anchorMax = new Vector2(1, 1);
            top.pivot = new Vector2(0.5f, 1);
            top.sizeDelta = new Vector2(0f, 68f);
            top.anchoredPosition = Vector2.zero;
            top.gameObject.AddComponent<Image>().color = Brown;
            EquipmentUiTheme.AddFantasyFrame(top, "Equipment Lab Top Bar Frame", EquipmentUiTheme.GoldDark, false);
            var horizontal = top.gameObject.AddComponent<HorizontalLayoutGroup>();
            horizontal.padding = new RectOffset(16, 16, 10, 10);
            horizontal.spacing = 12f;
            horizontal.childAlignment = TextAnchor.MiddleCenter;
            horizontal.childForceExpandWidth = false;

            Button backButton = CreateButton(top, "Back Home", "BACK / HOME", Purple, new Vector2(142f, 48f), Vector2.zero);
            backButton.onClick.AddListener(Close);
            TextMeshProUGUI title = CreateText(
                top,
                "Equipment Lab Title",
                "EQUIPMENT LAB",
                28f,
                Gold,
                TextAlignmentOptions.Center);
            title.fontStyle = FontStyles.Bold;
            title.characterSpacing = 4f;
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // Fixed warning text. The minimum width keeps it from being squeezed by the flexible
            // title.
            LayoutElement status = CreateText(top, "Test Status", "TEST MODE | NO CURRENCY | NOT A BATTLE REWARD", 16f, Cyan, TextAlignmentOptions.Center).gameObject.AddComponent<LayoutElement>();
            status.preferredWidth = 350f;
            status.minWidth = 310f;
            Button battleButton = CreateButton(top, "Enter Battle", "ENTER BATTLE", Gold, new Vector2(168f, 48f), Vector2.zero);
            battleButton.onClick.AddListener(EnterBattle);

            // Vertically scrolling viewport for everything under the top bar.
            labViewport = CreateRect(labRoot.transform, "Lab Viewport", Vector2.zero, Vector2.one, new Vector2(8f, 8f), new Vector2(-8f, -76f));
            labViewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.05f);
            labViewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            ScrollRect scroll = labViewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;

            // Scroll content anchored to the top. The ContentSizeFitter grows its height to the
            // sections' preferred heights, which gives the scroll view its range.
            bodyContent = CreateRect(labViewport, "Lab Scroll Content", new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
            bodyContent.pivot = new Vector2(0.5f, 1f);
            bodyContent.anchoredPosition = Vector2.zero;
            var sectionLayout = bodyContent.gameObject.AddComponent<VerticalLayoutGroup>();
            sectionLayout.padding = new RectOffset(8, 8, 8, 8);
            sectionLayout.spacing = 10f;
            sectionLayout.childForceExpandHeight = false;
            sectionLayout.childForceExpandWidth = true;
            bodyContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = bodyContent;
            scroll.viewport = labViewport;

            // Has no layout group, so the three panels inside are placed by anchors in
            // SetWidePanel and SetStackedPanel; its own height comes from the LayoutElement that
            // ApplyResponsiveLayout adjusts.
            mainRegion = CreateRect(bodyContent, "Main Region", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            mainRegion.gameObject.AddComponent<LayoutElement>().preferredHeight = 370f;
            unitContent = CreatePanel(mainRegion, "Unit Area", "UNIT", 20f, 220f);
            slotContent = CreatePanel(mainRegion, "Equipment Area", "EQUIPMENT", 34f, 360f);
            detailPanel = CreatePanel(mainRegion, "Item Detail Area", "ITEM DETAIL + COMPARISON", 46f, 480f);
            // These minimum widths replace the 180 default that CreatePanel sets.
            unitContent.GetComponent<LayoutElement>().minWidth = 210f;
            slotContent.GetComponent<LayoutElement>().minWidth = 330f;
            detailPanel.GetComponent<LayoutElement>().minWidth = 420f;
            // Detail rows go into a scroll content inside the detail panel, so RebuildDetail
            // clears that content completely and leaves the panel header alone.
            var detailScroll = CreateVerticalScrollContent(detailPanel, "Detail Scroll View");
            detailContent = detailScroll;

            inventoryPanel = CreatePanel(bodyContent, "Inventory Area", "INVENTORY", 100f, 1000f);
            inventoryPanel.GetComponent<LayoutElement>().preferredHeight = 250f;
            // The toolbar has no layout group; its six buttons are placed by hand by the
            // LayoutToolbar methods using inventoryToolbarButtons.
            inventoryToolbar = CreateRect(inventoryPanel, "Inventory Toolbar", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            inventoryToolbar.gameObject.AddComponent<LayoutElement>().preferredHeight = 48f;
            Button slotButton = CreateButton(inventoryToolbar, "Slot Filter", "SLOT: ALL", Purple, new Vector2(140f, 48f), Vector2.zero);
            inventoryToolbarButtons.Add(slotButton.transform as RectTransform);
            slotFilterLabel = slotButton.GetComponentInChildren<TextMeshProUGUI>();
            slotButton.onClick.AddListener(CycleSlotFilter);
            Button rarityButton = CreateButton(inventoryToolbar, "Rarity Filter", "RARITY: ALL", Purple, new Vector2(150f, 48f), Vector2.zero);
            inventoryToolbarButtons.Add(rarityButton.transform as RectTransform);
            rarityFilterLabel = rarityButton.GetComponentInChildren<TextMeshProUGUI>();
            rarityButton.onClick.AddListener(CycleRarityFilter);
            Button setButton = CreateButton(inventoryToolbar, "Set Filter", "SET: ALL", Purple, new Vector2(140f, 48f), Vector2.zero);
            inventoryToolbarButtons.Add(setButton.transform as RectTransform);
            setFilterLabel = setButton.GetComponentInChildren<TextMeshProUGUI>();
            setButton.onClick.AddListener(CycleSetFilter);
            Button equippedButton = CreateButton(inventoryToolbar, "Equipped Filter", "EQUIPPED: ALL", Purple, new Vector2(160f, 48f), Vector2.zero);
            inventoryToolbarButtons.Add(equippedButton.transform as RectTransform);
            equippedFilterLabel = equippedButton.GetComponentInChildren<TextMeshProUGUI>();
            equippedButton.onClick.AddListener(CycleEquippedFilter);
            Button sortButton = CreateButton(inventoryToolbar, "Cycle Sort", "SORT: RARITY", Purple, new Vector2(150f, 48f), Vector2.zero);
            inventoryToolbarButtons.Add(sortButton.transform as RectTransform);
            sortLabel = sortButton.GetComponentInChildren<TextMeshProUGUI>();
            sortButton.onClick.AddListener(CycleSort);
            Button lootButton = CreateButton(inventoryToolbar, "Generate Test Loot", "GENERATE TEST LOOT", Gold, new Vector2(220f, 48f), Vector2.zero);
            inventoryToolbarButtons.Add(lootButton.transform as RectTransform);
            lootButton.onClick.AddListener(GenerateTestLoot);
            LayoutElement notice = CreateText(inventoryPanel, "Prototype Notice", "FAVORITE / LOCK: PROTOTYPE - NOT SAVED", 13f, Cyan, TextAlignmentOptions.Left).gameObject.AddComponent<LayoutElement>();
            notice.preferredHeight = 18f;
            notice.minHeight = 18f;
            // Horizontal card strip. Cards are anchored at the left edge, and the horizontal
            // ContentSizeFitter widens the content as cards are added so it can scroll sideways.
            RectTransform inventoryViewport = CreateRect(inventoryPanel, "Inventory Scroll View", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            LayoutElement inventoryScrollLayout = inventoryViewport.gameObject.AddComponent<LayoutElement>();
            inventoryScrollLayout.preferredHeight = 118f;
            inventoryScrollLayout.minHeight = 104f;
            inventoryViewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.12f);
            inventoryViewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            ScrollRect inventoryScroll = inventoryViewport.gameObject.AddComponent<ScrollRect>();
            inventoryScroll.horizontal = true;
            inventoryScroll.vertical = false;
            RectTransform cards = CreateRect(inventoryViewport, "Inventory Cards", new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, Vector2.zero);
            cards.pivot = new Vector2(0f, 0.5f);
            var cardsLayout = cards.gameObject.AddComponent<HorizontalLayoutGroup>();
            cardsLayout.padding = new RectOffset(8, 8, 8, 8);
            cardsLayout.spacing = 8f;
            cardsLayout.childForceExpandWidth = false;
            cardsLayout.childForceExpandHeight = true;
            cards.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            inventoryScroll.content = cards;
            inventoryScroll.viewport = inventoryViewport;
            inventoryContent = cards;
        }

        /// <summary>
        /// Creates a titled panel whose header text is always its first child. ClearAfterHeader
        /// depends on that, removing everything from index 1 onward.
        /// </summary>
        private Transform CreatePanel(Transform parent, string name, string heading, float flexibleWidth, float preferredWidth)
        {
            RectTransform panel = CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            panel.gameObject.AddComponent<Image>().color = Brown;
            LayoutElement layout = panel.gameObject.AddComponent<LayoutElement>();
            layout.flexibleWidth = flexibleWidth;
            layout.preferredWidth = preferredWidth;
            layout.minWidth = 180f;
            var vertical = panel.gameObject.AddComponent<VerticalLayoutGroup>();
            vertical.padding = new RectOffset(8, 8, 8, 8);
            vertical.spacing = 5f;
            vertical.childForceExpandHeight = false;
            vertical.childForceExpandWidth = true;
            var text = CreateText(
                panel,
                heading + " Header",
                heading,
                20f,
                Gold,
                TextAlignmentOptions.Left);
            text.fontStyle = FontStyles.Bold;
            text.characterSpacing = 2f;
            text.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
            return panel;
        }

        /// <summary>
        /// Builds a vertical scroll view under the parent and returns its content transform, not
        /// the viewport, so callers add rows straight into the scrolling area.
        /// </summary>
        private static Transform CreateVerticalScrollContent(Transform parent, string name)
        {
            RectTransform viewport = CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            LayoutElement viewportLayout = viewport.gameObject.AddComponent<LayoutElement>();
            viewportLayout.flexibleHeight = 1f;
            viewportLayout.minHeight = 280f;
            viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.08f);
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            RectTransform content = CreateRect(viewport, name + " Content", new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            VerticalLayoutGroup contentLayout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            contentLayout.padding = new RectOffset(8, 8, 6, 6);
            contentLayout.spacing = 5f;
            contentLayout.childControlHeight = true;
            contentLayout.childForceExpandHeight = false;
            contentLayout.childControlWidth = true;
            contentLayout.childForceExpandWidth = true;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = content;
            scroll.viewport = viewport;
            return content;
        }

        /// <summary>
        /// Central re-render. It makes sure the selection is valid, builds one unit snapshot shared
        /// by the units and inventory screens, and rebuilds the lab widgets only when the lab is
        /// open.
        /// </summary>
        private void Refresh()
        {
            // Nothing is rendered while every screen is hidden, so state changed in the meantime
            // appears on the next open.
            if (!IsOpen && !IsUnitsOpen && !IsInventoryOpen)
            {
                return;
            }

            // A selected unit that left the roster, for example after a rebind, falls back to the
            // first unit and ends any inspection tied to it.
            if (!session.Roster.Contains(selectedUnitId))
            {
                ClearEquipmentInspection();
                selectedUnitId = session.Roster.Units[0].OwnedUnitId;
                selectedItemId = null;
            }

            UnitInventorySnapshot inventory = UnitInventorySnapshot.Create(
                session,
                content,
                selectedUnitId,
                selectedItemId,
                filter,
                sort,
                favorites,
                locks);
            if (IsUnitsOpen)
            {
                // Values captured here are checked again when a team or slot callback fires.
                // Pre-incrementing the version makes every earlier units callback stale as soon as
                // this render happens.
                M3ApplicationSession expectedSession = session;
                OwnedUnitId inspected = selectedUnitId;
                long expectedRenderVersion = ++teamRenderVersion;
                bool allowed = CanChangeTeam(out _, out string reason);
                // A blocking reason from CanChangeTeam takes priority. Otherwise the last team
                // status is shown, or the default hint when there has been none.
                string status = allowed
                    ? string.IsNullOrEmpty(teamStatus)
                        ? "Team changes are saved before they affect the next Battle. Equipment stays with its owner."
                        : teamStatus
                    : reason;
                unitsScreen.Refresh(
                    inventory,
                    allowed,
                    status,
                    slot => SubmitTeam(expectedSession, inspected, slot, false, expectedRenderVersion),
                    () => SubmitTeam(expectedSession, inspected, 0, true, expectedRenderVersion),
                    inspectedEquipmentSlot,
                    slot => OpenEquipmentSlot(expectedSession, inspected, expectedRenderVersion, slot));
            }
            if (IsInventoryOpen)
            {
                // The inventory callbacks capture session, receiver, item, mutation revision and
                // generation, and IsCurrentInventory compares all of them before acting.
                M3ApplicationSession renderedSession = session;
                OwnedUnitId receiver = selectedUnitId;
                OwnedEquipmentId? item = selectedItemId;
                // A session without a mutation authority counts as revision 0, both here and in
                // IsCurrentInventory.
                long revision = session.MutationAuthority?.Revision ?? 0L;
                long generation = ++inventoryRenderVersion;
                inventoryScreen.Refresh(
                    inventory,
                    filter,
                    sort,
                    SetFilterText(),
                    equipmentActionFeedback,
                    id => SelectInventoryRecipient(renderedSession, receiver, item, revision, generation, id),
                    () => ApplyInventoryItem(renderedSession, receiver, item, revision, generation));
            }
            if (!IsOpen)
            {
                return;
            }

            // The lab view uses a separate snapshot type built from the same inputs as the unit
            // snapshot above.
            EquipmentLabSnapshot snapshot = EquipmentLabSnapshot.Create(
                session,
                content,
                selectedUnitId,
                selectedItemId,
                filter,
                sort,
                favorites,
                locks);
            RebuildUnits(snapshot);
            RebuildSlots(snapshot);
            RebuildDetail(snapshot);
            RebuildInventory(snapshot);
            // Toolbar labels are rewritten from the current filter, for example "SLOT: WEAPON" or
            // "RARITY: ALL" when the value is unset.
            slotFilterLabel.text = "SLOT: " + (filter.Slot.HasValue ? filter.Slot.Value.ToString().ToUpperInvariant() : "ALL");
            rarityFilterLabel.text = "RARITY: " + (filter.Rarity.HasValue ? filter.Rarity.Value.ToString().ToUpperInvariant() : "ALL");
            setFilterLabel.text = "SET: " + SetFilterText();
            equippedFilterLabel.text = "EQUIPPED: " + filter.Equipped.ToString().ToUpperInvariant();
            sortLabel.text = "SORT: " + sort.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Replaces the unit cards under the panel header with one button per roster unit,
        /// highlighting the selected one in gold.
        /// </summary>
        private void RebuildUnits(EquipmentLabSnapshot snapshot)
        {
            ClearAfterHeader(unitContent);
            foreach (EquipmentLabUnitView unit in snapshot.Units)
            {
                Button button = CreateButton(unitContent, "Unit " + unit.Id.Value, $"{unit.Name}\nLV.{unit.Level}  |  {unit.Family}\n{unit.Element}  |  NATURAL RARITY", unit.Id == selectedUnitId ? Gold : Purple, new Vector2(0, 82f), Vector2.zero);
                // A row of natural-rarity stars pinned to the bottom 18 units of the card, 3 units
                // above the edge.
                RectTransform stars = EquipmentUiTheme.CreateNaturalStarRow(
                    button.transform,
                    "Lab Unit Natural Stars",
                    unit.NaturalStars,
                    13f);
                stars.anchorMin = new Vector2(0f, 0f);
                stars.anchorMax = new Vector2(1f, 0f);
                stars.pivot = new Vector2(0.5f, 0f);
                stars.sizeDelta = new Vector2(0f, 18f);
                stars.anchoredPosition = new Vector2(0f, 3f);
                // The label's bottom offset of 20 keeps its text above the star row.
                TextMeshProUGUI unitLabel = button.GetComponentInChildren<TextMeshProUGUI>();
                ((RectTransform)unitLabel.transform).offsetMin = new Vector2(8f, 20f);
                if (unit.Portrait != null)
                {
                    // The portrait fills the card's left edge from x 4 to 60, so the label is
                    // moved to start at 66 once a portrait is present.
                    RectTransform portraitFrame = CreateRect(button.transform, "Lab Unit Card Portrait", Vector2.zero, Vector2.up, new Vector2(4f, 23f), new Vector2(60f, -4f));
                    var portrait = portraitFrame.gameObject.AddComponent<Image>();
                    portrait.sprite = unit.Portrait;
                    portrait.color = unit.PortraitTint;
                    portrait.preserveAspect = true;
                    portrait.raycastTarget = false;
                    if (unit.ElementIcon != null)
                    {
                        // The element badge covers the top-right third of the portrait, from
                        // anchor 0.66 to 1 on both axes.
                        Image badge = CreateRect(
                            portraitFrame,
                            "Lab Unit Element",
                            new Vector2(0.66f, 0.66f),
                            Vector2.one,
                            Vector2.zero,
                            Vector2.zero).gameObject.AddComponent<Image>();
                        badge.sprite = unit.ElementIcon;
                        badge.preserveAspect = true;
                        badge.raycastTarget = false;
                    }
                    ((RectTransform)unitLabel.transform).offsetMin = new Vector2(66f, 20f);
                }
                // Copied into a local so each click handler selects its own unit rather than the
                // loop variable.
                OwnedUnitId captured = unit.Id;
                button.onClick.AddListener(() =>
                {
                    selectedUnitId = captured;
                    selectedItemId = null;
                    Refresh();
                });
            }

            // A larger portrait of the selected unit is appended after all the cards.
            if (snapshot.SelectedUnit.Portrait != null)
            {
                var portrait = new GameObject("Selected Unit Portrait", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                portrait.transform.SetParent(unitContent, false);
                portrait.GetComponent<Image>().sprite = snapshot.SelectedUnit.Portrait;
                portrait.GetComponent<Image>().preserveAspect = true;
                portrait.GetComponent<LayoutElement>().preferredHeight = 100f;
                portrait.GetComponent<Image>().color = snapshot.SelectedUnit.PortraitTint;
                portrait.GetComponent<Image>().raycastTarget = false;
            }
        }

        /// <summary>
        /// One button per equipment slot. Empty slots show EMPTY on charcoal, and filled ones show
        /// name and rarity pips in the rarity colour.
        /// </summary>
        private void RebuildSlots(EquipmentLabSnapshot snapshot)
        {
            ClearAfterHeader(slotContent);
            foreach (EquipmentLabSlotView slot in snapshot.Slots)
            {
                string line = slot.Item == null
                    ? slot.Slot + "\nEMPTY"
                    : slot.Slot + "\n" + slot.Item.Definition.DisplayName + "\n" + slot.Item.RarityStyle.PipText;
                Color lineColor = slot.Item == null ? Charcoal : slot.Item.RarityStyle.Color;
                Button button = CreateButton(slotContent, "Slot " + slot.Slot, line, lineColor, new Vector2(0, 48f), Vector2.zero);
                EquipmentLabItemView captured = slot.Item;
                // An empty slot borrows the icon of the first content definition for that slot as
                // a placeholder, and shows no icon when there is no such definition.
                Sprite icon = captured == null ? content.Definitions.FirstOrDefault(item => item.Slot == slot.Slot)?.Icon : captured.Icon;
                AddButtonIcon(button, icon);
                if (captured != null)
                {
                    AddRarityOutline(
                        button,
                        captured.RarityStyle,
                        selectedItemId.HasValue && selectedItemId.Value == captured.Item.Id);
                }
                // Clicking an empty slot clears the item selection, because captured is null.
                button.onClick.AddListener(() =>
                {
                    selectedItemId = captured?.Item.Id;
                    Refresh();
                });
            }
        }

        /// <summary>
        /// Rebuilds the detail scroll content. Without a selected item it shows a prompt; otherwise
        /// it shows two columns, item information on the left and the stat comparison on the right.
        /// </summary>
        private void RebuildDetail(EquipmentLabSnapshot snapshot)
        {
            ClearAll(detailContent);
            EquipmentLabItemView item = snapshot.SelectedItem;
            if (item == null)
            {
                CreateText(detailContent, "No Item", "SELECT AN EQUIPPED SLOT OR INVENTORY ITEM", 17f, Ivory, TextAlignmentOptions.Center).gameObject.AddComponent<LayoutElement>().preferredHeight = 60f;
                return;
            }

            RectTransform columnsPanel = CreateRect(
                detailContent,
                "Detail Columns",
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero);
            LayoutElement columnsLayout = columnsPanel.gameObject.AddComponent<LayoutElement>();
            columnsLayout.preferredHeight = 300f;
            columnsLayout.minHeight = 280f;
            var columns = columnsPanel.gameObject.AddComponent<HorizontalLayoutGroup>();
            columns.spacing = 10f;
            columns.childControlWidth = true;
            columns.childControlHeight = true;
            columns.childForceExpandWidth = true;
            columns.childForceExpandHeight = true;
            // Flexible widths of 46 and 54 split the spare width about 46 to 54 between the
            // columns.
            Transform informationColumn = CreateDetailColumn(columnsPanel, "Item Information", 46f);
            Transform comparisonColumn = CreateDetailColumn(columnsPanel, "Stat Comparison", 54f);

            TextMeshProUGUI name = CreateText(
                informationColumn,
                "Item Name",
                item.Definition.DisplayName.ToUpperInvariant(),
                22f,
                item.RarityStyle.Color,
                TextAlignmentOptions.Left);
            name.fontStyle = FontStyles.Bold;
            name.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
            if (item.Icon != null)
            {
                var icon = new GameObject("Selected Item Icon", typeof(RectTransform), typeof(Image), typeof(LayoutElement), typeof(Outline));
                icon.transform.SetParent(informationColumn, false);
                Image iconImage = icon.GetComponent<Image>();
                iconImage.sprite = item.Icon;
                iconImage.preserveAspect = true;
                icon.GetComponent<LayoutElement>().preferredHeight = 56f;
                Outline iconOutline = icon.GetComponent<Outline>();
                iconOutline.effectColor = item.RarityStyle.Color;
                // The outline grows with rarity, at twice BorderLayers; for example 2 layers gives
                // an offset of (4, -4).
                iconOutline.effectDistance = new Vector2(item.RarityStyle.BorderLayers * 2f, -item.RarityStyle.BorderLayers * 2f);
            }
            CreateText(
                informationColumn,
                "Rarity",
                item.Definition.Rarity.ToString().ToUpperInvariant()
                + "  " + item.RarityStyle.PipText
                + "  |  " + item.Definition.Slot,
                15f,
                Ivory,
                TextAlignmentOptions.Left);
            string owner = item.Equipped ? "E  CURRENTLY EQUIPPED BY: " + item.OwnerName : "UNEQUIPPED";
            CreateText(informationColumn, "Owner", owner, 14f, item.Equipped ? Cyan : Ivory, TextAlignmentOptions.Left);
            CreateText(informationColumn, "Set", "SET: " + item.SetName, 14f, Ivory, TextAlignmentOptions.Left);
            CreateText(informationColumn, "Base", $"BASE: {StatName(item.Definition.BaseModifier.Stat)} +{item.Definition.BaseModifier.Value}", 14f, Ivory, TextAlignmentOptions.Left);
            // Generated affixes are joined on one line, each as stat name and value, or shown as
            // NONE.
            string affixes = item.Item.GeneratedAffixes.Count == 0
                ? "AFFIXES: NONE"
                : "AFFIXES: " + string.Join(" | ", item.Item.GeneratedAffixes.Select(a => $"{StatName(a.Stat)} +{a.Value}"));
            CreateText(informationColumn, "Affixes", affixes, 14f, Ivory, TextAlignmentOptions.Left);
            RectTransform flags = CreateRect(informationColumn, "Prototype Flags", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            flags.gameObject.AddComponent<LayoutElement>().preferredHeight = 48f;
            var flagLayout = flags.gameObject.AddComponent<HorizontalLayoutGroup>();
            flagLayout.spacing = 8f;
            flagLayout.childForceExpandWidth = true;
            // The toggles change only the in-memory sets. Toggle then re-renders, which rebuilds
            // this panel with the new markers.
            Button favorite = CreateButton(flags, "Favorite", item.Favorite ? "[F] FAVORITE" : "[ ] FAVORITE", Purple, new Vector2(0, 48f), Vector2.zero);
            favorite.onClick.AddListener(() => Toggle(favorites, item.Item.Id));
            Button lockButton = CreateButton(flags, "Lock", item.Locked ? "[L] LOCK" : "[ ] LOCK", Purple, new Vector2(0, 48f), Vector2.zero);
            lockButton.onClick.AddListener(() => Toggle(locks, item.Item.Id));

            TextMeshProUGUI header = CreateText(
                comparisonColumn,
                "Comparison Header",
                "STAT | BEFORE | AFTER | Δ",
                13f,
                Gold,
                TextAlignmentOptions.Left);
            header.fontStyle = FontStyles.Bold;
            header.textWrappingMode = TextWrappingModes.NoWrap;
            header.enableAutoSizing = true;
            header.fontSizeMin = 10f;
            header.fontSizeMax = 13f;
            LayoutElement headerLayout = header.gameObject.AddComponent<LayoutElement>();
            headerLayout.preferredHeight = 24f;
            headerLayout.minHeight = 24f;
            // One row per stat from the snapshot's before and after comparison for the selected
            // unit.
            foreach (EquipmentLabStatDelta delta in snapshot.Comparison)
            {
                // Positive deltas use the positive colour, negative ones the negative colour, and
                // zero stays ivory.
                Color color = delta.Delta > 0 ? Positive : delta.Delta < 0 ? Negative : Ivory;
                // The name is left-aligned in 9 characters and the values are right-aligned in 4,
                // so Before 12 and After 15 read as "  12" and "  15" between the bars.
                TextMeshProUGUI row = CreateText(
                    comparisonColumn,
                    "Comparison " + delta.Name,
                    $"{delta.Name,-9} | {delta.Before,4} | {delta.After,4} | {delta.DeltaText}",
                    13f,
                    color,
                    TextAlignmentOptions.Left);
                row.textWrappingMode = TextWrappingModes.NoWrap;
                row.enableAutoSizing = true;
                row.fontSizeMin = 9f;
                row.fontSizeMax = 13f;
                row.gameObject.AddComponent<LayoutElement>().preferredHeight = 24f;
            }

            // The button is recreated on each rebuild, and the fields keep the latest instance.
            // The snapshot's action label decides both its text and whether it can be clicked.
            itemActionButton = CreateButton(
                informationColumn,
                "Equip Action",
                string.IsNullOrEmpty(snapshot.ActionLabel) ? "UNAVAILABLE" : snapshot.ActionLabel,
                Gold,
                new Vector2(0f, 48f),
                Vector2.zero);
            itemActionLabel = itemActionButton.GetComponentInChildren<TextMeshProUGUI>();
            itemActionButton.interactable = !string.IsNullOrEmpty(snapshot.ActionLabel);
            itemActionButton.onClick.AddListener(ApplySelectedItem);
        }

        /// <summary>
        /// Vertical column for the detail area. Its flexible width sets its share of the row, and
        /// it never gets narrower than 180.
        /// </summary>
        private static Transform CreateDetailColumn(
            Transform parent,
            string name,
            float flexibleWidth)
        {
            RectTransform column = CreateRect(
                parent,
                name,
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero);
            LayoutElement layout = column.gameObject.AddComponent<LayoutElement>();
            layout.flexibleWidth = flexibleWidth;
            layout.minWidth = 180f;
            var vertical = column.gameObject.AddComponent<VerticalLayoutGroup>();
            vertical.spacing = 3f;
            vertical.childControlWidth = true;
            vertical.childControlHeight = true;
            vertical.childForceExpandWidth = true;
            vertical.childForceExpandHeight = false;
            return column;
        }

        /// <summary>
        /// Rebuilds the horizontal card strip from the snapshot's filtered and sorted items, with a
        /// message when nothing matches.
        /// </summary>
        private void RebuildInventory(EquipmentLabSnapshot snapshot)
        {
            ClearAll(inventoryContent);
            foreach (EquipmentLabItemView item in snapshot.Items)
            {
                // Marker prefix in a fixed order: equipped, favorite, locked. For example, a
                // favorite, unequipped item gets "[F] ".
                string prefix = (item.Equipped ? "[E] " : "") + (item.Favorite ? "[F] " : "") + (item.Locked ? "[L] " : "");
                string owner = item.Equipped ? "\n" + item.OwnerName : string.Empty;
                string line = $"{prefix}{item.Definition.DisplayName}\n{item.Definition.Rarity} {item.RarityStyle.PipText}\n{item.Definition.Slot} | {item.SetName}\n+{item.Definition.BaseModifier.Value} {StatName(item.Definition.BaseModifier.Stat)} | {item.Item.GeneratedAffixes.Count} AFFIX{owner}";
                OwnedEquipmentId captured = item.Item.Id;
                // The selected card is filled gold and gets an ivory outline through
                // AddRarityOutline; other cards use their rarity colour.
                Color lineColor = selectedItemId.HasValue && selectedItemId.Value == captured
                    ? Gold
                    : item.RarityStyle.Color;
                Button button = CreateButton(inventoryContent, "Item " + captured.Value, line, lineColor, new Vector2(196f, 108f), Vector2.zero);
                AddButtonIcon(button, item.Icon);
                AddRarityOutline(button, item.RarityStyle, selectedItemId.HasValue && selectedItemId.Value == captured);
                button.onClick.AddListener(() => { selectedItemId = captured; Refresh(); });
            }

            if (snapshot.Items.Count == 0)
            {
                CreateText(inventoryContent, "Empty Inventory Result", "NO ITEMS MATCH CURRENT FILTER", 16f, Ivory, TextAlignmentOptions.Center);
            }
        }

        /// <summary>
        /// Guards inventory callbacks. The click counts only if the screen is still open and
        /// nothing captured at render time has changed since, including the generation, session
        /// object, receiver, item, mutation revision and ApplicationRoot's current session.
        /// </summary>
        private bool IsCurrentInventory(
            M3ApplicationSession expected,
            OwnedUnitId receiver,
            OwnedEquipmentId? item,
            long revision,
            long generation)
        {
            return initialized
                && isActiveAndEnabled
                && IsInventoryOpen
                && generation == inventoryRenderVersion
                && ReferenceEquals(expected, session)
                && receiver == selectedUnitId
                && Nullable.Equals(item, selectedItemId)
                && (session.MutationAuthority?.Revision ?? 0L) == revision
                && session.Roster.Contains(receiver)
                && ApplicationRoot.TryGetEquipmentLabSession(out M3ApplicationSession current)
                && ReferenceEquals(current, expected);
        }

        /// <summary>
        /// Changes the receiving unit from the inventory screen. It ignores stale clicks and units
        /// that are not owned.
        /// </summary>
        private void SelectInventoryRecipient(
            M3ApplicationSession expected,
            OwnedUnitId receiver,
            OwnedEquipmentId? item,
            long revision,
            long generation,
            OwnedUnitId next)
        {
            if (!IsCurrentInventory(expected, receiver, item, revision, generation) || !next.IsValid || !session.Roster.Contains(next))
                return;
            selectedUnitId = next;
            equipmentActionFeedback = string.Empty;
            Refresh();
        }

        /// <summary>
        /// Applies the item only if the render that produced the button is still current; otherwise
        /// the click is dropped silently.
        /// </summary>
        private void ApplyInventoryItem(
            M3ApplicationSession expected,
            OwnedUnitId receiver,
            OwnedEquipmentId? item,
            long revision,
            long generation)
        {
            if (IsCurrentInventory(expected, receiver, item, revision, generation))
                ApplySelectedItem();
        }

        /// <summary>
        /// Toggles the selected item on the selected unit. If that unit already wears it, it is
        /// unequipped from its definition's slot; otherwise it is equipped, which may take it from
        /// another owner.
        /// </summary>
        private void ApplySelectedItem()
        {
            if (!selectedItemId.HasValue) return;
            OwnedEquipmentId itemId = selectedItemId.Value;
            OwnedUnitId previousOwner = default;
            session.EquipmentState.TryGetEquippedUnit(itemId, out previousOwner);
            session.EquipmentState.Inventory.TryGet(itemId, out OwnedEquipment owned);
            session.EquipmentCatalog.TryGet(owned.DefinitionId, out EquipmentDefinition definition);
            // For example, if the item is worn by unit B and unit A is selected, this equips it on
            // A. If A already wears it, it is removed from A's slot.
            EquipmentChangeResult result = previousOwner.IsValid && previousOwner == selectedUnitId
                ? session.Unequip(selectedUnitId, definition.Slot)
                : session.Equip(selectedUnitId, itemId);
            equipmentActionFeedback = string.Empty;
            // Each rejection reason maps to a short message on the inventory screen, and the
            // reason is also logged.
            if (!result.Accepted)
            {
                equipmentActionFeedback = result.RejectionReason
                    == EquipmentChangeRejectionReason.MutationBlocked
                    ? "CHANGE BLOCKED\nFinish the current operation."
                    : result.RejectionReason == EquipmentChangeRejectionReason.StaleSession
                    ? "VIEW CHANGED\nReopen Equipment and retry."
                    : "CHANGE REJECTED\nSelect the unit and item again.";
                Debug.LogError($"Equipment Lab command rejected: {result.RejectionReason}.", this);
            }
            Refresh();
        }

        /// <summary>
        /// Rolls one test item and shows it in the reward modal. Nothing is added to the session
        /// until AcceptReward.
        /// </summary>
        private void GenerateTestLoot()
        {
            OwnedEquipmentId id;
            do
            {
                // Ids are "equipment.lab.reward." followed by a zero-padded ordinal, such as 0001.
                // Ordinals already in the inventory are skipped.
                id = new OwnedEquipmentId($"equipment.lab.reward.{rewardOrdinal++:D4}");
            } while (session.EquipmentState.Inventory.Contains(id));

            // The seed is a fixed base plus the ordinal used in the id. If 0001 already exists,
            // 0002 is used, rewardOrdinal becomes 3, and the seed is the base plus 2.
            var roll = LootRoller.RollOne(
                content.CreateTestLootTable(),
                session.EquipmentCatalog,
                content.CreateAffixDefinitions(),
                id,
                new SplitMix64(0xA17E4E1DUL + (ulong)(rewardOrdinal - 1)));
            if (!roll.Succeeded)
            {
                Debug.LogError($"Test loot failed: {roll.FailureReason}.", this);
                return;
            }
            // Only the first rolled item becomes the pending reward.
            pendingReward = roll.Equipment[0];
            ShowReward();
        }

        /// <summary>
        /// Rebuilds the reward card for pendingReward. The card tint, outline and frame follow the
        /// rarity style, and a legendary item gets a stronger tint and a gold name.
        /// </summary>
        private void ShowReward()
        {
            ClearAll(rewardContent);
            session.EquipmentCatalog.TryGet(pendingReward.DefinitionId, out EquipmentDefinition definition);
            EquipmentDefinitionAsset definitionAsset = content.FindDefinitionAsset(definition.Id);
            var rarityStyle = EquipmentRarityStyle.For(definition.Rarity);
            // A legendary item tints the card at 0.28 and any other rarity at 0.14.
            rewardCardImage.color = EquipmentUiTheme.SurfaceTint(
                rarityStyle.Color,
                definition.Rarity == EquipmentRarity.Legendary ? 0.28f : 0.14f);
            rewardCardOutline.effectColor = rarityStyle.Color;
            // The outline is 2 wider than the rarity's layers; for example 1 layer gives (3, -3).
            rewardCardOutline.effectDistance = new Vector2(
                rarityStyle.BorderLayers + 2f,
                -rarityStyle.BorderLayers - 2f);

            RectTransform context = CreateRect(
                rewardContent,
                "Reward Context Strip",
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero);
            context.gameObject.AddComponent<LayoutElement>().preferredHeight = 54f;
            Image contextBackground = context.gameObject.AddComponent<Image>();
            contextBackground.color = EquipmentUiTheme.PanelRaised;
            contextBackground.raycastTarget = false;
            RectTransform contextText = (RectTransform)CreateText(
                context,
                "Reward Context",
                "TEST / DEMO LOOT\nNOT A BATTLE REWARD  •  NO CURRENCY",
                13f,
                Cyan,
                TextAlignmentOptions.Center).transform;
            contextText.offsetMin = new Vector2(8f, 4f);
            contextText.offsetMax = new Vector2(-8f, -4f);

            RectTransform rarityBanner = CreateRect(
                rewardContent,
                "Reward Rarity Banner",
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero);
            rarityBanner.gameObject.AddComponent<LayoutElement>().preferredHeight = 36f;
            Image rarityBackground = rarityBanner.gameObject.AddComponent<Image>();
            rarityBackground.color = EquipmentUiTheme.SurfaceTint(rarityStyle.Color, 0.34f);
            rarityBackground.raycastTarget = false;
            TextMeshProUGUI rarityLabel = CreateText(
                rarityBanner,
                "Reward Rarity",
                definition.Rarity.ToString().ToUpperInvariant() + "  " + rarityStyle.PipText,
                17f,
                rarityStyle.Color,
                TextAlignmentOptions.Center);
            rarityLabel.fontStyle = FontStyles.Bold;
            rarityLabel.characterSpacing = 2f;

            RectTransform iconWell = CreateRect(
                rewardContent,
                "Reward Icon Well",
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero);
            iconWell.gameObject.AddComponent<LayoutElement>().preferredHeight = 116f;
            Image wellImage = iconWell.gameObject.AddComponent<Image>();
            wellImage.color = EquipmentUiTheme.PanelInset;
            wellImage.raycastTarget = false;
            EquipmentUiTheme.AddFantasyFrame(
                iconWell,
                "Reward Icon Frame",
                rarityStyle.Color,
                definition.Rarity == EquipmentRarity.Legendary);
            if (definitionAsset != null && definitionAsset.Icon != null)
            {
                RectTransform iconRect = CreateRect(
                    iconWell,
                    "Reward Icon",
                    Vector2.zero,
                    Vector2.one,
                    new Vector2(14f, 10f),
                    new Vector2(-14f, -10f));
                Image icon = iconRect.gameObject.AddComponent<Image>();
                icon.sprite = definitionAsset.Icon;
                icon.preserveAspect = true;
                icon.raycastTarget = false;
            }
            else
            {
                // Without an icon, the first letter of the slot name stands in, for example "W"
                // for Weapon.
                TextMeshProUGUI placeholder = CreateText(
                    iconWell,
                    "Reward Icon Placeholder",
                    definition.Slot.ToString().Substring(0, 1),
                    34f,
                    rarityStyle.Color,
                    TextAlignmentOptions.Center);
                placeholder.fontStyle = FontStyles.Bold;
            }

            TextMeshProUGUI name = CreateText(
                rewardContent,
                "Reward Name",
                definition.DisplayName.ToUpperInvariant(),
                27f,
                definition.Rarity == EquipmentRarity.Legendary ? Gold : Ivory,
                TextAlignmentOptions.Center);
            name.fontStyle = FontStyles.Bold;
            name.gameObject.AddComponent<LayoutElement>().preferredHeight = 38f;
            // Falls back to "No Set" when the definition has no set or the set catalog does not
            // know it.
            string setName = definition.SetId.HasValue
                && session.EquipmentSetCatalog.TryGet(definition.SetId.Value, out EquipmentSetDefinition setDefinition)
                ? setDefinition.DisplayName
                : "No Set";
            CreateText(rewardContent, "Reward Details", $"{definition.Slot.ToString().ToUpperInvariant()}  •  {setName.ToUpperInvariant()}\nBASE  •  {StatName(definition.BaseModifier.Stat)} +{definition.BaseModifier.Value}", 15f, Ivory, TextAlignmentOptions.Center).gameObject.AddComponent<LayoutElement>().preferredHeight = 48f;
            string generated = pendingReward.GeneratedAffixes.Count == 0
                ? "NO GENERATED AFFIXES"
                : string.Join("\n", pendingReward.GeneratedAffixes.Select(affix => $"{StatName(affix.Stat)} +{affix.Value}"));
            CreateText(rewardContent, "Reward Affixes", "AFFIXES  •  " + generated, 14f, EquipmentUiTheme.MutedIvory, TextAlignmentOptions.Center).gameObject.AddComponent<LayoutElement>().preferredHeight = 34f;
            EquipmentUiTheme.CreateDivider(rewardContent, "Reward Action Divider", rarityStyle.Color, 2f);

            RectTransform actions = CreateRect(rewardContent, "Reward Actions", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            actions.gameObject.AddComponent<LayoutElement>().preferredHeight = 54f;
            var actionLayout = actions.gameObject.AddComponent<HorizontalLayoutGroup>();
            actionLayout.spacing = 12f;
            actionLayout.childForceExpandWidth = true;
            Button accept = CreateButton(actions, "Accept Reward", "ACCEPT", Gold, new Vector2(0f, 52f), Vector2.zero);
            accept.onClick.AddListener(AcceptReward);
            Button discard = CreateButton(actions, "Discard Reward", "DISCARD / BACK", Purple, new Vector2(0f, 52f), Vector2.zero);
            discard.onClick.AddListener(DiscardReward);
            // The modal is activated before it is fitted, so the card is sized for the current
            // screen each time it appears.
            rewardModal.SetActive(true);
            FitRewardCardToSafeArea();
        }

        /// <summary>
        /// Adds the pending item to the session and selects it. On rejection the modal and pending
        /// item stay, so the player can still discard it.
        /// </summary>
        private void AcceptReward()
        {
            if (pendingReward == null)
            {
                return;
            }
            EquipmentAcquisitionResult accepted = session.AcceptEquipment(new[] { pendingReward });
            if (!accepted.Accepted)
            {
                Debug.LogError($"Equipment acquisition rejected: {accepted.RejectionReason}.", this);
                return;
            }
            selectedItemId = pendingReward.Id;
            pendingReward = null;
            rewardModal.SetActive(false);
            Refresh();
        }

        /// <summary>
        /// Drops the preview without touching the session. No refresh is needed because nothing
        /// rendered has changed.
        /// </summary>
        private void DiscardReward()
        {
            pendingReward = null;
            rewardModal.SetActive(false);
        }

        /// <summary>
        /// Full-canvas dimming overlay with a centred card whose content area sits inside a 22 by
        /// 20 inset. It starts hidden.
        /// </summary>
        private void CreateRewardModal()
        {
            RectTransform modal = CreateRect(homeCanvas, "Reward Modal", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            modal.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.78f);
            rewardModal = modal.gameObject;

            rewardCard = CreateRect(modal, "Reward Card", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            rewardCard.sizeDelta = new Vector2(480f, 520f);
            rewardCard.anchoredPosition = Vector2.zero;
            rewardCardImage = rewardCard.gameObject.AddComponent<Image>();
            rewardCardImage.color = EquipmentUiTheme.Panel;
            rewardCardOutline = rewardCard.gameObject.AddComponent<Outline>();
            rewardCardOutline.effectColor = Gold;
            rewardCardOutline.effectDistance = new Vector2(4f, -4f);
            EquipmentUiTheme.AddFantasyFrame(rewardCard, "Reward Card Frame", Gold, true);
            RectTransform content = CreateRect(rewardCard, "Reward Card Content", Vector2.zero, Vector2.one, new Vector2(22f, 20f), new Vector2(-22f, -20f));
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.spacing = 7f;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            rewardContent = content;
            rewardModal.SetActive(false);
        }

        /// <summary>
        /// Scales the screen's safe area into canvas units and caps the card at 480 by 520 after a
        /// 48 margin. For example, a 720 by 1280 canvas on a 1080 by 1920 screen keeps 480 by 520,
        /// and a safe area 1800 tall starting at y 0 moves the centre to -640 + 900 * 1280 / 1920 =
        /// -40 when yMin is -640.
        /// </summary>
        private void FitRewardCardToSafeArea()
        {
            if (rewardCard == null || homeCanvas == null)
            {
                return;
            }

            float referenceWidth = Mathf.Max(1f, Screen.width);
            float referenceHeight = Mathf.Max(1f, Screen.height);
            Rect safeArea = Screen.safeArea;
            // A safe area with no size is treated as the full screen.
            if (safeArea.width <= 0f || safeArea.height <= 0f)
            {
                safeArea = new Rect(0f, 0f, referenceWidth, referenceHeight);
            }
            Rect canvasRect = homeCanvas.rect;
            float margin = 48f;
            float availableWidth = safeArea.width * canvasRect.width / referenceWidth;
            float availableHeight = safeArea.height * canvasRect.height / referenceHeight;
            rewardCard.sizeDelta = new Vector2(
                Mathf.Min(480f, Mathf.Max(1f, availableWidth - margin)),
                Mathf.Min(520f, Mathf.Max(1f, availableHeight - margin)));
            rewardCard.anchoredPosition = new Vector2(
                canvasRect.xMin + safeArea.center.x * canvasRect.width / referenceWidth,
                canvasRect.yMin + safeArea.center.y * canvasRect.height / referenceHeight);
        }

        /// <summary>
        /// Cycles from unset to Weapon, then through each following enum value up to Accessory,
        /// then back to unset. Other filter fields are kept.
        /// </summary>
        private void CycleSlotFilter()
        {
            EquipmentSlot? next = !filter.Slot.HasValue ? EquipmentSlot.Weapon : filter.Slot.Value == EquipmentSlot.Accessory ? null : filter.Slot.Value + 1;
            filter = new EquipmentLabFilter(next, filter.Rarity, filter.SetId, filter.Equipped);
            Refresh();
        }

        private void CycleRarityFilter()
        {
            // Cycles from All through Common and on to Legendary, then back to All, following the declared
            // rarity order.
            EquipmentRarity? next = !filter.Rarity.HasValue ? EquipmentRarity.Common : filter.Rarity.Value == EquipmentRarity.Legendary ? null : filter.Rarity.Value + 1;
            filter = new EquipmentLabFilter(filter.Slot, next, filter.SetId, filter.Equipped);
            Refresh();
        }

        /// <summary>
        /// Cycles from unset through content.Sets in list order and back to unset. With no sets it
        /// stays unset, and an id not found in the list also returns to unset.
        /// </summary>
        private void CycleSetFilter()
        {
            EquipmentSetId? next = null;
            if (!filter.SetId.HasValue && content.Sets.Count > 0)
            {
                next = new EquipmentSetId(content.Sets[0].DefinitionId);
            }
            else if (filter.SetId.HasValue)
            {
                int index = -1;
                for (int i = 0; i < content.Sets.Count; i++)
                {
                    if (string.Equals(content.Sets[i].DefinitionId, filter.SetId.Value.Value, StringComparison.Ordinal))
                    {
                        index = i;
                    }
                }
                if (index >= 0 && index + 1 < content.Sets.Count)
                {
                    next = new EquipmentSetId(content.Sets[index + 1].DefinitionId);
                }
            }
            filter = new EquipmentLabFilter(filter.Slot, filter.Rarity, next, filter.Equipped);
            Refresh();
        }

        /// <summary>
        /// Three-way cycle: All, then Equipped, then Unequipped, then All.
        /// </summary>
        private void CycleEquippedFilter()
        {
            EquipmentEquippedFilter next = filter.Equipped == EquipmentEquippedFilter.All ? EquipmentEquippedFilter.Equipped : filter.Equipped == EquipmentEquippedFilter.Equipped ? EquipmentEquippedFilter.Unequipped : EquipmentEquippedFilter.All;
            filter = new EquipmentLabFilter(filter.Slot, filter.Rarity, filter.SetId, next);
            Refresh();
        }

        /// <summary>
        /// Steps to the next sort value and wraps by the number of enum values; for example, with
        /// three values, 2 becomes 0.
        /// </summary>
        private void CycleSort()
        {
            sort = (EquipmentLabSort)(((int)sort + 1) % Enum.GetValues(typeof(EquipmentLabSort)).Length);
            Refresh();
        }

        /// <summary>
        /// Display text for the set filter. It shows the set's display name in upper case, or the
        /// raw id in upper case when the content does not list that set.
        /// </summary>
        private string SetFilterText()
        {
            if (!filter.SetId.HasValue)
            {
                return "ALL";
            }
            for (int i = 0; i < content.Sets.Count; i++)
            {
                if (string.Equals(content.Sets[i].DefinitionId, filter.SetId.Value.Value, StringComparison.Ordinal))
                {
                    return content.Sets[i].DisplayName.ToUpperInvariant();
                }
            }
            return filter.SetId.Value.Value.ToUpperInvariant();
        }

        /// <summary>
        /// Adds the id if it is absent and removes it if it is present, then re-renders so the
        /// markers update.
        /// </summary>
        private void Toggle(HashSet<OwnedEquipmentId> set, OwnedEquipmentId id)
        {
            if (!set.Add(id))
                set.Remove(id);
            Refresh();
        }

        /// <summary>
        /// Asks navigation to enter battle. If it refuses, a refresh shows the current state, for
        /// example a team status that explains the block.
        /// </summary>
        private void EnterBattle()
        {
            if (!navigation.TryEnterBattle())
                Refresh();
        }

        /// <summary>
        /// In the shell with an activity selector, it closes the workspace and hands off; otherwise
        /// it tries direct battle entry.
        /// </summary>
        private void EnterBattleFromUnits()
        {
            if (openActivitySelectFromUnits == null)
            {
                EnterBattle();
                return;
            }
            Close();
            openActivitySelectFromUnits();
        }

        /// <summary>
        /// Checks, in order, everything that must hold before a team edit: no pending reward, the
        /// session still current, exactly one initialized ApplicationRoot, its snapshot allowing
        /// mutation, and a team of exactly two units. It returns the first failing reason.
        /// </summary>
        private bool CanChangeTeam(out ApplicationRoot root, out string reason)
        {
            root = null;
            if (pendingReward != null)
            {
                reason = "Accept or discard the pending equipment preview before changing the team.";
                return false;
            }
            if (!ApplicationRoot.TryGetEquipmentLabSession(out M3ApplicationSession current) || !ReferenceEquals(current, session))
            {
                reason = "Collection is stale. Reopen Units to refresh the current session.";
                return false;
            }
            // Only active ApplicationRoot objects are counted. Zero or several of them block the
            // edit.
            var roots = FindObjectsByType<ApplicationRoot>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            if (roots.Length != 1 || !roots[0].IsInitialized)
            {
                reason = "Team changes require the single live ApplicationRoot.";
                return false;
            }
            root = roots[0];
            M7HomeSnapshot m7 = root.GetM7Snapshot();
            if (!m7.CanStartMutation)
            {
                // Uses the root's own block reason, or a generic message when that reason is
                // blank.
                reason = m7.MutationBlockReason;
                if (string.IsNullOrWhiteSpace(reason))
                {
                    reason = "Finish the active Battle, settlement or Summon result before changing the team.";
                }
                return false;
            }
            if (session.SelectedOwnedUnitIds.Count != 2)
            {
                reason = "Team must contain exactly two distinct owned units.";
                return false;
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// These direct callbacks pass the current version, so they pass the version check; the
        /// captured-version path is used by the view's per-render callbacks.
        /// </summary>
        private void AssignInspectedUnit(int slot)
        {
            SubmitTeam(session, selectedUnitId, slot, false, teamRenderVersion);
        }

        private void SwapTeam()
        {
            SubmitTeam(session, selectedUnitId, 0, true, teamRenderVersion);
        }

        /// <summary>
        /// Applies a team edit through ApplicationRoot. Stale callbacks, a stale session or a
        /// blocked mutation stop it with a status message, and a success or reported failure
        /// rebinds to the session that is current afterwards.
        /// </summary>
        private void SubmitTeam(
            M3ApplicationSession expectedSession,
            OwnedUnitId inspected,
            int slot,
            bool swap,
            long expectedRenderVersion)
        {
            if (!initialized || !IsUnitsOpen) return;
            // A version mismatch means the units view has re-rendered since this control was
            // built, so the click is refused rather than applied to a different context.
            if (expectedRenderVersion != teamRenderVersion)
            {
                teamStatus = "Team action rejected: the inspected view changed. Choose the current control.";
                Refresh();
                return;
            }
            if (!ApplicationRoot.TryGetEquipmentLabSession(out M3ApplicationSession current)) return;
            // If the session was replaced, it rebinds to the current one, keeping the inspected
            // unit when possible, and does not apply the edit.
            if (!ReferenceEquals(expectedSession, session) || !ReferenceEquals(expectedSession, current))
            {
                teamStatus = "Team action rejected: stale collection. The current session has been refreshed.";
                RebindSession(current, selectedUnitId);
                return;
            }
            if (!CanChangeTeam(out ApplicationRoot root, out string reason))
            {
                teamStatus = reason;
                Refresh();
                return;
            }
            if (!swap && (slot < 0 || slot > 1 || !session.Roster.Contains(inspected)))
            {
                teamStatus = "Choose an owned unit and a valid team slot.";
                Refresh();
                return;
            }
            // Both indexes are safe because CanChangeTeam required exactly two selected units.
            OwnedUnitId first = session.SelectedOwnedUnitIds[0];
            OwnedUnitId second = session.SelectedOwnedUnitIds[1];
            // With team (A, B): a swap gives (B, A); slot 1 with C inspected gives (A, C); slot 0
            // with B inspected gives (B, B), which the next check rejects.
            if (swap)
            {
                OwnedUnitId swapped = first;
                first = second;
                second = swapped;
            }
            else if (slot == 0)
            {
                first = inspected;
            }
            else
            {
                second = inspected;
            }
            if (first == second)
            {
                teamStatus = "The same owned unit cannot occupy both slots. Use SWAP to change order.";
                Refresh();
                return;
            }
            // The command's status and detail are shown whether it succeeded or not.
            M7CommandResult result = root.TrySetM7Team(first, second);
            teamStatus = result.Status + ": " + result.Detail;
            // Rebinds to whatever session the root now exposes, preferring the inspected unit, so
            // the screens show the result of the command.
            if (ApplicationRoot.TryGetEquipmentLabSession(out M3ApplicationSession renewed))
            {
                RebindSession(renewed, inspected);
            }
            else
            {
                Refresh();
            }
        }

        /// <summary>
        /// Switching to another unit ends any slot inspection; reselecting the same unit keeps it.
        /// The item selection is cleared either way.
        /// </summary>
        private void SelectUnit(OwnedUnitId id)
        {
            if (selectedUnitId != id)
            {
                ClearEquipmentInspection();
            }
            selectedUnitId = id;
            selectedItemId = null;
            Refresh();
        }

        /// <summary>
        /// Called from a units-screen slot control. It opens the inventory narrowed to that slot
        /// with the unit's equipped item preselected, but only if the click's captured context is
        /// still current.
        /// </summary>
        private void OpenEquipmentSlot(
            M3ApplicationSession expectedSession,
            OwnedUnitId inspected,
            long expectedRenderVersion,
            EquipmentSlot slot)
        {
            if (!initialized || !isActiveAndEnabled || !IsUnitsOpen
                || !Enum.IsDefined(typeof(EquipmentSlot), slot)
                || expectedRenderVersion != teamRenderVersion
                || inspected != selectedUnitId
                || !ReferenceEquals(expectedSession, session)
                || !session.Roster.Contains(inspected)
                || !ApplicationRoot.TryGetEquipmentLabSession(out M3ApplicationSession current)
                || !ReferenceEquals(current, expectedSession))
            {
                return;
            }

            // Saves the user's own filter only once, so inspecting several slots in a row still
            // restores the original filter.
            if (!inventoryReturnFilter.HasValue) inventoryReturnFilter = filter;
            equipmentActionFeedback = string.Empty;
            inspectedEquipmentSlot = slot;
            // The inspection filter shows every item for the slot, with no rarity or set limit and
            // both equipped and unequipped items.
            filter = new EquipmentLabFilter(
                slot, null, null, EquipmentEquippedFilter.All);
            selectedItemId = null;
            // If the unit has something in that slot, it becomes the selected item; otherwise the
            // selection stays empty.
            if (session.EquipmentState.TryGetLoadout(inspected, out EquipmentLoadout loadout)
                && loadout.TryGet(slot, out OwnedEquipmentId equipped))
            {
                selectedItemId = equipped;
            }
            inventoryEntrySource = InventoryEntrySource.Units;
            ShowInventory();
        }

        /// <summary>
        /// Selecting a different item clears the old action feedback; reselecting the same item
        /// keeps it.
        /// </summary>
        private void SelectItem(OwnedEquipmentId id)
        {
            if (!selectedItemId.HasValue || selectedItemId.Value != id)
                equipmentActionFeedback = string.Empty;
            selectedItemId = id;
            Refresh();
        }

        /// <summary>
        /// A non-null item opens the inventory on that item. Null just clears the selection on the
        /// units screen.
        /// </summary>
        private void SelectItemFromUnits(OwnedEquipmentId? id)
        {
            if (!Nullable.Equals(selectedItemId, id)) equipmentActionFeedback = string.Empty;
            selectedItemId = id;
            if (id.HasValue)
            {
                OpenInventoryFromUnits();
                return;
            }
            Refresh();
        }
        /// <summary>
        /// Returns to the screen that opened the inventory, and to Home for Home entries.
        /// </summary>
        private void BackFromInventory()
        {
            if (inventoryEntrySource == InventoryEntrySource.Units)
            {
                OpenUnits();
                return;
            }
            Close();
        }

        /// <summary>
        /// Hides all three screens and bumps the inventory generation, so callbacks from the hidden
        /// inventory render are voided.
        /// </summary>
        private void HideScreens()
        {
            inventoryRenderVersion++;
            if (labRoot != null)
            {
                labRoot.SetActive(false);
            }

            unitsScreen?.Hide();
            inventoryScreen?.Hide();
        }

        /// <summary>
        /// Shows or hides the Home entry points: the shell callback in shell mode, or the legacy
        /// buttons when they were created.
        /// </summary>
        private void SetHomeButtons(bool visible)
        {
            setShellVisible?.Invoke(visible);
            if (openButtonObject != null) openButtonObject.SetActive(visible);
            if (unitsButtonObject != null) unitsButtonObject.SetActive(visible);
            if (inventoryButtonObject != null) inventoryButtonObject.SetActive(visible);
        }

        /// <summary>
        /// Unity calls this when the component's RectTransform size changes. The layout is
        /// reapplied only while a screen is visible.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (initialized && (IsOpen || IsUnitsOpen || IsInventoryOpen))
            {
                ApplyResponsiveLayout();
            }
        }

        /// <summary>
        /// Chooses a wide column layout or a stacked narrow one from the viewport size, forwards
        /// the size to both screen views, and refits an open reward card.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            if (applyingLayout || homeCanvas == null || labViewport == null)
            {
                return;
            }

            // The flag is reset in finally, so an exception during layout does not leave later
            // layouts disabled.
            applyingLayout = true;
            try
            {
            // Canvases and the canvas layout are updated first so the sizes read below are
            // current.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(homeCanvas);
            // Falls back to the canvas size when the viewport reports 1 or less on an axis.
            float width = labViewport.rect.width > 1f ? labViewport.rect.width : homeCanvas.rect.width;
            float height = labViewport.rect.height > 1f ? labViewport.rect.height : homeCanvas.rect.height;
            unitsScreen?.ApplyResponsiveLayout(width, height);
            inventoryScreen?.ApplyResponsiveLayout(width, height);
            if (rewardModal != null && rewardModal.activeSelf)
            {
                FitRewardCardToSafeArea();
            }
            // The layout is narrow when the width is under 1000 or the view is portrait; for
            // example 1200 by 900 is wide, and 1200 by 1300 or 900 by 700 is narrow.
            bool narrowLayout = width < 1000f || height > width;
            narrow = narrowLayout;
            LayoutElement mainLayout = mainRegion.GetComponent<LayoutElement>();
            LayoutElement unitLayout = unitContent.GetComponent<LayoutElement>();
            LayoutElement slotLayout = slotContent.GetComponent<LayoutElement>();
            LayoutElement detailLayout = detailPanel.GetComponent<LayoutElement>();
            LayoutElement inventoryLayout = inventoryPanel.GetComponent<LayoutElement>();
            if (narrowLayout)
            {
                mainLayout.preferredHeight = 1190f;
                unitLayout.preferredHeight = 280f;
                slotLayout.preferredHeight = 370f;
                detailLayout.preferredHeight = 520f;
                inventoryLayout.preferredHeight = 320f;
                inventoryToolbar.GetComponent<LayoutElement>().preferredHeight = 104f;
                // Panels are stacked with 10-unit gaps: 0 to 280, 290 to 660 and 670 to 1190,
                // which matches the 1190 main-region height.
                SetStackedPanel((RectTransform)unitContent, 0f, 280f);
                SetStackedPanel((RectTransform)slotContent, 290f, 370f);
                SetStackedPanel((RectTransform)detailPanel, 670f, 520f);
                LayoutToolbarNarrow(width);
            }
            else
            {
                // The height available under the top sections is kept between 370 and 440; for
                // example a height of 700 gives 424, and 600 gives 370.
                mainLayout.preferredHeight = Mathf.Clamp(height - 276f, 370f, 440f);
                // A preferred height of -1 leaves it unset, so the wide panels take their height
                // from the stretched anchors.
                unitLayout.preferredHeight = -1f;
                slotLayout.preferredHeight = -1f;
                detailLayout.preferredHeight = -1f;
                inventoryLayout.preferredHeight = 250f;
                inventoryToolbar.GetComponent<LayoutElement>().preferredHeight = 48f;
                // Columns take 0 to 20, 20 to 54 and 54 to 100 percent of the width, and the
                // 5-unit insets leave a 10 gap between neighbours.
                SetWidePanel((RectTransform)unitContent, 0f, 0.20f, 0f, -5f);
                SetWidePanel((RectTransform)slotContent, 0.20f, 0.54f, 5f, -5f);
                SetWidePanel((RectTransform)detailPanel, 0.54f, 1f, 5f, 0f);
                LayoutToolbarWide();
            }
            // The main region and body are rebuilt after the sizes change, so the scroll content
            // height matches at once.
            LayoutRebuilder.ForceRebuildLayoutImmediate(mainRegion);
            LayoutRebuilder.ForceRebuildLayoutImmediate(bodyContent);
            Canvas.ForceUpdateCanvases();
            }
            finally
            {
                applyingLayout = false;
            }
        }

        /// <summary>
        /// Stretches a panel vertically between two horizontal anchor fractions, with fixed pixel
        /// insets on the left and right.
        /// </summary>
        private static void SetWidePanel(
            RectTransform panel,
            float minimum,
            float maximum,
            float leftInset,
            float rightInset)
        {
            panel.anchorMin = new Vector2(minimum, 0f);
            panel.anchorMax = new Vector2(maximum, 1f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.offsetMin = new Vector2(leftInset, 0f);
            panel.offsetMax = new Vector2(rightInset, 0f);
        }

        /// <summary>
        /// Pins a panel to the top edge across the full width, at a given distance down and with a
        /// given height.
        /// </summary>
        private static void SetStackedPanel(RectTransform panel, float top, float height)
        {
            panel.anchorMin = new Vector2(0f, 1f);
            panel.anchorMax = new Vector2(1f, 1f);
            panel.pivot = new Vector2(0.5f, 1f);
            panel.sizeDelta = new Vector2(0f, height);
            panel.anchoredPosition = new Vector2(0f, -top);
        }

        /// <summary>
        /// Buttons are placed left to right in list order with 8-unit gaps, using each button's
        /// preferred width. At widths of 140, 150, 140, 160, 150 and 220, the x positions are 0, 148,
        /// 306, 454, 622 and 780.
        /// </summary>
        private void LayoutToolbarWide()
        {
            float x = 0f;
            for (int index = 0; index < inventoryToolbarButtons.Count; index++)
            {
                RectTransform button = inventoryToolbarButtons[index];
                button.anchorMin = button.anchorMax = new Vector2(0f, 0.5f);
                button.pivot = new Vector2(0f, 0.5f);
                float buttonWidth = button.GetComponent<LayoutElement>().preferredWidth;
                button.sizeDelta = new Vector2(buttonWidth, 48f);
                button.anchoredPosition = new Vector2(x, 0f);
                x += buttonWidth + 8f;
            }
        }

        /// <summary>
        /// Three buttons per row with 8 gaps, and rows 56 apart. A width of 700 gives buttons of
        /// (700 - 48) / 3, about 217, at x 0, 225 and 451; a width of 400 is raised to the 150
        /// minimum. Six buttons fill two rows, which is why the narrow toolbar is 104 high.
        /// </summary>
        private void LayoutToolbarNarrow(float availableWidth)
        {
            float width = Mathf.Max(150f, (availableWidth - 48f) / 3f);
            for (int index = 0; index < inventoryToolbarButtons.Count; index++)
            {
                RectTransform button = inventoryToolbarButtons[index];
                button.anchorMin = button.anchorMax = new Vector2(0f, 1f);
                button.pivot = new Vector2(0f, 1f);
                button.sizeDelta = new Vector2(width, 48f);
                button.anchoredPosition = new Vector2(
                    (index % 3) * (width + 8f),
                    -(index / 3) * 56f);
            }
        }

        /// <summary>
        /// Voids outstanding inventory and team callbacks and hides both screen views. The lab root
        /// itself is left as it is.
        /// </summary>
        private void OnDisable()
        {
            ClearEquipmentInspection();
            teamRenderVersion++;
            unitsScreen?.Hide();
            inventoryScreen?.Hide();
        }

        /// <summary>
        /// Drops session state and callbacks and destroys every object this presenter created on
        /// the canvas, including the views' roots and the modal.
        /// </summary>
        private void OnDestroy()
        {
            unitsScreen?.Hide();
            initialized = false;
            session = null;
            pendingReward = null;
            favorites.Clear();
            locks.Clear();
            setShellVisible = null;
            openActivitySelectFromUnits = null;
            if (openButtonObject != null) UnityEngine.Object.Destroy(openButtonObject);
            if (unitsButtonObject != null) UnityEngine.Object.Destroy(unitsButtonObject);
            if (inventoryButtonObject != null) UnityEngine.Object.Destroy(inventoryButtonObject);
            if (labRoot != null) UnityEngine.Object.Destroy(labRoot);
            if (unitsScreen != null && unitsScreen.Root != null) UnityEngine.Object.Destroy(unitsScreen.Root.gameObject);
            if (inventoryScreen != null && inventoryScreen.Root != null) UnityEngine.Object.Destroy(inventoryScreen.Root.gameObject);
            if (rewardModal != null) UnityEngine.Object.Destroy(rewardModal);
        }

        /// <summary>
        /// Creates a child RectTransform with the given anchors and offsets, attached without
        /// keeping world position so the values stay as given.
        /// </summary>
        internal static RectTransform CreateRect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var rectObject = new GameObject(name, typeof(RectTransform));
            rectObject.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)rectObject.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return rect;
        }

        /// <summary>
        /// Builds a tinted button with a centred label, a frame and a click sound. Keyboard and
        /// gamepad navigation is turned off.
        /// </summary>
        internal static Button CreateButton(Transform parent, string name, string text, Color color, Vector2 size, Vector2 position)
        {
            RectTransform rect = CreateRect(parent, name, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            ColorBlock blocks = button.colors;
            blocks.normalColor = Color.white;
            // Tint multipliers: a value above 1 brightens on hover, 0.72 darkens on press, and the
            // disabled tint is dim and partly transparent.
            blocks.highlightedColor = new Color(1.12f, 1.12f, 1.12f);
            blocks.pressedColor = new Color(0.72f, 0.72f, 0.72f);
            blocks.disabledColor = new Color(0.35f, 0.35f, 0.35f, 0.7f);
            button.colors = blocks;
            TextMeshProUGUI label = CreateText(
                rect,
                "Label",
                text,
                16f,
                Ivory,
                TextAlignmentOptions.Center);
            RectTransform labelRect = (RectTransform)label.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(8f, 5f);
            labelRect.offsetMax = new Vector2(-8f, -5f);
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.Normal;
            // A LayoutElement is added only for the size components above zero, so (0, 48) fixes
            // the height and lets a layout group decide the width.
            if (size.x > 0f || size.y > 0f)
            {
                LayoutElement layout = rect.gameObject.AddComponent<LayoutElement>();
                if (size.x > 0f)
                {
                    layout.preferredWidth = size.x;
                    layout.minWidth = size.x;
                }
                if (size.y > 0f)
                {
                    layout.preferredHeight = size.y;
                    layout.minHeight = size.y;
                }
            }
            // A gold button gets a gold frame with the last flag set; any other colour gets the
            // dark-gold frame.
            EquipmentUiTheme.AddFantasyFrame(
                rect,
                name + " Button Frame",
                color == Gold ? Gold : EquipmentUiTheme.GoldDark,
                color == Gold);
            // Plays the click sound only when the button is still alive, active and interactable
            // at the moment of the click.
            button.onClick.AddListener(() =>
            {
                if (button != null && button.IsActive() && button.IsInteractable())
                {
                    FantasyUiTheme.TryPlayScopedClick(button.transform);
                }
            });
            return button;
        }

        /// <summary>
        /// Adds a 42-unit icon on the left of the button and moves the label to start at x 56 so
        /// the two do not overlap. A missing button or sprite adds nothing.
        /// </summary>
        internal static void AddButtonIcon(Button button, Sprite sprite)
        {
            if (button == null || sprite == null)
            {
                return;
            }

            var iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconObject.transform.SetParent(button.transform, false);
            RectTransform icon = (RectTransform)iconObject.transform;
            icon.anchorMin = new Vector2(0f, 0.5f);
            icon.anchorMax = new Vector2(0f, 0.5f);
            icon.pivot = new Vector2(0f, 0.5f);
            icon.sizeDelta = new Vector2(42f, 42f);
            icon.anchoredPosition = new Vector2(8f, 0f);
            Image iconImage = iconObject.GetComponent<Image>();
            iconImage.sprite = sprite;
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;

            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null)
            {
                ((RectTransform)label.transform).offsetMin = new Vector2(56f, 5f);
            }
        }

        /// <summary>
        /// Selected items get an ivory outline at distance 4. Others get the rarity colour at twice
        /// the border layers, for example 6 for 3 layers.
        /// </summary>
        internal static void AddRarityOutline(Button button, EquipmentRarityStyle rarity, bool selected)
        {
            Outline outline = button.gameObject.AddComponent<Outline>();
            outline.effectColor = selected ? Ivory : rarity.Color;
            float distance = selected ? 4f : rarity.BorderLayers * 2f;
            outline.effectDistance = new Vector2(distance, -distance);
        }

        /// <summary>
        /// Creates a full-stretch TextMeshPro label with the default font asset. It does not take
        /// clicks, wraps text and lets overflow spill out.
        /// </summary>
        internal static TextMeshProUGUI CreateText(Transform parent, string name, string text, float fontSize, Color color, TextAlignmentOptions alignment)
        {
            RectTransform rect = CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = TMP_Settings.defaultFontAsset;
            label.fontSize = fontSize;
            label.color = color;
            label.alignment = alignment;
            label.text = text;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Overflow;
            return label;
        }

        /// <summary>
        /// Destroys every child after index 0, keeping the panel header made by CreatePanel. Unity
        /// destroys the objects at the end of the frame, so old children remain in the hierarchy
        /// until then.
        /// </summary>
        private static void ClearAfterHeader(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 1; i--)
            {
                UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Destroys every child, iterating from the end so the indexes stay valid during the loop.
        /// </summary>
        internal static void ClearAll(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
            }
        }

        private static string StatName(EquipmentStat stat)
        {
            return EquipmentUiTheme.StatName(stat);
        }

        private static Color Hex(string value)
        {
            ColorUtility.TryParseHtmlString("#" + value, out Color color);
            return color;
        }
    }
}
