/*
 * Builds and drives a horizontally scrolling strip of owned-unit cards, with a row of filter
 * buttons above it. Create assembles the whole hierarchy and must run first. Refresh then supplies
 * the owned units and the inspected unit. Refresh and SetFilters both lead to Refilter, which
 * rebuilds the filtered list and the labels and then calls Render. Render binds a small pool of
 * recycled cards to whichever filtered units sit near the current scroll offset. Scroll events and
 * viewport width changes seen in LateUpdate also re-run Render, and card navigation comes back
 * through Navigate and FocusFilters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxlaLix.Tactics.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Items.Presentation
{
    using Navigation = UnityEngine.UI.Navigation;

    /// <summary>Keyboard- and pointer-native horizontal collection presenter with up to twelve recycled cards.</summary>
    public sealed class UnitsCollectionStrip : MonoBehaviour
    {
        /// <summary>Upper bound of the card pool.</summary>
        public const int MaximumCards = 12;

        /// <summary>Fixed unit card width in Canvas Units.</summary>
        public const float CardWidth = 200F;

        /// <summary>Fixed unit card height in Canvas Units.</summary>
        public const float CardHeight = 104F;

        /// <summary>
        /// Horizontal distance between card origins: the 200-unit card width plus an 8-unit gap, so
        /// filtered index i starts at 10 + i * 208 in content space.
        /// </summary>
        private const float Pitch = 208F;
        /// <summary>
        /// Pool of recycled cards. Render grows it up to the visible count but never shrinks it;
        /// only OnDestroy empties it.
        /// </summary>
        private readonly List<Card> cards = new List<Card>();
        /// <summary>
        /// All owned units, sorted by ordinal Id string in Refresh. The filter-cycling buttons and
        /// NextRarity read it at click time.
        /// </summary>
        private List<UnitInventoryUnitView> source = new List<UnitInventoryUnitView>();
        /// <summary>
        /// Replaced with a new list on every Refilter, so filteredView is rebuilt alongside it.
        /// </summary>
        private List<UnitInventoryUnitView> filtered = new List<UnitInventoryUnitView>();
        private ReadOnlyCollection<UnitInventoryUnitView> filteredView;
        private Action<OwnedUnitId> select;
        private Selectable navigationExit;
        private RectTransform viewport;
        private RectTransform content;
        private ScrollRect scroll;
        private ScrollRect filterScroll;
        private RectTransform filterContent;
        private RectTransform filterViewport;
        private Button[] filterButtons;
        private GameObject lastFilterFocus;
        private TextMeshProUGUI summary;
        private TextMeshProUGUI showing;
        private TextMeshProUGUI empty;
        private Button elementButton;
        private Button rarityButton;
        private Button familyButton;
        private TextMeshProUGUI elementLabel;
        private TextMeshProUGUI rarityLabel;
        private TextMeshProUGUI familyLabel;
        private OwnedUnitId selected;
        private bool hasSelection;
        /// <summary>
        /// Re-entrancy guard that makes Render return at once if it is called again while a pass is
        /// still running.
        /// </summary>
        private bool rendering;
        /// <summary>
        /// Viewport width seen by the last Render; LateUpdate compares against it to catch resizes.
        /// </summary>
        private float lastWidth;
        /// <summary>
        /// Shown only in the summary label.
        /// </summary>
        private int available;
        /// <summary>
        /// Counter that only ever increases, bumped whenever a card is rebound to a different unit;
        /// the new value is stored on the card and passed to its navigation binding.
        /// </summary>
        private int bindingVersion;

        /// <summary>Panel root.</summary>
        public RectTransform Root => (RectTransform)transform;

        /// <summary>Declared case-sensitive element filter; null means all.</summary>
        public string ElementFilter { get; private set; }

        /// <summary>Declared natural-rarity filter; null means all.</summary>
        public int? RarityFilter { get; private set; }

        /// <summary>Declared family filter; null means all.</summary>
        public string FamilyFilter { get; private set; }

        /// <summary>Immutable view of the filtered units.</summary>
        public IReadOnlyList<UnitInventoryUnitView> FilteredUnits => filteredView;

        /// <summary>Retained pool size, independent of owned cardinality.</summary>
        public int PooledCardCount => cards.Count;

        /// <summary>Horizontal content displacement in Canvas Units.</summary>
        public float ScrollOffset => content == null ? 0F : Mathf.Max(0F, -content.anchoredPosition.x);

        /// <summary>Creates a complete collection panel with a horizontal scroll view.</summary>
        public static UnitsCollectionStrip Create(RectTransform parent, Action<OwnedUnitId> selectUnit,
            Selectable navigationExit = null)
        {
            if (parent == null)
            {
                // Rejects a missing parent before any GameObject is created.
                throw new ArgumentNullException(nameof(parent));
            }
            if (selectUnit == null)
            {
                throw new ArgumentNullException(nameof(selectUnit));
            }
            // Panel anchored along the parent's bottom edge (anchors (0,0) to (1,0)) with 8-unit
            // side insets.
            var rect = EquipmentLabPresenter.CreateRect(parent, "Units Horizontal Collection", Vector2.zero,
                new Vector2(1F, 0F), new Vector2(8F, 8F), new Vector2(-8F, 212F));
            var view = rect.gameObject.AddComponent<UnitsCollectionStrip>();
            view.select = selectUnit;
            view.navigationExit = navigationExit;
            rect.gameObject.AddComponent<Image>().color = EquipmentUiTheme.PanelRaised;
            EquipmentUiTheme.AddFantasyFrame(rect, "Collection Frame", EquipmentUiTheme.GoldDark, false);
            // Gives FilteredUnits an empty read-only view until the first Refilter replaces it.
            view.filteredView = view.filtered.AsReadOnly();
            view.summary = Label(rect, "Units Ownership Count", "OWNED COLLECTION", 14F,
                new Vector2(10F, -24F), new Vector2(-170F, -4F));
            view.showing = Label(rect, "Units Filtered Count", "SHOWING 0", 14F,
                new Vector2(-160F, -24F), new Vector2(-10F, -4F));
            // The shared Label helper stretches along the top edge, so here the minimum anchor is
            // moved to (1,1) as well. That pins this label to the top-right corner as a box 150
            // units wide, ending 10 units from the right edge.
            var showingRect = (RectTransform)view.showing.transform;
            showingRect.anchorMin = Vector2.one;
            showingRect.offsetMin = new Vector2(-160F, -24F);
            showingRect.offsetMax = new Vector2(-10F, -4F);
            view.showing.alignment = TextAlignmentOptions.Right;
            var filterRect = EquipmentLabPresenter.CreateRect(rect, "Units Collection Filters", new Vector2(0F, 1F),
                Vector2.one, new Vector2(10F, -64F), new Vector2(-10F, -27F));
            var filterViewportScroll = filterRect.gameObject.AddComponent<ScrollRect>();
            filterRect.gameObject.AddComponent<Image>().color = EquipmentUiTheme.PanelInset;
            filterRect.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            // Fixed-width strip holding four buttons spaced out to x = 856 (714 + 142). When the
            // panel is narrower than 860, the clamped horizontal ScrollRect lets the row scroll.
            var filterStrip = EquipmentLabPresenter.CreateRect(filterRect, "Units Filter Buttons",
                new Vector2(0F, 1F), new Vector2(0F, 1F), Vector2.zero, new Vector2(860F, 36F));
            filterStrip.pivot = new Vector2(0F, 1F);
            filterStrip.sizeDelta = new Vector2(860F, 36F);
            filterStrip.anchoredPosition = Vector2.zero;
            filterViewportScroll.viewport = filterRect;
            filterViewportScroll.content = filterStrip;
            filterViewportScroll.horizontal = true;
            filterViewportScroll.vertical = false;
            filterViewportScroll.movementType = ScrollRect.MovementType.Clamped;
            filterViewportScroll.scrollSensitivity = 28F;
            view.filterScroll = filterViewportScroll;
            view.filterContent = filterStrip;
            view.filterViewport = filterRect;
            view.elementButton = FilterButton(filterStrip, "Units Element Filter", 0F, 210F,
                () =>
                {
                    // Cycles the element filter through the distinct elements of the current
                    // source and keeps the other two filters unchanged.
                    view.SetFilters(Next(view.ElementFilter, view.source.Select(u => u.Element)), view.RarityFilter,
                        view.FamilyFilter);
                });
            view.rarityButton = FilterButton(filterStrip, "Units Rarity Filter", 218F, 180F,
                () =>
                {
                    // Cycles rarity through the natural star counts present in source.
                    view.SetFilters(view.ElementFilter, view.NextRarity(), view.FamilyFilter);
                });
            view.familyButton = FilterButton(filterStrip, "Units Family Filter", 406F, 300F,
                () =>
                {
                    view.SetFilters(view.ElementFilter, view.RarityFilter,
                        Next(view.FamilyFilter, view.source.Select(u => u.Family)));
                });
            var reset = FilterButton(filterStrip, "Units Reset Filters", 714F, 142F, view.ResetFilters);
            // This order defines the left/right navigation chain that Render builds among the
            // filter buttons.
            view.filterButtons = new[] { view.elementButton, view.rarityButton, view.familyButton, reset };
            if (navigationExit != null)
            {
                // Navigation is a struct, so it is copied, edited and assigned back; pressing down
                // from the exit control then lands on the element filter.
                var exitNavigation = navigationExit.navigation;
                exitNavigation.mode = Navigation.Mode.Explicit;
                exitNavigation.selectOnDown = view.elementButton;
                navigationExit.navigation = exitNavigation;
            }
            // Each label is fetched once here and rewritten by every Refilter.
            view.elementLabel = view.elementButton.GetComponentInChildren<TextMeshProUGUI>();
            view.rarityLabel = view.rarityButton.GetComponentInChildren<TextMeshProUGUI>();
            view.familyLabel = view.familyButton.GetComponentInChildren<TextMeshProUGUI>();
            // Card viewport fills the panel below the filter row, inset 10 units at the sides and
            // bottom and 70 units from the top.
            view.viewport = EquipmentLabPresenter.CreateRect(rect, "Units Collection Strip Viewport", Vector2.zero,
                Vector2.one, new Vector2(10F, 10F), new Vector2(-10F, -70F));
            view.viewport.gameObject.AddComponent<Image>().color = EquipmentUiTheme.PanelInset;
            view.viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            view.scroll = view.viewport.gameObject.AddComponent<ScrollRect>();
            view.scroll.horizontal = true;
            view.scroll.vertical = false;
            view.scroll.scrollSensitivity = 32F;
            view.scroll.movementType = ScrollRect.MovementType.Clamped;
            // Content is anchored and pivoted at the top left, so the scroll offset is the negated
            // anchoredPosition.x, as ScrollOffset and SetOffset read and write it.
            view.content = EquipmentLabPresenter.CreateRect(view.viewport, "Units Collection Strip Content",
                new Vector2(0F, 1F), new Vector2(0F, 1F), Vector2.zero, Vector2.zero);
            view.content.pivot = new Vector2(0F, 1F);
            view.content.sizeDelta = new Vector2(1F, CardHeight + 20F);
            view.scroll.content = view.content;
            view.scroll.viewport = view.viewport;
            // Any scroll movement re-runs Render so the pooled cards follow the visible range.
            view.scroll.onValueChanged.AddListener(view.OnScroll);
            view.empty = Label(view.viewport, "Units Empty Filter Result",
                "NO MATCHING OWNED UNITS — RESET FILTERS", 15F, new Vector2(12F, -80F), new Vector2(-12F, -20F));
            // Hidden until Refilter finds zero matches.
            view.empty.gameObject.SetActive(false);
            return view;
        }

        /// <summary>Replaces ownership source while preserving filters, selection and a valid offset.</summary>
        public void Refresh(IReadOnlyList<UnitInventoryUnitView> units, OwnedUnitId inspected, int availableCount)
        {
            if (units == null)
            {
                throw new ArgumentNullException(nameof(units));
            }
            // Rejects null entries, invalid ids and duplicate ids, because cards, selection and
            // navigation are all keyed by Id.
            if (units.Any(u => u == null || !u.Id.IsValid) || units.Select(u => u.Id).Distinct().Count() != units.Count)
            {
                throw new ArgumentException("Owned collection requires distinct valid unit identities.",
                    nameof(units));
            }
            // The inspected unit must be one of the supplied units; otherwise there would be no
            // card to highlight.
            if (!units.Any(u => u.Id == inspected))
            {
                throw new ArgumentException("Inspection must belong to the collection.", nameof(inspected));
            }
            // True when there was no selection yet or the inspected unit changed. Only then is the
            // strip scrolled to it, so a refresh that keeps the same inspected unit leaves the
            // user's scroll position alone.
            var firstSelection = !hasSelection || selected != inspected;
            source = units.OrderBy(u => u.Id.Value, StringComparer.Ordinal).ToList();
            selected = inspected;
            available = availableCount;
            hasSelection = true;
            // Current filters are kept. If the inspected unit is filtered out, RevealUnit returns
            // false and the offset is only clamped by Render.
            Refilter();
            if (firstSelection)
            {
                RevealUnit(inspected);
            }
        }

        /// <summary>Applies independently optional, case-sensitive catalogue filters.</summary>
        public void SetFilters(string element, int? rarity, string family)
        {
            // Rarity must be null or 1 to 5. The strings are not checked, and one that matches no
            // unit simply gives an empty result.
            if (rarity.HasValue && (rarity.Value < 1 || rarity.Value > 5))
            {
                throw new ArgumentOutOfRangeException(nameof(rarity));
            }
            ElementFilter = element;
            RarityFilter = rarity;
            FamilyFilter = family;
            // A narrower filter can make a previously valid scroll content end
            // beyond zero; restoring its offset prevents an artificial blank
            // collection while keeping the declared filter composition intact.
            scroll.StopMovement();
            content.anchoredPosition = Vector2.zero;
            Refilter();
        }

        /// <summary>Restores the empty catalogue filter composition.</summary>
        public void ResetFilters()
        {
            // Null for every filter means no filtering, so each button label reads ALL.
            SetFilters(null, null, null);
        }

        /// <summary>Scrolls minimally to reveal one filtered unit; returns false outside the current filter.</summary>
        public bool RevealUnit(OwnedUnitId id)
        {
            // Searches only the filtered list, so a unit hidden by the filters cannot be revealed.
            var index = filtered.FindIndex(u => u.Id == id);
            if (index < 0)
            {
                return false;
            }
            var width = UsableWidth();
            // Scrolls only as far as needed to keep a 10-unit margin on each side. Example: width
            // 600, index 3, offset 0 gives left 634 and right 834. Since 834 > 590, the offset
            // becomes 834 - 600 + 10 = 244.
            var left = 10F + index * Pitch;
            var right = left + CardWidth;
            var offset = ScrollOffset;
            if (left < offset + 10F)
            {
                offset = left - 10F;
            }
            else if (right > offset + width - 10F)
            {
                offset = right - width + 10F;
            }
            scroll.StopMovement();
            // SetOffset still clamps the offset, so revealing the last units cannot scroll past
            // the content end.
            SetOffset(offset);
            // Rebinds the pool for the new offset straight away instead of waiting for a scroll
            // event.
            Render();
            return true;
        }

        private void OnDisable()
        {
            if (scroll != null)
            {
                // Stops leftover inertia so the strip does not keep drifting when re-enabled.
                scroll.StopMovement();
            }
        }

        /// <summary>Releases actions and immutable snapshots when the presenter leaves the hierarchy.</summary>
        private void OnDestroy()
        {
            // Detaches the scroll callback and card click listeners so nothing calls Render or the
            // selection callback after destruction.
            if (scroll != null)
            {
                scroll.onValueChanged.RemoveListener(OnScroll);
            }
            foreach (var card in cards)
            {
                if (card.Button != null)
                {
                    card.Button.onClick.RemoveAllListeners();
                }
            }
            cards.Clear();
            select = null;
            source.Clear();
            filtered.Clear();
        }

        private void Refilter()
        {
            // Each filter is independent, and a null filter matches everything. Strings are
            // compared ordinally, which makes them case-sensitive, and rarity must equal
            // NaturalStars exactly.
            filtered = source.Where(u => (ElementFilter == null || StringComparer.Ordinal.Equals(ElementFilter, u.Element))
                && (!RarityFilter.HasValue || RarityFilter.Value == u.NaturalStars)
                && (FamilyFilter == null || StringComparer.Ordinal.Equals(FamilyFilter, u.Family))).ToList();
            // A new view is needed because filtered is a new list; views obtained earlier keep
            // pointing at the previous list.
            filteredView = filtered.AsReadOnly();
            elementLabel.text = "ELEMENT: " + (ElementFilter ?? "ALL");
            rarityLabel.text = "RARITY: " + (RarityFilter.HasValue ? RarityFilter.Value + "★" : "ALL");
            familyLabel.text = "FAMILY: " + (FamilyFilter ?? "ALL");
            summary.text = $"OWNED {source.Count} / AVAILABLE {available}";
            showing.text = $"SHOWING {filtered.Count}";
            // The empty-result message shows only when nothing matches.
            empty.gameObject.SetActive(filtered.Count == 0);
            Render();
        }

        private float UsableWidth()
        {
            // A viewport 20 units or narrower is treated as 220 wide, so the pool size and
            // clamping still get a usable width.
            return viewport.rect.width > 20F ? viewport.rect.width : 220F;
        }

        private float ContentWidth()
        {
            // Never narrower than the viewport. Example: 5 units give 5 * 208 + 12 = 1052.
            return Mathf.Max(UsableWidth(), filtered.Count * Pitch + 12F);
        }

        private void SetOffset(float offset)
        {
            // Clamps the offset to the range 0 to (content width - viewport width). Example: 1052
            // content in a 600 viewport allows 0 to 452; a content narrower than the viewport pins
            // the offset at 0.
            content.anchoredPosition = new Vector2(
                -Mathf.Clamp(offset, 0F, Mathf.Max(0F, ContentWidth() - UsableWidth())), 0F);
        }

        private void OnScroll(Vector2 _)
        {
            Render();
        }

        private void LateUpdate()
        {
            // A viewport resize changes the pool size and clamping, so Render runs again once the
            // width differs by more than 0.1.
            if (viewport != null && Mathf.Abs(lastWidth - viewport.rect.width) > 0.1F)
            {
                Render();
            }
            var currentFocus = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            // Acts only when focus moves to a new object inside the filter strip, so scrolling the
            // strip by hand is not undone every frame.
            if (currentFocus != lastFilterFocus && currentFocus != null && filterContent != null &&
                currentFocus.transform.IsChildOf(filterContent))
            {
                var currentRect = currentFocus.GetComponent<RectTransform>();
                if (currentRect != null)
                {
                    // Button anchors and pivots sit at the strip's top left, so anchoredPosition.x
                    // is each button's left edge. Example: viewport 400 wide and focus on the
                    // family button (406 to 706) gives left = 706 - 400 = 306, which is within the
                    // 0 to 460 clamp.
                    var left = Mathf.Max(0F, -filterContent.anchoredPosition.x);
                    var rectLeft = currentRect.anchoredPosition.x;
                    var rectRight = rectLeft + currentRect.rect.width;
                    if (rectLeft < left)
                    {
                        left = rectLeft;
                    }
                    else if (rectRight > left + filterViewport.rect.width)
                    {
                        left = rectRight - filterViewport.rect.width;
                    }
                    filterScroll.StopMovement();
                    filterContent.anchoredPosition = new Vector2(
                        -Mathf.Clamp(left, 0F, Mathf.Max(0F, filterContent.rect.width - filterViewport.rect.width)),
                        0F);
                }
            }
            lastFilterFocus = currentFocus;
        }

        private void Render()
        {
            if (rendering || content == null)
            {
                return;
            }
            rendering = true;
            try
            {
                // Records the width that LateUpdate compares against.
                lastWidth = viewport.rect.width;
                content.sizeDelta = new Vector2(ContentWidth(), Mathf.Max(CardHeight + 20F, viewport.rect.height));
                // Re-clamps the current offset after the content size change. A shorter filtered
                // list could otherwise leave the offset past the new end.
                SetOffset(ScrollOffset);
                // Cards needed to cover the viewport plus a spare on each side, between 2 and 12.
                // Example: width 600 gives ceil(2.88) + 2 = 5, and the 220 fallback gives 4.
                var visible = Mathf.Min(MaximumCards, Mathf.Max(2, Mathf.CeilToInt(UsableWidth() / Pitch) + 2));
                while (cards.Count < visible)
                {
                    cards.Add(CreateCard(cards.Count));
                }
                // Starts one card before the leftmost one touched by the offset, never past the
                // point where visible cards would run off the end. Example: offset 500 gives
                // floor(2.40) - 1 = 1, so with 20 units the cards show indices 1 to 5.
                var first = Mathf.Clamp(Mathf.FloorToInt(ScrollOffset / Pitch) - 1, 0,
                    Mathf.Max(0, filtered.Count - visible));
                for (var ordinal = 0; ordinal < cards.Count; ordinal++)
                {
                    var card = cards[ordinal];
                    var index = first + ordinal;
                    // Pool slots beyond the visible count or the filtered list are hidden and
                    // unbound, so stale sprites and units are not kept.
                    var active = ordinal < visible && index < filtered.Count;
                    card.Button.gameObject.SetActive(active);
                    if (!active)
                    {
                        card.Portrait.sprite = null;
                        card.Element.sprite = null;
                        card.Unit = null;
                        continue;
                    }
                    var unit = filtered[index];
                    if (card.Unit == null || card.Unit.Id != unit.Id)
                    {
                        // The version changes only when this slot now holds a different unit, so
                        // rebinding the same unit keeps its version.
                        card.Version = ++bindingVersion;
                    }
                    card.Unit = unit;
                    card.Button.name = "Units Unit " + unit.Id.Value;
                    ((RectTransform)card.Button.transform).anchoredPosition = new Vector2(10F + index * Pitch, -12F);
                    var highlighted = unit.Id == selected;
                    card.Button.GetComponent<Image>().color = highlighted
                        ? EquipmentUiTheme.SurfaceTint(EquipmentUiTheme.Gold, 0.24F)
                        : EquipmentUiTheme.SurfaceTint(EquipmentUiTheme.Purple, 0.18F);
                    card.Portrait.sprite = unit.Portrait;
                    card.Portrait.color = unit.PortraitTint;
                    card.Portrait.enabled = unit.Portrait != null;
                    card.Element.sprite = unit.ElementIcon;
                    card.Element.enabled = unit.ElementIcon != null;
                    card.Name.text = unit.Name;
                    card.Level.text = "LV. " + unit.Level;
                    card.Identity.text = unit.Family + " • " + unit.Element;
                    for (var star = 0; star < card.Stars.childCount; star++)
                    {
                        // Shows the first NaturalStars children of the star row and hides the
                        // rest.
                        card.Stars.GetChild(star).gameObject.SetActive(star < unit.NaturalStars);
                    }
                    card.Marker.SetActive(highlighted);
                    card.Navigation.Bind(index, card.Version, Navigate, FocusFilters);
                }
                // Pool slots hold ascending indices, so this finds the leftmost card lying fully
                // inside the viewport. It is null when no card fits completely, for example in an
                // empty result.
                var firstVisible = cards.Where(c => c.Unit != null && c.Button.gameObject.activeSelf &&
                    c.Button.GetComponent<RectTransform>().anchoredPosition.x >= ScrollOffset &&
                    c.Button.GetComponent<RectTransform>().anchoredPosition.x + CardWidth <=
                        ScrollOffset + UsableWidth()).Select(c => c.Button).FirstOrDefault();
                for (var ordinal = 0; ordinal < filterButtons.Length; ordinal++)
                {
                    // Rebuilt on every pass so that pressing down from any filter button reaches
                    // the current leftmost fully visible card, and pressing up returns to the exit
                    // control.
                    filterButtons[ordinal].navigation = new Navigation
                    {
                        mode = Navigation.Mode.Explicit,
                        selectOnLeft = ordinal > 0 ? filterButtons[ordinal - 1] : null,
                        selectOnRight = ordinal + 1 < filterButtons.Length ? filterButtons[ordinal + 1] : null,
                        selectOnDown = firstVisible,
                        selectOnUp = navigationExit
                    };
                }
            }
            finally
            {
                rendering = false;
            }
        }

        private void Navigate(int current, int delta)
        {
            // Nothing to move to in an empty result.
            if (filtered.Count == 0)
            {
                return;
            }
            // Clamps to the ends of the filtered list. A step off either end stays on the current
            // card and does not re-raise selection.
            var next = Mathf.Clamp(current + delta, 0, filtered.Count - 1);
            var id = filtered[next].Id;
            RevealUnit(id);
            if (next != current)
            {
                // The selection callback may lead the owner to call Refresh, which re-renders
                // before focus is moved below.
                select?.Invoke(id);
            }
            // Finds the pooled card now bound to the target after RevealUnit's render, so keyboard
            // focus follows the recycled card rather than the old slot.
            var card = cards.FirstOrDefault(c => c.Unit != null && c.Unit.Id == id && c.Button.gameObject.activeInHierarchy);
            if (card != null && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(card.Button.gameObject);
            }
        }

        private void FocusFilters()
        {
            if (EventSystem.current != null)
            {
                // Always lands on the element button, the left end of the filter chain.
                EventSystem.current.SetSelectedGameObject(elementButton.gameObject);
            }
        }

        private Card CreateCard(int ordinal)
        {
            var button = EquipmentLabPresenter.CreateButton(content, "Units Pooled Card " + ordinal, string.Empty,
                EquipmentUiTheme.Purple, new Vector2(CardWidth, CardHeight), Vector2.zero);
            var rect = (RectTransform)button.transform;
            // Anchoring and pivoting at the top left makes the anchoredPosition set in Render the
            // card's top-left corner, 12 units below the content top.
            rect.anchorMin = rect.anchorMax = new Vector2(0F, 1F);
            rect.pivot = new Vector2(0F, 1F);
            rect.sizeDelta = new Vector2(CardWidth, CardHeight);
            // The button's own label is hidden; the card draws its own name, level and identity
            // texts.
            button.GetComponentInChildren<TextMeshProUGUI>().gameObject.SetActive(false);
            // Unity's automatic navigation is turned off on the card itself.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            EquipmentUiTheme.AddFantasyFrame(rect, "Unit Card Frame", EquipmentUiTheme.GoldDark, false);
            var card = new Card { Button = button, Navigation = button.gameObject.AddComponent<UnitsCollectionCardNavigation>() };
            var portraitFrame = Child(rect, "Units Card Portrait", 8F, 25F, 58F, 72F);
            card.Portrait = portraitFrame.gameObject.AddComponent<Image>();
            card.Portrait.preserveAspect = true;
            // Non-raycast images let clicks pass through to the card button.
            card.Portrait.raycastTarget = false;
            var elementFrame = Child(portraitFrame, "Units Card Element", 39F, 0F, 19F, 19F);
            card.Element = elementFrame.gameObject.AddComponent<Image>();
            card.Element.preserveAspect = true;
            card.Element.raycastTarget = false;
            card.Name = CardLabel(rect, "Units Card Name", 74F, 67F, 118F, 30F, 13F);
            card.Name.textWrappingMode = TextWrappingModes.Normal;
            card.Name.overflowMode = TextOverflowModes.Ellipsis;
            card.Name.fontStyle = FontStyles.Bold;
            // Five star children; Render toggles them per unit.
            card.Stars = EquipmentUiTheme.CreateNaturalStarRow(rect, "Units Card Natural Stars", 5, 10F);
            card.Stars.anchorMin = card.Stars.anchorMax = Vector2.zero;
            card.Stars.pivot = Vector2.zero;
            card.Stars.anchoredPosition = new Vector2(74F, 46F);
            card.Stars.sizeDelta = new Vector2(94F, 15F);
            card.Level = CardLabel(rect, "Units Card Level", 74F, 26F, 50F, 16F, 11F);
            CardLabel(rect, "Units Card Ownership", 128F, 26F, 64F, 16F, 11F).text = "OWNED";
            card.Identity = CardLabel(rect, "Units Card Identity", 74F, 6F, 118F, 16F, 10F);
            card.Marker = Child(rect, "Units Selected Card Marker", 8F, 5F, 58F, 15F).gameObject;
            card.Marker.AddComponent<Image>().color = EquipmentUiTheme.Gold;
            var markerText = EquipmentLabPresenter.CreateText(card.Marker.transform, "Label", "SELECTED",
                9F, EquipmentUiTheme.Charcoal, TextAlignmentOptions.Center);
            markerText.raycastTarget = false;
            // The click handler reads card.Unit at click time, so a recycled card selects whatever
            // unit it currently shows, and an unbound card does nothing.
            card.Navigation.Initialize(button, () =>
            {
                if (card.Unit != null)
                {
                    select?.Invoke(card.Unit.Id);
                }
            });
            return card;
        }

        private static RectTransform Child(Transform parent, string name, float x, float y, float width, float height)
        {
            var rect = EquipmentLabPresenter.CreateRect(parent, name, Vector2.zero, Vector2.zero,
                Vector2.zero, Vector2.zero);
            // Bottom-left anchor and pivot make x and y distances from the parent's bottom-left
            // corner.
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        private static TextMeshProUGUI CardLabel(Transform parent, string name, float x, float y, float width,
            float height, float size)
        {
            // Single-line text with ellipsis and no raycasts; callers such as the card name
            // override the wrapping afterwards.
            var text = Child(parent, name, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.color = EquipmentUiTheme.Ivory;
            text.alignment = TextAlignmentOptions.Left;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            return text;
        }

        private static TextMeshProUGUI Label(Transform parent, string name, string value, float size, Vector2 min,
            Vector2 max)
        {
            // Stretches across the parent's top edge; min and max are the offsets from those top
            // anchors.
            var text = EquipmentLabPresenter.CreateRect(parent, name, new Vector2(0F, 1F), Vector2.one, min, max)
                .gameObject.AddComponent<TextMeshProUGUI>();
            text.text = value;
            text.fontSize = size;
            text.color = EquipmentUiTheme.Ivory;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        private static Button FilterButton(Transform parent, string name, float x, float width, Action click)
        {
            var button = EquipmentLabPresenter.CreateButton(parent, name, string.Empty, EquipmentUiTheme.Purple,
                new Vector2(width, 36F), Vector2.zero);
            var rect = (RectTransform)button.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0F, 1F);
            rect.pivot = new Vector2(0F, 1F);
            rect.anchoredPosition = new Vector2(x, 0F);
            rect.sizeDelta = new Vector2(width, 36F);
            button.GetComponentInChildren<TextMeshProUGUI>().fontSize = 13F;
            // The reset button gets fixed text here; the other three are labelled by Refilter.
            button.onClick.AddListener(() => click());
            if (name == "Units Reset Filters")
            {
                button.GetComponentInChildren<TextMeshProUGUI>().text = "RESET FILTERS";
            }
            return button;
        }

        private static string Next(string current, IEnumerable<string> values)
        {
            // Ordinal comparison, so values that differ only in case stay separate options, and
            // blank values are skipped.
            var distinct = values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.Ordinal)
                .OrderBy(v => v, StringComparer.Ordinal).ToArray();
            if (current == null)
            {
                return distinct.FirstOrDefault();
            }
            var index = Array.FindIndex(distinct, v => StringComparer.Ordinal.Equals(v, current));
            // Steps to the next value and falls back to null (ALL) after the last value or when
            // the current one is no longer present. Example: Fire and Water cycle null, Fire,
            // Water, null.
            return index < 0 || index + 1 >= distinct.Length ? null : distinct[index + 1];
        }

        private int? NextRarity()
        {
            // Same cycle over the distinct star counts in ascending order. Example: units with 3
            // and 5 stars cycle null, 3, 5, null.
            var values = source.Select(u => u.NaturalStars).Distinct().OrderBy(v => v).ToArray();
            if (!RarityFilter.HasValue)
            {
                return values.Length == 0 ? (int?)null : values[0];
            }
            var index = Array.IndexOf(values, RarityFilter.Value);
            return index < 0 || index + 1 >= values.Length ? (int?)null : values[index + 1];
        }

        /// <summary>
        /// One pooled slot. Unit is null while the slot is hidden, and Version holds the binding
        /// counter value from its last change of unit.
        /// </summary>
        private sealed class Card
        {
            public Button Button;
            public UnitsCollectionCardNavigation Navigation;
            public UnitInventoryUnitView Unit;
            public int Version;
            public Image Portrait;
            public Image Element;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Level;
            public TextMeshProUGUI Identity;
            public RectTransform Stars;
            public GameObject Marker;
        }
    }
}
