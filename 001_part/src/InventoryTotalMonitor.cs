/*
 * Shows one item's total on a UI panel. SetItem sets the icon and the name, SetSubscription
 * registers the monitor with a ViewSubscription, and UpdateView gets the total from
 * UnboundedInventory.TotalCountFromSubscription and writes it with an adjustable delta added.
 * ResetView unregisters and clears the delta.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryTotalMonitor : MonoBehaviour, IViewObject
{
    public TextMeshProUGUI title;
    public TextMeshProUGUI count;
    public Image image;
    public GameObject hideOnEmpty;

    private Item item;
    private ViewSubscription sub;
    /// <summary>
    /// Offset added to the displayed number only; hideOnEmpty still follows the raw total.
    /// </summary>
    private int delta = 0;

    public void SetItem(Item item)
    {
        this.item = item;
        if (image != null)
        {
            image.sprite = item.uiTexture;
        }
        if (title != null)
        {
            title.text = item.displayName;
        }
        if(sub != null)
        {
            UpdateView();
        }
    }

    public Item GetItem()
    {
        return item;
    }

    public void SetSubscription(ViewSubscription sub)
    {
        // Skipping the subscription already held keeps this view from registering with it twice.
        if (sub == this.sub)
        {
            return;
        }
        this.sub = sub;
        sub.RequestViewUpdate(this);
        UpdateView();
    }

    /// <summary>
    /// Does nothing until both an item and a subscription are set. The number is formatted with N0
    /// in the current culture, so a total of 1200 with delta -200 shows 1,000 under a comma group
    /// separator.
    /// </summary>
    public void UpdateView()
    {
        if (item == null || sub==null)
        {
            return;
        }
        int totalCount = UnboundedInventory.TotalCountFromSubscription(sub, item.inventoryItem);
        if (hideOnEmpty != null)
        {
            hideOnEmpty.SetActive(totalCount > 0);
        }
        
        count.text = "" + string.Format("{0:N0}", totalCount+delta);
    }

    public void ResetView()
    {
        // Only a subscribed monitor is reset; the item, title and image keep their values.
        if(sub != null)
        {
            sub.UnrequestViewUpdate(this);
            sub = null;
            delta = 0;
        }
    }

    public void SetDelta(int delta)
    {
        this.delta = delta;
        UpdateView();
    }
}
