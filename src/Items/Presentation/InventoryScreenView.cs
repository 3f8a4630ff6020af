/*
 * Builds and updates a Unity UI screen for browsing owned equipment, inspecting one piece, and
 * equipping it on a chosen unit. The constructor builds the layout once: a top bar and two panels,
 * a card collection and an item detail view. It stores the callbacks that every button forwards
 * to. Each Refresh then clears the dynamic containers and rebuilds them from a
 * UnitInventorySnapshot. This covers the filter summary, one card per item, the recipient section
 * and its full-screen picker overlay, and the detail, comparison and action footer. A version
 * counter and a canvas-render hook tie the picker's buttons and sizes to the latest rebuild.
 * ApplyResponsiveLayout re-anchors the two panels whenever the host reports a new size.
 */
using System;
using IxlaLix.Tactics.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Items.Presentation;

public sealed class InventoryScreenView
{
    /// <summary>
    /// Stored callbacks for every user action. The constructor rejects nulls for all of them, so
    /// button listeners invoke them without null checks.
    /// </summary>
    readonly Action closeHome;
    readonly Action openUnits;
    readonly Action cycleSlot;
    readonly Action cycleRarity;
    readonly Action cycleSet;
    readonly Action cycleEquipped;
    readonly Action cycleSort;
    readonly Action generateLoot;
    readonly Action<OwnedEquipmentId> selectItem;
    readonly Action applyItem;
    readonly Action<OwnedEquipmentId> favorite;
    readonly Action<OwnedEquipmentId> locked;
    readonly RectTransform collectionPanel;
    readonly RectTransform detailPanel;
    /// <summary>
    /// Containers that Refresh clears and refills: card grid, detail scroll content and action
    /// footer row. They are assigned through out parameters during construction.
    /// </summary>
    readonly Transform cardsContent;
    readonly Transform detailContent;
    readonly Transform detailActions;
    /// <summary>
    /// Not readonly because CreateCollection assigns it, and C# only allows readonly fields to be
    /// assigned in the constructor body itself.
    /// </summary>
    TextMeshProUGUI filterSummary;
    /// <summary>
    /// Full-screen picker overlay owned by the latest RebuildRecipient call. It is replaced on
    /// every Refresh and hidden by Hide.
    /// </summary>
    RectTransform recipientOverlay;
    /// <summary>
    /// Incremented on every rebuild and on Hide. Listeners capture the value current at creation
    /// and ignore clicks once it has moved on.
    /// </summary>
    long recipientRenderVersion;
    /// <summary>
    /// The handler currently registered on Canvas.willRenderCanvases, kept so it can be removed.
    /// Null means no observation is active.
    /// </summary>
    Canvas.WillRenderCanvases recipientRenderCallback;
    /// <summary>
    /// Last canvas scale applied to picker row heights. -1 marks "not yet applied", so the first
    /// real scale always differs and triggers a resize.
    /// </summary>
    float recipientTargetScale = -1f;

