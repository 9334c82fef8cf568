/*
 * Button that passes pointer hover and navigation selection to BuildAnim, inspecting its item on
 * enter or select and uninspecting it on exit or deselect; clicks do nothing here. build must be
 * assigned before these events fire.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Button))]
public class ItemSelectionButton : MonoBehaviour, IItemReferenceHolder, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler {
	[HideInInspector]
	public PlayerConstruction player;
	Item item;
	[HideInInspector]
	public BuildAnim build;

    public void SetItem(Item item) {
        this.item = item;
    }

    public Item GetItem() {
    	return item;
    }

    public void OnPointerClick(PointerEventData eventData) {}

    public void OnPointerEnter(PointerEventData eventData) {
    	// Pointer hover and keyboard or gamepad selection make the same call, so both input styles
    	// inspect alike.
    	build.SetInspected(item, false, true);
    }

    public void OnPointerExit(PointerEventData eventData) {
    	build.UnsetInspected(item);
    }

    public void OnSelect(BaseEventData eventData) {
    	build.SetInspected(item, false, true);
    }

    public void OnDeselect(BaseEventData eventData) {
		build.UnsetInspected(item);
    }
}
