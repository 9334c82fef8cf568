using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// Miners, smelters, factories and the pet assembler, moving items, inspecting and driving
// machines, the collector robot and farming, run from the title screen as the start joins them. The
// player places what the job is about through its own requests (PlayerRequestDispatcher); what the job
// only needs nearby is put in the world with the server's own WorldManager.AddNewFreeObject.
public class MachineTests
{
    static WorldManager Manager => Wiring.Get<WorldManager>(Overlord.main.controller, "manager");
    static ulong PlayerID => Overlord.main.controller.localPlayerSubscription.objectID;
    static Player LocalPlayer => (Player)Manager.GetWorldObject(PlayerID);
    static PlayerRequestDispatcher Requests => Wiring.Get<PlayerRequestDispatcher>(GameRun.Find<MenuBoxUIMachine>(), "requests");
    static Item ItemNamed(string name) => GameData.Get<Item>(name);
    static int Count(Inventory inv, string item) => inv.ItemCount(ItemNamed(item).inventoryItem);

    static v3 Ground(float x, float z) => new v3(x, TetraConstruct.HeightFuncSafe(new v3(x, 0, z)), z);
    /// <summary>A ground spot `ahead` units in front of the player (who faces +z in a new world).</summary>
    internal static v3 Ahead(float ahead, float side = 0) { v3 p = LocalPlayer.GetPos(); return Ground(p.x + side, p.z + ahead); }

    /// <summary>A new world with the opening chat read through (Confirm), walking.</summary>
    internal static GameRun NewWorld()
    {
        var run = new GameRun();
        run.NewWorld();
        var tetra = GameRun.Find<TetraConstruct>();
        for (int i = 0; i < 8 && !Wiring.Get<object>(tetra, "currentState").ToString().Equals("Moving"); i++)
            run.Run("key Return", "frames 90");
        return run;
    }

    /// <summary>Turns the camera (Mouse Y) until it looks at the target, as a player does.</summary>
    internal static void Aim(GameRun run, Vector3 target)
    {
        Transform cam = GameRun.Find<TetraConstruct>().targetCamera.transform;
        for (int i = 0; i < 400; i++)
        {
            Vector3 d = (target - cam.position).normalized;
            float want = -Mathf.Asin(d.y) * Mathf.Rad2Deg, have = -Mathf.Asin(cam.forward.y) * Mathf.Rad2Deg;
            if (Mathf.Abs(want - have) < 1f) break;
            run.Run("axis Mouse Y " + (want > have ? "-0.5" : "0.5"), "frames 1");
        }
        run.Run("axis Mouse Y 0", "frames 1");
    }

    /// <summary>Looks at the object and presses Interact (F): the inspector its model type names opens.</summary>
    static void Inspect(GameRun run, WorldObject obj)
    {
        Aim(run, (Vector3)obj.GetPos() + Vector3.up);
        run.Run("key F", "frames 10");
    }

    [Fact]
    public void AMinerByADepositFillsItsCrateUntilTheDepositIsReplacedAndTakeEmptiesIt()
    {
        var run = NewWorld();
        v3 veinPos = Ahead(5);
        FreeObject vein = Manager.AddNewFreeObject(ItemNamed("OreVein").type, veinPos, new quat(0, 0, 0, 1));
        Assert.Equal(1, Count(LocalPlayer.inventory, "Miner"));
        Requests.RequestBuild(PlayerID, ItemNamed("Miner").type, (Vector3)Ahead(3), 0f);
        run.Run("frames 5");
        Assert.Equal(0, Count(LocalPlayer.inventory, "Miner"));
        var miner = Manager.GetNearbyObjects(Ahead(3), 1, o => o is Miner).OfType<Miner>().Single();
        Assert.Equal(3, miner.resourcesRemaining);
        Assert.Equal(60f, miner.ProductionRate());

        Inspect(run, miner);
        var menu = GameRun.Find<MenuBoxUIMachine>();
        var ui = GameRun.Find<MinerUI>();
        Assert.Equal(MenuBoxUIMachine.State.Inventory, menu.currentState);
        Assert.True(ui.isActiveAndEnabled);
        Assert.Equal("60", ui.rateText.text);

        run.Run("frames 200").Until(() => ui.inMinerCountText.text == "2/2");   // two ores at one a second fill the crate of two
        Assert.Equal(2, Count(miner.GetInventory(), "Ore"));
        Assert.Equal("1", ui.remainingText.text);
        Assert.Equal("2/2", ui.inMinerCountText.text);
        run.Run("frames 120");             // full: the last ore waits
        Assert.Equal(1, miner.resourcesRemaining);

        int before = Count(LocalPlayer.inventory, "Ore");
        run.Run("MinerUI.Take", "frames 5").Until(() => ui.playerCount.text == (before + 2).ToString());
        Assert.Equal(before + 2, Count(LocalPlayer.inventory, "Ore"));
        Assert.Equal((before + 2).ToString(), ui.playerCount.text);

        run.Run("frames 150");             // the last ore: the vein is used up and leaves a stone deposit
        Assert.True(vein.deleteFlag);
        Assert.Equal(1, Count(miner.GetInventory(), "Ore"));
        Assert.Contains(Manager.GetNearbyObjects(veinPos, 0.5f, o => !o.deleteFlag), o => o.item == ItemNamed("StoneDeposit"));
        Assert.Equal(0, miner.resourcesRemaining);
        Assert.False(ui.sideBarParent.activeSelf);
    }

