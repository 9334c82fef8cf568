/*
 * Models a pipe as a first-in, first-out queue of single items, each paired with a time in a
 * parallel queue of mutable float boxes, with at most total items. An item can be peeked or popped
 * only once its time is at or below usingTime, which callers set through SetTime. The generic
 * PushItem and AcceptingItem are refused in favour of PushItemTime and AcceptingItemTime, which
 * admit one item per pipeSpeed interval. For protobuf the queues are copied to lists before
 * serializing and rebuilt afterwards, and each change republishes the count, items and times to
 * the subscription.
 */
using ProtoBuf;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;

[ProtoContract]
[System.Serializable]
// Handles inserting a stack into a pipe.
public class PipeInventory : Inventory {
    // Light proxy object for serialization.

    [ProtoMember(1)] private List<InventoryItem> serializingList;
    /// <summary>
    /// Item and time lists are matched by index and hold the same number of entries.
    /// </summary>
    [ProtoMember(2)] private List<float> serializingTimeList;
    [ProtoMember(3)] public int total;
    /// <summary>
    /// usingTime is the time against which queued times are checked for readiness; lastPushed is
    /// the time of the latest accepted push.
    /// </summary>
    [ProtoMember(4)] private float usingTime;
    [ProtoMember(5)] private float lastPushed;

    public Queue<InventoryItem> pipeQueue;
    /// <summary>
    /// MBox must be a reference type for OffsetInventoryTime to assign through its foreach
    /// variable, so times shift in place inside the queue; these same box objects go to the
    /// subscription.
    /// </summary>
    public Queue<MBox<float>> pushTime;

    const string TimePrefix = "Pipe_Time_";
    const string ItemPrefix = "Pipe_Item_";
    public const string TotalKey = "Pipe_Total";
    /// <summary>
    /// Number of cached key strings; GetTimeKey and GetItemKey take indexes 0 to 49.
    /// </summary>
    const int keyArraySeed = 50;
    public static string[] TimeKeyArray;
    public static string[] ItemKeyArray;


    /// <summary>
    /// Copies both queues into the lists; the live queues keep their items.
    /// </summary>
    [OnSerializing()]
    private void OnSerializing()
    {
        serializingList = new List<InventoryItem>();
        serializingTimeList = new List<float>();
        foreach (InventoryItem item in pipeQueue)
        {
            serializingList.Add(item);
        }

        foreach (MBox<float> time in pushTime)
        {
            serializingTimeList.Add(time.value);
        }
    }

    /// <summary>
    /// Builds fresh queues from the lists, pairing each item with the time at the same index; with
    /// no item list both queues stay empty.
    /// </summary>
    [OnDeserialized()]
    private void OnDeserialized()
    {
        pipeQueue = new Queue<InventoryItem>();
        pushTime = new Queue<MBox<float>>();
        if (serializingList == null)
        {
            return;
        }
        for (var i = 0; i < serializingList.Count; ++i)
        {
            pipeQueue.Enqueue(serializingList[i]);
            pushTime.Enqueue(new MBox<float>(serializingTimeList[i]));
        }
    }

    public PipeInventory()
    {
    }

    /// <summary>
    /// total is the capacity checked by PushItemTime and AcceptingItemTime.
    /// </summary>
    public PipeInventory(int total)
    {
        pipeQueue = new Queue<InventoryItem>();
        pushTime = new Queue<MBox<float>>();
        this.total = total;
    }

    public void SetTime(float time)
    {
        this.usingTime = time;
    }

    /// <summary>
    /// Shifts every queued time and lastPushed by offset; for example, an item due at 10 with
    /// offset -4 becomes due at 6.
    /// </summary>
    public void OffsetInventoryTime(float offset)
    {
        foreach (var slot in this.pushTime)
        {
            slot.value += offset;
        }
        this.lastPushed += offset;
        UpdateSubscription();
    }

    /// <summary>
    /// Only the head can be seen, and only once its time is at or below usingTime; ready items
    /// behind an unready head stay hidden.
    /// </summary>
    public override InventoryItem PeekItem(bool automated = true)
    {
        if(pushTime.Count > 0)
        {
            if (pushTime.Peek().value <= usingTime)
            {
                return pipeQueue.Peek();
            }
        }
        return null;
    }

    public override InventoryItem PopItem(bool automated = true)
    {
        if(pushTime.Count > 0)
        {
            if (pushTime.Peek().value <= usingTime)
            {
                pushTime.Dequeue();
                InventoryItem i = pipeQueue.Dequeue();
                UpdateSubscription();
                return i;
            }
        }
        
        return null;
    }

