/*
 * Shows one inventory stack in world space as a sprite and a plain numeric count. Setup
 * unregisters any earlier subscription and clears the visuals before registering with the new one
 * and redrawing. UpdateView keeps the previous sprite when the stack has no item and does nothing
 * when the key is missing.
 */
using TMPro;
using UnityEngine;

public class ItemButton3D : MonoBehaviour, IViewObject
{
    public SpriteRenderer sprite;
    public TextMeshPro count;
    ViewSubscription subscription;
    string stackID;
    public void SetSubscription(ViewSubscription subscription)
    {
        this.subscription = subscription;
        subscription.RequestViewUpdate(this);
    }
    public void ResetView()
    {
        if (subscription != null)
        {
            subscription.UnrequestViewUpdate(this);
        }
        count.text = "";
        sprite.sprite = null;
    }
    public void Setup(string stackID, ViewSubscription subscription)
    {
        ResetView();
        SetSubscription(subscription);
        this.stackID = stackID;
        UpdateView();
    }
    public void UpdateView()
    {
        
        if (subscription.TryGetObjectKey(this.stackID, out ItemStack key))
        {
            InventoryItem inventoryItem = key.item;
            if (inventoryItem != null)
            {
                sprite.sprite = inventoryItem.uiTexture;
            }
            int cnt = key.Count();
            count.text = cnt.ToString();
        }
    }
}
