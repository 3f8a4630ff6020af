// Stand-in for the Unity Input System: a keyboard that is never pressed (the player delivers pointer
// input through EngineHost) and the UI input module the game adds to its EventSystems.
// Written for this project from the Input System's documented behaviour; it is not its code.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool wasPressedThisFrame => false;
    }

    public class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Keyboard
    {
        private static readonly Keyboard s_Current = new Keyboard();

        public static Keyboard current => s_Current;

        public KeyControl f11Key { get; } = new KeyControl();
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>Named by a using line of the game; nothing in it is called.</summary>
    public static class InputState { }
}

namespace UnityEngine.InputSystem.UI
{
    public enum UIPointerBehavior { SingleMouseOrPenButMultiTouchAndTrack = 0, SingleUnifiedPointer = 1, AllPointersAsIs = 2 }

    public class InputSystemUIInputModule : BaseInputModule
    {
        public UIPointerBehavior pointerBehavior { get; set; }
    }
}
