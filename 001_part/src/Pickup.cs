/*
 * Hands a destroyed world object's item to whatever destroyed it. The constructor may set an
 * override item with a random count, OnBuild otherwise falls back to the object's own item with
 * count one, and OnDestroy pushes into the destroyer's inventory when that object holds one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(PickupParameters))]
public class Pickup : WorldObjectProperty
{
    public Item pickedUpItem;
    public int pickupCount;

    public Pickup(ScriptableObject parameters)
    {
        PickupParameters pickupParams = parameters as PickupParameters;
        if(pickupParams.pickupOverride!=null){
            pickedUpItem = pickupParams.pickupOverride;
            // Integer Range excludes its max, so a max of 3 yields 2, 3 or 4.
            pickupCount = UnityEngine.Random.Range(2,pickupParams.overrideCountMax+2);
        }
    }

    public override void OnSave(Dictionary<string, object> data)
    {
    }

    public override void OnBuild(Dictionary<string, object> data, WorldObject world)
    {
        if(pickedUpItem==null){
            pickedUpItem = world.item;
            pickupCount = 1;
        }
    }

    public override void OnDestroy(bool cull, WorldObject parent, ulong byObject)
    {
        if(byObject!=0){
            IInventoryHolder holder = parent.manager.GetWorldObject(byObject) as IInventoryHolder;
            if(holder!=null){
                // Pushes one fewer than pickupCount, so the default count of one pushes nothing.
                holder.GetInventory().PushItem(pickedUpItem.inventoryItem, pickupCount-1, true);
            }
        }
    }
}
