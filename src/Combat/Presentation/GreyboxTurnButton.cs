using IxlaLix.Tactics.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Combat.Presentation;

/// <summary>Button that plays its feedback sounds and invokes its command on the primary press.</summary>
public sealed class GreyboxTurnButton : Button
{
	/// <summary>
	/// The command fires on press, not on release, after the base Selectable has updated its
	/// pressed and selected state. The confirm cue plays before onClick, so a handler that disables
	/// the button still gets the sound.
	/// </summary>
	public override void OnPointerDown(PointerEventData eventData)
	{
		base.OnPointerDown(eventData);
		if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
		{
			ApplicationRoot.TryPlayPresentationSound(PresentationSoundCue.UiClick);
			onClick.Invoke();
		}
	}

	/// <summary>
	/// The hover cue plays only while the button is active and interactable.
	/// </summary>
	public override void OnPointerEnter(PointerEventData eventData)
	{
		base.OnPointerEnter(eventData);
		if (IsActive() && IsInteractable())
		{
			ApplicationRoot.TryPlayPresentationSound(PresentationSoundCue.UiHover);
		}
	}

	public override void OnPointerClick(PointerEventData eventData)
	{
		// Confirm belongs to the press transition. A second pairing on release would double-fire
		// the observable feedback for one command.
	}

	/// <summary>
	/// Left empty so a keyboard or gamepad submit never invokes the command; only a left press
	/// does.
	/// </summary>
	public override void OnSubmit(BaseEventData eventData)
	{
	}
}