    public InventoryScreenView(RectTransform parent, Action closeHome, Action openUnits, Action cycleSlot, Action cycleRarity, Action cycleSet, Action cycleEquipped, Action cycleSort, Action generateLoot, Action<OwnedEquipmentId> selectItem, Action applyItem, Action<OwnedEquipmentId> favorite, Action<OwnedEquipmentId> locked)
    {
        // Callbacks are stored before any UI is built, because CreateCollection reads the cycle
        // fields while wiring toolbar buttons.
        this.closeHome = closeHome ?? throw new ArgumentNullException(nameof(closeHome));
        this.openUnits = openUnits ?? throw new ArgumentNullException(nameof(openUnits));
        this.cycleSlot = cycleSlot ?? throw new ArgumentNullException(nameof(cycleSlot));
        this.cycleRarity = cycleRarity ?? throw new ArgumentNullException(nameof(cycleRarity));
        this.cycleSet = cycleSet ?? throw new ArgumentNullException(nameof(cycleSet));
        this.cycleEquipped = cycleEquipped ?? throw new ArgumentNullException(nameof(cycleEquipped));
        this.cycleSort = cycleSort ?? throw new ArgumentNullException(nameof(cycleSort));
        this.generateLoot = generateLoot ?? throw new ArgumentNullException(nameof(generateLoot));
        this.selectItem = selectItem ?? throw new ArgumentNullException(nameof(selectItem));
        this.applyItem = applyItem ?? throw new ArgumentNullException(nameof(applyItem));
        this.favorite = favorite ?? throw new ArgumentNullException(nameof(favorite));
        this.locked = locked ?? throw new ArgumentNullException(nameof(locked));
        if (parent == null)
        {
            throw new ArgumentNullException(nameof(parent));
        }
        // Root stretches over the whole parent with zero offsets. The body below is inset 8 on the
        // sides and bottom, and 76 from the top, which leaves room for the 68-unit top bar plus an
        // 8-unit gap.
        Root = EquipmentLabPresenter.CreateRect(parent, "M4 Inventory Screen", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        var rootBackground = Root.gameObject.AddComponent<Image>();
        rootBackground.color = EquipmentUiTheme.Charcoal;
        CreateTopBar();
        var body = EquipmentLabPresenter.CreateRect(Root, "Inventory Body",
            Vector2.zero, Vector2.one, new Vector2(8, 8), new Vector2(-8, -76));
        collectionPanel = CreateCollection(body, out cardsContent);
        detailPanel = CreateDetail(body, out detailContent, out detailActions);
        // The screen starts hidden. Callers must call Show, and normally Refresh, before it
        // displays content.
        Root.gameObject.SetActive(false);
    }

    public RectTransform Root { get; }

    /// <summary>
    /// Uses activeSelf, not activeInHierarchy, so this reflects only Show and Hide on Root,
    /// whatever the state of its parents.
    /// </summary>
    public bool IsOpen => Root.gameObject.activeSelf;

    public bool IsWideLayout { get; private set; }

    public void Show()
    {
        Root.gameObject.SetActive(true);
    }

    /// <summary>
    /// Bumping the version disarms every listener created by the last Refresh. After a Hide, Show
    /// alone does not rebuild, so the recipient buttons stay inert until the next Refresh. Render
    /// observation is stopped so the static canvas event no longer calls into this view.
    /// </summary>
    public void Hide()
    {
        recipientRenderVersion++;
        StopRecipientScaleObservation();
        if (recipientOverlay != null)
        {
            recipientOverlay.gameObject.SetActive(false);
        }
        Root.gameObject.SetActive(false);
    }

    /// <summary>
    /// Requires a non-null snapshot. RecipientLabel also reads snapshot.SelectedUnit, so that must
    /// be set. Every call discards the previous cards and detail widgets and builds fresh ones, so
    /// listeners from an earlier Refresh never survive. The optional selectRecipient enables the
    /// recipient picker buttons. The optional applyForSnapshot overrides the constructor's
    /// applyItem for the action button.
    /// </summary>
    public void Refresh(
        UnitInventorySnapshot snapshot,
        EquipmentLabFilter filter,
        EquipmentLabSort sort,
        string setName,
        string actionFeedback = null,
        Action<OwnedUnitId> selectRecipient = null,
        Action applyForSnapshot = null)
    {
        if (snapshot == null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }
        // Clearing runs first. The detail content is refilled by both RebuildRecipient and
        // RebuildDetail, and stale children would otherwise stack with the new ones.
        EquipmentLabPresenter.ClearAll(cardsContent);
        EquipmentLabPresenter.ClearAll(detailContent);
        EquipmentLabPresenter.ClearAll(detailActions);
        // A null slot or rarity filter shows as ALL. For example, no slot filter, an Epic rarity
        // filter and Date sort gives "SLOT: ALL | RARITY: EPIC | … | SORT: DATE".
        filterSummary.text = "SLOT: " + (filter.Slot?.ToString() ?? "ALL").ToUpperInvariant()
            + "   |   RARITY: " + (filter.Rarity?.ToString() ?? "ALL").ToUpperInvariant()
            + "   |   SET: " + setName
            + "   |   EQUIPPED: " + filter.Equipped.ToString().ToUpperInvariant()
            + "   |   SORT: " + sort.ToString().ToUpperInvariant();
        foreach (var item in snapshot.Items)
        {
            // Owner text for the bottom line of the card. Equipped items later gain an "[E]"
            // prefix and cyan colour.
            var owner = item.Equipped ? "EQUIPPED: " + item.OwnerName : "UNEQUIPPED";
            var selected = snapshot.SelectedItem != null
                && snapshot.SelectedItem.Item.Id == item.Item.Id;
            // The card is a button sized 304 by 168, the same as the grid cell size set in
            // CreateCollection. Its background is tinted with the rarity colour, at 0.22 strength
            // for Legendary and 0.11 otherwise.
            var card = EquipmentLabPresenter.CreateButton(cardsContent,
                "Inventory Item " + item.Item.Id.Value, string.Empty,
                EquipmentUiTheme.SurfaceTint(
                    item.RarityStyle.Color,
                    item.Definition.Rarity == EquipmentRarity.Legendary ? 0.22f : 0.11f),
                new Vector2(304, 168), Vector2.zero);
            // Hides the button's own label. It must run before the CreateCardText calls below,
            // because GetComponentInChildren returns the first text found, and afterwards that
            // could be one of the card's own labels.
            card.GetComponentInChildren<TextMeshProUGUI>().gameObject.SetActive(false);
            // The selected card gets an ivory frame, always drawn in the strong style. Other cards
            // use the rarity colour, with the strong style only when the rarity has more than one
            // border layer.
            EquipmentUiTheme.AddFantasyFrame((RectTransform)card.transform, "Inventory Card Frame",
                selected ? EquipmentUiTheme.Ivory : item.RarityStyle.Color,
                selected || item.RarityStyle.BorderLayers > 1);
            CreateCardIcon(card.transform, item);
            // Offsets are measured from the card edges. The name spans x 88 to 294 and y 134 to
            // 158, to the right of the 68-unit icon well at x 10 to 78. When a flag badge is
            // shown, the right inset grows to 52. The badge occupies the 42 units at the right
            // edge, so 10 units of clearance remain.
            CreateCardText(card.transform, "Inventory Card Item Name",
                item.Definition.DisplayName.ToUpperInvariant(), 16f,
                item.Definition.Rarity == EquipmentRarity.Legendary
                    ? EquipmentUiTheme.Gold : EquipmentUiTheme.Ivory,
                new Vector2(88, 134), new Vector2(item.Favorite || item.Locked ? -52 : -10, -10),
                bold: true);
            CreateCardText(card.transform, "Inventory Card Rarity",
                item.Definition.Rarity.ToString().ToUpperInvariant() + "  " + item.RarityStyle.PipText,
                12f, item.RarityStyle.Color, new Vector2(88, 110), new Vector2(-10, -36),
                bold: true);
            CreateCardText(card.transform, "Inventory Card Slot Set",
                item.Definition.Slot.ToString().ToUpperInvariant() + "  •  " + item.SetName.ToUpperInvariant(),
                11f, EquipmentUiTheme.MutedIvory, new Vector2(88, 86), new Vector2(-10, -60));
            CreateCardText(card.transform, "Inventory Card Base",
                string.Format("{0} +{1}", EquipmentUiTheme.StatName(item.Definition.BaseModifier.Stat),
                    item.Definition.BaseModifier.Value),
                12f, EquipmentUiTheme.Ivory, new Vector2(12, 60), new Vector2(-10, -86), bold: true);
            CreateCardText(card.transform, "Inventory Card Affixes", item.AffixSummary,
                11f, EquipmentUiTheme.MutedIvory, new Vector2(12, 34), new Vector2(-10, -110));
            CreateCardText(card.transform, "Inventory Card Owner",
                item.Equipped ? "[E]  " + owner : owner,
                11f, item.Equipped ? EquipmentUiTheme.Cyan : EquipmentUiTheme.MutedIvory,
                new Vector2(12, 8), new Vector2(-10, -136), item.Equipped);
            // The badge reads "F", "L" or "FL". It is created only when at least one flag is set,
            // which matches the wider name inset above.
            if (item.Favorite || item.Locked)
            {
                CreateTopRightBadge(card.transform, "Inventory Card Flags",
                    (item.Favorite ? "F" : "") + (item.Locked ? "L" : ""));
            }
            // The closure captures only the id value, so a click reports that card's item even
            // after later snapshots arrive.
            var itemId = item.Item.Id;
            card.onClick.AddListener(() => selectItem(itemId));
        }
        // With no items, a centred message fills the empty grid instead.
        if (snapshot.Items.Count == 0)
        {
            AddText(cardsContent, "Inventory Empty", "NO ITEMS MATCH CURRENT FILTER",
                16f, EquipmentUiTheme.Ivory, 60, TextAlignmentOptions.Center);
        }
        // Finds the header by the exact name given in CreateDetail, so renaming it there breaks
        // this lookup. Rich text is turned off so names cannot inject markup, and auto-sizing from
        // 11 to 14 fits the two-line label.
        var header = detailPanel.Find("Inventory Detail Header").GetComponent<TextMeshProUGUI>();
        header.text = "RECIPIENT " + RecipientLabel(snapshot, snapshot.SelectedUnit);
        header.richText = false;
        header.enableAutoSizing = true;
        header.fontSizeMin = 11f;
        header.fontSizeMax = 14f;
        // Order matters. The recipient section is appended to the detail content before the item
        // detail, so it appears at the top of the vertical layout.
        RebuildRecipient(snapshot, selectRecipient);
        RebuildDetail(snapshot, actionFeedback, applyForSnapshot);
    }

    /// <summary>
    /// Wide mode needs both width at least 1000 and landscape or square proportions. For example,
    /// 1280×720 gives the collection the left 62% and the detail the right 38%. 800×1200 stacks the
    /// collection in the top 52% over the detail in the bottom 48%. In each case a 5-unit offset on
    /// each panel leaves a 10-unit gutter.
    /// </summary>
    public void ApplyResponsiveLayout(float width, float height)
    {
        IsWideLayout = width >= 1000f && width >= height;
        if (IsWideLayout)
        {
            SetRegion(collectionPanel, Vector2.zero, new Vector2(0.62f, 1f),
                Vector2.zero, new Vector2(-5, 0));
            SetRegion(detailPanel, new Vector2(0.62f, 0f), Vector2.one,
                new Vector2(5, 0), Vector2.zero);
        }
        else
        {
            SetRegion(collectionPanel, new Vector2(0f, 0.48f), Vector2.one,
                Vector2.zero, new Vector2(0, -5));
            SetRegion(detailPanel, Vector2.zero, new Vector2(1f, 0.48f),
                new Vector2(0, 5), Vector2.zero);
        }
        // Rechecks picker row heights in case the canvas scale changed. This does nothing except
        // stop observation if the picker is closed.
        RefreshRecipientTargetSizes();
    }

    /// <summary>
    /// The index is the 1-based position of the unit in snapshot.Units, matched by id. For units A,
    /// B, C, unit B yields "#2". A unit missing from the list gets Count + 1. The method reads
    /// unit's members directly, so it expects a non-null unit.
    /// </summary>
    static string RecipientLabel(UnitInventorySnapshot snapshot, UnitInventoryUnitView unit)
    {
        var index = 1;
        foreach (var candidate in snapshot.Units)
        {
            if (candidate.Id == unit.Id)
            {
                break;
            }
            index++;
        }
        return "#" + index + " " + unit.Name + "  LV. " + unit.Level
            + "\n" + unit.Element + " • " + unit.NaturalStars + " STAR";
    }

    /// <summary>
    /// Rebuilds the recipient section and its picker overlay. The new generation number is captured
    /// by every listener created here, so clicks from an earlier Refresh, or after Hide, are
    /// ignored.
    /// </summary>
    void RebuildRecipient(UnitInventorySnapshot snapshot, Action<OwnedUnitId> selectRecipient)
    {
        var generation = ++recipientRenderVersion;
        StopRecipientScaleObservation();
        // Resetting the applied scale forces the next RefreshRecipientTargetSizes to size the new
        // rows.
        recipientTargetScale = -1f;
        if (recipientOverlay != null)
        {
            // Destroy only takes effect at the end of the frame. Deactivating first stops the old
            // overlay from drawing or taking clicks for the rest of this frame.
            recipientOverlay.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(recipientOverlay.gameObject);
        }
        var section = CreateDetailSection(detailContent,
            "Inventory Recipient Section", "EQUIPMENT RECIPIENT", 164,
            EquipmentUiTheme.Cyan);
        AddText(section, "Inventory Current Recipient",
            RecipientLabel(snapshot, snapshot.SelectedUnit),
            13f, EquipmentUiTheme.Ivory, 52, TextAlignmentOptions.Left);
        // Re-fetched by name because AddText does not return the label. Rich text is disabled so
        // unit names render literally.
        var current = section.Find("Inventory Current Recipient")
            .GetComponent<TextMeshProUGUI>();
        current.richText = false;
        var change = EquipmentLabPresenter.CreateButton(section, "Inventory Change Recipient",
            "CHANGE RECIPIENT", EquipmentUiTheme.Purple, new Vector2(0, 48), Vector2.zero);
        // Without a selectRecipient callback the picker cannot be opened, and its unit buttons are
        // also made non-interactable.
        change.interactable = selectRecipient != null;

        // The overlay is parented to Root, not to the detail panel. It covers the whole screen
        // inside an 8-unit margin, so it sits above both panels.
        recipientOverlay = EquipmentLabPresenter.CreateRect(Root,
            "Inventory Recipient Picker", Vector2.zero, Vector2.one,
            new Vector2(8, 8), new Vector2(-8, -8));
        recipientOverlay.gameObject.AddComponent<Image>().color = EquipmentUiTheme.Charcoal;
        var pickerTitle = EquipmentLabPresenter.CreateText(recipientOverlay,
            "Inventory Recipient Picker Title", "CHOOSE EQUIPMENT RECIPIENT",
            18f, EquipmentUiTheme.Gold, TextAlignmentOptions.Left);
        pickerTitle.rectTransform.anchorMin = new Vector2(0, 1);
        pickerTitle.rectTransform.anchorMax = Vector2.one;
        pickerTitle.rectTransform.offsetMin = new Vector2(12, -56);
        pickerTitle.rectTransform.offsetMax = new Vector2(-140, -8);
        pickerTitle.enableAutoSizing = true;
        pickerTitle.fontSizeMin = 12f;
        pickerTitle.fontSizeMax = 18f;
        // BACK is pinned to the overlay's top-right corner, 8 units in. The title's right inset of
        // 140 keeps it clear of this 112-wide button.
        var back = EquipmentLabPresenter.CreateButton(recipientOverlay, "Inventory Recipient Back",
            "BACK", EquipmentUiTheme.Purple, new Vector2(112, 48), Vector2.zero);
        var backRect = (RectTransform)back.transform;
        backRect.anchorMin = backRect.anchorMax = Vector2.one;
        backRect.pivot = Vector2.one;
        backRect.anchoredPosition = new Vector2(-8, -8);
        // The scroll viewport starts 64 units below the overlay top, beneath the title and back
        // button. Its Mask clips the rows without drawing the mask image.
        var scrollRect = EquipmentLabPresenter.CreateRect(recipientOverlay,
            "Inventory Recipient Scroll", Vector2.zero, Vector2.one,
            new Vector2(8, 8), new Vector2(-8, -64));
        scrollRect.gameObject.AddComponent<Image>().color = EquipmentUiTheme.Charcoal;
        scrollRect.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        var scroll = scrollRect.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        // The content is anchored to the top and pivots at its top edge. The ContentSizeFitter
        // grows it downward to the summed preferred row heights, which gives ScrollRect something
        // to scroll.
        var content = EquipmentLabPresenter.CreateRect(scrollRect,
            "Inventory Recipient Content", new Vector2(0, 1), Vector2.one,
            Vector2.zero, Vector2.zero);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(4, 4, 4, 4);
        layout.spacing = 4;
        // Child heights are controlled but not force-expanded. This lets the LayoutElement heights
        // set in RefreshRecipientTargetSizes decide each row's height.
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
            ContentSizeFitter.FitMode.PreferredSize;
        scroll.viewport = scrollRect;
        scroll.content = content;
        // One row per unit, in snapshot order. The current recipient is prefixed "CURRENT • " and
        // drawn in dark gold.
        foreach (var candidate in snapshot.Units)
        {
            var unitId = candidate.Id;
            var selected = unitId == snapshot.SelectedUnit.Id;
            var button = EquipmentLabPresenter.CreateButton(content,
                "Inventory Recipient " + unitId.Value,
                (selected ? "CURRENT • " : "") + RecipientLabel(snapshot, candidate),
                selected ? EquipmentUiTheme.GoldDark : EquipmentUiTheme.Purple,
                new Vector2(0, 64), Vector2.zero);
            var label = button.GetComponentInChildren<TextMeshProUGUI>();
            label.richText = false;
            label.enableAutoSizing = true;
            label.fontSizeMin = 12f;
            label.fontSizeMax = 14f;
            button.interactable = selectRecipient != null;
            // A click only forwards the unit id when this row belongs to the latest rebuild and
            // the screen is open. Each row captures its own unitId.
            button.onClick.AddListener(() =>
            {
                if (generation == recipientRenderVersion && IsOpen)
                {
                    selectRecipient?.Invoke(unitId);
                }
            });
        }
        // The local copy keeps these closures bound to this overlay even after the field is
        // reassigned by a later rebuild. The generation check already rejects such stale clicks.
        var picker = recipientOverlay;
        picker.gameObject.SetActive(false);
        // Opening the picker starts per-frame scale observation and applies the current scale at
        // once, so rows are sized before the first frame draws.
        change.onClick.AddListener(() =>
        {
            if (generation == recipientRenderVersion && IsOpen && picker != null)
            {
                picker.gameObject.SetActive(true);
                StartRecipientScaleObservation();
                RefreshRecipientTargetSizes();
            }
        });
        // Closing the picker also stops observation, so no per-frame work runs while it is hidden.
        back.onClick.AddListener(() =>
        {
            if (generation == recipientRenderVersion && IsOpen && picker != null)
            {
                picker.gameObject.SetActive(false);
                StopRecipientScaleObservation();
            }
        });
    }

    /// <summary>
    /// Does nothing when nothing is registered, so Hide and each rebuild can call it freely.
    /// </summary>
    void StopRecipientScaleObservation()
    {
        if (recipientRenderCallback == null)
        {
            return;
        }
        Canvas.willRenderCanvases -= recipientRenderCallback;
        recipientRenderCallback = null;
    }

    /// <summary>
    /// Removes any earlier handler first, so at most one handler from this view is registered at a
    /// time.
    /// </summary>
    void StartRecipientScaleObservation()
    {
        StopRecipientScaleObservation();
        // The handler holds only a weak reference to the view, so the static Canvas event does not
        // keep the view alive. If the view has been collected, the handler unregisters itself on
        // its next call.
        var weak = new WeakReference<InventoryScreenView>(this);
        Canvas.WillRenderCanvases callback = null;
        callback = () =>
        {
            if (weak.TryGetTarget(out var view))
            {
                view.RefreshRecipientTargetSizes();
            }
            else
            {
                Canvas.willRenderCanvases -= callback;
            }
        };
        recipientRenderCallback = callback;
        Canvas.willRenderCanvases += callback;
    }

    /// <summary>
    /// Stops observing and returns when the picker is missing or not active in the hierarchy. This
    /// is how observation ends if the screen is hidden by a parent.
    /// </summary>
    void RefreshRecipientTargetSizes()
    {
        if (Root == null || recipientOverlay == null || !recipientOverlay.gameObject.activeInHierarchy)
        {
            StopRecipientScaleObservation();
            return;
        }
        var canvas = Root.GetComponentInParent<Canvas>();
        // Uses the root canvas scale factor, or 1 with no canvas, clamped to at least 0.0001 so
        // the division below cannot be by zero.
        var scale = Mathf.Max(0.0001f, canvas == null ? 1f : canvas.rootCanvas.scaleFactor);
        // Skips the relayout while the scale is unchanged, so the per-frame callback is cheap in
        // the common case.
        if (Mathf.Approximately(recipientTargetScale, scale))
        {
            return;
        }
        recipientTargetScale = scale;
        // The path must match the names given to the scroll and content rects in RebuildRecipient.
        var content = (RectTransform)recipientOverlay.Find("Inventory Recipient Scroll/Inventory Recipient Content");
        // Rows are at least 64 units high, and tall enough to cover 48 screen pixels. At scale 0.5
        // that is max(64, 96) = 96 units. At scales 1 or 2 it stays 64.
        var height = Mathf.Max(64f, 48f / scale);
        foreach (Transform child in content)
        {
            var layout = child.GetComponent<LayoutElement>();
            // Expects every child of the content to carry a LayoutElement, as the buttons created
            // in RebuildRecipient do.
            layout.minHeight = layout.preferredHeight = height;
        }
        // Forces the layout group and size fitter to apply the new heights now, not on the next
        // layout pass.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
    }

    /// <summary>
    /// Builds the item part of the detail panel and the footer action. With no selected item it
    /// shows only a prompt and returns, which leaves the footer empty.
    /// </summary>
    void RebuildDetail(UnitInventorySnapshot snapshot, string actionFeedback, Action applyForSnapshot)
    {
        var item = snapshot.SelectedItem;
        if (item == null)
        {
            AddText(detailContent, "Inventory No Selection", "SELECT AN ITEM TO INSPECT AND COMPARE",
                17f, EquipmentUiTheme.Ivory, 70, TextAlignmentOptions.Center);
            return;
        }
        // Header block 178 high, tinted weakly with the rarity colour. The text lines start at x
        // 128, to the right of the 96-wide icon well at x 16.
        var header = CreateDetailBlock(detailContent, "Inventory Item Header", 178,
            item.RarityStyle.Color, strong: false);
        CreateDetailIcon(header, item);
        CreateCardText(header, "Inventory Detail Name", item.Definition.DisplayName.ToUpperInvariant(),
            24f, item.Definition.Rarity == EquipmentRarity.Legendary
                ? EquipmentUiTheme.Gold : EquipmentUiTheme.Ivory,
            new Vector2(128, 122), new Vector2(-14, -18), bold: true);
        CreateCardText(header, "Inventory Detail Rarity",
            item.Definition.Rarity.ToString().ToUpperInvariant() + "  " + item.RarityStyle.PipText,
            16f, item.RarityStyle.Color, new Vector2(128, 91),
            new Vector2(-14, -52), bold: true);
        CreateCardText(header, "Inventory Detail Slot Set",
            item.Definition.Slot.ToString().ToUpperInvariant() + "  •  " + item.SetName.ToUpperInvariant(),
            14f, EquipmentUiTheme.MutedIvory, new Vector2(128, 62), new Vector2(-14, -82));
        CreateCardText(header, "Inventory Detail Owner",
            item.Equipped ? "[E]  EQUIPPED BY " + item.OwnerName.ToUpperInvariant() : "UNEQUIPPED",
            13f, item.Equipped ? EquipmentUiTheme.Cyan : EquipmentUiTheme.MutedIvory,
            new Vector2(128, 28), new Vector2(-14, -119), item.Equipped);

        // The section heights are preferred heights for the vertical layout. The detail content
        // fitter then sizes the scroll content to their sum plus padding and spacing.
        var properties = CreateDetailSection(detailContent, "Inventory Properties",
            "ITEM PROPERTIES", 122, EquipmentUiTheme.GoldDark);
        AddText(properties, "Inventory Detail Base",
            string.Format("BASE  •  {0} +{1}", EquipmentUiTheme.StatName(item.Definition.BaseModifier.Stat),
                item.Definition.BaseModifier.Value), 14f,
            EquipmentUiTheme.Ivory, 24, TextAlignmentOptions.Left);
        AddText(properties, "Inventory Detail Affixes", "AFFIXES  •  " + item.AffixSummary,
            13f, EquipmentUiTheme.MutedIvory, 38, TextAlignmentOptions.Left);

        var organization = CreateDetailSection(detailContent, "Inventory Organization",
            "ORGANIZATION", 132, EquipmentUiTheme.PurpleBright);
        // Favorite and lock sit side by side in a 48-high row that splits its width evenly. Each
        // button captures the item id and calls the matching callback.
        var flagRow = EquipmentLabPresenter.CreateRect(organization, "Inventory Prototype Flags",
            Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        flagRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 48;
        var row = flagRow.gameObject.AddComponent<HorizontalLayoutGroup>();
        row.spacing = 8;
        row.childForceExpandWidth = true;
        var itemId = item.Item.Id;
        var favoriteButton = EquipmentLabPresenter.CreateButton(flagRow, "Inventory Favorite",
            item.Favorite ? "FAVORITE: ON" : "FAVORITE: OFF",
            item.Favorite ? EquipmentUiTheme.GoldDark : EquipmentUiTheme.Purple,
            new Vector2(0, 48), Vector2.zero);
        favoriteButton.onClick.AddListener(() => favorite(itemId));
        var lockButton = EquipmentLabPresenter.CreateButton(flagRow, "Inventory Lock",
            item.Locked ? "LOCK: ON" : "LOCK: OFF",
            item.Locked ? EquipmentUiTheme.GoldDark : EquipmentUiTheme.Purple,
            new Vector2(0, 48), Vector2.zero);
        lockButton.onClick.AddListener(() => locked(itemId));
        AddText(organization, "Inventory Prototype Notice",
            "FAVORITE / LOCK ARE LOCAL PROTOTYPE FLAGS — NOT SAVED",
            11f, EquipmentUiTheme.Cyan, 24, TextAlignmentOptions.Center);

        var comparison = CreateDetailSection(detailContent, "Inventory Comparison",
            "COMPARISON", 256, EquipmentUiTheme.GoldDark);
        // Header row first, in cyan and bold. Then one row per snapshot comparison entry, coloured
        // positive, negative or ivory by the sign of Delta.
        AddComparisonRow(comparison, "Inventory Comparison Header", "STAT",
            "BEFORE", "AFTER", "Δ", EquipmentUiTheme.Cyan, header: true);
        foreach (var comparisonRow in snapshot.Comparison)
        {
            var color = comparisonRow.Delta > 0 ? EquipmentUiTheme.Positive
                : comparisonRow.Delta < 0 ? EquipmentUiTheme.Negative : EquipmentUiTheme.Ivory;
            AddComparisonRow(comparison, "Inventory Comparison " + comparisonRow.Name,
                comparisonRow.Name, comparisonRow.Before.ToString(), comparisonRow.After.ToString(),
                comparisonRow.DeltaText, color, header: false);
        }

        // The button is disabled when the snapshot offers no action label and reads "UNAVAILABLE".
        // A click uses applyForSnapshot when Refresh received one, otherwise the constructor's
        // applyItem.
        var button = EquipmentLabPresenter.CreateButton(detailActions, "Inventory Equip Action",
            string.IsNullOrEmpty(snapshot.ActionLabel) ? "UNAVAILABLE" : snapshot.ActionLabel,
            EquipmentUiTheme.Gold, new Vector2(0, 50), Vector2.zero);
        button.interactable = !string.IsNullOrEmpty(snapshot.ActionLabel);
        button.onClick.AddListener(() => (applyForSnapshot ?? applyItem)());
        var feedback = actionFeedback;
        // When no feedback was passed in and the item is equipped on a unit other than the
        // selected recipient, a transfer warning is shown instead.
        if (string.IsNullOrEmpty(feedback)
            && item.Owner.HasValue
            && item.Owner.Value != snapshot.SelectedUnit.Id)
        {
            feedback = "TRANSFER FROM " + item.OwnerName + "\nRemoves it from that unit.";
        }
        // With feedback present, the button is held at a fixed 112 width. The notice takes the
        // remaining width: it prefers 220, may shrink to 0 and absorbs all flexible space.
        if (!string.IsNullOrEmpty(feedback))
        {
            var buttonLayout = button.GetComponent<LayoutElement>();
            buttonLayout.minWidth = buttonLayout.preferredWidth = 112f;
            buttonLayout.flexibleWidth = 0f;
            var notice = EquipmentLabPresenter.CreateText(detailActions,
                "Inventory Action Feedback", feedback, 12f,
                EquipmentUiTheme.Ivory, TextAlignmentOptions.Left);
            notice.richText = false;
            notice.enableAutoSizing = true;
            notice.fontSizeMin = 11f;
            notice.fontSizeMax = 12f;
            var noticeLayout = notice.gameObject.AddComponent<LayoutElement>();
            noticeLayout.minWidth = 0f;
            noticeLayout.preferredWidth = 220f;
            noticeLayout.flexibleWidth = 1f;
        }
    }

    /// <summary>
    /// The bar is 68 units tall and pinned to the top by its top-centre pivot. Its horizontal
    /// layout lays out back, title, units and loot in that order.
    /// </summary>
    void CreateTopBar()
    {
        var bar = EquipmentLabPresenter.CreateRect(Root, "Inventory Top Bar",
            new Vector2(0, 1), Vector2.one, Vector2.zero, new Vector2(0, 68));
        bar.anchorMin = new Vector2(0, 1);
        bar.anchorMax = Vector2.one;
        bar.pivot = new Vector2(0.5f, 1);
        bar.sizeDelta = new Vector2(0, 68);
        bar.anchoredPosition = Vector2.zero;
        bar.gameObject.AddComponent<Image>().color = EquipmentUiTheme.Brown;
        EquipmentUiTheme.AddFantasyFrame(bar, "Inventory Top Bar Frame", EquipmentUiTheme.GoldDark, false);
        var row = bar.gameObject.AddComponent<HorizontalLayoutGroup>();
        row.padding = new RectOffset(16, 16, 10, 10); row.spacing = 12;
        row.childForceExpandWidth = false; row.childAlignment = TextAnchor.MiddleCenter;
        var back = EquipmentLabPresenter.CreateButton(bar, "Inventory Back Home", "BACK / HOME",
            EquipmentUiTheme.Purple, new Vector2(148, 48), Vector2.zero);
        back.onClick.AddListener(() => closeHome());
        var title = EquipmentLabPresenter.CreateText(bar, "Inventory Title", "INVENTORY",
            30, EquipmentUiTheme.Gold, TextAlignmentOptions.Center);
        title.fontStyle = FontStyles.Bold; title.characterSpacing = 4;
        // Only the title has flexible width, so it stretches between the fixed-width buttons and
        // stays centred.
        title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
        var units = EquipmentLabPresenter.CreateButton(bar, "Inventory Units", "UNITS",
            EquipmentUiTheme.Purple, new Vector2(140, 48), Vector2.zero);
        units.onClick.AddListener(() => openUnits());
        var loot = EquipmentLabPresenter.CreateButton(bar, "Inventory Test Loot", "TEST / DEMO LOOT",
            EquipmentUiTheme.Gold, new Vector2(190, 48), Vector2.zero);
        loot.onClick.AddListener(() => generateLoot());
    }

    /// <summary>
    /// Returns the collection panel and, through content, the card grid that Refresh fills.
    /// </summary>
    RectTransform CreateCollection(Transform parent, out Transform content)
    {
        var panel = CreateSurface(parent, "Inventory Collection Region");
        // The toolbar takes the top 104 units. Four columns of 150×44 cells hold the five filter
        // and sort buttons, with the fifth wrapping into a second row. Two rows need 44 + 7 + 44 =
        // 95 units.
        var toolbar = EquipmentLabPresenter.CreateRect(panel, "Inventory Filter Toolbar",
            new Vector2(0, 1), Vector2.one, new Vector2(8, -112), new Vector2(-8, -8));
        var toolbarGrid = toolbar.gameObject.AddComponent<GridLayoutGroup>();
        toolbarGrid.cellSize = new Vector2(150f, 44f);
        toolbarGrid.spacing = new Vector2(7f, 7f);
        toolbarGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        toolbarGrid.constraintCount = 4;
        AddToolbar(toolbar, "Inventory Slot Filter", "SLOT", cycleSlot);
        AddToolbar(toolbar, "Inventory Rarity Filter", "RARITY", cycleRarity);
        AddToolbar(toolbar, "Inventory Set Filter", "SET", cycleSet);
        AddToolbar(toolbar, "Inventory Equipped Filter", "EQUIPPED", cycleEquipped);
        AddToolbar(toolbar, "Inventory Sort", "SORT", cycleSort);
        // The summary line sits just below the toolbar, 116 to 142 units from the top. It never
        // wraps and auto-sizes from 12 down to 9 to fit one line.
        filterSummary = EquipmentLabPresenter.CreateText(panel, "Inventory Filter Summary", string.Empty,
            12, EquipmentUiTheme.Cyan, TextAlignmentOptions.Left);
        var summary = (RectTransform)filterSummary.transform;
        summary.anchorMin = new Vector2(0, 1); summary.anchorMax = Vector2.one;
        summary.pivot = new Vector2(0.5f, 1);
        summary.offsetMin = new Vector2(10, -142); summary.offsetMax = new Vector2(-10, -116);
        filterSummary.textWrappingMode = TextWrappingModes.NoWrap;
        filterSummary.enableAutoSizing = true;
        filterSummary.fontSizeMin = 9f;
        filterSummary.fontSizeMax = 12f;
        // The card scroll area starts 148 units from the top, below the summary, and scrolls in
        // both directions.
        var scrollRect = EquipmentLabPresenter.CreateRect(panel, "Inventory Card Scroll",
            Vector2.zero, Vector2.one, new Vector2(8, 8), new Vector2(-8, -148));
        scrollRect.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.08f);
        scrollRect.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        var scroll = scrollRect.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = true; scroll.vertical = true;
        var grid = EquipmentLabPresenter.CreateRect(scrollRect, "Inventory Player Cards",
            new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, Vector2.zero);
        grid.pivot = new Vector2(0, 1);
        var layout = grid.gameObject.AddComponent<GridLayoutGroup>();
        layout.cellSize = new Vector2(304f, 168f); layout.spacing = new Vector2(14f, 14f);
        layout.padding = new RectOffset(4, 4, 4, 4);
        // With exactly three rows fixed, extra cards add columns, so the grid grows sideways. The
        // fitter sizes it to its preferred size: with four-unit padding, the height is 3×168 +
        // 2×14 + 8 = 540.
        layout.constraint = GridLayoutGroup.Constraint.FixedRowCount;
        layout.constraintCount = 3;
        var gridFitter = grid.gameObject.AddComponent<ContentSizeFitter>();
        gridFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        gridFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll.viewport = scrollRect; scroll.content = grid;
        content = grid;
        return panel;
    }

    /// <summary>
    /// Returns the detail panel, its scrolling content and the footer row that holds the action
    /// button. The title name "Inventory Detail Header" is the one Refresh looks up.
    /// </summary>
    static RectTransform CreateDetail(Transform parent, out Transform content, out Transform actions)
    {
        var panel = CreateSurface(parent, "Inventory Detail Region");
        var accent = EquipmentLabPresenter.CreateRect(panel, "Inventory Detail Header Strip",
            new Vector2(0, 1), Vector2.one, new Vector2(6, -42), new Vector2(-6, -5));
        var accentImage = accent.gameObject.AddComponent<Image>();
        accentImage.color = EquipmentUiTheme.PanelRaised;
        accentImage.raycastTarget = false;
        var title = EquipmentLabPresenter.CreateText(panel, "Inventory Detail Header",
            "ITEM DETAIL + COMPARISON", 20, EquipmentUiTheme.Gold, TextAlignmentOptions.Left);
        var titleRect = (RectTransform)title.transform;
        titleRect.anchorMin = new Vector2(0, 1);
        titleRect.anchorMax = Vector2.one;
        titleRect.offsetMin = new Vector2(10, -38);
        titleRect.offsetMax = new Vector2(-10, -8);
        // The scroll area stops 70 units above the bottom, leaving room for the footer. The footer
        // spans y 8 to 70, which makes it 62 units high.
        var scrollRect = EquipmentLabPresenter.CreateRect(panel, "Inventory Detail Scroll",
            Vector2.zero, Vector2.one, new Vector2(8, 70), new Vector2(-8, -44));
        scrollRect.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.08f);
        scrollRect.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        var scroll = scrollRect.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false; scroll.vertical = true;
        var details = EquipmentLabPresenter.CreateRect(scrollRect, "Inventory Detail Content",
            new Vector2(0, 1), Vector2.one, Vector2.zero, Vector2.zero);
        details.pivot = new Vector2(0.5f, 1);
        var detailLayout = details.gameObject.AddComponent<VerticalLayoutGroup>();
        detailLayout.padding = new RectOffset(10, 10, 8, 8); detailLayout.spacing = 5;
        detailLayout.childForceExpandHeight = false; detailLayout.childForceExpandWidth = true;
        details.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll.viewport = scrollRect; scroll.content = details;
        content = details;
        var footer = EquipmentLabPresenter.CreateRect(panel, "Inventory Action Footer",
            Vector2.zero, new Vector2(1, 0), new Vector2(8, 8), new Vector2(-8, 70));
        var footerImage = footer.gameObject.AddComponent<Image>();
        footerImage.color = EquipmentUiTheme.PanelRaised;
        footerImage.raycastTarget = false;
        EquipmentUiTheme.AddFantasyFrame(footer, "Inventory Action Footer Frame",
            EquipmentUiTheme.GoldDark, false);
        var actionsRect = EquipmentLabPresenter.CreateRect(footer,
            "Inventory Action Footer Content", Vector2.zero, Vector2.one, new Vector2(8, 6), new Vector2(-8, -6));
        var actionsRow = actionsRect.gameObject.AddComponent<HorizontalLayoutGroup>();
        actionsRow.padding = new RectOffset(8, 8, 6, 6);
        actionsRow.spacing = 8;
        // Footer children are force-expanded. When RebuildDetail adds no feedback notice, the
        // action button fills the whole row.
        actionsRow.childForceExpandWidth = true;
        actionsRow.childForceExpandHeight = true;
        actions = actionsRect;
        return panel;
    }

