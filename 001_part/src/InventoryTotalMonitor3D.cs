/*
 * World-space version of the total monitor: it shows an item's icon and name and the total that
 * UnboundedInventory.TotalCountFromSubscription reports for it, with no delta and no hiding. It
 * registers for view updates in SetSubscription and unregisters in ResetView and again in
 * OnDestroy.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;


/* Three D inventory monitors do not go into a container, so this object stands alone.
 * The monitors only display a single inventory type across all inventories.
 */
public class InventoryTotalMonitor3D : MonoBehaviour, IViewObject
{
    public TextMeshPro count;
    public TextMeshPro title;
    public SpriteRenderer image;

    private Item item;
    private ViewSubscription sub;

    List<string> inventoryStrings;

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
    }

    public Item GetItem()
    {
        return item;
    }

    /// <summary>
    /// There is no check for a repeated subscription, so each call runs RequestViewUpdate again.
    /// </summary>
    public void SetSubscription(ViewSubscription sub)
    {
        this.sub = sub;
        sub.RequestViewUpdate(this);
        UpdateView();
    }

    public void UpdateView()
    {
        if (item == null || sub==null)
        {
            return;
        }
        int totalCount = UnboundedInventory.TotalCountFromSubscription(sub, item.inventoryItem);
        count.text = "" + string.Format("{0:N0}", totalCount);
    }

    /// <summary>
    /// Unregisters and blanks the icon and the count, but sub stays set, so OnDestroy calls
    /// UnrequestViewUpdate for it again; the title keeps its text.
    /// </summary>
    public void ResetView()
    {
        if(sub != null)
        {
            sub.UnrequestViewUpdate(this);
            inventoryStrings = null;
            image.sprite = null;
            count.text = "";
        }
    }

    /// <summary>
    /// Unregisters from any subscription still held when the object is destroyed.
    /// </summary>
    public void OnDestroy()
    {
        if(sub != null)
        {
            sub.UnrequestViewUpdate(this);
        }
    }
}