    /// <summary>A pointer press on a UI element with Shift held (ItemButton moves its whole stack across).</summary>
    /// <summary>The mouse on a slot, where the README has it: the crate's (or smelter's inputs') row from 750,750
    /// and the player's (or the outputs') from 750,500, 110 pixels apart, five to a row.</summary>
    static string MouseOn(ItemButton slot)
    {
        int i = slot.transform.GetSiblingIndex();
        int top = slot.transform.parent.name == "crateInventoryParent" ? 750 : 500;
        return FormattableString.Invariant($"mouse {750 + 110 * (i % 5)} {top - 110 * (i / 5)}");
    }

    static void ShiftClick(GameRun run, ItemButton slot) => run.Run(MouseOn(slot), "frames 2", "hold LeftShift", "key Mouse0", "release LeftShift", "frames 5");

    /// <summary>Presses on a slot, moves the held mouse to the target point and lets go there.</summary>
    static void Drag(GameRun run, ItemButton slot, string to) => run.Run(MouseOn(slot), "frames 2", "hold Mouse0", "frames 2", to, "frames 2", "release Mouse0", "frames 20");

    internal static T Put<T>(string item, v3 pos) where T : WorldObject => (T)(WorldObject)Manager.AddNewFreeObject(ItemNamed(item).type, pos, new quat(0, 0, 0, 1));

    [Fact]
    public void ASmelterSmeltsOreIntoMetalBarsAndCountsTheBuiltItem()
    {
        var run = NewWorld();
        var smelter = Put<Smelter>("Smelter", Ahead(3));
        LocalPlayer.inventory.PushItem(ItemNamed("Ore").inventoryItem, 5, true);
        Inspect(run, smelter);
        var ui = GameRun.Find<SmelterUI>();
        Assert.True(ui != null && ui.isActiveAndEnabled);
        Assert.Equal(ItemNamed("Smelter").displayName, ui.title.text);

        // The player moves ore in (the move an item slot's shift-click asks for): the empty smelter takes one,
        // then makes its input stack the recipe's (2 ore) size twice and its output the recipe's batch.
        string ore = WorldManager.inventoryItemMovePrefix + ItemNamed("Ore").type;
        Requests.RequestInventoryMove(PlayerID, PlayerID, smelter.GetID(), ore);
        run.Run("frames 10");
        Assert.Equal(4, Count(LocalPlayer.inventory, "Ore"));
        Requests.RequestInventoryMove(PlayerID, PlayerID, smelter.GetID(), ore);
        run.Run("frames 10");
        Assert.Equal(1, Count(LocalPlayer.inventory, "Ore"));
        run.Run("frames 60");   // one smelt of 3 ticks; the output holds one batch, so the next waits
        Assert.Equal(1, smelter.inputOutput.outputs[0].Count());
        Assert.Equal(2, smelter.inputOutput.inputs[0].Count());
        Assert.True(Overlord.main.save.ItemBuilt(ItemNamed("MetalBar")));
        ItemButton outputSlot = ui.outputInventoryParent.GetComponentsInChildren<ItemButton>().Single();
        Assert.Equal("1", outputSlot.texts[0].text);

        // shift-click on the output slot takes the bar; the smelter goes on with the rest
        ShiftClick(run, outputSlot);
        Assert.Equal(1, Count(LocalPlayer.inventory, "MetalBar"));
        run.Run("frames 60");
        Assert.Equal(1, smelter.inputOutput.outputs[0].Count());
        Assert.Equal(0, smelter.inputOutput.inputs[0].Count());
    }