    /// <summary>
    /// Places a 68×68 icon well, anchored bottom-left at (10, 90), on the card. It shows the sprite
    /// when one is set, and otherwise the first letter of the slot enum's name in the rarity
    /// colour.
    /// </summary>
    static void CreateCardIcon(Transform parent, UnitInventoryItemView item)
    {
        var well = EquipmentLabPresenter.CreateRect(parent, "Inventory Card Icon Well",
            Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
        well.pivot = Vector2.zero;
        well.sizeDelta = new Vector2(68, 68);
        well.anchoredPosition = new Vector2(10, 90);
        var background = well.gameObject.AddComponent<Image>();
        background.color = EquipmentUiTheme.PanelInset;
        background.raycastTarget = false;
        EquipmentUiTheme.AddFantasyFrame(well, "Inventory Icon Frame", item.RarityStyle.Color,
            item.RarityStyle.BorderLayers > 1);
        if (item.Icon != null)
        {
            var icon = EquipmentLabPresenter.CreateRect(well, "Inventory Card Icon",
                Vector2.zero, Vector2.one, new Vector2(7, 7), new Vector2(-7, -7));
            var image = icon.gameObject.AddComponent<Image>();
            image.sprite = item.Icon;
            image.preserveAspect = true;
            image.raycastTarget = false;
        }
        else
        {
            CreateCardText(well, "Inventory Card Icon Placeholder",
                item.Definition.Slot.ToString().Substring(0, 1), 20f,
                item.RarityStyle.Color, new Vector2(4, 4), new Vector2(-4, -4),
                bold: true, alignment: TextAlignmentOptions.Center);
        }
    }

    /// <summary>
    /// Same as the card icon, but with a larger 96×136 well that always uses the strong frame.
    /// </summary>
    static void CreateDetailIcon(Transform parent, UnitInventoryItemView item)
    {
        var well = EquipmentLabPresenter.CreateRect(parent, "Inventory Detail Icon Well",
            Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
        well.pivot = Vector2.zero;
        well.sizeDelta = new Vector2(96, 136);
        well.anchoredPosition = new Vector2(16, 22);
        var background = well.gameObject.AddComponent<Image>();
        background.color = EquipmentUiTheme.PanelInset;
        background.raycastTarget = false;
        EquipmentUiTheme.AddFantasyFrame(well, "Inventory Detail Icon Frame", item.RarityStyle.Color, true);
        if (item.Icon != null)
        {
            var icon = EquipmentLabPresenter.CreateRect(well, "Inventory Detail Icon",
                Vector2.zero, Vector2.one, new Vector2(10, 10), new Vector2(-10, -10));
            var image = icon.gameObject.AddComponent<Image>();
            image.sprite = item.Icon;
            image.preserveAspect = true;
            image.raycastTarget = false;
        }
        else
        {
            CreateCardText(well, "Inventory Detail Icon Placeholder",
                item.Definition.Slot.ToString().Substring(0, 1), 28f,
                item.RarityStyle.Color, new Vector2(6, 6), new Vector2(-6, -6),
                bold: true, alignment: TextAlignmentOptions.Center);
        }
    }

    /// <summary>
    /// Creates a full-width block whose height comes from a LayoutElement, for use inside a
    /// vertical layout. The strong flag doubles the tint strength (0.22 versus 0.10) and the frame
    /// weight.
    /// </summary>
    static RectTransform CreateDetailBlock(Transform parent, string name,
        float height, Color accent, bool strong)
    {
        var block = EquipmentLabPresenter.CreateRect(parent, name, Vector2.zero,
            Vector2.one, Vector2.zero, Vector2.zero);
        block.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
        var background = block.gameObject.AddComponent<Image>();
        background.color = EquipmentUiTheme.SurfaceTint(accent, strong ? 0.22f : 0.10f);
        background.raycastTarget = false;
        EquipmentUiTheme.AddFantasyFrame(block, name + " Frame", accent, strong);
        return block;
    }

    /// <summary>
    /// Turns a detail block into a titled vertical stack. Children added afterwards appear below
    /// the gold header and divider, in the order they are added.
    /// </summary>
    static Transform CreateDetailSection(Transform parent, string name,
        string title, float height, Color accent)
    {
        var block = CreateDetailBlock(parent, name, height, accent, false);
        var layout = block.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(12, 12, 10, 10);
        layout.spacing = 4f;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;
        AddText(block, name + " Header", title, 13f, EquipmentUiTheme.Gold, 22,
            TextAlignmentOptions.Left);
        EquipmentUiTheme.CreateDivider(block, name + " Divider", accent, 1f);
        return block;
    }

    /// <summary>
    /// Each row is 19 high, and its four cells split the width at 0–36%, 36–57%, 57–78% and
    /// 78–100%.
    /// </summary>
    static void AddComparisonRow(Transform parent, string name, string stat,
        string before, string after, string delta, Color color, bool header)
    {
        var row = EquipmentLabPresenter.CreateRect(parent, name, Vector2.zero,
            Vector2.one, Vector2.zero, Vector2.zero);
        row.gameObject.AddComponent<LayoutElement>().preferredHeight = 19;
        // Striping is based on the parent's child count after this row is added, which includes
        // the section header and any other children, not only comparison rows. Header rows are
        // never striped.
        if (!header && parent.childCount % 2 == 0)
        {
            var background = row.gameObject.AddComponent<Image>();
            background.color = new Color(1, 1, 1, 0.025f);
            background.raycastTarget = false;
        }
        AddComparisonCell(row, "Stat", stat, 0f, 0.36f,
            header ? EquipmentUiTheme.Cyan : EquipmentUiTheme.Ivory,
            TextAlignmentOptions.Left, header);
        AddComparisonCell(row, "Before", before, 0.36f, 0.57f, color,
            TextAlignmentOptions.Center, header);
        AddComparisonCell(row, "After", after, 0.57f, 0.78f, color,
            TextAlignmentOptions.Center, header);
        AddComparisonCell(row, "Delta", delta, 0.78f, 1f, color,
            TextAlignmentOptions.Right, header);
    }

    /// <summary>
    /// Each cell fills its column's anchors, inset 3 units on both sides so neighbouring texts do
    /// not touch.
    /// </summary>
    static void AddComparisonCell(Transform parent, string name, string text,
        float minimum, float maximum, Color color,
        TextAlignmentOptions alignment, bool bold)
    {
        var label = EquipmentLabPresenter.CreateText(parent, name, text, 12f, color, alignment);
        var rect = (RectTransform)label.transform;
        rect.anchorMin = new Vector2(minimum, 0);
        rect.anchorMax = new Vector2(maximum, 1);
        rect.offsetMin = new Vector2(3, 0);
        rect.offsetMax = new Vector2(-3, 0);
        if (bold) label.fontStyle = FontStyles.Bold;
    }

    /// <summary>
    /// Stretches the label over the parent, so offsets are measured from the parent's edges:
    /// offsetMin from the bottom-left, and negative offsetMax inward from the top-right. Text stays
    /// on one line and is cut with an ellipsis.
    /// </summary>
    static TextMeshProUGUI CreateCardText(Transform parent, string name,
        string text, float size, Color color, Vector2 offsetMin,
        Vector2 offsetMax, bool bold = false,
        TextAlignmentOptions alignment = TextAlignmentOptions.Left)
    {
        var label = EquipmentLabPresenter.CreateText(parent, name, text, size,
            color, alignment);
        var rect = (RectTransform)label.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = offsetMin;
        rect.offsetMax = offsetMax;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        if (bold) label.fontStyle = FontStyles.Bold;
        return label;
    }

    /// <summary>
    /// A 34×18 gold tag pinned 8 units inside the parent's top-right corner. It does not block
    /// clicks on the card beneath.
    /// </summary>
    static void CreateTopRightBadge(Transform parent, string name, string text)
    {
        var badge = EquipmentLabPresenter.CreateRect(parent, name,
            Vector2.one, Vector2.one, Vector2.zero, Vector2.zero);
        badge.pivot = badge.anchorMin = badge.anchorMax = Vector2.one;
        badge.sizeDelta = new Vector2(34, 18);
        badge.anchoredPosition = new Vector2(-8, -8);
        var image = badge.gameObject.AddComponent<Image>();
        image.color = EquipmentUiTheme.Gold;
        image.raycastTarget = false;
        var label = EquipmentLabPresenter.CreateText(badge, name + " Label",
            text, 10f, EquipmentUiTheme.Charcoal, TextAlignmentOptions.Center);
        label.fontStyle = FontStyles.Bold;
    }

    /// <summary>
    /// Shared brown, gold-framed backing for the collection and detail panels. It stretches fully,
    /// and ApplyResponsiveLayout later sets its bounds.
    /// </summary>
    static RectTransform CreateSurface(Transform parent, string name)
    {
        var panel = EquipmentLabPresenter.CreateRect(parent, name, Vector2.zero, Vector2.one,
            Vector2.zero, Vector2.zero);
        panel.gameObject.AddComponent<Image>().color = EquipmentUiTheme.Brown;
        EquipmentUiTheme.AddFantasyFrame(panel, name + " Frame", EquipmentUiTheme.GoldDark, false);
        return panel;
    }

    /// <summary>
    /// Each toolbar button forwards a click to its stored cycle callback. The host is expected to
    /// call Refresh again to show the new state.
    /// </summary>
    static void AddToolbar(Transform parent, string name, string text, Action action)
    {
        var button = EquipmentLabPresenter.CreateButton(parent, name, text,
            EquipmentUiTheme.Purple, new Vector2(150, 44), Vector2.zero);
        button.onClick.AddListener(() => action());
    }

    /// <summary>
    /// Sets anchors and offsets together, so a panel's bounds come entirely from these four values.
    /// </summary>
    static void SetRegion(RectTransform rect, Vector2 min, Vector2 max,
        Vector2 offsetMin, Vector2 offsetMax)
    {
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = offsetMin;
        rect.offsetMax = offsetMax;
    }

    /// <summary>
    /// Creates an image whose height a parent layout group sets from the given value, while the
    /// sprite keeps its aspect ratio.
    /// </summary>
    static void AddImage(Transform parent, string name, Sprite sprite, float height)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        var image = go.GetComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        go.GetComponent<LayoutElement>().preferredHeight = height;
    }

    /// <summary>
    /// The height only takes effect when the parent has a layout group, as the detail sections and
    /// cards content do.
    /// </summary>
    static void AddText(Transform parent, string name, string text,
        float size, Color color, float height,
        TextAlignmentOptions alignment = TextAlignmentOptions.Left)
    {
        var label = EquipmentLabPresenter.CreateText(parent, name, text, size, color, alignment);
        label.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
    }
}
