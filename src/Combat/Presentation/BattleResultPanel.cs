/*
 * Builds and drives the end-of-battle overlay: a dark panel with an outcome title, a scrolling
 * text summary of surviving and defeated units, and buttons for restart, return home, retry save
 * and next activity. Build must run once first; it creates the hierarchy under the given parent,
 * hooks the click callbacks and leaves the panel hidden. RefreshSettlement, or Refresh without
 * settlement data, shows the panel only for a completed snapshot and picks which buttons are
 * visible and clickable from the lock flag, the pending and prepared routes and the settlement
 * status. RefitLayout then positions everything in screen pixels divided by the visual scale, and
 * skips the work when its cached inputs are unchanged. Dispose detaches the listeners and drops
 * every reference.
 */
namespace IxlaLix.Tactics.Combat.Presentation;

using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Bootstrap;
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Holds the created UI objects only by reference; Dispose clears the references but does not
/// destroy the GameObjects.
/// </summary>
internal sealed class BattleResultPanel : IDisposable
{
    private RectTransform root;
    private TextMeshProUGUI outcomeLabel;
    private TextMeshProUGUI summaryLabel;
    private ScrollRect summaryScroll;
    private GreyboxTurnButton restartButton;
    private TextMeshProUGUI restartLabel;
    private GreyboxTurnButton returnHomeButton;
    private TextMeshProUGUI returnHomeLabel;
    private UnityAction restartAction;
    private UnityAction returnHomeAction;
    private GreyboxTurnButton retryButton;
    private GreyboxTurnButton nextButton;
    private TextMeshProUGUI nextLabel;
    private UnityAction retryAction;
    private UnityAction nextAction;
    /// <summary>
    /// Records whether click handlers are registered, so SetListenersEnabled never adds or removes
    /// a handler twice.
    /// </summary>
    private bool listenersAttached;
    /// <summary>
    /// True only when a return-home callback was supplied; the home button is still created but
    /// never becomes interactable without one.
    /// </summary>
    private bool returnHomeConfigured;
    /// <summary>
    /// Pixels per canvas unit. RefitLayout works in pixels and divides by this value to get canvas
    /// units.
    /// </summary>
    private float visualScale = 1f;
    /// <summary>
    /// These fitted values cache the last inputs to RefitLayout. The -1 and null start values make
    /// the first call always lay out.
    /// </summary>
    private float fittedScale = -1f;
    private Vector2 fittedSize;
    private int fittedRows = -1;
    private string fittedRestart;
    private string fittedHome;
    private string fittedNext;

    internal RectTransform Root => root;

    /// <summary>
    /// Passes no retry or next callbacks, so those buttons never receive listeners.
    /// </summary>
    internal void Build(Transform parent, UnityAction restart, UnityAction returnHome)
    {
        Build(parent, restart, returnHome, null, null);
    }

