using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The build menu, hand crafting, placing, fences, pipes, item flow, deconstructing and
// gathering, each run by the flat player as a person plays (tests/FlatPlayer.cs: keys, mouse moves,
// the pointer on the build menu's buttons) in a new world. The world is generated anew each run, so
// the tests find what they need (a deposit, free ground) where it is.
public class BuildingTests
{
    static (GameRun run, FlatPlayer p) World()
    {
        var run = new GameRun();
        run.NewWorld();
        return (run, new FlatPlayer(run));
    }

    /// <summary>Free ground ahead of the player, `ahead` units along its view on the ground plane.</summary>
    static Vector3 Ahead(FlatPlayer p, float ahead, float right = 0f)
    {
        Vector3 f = p.Camera.forward; f.y = 0; f.Normalize();
        Vector3 r = Vector3.Cross(Vector3.up, f);
        return FlatPlayer.Ground(p.Body + f * ahead + r * right);
    }

    static Vector3 PortOf(WorldObjectViewer v, int index, out Vector3 normal)
    {
        InputOutputCollider port = v.GetComponentsInChildren<InputOutputCollider>().First(c => c.index == index);
        normal = port.transform.parent.TransformVector(port.normal).normalized;
        return port.transform.position;
    }

    /// <summary>Stands in front of a machine's port and aims at it.</summary>
    static void LookAtPort(FlatPlayer p, WorldObjectViewer v, int index, float from = 3.1f)
    {
        Vector3 port = PortOf(v, index, out Vector3 n);
        p.WalkTo(port + n * 0.5f, from - 0.3f, from + 0.3f);
        p.WalkTo(port + n * from, 0f, 0.6f);
        p.Aim(port + n * 0.15f);
    }

    [Fact]
    public void TheBuildMenuChoosesAnOwnedItemAndCraftsAnUnownedOne()
    {
        var (run, p) = World();
        Assert.True(p.tc.buildUI.playerSubscription.TrueKey(ItemDatabase.singleton.constructionUpgrade.subscriptionID));
        p.OpenMenu();
        Assert.Equal("ChoosingItemUI", p.State);
        // Owned or researched structures only: Miner, Smelter, Box, Pipe, Fence, Pet box.
        var buttons = p.tc.buildUI.GetComponentsInChildren<ItemSelectionButton>();
        Assert.Equal(new[] { "Box", "Fence", "Miner", "PetBox", "Pipe", "Smelter" }, buttons.Select(b => b.GetItem().name.Substring(6)).OrderBy(n => n));

        p.Hover("Box");
        Assert.Equal(FlatPlayer.Item("Box"), FlatPlayer.Field(p.tc.buildUI, "currentlyInspected"));
        p.Run("key Mouse0", "frames 2");   // owned: chosen, and placing starts
        Assert.Equal(FlatPlayer.Item("Box"), p.Construction.CurrentItem());
        Assert.Equal("Placing", p.State);
        Assert.Equal(2, p.Count("Box"));   // the click placed nothing

        p.Click("Smelter");   // none owned: a click crafts one, the chosen item stays
        Assert.Equal(FlatPlayer.Item("Box"), p.Construction.CurrentItem());
        p.WaitFor("Smelter", 1);
        Assert.Equal(1, p.Count("Smelter"));
        Assert.Equal(12, p.Count("Stone"));
        p.CloseMenu();
        Assert.Equal("Moving", p.State);
    }

