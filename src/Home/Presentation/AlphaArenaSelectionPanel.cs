/*
 * Builds a full-screen picker for five training arenas, lets the player choose one, and reports
 * the choice through events. The constructor creates the whole UI hierarchy once and leaves it
 * hidden. Open must be called before any button reacts, because every click handler first checks
 * IsOpen. An arena click stores SelectedKey and enables Launch, and Launch then raises
 * LaunchRequested with that key. SetInputAvailable and RestoreSelection let the owner lock the
 * panel or put a selection back, and Dispose destroys the hierarchy and detaches listeners.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using IxlaLix.Tactics.UI.Presentation;
using IxlaLix.Tactics.Items.Presentation;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>Presentation-only Alpha arena picker.</summary>
    public sealed class AlphaArenaSelectionPanel : IDisposable
    {
        /// <summary>
        /// Shared status label: the constructor fills it with intro text, and arena clicks,
        /// RestoreSelection and SetFeedback overwrite it.
        /// </summary>
        private readonly TextMeshProUGUI feedback;
        /// <summary>
        /// Maps each arena key to its card button; ordinal comparison means keys must match case
        /// exactly.
        /// </summary>
        private readonly Dictionary<string, Button> arenaButtons = new Dictionary<string, Button>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each arena key to its display label; TryGetArenaTitle and RestoreSelection use it
        /// to check whether a key is valid.
        /// </summary>
        private readonly Dictionary<string, string> arenaTitles = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// inputAvailable is set only by SetInputAvailable, and arena clicks are ignored while it
        /// is false.
        /// </summary>
        private bool disposed, inputAvailable;

        public event Action<string> LaunchRequested;
        public event Action BackRequested;
        public RectTransform Root { get; }
        public RectTransform SafeRoot { get; }
        public IReadOnlyDictionary<string, Button> ArenaButtons => arenaButtons;
        public Button LaunchButton { get; }
        public Button BackButton { get; }
        public string SelectedKey { get; private set; }
        public bool IsOpen => Root != null && Root.gameObject.activeSelf;

        /// <summary>
        /// Builds the hierarchy Root → SafeRoot (vertical layout) → title, feedback, scrolling card
        /// list and footer, then hides Root.
        /// </summary>
        public AlphaArenaSelectionPanel(RectTransform canvas)
        {
            Root = FantasyUiTheme.CreateRect(canvas, "Alpha Training Arena Selection", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            FantasyUiTheme.AddPanel(Root, FantasyUiTheme.Midnight).raycastTarget = true;
            SafeRoot = FantasyUiTheme.CreateRect(Root, "Alpha Arena Safe Area", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var layout = SafeRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(30, 30, 16, 16); layout.spacing = 8; layout.childControlWidth = layout.childControlHeight = true; layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            Label(SafeRoot, "Alpha Arena Title", "ALPHA TRAINING ARENAS", 27, 48, FantasyUiTheme.Gold);
            feedback = Label(SafeRoot, "Alpha Arena Feedback", "Choose a training environment. No rewards, XP or currency.\nLocal 2v2 practice. Each arena has a distinct tactical layout. Elemental scenery adds no damage or status.", 17, 65, FantasyUiTheme.Ivory);
            // keys, labels and stages are parallel arrays read by the same index i, so they must
            // keep the same length and order.
            string[] keys = new[] { "fire", "water", "wind", "light", "dark" };
            string[] labels = new[] { "FIRE — TERRAS DAS BRASAS", "WATER — JARDINS DAS MARÉS", "WIND — BOSQUE DOS VENTOS", "LIGHT — SANTUÁRIO DO ALVORECER", "DARK — VALE DO CREPÚSCULO" };
            var scroll = FantasyUiTheme.CreateRect(SafeRoot, "Arena Scroll", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var scrollLayout = scroll.gameObject.AddComponent<LayoutElement>(); scrollLayout.minHeight = 40; scrollLayout.flexibleHeight = 1;
            var scrollRect = scroll.gameObject.AddComponent<ScrollRect>(); scrollRect.horizontal = false; scrollRect.movementType = ScrollRect.MovementType.Clamped;
            var viewport = FantasyUiTheme.CreateRect(scroll, "Viewport", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            viewport.gameObject.AddComponent<RectMask2D>(); FantasyUiTheme.AddPanel(viewport, FantasyUiTheme.Midnight).raycastTarget = true;
            // Content is anchored to the top edge with a top pivot, and ContentSizeFitter sets its
            // height from the cards, so extra cards grow downward and become scrollable inside the
            // masked viewport.
            var content = FantasyUiTheme.CreateRect(viewport, "Arena Cards", new Vector2(0,1), Vector2.one, Vector2.zero, Vector2.zero);
            content.pivot = new Vector2(0.5f,1);
            var contentLayout = content.gameObject.AddComponent<VerticalLayoutGroup>(); contentLayout.spacing = 8; contentLayout.childControlWidth = contentLayout.childControlHeight = true; contentLayout.childForceExpandWidth = true; contentLayout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scrollRect.viewport = viewport; scrollRect.content = content;
            // If the resource does not load, the null-conditional leaves the catalog null and the
            // cards are built without element icons.
            var presentationCatalog = UnityEngine.Resources.Load<AlphaRosterPresentationCatalog>("AlphaRosterPresentation")?.CreateIndex();
            string[] stages = new[] {
                "Volcanic ruins / central obstacles and raised approaches",
                "Pools and bridges / separated lanes and side crossings",
                "High woodland / staggered cover and elevated paths",
                "Sanctuary ruins / pillars and a walkable raised sanctuary",
                "Twilight grove / winding passages and alternate routes" };
            for (int i = 0; i < keys.Length; i++)
            {
                // Dictionary.Add throws if a key appears twice in keys, so duplicate keys are not
                // allowed.
                string key = keys[i]; arenaTitles.Add(key, labels[i]);
                // Cards are 66 units high, overriding the 48 default from CreateButton.
                var b = CreateButton(content, "Alpha Arena " + key, labels[i] + " / AVAILABLE\n" + stages[i]); arenaButtons.Add(key, b);
                b.GetComponent<LayoutElement>().preferredHeight = 66;
                var label = b.GetComponentInChildren<TextMeshProUGUI>(); var labelRect = (RectTransform)label.transform;
                // The label starts at 12% of the card width, leaving room for the icon placed at
                // 1.5%–10.5%.
                labelRect.anchorMin = new Vector2(.12f, 0); labelRect.anchorMax = Vector2.one; labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
                // The catalog id is built from the arena key, for example "fire" becomes
                // "character.alpha.etherling.fire".
                if (presentationCatalog != null && presentationCatalog.TryGetValue("character.alpha.etherling." + key, out var entry))
                {
                    var iconRect = FantasyUiTheme.CreateRect(b.transform, "Element Symbol", new Vector2(.015f, .13f), new Vector2(.105f, .87f), Vector2.zero, Vector2.zero);
                    var icon = iconRect.gameObject.AddComponent<Image>(); icon.sprite = entry.ElementIcon; icon.preserveAspect = true; icon.raycastTarget = false;
                }
                // key is declared inside the loop, so each lambda captures its own arena key.
                // Array.IndexOf(keys, key) finds that key's position again to pick the matching
                // label.
                b.onClick.AddListener(() => { if (!IsOpen || !inputAvailable) return; SelectedKey = key; LaunchButton.interactable = true; feedback.text = labels[Array.IndexOf(keys, key)] + " SELECTED\nNo rewards. Enemy appearance does not change authored stats."; });
            }
            var footer = FantasyUiTheme.CreateRect(SafeRoot, "Alpha Arena Footer", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            footer.gameObject.AddComponent<LayoutElement>().preferredHeight = 52;
            var footerLayout = footer.gameObject.AddComponent<HorizontalLayoutGroup>(); footerLayout.spacing = 12; footerLayout.childControlWidth = footerLayout.childControlHeight = true; footerLayout.childForceExpandWidth = true;
            BackButton = CreateButton(footer, "Alpha Arena Back", "BACK / ACTIVITIES");
            LaunchButton = CreateButton(footer, "Launch Alpha Arena", "ENTER TRAINING");
            // Each footer handler checks IsOpen and its own interactable flag, so a click that
            // arrives after the panel has been hidden or locked does nothing.
            BackButton.onClick.AddListener(() => { if (IsOpen && BackButton.interactable) BackRequested?.Invoke(); });
            // Launch also needs a selection; SelectedKey is null after Open and after Hide.
            LaunchButton.onClick.AddListener(() => { if (IsOpen && LaunchButton.interactable && SelectedKey != null) LaunchRequested?.Invoke(SelectedKey); });
            // The panel starts hidden; Open shows it.
            Root.gameObject.SetActive(false);
        }
        /// <summary>
        /// On failure the out value is string.Empty, and after Dispose every lookup returns false.
        /// </summary>
        internal bool TryGetArenaTitle(string key, out string title) { title = string.Empty; return !disposed && key != null && arenaTitles.TryGetValue(key, out title); }
        internal bool RestoreSelection(string key)
        {
            // A selection is restored only while the panel is open and the key is a known arena;
            // otherwise nothing changes and the method returns false.
            if (disposed || !IsOpen || key == null || !arenaTitles.TryGetValue(key, out var title)) return false;
            // Input is turned back on before the method returns, and because SelectedKey is
            // already set, Launch becomes interactable.
            SelectedKey = key; SetInputAvailable(true); feedback.text = title + " SELECTED\nNo rewards. Enemy appearance does not change authored stats."; return true;
        }
        /// <summary>
        /// SetAsLastSibling draws the panel above its siblings. SelectedKey is cleared before
        /// SetInputAvailable runs, so Launch ends up disabled until an arena is clicked.
        /// </summary>
        public void Open() { SelectedKey = null; Root.gameObject.SetActive(true); Root.SetAsLastSibling(); SetInputAvailable(true); LaunchButton.interactable = false; ApplyLayout(); }
        /// <summary>
        /// Only visibility and selection are reset; the feedback text stays as it was until the
        /// next Open or click.
        /// </summary>
        public void Hide() { if (Root != null) Root.gameObject.SetActive(false); SelectedKey = null; }
        public void SetFeedback(string value) { if (!disposed) feedback.text = value; }
        /// <summary>
        /// Launch is enabled only when input is allowed and an arena is selected.
        /// </summary>
        public void SetInputAvailable(bool available) { inputAvailable = available; foreach (var kvp in arenaButtons) kvp.Value.interactable = available; BackButton.interactable = available; LaunchButton.interactable = available && SelectedKey != null; }
        public void ApplyLayout()
        {
            if (Root == null) return;
            // Screen sizes are clamped to at least 1 so the divisions below never divide by zero.
            float w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height); var safe = Screen.safeArea;
            float xMin = Mathf.Clamp(safe.xMin, 0, w), xMax = Mathf.Clamp(safe.xMax, 0, w), yMin = Mathf.Clamp(safe.yMin, 0, h), yMax = Mathf.Clamp(safe.yMax, 0, h);
            // If the clamped safe area has no width or height, the whole screen is used instead.
            if (xMax <= xMin || yMax <= yMin) { xMin = yMin = 0; xMax = w; yMax = h; }
            // Safe-area pixels become normalized anchors. For example, with a 2400-pixel-wide
            // screen and a safe area from x = 100 to x = 2300, the anchors are about 0.042 and
            // 0.958.
            SafeRoot.anchorMin = new Vector2(xMin / w, yMin / h); SafeRoot.anchorMax = new Vector2(xMax / w, yMax / h); SafeRoot.offsetMin = SafeRoot.offsetMax = Vector2.zero;
            // The layout is rebuilt immediately so the new anchors affect sizes in the same frame.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(SafeRoot);
        }
        /// <summary>
        /// Text shrinks automatically from the given size down to 12 to fit, and its LayoutElement
        /// gives the parent layout a fixed preferred height.
        /// </summary>
        private static TextMeshProUGUI Label(Transform parent, string name, string value, float size, float height, Color color)
        { var t = FantasyUiTheme.CreateText(parent, name, value, size, color, TextAlignmentOptions.Center); t.richText = false; t.enableAutoSizing = true; t.fontSizeMax = size; t.fontSizeMin = 12; t.gameObject.AddComponent<LayoutElement>().preferredHeight = height; return t; }
        private static Button CreateButton(RectTransform parent, string name, string value)
        {
            // The default card height of 48 applies to the footer buttons; arena cards override
            // it.
            var r = FantasyUiTheme.CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero); r.gameObject.AddComponent<LayoutElement>().preferredHeight = 48;
            // The panel image is the button's target graphic, so the highlight (gold) and pressed
            // (cyan) colors tint it.
            var image = FantasyUiTheme.AddPanel(r, FantasyUiTheme.DeepBlue); var b = r.gameObject.AddComponent<Button>(); b.targetGraphic = image; b.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            var colors = b.colors; colors.highlightedColor = FantasyUiTheme.Gold; colors.pressedColor = FantasyUiTheme.Cyan; b.colors = colors;
            var text = FantasyUiTheme.CreateText(r, "Label", value, 18, FantasyUiTheme.Ivory, TextAlignmentOptions.Center); text.enableAutoSizing = true; text.fontSizeMin = 11; text.fontSizeMax = 18; text.richText = false;
            return b;
        }
        public void Dispose()
        {
            // Repeated calls return early. Clearing both events drops every subscriber.
            if (disposed) return; disposed = true; LaunchRequested = null; BackRequested = null;
            if (Root != null)
            {
                // Destroy is used while playing, and DestroyImmediate outside play mode.
                if (Application.isPlaying) UnityEngine.Object.Destroy(Root.gameObject);
                else UnityEngine.Object.DestroyImmediate(Root.gameObject);
            }
        }
    }
}