    [Fact]
    public void AFactorySetFromItsRecipePickerMakesGearsFromWhatThePlayerAdds()
    {
        var run = NewWorld();
        var factory = Put<ItemFactory>("Factory", Ahead(3));
        LocalPlayer.inventory.PushItem(ItemNamed("MetalBar").inventoryItem, 3, true);
        Inspect(run, factory);
        var ui = GameRun.Find<FactoryUI>();
        Assert.True(ui != null && ui.isActiveAndEnabled);
        Assert.DoesNotContain(ui.input1Buttons, b => b.activeSelf);

        run.Run("FactoryUI.FillRecipePicker", "frames 2");
        Assert.Single(ui.recipePicker.listParent.GetComponentsInChildren<ItemDisplay>());   // only the gear is made here
        run.Run("RecipePicker.Pick 0", "frames 20");
        Assert.Equal(ItemNamed("Gear"), factory.producing);
        Assert.Equal(ItemNamed("Gear").displayName, ui.outputTitle.text);

        // Add: the count window offers what fits (2 bars, 4 stones) and moves the chosen count
        run.Run("FactoryUI.AddInput 0", "frames 2", "SelectCountUI.currentCount 2", "SelectCountUI.OnClick", "frames 20");
        run.Run("FactoryUI.AddInput 1", "frames 2", "SelectCountUI.currentCount 4", "SelectCountUI.OnClick", "frames 20");
        Assert.Equal(1, Count(LocalPlayer.inventory, "MetalBar"));
        Assert.Equal(16, Count(LocalPlayer.inventory, "Stone"));
        Assert.True(factory.currentlyWorking);      // one batch started: its ingredients are taken
        Assert.Equal(1, factory.GetInventory().ItemCount(ItemNamed("MetalBar").inventoryItem));

        run.Run("frames 500");                      // two batches of 4 s
        Assert.Equal(2, ((InputOutputInventory)factory.GetInventory()).outputs[0].Count());
        Assert.Equal("2", ui.outputCount.text);
        run.Run("FactoryUI.TakeOutput 0", "frames 20");
        Assert.Equal(2, Count(LocalPlayer.inventory, "Gear"));
    }

    [Fact]
    public void APetAssemblerBuildsAPetFromItsParts()
    {
        var run = NewWorld();
        Overlord.main.save.GiveResearch(GameData.Get<ResearchNode>("Petting"));
        var builder = Put<PetBuilder>("PetBuilder", Ahead(3));
        LocalPlayer.inventory.PushItem(ItemNamed("Gear").inventoryItem, 1, true);
        LocalPlayer.inventory.PushItem(ItemNamed("Carrot").inventoryItem, 2, true);
        Inspect(run, builder);
        var ui = GameRun.Find<FactoryUI>();
        Assert.True(ui != null && ui.isActiveAndEnabled);
        run.Run("FactoryUI.FillRecipePicker", "frames 2", "RecipePicker.Pick 0", "frames 20");
        Assert.Equal(ItemNamed("Blob"), builder.producing);
        Assert.DoesNotContain(ui.outputButtons, b => b.activeSelf);   // a pet assembler's output is not taken by hand

        run.Run("FactoryUI.AddInput 0", "frames 20");             // one gear fits: moved without the count window
        run.Run("FactoryUI.AddInput 1", "frames 2", "SelectCountUI.currentCount 2", "SelectCountUI.OnClick", "frames 20");
        var pets = Manager.GetNearbyObjects(builder.GetPos(), 60, o => o is BasicPet).Select(o => o.GetID()).ToList();   // wild ones may wander near
        run.Run("frames 400");                                  // 5 s to build, then the pet walks out
        Assert.Single(Manager.GetNearbyObjects(builder.GetPos(), 10, o => o is BasicPet && !pets.Contains(o.GetID())));
        Assert.Equal(0, builder.GetInventory().ItemCount(ItemNamed("Blob").inventoryItem));
    }