    [Fact]
    public void HandCraftingQueuesTheIngredientTreeAndMissingIngredientsShowTheError()
    {
        var (run, p) = World();
        ViewSubscription sub = (ViewSubscription)FlatPlayer.Field(p.tc, "playerSubscription");
        // A pet box takes two fences and two stone; no fences are owned, so both are crafted first.
        p.Craft("PetBox");
        Assert.True(sub.TryGetObjectKey(Player.QueueList, out List<int> queue));
        Assert.Equal(new[] { 26, 26, 27 }, queue.Select(q => { sub.TryGetStructKey(Player.QueuePrefix + q, out Player.ItemQueuePair pair); return pair.itemType; }));   // fence, fence, pet box
        Assert.Equal(16, p.Count("Stone"));
        Assert.Equal(0, p.Count("PetBox"));
        p.WaitFor("PetBox", 1);
        Assert.Equal(1, p.Count("PetBox"));
        Assert.Equal(0, p.Count("Fence"));

        // With one fence owned, only the missing fence is crafted.
        p.Craft("Fence");
        p.WaitFor("Fence", 1);
        p.Craft("PetBox");
        p.WaitFor("PetBox", 2);
        Assert.Equal(2, p.Count("PetBox"));
        Assert.Equal(12, p.Count("Stone"));
        Assert.False(run.Logged("Tried to pop"));

        // Smelters take 8 stone each: one is queued, the second is refused with the error.
        p.Craft("Smelter", 2);
        var error = GameRun.Find<ErrorViewer>();
        Assert.Equal("Errors/CantBuild", error.errorText.text);
        Assert.Equal("Items/Stone", error.errorItemTitle.text);
        p.WaitFor("Smelter", 1);
        p.Run("frames 300");
        Assert.Equal(1, p.Count("Smelter"));
        Assert.Equal(4, p.Count("Stone"));

        // A player whose subscription is dropped, as a guest's is when it leaves, finishes its queue.
        var player = (Player)Wiring.Get<WorldManager>(Overlord.main.controller, "manager").GetWorldObject(sub.objectID);
        p.Craft("PetBox");
        player.ClearSubscription();
        run.Until(() => player.inventory.ItemCount(FlatPlayer.Item("PetBox").inventoryItem) == 3, 900);
        Assert.Equal(3, player.inventory.ItemCount(FlatPlayer.Item("PetBox").inventoryItem));
        Assert.False(run.Logged("Exception in type Player"));
    }

    [Fact]
    public void PlacingABuildingFollowsTheGhostRefusesATakenSpotRotatesAndIsSaved()
    {
        var (run, p) = World();
        p.Craft("Smelter");
        p.WaitFor("Smelter", 1);
        p.StartPlacing("Smelter");
        Assert.Equal("Placing", p.State);
        Vector3 spot = Ahead(p, 5f);
        p.GhostTo(spot);
        var ghost = (GhostRendererGroup)FlatPlayer.Field(FlatPlayer.Field(p.tc, "placementSystem"), "defaultGhost");
        Assert.True(ghost.ghostParent.activeSelf);
        Assert.True((ghost.ghostParent.transform.position - p.Ghost).magnitude < 0.01f);
        p.Run("hold E", "frames 30", "release E", "frames 30");   // RotateRight: it turns on until it slows to a stop
        float rotation = (float)FlatPlayer.Field(FlatPlayer.Field(p.tc, "placementSystem"), "currentPlacingRotation");
        Assert.True(rotation > 30f);
        Quaternion turned = ghost.ghostParent.transform.rotation;
        p.Run("key Mouse0", "frames 20");
        for (int k = 1; k < 6 && p.Count("Smelter") > 0; k++)   // ground that is taken or too near something: the next spot along
        {
            spot = Ahead(p, 5f, (k % 2 == 0 ? 1 : -1) * (k + 1) / 2 * 1.5f);
            p.GhostTo(spot);
            turned = ghost.ghostParent.transform.rotation;
            p.Run("key Mouse0", "frames 20");
        }
        spot = (Vector3)FlatPlayer.Manager.GetNearbyObjects(new v3(spot), 1f, w => w.item == FlatPlayer.Item("Smelter")).Single().GetPos();
        Assert.Equal(0, p.Count("Smelter"));
        Assert.Equal("Moving", p.State);   // the last one placed ends placing

        // The server's smelter stands where the ghost was, turned as placed.
        WorldObject smelter = FlatPlayer.Manager.GetNearbyObjects(new v3(spot), 1f, w => w.item == FlatPlayer.Item("Smelter")).Single();
        Assert.True(Quaternion.Angle((Quaternion)smelter.GetRotation(), turned) < 2f);
        Assert.NotNull(p.Placed("Smelter", spot));

        // A box on the same spot is refused: nothing is built.
        p.StartPlacing("Box");
        p.GhostTo(spot);
        p.Run("key Mouse0", "frames 10");
        Assert.Equal(2, p.Count("Box"));
        Assert.Empty(FlatPlayer.Manager.GetNearbyObjects(new v3(spot), 2f, w => w.item == FlatPlayer.Item("Box")));

        // Saved on quitting, it is there when the world is loaded again.
        p.Run("key Mouse1", "frames 5", "MenuBoxUIMachine.QuitToMenu", "frames 60");
        run.LoadFirstSave();
        Assert.True(FlatPlayer.Manager.GetNearbyObjects(new v3(spot), 1f, w => w.item == FlatPlayer.Item("Smelter")).Single().builtByPlayer);
    }

