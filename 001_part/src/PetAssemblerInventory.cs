/* Pet Assembler restricts inputs to only 'Part' items.
 */
[ProtoBuf.ProtoContract(IgnoreListHandling = true)]
[System.Serializable]
public class PetAssemblerInventory : SmelterInventory
{
    public PetAssemblerInventory() { }

    public PetAssemblerInventory(int inputStacks, int outputStacks, int inputStackSize, int outputStackSize) :
        base(inputStacks, outputStacks, inputStackSize, outputStackSize)
    { }

    /// <summary>
    /// Ignores any item whose category is not Part, without logging; Part items go through
    /// SmelterInventory's single-stack push.
    /// </summary>
    public override void PushItem(InventoryItem item, int count, bool automated = false)
    {
        if (item.category != ItemCategory.Part)
        {
            return;
        }
        base.PushItem(item, count, automated);
    }

    /// <summary>
    /// Reports 0 for items that are not Parts, matching the push that ignores them.
    /// </summary>
    public override int AcceptingItem(InventoryItem item, int count, bool automated = false)
    {
        if(item.category != ItemCategory.Part)
        {
            return 0;
        }
        return base.AcceptingItem(item, count, automated);
    }
}
