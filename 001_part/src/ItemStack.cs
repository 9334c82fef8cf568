/*
 * A single inventory slot that holds one InventoryItem with a count and a capacity, serialized
 * with protobuf. Accepting computes how much of an item fits, Push adds only when everything fits,
 * and Pop removes items and clears the item when empty unless the type is locked. SwapStacks and
 * MergeStacks move contents between two stacks. Push and Pop report a signed change through
 * onChange, while SwapStacks reports each stack's new count.
 */
using System;
using ProtoBuf;
using UnityEngine;

[ProtoContract]
[Serializable]
public class ItemStack : IEquatable<ItemStack> {
	/// <summary>
	/// Protobuf field numbers 1 to 4 identify these values in saved data; filter, strictlyView and
	/// onChange have no ProtoMember and are not written.
	/// </summary>
	[ProtoMember(1)]
	public int maxSize = 0;
	[ProtoMember(2)]
	public int currentCount = 0;
	[ProtoMember(3)]
	public bool keepType = false;
	[ProtoMember(4)]
	public InventoryItem item;
	public Func<InventoryItem, bool> filter;
	[NonSerialized]
	public bool strictlyView = false;
	[NonSerialized]
	public StackModifiedCallback onChange;

	public delegate void StackModifiedCallback(InventoryItem item, int diff, bool automated);

    public bool typed {
    	get {return keepType;}
    }

	public ItemStack() {}

	public ItemStack(int maxSize, bool keepType = false) {
		this.keepType = keepType;
		this.maxSize = maxSize;
		this.item = InventoryItem.empty;
		currentCount = 0;
	}

	public ItemStack(ItemStack other) {
		keepType = other.keepType;
		maxSize = other.maxSize;
		currentCount = other.currentCount;
		// A null source item becomes the empty item instead of null.
		item = other.item == null ? InventoryItem.empty : new InventoryItem(other.item);
	}

	public void SetFilter(Func <InventoryItem, bool> filter) {
		this.filter = filter;
	}

	public void LockItem() {
		keepType = true;
	}

	public void UnlockItem() {
		keepType = false;
	}

    /// <summary>
    /// Checks both directions: each stack's filter must accept the other's item, and a type-locked
    /// stack only swaps with an equal item.
    /// </summary>
    public bool CanSwapStacks(ItemStack other) {
    	// If the other is keep type, we better match up.
	    if (other.keepType) {
	    	if (!other.item.Equals(item))
	    		return false;
	    }

	    if (item != null && other.filter != null) {
	    	if (!other.filter(item))
	    		return false;
	    }

	    if (other.item != null && filter != null) {
	    	if (!filter(other.item))
	    		return false;
	    }

	    // If we are typed, we must match up.
	    if (keepType) {
	    	if (!item.Equals(other.item))
	    		return false;
	    }

	    return true;
    }

    public bool SwapStacks(ItemStack other) {
    	if (!CanSwapStacks(other))
    		return false;

    	InventoryItem tempItem = other.item;
    	int tempCount 		   = other.currentCount;

    	// Only item and count are exchanged; maxSize, keepType, filter and onChange stay with each
    	// stack.
    	other.item = item;
    	other.currentCount = currentCount;

    	item = tempItem;
    	currentCount = tempCount;

    	// The callbacks receive each stack's new count rather than a change amount.
    	if (onChange != null)
    		onChange(item, currentCount, false);
    	if (other.onChange != null)
    		other.onChange(other.item, other.currentCount, false);
	    
	    return true;
    }

    public bool CanMergeStacks(ItemStack other, bool automated = true) {
    	return other.Accepting(item, currentCount, automated) > 0;
    }

    public bool CanMergeCompletely(ItemStack other, bool automated = true) {
    	return other.Accepting(item, currentCount, automated) >= currentCount; 
    }

	public bool MergeStacks(ItemStack other, bool automated = true) {
    	int accepting = other.Accepting(item, currentCount, automated);
    	if (accepting > 0) {
    		// Pops the accepted amount from this stack and pushes it into other, so a partial
    		// amount moves when other cannot take everything.
    		other.Push(Pop(accepting), accepting, automated);
    	}
    	return accepting > 0;
	}

	/// <summary>
	/// Returns how many of count this stack would take, or 0 when the filter rejects the item or a
	/// different item is already set. Example: maxSize 100 holding 90 with count 20 gives 10 when
	/// automated.
	/// </summary>
	public int Accepting(InventoryItem item, int count, bool automated = true) {
		if (filter != null && !filter(item))
			return 0;

		if (this.item.set && !this.item.Equals(item))
			return 0;

		int toAccept;

		// If the count that we would like to push is smaller than what we would accept,
		if (automated) {
			toAccept = (currentCount + count <= maxSize) ? count : (maxSize - currentCount);
		} else {
			int maxProperSize = maxSize;
			// Manual moves of custom items are capped at 50 regardless of maxSize, and the result
			// is clamped at zero.
			if (item.set && item.isCustom) {
				maxProperSize = 50;
			}
			toAccept = (currentCount + count <= maxProperSize) ? count : MathHelper.max(maxProperSize - currentCount, 0);
		}

		return toAccept;
	}

	public bool Push(InventoryItem item, int count, bool automated = true) {
		if (count == 0)
			Console.WriteLine("[INVENTORY] Trying to push 0 items, may have unintended consequences");

		// All or nothing: with 90 of 100 held, pushing 20 fails and changes nothing.
		if (Accepting(item, count, automated) == count) {
			// If we don't have an item previously
			if (currentCount == 0) {
				// An empty stack takes on the pushed item.
				this.item = item;
			}
			currentCount += count;
			if (onChange != null)
				onChange(item, count, automated);
			return true;
		}

		return false;
	}

	public InventoryItem Peek() {
		if (currentCount > 0) {
			return item;
		}

		return null;
	}

	public InventoryItem Pop(int count, bool automated = true) {
		if (currentCount >= count) {
			currentCount -= count;
			InventoryItem output = item;
			// A typed stack keeps its item when emptied, so Accepting still rejects other items.
			if (currentCount == 0 && !keepType) {
				item = InventoryItem.empty;
			}
			if (onChange != null)
				onChange(item, -count, automated);
			return output;
		}
		// Popping more than the current count changes nothing and returns null.
		Console.WriteLine("Tried to pop " + count + " items, but stack only has " + currentCount);
		return null;
	}

	public int Count() {
		return currentCount;
	}

	public override bool Equals(System.Object other) {
		ItemStack c = other as ItemStack;
        if (c == null) {
			return false;        	
        }

        return Equals(c);
	}

	public bool Equals(ItemStack other) {
        if (other == null) {
			return false;        	
        }

        // fast comparison first
        // item check is by reference because items are immutable so we don't need
        // to compare by value. We don't do == because scriptable objects have deprecated equality
        if (!object.ReferenceEquals(other.item, item)) {
        	return false;
        }
        if (other.currentCount != currentCount) {
        	return false;
        }

        return true;
	}

	public override int GetHashCode() {
		return base.GetHashCode();
	}
}
