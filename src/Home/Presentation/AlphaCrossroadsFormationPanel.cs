/*
 * Builds and drives a full-screen Unity UI panel for editing a five-slot formation. It has a row
 * of slot buttons, a scrolling roster of unit buttons, and paging, save, reload, retry and back
 * buttons whose actions come from the caller. A local draft of unit ids is seeded from a snapshot
 * through Show or UseDraft, edited by selecting a slot and then picking a unit, and read back
 * through Capture. SetRoster rebuilds the unit buttons for each page and caches the display names
 * that slot labels use. SetControls sets the editable flag that every edit handler checks, and
 * RenderSlots refreshes labels and button availability after each change.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation;

internal sealed class AlphaCrossroadsFormationPanel : IDisposable
{
    private readonly RectTransform root;
    private readonly RectTransform choices;
    private readonly TextMeshProUGUI status;
    /// <summary>
    /// Fixed at five slots; slot indices coming from a snapshot or a draft index straight into this
    /// array and the draft array, so they must lie in 0 to 4.
    /// </summary>
    private readonly FantasyNavigationButton[] slots = new FantasyNavigationButton[5];
    private readonly FantasyNavigationButton clear;
    private readonly FantasyNavigationButton first;
    private readonly FantasyNavigationButton next;
    private readonly FantasyNavigationButton reload;
    private readonly FantasyNavigationButton save;
    private readonly FantasyNavigationButton retry;
    private readonly FantasyNavigationButton back;
    /// <summary>
    /// One optional unit id per slot, parallel to slots, where null means empty; Pick keeps each
    /// unit id in at most one slot.
    /// </summary>
    private readonly Guid?[] draft = new Guid?[5];
    /// <summary>
    /// Names accumulate across roster pages, so a slot filled from an earlier page still shows its
    /// name; only Reset clears them.
    /// </summary>
    private readonly Dictionary<Guid, string> unitNames = new();
    private readonly List<FantasyNavigationButton> unitButtons = new();
    /// <summary>
    /// The last snapshot applied. CanSave compares the draft against its selection, and Show uses
    /// its reference identity to decide whether to reseed the draft.
    /// </summary>
    private AlphaFormationSnapshot shown;
    /// <summary>
    /// Index of the slot that picks and clears act on; it starts at slot 0.
    /// </summary>
    private int selected;
    private bool canEdit;
    private FantasyNavigationButton worldEnter;
    private Action worldEnterAction;
    private bool worldPlayable;
    private bool hasPreviousPage;
    private bool hasNextPage;
    /// <summary>
    /// Kept so SetRosterStatus can fall back to it when a roster message is empty.
    /// </summary>
    private string formationStatus = "";
    private Func<string, int, string> unitNameResolver;
    private Func<string, int, long, string> unitDetailsResolver;

    internal void SetUnitNameResolver(Func<string, int, string> resolver) => unitNameResolver = resolver;
    internal void SetUnitDetailsResolver(Func<string, int, long, string> resolver) => unitDetailsResolver = resolver;

    internal AlphaCrossroadsFormationPanel(
        RectTransform canvas, Action firstPage, Action nextPage, Action reread,
        Action saveDraft, Action replay, Action close)
    {
        // The root starts inactive, so IsOpen is false and every edit handler ignores clicks until
        // SetVisible(true).
        root = Rect(canvas, "Alpha Crossroads Formation", 0f, 0f, 1f, 1f);
        root.gameObject.SetActive(false);
        // If any build step throws, Dispose destroys the partly built hierarchy before the
        // exception is rethrown.
        try
        {
            FantasyUiTheme.AddPanel(root, FantasyUiTheme.Midnight).raycastTarget = true;
            Text(root, "Alpha Formation Title", "Formação • Crossroads", 28, .04f, .89f, .96f, .99f);
            for (int i = 0; i < slots.Length; i++)
            {
                // Copying i gives each lambda its own slot index instead of the shared loop
                // variable. Each slot is .18 wide at a .19 step, so slot 0 spans .03 to .21 and
                // slot 4 spans .79 to .97.
                int slot = i; float left = .03f + i * .19f;
                slots[i] = Button(root, "Alpha Formation Slot " + (slot + 1), "Vaga " + (slot + 1),
                    left, .75f, left + .18f, .88f, () => Select(slot));
            }
            status = Text(root, "Alpha Formation Status", "", 18, .04f, .64f, .96f, .74f);
            var scrollRegion = Rect(root, "Alpha Formation Roster", .04f, .27f, .96f, .63f);
            FantasyUiTheme.AddPanel(scrollRegion, FantasyUiTheme.DeepBlue).raycastTarget = true;
            var scroll = scrollRegion.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            var viewport = Rect(scrollRegion, "Alpha Formation Roster Viewport", .02f, .02f, .98f, .98f);
            viewport.gameObject.AddComponent<RectMask2D>();
            // The content is anchored to the viewport's top edge with a top pivot, so the
            // ContentSizeFitter below grows it downward to the stacked buttons' preferred height,
            // which the ScrollRect then scrolls vertically.
            choices = Rect(viewport, "Alpha Formation Roster Choices", 0f, 1f, 1f, 1f);
            choices.pivot = new Vector2(.5f, 1f);
            var layout = choices.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4; layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            choices.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = viewport; scroll.content = choices;
            clear = Button(root, "Alpha Formation Clear", "Esvaziar vaga", .04f, .14f, .32f, .26f, ClearSlot);
            first = Button(root, "Alpha Formation First Page", "Início", .35f, .14f, .63f, .26f, firstPage);
            next = Button(root, "Alpha Formation Next Page", "Próxima página", .66f, .14f, .96f, .26f, nextPage);
            back = Button(root, "Alpha Formation Back", "Voltar", .04f, .01f, .26f, .13f, close);
            reload = Button(root, "Alpha Formation Reload", "Recarregar", .28f, .01f, .50f, .13f, reread);
            save = Button(root, "Alpha Formation Save", "Salvar", .52f, .01f, .74f, .13f, saveDraft);
            retry = Button(root, "Alpha Formation Retry", "Repetir envio", .76f, .01f, .98f, .13f, replay);
            // The first render shows all five slots as empty, with slot 1 marked as selected.
            RenderSlots();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Switches the panel to its world layout. It retitles the panel with the uppercased element,
    /// moves back to the top-left corner, compacts the bottom row and creates the enter button
    /// once. The title lookup depends on the "&lt;name&gt; Region/&lt;name&gt;" path that Text
    /// builds.
    /// </summary>
    internal void SetWorldEntry(string element, bool playable, Action enter)
    {
        worldPlayable = playable;
        var titleText = root.Find("Alpha Formation Title Region/Alpha Formation Title").GetComponent<TMP_Text>();
        titleText.text = "FORMAÇÃO · " + element.ToUpperInvariant();
        RectTransform titleBox = (RectTransform)titleText.transform.parent;
        titleBox.anchorMin = new Vector2(.23f, .90f); titleBox.anchorMax = new Vector2(.96f, .98f);
        titleBox.offsetMin = titleBox.offsetMax = Vector2.zero;
        RectTransform backRect = (RectTransform)back.transform;
        backRect.anchorMin = new Vector2(.035f, .90f); backRect.anchorMax = new Vector2(.18f, .975f);
        backRect.offsetMin = backRect.offsetMax = Vector2.zero;
        ButtonLabel(back).text = "VOLTAR";
        back.SetCompact(true); reload.SetCompact(true); save.SetCompact(true); retry.SetCompact(true);
        worldEnterAction = enter;
        // The lambda reads worldEnterAction at click time, so a later call replaces the action
        // without creating a second button.
        if (worldEnter == null)
            worldEnter = Button(root, "World confirm entry", "ENTRAR", .75f, .015f, .965f, .115f,
                () => worldEnterAction());
        worldEnter.SetCompact(true);
        RectTransform saveRect = (RectTransform)save.transform;
        saveRect.anchorMin = new Vector2(.51f, .015f); saveRect.anchorMax = new Vector2(.72f, .115f);
        saveRect.offsetMin = saveRect.offsetMax = Vector2.zero;
        RectTransform retryRect = (RectTransform)retry.transform;
        retryRect.anchorMin = new Vector2(.27f, .015f); retryRect.anchorMax = new Vector2(.49f, .115f);
        retryRect.offsetMin = retryRect.offsetMax = Vector2.zero;
        RectTransform reloadRect = (RectTransform)reload.transform;
        reloadRect.anchorMin = new Vector2(.035f, .015f); reloadRect.anchorMax = new Vector2(.25f, .115f);
        reloadRect.offsetMin = reloadRect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Replaces the draft without touching the shown snapshot, so CanSave still compares the new
    /// draft with the last snapshot.
    /// </summary>
    internal void UseDraft(IReadOnlyList<AlphaFormationSlot> selection)
    {
        Array.Clear(draft, 0, draft.Length);
        foreach (var slot in selection) draft[slot.SlotIndex] = slot.UnitInstanceId;
        RenderSlots();
    }

    internal bool IsOpen => root != null && root.gameObject.activeInHierarchy;
    internal void SetVisible(bool visible) => root.gameObject.SetActive(visible);
    internal void SetStatus(string message) { formationStatus = message; status.text = message; }
    /// <summary>
    /// Shows a roster message without overwriting formationStatus, so an empty message restores the
    /// formation text.
    /// </summary>
    internal void SetRosterStatus(string message)
    { status.text = string.IsNullOrEmpty(message) ? formationStatus : message; }

    internal void Show(AlphaFormationSnapshot snapshot, bool reread)
    {
        // Passing the same snapshot instance without reread keeps the edits in progress; a new
        // instance or reread discards them.
        if (reread || !ReferenceEquals(shown, snapshot))
        {
            shown = snapshot;
            Array.Clear(draft, 0, draft.Length);
            foreach (var slot in snapshot.Selection) draft[slot.SlotIndex] = slot.UnitInstanceId;
        }
        RenderSlots();
    }

    /// <summary>
    /// Lists filled slots in slot order and skips empty ones; for example, a draft of [A, empty, B,
    /// empty, empty] gives (0, A) and (2, B).
    /// </summary>
    internal IReadOnlyList<AlphaFormationSlot> Capture()
    {
        var result = new List<AlphaFormationSlot>(slots.Length);
        for (int i = 0; i < draft.Length; i++)
            if (draft[i] is Guid unit) result.Add(new AlphaFormationSlot(i, unit));
        return result;
    }

    /// <summary>
    /// Object.Destroy takes effect only at the end of the frame, so old buttons are also stripped
    /// of listeners and deactivated at once to keep them out of the layout and from receiving
    /// clicks.
    /// </summary>
    internal void SetRoster(IReadOnlyList<AlphaGoogleQaUnit> units, bool hasPrevious, bool hasNext)
    {
        hasPreviousPage = hasPrevious; hasNextPage = hasNext;
        foreach (var old in unitButtons)
        {
            old.Button.onClick.RemoveAllListeners(); old.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(old.gameObject);
        }
        unitButtons.Clear();
        foreach (var unit in units)
        {
            var unitId = unit.InstanceId;
            string resolved = unitNameResolver?.Invoke(unit.DefinitionId, unit.DefinitionRevision);
            if (resolved == null) resolved = unit.DefinitionId ?? "";
            // Line breaks become spaces so the name stays on one line. The "N" format has 32 hex
            // characters, so Substring(24) appends the last 8 as a short suffix to tell duplicate
            // names apart.
            string name = resolved.Replace('\n', ' ').Replace('\r', ' ') + " · "
                + unitId.ToString("N").Substring(24);
            unitNames[unitId] = name;
            string details = unitDetailsResolver?.Invoke(unit.DefinitionId, unit.DefinitionRevision, unit.Xp);
            string entryLabel = string.IsNullOrEmpty(details) ? name : name + "\n" + details;
            var button = Button(choices, "Alpha Formation Unit " + unitId.ToString("D"), entryLabel,
                0f, 0f, 1f, 1f, () => Pick(unitId));
            // A label with details has a second line, so it gets 72 units of height instead of 48.
            button.gameObject.AddComponent<LayoutElement>().preferredHeight = string.IsNullOrEmpty(details) ? 48 : 72;
            unitButtons.Add(button);
        }
        // Once a snapshot is shown, the slot labels are redrawn so names cached from this page
        // replace raw ids.
        if (shown != null) RenderSlots();
    }

    internal void SetControls(bool busy, AlphaCrossroadsFormation formation)
    {
        // Editing is allowed only when the panel is not busy, no reload is required and no save is
        // pending. Entering the world additionally needs all five slots filled and playable
        // content.
        canEdit = !busy && !formation.RequiresReload && formation.Pending == null;
        if (worldEnter != null)
            worldEnter.SetAvailable(canEdit && worldPlayable && Capture().Count == 5,
                worldPlayable ? "" : "Conteúdo em preparação");
        foreach (var button in slots) button.SetAvailable(canEdit, "");
        foreach (var button in unitButtons) button.SetAvailable(canEdit, "");
        clear.SetAvailable(canEdit && draft[selected] != null, "");
        save.SetAvailable(CanSave(), "");
        // Paging, reload, retry and back depend only on busy and the formation state, not on
        // canEdit, so they still work while a save is pending.
        first.SetAvailable(!busy && hasPreviousPage, "");
        next.SetAvailable(!busy && hasNextPage, "");
        reload.SetAvailable(!busy, "");
        retry.SetAvailable(!busy && formation.CanRetryPending, "");
        back.SetAvailable(!busy, "");
    }

    private void Select(int slot)
    {
        if (!canEdit || !IsOpen) return;
        selected = slot;
        RenderSlots();
    }

    private void Pick(Guid unit)
    {
        if (!canEdit || !IsOpen) return;
        // If the unit already sits in another slot, that slot receives the selected slot's
        // previous occupant, possibly empty, so the two swap. With draft [A, B], slot 0 selected
        // and B picked, the duplicate is 1, giving [B, A].
        int duplicate = Array.IndexOf(draft, unit);
        if (duplicate == selected) return;
        if (duplicate >= 0) draft[duplicate] = draft[selected];
        draft[selected] = unit;
        DraftChanged();
    }

    private void ClearSlot()
    {
        if (!canEdit || !IsOpen) return;
        draft[selected] = null;
        DraftChanged();
    }

    private void DraftChanged()
    {
        RenderSlots();
        // "Confirmed" appears whenever the draft has units but cannot be saved, for example
        // because it equals the shown selection.
        SetStatus(CanSave() ? "Alterações ainda não salvas." :
            Array.Exists(draft, id => id != null) ? "Formação confirmada."
            : "Selecione pelo menos uma unidade para salvar.");
    }

    /// <summary>
    /// True only when editing is allowed, a snapshot exists, at least one slot is filled and the
    /// selection differs from the shown one.
    /// </summary>
    private bool CanSave()
    {
        if (!canEdit || shown == null) return false;
        var selection = Capture();
        return selection.Count > 0 && !AlphaFormationSnapshot.SameSelection(shown.Selection, selection);
    }

    private void RenderSlots()
    {
        // This repeats SetControls' rule for the enter button so it updates after every draft edit
        // as well.
        if (worldEnter != null)
            worldEnter.SetAvailable(canEdit && worldPlayable && Capture().Count == 5,
                worldPlayable ? "" : "Conteúdo em preparação");
        for (int i = 0; i < slots.Length; i++)
        {
            string value = "Vazia";
            // A unit with no cached name, such as one never listed on a loaded page, is shown by
            // its full id instead.
            if (draft[i] is Guid unitId && !unitNames.TryGetValue(unitId, out value)) value = unitId.ToString("D");
            // Produces labels such as "▸ Vaga 1 · Vazia" for the selected empty first slot.
            ButtonLabel(slots[i]).text = (i == selected ? "▸ " : "") + "Vaga " + (i + 1) + " · " + value;
        }
        clear.SetAvailable(canEdit && draft[selected] != null, "");
        save.SetAvailable(CanSave(), "");
    }

    /// <summary>
    /// Anchors are fractions of the parent and the offsets are zero, so the rect stretches exactly
    /// over that fraction of its parent.
    /// </summary>
    private static RectTransform Rect(Transform parent, string name, float left, float bottom, float right, float top)
        => FantasyUiTheme.CreateRect(parent, name, new Vector2(left, bottom), new Vector2(right, top), Vector2.zero, Vector2.zero);

    /// <summary>
    /// The text sits inside a "&lt;name&gt; Region" rect; SetWorldEntry finds the title through
    /// this path.
    /// </summary>
    private static TextMeshProUGUI Text(Transform parent, string name, string content, int size, float left, float bottom, float right, float top)
        => FantasyUiTheme.CreateText(Rect(parent, name + " Region", left, bottom, right, top), name, content, size,
            FantasyUiTheme.Ivory, TextAlignmentOptions.Center);

    private static FantasyNavigationButton Button(Transform parent, string name, string label, float left, float bottom, float right, float top, Action click)
    {
        var button = FantasyNavigationButton.Create(parent, name, label, "", click);
        RectTransform rect = (RectTransform)button.transform;
        rect.anchorMin = new Vector2(left, bottom); rect.anchorMax = new Vector2(right, top);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        // Automatic navigation lets keyboard and gamepad focus move between the buttons by their
        // position.
        button.Button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Automatic };
        // Default contract: every runtime label is pure text. A stray
        // markup character must never reformat or disappear from the control.
        ButtonLabel(button).richText = false;
        return button;
    }

    /// <summary>
    /// Expects the button to have a direct child named "Label" that carries the text component.
    /// </summary>
    private static TextMeshProUGUI ButtonLabel(FantasyNavigationButton button)
        => button.transform.Find("Label").GetComponent<TextMeshProUGUI>();

    /// <summary>
    /// shown is cleared first, so SetRoster skips its own render; the final RenderSlots then shows
    /// five empty slots with slot 1 selected. World entry settings and visibility are left as they
    /// are.
    /// </summary>
    internal void Reset()
    {
        shown = null; selected = 0; canEdit = false; Array.Clear(draft, 0, draft.Length);
        unitNames.Clear(); SetRoster(Array.Empty<AlphaGoogleQaUnit>(), false, false); RenderSlots();
        SetStatus("");
    }

    public void Dispose()
    {
        if (root == null) return;
        root.gameObject.SetActive(false);
        // Includes inactive children and removes their listeners before the deferred destroy, so
        // no click can reach the caller's callbacks for the rest of the frame.
        foreach (var button in root.GetComponentsInChildren<Button>(true)) button.onClick.RemoveAllListeners();
        UnityEngine.Object.Destroy(root.gameObject);
    }
}