    [Fact]
    public void ASeedPlacesItsPlantOnAFreeSpotAndThePlantGrowsIntoACarrot()
    {
        var run = NewWorld();
        v3 free = Ahead(12), blocked = Ahead(12, 6);      // out of the player's pickup reach
        Put<Crate>("Box", blocked);
        Put<Seed>("CarrotSeed", free);
        Put<Seed>("CarrotSeed", blocked);
        Func<v3, string, int> At = (pos, item) => Manager.GetNearbyObjects(pos, 0.2f, o => !o.deleteFlag && o.item == ItemNamed(item)).Count;

        Engine.frameTime = 0.1f;                          // game time goes faster; ticks stay at 10 Hz
        try
        {
            run.Run("frames 45");                          // not yet: a seed plants after 5 s (plus up to 3%)
            Assert.Equal(1, At(free, "CarrotSeed"));
            run.Run("frames 15");
            Assert.Equal(0, At(free, "CarrotSeed"));
            Assert.Equal(0, At(blocked, "CarrotSeed"));
            Assert.Equal(1, At(free, "CarrotSprout"));
            Assert.Equal(0, At(blocked, "CarrotSprout"));   // the box is in the way: nothing grows there
            var sprout = Manager.GetNearbyObjects(free, 0.2f, o => o is Vegetable).Single();
            Assert.IsType<VegetableViewer>(FindViewer(sprout));

            run.Run("frames 320");                         // the sprout's 30 s: it becomes a carrot
            Assert.True(sprout.deleteFlag);
            Assert.Equal(0, At(free, "CarrotSprout"));
            Assert.Equal(1, At(free, "Carrot"));
            Assert.True(((Vegetable)Manager.GetNearbyObjects(free, 0.2f, o => o is Vegetable).Single()).Harvestable());
        }
        finally { Engine.frameTime = 1f / 60f; }
    }

    static WorldObjectViewer FindViewer(WorldObject o) =>
        UnityEngine.Object.FindObjectsOfType<WorldObjectViewer>().FirstOrDefault(v => v.subscription != null && v.subscription.objectID == o.GetID());

    [Fact]
    public void TheCollectorsFilterSendsItsRobotForRipeCarrotsToItsBase()
    {
        var run = NewWorld();
        var station = Put<Unbuilder>("Unbuilder", Ahead(3));
        var robot = (UnbuilderRobot)Manager.GetWorldObject(station.linkedPickup);
        var carrot = Put<Vegetable>("Carrot", Ahead(14, -3));
        Inspect(run, station);
        var ui = GameRun.Find<UnbuilderUI>();
        Assert.True(ui != null && ui.isActiveAndEnabled);
        Assert.False(ui.countParent.activeSelf);           // no filter yet

        // the picker offers what can be collected around (by the viewers in reach); the player clicks the carrot
        run.Run("UnbuilderUI.FillFilterPicker", "frames 2");
        ItemDisplay entry = ui.recipePicker.listParent.GetComponentsInChildren<ItemDisplay>().Single(d => d.GetItem() == ItemNamed("Carrot"));
        UnityEngine.EventSystems.ExecuteEvents.Execute(entry.gameObject, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current), UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
        run.Run("frames 20");
        Assert.Equal(ItemNamed("Carrot").type, station.itemFilter);
        Assert.True(ui.countParent.activeSelf);
        Assert.Equal("0", ui.filterCount.text);
        // A view update that leaves the stored count as it was plays no sound.
        ui.onItemAdded = ui.onItemRemoved = ScriptableObject.CreateInstance<AudioGroup>();
        ui.onItemRemoved.clips = new[] { AudioClip.Create("stock", 1, 1, 44100, false) };
        foreach (AudioSource source in AudioGroupSystem.fxSystem.fx2D) source.Stop();
        ui.UpdateView();
        Assert.DoesNotContain(AudioGroupSystem.fxSystem.fx2D, source => source.isPlaying);

        // The robot wanders (the world's random turns) and brings its load home when its 30 s trip is up:
        // up to 80 s of play for the carrot to reach the base. Frames of 0.04 s at most: the robot docks
        // only when a step (moveSpeed 4 × dt) ends within 0.1 of the base, so longer frames can have it
        // hop back and forth over the base without docking.
        Engine.frameTime = 0.04f;
        try
        {
            for (int i = 0; i < 20 && !(carrot.deleteFlag && station.crateInv.ItemCount(ItemNamed("Carrot").inventoryItem) >= 1); i++)
                run.Run("frames 100");
        }
        finally { Engine.frameTime = 1f / 60f; }
        Assert.True(carrot.deleteFlag);
        Assert.True(station.crateInv.ItemCount(ItemNamed("Carrot").inventoryItem) >= 1);   // (and any carrot the world grew nearby)
        Assert.Equal(station.crateInv.ItemCount(ItemNamed("Carrot").inventoryItem).ToString(), ui.filterCount.text);
    }

