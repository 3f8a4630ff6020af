/*
 * Turns the player's equipment inventory into read-only view models for an equipment lab screen,
 * and supplies the styling helpers and asset catalogs that screen draws from.
 * EquipmentLabSnapshot.Create asks UnitInventorySnapshot for the filtered, sorted and selected
 * data, then wraps each unit, item, slot and stat comparison in its own immutable lab view. Slots
 * and the selected item reuse the item view already built for the same id when there is one.
 * EquipmentUiTheme and EquipmentRarityStyle turn counts, deltas and rarities into text and
 * colours, and build decorative UI GameObjects under a given parent. The two ScriptableObject
 * catalogs check their serialized entries and index them by exact, case-sensitive id, throwing on
 * the first bad or duplicate entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Items.Presentation
{
    /// <summary>
    /// Immutable description of one owned unit as the lab shows it; every value is fixed by the
    /// constructor.
    /// </summary>
    public sealed class EquipmentLabUnitView
    {
        /// <summary>
        /// Forwards to the full constructor with a white tint and no element icon, so the portrait
        /// colours are left as they are.
        /// </summary>
        public EquipmentLabUnitView(
            OwnedUnitId id,
            string name,
            int level,
            int naturalStars,
            string family,
            string element,
            Sprite portrait)
            : this(id, name, level, naturalStars, family, element, portrait, Color.white, null)
        {
        }

        /// <summary>
        /// Stores each argument as given with no checks, so a star count outside 1 to 5 is only
        /// caught when StarText is read.
        /// </summary>
        public EquipmentLabUnitView(
            OwnedUnitId id,
            string name,
            int level,
            int naturalStars,
            string family,
            string element,
            Sprite portrait,
            Color portraitTint,
            Sprite elementIcon)
        {
            Id = id;
            Name = name;
            Level = level;
            NaturalStars = naturalStars;
            Family = family;
            Element = element;
            Portrait = portrait;
            PortraitTint = portraitTint;
            ElementIcon = elementIcon;
        }

        public OwnedUnitId Id { get; }
        public string Name { get; }
        public int Level { get; }
        public int NaturalStars { get; }
        public string Family { get; }
        public string Element { get; }
        public Sprite Portrait { get; }
        public Color PortraitTint { get; }
        public Sprite ElementIcon { get; }
        /// <summary>
        /// Built on every read; for example 3 gives "★★★", while 0 or 6 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public string StarText { get { return EquipmentUiTheme.NaturalStars(NaturalStars); } }
    }

    /// <summary>
    /// Immutable item row; Item, Definition and the ownership fields are copied straight from the
    /// inventory view they came from.
    /// </summary>
    public sealed class EquipmentLabItemView
    {
        public EquipmentLabItemView(
            OwnedEquipment item,
            EquipmentDefinition definition,
            string setName,
            OwnedUnitId? owner,
            string ownerName,
            Sprite icon,
            bool favorite,
            bool locked)
        {
            Item = item;
            Definition = definition;
            SetName = setName;
            Owner = owner;
            OwnerName = ownerName;
            Icon = icon;
            Favorite = favorite;
            Locked = locked;
        }

        public OwnedEquipment Item { get; }
        public EquipmentDefinition Definition { get; }
        public string SetName { get; }
        public OwnedUnitId? Owner { get; }
        public string OwnerName { get; }
        public Sprite Icon { get; }
        public bool Favorite { get; }
        public bool Locked { get; }
        /// <summary>
        /// Depends only on Owner having a value; OwnerName is stored separately and is never
        /// checked against it.
        /// </summary>
        public bool Equipped { get { return Owner.HasValue; } }
        /// <summary>
        /// A new style is built on each read; it needs a non-null Definition, and an undefined
        /// rarity value throws.
        /// </summary>
        public EquipmentRarityStyle RarityStyle { get { return EquipmentRarityStyle.For(Definition.Rarity); } }
    }

    /// <summary>
    /// One equipment slot of the selected unit; a null Item means the slot is empty.
    /// </summary>
    public sealed class EquipmentLabSlotView
    {
        public EquipmentLabSlotView(EquipmentSlot slot, EquipmentLabItemView item)
        {
            Slot = slot;
            Item = item;
        }

        public EquipmentSlot Slot { get; }
        public EquipmentLabItemView Item { get; }
    }

    /// <summary>
    /// Before and after values of one stat when the selected item is compared against the unit's
    /// current gear.
    /// </summary>
    public readonly struct EquipmentLabStatDelta
    {
        public EquipmentLabStatDelta(string name, int before, int after) { Name = name; Before = before; After = after; }
        public string Name { get; }
        public int Before { get; }
        public int After { get; }
        /// <summary>
        /// After 135 and Before 120 give 15, which DeltaText shows as "+15  ↑".
        /// </summary>
        public int Delta { get { return After - Before; } }
        public string DeltaText { get { return EquipmentUiTheme.DeltaText(Delta); } }
    }

    /// <summary>
    /// Frozen state of the lab screen at one moment; a new snapshot has to be created to show any
    /// change.
    /// </summary>
    public sealed class EquipmentLabSnapshot
    {
        private readonly ReadOnlyCollection<EquipmentLabUnitView> units;
        private readonly ReadOnlyCollection<EquipmentLabSlotView> slots;
        private readonly ReadOnlyCollection<EquipmentLabItemView> items;
        private readonly ReadOnlyCollection<EquipmentLabStatDelta> comparison;
        /// <summary>
        /// Copies each sequence into a new list, so later changes to the caller's collections do
        /// not show here; a null sequence makes the List constructor throw.
        /// </summary>
        private EquipmentLabSnapshot(
            EquipmentLabUnitView selectedUnit,
            IEnumerable<EquipmentLabUnitView> units,
            IEnumerable<EquipmentLabSlotView> slots,
            IEnumerable<EquipmentLabItemView> items,
            EquipmentLabItemView selectedItem,
            IEnumerable<EquipmentLabStatDelta> comparison,
            string actionLabel)
        {
            SelectedUnit = selectedUnit;
            this.units = new List<EquipmentLabUnitView>(units).AsReadOnly();
            this.slots = new List<EquipmentLabSlotView>(slots).AsReadOnly();
            this.items = new List<EquipmentLabItemView>(items).AsReadOnly();
            SelectedItem = selectedItem;
            this.comparison = new List<EquipmentLabStatDelta>(comparison).AsReadOnly();
            ActionLabel = actionLabel;
        }

        public EquipmentLabUnitView SelectedUnit { get; }
        public IReadOnlyList<EquipmentLabUnitView> Units { get { return units; } }
        public IReadOnlyList<EquipmentLabSlotView> Slots { get { return slots; } }
        public IReadOnlyList<EquipmentLabItemView> Items { get { return items; } }
        public EquipmentLabItemView SelectedItem { get; }
        public IReadOnlyList<EquipmentLabStatDelta> Comparison { get { return comparison; } }
        public string ActionLabel { get; }

        /// <summary>
        /// Does no filtering, sorting or selecting of its own: all of that comes from
        /// UnitInventorySnapshot.Create, and this method only maps the result into lab views.
        /// Units, items and comparisons keep the order the raw snapshot gives them.
        /// </summary>
        public static EquipmentLabSnapshot Create(
            M3ApplicationSession session,
            EquipmentContentAsset content,
            OwnedUnitId selectedUnitId,
            OwnedEquipmentId? selectedItemId,
            EquipmentLabFilter filter,
            EquipmentLabSort sort,
            ISet<OwnedEquipmentId> favorites,
            ISet<OwnedEquipmentId> locks)
        {
            UnitInventorySnapshot raw = UnitInventorySnapshot.Create(
                session, content, selectedUnitId, selectedItemId, filter, sort, favorites, locks);

            // Dictionary.Add throws on a repeated id, so raw.Units must not list the same unit
            // twice.
            Dictionary<OwnedUnitId, EquipmentLabUnitView> unitByIdentity =
                new Dictionary<OwnedUnitId, EquipmentLabUnitView>();
            List<EquipmentLabUnitView> unitViews = new List<EquipmentLabUnitView>();
            foreach (UnitInventoryUnitView unit in raw.Units)
            {
                EquipmentLabUnitView view = new EquipmentLabUnitView(
                    unit.Id, unit.Name, unit.Level, unit.NaturalStars, unit.Family, unit.Element,
                    unit.Portrait, unit.PortraitTint, unit.ElementIcon);
                unitByIdentity.Add(unit.Id, view);
                unitViews.Add(view);
            }

            // Same rule for items: a repeated item id in raw.Items throws ArgumentException.
            Dictionary<OwnedEquipmentId, EquipmentLabItemView> itemByIdentity =
                new Dictionary<OwnedEquipmentId, EquipmentLabItemView>();
            List<EquipmentLabItemView> itemViews = new List<EquipmentLabItemView>();
            foreach (UnitInventoryItemView item in raw.Items)
            {
                EquipmentLabItemView view = new EquipmentLabItemView(
                    item.Item, item.Definition, item.SetName, item.Owner, item.OwnerName,
                    item.Icon, item.Favorite, item.Locked);
                itemByIdentity.Add(item.Item.Id, view);
                itemViews.Add(view);
            }

            List<EquipmentLabSlotView> slots = new List<EquipmentLabSlotView>();
            foreach (UnitInventorySlotView slot in raw.Slots)
            {
                // An empty slot stays null. An equipped item that is also in the item list shares
                // that exact view instance. An item left out of the list, for example by the
                // filter, gets a view of its own.
                EquipmentLabItemView mapped = null;
                if (slot.Item != null)
                {
                    if (!itemByIdentity.TryGetValue(slot.Item.Item.Id, out mapped))
                    {
                        mapped = new EquipmentLabItemView(
                            slot.Item.Item, slot.Item.Definition, slot.Item.SetName,
                            slot.Item.Owner, slot.Item.OwnerName, slot.Item.Icon,
                            slot.Item.Favorite, slot.Item.Locked);
                    }
                }
                slots.Add(new EquipmentLabSlotView(slot.Slot, mapped));
            }

            // When TryGetValue fails it sets selected to null and the branch then builds a fresh
            // view. When it succeeds, the selection is the same instance as the matching entry in
            // Items, so callers can compare by reference.
            EquipmentLabItemView selected = null;
            if (raw.SelectedItem != null &&
                !itemByIdentity.TryGetValue(raw.SelectedItem.Item.Id, out selected))
            {
                selected = new EquipmentLabItemView(
                    raw.SelectedItem.Item, raw.SelectedItem.Definition, raw.SelectedItem.SetName,
                    raw.SelectedItem.Owner, raw.SelectedItem.OwnerName, raw.SelectedItem.Icon,
                    raw.SelectedItem.Favorite, raw.SelectedItem.Locked);
            }

            List<EquipmentLabStatDelta> stats = new List<EquipmentLabStatDelta>();
            foreach (UnitInventoryComparisonView comparison in raw.Comparison)
            {
                stats.Add(new EquipmentLabStatDelta(comparison.Name, comparison.Before, comparison.After));
            }

            // The indexer throws KeyNotFoundException if the raw selected unit is missing from
            // raw.Units, so the selected unit must be one of the listed units.
            return new EquipmentLabSnapshot(unitByIdentity[raw.SelectedUnit.Id], unitViews, slots,
                itemViews, selected, stats, raw.ActionLabel);
        }
    }

    /// <summary>
    /// Visual style for one rarity tier: tint colour, number of pips, and how many border layers to
    /// draw.
    /// </summary>
    public readonly struct EquipmentRarityStyle
    {
        public EquipmentRarityStyle(Color color, int pips, int borderLayers)
        {
            Color = color;
            Pips = pips;
            BorderLayers = borderLayers;
        }

        public Color Color { get; }
        public int Pips { get; }
        public int BorderLayers { get; }
        /// <summary>
        /// One vertical bar per pip; Epic has 4 pips and gives "||||".
        /// </summary>
        public string PipText { get { return new string('|', Pips); } }

        /// <summary>
        /// Pips rise by one per tier from Common (1) to Legendary (5). Border layers stay at 1 up
        /// to Rare, then become 2 for Epic and 3 for Legendary. Any value outside these five cases
        /// throws.
        /// </summary>
        public static EquipmentRarityStyle For(EquipmentRarity rarity)
        {
            switch (rarity)
            {
                case EquipmentRarity.Common: return new EquipmentRarityStyle(Hex("8F9499"), 1, 1);
                case EquipmentRarity.Uncommon: return new EquipmentRarityStyle(Hex("5FAE63"), 2, 1);
                case EquipmentRarity.Rare: return new EquipmentRarityStyle(Hex("3F8FD8"), 3, 1);
                case EquipmentRarity.Epic: return new EquipmentRarityStyle(Hex("8A5AC8"), 4, 2);
                case EquipmentRarity.Legendary: return new EquipmentRarityStyle(Hex("D6A53A"), 5, 3);
                default: throw new ArgumentOutOfRangeException("rarity");
            }
        }

        /// <summary>
        /// Adds the leading '#' that HTML colour parsing needs and ignores whether parsing
        /// succeeded.
        /// </summary>
        private static Color Hex(string value)
        {
            Color result;
            ColorUtility.TryParseHtmlString("#" + value, out result);
            return result;
        }
    }

    /// <summary>
    /// Shared palette and UI builders for the lab; the colour fields are parsed once, when the type
    /// is first used.
    /// </summary>
    public static class EquipmentUiTheme
    {
        public static readonly Color Charcoal = Hex("171416");
        public static readonly Color Brown = Hex("2A211C");
        public static readonly Color DeepBrown = Hex("201917");
        public static readonly Color Panel = Hex("322822");
        public static readonly Color PanelInset = Hex("1D1817");
        public static readonly Color PanelRaised = Hex("3B2D27");
        public static readonly Color Purple = Hex("352447");
        public static readonly Color PurpleBright = Hex("62427D");
        public static readonly Color Gold = Hex("C9A35A");
        public static readonly Color GoldDark = Hex("725830");
        public static readonly Color Ivory = Hex("F4E9D1");
        public static readonly Color MutedIvory = Hex("CDBFA7");
        public static readonly Color Cyan = Hex("57C7D9");
        public static readonly Color Positive = Hex("68B56B");
        public static readonly Color Negative = Hex("D05A5A");

        /// <summary>
        /// Only 1 to 5 inclusive are accepted, so 0 throws rather than returning an empty string.
        /// </summary>
        public static string NaturalStars(int count)
        {
            if (count < 1 || count > 5) throw new ArgumentOutOfRangeException("count");
            return new string('★', count);
        }

        /// <summary>
        /// The four attack and defense stats get short two-word labels. Any other stat shows its
        /// enum member name in invariant upper case.
        /// </summary>
        public static string StatName(EquipmentStat stat)
        {
            switch (stat)
            {
                case EquipmentStat.MagicDefense: return "MAG DEF";
                case EquipmentStat.PhysicalDefense: return "PHYS DEF";
                case EquipmentStat.MagicAttack: return "MAG ATK";
                case EquipmentStat.PhysicalAttack: return "PHYS ATK";
                default: return stat.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Positive values get an explicit plus sign and an up arrow ("+7  ↑"). Negative values
        /// take their minus sign from number formatting ("-3  ↓"). Zero gives "=  0"; every case
        /// keeps two spaces before the last symbol.
        /// </summary>
        public static string DeltaText(int delta)
        {
            if (delta > 0) return string.Format("+{0}  ↑", delta);
            if (delta < 0) return string.Format("{0}  ↓", delta);
            return "=  0";
        }

        /// <summary>
        /// Builds a centred horizontal row of count stars drawn from gold bars, at no fixed
        /// position, and returns the row so the caller can place it.
        /// </summary>
        public static RectTransform CreateNaturalStarRow(Transform parent, string name, int count, float size = 18f)
        {
            // Runs the validation before anything is created, so a bad count throws without
            // leaving half-built GameObjects under parent.
            NaturalStars(count); // validates count
            GameObject row = new GameObject(name, typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
            row.transform.SetParent(parent, false);
            RectTransform rowRect = (RectTransform)row.transform;
            LayoutElement rowLayout = row.GetComponent<LayoutElement>();
            // The row is four units taller than a star; the default size of 18 gives 22.
            rowLayout.preferredHeight = size + 4f;
            rowLayout.minHeight = size + 4f;
            HorizontalLayoutGroup group = row.GetComponent<HorizontalLayoutGroup>();
            group.spacing = 4f;
            group.childAlignment = TextAnchor.MiddleCenter;
            // Turning off child control and force-expand keeps the size each star sets for itself,
            // instead of the layout group stretching it.
            group.childControlWidth = group.childControlHeight = false;
            group.childForceExpandWidth = group.childForceExpandHeight = false;
            for (int index = 0; index < count; index++)
            {
                GameObject star = new GameObject(string.Format("Natural Star {0}", index + 1),
                    typeof(RectTransform), typeof(LayoutElement));
                star.transform.SetParent(rowRect, false);
                RectTransform starRect = (RectTransform)star.transform;
                starRect.sizeDelta = new Vector2(size, size);
                LayoutElement starLayout = star.GetComponent<LayoutElement>();
                starLayout.preferredWidth = size;
                starLayout.preferredHeight = size;
                // Each star is four crossed bars: two long ones at 0 and 90 degrees and two
                // shorter diagonals. At size 18 the long bars are 14.76 by 2.88 and the diagonals
                // 12.6 by 2.16. The Max keeps bars at least 2 thick for small sizes, so size 10
                // gives 2 instead of 1.6 or 1.2.
                AddRay(starRect, size * 0.82f, Mathf.Max(2f, size * 0.16f), 0f);
                AddRay(starRect, size * 0.82f, Mathf.Max(2f, size * 0.16f), 90f);
                AddRay(starRect, size * 0.70f, Mathf.Max(2f, size * 0.12f), 45f);
                AddRay(starRect, size * 0.70f, Mathf.Max(2f, size * 0.12f), -45f);
            }

            return rowRect;
        }

        /// <summary>
        /// Adds an outer border flush with the edges, 2 thick or 3 when strong. Inside it sits a
        /// 1-thick border at 55% alpha, inset 4 or 5, then four diagonal corner bars. All pieces
        /// ignore layout.
        /// </summary>
        public static void AddFantasyFrame(RectTransform target, string name, Color color, bool strong = false)
        {
            // Checked first so that nothing is created on a null target.
            if (target == null) throw new ArgumentNullException("target");
            AddBorder(target, name + " Outer", color, strong ? 3f : 2f, 0f);
            AddBorder(target, name + " Inner",
                new Color(color.r, color.g, color.b, 0.55f), 1f, strong ? 5f : 4f);
            AddCorner(target, name + " Corner TL", color, new Vector2(0f, 1f), new Vector2(1f, -1f));
            AddCorner(target, name + " Corner TR", color, Vector2.one, new Vector2(-1f, -1f));
            AddCorner(target, name + " Corner BL", color, Vector2.zero, new Vector2(1f, 1f));
            AddCorner(target, name + " Corner BR", color, new Vector2(1f, 0f), new Vector2(-1f, 1f));
        }

        /// <summary>
        /// Only the height is fixed; the width comes from the parent's layout, and the divider does
        /// not block clicks.
        /// </summary>
        public static RectTransform CreateDivider(Transform parent, string name, Color color, float height = 2f)
        {
            GameObject divider = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            divider.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)divider.transform;
            Image image = divider.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            LayoutElement layout = divider.GetComponent<LayoutElement>();
            layout.preferredHeight = height;
            layout.minHeight = height;
            return rect;
        }

        /// <summary>
        /// The amount is clamped to 0..1: 0 returns PanelInset unchanged and 1 returns the accent,
        /// so the default 0.14 stays close to the panel colour.
        /// </summary>
        public static Color SurfaceTint(Color accent, float amount = 0.14f)
        {
            return Color.Lerp(PanelInset, accent, Mathf.Clamp01(amount));
        }

        /// <summary>
        /// Each side is a strip anchored along one edge of target and moved in by inset. For the
        /// top strip, with inset 0 and thickness 2, the offsets run from -2 to 0 below the top
        /// edge, so it covers the top 2 units across the full width.
        /// </summary>
        private static void AddBorder(RectTransform target, string name, Color color, float thickness, float inset)
        {
            AddEdge(target, name + " Top", color, new Vector2(0f, 1f), Vector2.one,
                new Vector2(inset, -inset - thickness), new Vector2(-inset, -inset));
            AddEdge(target, name + " Bottom", color, Vector2.zero, new Vector2(1f, 0f),
                new Vector2(inset, inset), new Vector2(-inset, inset + thickness));
            AddEdge(target, name + " Left", color, Vector2.zero, new Vector2(0f, 1f),
                new Vector2(inset, inset), new Vector2(inset + thickness, -inset));
            AddEdge(target, name + " Right", color, new Vector2(1f, 0f), Vector2.one,
                new Vector2(-inset - thickness, inset), new Vector2(-inset, -inset));
        }

        /// <summary>
        /// Setting ignoreLayout stops a layout group on the parent from moving these decorations
        /// like content. Turning off raycastTarget lets clicks pass through to the controls below.
        /// </summary>
        private static void AddEdge(Transform parent, string name, Color color,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            GameObject edge = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            edge.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)edge.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            Image image = edge.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            edge.GetComponent<LayoutElement>().ignoreLayout = true;
        }

        /// <summary>
        /// Places a 12 by 3 bar pivoted on the chosen corner and shifts it 7 units inward along
        /// direction. The sign of direction.x times direction.y picks the angle: top-left (1,-1)
        /// and bottom-right (-1,1) turn -45 degrees, while top-right and bottom-left turn +45.
        /// </summary>
        private static void AddCorner(Transform parent, string name, Color color, Vector2 anchor, Vector2 direction)
        {
            GameObject corner = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            corner.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)corner.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.sizeDelta = new Vector2(12f, 3f);
            rect.anchoredPosition = new Vector2(direction.x * 7f, direction.y * 7f);
            rect.localRotation = Quaternion.Euler(0f, 0f, direction.x * direction.y > 0f ? 45f : -45f);
            Image image = corner.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            corner.GetComponent<LayoutElement>().ignoreLayout = true;
        }

        /// <summary>
        /// A centred bar rotated about its middle. It has no LayoutElement, so the star's own size
        /// alone decides where it sits.
        /// </summary>
        private static void AddRay(Transform parent, float width, float height, float rotation)
        {
            GameObject ray = new GameObject("Ray", typeof(RectTransform), typeof(Image));
            ray.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)ray.transform;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.localRotation = Quaternion.Euler(0f, 0f, rotation);
            Image image = ray.GetComponent<Image>();
            image.color = Gold;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Same parsing as the rarity style helper; a parse failure is not reported.
        /// </summary>
        private static Color Hex(string value)
        {
            Color result;
            ColorUtility.TryParseHtmlString("#" + value, out result);
            return result;
        }
    }

    /// <summary>
    /// Serialized list that maps equipment definition ids to illustrated icons, together with the
    /// slot and rarity each icon is meant for.
    /// </summary>
    public sealed class IllustratedEquipmentIconCatalog : ScriptableObject
    {
        public const string ResourceName = "IllustratedEquipmentIcons";
        /// <summary>
        /// Starts as an empty array; CreateIndex still treats a null array or an empty one as an
        /// error.
        /// </summary>
        [SerializeField] private Entry[] entries = Array.Empty<Entry>();

        /// <summary>
        /// Builds a new dictionary on each call and throws on the first invalid or duplicate entry,
        /// so a catalog with any bad entry gives no index at all.
        /// </summary>
        public IReadOnlyDictionary<string, Entry> CreateIndex()
        {
            if (entries == null || entries.Length == 0) throw new InvalidOperationException("Illustrated equipment icons are empty.");
            Dictionary<string, Entry> index = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (Entry entry in entries)
            {
                // Rejects a null entry, a blank or whitespace-only id, and a missing sprite.
                // Enum.IsDefined also rejects slot or rarity numbers stored outside their enums.
                if (entry == null || string.IsNullOrWhiteSpace(entry.DefinitionId) || entry.Icon == null || !Enum.IsDefined(typeof(EquipmentSlot), entry.Slot) || !Enum.IsDefined(typeof(EquipmentRarity), entry.Rarity)) throw new InvalidOperationException("Illustrated item icon requires exact identity, valid slot/rarity and a sprite.");
                // Keys compare ordinally, so ids differing only in letter case both get in, while
                // an exact repeat throws with the repeated id in the message.
                if (!index.TryAdd(entry.DefinitionId, entry)) throw new InvalidOperationException("Duplicate illustrated equipment identity: " + entry.DefinitionId);
            }
            // Wraps the dictionary in a read-only view; no other reference to the dictionary is
            // kept here.
            return new ReadOnlyDictionary<string, Entry>(index);
        }

        /// <summary>
        /// One serialized icon record; the id starts empty, so an entry fails CreateIndex until an
        /// id is filled in.
        /// </summary>
        [Serializable]
        public sealed class Entry
        {
            [SerializeField] private string definitionId = string.Empty;
            [SerializeField] private EquipmentSlot slot;
            [SerializeField] private EquipmentRarity rarity;
            [SerializeField] private Sprite icon;
            public string DefinitionId { get { return definitionId; } }
            public EquipmentSlot Slot { get { return slot; } }
            public EquipmentRarity Rarity { get { return rarity; } }
            public Sprite Icon { get { return icon; } }
        }
    }


    /// <summary>
    /// Serialized list of unit portrait assets keyed by definition id, each entry also carrying an
    /// archetype text, a thumbnail and an element icon.
    /// </summary>
    public sealed class IllustratedPortraitCatalog : ScriptableObject
    {
        public const string ResourceName = "IllustratedPortraits";
        [SerializeField] private Entry[] entries = Array.Empty<Entry>();
        /// <summary>
        /// Never returns null: a null array shows as an empty list. Unlike CreateIndex, it does no
        /// validation.
        /// </summary>
        public IReadOnlyList<Entry> Entries => Array.AsReadOnly(entries ?? Array.Empty<Entry>());

        public IReadOnlyDictionary<string, Entry> CreateIndex()
        {
            if (entries == null || entries.Length == 0) throw new InvalidOperationException("Illustrated portrait catalog is empty.");
            var index = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (Entry entry in entries)
            {
                // All five fields must be present; any missing one fails the whole index.
                if (entry == null || string.IsNullOrWhiteSpace(entry.DefinitionId) || string.IsNullOrWhiteSpace(entry.Archetype) || entry.Portrait == null || entry.Thumbnail == null || entry.ElementIcon == null) throw new InvalidOperationException("Illustrated portrait entry requires identity, archetype, portrait, thumbnail and element icon.");
                // Stricter than the icon catalog: whitespace anywhere in the id is rejected, so an
                // id like "a b" throws even though it is not blank.
                foreach (char c in entry.DefinitionId.AsSpan()) if (char.IsWhiteSpace(c)) throw new InvalidOperationException("Illustrated portrait identity contains whitespace.");
                // Ordinal keys as in the icon catalog; an exact repeat throws and names the id.
                if (!index.TryAdd(entry.DefinitionId, entry)) throw new InvalidOperationException("Duplicate illustrated portrait identity: " + entry.DefinitionId);
            }
            return new System.Collections.ObjectModel.ReadOnlyDictionary<string, Entry>(index);
        }

        /// <summary>
        /// One serialized portrait record; its values are exposed only through read-only
        /// properties.
        /// </summary>
        [Serializable]
        public sealed class Entry
        {
            [SerializeField] private string definitionId = string.Empty;
            [SerializeField] private string archetype = string.Empty;
            [SerializeField] private Sprite portrait;
            [SerializeField] private Sprite thumbnail;
            [SerializeField] private Sprite elementIcon;
            public string DefinitionId => definitionId;
            public string Archetype => archetype;
            public Sprite Portrait => portrait;
            public Sprite Thumbnail => thumbnail;
            public Sprite ElementIcon => elementIcon;
        }
    }

}
