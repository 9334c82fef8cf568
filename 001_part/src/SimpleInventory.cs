/*
 * A capacity-limited inventory. Distinct InventoryItems are kept in one list with their counts in
 * a parallel list, plus a running sum that pushes keep at or under maxItems. Pushes are clamped to
 * the remaining room, and an entry is removed once its count reaches 0. Untargeted pops and peeks
 * pick a random entry. All four fields are protobuf-serialized.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ProtoBuf;
using UnityEngine;
[Serializable]
[ProtoContract]
public class SimpleInventory : Inventory, IEnumerable
{
    /// <summary>
    /// items[i] and itemCounts[i] belong together, and sum is the total of itemCounts.
    /// </summary>
    [ProtoMember(1)]
    public List<InventoryItem> items;
    [ProtoMember(2)]
    public List<int> itemCounts;

    [ProtoMember(3)]
    private int maxItems;
    [ProtoMember(4)]
    private int sum;

    public int GetSum()
    {
        return sum;
    }

    public int GetMax()
    {
        return maxItems;
    }

    public SimpleInventory()
    {
        items = new List<InventoryItem>();
        itemCounts = new List<int>();
    }

    public SimpleInventory(int maxItems)
    {
        this.maxItems = maxItems;
        items = new List<InventoryItem>();
        itemCounts = new List<int>();
        sum = 0;
    }

    public override ItemStack StackFromID(string str)
    {
        return null;
    }

    /// <summary>
    /// Shrinking below sum pops random single items until it fits. With sum 10, resizing to 7 pops
    /// three.
    /// </summary>
    public void Resize(int newSize)
    {
        maxItems = newSize;
        while (sum > maxItems)
        {
            //Overfilled!  Remove items until it's back to normal
            PopItem();
        }
    }

    /// <summary>
    /// First checks that the matching entry holds at least count; otherwise it returns null with
    /// nothing changed. On success it returns the passed type, not the stored instance.
    /// </summary>
    public override InventoryItem PopItem(InventoryItem type, int count)
    {
        int thisCount = 0;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Equals(type))
            {
                thisCount = itemCounts[i];
                break;
            }
        }

        if (thisCount < count)
        {
            return null;
        }

        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Equals(type))
            {
                itemCounts[i] -= count;
                sum -= count;
                if (itemCounts[i] == 0)
                {
                    items.RemoveAt(i);
                    itemCounts.RemoveAt(i);
                }
                break;
            }
        }
        return type;
    }


    /// <summary>
    /// Offers every entry to other with its full count, then empties this inventory and resets sum
    /// to 0.
    /// </summary>
    public override void PushToInventory(Inventory other)
    {
        for (int i = 0; i < items.Count; i++)
        {
            other.PushItem(items[i], itemCounts[i]);
        }
        sum = 0;
        items.Clear();
        itemCounts.Clear();
    }

    /// <summary>
    /// Random.Range with int arguments excludes the upper bound, so i is a valid index.
    /// </summary>
    public override InventoryItem PopItem(bool automated = true)
    {
        if (items.Count > 0)
        {
            int i = UnityEngine.Random.Range(0, items.Count);
            InventoryItem it = items[i];
            itemCounts[i]--;
            sum--;
            if (itemCounts[i] == 0)
            {
                items.RemoveAt(i);
                itemCounts.RemoveAt(i);
            }
            return it;
        }
        else
        {
            return null;
        }
    }

    public override InventoryItem PeekItem(bool automated = true)
    {
        if (items.Count > 0)
        {
            return items[UnityEngine.Random.Range(0, items.Count)];
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// canGive = min(count, maxItems - sum). With max 10, sum 8 and a push of 5, only 2 go in. A
    /// new entry is only added when canGive is above 0.
    /// </summary>
    public override void PushItem(InventoryItem item, int count, bool automated = false)
    {
        int accepting = maxItems - sum;
        int canGive = accepting > count ? count : accepting;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Equals(item))
            {
                itemCounts[i] += canGive;
                sum += canGive;
                return;
            }
        }
        if (canGive <= 0)
        {
            return;
        }
        items.Add(item);
        itemCounts.Add(canGive);

        sum += canGive;
    }

    public bool HasItem()
    {
        return sum > 0;
    }

    /// <summary>
    /// Remaining room, never negative.
    /// </summary>
    public int AcceptingItem()
    {
        if (sum >= maxItems)
        {
            return 0;
        }
        return maxItems - sum;
    }

    /// <summary>
    /// Ignores the item type and checks only total room. With max 10, sum 8 and count 5, it returns
    /// 2.
    /// </summary>
    public override int AcceptingItem(InventoryItem item, int count, bool automated = false)
    {
        if (item == null)
        {
            return 0;
        }
        else
        {
            if (sum + count > maxItems)
            {
                return maxItems - sum;
            } else
            {
                return count;
            }
        }
    }

    /// <summary>
    /// 0 when the item has no entry.
    /// </summary>
    public override int ItemCount(InventoryItem item)
    {
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Equals(item))
            {
                return itemCounts[i];
            }
        }
        return 0;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return null;
    }
}
