/*
 * Unit tests for stack and inventory limits, pipe port pairing, recipe search, build permission
 * and raw cost, all run against the ore, coal, ingot, gear and building entries of a TestDatabase.
 * xUnit makes a new instance for each test, so the constructor's Engine.Reset and a fresh database
 * come before every test. Objects returned by pops and peeks are compared by reference with the
 * three item handles kept in fields.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// The inventories' limits and refusals, pipe port pairing and recipe matching, on which machines,
// pipes and players moving items rest.
public class InventoryTests
{
    readonly TestDatabase items = new TestDatabase();
    /// <summary>
    /// These hold the database items' inventoryItem handles, which Assert.Same later checks for
    /// identity.
    /// </summary>
    readonly InventoryItem ore, coal, ingot;

    public InventoryTests()
    {
        Engine.Reset();
        ore = items.ore.inventoryItem;
        coal = items.coal.inventoryItem;
        ingot = items.ingot.inventoryItem;
    }

    [Fact]
    public void AStackTakesAWholePushOfItsOwnItemWithinItsSizeOrNothing()
    {
        var stack = new ItemStack(10);
        Assert.True(stack.Push(ore, 7));
        // 7 plus 4 would make 11 in a stack of 10, so the whole push is refused and nothing is
        // added.
        Assert.False(stack.Push(ore, 4));
        Assert.False(stack.Push(coal, 1));
        // Accepting reports the room left, 10 minus 7, so it gives 3 and not the 4 asked for.
        Assert.Equal(3, stack.Accepting(ore, 4));
        Assert.Equal(7, stack.Count());

        // Asking for more than the stack holds returns null and removes nothing, as the pop of 7
        // that follows shows.
        Assert.Null(stack.Pop(8));
        Assert.Same(ore, stack.Pop(7));
        Assert.True(stack.Push(coal, 1)); // emptied, so it takes any item again

        var locked = new ItemStack(10);
        locked.Push(ore, 2);
        // The lock keeps ore as the stack's item after it is emptied, so Peek is null and coal is
        // still refused.
        locked.LockItem();
        locked.Pop(2);
        Assert.False(locked.Push(coal, 1));
        Assert.Null(locked.Peek());
    }

    [Fact]
    public void StacksMergeWhatTheOtherAcceptsAndSwapOnlyPastLocksAndFilters()
    {
        var from = new ItemStack(10);
        from.Push(ore, 8);
        var into = new ItemStack(10);
        into.Push(ore, 5);
        // The merge moves only what the target has room for: 5 of the 8 fill it to 10, and 3 stay
        // behind.
        Assert.True(from.MergeStacks(into));
        Assert.Equal((3, 10), (from.Count(), into.Count()));
        var coalStack = new ItemStack(10);
        coalStack.Push(coal, 1);
        // A merge into a stack holding another item moves nothing and returns false.
        Assert.False(from.MergeStacks(coalStack));

        var oreOnly = new ItemStack(10);
        oreOnly.SetFilter(i => i.Equals(ore));
        // The filter refuses coal, so the swap fails; the 3 ore pass it, and the empty side ends
        // up in from, giving 0 and 3.
        Assert.False(coalStack.SwapStacks(oreOnly));
        Assert.True(from.SwapStacks(oreOnly));
        Assert.Equal((0, 3), (from.Count(), oreOnly.Count()));

        var lockedOre = new ItemStack(10);
        lockedOre.Push(ore, 1);
        lockedOre.LockItem();
        // The ore lock refuses coal just as a filter does, and the failed swap leaves coalStack
        // with its 1.
        Assert.False(coalStack.SwapStacks(lockedOre));
        Assert.Equal(1, coalStack.Count());
    }

    [Fact]
    public void UnboundedInventoryKeepsOneStackPerItemAndPopsOnlyWhatItHas()
    {
        var inventory = new UnboundedInventory();
        inventory.PushItem(ore, 1000000);
        inventory.PushItem(coal, 2);
        inventory.PushItem(ore, 5);

        // The second ore push adds to the existing ore stack instead of opening a third one,
        // giving 1000005.
        Assert.Equal(2, inventory.stacks.Count);
        Assert.Equal(1000005, inventory.ItemCount(ore));
        // The request is granted in full even for an item the inventory has never held.
        Assert.Equal(int.MaxValue, inventory.AcceptingItem(ingot, int.MaxValue));
        // A pop larger than the count is refused, and the exact pop that follows empties coal.
        Assert.Null(inventory.PopItem(coal, 3));
        Assert.Same(coal, inventory.PopItem(coal, 2));
        Assert.Equal(0, inventory.ItemCount(coal));
        Assert.Same(ore, inventory.PeekItem());
    }

    [Fact]
    public void CrateFillsStacksHoldingTheItemFirstThenEmptyOnes()
    {
        var crate = new CrateInventory(3, 10);
        crate.PushItem(ore, 4);
        crate.PushItem(coal, 3);
        crate.PushItem(ore, 8);

        // Trace: 4 ore go into stack 0 and 3 coal into stack 1. The next 8 ore first top stack 0
        // up by 6 to 10, then put 2 into the empty stack 2.
        Assert.Equal(new[] { 10, 3, 2 }, crate.stacks.ConvertAll(s => s.Count()));
        Assert.Equal(12, crate.ItemCount(ore));
        Assert.Equal(8, crate.AcceptingItem(ore, 20)); // only the part-full ore stack has room
        // The answer is capped at the request, 5, even though 8 would fit.
        Assert.Equal(5, crate.AcceptingItem(ore, 5));
        // 7 is the room left in the coal stack, since no empty stack remains.
        Assert.Equal(7, crate.AcceptingItem(coal, 20));

        // 11 ore are taken across two stacks, the 10 and one of the 2, which leaves 1.
        Assert.Same(ore, crate.PopItem(ore, 11));
        Assert.Equal(1, crate.ItemCount(ore));
        Assert.Null(crate.PopItem(coal, 4));
    }

    [Fact]
    public void MachinesPutIntoInputsAndTakeFromOutputsWhilePlayersReachBoth()
    {
        var smelter = new SmelterInventory(2, 1, 10, 10);
        smelter.PushItem(ore, 6);
        smelter.PushItem(coal, 4);
        // The second ore push joins the ore input, 6 plus 3, and coal holds the other input.
        smelter.PushItem(ore, 3);
        Assert.Equal(0, smelter.AcceptingItem(ingot, 1)); // both inputs taken, outputs closed to machines
        Assert.Equal(9, smelter.ItemCount(ore));

        // Automated peeks and pops see only the outputs, which are empty here; automated: false
        // also reaches the inputs.
        Assert.Null(smelter.PeekItem());
        Assert.Null(smelter.PopItem());
        Assert.Same(ore, smelter.PeekItem(automated: false));

        Assert.True(smelter.PushOutputItem(ingot, 4));
        Assert.False(smelter.PushOutputItem(ingot, 7)); // never split over stacks
        // Pop with no arguments leaves exactly 3 ingots, because the pop of 3 below then empties
        // the output.
        Assert.Same(ingot, smelter.PopItem());
        Assert.Null(smelter.PopItem(coal, 1)); // inputs are not popped by type
        Assert.Same(ingot, smelter.PopItem(ingot, 3));
        Assert.Null(smelter.PeekItem());

        // PopInputItem removes all 9 ore from the inputs, so none is left afterwards.
        smelter.PopInputItem(ore, 9);
        Assert.False(smelter.HasInputItem(ore));
    }

    [Fact]
    public void AMachineInventoryTopsUpOnlyInputsAlreadyHoldingTheItem()
    {
        var machine = new InputOutputInventory(1, 1, 10, 10);
        // An automated push into an empty input is refused, so the count stays 0.
        machine.PushItem(ore, 3, automated: true);
        Assert.Equal(0, machine.ItemCount(ore));

        machine.PushItem(ore, 3, automated: false); // a player's push lands in the output
        Assert.Same(ore, machine.PopItem());
        machine.inputs[0].Push(ore, 2);
        // The automated top-up is limited by the input's size of 10.
        machine.PushItem(ore, 12, automated: true);
        Assert.Equal(10, machine.ItemCount(ore));
    }

    [Fact]
    public void TypedInventoryTakesOnlyItsTypesUpToTheirLimits()
    {
        // Limits are given by position: ore up to 5 and coal up to 2.
        var typed = new TypedInventory(new[] { ore, coal }, new[] { 5, 2 });
        typed.PushItem(ingot, 1);
        typed.PushItem(ore, 4);
        // 4 plus 2 would pass ore's limit of 5, so the whole push is dropped and 4 remain.
        typed.PushItem(ore, 2);
        typed.PushItem(coal, 2);

        Assert.Equal((0, 4, 2), (typed.ItemCount(ingot), typed.ItemCount(ore), typed.ItemCount(coal)));
        Assert.Equal(0, typed.AcceptingItem(ingot, 1, true));
        // 1 is ore's remaining room, 5 minus 4.
        Assert.Equal(1, typed.AcceptingItem(ore, 3, true));
        typed.PopItem(coal, 2);
        Assert.Equal(2, typed.AcceptingItem(coal, 2, true)); // still a coal slot once emptied
    }

    [Fact]
    public void SimpleInventoryTakesOnlyTheRoomLeftAndShrinksByDroppingItems()
    {
        var simple = new SimpleInventory(10);
        simple.PushItem(ore, 8);
        // Unlike a single stack, this takes part of a push: only the 2 that fit of the 5 coal.
        simple.PushItem(coal, 5);
        Assert.Equal((8, 2, 10), (simple.ItemCount(ore), simple.ItemCount(coal), simple.GetSum()));
        Assert.Equal(0, simple.AcceptingItem(ore, 1));
        // With the sum at 10 the inventory is full, so the ingot is refused.
        simple.PushItem(ingot, 1);
        Assert.Equal(0, simple.ItemCount(ingot));

        Assert.Null(simple.PopItem(coal, 3));
        Assert.Same(coal, simple.PopItem(coal, 2));
        // After 2 coal leave, the sum is 8 and the room is 2, which caps the request of 5.
        Assert.Equal(2, simple.AcceptingItem(ore, 5));
        // Shrinking below the sum drops items until the sum equals the new size of 3.
        simple.Resize(3);
        Assert.Equal(3, simple.GetSum());
    }

    [Fact]
    public void PipePortsJoinOnlyInputsToOutputs()
    {
        Item node = items.furnace;
        // Each port index gets one mode: 0 input, 1 output, 2 both, 3 not connected.
        node.movementNode_connections = new[] { InputOutputCollider.InputOutput.Input, InputOutputCollider.InputOutput.Output,
            InputOutputCollider.InputOutput.Both, InputOutputCollider.InputOutput.NotConnected };
        const int input = 0, output = 1, both = 2, none = 3;

        Assert.True(FreeMovementNode.ValidConnection(node, output, node, input));
        Assert.True(FreeMovementNode.ValidConnection(node, both, node, both));
        Assert.False(FreeMovementNode.ValidConnection(node, input, node, input));
        Assert.False(FreeMovementNode.ValidConnection(node, output, node, output));
        // In the default mode a not-connected port still pairs with an input; strict mode refuses
        // that pair.
        Assert.True(FreeMovementNode.ValidConnection(node, none, node, input));
        Assert.False(FreeMovementNode.ValidConnection(node, none, node, input, strict: true));
        // In strict mode order matters: Both into Output fails while Output into Both, below,
        // succeeds.
        Assert.False(FreeMovementNode.ValidConnection(node, both, node, output, strict: true));
        Assert.True(FreeMovementNode.ValidConnection(node, output, node, both, strict: true));
    }

    [Fact]
    public void RecipesAreFoundFromTheirInputsForTheRightBuilding()
    {
        Assert.Equal(new[] { items.smeltIngot }, items.ore.smeltsInto);
        Assert.Same(items.smeltIngot, items.ingot.smeltPair);
        Assert.True(items.ore.baseItem);
        Assert.False(items.ingot.baseItem);

        var inputs = new List<ItemStack> { new ItemStack(10), new ItemStack(10) };
        inputs[0].Push(ore, 2);
        // Search matches the stacks' contents against recipes for the given building only, so the
        // factory finds nothing.
        Assert.Equal(new[] { items.smeltIngot }, SmeltPair.Search(inputs, items.furnace));
        Assert.Empty(SmeltPair.Search(inputs, items.factory));
        inputs[1].Push(ingot, 1); // no recipe takes both
        Assert.Empty(SmeltPair.Search(inputs, items.furnace));
        inputs.Add(new ItemStack(10));
        inputs[2].Push(ore, 1); // nor all three
        Assert.Empty(SmeltPair.Search(inputs, items.furnace));
    }

    [Fact]
    public void AFactoryBuildsOnlyRecipesForItsBuildingOnceTheirResearchIsDone()
    {
        var noResearch = new List<int>();
        var gearResearched = new List<int> { items.gearResearch.id };

        // The furnace recipe needs no research, but the gear needs gearResearch's id in the list.
        Assert.True(ItemFactory.CanBuild(items.furnace, items.ingot, noResearch));
        Assert.False(ItemFactory.CanBuild(items.factory, items.ingot, noResearch));
        Assert.False(ItemFactory.CanBuild(items.factory, items.gear, noResearch));
        Assert.True(ItemFactory.CanBuild(items.factory, items.gear, gearResearched));
        // Ore has no recipe at all, so research does not help it.
        Assert.False(ItemFactory.CanBuild(items.factory, items.ore, gearResearched)); // no recipe
    }

    [Fact]
    public void RawCostCountsBaseItemsThroughTheRecipeChain()
    {
        // 5 gears = 3 runs of 2 -> 9 ingots = 9 runs -> 18 ore and 9 coal.
        var cost = ItemDatabase.singleton.RawItemCostCalc(items.gear, 5);

        var byItem = new Dictionary<Item, float>();
        foreach (var raw in cost) byItem[raw.item] = raw.count;
        // Only base items appear in the cost; the gears and ingots in between are left out.
        Assert.Equal(new Dictionary<Item, float> { [items.ore] = 18f, [items.coal] = 9f }, byItem);
    }
}
