/*
 * Builds a hidden uGUI panel for picking an ordered team of five distinct character definitions
 * from a supplied list, and reports the outcome through confirm and cancel callbacks. The
 * constructor checks the starting selection. It then creates a header, five slot buttons, a
 * scrolling list of choice buttons, a stats area and a footer, and leaves the panel inactive until
 * Open is called. Clicking a slot sets editingSlot. Clicking a choice writes that definition into
 * the edited slot, and Refresh then redraws the slot labels, the stats and the confirm button's
 * state. Every click handler goes through CanUse, so clicks do nothing while the panel is hidden,
 * disposed or input is switched off. ApplyLayout fits the panel to the screen safe area and picks
 * a landscape or portrait arrangement.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using QaTeamChoice = IxlaLix.Tactics.Bootstrap.ApplicationRoot.Pilot5v5QaTeamChoice;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// Owns the whole GameObject hierarchy under Root. Dispose destroys it, and the caller must
    /// call Open after construction before anything is visible.
    /// </summary>
    public sealed class Qa5v5TeamPreparationPanel : IDisposable
    {
        /// <summary>
        /// Each available choice keyed by definition ID. ToDictionary throws on a repeated ID, so
        /// the constructor rejects such lists.
        /// </summary>
        private readonly Dictionary<CharacterDefinitionId, QaTeamChoice> rows;
        /// <summary>
        /// The team in slot order. Every entry is a key in rows, which Refresh depends on when it
        /// indexes rows without checking.
        /// </summary>
        private readonly CharacterDefinitionId[] selected;
        private readonly RectTransform safe;
        private readonly RectTransform header;
        private readonly RectTransform slotRoot;
        private readonly RectTransform listRoot;
        private readonly RectTransform detailRoot;
        private readonly RectTransform footer;
        private readonly TextMeshProUGUI detail;
        private readonly TextMeshProUGUI feedback;
        private readonly Dictionary<string, Button> choices = new Dictionary<string, Button>(StringComparer.Ordinal);
        private readonly List<Button> slots = new List<Button>();
        /// <summary>
        /// Text components of the five slot buttons, filled by Refresh. The size matches the five
        /// slots the constructor builds.
        /// </summary>
        private readonly TextMeshProUGUI[] slotLabels = new TextMeshProUGUI[5];
        private Action<Qa5v5TeamPreparationPanel> confirm;
        private Action<Qa5v5TeamPreparationPanel> cancel;
        /// <summary>
        /// Index 0-4 of the slot the next choice click replaces. It starts at 0, so slot 1 carries
        /// the "&gt; " marker when first shown.
        /// </summary>
        private int editingSlot;
        private bool disposed;
        private bool inputAvailable = true;

        public RectTransform Root { get; }

        /// <summary>
        /// activeInHierarchy is also false when a parent object is inactive, so input is ignored in
        /// that case too.
        /// </summary>
        public bool IsOpen => !disposed && Root != null && Root.gameObject.activeInHierarchy;

        public IReadOnlyList<Button> SlotButtons { get; }

        public IReadOnlyDictionary<string, Button> ChoiceButtons { get; }

        /// <summary>
        /// Returns a copy, so callers cannot alter the panel's working selection through this list.
        /// </summary>
        public IReadOnlyList<CharacterDefinitionId> SelectedDefinitionIds =>
            Array.AsReadOnly((CharacterDefinitionId[])selected.Clone());

        public Button ConfirmButton { get; }

        public Button CancelButton { get; }

        public string FeedbackText => feedback == null ? string.Empty : feedback.text;

        public Qa5v5TeamPreparationPanel(
            RectTransform parent,
            IReadOnlyList<QaTeamChoice> available,
            IReadOnlyList<CharacterDefinitionId> selection,
            Action<Qa5v5TeamPreparationPanel> onConfirm,
            Action<Qa5v5TeamPreparationPanel> onCancel)
        {
            if (parent == null)
                throw new ArgumentNullException(nameof(parent));
            if (available == null)
                throw new ArgumentNullException(nameof(available));
            confirm = onConfirm ?? throw new ArgumentNullException(nameof(onConfirm));
            cancel = onCancel ?? throw new ArgumentNullException(nameof(onCancel));
            rows = available.ToDictionary(row => row.DefinitionId);
            // The selection must hold exactly five entries with no repeats, and each entry must be
            // valid and present in the available list. A null selection is rejected here, after
            // the callbacks and rows have been assigned.
            if (selection == null
                || selection.Count != 5
                || selection.Distinct().Count() != 5
                || selection.Any(id => !id.IsValid || !rows.ContainsKey(id)))
            {
                throw new ArgumentException("QA panel requires five distinct, available definition IDs.", nameof(selection));
            }

            selected = selection.ToArray();
            // If any step of building the hierarchy throws, Dispose tears down whatever was
            // already created and the exception is rethrown.
            try
            {
                Root = Rect(parent, "QA 5v5 Team Preparation");
                FantasyUiTheme.AddPanel(Root, FantasyUiTheme.Midnight).raycastTarget = true;
                safe = Rect(Root, "QA Team Safe Area");
                header = Rect(safe, "QA Team Header");
                Label(
                    header,
                    "QA Team Heading",
                    "OFFLINE QA / FIVE DEFINITIONS\nDEFINITION PREVIEW / NOT OWNED / NO REWARDS\nLv.1 / A0 / NO EQUIPMENT / Existing kits only",
                    20,
                    FantasyUiTheme.Gold,
                    TextAlignmentOptions.Center);

                slotRoot = Rect(safe, "QA Team Ordered Slots");
                for (var index = 0; index < 5; index++)
                {
                    // A for loop shares one index variable across iterations. Without this copy,
                    // every slot handler would see the final value 5.
                    var slot = index;
                    var slotButton = MakeButton(slotRoot, "QA Team Slot " + (index + 1), string.Empty, () =>
                    {
                        if (!CanUse())
                            return;
                        editingSlot = slot;
                        Refresh();
                    });
                    slots.Add(slotButton);
                    // Finds the label that MakeButton created as a child of the button.
                    slotLabels[index] = slotButton.GetComponentInChildren<TextMeshProUGUI>();
                }
                SlotButtons = slots.AsReadOnly();

                listRoot = Rect(safe, "QA Team Definition List");
                FantasyUiTheme.AddPanel(listRoot, FantasyUiTheme.DeepBlue);
                var scroll = listRoot.gameObject.AddComponent<ScrollRect>();
                scroll.horizontal = false;
                scroll.vertical = true;
                scroll.scrollSensitivity = 80f;
                scroll.movementType = ScrollRect.MovementType.Clamped;
                var viewport = Rect(listRoot, "QA Team Viewport");
                // Clips the scrolling choices to the viewport bounds.
                viewport.gameObject.AddComponent<RectMask2D>();
                var content = Rect(viewport, "QA Team Choices");
                // The content is anchored to the top edge and pivots there, so added rows grow
                // downward from the top of the viewport.
                content.anchorMin = new Vector2(0f, 1f);
                content.anchorMax = Vector2.one;
                content.pivot = new Vector2(0.5f, 1f);
                content.offsetMin = content.offsetMax = Vector2.zero;
                var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
                layout.padding = new RectOffset(8, 8, 8, 8);
                layout.spacing = 6f;
                layout.childControlWidth = layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childForceExpandHeight = false;
                // Sets the content height to the layout's preferred height, which gives the
                // ScrollRect something to scroll when the rows overflow.
                content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                scroll.viewport = viewport;
                scroll.content = content;

                // Rows are sorted by ordinal ID string, so the list order does not depend on the
                // order of the input list.
                foreach (var row in available.OrderBy(row => row.DefinitionId.Value, StringComparer.Ordinal))
                {
                    var id = row.DefinitionId;
                    var text = row.DisplayName + " / " + row.NativeStars + " STAR / " + row.Element + " / " + row.Family;
                    var choiceButton = MakeButton(content, "QA Definition " + id.Value, text, () => Choose(id));
                    choiceButton.gameObject.AddComponent<LayoutElement>().preferredHeight = 58f;
                    choices.Add(id.Value, choiceButton);
                }
                ChoiceButtons = new ReadOnlyDictionary<string, Button>(choices);

                detailRoot = Rect(safe, "QA Team Actual Starting Stats");
                FantasyUiTheme.AddPanel(detailRoot, FantasyUiTheme.DeepBlue);
                detail = Label(detailRoot, "QA Team Stats", string.Empty, 15, FantasyUiTheme.Ivory, TextAlignmentOptions.TopLeft);

                footer = Rect(safe, "QA Team Footer");
                feedback = Label(footer, "QA Team Feedback", "Choose a slot, then an existing definition.", 14, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
                // The feedback text takes the upper part of the footer. The two buttons below
                // share roughly the lower half.
                Place((RectTransform)feedback.transform, new Vector2(0f, 0.55f), Vector2.one);
                CancelButton = MakeButton(footer, "QA Team Cancel", "BACK / CANCEL", () =>
                {
                    if (CanUse())
                        cancel?.Invoke(this);
                });
                ConfirmButton = MakeButton(footer, "QA Team Confirm", "CONFIRM / ENTER OFFLINE QA", () =>
                {
                    // Also checks interactable, so confirm fires only when Refresh or
                    // SetInputAvailable has enabled it.
                    if (CanUse() && ConfirmButton.interactable)
                        confirm?.Invoke(this);
                });
                Place((RectTransform)CancelButton.transform, Vector2.zero, new Vector2(0.31f, 0.52f));
                Place((RectTransform)ConfirmButton.transform, new Vector2(0.33f, 0f), new Vector2(1f, 0.52f));

                // The panel is filled and laid out before it is deactivated, so Open only has to
                // show it and re-fit it to the screen.
                Refresh();
                ApplyLayout();
                Root.gameObject.SetActive(false);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Open()
        {
            // Throws after Dispose. Unlike the other public methods, which return silently in that
            // case.
            if (disposed || Root == null)
                throw new ObjectDisposedException(nameof(Qa5v5TeamPreparationPanel));
            Root.gameObject.SetActive(true);
            // Moves the panel last among its siblings, so it draws above them.
            Root.SetAsLastSibling();
            // Layout is applied again because the screen size or safe area may have changed since
            // construction.
            ApplyLayout();
        }

        private bool CanUse() => IsOpen && inputAvailable;

        /// <summary>
        /// An ID held by a different slot is refused with feedback, which keeps all five entries
        /// distinct. For example, while editing slot 2 (index 1), choosing the ID in slot 4 (index
        /// 3) leaves the selection unchanged and shows "ALREADY SELECTED IN SLOT 4". Choosing the
        /// ID already in the edited slot just rewrites it.
        /// </summary>
        private void Choose(CharacterDefinitionId id)
        {
            if (!CanUse() || !rows.ContainsKey(id))
                return;

            var existing = Array.IndexOf(selected, id);
            if (existing >= 0 && existing != editingSlot)
            {
                SetFeedback("ALREADY SELECTED IN SLOT " + (existing + 1) + " / Choose a different definition.");
                return;
            }

            selected[editingSlot] = id;
            SetFeedback("SLOT " + (editingSlot + 1) + " / " + rows[id].DisplayName + " / QA DEFINITION ONLY");
            Refresh();
        }

        /// <summary>
        /// Rebuilds every slot label, marking the edited slot with "&gt; ". It also shows the full
        /// stats and ability IDs of the edited slot's definition.
        /// </summary>
        private void Refresh()
        {
            for (var index = 0; index < selected.Length; index++)
            {
                var row = rows[selected[index]];
                slotLabels[index].text = (index == editingSlot ? "> " : string.Empty)
                    + "SLOT " + (index + 1) + " / " + row.DisplayName
                    + "\n" + row.NativeStars + " STAR / " + row.Element;
            }

            var current = rows[selected[editingSlot]];
            detail.text = current.DisplayName + " / " + current.Family + " / " + current.Element
                + "\nQA Lv.1 / A0 / NO EQUIPMENT / NOT OWNED"
                + "\nHP " + current.MaxHP + "   MP " + current.MaxMP
                + "\nP.ATK " + current.PhysicalAttack + "   M.ATK " + current.MagicAttack
                + "\nP.DEF " + current.PhysicalDefense + "   M.DEF " + current.MagicDefense
                + "\nAGI " + current.AGI + "   MOVE " + current.Movement
                + "\nEXISTING KIT: " + string.Join(", ", current.AbilityIds);
            // Confirm needs input enabled and five distinct IDs. This is the same rule that
            // SetInputAvailable applies.
            ConfirmButton.interactable = inputAvailable && selected.Distinct().Count() == 5;
        }

        public void SetFeedback(string message)
        {
            // A null message is shown as empty text. Calls after Dispose are ignored.
            if (!disposed && feedback != null)
                feedback.text = message ?? string.Empty;
        }

        /// <summary>
        /// Turns every button on or off together. CanUse also reads inputAvailable, so handlers
        /// stay inert even if a button is re-enabled elsewhere.
        /// </summary>
        public void SetInputAvailable(bool available)
        {
            if (disposed)
                return;

            inputAvailable = available;
            foreach (var slotButton in slots)
                slotButton.interactable = available;
            foreach (var choiceButton in choices.Values)
                choiceButton.interactable = available;
            CancelButton.interactable = available;
            ConfirmButton.interactable = available && selected.Distinct().Count() == 5;
        }

        public void ApplyLayout()
        {
            if (disposed || Root == null)
                return;

            // Works in screen pixels. The Max(1) guard keeps the fraction divisions below from
            // dividing by zero.
            float width = Mathf.Max(1, Screen.width);
            float height = Mathf.Max(1, Screen.height);
            var safeArea = Screen.safeArea;
            var left = Mathf.Clamp(safeArea.xMin, 0f, width);
            var right = Mathf.Clamp(safeArea.xMax, 0f, width);
            var bottom = Mathf.Clamp(safeArea.yMin, 0f, height);
            var top = Mathf.Clamp(safeArea.yMax, 0f, height);
            // An empty or inverted safe area falls back to the full screen.
            if (right <= left || top <= bottom)
            {
                left = bottom = 0f;
                right = width;
                top = height;
            }

            // Converts the safe area from pixels into anchor fractions of the screen, so the safe
            // rect tracks it at any resolution.
            safe.anchorMin = new Vector2(left / width, bottom / height);
            safe.anchorMax = new Vector2(right / width, top / height);
            safe.offsetMin = safe.offsetMax = Vector2.zero;

            // Landscape means the safe area's width is at least 1.1 times its height. For example,
            // 1920x1080 gives 1920 >= 1188, so landscape. A 1000x1000 square gives 1000 < 1100, so
            // portrait.
            var landscape = right - left >= (top - bottom) * 1.1f;
            Place(header, new Vector2(0.02f, 0.84f), new Vector2(0.98f, 0.99f));
            Place(footer, new Vector2(0.02f, 0.01f), new Vector2(0.98f, 0.12f));
            // In landscape the slots and the stats share a left column (x 0.02-0.39) and the
            // choice list fills the right (x 0.41-0.98). In portrait the three are stacked: slots
            // on top, the list in the middle and the stats at the bottom.
            Place(
                slotRoot,
                landscape ? new Vector2(0.02f, 0.43f) : new Vector2(0.02f, 0.65f),
                landscape ? new Vector2(0.39f, 0.83f) : new Vector2(0.98f, 0.83f));
            Place(
                detailRoot,
                new Vector2(0.02f, 0.13f),
                landscape ? new Vector2(0.39f, 0.42f) : new Vector2(0.98f, 0.32f));
            Place(
                listRoot,
                landscape ? new Vector2(0.41f, 0.13f) : new Vector2(0.02f, 0.34f),
                landscape ? new Vector2(0.98f, 0.83f) : new Vector2(0.98f, 0.63f));

            // Each slot gets one fifth of slotRoot's height, with index 0 at the top and a 0.01
            // gap at each edge. Index 0 spans y 0.81-0.99, and index 4 spans y 0.01-0.19.
            for (var index = 0; index < slots.Count; index++)
            {
                Place(
                    (RectTransform)slots[index].transform,
                    new Vector2(0f, 1f - (index + 1) / 5f + 0.01f),
                    new Vector2(1f, 1f - index / 5f - 0.01f));
            }
        }

        private static RectTransform Rect(Transform parent, string name) =>
            FantasyUiTheme.CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

        /// <summary>
        /// Sets the anchors, then insets the rect 4 pixels on each side and 3 pixels top and bottom
        /// from them.
        /// </summary>
        private static void Place(RectTransform rect, Vector2 min, Vector2 max)
        {
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = new Vector2(4f, 3f);
            rect.offsetMax = new Vector2(-4f, -3f);
        }

        private static TextMeshProUGUI Label(Transform parent, string name, string text, int size, Color color, TextAlignmentOptions alignment)
        {
            var label = FantasyUiTheme.CreateText(parent, name, text, size, color, alignment);
            // Rich text is off, so display names and stats render literally rather than being read
            // as markup.
            label.richText = false;
            label.raycastTarget = false;
            // Auto-sizing may shrink the text to 10 points to fit, but never grows it past the
            // requested size.
            label.enableAutoSizing = true;
            label.fontSizeMin = 10f;
            label.fontSizeMax = size;
            Place((RectTransform)label.transform, Vector2.zero, Vector2.one);
            return label;
        }

        private static Button MakeButton(Transform parent, string name, string text, Action action)
        {
            var rect = Rect(parent, name);
            var image = FantasyUiTheme.AddPanel(rect, FantasyUiTheme.DeepBlue);
            FantasyUiTheme.AddOutline(image, FantasyUiTheme.GoldDark, 1f);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // Automatic navigation lets keyboard or gamepad focus move between the panel's
            // buttons.
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            var colors = button.colors;
            colors.highlightedColor = new Color(0.78f, 0.88f, 1f);
            colors.pressedColor = FantasyUiTheme.Cyan;
            colors.selectedColor = colors.highlightedColor;
            button.colors = colors;
            Label(rect, name + " Label", text, 16, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            button.onClick.AddListener(() => action());
            return button;
        }

        /// <summary>
        /// Repeat calls return at once. Callbacks and click listeners are cleared first, so nothing
        /// can fire during teardown.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            confirm = null;
            cancel = null;
            foreach (var slotButton in slots)
            {
                if (slotButton != null)
                    slotButton.onClick.RemoveAllListeners();
            }
            foreach (var choiceButton in choices.Values)
            {
                if (choiceButton != null)
                    choiceButton.onClick.RemoveAllListeners();
            }
            if (ConfirmButton != null)
                ConfirmButton.onClick.RemoveAllListeners();
            if (CancelButton != null)
                CancelButton.onClick.RemoveAllListeners();

            if (Root != null)
            {
                // Hides the panel at once, because Destroy only takes effect later in the frame.
                Root.gameObject.SetActive(false);
                // Destroy is used in play mode. Edit mode needs DestroyImmediate.
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(Root.gameObject);
                else
                    UnityEngine.Object.DestroyImmediate(Root.gameObject);
            }
        }
    }
}