    internal void Build(
        Transform parent,
        UnityAction restart,
        UnityAction returnHome,
        UnityAction retry,
        UnityAction next)
    {
        // Only parent and restart are required; returnHome, retry and next may be null.
        if (parent == null)
        {
            throw new ArgumentNullException(nameof(parent));
        }

        if (restart == null)
        {
            throw new ArgumentNullException(nameof(restart));
        }

        if (root != null)
        {
            throw new InvalidOperationException("Battle result panel was built twice.");
        }

        root = CreatePanel(
            "Battle Result",
            parent,
            new Color(0.035f, 0.025f, 0.075f, 0.98f));
        Outline outline = root.gameObject.AddComponent<Outline>();
        outline.effectColor = new Color(0.72f, 0.59f, 0.30f);
        outline.effectDistance = new Vector2(1f, -1f);
        outcomeLabel = CreateLabel(root, 40f, TextAlignmentOptions.Center);
        outcomeLabel.color = new Color(0.88f, 0.75f, 0.44f);
        outcomeLabel.fontSizeMin = 20f;
        // These normalized anchors are only a starting layout; RefitLayout replaces them with
        // absolute pixel placements once the root has a real size.
        SetNormalizedRect(
            outcomeLabel.rectTransform,
            new Vector2(0.05f, 0.82f),
            new Vector2(0.95f, 0.98f),
            4f);

        RectTransform viewport = CreatePanel(
            "Result Summary Viewport",
            root,
            new Color(0.055f, 0.045f, 0.095f, 0.98f));
        SetNormalizedRect(
            viewport,
            new Vector2(0.05f, 0.32f),
            new Vector2(0.95f, 0.80f),
            4f);
        summaryLabel = CreateScrollableSummary(viewport, out summaryScroll);
        restartAction = restart;
        returnHomeAction = returnHome;
        restartButton = CreateButton(
            "Restart Battle",
            root,
            new Vector2(0.06f, 0.055f),
            new Vector2(0.58f, 0.27f),
            new Color(0.30f, 0.22f, 0.08f),
            out restartLabel);
        // The home button is created even without a callback, so RefitLayout and
        // SetListenersEnabled can rely on it being present.
        returnHomeConfigured = returnHome != null;
        returnHomeButton = CreateButton(
            "Return Home",
            root,
            new Vector2(0.62f, 0.055f),
            new Vector2(0.94f, 0.27f),
            new Color(0.12f, 0.09f, 0.19f),
            out returnHomeLabel);
        retryAction = retry;
        nextAction = next;
        // Retry occupies the same area as the restart and home pair. RefreshSettlement hides that
        // pair whenever retry is shown. The created label is discarded, and the text is set by
        // finding the child label.
        retryButton = CreateButton("Retry Settlement", root, new Vector2(0.06f, 0.055f), new Vector2(0.94f, 0.28f), new Color(0.30f, 0.19f, 0.08f), out _);
        retryButton.GetComponentInChildren<TextMeshProUGUI>(true).text = "RETRY SAVE";
        nextButton = CreateButton("Next Activity", root, new Vector2(0.06f, 0.04f), new Vector2(0.94f, 0.145f), new Color(0.30f, 0.22f, 0.08f), out nextLabel);
        // Retry and next stay hidden until a settlement refresh chooses to show them.
        retryButton.gameObject.SetActive(false); nextButton.gameObject.SetActive(false);
        SetListenersEnabled(true);
        root.gameObject.SetActive(false);
    }

    /// <summary>
    /// Takes the non-settlement path, which leaves the retry and next buttons as they were: hidden
    /// from Build unless an earlier settlement refresh changed them.
    /// </summary>
    internal void Refresh(
        BattleHudSnapshot snapshot,
        bool locked,
        BattleResultNavigationRoute pendingRoute)
    {
        RefreshSettlement(snapshot, locked, pendingRoute, false, null, false, BattleResultNavigationRoute.None);
    }

