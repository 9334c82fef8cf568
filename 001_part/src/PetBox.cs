/*
 * A placed object that can hold one pet. AddPet records the pet's id and puts the pet's inventory
 * item into the box's SimpleInventory, and OnSave and OnBuild write and restore both. The comfort
 * multiplier comes from the item's PetBoxParameters. When the box is destroyed, a linked pet is
 * destroyed with it; otherwise the box item goes into the inventory of whatever destroyed it.
 * Viewers receive the pet id through the linkedPetKeyStr subscription key.
 */
using System.Collections.Generic;
using UnityEngine;

public class PetBoxParameters : ScriptableObject
{
    public float comfortMultiplier;
}

[DataDefinition(typeof(PetBoxParameters))]
public class PetBox : FreeObject
{
    private ulong linkedPet = 0;//used to store a pet id for the lid type, pet & food for boxes?
    private SimpleInventory petInventory;
    public float comfortMultiplier;
    public PetBox(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType) { }

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);
        // Restores the saved inventory, or creates a new SimpleInventory(1) when none was saved.
        petInventory = data.ContainsKey(simpleInvString) ? (SimpleInventory)data[simpleInvString] : new SimpleInventory(1);
        var buildParams = (PetBoxParameters)item.buildParameters;
        comfortMultiplier = buildParams.comfortMultiplier;
        
        if (data.ContainsKey(linkedPetStr))
            linkedPet = (ulong)data[linkedPetStr];
    }

    public override void OnDestroy(bool cull, ulong byObject)
    {
        base.OnDestroy(cull, byObject);

        // Zero means no pet is linked; only AddPet or a load with a saved pet id sets it.
        if(linkedPet != 0)
        {
            var actualPet = manager.GetWorldObject(linkedPet) as FreeObject;
            if(actualPet != null)
                manager.DestroyFreeObject(actualPet, deletedBy);
        }
        else
        {
            // When something destroyed the box and it has an inventory, the box item is pushed
            // back to it.
            if(deletedBy != 0)
            {
                var otherObject = manager.GetWorldObject(deletedBy) as IInventoryHolder;
                if (otherObject != null)
                {
                    var inv = otherObject.GetInventory();
                    inv.PushItem(item.inventoryItem, 1);
                }
            }
        }
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        base.OnSave(data);
        data[simpleInvString] = petInventory;
        // The pet id is saved only while the inventory holds something, so a box with an empty
        // inventory loads back with linkedPet 0.
        if (HasPet()) { data[linkedPetStr] = linkedPet; }
    }

    public override void SetSubscription(ViewSubscription sub)
    {
        base.SetSubscription(sub);

        if (linkedPet != 0)
        {
            sub.SetKey(linkedPetKeyStr, linkedPet);
        }
    }

    public void AddPet(WorldObject pet)
    {
        // If this box's viewer destruction is already handled, the pet is marked the same way.
        if (viewerDestructionHandled)
            pet.viewerDestructionHandled = true;
        linkedPet = pet.GetID();
        petInventory.PushItem(pet.item.inventoryItem, 1);
        if (subscription != null) { subscription.SetKey(linkedPetKeyStr, linkedPet); }
    }

    public ulong GetPet()
    {
        // Returns 0 when the inventory is empty, even if linkedPet is set.
        if (HasPet()) { return linkedPet; }
        return 0;
    }

    public bool HasPet()
    {
        return petInventory.GetSum() > 0;
    }
    public InventoryItem PetItem()
    {
        return petInventory.PeekItem();
    }

    public const string linkedPetKeyStr = "pB_p";
    private const string simpleInvString = "petBox_inventory";
    private const string linkedPetStr = "petBox_linkedPet";
}
