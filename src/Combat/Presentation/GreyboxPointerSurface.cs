/*
 * Forwards left-button pointer presses on this object to the Pressed callback, passing the screen
 * position.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace IxlaLix.Tactics.Combat.Presentation;

/// <summary>Reports primary pointer presses with their screen position.</summary>
public sealed class GreyboxPointerSurface : MonoBehaviour, IPointerDownHandler
{
	internal System.Action<Vector2> Pressed;

	public void OnPointerDown(PointerEventData eventData)
	{
		if (eventData.button == PointerEventData.InputButton.Left)
		{
			Pressed?.Invoke(eventData.position);
		}
	}

	/// <summary>
	/// Clearing the delegate on destroy releases the subscribers so this object no longer holds
	/// them.
	/// </summary>
	private void OnDestroy() => Pressed = null;
}