    [Fact]
    public void ItemsMoveBetweenThePlayerAndAPlacedBoxWhoseInspectorFollowsIt()
    {
        var run = NewWorld();
        Requests.RequestBuild(PlayerID, ItemNamed("Box").type, (Vector3)Ahead(3), 0f);
        run.Run("frames 5");
        var box = Manager.GetNearbyObjects(Ahead(3), 1, o => o is Crate).OfType<Crate>().Single();
        Assert.Equal(1, Count(LocalPlayer.inventory, "Box"));
        Inspect(run, box);
        var ui = GameRun.Find<CrateInspector>();
        Assert.True(ui != null && ui.isActiveAndEnabled);
        Assert.Equal("0/2", ui.stackCountText.text);

        // shift-click on the player's stone slot: the whole stack goes into the box, and both panels follow
        ViewSubscription playerSub = Overlord.main.controller.localPlayerSubscription;
        string stoneStack = UnboundedInventory.StackStringFromSubscriptionForItem(playerSub, ItemNamed("Stone").inventoryItem);
        ItemButton stoneSlot = ui.playerInventoryParent.GetComponentsInChildren<ItemButton>().Single(b => Wiring.Get<string>(b, "stackID") == stoneStack);
        Assert.Equal("20", stoneSlot.texts[0].text);
        ShiftClick(run, stoneSlot);
        run.Run("frames 20");
        Assert.Equal(0, Count(LocalPlayer.inventory, "Stone"));
        Assert.Equal(20, Count(box.GetInventory(), "Stone"));
        Assert.Equal("1/2", ui.stackCountText.text);
        ItemButton[] boxSlots = ui.crateInventoryParent.GetComponentsInChildren<ItemButton>();
        Assert.Equal("20", boxSlots[0].texts[0].text);

        // a count taken back (the count window's move), then drops onto stacks: onto an empty stack the
        // items go over, onto a stack of another item the two swap
        string[] ids = boxSlots.Select(b => Wiring.Get<string>(b, "stackID")).ToArray();
        Requests.RequestInventoryMove(PlayerID, box.GetID(), PlayerID, ids[0], "", 5);
        run.Run("frames 20");
        Assert.Equal(5, Count(LocalPlayer.inventory, "Stone"));
        string pipeStack = UnboundedInventory.StackStringFromSubscriptionForItem(playerSub, ItemNamed("Pipe").inventoryItem);
        Drag(run, ui.playerInventoryParent.GetComponentsInChildren<ItemButton>().Single(b => Wiring.Get<string>(b, "stackID") == pipeStack), MouseOn(boxSlots[1]));
        Assert.Equal(0, Count(LocalPlayer.inventory, "Pipe"));
        Assert.Equal("2/2", ui.stackCountText.text);
        Drag(run, boxSlots[0], MouseOn(boxSlots[1]));
        var stacks = ((CrateInventory)box.GetInventory()).stacks;
        Assert.Equal(ItemNamed("Pipe"), stacks[0].item.item);
        Assert.Equal(ItemNamed("Stone"), stacks[1].item.item);
        Assert.Equal("10", boxSlots[0].texts[0].text);
        Assert.Equal("15", boxSlots[1].texts[0].text);

        // a drop on no slot moves nothing; a drop on the player's side brings the stack back
        Drag(run, boxSlots[1], "mouse 300 300");
        Assert.Equal(15, Count(box.GetInventory(), "Stone"));
        Drag(run, boxSlots[1], MouseOn(ui.playerInventoryParent.GetComponentsInChildren<ItemButton>()[0]));
        Assert.Equal(20, Count(LocalPlayer.inventory, "Stone"));
        Assert.Equal("1/2", ui.stackCountText.text);
        Assert.False(run.Logged("Exception") || run.Logged("Used backup end drag"));
    }

