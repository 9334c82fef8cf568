/*
 * Stores items in a fixed list of ItemStacks and implements the Inventory operations by walking
 * that list in index order, so lower-index stacks are filled, peeked and drained first. Pushes
 * first top up stacks already holding the item and only then offer the rest to every stack. The
 * view section mirrors the inventory into a ViewSubscription: the stack count goes under
 * "crate_stacks" and each stack under "inv" plus its index, and each stack's onChange handler
 * republishes that stack. The static helpers rebuild those keys from a subscription alone, and
 * StackFromID maps such a key back to a live stack.
 */
using ProtoBuf;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

[ProtoContract]
[System.Serializable]
public class CrateInventory : Inventory
{
    [ProtoMember(1)]
    public List<ItemStack> stacks;
    /// <summary>
    /// numStacks and maxStackSize are set only by the sizing constructor; every method below sizes
    /// its loops by stacks.Count instead.
    /// </summary>
    [ProtoMember(2)]
    public int numStacks;
    [ProtoMember(3)]
    public int maxStackSize;

    public CrateInventory() { }

    /// <summary>
    /// Creates numStacks empty stacks, each constructed with maxStackSize; for example (4, 64)
    /// gives four stacks built with 64.
    /// </summary>
    public CrateInventory(int numStacks, int maxStackSize)
    {
        this.numStacks = numStacks;
        this.maxStackSize = maxStackSize;
        stacks = new List<ItemStack>(numStacks);
        for (var i = 0; i < numStacks; ++i)
        {
            stacks.Add(new ItemStack(maxStackSize));
        }
    }

    /// <summary>
    /// Builds a new ItemStack from each of other's stacks, so the two inventories never share stack
    /// objects.
    /// </summary>
    public CrateInventory(CrateInventory other)
    {
        stacks = new List<ItemStack>(other.stacks.Count);
        for (var i = 0; i < other.stacks.Count; ++i)
        {
            stacks.Add(new ItemStack(other.stacks[i]));
        }
    }

    /// <summary>
    /// Hands the full contents of each non-empty stack to other as a non-automated push, then pops
    /// that same count, leaving the stack empty; empty stacks are skipped.
    /// </summary>
    public override void PushToInventory(Inventory other)
    {
        for (var i = 0; i < stacks.Count; ++i)
        {
            if (stacks[i].Count() > 0)
            {
                other.PushItem(stacks[i].item, stacks[i].Count(), false);
                stacks[i].Pop(stacks[i].Count(), false);
            }
        }
    }

    /// <summary>
    /// Takes items from matching stacks in index order, draining a stack whole while it holds less
    /// than what is still wanted. With count 10 and matching stacks of 4 and 8, the first is
    /// emptied (remainder 6) and 6 are popped from the second, returning item. If the matching
    /// stacks run out first, it logs and returns null.
    /// </summary>
    public override InventoryItem PopItem(InventoryItem item, int count)
    {
        int remainder = count;
        for (var i = 0; i < stacks.Count && remainder > 0; ++i)
        {
            if (item.Equals(stacks[i].Peek()))
            {
                if (stacks[i].Count() < remainder)
                {
                    remainder -= stacks[i].Count();
                    stacks[i].Pop(stacks[i].Count());
                }
                else
                {
                    stacks[i].Pop(remainder);
                    return item;
                }
            }
        }
        if (remainder > 0)
        {
            Debug.Log("Could not pop " + count + " items from inventory!");
        }
        return null;
    }

    /// <summary>
    /// Empties the given stack and pushes its contents here; the item returned by stack.Pop is the
    /// type pushed, and the push uses the default automated value of true.
    /// </summary>
    public void GiveStack(ItemStack stack)
    {
        var quantity = stack.Count();
        PushItem(stack.Pop(quantity), quantity);
    }

    /// <summary>
    /// Returns the top item of the first non-empty stack without removing it, or null when every
    /// stack is empty.
    /// </summary>
    public override InventoryItem PeekItem(bool automated = true)
    {
        for (var i = 0; i < stacks.Count; ++i)
        {
            if (stacks[i].Peek() != null)
            {
                return stacks[i].Peek();
            }
        }
        return null;
    }

    /// <summary>
    /// Removes one item from the first non-empty stack; automated does not change the search here.
    /// </summary>
    public override InventoryItem PopItem(bool automated = true)
    {
        for (var i = 0; i < stacks.Count; ++i)
        {
            if (stacks[i].Peek() != null)
            {
                return stacks[i].Pop(1);
            }
        }
        return null;
    }

