/*
 * Shows the construction tooltip for this button's item once the pointer has hovered over it, or
 * the button has been selected, for longer than hoverActivationTime. It hides the tooltip again on
 * pointer exit, deselect or disable. Enter and select share the same hover state and start time.
 */
using UnityEngine;
using UnityEngine.EventSystems;

// Receive events when user mouses over item
public class ConstructionButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IItemReferenceHolder, ISelectHandler, IDeselectHandler
{
    private Item item;
    public ConstructionTooltip tooltip;
    public bool showCanBuild = true;

    public bool showItems = true;

    bool hovering;
    public float hoverActivationTime;
    private float pointerEnterTime;

    void Start()
    {
        if (tooltip == null)
        {
            // Falls back to the shared static tooltip when none is assigned.
            tooltip = ConstructionTooltip.main;
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        pointerEnterTime = Time.time;
        hovering = true;
    }
    public void OnSelect(BaseEventData eventDat)
    {
        pointerEnterTime = Time.time;
        hovering = true;
    }

    public void OnDeselect(BaseEventData eventDat)
    {
        hovering = false;
        if(tooltip)
        {
            tooltip.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        // The check for a hidden tooltip makes it open and fill once per hover instead of being
        // rebuilt every frame. SetItem must have supplied an item before this runs.
        if (tooltip && !tooltip.gameObject.activeSelf && hovering && Time.time - pointerEnterTime > hoverActivationTime)
        {
            tooltip.gameObject.SetActive(true);
            tooltip.transform.position = transform.position;
            tooltip.SetItem(item.inventoryItem, showCanBuild, false, showItems);
        }
    }

    public void SetItem(Item item)
    {
        this.item = item;
    }

    public Item GetItem()
    {
        return item;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovering = false;
        if(tooltip)
        {
            tooltip.gameObject.SetActive(false);
        }
    }

    private void OnDisable()
    {
        
        // Hides the tooltip if the button is disabled mid-hover, since no exit event follows.
        if (hovering && tooltip)
        {
            hovering = false;
            tooltip.gameObject.SetActive(false);
        }
    }
}
