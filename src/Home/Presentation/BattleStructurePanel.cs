/*
 * Builds a full-screen Unity UI panel with a roadmap and an activity picker for either the story
 * or the dungeon mode, chosen once at construction. The constructor creates the whole hierarchy: a
 * selector row for difficulties or elemental regions, then buttons for existing activities, then
 * disabled buttons for planned content inside a vertical scroll view. Selector clicks restyle the
 * row and either filter or relabel the planned buttons. Existing-activity clicks pass the activity
 * id to the caller's callback. The panel starts hidden; Open shows it and fits it to the screen's
 * safe area, and Dispose removes every listener and destroys the hierarchy.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// Presentational roadmap and existing-activity selector. It exposes no rewards, combat,
    /// service calls, settlement, inventory, or persistence operation.
    /// </summary>
    public sealed class BattleStructurePanel : IDisposable
    {
        /// <summary>
        /// Disabled roadmap buttons, in the order of BattleContentRoadmap.Story in story mode or of
        /// the first dungeon region's floors otherwise. The select methods index them by that
        /// order.
        /// </summary>
        private readonly List<Button> planned = new List<Button>();
        private readonly List<Button> existing = new List<Button>();
        /// <summary>
        /// Only one of this dictionary and regionButtons gets entries, depending on the mode the
        /// constructor receives.
        /// </summary>
        private readonly Dictionary<string, Button> difficultyButtons = new Dictionary<string, Button>(StringComparer.Ordinal);
        private readonly Dictionary<string, Button> regionButtons = new Dictionary<string, Button>(StringComparer.Ordinal);
        private bool disposed;

        public RectTransform Root { get; }
        public RectTransform SafeRoot { get; }
        public IReadOnlyList<Button> PlannedButtons => planned.AsReadOnly();
        public IReadOnlyList<Button> ExistingActivityButtons => existing.AsReadOnly();
        public IReadOnlyDictionary<string, Button> DifficultyButtons => difficultyButtons;
        public string SelectedDifficulty { get; private set; } = "NORMAL";
        public IReadOnlyDictionary<string, Button> RegionButtons => regionButtons;
        public string SelectedDungeonElement { get; private set; } = "fire";
        public Button BackButton { get; }
        /// <summary>
        /// Every click handler checks this, so clicks are ignored while the panel is hidden,
        /// disabled in the hierarchy or disposed.
        /// </summary>
        public bool IsOpen => !disposed && Root != null && Root.gameObject.activeInHierarchy;

        internal BattleStructurePanel(RectTransform canvas, bool story,
            IReadOnlyList<M6ActivitySelectionEntry> entries, Action<string> choose, Action back)
        {
            Root = FantasyUiTheme.CreateRect(canvas, "Battle Structure Panel", Vector2.zero, Vector2.one,
                Vector2.zero, Vector2.zero);
            // A raycast target over the full-canvas root stops clicks from reaching UI behind the
            // open panel.
            FantasyUiTheme.AddPanel(Root, FantasyUiTheme.Midnight).raycastTarget = true;
            SafeRoot = FantasyUiTheme.CreateRect(Root, "Battle Structure Safe Area", Vector2.zero, Vector2.one,
                Vector2.zero, Vector2.zero);
            var layout = SafeRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(18, 18, 14, 14);
            layout.spacing = 8f;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            Label(SafeRoot, story ? "STORY / ALPHA" : "DUNGEONS / ALPHA", 26, 36);
            Label(SafeRoot, story
                ? "10 planned phases × Normal / Hard / Hell. Tutorial remains separate."
                : "5 elemental dungeons × 10 planned floors. Mini-boss 5 / Boss 10. DG I/II remain separate.", 15, 42);

            var difficulties = FantasyUiTheme.CreateRect(SafeRoot, "Roadmap Navigation", Vector2.zero, Vector2.one,
                Vector2.zero, Vector2.zero);
            var selector = difficulties.gameObject.AddComponent<LayoutElement>();
            selector.preferredHeight = 44f;
            var selectorLayout = difficulties.gameObject.AddComponent<HorizontalLayoutGroup>();
            selectorLayout.spacing = 6f;
            selectorLayout.childControlWidth = selectorLayout.childControlHeight = true;
            selectorLayout.childForceExpandWidth = true;
            if (story)
                foreach (var difficulty in new[] { "NORMAL", "HARD", "HELL" })
                {
                    // Copies the loop value into a local that each click handler captures, so
                    // every button selects its own key.
                    string key = difficulty;
                    var button = MakeButton(difficulties, key, true);
                    difficultyButtons.Add(key, button);
                    button.onClick.AddListener(() => { if (IsOpen) SelectDifficulty(key); });
                }
            else
                foreach (var region in BattleContentRoadmap.DungeonRegions)
                {
                    string key = region.ElementKey;
                    // Region buttons show the element key in upper case, but the dictionary and
                    // SelectRegion keep the original key.
                    var button = MakeButton(difficulties, key.ToUpperInvariant(), true);
                    regionButtons.Add(key, button);
                    button.onClick.AddListener(() => { if (IsOpen) SelectRegion(key); });
                }

            var scrollHost = FantasyUiTheme.CreateRect(SafeRoot, "Roadmap Scroll", Vector2.zero, Vector2.one,
                Vector2.zero, Vector2.zero);
            var scrollElement = scrollHost.gameObject.AddComponent<LayoutElement>();
            // The scroll area takes the leftover vertical space but never shrinks below 40 units.
            scrollElement.minHeight = 40f; scrollElement.flexibleHeight = 1f;
            var scroll = scrollHost.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
            var viewport = FantasyUiTheme.CreateRect(scrollHost, "Viewport", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            viewport.gameObject.AddComponent<RectMask2D>();
            FantasyUiTheme.AddPanel(viewport, FantasyUiTheme.Midnight).raycastTarget = true;
            // The content is anchored and pivoted at the top, and the size fitter grows it to its
            // preferred height, so the list extends downward and scrolls vertically within the
            // viewport.
            var content = FantasyUiTheme.CreateRect(viewport, "Roadmap Content", new Vector2(0f, 1f),
                Vector2.one, Vector2.zero, Vector2.zero);
            content.pivot = new Vector2(0.5f, 1f);
            var contentLayout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            contentLayout.spacing = 8f; contentLayout.childControlWidth = contentLayout.childControlHeight = true;
            contentLayout.childForceExpandWidth = true; contentLayout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = viewport; scroll.content = content;

            Label(content, "EXISTING ALPHA ACTIVITIES / CURRENT UNLOCK STATE", 14, 30);
            foreach (var entry in entries)
            {
                bool tutorial = StringComparer.Ordinal.Equals(entry.Id.Value, "activity.m6.tutorial");
                bool dungeon = StringComparer.Ordinal.Equals(entry.Id.Value, "activity.m6.dungeon.01") ||
                    StringComparer.Ordinal.Equals(entry.Id.Value, "activity.m6.dungeon.02");
                // In story mode, every entry except the tutorial is listed. In dungeon mode, only
                // the two dungeon ids are listed.
                if (story ? tutorial : !dungeon) continue;
                string id = entry.Id.Value;
                var button = MakeButton(content, "EXISTING / " + entry.Title + " / " + entry.Availability.ToString().ToUpperInvariant(), true);
                // Locked activities are shown but cannot be clicked. The handler checks
                // interactable again, so a later change to the flag still blocks the callback.
                button.interactable = entry.Availability != ActivityAvailability.Locked;
                button.onClick.AddListener(() => { if (IsOpen && button.interactable) choose(id); });
                existing.Add(button);
            }
            Label(content, "PLANNED / LOCKED / NOT PLAYABLE / NO REWARDS", 14, 32);
            if (story)
                foreach (var slot in BattleContentRoadmap.Story)
                    planned.Add(MakeButton(content, slot.Label, false));
            else
                foreach (var floor in BattleContentRoadmap.DungeonRegions[0].Floors)
                    planned.Add(MakeButton(content, floor.Title, false));
            BackButton = MakeButton(SafeRoot, "BACK / BATTLE", true);
            BackButton.onClick.AddListener(() => { if (IsOpen) back(); });
            // Applies the default selection so the selector colours and planned buttons match
            // before the first Open.
            if (story) SelectDifficulty(SelectedDifficulty);
            else SelectRegion(SelectedDungeonElement);
            // Built inactive, so the panel stays hidden until Open is called.
            Root.gameObject.SetActive(false);
        }

        private void SelectDifficulty(string key)
        {
            SelectedDifficulty = key;
            // Shows only the planned buttons whose story entry has the chosen difficulty. This
            // relies on planned and Story having the same order.
            for (int i = 0; i < planned.Count; i++)
                planned[i].gameObject.SetActive(BattleContentRoadmap.Story[i].Difficulty == key);
            foreach (var pair in difficultyButtons)
                pair.Value.targetGraphic.color = pair.Key == key ? FantasyUiTheme.Slate : FantasyUiTheme.DeepBlue;
            // Rebuilds the layout at once so hidden buttons free their space in the scroll
            // content.
            LayoutRebuilder.ForceRebuildLayoutImmediate(SafeRoot);
        }

        private void SelectRegion(string key)
        {
            // An unknown key finds no match and changes nothing, not even SelectedDungeonElement.
            foreach (var region in BattleContentRoadmap.DungeonRegions)
                if (StringComparer.Ordinal.Equals(region.ElementKey, key))
                {
                    SelectedDungeonElement = key;
                    // The selected region changes the displayed roadmap, not its data.
                    for (int i = 0; i < planned.Count; i++)
                    {
                        // Both the GameObject name and the visible text are replaced, so the
                        // button names stay in step with the labels.
                        planned[i].name = region.Floors[i].Title;
                        planned[i].GetComponentInChildren<TextMeshProUGUI>().text = region.Floors[i].Title;
                    }
                    foreach (var pair in regionButtons)
                        pair.Value.targetGraphic.color = pair.Key == key
                            ? FantasyUiTheme.Slate : FantasyUiTheme.DeepBlue;
                    return;
                }
        }

        public void Open()
        {
            if (disposed) return;
            Root.gameObject.SetActive(true);
            // Moving the root to the last sibling draws it above the other children of the canvas.
            Root.SetAsLastSibling();
            ApplyLayout();
        }

        /// <summary>
        /// Only deactivates the root. Unlike Open, it makes no disposed check beyond testing for
        /// null.
        /// </summary>
        public void Hide()
        {
            if (Root != null) Root.gameObject.SetActive(false);
        }

        public void ApplyLayout()
        {
            if (disposed || Root == null) return;
            // Screen sizes are floored at 1 so the anchor divisions below cannot divide by zero.
            float width = Mathf.Max(1, Screen.width), height = Mathf.Max(1, Screen.height);
            Rect safe = Screen.safeArea;
            float left = Mathf.Clamp(safe.xMin, 0f, width), right = Mathf.Clamp(safe.xMax, 0f, width);
            float bottom = Mathf.Clamp(safe.yMin, 0f, height), top = Mathf.Clamp(safe.yMax, 0f, height);
            // A safe area with no width or height falls back to the whole screen.
            if (right <= left || top <= bottom) { left = bottom = 0f; right = width; top = height; }
            // Converts safe-area pixels to anchor fractions. For example, on a 1000 × 500 screen
            // with a safe area from x 50 to 950 and y 0 to 480, the anchors become (0.05, 0) and
            // (0.95, 0.96).
            SafeRoot.anchorMin = new Vector2(left / width, bottom / height);
            SafeRoot.anchorMax = new Vector2(right / width, top / height);
            SafeRoot.offsetMin = SafeRoot.offsetMax = Vector2.zero;
            LayoutRebuilder.ForceRebuildLayoutImmediate(SafeRoot);
        }

        private static void Label(Transform parent, string text, int size, int height)
        {
            var label = FantasyUiTheme.CreateText(parent, "Roadmap Label", text, size, FantasyUiTheme.Ivory,
                TextAlignmentOptions.Midline);
            // Auto-sizing shrinks long text down to 11 points but never above the requested size.
            // Rich text is off, so titles are shown exactly as written.
            label.enableAutoSizing = true; label.fontSizeMin = 11f; label.fontSizeMax = size;
            label.richText = false;
            label.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
        }

        private static Button MakeButton(RectTransform parent, string text, bool available)
        {
            // The button's GameObject is named after its label text.
            var shell = FantasyUiTheme.CreateRect(parent, text, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            shell.gameObject.AddComponent<LayoutElement>().preferredHeight = 52f;
            // Unavailable buttons use the disabled colour and are not interactable. The select
            // methods later recolour only the selector buttons.
            var image = FantasyUiTheme.AddPanel(shell, available ? FantasyUiTheme.DeepBlue : FantasyUiTheme.Disabled);
            var button = shell.gameObject.AddComponent<Button>();
            button.targetGraphic = image; button.interactable = available;
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            var label = FantasyUiTheme.CreateText(shell, "Label", text, 17f,
                FantasyUiTheme.Ivory, TextAlignmentOptions.Midline);
            label.enableAutoSizing = true; label.fontSizeMin = 11f; label.fontSizeMax = 17f; label.richText = false;
            return button;
        }

        public void Dispose()
        {
            // Safe to call more than once. The flag also makes IsOpen false and Open a no-op from
            // here on.
            if (disposed) return;
            disposed = true;
            foreach (var button in existing) if (button != null) button.onClick.RemoveAllListeners();
            foreach (var button in difficultyButtons.Values) if (button != null) button.onClick.RemoveAllListeners();
            foreach (var button in regionButtons.Values) if (button != null) button.onClick.RemoveAllListeners();
            if (BackButton != null) BackButton.onClick.RemoveAllListeners();
            if (Root != null)
            {
                // Unity's Destroy works only in play mode, so edit-mode teardown uses
                // DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(Root.gameObject);
                else UnityEngine.Object.DestroyImmediate(Root.gameObject);
            }
        }
    }
}
