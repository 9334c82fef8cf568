/*
 * Stores which item this resource was set to and carries it through map node data: the item type
 * and a flag are written only once an item is set, and are read back when the flag key is present.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Resource))]
public class CustomResource : MonoBehaviour, IMapNodeData
{
    private bool itemSet;
    private Item item;

    public void AddNodeData(Dictionary<string, object> tuples)
    {
        if (itemSet)
        {
            tuples["customResource_item"] = item.type;
            tuples["customResource_set"] = itemSet;
        }
    }

    public void GetNodeData(Dictionary<string, object> tuples)
    {
        if (tuples.ContainsKey("customResource_set"))
        {
            item = ItemDatabase.singleton.ItemFromType((int) tuples["customResource_item"]);
            SetToItem(item);
        }
    }

    public void SetToItem(Item setTo, bool useFX = false)
    {
        item = setTo;
        itemSet = true;
    }
}
