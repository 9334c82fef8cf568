using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// Petting a pet, pets living by themselves, tracking a pet, emotes.
public class PetTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    static WorldManager Manager => (WorldManager)typeof(WorldController).GetField("manager", Any).GetValue(Overlord.main.controller);
    static IEnumerable<WorldObject> Objects => ((Dictionary<ulong, WorldObject>)typeof(WorldManager).GetField("universalDictionary", Any).GetValue(Manager)).Values.ToList();
    static Player LocalPlayer => Objects.OfType<Player>().First();
    static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any).GetValue(o);
    static string State(TetraConstruct t) => typeof(TetraConstruct).GetField("currentState", Any).GetValue(t).ToString();

    /// <summary>A new world, its opening call read through with Return.</summary>
    static GameRun World()
    {
        var run = new GameRun();
        run.NewWorld();
        var tetra = GameRun.Find<TetraConstruct>();
        for (int i = 0; i < 20 && tetra.InChatState(); i++) run.Run("key Return", "frames 30");
        Assert.False(tetra.InChatState());
        return run;
    }

    /// <summary>A new object of the named item on the ground at (dx, dz) from the player, facing +z.</summary>
    static FreeObject Spawn(string item, float dx, float dz)
    {
        v3 p = LocalPlayer.GetPos() + new v3(dx, 0f, dz);
        p.y = TetraConstruct.HeightFuncSafe(p);
        return Manager.AddNewFreeObject(GameData.Get<Item>(item).type, p, quat.identity);
    }

    /// <summary>The player looks down (mouse) and the pet is put where the view ray meets the ground,
    /// within the interaction reach; its viewer is up a few frames later.</summary>
    static FreeObject SpawnInView(GameRun run, string item)
    {
        run.Run("axis Mouse Y -10", "frames 6", "axis Mouse Y 0", "frames 1");
        Transform cam = GameRun.Find<TetraConstruct>().targetCamera.transform;
        Vector3 at = cam.position;
        for (float d = 0.5f; d < 5f; d += 0.05f)
        {
            at = cam.position + cam.forward * d;
            if (at.y - TetraConstruct.HeightFuncSafe(new v3(at.x, 0f, at.z)) < 0.5f) break;
        }
        FreeObject pet = Manager.AddNewFreeObject(GameData.Get<Item>(item).type, new v3(at.x, TetraConstruct.HeightFuncSafe(new v3(at.x, 0f, at.z)), at.z), quat.identity);
        run.Until(() => Object.FindObjectsOfType<WorldObjectViewer>().Any(v => v.objectID == pet.GetID())).Run("frames 1");
        return pet;
    }

    static void GivePettingUpgrade(GameRun run)
    {
        Get<PlayerRequestDispatcher>(GameRun.Find<TetraConstruct>(), "requests").RequestUpgradeChange(LocalPlayer.GetID(), ItemDatabase.singleton.pettingUpgrade1.id, true);
        run.Run("frames 2");
    }

    static int Toggles(WorldObject pet) => pet.GetCurrentSubscription().TryGetStructKey("PetViewerToggles", out int t) ? t : 0;

    [Fact]
    public void PettingABlobSetsPetPettedAndOnlyWithTheUpgradeItFollows()
    {
        var run = World();
        // A BasicPet takes no petting in the first 15 s of a world (it counts as just frightened).
        while (Manager.time < 16f) run.Run("frames 60");
        var blob = (BasicPet)SpawnInView(run, "Blob");

        run.Run("key F", "frames 2");
        Assert.Equal("1", Manager.GetSave().GetKey("PetPetted"));
        Assert.False(Get<bool>(blob, "followingPlayer"));
        Assert.Equal(0, Toggles(blob) & (int)PetViewer.ViewToggles.Petted);

        GivePettingUpgrade(run);
        Assert.True(LocalPlayer.HasUpgrade(ItemDatabase.singleton.pettingUpgrade1));
        run.Run("key F", "frames 2");
        Assert.True(Get<bool>(blob, "followingPlayer"));
        Assert.NotEqual(0, Toggles(blob) & (int)PetViewer.ViewToggles.Petted);
        Assert.NotEqual(0, Toggles(blob) & (int)PetViewer.ViewToggles.Happy);
    }

    [Fact]
    public void AGrabbablePetIsHeldThenThrownWithPlace()
    {
        var run = World();
        SpawnInView(run, "Squid");
        var tetra = GameRun.Find<TetraConstruct>();

        run.Run("key F", "frames 2");
        Assert.Equal("HoldingPet", State(tetra));
        Grabbable held = Get<Grabbable>(tetra, "holding");
        Rigidbody body = held.GetComponent<Rigidbody>();
        Assert.True(body.isKinematic);

        run.Run("key Mouse0", "frames 1");
        Assert.Equal("Moving", State(tetra));
        Assert.False(body.isKinematic);
        Assert.True(body.velocity.magnitude > 9f);
    }

    [Fact]
    public void PetsSeeASpookAndFleeOrHideAndInk()
    {
        var run = World();
        var critter = (PetBrain)Spawn("Critter", -6f, 0f);
        var squid = (PetBrain)Spawn("Squid", 6f, 0f);
        WorldObject spook = Spawn("Spook", -6f, 4f);
        Spawn("Spook", 6f, 4f);
        float before = (critter.GetPos() - spook.GetPos()).magnitude;

        run.Run("frames 180");
        Assert.True(critter.GetProperty<Fear>().fear > 5f);
        Assert.Equal("PetFleeOnFear", Get<string>(critter, "lastAction"));
        Assert.True((critter.GetPos() - spook.GetPos()).magnitude > before + 2f);
        Assert.Equal("PetHideOnFear", Get<string>(squid, "lastAction"));
        Assert.True(squid.GetCurrentSubscription().TryGetStructKey("PetViewerAnim", out byte anim) && anim == (byte)PetViewer.AnimStates.Afraid);
        Assert.InRange(Objects.Count(o => o.item.name == "Items/Ink"), 2, 3);
    }

    [Fact]
    public void AHungryPetEatsAndAPetWatersAPlantAndLicksAnother()
    {
        var run = World();
        var critter = (PetBrain)Spawn("Critter", -8f, 0f);
        critter.GetProperty<Hunger>().SetHungry();
        WorldObject carrot = Spawn("Carrot", -8f, 3f);
        // The squid stands behind the carrot (a carrot is a plant to water too) and faces a sprout.
        var squid = (PetBrain)Spawn("Squid", 8f, 8f);
        var sprout = (Vegetable)Spawn("CarrotSprout", 8f, 11f);

        for (int i = 0; i < 15 && !(carrot.deleteFlag && sprout.isWatered); i++) run.Run("frames 120");
        Assert.True(carrot.deleteFlag);
        Assert.True(critter.GetProperty<Hunger>().eaten > 0.5f);   // 1 per carrot, less the drain since
        Assert.True(sprout.isWatered);
        Assert.True(squid.GetProperty<PetWaterPlants>().CurrentHappinessPercentage() > 0f);

        // With the plant watered, the squid goes to lick the critter it sees (a pet before anything else).
        squid.SetRot(quat.AngleAxis(-Mathf.PI / 2f, v3.up));
        for (int i = 0; i < 10 && Get<ulong>(squid.GetProperty<PetGoLickSomeone>(), "lastLicked") == 0; i++) run.Run("frames 120");
        Assert.Equal(critter.GetID(), Get<ulong>(squid.GetProperty<PetGoLickSomeone>(), "lastLicked"));
    }

    [Fact]
    public void ThePetActionStackKeepsHigherPrioritiesAndUninterruptibleActions()
    {
        var run = World();
        var pet = (PetBrain)Spawn("Critter", 0f, 20f);
        IEnumerator Wait() { while (true) yield return null; }
        IEnumerator Once() { yield return null; }

        pet.AddAndClearStack(Wait(), false, true, 5f, "A");
        pet.AddAndClearStack(Wait(), false, true, 3f, "B");
        Assert.Equal("A", Get<string>(pet, "lastAction"));
        pet.AddAndClearStack(Once(), false, false, 7f, "C");
        pet.AddAndClearStack(Wait(), false, true, 10f, "D");
        Assert.Equal("C", Get<string>(pet, "lastAction"));
        Assert.Equal(7f, pet.currentActionPriority);
        run.Run("frames 3");   // C ends: the brain takes its idle action
        Assert.NotEqual("C", Get<string>(pet, "lastAction"));

        // Hunger: eaten drains at hungerPerMinute; below hungerBehaviorThreshold food is worth hungryPriority.
        Hunger hunger = pet.GetProperty<Hunger>();
        hunger.eaten = 1f;
        hunger.Update(60f);
        Assert.Equal(0.5f, hunger.eaten, 2);
        Assert.Equal(0.5f, hunger.CurrentHappinessPercentage(), 2);
        Assert.False(pet.GetProperty<Happiness>().aboveBehaviorThreshold);

        // Fear: a response starts only above its trigger level (5 here); fleeing is itself uninterruptible.
        Fear fear = pet.GetProperty<Fear>();
        fear.fear = 5f;
        pet.GetProperty<PetFleeOnFear>().Update(0f);
        Assert.NotEqual("PetFleeOnFear", Get<string>(pet, "lastAction"));
        fear.fear = 5.5f;
        pet.GetProperty<PetFleeOnFear>().Update(0f);
        Assert.Equal("PetFleeOnFear", Get<string>(pet, "lastAction"));
        Assert.False(pet.currentActionIsInterruptible);
    }

    [Fact]
    public void AComfortableBlobSettlesIntoAPetBoxItSeesAndSleepsThere()
    {
        var run = World();
        // A Blob restored with comfort 10 (above its box threshold of 5; petting instead sets it
        // following the player until the player has stood still 1000 times, ~17 min), facing a pet
        // box 3 units ahead.
        var box = (PetBox)Spawn("PetBox", 0f, 8f);
        v3 p = LocalPlayer.GetPos() + new v3(0f, 0f, 5f);
        p.y = TetraConstruct.HeightFuncSafe(p);
        var blob = (BasicPet)Manager.AddNewFreeObject(GameData.Get<Item>("Blob").type, p, quat.identity,
            new Dictionary<string, object> { [BasicPet.comfortStr] = 10f });

        // The box's collision holds the Blob about 1.4 units from its centre, short of the 1 unit
        // it walks for, so its walk runs to the 10 s limit; it takes the box all the same.
        float t0 = Manager.time;
        run.Until(() => box.HasPet(), 1200);
        Assert.InRange(Manager.time - t0, 9.5f, 11f);
        Assert.InRange((blob.GetPos() - box.GetPos()).magnitude, 1f, 1.6f);
        Assert.Equal(blob.GetID(), box.GetPet());
        Assert.True(Get<bool>(blob, "inPetbox"));
        v3 at = blob.GetPos();
        run.Run("frames 30");
        Assert.Equal(at, blob.GetPos());
        Assert.True(blob.GetCurrentSubscription().TryGetStructKey("PetViewerAnim", out byte anim) && anim == (byte)PetViewer.AnimStates.Sleeping);
    }

    [Fact]
    public void TrackingAnExportedPetFromThePetsPageShowsItOnTheHud()
    {
        var run = World();
        Item blob = GameData.Get<Item>("Blob"), critter = GameData.Get<Item>("Critter");
        Overlord.main.save.AddToExported(blob, 1);   // as a Blob beamed into an elevator is counted
        Overlord.main.save.AddToExported(critter, 1);
        run.Run("frames 10", "key Tab", "frames 2", "MenuBoxUIMachine.SwitchToPets", "frames 2");

        var menu = GameRun.Find<MenuBoxUIMachine>();
        Assert.Equal(MenuBoxUIMachine.State.Pets, menu.currentState);
        var buttons = Get<List<GameObject>>(menu, "petWindowList").Where(b => b.activeSelf).ToList();
        Assert.Equal(2, buttons.Count);
        buttons.Single(b => Get<Item>(b.GetComponent<PetWindowSelection>(), "pet") == critter).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        run.Run("frames 10");

        Assert.True(LocalPlayer.GetCurrentSubscription().TryGetStructKey(Player.TrackingStr, out int tracked));
        Assert.Equal(critter.type, tracked);
        var hud = GameRun.Find<TetraConstruct>().trackedPetUI;
        Assert.True(hud.trackedParent.activeSelf);
        Assert.Equal(critter.displayName, hud.petTitle.text);
        Assert.Equal("1", hud.exportCount.text);
    }

    [Fact]
    public void TheGestureKeyPlaysTheEmoteOnThePlayerViewer()
    {
        var run = World();
        run.Run("key G", "frames 10");
        Assert.True(LocalPlayer.GetCurrentSubscription().TryGetStructKey(PlayerViewer.SKEY_EmoteKey, out int emote));
        Assert.Equal((int)Player.Emote.Wave, emote);
        Animator animator = GameRun.Find<LocalPlayerViewer>().targetAnimator;
        Assert.Equal((int)Player.Emote.Wave, animator.GetInteger("State"));
        Assert.True(animator.GetBool("TriggerEmote"));
    }
}
