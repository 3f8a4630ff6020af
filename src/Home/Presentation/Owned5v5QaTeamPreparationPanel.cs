/*
 * Builds and runs a full-screen Unity panel for choosing five owned units and an encounter before
 * a transient 5v5 QA battle. The constructor builds the whole layout once. It then hands the offer
 * to ShowPreview, which validates it, builds or reuses one choice button per offered unit and
 * draws the slots. Slot buttons pick which slot is being edited, choice buttons put a unit into
 * that slot (swapping if it is already placed), and encounter tabs change the key. Unit and
 * encounter edits only update local state and call the changed callback. Confirm and cancel pass
 * the panel itself, so callers read SelectedOwnedUnitIds and SelectedEncounterKey from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// Owns every GameObject under Root; Dispose removes listeners and destroys the hierarchy.
    /// </summary>
    public sealed class Owned5v5QaTeamPreparationPanel : IDisposable
    {
        /// <summary>
        /// ApplyLayout fits safe to the screen safe area; content is the scroll content holding the
        /// stat readout followed by the unit choice buttons.
        /// </summary>
        private readonly RectTransform safe, content;
        private readonly List<Button> slots = new List<Button>();
        /// <summary>
        /// Keyed by OwnedUnitId.Value with ordinal comparison; ShowPreview rebuilds it only when
        /// the offered id set changes.
        /// </summary>
        private readonly Dictionary<string, Button> choices = new Dictionary<string, Button>(StringComparer.Ordinal);
        private readonly TextMeshProUGUI detail, feedback, encounterTitle;
        /// <summary>
        /// All three are set to null by Dispose, so they are never invoked afterwards because
        /// CanInteract is false by then.
        /// </summary>
        private Action<Owned5v5QaTeamPreparationPanel> changed, confirm, cancel;
        private ApplicationRoot.Owned5v5QaTeamPreview preview;
        /// <summary>
        /// Five ids in slot order, indexed by editingSlot; ShowPreview replaces it with a fresh
        /// array taken from the offer.
        /// </summary>
        private OwnedUnitId[] selection;
        /// <summary>
        /// Index 0 to 4 of the slot that choice clicks write into; starts at 0 and is kept across
        /// ShowPreview calls.
        /// </summary>
        private int editingSlot;
        /// <summary>
        /// inputAvailable gates handlers through CanInteract separately from whether the panel is
        /// open.
        /// </summary>
        private bool disposed, inputAvailable = true;
        public RectTransform Root { get; }
        /// <summary>
        /// False once disposed or while Root or any ancestor is inactive, which includes the time
        /// before Open.
        /// </summary>
        public bool IsOpen => !disposed && Root != null && Root.gameObject.activeInHierarchy;
        public IReadOnlyList<Button> SlotButtons { get; }
        public IReadOnlyDictionary<string, Button> ChoiceButtons => choices;
        /// <summary>
        /// Cloning before wrapping means callers see a snapshot and cannot reach the live selection
        /// array.
        /// </summary>
        public IReadOnlyList<OwnedUnitId> SelectedOwnedUnitIds => Array.AsReadOnly((OwnedUnitId[])selection.Clone());
        public string SelectedEncounterKey { get; private set; }
        public Button PilotEncounterButton { get; }
        public Button CrossroadsEncounterButton { get; }
        public Button FireEncounterButton { get; }
        public Button WaterEncounterButton { get; }
        public Button WindEncounterButton { get; }
        public Button LightEncounterButton { get; }
        public Button DarkEncounterButton { get; }
        public Button ConfirmButton { get; }
        public Button CancelButton { get; }
        public string FeedbackText => feedback == null ? string.Empty : feedback.text;

        /// <summary>
        /// Throws ArgumentNullException for a null parent, callback or offer before any UI exists.
        /// After Root is created, any exception, including ShowPreview rejecting the offer,
        /// disposes the partial panel and rethrows. The panel ends hidden until Open.
        /// </summary>
        public Owned5v5QaTeamPreparationPanel(RectTransform parent, ApplicationRoot.Owned5v5QaTeamPreview offer,
            Action<Owned5v5QaTeamPreparationPanel> onChanged, Action<Owned5v5QaTeamPreparationPanel> onConfirm,
            Action<Owned5v5QaTeamPreparationPanel> onCancel)
        {
            if (parent == null) throw new ArgumentNullException("parent");
            changed = onChanged ?? throw new ArgumentNullException("onChanged");
            confirm = onConfirm ?? throw new ArgumentNullException("onConfirm");
            cancel = onCancel ?? throw new ArgumentNullException("onCancel");
            if (offer == null) throw new ArgumentNullException("offer");
            Root = FantasyUiTheme.CreateRect(parent, "Owned 5v5 QA Preparation", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            try
            {
                // The raycast-target background stops clicks from reaching UI behind the panel.
                FantasyUiTheme.AddPanel(Root, FantasyUiTheme.Midnight).raycastTarget = true;
                safe = FantasyUiTheme.CreateRect(Root, "Owned QA Safe Area", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                var layout = safe.gameObject.AddComponent<VerticalLayoutGroup>();
                layout.padding = new RectOffset(14, 14, 12, 12); layout.spacing = 6f;
                layout.childControlWidth = layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childForceExpandHeight = false;
                // Placeholder text; ShowPreview overwrites it with the selected encounter's name.
                encounterTitle = Text(safe, "Owned QA Title", "OWNED 5v5 / TRANSIENT QA", 23, 40);
                Text(safe, "Owned QA Boundary", "Real owned level / Ascension / equipment. No save, rewards or persistent formation change.", 14, 42);
                var tabs = FantasyUiTheme.CreateRect(safe, "Owned QA Encounters", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                tabs.gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;
                var tabLayout = tabs.gameObject.AddComponent<HorizontalLayoutGroup>();
                tabLayout.spacing = 6f; tabLayout.childControlWidth = tabLayout.childControlHeight = true; tabLayout.childForceExpandWidth = true;
                // Each tab passes a fixed key string that ShowPreview later compares exactly; any
                // key it does not list is shown as PILOT.
                PilotEncounterButton = MakeButton(tabs, "Owned QA Pilot Encounter", "PILOT / QA", () => { ChooseEncounter("pilot"); });
                CrossroadsEncounterButton = MakeButton(tabs, "Owned QA Crossroads Encounter", "CROSSROADS / QA", () => { ChooseEncounter("crossroads"); });
                FireEncounterButton = MakeButton(tabs, "Owned QA Fire Encounter", "FIRE / QA", () => { ChooseEncounter("fire5v5"); });
                WaterEncounterButton = MakeButton(tabs, "Owned QA Water Encounter", "WATER / QA", () => { ChooseEncounter("water5v5"); });
                var tabsTwo = FantasyUiTheme.CreateRect(safe, "Owned QA Additional Encounters", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                var tabsTwoElement = tabsTwo.gameObject.AddComponent<LayoutElement>();
                tabsTwoElement.preferredHeight = 44f;
                var tabTwoLayout = tabsTwo.gameObject.AddComponent<HorizontalLayoutGroup>();
                tabTwoLayout.spacing = 6f; tabTwoLayout.childControlWidth = tabTwoLayout.childControlHeight = true; tabTwoLayout.childForceExpandWidth = true;
                WindEncounterButton = MakeButton(tabsTwo, "Owned QA Wind Encounter", "WIND / QA", () => { ChooseEncounter("wind5v5"); });
                LightEncounterButton = MakeButton(tabsTwo, "Owned QA Light Encounter", "LIGHT / QA", () => { ChooseEncounter("light5v5"); });
                DarkEncounterButton = MakeButton(tabsTwo, "Owned QA Dark Encounter", "DARK / QA", () => { ChooseEncounter("dark5v5"); });
                var slotRect = FantasyUiTheme.CreateRect(safe, "Owned QA Slots", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                var slotsElement = slotRect.gameObject.AddComponent<LayoutElement>(); slotsElement.preferredHeight = 54f;
                var slotLayout = slotRect.gameObject.AddComponent<HorizontalLayoutGroup>();
                slotLayout.spacing = 5f; slotLayout.childControlWidth = slotLayout.childControlHeight = true; slotLayout.childForceExpandWidth = true;
                // Copying the loop variable into captured gives each closure its own index; the
                // for variable is shared, so every lambda would otherwise see 5.
                for (int slot = 0; slot < 5; slot++)
                {
                    int captured = slot;
                    var button = MakeButton(slotRect, "Owned QA Slot " + (slot + 1).ToString(), "SLOT " + (slot + 1).ToString(),
                        () => { if (CanInteract) { editingSlot = captured; RenderSelection(); } });
                    slots.Add(button);
                }
                SlotButtons = slots.AsReadOnly();
                var scrollRect = FantasyUiTheme.CreateRect(safe, "Owned QA Scroll", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                var scrollElement = scrollRect.gameObject.AddComponent<LayoutElement>(); scrollElement.minHeight = 60f; scrollElement.flexibleHeight = 1f;
                var scroll = scrollRect.gameObject.AddComponent<ScrollRect>(); scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
                var viewport = FantasyUiTheme.CreateRect(scrollRect, "Viewport", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                viewport.gameObject.AddComponent<RectMask2D>(); FantasyUiTheme.AddPanel(viewport, FantasyUiTheme.Midnight).raycastTarget = true;
                // Anchored to the top edge, stretched across the width and pivoted at the top, so
                // the ContentSizeFitter grows it downward and scrolling starts at the top.
                content = FantasyUiTheme.CreateRect(viewport, "Owned QA Choices", new Vector2(0f, 1f), Vector2.one, Vector2.zero, Vector2.zero);
                content.pivot = new Vector2(.5f, 1f);
                var contentLayout = content.gameObject.AddComponent<VerticalLayoutGroup>();
                contentLayout.spacing = 6f; contentLayout.childControlWidth = contentLayout.childControlHeight = true; contentLayout.childForceExpandWidth = true; contentLayout.childForceExpandHeight = false;
                content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                scroll.viewport = viewport; scroll.content = content;
                // Created before any choice button, so the readout stays the first child above the
                // unit list.
                detail = Text(content, "Owned QA Selected Readout", "", 16, 198);
                feedback = Text(safe, "Owned QA Feedback", "Choosing an already selected owned unit swaps the two slots. Confirm explicitly to enter.", 13, 42);
                var controls = FantasyUiTheme.CreateRect(safe, "Owned QA Controls", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                controls.gameObject.AddComponent<LayoutElement>().preferredHeight = 52f;
                var controlLayout = controls.gameObject.AddComponent<HorizontalLayoutGroup>();
                controlLayout.spacing = 8f; controlLayout.childControlWidth = controlLayout.childControlHeight = true; controlLayout.childForceExpandWidth = true;
                // Both control buttons ignore clicks unless CanInteract holds; the callbacks
                // receive this panel.
                CancelButton = MakeButton(controls, "Owned QA Cancel", "CANCEL / ACTIVITIES", () => { if (CanInteract) cancel(this); });
                ConfirmButton = MakeButton(controls, "Owned QA Confirm", "CONFIRM / QA BATTLE", () => { if (CanInteract) confirm(this); });
                // Runs the same validation as later refreshes, so a malformed offer fails
                // construction through the catch below.
                ShowPreview(offer);
                Root.gameObject.SetActive(false);
            }
            catch { Dispose(); throw; }
        }
        private bool CanInteract => IsOpen && inputAvailable;
        /// <summary>
        /// Throws once disposed. SetAsLastSibling draws the panel above its siblings, and
        /// ApplyLayout re-fits the safe area on every open.
        /// </summary>
        public void Open()
        {
            if (disposed) throw new ObjectDisposedException("Owned5v5QaTeamPreparationPanel");
            Root.gameObject.SetActive(true); Root.SetAsLastSibling(); ApplyLayout();
        }
        /// <summary>
        /// Requires exactly five selected ids, all distinct, and exactly five Units; otherwise it
        /// throws ArgumentException. Every selected id must also appear once in Choices and Units,
        /// or the Single calls in RenderSelection throw.
        /// </summary>
        public void ShowPreview(ApplicationRoot.Owned5v5QaTeamPreview offer)
        {
            if (disposed) throw new ObjectDisposedException("Owned5v5QaTeamPreparationPanel");
            if (offer == null || offer.SelectedOwnedUnitIds.Count != 5 || offer.SelectedOwnedUnitIds.Distinct().Count() != 5 || offer.Units.Count != 5)
                throw new ArgumentException("An exact five-owned Root offer is required.", "offer");
            // Resets the selection to the offer's order, but editingSlot keeps its previous value.
            preview = offer; selection = offer.SelectedOwnedUnitIds.ToArray();
            SelectedEncounterKey = offer.EncounterKey;
            bool crossroads = SelectedEncounterKey == "crossroads"; bool fire = SelectedEncounterKey == "fire5v5"; bool water = SelectedEncounterKey == "water5v5"; bool wind = SelectedEncounterKey == "wind5v5"; bool light = SelectedEncounterKey == "light5v5"; bool dark = SelectedEncounterKey == "dark5v5";
            // For example, the key "water5v5" gives "OWNED 5v5 / TIDAL GARDENS / QA", and an
            // unknown key gives the PILOT title.
            encounterTitle.text = "OWNED 5v5 / " + (fire ? "EMBER RUINS" : water ? "TIDAL GARDENS" : wind ? "WIND GROVE" : light ? "DAWN SANCTUARY" : dark ? "TWILIGHT VALE" : crossroads ? "CROSSROADS" : "PILOT") + " / QA";
            // The "> " prefix marks the active tab; PILOT is marked whenever none of the other six
            // keys matches.
            PilotEncounterButton.GetComponentInChildren<TextMeshProUGUI>().text = (!crossroads && !fire && !water && !wind && !light && !dark ? "> " : "") + "PILOT / QA";
            CrossroadsEncounterButton.GetComponentInChildren<TextMeshProUGUI>().text = (crossroads ? "> " : "") + "CROSSROADS / QA";
            FireEncounterButton.GetComponentInChildren<TextMeshProUGUI>().text = (fire ? "> " : "") + "FIRE / QA";
            WaterEncounterButton.GetComponentInChildren<TextMeshProUGUI>().text = (water ? "> " : "") + "WATER / QA";
            WindEncounterButton.GetComponentInChildren<TextMeshProUGUI>().text = (wind ? "> " : "") + "WIND / QA";
            LightEncounterButton.GetComponentInChildren<TextMeshProUGUI>().text = (light ? "> " : "") + "LIGHT / QA";
            DarkEncounterButton.GetComponentInChildren<TextMeshProUGUI>().text = (dark ? "> " : "") + "DARK / QA";
            // Compares the sorted id sets, so the same units in a new order keep their existing
            // buttons. A duplicate id in Choices makes the dictionary Add below throw.
            var offered = offer.Choices.Select(choice => choice.OwnedUnitId.Value).ToArray();
            if (!choices.Keys.OrderBy(value => value, StringComparer.Ordinal).SequenceEqual(offered.OrderBy(value => value, StringComparer.Ordinal)))
            {
                // Listeners are removed and the object is hidden first because Destroy during play
                // mode only takes effect later in the frame.
                foreach (var button in choices.Values) { button.onClick.RemoveAllListeners(); button.gameObject.SetActive(false); Destroy(button.gameObject); }
                choices.Clear();
                foreach (var unit in offer.Choices)
                {
                    var id = unit.OwnedUnitId;
                    var button = MakeButton(content, "Owned QA Choose " + id.Value, unit.DisplayName + " / LV " + unit.Level.ToString() + " / " + unit.Ascension + "\n" + unit.Family + " / " + unit.Element + " / " + id.Value,
                        () => { Choose(id); });
                    var element = button.gameObject.AddComponent<LayoutElement>(); element.preferredHeight = 64f; element.minHeight = 48f;
                    choices.Add(id.Value, button);
                }
            }
            // Runs even when buttons are reused, so changed level, ascension or names still reach
            // the labels.
            foreach (var unit in offer.Choices)
                choices[unit.OwnedUnitId.Value].GetComponentInChildren<TextMeshProUGUI>().text = unit.DisplayName + " / LV " + unit.Level.ToString() + " / " + unit.Ascension + "\n" + unit.Family + " / " + unit.Element + " / " + unit.OwnedUnitId.Value;
            RenderSelection();
        }
        /// <summary>
        /// Ignores the current key. Otherwise it only stores the new key and notifies; the title
        /// and tab markers change only when ShowPreview receives a new offer.
        /// </summary>
        private void ChooseEncounter(string key)
        {
            if (!CanInteract || key == SelectedEncounterKey) return;
            SelectedEncounterKey = key;
            changed(this);
        }
        /// <summary>
        /// With selection [A,B,C,D,E] and editingSlot 1, choosing D (source 3) gives [A,D,C,B,E]. A
        /// unit not yet selected (source -1) replaces B outright. Choosing the unit already in the
        /// edited slot returns without notifying.
        /// </summary>
        private void Choose(OwnedUnitId id)
        {
            if (!CanInteract) return;
            int source = Array.IndexOf(selection, id);
            if (source == editingSlot) return;
            var previous = selection[editingSlot]; selection[editingSlot] = id;
            if (source >= 0) selection[source] = previous;
            changed(this);
        }
        /// <summary>
        /// Slot labels come from Choices. The readout takes stats from Units and Ascension from
        /// Choices, so both lists must hold each selected id exactly once for Single to succeed.
        /// </summary>
        private void RenderSelection()
        {
            for (int slot = 0; slot < 5; slot++)
            {
                var chosen = preview.Choices.Single(value => value.OwnedUnitId == selection[slot]);
                slots[slot].GetComponentInChildren<TextMeshProUGUI>().text = (editingSlot == slot ? "> " : "") + (slot + 1).ToString() + " / " + chosen.DisplayName;
            }
            var selected = preview.Units.Single(unit => unit.OwnedUnitId == selection[editingSlot]);
            var ability = preview.Choices.Single(choice => choice.OwnedUnitId == selected.OwnedUnitId);
            // Each ability is described through StageTeamReadoutText with the "en" language key,
            // one per line.
            detail.text = selected.DisplayName + " / " + selected.OwnedUnitId.Value + "\nLV " + selected.Level + " / " + ability.Ascension + " / " + selected.Family + " / " + selected.Element + " / " + selected.NativeStars + " STAR\nHP " + selected.MaxHP + "  MP " + selected.MaxMP + "  ATK " + selected.PhysicalAttack + "  MAG " + selected.MagicAttack + "\nDEF " + selected.PhysicalDefense + "  MDEF " + selected.MagicDefense + "  AGI " + selected.AGI + "  MOVE " + selected.Movement + "\n" + string.Join("\n", selected.Abilities.Select(item => StageTeamReadoutText.DescribeAbility(item, "en")));
        }
        /// <summary>
        /// Null becomes an empty string; calls after disposal are ignored.
        /// </summary>
        public void SetFeedback(string message) { if (!disposed) feedback.text = message ?? string.Empty; }
        /// <summary>
        /// Stores the flag even after disposal and greys out all buttons. Choice buttons created by
        /// a later rebuild in ShowPreview keep their default state, but Choose still checks
        /// CanInteract.
        /// </summary>
        public void SetInputAvailable(bool available)
        {
            inputAvailable = available;
            if (disposed) return;
            foreach (var button in slots.Concat(choices.Values)) button.interactable = available;
            ConfirmButton.interactable = CancelButton.interactable = available;
            PilotEncounterButton.interactable = CrossroadsEncounterButton.interactable = available;
            FireEncounterButton.interactable = WaterEncounterButton.interactable = available;
            WindEncounterButton.interactable = LightEncounterButton.interactable = DarkEncounterButton.interactable = available;
        }
        /// <summary>
        /// Converts the pixel safe area into anchor fractions of the screen. For a 1000 by 500
        /// screen with a safe area of x 50 to 950 and y 0 to 480, anchorMin is (0.05, 0) and
        /// anchorMax is (0.95, 0.96). An empty or inverted area falls back to the full screen, and
        /// the Max with 1 avoids dividing by zero.
        /// </summary>
        public void ApplyLayout()
        {
            if (disposed || Root == null) return;
            float width = Mathf.Max(1f, (float)Screen.width), height = Mathf.Max(1f, (float)Screen.height);
            var area = Screen.safeArea;
            float left = Mathf.Clamp(area.xMin, 0f, width), right = Mathf.Clamp(area.xMax, 0f, width), bottom = Mathf.Clamp(area.yMin, 0f, height), top = Mathf.Clamp(area.yMax, 0f, height);
            if (right <= left || top <= bottom) { left = bottom = 0f; right = width; top = height; }
            safe.anchorMin = new Vector2(left / width, bottom / height);
            safe.anchorMax = new Vector2(right / width, top / height);
            safe.offsetMin = safe.offsetMax = Vector2.zero;
            // Forces the layout groups to size their children now rather than at the next canvas
            // update.
            LayoutRebuilder.ForceRebuildLayoutImmediate(safe);
        }
        /// <summary>
        /// Rich text is off so offer strings are shown literally; auto-sizing shrinks from the
        /// given size down to 11.
        /// </summary>
        private static TextMeshProUGUI Text(Transform parent, string name, string value, int font, int height)
        {
            var label = FantasyUiTheme.CreateText(parent, name, value, font, FantasyUiTheme.Ivory, TextAlignmentOptions.TopLeft);
            label.richText = false; label.enableAutoSizing = true; label.fontSizeMin = 11f; label.fontSizeMax = font;
            label.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
            return label;
        }
        /// <summary>
        /// Builds an outlined, auto-navigating button whose centred label auto-sizes between 11 and
        /// 16; callback is invoked on every click with no guard of its own.
        /// </summary>
        private static Button MakeButton(Transform parent, string name, string text, Action callback)
        {
            var rect = FantasyUiTheme.CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var image = FantasyUiTheme.AddPanel(rect, FantasyUiTheme.DeepBlue);
            FantasyUiTheme.AddOutline(image, FantasyUiTheme.GoldDark, 2f);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Automatic };
            var label = FantasyUiTheme.CreateText(rect, "Label", text, 16f, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            label.richText = false; label.enableAutoSizing = true; label.fontSizeMin = 11f; label.fontSizeMax = 16f;
            button.onClick.AddListener(() => callback());
            return button;
        }
        /// <summary>
        /// Outside play mode Object.Destroy is not allowed, so edit-mode teardown uses
        /// DestroyImmediate.
        /// </summary>
        private static void Destroy(GameObject value) { if (Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value); }
        /// <summary>
        /// Idempotent. disposed is set first, so CanInteract turns false at once. Each member is
        /// null-checked because the constructor's catch can call this on a partly built panel.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return; disposed = true;
            foreach (var button in slots.Concat(choices.Values)) if (button != null) button.onClick.RemoveAllListeners();
            if (PilotEncounterButton != null) PilotEncounterButton.onClick.RemoveAllListeners();
            if (CrossroadsEncounterButton != null) CrossroadsEncounterButton.onClick.RemoveAllListeners();
            if (FireEncounterButton != null) FireEncounterButton.onClick.RemoveAllListeners();
            if (WaterEncounterButton != null) WaterEncounterButton.onClick.RemoveAllListeners();
            if (WindEncounterButton != null) WindEncounterButton.onClick.RemoveAllListeners();
            if (LightEncounterButton != null) LightEncounterButton.onClick.RemoveAllListeners();
            if (DarkEncounterButton != null) DarkEncounterButton.onClick.RemoveAllListeners();
            if (ConfirmButton != null) ConfirmButton.onClick.RemoveAllListeners();
            if (CancelButton != null) CancelButton.onClick.RemoveAllListeners();
            // An empty selection makes SelectedOwnedUnitIds return an empty list after disposal
            // instead of failing on null.
            changed = confirm = cancel = null; preview = null; selection = Array.Empty<OwnedUnitId>(); choices.Clear();
            // Hiding first removes the panel from view at once, since Destroy in play mode is
            // deferred.
            if (Root != null) { Root.gameObject.SetActive(false); Destroy(Root.gameObject); }
        }
    }
}
