/*
 * Combines a world view, a HUD panel and an invisible board pointer into one battle surface,
 * parented under objects the caller owns. It works in two modes: a feed mode built by Create and
 * advanced by Present, and a D1 mode built by CreateD1 and advanced by PresentD1 with
 * authenticated frames. Each mode accepts a new picture only after checking that world and HUD
 * reference the same feed or frame, and that a fresh layout measurement equals the settled one.
 * Applied events captured during Present go to the subscriber only after rendering ends, and a
 * dispatch depth counter blocks intents and picks while any subscriber runs. LateUpdate refits the
 * layout every frame and, in D1 mode, ticks camera, feedback and automation; failures fault or
 * park the surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IxlaLix.Tactics.Combat.Presentation;
using IxlaLix.Tactics.OnlinePve02.Client;
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    /// <summary>
    /// One pass-through caller-owned overlay and one background world child.
    /// The three heads share one feed/reference; applied output and intents
    /// are delayed until every head has settled and input belongs to this owner.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class F02ClientBattleSurface : MonoBehaviour, IDisposable
    {
        /// <summary>
        /// Carries one render's applied events together with their source feed. The events are
        /// copied into a read-only array when the packet is built, so later changes to the caller's
        /// sequence cannot alter what is dispatched. Consumed makes DispatchApplied deliver a
        /// packet at most once.
        /// </summary>
        private sealed class AppliedPacket
        {
            internal readonly F02ClientPresentationFeed Source;
            internal readonly IReadOnlyList<F02Event> Events;
            internal bool Consumed;
            internal AppliedPacket(F02ClientPresentationFeed source,
                IEnumerable<F02Event> events)
            {
                Source = source;
                Events = Array.AsReadOnly(events.ToArray());
            }
        }

        /// <summary>
        /// Ties a running Present to the feed it expects. CaptureApplied fills Packet only for a
        /// notification naming this Expected feed, and rejects a second notification within the
        /// same render.
        /// </summary>
        private sealed class RenderCapture
        {
            internal readonly F02ClientPresentationFeed Expected;
            internal AppliedPacket Packet;
            internal RenderCapture(F02ClientPresentationFeed expected)
            {
                Expected = expected;
            }
        }

        private F02ClientBattlePanel hud;
        private F02ClientWorldView world;
        private F02ClientBoardPointerSurface pointer;
        private GameObject boardGraphic;
        private RectTransform boardSlot;
        private RectTransform hudSlot;
        /// <summary>
        /// The borrowed parent, canvas, event system and input module are only referenced here;
        /// Dispose drops them without destroying them, while the objects this class creates are
        /// destroyed.
        /// </summary>
        private Transform borrowedWorldParent;
        private Canvas borrowedCanvas;
        private EventSystem borrowedEvents;
        private BaseInputModule borrowedInput;
        /// <summary>
        /// Intent subscriber, reached only through DispatchIntent's guards; cleared by Dispose.
        /// </summary>
        private Action<F02ClientPresentationFeed, Guid, F02Intent> requested;
        /// <summary>
        /// Optional applied-events subscriber; when null, DispatchApplied marks the packet consumed
        /// and does nothing else.
        /// </summary>
        private Action<F02ClientPresentationFeed,
            IReadOnlyList<F02Event>> applied;
        /// <summary>
        /// Non-null only from the start of a Present render until its finally block, which is the
        /// window in which CaptureApplied accepts a notification.
        /// </summary>
        private RenderCapture capture;
        private bool initialized;
        private bool disposed;
        private bool faulted;
        /// <summary>
        /// True while Present or PresentD1 is rendering; it blocks intents, picks, refits and
        /// LateUpdate work, and makes IsReady false in D1 mode.
        /// </summary>
        private bool rendering;
        /// <summary>
        /// Whether lastBoard, lastHud and the stored screen size describe the layout now on screen;
        /// parking, faulting, disposing and failed feed-mode measurements clear it.
        /// </summary>
        private bool layoutValid;
        /// <summary>
        /// Feed mode only: set when FitViewport hid the HUD because measurement failed, so that
        /// recovery reactivates the HUD and binds CurrentFeed to it again.
        /// </summary>
        private bool panelHiddenForLayout;
        /// <summary>
        /// Number of subscriber callbacks now running; while it is nonzero, intents, picks, refits
        /// and LateUpdate ticks are skipped, so a subscriber cannot re-enter the surface through
        /// them.
        /// </summary>
        private int dispatchDepth;
        private int screenWidth;
        private int screenHeight;
        /// <summary>
        /// Screen-space rectangles accepted at the last settle; pointer handlers test positions
        /// against them, and refits compare fresh measurements with them to detect movement.
        /// </summary>
        private Rect lastBoard;
        private Rect lastHud;

        // Observed Google Start-only presentation state.
        private CrossroadsD1GoogleStartObservation d1Owner;
        private CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame
            d1Frame;
        private RectTransform d1DockSlot;
        /// <summary>
        /// Dock rectangle accepted at the last D1 settle, compared the same way as lastBoard and
        /// lastHud.
        /// </summary>
        private Rect d1SettledDock;
        /// <summary>
        /// Map overview and free camera are cleared together in SetD1TurnCamera whenever the active
        /// activation version changes, so each new activation starts on the turn camera.
        /// </summary>
        private bool d1MapOverview;
        private bool d1FreeCamera;
        /// <summary>
        /// Unit the turn camera follows, set by FocusD1Selection and cleared on an activation
        /// change.
        /// </summary>
        private Guid? d1FocusedUnit;
        /// <summary>
        /// Last activation version seen by SetD1TurnCamera; null until the first call, so the first
        /// frame always resets the camera mode state.
        /// </summary>
        private long? d1CameraActivation;
        private CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame
            d1OrbitFrame;
        /// <summary>
        /// World view frame object recorded after the last successful render; HasCurrentD1Children
        /// and FitD1Viewport compare it by reference to spot a world that changed on its own.
        /// </summary>
        private Combat.Presentation.BattleViewFrame d1WorldFrame;
        private GameObject d1WorldParent;
        /// <summary>
        /// Transparent board image whose raycastTarget gates all D1 board input; it is switched off
        /// during renders and parking and switched on only by RefreshD1BoardRaycast.
        /// </summary>
        private Image d1BoardRaycast;
        /// <summary>
        /// Reachable cells for the active unit once it is picked as mover; null means no move is
        /// being staged, and an empty range is stored as null.
        /// </summary>
        private Combat.MovementRange d1MoveRange;
        /// <summary>
        /// The ability, target and destination last sent to the world view, kept so
        /// RefreshD1BoardRaycast redraws only when the HUD selection changes.
        /// </summary>
        private string d1ShownAbility;
        private Guid? d1ShownAbilityTarget;
        private Combat.GridCoordinate? d1ShownDestination;
        /// <summary>
        /// True while the D1 surface is parked; SettleD1Layout clears it, and IsReady is false
        /// while it is set.
        /// </summary>
        private bool d1Parked;
        /// <summary>
        /// Managed thread id recorded by CreateD1; RequireD1Thread compares every later D1 call
        /// against it.
        /// </summary>
        private int d1Thread;

        public F02ClientPresentationFeed CurrentFeed { get; private set; }
        public F02ClientBattlePanel Hud { get { return hud; } }
        public F02ClientWorldView World { get { return world; } }
        public bool IsFaulted { get { return faulted; } }
        /// <summary>
        /// Both branches end with FreshLayoutMatchesSettled, which measures the slots again, so
        /// every read of IsReady performs a full layout measurement.
        /// </summary>
        public bool IsReady
        {
            get
            {
                // In D1 mode readiness depends on the bound frame through HasCurrentD1Children
                // instead of feed identity, and parking or rendering makes it false.
                if (d1Owner != null)
                {
                    return !d1Parked && !rendering && !disposed && !faulted &&
                        initialized && isActiveAndEnabled && layoutValid &&
                        HasCurrentD1Children() && FreshLayoutMatchesSettled();
                }
                return !disposed && !faulted && initialized && isActiveAndEnabled &&
                    layoutValid && world != null && world.IsReady &&
                    hud != null && hud.isActiveAndEnabled &&
                    HeadsMatch(CurrentFeed) && FreshLayoutMatchesSettled();
            }
        }

        /// <summary>
        /// Null in feed mode and whenever the surface is not ready, so each D1 input handler that
        /// reads it refuses to act while parked, rendering, faulted or mismeasured.
        /// </summary>
        internal CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame
            CurrentD1Frame { get { return d1Owner == null || !IsReady ? null : d1Frame; } }

        /// <summary>
        /// Checks the context, the frame, the arguments, the parents and the measured layout before
        /// creating anything. It then builds the owned object and its children, wires HUD callbacks
        /// to world queries and camera handlers, settles the layout and requires IsReady; any
        /// failure destroys what was built and rethrows.
        /// </summary>
        internal static F02ClientBattleSurface CreateD1(
            Transform worldParent,
            RectTransform boardSlot,
            RectTransform hudSlot,
            RectTransform dockSlot,
            CrossroadsD1GoogleStartObservation owner,
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame initial,
            CrossroadsD1VerifiedContent content,
            BattleVisualCatalog catalog,
            F02ParseBudget budget,
            float cellSize,
            float elevationStep)
        {
            // Requires the Unity main-thread synchronization context, matched by its type's full
            // name; the thread id recorded below then ties all later D1 calls to this thread.
            if (SynchronizationContext.Current == null ||
                SynchronizationContext.Current.GetType().FullName !=
                    "UnityEngine.UnitySynchronizationContext")
                { throw new InvalidOperationException(
                    "Create the Crossroads surface on the Unity main context."); }
            if (owner == null) { throw new ArgumentNullException("owner"); }
            // The initial frame must still be the owner's current frame, so a stale frame is
            // rejected before any object is built.
            if (!owner.IsCurrentAuthenticatedPresentationFrame(initial))
                { throw new InvalidOperationException(
                    "The Crossroads frame is no longer current."); }
            if (worldParent == null) { throw new ArgumentNullException("worldParent"); }
            if (boardSlot == null) { throw new ArgumentNullException("boardSlot"); }
            if (hudSlot == null) { throw new ArgumentNullException("hudSlot"); }
            if (content == null) { throw new ArgumentNullException("content"); }
            if (catalog == null) { throw new ArgumentNullException("catalog"); }
            if (budget == null) { throw new ArgumentNullException("budget"); }

            EventSystem events;
            BaseInputModule input;
            // Returns the shared root canvas and captures the current EventSystem and its first
            // enabled input module, which later readiness checks require to stay unchanged.
            Canvas canvas = ValidateParents(worldParent, boardSlot, hudSlot,
                out events, out input);
            Rect board, panel;
            int width, height;
            Rect dock;
            // The dock is measured only after board and HUD succeed, and it must fit inside the
            // screen and safe area while not overlapping either of them.
            if (!TryMeasure(boardSlot, hudSlot, canvas, out board, out panel,
                    out width, out height) ||
                !TryMeasureD1Dock(boardSlot, hudSlot, dockSlot, canvas, board, panel,
                    out dock))
                { throw new ArgumentException(
                    "Wait for disjoint positive overlay slots inside the current " +
                    "screen safe area."); }

            GameObject owned = new GameObject("Crossroads observed battle surface");
            // Kept null until the component exists, so the catch below can tell whether Dispose is
            // available or only the bare object has to be destroyed.
            F02ClientBattleSurface result = null;
            try
            {
                owned.transform.SetParent(worldParent, false);
                result = owned.AddComponent<F02ClientBattleSurface>();
                result.d1Thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
                result.d1Owner = owner;
                result.d1DockSlot = dockSlot;
                result.boardSlot = boardSlot;
                result.hudSlot = hudSlot;
                result.borrowedWorldParent = worldParent;
                result.borrowedCanvas = canvas;
                result.borrowedEvents = events;
                result.borrowedInput = input;
                // The world gets its own child object so ParkD1 can hide it; deactivating the
                // surface's own object would disable this component and run OnDisable, which
                // disposes it.
                result.d1WorldParent = new GameObject("Crossroads observed world");
                result.d1WorldParent.transform.SetParent(owned.transform, false);
                result.world = F02ClientWorldView.CreateD1(owner, initial, content,
                    catalog, result.d1WorldParent.transform, cellSize, elevationStep,
                    board, width, height);
                result.hud = F02ClientBattlePanel.CreateD1(hudSlot, dockSlot,
                    budget, owner, initial, content);
                // Maps feedback to cues. With impact, Cast gives MagicImpact, Heal gives Heal
                // and anything else gives Physical. Without impact (the preparation), a physical
                // skill gives Physical and anything else gives Cast.
                result.world.InitializeD1Feedback(boardSlot, (kind, impact) =>
                    FantasyUiTheme.TryPlayScopedBattleFeedback(result.hud.transform,
                        impact ?
                            (kind == BattleFeedbackKind.Cast ? UiBattleFeedbackCue.MagicImpact :
                            kind == BattleFeedbackKind.Heal ? UiBattleFeedbackCue.Heal :
                            UiBattleFeedbackCue.Physical) :
                        kind == BattleFeedbackKind.PhysicalSkill ? UiBattleFeedbackCue.Physical :
                            UiBattleFeedbackCue.Cast));
                // The HUD reaches world previews and kit queries through these delegates, and the
                // camera handlers bound next each re-check that the frame passed in is still
                // current.
                result.hud.BindD1TargetPreview(result.world.PreviewD1Ability);
                result.hud.BindD1KitReadQuery(result.world.VerifiedKitQuery);
                result.hud.BindD1TurnCamera(result.ToggleD1TurnCamera,
                    result.ResetD1CameraYaw, result.FocusD1Selection);
                // The board image starts with raycasting off; RefreshD1BoardRaycast turns it on
                // only when orbiting is allowed for the current frame.
                result.d1BoardRaycast = result.CreateBoardPointer(result.PickD1Cell,
                    false);
                result.pointer.BindOrbit(result.BeginD1Orbit,
                    result.DragD1Orbit, result.EndD1Orbit);
                result.pointer.BindScroll(result.ScrollD1Camera);
                // Both frames are recorded before settling, because SettleD1Layout applies the
                // turn camera to d1Frame and IsReady compares both references through
                // HasCurrentD1Children.
                result.d1Frame = initial;
                result.d1WorldFrame = result.world.CurrentFrame;
                result.SettleD1Layout(board, panel, dock, width, height);
                // Set just before the readiness check, since IsReady requires it; if the check
                // throws, the catch still disposes the half-built surface.
                result.initialized = true;
                if (!result.IsReady)
                    { throw new InvalidOperationException(
                        "The Crossroads HUD and world did not bind one current frame."); }
                return result;
            }
            catch
            {
                // Dispose destroys the owned object together with the world and board pointer
                // below it; before the component exists, only the bare object needs destroying.
                if (result != null) { result.Dispose(); }
                else { DestroyOwned(owned); }
                throw;
            }
        }

        /// <summary>
        /// Moves the D1 surface from its bound frame to the owner's current successor. It measures
        /// first, clears staged selections, renders world then HUD with board input disabled,
        /// checks that both adopted the same current frame, then commits and settles. Any failure
        /// during the render faults and parks the surface.
        /// </summary>
        internal void PresentD1(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame
                expected,
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame next)
        {
            ThrowIfDisposed();
            RequireD1Thread();
            // expected must be the bound frame by reference and next must be the owner's current
            // frame, so a caller cannot skip or replay frames.
            if (!initialized || faulted || !isActiveAndEnabled || rendering ||
                !ReferenceEquals(d1Frame, expected) ||
                !d1Owner.IsCurrentAuthenticatedPresentationFrame(next))
                { throw new InvalidOperationException(
                    "Present from the bound Crossroads frame to its current " +
                    "authenticated successor."); }
            Rect board, panel, dock;
            int width, height;
            // A layout that cannot be measured parks the surface and throws before anything is
            // rendered, leaving the bound frame unchanged.
            if (!TryMeasureD1(out board, out panel, out dock, out width, out height))
            {
                ParkD1();
                throw new InvalidOperationException(
                    "Wait for the Crossroads surface layout to settle.");
            }
            // Staged movement, the shown ability and any orbit drag belong to the old frame, so
            // they are dropped before rendering the next one.
            ClearD1Movement();
            d1ShownAbility = null; d1ShownAbilityTarget = null;
            if (pointer != null) { pointer.CancelOrbitDrag(); }
            rendering = true;
            // Board input stays off for the whole render, and only a later refresh turns it back
            // on.
            if (d1BoardRaycast != null) { d1BoardRaycast.raycastTarget = false; }
            try
            {
                world.RenderD1(expected, next);
                // The world frame is read right after the world renders, so the check below also
                // catches a world frame replaced while the HUD was presenting.
                Combat.Presentation.BattleViewFrame renderedWorld = world.CurrentFrame;
                hud.PresentD1(expected, next);
                if (renderedWorld == null || !ReferenceEquals(renderedWorld,
                        world.CurrentFrame) ||
                    !ReferenceEquals(next, hud.CurrentD1Frame) ||
                    !d1Owner.IsCurrentAuthenticatedPresentationFrame(next))
                    { throw new InvalidOperationException(
                        "The Crossroads HUD and world did not render the same " +
                        "current frame."); }
                // The viewport is updated only after world and HUD agree; the frame is then
                // committed and SettleD1Layout measures again, throwing into the catch if the
                // layout moved meanwhile.
                world.UpdateViewport(board, width, height);
                d1Frame = next;
                d1WorldFrame = renderedWorld;
                SettleD1Layout(board, panel, dock, width, height);
                if (!HasCurrentD1Children())
                    { throw new InvalidOperationException(
                        "The Crossroads frame changed while publishing the surface."); }
            }
            catch
            {
                // Faulting stops LateUpdate and any later PresentD1; passing true makes ParkD1
                // hide world and HUD again even if the surface was already parked.
                faulted = true; ParkD1(true);
                throw;
            }
            finally { rendering = false; }
        }

        /// <summary>
        /// Returns true only when the surface shows a settled current frame and board input has
        /// been refreshed. Otherwise it keeps an awaited automation picture, parks, or settles the
        /// layout again when the frame is still current.
        /// </summary>
        private bool FitD1Viewport()
        {
            RequireD1Thread();
            Rect board, panel, dock;
            int width, height;
            // When the frame is no longer current only because the owner awaits an automation
            // command, the world still holds the awaited picture and the layout is unchanged,
            // input is switched off but the picture is kept without parking.
            if (!d1Owner.IsCurrentAuthenticatedPresentationFrame(d1Frame) &&
                hud != null && hud.IsD1Automatic &&
                d1Owner.IsAwaitingAutomationCommandFrame(d1Frame) &&
                d1WorldFrame != null && world.HasAwaitedD1Picture(d1Frame,
                    d1WorldFrame) &&
                TryMeasureD1(out board, out panel, out dock, out width, out height) &&
                board == lastBoard && panel == lastHud && dock == d1SettledDock &&
                width == screenWidth && height == screenHeight)
            {
                if (pointer != null) { pointer.CancelOrbitDrag(); }
                if (d1BoardRaycast != null) { d1BoardRaycast.raycastTarget = false; }
                return false;
            }
            // A stale frame, a world frame changed behind the surface, or a layout that cannot be
            // measured parks the surface.
            if (!d1Owner.IsCurrentAuthenticatedPresentationFrame(d1Frame) ||
                d1WorldFrame == null || !ReferenceEquals(world.CurrentFrame,
                    d1WorldFrame) ||
                !TryMeasureD1(out board, out panel, out dock, out width, out height))
                { ParkD1(); return false; }
            // Fast path: nothing moved and both children are current, so only the board input
            // state is refreshed.
            if (!d1Parked && HasCurrentD1Children() && layoutValid &&
                board == lastBoard && panel == lastHud && dock == d1SettledDock &&
                width == screenWidth && height == screenHeight)
                { RefreshD1BoardRaycast(); return true; }
            try
            {
                world.UpdateViewport(board, width, height);
                // A HUD that holds no frame is presented again with the bound frame as both
                // expected and next before the layout is settled.
                if (hud.CurrentD1Frame == null)
                { hud.PresentD1(d1Frame, d1Frame); }
                SettleD1Layout(board, panel, dock, width, height);
                if (HasCurrentD1Children()) { RefreshD1BoardRaycast(); return true; }
                // Settling succeeded but the children do not match the frame, so the surface parks
                // again and reports not ready.
                ParkD1(true);
                return false;
            }
            catch (InvalidOperationException)
                when (!d1Owner.IsCurrentAuthenticatedPresentationFrame(d1Frame))
            { ParkD1(true); return false; }
            catch
            { faulted = true; ParkD1(true); throw; }
        }

        /// <summary>
        /// Also throws in feed mode and after Dispose, because both leave d1Owner null.
        /// </summary>
        private void RequireD1Thread()
        {
            if (d1Owner == null || System.Threading.Thread.CurrentThread
                .ManagedThreadId != d1Thread)
            { throw new InvalidOperationException(
                "Use the Crossroads surface on its Unity owner thread."); }
        }

        /// <summary>
        /// True only when world and HUD both hold the exact frame objects recorded at the last
        /// render, the HUD still uses the borrowed dock slot, and the bound frame is still the
        /// owner's current one.
        /// </summary>
        private bool HasCurrentD1Children()
        {
            return d1Frame != null && d1WorldFrame != null &&
                world != null && world.IsReady &&
                ReferenceEquals(world.CurrentFrame, d1WorldFrame) &&
                hud != null && hud.HasD1Dock(d1DockSlot) &&
                ReferenceEquals(hud.CurrentD1Frame, d1Frame) &&
                d1Owner.IsCurrentAuthenticatedPresentationFrame(d1Frame);
        }

        /// <summary>
        /// Brings the world overlays in line with HUD selection, with ability targeting taking
        /// precedence over movement, then enables board input only when orbiting is allowed. It
        /// returns at once when the board image is gone.
        /// </summary>
        private void RefreshD1BoardRaycast()
        {
            if (d1BoardRaycast == null) { return; }
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame =
                CurrentD1Frame;
            bool orbit = CanOrbitD1(frame);
            string ability = hud.D1TargetingAbility(frame);
            if (ability != null)
            {
                ClearD1Movement();
                // Redraws only when the ability or its target changed. Example: same ability,
                // shown target null, HUD target set gives differing HasValue flags, so the world
                // redraws and the pair is recorded.
                if (d1ShownAbility != ability ||
                    (!d1ShownAbilityTarget.HasValue) !=
                        (!hud.D1SelectedTarget.HasValue) ||
                    (d1ShownAbilityTarget.HasValue &&
                        d1ShownAbilityTarget.GetValueOrDefault() !=
                            hud.D1SelectedTarget.GetValueOrDefault()))
                { world.ShowD1Ability(frame, ability, hud.D1SelectedTarget);
                  d1ShownAbility = ability;
                  d1ShownAbilityTarget = hud.D1SelectedTarget; }
            }
            else
            {
                if (d1ShownAbility != null)
                    { world.ShowD1Ability(frame, null, null); d1ShownAbility = null;
                      d1ShownAbilityTarget = null; }
                // Movement is dropped when orbiting is not allowed, the HUD cannot stage a board
                // move, or no mover is selected; otherwise the destination is redrawn only when it
                // changed.
                if (!orbit || !hud.CanStageD1BoardMove(frame) ||
                    !hud.HasD1MoveSelection(d1Frame))
                { ClearD1Movement(); }
                else if (d1MoveRange != null)
                {
                    Combat.GridCoordinate? destination = hud.D1MoveDestination(
                        d1Frame);
                    if (d1ShownDestination != destination)
                    {
                        world.ShowD1Movement(d1Frame, d1Frame.State.ActiveEntityId,
                            d1MoveRange, destination);
                        d1ShownDestination = destination;
                    }
                }
            }
            // Board input follows the orbit permission, and a drag in progress is cancelled when
            // that permission is lost.
            d1BoardRaycast.raycastTarget = orbit;
            if (!orbit) { if (pointer != null) { pointer.CancelOrbitDrag(); } }
        }

        /// <summary>
        /// Orbiting needs a frame, an active board image still parented to the board slot, and the
        /// EventSystem still using the borrowed input module.
        /// </summary>
        private bool CanOrbitD1(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            return frame != null && d1BoardRaycast != null &&
                d1BoardRaycast.isActiveAndEnabled &&
                d1BoardRaycast.transform.parent == boardSlot &&
                ReferenceEquals(borrowedEvents.currentInputModule, borrowedInput);
        }

        /// <summary>
        /// The pointer's current raycast must hit the board image itself, not a HUD element above
        /// it, and its position must lie inside the settled board rectangle.
        /// </summary>
        private bool IsD1OrbitPoint(PointerEventData data)
        {
            return ReferenceEquals(data.pointerCurrentRaycast.gameObject,
                d1BoardRaycast.gameObject) && lastBoard.Contains(data.position);
        }

        /// <summary>
        /// Return value tells the board pointer whether to accept the drag; the press must start
        /// inside the board and the frame is recorded so a frame change ends the drag's effect.
        /// </summary>
        private bool BeginD1Orbit(PointerEventData data)
        {
            RequireD1Thread();
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame
                = CurrentD1Frame;
            if (!CanOrbitD1(frame) || !lastBoard.Contains(data.pressPosition) ||
                !IsD1OrbitPoint(data))
            { return false; }
            d1OrbitFrame = frame;
            return true;
        }

        private bool DragD1Orbit(PointerEventData data)
        {
            RequireD1Thread();
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame
                = CurrentD1Frame;
            // A drag that outlives its frame is ignored, because d1OrbitFrame no longer matches
            // the current frame.
            if (!CanOrbitD1(frame) || !ReferenceEquals(frame, d1OrbitFrame) ||
                !IsD1OrbitPoint(data)) { return false; }
            Vector2 delta = data.delta;
            // A NaN or infinite pointer delta is ignored so it cannot reach the camera math.
            if (float.IsNaN(delta.x) || float.IsInfinity(delta.x) ||
                float.IsNaN(delta.y) || float.IsInfinity(delta.y)) { return false; }
            // The middle button pans and switches to the free camera; any other button orbits.
            if (data.button == PointerEventData.InputButton.Middle)
                { world.PanD1Camera(frame, delta); EnterD1FreeCamera(frame); }
            else
            {
                // Yaw is 360 degrees per full board width and pitch 90 degrees per full board
                // height, with the sign of y flipped. Example: a 50 by 20 delta on a 500 by 400
                // board gives 36 degrees yaw and -4.5 degrees pitch, within the 120 and 30 degree
                // limits.
                world.OrbitD1Camera(frame, Mathf.Clamp(
                    delta.x * 360f / lastBoard.width, -120f, 120f),
                    Mathf.Clamp(-delta.y * 90f / lastBoard.height, -30f, 30f));
                // Outside free camera and map overview, the turn camera is applied again so the
                // orbit stays tied to the active activation.
                if (!d1FreeCamera && !d1MapOverview) { SetD1TurnCamera(frame); }
                UpdateD1Compass(frame);
            }
            return true;
        }

        private bool ScrollD1Camera(PointerEventData data)
        {
            RequireD1Thread();
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame
                frame = CurrentD1Frame;
            // Scrolling needs the same pointer conditions as orbiting, and an infinite or NaN
            // scroll delta is ignored.
            if (!CanOrbitD1(frame) || !IsD1OrbitPoint(data) ||
                float.IsInfinity(data.scrollDelta.y)) { return false; }
            if (float.IsNaN(data.scrollDelta.y)) { return false; }
            world.ZoomD1Camera(frame, data.scrollDelta.y);
            if (!d1FreeCamera && !d1MapOverview) { SetD1TurnCamera(frame); }
            UpdateD1Compass(frame);
            return true;
        }

        /// <summary>
        /// Free camera and map overview exclude each other; the HUD is told the camera is in
        /// overview so its controls match.
        /// </summary>
        private void EnterD1FreeCamera(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            d1FreeCamera = true; d1MapOverview = false;
            hud.SetD1CameraOverview(true);
            UpdateD1Compass(frame);
        }

        private void EndD1Orbit() { d1OrbitFrame = null; }

        /// <summary>
        /// Handles a board press in D1 mode. A picked unit is focused first; during ability
        /// targeting the press selects a target, otherwise picking the active unit starts a move
        /// preview, picking another unit selects it, and picking a cell stages or rejects a move.
        /// </summary>
        private void PickD1Cell(Vector2 position)
        {
            RequireD1Thread();
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame captured =
                CurrentD1Frame;
            // Presses are ignored during an orbit drag, when the board image left the board slot,
            // when the input module changed, and when the point lies outside the board or inside
            // the HUD rectangle.
            if (captured == null || d1OrbitFrame != null ||
                d1BoardRaycast == null ||
                d1BoardRaycast.transform.parent != boardSlot ||
                !ReferenceEquals(borrowedEvents.currentInputModule, borrowedInput) ||
                !lastBoard.Contains(position) || lastHud.Contains(position))
                { return; }
            Guid? target; Combat.GridCoordinate cell;
            // The frame and input module are checked again after the world pick, so a frame change
            // during picking drops the press.
            if (!world.TryPickD1(captured, position, out target, out cell) ||
                !ReferenceEquals(captured, CurrentD1Frame) ||
                !ReferenceEquals(borrowedEvents.currentInputModule, borrowedInput))
                { return; }
            // The camera focuses a picked living unit even when the HUD refuses board picks
            // afterwards.
            if (target.HasValue) { FocusD1Selection(captured, target.Value); }
            if (!hud.CanPickD1BoardTarget(captured)) { return; }
            if (hud.D1TargetingAbility(captured) != null)
            {
                // The picked entity is used directly; otherwise the first living unit standing on
                // the picked cell is used. Example: an empty pick at cell (3,5) targets whichever
                // living unit has X 3 and Z 5, or nothing if none does.
                Guid? targetedEntity = target ?? captured.State.Units.Where(unit =>
                    unit.IsAlive && unit.X == cell.X && unit.Z == cell.Z)
                        .Select(unit => (Guid?)unit.EntityId)
                        .FirstOrDefault();
                if (targetedEntity.HasValue)
                    { hud.SelectD1BoardTarget(captured, targetedEntity.Value); }
                return;
            }
            if (target.HasValue)
            {
                // Picking a unit other than the active one, or picking while the HUD cannot stage
                // a move, selects that unit as a target and drops any staged movement.
                if (target != captured.State.ActiveEntityId ||
                    !hud.CanStageD1BoardMove(captured))
                {
                    ClearD1Movement();
                    hud.SelectD1BoardTarget(captured, target.Value);
                    return;
                }
                // The range is computed before re-checking the frame, since the preview call could
                // coincide with a frame change; an empty range is kept as null so the HUD and
                // world see no mover.
                Combat.MovementRange range = world.PreviewD1Movement(captured,
                    target.Value);
                if (!ReferenceEquals(captured, CurrentD1Frame) ||
                    !hud.CanStageD1BoardMove(captured)) { return; }
                d1MoveRange = range != null && range.ReachableCoordinates.Count > 0
                    ? range : null;
                d1ShownDestination = null;
                hud.SelectD1Mover(captured, d1MoveRange != null);
                world.ShowD1Movement(captured, d1MoveRange != null ? target : null,
                    d1MoveRange, null);
            }
            else if (d1MoveRange != null && d1MoveRange.IsReachable(cell))
                { hud.StageD1BoardMove(captured, cell); }
            else { hud.RejectD1Destination(captured); }
        }

        /// <summary>
        /// Returns early when nothing is staged, so the world and HUD are told to clear movement
        /// only once per staged move.
        /// </summary>
        private void ClearD1Movement()
        {
            if (d1MoveRange == null) { return; }
            d1MoveRange = null; d1ShownDestination = null;
            world.ShowD1Movement(d1Frame, null, null, null);
            hud.ClearD1MoveSelection();
        }

        /// <summary>
        /// The first block always takes input away and suspends feedback; the rest hides world and
        /// HUD only once per park, unless called after a render attempt.
        /// </summary>
        private void ParkD1(bool afterRenderAttempt = false)
        {
            layoutValid = false;
            if (world != null) { world.SuspendD1Feedback(); }
            if (hud != null) { hud.SetD1MovementFeedbackBusy(false); }
            if (pointer != null) { pointer.CancelOrbitDrag(); }
            if (d1BoardRaycast != null) { d1BoardRaycast.raycastTarget = false; }
            if (d1Parked && !afterRenderAttempt) { return; }
            d1Parked = true;
            world.ShowD1Ability(d1Frame, null, null);
            d1ShownAbility = null;
            d1ShownAbilityTarget = null;
            ClearD1Movement();
            // Hides the world child rather than the surface object, which would disable this
            // component and dispose it.
            if (d1WorldParent != null) { d1WorldParent.SetActive(false); }
            if (hud != null) { hud.ParkD1(); }
        }

        private bool TryMeasureD1(out Rect board, out Rect panel, out Rect dock,
            out int width, out int height)
        {
            // Outputs are reset first, so a failed measurement returns zero rectangles and a zero
            // screen size.
            board = panel = dock = new Rect(); width = height = 0;
            return BorrowedInputReady() && hud != null && hud.HasD1Dock(d1DockSlot) &&
                TryMeasure(boardSlot, hudSlot, borrowedCanvas, out board, out panel,
                    out width, out height) &&
                TryMeasureD1Dock(boardSlot, hudSlot, d1DockSlot, borrowedCanvas,
                    board, panel, out dock);
        }

        /// <summary>
        /// The dock must be a third slot sharing a parent with both board and HUD, active, in the
        /// canvas scene under the same root canvas, axis-aligned on screen, at least 429 by 111
        /// screen units, inside the safe area and screen, and clear of board and HUD.
        /// </summary>
        private static bool TryMeasureD1Dock(RectTransform boardSlot,
            RectTransform hudSlot, RectTransform dockSlot, Canvas canvas,
            Rect board, Rect panel, out Rect dock)
        {
            dock = new Rect();
            if (dockSlot == null || dockSlot == boardSlot || dockSlot == hudSlot ||
                dockSlot.parent != boardSlot.parent ||
                dockSlot.parent != hudSlot.parent ||
                !dockSlot.gameObject.activeInHierarchy ||
                dockSlot.gameObject.scene != canvas.gameObject.scene ||
                dockSlot.GetComponentInParent<Canvas>()?.rootCanvas != canvas ||
                !ScreenRect(dockSlot, out dock) || dock.width < 429f ||
                dock.height < 111f || !Inside(dock, Screen.safeArea) ||
                !Inside(dock, new Rect(0f, 0f, Screen.width, Screen.height)) ||
                dock.Overlaps(board) || dock.Overlaps(panel)) { return false; }
            return true;
        }

        /// <summary>
        /// Measures again and throws if anything differs from the values the caller rendered with;
        /// only then records the layout, refreshes the dock, unparks, shows the world and applies
        /// the turn camera.
        /// </summary>
        private void SettleD1Layout(Rect board, Rect panel, Rect dock, int width,
            int height)
        {
            Rect measuredBoard, measuredPanel, measuredDock;
            int measuredWidth, measuredHeight;
            if (!TryMeasureD1(out measuredBoard, out measuredPanel, out measuredDock,
                    out measuredWidth, out measuredHeight) ||
                measuredBoard != board || measuredPanel != panel ||
                measuredDock != dock || measuredWidth != width ||
                measuredHeight != height)
                { throw new InvalidOperationException(
                    "The battle layout changed while publishing the frame."); }
            if (pointer != null) { pointer.CancelOrbitDrag(); }
            lastBoard = board; lastHud = panel;
            screenWidth = width; screenHeight = height;
            d1SettledDock = dock;
            hud.RefreshD1DockLayout();
            layoutValid = true; d1Parked = false;
            d1WorldParent.SetActive(true);
            SetD1TurnCamera(d1Frame);
        }

        /// <summary>
        /// A new activation version resets focus, free camera and map overview. Example: version 7
        /// to 8 clears a free camera, so the world camera follows the new active unit and the HUD
        /// shows the turn view.
        /// </summary>
        private void SetD1TurnCamera(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            if (frame == null) { return; }
            if (frame.State.ActiveActivationVersion != d1CameraActivation)
            {
                d1CameraActivation = frame.State.ActiveActivationVersion;
                d1FocusedUnit = null; d1FreeCamera = false;
                d1MapOverview = false;
            }
            // A completed frame forces the overview, and the world camera is set even when free
            // camera is on, because the completed check overrides the free-camera skip.
            bool overview = frame.IsCompleted || d1MapOverview;
            if (!d1FreeCamera || frame.IsCompleted)
            { world.SetD1TurnCamera(frame, overview, d1FocusedUnit); }
            hud.SetD1CameraOverview(overview || d1FreeCamera);
            UpdateD1Compass(frame);
        }

        /// <summary>
        /// Toggles between turn camera and free camera: from free camera or map overview both flags
        /// end false, otherwise free camera turns on; a stale expected frame is ignored.
        /// </summary>
        private void ToggleD1TurnCamera(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame
                expected)
        {
            RequireD1Thread();
            if (expected == null || !ReferenceEquals(expected, CurrentD1Frame)) {
                return; }
            bool wasOverview = d1FreeCamera || d1MapOverview;
            d1MapOverview = false;
            d1FreeCamera = !wasOverview;
            SetD1TurnCamera(expected);
        }

        /// <summary>
        /// Only a living unit of the current frame can be focused; focusing leaves free camera and
        /// overview so the turn camera follows that unit.
        /// </summary>
        private void FocusD1Selection(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame
                expected, Guid entity)
        {
            RequireD1Thread();
            if (!ReferenceEquals(expected, CurrentD1Frame) ||
                !expected.State.Units.Any(u => u.EntityId == entity && u.IsAlive))
            { return; }
            d1FocusedUnit = entity; d1FreeCamera = false; d1MapOverview = false;
            SetD1TurnCamera(expected);
        }

        /// <summary>
        /// Needs board input to be allowed and expected to be the bound frame; it cancels any drag,
        /// switches to map overview and resets yaw in the world.
        /// </summary>
        private void ResetD1CameraYaw(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame
                expected)
        {
            RequireD1Thread();
            if (!CanOrbitD1(CurrentD1Frame) || !ReferenceEquals(expected, d1Frame))
            { return; }
            if (pointer != null) { pointer.CancelOrbitDrag(); }
            d1FreeCamera = false; d1MapOverview = true;
            world.ResetD1CameraYaw(expected);
            hud.SetD1CameraOverview(true);
            UpdateD1Compass(expected);
        }

        /// <summary>
        /// The compass is left as it was when the world cannot report camera axes for the frame.
        /// </summary>
        private void UpdateD1Compass(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            Vector2 screenX, screenY;
            if (world.TryGetD1CameraAxes(frame, out screenX, out screenY))
                { hud.SetD1CompassAxes(screenX, screenY); }
        }

        /// <summary>Build a new children-only surface under caller tree ownership.</summary>
        public static F02ClientBattleSurface Create(
            Transform worldParent,
            RectTransform boardSlot,
            RectTransform hudSlot,
            F02Definition trustedDefinition,
            F02ClientPresentationFeed initial,
            F02ParseBudget budget,
            int maximumVisibleEventLines,
            float cellSize,
            float elevationStep,
            IReadOnlyDictionary<string, GameObject> kernelVisualBindings,
            Action<F02ClientPresentationFeed,Guid,F02Intent> onIntent,
            Action<F02ClientPresentationFeed,IReadOnlyList<F02Event>> onApplied = null)
        {
            // Argument checks run before any object is created, so invalid input leaves the
            // caller's tree untouched.
            if (worldParent == null) { throw new ArgumentNullException("worldParent"); }
            if (boardSlot == null) { throw new ArgumentNullException("boardSlot"); }
            if (hudSlot == null) { throw new ArgumentNullException("hudSlot"); }
            if (trustedDefinition == null) { throw new ArgumentNullException("trustedDefinition"); }
            if (initial == null) { throw new ArgumentNullException("initial"); }
            if (budget == null) { throw new ArgumentNullException("budget"); }
            if (onIntent == null) { throw new ArgumentNullException("onIntent"); }
            // At least one visible event line is required for the HUD.
            if (maximumVisibleEventLines <= 0) { throw new ArgumentOutOfRangeException("maximumVisibleEventLines"); }

            EventSystem events;
            BaseInputModule input;
            Canvas canvas = ValidateParents(worldParent, boardSlot, hudSlot,
                out events, out input);
            Rect board, panel; int width, height;
            if (!TryMeasure(boardSlot, hudSlot, canvas, out board, out panel, out width, out height))
                { throw new ArgumentException(
                    "Wait for disjoint positive overlay slots inside the current screen safe area."); }

            // The component is added before the try block, so every later failure can be cleaned
            // up through Dispose.
            GameObject owned = new GameObject("F02 admitted Battle surface");
            owned.transform.SetParent(worldParent, false);
            F02ClientBattleSurface result = owned.AddComponent<F02ClientBattleSurface>();
            try
            {
                result.boardSlot = boardSlot;
                result.hudSlot = hudSlot;
                result.borrowedWorldParent = worldParent;
                result.borrowedCanvas = canvas;
                result.borrowedEvents = events;
                result.borrowedInput = input;
                result.requested = onIntent;
                result.applied = onApplied;
                // In feed mode the world view builds directly under the surface object, with no
                // separate world child.
                result.world = new F02ClientWorldView(trustedDefinition);
                result.world.Build(owned.transform, initial, cellSize,
                    elevationStep, board, width, height,
                    kernelVisualBindings);
                result.CurrentFeed = initial;
                // The HUD sends intents and applied notifications through DispatchIntent and
                // CaptureApplied, so both pass this surface's render and readiness guards.
                result.hud = F02ClientBattlePanel.Create(hudSlot, budget,
                    maximumVisibleEventLines, result.DispatchIntent, result.CaptureApplied);
                result.hud.Bind(initial);
                // Feed-mode board raycasting starts enabled, and the returned image is not kept.
                result.CreateBoardPointer(result.Pick, true);
                // The layout measured above is recorded as settled, since nothing was laid out
                // between measurement and creation.
                result.lastBoard = board; result.lastHud = panel;
                result.screenWidth = width; result.screenHeight = height;
                result.layoutValid = true;
                result.initialized = true;
                if (!result.IsReady)
                    { throw new InvalidOperationException(
                        "The admitted HUD/world heads did not initialize together."); }
                return result;
            }
            catch { result.Dispose(); throw; }
        }

        /// <summary>
        /// Present the three heads together; applied output/intents are
        /// suppressed until the exact children are ready and borrowed input
        /// is still this Canvas/EventSystem/module.
        /// </summary>
        public void Present(F02ClientPresentationFeed expectedCurrent,
            F02ClientPresentationFeed next)
        {
            RequireReady();
            if (next == null) { throw new ArgumentNullException("next"); }
            // Requires the caller to name the feed all three holders share, so a stale or
            // competing presenter is refused.
            if (rendering || !ReferenceEquals(CurrentFeed, expectedCurrent) ||
                !HeadsMatch(expectedCurrent))
                { throw new InvalidOperationException(
                    "Present from all three currently bound admitted heads."); }
            // A feed from another session is refused; that needs a new surface.
            if (next.CurrentSnapshot.SessionId != CurrentFeed.CurrentSnapshot.SessionId)
                { throw new InvalidOperationException(
                    "Create a fresh composition for a new admitted session."); }
            // The capture is installed before either child presents, because the HUD may raise its
            // applied notification during its own Present.
            RenderCapture current = new RenderCapture(next);
            rendering = true;
            capture = current;
            try
            {
                world.Present(expectedCurrent, next);
                // CurrentFeed changes between the two child calls; CaptureApplied's HeadsMatch
                // then accepts a notification only after the HUD has also adopted next.
                CurrentFeed = next;
                hud.Present(expectedCurrent, next);
                if (!HeadsMatch(next))
                    { throw new InvalidOperationException(
                        "The internal render did not settle all admitted heads."); }
            }
            catch { FaultInput(); throw; }
            finally { capture = null; rendering = false; }
            // Runs after the finally block, so rendering is false and ReadyFor can pass; a
            // notification that arrived mid-render is delivered here, at most once.
            DispatchApplied(current.Packet);
        }

        private void CaptureApplied(F02ClientPresentationFeed source,
            IReadOnlyList<F02Event> events)
        {
            RenderCapture active = capture;
            // Throws on a notification outside a render, for another feed, before the heads match,
            // as a second packet, or with null or empty events; the exception reaches Present's
            // catch and faults the surface.
            if (!rendering || active == null || !ReferenceEquals(active.Expected, source) ||
                !HeadsMatch(source) || active.Packet != null || events == null ||
                events.Count == 0)
                { throw new InvalidOperationException(
                    "An applied notification must belong to one active internal render."); }
            active.Packet = new AppliedPacket(source, events);
        }

        private void DispatchApplied(AppliedPacket packet)
        {
            if (packet == null || packet.Consumed) { return; }
            // Marked consumed before the subscriber and readiness checks, so a packet dropped for
            // not being ready is never retried.
            packet.Consumed = true;
            Action<F02ClientPresentationFeed,IReadOnlyList<F02Event>> subscriber = applied;
            if (subscriber == null || !ReadyFor(packet.Source)) { return; }
            // The depth counter makes intents and picks raised by the subscriber be dropped until
            // it returns, even if it throws.
            dispatchDepth++;
            try { subscriber(packet.Source, packet.Events); }
            finally { dispatchDepth--; }
        }

        private void DispatchIntent(F02ClientPresentationFeed source,Guid actor,F02Intent intent)
        {
            // Intents are dropped silently during renders, during subscriber callbacks, when not
            // ready for the source feed, or when the actor is not the feed's active entity.
            if (rendering || dispatchDepth != 0 || !ReadyFor(source) ||
                intent == null || source.Projection.State.ActiveEntityId != actor)
                { return; }
            Action<F02ClientPresentationFeed,Guid,F02Intent> subscriber = requested;
            if (subscriber == null) { return; }
            dispatchDepth++;
            try { subscriber(source, actor, intent); }
            finally { dispatchDepth--; }
        }

        private Image CreateBoardPointer(Action<Vector2> onPress, bool raycastTarget)
        {
            // The board pointer stretches over the whole board slot through full anchors and zero
            // offsets, with a clear color so it is invisible but can still receive raycasts.
            boardGraphic = new GameObject("F02 owned board pointer",
                typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)boardGraphic.transform;
            rect.SetParent(boardSlot, false);
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            Image result = boardGraphic.GetComponent<Image>();
            result.color = Color.clear;
            result.raycastTarget = raycastTarget;
            pointer = boardGraphic.AddComponent<F02ClientBoardPointerSurface>();
            pointer.Initialize(onPress);
            return result;
        }

        /// <summary>Resolve stable occupancy, then send through the current HUD guard.</summary>
        private void Pick(Vector2 position)
        {
            F02ClientPresentationFeed expected = CurrentFeed;
            Guid? entity; Combat.GridCoordinate cell;
            // Readiness is checked before and after the world pick, so a feed change or layout
            // loss during picking drops the press.
            if (rendering || dispatchDepth != 0 || !ReadyFor(expected) ||
                !world.TryPick(position, out entity, out cell) || !ReadyFor(expected))
                { return; }
            // A picked entity becomes a target selection, and an empty cell becomes a move
            // candidate; the HUD applies its own check against the expected feed.
            if (entity.HasValue) { hud.TrySelectTarget(expected, entity.Value); }
            else { hud.TrySetMoveCandidate(expected, cell); }
        }

        /// <summary>
        /// Adopt only healthy coherent heads. Mismatched heads fault the
        /// composition, disabling direct picking and borrowed delegates; an
        /// absent layout hides the board pointer and HUD until it returns.
        /// </summary>
        public bool FitViewport()
        {
            ThrowIfDisposed();
            // A faulted surface is never cleared, so refitting after a fault throws instead of
            // recovering.
            if (!initialized || faulted)
                { throw new InvalidOperationException(
                    "Build a healthy admitted composition before refitting."); }
            if (rendering || dispatchDepth != 0) { return false; }
            // D1 surfaces use their own refit path.
            if (d1Owner != null) { return FitD1Viewport(); }
            // Faults when the world is not ready or either child holds another feed. The only
            // allowed mismatch is a HUD hidden for layout that holds no feed.
            if (world == null || !world.IsReady || hud == null || CurrentFeed == null ||
                !ReferenceEquals(world.CurrentFeed, CurrentFeed) ||
                !ReferenceEquals(hud.CurrentFeed, CurrentFeed) &&
                    (!panelHiddenForLayout || hud.CurrentFeed != null))
            {
                FaultInput();
                return false;
            }
            Rect board = new Rect(), panel = new Rect();
            int width = Screen.width, height = Screen.height;
            if (!BorrowedInputReady() ||
                !TryMeasure(boardSlot, hudSlot, borrowedCanvas, out board,
                    out panel, out width, out height))
            {
                // When layout cannot be measured, the world gets an empty viewport, and the board
                // pointer and HUD are hidden until a later refit measures successfully.
                layoutValid = false;
                world.UpdateViewport(new Rect(), Math.Max(1, Screen.width),
                    Math.Max(1, Screen.height));
                if (boardGraphic != null) { boardGraphic.SetActive(false); }
                if (!panelHiddenForLayout)
                {
                    panelHiddenForLayout = true;
                    hud.gameObject.SetActive(false);
                }
                return false;
            }
            // Fast path: an unchanged layout with a visible HUD needs no work.
            if (layoutValid && !panelHiddenForLayout && board == lastBoard &&
                panel == lastHud && width == screenWidth && height == screenHeight)
            { return true; }
            try
            {
                world.UpdateViewport(board, width, height);
                // Recovery reactivates the HUD and binds CurrentFeed to it again before heads are
                // compared, because a hidden HUD may hold no feed.
                if (panelHiddenForLayout)
                {
                    hud.gameObject.SetActive(true);
                    hud.Bind(CurrentFeed);
                    panelHiddenForLayout = false;
                }
                if (!HeadsMatch(CurrentFeed))
                    { throw new InvalidOperationException(
                        "Layout recovery found mismatched child heads."); }
                lastBoard = board; lastHud = panel;
                screenWidth = width; screenHeight = height; layoutValid = true;
                if (boardGraphic != null) { boardGraphic.SetActive(true); }
                return true;
            }
            catch { FaultInput(); throw; }
        }

        /// <summary>
        /// True only when the surface, world and HUD all reference this same source feed object.
        /// </summary>
        private bool HeadsMatch(F02ClientPresentationFeed source)
        {
            return source != null && world != null && hud != null &&
                ReferenceEquals(CurrentFeed, source) &&
                ReferenceEquals(world.CurrentFeed, source) &&
                ReferenceEquals(hud.CurrentFeed, source);
        }

        /// <summary>
        /// Readiness, feed identity and the borrowed input chain together gate every intent, pick
        /// and applied dispatch in feed mode.
        /// </summary>
        private bool ReadyFor(F02ClientPresentationFeed source)
        {
            return IsReady && ReferenceEquals(CurrentFeed, source) &&
                BorrowedInputReady();
        }

        /// <summary>
        /// Measures the slots again and compares them exactly with the settled rectangles and
        /// screen size; any change makes IsReady false until a refit settles the new layout.
        /// </summary>
        private bool FreshLayoutMatchesSettled()
        {
            if (d1Owner != null)
            {
                Rect board, panel, dock;
                int width, height;
                return TryMeasureD1(out board, out panel, out dock,
                        out width, out height) && board == lastBoard &&
                    panel == lastHud && dock == d1SettledDock &&
                    width == screenWidth && height == screenHeight;
            }
            Rect freshBoard, freshPanel; int freshWidth, freshHeight;
            return BorrowedInputReady() && TryMeasure(boardSlot, hudSlot,
                borrowedCanvas, out freshBoard, out freshPanel,
                out freshWidth, out freshHeight) && freshBoard == lastBoard &&
                freshPanel == lastHud && freshWidth == screenWidth &&
                freshHeight == screenHeight;
        }

        /// <summary>
        /// Re-checks on each call that everything validated at creation still holds: the surface is
        /// still under its world parent outside any Canvas, the overlay canvas and its non-blocking
        /// raycaster are still active, the EventSystem is still current with its input module
        /// enabled, all objects share one scene, and the slots are active and not nested.
        /// </summary>
        private bool BorrowedInputReady()
        {
            GraphicRaycaster raycaster;
            return borrowedWorldParent != null && base.transform.parent == borrowedWorldParent &&
                borrowedWorldParent.gameObject.activeInHierarchy &&
                borrowedWorldParent.GetComponentInParent<Canvas>() == null &&
                borrowedCanvas != null && borrowedCanvas.isActiveAndEnabled &&
                borrowedCanvas.renderMode == RenderMode.ScreenSpaceOverlay &&
                borrowedCanvas.targetDisplay == 0 &&
                (raycaster = borrowedCanvas.GetComponent<GraphicRaycaster>()) != null &&
                raycaster.isActiveAndEnabled &&
                raycaster.blockingObjects == GraphicRaycaster.BlockingObjects.None &&
                borrowedEvents != null && borrowedEvents.isActiveAndEnabled &&
                EventSystem.current == borrowedEvents && borrowedInput != null &&
                borrowedInput.isActiveAndEnabled &&
                base.gameObject.scene == borrowedCanvas.gameObject.scene &&
                borrowedCanvas.gameObject.scene == borrowedEvents.gameObject.scene &&
                boardSlot != null &&
                base.gameObject.scene == boardSlot.gameObject.scene &&
                hudSlot != null &&
                base.gameObject.scene == hudSlot.gameObject.scene &&
                !boardSlot.IsChildOf(hudSlot) && !hudSlot.IsChildOf(boardSlot) &&
                boardSlot.gameObject.activeInHierarchy && hudSlot.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Does nothing after Dispose. Otherwise it sets faulted, which stays set until disposal,
        /// clears and hides the board pointer, and hides the HUD; the world is left as it is.
        /// </summary>
        private void FaultInput()
        {
            if (disposed) { return; }
            faulted = true; layoutValid = false;
            if (pointer != null) { pointer.Clear(); }
            if (boardGraphic != null) { boardGraphic.SetActive(false); }
            if (hud != null) { hud.gameObject.SetActive(false); }
        }

        private static Canvas ValidateParents(Transform worldParent,
            RectTransform board, RectTransform panel, out EventSystem events,
            out BaseInputModule input)
        {
            // Slots and world parent must be active and the two slots separate and not nested
            // before any Canvas lookup.
            if (!worldParent.gameObject.activeInHierarchy ||
                !board.gameObject.activeInHierarchy || !panel.gameObject.activeInHierarchy)
                { throw new ArgumentException("Caller-owned presentation parents must be active."); }
            if (board == panel || board.IsChildOf(panel) || panel.IsChildOf(board))
                { throw new ArgumentException("Board and HUD require separate non-nested slots."); }
            // Both slots must resolve to the same active root overlay canvas on display zero, and
            // the world parent must sit outside every Canvas.
            Canvas canvas = board.GetComponentInParent<Canvas>()?.rootCanvas;
            Canvas otherCanvas = panel.GetComponentInParent<Canvas>()?.rootCanvas;
            if (canvas == null || canvas != otherCanvas || !canvas.isActiveAndEnabled ||
                canvas.renderMode != RenderMode.ScreenSpaceOverlay || canvas.targetDisplay != 0 ||
                worldParent.GetComponentInParent<Canvas>() != null)
                { throw new ArgumentException("Use one active display-zero overlay Canvas, and a separate world parent."); }
            GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
            if (raycaster == null || !raycaster.isActiveAndEnabled ||
                raycaster.blockingObjects != GraphicRaycaster.BlockingObjects.None)
                { throw new ArgumentException("The caller must supply an active overlay GraphicRaycaster without 3D blocking."); }
            if (worldParent.gameObject.scene != board.gameObject.scene ||
                board.gameObject.scene != panel.gameObject.scene)
                { throw new ArgumentException("Borrowed world, board and HUD parents must belong to one scene."); }
            // The EventSystem current at creation is borrowed; BorrowedInputReady later requires
            // it to stay current.
            events = EventSystem.current;
            if (events == null || !events.isActiveAndEnabled || events.gameObject.scene != board.gameObject.scene)
                { throw new ArgumentException("The caller must supply the active EventSystem in the same scene."); }
            // The first enabled input module on that EventSystem is borrowed; CanOrbitD1 and
            // PickD1Cell require it to remain the current one.
            input = events.GetComponents<BaseInputModule>().FirstOrDefault(
                module => module != null && module.isActiveAndEnabled);
            if (input == null) { throw new ArgumentException("The caller must supply its enabled input module."); }
            return canvas;
        }

        /// <summary>
        /// Measures both slots in screen space. It succeeds only when the screen size is positive,
        /// both slots are active under the given root canvas, and both rectangles lie within screen
        /// and safe area without overlapping.
        /// </summary>
        private static bool TryMeasure(RectTransform board, RectTransform panel, Canvas canvas,
            out Rect boardRect, out Rect panelRect, out int width, out int height)
        {
            boardRect = panelRect = new Rect();
            width = Screen.width; height = Screen.height;
            if (board == null || panel == null || canvas == null || width <= 0 ||
                height <= 0 || !board.gameObject.activeInHierarchy ||
                !panel.gameObject.activeInHierarchy ||
                board.GetComponentInParent<Canvas>()?.rootCanvas != canvas ||
                panel.GetComponentInParent<Canvas>()?.rootCanvas != canvas ||
                !ScreenRect(board, out boardRect) || !ScreenRect(panel, out panelRect))
                { return false; }
            Rect screen = new Rect(0f, 0f, width, height), safe = Screen.safeArea;
            return ValidRect(safe) && Inside(boardRect, screen) && Inside(panelRect, screen) &&
                Inside(boardRect, safe) && Inside(panelRect, safe) &&
                !boardRect.Overlaps(panelRect);
        }

        /// <summary>
        /// Converts a slot's world corners to screen points with a null camera, which suits an
        /// overlay canvas. Corners come in bottom-left, top-left, top-right, bottom-right order,
        /// and each side must stay within 0.1 units of axis-aligned, so a rotated slot fails.
        /// </summary>
        private static bool ScreenRect(RectTransform slot, out Rect value)
        {
            Vector3[] corners = new Vector3[4];
            slot.GetWorldCorners(corners);
            Vector2 bl = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            Vector2 tl = RectTransformUtility.WorldToScreenPoint(null, corners[1]);
            Vector2 tr = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
            Vector2 br = RectTransformUtility.WorldToScreenPoint(null, corners[3]);
            value = Rect.MinMaxRect(bl.x, bl.y, tr.x, tr.y);
            return ValidRect(value) && Math.Abs(bl.x - tl.x) < 0.1f &&
                Math.Abs(tl.y - tr.y) < 0.1f && Math.Abs(tr.x - br.x) < 0.1f &&
                Math.Abs(br.y - bl.y) < 0.1f;
        }

        /// <summary>
        /// Rejects NaN or infinite components and zero or negative size.
        /// </summary>
        private static bool ValidRect(Rect r)
        {
            return Finite(r.x) && Finite(r.y) && Finite(r.width) && Finite(r.height) &&
                r.width > 0f && r.height > 0f;
        }

        /// <summary>
        /// Allows 0.1 units of slack on each edge. Example: a slot starting at x 99.95 still counts
        /// as inside an area starting at 100.
        /// </summary>
        private static bool Inside(Rect inner, Rect outer)
        {
            return ValidRect(inner) && ValidRect(outer) &&
                inner.xMin >= outer.xMin - 0.1f && inner.yMin >= outer.yMin - 0.1f &&
                inner.xMax <= outer.xMax + 0.1f &&
                inner.yMax <= outer.yMax + 0.1f;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private void ThrowIfDisposed()
        {
            if (disposed) { throw new ObjectDisposedException("F02ClientBattleSurface"); }
        }
        private void RequireReady() { ThrowIfDisposed(); if (!IsReady) { throw new InvalidOperationException("Show a healthy coherent admitted HUD/world composition."); } }

        /// <summary>
        /// Each frame it refits first and skips the ticks unless the refit reports ready. In D1
        /// mode it advances camera and feedback with unscaled time, so Time.timeScale does not slow
        /// them, and passes the feedback state to the HUD's busy flag, automation and result
        /// display.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized || disposed || faulted || rendering || dispatchDepth != 0)
            { return; }
            if (!FitViewport()) { return; }
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame =
                CurrentD1Frame;
            if (frame != null)
            {
                world.TickD1TurnCamera(frame, Time.unscaledDeltaTime);
                world.TickD1Feedback(frame, Time.unscaledDeltaTime);
                hud.SetD1MovementFeedbackBusy(world.HasD1ActionFeedback);
                UpdateD1Compass(frame);
                hud.TickD1Automation(world.HasD1ActionFeedback);
                hud.RefreshD1Result(world.HasD1ActionFeedback);
            }
        }
        /// <summary>
        /// Disabling an initialized surface disposes it, so deactivating the surface object or an
        /// ancestor ends it for good.
        /// </summary>
        private void OnDisable() { if (initialized && !disposed) { Dispose(); } }
        private void OnDestroy() { Dispose(); }
        /// <summary>
        /// Safe to call more than once through the disposed flag. It turns input off, drops D1
        /// state, destroys the board pointer, disposes HUD and world, releases delegates and
        /// borrowed references, then deactivates and destroys its own object.
        /// </summary>
        public void Dispose()
        {
            if (disposed) { return; }
            disposed = true; initialized = false; layoutValid = false;
            if (d1BoardRaycast != null) { d1BoardRaycast.raycastTarget = false; }
            d1BoardRaycast = null; d1Owner = null; d1Frame = null;
            d1WorldFrame = null; d1WorldParent = null; d1DockSlot = null;
            d1OrbitFrame = null;
            if (pointer != null) { pointer.Clear(); pointer = null; }
            if (boardGraphic != null) { boardGraphic.SetActive(false); DestroyOwned(boardGraphic); boardGraphic = null; }
            if (hud != null) { hud.Dispose(); hud = null; }
            if (world != null) { world.Dispose(); world = null; }
            CurrentFeed = null; capture = null;
            requested = null; applied = null;
            boardSlot = hudSlot = null; borrowedWorldParent = null;
            borrowedCanvas = null; borrowedEvents = null; borrowedInput = null;
            if (this != null) { base.gameObject.SetActive(false); DestroyOwned(base.gameObject); }
        }
        /// <summary>
        /// Destroy is used in play mode and DestroyImmediate in edit mode, where deferred
        /// destruction does not run.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value)
        {
            if (value == null) { return; }
            if (Application.isPlaying) { UnityEngine.Object.Destroy(value); }
            else { UnityEngine.Object.DestroyImmediate(value); }
        }
    }
}
