using System.Collections;

/// <summary>
/// Base for all inventories. The automated flag marks machine or conveyor access, as opposed to a
/// player action.
/// </summary>
[System.Serializable]
public abstract class Inventory : IEnumerable
{
    /// <summary>
    /// The subscription is runtime-only view state, so it is not persisted with the contents.
    /// </summary>
    [System.NonSerialized]
    protected ViewSubscription subscription;
    public abstract InventoryItem PeekItem(bool automated = true);
    public abstract InventoryItem PopItem(bool automated = true);
    /// <summary>
    /// Pops up to count many of specified item derivative from this inventory. 
    /// If returned item reference does not equal supplied type, assume a failure and no items popped.
    /// </summary>
    /// <param name="item"></param>
    /// <param name="count"></param>
    /// <returns>Item popped of same type or null if no item popped.</returns>
    public abstract InventoryItem PopItem(InventoryItem item, int count);
    /// <summary>
    /// Pushes these items into the inventory, 
    /// </summary>
    /// <param name="item"></param>
    /// <param name="count"></param>
    public abstract void PushItem(InventoryItem item, int count, bool automated = true);
    /// <summary>
    /// Checks if this inventory may accept some or all of these items. 
    /// If cumulative return value is equal to input count, inventory should except ALL of these items. 
    /// If less, only a portion will be accepted.
    /// </summary>
    /// <param name="item"></param>
    /// <param name="count"></param>
    /// <param name="automated"></param>
    /// <returns></returns>
    public abstract int AcceptingItem(InventoryItem item, int count, bool automated = true);
    public abstract int ItemCount(InventoryItem item);
    /// <summary>
    /// Moves all contents into other. Implementations clear their own stacks even when other cannot
    /// take everything.
    /// </summary>
    public abstract void PushToInventory(Inventory other);

    // Gets a stack from a view string (Such as "invo0")
    public abstract ItemStack StackFromID(string id);

    // ================= VIEW ABSTRACTION ============== //

    public virtual void SetSubscription(ViewSubscription subscription)
    {
        this.subscription = subscription;
    }

    public virtual void ClearSubscription()
    {
        this.subscription = null;
    }

    /// <summary>
    /// The default returns null, so a subclass without its own enumerator cannot be used in
    /// foreach.
    /// </summary>
    public virtual IEnumerator GetEnumerator()
    {
        return null;
    }
}