    [Fact]
    public void DrivingTheCollectorFromItsControlPanelMovesItsRobot()
    {
        var run = NewWorld();
        var station = Put<Unbuilder>("Unbuilder", Ahead(4));
        var robot = (UnbuilderRobot)Manager.GetWorldObject(station.linkedPickup);
        run.Run("frames 20");
        Aim(run, (Vector3)station.GetPos() + new Vector3(0, 1f, -1.3f));
        run.Run("key F", "frames 5");
        var tetra = GameRun.Find<TetraConstruct>();
        Assert.Equal("Driving", Wiring.Get<object>(tetra, "currentState").ToString());
        Assert.NotEqual(MenuBoxUIMachine.State.Inventory, GameRun.Find<MenuBoxUIMachine>().currentState);

        v3 start = robot.GetPos();
        run.Run("hold W", "frames 120");
        Assert.Equal(1f, robot.playerControlVector.y);
        run.Run("release W", "frames 5");
        Assert.True((robot.GetPos() - start).magnitude > 1f);
        run.Run("key Escape", "frames 5");   // OpenMenu leaves the panel
        Assert.Equal("Moving", Wiring.Get<object>(tetra, "currentState").ToString());
    }

    [Fact]
    public void ABuilderLaunchesWhatItsCrateIsGivenAtRandomOrWhereItsDriverAims()
    {
        var run = NewWorld();
        LocalPlayer.inventory.PushItem(ItemNamed("Smelter").inventoryItem, 1, true);
        var builder = Put<Builder>("Builder", Ahead(4));
        run.Run("frames 20");
        Inspect(run, builder);
        var ui = GameRun.Find<CrateInspector>();
        Assert.True(ui != null && ui.isActiveAndEnabled);
        ItemButton Slot(string item) => ui.playerInventoryParent.GetComponentsInChildren<ItemButton>().Single(b => Wiring.Get<string>(b, "stackID")
            == UnboundedInventory.StackStringFromSubscriptionForItem(Overlord.main.controller.localPlayerSubscription, ItemNamed(item).inventoryItem));

        // nobody drives: what goes into the crate (shift-click) is launched at once onto the ground nearby
        ShiftClick(run, Slot("Smelter"));
        run.Run("frames 30");
        Assert.Equal(0, Count(LocalPlayer.inventory, "Smelter"));
        Assert.Single(Manager.GetNearbyObjects(builder.GetPos(), 25f, o => o.item == ItemNamed("Smelter")));
        run.Run("key Escape", "frames 20");

        // driven (its control point, W aims it far), then left for a moment to drag a box into its crate
        Aim(run, (Vector3)builder.GetPos() + new Vector3(0, 1f, -1.3f));
        run.Run("key F", "frames 5");
        var tetra = GameRun.Find<TetraConstruct>();
        Assert.Equal("Driving", Wiring.Get<object>(tetra, "currentState").ToString());
        run.Run("hold W", "frames 60", "release W", "frames 5", "key Escape", "frames 5");
        Inspect(run, builder);
        Drag(run, Slot("Box"), "mouse 750 750");
        run.Run("key Escape", "frames 5", "hold S", "frames 24", "release S", "frames 2");
        Aim(run, (Vector3)builder.GetPos() + new Vector3(0, 1f, -1.3f));
        run.Run("key F", "frames 30");
        Assert.Equal("Driving", Wiring.Get<object>(tetra, "currentState").ToString());
        Assert.Equal(1, Count(builder.crateInv, "Box"));   // a driven builder waits for Interact
        var aim = Wiring.Get<MBox<v2>>(builder, "playerControl").value;
        Assert.True(aim.y > 0.5f);

        run.Run("key F", "frames 30");
        Assert.Equal(0, Count(builder.crateInv, "Box"));
        var bp = (BuilderParameters)ItemNamed("Builder").buildParameters;
        // the aim's near edge lies the offset's length out from the builder, not twice that
        v3 near = Builder.BuildPosForNormalizedTargetPosition(builder.GetPos(), builder.GetRotation(), bp.buildOffset, bp.buildDistance, bp.buildWidth, new v2(0.5f, 0f));
        Assert.Equal(bp.buildOffset.magnitude, (near - builder.GetPos()).flatMagnitude, 2);
        v3 target = Builder.BuildPosControlled(builder.GetPos(), builder.GetRotation(), bp.buildOffset, bp.buildDistance, bp.buildWidth, aim);
        Assert.Single(Manager.GetNearbyObjects(target, 0.5f, o => o.item == ItemNamed("Box")));
        Assert.False(run.Logged("Exception"));
    }
}
