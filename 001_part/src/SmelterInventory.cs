/*
 * Narrows push and accept from InputOutputInventory to a single target stack per item, chosen by
 * CorrectStack. The choice is an input stack already holding the item, otherwise the first empty
 * input; only non-automated callers fall through to a matching or empty output. A push puts into
 * that stack whatever it accepts and logs the rest.
 */
using UnityEngine;

/* Smelter restricts stacks to only accept a single item type through the push method.
 */
[ProtoBuf.ProtoContract(IgnoreListHandling = true)]
[ProtoBuf.ProtoInclude(100, typeof(PetAssemblerInventory))]
[System.Serializable]
public class SmelterInventory : InputOutputInventory
{
    public SmelterInventory() { }

    public SmelterInventory(int inputStacks, int outputStacks, int inputStackSize, int outputStackSize) :
        base(inputStacks, outputStacks, inputStackSize, outputStackSize)
    { }

    /// <summary>
    /// Only the chosen stack is filled: if the matching input takes 2 of 5, the other 3 are logged
    /// and not offered to any other stack. A null stack is logged as an error and nothing is
    /// pushed.
    /// </summary>
    public override void PushItem(InventoryItem item, int count, bool automated = true)
    {
        var correctStack = CorrectStack(item, automated);
        if (correctStack == null)
        {
            Debug.LogError("[INVENTORY] Could not find space for " + item.displayName + ",  in smelter: null stack.");
            return;
        }
        int remainder = count;
        var pushCount = correctStack.Accepting(item, count, automated);
        correctStack.Push(item, pushCount, automated);
        remainder -= pushCount;

        if (remainder == 0)
        {
            return;
        }
        if (remainder > 0)
        {
            Debug.Log("[INVENTORY] Could not push " + count + " items to smelter inventory, " + remainder + " remaining");
        }
    }

    /// <summary>
    /// Reports only what the chosen stack accepts, capped at count, or 0 when no stack qualifies,
    /// so it agrees with PushItem.
    /// </summary>
    public override int AcceptingItem(InventoryItem item, int count, bool automated = true)
    {
        var correctStack = CorrectStack(item, automated);
        if(correctStack == null)
        {
            return 0;
        }
        var acceptCount = correctStack.Accepting(item, count, automated);
        if (acceptCount >= count)
        {
            return count;
        }
        return acceptCount;
    }

    /// <summary>
    /// Order of choice: an input whose item is non-null and equal, then an input with Count() of 0,
    /// then for non-automated callers the same two checks over outputs; null when nothing
    /// qualifies.
    /// </summary>
    private ItemStack CorrectStack(InventoryItem item, bool automated=true)
    {
        ItemStack correctStack = null;
        for (var i = 0; i < inputs.Count; ++i)
        {
            if (inputs[i].item != null && inputs[i].item.Equals(item))
            {
                return inputs[i];
            }
        }
        if (correctStack == null)
        {
            for (var i = 0; i < inputs.Count; ++i)
            {
                if (inputs[i].Count() == 0)
                {
                    return inputs[i];
                }
            }
        }
        if (!automated)
        {
            for (var i = 0; i < outputs.Count; ++i)
            {
                if (outputs[i].item != null && outputs[i].item.Equals(item))
                {
                    return outputs[i];
                }
            }
            for (var i = 0; i < outputs.Count; ++i)
            {
                if (outputs[i].Count() == 0)
                {
                    return outputs[i];
                }
            }
        }
        return correctStack;
    }
}