    /// <summary>
    /// Two passes: the first only tops up stacks whose item equals the incoming one, the second
    /// offers what is left to every stack and lets Accepting decide. With count 20, a matching
    /// stack taking 5 and an empty one taking 64, the first pass pushes 5 and the second 15. An
    /// amount that no stack accepts is not stored and nothing is logged.
    /// </summary>
    public override void PushItem(InventoryItem item, int count, bool automated = true)
    {
        if (item == null)
        {
            return;
        }
        int remainder = count;
        for (var i = 0; i < stacks.Count && remainder > 0; ++i)
        {
            if (stacks[i].item.Equals(item))
            {
                var itemsNeeded = stacks[i].Accepting(item, remainder, automated);
                remainder -= itemsNeeded;
                if(itemsNeeded > 0)
                {
                    stacks[i].Push(item, itemsNeeded, automated);
                }
            }
        }
        if (remainder == 0)
        {
            return;
        }
        for (var i = 0; i < stacks.Count && remainder > 0; ++i)
        {
            var itemsNeeded = stacks[i].Accepting(item, remainder, automated);
            remainder -= itemsNeeded;
            if (itemsNeeded > 0)
            {
                stacks[i].Push(item, itemsNeeded, automated);
            }
        }
    }

    /// <summary>
    /// Asks each stack about the whole count and sums the answers, returning count once the sum
    /// reaches it: for count 10 with stacks answering 6 and 6, the sum is 12 at the second stack
    /// and 10 is returned. Otherwise the partial sum comes back.
    /// </summary>
    public override int AcceptingItem(InventoryItem item, int count, bool automated = true)
    {
        int cumulativeCount = 0;
        for (var i = 0; i < stacks.Count; ++i)
        {
            cumulativeCount += stacks[i].Accepting(item, count, automated);
            if(cumulativeCount >= count)
            {
                return count;
            }
        }
        return cumulativeCount;
    }

    /// <summary>
    /// Totals only the stacks whose top item equals type.
    /// </summary>
    public override int ItemCount(InventoryItem type)
    {
        int totalCount = 0;
        for (var i = 0; i < stacks.Count; ++i)
        {
            if (type.Equals(stacks[i].Peek()))
            {
                totalCount += stacks[i].Count();
            }
        }
        return totalCount;
    }

    public override IEnumerator GetEnumerator()
    {
        return stacks.GetEnumerator();
    }

    /// <summary>
    /// Strips the first SKEY_StackPrefix.Length characters and parses the rest with the invariant
    /// culture, so "inv3" gives stacks[3]; the prefix text itself is not checked. A non-numeric or
    /// out-of-range index returns null.
    /// </summary>
    public override ItemStack StackFromID(string id)
    {
        if(!int.TryParse(id.Substring(SKEY_StackPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int indx))
        {
            return null;
        }
        if(indx >= 0 && indx < stacks.Count)
        {
            return stacks[indx];
        }
        return null;
    }

    // ================= VIEW ABSTRACTION ============== //

    public const string SKEY_StackCountStr = "crate_stacks";
    public const string SKEY_StackPrefix = "inv";

    /// <summary>
    /// Publishes the stack count and every stack, then hooks each stack's onChange so any change
    /// republishes that one stack with the third SetKey argument true. The handler ignores its
    /// arguments. There is no check for a repeated subscription, so without ClearSubscription in
    /// between, each stack gains one more handler per call.
    /// </summary>
    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
        subscription.SetKey(SKEY_StackCountStr, stacks.Count);
        for (var i = 0; i < stacks.Count; ++i)
        {
            int capture = i; // Required for lambda to capture the lexical var within the loop.
            var str = SKEY_StackPrefix + capture;
            subscription.SetKey(str, stacks[capture]);
            stacks[capture].onChange += (InventoryItem item, int bugged123, bool bugged22) =>
            {
                this.subscription.SetKey(str, stacks[capture], true);
            };
        }
    }

    /// <summary>
    /// Sets onChange to null on every stack, which removes the handlers SetSubscription added along
    /// with any other handlers on those stacks.
    /// </summary>
    public override void ClearSubscription()
    {
        base.ClearSubscription();
        for (var i = 0; i < stacks.Count; ++i)
        {
            stacks[i].onChange = null;
        }
    }

    /// <summary>
    /// Rebuilds the stack keys from the published count alone: a count of 3 gives "inv0", "inv1"
    /// and "inv2"; with no count key the list is empty.
    /// </summary>
    public static List<string> StackStringsFromSubscription(ViewSubscription sub)
    {
        List<string> stacks = new List<string>();
        if (sub.TryGetStructKey(SKEY_StackCountStr, out int count))
        {
            for(var i=0;i<count;++i)
            {
                stacks.Add(SKEY_StackPrefix + i);
            }
        }
        return stacks;
    }

    /// <summary>
    /// Sums Count() over the published stacks whose item equals item; keys that the subscription
    /// cannot return as an ItemStack are skipped.
    /// </summary>
    public static int TotalCountFromSubscription(ViewSubscription sub, InventoryItem item)
    {
        var stackStrings = StackStringsFromSubscription(sub);
        int count = 0;
        for(var i=0;i<stackStrings.Count;++i)
        {
            if(sub.TryGetObjectKey(stackStrings[i], out ItemStack stack))
            {
                if(stack.item.Equals(item))
                {
                    count += stack.Count();
                }
            }
        }
        return count;
    }

    /// <summary>
    /// One line per stack, with its item and its count separated by a tab.
    /// </summary>
    public override string ToString()
    {
        string str = "Crate Inventory";
        for(int i=0;i<stacks.Count;++i)
        {
            str += "\n" + stacks[i].item + "\t" + stacks[i].Count();
        }
        return str;
    }
}
