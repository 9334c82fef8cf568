/*
 * An inventory entry that holds either a database Item, identified by its integer type, or a
 * CustomItem; set records whether it holds anything. Protobuf stores set, isCustom and _itemtype.
 * The Item object is looked up lazily from ItemDatabase. The derived build, sprite, name, value
 * and category properties forward to custom when isCustom is set and to item otherwise. Equality
 * and hashing compare the custom object or the item type.
 */
using ProtoBuf;
using System;
using System.ComponentModel;
using UnityEngine;
[Serializable]
[ProtoContract]
public class InventoryItem : IEquatable<InventoryItem>
{
    /// <summary>
    /// Shared instance with set false and _itemtype -1.
    /// </summary>
    public static InventoryItem empty = new InventoryItem();

    [ProtoMember(1)]
    public bool set = false;
    [ProtoMember(2)]
    public bool isCustom = false;
    /// <summary>
    /// -1 means no item, and DefaultValue(-1) matches the field initializer.
    /// </summary>
    [ProtoMember(3), DefaultValue(-1)]
    public int _itemtype = -1;
    public CustomItem custom = null;

    /// <summary>
    /// Cache that is not serialized; after loading it is rebuilt from _itemtype on the first get.
    /// </summary>
    [NonSerialized]
    private Item _item;
    public Item item
    {
        get
        {
            if (_itemtype == -1) {
                return null;
            }
            if (_item == null)
            {
                _item = ItemDatabase.singleton.ItemFromType(_itemtype);
            }
            return _item;
        }
        set
        {
            // Keeps _itemtype and the cache in step; null stores -1.
            if (value == null)
            {
                _itemtype = -1;
            } else
            {
                _itemtype = value.type;
            }
            _item = value;
        }
    }

    public InventoryItem()
    {

    }

    /// <summary>
    /// custom is shared by reference, and item goes through the setter so _itemtype is copied too.
    /// </summary>
    public InventoryItem(InventoryItem other)
    {
        set = other.set;
        isCustom = other.isCustom;
        custom = other.custom;
        item = other.item;
    }

    /// <summary>
    /// A null item leaves this entry unset.
    /// </summary>
    public InventoryItem(Item item)
    {
        if (item != null)
        {
            set = true;
            isCustom = false;
            this.item = item;
            custom = null;
        }
    }

    public InventoryItem(CustomItem custom)
    {
        if (custom != null)
        {
            isCustom = true;
            this.custom = custom;
            item = null;
            set = true;
        }
    }


    /// <summary>
    /// For non-custom items the value is the smeltPair's smeltTime, or 0 when there is no pair.
    /// </summary>
    public float buildTicks
    {
        get
        {
            if (isCustom)
            {
                return custom.buildTicks;
            }
            var pair = item.smeltPair;
            return pair == null ? 0 : pair.smeltTime;
        }
        set { }
    }

    public Item[] buildItems
    {
        get
        {
            if (isCustom)
            {
                return custom.buildItems;
            }
            return item.smeltIngredients;
        }
        set { }
    }
    public int[] buildRequirements
    {
        get
        {
            if (isCustom)
            {
                return custom.buildRequirements;
            }
            return item.smeltCounts;
        }
        set { }
    }

    public Sprite uiTexture
    {
        get
        {
            if (isCustom)
            {
                return custom.uiTexture;
            }
            if (item != null)
            {
                return item.uiTexture;
            }
            return ItemDatabase.singleton.emptyItemSprite;
        }
    }

    /// <summary>
    /// Returns "unset" before checking custom or item, so an empty entry never reaches them.
    /// </summary>
    public string displayName
    {
        get
        {
            if (set == false)
            {
                return "unset";
            }
            else if (isCustom)
            {
                return custom.name;
            } else
            {
                return item.displayName;
            }
        }
    }

    public int coinValue
    {
        get
        {
            if (isCustom)
            {
                return custom.coinValue;
            }
            return item.coinValue;
        }
    }

    /// <summary>
    /// Twice coinValue; a coinValue of 5 costs 10.
    /// </summary>
    public int purchaseCost
    {
        get
        {
            return coinValue * 2;
        }
    }

    /// <summary>
    /// Custom items always report Pet.
    /// </summary>
    public ItemCategory category
    {
        get
        {
            if (isCustom)
            {
                return ItemCategory.Pet;
            }
            return item.category;
        }
        set { }
    }

    /// <summary>
    /// Custom and non-custom entries are never equal. Custom entries compare with custom.Equals;
    /// others compare the resolved Item references.
    /// </summary>
    public bool Equals(InventoryItem other)
    {
        if (other == null || other.isCustom != isCustom)
        {
            return false;
        }
        if (other.isCustom && isCustom)
        {
            return other.custom.Equals(custom);
        }
        return item == other.item;
    }

    /// <summary>
    /// Non-custom entries hash to _itemtype, so entries with the same type land in the same
    /// dictionary bucket, and empty ones hash to -1.
    /// </summary>
    public override int GetHashCode()
    {
        if (isCustom)
        {
            return custom.GetHashCode();
        }
        return _itemtype;
    }
}