    [Fact]
    public void FenceSpansJoinAndStopAPetWalkingThrough()
    {
        var (run, p) = World();
        p.Craft("Fence", 3);
        p.WaitFor("Fence", 3);
        p.StartPlacing("Fence");
        Assert.Equal("PlacingFence", p.State);
        Vector3 a = Ahead(p, 5f, -3f), b = Ahead(p, 5f, 3f), c = Ahead(p, 9f, 3f);
        p.Aim(a); p.Run("key Mouse0", "frames 3");   // the first post
        p.Aim(b); p.Run("key Mouse0", "frames 10");
        p.Aim(c); p.Run("key Mouse0", "frames 10");
        p.Run("key Mouse1", "frames 2", "key Mouse1", "frames 2");
        Assert.Equal("Moving", p.State);
        Assert.Equal(1, p.Count("Fence"));

        var fences = FlatPlayer.Manager.GetNearbyObjects(new v3(b), 12f, w => w is Fence).Cast<Fence>().OrderBy(f => f.GetID()).ToList();
        Assert.Equal(2, fences.Count);
        Assert.Equal(fences[0].endPos, fences[1].startPos);   // the second span starts where the first ends

        // A pet walking straight through the first span is held on its side; along it, it moves.
        Vector3 mid = ((Vector3)fences[0].startPos + (Vector3)fences[0].endPos) / 2f;
        Vector3 across = Vector3.Cross(Vector3.up, (Vector3)fences[0].endPos - (Vector3)fences[0].startPos).normalized;
        WorldObject pet = FlatPlayer.Manager.GetNearbyObjects(new v3(mid), 1000f, w => w is BasicPet).FirstOrDefault();
        var movement = new GroundBasedMovementUtility(FlatPlayer.Manager, pet);
        v3 from = new v3(FlatPlayer.Ground(mid - across * 0.3f)), to = new v3(FlatPlayer.Ground(mid + across * 0.3f));
        v3 moved = movement.CollisionMove(from, to, 0.1f);
        Assert.True(Vector3.Dot((Vector3)moved - mid, across) < 0f);
        v3 far = new v3(FlatPlayer.Ground(mid + across * 20f));
        v3 free = movement.CollisionMove(far, new v3(FlatPlayer.Ground(mid + across * 20.5f)), 0.1f);
        Assert.True(((Vector3)free - (Vector3)far).magnitude > 0.4f);
    }

    [Fact]
    public void PipesJoinAnOutputToAnInputRefuseLikePortsAndReverseWhenInteracted()
    {
        var (run, p) = World();
        p.Craft("Smelter", 2);
        p.WaitFor("Smelter", 2);
        // Two smelters side by side, both facing the same way; a box well behind them (the placement
        // ray that finds a pipe's far end starts 1.6 ahead of the camera).
        p.StartPlacing("Smelter");
        Vector3 s1At = Ahead(p, 8.5f, -2.5f), s2At = Ahead(p, 8.5f, 2.5f), boxAt = Ahead(p, 0f, 2.5f);
        p.WalkTo(s1At, 4.5f, 5f);
        var s1 = p.PlaceNear("Smelter", s1At);
        var s2 = p.PlaceNear("Smelter", s2At);
        p.StartPlacing("Box");
        p.WalkTo(boxAt, 4.5f, 5f);
        var box = p.PlaceNear("Box", boxAt);
        p.Run("key Mouse1", "frames 10");
        Assert.NotNull(s1); Assert.NotNull(s2); Assert.NotNull(box);
        var error = GameRun.Find<ErrorViewer>();
        int pipesBefore = FlatPlayer.Manager.GetNearbyObjects(new v3(s1At), 30f, w => w is Pipe).Count;

        // Output to output (the smelters' fronts): refused.
        LookAtPort(p, s1, 1);
        p.Run("key Mouse0", "frames 3");
        Assert.Equal("PlacingPipe", p.State);
        p.Aim(PortOf(s2, 1, out _)); p.Run("frames 3", "key Mouse0", "frames 5");
        Assert.Equal("General/CantConnectOutputs", error.errorText.text);
        p.Run("key Mouse1", "frames 5");
        Assert.Equal("Moving", p.State);

        // Input to input (their backs): refused.
        LookAtPort(p, s1, 0);
        p.Run("key Mouse0", "frames 3");
        Assert.Equal("PlacingPipe", p.State);
        p.Aim(PortOf(s2, 0, out _)); p.Run("frames 3", "key Mouse0", "frames 5");
        Assert.Equal("General/CantConnectInputs", error.errorText.text);
        p.Run("key Mouse1", "frames 5");
        Assert.Equal(pipesBefore, FlatPlayer.Manager.GetNearbyObjects(new v3(s1At), 30f, w => w is Pipe).Count);

        // The box's port (both ways) to the second smelter's input: a pipe from the box into the smelter.
        LookAtPort(p, box, 0, Mathf.Max(2f, (PortOf(s2, 0, out _) - PortOf(box, 0, out _)).magnitude / 2f));   // halfway to the smelter
        p.Run("key Mouse0", "frames 3");
        Assert.Equal("PlacingPipe", p.State);
        p.Aim(PortOf(s2, 0, out _)); p.Run("frames 3");
        p.Run("key Mouse0", "frames 20");
        Assert.Equal("Moving", p.State);
        Pipe pipe = FlatPlayer.Manager.GetNearbyObjects(new v3(s1At), 30f, w => w is Pipe).Cast<Pipe>().Single(x => x.objectA == box.objectID);
        Assert.Equal(s2.objectID, pipe.objectB);

        // Interacting with the pipe reverses it.
        PipeViewer shown = FlatPlayer.Viewers<PipeViewer>("Pipe").Single(v => v.objectID == pipe.GetID());
        Vector3 middle = shown.GetComponentsInChildren<CapsuleCollider>().OrderBy(c => c.height).Last().transform.position;
        p.WalkTo(middle, 2.6f, 3.2f);
        p.Aim(middle);
        p.Run("key F", "frames 20");
        Assert.Null(FlatPlayer.Manager.GetWorldObject(pipe.GetID()));
        Pipe reversed = FlatPlayer.Manager.GetNearbyObjects(new v3(s1At), 30f, w => w is Pipe).Cast<Pipe>().Single(x => x.objectA == s2.objectID);
        Assert.Equal(box.objectID, reversed.objectB);
    }

