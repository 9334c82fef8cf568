/*
 * Checks ViewSubscription's keyed store. Typed reads succeed only for the type stored, and a clean
 * boxed value is kept until a forced write or a change to the box lets it be replaced. Keys
 * serialized in a SubscriptionCommand through PettingWriter and PettingReader read back on a
 * client-side subscription, including the inventory entries UnboundedInventory writes and reads
 * back.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// A world object's keyed values (ViewSubscription) must read back as written, on the host and on a
// guest that received them in a command.
public class SubscriptionTests
{
    /// <summary>
    /// Field initializers run before the constructor body, so this database is installed before
    /// Engine.Reset is called.
    /// </summary>
    readonly TestDatabase items = new TestDatabase();

    public SubscriptionTests() { Engine.Reset(); }

    // The host's controller; with no subscribers yet it only records, it sends nothing.
    static ViewSubscription NewSubscription() => new ViewSubscription(new WorldController(), ViewSubscription.Side.Both);

    [Fact]
    public void KeysReadBackAsWrittenAndOnlyAsTheirOwnType()
    {
        var sub = NewSubscription();
        var stack = new ItemStack(5);
        sub.SetKey("count", 3);
        sub.SetKey("pos", new v3(1f, 2f, 3f));
        sub.SetKey("boxed", new MBox<int>(8));
        sub.SetKey("name", "furnace");
        sub.SetKey("stack", stack);
        sub.SetKey("on", true);

        Assert.True(sub.TryGetStructKey("count", out int count) && count == 3);
        Assert.True(sub.TryGetStructKey("pos", out v3 pos) && pos.Equals(new v3(1f, 2f, 3f)));
        // The int was stored inside an MBox, yet reading it as a plain int succeeds, so the struct
        // lookup unwraps the box.
        Assert.True(sub.TryGetStructKey("boxed", out int boxed) && boxed == 8);
        Assert.True(sub.TryGetObjectKey("name", out string name) && name == "furnace");
        Assert.True(sub.TryGetObjectKey("stack", out ItemStack readStack) && ReferenceEquals(stack, readStack));
        Assert.True(sub.TrueKey("on"));

        // Wrong-type and missing keys give false rather than throwing; TrueKey is false for the
        // int 3, so it only accepts a stored bool.
        Assert.False(sub.TryGetStructKey("name", out int _));
        Assert.False(sub.TryGetObjectKey("count", out string _));
        Assert.False(sub.TryGetStructKey("missing", out int _));
        Assert.False(sub.TrueKey("count"));
        Assert.Null(sub.GetKey("missing"));
    }

    [Fact]
    public void ACleanBoxedValueIsOnlyReplacedWhenForcedOrChanged()
    {
        var sub = NewSubscription();
        var box = new MBox<int>(1);
        sub.SetKey("level", box);
        Assert.False(box.IsDirty()); // queued, so cleaned

        // Writing 2 over the clean box without force leaves the box object itself in place.
        sub.SetKey("level", 2);
        Assert.Same(box, sub.GetKey("level"));
        // With force the box is replaced by the plain int 2.
        sub.SetKey("level", 2, force: true);
        Assert.Equal(2, sub.GetKey("level"));

        var box2 = new MBox<int>(5);
        sub.SetKey("other", box2);
        box2.value = 6; // dirty again
        // box2 was changed after it was queued, so a plain write replaces it with 7.
        sub.SetKey("other", 7);
        Assert.Equal(7, sub.GetKey("other"));
    }

    [Fact]
    public void KeysSentInACommandReadBackOnTheGuestsSubscription()
    {
        var host = NewSubscription();
        var inventory = new UnboundedInventory();
        inventory.SetSubscription(host);
        inventory.PushItem(items.ore.inventoryItem, 12);
        inventory.PushItem(items.coal.inventoryItem, 3);
        host.SetKey("pos", new v3(4f, 5f, 6f));

        var command = new SubscriptionCommand { command = SubscriptionCommand.Type.Create, id = 1 };
        // Every key the host holds, including the two inventory entries, is copied into a Create
        // command as pairs.
        command.update.updates.AddRange(host.data.Select(kv => new SubscriptionPair(kv.Key, kv.Value)));
        var writer = new PettingWriter();
        command.Serialize(writer);
        var received = new SubscriptionCommand();
        received.Deserialize(new PettingReader(writer.backingStream));
        // The guest has no controller and takes its keys only through UpdateKeys.
        var guest = new ViewSubscription(null, ViewSubscription.Side.Client);
        guest.UpdateKeys(received.update.updates);

        Assert.True(guest.TryGetStructKey("pos", out v3 pos) && pos.Equals(new v3(4f, 5f, 6f)));
        // Two pushes of different items give two entries, inv0 and inv1, which survive the round
        // trip.
        Assert.Equal(new[] { "inv0", "inv1" }, UnboundedInventory.StackStringsFromSubscription(guest));
        Assert.Equal(12, UnboundedInventory.TotalCountFromSubscription(guest, items.ore.inventoryItem));
        Assert.Equal(3, UnboundedInventory.TotalCountFromSubscription(guest, items.coal.inventoryItem));
        var rebuilt = UnboundedInventory.BuildInventoryFromSubscription(guest);
        Assert.Equal(12, rebuilt.ItemCount(items.ore.inventoryItem));
    }
}
