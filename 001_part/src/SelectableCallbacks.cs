/*
 * Forwards UI events to UnityEvents set in the inspector. select fires on both selection and
 * pointer hover, deselect fires on deselection, and submit fires on submit or on a pointer click.
 * A pointer click fires submit only while EventSystemManualSelectionOverride.probablyUsingMouse is
 * true.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class SelectableCallbacks : MonoBehaviour, IDeselectHandler, ISelectHandler, ISubmitHandler, IPointerEnterHandler, IPointerClickHandler
{
    public UnityEvent select, submit, deselect;

    public void OnDeselect(BaseEventData eventData)
    {
        if (deselect != null)
            deselect.Invoke();
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (select != null)
            select.Invoke();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (select != null)
            select.Invoke();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (submit != null && EventSystemManualSelectionOverride.probablyUsingMouse)
            submit.Invoke();
    }

    public void OnSubmit(BaseEventData eventData)
    {
        if (submit != null)
            submit.Invoke();
    }
}
