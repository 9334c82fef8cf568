/*
 * Splits storage into input stacks and output stacks and uses the automated flag to decide which
 * side a caller may reach. Automated callers push and accept only into inputs, and peek and pop
 * only from outputs. Non-automated callers may also reach the other side: pushes spill into
 * outputs, and peeks and pops fall back to inputs. PopInputItem and PushOutputItem give direct
 * access to the sides the generic methods keep closed. The view section publishes both lists under
 * counted keys with the prefixes "invi" and "invo" and republishes a stack whenever its onChange
 * fires.
 */
using ProtoBuf;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

[ProtoContract]
[ProtoInclude(100, typeof(SmelterInventory))]
[System.Serializable]
public class InputOutputInventory : Inventory
{
    /// <summary>
    /// Serialized lists; SmelterInventory, included under tag 100, and PetAssemblerInventory build
    /// on both of them.
    /// </summary>
    [ProtoMember(1)]
    public List<ItemStack> inputs;
    [ProtoMember(2)]
    public List<ItemStack> outputs;

    public InputOutputInventory() { }

    /// <summary>
    /// Builds inputStacks stacks with inputStackSize and outputStacks stacks with outputStackSize;
    /// for example (2, 1, 64, 64) gives two inputs and one output.
    /// </summary>
    public InputOutputInventory(int inputStacks, int outputStacks, int inputStackSize, int outputStackSize)
    {
        inputs = new List<ItemStack>(inputStacks);
        outputs = new List<ItemStack>(outputStacks);
        for (var i = 0; i < inputStacks; ++i)
        {
            inputs.Add(new ItemStack(inputStackSize));
        }
        for (var i = 0; i < outputStacks; ++i)
        {
            outputs.Add(new ItemStack(outputStackSize));
        }
    }

    /// <summary>
    /// Hands every non-empty input stack, then every non-empty output stack, to other as
    /// non-automated pushes, and pops each stack's full count afterwards.
    /// </summary>
    public override void PushToInventory(Inventory other)
    {
        for (var i = 0; i < inputs.Count; ++i)
        {
            if (inputs[i].Count() > 0)
            {
                other.PushItem(inputs[i].item, inputs[i].Count(), false);
            }
            inputs[i].Pop(inputs[i].Count(), false);
        }
        for (var i = 0; i < outputs.Count; ++i)
        {
            if (outputs[i].Count() > 0)
            {
                other.PushItem(outputs[i].item, outputs[i].Count(), false);
            }
            outputs[i].Pop(outputs[i].Count(), false);
        }
    }