    internal void RefreshSettlement(
        BattleHudSnapshot snapshot, bool locked, BattleResultNavigationRoute pendingRoute,
        bool usesSettlement = false, M6SettlementStatus settlement = null, bool hasNext = false,
        BattleResultNavigationRoute preparedRoute = BattleResultNavigationRoute.None)
    {
        // A null snapshot throws even before Build. An unbuilt panel returns quietly.
        if (snapshot == null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        if (root == null)
        {
            return;
        }

        // An unfinished battle hides the panel rather than showing a partial result.
        if (!snapshot.IsCompleted)
        {
            root.gameObject.SetActive(false);
            return;
        }

        if (snapshot.WinningTeam == null)
        {
            throw new InvalidOperationException(
                "A completed battle HUD snapshot requires an authoritative winner.");
        }

        root.gameObject.SetActive(true);
        // Any winner other than the player team shows DEFEAT.
        outcomeLabel.text = snapshot.WinningTeam == CombatTeam.Player ? "VICTORY" : "DEFEAT";
        string summaryText = BuildSummary(snapshot);
        if (usesSettlement) summaryText += "\n\n" + SettlementSummary(settlement);
        SetSummary(summaryText);
        // Navigation buttons are clickable only when input is not locked and no route is already
        // in progress.
        bool settlementReady = !locked && pendingRoute == BattleResultNavigationRoute.None;
        if (usesSettlement)
        {
            // A null settlement counts as neither retryable nor navigable, so retry stays hidden
            // and every navigation button is disabled. When CanRetry is true, only the retry
            // button is shown.
            bool retryable = settlement?.CanRetry ?? false;
            settlementReady &= settlement?.CanNavigate ?? false;
            retryButton.gameObject.SetActive(retryable);
            retryButton.interactable = !locked && pendingRoute == BattleResultNavigationRoute.None && retryable;
            restartButton.gameObject.SetActive(!retryable);
            returnHomeButton.gameObject.SetActive(!retryable);
            // Next appears when there is a following activity, or when the next-activity route is
            // already prepared.
            nextButton.gameObject.SetActive(!retryable && (hasNext || preparedRoute == BattleResultNavigationRoute.NextActivity));
            // Once a route is prepared, only its matching button stays clickable. For example,
            // with preparedRoute Restart, restart can still be pressed while next and home are
            // disabled. Home is clickable only when no route is prepared.
            nextButton.interactable = settlementReady && (preparedRoute == BattleResultNavigationRoute.None || preparedRoute == BattleResultNavigationRoute.NextActivity);
            nextLabel.text = pendingRoute == BattleResultNavigationRoute.NextActivity ? "LOADING..." : "NEXT ACTIVITY";
            restartButton.interactable = settlementReady && (preparedRoute == BattleResultNavigationRoute.None || preparedRoute == BattleResultNavigationRoute.Restart);
            returnHomeButton.interactable = settlementReady && returnHomeConfigured && preparedRoute == BattleResultNavigationRoute.None;
            restartLabel.text = pendingRoute == BattleResultNavigationRoute.Restart ? "REPLAYING..." : "REPLAY BATTLE";
            returnHomeLabel.text = pendingRoute == BattleResultNavigationRoute.ReturnHome ? "RETURNING..." : "RETURN HOME";
            // Returns early so the plain-path labels below do not overwrite the settlement
            // wording.
            RefitLayout();
            return;
        }
        restartButton.interactable = settlementReady;
        returnHomeButton.interactable = settlementReady && returnHomeConfigured;
        restartLabel.text = pendingRoute == BattleResultNavigationRoute.Restart
            ? "RESTARTING..."
            : "RESTART BATTLE";
        returnHomeLabel.text = pendingRoute == BattleResultNavigationRoute.ReturnHome
            ? "RETURNING..."
            : "RETURN HOME";
        RefitLayout();
    }


    /// <summary>
    /// Rejects NaN, infinite, zero and negative scales and keeps the previous one, because every
    /// layout value is divided by this.
    /// </summary>
    internal void SetVisualScale(float pixelsPerCanvasUnit)
    {
        if (float.IsNaN(pixelsPerCanvasUnit) || float.IsInfinity(pixelsPerCanvasUnit) || pixelsPerCanvasUnit <= 0f) return;
        visualScale = pixelsPerCanvasUnit;
        RefitLayout();
    }

    private void RefitLayout()
    {
        // Does nothing before Build or after Dispose. A zero or invalid root size also skips the
        // layout and leaves the cache untouched, so a later call lays out again.
        if (root == null || summaryScroll == null) return;
        Vector2 size = root.rect.size;
        if (float.IsNaN(size.x) || float.IsNaN(size.y) || float.IsInfinity(size.x) ||
            float.IsInfinity(size.y) || size.x <= 0f || size.y <= 0f) return;
        // This is a fingerprint of which buttons are visible, not a real row count: neither gives
        // 1, next only gives 2, retry only gives 5, both give 6.
        int rows = (nextButton.gameObject.activeSelf ? 2 : 1) + (retryButton.gameObject.activeSelf ? 4 : 0);
        // Exact float comparison is used; any change in scale, size, visibility or button text
        // triggers a full relayout.
        if (fittedScale == visualScale && fittedSize == size && fittedRows == rows &&
            fittedRestart == restartLabel.text && fittedHome == returnHomeLabel.text && fittedNext == nextLabel.text) return;
        fittedScale = visualScale; fittedSize = size; fittedRows = rows; fittedRestart = restartLabel.text; fittedHome = returnHomeLabel.text; fittedNext = nextLabel.text;
        // The scroll position is saved because resizing and the forced rebuild below can move the
        // content.
        float preservedScroll = summaryScroll.verticalNormalizedPosition;
        float width = size.x * visualScale, height = size.y * visualScale;
        // Buttons are 48 px tall when the panel is at most 240 px high, otherwise 52 px.
        float actionHeight = height <= 240f ? 48f : 52f;
        // The title is 8% of the height, clamped to 28–36 px: height 400 gives 32, 200 gives 28,
        // 600 gives 36.
        float titleHeight = Mathf.Clamp(height * 0.08f, 28f, 36f);
        // When next is shown without retry, the restart and home pair sits on a second row above
        // next.
        bool stack = nextButton.gameObject.activeSelf && !retryButton.gameObject.activeSelf;
        float actionBlock = stack ? actionHeight * 2f + 8f : actionHeight;
        // The summary fills the space between the buttons and the title. Example: height 400,
        // stacked 52 px buttons give actionBlock 112, summaryBottom 128 and summaryTop 352, so the
        // viewport is 224 px tall.
        float summaryBottom = 16f + actionBlock, summaryTop = height - 16f - titleHeight;
        Place(outcomeLabel.rectTransform, 8f, height - 8f - titleHeight, width - 16f, titleHeight);
        // Font sizes are divided by the scale so the title renders at 28–36 screen pixels.
        outcomeLabel.fontSizeMin = 28f / visualScale; outcomeLabel.fontSizeMax = 36f / visualScale; outcomeLabel.fontSize = titleHeight / visualScale;
        // Max(1) keeps the viewport height positive on very short panels.
        Place(summaryScroll.viewport, 8f, summaryBottom, width - 16f, Mathf.Max(1f, summaryTop - summaryBottom));
        summaryLabel.enableAutoSizing = false; summaryLabel.fontSize = 19f / visualScale;
        summaryLabel.margin = new Vector4(8f, 8f, 8f, 8f) / visualScale;
        // With stretched horizontal anchors, a negative width makes the content 24 px narrower
        // than the viewport, which leaves room for the scrollbar.
        summaryLabel.rectTransform.sizeDelta = new Vector2(-24f / visualScale, summaryLabel.rectTransform.sizeDelta.y);
        RectTransform scrollbar = (RectTransform)summaryScroll.verticalScrollbar.transform;
        scrollbar.offsetMin = new Vector2(-16f, 2f) / visualScale; scrollbar.offsetMax = new Vector2(-2f, -2f) / visualScale;
        // Each paired button takes half the width minus 24, clamped to 112–208 px: width 300 gives
        // 138, width 600 gives 208.
        float pairButtonWidth = Mathf.Min(208f, Mathf.Max(112f, (width - 24f) * 0.5f));
        float firstRow = stack ? 16f + actionHeight : 8f;
        // The pair is centred with an 8 px gap. At width 300, restart spans 8–146 and home starts
        // at 154 (150 + 4).
        Place((RectTransform)restartButton.transform, (width - pairButtonWidth * 2f - 8f) * 0.5f, firstRow, pairButtonWidth, actionHeight);
        Place((RectTransform)returnHomeButton.transform, width * 0.5f + 4f, firstRow, pairButtonWidth, actionHeight);
        float nextWidth = Mathf.Clamp(width - 16f, 112f, 208f);
        Place((RectTransform)nextButton.transform, (width - nextWidth) * 0.5f, 8f, nextWidth, actionHeight);
        // Retry shares next's slot. A settlement refresh makes next require that retry is hidden,
        // so the two are never shown together.
        Place((RectTransform)retryButton.transform, (width - nextWidth) * 0.5f, 8f, nextWidth, actionHeight);
        // Each button label fills its button with a 4 px inset and renders at 16–18 screen pixels.
        foreach (GreyboxTurnButton button in new[] { restartButton, returnHomeButton, retryButton, nextButton })
        { var label = button.GetComponentInChildren<TextMeshProUGUI>(true); SetNormalizedRect(label.rectTransform, Vector2.zero, Vector2.one, 4f / visualScale); label.fontSizeMin = 16f / visualScale; label.fontSizeMax = 18f / visualScale; label.fontSize = 18f / visualScale; }
        // The rebuild makes the content height reflect the new font size before the saved scroll
        // position is restored.
        LayoutRebuilder.ForceRebuildLayoutImmediate(summaryLabel.rectTransform);
        summaryScroll.verticalNormalizedPosition = preservedScroll;
    }

    /// <summary>
    /// Anchors and pivot are set to the parent's bottom-left corner, so left and bottom are pixel
    /// offsets from that corner, converted to canvas units.
    /// </summary>
    private void Place(RectTransform rect, float left, float bottom, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = Vector2.zero; rect.pivot = Vector2.zero;
        rect.anchoredPosition = new Vector2(left, bottom) / visualScale;
        rect.sizeDelta = new Vector2(width, height) / visualScale;
    }

    /// <summary>
    /// Is idempotent, and does nothing before Build or after Dispose. Restart is always registered
    /// because Build rejects a null restart callback.
    /// </summary>
    internal void SetListenersEnabled(bool enabled)
    {
        if (enabled == listenersAttached || restartButton == null ||
            returnHomeButton == null)
        {
            return;
        }

        if (enabled)
        {
            restartButton.onClick.AddListener(restartAction);
            if (returnHomeAction != null)
            {
                returnHomeButton.onClick.AddListener(returnHomeAction);
            }
            if (retryAction != null) retryButton.onClick.AddListener(retryAction);
            if (nextAction != null) nextButton.onClick.AddListener(nextAction);
        }
        else
        {
            restartButton.onClick.RemoveListener(restartAction);
            if (returnHomeAction != null)
            {
                returnHomeButton.onClick.RemoveListener(returnHomeAction);
            }
            if (retryAction != null) retryButton.onClick.RemoveListener(retryAction);
            if (nextAction != null) nextButton.onClick.RemoveListener(nextAction);
        }

        listenersAttached = enabled;
    }

    /// <summary>
    /// Detaches listeners first, while the button references are still set. Only references are
    /// dropped; the visual scale is kept. Because root becomes null, Build would no longer reject a
    /// second call.
    /// </summary>
    public void Dispose()
    {
        SetListenersEnabled(false);
        root = null;
        outcomeLabel = null;
        summaryLabel = null;
        summaryScroll = null;
        restartButton = null;
        restartLabel = null;
        returnHomeButton = null;
        returnHomeLabel = null;
        restartAction = null;
        returnHomeAction = null;
        retryButton = null;
        nextButton = null;
        nextLabel = null;
        retryAction = null;
        nextAction = null;
        returnHomeConfigured = false;
        fittedScale = -1f;
        fittedRows = -1;
        fittedRestart = fittedHome = fittedNext = null;
    }

    /// <summary>
    /// Identical text is ignored so repeated refreshes keep the reader's scroll position. New text
    /// jumps to the top, where 1 means top.
    /// </summary>
    private void SetSummary(string value)
    {
        if (StringComparer.Ordinal.Equals(summaryLabel.text, value))
        {
            return;
        }

        summaryLabel.text = value;
        LayoutRebuilder.ForceRebuildLayoutImmediate(summaryLabel.rectTransform);
        summaryScroll.StopMovement();
        summaryScroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// The viewport clips its children. The content is anchored across the top and grows downward
    /// to the label's preferred height. A 14 px scrollbar runs down the right edge, inset by 2 px.
    /// </summary>
    private static TextMeshProUGUI CreateScrollableSummary(
        RectTransform viewport,
        out ScrollRect scroll)
    {
        viewport.gameObject.AddComponent<RectMask2D>();
        GameObject contentObject = new GameObject(
            "Result Summary Content",
            typeof(RectTransform));
        contentObject.transform.SetParent(viewport, false);
        RectTransform content = (RectTransform)contentObject.transform;
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = Vector2.one;
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        // Leaves 24 canvas units on the right for the scrollbar; RefitLayout later rescales this.
        content.sizeDelta = new Vector2(-24f, 0f);
        TextMeshProUGUI label = contentObject.AddComponent<TextMeshProUGUI>();
        label.font = TMP_Settings.defaultFontAsset;
        label.fontSize = 19f;
        label.color = new Color(0.95f, 0.91f, 0.80f);
        label.alignment = TextAlignmentOptions.TopLeft;
        label.richText = false;
        label.raycastTarget = false;
        label.textWrappingMode = TextWrappingModes.Normal;
        label.margin = new Vector4(8f, 8f, 8f, 8f);
        ContentSizeFitter fitter = contentObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.content = content;
        scroll.viewport = viewport;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 24f;
        RectTransform scrollbar = CreatePanel(
            "Result Summary Scrollbar",
            viewport,
            new Color(0.10f, 0.075f, 0.14f));
        scrollbar.anchorMin = new Vector2(1f, 0f);
        scrollbar.anchorMax = Vector2.one;
        scrollbar.offsetMin = new Vector2(-16f, 2f);
        scrollbar.offsetMax = new Vector2(-2f, -2f);
        RectTransform handle = CreatePanel(
            "Handle",
            scrollbar,
            new Color(0.72f, 0.59f, 0.30f));
        SetNormalizedRect(handle, Vector2.zero, Vector2.one, 0f);
        Scrollbar bar = scrollbar.gameObject.AddComponent<Scrollbar>();
        bar.direction = Scrollbar.Direction.BottomToTop;
        bar.handleRect = handle;
        bar.targetGraphic = handle.GetComponent<Image>();
        bar.navigation = new Navigation { mode = Navigation.Mode.None };
        scroll.verticalScrollbar = bar;
        // AutoHide hides the scrollbar whenever the summary fits in the viewport.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        return label;
    }

    /// <summary>
    /// If the status is null or not navigable, shows its Detail text, or a saving notice when
    /// Detail is null, instead of reward lines.
    /// </summary>
    private static string SettlementSummary(M6SettlementStatus status)
    {
        if (status?.CanNavigate != true)
            return status?.Detail ?? "SAVING RESULT — rewards are not yet committed.";
        M6SettlementSummary s = status.Summary;
        var text = new System.Text.StringBuilder("SAVED REWARDS • Gold +").Append(s.GoldGranted);
        // A non-player winner shows DEFEAT; otherwise the line shows whether this was the first
        // clear.
        text.Append("\n").Append(s.WinningTeam != CombatTeam.Player ? "DEFEAT" : (s.FirstClear ? "FIRST CLEAR" : "REPEAT CLEAR"));
        foreach (IxlaLix.Tactics.Session.M6ParticipantReward p in s.Participants)
        {
            text.Append("\n").Append(string.IsNullOrWhiteSpace(p.DisplayName) ? "UNIT" : p.DisplayName)
                .Append(" • XP +").Append(p.ExperienceGranted);
            // A level gain prints previous → new. Otherwise the current level is printed unless
            // the unit is at maximum. A unit that levelled up to maximum gets both LEVEL UP and
            // MAX LEVEL.
            if (p.Level > p.PreviousLevel) text.Append(" • LEVEL UP ").Append(p.PreviousLevel).Append(" → ").Append(p.Level);
            else if (!p.IsAtMaximumLevel) text.Append(" • LEVEL ").Append(p.Level);
            if (p.IsAtMaximumLevel) text.Append(" • MAX LEVEL ").Append(p.Level);
            text.Append("\nTOTAL XP ").Append(p.PreviousTotalExperience).Append(" → ").Append(p.TotalExperience);
        }
        // Each unlocked activity id is shown by its selection title when one can be found.
        foreach (string unlocked in s.UnlockedActivityIds) text.Append("\nUNLOCKED • ").Append(ActivityTitle(unlocked));
        // An equipment line appears only for a non-empty granted id, with a generic name when the
        // display name is blank.
        if (!string.IsNullOrEmpty(s.EquipmentGrantedId))
            text.Append("\nEQUIPMENT RECEIVED • ")
                .Append(string.IsNullOrWhiteSpace(s.EquipmentDisplayName) ? "EQUIPMENT" : s.EquipmentDisplayName)
                .Append(" • UNEQUIPPED");
        return text.ToString();
    }

    /// <summary>
    /// Searches the activity selection linearly for an exact ordinal id match. It falls back to
    /// "NEXT ACTIVITY" when the lookup fails or nothing matches.
    /// </summary>
    private static string ActivityTitle(string activityId)
    {
        System.Collections.Generic.IReadOnlyList<M6ActivitySelectionEntry> selection;
        string detail;
        if (ApplicationRoot.TryGetM6ActivitySelection(out selection, out detail))
            foreach (M6ActivitySelectionEntry entry in selection)
                if (StringComparer.Ordinal.Equals(entry.Id.Value, activityId)) return entry.Title;
        return "NEXT ACTIVITY";
    }

    /// <summary>
    /// Produces two sections, SURVIVING and DEFEATED, each a comma-separated list of names.
    /// </summary>
    private static string BuildSummary(BattleHudSnapshot snapshot)
    {
        var text = new StringBuilder("SURVIVING\n");
        AppendUnits(
                text,
                snapshot.SurvivingUnitIds,
                snapshot.SurvivingDisplayNames);
        text.Append("\nDEFEATED\n");
        AppendUnits(
                text,
                snapshot.DefeatedUnitIds,
                snapshot.DefeatedDisplayNames);
        return text.ToString();
    }

    /// <summary>
    /// The count comes from ids but the text comes from names, so names needs at least as many
    /// entries as ids. An empty id list prints "None"; names ["A", "B"] print "A, B".
    /// </summary>
    private static void AppendUnits(
        StringBuilder text,
        IReadOnlyList<string> ids,
        IReadOnlyList<string> names)
    {
        if (ids.Count == 0)
        {
            text.Append("None");
            return;
        }

        for (int i = 0; i < ids.Count; i++)
        {
            if (i > 0)
            {
                text.Append(", ");
            }

            text.Append(names[i]);
        }
    }

    /// <summary>
    /// The panel's Image is the button's target graphic. Keyboard navigation is disabled, and the
    /// label auto-sizes up to 21.
    /// </summary>
    private static GreyboxTurnButton CreateButton(
        string name,
        Transform parent,
        Vector2 minimum,
        Vector2 maximum,
        Color color,
        out TextMeshProUGUI label)
    {
        RectTransform rect = CreatePanel(name, parent, color);
        SetNormalizedRect(rect, minimum, maximum, 4f);
        GreyboxTurnButton button = rect.gameObject.AddComponent<GreyboxTurnButton>();
        button.targetGraphic = rect.GetComponent<Image>();
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        label = CreateLabel(rect, 21f, TextAlignmentOptions.Center);
        return button;
    }

    /// <summary>
    /// SetParent with false keeps the new object's local values rather than its world position.
    /// </summary>
    private static RectTransform CreatePanel(
        string name,
        Transform parent,
        Color color)
    {
        GameObject panelObject = new GameObject(name, typeof(RectTransform));
        panelObject.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)panelObject.transform;
        Image image = panelObject.AddComponent<Image>();
        image.color = color;
        return rect;
    }

    /// <summary>
    /// The label fills its parent with an 8-unit inset and auto-sizes between 11 and the given
    /// size.
    /// </summary>
    private static TextMeshProUGUI CreateLabel(
        RectTransform parent,
        float size,
        TextAlignmentOptions alignment)
    {
        GameObject labelObject = new GameObject("Label", typeof(RectTransform));
        labelObject.transform.SetParent(parent, false);
        SetNormalizedRect(
            (RectTransform)labelObject.transform,
            Vector2.zero,
            Vector2.one,
            8f);
        TextMeshProUGUI label = labelObject.AddComponent<TextMeshProUGUI>();
        label.font = TMP_Settings.defaultFontAsset;
        label.fontSize = size;
        label.color = new Color(0.95f, 0.91f, 0.80f);
        label.alignment = alignment;
        label.enableAutoSizing = true;
        label.fontSizeMin = 11f;
        label.fontSizeMax = size;
        label.raycastTarget = false;
        label.richText = false;
        return label;
    }

    /// <summary>
    /// Anchors are fractions of the parent rect, and inset shrinks every side by the same amount in
    /// canvas units.
    /// </summary>
    private static void SetNormalizedRect(
        RectTransform target,
        Vector2 minimum,
        Vector2 maximum,
        float inset)
    {
        target.anchorMin = minimum;
        target.anchorMax = maximum;
        target.offsetMin = new Vector2(inset, inset);
        target.offsetMax = new Vector2(-inset, -inset);
    }
}
