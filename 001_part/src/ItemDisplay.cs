/*
 * UI cell that shows an inventory item's sprite, name and count. After the pointer rests on it for
 * hoverActivationTime seconds, it opens a tooltip for that item. Pointer enter sets the hover
 * state, Update checks it each frame, and pointer exit or disable hides the tooltip.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using I2.Loc;

public class ItemDisplay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IItemReferenceHolder {
	InventoryItem item;
	public bool   useHover = true;

	public Image      image;
	public Image[]    images;
	public TextMeshProUGUI num;
	public TextMeshProUGUI title;

	public ItemTooltip tooltip;
	bool hovering;
	public float hoverActivationTime;
	float pointerEnterTime;

	/// <summary>
	/// A null item is ignored and the previous item stays shown; otherwise the count reads 0.
	/// </summary>
	public void SetItem(Item item) {
		if (item != null)
			SetItem(item.inventoryItem, 0);
	}

	public Item GetItem() {
		return item.item;
	}

	public void SetItem(InventoryItem item, int count) {
		if (num != null) { num.text = count + ""; }
		if (title != null) { title.text = item.displayName; }
		if (image != null) { image.sprite = item.uiTexture; }
		// images must be assigned, even if empty; each entry gets the same sprite.
		for (int i = 0; i < images.Length; i++) {
			images[i].sprite = item.uiTexture;
		}
		this.item = item;
	}

	public void OnPointerEnter(PointerEventData data) {
		if (useHover) {
			hovering = true;
			pointerEnterTime = Time.time;
		}
    }

    public void OnPointerExit(PointerEventData data) {
		if (useHover && tooltip != null) {
			hovering = false;
    		tooltip.gameObject.SetActive(false);
		}
    }

    void Update() {
    	if (useHover && tooltip != null && hovering) {
	    	// Once past the delay, the tooltip is re-set every frame while hovering.
	    	if (Time.time - pointerEnterTime > hoverActivationTime) {
		    	tooltip.gameObject.SetActive(true);
		    	tooltip.SetTooltipItem(item, transform);
	    	}
    	}
    }

    void OnDisable() {
    	if (useHover && tooltip != null) {
    		tooltip.gameObject.SetActive(false);
    	}
    }
}
