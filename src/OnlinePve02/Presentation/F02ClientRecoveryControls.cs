/*
 * Builds a small screen-space overlay strip of Retry, Refresh and Cancel buttons and two wrapped
 * text labels inside a caller-supplied slot, and drives a borrowed F02ClientBattleController
 * without owning it. Create validates the slot, board and HUD rects, the root Canvas, the
 * EventSystem and the input module, builds the UI under a refresh guard, and then runs the first
 * refresh; after that, LateUpdate re-measures every frame and either hides or refreshes the strip.
 * Each refresh captures a RefreshStamp of controller state, widgets and geometry and re-checks it
 * after every Unity mutation, abandoning the pass as soon as anything differs. Button clicks go
 * through Dispatch, which re-validates the same state before calling the controller. Dispose marks
 * the strip dead, and ReleaseOwned removes listeners, the owned root and cloned font materials,
 * deferred while refreshDepth is nonzero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using IxlaLix.Tactics.OnlinePve02.Client;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.OnlinePve02.Presentation;

/// <summary>UI-only command strip for one already admitted presentation controller.</summary>
[DisallowMultipleComponent]
public sealed class F02ClientRecoveryControls : MonoBehaviour, IDisposable
{
    /// <summary>
    /// Controller supplied to Create; the strip only reads and commands it and clears the reference
    /// on release without disposing it.
    /// </summary>
    private F02ClientBattleController? borrowed;
    private F02ClientBattleSurface? borrowedSurface;
    private RectTransform? slot;
    private RectTransform? boardSlot;
    private RectTransform? hudSlot;
    private RectTransform? content;
    private Canvas? canvas;
    private EventSystem? events;
    private BaseInputModule? input;
    private Button? retry;
    private Button? refresh;
    private Button? cancel;
    private TMP_Text? status;
    private TMP_Text? notice;
    /// <summary>
    /// Maps each source TMP material to the clone made by OwnFontMaterial, so a source is cloned at
    /// most once; ReleaseOwned destroys every clone held here.
    /// </summary>
    private readonly Dictionary<Material, Material> fontMaterials = new();
    /// <summary>
    /// Every label made by Label, button captions included; used for liveness checks, font sizing,
    /// mesh rebuilds and fit checks.
    /// </summary>
    private readonly List<TMP_Text> labels = new();
    /// <summary>
    /// GameObject that Create added this component to; ClearOwnFocus uses it to decide which
    /// selections belong to the strip, and ReleaseOwned destroys it.
    /// </summary>
    private GameObject? ownedRoot;
    private TMP_FontAsset? ownedFont;
    private Material? ownedFontMaterial;
    private UnityAction? retryHandler;
    private UnityAction? refreshHandler;
    private UnityAction? cancelHandler;
    /// <summary>
    /// Feed the current click handlers were bound to; RefreshCore rebinds only when the
    /// controller's feed instance differs from this.
    /// </summary>
    private F02ClientPresentationFeed? rendered;
    /// <summary>
    /// Layout of the last refresh that ended with fitted set; RefreshCore and Dispatch compare the
    /// freshly measured layout against it.
    /// </summary>
    private Layout settled;
    /// <summary>
    /// Managed thread id captured in Create; zero means Create never set it, which
    /// RequireOwnerThread rejects and OnDisable/OnDestroy treat as not set up.
    /// </summary>
    private int ownerThread;
    /// <summary>
    /// Nonzero while a controller command runs from a click; LateUpdate, RefreshOwned and Dispatch
    /// return early while it is set, so a command cannot trigger a nested refresh or a second
    /// dispatch.
    /// </summary>
    private int dispatchDepth;
    /// <summary>
    /// Nonzero while constructing, refreshing or hiding; Dispose defers ReleaseOwned until
    /// ExitRefresh brings this back to zero.
    /// </summary>
    private int refreshDepth;
    private bool initialized;
    private bool disposed;
    /// <summary>
    /// True only after a refresh passed every fit check; Check clears it on any stamp mismatch, and
    /// Dispatch ignores clicks while it is false.
    /// </summary>
    private bool fitted;
    /// <summary>
    /// Guards ReleaseOwned so teardown runs once even if both a deferred ExitRefresh and Dispose
    /// reach it.
    /// </summary>
    private bool released;

    /// <summary>Retry button.</summary>
    public Button? RetryButton => retry;

    /// <summary>Refresh button.</summary>
    public Button? RefreshButton => refresh;

    /// <summary>Cancel button.</summary>
    public Button? CancelButton => cancel;

    /// <summary>Structured observation text.</summary>
    public TMP_Text? StatusText => status;

    /// <summary>Create owned UI and atomically add one LateUpdate-only strip.</summary>
    public static F02ClientRecoveryControls Create(
        RectTransform slot,
        F02ClientBattleController controller,
        RectTransform boardSlot,
        RectTransform hudSlot)
    {
        // Structural problems with the arguments throw ArgumentException here, while Measure
        // reports geometry problems by returning false.
        RequireUnityContext();
        if (slot == null) throw new ArgumentNullException(nameof(slot));
        if (controller == null) throw new ArgumentNullException(nameof(controller));
        if (boardSlot == null) throw new ArgumentNullException(nameof(boardSlot));
        if (hudSlot == null) throw new ArgumentNullException(nameof(hudSlot));
        // ValidateParents also yields the EventSystem and input module that BorrowedLayoutReady
        // later requires to stay active and current.
        var canvasRoot = ValidateParents(slot, boardSlot, hudSlot, out var evt, out var eventInput);
        if (!Measure(slot, boardSlot, hudSlot, canvasRoot, out var layout))
            throw new ArgumentException(
                "Provide disjoint safe overlay slots; recovery controls need at least420x192 screen pixels.",
                nameof(slot));
        // A controller without a current feed has nothing to display, so it is rejected as not yet
        // admitted.
        if (controller.IsDisposed || controller.CurrentFeed is null)
            throw new ArgumentException("Supply a live admitted controller.", nameof(controller));
        var surface = controller.Surface;
        // The controller's surface must be active, its HUD must sit under the supplied HUD slot,
        // and it must be in the slot's scene.
        if (surface == null || surface.Hud == null || !surface.isActiveAndEnabled
            || !surface.Hud.transform.IsChildOf(hudSlot)
            || surface.gameObject.scene != slot.gameObject.scene)
            throw new ArgumentException(
                "The borrowed controller must use this scene and the supplied HUD slot.", nameof(controller));
        // Inactive children are included, so any non-disposed strip anywhere under the slot blocks
        // a second one.
        if (slot.GetComponentsInChildren<F02ClientRecoveryControls>(true).Any(c => !c.disposed))
            throw new ArgumentException("Use one live recovery strip per owned slot.", nameof(slot));

        var go = FantasyUiTheme.CreateRect(slot, "F02 borrowed recovery controls", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        var controls = go.gameObject.AddComponent<F02ClientRecoveryControls>();
        controls.ownedRoot = go.gameObject;
        // The thread id is captured before any build step so RequireOwnerThread passes for the
        // Dispose call in the failure path below.
        controls.ownerThread = Thread.CurrentThread.ManagedThreadId;
        controls.slot = slot;
        controls.boardSlot = boardSlot;
        controls.hudSlot = hudSlot;
        controls.canvas = canvasRoot;
        controls.events = evt;
        controls.input = eventInput;
        controls.borrowed = controller;
        controls.borrowedSurface = surface;
        try
        {
            // Raising refreshDepth keeps LateUpdate and RefreshOwned out during construction and
            // makes a Dispose triggered mid-build (for example through OnDisable) defer its
            // release until ExitRefresh.
            controls.refreshDepth++;
            Exception? primary = null;
            try
            {
                controls.InitializeOwnedFont();
                controls.Build();
                controls.EnsureConstructionLive();
                // initialized is set only after the widgets exist and a final liveness check
                // passed, so LateUpdate and Dispatch ignore a half-built strip.
                controls.initialized = true;
                // RefreshCore is called directly because RefreshOwned would return at once while
                // refreshDepth is 1.
                controls.RefreshCore(layout);
            }
            catch (Exception ex)
            {
                primary = ex;
                throw;
            }
            finally
            {
                // ExitRefresh may itself release owned objects if Dispose ran during construction;
                // a cleanup error after a primary failure is attached to the primary instead of
                // replacing it.
                try { controls.ExitRefresh(); }
                catch (Exception cleanup)
                {
                    if (primary is null) throw;
                    RetainCleanupFailure(primary, cleanup, "FactoryRefreshCleanupFailure");
                }
            }
            // Dispose during construction does not throw by itself, so it is detected here after
            // the refresh guard is exited.
            if (controls.disposed)
                throw new ObjectDisposedException(
                    nameof(F02ClientRecoveryControls),
                    "Recovery UI was disposed during initial owned rendering.");
            return controls;
        }
        catch (Exception primary)
        {
            // Any failure disposes the half-built strip and rethrows the original exception,
            // carrying a cleanup failure in its Data if disposal also threw.
            try { controls.Dispose(); }
            catch (Exception cleanup) { RetainCleanupFailure(primary, cleanup, "FactoryCleanupFailure"); }
            throw;
        }
    }

    /// <summary>
    /// Compares the current synchronization context by full type name; a missing context or any
    /// other type throws.
    /// </summary>
    private static void RequireUnityContext()
    {
        var synchronization = SynchronizationContext.Current;
        if (synchronization?.GetType().FullName
            != "UnityEngine.UnitySynchronizationContext")
            throw new InvalidOperationException("Create recovery controls on Unity's main thread.");
    }

    private void RequireOwnerThread()
    {
        // A zero ownerThread always fails, so a component not set up through Create cannot be
        // driven.
        if (ownerThread == 0 || Thread.CurrentThread.ManagedThreadId is var current && current != ownerThread)
            throw new InvalidOperationException("Use recovery UI on its captured Unity thread.");
    }

    /// <summary>
    /// Creates the content rect, its panel, the status and notice labels and the three buttons; the
    /// liveness checks between steps turn a disposal or destruction during any Unity call into an
    /// ObjectDisposedException.
    /// </summary>
    private void Build()
    {
        content = FantasyUiTheme.CreateRect(transform, "Owned recovery content", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        EnsureConstructionLive();
        FantasyUiTheme.AddPanel(content, FantasyUiTheme.Midnight);
        EnsureConstructionLive();
        status = Label("Structured recovery observations", TextAlignmentOptions.TopLeft, true);
        notice = Label("QA execution hold", TextAlignmentOptions.TopLeft, true);
        // Deliberately visible: this surface is not a launched submit/status panel.
        notice.text = "QA only: canLaunchQa:false.\nNo authenticated host/Player or live battle.";
        EnsureConstructionLive();
        retry = Button("Retry");
        refresh = Button("Refresh");
        cancel = Button("Cancel");
    }

    private void InitializeOwnedFont()
    {
        // Every Unity or TMP access is followed by a liveness check, so disposal during it stops
        // initialization before state is stored.
        EnsureConstructionLive();
        var borrowedFont = TMP_Settings.defaultFontAsset;
        EnsureConstructionLive();
        if (borrowedFont == null)
            throw new InvalidOperationException("Recovery controls require the configured default font.");
        var atlases = borrowedFont.atlasTextures;
        EnsureConstructionLive();
        if (atlases is null || atlases.Length == 0 || atlases[0] == null)
            throw new InvalidOperationException(
                "The recovery font must have an existing primary atlas.");
        var borrowedMaterial = borrowedFont.material;
        EnsureConstructionLive();
        if (borrowedMaterial == null)
            throw new InvalidOperationException(
                "The recovery font must have its existing material.");
        // The font asset is the shared default itself; only its material is cloned and owned.
        ownedFont = borrowedFont;
        ownedFontMaterial = OwnFontMaterial(borrowedMaterial);
        EnsureConstructionLive();
        var ownedAtlas = ownedFontMaterial.GetTexture(ShaderUtilities.ID_MainTex);
        EnsureConstructionLive();
        var ownedShader = ownedFontMaterial.shader;
        EnsureConstructionLive();
        var borrowedShader = borrowedMaterial.shader;
        EnsureConstructionLive();
        // Reference comparison proves the clone still samples the same primary atlas and uses the
        // same shader as the source material.
        if (!ReferenceEquals(ownedAtlas, atlases[0]) || !ReferenceEquals(ownedShader, borrowedShader))
            throw new InvalidOperationException(
                "The owned recovery font material must preserve its borrowed shader and atlas.");
    }

    /// <summary>
    /// Returns the cached clone for a source material or makes a new one; the clone is registered
    /// before naming so a later failure still leaves it for ReleaseOwned to destroy.
    /// </summary>
    private Material OwnFontMaterial(Material borrowedMaterial)
    {
        EnsureConstructionLive();
        if (fontMaterials.TryGetValue(borrowedMaterial, out var ownedMaterial)) return ownedMaterial;
        ownedMaterial = new Material(borrowedMaterial);
        fontMaterials.Add(borrowedMaterial, ownedMaterial);
        EnsureConstructionLive();
        ownedMaterial.name = "F02 recovery controls owned font material";
        EnsureConstructionLive();
        // DontSave keeps the runtime clone out of saved scenes.
        ownedMaterial.hideFlags = HideFlags.DontSave;
        EnsureConstructionLive();
        return ownedMaterial;
    }

    /// <summary>
    /// Creates an inactive TMP child under content, assigns the owned material before the font, and
    /// verifies after font assignment, activation and configuration that TMP still references that
    /// material, throwing otherwise.
    /// </summary>
    private TMP_Text Label(string name, TextAlignmentOptions alignment, bool wrapping)
    {
        EnsureConstructionLive();
        if (ownedFont == null || ownedFontMaterial == null)
            throw new InvalidOperationException(
                "Recovery text requires its owned font material; no shared fallback is permitted.");
        GameObject? child = null;
        try
        {
            child = new GameObject(name, typeof(RectTransform));
            EnsureConstructionLive();
            // Starting inactive lets the TMP component be added and given its material before it
            // first enables.
            child.SetActive(false);
            EnsureConstructionLive();
            var rect = (RectTransform)child.transform;
            EnsureConstructionLive();
            rect.SetParent(content, false);
            EnsureConstructionLive();
            // All anchors and offsets start at zero; ApplyLayout and Place set the final position
            // and size.
            rect.anchorMin = Vector2.zero;
            EnsureConstructionLive();
            rect.anchorMax = Vector2.zero;
            EnsureConstructionLive();
            rect.offsetMin = Vector2.zero;
            EnsureConstructionLive();
            rect.offsetMax = Vector2.zero;
            EnsureConstructionLive();
            var text = child.AddComponent<TextMeshProUGUI>();
            EnsureConstructionLive();
            text.fontSharedMaterial = ownedFontMaterial;
            EnsureConstructionLive();
            text.font = ownedFont;
            EnsureConstructionLive();
            if (!ReferenceEquals(text.fontSharedMaterial, ownedFontMaterial))
                throw new InvalidOperationException(
                    "TMP replaced the owned recovery font material during font assignment.");
            child.SetActive(true);
            EnsureConstructionLive();
            if (!ReferenceEquals(text.fontSharedMaterial, ownedFontMaterial))
                throw new InvalidOperationException(
                    "TMP replaced the owned recovery font material during activation.");
            // Rich text is off so feed-derived text renders literally, and raycastTarget is off so
            // labels never intercept clicks meant for the buttons.
            text.richText = false;
            EnsureConstructionLive();
            text.enableAutoSizing = false;
            EnsureConstructionLive();
            text.raycastTarget = false;
            EnsureConstructionLive();
            text.textWrappingMode = wrapping ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            EnsureConstructionLive();
            text.overflowMode = TextOverflowModes.Overflow;
            EnsureConstructionLive();
            text.alignment = alignment;
            EnsureConstructionLive();
            text.margin = Vector4.zero;
            EnsureConstructionLive();
            if (!ReferenceEquals(text.fontSharedMaterial, ownedFontMaterial))
                throw new InvalidOperationException(
                    "TMP replaced the owned recovery font material during configuration.");
            // A label joins labels only once fully configured; on failure the child is deactivated
            // and destroyed instead.
            labels.Add(text);
            return text;
        }
        catch (Exception primary)
        {
            // Each cleanup step runs even if an earlier one threw; collected failures are attached
            // to the primary exception, which is then rethrown.
            var cleanupFailures = new List<Exception>();
            AttemptOwnedCleanup(() => { if (child != null) child.SetActive(false); }, cleanupFailures);
            AttemptOwnedCleanup(() => DestroyOwned(child), cleanupFailures);
            if (cleanupFailures.Count > 0)
                RetainCleanupFailure(primary, CleanupFailure(cleanupFailures), "TextCleanupFailure");
            throw;
        }
    }

    private Button Button(string name)
    {
        // The button's panel becomes its target graphic so interactable state tints the panel.
        var rect = FantasyUiTheme.CreateRect(content, name, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
        EnsureConstructionLive();
        var panel = FantasyUiTheme.AddPanel(rect, FantasyUiTheme.DeepBlue);
        EnsureConstructionLive();
        var control = rect.gameObject.AddComponent<Button>();
        EnsureConstructionLive();
        control.targetGraphic = panel;
        EnsureConstructionLive();
        // Navigation None keeps keyboard or gamepad navigation from moving selection onto these
        // buttons.
        control.navigation = new Navigation { mode = Navigation.Mode.None };
        EnsureConstructionLive();
        // The caption is created under content by Label and then reparented into the button with
        // worldPositionStays false.
        var label = Label(name + " label", TextAlignmentOptions.Center, false);
        label.rectTransform.SetParent(rect, false);
        EnsureConstructionLive();
        label.text = name;
        EnsureConstructionLive();
        return control;
    }

    private void LateUpdate()
    {
        // Nothing runs before initialization, after disposal, or while a dispatch or refresh is in
        // progress.
        if (!initialized || disposed || dispatchDepth != 0 || refreshDepth != 0) return;
        RequireOwnerThread();
        // A failed environment check or measurement hides the strip rather than throwing, and
        // LateUpdate retries next frame.
        if (!BorrowedLayoutReady() || !Measure(slot!, boardSlot!, hudSlot!, canvas!, out var layout))
        {
            HideOwned();
            return;
        }
        RefreshOwned(layout);
    }

    /// <summary>
    /// Re-checks every condition ValidateParents required at creation, plus that the captured
    /// EventSystem is still EventSystem.current and the controller still uses the captured surface
    /// and HUD slot.
    /// </summary>
    private bool BorrowedLayoutReady()
    {
        if (slot == null || boardSlot == null || hudSlot == null || canvas == null
            || events == null || input == null || !canvas.isActiveAndEnabled
            || canvas.renderMode != RenderMode.ScreenSpaceOverlay || canvas.targetDisplay != 0
            || !events.isActiveAndEnabled || EventSystem.current != events || !input.isActiveAndEnabled
            || canvas.GetComponent<GraphicRaycaster>() is not { } raycaster || !raycaster.isActiveAndEnabled
            || raycaster.blockingObjects != GraphicRaycaster.BlockingObjects.None
            || gameObject.scene != canvas.gameObject.scene || gameObject.scene != events.gameObject.scene)
            return false;
        if (borrowed is null) return false;
        // A disposed controller still counts as ready, so the strip stays visible showing
        // "Disposed" with all three buttons non-interactable.
        if (borrowed.IsDisposed) return true;
        return ReferenceEquals(borrowed.Surface, borrowedSurface) && borrowedSurface != null
            && borrowedSurface.Hud != null && borrowedSurface.Hud.transform.IsChildOf(hudSlot);
    }

    private void EnsureConstructionLive()
    {
        // The this == null test uses Unity's overloaded equality, which is true once the component
        // has been destroyed.
        if (disposed || this == null)
            throw new ObjectDisposedException(nameof(F02ClientRecoveryControls));
    }

    /// <summary>
    /// The exit that returns refreshDepth to zero performs any release that Dispose deferred.
    /// </summary>
    private void ExitRefresh()
    {
        refreshDepth--;
        if (refreshDepth == 0 && disposed) ReleaseOwned();
    }

    /// <summary>
    /// Unity null checks make this false if any widget or label was destroyed by something outside
    /// the strip.
    /// </summary>
    private bool OwnWidgetsAlive()
        => content != null && retry != null && refresh != null && cancel != null
            && status != null && notice != null && labels.All(t => t != null);

    private void RefreshOwned(Layout layout)
    {
        if (disposed || dispatchDepth != 0 || refreshDepth != 0) return;
        refreshDepth++;
        try { RefreshCore(layout); }
        finally { ExitRefresh(); }
    }

    /// <summary>
    /// True only while nothing captured in the stamp has changed: the same widgets, the same
    /// controller and feed, the same busy, disposed, outcome and failure state, and an identical
    /// freshly measured layout.
    /// </summary>
    private bool Current(RefreshStamp stamp)
    {
        if (disposed || !initialized || !ReferenceEquals(borrowed, stamp.Owner)
            || !ReferenceEquals(content, stamp.Content) || !ReferenceEquals(retry, stamp.Retry)
            || !ReferenceEquals(refresh, stamp.Refresh) || !ReferenceEquals(cancel, stamp.Cancel)
            || !ReferenceEquals(status, stamp.Status) || !ReferenceEquals(notice, stamp.Notice)
            || !OwnWidgetsAlive() || !ReferenceEquals(borrowed.CurrentFeed, stamp.Source)
            || borrowed.IsDisposed != stamp.OwnerDisposed || borrowed.IsBusy != stamp.Busy
            || borrowed.LastOutcome != stamp.Outcome || (borrowed.LastFailure is not null) != stamp.Failure
            || !BorrowedLayoutReady() || !Measure(slot!, boardSlot!, hudSlot!, canvas!, out var layout)
            || !stamp.Geometry.Same(layout)) return false;
        return true;
    }

    private bool Check(RefreshStamp stamp)
    {
        // A stale stamp clears fitted so the next pass redoes full geometry and Dispatch ignores
        // clicks meanwhile.
        if (Current(stamp)) return true;
        fitted = false;
        return false;
    }

    private void RefreshCore(Layout layout)
    {
        // Missing widgets on a live strip hide it; a disposed strip is left for release.
        if (disposed || !OwnWidgetsAlive()) { if (!disposed) HideOwned(); return; }
        var feed = borrowed!.CurrentFeed;
        if (feed is null) { HideOwned(); return; }

        // Labels is copied so the loops below work on a fixed set even if the list changes.
        var stamp = new RefreshStamp
        {
            Owner = borrowed,
            Source = feed,
            Busy = borrowed.IsBusy,
            OwnerDisposed = borrowed.IsDisposed,
            Outcome = borrowed.LastOutcome,
            Failure = borrowed.LastFailure is not null,
            Content = content!,
            Retry = retry!,
            Refresh = refresh!,
            Cancel = cancel!,
            Status = status!,
            Notice = notice!,
            Labels = labels.ToArray(),
            Geometry = layout
        };
        if (!Check(stamp)) return;

        // Example: busy with a pending command gives Retry off, Refresh off, Cancel on; idle with
        // no pending gives only Refresh on; a disposed controller disables all three.
        var retryAllowed = !stamp.OwnerDisposed && !stamp.Busy && feed.Session.Pending is not null;
        var refreshAllowed = !stamp.OwnerDisposed && !stamp.Busy;
        var cancelAllowed = !stamp.OwnerDisposed && stamp.Busy;

        // Never let Unity drag or automatic navigation retain a control whose action would fail closed.
        var selected = events!.currentSelectedGameObject;
        var selectionInvalid = selected != null
            && ((!retryAllowed && selected == retry!.gameObject)
                || (!refreshAllowed && selected == refresh!.gameObject)
                || (!cancelAllowed && selected == cancel!.gameObject));
        if (selectionInvalid)
        {
            // While the EventSystem is mid-selection no selection change is attempted; the pass is
            // abandoned with fitted false and retried next frame.
            if (events.alreadySelecting) { fitted = false; return; }
            ClearOwnFocus();
            if (!Check(stamp)) return;
        }

        var text = Structured(feed);
        // Computed before the text is assigned: forced mesh rebuilds happen when not yet fitted,
        // when the layout changed, or when the status text is about to change.
        var requireFullGeometry = !fitted || !settled.Same(layout) || status!.text != text;
        if (status!.text != text)
        {
            status.text = text;
            if (!Check(stamp)) return;
        }
        if (retry!.interactable != retryAllowed)
        {
            retry.interactable = retryAllowed;
            if (!Check(stamp)) return;
        }
        if (refresh!.interactable != refreshAllowed)
        {
            refresh.interactable = refreshAllowed;
            if (!Check(stamp)) return;
        }
        if (cancel!.interactable != cancelAllowed)
        {
            cancel.interactable = cancelAllowed;
            if (!Check(stamp)) return;
        }
        // Each write inside ApplyLayout is followed by a stamp check, so a false result means
        // state moved during layout.
        if (!ApplyLayout(stamp)) return;
        if (requireFullGeometry)
            foreach (var label in stamp.Labels)
            {
                label.ForceMeshUpdate(true, true);
                if (!Check(stamp)) return;
            }
        // A strip that does not fit is hidden only if the stamp is still current; otherwise the
        // next frame re-evaluates.
        if (!OwnedFits(stamp))
        {
            if (Check(stamp)) HideOwned();
            return;
        }
        if (!Check(stamp)) return;
        // Handlers are rebound only when the feed instance changes, so unchanged frames add no
        // listeners.
        if (!ReferenceEquals(rendered, feed)) BindHandlers(feed);
        if (!Check(stamp)) return;
        settled = layout;
        fitted = true;
        // Content is shown last, after fit checks and handler binding; the trailing Check clears
        // fitted if activation changed anything.
        if (!content!.gameObject.activeSelf) { content.gameObject.SetActive(true); Check(stamp); }
    }

    /// <summary>
    /// The closures capture the controller and feed at bind time, so a click through an old binding
    /// fails Dispatch's reference checks.
    /// </summary>
    private void BindHandlers(F02ClientPresentationFeed source)
    {
        RemoveHandlers();
        rendered = source;
        var owner = borrowed!;
        retryHandler = () => Dispatch(owner, source, Operation.Retry);
        refreshHandler = () => Dispatch(owner, source, Operation.Refresh);
        cancelHandler = () => Dispatch(owner, source, Operation.Cancel);
        retry!.onClick.AddListener(retryHandler);
        refresh!.onClick.AddListener(refreshHandler);
        cancel!.onClick.AddListener(cancelHandler);
    }

    private void Dispatch(F02ClientBattleController owner, F02ClientPresentationFeed source, Operation operation)
    {
        RequireOwnerThread();
        // Re-validates everything a refresh checks before acting; Cancel requires a busy
        // controller and the others an idle one. Example: Refresh while IsBusy is true compares
        // false != true and returns without calling the controller.
        if (disposed || !initialized || dispatchDepth != 0 || refreshDepth != 0 || !fitted
            || content == null || !content.gameObject.activeInHierarchy || !ReferenceEquals(owner, borrowed)
            || owner.IsDisposed || !ReferenceEquals(source, rendered)
            || !ReferenceEquals(source, owner.CurrentFeed) || !BorrowedLayoutReady()
            || !Measure(slot!, boardSlot!, hudSlot!, canvas!, out var layout) || !settled.Same(layout)
            || (operation == Operation.Cancel) != owner.IsBusy
            || (operation == Operation.Retry && source.Session.Pending is null)) return;
        // While the controller command runs, LateUpdate skips and re-entrant clicks are ignored;
        // the finally restores the depth even if the command throws.
        dispatchDepth++;
        try
        {
            if (operation == Operation.Retry) owner.RetryPending();
            else if (operation == Operation.Refresh) owner.RefreshSnapshot();
            else owner.CancelInFlight();
        }
        finally { dispatchDepth--; }
    }

    /// <summary>
    /// Builds three lines such as "Idle | Pending: no | Recovery: none", "Expired: no | Terminal:
    /// no | Version: 7" and "Outcome: none | Failure: no"; the version uses the invariant culture
    /// so digits do not vary with locale.
    /// </summary>
    private string Structured(F02ClientPresentationFeed feed)
    {
        var session = feed.Session;
        var owner = borrowed!;
        var ownerState = owner.IsDisposed ? "Disposed" : owner.IsBusy ? "Busy" : "Idle";
        return ownerState + " | Pending: " + Yes(session.Pending is not null) + " | Recovery: " + Reason(session.RecoveryReason)
            + "\nExpired: " + Yes(session.ExpiryObserved) + " | Terminal: " + Yes(feed.Projection.State.Completed)
            + " | Version: " + feed.CurrentSnapshot.StateVersion.ToString(CultureInfo.InvariantCulture)
            + "\nOutcome: " + Outcome(owner.LastOutcome) + " | Failure: " + Yes(owner.LastFailure is not null);
    }

    private static string Yes(bool value) => value ? "yes" : "no";

    /// <summary>
    /// Any enum value not listed maps to "unknown".
    /// </summary>
    private static string Reason(F02RecoveryReason value) => value switch
    {
        F02RecoveryReason.None => "none", F02RecoveryReason.ResponseUncertain => "uncertain",
        F02RecoveryReason.UncorrelatedReceipt => "uncorrelated", F02RecoveryReason.IntegrityOrAnchorConflict => "integrity",
        _ => "unknown"
    };

    /// <summary>
    /// A null outcome shows "none"; any unlisted value shows "unknown".
    /// </summary>
    private static string Outcome(F02TransportOutcome? value) => value switch
    {
        null => "none", F02TransportOutcome.Receipt => "receipt", F02TransportOutcome.Snapshot => "snapshot",
        F02TransportOutcome.Error => "error (observation)", F02TransportOutcome.Cancelled => "cancelled (observation)",
        F02TransportOutcome.Uncertain => "uncertain (observation)", F02TransportOutcome.InvalidResponse => "invalid response",
        F02TransportOutcome.BudgetExceeded => "budget exceeded", _ => "unknown"
    };

    private bool ApplyLayout(RefreshStamp stamp)
    {
        // Positions are screen pixels from the slot's bottom-left corner; Place converts them to
        // local units by dividing by the scales.
        var geometry = stamp.Geometry;
        var width = geometry.Slot.width;
        var height = geometry.Slot.height;
        var xScale = geometry.XScale;
        var yScale = geometry.YScale;
        // Status spans from 96 px up to 12 px below the top, the notice sits at 56 px with 36 px
        // height, and the buttons sit at 12 px; a 192 px slot gives status 84 px tall.
        if (!Place(status!.rectTransform, 12, 96, width - 24, height - 108, stamp)
            || !Place(notice!.rectTransform, 12, 56, width - 24, 36, stamp)) return false;
        // Three buttons with 12 px outer margins and two 8 px gaps: for a 420 px slot, buttonWidth
        // is (420 - 40) / 3 ≈ 126.67, at x 12, 146.67 and 281.33, ending at 408.
        var buttonWidth = (width - 40) / 3;
        var controls = new[] { stamp.Retry, stamp.Refresh, stamp.Cancel };
        for (var index = 0; index < controls.Length; index++)
        {
            if (!Place((RectTransform)controls[index].transform, 12 + index * (buttonWidth + 8), 12, buttonWidth, 36, stamp))
                return false;
            var text = controls[index].GetComponentInChildren<TMP_Text>(true);
            // The caption is inset 3 px on each side of its button.
            if (!Place(text.rectTransform, 3, 3, buttonWidth - 6, 30, stamp)) return false;
        }
        foreach (var label in stamp.Labels)
        {
            // Font size targets 14 screen pixels; with a smaller scale of 2 the local size becomes
            // 7.
            var desired = 14 / Math.Min(xScale, yScale);
            if (label.fontSize != desired) { label.fontSize = desired; if (!Check(stamp)) return false; }
        }
        return Check(stamp);
    }

    /// <summary>
    /// Anchors and pivot go to the bottom-left, then position and size are set in local units; each
    /// property is written only when it differs and followed by a stamp check. Example: xScale 1.5
    /// turns x 12 into 8 local units.
    /// </summary>
    private bool Place(RectTransform rect, float x, float y, float width, float height, RefreshStamp stamp)
    {
        var xScale = stamp.Geometry.XScale;
        var yScale = stamp.Geometry.YScale;
        if (rect.anchorMin != Vector2.zero) { rect.anchorMin = Vector2.zero; if (!Check(stamp)) return false; }
        if (rect.anchorMax != Vector2.zero) { rect.anchorMax = Vector2.zero; if (!Check(stamp)) return false; }
        if (rect.pivot != Vector2.zero) { rect.pivot = Vector2.zero; if (!Check(stamp)) return false; }
        var desiredPosition = new Vector2(x / xScale, y / yScale);
        if (rect.anchoredPosition != desiredPosition)
        {
            rect.anchoredPosition = desiredPosition;
            if (!Check(stamp)) return false;
        }
        var desiredSize = new Vector2(width / xScale, height / yScale);
        if (rect.sizeDelta != desiredSize)
        {
            rect.sizeDelta = desiredSize;
            if (!Check(stamp)) return false;
        }
        return true;
    }

    /// <summary>
    /// Requires each button to be at least about 112 by 36 screen pixels inside the slot, and each
    /// label to be inside the slot at roughly 14 screen pixels or more, with its preferred height
    /// and rendered text bounds within its rect.
    /// </summary>
    private bool OwnedFits(RefreshStamp stamp)
    {
        var geometry = stamp.Geometry;
        foreach (var control in new[] { stamp.Retry, stamp.Refresh, stamp.Cancel })
        {
            if (!ScreenRect((RectTransform)control.transform, out var rect)
                || !Inside(rect, geometry.Slot) || rect.width < 111.9f || rect.height < 35.9f) return false;
        }
        var scale = Math.Min(geometry.XScale, geometry.YScale);
        foreach (var label in stamp.Labels)
        {
            var rect = label.rectTransform;
            var owned = rect.rect;
            if (!ScreenRect(rect, out var screen) || !Inside(screen, geometry.Slot)
                || label.fontSize * scale < 13.99f) return false;
            // Preferred size is measured at the rect's width with unlimited height, so too much
            // text shows up as a height greater than the rect.
            var preferred = label.GetPreferredValues(label.text, owned.width, float.PositiveInfinity);
            if (!Check(stamp)) return false;
            var bounds = label.textBounds;
            // Tolerances are 0.1 local units for height and 0.2 screen pixels, converted to local
            // units, for text bounds.
            if (!Finite(preferred.x) || !Finite(preferred.y) || preferred.y > owned.height + .1f
                || bounds.min.x < owned.xMin - .2f / geometry.XScale || bounds.max.x > owned.xMax + .2f / geometry.XScale
                || bounds.min.y < owned.yMin - .2f / geometry.YScale || bounds.max.y > owned.yMax + .2f / geometry.YScale) return false;
        }
        return true;
    }

    private void HideOwned()
    {
        // Raises refreshDepth when not already inside a refresh so a Dispose during hiding is
        // deferred.
        if (disposed) return;
        var entered = refreshDepth == 0;
        if (entered) refreshDepth++;
        try
        {
            // fitted is cleared first so clicks are ignored even if the deactivation below is
            // skipped.
            fitted = false;
            var rendered = content;
            if (rendered == null || !rendered.gameObject.activeSelf) return;
            // Hiding waits while the EventSystem is mid-selection; content stays active and
            // LateUpdate tries again.
            if (events != null && events.alreadySelecting) return;
            ClearOwnFocus();
            // Clearing focus can run callbacks, so content is re-checked before it is deactivated.
            if (disposed || !ReferenceEquals(content, rendered)) return;
            if (rendered != null) rendered.gameObject.SetActive(false);
        }
        finally { if (entered) ExitRefresh(); }
    }

    private static Canvas ValidateParents(
        RectTransform slot,
        RectTransform board,
        RectTransform hud,
        out EventSystem? events,
        out BaseInputModule? input)
    {
        // The three slots must be active, distinct, and none may be nested in another.
        if (!slot.gameObject.activeInHierarchy || !board.gameObject.activeInHierarchy
            || !hud.gameObject.activeInHierarchy || slot == board || slot == hud
            || board == hud || slot.IsChildOf(board) || slot.IsChildOf(hud)
            || board.IsChildOf(slot) || board.IsChildOf(hud) || hud.IsChildOf(slot) || hud.IsChildOf(board))
            throw new ArgumentException("Use three distinct active nonnested caller slots.", nameof(slot));
        // All slots must share one root Canvas in ScreenSpaceOverlay on display 0 and in the same
        // scene.
        var canvas = slot.GetComponentInParent<Canvas>()?.rootCanvas;
        if (canvas == null || board.GetComponentInParent<Canvas>()?.rootCanvas != canvas
            || hud.GetComponentInParent<Canvas>()?.rootCanvas != canvas || !canvas.isActiveAndEnabled
            || canvas.renderMode != RenderMode.ScreenSpaceOverlay || canvas.targetDisplay != 0
            || slot.gameObject.scene != board.gameObject.scene || slot.gameObject.scene != hud.gameObject.scene
            || slot.gameObject.scene != canvas.gameObject.scene)
            throw new ArgumentException("Use same-scene slots under one active display-zero overlay Canvas.", nameof(slot));
        var raycaster = canvas.GetComponent<GraphicRaycaster>();
        if (raycaster == null || !raycaster.isActiveAndEnabled
            || raycaster.blockingObjects != GraphicRaycaster.BlockingObjects.None)
            throw new ArgumentException("Supply an enabled GraphicRaycaster without3D blocking.", nameof(slot));
        // The EventSystem and its first enabled input module are returned so later frames can
        // check they are unchanged.
        events = EventSystem.current;
        if (events == null || !events.isActiveAndEnabled || events.gameObject.scene != slot.gameObject.scene)
            throw new ArgumentException("Supply the active same-scene EventSystem.", nameof(slot));
        input = events.GetComponents<BaseInputModule>().FirstOrDefault(m => m != null && m.isActiveAndEnabled);
        if (input == null) throw new ArgumentException("Supply an enabled input module.", nameof(slot));
        return canvas;
    }

    private static bool Measure(RectTransform slot, RectTransform board, RectTransform hud, Canvas? canvas, out Layout value)
    {
        // A failed check leaves value at its default.
        value = default;
        if (slot == null || board == null || hud == null || canvas == null
            || !slot.gameObject.activeInHierarchy || !board.gameObject.activeInHierarchy
            || !hud.gameObject.activeInHierarchy || slot.GetComponentInParent<Canvas>()?.rootCanvas != canvas
            || board.GetComponentInParent<Canvas>()?.rootCanvas != canvas
            || hud.GetComponentInParent<Canvas>()?.rootCanvas != canvas
            || slot == board || slot == hud || board == hud
            || slot.IsChildOf(board) || slot.IsChildOf(hud) || board.IsChildOf(slot) || board.IsChildOf(hud)
            || hud.IsChildOf(slot) || hud.IsChildOf(board) || !ScreenRect(slot, out var slotScreen)
            || !ScreenRect(board, out var boardScreen) || !ScreenRect(hud, out var hudScreen)) return false;
        // The full screen rectangle and the safe area both bound every slot; slots may not
        // overlap, and the strip's slot needs at least 420 by 192 screen pixels.
        var width = Screen.width;
        var height = Screen.height;
        var canvasRect = new Rect(0, 0, width, height);
        var safeArea = Screen.safeArea;
        if (!Inside(slotScreen, canvasRect) || !Inside(boardScreen, canvasRect) || !Inside(hudScreen, canvasRect)
            || !Inside(slotScreen, safeArea) || !Inside(boardScreen, safeArea) || !Inside(hudScreen, safeArea)
            || slotScreen.Overlaps(boardScreen) || slotScreen.Overlaps(hudScreen) || boardScreen.Overlaps(hudScreen)
            || slotScreen.width < 420 || slotScreen.height < 192) return false;
        // Scales are screen pixels per local unit; a slot 280 units wide shown 420 pixels wide
        // gives xScale 1.5.
        var xScale = slotScreen.width / slot.rect.width;
        var yScale = slotScreen.height / slot.rect.height;
        if (!Finite(xScale) || !Finite(yScale) || xScale <= 0 || yScale <= 0 || !Finite(canvas.scaleFactor) || canvas.scaleFactor <= 0) return false;
        value = new Layout(slotScreen, boardScreen, hudScreen, safeArea, width, height, xScale, yScale, canvas.scaleFactor);
        return true;
    }

    private static bool ScreenRect(RectTransform rect, out Rect value)
    {
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right; the null camera
        // suits an overlay canvas.
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        var a = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
        var b = RectTransformUtility.WorldToScreenPoint(null, corners[1]);
        var c = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
        var d = RectTransformUtility.WorldToScreenPoint(null, corners[3]);
        value = Rect.MinMaxRect(a.x, a.y, c.x, c.y);
        // Edges must be axis-aligned within 0.1 pixel, so rotated or skewed rects fail.
        return Valid(value) && Math.Abs(a.x - b.x) < .1f && Math.Abs(b.y - c.y) < .1f
            && Math.Abs(c.x - d.x) < .1f && Math.Abs(d.y - a.y) < .1f;
    }

    /// <summary>
    /// Containment allows 0.1 pixel of slack on each edge, and both rects must be valid.
    /// </summary>
    private static bool Inside(Rect inner, Rect outer)
        => Valid(inner) && Valid(outer) && inner.xMin >= outer.xMin - .1f && inner.yMin >= outer.yMin - .1f
            && inner.xMax <= outer.xMax + .1f && inner.yMax <= outer.yMax + .1f;

    /// <summary>
    /// Valid rects have finite coordinates and positive width and height.
    /// </summary>
    private static bool Valid(Rect r)
        => Finite(r.x) && Finite(r.y) && Finite(r.width) && Finite(r.height) && r.width > 0 && r.height > 0;

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Detaches the current handlers before BindHandlers attaches new ones.
    /// </summary>
    private void RemoveHandlers()
    {
        if (retry != null && retryHandler is not null) retry.onClick.RemoveListener(retryHandler);
        if (refresh != null && refreshHandler is not null) refresh.onClick.RemoveListener(refreshHandler);
        if (cancel != null && cancelHandler is not null) cancel.onClick.RemoveListener(cancelHandler);
        retryHandler = refreshHandler = cancelHandler = null;
    }

    private void ClearOwnFocus()
    {
        var rendered = events;
        // Selection is left alone mid-selection, and only a selection inside the owned root is
        // cleared.
        if (rendered == null || rendered.alreadySelecting) return;
        var current = rendered.currentSelectedGameObject;
        var root = ownedRoot != null ? ownedRoot.transform : null;
        if (current != null && root != null && current.transform.IsChildOf(root))
            rendered.SetSelectedGameObject(null);
    }

    /// <summary>Release all owned UI after the caller stops using the controller.</summary>
    public void Dispose()
    {
        // Flags are set before any teardown so refreshes in progress fail their next stamp check;
        // release waits for refreshDepth to return to zero. The borrowed controller is never
        // disposed here.
        RequireOwnerThread();
        if (disposed) return;
        disposed = true;
        initialized = false;
        fitted = false;
        if (refreshDepth == 0) ReleaseOwned();
    }

    /// <summary>
    /// Runs one cleanup step and records its exception so later steps still run.
    /// </summary>
    private static void AttemptOwnedCleanup(Action cleanup, List<Exception> failures)
    {
        try { cleanup(); }
        catch (Exception cleanupFailure) { failures.Add(cleanupFailure); }
    }

    /// <summary>
    /// A single failure is returned as is; several are wrapped in one AggregateException.
    /// </summary>
    private static Exception CleanupFailure(List<Exception> failures)
        => failures.Count == 1
            ? failures[0]
            : new AggregateException("Recovery UI owned cleanup failed.", failures);

    private static void RetainCleanupFailure(Exception primary, Exception cleanup, string key)
    {
        // The cleanup exception is stored in the primary's Data under a key built from the class
        // name and the given key; if that store throws, all three exceptions are wrapped together.
        try { primary.Data[$"IxlaLix.Tactics.{nameof(F02ClientRecoveryControls)}.{key}"] = cleanup; }
        catch (Exception attachFailure)
        {
            throw new AggregateException(
                "Recovery UI operation, cleanup and cleanup attachment failed.", primary, cleanup, attachFailure);
        }
    }

    private static void DestroyOwned(UnityEngine.Object? value)
    {
        if (value == null) return;
        // Destroy is deferred in play mode, so edit-mode teardown uses DestroyImmediate.
        if (Application.isPlaying) Destroy(value);
        else DestroyImmediate(value);
    }

    private void ReleaseOwned()
    {
        // All references are dropped before the root and materials are destroyed, so nothing left
        // points at destroyed objects.
        if (released) return;
        released = true;
        var root = ownedRoot;
        // The clones are copied out before the dictionary is cleared so each is still destroyed
        // below.
        var materials = fontMaterials.Values.ToArray();
        fontMaterials.Clear();
        ownedFont = null;
        ownedFontMaterial = null;
        var failures = new List<Exception>();
        // Each teardown step is attempted even if earlier ones threw.
        AttemptOwnedCleanup(ClearOwnFocus, failures);
        AttemptOwnedCleanup(() =>
        {
            if (retry != null && retryHandler is not null)
                retry.onClick.RemoveListener(retryHandler);
        }, failures);
        AttemptOwnedCleanup(() =>
        {
            if (refresh != null && refreshHandler is not null)
                refresh.onClick.RemoveListener(refreshHandler);
        }, failures);
        AttemptOwnedCleanup(() =>
        {
            if (cancel != null && cancelHandler is not null)
                cancel.onClick.RemoveListener(cancelHandler);
        }, failures);
        retryHandler = refreshHandler = cancelHandler = null;
        borrowed = null;
        borrowedSurface = null;
        rendered = null;
        slot = boardSlot = hudSlot = null;
        canvas = null;
        events = null;
        input = null;
        labels.Clear();
        retry = refresh = cancel = null;
        status = notice = null;
        content = null;
        ownedRoot = null;
        AttemptOwnedCleanup(() => { if (root != null) root.SetActive(false); }, failures);
        AttemptOwnedCleanup(() => DestroyOwned(root), failures);
        foreach (var material in materials)
            AttemptOwnedCleanup(() => DestroyOwned(material), failures);
        // A single failure is rethrown with its original stack trace; several become one
        // AggregateException.
        if (failures.Count == 1)
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        else if (failures.Count > 1)
            throw CleanupFailure(failures);
    }

    /// <summary>
    /// Disabling the strip or any parent disposes it permanently; a zero ownerThread skips disposal
    /// for components not set up by Create.
    /// </summary>
    private void OnDisable() { if (ownerThread != 0 && !disposed) Dispose(); }
    private void OnDestroy() { if (ownerThread != 0 && !disposed) Dispose(); }

    private enum Operation { Retry, Refresh, Cancel }
    /// <summary>
    /// Snapshot of everything the strip's placement depends on; Same uses exact equality, so any
    /// change in screen size, safe area, slot rects or scales counts as a new layout.
    /// </summary>
    private readonly struct Layout
    {
        internal readonly Rect Slot, Board, Hud, Safe;
        internal readonly int Width, Height;
        internal readonly float XScale, YScale, CanvasScale;
        internal Layout(Rect slot, Rect board, Rect hud, Rect safe, int width, int height,
            float xScale, float yScale, float canvasScale)
        {
            Slot = slot; Board = board; Hud = hud; Safe = safe; Width = width; Height = height;
            XScale = xScale; YScale = yScale; CanvasScale = canvasScale;
        }
        internal bool Same(Layout other)
            => Slot == other.Slot && Board == other.Board && Hud == other.Hud && Safe == other.Safe
                && Width == other.Width && Height == other.Height
                && XScale == other.XScale && YScale == other.YScale && CanvasScale == other.CanvasScale;
    }
    /// <summary>
    /// Captured once per RefreshCore and compared by Current after every mutation in that pass.
    /// </summary>
    private sealed class RefreshStamp
    {
        internal F02ClientBattleController Owner = null!;
        internal F02ClientPresentationFeed Source = null!;
        internal bool Busy;
        internal bool OwnerDisposed;
        internal bool Failure;
        internal F02TransportOutcome? Outcome;
        internal RectTransform Content = null!;
        internal Button Retry = null!;
        internal Button Refresh = null!;
        internal Button Cancel = null!;
        internal TMP_Text Status = null!;
        internal TMP_Text Notice = null!;
        internal TMP_Text[] Labels = null!;
        internal Layout Geometry;
    }
}
