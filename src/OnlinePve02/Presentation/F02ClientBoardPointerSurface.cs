/*
 * Routes pointer events on this UI object to bound callbacks: a left press reports its screen
 * position, a right or middle drag drives an orbit sequence (begin, move, end), and scroll events
 * are forwarded. Press and orbit handlers are bound once each, while the scroll handler can be
 * replaced. Only one orbit drag is tracked at a time, keyed by pointer id and button, and left
 * presses are ignored while it lasts. A drag ends when the move handler returns false, when the
 * pointer lifts or the drag ends, or when the component is disabled or cleared. Destroying the
 * component drops every handler.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    [DisallowMultipleComponent]
    public sealed class F02ClientBoardPointerSurface : MonoBehaviour, IPointerDownHandler, IPointerUpHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        private System.Action<Vector2> pressed;
        private System.Func<PointerEventData, bool> beginOrbit;
        private System.Func<PointerEventData, bool> orbit;
        private System.Action endOrbit;
        private System.Func<PointerEventData, bool> scroll;
        private PointerEventData.InputButton orbitButton;
        /// <summary>
        /// Pointer id of the drag that owns the orbit, or null when there is none; having a value
        /// blocks new presses and new drags.
        /// </summary>
        private int? orbitPointerId;

        internal void Initialize(System.Action<Vector2> handler)
        {
            // A second call throws, but after Clear the handler is null again and can be bound
            // anew.
            if (pressed != null) throw new System.InvalidOperationException("Bind this owned pointer receiver only once.");
            pressed = handler ?? throw new System.ArgumentNullException(nameof(handler));
        }

        internal void BindOrbit(System.Func<PointerEventData, bool> begin, System.Func<PointerEventData, bool> move, System.Action end)
        {
            // The guard checks only beginOrbit, so the three orbit callbacks are bound together or
            // not at all.
            if (beginOrbit != null) throw new System.InvalidOperationException("Bind the owned orbit receiver only once.");
            beginOrbit = begin ?? throw new System.ArgumentNullException(nameof(begin));
            orbit = move ?? throw new System.ArgumentNullException(nameof(move));
            endOrbit = end ?? throw new System.ArgumentNullException(nameof(end));
        }

        internal void BindScroll(System.Func<PointerEventData, bool> handler)
        {
            // Unlike the other binders this has no once-only guard, so a later call replaces the
            // handler.
            scroll = handler ?? throw new System.ArgumentNullException(nameof(handler));
        }

        internal void CancelOrbitDrag()
        {
            if (!orbitPointerId.HasValue) return;
            // The id is cleared before endOrbit runs, so a reentrant call from the end callback
            // finds no drag and returns, and endOrbit fires once per drag.
            orbitPointerId = null;
            endOrbit?.Invoke();
        }

        internal void Clear()
        {
            // Cancelling before nulling the handlers lets endOrbit still fire for a drag in
            // progress.
            CancelOrbitDrag();
            pressed = null;
            beginOrbit = null;
            orbit = null;
            endOrbit = null;
            scroll = null;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || eventData == null
                || eventData.button != PointerEventData.InputButton.Left || orbitPointerId.HasValue) return;
            pressed?.Invoke(eventData.position);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!IsCameraDrag(eventData) || orbitPointerId.HasValue || !isActiveAndEnabled
                || eventData.pointerPressRaycast.gameObject != gameObject || beginOrbit?.Invoke(eventData) != true) return;
            orbitPointerId = eventData.pointerId;
            orbitButton = eventData.button;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!OwnsOrbit(eventData)) return;
            // A false result from the move handler, a missing handler or a disabled component all
            // end the drag.
            if (!isActiveAndEnabled || orbit?.Invoke(eventData) != true) CancelOrbitDrag();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Only the pointer and button that began the drag can end it; other releases are
            // ignored.
            if (OwnsOrbit(eventData)) CancelOrbitDrag();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // The second call, after OnPointerUp already ended the drag, finds no owner and does
            // nothing.
            OnPointerUp(eventData);
        }

        public void OnScroll(PointerEventData data)
        {
            if (isActiveAndEnabled && data != null) scroll?.Invoke(data);
        }

        /// <summary>
        /// Both the pointer id and the button must match the ones recorded in OnBeginDrag.
        /// </summary>
        private bool OwnsOrbit(PointerEventData data) =>
            IsCameraDrag(data) && orbitPointerId == data.pointerId && data.button == orbitButton;

        private static bool IsCameraDrag(PointerEventData data) => data != null && (
            data.button == PointerEventData.InputButton.Right || data.button == PointerEventData.InputButton.Middle);

        private static bool IsRight(PointerEventData data) =>
            data != null && data.button == PointerEventData.InputButton.Right;

        /// <summary>
        /// Disabling mid-drag ends the drag so the end callback is not skipped.
        /// </summary>
        private void OnDisable() { CancelOrbitDrag(); }
        private void OnDestroy() { Clear(); }
    }
}
