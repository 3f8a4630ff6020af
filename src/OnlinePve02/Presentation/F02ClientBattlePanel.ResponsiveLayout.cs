/*
 * Builds and maintains the panel's responsive layout, and releases what the panel owns.
 * BuildResponsiveLayout wraps the readout area and the skill area in masked, clamped ScrollRects.
 * ApplyResponsiveLayout then places every rect, either by anchor fractions in the wide layout or
 * by pixel stacking in the compact and read-only layouts. It runs when the rect size changes, and
 * LateUpdate re-runs it when the size, the target text or the feedback text differs from what the
 * last pass recorded. Every Unity read or write is followed by a LayoutAlive check, so disposal,
 * disabling or a re-render mid-pass stops the pass. Release and InitializeOwnedFont tear down and
 * set up the owned objects and the owned font material.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IxlaLix.Tactics.OnlinePve02.Client;
using IxlaLix.Tactics.OnlinePve02;
using TMPro;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Combat.Presentation;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.UI.Presentation;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    public sealed partial class F02ClientBattlePanel : MonoBehaviour, System.IDisposable
    {
        /// <summary>
        /// Tears down everything in a fixed order: clear state fields, detach click handlers, hide
        /// and destroy the root and the dock, then destroy the owned font materials. The root, the
        /// dock and the material list are copied to locals first, so the fields can be nulled early
        /// while the later steps still reach the objects.
        /// </summary>
        private void Release()
        {
            // Setting disposed before any other work makes repeated or re-entrant calls return at
            // once, and it makes LayoutAlive and RequireConstructionAlive fail from here on.
            if (disposed) return;
            disposed = true;
            var root = ownedRoot;
            // Snapshot the dictionary values before Clear, because the materials are destroyed
            // only at the very end.
            var ownedFontMaterials =
                System.Linq.Enumerable.ToArray(fontMaterials.Values);
            fontMaterials.Clear();
            ownedRoot = null;
            ownedFontMaterial = null;
            panelFont = null;
            if (d1Result != null)
            {
                // Object.Destroy takes effect later in the frame, so the result object is
                // deactivated first to hide it immediately.
                d1Result.gameObject.SetActive(false);
                Object.Destroy(d1Result.gameObject);
                d1Result = null;
            }
            d1ResultReturn = null; d1AutoRead?.Cancel();
            d1AutoOn = false; d1Showing = false; d1Frame = null;
            d1Owner = null;
            d1Names = null; d1Confirm = null;
            d1Recover = null;
            d1CanRecover = null;
            d1ToggleCamera = null; d1ResetCamera = null; d1FocusCamera = null;
            d1KitReadQuery = null; ResetD1Draft();
            current = null; visibleEvents = System.Array.Empty<F02Event>();
            target = null;
            budget = null; requested = null; applied = null;
            // Each cleanup step gets this shared list, and the list is inspected only after all
            // steps have run.
            var cleanupErrors =
                new System.Collections.Generic.List<System.Exception>();
            AttemptOwnedCleanup(ClearOwnFocus, cleanupErrors);
            AttemptOwnedCleanup(() => RemoveClicks(dynamicClicks), cleanupErrors);
            AttemptOwnedCleanup(() => RemoveClicks(fixedClicks), cleanupErrors);
            // The lists are emptied only after RemoveClicks has walked them.
            dynamicClicks.Clear(); fixedClicks.Clear();
            units.Clear();
            skills.Clear(); unitRows.Clear(); skillRows.Clear(); facings.Clear(); dynamicObjects.Clear();
            // The root is hidden before its deferred destruction so it disappears in this frame.
            AttemptOwnedCleanup(() =>
            {
                if (root != null) root.SetActive(false);
            }, cleanupErrors);
            AttemptOwnedCleanup(() => DestroyOwned(root), cleanupErrors);
            // The field is cleared before the dock cleanup runs; the lambdas use the local copy.
            var dock = d1Dock;
            d1Dock = null;
            AttemptOwnedCleanup(() =>
            {
                if (dock != null) dock.gameObject.SetActive(false);
            }, cleanupErrors);
            AttemptOwnedCleanup(() =>
            {
                if (dock != null) DestroyOwned(dock.gameObject);
            }, cleanupErrors);
            // The font materials go last, after the objects that render with them have been
            // destroyed.
            foreach (var ownedMaterial in ownedFontMaterials)
                AttemptOwnedCleanup(() => DestroyOwned(ownedMaterial), cleanupErrors);
            // A single failure is rethrown through ExceptionDispatchInfo, which keeps its original
            // stack trace. Two or more failures are wrapped together in one AggregateException.
            // With no failures, Release returns normally.
            if (cleanupErrors.Count == 1)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo
                    .Capture(cleanupErrors[0]).Throw();
            if (cleanupErrors.Count > 1)
                throw new System.AggregateException(
                    "QA panel owned cleanup failed.", cleanupErrors);
        }
        /// <summary>
        /// Delegates to Release, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            Release();
        }
        /// <summary>
        /// Throws if the panel is disposed or the Unity object is destroyed (the overloaded ==
        /// reports null). It also throws if construction began while the panel was active and
        /// enabled and it no longer is. If construction began inactive, only the first two checks
        /// apply.
        /// </summary>
        private void RequireConstructionAlive()
        {
            if (disposed || this == null || constructionStartedActive
                && !isActiveAndEnabled)
                throw new System.InvalidOperationException(
                    "The owned QA layout was interrupted during construction.");
        }
        /// <summary>
        /// Runs the creation step between two liveness checks. If creating the object disposes,
        /// destroys or disables the panel, construction throws instead of storing the result and
        /// going on with a dead panel.
        /// </summary>
        private T Construct<T>(System.Func<T> create) where T : Object
        {
            RequireConstructionAlive();
            var value = create();
            RequireConstructionAlive();
            return value;
        }
        /// <summary>
        /// The same bracketing as Construct, for steps that only write properties or reparent.
        /// </summary>
        private void Configure(System.Action write)
        {
            RequireConstructionAlive();
            write();
            RequireConstructionAlive();
        }
        /// <summary>
        /// Records the starting active state that RequireConstructionAlive compares against, then
        /// adds the scroll machinery. The readout viewport fills the panel and is moved to first
        /// sibling, so UGUI draws it behind the other children. A fully transparent Image gives
        /// empty viewport space a raycast target, so drags there still reach the ScrollRect.
        /// </summary>
        private void BuildResponsiveLayout()
        {
            constructionStartedActive = isActiveAndEnabled;
            panelMask = Construct(() => gameObject.AddComponent<RectMask2D>());
            readoutViewport = Construct(() => Area(
                "QA readout viewport", 0f, 0f, 1f, 1f));
            Configure(() => readoutViewport.SetAsFirstSibling());
            readoutContent = Construct(() => FantasyUiTheme.CreateRect(readoutViewport, "QA readout content",
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero));
            readoutHit = Construct(() => readoutViewport.gameObject.AddComponent<Image>());
            Configure(() => readoutHit.color = Color.clear);
            readoutMask = Construct(() => readoutViewport.gameObject.AddComponent<RectMask2D>());
            readoutScroll = Construct(() => readoutViewport.gameObject.AddComponent<ScrollRect>());
            Configure(() => readoutScroll.viewport = readoutViewport);
            Configure(() => readoutScroll.content = readoutContent);
            Configure(() => readoutScroll.horizontal = false);
            Configure(() => readoutScroll.vertical = true);
            Configure(() => readoutScroll.movementType = ScrollRect.MovementType.Clamped);
            Configure(() => readoutScroll.inertia = false);
            Configure(() => readoutScroll.scrollSensitivity = 24f);
            // Each text's parent box is moved, not the text itself; Box later resolves a text to
            // this same parent when placing it.
            foreach (var text in new[] { status, targetText, feedback, eventText })
                Configure(() => text.transform.parent.SetParent(readoutContent, false));
            Configure(() => unitArea.SetParent(readoutContent, false));
            // The skill area itself becomes the viewport, and a new child rect is its content. It
            // scrolls horizontally only, while the readout scrolls vertically.
            skillContent = Construct(() => FantasyUiTheme.CreateRect(skillArea, "QA skill content",
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero));
            skillHit = Construct(() => skillArea.gameObject.AddComponent<Image>());
            Configure(() => skillHit.color = Color.clear);
            skillMask = Construct(() => skillArea.gameObject.AddComponent<RectMask2D>());
            skillScroll = Construct(() => skillArea.gameObject.AddComponent<ScrollRect>());
            Configure(() => skillScroll.viewport = skillArea);
            Configure(() => skillScroll.content = skillContent);
            Configure(() => skillScroll.horizontal = true);
            Configure(() => skillScroll.vertical = false);
            Configure(() => skillScroll.movementType = ScrollRect.MovementType.Clamped);
            Configure(() => skillScroll.inertia = false);
            Configure(() => skillScroll.scrollSensitivity = 24f);
        }
        /// <summary>
        /// Beyond the disposal, destruction, initialization and enabled checks, a running layout
        /// pass also needs current and renderEpoch unchanged since it started. A re-render during
        /// the pass therefore makes every later helper return false and stops the pass.
        /// </summary>
        private bool LayoutAlive()
        {
            return !disposed && this != null && initialized && isActiveAndEnabled
                && (!applyingLayout
                    || (current == layoutHead && renderEpoch == layoutEpoch));
        }
        /// <summary>
        /// Unity calls this when the rect's size changes. If a pass is already running,
        /// ApplyResponsiveLayout only keeps layoutDirty set, and LateUpdate picks up the change on
        /// a later frame.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            layoutDirty = true;
            if (initialized && !disposed) ApplyResponsiveLayout();
        }
        private void LateUpdate()
        {
            if (!LayoutAlive()) return;
            // The command controls refresh only when the owner's submit or recover admission
            // differs from the value recorded at the last refresh, and not while a click is being
            // handled.
            if (d1Interactive && !d1ClickBusy)
            {
                var frame = CurrentD1Frame ?? d1Frame;
                if (frame != null
                    && (d1LastWriteAdmission != d1Owner.CanSubmitNewCommand(frame.BattleId)
                        || d1LastRecoverAdmission
                            != d1Owner.CanRecoverPendingCommand(frame.BattleId)))
                    RefreshD1Controls();
            }
            // RefreshD1Controls may change the panel's state, so liveness is checked again before
            // reading the layout inputs.
            if (!LayoutAlive()) return;
            var rect = (RectTransform)transform;
            if (!LayoutAlive()) return;
            var size = rect.rect.size;
            if (!LayoutAlive()) return;
            var targetValue = targetText.text;
            if (!LayoutAlive()) return;
            var feedbackValue = feedback.text;
            if (!LayoutAlive()) return;
            // The target and feedback texts are compared as well as the size, because in the
            // compact layout their measured heights decide where every readout line goes.
            if (layoutDirty || size != layoutSize
                || targetValue != layoutTargetText
                || feedbackValue != layoutFeedbackText) ApplyResponsiveLayout();
        }
        /// <summary>
        /// Anchors both corners at the parent's bottom-left, so the offsets become absolute pixel
        /// positions. For example, x 3, y 38, width 100 and height 30 give offsetMin (3, 38) and
        /// offsetMax (103, 68). Returns false when the pass has died, and callers then abandon the
        /// pass.
        /// </summary>
        private bool Place(RectTransform rect, float x, float y, float width, float height)
        {
            if (!LayoutAlive() || rect == null) return false;
            rect.anchorMin = Vector2.zero;
            if (!LayoutAlive() || rect == null) return false;
            rect.anchorMax = Vector2.zero;
            if (!LayoutAlive() || rect == null) return false;
            rect.offsetMin = new Vector2(x, y);
            if (!LayoutAlive() || rect == null) return false;
            rect.offsetMax = new Vector2(x + width, y + height);
            return LayoutAlive();
        }
        /// <summary>
        /// Anchors the rect to fractions of its parent and insets it by padding on every side. For
        /// example, (0, .82, 1, 1) with a parent 400 px high covers y 328 to 400, shrunk by 3 px at
        /// each edge.
        /// </summary>
        private bool Normal(RectTransform rect, float x0, float y0, float x1, float y1, float padding = 3f)
        {
            if (!LayoutAlive() || rect == null) return false;
            rect.anchorMin = new Vector2(x0, y0);
            if (!LayoutAlive() || rect == null) return false;
            rect.anchorMax = new Vector2(x1, y1);
            if (!LayoutAlive() || rect == null) return false;
            rect.offsetMin = new Vector2(padding, padding);
            if (!LayoutAlive() || rect == null) return false;
            rect.offsetMax = new Vector2(-padding, -padding);
            return LayoutAlive();
        }
        private bool PlaceControl(Component control, float x, float y, float width, float height)
        {
            if (!LayoutAlive() || control == null) return false;
            // The cast throws InvalidCastException if the control is not a RectTransform.
            var rect = (RectTransform)control.transform;
            if (!LayoutAlive()) return false;
            return Place(rect, x, y, width, height);
        }
        private bool NormalControl(Component control, float x0, float y0, float x1, float y1)
        {
            if (!LayoutAlive() || control == null) return false;
            var rect = (RectTransform)control.transform;
            if (!LayoutAlive()) return false;
            return Normal(rect, x0, y0, x1, y1);
        }
        private bool EnableLayout(Behaviour control, bool enabledValue)
        {
            if (!LayoutAlive() || control == null) return false;
            control.enabled = enabledValue;
            return LayoutAlive();
        }
        private bool SetLayoutRaycast(Image control, bool enabledValue)
        {
            if (!LayoutAlive() || control == null) return false;
            control.raycastTarget = enabledValue;
            return LayoutAlive();
        }
        /// <summary>
        /// Writes the first TMP_Text found on the button or its children. A button without one
        /// returns false and is left unchanged.
        /// </summary>
        private bool SetButtonLabel(Button control, string value)
        {
            if (!LayoutAlive() || control == null) return false;
            var label = control.GetComponentInChildren<TMP_Text>();
            if (!LayoutAlive() || label == null) return false;
            label.text = value;
            return LayoutAlive();
        }
        /// <summary>
        /// Measures the text's height at the given width with unbounded height. A NaN or infinite
        /// result marks the layout dirty and fails, so the pass stops and can be retried. Otherwise
        /// the height is at least one and a half lines plus 6 px. For example, font size 16 with a
        /// preferred height of 40.2 gives max(30, 41 + 6) = 47.
        /// </summary>
        private bool TryReadoutHeight(TMP_Text text, float width, out float height)
        {
            height = 0f;
            if (!LayoutAlive() || text == null) return false;
            var fontSize = text.fontSize;
            if (!LayoutAlive()) return false;
            var content = text.text;
            if (!LayoutAlive()) return false;
            var preferred = text.GetPreferredValues(
                content, width, float.PositiveInfinity);
            if (!LayoutAlive()) return false;
            if (float.IsNaN(preferred.y) || float.IsInfinity(preferred.y))
            {
                layoutDirty = true;
                return false;
            }
            height = Mathf.Max(
                fontSize * 1.5f + 6f, Mathf.Ceil(preferred.y) + 6f);
            return true;
        }
        /// <summary>
        /// Returns the text's parent box as a RectTransform, or null once the pass has died; a
        /// parent that is not a RectTransform makes the cast throw.
        /// </summary>
        private RectTransform Box(TMP_Text text)
        {
            if (!LayoutAlive() || text == null) return null;
            var transform = text.transform;
            if (!LayoutAlive() || transform == null) return null;
            var parentTransform = transform.parent;
            return LayoutAlive()
                ? (RectTransform)parentTransform
                : null;
        }
        private void ApplyResponsiveLayout()
        {
            // A re-entrant call, for example from a size callback that a placement in this pass
            // triggers, only marks the layout dirty.
            if (applyingLayout) { layoutDirty = true; return; }
            if (!LayoutAlive() || readoutScroll == null || skillScroll == null) return;
            // These snapshots are what LayoutAlive compares current and renderEpoch against. The
            // finally block clears applyingLayout and layoutHead on every exit, including early
            // returns.
            layoutHead = current;
            layoutEpoch = renderEpoch;
            applyingLayout = true;
            layoutDirty = false;
            try
            {
                var rect = (RectTransform)transform;
                if (!LayoutAlive()) return;
                var size = rect.rect.size;
                if (!LayoutAlive()) return;
                // A NaN, infinite or non-positive size is skipped without recording layoutSize, so
                // LateUpdate tries again once the size changes.
                if (float.IsNaN(size.x) || float.IsInfinity(size.x)
                    || float.IsNaN(size.y) || float.IsInfinity(size.y)
                    || size.x <= 0f || size.y <= 0f) return;
                // Records the inputs that LateUpdate compares against to detect a stale layout.
                layoutTargetText = targetText.text;
                if (!LayoutAlive()) return;
                layoutFeedbackText = feedback.text;
                if (!LayoutAlive()) return;
                // Compact applies in read-only mode or below 720 by 360 px; for example, 800 by
                // 300 is compact. layoutChanged resets the scroll positions to the top or left
                // when the mode flips.
                var compact = d1ReadOnly || size.x < 720f || size.y < 360f;
                var layoutChanged = compact != compactLayout;
                compactLayout = compact;
                layoutSize = size;
                // The masks, scroll rects and raycast hits are active only in compact mode; the
                // wide layout fits everything by anchors instead. The skill scroll also stays off
                // in a read-only view that is not interactive.
                if (!EnableLayout(panelMask, compact)) return;
                if (!EnableLayout(readoutScroll, compact)) return;
                if (!EnableLayout(readoutMask, compact)) return;
                if (!SetLayoutRaycast(readoutHit, compact)) return;
                if (!EnableLayout(skillScroll, compact && (!d1ReadOnly || d1Interactive))) return;
                if (!EnableLayout(skillMask, compact)) return;
                if (!SetLayoutRaycast(skillHit,
                        compact && (!d1ReadOnly || d1Interactive))) return;
                if (!LayoutAlive()) return;
                var text = Box(disclaimer);
                if (!LayoutAlive() || text == null) return;
                // The disclaimer box scrolls with the readout in the editable compact layout and
                // sits inside commands otherwise.
                Transform target = compact && !d1ReadOnly
                    ? readoutContent
                    : commands;
                Transform textParent = text.parent;
                if (!LayoutAlive()) return;
                if (textParent != target)
                {
                    text.SetParent(target, false);
                    if (!LayoutAlive()) return;
                }
                // The interactive path lays out the dock, then fills the panel, minus 3 px
                // margins, with unit rows stacked top-down. Each row is min(78, width + 10) high
                // with 6 px gaps. For example, four rows at width 394 need max(viewport, 4 × 84 =
                // 336).
                if (d1Interactive)
                {
                    if (!LayoutD1Dock(layoutChanged)) return;
                    var width = Mathf.Max(1f, size.x - 6f);
                    var viewportHeight = Mathf.Max(1f, size.y - 6f);
                    if (!Place(readoutViewport, 3f, 3f, width, viewportHeight)) return;
                    var unitRowHeight = Mathf.Min(78f, width + 10f);
                    var unitContentHeight = Mathf.Max(
                        viewportHeight, unitRows.Count * (unitRowHeight + 6f));
                    // The previous scroll distance is offsetMax.y minus the viewport height,
                    // clamped to the scrollable range. For example, with a 200 px viewport, 336 px
                    // of content and offsetMax.y of 250, scrollTop is 50 and the content's y is
                    // 200 − 336 + 50 = −86, which puts its top at 250 again.
                    var unitScrollTop = layoutChanged
                        ? 0f
                        : Mathf.Clamp(readoutContent.offsetMax.y - viewportHeight,
                            0f, unitContentHeight - viewportHeight);
                    if (!Place(readoutContent, 0f,
                            viewportHeight - unitContentHeight + unitScrollTop, width, unitContentHeight)
                        || !Place(unitArea, 0f, 0f, width, unitContentHeight)) return;
                    // Row i's bottom edge is (i + 1) row pitches below the top of the content.
                    for (var i = 0; i < unitRows.Count; i++)
                        if (!Place(unitRows[i], 0f, unitContentHeight - (i + 1) * (unitRowHeight + 6f),
                                width, unitRowHeight)) return;
                    // This path returns after setting its own labels, skipping the mode-dependent
                    // labels at the end, and ignores whether the label writes succeeded.
                    SetButtonLabel(attack, "Atacar");
                    SetButtonLabel(end, "Finalizar turno");
                    return;
                }
                // The wide layout uses anchor fractions of each rect's parent, with zero padding
                // for the viewport, the content and the skill content so they fill their parents
                // exactly.
                if (!compact)
                {
            if (!Normal(readoutViewport, 0f, 0f, 1f, 1f, 0f)) return;
            if (!Normal(readoutContent, 0f, 0f, 1f, 1f, 0f)) return;
            if (!Normal(Box(status), 0f, .82f, 1f, 1f)) return;
            if (!Normal(unitArea, 0f, .30f, .58f, .82f)) return;
            if (!Normal(commands, .60f, .30f, 1f, .82f)) return;
            if (!Normal(text, 0f, .87f, 1f, 1f)) return;
            if (!NormalControl(xInput, 0f, .70f, .46f, .86f)) return; if (!NormalControl(zInput, .50f, .70f, .96f, .86f)) return;
            if (!NormalControl(move, 0f, .53f, .46f, .68f)) return; if (!NormalControl(attack, .50f, .53f, .96f, .68f)) return;
            if (!Normal(skillArea, 0f, 0f, 1f, .51f)) return;
            if (!Normal(skillContent, 0f, 0f, 1f, 1f, 0f)) return;
            if (!Normal(Box(targetText), 0f, .23f, 1f, .29f)) return;
            if (!Normal(Box(feedback), 0f, .10f, 1f, .14f)) return;
            if (!Normal(Box(eventText), 0f, 0f, 1f, .10f)) return;
                    // Each facing button takes a .19 step with a .01 gap; for example, index 0
                    // spans 0 to .18. The end button takes .77 to 1 of the same strip.
                    for (var i = 0; i < facings.Count; i++) if (!NormalControl(facings[i], i * .19f, .15f, (i + 1) * .19f - .01f, .22f)) return;
                    if (!NormalControl(end, .77f, .15f, 1f, .22f)) return;
                    // Rows split the parent's height equally, each with a small gap at its top.
                    // For example, with four rows, row 1 spans .5 to .735. With no rows the loop
                    // does not run, so nothing divides by zero.
                    for (var i = 0; i < unitRows.Count; i++)
                    {
                        if (!Normal(unitRows[i], 0f, 1f - (i + 1f) / unitRows.Count,
                                1f, 1f - i / (float)unitRows.Count - .015f)) return;
                    }
                    for (var i = 0; i < skillRows.Count; i++) if (!Normal(skillRows[i], 0f, 1f - (i + 1f) / skillRows.Count, 1f, 1f - i / (float)skillRows.Count - .020f)) return;
                }
                else
                {
                    // The compact layout works in pixels from a 3 px margin. The bottom strip
                    // holds five equal slots with 4 px gaps, the facing buttons in order and the
                    // end button in the fifth. For example, width 394 gives slots 75.6 px wide,
                    // and the end button ends at 397, which is 3 + width.
                    var width = Mathf.Max(1f, size.x - 6f);
                    if (!d1ReadOnly)
                    {
                        if (!Normal(commands, 0f, 0f, 1f, 1f, 0f)) return;
                        var bottomButtonWidth = (width - 16f) / 5f;
                        for (var i = 0; i < facings.Count; i++)
                            if (!PlaceControl(facings[i],
                                    3f + i * (bottomButtonWidth + 4f), 3f,
                                    bottomButtonWidth, 30f)) return;
                        if (!PlaceControl(end,
                                3f + 4f * (bottomButtonWidth + 4f), 3f,
                                bottomButtonWidth, 30f)) return;
                        // The command row at y 38 splits into four equal slots with 4 px gaps, or
                        // a single full-width attack button.
                        var commandButtonWidth = (width - 12f) / 4f;
                        if (d1Interactive)
                        {
                            if (!PlaceControl(attack, 3f, 38f, width, 30f)) return;
                        }
                        else
                        {
                            if (!PlaceControl(xInput, 3f, 38f,
                                    commandButtonWidth, 30f)) return;
                            if (!PlaceControl(zInput, 7f + commandButtonWidth, 38f,
                                    commandButtonWidth, 30f)) return;
                            if (!PlaceControl(move, 11f + 2f * commandButtonWidth, 38f,
                                    commandButtonWidth, 30f)) return;
                            if (!PlaceControl(attack, 15f + 3f * commandButtonWidth, 38f,
                                    commandButtonWidth, 30f)) return;
                        }
                        // The skill strip sits at y 73. Each skill is at least 112 px wide, and
                        // the content is at least the viewport width. For example, width 394 and
                        // five skills give 112 px buttons, 576 px of content and a scroll x
                        // clamped between −182 and 0.
                        if (!Place(skillArea, 3f, 73f, width, 30f)) return;
                        var skillWidth = skillRows.Count == 0
                            ? width
                            : Mathf.Max(112f, (width - 4 * (skillRows.Count - 1))
                                / skillRows.Count);
                        var skillContentWidth = Mathf.Max(
                            width, skillRows.Count * (skillWidth + 4f) - 4f);
                        var skillCurrent = skillContent.offsetMin;
                        if (!LayoutAlive()) return;
                        var skillScrollLeft = layoutChanged
                            ? 0f
                            : Mathf.Clamp(skillCurrent.x, width - skillContentWidth, 0f);
                        if (!Place(skillContent, skillScrollLeft, 0f, skillContentWidth, 30f))
                            return;
                        for (var i = 0; i < skillRows.Count; i++)
                            if (!Place(skillRows[i], i * (skillWidth + 4f),
                                    0f, skillWidth, 30f)) return;
                    }
                    // 108 is the top of the 30 px skill strip at y 73, plus a 5 px gap; a
                    // read-only view has no controls below, so its readout starts at the margin.
                    var stateY = d1ReadOnly ? 3f : 108f;
                    if (d1Interactive && !LayoutD1Dock(layoutChanged)) return;
                    var height = Mathf.Max(1f, size.y - stateY - 3f);
                    if (!Place(readoutViewport, 3f, stateY, width, height)) return;
                    // Which lines are stacked depends on the mode; in read-only mode the event
                    // text joins only while its object is active.
                    var lineTexts = d1ReadOnly
                        ? d1Interactive
                            ? new[] { status, targetText, feedback }
                            : new[] { status }
                        : new[] { disclaimer, status, targetText, feedback, eventText };
                    if (d1ReadOnly && eventText.gameObject.activeSelf)
                        lineTexts = System.Linq.Enumerable.ToArray(
                            System.Linq.Enumerable.Append(lineTexts, eventText));
                    var lineHeights = new float[lineTexts.Length];
                    for (var i = 0; i < lineTexts.Length; i++)
                        if (!TryReadoutHeight(lineTexts[i], width, out lineHeights[i])) return;
                    var unitHeights = new float[unitRows.Count];
                    for (var i = 0; i < unitHeights.Length; i++)
                    {
                        if (!LayoutAlive()) return;
                        TMP_Text rowText = unitRows[i].GetComponentInChildren<TMP_Text>();
                        if (!LayoutAlive()) return;
                        if (!TryReadoutHeight(rowText, width, out unitHeights[i])) return;
                    }
                    // The unit block is the row heights plus 3 px between rows. The content is the
                    // lines, the unit block and an 18 px gap allowance, and never shorter than the
                    // viewport.
                    var unitBlockHeight = System.Linq.Enumerable.Sum(unitHeights)
                        + Mathf.Max(0, unitHeights.Length - 1) * 3;
                    var contentHeight = Mathf.Max(height,
                        System.Linq.Enumerable.Sum(lineHeights) + unitBlockHeight + 18f);
                    var readoutOffset = readoutContent.offsetMax;
                    if (!LayoutAlive()) return;
                    // The same scroll preservation as the interactive path: the top offset is kept
                    // within range unless the mode just flipped.
                    var scrollTop = layoutChanged
                        ? 0f
                        : Mathf.Clamp(readoutOffset.y - height, 0f, contentHeight - height);
                    if (!Place(readoutContent, 0f, height - contentHeight + scrollTop, width, contentHeight))
                        return;
                    // Lines are stacked downward from the top with 3 px gaps. After a chosen line,
                    // the unit block is inserted: status in the editable list (index 1, after the
                    // disclaimer), status alone in read-only mode, or feedback when three lines
                    // are shown.
                    var yValue = contentHeight;
                    for (var i = 0; i < lineTexts.Length; i++)
                    {
                        if (!LayoutAlive()) return;
                        yValue -= lineHeights[i];
                        if (!Place(Box(lineTexts[i]), 0f, yValue, width, lineHeights[i]))
                            return;
                        yValue -= 3f;
                        if (i == (d1ReadOnly ? (d1Interactive ? 2 : 0) : 1))
                        {
                            yValue -= unitBlockHeight;
                            if (!Place(unitArea, 0f, yValue, width, unitBlockHeight)) return;
                            var rowY = unitBlockHeight;
                            for (var j = 0; j < unitRows.Count; j++)
                            {
                                rowY -= unitHeights[j];
                                if (!Place(unitRows[j], 0f, rowY, width, unitHeights[j]))
                                    return;
                                rowY -= 3f;
                            }
                            yValue -= 3f;
                        }
                    }
                }
                if (!LayoutAlive()) return;
                // A read-only view never receives the mode-dependent English labels below.
                if (d1ReadOnly)
                {
                    if (d1Interactive && !SetButtonLabel(attack, "Atacar")) return;
                    if (d1Interactive) SetButtonLabel(end, "Encerrar turno");
                    return;
                }
                // Compact buttons get short labels, and the wide layout prefixes "Request".
                if (!SetButtonLabel(move, compact ? "Move" : "Request Move")) return;
                if (!SetButtonLabel(attack, compact ? "Attack" : "Request Attack")) return;
                if (!SetButtonLabel(end, compact ? "End Turn" : "Request End Turn")) return;
                // The skills are copied to an array first, so a change to the dictionary during a
                // label write cannot break the enumeration; each label comes from the skill's key.
                foreach (var pair in System.Linq.Enumerable.ToArray(skills))
                {
                    if (!LayoutAlive()) return;
                    if (!SetButtonLabel(pair.Value,
                            compact ? pair.Key : "Request " + pair.Key)) return;
                }
            }
            finally
            {
                applyingLayout = false;
                layoutHead = null;
            }
        }
        /// <summary>
        /// Creates a child rect of this panel at the given anchor fractions, inset 3 px on every
        /// side.
        /// </summary>
        private RectTransform Area(string name, float x0, float y0, float x1, float y1) => Rect((RectTransform)transform, name, x0, y0, x1, y1);
        private static RectTransform Rect(RectTransform parent, string name, float x0, float y0, float x1, float y1)
        {
            return FantasyUiTheme.CreateRect(parent, name, new Vector2(x0, y0),
                new Vector2(x1, y1), new Vector2(3f, 3f), new Vector2(-3f, -3f));
        }
        /// <summary>
        /// Borrows the TMP default font asset and validates its first atlas and its material,
        /// throwing InvalidOperationException when any is missing. It then takes the material
        /// returned by OwnFontMaterial and checks that the main texture is the first atlas and the
        /// shader is the source shader. Liveness is rechecked after every engine access, as during
        /// layout construction.
        /// </summary>
        private void InitializeOwnedFont()
        {
            constructionStartedActive = isActiveAndEnabled;
            RequireConstructionAlive();
            var source = TMP_Settings.defaultFontAsset;
            RequireConstructionAlive();
            if (source == null)
                throw new System.InvalidOperationException(
                    "The QA panel requires the configured default font.");
            var sourceAtlases = source.atlasTextures;
            RequireConstructionAlive();
            if (sourceAtlases == null || sourceAtlases.Length == 0
                || sourceAtlases[0] == null)
                throw new System.InvalidOperationException(
                    "The QA font must have an existing primary atlas.");
            var sourceMaterial = source.material;
            RequireConstructionAlive();
            if (sourceMaterial == null)
                throw new System.InvalidOperationException(
                    "The QA font must have its existing material.");
            panelFont = source;
            ownedFontMaterial = OwnFontMaterial(sourceMaterial);
            RequireConstructionAlive();
            var ownedTexture = ownedFontMaterial.GetTexture(ShaderUtilities.ID_MainTex);
            RequireConstructionAlive();
            var ownedShader = ownedFontMaterial.shader;
            RequireConstructionAlive();
            var sourceShader = sourceMaterial.shader;
            RequireConstructionAlive();
            if (ownedTexture != sourceAtlases[0]
                || ownedShader != sourceShader)
                throw new System.InvalidOperationException(
                    "The owned QA font material must preserve its borrowed " +
                    "shader and atlas.");
        }
    }
}
