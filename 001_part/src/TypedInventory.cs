/*
 * An inventory with one fixed ItemStack per allowed item type, keyed by InventoryItem in a
 * dictionary. The constructor creates each stack with its limit and locks its item. Push, pop,
 * accept and count calls go to the matching stack and return 0 or null for types not in the
 * dictionary. SetSubscription publishes the stack count and each stack under "inv" plus its item
 * type to a ViewSubscription, and republishes a stack whenever it changes. ClearSubscription
 * removes those change handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using ProtoBuf;
[Serializable]
[ProtoContract]
public class TypedInventory : Inventory, IEnumerable
{
    [ProtoMember(1)]
    public Dictionary<InventoryItem, ItemStack> stacks;

    /// <summary>
    /// Subscription keys: StackCountStr holds the number of stacks, and StackPrefix plus an item
    /// type names each stack.
    /// </summary>
    public const string StackCountStr = "typed_stacks";
    public const string StackPrefix = "inv";

    public TypedInventory()
    {
       
    }

    /// <summary>
    /// types and maxValues are parallel arrays. The dictionary uses InventoryItem's Equals and
    /// GetHashCode, so two equal types share one key and the later stack replaces the earlier.
    /// </summary>
    public TypedInventory(InventoryItem[] types, int[] maxValues)
    {
        stacks = new Dictionary<InventoryItem, ItemStack>();
        for (int i = 0; i < types.Length; i++)
        {
            var stack = new ItemStack(maxValues[i], true);
            stack.item = types[i];
            stack.LockItem();
            stacks[types[i]] = stack;
        }
    }

    public override void PushToInventory(Inventory other)
    {
        if (stacks == null)
        {
            return;
        }
        foreach (var kvp in stacks)
        {
            ItemStack stack = kvp.Value;
            if (stack.Count() > 0)
            {
                int accepted = other.AcceptingItem(stack.item, stack.Count(), false);
                other.PushItem(stack.item, accepted, false);
                // Only what other accepted is removed; the rest stays in this
                // inventory.
                stack.Pop(accepted, false);
            }
        }
    }

    /// <summary>
    /// Returns null for a type that has no stack.
    /// </summary>
    public override InventoryItem PopItem(InventoryItem type, int count)
    {
        if (stacks.ContainsKey(type))
        {
            return stacks[type].Pop(count);
        }
        return null;
    }

    /// <summary>
    /// Items of a type with no stack are ignored.
    /// </summary>
    public override void PushItem(InventoryItem item, int count, bool automated = true)
    {
        if (stacks.ContainsKey(item))
        {
            stacks[item].Push(item, count, automated);
        }
    }

    /// <summary>
    /// Empties the other stack and pushes its whole count here.
    /// </summary>
    public void GiveStack(ItemStack other)
    {
        int count = other.Count();
        PushItem(other.Pop(count), count);
    }

    /// <summary>
    /// Returns the first stack's item that is non-null, in dictionary enumeration order.
    /// </summary>
    public override InventoryItem PeekItem(bool automated = true)
    {
        foreach (var stack in stacks.Values)
        {
            if (stack.Peek() != null)
            {
                return stack.Peek();
            }
        }
        return null;
    }

    public override InventoryItem PopItem(bool automated = true)
    {
        foreach (var stack in stacks.Values)
        {
            if (stack.Peek() != null)
            {
                return stack.Pop(1);
            }
        }
        return null;
    }

    public override int AcceptingItem(InventoryItem type, int count, bool automated)
    {
        if (stacks.ContainsKey(type))
        {
            return stacks[type].Accepting(type, count, automated);
        }
        return 0;
    }

    public override int ItemCount(InventoryItem type)
    {
        if (stacks.ContainsKey(type) && stacks[type].item.Equals(type))
        {
            return stacks[type].Count();
        }
        return 0;
    }

    public int Count(InventoryItem type)
    {
        if (stacks.ContainsKey(type))
        {
            return stacks[type].Count();
        }
        return 0;
    }

    public override IEnumerator GetEnumerator()
    {
        return stacks.Values.GetEnumerator();
    }

    /// <summary>
    /// Parses the text after the prefix as an item type; "inv12" gives 12, which is mapped through
    /// ItemDatabase to the InventoryItem key. Returns null when parsing fails or no stack has that
    /// key.
    /// </summary>
    public override ItemStack StackFromID(string str)
    {
        if (!int.TryParse(str.Substring(StackPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
        {
            return null;
        }
        ItemStack stack;
        var item = ItemDatabase.singleton.ItemFromType(i);
        stacks.TryGetValue(item.inventoryItem, out stack);
        return stack;
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        // Returning on the same subscription keeps handlers from being added twice.
        if (this.subscription == subscription)
        {
            return;
        }
        base.SetSubscription(subscription);

        subscription.SetKey(StackCountStr, stacks.Count, false);
        foreach (var kvp in stacks)
        {
            int capture = kvp.Key.item.type;
            var stackCapture = kvp.Value;
            subscription.SetKey(StackPrefix + capture.ToString(), stackCapture);
            // The handler reads this.subscription when it runs, so it publishes to whatever
            // subscription is current at that time.
            stackCapture.onChange += (item, d, a) =>
            {
                this.subscription.SetKey(StackPrefix + capture.ToString(), stackCapture);
            };
        }
    }

    public override void ClearSubscription()
    {
        base.ClearSubscription();
        foreach (var kvp in stacks)
        {
            // Assigning null drops every handler on the stack, not only those added here.
            kvp.Value.onChange = null;
        }
    }
}