    /// <summary>
    /// Outputs are searched first, so an automated caller only ever sees output items; inputs are
    /// reached only when automated is false.
    /// </summary>
    public override InventoryItem PeekItem(bool automated = true)
    {
        for (var i = 0; i < outputs.Count; ++i)
        {
            if (outputs[i].Peek() != null)
            {
                return outputs[i].Peek();
            }
        }
        if (!automated)
        {
            for (var i = 0; i < inputs.Count; ++i)
            {
                if (inputs[i].Peek() != null)
                {
                    return inputs[i].Peek();
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Removes up to count of type from input stacks in index order, draining smaller stacks whole
    /// first: for count 10 with inputs of 4 and 8 it pops 4, then 6. A shortfall is only logged,
    /// and type is returned in every case.
    /// </summary>
    public InventoryItem PopInputItem(InventoryItem type, int count)
    {
        int remainder = count;
        for (var i = 0; i < inputs.Count && remainder > 0; ++i)
        {
            if (inputs[i].Peek() != null && inputs[i].Peek().Equals(type))
            {
                if (inputs[i].Count() < remainder)
                {
                    remainder -= inputs[i].Count();
                    inputs[i].Pop(inputs[i].Count());
                }
                else
                {
                    inputs[i].Pop(remainder);
                    remainder = 0;
                }
            }
        }
        if (remainder > 0)
        {
            Debug.Log("Could not pop " + count + " items from input inventory, " + remainder + " remaining to pop.");
        }
        return type;
    }

    /// <summary>
    /// Pops one item from the first non-empty output stack; inputs are tried only when automated is
    /// false, and null means nothing was available.
    /// </summary>
    public override InventoryItem PopItem(bool automated = true)
    {
        for (var i = 0; i < outputs.Count; ++i)
        {
            if (outputs[i].Peek() != null)
            {
                return outputs[i].Pop(1);
            }
        }
        if (!automated)
        {
            for (var i = 0; i < inputs.Count; ++i)
            {
                if (inputs[i].Peek() != null)
                {
                    return inputs[i].Pop(1);
                }
            }
        }
        return null;
    }

    // Only allows output inventory pops.
    public override InventoryItem PopItem(InventoryItem type, int count)
    {
        // Drains matching output stacks in index order until count is met. The result is type when
        // at least one item was taken and null when none was: count 5 against a single output of 3
        // pops 3, logs 2 remaining and still returns type.
        int remainder = count;
        for (var i = 0; i < outputs.Count && remainder > 0; ++i)
        {
            if (outputs[i].Peek() != null)
            {
                if (outputs[i].Peek().Equals(type))
                {
                    if (outputs[i].Count() < remainder)
                    {
                        remainder -= outputs[i].Count();
                        outputs[i].Pop(outputs[i].Count());
                    }
                    else
                    {
                        outputs[i].Pop(remainder);
                        remainder = 0;
                    }
                }
            }
        }
        if (remainder > 0)
        {
            Debug.Log("Could not pop " + count + " " + type.displayName + " from outputs inventory, " + remainder + " remaining to pop.");
        }

        if (remainder < count)
        {
            return type;
        }
        return null;
    }

    /// <summary>
    /// Puts all count items into a single output stack or none. The first pass prefers a stack that
    /// already has a top item and accepts the whole count; the second takes any stack that does.
    /// The result is that stack's Push result, or false when no single stack accepts everything.
    /// Unlike PushItem, this fills outputs for automated callers too.
    /// </summary>
    public bool PushOutputItem(InventoryItem item, int count = 1, bool automated = false)
    {
        for (var i = 0; i < outputs.Count; ++i)
        {
            if (outputs[i].Peek() != null && outputs[i].Accepting(item, count, automated) == count)
            {
                return outputs[i].Push(item, count, automated);
            }
        }
        for (var i = 0; i < outputs.Count; ++i)
        {
            if (outputs[i].Accepting(item, count, automated) == count)
            {
                return outputs[i].Push(item, count, automated);
            }
        }
        return false;
    }

    /// <summary>
    /// Tops up only input stacks whose item is non-null and equal to the incoming one. When
    /// automated is false, the rest goes into any output stack that accepts it, and anything still
    /// left is logged. The default here is false while Inventory declares true; C# takes defaults
    /// from the static type of the call, so the same call through an Inventory reference runs as
    /// automated.
    /// </summary>
    public override void PushItem(InventoryItem item, int count, bool automated = false)
    {
        int remainder = count;
        for (var i = 0; i < inputs.Count && remainder > 0; ++i)
        {
            if (inputs[i].item != null && inputs[i].item.Equals(item))
            {
                var pushCount = inputs[i].Accepting(item, remainder, automated);
                inputs[i].Push(item, pushCount, automated);
                remainder -= pushCount;
            }
        }
        if (remainder == 0)
        {
            return;
        }
        if (!automated)
        {
            // If non-automated (player) add to the filtered output inventory.
            for (var i = 0; i < outputs.Count && remainder > 0; ++i)
            {
                var pushCount = outputs[i].Accepting(item, remainder, automated);
                outputs[i].Push(item, pushCount, automated);
                remainder -= pushCount;
            }
        }
        if (remainder > 0)
        {
            Debug.Log("Could not push " + count + " items to inventory, " + remainder + " remaining");
        }
    }

    /// <summary>
    /// Same capped sum as AcceptingItem, over output stacks only: for count 10 with outputs
    /// answering 4 and 3 it returns 7. The sum spans several stacks, while PushOutputItem needs one
    /// stack to take the whole count.
    /// </summary>
    public int AcceptingOutputItem(InventoryItem item, int count, bool automated = false)
    {
        int cumulativeCount = 0;
        for (var i = 0; i < outputs.Count; ++i)
        {
            cumulativeCount += outputs[i].Accepting(item, count, automated);
            if (cumulativeCount >= count)
            {
                return count;
            }
        }
        return cumulativeCount;
    }

    /// <summary>
    /// Sums what each input stack would take of the whole count, adds output stacks only for
    /// non-automated callers, and caps the result at count; for count 10 with inputs answering 6
    /// and 6 it returns 10 at the second stack.
    /// </summary>
    public override int AcceptingItem(InventoryItem item, int count, bool automated = false)
    {
        int cumulativeCount = 0;
        for (var i = 0; i < inputs.Count; ++i)
        {
            cumulativeCount += inputs[i].Accepting(item, count, automated);
            if (cumulativeCount >= count)
            {
                return count;
            }
        }
        if (!automated)
        {
            for (var i = 0; i < outputs.Count; ++i)
            {
                cumulativeCount += outputs[i].Accepting(item, count, automated);
                if (cumulativeCount >= count)
                {
                    return count;
                }
            }
        }
        return cumulativeCount;
    }

    /// <summary>
    /// Counts input stacks only; items in outputs are not included.
    /// </summary>
    public override int ItemCount(InventoryItem item)
    {
        int totalCount = 0;
        for (var i = 0; i < inputs.Count; ++i)
        {
            if (item.Equals(inputs[i].Peek()))
            {
                totalCount += inputs[i].Count();
            }
        }
        return totalCount;
    }

    /// <summary>
    /// True when any input stack's top item equals item.
    /// </summary>
    public bool HasInputItem(InventoryItem item)
    {
        for (var i = 0; i < inputs.Count; ++i)
        {
            if (inputs[i].Peek() != null && inputs[i].Peek().Equals(item))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Enumerates all input stacks, then all output stacks, each in index order.
    /// </summary>
    public override IEnumerator GetEnumerator()
    {
        return inputs.Concat(outputs).GetEnumerator();
    }

    // ================= VIEW ABSTRACTION ============== //
    public const string InputCountStr = "inout_ins";
    public const string OutputCountStr = "inout_outs";
    /// <summary>
    /// Each stack is published as its prefix plus its index: "invi0" is the first input and "invo2"
    /// the third output.
    /// </summary>
    public const string InputPrefix = "invi";
    public const string OutputPrefix = "invo";

    /// <summary>
    /// Resolves a view key back to a live stack by its prefix: "invi1" gives inputs[1] and "invo0"
    /// gives outputs[0]. The index is parsed with the invariant culture, and an unparsable or
    /// out-of-range index, or any other prefix, returns null.
    /// </summary>
    public override ItemStack StackFromID(string str)
    {
        if (str.StartsWith(InputPrefix, StringComparison.Ordinal))
        {
            if(!int.TryParse(str.Substring(InputPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int indx))
            {
                return null;
            }
            if(indx < 0 || indx >= inputs.Count)
            {
                return null;
            }
            return inputs[indx];
        }
        if (str.StartsWith(OutputPrefix, StringComparison.Ordinal))
        {
            if (!int.TryParse(str.Substring(OutputPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int indx))
            {
                return null;
            }
            if (indx < 0 || indx >= outputs.Count)
            {
                return null;
            }
            return outputs[indx];
        }
        return null;
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        // Returning early for the subscription already held keeps a second set of onChange
        // handlers from being attached to every stack.
        if (subscription == this.subscription)
        {
            return;
        }
        base.SetSubscription(subscription);
        
        subscription.SetKey(InputCountStr, inputs.Count);
        subscription.SetKey(OutputCountStr, outputs.Count);
        // Each handler captures its own index and key and reads this.subscription when it fires,
        // so a change that arrives while no subscription is set publishes nothing.
        for (var i = 0; i < inputs.Count; ++i)
        {
            int capture = i; // Required for lambda call, all lexical variables should persist to stack
            var str = InputPrefix + i;
            subscription.SetKey(str, inputs[i]);
            inputs[i].onChange += (InventoryItem item, int bugged123, bool bugged22) =>
            {
                if (this.subscription != null)
                {
                    this.subscription.SetKey(str, inputs[capture], true);
                }
            };
        }
        for (var i = 0; i < outputs.Count; ++i)
        {
            int capture = i; // Required for lambda call, all lexical variables should persist to stack
            var str = OutputPrefix + i;
            subscription.SetKey(str, outputs[i]);
            outputs[i].onChange += (InventoryItem item, int bugged123, bool bugged22) =>
            {
                if (this.subscription != null)
                {
                    this.subscription.SetKey(str, outputs[capture], true);
                }
            };
        }
    }

    /// <summary>
    /// Drops the subscription and sets onChange to null on every input and output stack, removing
    /// the handlers from SetSubscription along with any others.
    /// </summary>
    public override void ClearSubscription()
    {
        base.ClearSubscription();
        for (var i = 0; i < inputs.Count; ++i)
        {
            inputs[i].onChange = null;
        }
        for (var i = 0; i < outputs.Count; ++i)
        {
            outputs[i].onChange = null;
        }
    }

    /// <summary>
    /// Rebuilds input keys from the published count: a count of 2 gives "invi0" and "invi1", and
    /// with no count key the list is empty. OutputStringsFromSubscription does the same for
    /// outputs.
    /// </summary>
    public static List<string> InputStringsFromSubscription(ViewSubscription sub)
    {
        List<string> strings = new List<string>();
        if(sub.TryGetStructKey(InputCountStr, out int count))
        {
            for (var i = 0; i < count; ++i)
            {
                strings.Add(InputPrefix + i);
            }
        }
        return strings;
    }

    public static List<string> OutputStringsFromSubscription(ViewSubscription sub)
    {
        List<string> strings = new List<string>();
        if (sub.TryGetStructKey(OutputCountStr, out int count))
        {
            for (var i = 0; i < count; ++i)
            {
                strings.Add(OutputPrefix + i);
            }
        }
        return strings;
    }

}
