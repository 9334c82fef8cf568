/*
 * Static UI helpers fill layouts and pooled lists, set progress bars and fill item slots. A
 * Zenject-injected factory, kept in a static field, creates pooled list entries through the DI
 * container, so Inject must run before any pooled fill grows a pool. Pooled fills reuse existing
 * entries in order, create more only when the pool runs short, and deactivate the surplus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class UIHelper
{
    public class Factory : PlaceholderFactory<Transform,GameObject, GameObject> { }

    /// <summary>
    /// Static, so the most recent Inject call sets the factory for every caller.
    /// </summary>
    private static Factory uiFactory;

    [Inject]
    public void Inject(Factory uiFactory)
    {
        UIHelper.uiFactory = uiFactory;
    }

    public static GameObject inventoryTabPrefab;

    /// <summary>
    /// Unity defers Destroy to the end of the frame, so childCount doesn't drop during the loop and
    /// each child is visited.
    /// </summary>
    public static void ClearTransform(Transform parent)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            GameObject.Destroy(parent.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Splits the objects into pages the size of the filler's available slots. With 25 objects and
    /// 10 slots there are 3 tabs, and tab 1 starts at object 10. Tab buttons are rebuilt on each
    /// call, and each button re-enters this method with its own tab index, clearing and finalizing.
    /// </summary>
    public static void FillHexLayout(MultiLayoutFiller filler, int objects, Transform tabLayout, int tab, GameObject tabPrefab, GameObject itemPrefab, Action<GameObject,int> setupCallback, bool clear = true, bool finalize = true)
    {
        if (clear) filler.Clear();
        int firstSlot = 0;
        int available = filler.GetAvailableSize();
        int tabs = (int)Mathf.Ceil((float)objects / (float)available);
        if (tabs > 1 && tabLayout && tabPrefab)
        {
            // Paging only applies when there is more than one tab and both a tab layout and a tab
            // prefab are given. Otherwise firstSlot stays 0 and objects are added from the start.
            firstSlot = available * tab;
            for (int i = 0; i < tabLayout.childCount; i++)
            {
                GameObject.Destroy(tabLayout.GetChild(i).gameObject);
            }
            for (int i = 0; i < tabs; i++)
            {
                GameObject newTabButton = GameObject.Instantiate(tabPrefab, Vector3.zero, Quaternion.identity);
                newTabButton.transform.SetParent(tabLayout, false);
                newTabButton.GetComponentInChildren<Text>().text =i + 1 + "";
                // Copies the loop index so each listener captures its own tab number rather than
                // the shared for-loop variable.
                int catcher = i;
                newTabButton.GetComponent<Button>().onClick.AddListener(() => FillHexLayout(filler, objects, tabLayout, catcher, tabPrefab, itemPrefab, setupCallback, true, true));

            }
        }
        // Adds every object from firstSlot through the last one; this method places no page-size
        // cap on the loop.
        for (int i = firstSlot; i < objects; i++)
        {
            GameObject newItem = GameObject.Instantiate(itemPrefab, Vector3.zero, Quaternion.identity);
            setupCallback(newItem, i);
            filler.AddItem(newItem.transform as RectTransform);
        }

        if(finalize) filler.FinalizeLayout();
    }

    public static void BuildGenericInventory(Transform inventoryLayout, ulong playerID, ViewSubscription mine, ViewSubscription other, List<string> stackIDs, GameObject prefab, ItemTooltip tooltip)
    {
        BuildGenericInventory(inventoryLayout, playerID, mine, other.objectID, stackIDs, prefab, tooltip);
    }

    /// <summary>
    /// Reuses the layout's existing children in order and instantiates new ones only when stack IDs
    /// outnumber them, then deactivates the leftovers. For example, 5 children and 3 stack IDs set
    /// up the first three and hide the last two. Each button is reset before Setup.
    /// </summary>
    public static void BuildGenericInventory(Transform inventoryLayout, ulong playerID, ViewSubscription mine, ulong other, List<string> stackIDs, GameObject prefab, ItemTooltip tooltip)
    {
        int itemCount = 0;
        foreach (string s in stackIDs)
        {
            GameObject newItem;
            if (itemCount < inventoryLayout.transform.childCount)
            {
                newItem = inventoryLayout.transform.GetChild(itemCount).gameObject;
            }
            else
            {
                newItem = GameObject.Instantiate(prefab, inventoryLayout.transform, false);
            }
            newItem.SetActive(true);
            ItemButton button = newItem.GetComponent<ItemButton>();
            button.ResetView();
            button.Setup(s, other, mine.objectID, playerID, mine, tooltip);
            itemCount++;
        }
        for (; itemCount < inventoryLayout.transform.childCount; itemCount++)
        {
            inventoryLayout.transform.GetChild(itemCount).gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Only entries that pass the filter consume pool slots, so the used slots stay contiguous; a
    /// null filter accepts every entry. The enumerator is advanced to its end.
    /// </summary>
    public static void FillPooledListGeneric<T>(Action<GameObject,T,int> action, Func<T,bool> filter, IEnumerator<T> objects, List<GameObject> pool, GameObject poolPrefab, Transform listTransformParent)
    {
        int i = 0;
        while(objects.MoveNext())
        {
            if(filter == null || filter(objects.Current))
            {
                if (i >= pool.Count)
                {
                    // New entries are created through the injected factory, so the container
                    // instantiates them.
                    GameObject newRecipeButton = uiFactory.Create(listTransformParent, poolPrefab);
                    pool.Add(newRecipeButton);
                }
                pool[i].SetActive(true);
                action(pool[i], objects.Current, i);
                i++;
            }
        }

        for (; i < pool.Count; i++)
        {
            pool[i].SetActive(false);
        }
    }

    /// <summary>
    /// Non-generic counterpart for a plain IEnumerator, with no filter and the same reuse and hide
    /// rules.
    /// </summary>
    public static void FillPooledList(Action<GameObject, object, int> action, IEnumerator objects, List<GameObject> pool, GameObject poolPrefab, Transform listTransformParent)
    {
        int i = 0;
        while (objects.MoveNext())
        {
            if (i >= pool.Count)
            {
                GameObject newRecipeButton = uiFactory.Create(listTransformParent, poolPrefab);
                pool.Add(newRecipeButton);
            }
            pool[i].SetActive(true);
            action(pool[i], objects.Current, i);
            i++;
        }

        for (; i < pool.Count; i++)
        {
            pool[i].SetActive(false);
        }
    }

    public static void FillPooledListGeneric<T>(Action<GameObject, T, int> action, IEnumerator<T> objects, List<GameObject> pool, GameObject poolPrefab, Transform listTransformParent)
    {
        FillPooledListGeneric<T>(action, null, objects, pool, poolPrefab, listTransformParent);
    }

    /// <summary>
    /// Pulls the bar's right edge in by the unfilled share of its parent's width. With a parent
    /// width of 200 and progress 0.25, offsetMax.x becomes -150.
    /// </summary>
    public static void SetProgressBar(float progress, RectTransform bar)
    {
        float fullWidth = (bar.transform.parent as RectTransform).rect.width;
        float allowedWidth = fullWidth * (1-progress);
        bar.offsetMax = new Vector2(-allowedWidth, 0);
    }

    public static void SetItemSlot(ViewSubscription sub, string stackID, Image sprite, TextMeshProUGUI title, TextMeshProUGUI count, string countSuffix = "")
    {
        // Shows the stack's sprite, name and count only when the key exists and its item is set.
        // Otherwise it hides the sprite, blanks the title and leaves only the suffix in the count.
        if(sub.TryGetObjectKey<ItemStack>(stackID, out ItemStack stack))
        {
            bool variantUninitialized = false;
            InventoryItem item = stack.item;
            bool success = item != null && item.set;
            if(success && !variantUninitialized)
            {
                if (sprite != null)
                {
                    sprite.gameObject.SetActive(true);
                    // Resets the image to opaque white so no tint from an earlier use remains.
                    sprite.color = new Color(1, 1, 1, 1);
                    // Falls back to the database's empty-item sprite when the item has no UI
                    // texture.
                    sprite.sprite = item.uiTexture == null ? ItemDatabase.singleton.emptyItemSprite : item.uiTexture;
                }
                if (title != null) { title.text = item.displayName; }
                if (count != null) { count.text = ItemButton.DisplayText(stack.Count()) + countSuffix; }
            }
            else
            {
                if (sprite != null)
                {
                    sprite.gameObject.SetActive(false);
                }
                if (title != null) { title.text = ""; }
                if (count != null) { count.text = (countSuffix ?? ""); }
            }
        }
        else
        {
            if (sprite != null)
            {
                sprite.gameObject.SetActive(false);
            }
            if (title != null) { title.text = ""; }
            if (count != null) { count.text = (countSuffix ?? ""); }
        }
    }

    /// <summary>
    /// Unlike SetItemSlot, this dereferences all three arguments without null checks and leaves the
    /// sprite object active.
    /// </summary>
    public static void ClearItemSlot(Image sprite, TextMeshProUGUI title, TextMeshProUGUI count)
    {
        sprite.sprite = null;
        title.text = "";
        count.text = "";
    }
}

/// <summary>
/// A Zenject factory that instantiates a prefab under the given parent through the container.
/// </summary>
public class UIHelperFactory : IFactory<Transform, GameObject, GameObject>
{
    readonly DiContainer _container;

    public UIHelperFactory(DiContainer container)
    {
        _container = container;
    }

    public GameObject Create(Transform transform, GameObject prefab)
    {
        return _container.InstantiatePrefab(prefab, transform);
    }
}
