/*
 * Gives any Selectable interface sounds through one Attach call. The added component stores the
 * control and routes hover to UiHover and both left press and submit to UiClick through
 * ApplicationRoot.
 */
using IxlaLix.Tactics.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>Plays a presentation sound for pointer and submit events while its control is active and interactable.</summary>
    [DisallowMultipleComponent]
    internal sealed class HomeAudioUiCue : MonoBehaviour, IPointerEnterHandler, IPointerDownHandler, ISubmitHandler
    {
        private Selectable control;

        internal static void Attach(Selectable selectable)
        {
            // Attaching twice does nothing, so each control object has at most one cue.
            if (selectable == null || selectable.GetComponent<HomeAudioUiCue>() != null) return;
            HomeAudioUiCue cue = selectable.gameObject.AddComponent<HomeAudioUiCue>();
            cue.control = selectable;
        }

        private bool Ready => control != null && control.IsActive() && control.IsInteractable();
        public void OnPointerEnter(PointerEventData eventData) { if (Ready) ApplicationRoot.TryPlayPresentationSound(PresentationSoundCue.UiHover); }
        /// <summary>
        /// Only left-button presses play a sound; right and middle presses stay silent.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) { if (Ready && eventData.button == PointerEventData.InputButton.Left) ApplicationRoot.TryPlayPresentationSound(PresentationSoundCue.UiClick); }
        public void OnSubmit(BaseEventData eventData) { if (Ready) ApplicationRoot.TryPlayPresentationSound(PresentationSoundCue.UiClick); }
    }
}
