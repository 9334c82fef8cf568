/*
 * Shows the hovered item's display name in a shared tooltip once the pointer has rested for
 * tooltipTime seconds. Pointer enter records the time and starts a coroutine that runs until the
 * pointer leaves. After the delay, the coroutine fills in the tooltip, shows it and moves it to
 * the mouse, once per hover. Pointer exit or disabling hides the tooltip through its Animator's
 * Visible flag and resets the hover state.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

using System.Collections;

public class SimpleItemTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    
    public float tooltipTime = 0.15f;

    float enterTime = 0.0f;

    bool hovering = false;

    bool set = false;

    string text;

    /// <summary>
    /// The field is static, so every instance shares one tooltip. It is taken from
    /// TooltipText.tooltip by the first instance to start while the field is null.
    /// </summary>
    static TooltipInfo tooltip;

    void Start() {
        if(tooltip == null)
            tooltip = TooltipText.tooltip;
    }

    public void OnPointerEnter(PointerEventData eventData) {
		
        IItemReferenceHolder item = GetComponent<IItemReferenceHolder>();

        // Hovering over a holder with no item does nothing.
        if(item.GetItem() != null)
        {
            text = item.GetItem().displayName;

            enterTime = Time.time;

            hovering = true;

            if(tooltip != null)
                StartCoroutine(HoverCheck());
        }
    }

    public void OnPointerExit(PointerEventData eventData) {

        if(tooltip != null)
             tooltip.GetComponent<Animator>().SetBool("Visible", false);

        hovering = false;

        set = false;
    }

    IEnumerator HoverCheck() {
        
        while(hovering) {
            
            if(tooltip == null) {
                yield return null;
            }

            // The set flag means the text and position are written once per hover. With the
            // default 0.15, the tooltip appears on the first frame more than 0.15 seconds after
            // the pointer entered.
            if(!set && (Time.time - enterTime) > tooltipTime) {

                tooltip.GetComponentInChildren<Text>().text = text;

                tooltip.GetComponent<Animator>().SetBool("Visible", true);

                Vector3 mousePos;

                if(tooltip.tooltipCamera == null) {

                    mousePos = (Vector3) Input.mousePosition;

                } else {

                    // With a camera, the screen position is converted to world space. Without one,
                    // the raw screen position is used directly.
                    mousePos = tooltip.tooltipCamera.ScreenToWorldPoint((Vector3) Input.mousePosition);
                }

                // Depth comes from the parent's z, so the tooltip sits in the same plane as this
                // element's parent.
                tooltip.transform.position = new Vector3(mousePos.x, mousePos.y, transform.parent.position.z);

                set = true;
            }

            yield return new WaitForEndOfFrame();
        }

        yield return null;
    }

    void OnDisable() {
		
        // If the element is disabled during a hover, the tooltip is hidden and the hover flags are
        // cleared.
        if(hovering) {
			
            if(tooltip != null)
                tooltip.GetComponent<Animator>().SetBool("Visible", false);

            hovering = false;

            set = false;
        }
    }
}
