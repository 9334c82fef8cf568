/*
 * Stores an Item on a GameObject so IItemReferenceHolder callers can read it.
 */
using UnityEngine;

public class ItemInfoHolder : MonoBehaviour, IItemReferenceHolder {

	public Item item;

    public void SetItem(Item item) {
    	this.item = item;
    }

    public Item GetItem() {
    	return item;
    }
}
