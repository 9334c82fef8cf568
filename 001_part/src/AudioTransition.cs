/*
 * Plays UI sounds through the shared effects system on select, deselect, hover, click and submit.
 * The probablyUsingMouse flag splits overlapping cases: select sounds only without the mouse,
 * while hover always sounds; click sounds only with the mouse, while submit always sounds.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class AudioTransition : MonoBehaviour, IDeselectHandler, ISelectHandler, ISubmitHandler, IPointerEnterHandler, IPointerClickHandler
{
    public AudioGroup selectNoise;
    public AudioGroup deselectNoise;
    public AudioGroup submitNoise;

    public void OnDeselect(BaseEventData eventData)
    {
        if (deselectNoise != null)
            AudioGroupSystem.fxSystem.PlayUIFXGroup(deselectNoise, transform);
    }

    public void OnSelect(BaseEventData eventData)
    {
        // Skipped with the mouse because hovering already plays the select sound.
        if (selectNoise != null && !EventSystemManualSelectionOverride.probablyUsingMouse)
            AudioGroupSystem.fxSystem.PlayUIFXGroup(selectNoise, transform);
    }

    public void OnPointerEnter(PointerEventData eventData) {
        if (selectNoise != null)
            AudioGroupSystem.fxSystem.PlayUIFXGroup(selectNoise, transform);
    }

    public void OnPointerClick(PointerEventData eventData) {
        if (submitNoise != null && EventSystemManualSelectionOverride.probablyUsingMouse)
            AudioGroupSystem.fxSystem.PlayUIFXGroup(submitNoise, transform);
    }

    public void OnSubmit(BaseEventData eventData)
    {
        if (submitNoise != null)
            AudioGroupSystem.fxSystem.PlayUIFXGroup(submitNoise, transform);
    }
}
