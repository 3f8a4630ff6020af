/*
 * Turns pointer, submit and move events on one card into callbacks supplied by its owner through
 * Bind and Initialize, skipping any callback that is unset. A left click activates only when the
 * same pointer pressed the card under the current binding version, while submit activates at once.
 * Left, right and up moves are forwarded with the card's logical index.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Items.Presentation
{
    public sealed class UnitsCollectionCardNavigation : MonoBehaviour,
        IMoveHandler,
        IPointerDownHandler,
        IPointerClickHandler,
        ISubmitHandler
    {
        private int index;
        private int version;
        /// <summary>
        /// Records the binding version at press time, so a press made before the card is rebound
        /// cannot complete as a click afterwards.
        /// </summary>
        private int pressedVersion;
        private bool pressed;
        private int pressedPointer;
        private Button button;
        private System.Action activate;
        private System.Action<int, int> move;
        private System.Action leave;

        internal void Bind(int logicalIndex, int bindingVersion, System.Action<int, int> navigate, System.Action leaveCards)
        {
            index = logicalIndex;
            version = bindingVersion;
            move = navigate;
            leave = leaveCards;
        }

        internal void Initialize(Button ownedButton, System.Action activateCard)
        {
            button = ownedButton;
            activate = activateCard;
        }

        public void OnPointerDown(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Left)
                return;
            pressed = true;
            pressedVersion = version;
            pressedPointer = data.pointerId;
        }

        public void OnPointerClick(PointerEventData data)
        {
            // Example: pressed under version 3, rebound to version 4 before release, so 3 != 4 and
            // nothing activates.
            bool activated = data.button == PointerEventData.InputButton.Left &&
                pressed && pressedVersion == version && pressedPointer == data.pointerId;
            // Cleared on every click, activated or not, so each activation needs a fresh press.
            pressed = false;
            if (activated && button != null && button.IsActive() && button.IsInteractable())
                activate?.Invoke();
        }

        public void OnSubmit(BaseEventData data)
        {
            pressed = false;
            if (button != null && button.IsActive() && button.IsInteractable())
                activate?.Invoke();
            // Consumed even when the button is inactive or not interactable.
            data.Use();
        }

        public void OnMove(AxisEventData data)
        {
            if (data.moveDir == MoveDirection.Left || data.moveDir == MoveDirection.Right)
            {
                // Left sends -1 and right sends +1 with this card's index; the owner picks the
                // target card.
                move?.Invoke(index, data.moveDir == MoveDirection.Left ? -1 : 1);
                data.Use();
            }
            else if (data.moveDir == MoveDirection.Up)
            {
                leave?.Invoke();
                // Down is neither handled nor consumed.
                data.Use();
            }
        }

        /// <summary>
        /// Drops a pending press so a release after re-enabling cannot activate.
        /// </summary>
        private void OnDisable() { pressed = false; }

        private void OnDestroy()
        {
            move = null;
            leave = null;
            activate = null;
            button = null;
        }
    }
}
