/*
 * Clears the EventSystem's selected object whenever the pointer leaves this object.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class DeselectOnPointerExit : MonoBehaviour, IPointerExitHandler
{
    public void OnPointerExit(PointerEventData eventData)
    {
        EventSystem.current.SetSelectedGameObject(null);
    }
}