    /// <summary>
    /// Removes consecutive ready items equal to item from the head. It stops at count, at the first
    /// unready or different item, or at an empty queue. With [A, A, B] all ready, asking for 3 of A
    /// removes two and returns A; removing none returns null.
    /// </summary>
    public override InventoryItem PopItem(InventoryItem item, int count)
    {
        int i = count;
        for (; i > 0; --i)
        {
                if (pushTime.Count == 0 || pushTime.Peek().value > usingTime || item.Equals(pipeQueue.Peek())==false)
                {
                    break;
                }
                pushTime.Dequeue();
                pipeQueue.Dequeue();
        }
        UpdateSubscription();
        if (i != count)
        {
            return item;
        }
        return null;
    }

    // For push with timed queue:

    public void PushItemTime(InventoryItem item, float time)
    {
        // When the queue is full, the item is not queued and lastPushed is unchanged, but the
        // subscription is still refreshed.
        if (pipeQueue.Count < total)
        {
            lastPushed = time;
            pipeQueue.Enqueue(item);
            pushTime.Enqueue(new MBox<float>(time));
        }
        UpdateSubscription();
    }

    public override void PushItem(InventoryItem item, int count, bool automated = true)
    {
        Console.WriteLine("Invalid push to pipe inventory, used PushItem and not PushItemTimed");
        Debug.LogError("[INVENTORY] Invalid push to pipe inventory, used PushItem and not PushItemTimed");
    }


    [NonSerialized]
    float pipeSpeed = 1f;

    public void SetPipeSpeed(float pipeSpeed)
    {
        this.pipeSpeed = pipeSpeed;
    }

    /// <summary>
    /// Admits one item when there is room and at least pipeSpeed has passed since lastPushed: with
    /// lastPushed 4 and pipeSpeed 1, time 4.5 gives 0 and time 5 gives 1. item and automated do not
    /// affect the answer.
    /// </summary>
    public int AcceptingItemTime(InventoryItem item, float time, bool automated)
    {
        if(pipeQueue.Count == total)
        {
            return 0;
        }
        if(lastPushed <= (time - pipeSpeed))
        {
            return 1;
        }
        return 0;
    }

    public override int AcceptingItem(InventoryItem item, int count, bool automated = true)
    {
        Console.WriteLine("Invalid accepting item check on pipe inventory, used AcceptingItem and not AcceptingItemTime");
        return 0;
    }

    public override int ItemCount(InventoryItem item)
    {
        // Counts queued items equal to item, whether they are ready or not.
        return pipeQueue.Count(item.Equals);
    }

    /// <summary>
    /// Flushes every queued item into other one at a time, ignoring readiness, then clears the
    /// times.
    /// </summary>
    public override void PushToInventory(Inventory other)
    {
        while (pipeQueue.Count > 0)
        {
            other.PushItem(pipeQueue.Dequeue(), 1);
        }
        pushTime.Clear();
        UpdateSubscription();
    }

    public override ItemStack StackFromID(string id)
    {
        return null;
    }
    // ================= VIEW ABSTRACTION ============== //

    public static string GetTimeKey(int index)
    {
        // Builds all 50 keys on first use and reuses them afterwards.
        if(TimeKeyArray==null)
        {
            TimeKeyArray = new string[PipeInventory.keyArraySeed];
            for(var i=0;i<PipeInventory.keyArraySeed;++i)
            {
                TimeKeyArray[i] = TimePrefix + i;
            }
        }
        return TimeKeyArray[index];
    }

    public static string GetItemKey(int index)
    {
        if (ItemKeyArray == null)
        {
            ItemKeyArray = new string[PipeInventory.keyArraySeed];
            for (var i = 0; i < PipeInventory.keyArraySeed; ++i)
            {
                ItemKeyArray[i] = ItemPrefix + i;
            }
        }
        return ItemKeyArray[index];
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
        UpdateSubscription();
    }

    /// <summary>
    /// Publishes the queue length under TotalKey, then item and time keys by queue position. Keys
    /// past the current length are not cleared, so only TotalKey tells how many slots are current.
    /// </summary>
    private void UpdateSubscription()
    {
        if (subscription == null)
        {
            return;
        }
        subscription.SetKey(TotalKey, pipeQueue.Count);
        var i = 0;
        foreach (var item in pipeQueue)
        {
            subscription.SetKey(GetItemKey(i), item.item.GetTypeMBox(), true);
            ++i;
        }
        i = 0;
        foreach (var update in pushTime)
        {
            subscription.SetKey(GetTimeKey(i), update, true);
            ++i;
        }
    }

    public override string ToString()
    {
        return "Pipe Inventory\n" +
        "usingTime: " + usingTime +
        "\npipeTotal: " + total +
        "\nlastPushed: " + lastPushed;
    }
}