    [Fact]
    public void AMinerFeedsABoxAlongAPipeAtThePipesSpeed()
    {
        var (run, p) = World();
        var deposit = FlatPlayer.Nearest("StoneDeposit", p.Body);
        Vector3 d = deposit.transform.position;
        p.WalkTo(d, 5.5f, 6.5f);
        Vector3 u = d - p.Body; u.y = 0; u.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, u);
        p.StartPlacing("Miner");
        Vector3 minerAt = FlatPlayer.Ground(d - u * 2.2f);
        p.Aim(minerAt);   // near the deposit the ghost turns the miner to it and backs it off to mining distance
        p.Run("frames 5", "key Mouse0", "frames 10");
        var miner = FlatPlayer.Nearest("Miner", minerAt);
        for (int i = 0; i < 120 && miner == null; i++) { p.Run("frames 1"); miner = FlatPlayer.Nearest("Miner", minerAt); }
        Assert.NotNull(miner);
        p.StartPlacing("Box");
        Vector3 boxAt = FlatPlayer.Ground(miner.transform.position + right * 3.5f - u);
        var box = p.PlaceNear("Box", boxAt);
        p.Run("key Mouse1", "frames 10");
        Assert.NotNull(box);

        LookAtPort(p, box, 0);
        p.Run("key Mouse0", "frames 3");
        Assert.Equal("PlacingPipe", p.State);
        p.Aim(PortOf(miner, 0, out _)); p.Run("frames 3", "key Mouse0", "frames 20");
        Pipe pipe = FlatPlayer.Manager.GetNearbyObjects(new v3(d), 20f, w => w is Pipe).Cast<Pipe>().Single(x => x.objectB == box.objectID);
        Assert.Equal(miner.objectID, pipe.objectA);   // started at the box, it runs from the miner's output

