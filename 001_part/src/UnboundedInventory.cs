/*
 * An inventory with no capacity limit, kept as a list with one ItemStack per distinct item. Each
 * stack is created with int.MaxValue capacity and locked to its first item. A stack's list index
 * is its subscription key ("inv" plus index), and "unb_st" holds the stack count. The static
 * helpers rebuild or query an inventory from those keys on the viewing side. Stacks created while
 * a subscription is set are published at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using ProtoBuf;
[Serializable]
[ProtoContract]
public class UnboundedInventory : Inventory, IEnumerable
{
    [ProtoMember(1)]
    public List<ItemStack> stacks = new List<ItemStack>();

    public const string SKEY_StackCountStr = "unb_st";
    public const string SKEY_StackPrefix = "inv";

    public UnboundedInventory()
    {
        
    }

    /// <summary>
    /// Re-pushes each stack's item and currentCount, so the copy builds its own ItemStack objects
    /// and has no subscription.
    /// </summary>
    public UnboundedInventory(UnboundedInventory other)
    {
        for (int i = 0; i < other.stacks.Count; i++)
        {
            PushItem(other.stacks[i].item, other.stacks[i].currentCount, false);
        }
    }

    /// <summary>
    /// Pops from the first stack whose item equals type, and returns null when none does.
    /// </summary>
    public override InventoryItem PopItem(InventoryItem type, int count)
    {
        for (int i = 0; i < stacks.Count; i++)
        {
            if (type.Equals(stacks[i].item))
            {
                return stacks[i].Pop(count);
            }
        }
        return null;
    }

    public override void PushToInventory(Inventory other)
    {

    }

    /// <summary>
    /// Stacks stay in the list when empty, so this skips them and pops one item from the first
    /// non-empty stack in list order.
    /// </summary>
    public override InventoryItem PopItem(bool automated = true)
    {
        for (int i = 0; i < stacks.Count; i++)
        {
            if (stacks[i].Count() > 0)
            {
                return stacks[i].Pop(1);
            }
        }
        return null;
    }

    public override InventoryItem PeekItem(bool automated = true)
    {
        for (int i = 0; i < stacks.Count; i++)
        {
            if (stacks[i].Count() > 0)
            {
                return stacks[i].Peek();
            }
        }
        return null;
    }

    /// <summary>
    /// A null item or a zero count is ignored. A matching stack grows; otherwise a new stack is
    /// appended at the end.
    /// </summary>
    public override void PushItem(InventoryItem item, int count, bool automated = false)
    {
        if (item == null)
            return;

        if (count == 0)
            return;

        for (int i = 0; i < stacks.Count; i++)
        {
            if (item.Equals(stacks[i].item))
            {
                stacks[i].Push(item, count, automated);
                return;
            }
        }
        ItemStack newStack = new ItemStack(int.MaxValue, false);
        stacks.Add(newStack);

        newStack.Push(item, count, automated);
        newStack.LockItem();

        if (subscription != null)
        {
            subscription.SetKey(SKEY_StackCountStr, stacks.Count, false);
            // The key is the stack's list index. Nothing in this class removes stacks, so each
            // index keeps naming the same stack.
            int capture = stacks.Count - 1;
            subscription.SetKey(SKEY_StackPrefix + capture, stacks[capture]);
            newStack.onChange += (it, d, a) =>
            {
                subscription.SetKey(SKEY_StackPrefix + capture, stacks[capture]);
            };
        }
    }

    /// <summary>
    /// Always accepts the full count.
    /// </summary>
    public override int AcceptingItem(InventoryItem item, int count, bool automated = false)
    {
        return count;
    }

    public override int ItemCount(InventoryItem item)
    {
        for (int i = 0; i < stacks.Count; i++)
        {
            if (stacks[i].item.Equals(item))
            {
                return stacks[i].Count();
            }
        }
        return 0;
    }

    /// <summary>
    /// Fetches each published stack and skips any whose item does not resolve to an Item. The rest
    /// are merged into a fresh inventory, so entries with the same item combine.
    /// </summary>
    public static UnboundedInventory BuildInventoryFromSubscription(ViewSubscription subscription)
    {
        var l = StackStringsFromSubscription(subscription);
        UnboundedInventory inv = new UnboundedInventory();
        for (int i = 0; i < l.Count; i++)
        {
            if (subscription.TryGetObjectKey(l[i], out ItemStack stack) && stack.item.item != null)
            {
                inv.PushItem(stack.item, stack.Count());
            }
        }
        return inv;
    }

    /// <summary>
    /// A count of 3 gives "inv0", "inv1" and "inv2"; with no count key the list is empty.
    /// </summary>
    public static List<string> StackStringsFromSubscription(ViewSubscription sub)
    {
        List<string> stacks = new List<string>();
        if (sub.TryGetStructKey(SKEY_StackCountStr, out int count))
        {
            for (int i = 0; i < count; i++)
            {
                stacks.Add(SKEY_StackPrefix + i);
            }
        }
        return stacks;
    }

    /// <summary>
    /// "inv2" parses to 2 and returns stacks[2]; text that does not parse returns null.
    /// </summary>
    public override ItemStack StackFromID(string str)
    {
       if (!int.TryParse(str.Substring(SKEY_StackPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
        {
            return null;
        }
        return stacks[i];
    }

    public override void SetSubscription(ViewSubscription sub)
    {
        base.SetSubscription(sub);

        subscription.SetKey(SKEY_StackCountStr, stacks.Count, false);

        for (int i = 0; i < stacks.Count; i++)
        {
            // Copying i gives each handler its own index, so each stack republishes only its own
            // key.
            int capture = i;
            subscription.SetKey(SKEY_StackPrefix + capture, stacks[capture]);
            stacks[capture].onChange += (item, d, a) =>
            {
                subscription.SetKey(SKEY_StackPrefix + capture, stacks[capture]);
            };
        }
    }

    public override void ClearSubscription()
    {
        base.ClearSubscription();
    }

    public override IEnumerator GetEnumerator()
    {
        return stacks.GetEnumerator();
    }

    /// <summary>
    /// Returns the count of the first stack that matches item, or 0 when none does.
    /// </summary>
    public static int TotalCountFromSubscription(ViewSubscription sub, InventoryItem item)
    {
        var l = StackStringsFromSubscription(sub);
        int count = 0;
        for (int i = 0; i < l.Count; i++)
        {
            if (sub.TryGetObjectKey(l[i], out ItemStack stack) && stack.item.Equals(item))
            {
                return stack.Count();
            }
        }
        return count;
    }

    /// <summary>
    /// Returns the key of the first stack whose item equals item, or null when none does.
    /// </summary>
    public static string StackStringFromSubscriptionForItem(ViewSubscription subscription, InventoryItem item)
    {
        var l = StackStringsFromSubscription(subscription);
        for (int i = 0; i < l.Count; i++)
        {
            if (subscription.TryGetObjectKey(l[i], out ItemStack stack) && stack.item.Equals(item))
            {
                return l[i];
            }
        }
        return null;
    }
}
