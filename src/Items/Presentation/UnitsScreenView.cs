/*
 * Builds a full-screen Unity UI that shows one selected owned unit: a top bar with home, inventory
 * and battle buttons, a collection strip of units, and two scrolling panels, one for the hero card
 * and equipment sockets and one for stats, skills and team controls. The constructor builds this
 * frame once and leaves it hidden. Each Refresh call clears both panels' content and rebuilds it
 * from a UnitInventorySnapshot, adding a 3D showcase viewport when ConfigureShowcase has supplied
 * a camera, a parent and a catalog index that holds the unit's character definition id.
 * ApplyResponsiveLayout fits the root to the screen safe area, places the panels side by side or
 * stacked, and repositions the sockets recorded by the last Refresh. ConfigureOnlineInspection
 * switches to a read-only mode with Portuguese labels, no sockets and no team buttons, and user
 * actions leave the view only through the injected callbacks.
 */
using System;
using System.Collections.Generic;
using TMPro;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Items.Presentation
{
    /// <summary>
    /// Unified Units + Inventory browser. The compact unit rail remains the
    /// common entry point for both reading data and managing deployment.
    /// </summary>
    public sealed class UnitsScreenView
    {
        /// <summary>
        /// Outer panel rects. They start stretched over the whole body and overlap until
        /// ApplyResponsiveLayout re-anchors them into their two regions.
        /// </summary>
        private readonly RectTransform identityPanel;
        private readonly RectTransform equipmentPanel;
        /// <summary>
        /// ScrollRect content transforms handed back through CreatePanel's out parameter. Refresh
        /// clears and refills them on every call, so nothing placed here lasts past the next
        /// refresh.
        /// </summary>
        private readonly Transform identityContent;
        private readonly Transform equipmentContent;
        /// <summary>
        /// Body area below the top bar. ApplyResponsiveLayout writes its bottom offset again each
        /// time it runs.
        /// </summary>
        private readonly RectTransform mainBody;
        /// <summary>
        /// Created in the constructor with the Back/Home button from CreateTopBar, so it only gets
        /// a real button if CreateTopBar has already run.
        /// </summary>
        private readonly UnitsCollectionStrip collectionStrip;
        /// <summary>
        /// The constructor rejects null for all five of these callbacks, so they can be invoked
        /// without checks.
        /// </summary>
        private readonly Action closeHome;
        private readonly Action openInventory;
        private readonly Action enterBattle;
        private readonly Action<OwnedUnitId> selectUnit;
        /// <summary>
        /// Used by a socket click only when Refresh was given no slot-selection callback. An empty
        /// slot passes null.
        /// </summary>
        private readonly Action<OwnedEquipmentId?> selectItem;
        /// <summary>
        /// Assigned inside CreateTopBar rather than in the constructor body, which is why it is not
        /// readonly.
        /// </summary>
        private Button collectionExit;
        /// <summary>
        /// Camera, parent and source index are all set by ConfigureShowcase. Refresh builds a 3D
        /// hero only when all three are present and the index holds the selected unit's character
        /// definition id.
        /// </summary>
        private UnitShowcaseCameraOwner showcaseCamera;
        private Transform showcaseParent;
        /// <summary>
        /// Keyed by character definition id. Null until ConfigureShowcase succeeds, and reset to
        /// null at the start of every ConfigureShowcase call.
        /// </summary>
        private IReadOnlyDictionary<string, UnitShowcaseSource> showcaseSources;
        /// <summary>
        /// The viewport component in the current hero area. Its GameObject is deactivated before
        /// the reference is dropped, both on reconfiguration and at the start of each Refresh.
        /// </summary>
        private UnitShowcaseViewport currentShowcase;
        /// <summary>
        /// Caption text for a unit with no 3D binding while a camera is configured. Empty means no
        /// error was recorded, and Refresh then shows a generic no-binding message instead.
        /// </summary>
        private string showcaseError = string.Empty;
        /// <summary>
        /// Hero rect and showcase flag from the most recent Refresh. ApplyResponsiveLayout reads
        /// them to resize the hero and pick the socket arrangement.
        /// </summary>
        private RectTransform heroArea;
        private bool heroHasShowcase;
        /// <summary>
        /// Set once by ConfigureOnlineInspection and never cleared. Every later Refresh reads it to
        /// hide sockets and team controls and to swap labels.
        /// </summary>
        private bool onlineInspection;

        /// <summary>
        /// Only relabels and hides objects that exist now. The flag mainly changes what the next
        /// Refresh builds, so a screen that is already shown needs another Refresh to reflect it.
        /// The Find paths must match names set in CreateTopBar and CreatePanel, or Find returns
        /// null and the chained call throws.
        /// </summary>
        public void ConfigureOnlineInspection()
        {
            onlineInspection = true;
            Transform root = Root;
            root.Find("Units Top Bar/Units Inventory").gameObject.SetActive(false);
            root.Find("Units Top Bar/Units Back Home").GetComponentInChildren<TMP_Text>().text = "VOLTAR";
            root.Find("Units Top Bar/Units Enter Battle").gameObject.SetActive(false);
            root.Find("Units Top Bar/Units Title").GetComponent<TMP_Text>().text = "UNIDADES";
            identityPanel.Find("Units Identity Region Header").GetComponent<TMP_Text>().text = "PERSONAGEM";
            equipmentPanel.Find("Units Equipment Region Header").GetComponent<TMP_Text>().text = "ATRIBUTOS E HABILIDADES";
        }

        /// <summary>
        /// Passes null for the slot-assignment and swap callbacks, the only two the full
        /// constructor does not require.
        /// </summary>
        public UnitsScreenView(
            RectTransform parent,
            Action closeHome,
            Action openInventory,
            Action enterBattle,
            Action<OwnedUnitId> selectUnit,
            Action<OwnedEquipmentId?> selectItem)
            : this(parent, closeHome, openInventory, enterBattle, selectUnit, selectItem, null, null)
        {
        }

        /// <summary>
        /// Resets every showcase field first, so an incomplete or failing configuration leaves no
        /// stale index behind. The result applies from the next Refresh, and the viewport shown now
        /// is only deactivated.
        /// </summary>
        public void ConfigureShowcase(UnitShowcaseCameraOwner camera, Transform parent, UnitsShowcaseCatalog catalog)
        {
            if (currentShowcase != null)
            {
                currentShowcase.gameObject.SetActive(false);
            }

            currentShowcase = null;
            showcaseCamera = camera;
            showcaseParent = parent;
            showcaseSources = null;
            // Stays as the caption message when any argument is null or CreateIndex throws. It is
            // cleared only after a successful index build.
            showcaseError = "3D source unavailable / PORTRAIT FALLBACK";
            if (catalog == null || camera == null || parent == null)
            {
                return;
            }

            // Only InvalidOperationException is caught, and its message is placed before the
            // fallback marker. Any other exception from CreateIndex propagates with
            // showcaseSources still null.
            try
            {
                showcaseSources = catalog.CreateIndex();
                showcaseError = string.Empty;
            }
            catch (InvalidOperationException exception)
            {
                showcaseError = exception.Message + " / PORTRAIT FALLBACK";
            }
        }

        /// <summary>
        /// Stretched over the whole parent at construction. ApplyResponsiveLayout later narrows its
        /// anchors to the safe area.
        /// </summary>
        public RectTransform Root { get; }

        /// <summary>
        /// Reads the root's own active flag, not activeInHierarchy, so it stays true even when an
        /// inactive ancestor hides the screen.
        /// </summary>
        public bool IsOpen => Root.gameObject.activeSelf;

        /// <summary>
        /// False until ApplyResponsiveLayout first runs.
        /// </summary>
        public bool IsWideLayout { get; private set; }

        /// <summary>
        /// Only toggles visibility. Content stays whatever the last Refresh built.
        /// </summary>
        public void Show()
        {
            Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Read-only refresh: team buttons are made non-interactable, the constructor's callbacks
        /// (possibly null) are bound, no slot is marked selected, and socket clicks fall back to
        /// selectItem.
        /// </summary>
        public void Refresh(UnitInventorySnapshot snapshot)
        {
            Refresh(
                snapshot,
                canMutateTeam: false,
                "Team controls require the live application authority.",
                assignSlot,
                swapTeam);
        }

        /// <summary>
        /// These two fields are the only callbacks the constructor accepts as null.
        /// </summary>
        private readonly System.Action<int> assignSlot;
        private readonly System.Action swapTeam;
        /// <summary>
        /// Socket rects from the latest Refresh, in the order of snapshot.Slots. Navigation and
        /// LayoutSockets index this list, and Refresh clears it before rebuilding.
        /// </summary>
        private readonly List<RectTransform> compactSockets = new List<RectTransform>();

        /// <summary>
        /// Checks the callbacks before the parent, so a null callback is reported even when the
        /// parent is also null. It builds the background, top bar, body, two panels and the
        /// collection strip, then hides the root until Show is called.
        /// </summary>
        public UnitsScreenView(
            RectTransform parent,
            Action closeHome,
            Action openInventory,
            Action enterBattle,
            Action<OwnedUnitId> selectUnit,
            Action<OwnedEquipmentId?> selectItem,
            Action<int> assignSlot,
            Action swapTeam)
        {
            this.assignSlot = assignSlot;
            this.swapTeam = swapTeam;
            this.closeHome = closeHome ?? throw new ArgumentNullException(nameof(closeHome));
            this.openInventory = openInventory ?? throw new ArgumentNullException(nameof(openInventory));
            this.enterBattle = enterBattle ?? throw new ArgumentNullException(nameof(enterBattle));
            this.selectUnit = selectUnit ?? throw new ArgumentNullException(nameof(selectUnit));
            this.selectItem = selectItem ?? throw new ArgumentNullException(nameof(selectItem));
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            // Full-stretch with zero offsets, so the screen initially covers its parent exactly.
            Root = EquipmentLabPresenter.CreateRect(
                parent,
                "M4 Units Screen",
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero);
            // Opaque charcoal background. As a Graphic it also catches raycasts over the whole
            // screen area.
            Root.gameObject.AddComponent<Image>().color = EquipmentUiTheme.Charcoal;

            // Must come before UnitsCollectionStrip.Create because it assigns collectionExit,
            // which the strip receives.
            CreateTopBar();
            // Body is inset 8 at each side, 228 above the bottom and 76 below the top. The top bar
            // is 68 high, so there is an 8-unit gap under it.
            RectTransform body = EquipmentLabPresenter.CreateRect(
                Root,
                "Units Body",
                Vector2.zero,
                Vector2.one,
                new Vector2(8f, 228f),
                new Vector2(-8f, -76f));
            mainBody = body;

            // Both panels share the body rect. The header strings here are replaced in online mode
            // by ConfigureOnlineInspection, which finds them by the name plus " Header".
            identityPanel = CreatePanel(body, "Units Identity Region", "UNIT PROFILE", out identityContent);
            equipmentPanel = CreatePanel(body, "Units Equipment Region", "STATS & SKILLS", out equipmentContent);
            // Parented to Root rather than the body, so it is not clipped or moved by the panels'
            // scroll areas.
            collectionStrip = UnitsCollectionStrip.Create(Root, selectUnit, collectionExit);
            Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Forwards with no selected slot and no slot-selection callback, so every socket click
        /// goes to selectItem with the slot's item id.
        /// </summary>
        public void Refresh(
            UnitInventorySnapshot snapshot,
            bool canMutateTeam,
            string teamStatus,
            Action<int> assignForSnapshot,
            Action swapForSnapshot)
        {
            Refresh(
                snapshot,
                canMutateTeam,
                teamStatus,
                assignForSnapshot,
                swapForSnapshot,
                null,
                null);
        }

        /// <summary>
        /// Rebuilds all per-unit content. In order it tears down the old showcase, clears the
        /// sockets and both content panels, refreshes the strip, builds the hero area (portrait
        /// layout, or a re-laid-out 3D layout), places the sockets, then stacks the experience
        /// text, stats table, skill cards, inventory button, team controls and a closing note in
        /// the equipment panel. snapshot.SelectedUnit is dereferenced without a check.
        /// </summary>
        public void Refresh(
            UnitInventorySnapshot snapshot,
            bool canMutateTeam,
            string teamStatus,
            Action<int> assignForSnapshot,
            Action swapForSnapshot,
            EquipmentSlot? selectedSlot,
            Action<EquipmentSlot> selectSlotForSnapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            // The old viewport belongs to the hero area about to be cleared. It is deactivated so
            // it stops showing before its reference is dropped.
            if (currentShowcase != null)
            {
                currentShowcase.gameObject.SetActive(false);
            }

            currentShowcase = null;
            // Cleared before rebuilding because CreateCompactSockets appends and pairs list
            // indexes with snapshot.Slots indexes.
            compactSockets.Clear();
            EquipmentLabPresenter.ClearAll(identityContent);
            EquipmentLabPresenter.ClearAll(equipmentContent);
            // The strip is refreshed with the selected id so its highlight matches the hero shown
            // below.
            collectionStrip.Refresh(snapshot.Units, snapshot.SelectedUnit.Id, snapshot.AvailableCharacterCount);
            UnitInventoryUnitView selectedUnit = snapshot.SelectedUnit;
            UnitShowcaseSource source = null;
            // Short-circuit order matters: TryGetValue runs last, only with a non-null index and a
            // non-empty id, and source stays null whenever hasShowcase is false.
            bool hasShowcase = showcaseCamera != null
                && showcaseParent != null
                && showcaseSources != null
                && !string.IsNullOrEmpty(selectedUnit.CharacterDefinitionId)
                && showcaseSources.TryGetValue(selectedUnit.CharacterDefinitionId, out source);
            // The 3D layout needs a taller hero (340 against 180). ApplyResponsiveLayout may raise
            // it later to fill the panel.
            RectTransform heroArea = CreateSection(
                identityContent,
                "Units Hero Area",
                EquipmentUiTheme.PanelRaised,
                EquipmentUiTheme.Gold,
                hasShowcase ? 340f : 180f);
            // Kept for ApplyResponsiveLayout, which runs independently of Refresh.
            this.heroArea = heroArea;
            heroHasShowcase = hasShowcase;
            // Portrait frame from (18,12) to (130,156) off the hero's bottom-left corner, that is
            // 112 by 144. In the 3D layout it is shrunk to a thumbnail further down.
            CreateAnchoredPortrait(
                heroArea,
                "Units Selected Portrait",
                selectedUnit.Portrait,
                new Vector2(18f, 12f),
                new Vector2(130f, 156f),
                EquipmentUiTheme.Purple,
                selectedUnit.PortraitTint,
                selectedUnit.ElementIcon);
            // Created in the scroll content, then moved into the hero with worldPositionStays
            // false, so it is positioned by the anchors below and not by the content's vertical
            // layout.
            TextMeshProUGUI identityHeading = EquipmentLabPresenter.CreateText(
                identityContent,
                "Units Selected Name",
                selectedUnit.Name.ToUpperInvariant(),
                28f,
                EquipmentUiTheme.Gold,
                TextAlignmentOptions.Center);
            identityHeading.transform.SetParent(heroArea, false);
            RectTransform identityRect = (RectTransform)identityHeading.transform;
            identityRect.anchorMin = new Vector2(0f, 1f);
            identityRect.anchorMax = Vector2.one;
            // Top-anchored band from x = 160, just right of the portrait's 130 edge, to 16 from
            // the right, and 24 to 70 below the top.
            identityRect.offsetMin = new Vector2(160f, -70f);
            identityRect.offsetMax = new Vector2(-16f, -24f);
            identityHeading.fontStyle = FontStyles.Bold;
            identityHeading.characterSpacing = 1.5f;
            // Autosizing between 12 and 28 plus ellipsis keeps long names on one line inside the
            // 46-high band.
            identityHeading.enableAutoSizing = true;
            identityHeading.fontSizeMin = 12f;
            identityHeading.fontSizeMax = 28f;
            identityHeading.overflowMode = TextOverflowModes.Ellipsis;
            // Star row pinned by its top-left corner at (164, -78), directly under the name band.
            RectTransform starRow = EquipmentUiTheme.CreateNaturalStarRow(
                heroArea,
                "Units Selected Natural Stars",
                selectedUnit.NaturalStars,
                20f);
            starRow.anchorMin = starRow.anchorMax = new Vector2(0f, 1f);
            starRow.pivot = new Vector2(0f, 1f);
            starRow.anchoredPosition = new Vector2(164f, -78f);
            starRow.sizeDelta = new Vector2(150f, 24f);
            // Full-stretch text placed by offsets, under the stars and right of the portrait.
            // Reads, for example, "FAMILY • ELEMENT • LV. 7" with the enum names uppercased.
            CreateAnchoredText(
                heroArea,
                "Units Selected Identity",
                string.Format(
                    "{0}  •  {1}  •  LV. {2}",
                    selectedUnit.Family.ToString().ToUpperInvariant(),
                    selectedUnit.Element.ToString().ToUpperInvariant(),
                    selectedUnit.Level),
                16f,
                EquipmentUiTheme.Ivory,
                new Vector2(160f, 38f),
                new Vector2(-16f, -108f),
                TextAlignmentOptions.Left,
                true);
            // Default caption. It is replaced in the 3D branch, in the no-binding branch when a
            // camera exists, and in online mode.
            CreateAnchoredText(
                heroArea,
                "Units Hero Caption",
                string.Format("RESONANCE {0}  •  OWNED ID {1}", selectedUnit.Resonance, selectedUnit.Id.Value),
                12f,
                EquipmentUiTheme.Cyan,
                new Vector2(160f, 8f),
                new Vector2(-16f, -146f),
                TextAlignmentOptions.Left,
                false);
            // The 3D layout reuses the objects built above and re-anchors them: the name spans the
            // top, the portrait becomes a small thumbnail at top right, the caption moves to a
            // bottom strip, and a viewport with a control row fills the middle.
            if (hasShowcase)
            {
                // The name's right edge moves 44 in from the right to clear the thumbnail, which
                // is 28 wide and 8 from the edge.
                identityRect.offsetMin = new Vector2(16f, -44f);
                identityRect.offsetMax = new Vector2(-44f, -8f);
                starRow.anchoredPosition = new Vector2(16f, -48f);
                // Looked up by the names given when these objects were created above, so those
                // names must stay in step.
                RectTransform identityText = (RectTransform)heroArea.Find("Units Selected Identity");
                identityText.anchorMin = new Vector2(0f, 1f);
                identityText.anchorMax = Vector2.one;
                identityText.offsetMin = new Vector2(178f, -83f);
                identityText.offsetMax = new Vector2(-12f, -44f);
                identityText.GetComponent<TextMeshProUGUI>().fontSize = 13f;
                // Top-right anchor and pivot so the 28x36 thumbnail sits 8 in from that corner.
                RectTransform portraitRect = (RectTransform)heroArea.Find("Units Selected Portrait");
                portraitRect.anchorMax = portraitRect.anchorMin = Vector2.one;
                portraitRect.pivot = Vector2.one;
                portraitRect.sizeDelta = new Vector2(28f, 36f);
                portraitRect.anchoredPosition = new Vector2(-8f, -8f);

                // Initial text only. The viewport's callback overwrites it as the 3D preview
                // reports progress.
                TextMeshProUGUI caption = heroArea.Find("Units Hero Caption").GetComponent<TextMeshProUGUI>();
                caption.text = string.Format(
                    "RESONANCE {0} | 3D PREVIEW INITIALIZING / PORTRAIT FALLBACK",
                    selectedUnit.Resonance);
                // After these steps the caption is a 26-high strip from 3 to 29 above the hero's
                // bottom, inset 12 on each side. The later anchorMax and offsetMax writes turn the
                // zero-width box into that full-width strip.
                RectTransform captionRect = (RectTransform)caption.transform;
                captionRect.anchorMin = captionRect.anchorMax = Vector2.zero;
                captionRect.pivot = Vector2.zero;
                captionRect.anchoredPosition = new Vector2(12f, 3f);
                captionRect.sizeDelta = new Vector2(0f, 26f);
                captionRect.anchorMax = new Vector2(1f, 0f);
                captionRect.offsetMax = new Vector2(-12f, 29f);
                caption.fontSize = 11f;
                // Viewport fills the hero between 80 in from each side, 66 above the bottom and 90
                // below the top, leaving room for the header rows above and the controls and
                // caption below.
                RectTransform viewportFrame = EquipmentLabPresenter.CreateRect(
                    heroArea,
                    "Units 3D Showcase",
                    Vector2.zero,
                    Vector2.one,
                    new Vector2(80f, 66f),
                    new Vector2(-80f, -90f));
                // The frame carries a RawImage alongside the viewport component added next.
                viewportFrame.gameObject.AddComponent<RawImage>();
                currentShowcase = viewportFrame.gameObject.AddComponent<UnitShowcaseViewport>();
                // The message callback captures this refresh's caption and unit. The null test
                // uses Unity's overloaded comparison, so it does nothing once the caption object
                // has been destroyed. In online mode the message text is never shown: one starting
                // with "PROVISIONAL STATIC" gives a drag and scroll-wheel hint, and any other
                // gives a loading notice.
                currentShowcase.Configure(
                    showcaseCamera,
                    showcaseParent,
                    source,
                    message =>
                    {
                        if (caption != null)
                            caption.text = onlineInspection
                                ? (message.StartsWith("PROVISIONAL STATIC", StringComparison.Ordinal)
                                    ? "Arraste para girar · Roda para aproximar"
                                    : "Carregando a apresentação 3D…")
                                : string.Format("RESONANCE {0} | {1}", selectedUnit.Resonance, message);
                    });
                // Bottom-stretch row from 90 in at each side, 32 to 62 above the bottom, just
                // above the caption strip. The sizeDelta write reasserts the 30-unit height.
                RectTransform controls = EquipmentLabPresenter.CreateRect(
                    heroArea,
                    "Units 3D Controls",
                    new Vector2(0f, 0f),
                    new Vector2(1f, 0f),
                    new Vector2(90f, 32f),
                    new Vector2(-90f, 62f));
                controls.sizeDelta = new Vector2(controls.sizeDelta.x, 30f);
                // The layout group splits the row width among the five buttons, which each flex
                // equally through AddShowcaseControl.
                HorizontalLayoutGroup layout = controls.gameObject.AddComponent<HorizontalLayoutGroup>();
                layout.spacing = 4f;
                layout.childControlWidth = true;
                layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childForceExpandHeight = true;
                // Method groups bind to this refresh's viewport instance, so the buttons act on
                // the viewport built in this call.
                AddShowcaseControl(controls, "Left", "<", currentShowcase.OrbitLeft);
                AddShowcaseControl(controls, "Right", ">", currentShowcase.OrbitRight);
                AddShowcaseControl(controls, "Zoom In", "+", currentShowcase.ZoomIn);
                AddShowcaseControl(controls, "Zoom Out", "-", currentShowcase.ZoomOut);
                AddShowcaseControl(controls, "Reset", "RESET", currentShowcase.ResetView);
            }
            else if (showcaseCamera != null)
            {
                heroArea.Find("Units Hero Caption").GetComponent<TextMeshProUGUI>().text =
                    "RESONANCE " + selectedUnit.Resonance + " | "
                    + (string.IsNullOrEmpty(showcaseError) ? "NO EXACT 3D BINDING / PORTRAIT FALLBACK" : showcaseError);
            }

            // With a showcase the sockets sit in the hero around the model. Otherwise they get
            // their own 170-high section below the hero.
            RectTransform sockets = hasShowcase
                ? heroArea
                : CreateSection(
                    identityContent,
                    "Units Equipment Sockets",
                    EquipmentUiTheme.PanelInset,
                    EquipmentUiTheme.GoldDark,
                    170f);
            if (!onlineInspection)
            {
                CreateCompactSockets(sockets, snapshot, selectedSlot, selectSlotForSnapshot, hasShowcase);
            }
            // In online mode the caption is overwritten after Configure, so the callback's later
            // messages can replace it again. The socket section is hidden only when it is
            // separate, since in the 3D layout it is the hero itself.
            if (onlineInspection)
            {
                heroArea.Find("Units Hero Caption").GetComponent<TMP_Text>().text = "Prévia 3D do personagem";
                if (!hasShowcase)
                {
                    sockets.gameObject.SetActive(false);
                }
            }

            // Total experience and ascension are nullable. A missing value shows an "UNAVAILABLE"
            // line instead of a number.
            AddText(equipmentContent, "Units Actual Experience",
                selectedUnit.TotalExperience.HasValue ? "TOTAL XP  " + selectedUnit.TotalExperience.Value : "XP UNAVAILABLE",
                16f, EquipmentUiTheme.Cyan, 32f, TextAlignmentOptions.Left);
            AddText(equipmentContent, "Units Actual Ascension",
                onlineInspection ? "Projeção da Alpha · passivas descritas abaixo" : selectedUnit.Ascension.HasValue ? "ASCENSION  " + selectedUnit.Ascension.Value : "ASCENSION UNAVAILABLE",
                16f, EquipmentUiTheme.Cyan, 32f, TextAlignmentOptions.Left);
            AddText(equipmentContent, "Units Equipment Owner", "LOADOUT  •  " + selectedUnit.Name.ToUpperInvariant(), 13f,
                EquipmentUiTheme.Gold, 30f, TextAlignmentOptions.Left);
            // Stats panel with a fixed 250 height. Rows start 48 from the top with a 22 stride and
            // are 21 high, so row n ends 69 + 22n down, which fits the header plus eight stat
            // rows.
            RectTransform statsPanel = CreateSection(
                equipmentContent,
                "Units Stats Panel",
                EquipmentUiTheme.PanelInset,
                EquipmentUiTheme.GoldDark,
                250f);
            // Rows are absolutely positioned inside the panel, so the header row must be added
            // first to take row index 0.
            AddSectionTitle(statsPanel, "Units Stats Header", onlineInspection ? "ATRIBUTOS  •  BASE / COM PASSIVA / BÔNUS" : "STATS  •  BASE / EQUIPPED / DELTA");
            AddStatRow(statsPanel, onlineInspection ? "ATRIBUTO" : "STAT", "BASE", onlineInspection ? "BATALHA" : "EQUIPPED", "Δ", EquipmentUiTheme.Cyan, true);
            foreach (UnitInventoryStatView stat in selectedUnit.Stats)
            {
                // Colour follows the sign of the delta: positive, negative, or neutral ivory when
                // zero, applied to the base, equipped and delta cells.
                Color color = stat.Delta > 0
                    ? EquipmentUiTheme.Positive
                    : stat.Delta < 0
                        ? EquipmentUiTheme.Negative
                        : EquipmentUiTheme.Ivory;
                AddStatRow(statsPanel, stat.Name, stat.Natural.ToString(), stat.Equipped.ToString(), EquipmentUiTheme.DeltaText(stat.Delta), color, false);
            }
            // Height grows with the number of skills: 54 + 96 per card, at least 104. Two skills
            // give 246, and none give 104.
            RectTransform skillsPanel = CreateSection(
                equipmentContent,
                "Units Skills Panel",
                EquipmentUiTheme.PanelInset,
                EquipmentUiTheme.PurpleBright,
                Mathf.Max(104f, 54f + selectedUnit.Skills.Count * 96f));
            AddSectionTitle(skillsPanel, "Units Skills Header", onlineInspection ? "HABILIDADES E PASSIVA" : "SKILLS  •  AUTHORED / READ ONLY");
            foreach (UnitInventorySkillView skill in selectedUnit.Skills)
            {
                AddSkillCard(skillsPanel, skill);
            }

            // Always built so the layout stays the same, then hidden in online mode.
            Button open = EquipmentLabPresenter.CreateButton(
                equipmentContent,
                "Units Open Inventory",
                "OPEN INVENTORY",
                EquipmentUiTheme.Gold,
                new Vector2(0f, 52f),
                Vector2.zero);
            // The lambda reads the field when clicked, not when the listener is added.
            open.onClick.AddListener(() => openInventory());
            if (onlineInspection)
            {
                open.gameObject.SetActive(false);
                // Found by the name given to the owner line above. Only the first child with that
                // name is hidden.
                equipmentContent.Find("Units Equipment Owner").gameObject.SetActive(false);
            }
            else
            {
                // Every id in TeamOwnedUnitIds must match a unit in snapshot.Units, or
                // Enumerable.First throws InvalidOperationException. The caller's status text goes
                // on a second line.
                AddText(equipmentContent, "Units Team Status", "TEAM  •  " + string.Join(" / ", System.Linq.Enumerable.Select(snapshot.TeamOwnedUnitIds,
                    id => System.Linq.Enumerable.First(snapshot.Units, unit => unit.Id == id).Name)) + "\n" + teamStatus, 13f, EquipmentUiTheme.Ivory, 48f);
                // Three fixed buttons. The two assign buttons pass 0 and 1 to the callback while
                // their labels read 1 and 2.
                Button[] team =
                {
                    EquipmentLabPresenter.CreateButton(equipmentContent, "Units Assign Slot 1", "SET AS SLOT 1", EquipmentUiTheme.Purple, new Vector2(0f, 44f), Vector2.zero),
                    EquipmentLabPresenter.CreateButton(equipmentContent, "Units Assign Slot 2", "SET AS SLOT 2", EquipmentUiTheme.Purple, new Vector2(0f, 44f), Vector2.zero),
                    EquipmentLabPresenter.CreateButton(equipmentContent, "Units Swap Team", "SWAP", EquipmentUiTheme.Purple, new Vector2(0f, 44f), Vector2.zero),
                };
                team[0].onClick.AddListener(() => assignForSnapshot(0));
                team[1].onClick.AddListener(() => assignForSnapshot(1));
                team[2].onClick.AddListener(() => swapForSnapshot());
                // All three are built either way, but only clickable when the caller allows team
                // changes.
                foreach (Button button in team) button.interactable = canMutateTeam;
            }
            AddText(equipmentContent, "Units Equipment Note", onlineInspection
                ? "A aparência usa os modelos aprovados. Equipamentos online serão integrados separadamente."
                : "STATS ONLY • MODEL OUTFIT IS FIXED\nMOVEMENT REMAINS UNCHANGED BY EQUIPMENT",
                13f, EquipmentUiTheme.Cyan, 40f, TextAlignmentOptions.Center);
        }

        /// <summary>
        /// Builds one socket button per snapshot slot, in slot order. Each gets a rarity frame, an
        /// item icon and a state label, plus a cyan frame when it is the selected slot. Clicks go
        /// to the slot-selection callback when given, otherwise to selectItem. It then adds a
        /// body-region marker for the selected slot in the 3D layout, wires grid navigation with
        /// edge clamping, and lays the sockets out.
        /// </summary>
        private void CreateCompactSockets(RectTransform parent, UnitInventorySnapshot snapshot, EquipmentSlot? selectedSlot,
            Action<EquipmentSlot> intent, bool aroundModel)
        {
            foreach (UnitInventorySlotView slot in snapshot.Slots)
            {
                // With no selected slot the lifted comparison is false, so no socket is marked.
                bool selected = selectedSlot == slot.Slot;
                // An empty slot gets the dark gold frame. An equipped one takes its item's rarity
                // colour.
                Color rarity = slot.Item == null ? EquipmentUiTheme.GoldDark : slot.Item.RarityStyle.Color;
                Button socket = EquipmentLabPresenter.CreateButton(parent, "Units Slot " + slot.Slot, string.Empty,
                    EquipmentUiTheme.PanelInset, new Vector2(68f, 68f), Vector2.zero);
                RectTransform rect = (RectTransform)socket.transform;
                // ignoreLayout keeps a parent layout group from positioning the socket, since
                // LayoutSockets places it by anchors. This relies on CreateButton giving the
                // button a LayoutElement.
                socket.gameObject.GetComponent<LayoutElement>().ignoreLayout = true;
                compactSockets.Add(rect);
                // ColorBlock is a struct, so it is copied, edited and assigned back for the change
                // to take effect.
                ColorBlock colors = socket.colors;
                colors.highlightedColor = EquipmentUiTheme.SurfaceTint(EquipmentUiTheme.Cyan, 0.50f);
                colors.selectedColor = colors.highlightedColor;
                colors.pressedColor = EquipmentUiTheme.Gold;
                socket.colors = colors;
                EquipmentUiTheme.AddFantasyFrame(rect, "Equipment Socket Rarity", rarity, slot.Item != null);
                TextMeshProUGUI label = socket.GetComponentInChildren<TextMeshProUGUI>();
                label.text = slot.Slot.ToString().ToUpperInvariant();
                label.fontSize = 10f;
                label.alignment = TextAlignmentOptions.Top;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                ((RectTransform)label.transform).offsetMin = new Vector2(2f, 2f);
                ((RectTransform)label.transform).offsetMax = new Vector2(-2f, -2f);

                // Icon spans 20-80% of the width and 28-78% of the height, below the slot name at
                // the top.
                Image icon = EquipmentLabPresenter.CreateRect(rect, "Icon", new Vector2(0.2f, 0.28f), new Vector2(0.8f, 0.78f), Vector2.zero, Vector2.zero)
                    .gameObject.AddComponent<Image>();
                icon.sprite = slot.Item?.Icon;
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                // With no sprite the icon is tinted dark brown and reads as an empty well. A
                // sprite is shown untinted.
                icon.color = icon.sprite == null ? EquipmentUiTheme.DeepBrown : Color.white;
                // State text in the lower part of the socket, where SELECTED wins over EMPTY or
                // EQUIPPED.
                CreateAnchoredText(rect, "Units Socket State", selected ? "SELECTED" : slot.Item == null ? "EMPTY" : "EQUIPPED",
                    9f, selected ? EquipmentUiTheme.Cyan : EquipmentUiTheme.Ivory,
                    new Vector2(2f, 2f), new Vector2(-2f, -50f), TextAlignmentOptions.Center, true);
                if (selected)
                {
                    EquipmentUiTheme.AddFantasyFrame(rect, "Units Selected Socket", EquipmentUiTheme.Cyan, true);
                }

                // Copied per iteration so the listener reports this socket's slot.
                EquipmentSlot captured = slot.Slot;
                socket.onClick.AddListener(() =>
                {
                    if (intent != null)
                    {
                        intent(captured);
                    }
                    else
                    {
                        // The null-conditional chain yields null for an empty slot, so selectItem
                        // receives "no item".
                        selectItem(slot.Item?.Item.Id);
                    }
                });
            }

            // The cue is drawn only in the 3D layout, over the model, and only when a slot is
            // selected.
            if (selectedSlot.HasValue && aroundModel)
            {
                // Maps the selected slot to a normalized anchor point in the hero. Any slot value
                // not listed falls to the last point, (0.63, 0.62).
                Vector2 cue = selectedSlot.Value == EquipmentSlot.Weapon
                    ? new Vector2(0.50f, 0.72f)
                    : selectedSlot.Value == EquipmentSlot.Head
                        ? new Vector2(0.38f, 0.47f)
                        : selectedSlot.Value == EquipmentSlot.Armor
                            ? new Vector2(0.50f, 0.52f)
                            : selectedSlot.Value == EquipmentSlot.Boots
                                ? new Vector2(0.63f, 0.43f)
                                : selectedSlot.Value == EquipmentSlot.Gloves
                                    ? new Vector2(0.50f, 0.30f)
                                    : new Vector2(0.63f, 0.62f);
                // Point-anchored at the cue with a centred pivot, so the 44x24 box is centred on
                // that point.
                RectTransform region = EquipmentLabPresenter.CreateRect(
                    parent, "Units Body Region Cue", cue, cue, Vector2.zero, Vector2.zero);
                region.sizeDelta = new Vector2(44f, 24f);
                Image regionFill = region.gameObject.AddComponent<Image>();
                // Translucent fill, and raycasts are off so the cue never blocks clicks on the
                // viewport beneath it.
                regionFill.color = new Color(0.25f, 0.9f, 1f, 0.12f);
                regionFill.raycastTarget = false;
                EquipmentUiTheme.AddFantasyFrame(region, "Units Body Region Cue Frame", EquipmentUiTheme.Cyan, false);
                CreateAnchoredText(region, "Units Body Region Label", selectedSlot.Value.ToString().ToUpperInvariant(), 9f,
                    EquipmentUiTheme.Cyan, Vector2.zero, Vector2.zero, TextAlignmentOptions.Center, true);
            }

            // Column count must match LayoutSockets: two columns down the sides of the model, or a
            // three-wide grid.
            int columns = aroundModel ? 2 : 3;
            // Explicit navigation with clamped edges. With 6 sockets in 3 columns, index 4 goes
            // left to 3, right to 5, up to 1, and down to itself since 7 ≥ 6. With 2 columns,
            // index 1 goes right and up to itself.
            for (int index = 0; index < compactSockets.Count; index++)
            {
                Button current = compactSockets[index].GetComponent<Button>();
                UnityEngine.UI.Navigation navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit };
                navigation.selectOnLeft = compactSockets[index % columns == 0 ? index : index - 1].GetComponent<Button>();
                navigation.selectOnRight = compactSockets[index % columns == columns - 1 ? index : index + 1].GetComponent<Button>();
                navigation.selectOnUp = compactSockets[index < columns ? index : index - columns].GetComponent<Button>();
                navigation.selectOnDown = compactSockets[index + columns >= compactSockets.Count ? index : index + columns].GetComponent<Button>();
                current.navigation = navigation;
                // Index i of compactSockets pairs with snapshot.Slots[i] because both were filled
                // in the same loop after the clear. Focus is set only when the screen is active in
                // the hierarchy and an EventSystem exists.
                if (selectedSlot.HasValue
                    && snapshot.Slots[index].Slot == selectedSlot.Value
                    && Root.gameObject.activeInHierarchy
                    && EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(current.gameObject);
                }
            }

            // Sizes and positions the new sockets using the current canvas scale.
            LayoutSockets(aroundModel);
        }

        /// <summary>
        /// Size is max(56, 44 / canvas scale), with the scale floored at 0.1. A scale of 0.5 gives
        /// 88, while 1 or more gives 56. Around the model, even indexes go left and odd go right,
        /// starting 86 below the top with a stride of size + 5, so index 3 at size 56 sits at -147
        /// on the right. Otherwise three centred columns at 1/6, 1/2 and 5/6 start 6 below the top
        /// with a stride of size + 8.
        /// </summary>
        private void LayoutSockets(bool aroundModel)
        {
            Canvas canvas = Root.GetComponentInParent<Canvas>();
            float scale = canvas == null ? 1f : Mathf.Max(0.1f, canvas.scaleFactor);
            float size = Mathf.Max(56f, 44f / scale);
            for (int index = 0; index < compactSockets.Count; index++)
            {
                RectTransform area = compactSockets[index];
                area.sizeDelta = new Vector2(size, size);
                if (aroundModel)
                {
                    bool left = index % 2 == 0;
                    area.anchorMin = area.anchorMax = new Vector2(left ? 0f : 1f, 1f);
                    area.pivot = new Vector2(left ? 0f : 1f, 1f);
                    area.anchoredPosition = new Vector2(left ? 8f : -8f, -86f - (index / 2) * (size + 5f));
                }
                else
                {
                    area.anchorMin = area.anchorMax = new Vector2((index % 3 + 0.5f) / 3f, 1f);
                    area.pivot = new Vector2(0.5f, 1f);
                    area.anchoredPosition = new Vector2(0f, -6f - (index / 3) * (size + 8f));
                }
            }
        }
        /// <summary>
        /// One flexible button in the 3D control row. A LayoutElement is added only if the button
        /// lacks one, then given a 26 minimum, 40 preferred and equal flexible width.
        /// </summary>
        private static void AddShowcaseControl(Transform parent, string name, string label, Action action)
        {
            Button button = EquipmentLabPresenter.CreateButton(parent, "Units 3D " + name, label, EquipmentUiTheme.Purple, new Vector2(40f, 30f), Vector2.zero);
            button.onClick.AddListener(() => action());
            LayoutElement layout = button.GetComponent<LayoutElement>();
            if (layout == null)
            {
                layout = button.gameObject.AddComponent<LayoutElement>();
            }
            layout.minWidth = 26f;
            layout.preferredWidth = 40f;
            layout.flexibleWidth = 1f;
            button.GetComponentInChildren<TextMeshProUGUI>().fontSize = 12f;
        }

        /// <summary>
        /// Gold 68x18 tag pinned 9 in and 8 up from the parent's bottom-left corner. Its bold
        /// charcoal label ignores raycasts.
        /// </summary>
        private static void CreateBottomLeftMarker(Transform parent, string name, string value)
        {
            RectTransform frame = EquipmentLabPresenter.CreateRect(parent, name, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            frame.pivot = Vector2.zero;
            frame.sizeDelta = new Vector2(68f, 18f);
            frame.anchoredPosition = new Vector2(9f, 8f);
            Image box = frame.gameObject.AddComponent<Image>();
            box.color = EquipmentUiTheme.Gold;
            box.raycastTarget = false;
            TextMeshProUGUI text = EquipmentLabPresenter.CreateText(frame, "Label", value, 10f, EquipmentUiTheme.Charcoal, TextAlignmentOptions.Center);
            text.fontStyle = FontStyles.Bold;
            text.raycastTarget = false;
        }

        /// <summary>
        /// Expects the full screen's width and height, scaled here by the safe-area fraction. For
        /// example, a 2400-wide screen with a safe area from 100 to 2300 turns width 2400 into
        /// 2200. The layout is wide only when that width is at least 1000 and no less than the
        /// height.
        /// </summary>
        public void ApplyResponsiveLayout(float width, float height)
        {
            // Screen sizes are floored at 1 so the fraction divisions cannot divide by zero.
            float screenWidth = Mathf.Max(1f, Screen.width);
            float screenHeight = Mathf.Max(1f, Screen.height);
            Rect safeArea = Screen.safeArea;
            // An empty safe-area rect is treated as the whole screen.
            if (safeArea.width <= 0f || safeArea.height <= 0f)
            {
                safeArea = new Rect(0f, 0f, screenWidth, screenHeight);
            }
            float left = Mathf.Clamp01(safeArea.xMin / screenWidth);
            float bottom = Mathf.Clamp01(safeArea.yMin / screenHeight);
            float right = Mathf.Clamp01(safeArea.xMax / screenWidth);
            float top = Mathf.Clamp01(safeArea.yMax / screenHeight);
            Root.anchorMin = new Vector2(left, bottom);
            Root.anchorMax = new Vector2(right, top);
            Root.offsetMin = Root.offsetMax = Vector2.zero;
            width *= right - left;
            height *= top - bottom;
            // Restores the body's bottom inset to the constructor's value.
            mainBody.offsetMin = new Vector2(8f, 228f);
            IsWideLayout = width >= 1000f && width >= height;
            if (IsWideLayout)
            {
                // Wide: identity takes the left 65% and equipment the right 35%, with 5 units of
                // gap on each side of the split.
                SetRegion(identityPanel, Vector2.zero, new Vector2(0.65f, 1f), Vector2.zero, new Vector2(-5f, 0f));
                SetRegion(equipmentPanel, new Vector2(0.65f, 0f), Vector2.one, new Vector2(5f, 0f), Vector2.zero);
            }
            else
            {
                // Stacked: identity takes the top 60% and equipment the bottom 40%, again split by
                // 5 units on each side.
                SetRegion(identityPanel, new Vector2(0f, 0.40f), Vector2.one, new Vector2(0f, 5f), Vector2.zero);
                SetRegion(equipmentPanel, Vector2.zero, new Vector2(1f, 0.40f), Vector2.zero, new Vector2(0f, -5f));
            }

            // Grows the 3D hero to fill the identity panel minus 68 for the header and padding,
            // but never below 330. A 500-high panel gives 432, and 350 gives 330. This relies on
            // CreateSection's LayoutElement.
            if (heroArea != null && heroHasShowcase)
            {
                heroArea.GetComponent<LayoutElement>().preferredHeight =
                    Mathf.Max(330f, identityPanel.rect.height - 68f);
            }
            // Reuses the last Refresh's arrangement. With no sockets recorded the loop does
            // nothing, so calling this before any Refresh is harmless.
            LayoutSockets(heroHasShowcase);
        }

        /// <summary>
        /// A 68-high bar pinned to the top edge. A horizontal layout orders the back button, a
        /// flexible title, then the inventory and battle buttons. ConfigureOnlineInspection finds
        /// these children by the names given here.
        /// </summary>
        private void CreateTopBar()
        {
            RectTransform bar = EquipmentLabPresenter.CreateRect(Root, "Units Top Bar",
                new Vector2(0f, 1f), Vector2.one, Vector2.zero, new Vector2(0f, 68f));
            // Anchors, pivot and size are set explicitly so the bar hangs from the top edge at a
            // fixed height.
            bar.anchorMin = new Vector2(0f, 1f);
            bar.anchorMax = Vector2.one;
            bar.pivot = new Vector2(0.5f, 1f);
            bar.sizeDelta = new Vector2(0f, 68f);
            bar.anchoredPosition = Vector2.zero;
            bar.gameObject.AddComponent<Image>().color = EquipmentUiTheme.Brown;
            EquipmentUiTheme.AddFantasyFrame(bar, "Units Top Bar Frame", EquipmentUiTheme.GoldDark, false);
            HorizontalLayoutGroup layout = bar.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(16, 16, 10, 10);
            layout.spacing = 12f;
            // With forced expansion off, only the title's flexibleWidth takes up spare width,
            // pushing the buttons to the ends.
            layout.childForceExpandWidth = false;
            layout.childAlignment = TextAnchor.MiddleCenter;
            collectionExit = EquipmentLabPresenter.CreateButton(
                bar,
                "Units Back Home",
                "BACK / HOME",
                EquipmentUiTheme.Purple,
                new Vector2(148f, 48f),
                Vector2.zero);
            // Clicks call the field through the lambda, and UnitsCollectionStrip also receives
            // this same button.
            collectionExit.onClick.AddListener(() => closeHome());
            TextMeshProUGUI title = EquipmentLabPresenter.CreateText(bar, "Units Title", "UNITS", 30f,
                EquipmentUiTheme.Gold, TextAlignmentOptions.Center);
            title.fontStyle = FontStyles.Bold;
            title.characterSpacing = 4f;
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Button inventory = EquipmentLabPresenter.CreateButton(bar, "Units Inventory", "INVENTORY",
                EquipmentUiTheme.Purple, new Vector2(150f, 48f), Vector2.zero);
            inventory.onClick.AddListener(() => openInventory());
            Button battle = EquipmentLabPresenter.CreateButton(bar, "Units Enter Battle", "ENTER BATTLE",
                EquipmentUiTheme.Gold, new Vector2(168f, 48f), Vector2.zero);
            battle.onClick.AddListener(() => enterBattle());
        }

        /// <summary>
        /// Builds a framed brown panel with a header strip and title, and a vertically scrolling,
        /// masked area inset 8 at the sides and bottom and 44 from the top. The content rect hangs
        /// from the top and grows to its children's preferred height, and it is returned through
        /// content for Refresh to fill.
        /// </summary>
        private static RectTransform CreatePanel(Transform parent, string name, string heading, out Transform content)
        {
            RectTransform panel = EquipmentLabPresenter.CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            panel.gameObject.AddComponent<Image>().color = EquipmentUiTheme.Brown;
            EquipmentUiTheme.AddFantasyFrame(panel, name + " Frame", EquipmentUiTheme.GoldDark, false);

            RectTransform stripRect = EquipmentLabPresenter.CreateRect(
                panel,
                name + " Header Strip",
                new Vector2(0f, 1f),
                Vector2.one,
                new Vector2(6f, -42f),
                new Vector2(-6f, -5f));
            Image strip = stripRect.gameObject.AddComponent<Image>();
            strip.color = EquipmentUiTheme.PanelRaised;
            strip.raycastTarget = false;

            TextMeshProUGUI header = EquipmentLabPresenter.CreateText(
                panel,
                name + " Header",
                heading,
                20f,
                EquipmentUiTheme.Gold,
                TextAlignmentOptions.Left);
            header.fontStyle = FontStyles.Bold;
            RectTransform headerRect = (RectTransform)header.transform;
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = Vector2.one;
            headerRect.pivot = new Vector2(0.5f, 1f);
            headerRect.offsetMin = new Vector2(10f, -38f);
            headerRect.offsetMax = new Vector2(-10f, -8f);

            RectTransform scrollArea = EquipmentLabPresenter.CreateRect(
                panel,
                name + " Scroll",
                Vector2.zero,
                Vector2.one,
                new Vector2(8f, 8f),
                new Vector2(-8f, -44f));
            scrollArea.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.08f);
            // The Mask clips content to the scroll area using the Image as its graphic.
            // showMaskGraphic false keeps the faint fill itself from being drawn.
            scrollArea.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            ScrollRect scrollRect = scrollArea.gameObject.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            RectTransform scrollContent = EquipmentLabPresenter.CreateRect(
                scrollArea,
                name + " Content",
                new Vector2(0f, 1f),
                Vector2.one,
                Vector2.zero,
                Vector2.zero);
            scrollContent.pivot = new Vector2(0.5f, 1f);
            VerticalLayoutGroup stack = scrollContent.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.padding = new RectOffset(8, 8, 8, 8);
            stack.spacing = 6f;
            // Children keep their preferred heights, which come from the LayoutElements that
            // CreateSection and AddText attach.
            stack.childForceExpandHeight = false;
            stack.childForceExpandWidth = true;
            scrollContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scrollRect.viewport = scrollArea;
            scrollRect.content = scrollContent;
            content = scrollContent;
            return panel;
        }

        /// <summary>
        /// Sections live in a vertical layout, so height comes only from the LayoutElement's
        /// preferred height. The stretch anchors are overridden by the layout.
        /// </summary>
        private static RectTransform CreateSection(Transform parent, string name, Color surface, Color frame, float height)
        {
            RectTransform rect = EquipmentLabPresenter.CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            LayoutElement sizing = rect.gameObject.AddComponent<LayoutElement>();
            sizing.preferredHeight = height;
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = surface;
            image.raycastTarget = false;
            EquipmentUiTheme.AddFantasyFrame(rect, name + " Frame", frame, false);
            return rect;
        }

        /// <summary>
        /// Title strip 8 to 42 below the parent's top, 34 high, which clears the 48-unit start used
        /// by table rows and skill cards.
        /// </summary>
        private static void AddSectionTitle(RectTransform parent, string name, string text)
        {
            RectTransform dividerRect = EquipmentLabPresenter.CreateRect(
                parent,
                name + " Strip",
                new Vector2(0f, 1f),
                Vector2.one,
                new Vector2(8f, -42f),
                new Vector2(-8f, -8f));
            Image divider = dividerRect.gameObject.AddComponent<Image>();
            divider.color = EquipmentUiTheme.PanelRaised;
            divider.raycastTarget = false;
            CreateAnchoredText(dividerRect, name, text, 14f, EquipmentUiTheme.Gold,
                new Vector2(10f, 4f), new Vector2(-10f, -4f), TextAlignmentOptions.Left, true);
        }

        /// <summary>
        /// The row index is found by counting existing rows by name prefix, inactive ones included,
        /// so rows stack in call order. Row n sits 48 + 22n below the top. Only even non-header
        /// rows get a faint stripe, so with the header as row 0, stat rows 2, 4 and so on are
        /// striped. Columns split the width at 34%, 55% and 78%.
        /// </summary>
        private static void AddStatRow(
            RectTransform parent,
            string stat,
            string natural,
            string equipped,
            string delta,
            Color color,
            bool header)
        {
            int rowCount = 0;
            foreach (RectTransform child in parent.GetComponentsInChildren<RectTransform>(true))
            {
                if (child.name.StartsWith("Units Stat Table Row ", StringComparison.Ordinal))
                {
                    rowCount++;
                }
            }

            float offset = 48f + rowCount * 22f;
            RectTransform row = EquipmentLabPresenter.CreateRect(
                parent,
                "Units Stat Table Row " + rowCount,
                new Vector2(0f, 1f),
                Vector2.one,
                new Vector2(10f, -offset - 21f),
                new Vector2(-10f, -offset));
            if (!header && rowCount % 2 == 0)
            {
                Image fill = row.gameObject.AddComponent<Image>();
                fill.color = new Color(1f, 1f, 1f, 0.025f);
                fill.raycastTarget = false;
            }

            AddTableCell(row, "Stat", stat, 0f, 0.34f, header ? EquipmentUiTheme.Cyan : EquipmentUiTheme.Ivory, TextAlignmentOptions.Left, header);
            AddTableCell(row, "Base", natural, 0.34f, 0.55f, color, TextAlignmentOptions.Center, header);
            AddTableCell(row, "Equipped", equipped, 0.55f, 0.78f, color, TextAlignmentOptions.Center, header);
            AddTableCell(row, "Delta", delta, 0.78f, 1f, color, TextAlignmentOptions.Right, header);
        }

        /// <summary>
        /// The cell spans its row's full height between the given horizontal anchor fractions, with
        /// 4 units of padding inside each edge.
        /// </summary>
        private static void AddTableCell(
            Transform row,
            string name,
            string text,
            float min,
            float max,
            Color color,
            TextAlignmentOptions alignment,
            bool bold)
        {
            TextMeshProUGUI cell = EquipmentLabPresenter.CreateText(row, name, text, 12f, color, alignment);
            RectTransform rect = (RectTransform)cell.transform;
            rect.anchorMin = new Vector2(min, 0f);
            rect.anchorMax = new Vector2(max, 1f);
            rect.offsetMin = new Vector2(4f, 0f);
            rect.offsetMax = new Vector2(-4f, 0f);
            if (bold)
            {
                cell.fontStyle = FontStyles.Bold;
            }
        }

        /// <summary>
        /// Card index counted by name prefix, so card n sits 48 + 96n below the top, 90 high with a
        /// 6-unit gap. This matches Refresh's panel height of 54 + 96 per card. Name and details
        /// fall back to the humanized id and a cost, target, effect and power line when no display
        /// text is given.
        /// </summary>
        private static void AddSkillCard(RectTransform parent, UnitInventorySkillView skill)
        {
            int cards = 0;
            foreach (RectTransform child in parent.GetComponentsInChildren<RectTransform>(true))
            {
                if (child.name.StartsWith("Units Skill Card ", StringComparison.Ordinal))
                {
                    cards++;
                }
            }

            float offset = 48f + cards * 96f;
            RectTransform card = EquipmentLabPresenter.CreateRect(
                parent,
                "Units Skill Card " + skill.Id,
                new Vector2(0f, 1f),
                Vector2.one,
                new Vector2(10f, -offset - 90f),
                new Vector2(-10f, -offset));
            Image glyph = card.gameObject.AddComponent<Image>();
            glyph.color = EquipmentUiTheme.SurfaceTint(EquipmentUiTheme.Purple, 0.18f);
            glyph.raycastTarget = false;
            EquipmentUiTheme.AddFantasyFrame(card, "Skill Frame", EquipmentUiTheme.PurpleBright, false);

            RectTransform iconPlaceholder = EquipmentLabPresenter.CreateRect(
                card,
                "Skill Icon Placeholder",
                new Vector2(0f, 0.5f),
                new Vector2(0f, 0.5f),
                Vector2.zero,
                Vector2.zero);
            iconPlaceholder.pivot = new Vector2(0f, 0.5f);
            iconPlaceholder.sizeDelta = new Vector2(42f, 42f);
            iconPlaceholder.anchoredPosition = new Vector2(8f, 0f);
            Image iconBox = iconPlaceholder.gameObject.AddComponent<Image>();
            iconBox.color = EquipmentUiTheme.PurpleBright;
            iconBox.raycastTarget = false;
            EquipmentUiTheme.AddFantasyFrame(iconPlaceholder, "Skill Icon Frame", EquipmentUiTheme.GoldDark, false);

            CreateAnchoredText(card, "Units Skill Name", skill.DisplayName ?? Humanize(skill.Id), 14f, EquipmentUiTheme.Gold,
                new Vector2(60f, 56f), new Vector2(-8f, -8f), TextAlignmentOptions.Left, true);
            CreateAnchoredText(card, "Units Skill Details", skill.Description
                ?? string.Format("MP {0}  •  {1}\n{2} {3}", skill.MPCost, skill.Target, skill.Effect, skill.Power), 12f, EquipmentUiTheme.Ivory,
                new Vector2(60f, 7f), new Vector2(-8f, -38f), TextAlignmentOptions.Left, false);
        }

        /// <summary>
        /// Dark 46x46 well 8 in from the parent's left edge, holding a glyph. The first
        /// TextMeshProUGUI found under the parent then has its left edge moved to 62, clearing the
        /// well, which ends at 54.
        /// </summary>
        private static void CreateSocketGlyph(Transform parent, string text)
        {
            RectTransform well = EquipmentLabPresenter.CreateRect(parent, "Empty Socket Well", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, Vector2.zero);
            well.pivot = new Vector2(0f, 0.5f);
            well.sizeDelta = new Vector2(46f, 46f);
            well.anchoredPosition = new Vector2(8f, 0f);
            Image wellImage = well.gameObject.AddComponent<Image>();
            wellImage.color = EquipmentUiTheme.DeepBrown;
            wellImage.raycastTarget = false;
            EquipmentUiTheme.AddFantasyFrame(well, "Empty Socket Frame", EquipmentUiTheme.GoldDark, false);
            CreateAnchoredText(well, "Empty Socket Glyph", text, 18f, EquipmentUiTheme.GoldDark,
                new Vector2(2f, 2f), new Vector2(-2f, -2f), TextAlignmentOptions.Center, true);
            TextMeshProUGUI label = parent.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null)
            {
                RectTransform labelRect = (RectTransform)label.transform;
                labelRect.offsetMin = new Vector2(62f, 5f);
            }
        }

        /// <summary>
        /// Bottom-left anchored frame placed at minimum with size maximum - minimum. Without a
        /// sprite it shows a dim accent tint and a "PORTRAIT" placeholder. With one it uses the
        /// given tint, or white. An element icon, when present, fills the top-right 32% as a badge.
        /// </summary>
        private static void CreateAnchoredPortrait(
            Transform parent,
            string name,
            Sprite sprite,
            Vector2 minimum,
            Vector2 maximum,
            Color accent,
            Color? tint = null,
            Sprite elementIcon = null)
        {
            RectTransform frame = EquipmentLabPresenter.CreateRect(parent, name,
                Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            frame.pivot = Vector2.zero;
            frame.sizeDelta = maximum - minimum;
            frame.anchoredPosition = minimum;
            Image image = frame.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.color = sprite == null
                ? EquipmentUiTheme.SurfaceTint(accent, 0.3f)
                : tint ?? Color.white;
            if (elementIcon != null)
            {
                Image elementBadge = EquipmentLabPresenter.CreateRect(
                    frame, name + " Element", new Vector2(0.68f, 0.68f), Vector2.one, Vector2.zero, Vector2.zero)
                    .gameObject.AddComponent<Image>();
                elementBadge.sprite = elementIcon;
                elementBadge.preserveAspect = true;
                elementBadge.raycastTarget = false;
            }
            image.raycastTarget = false;
            EquipmentUiTheme.AddFantasyFrame(frame, name + " Frame", EquipmentUiTheme.Gold, true);
            if (sprite == null)
            {
                CreateAnchoredText(frame, name + " Placeholder", "PORTRAIT", 11f, EquipmentUiTheme.MutedIvory,
                    new Vector2(4f, 4f), new Vector2(-4f, -4f), TextAlignmentOptions.Center, true);
            }
        }

        /// <summary>
        /// Stretches the text over its parent and insets it by the given offsets. offsetMax values
        /// are normally negative to pull in from the top-right.
        /// </summary>
        private static TextMeshProUGUI CreateAnchoredText(
            Transform parent,
            string name,
            string text,
            float size,
            Color color,
            Vector2 offsetMin,
            Vector2 offsetMax,
            TextAlignmentOptions alignment,
            bool bold = false)
        {
            TextMeshProUGUI content = EquipmentLabPresenter.CreateText(parent, name, text, size, color, alignment);
            RectTransform rect = (RectTransform)content.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            if (bold)
            {
                content.fontStyle = FontStyles.Bold;
            }
            return content;
        }

        /// <summary>
        /// Gold box with its anchors and pivot all at the parent's top-right corner. A negative
        /// position moves it inward, and the centred bold label is returned for further styling.
        /// </summary>
        private static TextMeshProUGUI CreateTopRightText(
            Transform parent,
            string name,
            string text,
            float size,
            Color color,
            Vector2 dimensions,
            Vector2 position)
        {
            RectTransform frame = EquipmentLabPresenter.CreateRect(parent, name,
                Vector2.one, Vector2.one, Vector2.zero, Vector2.zero);
            frame.anchorMin = frame.anchorMax = frame.pivot = Vector2.one;
            frame.sizeDelta = dimensions;
            frame.anchoredPosition = position;
            Image fill = frame.gameObject.AddComponent<Image>();
            fill.color = EquipmentUiTheme.Gold;
            fill.raycastTarget = false;
            TextMeshProUGUI label = EquipmentLabPresenter.CreateText(frame, name + " Label", text, size, color, TextAlignmentOptions.Center);
            label.fontStyle = FontStyles.Bold;
            return label;
        }

        /// <summary>
        /// Anchors are set before offsets so the offsets apply relative to the new anchors.
        /// </summary>
        private static void SetRegion(RectTransform rect, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
        {
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
        }

        /// <summary>
        /// Builds the object with Image and LayoutElement already attached. The preferred height
        /// only has an effect under a layout group.
        /// </summary>
        private static void AddImage(Transform parent, string name, Sprite sprite, float height)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            gameObject.transform.SetParent(parent, false);
            Image image = gameObject.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            gameObject.GetComponent<LayoutElement>().preferredHeight = height;
        }

        /// <summary>
        /// For children of the vertical content stacks, whose layout uses the preferred height
        /// given here.
        /// </summary>
        private static void AddText(
            Transform parent,
            string name,
            string text,
            float size,
            Color color,
            float height,
            TextAlignmentOptions alignment = TextAlignmentOptions.Left)
        {
            AddHeight(EquipmentLabPresenter.CreateText(parent, name, text, size, color, alignment).gameObject, height);
        }

        /// <summary>
        /// Adds a fresh LayoutElement each call instead of reusing one.
        /// </summary>
        private static void AddHeight(GameObject value, float height)
        {
            value.AddComponent<LayoutElement>().preferredHeight = height;
        }

        /// <summary>
        /// Puts a space before each uppercase letter after the first unless it follows whitespace,
        /// then uppercases everything. "FireBolt" becomes "FIRE BOLT", and "HPUp" becomes "H P UP".
        /// Null or empty gives an empty string.
        /// </summary>
        private static string Humanize(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return string.Empty;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder(id.Length + 4);
            for (int index = 0; index < id.Length; index++)
            {
                if (index > 0 && char.IsUpper(id[index]) && !char.IsWhiteSpace(id[index - 1]))
                {
                    builder.Append(' ');
                }
                builder.Append(id[index]);
            }
            return builder.ToString().ToUpperInvariant();
        }
    }
}
