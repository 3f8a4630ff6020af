// Stand-in for Unity UI's event system: EventSystem (current, selection), event data, handler interfaces,
// event execution up the hierarchy, and EngineHost helpers the player uses to deliver a pointer click
// or typed text to an object as the EventSystem and its input module would.
// Written for this project from Unity's documented behaviour; it is not Unity's code.
using System;
using System.Collections.Generic;
using TMPro;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// ExecuteEvents collects the components of the requested handler interface on an active
    /// object, skipping disabled behaviours, and walks up through the parents when delivery goes up
    /// the hierarchy. EventSystem keeps the enabled systems in a static list whose first entry is
    /// current. Its selection guard refuses a selection change made during another one, so each
    /// real change sends one deselect and then one select.
    /// </summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public enum MoveDirection { Left = 0, Up = 1, Right = 2, Down = 3, None = 4 }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public bool isValid => gameObject != null;
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped here, so this data carries no link to the system,
        /// its input module or its selection, as Unity's does.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }

        /// <summary>Nothing in the stand-in reads whether an event was used.</summary>
        public void Use() { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }

        public MoveDirection moveDir { get; set; } = MoveDirection.None;
    }

    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour { }

    public abstract class BaseRaycaster : UIBehaviour { }

    [DisallowMultipleComponent]
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_EventSystems = new List<EventSystem>();
        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;

        /// <summary>The first enabled EventSystem.</summary>
        public static EventSystem current
        {
            get => s_EventSystems.Count > 0 ? s_EventSystems[0] : null;
            set
            {
                int index = s_EventSystems.IndexOf(value);
                // An EventSystem that is not in the list is ignored without a message here; Unity
                // logs an error when current is set to an unknown EventSystem.
                if (index <= 0) return;
                s_EventSystems.RemoveAt(index);
                s_EventSystems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool alreadySelecting => m_SelectionGuard;

        /// <summary>The first enabled input module on this EventSystem's GameObject.</summary>
        public BaseInputModule currentInputModule
        {
            get
            {
                foreach (BaseInputModule module in GetComponents<BaseInputModule>())
                    if (module.isActiveAndEnabled) return module;
                return null;
            }
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected) return;
                ExecuteEvents.Execute<IDeselectHandler>(m_CurrentSelected, pointer, (h, d) => h.OnDeselect(d));
                m_CurrentSelected = selected;
                ExecuteEvents.Execute<ISelectHandler>(m_CurrentSelected, pointer, (h, d) => h.OnSelect(d));
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        internal override void EngineOnEnable() => s_EventSystems.Add(this);
        internal override void EngineOnDisable() => s_EventSystems.Remove(this);
    }

    /// <summary>Delivers an event to the handlers on a GameObject (only enabled behaviours on an active object).</summary>
    internal static class ExecuteEvents
    {
        private static List<T> Handlers<T>(GameObject target) where T : class, IEventSystemHandler
        {
            var list = new List<T>();
            if (target == null || !target.activeInHierarchy) return list;
            foreach (Component c in target.GetComponents<Component>())
            {
                if (!(c is T handler)) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                list.Add(handler);
            }
            return list;
        }

        public static bool Execute<T>(GameObject target, BaseEventData data, Action<T, BaseEventData> functor) where T : class, IEventSystemHandler
        {
            List<T> handlers = Handlers<T>(target);
            foreach (T handler in handlers)
            {
                try { functor(handler, data); }
                catch (Exception exception) { Debug.LogException(exception, handler as Object); }
            }
            return handlers.Count > 0;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : class, IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData data, Action<T, BaseEventData> functor) where T : class, IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, data, functor)) return t.gameObject;
            return null;
        }
    }
}

namespace UnityEngine
{
    using UnityEngine.EventSystems;

    public static partial class EngineHost
    {
        /// <summary>A left pointer press, release and click on target at a screen point, as the EventSystem's input
        /// module sends them (down and click go up the hierarchy to the first object that handles them; the
        /// selection changes as on a real press). Returns false when the object is missing or inactive, or
        /// nothing handled the press or the click.</summary>
        public static bool Click(GameObject target, Vector2 screenPosition, int pointerId = -1)
        {
            if (target == null || !target.activeInHierarchy) return false;
            EventSystem system = EventSystem.current;
            // The target stands in for a raycast hit, so nothing drawn in front of it can block
            // the press, as Unity's raycasters would.
            var raycast = new RaycastResult { gameObject = target };
            var data = new PointerEventData(system)
            {
                button = PointerEventData.InputButton.Left,
                pointerId = pointerId,
                position = screenPosition,
                pressPosition = screenPosition,
                pointerCurrentRaycast = raycast,
                pointerPressRaycast = raycast,
            };
            if (system != null && ExecuteEvents.GetEventHandler<ISelectHandler>(target) != system.currentSelectedGameObject)
                system.SetSelectedGameObject(null, data);
            // Only the down, up and click events are sent here; a real pointer in Unity also sends
            // enter when it moves over the object and potential-drag when it presses.
            GameObject pressed = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(target, data, (h, d) => h.OnPointerDown((PointerEventData)d));
            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            if (pressed == null) pressed = clickHandler;
            ExecuteEvents.Execute<IPointerUpHandler>(pressed, data, (h, d) => h.OnPointerUp((PointerEventData)d));
            bool clicked = false;
            if (clickHandler != null && clickHandler == ExecuteEvents.GetEventHandler<IPointerClickHandler>(target))
                clicked = ExecuteEvents.Execute<IPointerClickHandler>(clickHandler, data, (h, d) => h.OnPointerClick((PointerEventData)d));
            return pressed != null || clicked;
        }

        /// <summary>Types text into the TMP_InputField on target (or below it) as a user would: selects it,
        /// replaces its text (onValueChanged), and with submit, presses Enter (onSubmit, then onEndEdit).</summary>
        public static bool Type(GameObject target, string text, bool submit)
        {
            if (target == null || !target.activeInHierarchy) return false;
            TMP_InputField field = target.GetComponentInChildren<TMP_InputField>();
            if (field == null || !field.IsActive() || !field.IsInteractable()) return false;
            EventSystem.current?.SetSelectedGameObject(field.gameObject);
            field.text = text ?? string.Empty;
            if (submit) field.SubmitFromHost();
            return true;
        }
    }
}
