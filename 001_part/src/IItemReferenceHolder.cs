/*
 * Lets an object store and return an Item through a set/get pair.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public interface IItemReferenceHolder
{
    void SetItem(Item item);
    Item GetItem();
}
