/*
 * Sends both pointer enter and UI selection to onHover, and both pointer exit and deselection to
 * onUnHover, so mouse and navigation highlighting share the same event hooks.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class Hoverable : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
	public UnityEvent onHover;

	public UnityEvent onUnHover;

	public void OnDeselect(BaseEventData data)
	{
		onUnHover.Invoke();
	}

	public void OnSelect(BaseEventData data)
	{
		onHover.Invoke();
	}

	public void OnPointerEnter(PointerEventData data)
	{
		onHover.Invoke();
	}

	public void OnPointerExit(PointerEventData data)
	{
		onUnHover.Invoke();
	}
}
