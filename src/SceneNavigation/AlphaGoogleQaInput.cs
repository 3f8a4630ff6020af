/*
 * Creates an EventSystem with an Input System UI module under the given parent, keeping its local
 * placement.
 */
using UnityEngine;

namespace IxlaLix.Tactics.SceneNavigation
{
    public static class AlphaGoogleQaInput
    {
        public static void Create(Transform parent)
        {
            var objectForQa = new GameObject("Alpha Input", typeof(UnityEngine.EventSystems.EventSystem), typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule));
            objectForQa.transform.SetParent(parent, false);
            var module = objectForQa.GetComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
            // Mouse, pen and touch all drive one shared UI pointer.
            module.pointerBehavior = UnityEngine.InputSystem.UI.UIPointerBehavior.SingleUnifiedPointer;
        }
    }
}
