using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Raises targetTransform while the button is hovered (by pointer or by a VR hand) and lowers it
/// again when the hover ends, easing between the two heights over moveTime seconds.
/// </summary>
public class AnimatedHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Transform targetTransform;
    public Vector3 hoverOffset = new Vector3(0, 0, -0.5f);
    public float moveTime = 0.2f;

    private Vector3 restPosition;
    private bool hovering;
    private float switchTime;

    /// <summary>
    /// Takes the target's current local position as its rest position and drops any hover.
    /// </summary>
    public void ResetStart()
    {
        if (targetTransform != null)
        {
            restPosition = targetTransform.localPosition;
        }
        hovering = false;
        switchTime = Time.time - moveTime;
    }

    public void OnPointerEnter(PointerEventData eventData) { SetHover(true); }
    public void OnPointerExit(PointerEventData eventData) { SetHover(false); }
    private void OnHandHoverBegin(Valve.VR.InteractionSystem.Hand hand) { SetHover(true); }
    private void OnHandHoverEnd(Valve.VR.InteractionSystem.Hand hand) { SetHover(false); }

    private void SetHover(bool hover)
    {
        if (hover != hovering)
        {
            hovering = hover;
            switchTime = Time.time;
        }
    }

    private void Update()
    {
        if (targetTransform == null)
        {
            return;
        }
        float t = moveTime > 0 ? Mathf.Clamp01((Time.time - switchTime) / moveTime) : 1f;
        float amount = Mathf.SmoothStep(0, 1, hovering ? t : 1 - t);
        targetTransform.localPosition = restPosition + hoverOffset * amount;
    }
}
