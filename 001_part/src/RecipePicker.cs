using System;
using System.Collections.Generic;
using MothershipMaker.UItilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A list of items to choose from, used by the machine panels to pick a factory recipe, an
/// unbuilder filter or a stack to move. SetItemList gives the items, Rebuild lays out one pooled
/// button for each and remembers what to do on a choice; choosing an entry (its Button, or Pick)
/// calls that action with the entry's item.
/// </summary>
public class RecipePicker : MonoBehaviour
{
    public Transform listParent;
    public GameObject itemButtonPrefab;
    public ScrollRect scroll;
    /// <summary>Shown instead of the list when there is nothing to choose.</summary>
    public GameObject emptyListObject;

    private List<InventoryItem> items = new List<InventoryItem>();
    private List<int> counts;
    private ViewSubscription countSubscription;
    private Action<InventoryItem> onPick;
    private List<GameObject> pool = new List<GameObject>();

    /// <summary>
    /// The items to offer, in order. counts, when given, is the number shown beside each item (by
    /// index).
    /// </summary>
    public void SetItemList(List<InventoryItem> items, List<int> counts = null)
    {
        this.items = new List<InventoryItem>(items);
        this.counts = counts;
    }

    /// <summary>
    /// Lays out the list and sets the action for a choice. append keeps the entries already shown
    /// and adds these after them; selectFirst selects the first entry for key and gamepad use. With
    /// countSubscription, each entry shows how many of its item that subscription's inventory holds.
    /// </summary>
    public void Rebuild(Action<InventoryItem> onPick, bool append = false, bool selectFirst = true, ViewSubscription countSubscription = null)
    {
        this.onPick = onPick;
        this.countSubscription = countSubscription;

        int start = 0;
        if (append)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                if (pool[i].activeSelf) start++;
            }
        }
        List<GameObject> fresh = append ? new List<GameObject>() : pool;
        UIHelper.FillPooledListGeneric<InventoryItem>(SetupButton, items.GetEnumerator(), fresh, itemButtonPrefab, listParent);
        if (append)
        {
            pool.AddRange(fresh);
        }

        if (emptyListObject != null)
        {
            emptyListObject.SetActive(items.Count == 0 && start == 0);
        }

        if (selectFirst && pool.Count > 0 && pool[0].activeSelf && EventSystem.current != null)
        {
            EventSystemManualSelectionOverride.SetFirstSelection(pool[0], true);
        }
    }

    private void SetupButton(GameObject ui, InventoryItem item, int index)
    {
        int count = -1;
        if (countSubscription != null)
        {
            count = UnboundedInventory.TotalCountFromSubscription(countSubscription, item);
        }
        else if (counts != null && index < counts.Count)
        {
            count = counts[index];
        }

        IItemReferenceHolder[] holders = ui.GetComponents<IItemReferenceHolder>();
        for (int i = 0; i < holders.Length; i++)
        {
            holders[i].SetItem(item.item);
        }
        ItemDisplay display = ui.GetComponent<ItemDisplay>();
        if (display != null)
        {
            display.SetItem(item, Mathf.Max(count, 0));
            // Without a count the number is hidden rather than showing 0.
            if (display.num != null)
            {
                display.num.gameObject.SetActive(count >= 0);
            }
        }

        if (scroll != null)
        {
            UIHelperStatic.GetOrNewComponent<KeepInScrollView>(ui).target = scroll;
        }

        Button button = ui.GetComponent<Button>();
        if (button != null)
        {
            // Pooled buttons keep their old listeners, so they are cleared first.
            button.onClick.RemoveAllListeners();
            InventoryItem captured = item;
            button.onClick.AddListener(() => Pick(captured));
        }
    }

    /// <summary>
    /// Chooses an item, as clicking its entry does.
    /// </summary>
    public void Pick(InventoryItem item)
    {
        if (onPick != null)
        {
            onPick(item);
        }
    }

    /// <summary>
    /// Chooses the entry at index in the last list given.
    /// </summary>
    public void Pick(int index)
    {
        if (index >= 0 && index < items.Count)
        {
            Pick(items[index]);
        }
    }
}