        var stone = FlatPlayer.Item("Stone").inventoryItem;
        var crate = (FreeMovementNode)FlatPlayer.Manager.GetWorldObject(box.objectID);
        WorldManager m = FlatPlayer.Manager;
        PipeViewer pipeViewer = FlatPlayer.Viewers<PipeViewer>("Pipe").Single(v => v.objectID == pipe.GetID());
        float entered = -1, arrived = -1;
        bool shown = false;   // an item riding the pipe is drawn on it
        for (int i = 0; i < 2400 && arrived < 0; i++)
        {
            run.Run("frames 1");
            if (entered < 0 && pipe.inventory.ItemCount(stone) > 0) entered = m.time;
            if (arrived < 0 && crate.inventory.ItemCount(stone) > 0) arrived = m.time;
            shown |= pipeViewer.GetComponentsInChildren<RendererReference>().Length > 0;
        }
        Assert.True(entered > 0 && arrived > 0);
        Assert.True(shown);
        Assert.False(run.Logged("Exception"));
        float travel = ((v3[])FlatPlayer.Field(pipe, "positions")).Length / (float)FlatPlayer.Field(pipe, "speedMultiplier");
        Assert.InRange(arrived - entered, travel - 0.4f, travel + 0.4f);   // the world ticks at 10 Hz
    }

    [Fact]
    public void HoldingDeconstructTakesAPlacedObjectBackIntoTheInventory()
    {
        var (run, p) = World();
        p.Craft("PetBox");
        p.WaitFor("PetBox", 1);
        p.StartPlacing("Box");
        Vector3 boxAt = Ahead(p, 4.5f, -1.5f), petBoxAt = Ahead(p, 4.5f, 1.5f);
        var box = p.PlaceNear("Box", boxAt);
        p.Run("key Mouse1", "frames 5");
        p.StartPlacing("PetBox");
        var petBox = p.PlaceNear("PetBox", petBoxAt);
        p.Run("frames 10");
        Assert.Equal(1, p.Count("Box"));
        Assert.Equal(0, p.Count("PetBox"));
        boxAt = box.transform.position; petBoxAt = petBox.transform.position;

        // A short press starts deconstructing but takes nothing; holding it does.
        p.WalkTo(boxAt, 3f, 3.6f);
        p.Aim(box.transform.position + Vector3.up);
        p.Run("key Mouse1", "frames 30");
        Assert.NotNull(FlatPlayer.Manager.GetWorldObject(box.objectID));
        p.Run("hold Mouse1", "frames 60", "release Mouse1", "frames 10");
        Assert.Null(FlatPlayer.Manager.GetWorldObject(box.objectID));
        Assert.Equal(2, p.Count("Box"));

        // An empty pet box comes back once.
        p.WalkTo(petBoxAt, 3f, 3.6f);
        p.Aim(petBox.transform.position + Vector3.up * 0.5f);
        p.Run("hold Mouse1", "frames 60", "release Mouse1", "frames 10");
        Assert.Null(FlatPlayer.Manager.GetWorldObject(petBox.objectID));
        Assert.Equal(1, p.Count("PetBox"));
    }

    [Fact]
    public void DeconstructingAPetBoxWithItsPetReturnsThePetNotTheBox()
    {
        var (run, p) = World();
        var m = FlatPlayer.Manager;
        // A box with a sleeping Blob in it (as a save restores one), the Blob just behind the box.
        Vector3 at = Ahead(p, 5f), behind = Ahead(p, 6.5f);
        var box = (PetBox)m.AddNewFreeObject(FlatPlayer.Item("PetBox").type, new v3(at), quat.identity);
        var blob = m.AddNewFreeObject(FlatPlayer.Item("Blob").type, new v3(behind), quat.identity,
            new Dictionary<string, object> { [BasicPet.inBoxStr] = true });
        box.AddPet(blob);
        run.Until(() => FlatPlayer.Viewers<WorldObjectViewer>("PetBox").Any(v => v.objectID == box.GetID()));

        p.WalkTo(at, 3f, 3.6f);
        p.Aim(at + Vector3.up * 0.5f);
        p.Run("hold Mouse1", "frames 60", "release Mouse1", "frames 10");
        Assert.Null(m.GetWorldObject(box.GetID()));
        Assert.Null(m.GetWorldObject(blob.GetID()));
        Assert.Equal(1, p.Count("Blob"));
        Assert.Equal(0, p.Count("PetBox"));
    }

    [Fact]
    public void DeconstructingADepositScattersItsDropsAndWalkingOverThemGathersThem()
    {
        var (run, p) = World();
        var deposit = FlatPlayer.Nearest("StoneDeposit", p.Body);
        Vector3 d = deposit.transform.position;
        ulong id = deposit.objectID;
        p.WalkTo(d, 3.3f, 4f);
        p.Aim(d + Vector3.up * 0.5f);
        p.Run("hold Mouse1", "frames 2");
        // The drops appear around the deposit's spot before the player picks them up.
        var seen = new HashSet<ulong>();
        for (int i = 0; i < 60; i++)
        {
            p.Run("frames 1");
            foreach (var w in FlatPlayer.Manager.GetNearbyObjects(new v3(d), 3f, w => w.item == FlatPlayer.Item("Stone"))) seen.Add(w.GetID());
        }
        p.Run("release Mouse1");
        Assert.Null(FlatPlayer.Manager.GetWorldObject(id));
        // StoneDepositDrop: one to three stones scattered within 1.5 units (the player may pick one up
        // the moment it lands).
        p.WalkTo(d, 0f, 1f);
        p.Run("frames 60");
        Assert.Empty(FlatPlayer.Manager.GetNearbyObjects(new v3(d), 3f, w => w.item == FlatPlayer.Item("Stone")));
        Assert.InRange(p.Count("Stone") - 20, System.Math.Max(1, seen.Count), 3);
        Assert.Equal(0, p.Count("StoneDeposit"));
    }
}
