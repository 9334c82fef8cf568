using System;
using ProtoBuf;

/// <summary>
/// A progress goal. Its type says what is counted: the income of an item (ItemIncome) or of
/// custom items built from total parts (CustomItemCountIncome), which is reached at rate; the
/// total made of an item (ItemTotal) or of such custom items (CustomItemTotal), reached at num; or
/// a save flag set to "true" (FlagSet). The save keeps one progress entry per counted thing, in
/// currentProgress, and finds it for a goal with Compatible.
/// </summary>
[Serializable]
[ProtoContract]
public class Achievement
{
    public enum Type
    {
        ItemIncome,
        ItemTotal,
        CustomItemCountIncome,
        CustomItemTotal,
        FlagSet
    }

    [ProtoMember(1)] public Type type;
    [ProtoMember(2)] public string title;
    [ProtoMember(3)] public ItemRef item;
    /// <summary>
    /// For custom items, the number of parts they are built from.
    /// </summary>
    [ProtoMember(4)] public int total;
    [ProtoMember(5)] public int rate;
    [ProtoMember(6)] public int num;
    [ProtoMember(7)] public int reward;
    [ProtoMember(8)] public int currentProgress;
    [ProtoMember(9)] public string flag;

    /// <summary>
    /// Whether other counts the same thing as this: the same type and the same item, part count
    /// or flag. Thresholds and progress don't matter.
    /// </summary>
    public bool Compatible(Achievement other)
    {
        if (other == null || other.type != type)
        {
            return false;
        }
        switch (type)
        {
            case Type.ItemIncome:
            case Type.ItemTotal:
                int itemType = item == null ? -1 : item._itemType;
                int otherItemType = other.item == null ? -1 : other.item._itemType;
                return itemType == otherItemType;
            case Type.CustomItemCountIncome:
            case Type.CustomItemTotal:
                return total == other.total;
            case Type.FlagSet:
                return flag == other.flag;
            default:
                return false;
        }
    }
}
