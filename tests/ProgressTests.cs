/*
 * Drives a fresh game world through its menus and request dispatcher to check progression: exports
 * through the space elevator pay the chosen research, chat lines and tutorials advance in order, a
 * tip shows once per save, and upgrades gate building and petting. Private fields are read by name
 * through reflection with the Any flags. ChooseResearch sets the save's target, Export moves items
 * through the elevator inspector, and Pet sends an interact once a pettable pet exists. Each test
 * builds its own GameRun and calls NewWorld first, since every helper reads Overlord.main and
 * scene objects that only a loaded world provides.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The space elevator's exports and research payment, choosing research, tutorials and tips, NPC
// dialogue, player upgrades.
public class ProgressTests
{
    /// <summary>
    /// Public and non-public instance flags, so one GetField call reaches private fields such as
    /// "manager" or "currentState".
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Re-read on every call, so it follows whichever world is loaded at that moment.
    /// </summary>
    static WorldManager Manager() => (WorldManager)typeof(WorldController).GetField("manager", Any).GetValue(Overlord.main.controller);
    /// <summary>
    /// The first local player ID resolved to its world object; indexing throws if the controller
    /// has no local player.
    /// </summary>
    static Player LocalPlayer() => (Player)Manager().GetWorldObject(Overlord.main.controller.GetLocalPlayers()[0]);
    static T Field<T>(object o, string f) => (T)o.GetType().GetField(f, Any).GetValue(o);
    static void Give(string item, int count) => Manager().GiveItemToAllPlayers(GameData.Get<Item>(item).inventoryItem, count);
    /// <summary>
    /// Counts in the save's exported inventory; paid research empties it, so the first test expects
    /// zero afterwards.
    /// </summary>
    static int Exported(string item) => Overlord.main.save.exportedItemsInventory.ItemCount(GameData.Get<Item>(item).inventoryItem);
    /// <summary>
    /// Counts in the local player's inventory, used to see a research reward such as the Factory
    /// arrive.
    /// </summary>
    static int Held(string item) => LocalPlayer().inventory.ItemCount(GameData.Get<Item>(item).inventoryItem);

    /// <summary>Presses Confirm until the opening chat has closed.</summary>
    static void FinishChat(GameRun run)
    {
        var tetra = GameRun.Find<TetraConstruct>();
        // Capped at 20 presses so a chat that never closes cannot hang the test; callers check the
        // state themselves afterwards.
        for (int i = 0; i < 20 && tetra.InChatState(); i++) run.Run("key Return", "frames 60");
    }

    /// <summary>The research menu page, a row clicked by its node, then the detail panel's button.</summary>
    static void ChooseResearch(GameRun run, string node)
    {
        // The page must be open before its rows exist; First throws if the node is not offered
        // there.
        run.Run("MenuBoxUIMachine.SwitchToResearchPurchase", "frames 10");
        var menu = GameRun.Find<MenuBoxUIMachine>();
        // Clicking a row loads it into the detail panel, and the panel's button then makes it the
        // save's currentResearchTarget.
        menu.researchPicker.researchList.GetComponentsInChildren<ResearchDisplay>().First(d => d.research.name == node).button.onClick.Invoke();
        menu.researchDisplay.button.onClick.Invoke();
        run.Run("frames 10");
    }

    /// <summary>The elevator's inspector (what Interact on it opens), Add, the item, its count, Add.</summary>
    static void Export(GameRun run, string item, int count)
    {
        var menu = GameRun.Find<MenuBoxUIMachine>();
        // Opens the inspector on the elevator viewer directly instead of aiming at it and pressing
        // Interact.
        menu.OpenInspector(GameRun.Find<SpaceElevatorViewer>());
        run.Run("frames 5", "SpaceElevatorUI.Add", "frames 5");
        var offered = Field<List<InventoryItem>>(menu.spaceElevatorUI.recipePicker, "items");
        // The picker is driven by index, so the item must already be in the offered list;
        // FindIndex gives -1 otherwise, which is why callers Give and wait 10 frames first.
        run.Run("RecipePicker.Pick " + offered.FindIndex(i => i.item == GameData.Get<Item>(item)), "frames 5");
        // The count screen is used only above 1; a single item, as with the PartyHat, goes through
        // on the pick alone.
        if (count > 1) run.Run("SelectCountUI.currentCount " + count, "SelectCountUI.OnClick");
        run.Run("frames 30");
    }

    [Fact]
    public void ExportsPayTheChosenResearchGiveItsRewardsAndUpgradeTheElevator()
    {
        var run = new GameRun();
        run.NewWorld();
        PlayerSave save = Overlord.main.save;
        // The target is chosen before any export, so the Stone and MetalBar sent next count toward
        // Automation's cost of 10 Stone and 5 MetalBar.
        ChooseResearch(run, "Automation");
        Give("MetalBar", 5);
        run.Run("frames 10");

        Export(run, "Stone", 10);
        // Stone alone is counted but leaves Automation unresearched, since the MetalBar part is
        // still owed.
        Assert.Equal(10, Exported("Stone"));
        Assert.False(save.Researched(GameData.Get<ResearchNode>("Automation")));
        Export(run, "MetalBar", 5);

        // Once both parts are met, the research is done, the target cleared, both exported counts
        // used up to zero, the Factory handed over, and the elevator's launch key holds the node's
        // id.
        Assert.True(save.Researched(GameData.Get<ResearchNode>("Automation")));
        Assert.Null(save.currentResearchTarget);
        Assert.Equal((0, 0), (Exported("Stone"), Exported("MetalBar")));
        Assert.Equal(1, Held("Factory"));
        Assert.True(GameRun.Find<SpaceElevatorViewer>().subscription.TryGetStructKey(SpaceElevatorViewer.LaunchKey, out int launched));
        Assert.Equal(GameData.Get<ResearchNode>("Automation").id, launched);

        // An exported item unlocks its own research; the elevator upgrade's research upgrades it.
        Give("PartyHat", 1);
        Give("Gear", 10);
        run.Run("frames 10");
        Export(run, "PartyHat", 1);
        Assert.True(save.Researched(GameData.Get<ResearchNode>("Petting")));
        // After the PartyHat export, ElevatorUpgrade is chosen and 10 Gear pay it; the scene must
        // then hold exactly one elevator viewer, of item SpaceElevatorT2.
        ChooseResearch(run, "ElevatorUpgrade");
        Export(run, "Gear", 10);
        run.Run("frames 30");
        Assert.True(save.Researched(GameData.Get<ResearchNode>("ElevatorUpgrade")));
        var elevators = Object.FindObjectsOfType<SpaceElevatorViewer>();
        Assert.Equal(new[] { GameData.Get<Item>("SpaceElevatorT2") }, elevators.Select(e => e.item));
        Assert.Equal(0, Exported("Gear"));
        // Searches the whole run's log, so no exception may be logged at any point of the test.
        Assert.False(run.Logged("Exception"));
    }

    /// <summary>
    /// Requests sent through the private dispatcher go straight to the world, without key input or
    /// aiming.
    /// </summary>
    static PlayerRequestDispatcher Requests() => Field<PlayerRequestDispatcher>(GameRun.Find<TetraConstruct>(), "requests");
    static ulong PlayerID() => Overlord.main.controller.GetLocalPlayers()[0];
    static string State() => Field<object>(GameRun.Find<TetraConstruct>(), "currentState").ToString();

    /// <summary>The request the Interact key sends for the pet the player points at.</summary>
    static BasicPet Pet(GameRun run)
    {
        // Pets stay startled (no petting) for their first 15 s.
        if (Manager().time < 16f) run.Run("frames " + (int)((17f - Manager().time) * 60f));
        // The player picks one that is not hungry (hungry pets take no petting).
        PetViewer viewer = Object.FindObjectsOfType<PetViewer>().First(v => v.subscription != null
            && Manager().GetWorldObject(v.subscription.objectID) is BasicPet pet && (bool)typeof(BasicPet).GetMethod("CanPet", Any).Invoke(pet, null));
        Requests().RequestInteract(PlayerID(), viewer.subscription.objectID);
        run.Run("frames 10");
        return (BasicPet)Manager().GetWorldObject(viewer.subscription.objectID);
    }

    [Fact]
    public void ResearchChosenInTheMenuIsTheSavesTargetAndItsUnlocksAreAnnounced()
    {
        var run = new GameRun();
        run.NewWorld();
        PlayerSave save = Overlord.main.save;
        run.Run("MenuBoxUIMachine.SwitchToResearchPurchase", "frames 10");
        var menu = GameRun.Find<MenuBoxUIMachine>();
        // Offered: unresearched nodes with their requirements researched and an export cost.
        Assert.Equal(new[] { "Automation", "Petting" }, menu.researchPicker.researchList.GetComponentsInChildren<ResearchDisplay>().Select(d => d.research.name));
        string[] Costs(ResearchDisplay d) => d.requirementParent.GetComponentsInChildren<ItemDisplay>().Select(i => i.title.text + " " + i.num.text).ToArray();
        // Each cost row joins its title and count text, so the first row reads 0 of 10 Stone and 0
        // of 5 MetalBar.
        Assert.Equal(new[] { "Items/Stone 0/10", "Items/MetalBar 0/5" }, Costs(menu.researchPicker.researchList.GetComponentsInChildren<ResearchDisplay>()[0]));

        ChooseResearch(run, "Petting");
        Assert.Equal(GameData.Get<ResearchNode>("Petting"), save.currentResearchTarget);
        Assert.Equal(new[] { "Items/Ore 0/5" }, Costs(menu.researchDisplay));
        // Nothing about the IndustrialPetter has been announced before Ore is exported.
        Assert.False(run.Logged("Items/IndustrialPetter UI/Researched"));

        Give("Ore", 5);
        run.Run("frames 10");
        Export(run, "Ore", 5);
        // 200 frames leave time for the unlock notifications to reach the log.
        run.Run("frames 200");
        Assert.True(save.Researched(GameData.Get<ResearchNode>("PettingTools")));   // given along with Petting
        Assert.True(run.Logged("[NOTIFICATION] Items/IndustrialPetter UI/Researched"));
        // Automation was not researched here, so the Factory must not be announced.
        Assert.False(run.Logged("Items/Factory UI/Researched"));
        run.Run("MenuBoxUIMachine.SwitchToResearchPurchase", "frames 10");
        // With Petting and PettingTools done, Automation is the only node left on the page.
        Assert.Equal(new[] { "Automation" }, menu.researchPicker.researchList.GetComponentsInChildren<ResearchDisplay>().Select(d => d.research.name));
    }

    [Fact]
    public void TheOpeningChatAndACallRunToTheirEndsAsTutorialsAdvance()
    {
        var run = new GameRun();
        run.NewWorld();
        PlayerSave save = Overlord.main.save;
        var chat = GameRun.Find<MenuBoxUIMachine>().chatWindow;
        var tetra = GameRun.Find<TetraConstruct>();

        // The opening chat: each Confirm shows a line whole, the next goes on, the last ends it.
        Assert.True(tetra.InChatState());
        Assert.Equal(GameData.Get<ChatDefinition>("ChatIntro"), tetra.nextChat);
        // Lines alternate between two chat sets: the first line shows in set1, and after Confirm
        // the second shows in set2 with set1 hidden.
        Assert.Equal("Chat/Intro1", chat.set1Text.text);
        Assert.Equal("Characters/Boss", chat.set1Title.text);
        run.Run("key Return", "frames 60");
        Assert.Equal("Chat/Intro2", chat.set2Text.text);
        Assert.True(chat.chatSet2.activeSelf && !chat.chatSet1.activeSelf);
        FinishChat(run);
        Assert.Equal("Moving", State());

        // The first tutorial started on the new save and shows its block; petting completes it.
        Assert.Equal("1", save.GetKey(PlayerSave.currentTutorial));
        var block = Object.FindObjectsOfType<TutorialBlockRegistrant>().First(b => b.identifier == "PetTutorial");
        Assert.True(block.targetAnimator.GetBool("Show"));
        Assert.Equal("Tutorial/PetAPet", block.texts[0].text);
        Pet(run);
        run.Run("frames 30");
        Assert.True(save.TutorialComplete(1));

        // The next one is a call: Open menu answers it with its chat instead of the menu.
        Assert.Equal("2", save.GetKey(PlayerSave.currentTutorial));
        Assert.False(block.targetAnimator.GetBool("Show"));
        // With tutorial 2 running, Tab is expected to open the Export chat instead of the menu.
        run.Run("wait 0.3", "key Tab", "frames 10");
        Assert.True(tetra.InChatState());
        Assert.Equal("Chat/Export1", chat.set1Text.text);
        FinishChat(run);
        Assert.Equal("Moving", State());
        Assert.False(save.TutorialComplete(2));   // until something is exported (ElevatorExported)
    }

    [Fact]
    public void ATipIsShownOncePerSave()
    {
        var run = new GameRun();
        run.NewWorld("First");
        // The run's log accumulates across loads, so these counts are totals for the whole run.
        Assert.Single(run.log, l => l == "[NOTIFICATION] Tips/MoveForward");
        run.Run("MenuBoxUIMachine.QuitToMenu", "frames 60");
        run.LoadFirstSave();
        // Reloading the same save adds no MoveForward tip, leaving the count at one.
        Assert.Single(run.log, l => l == "[NOTIFICATION] Tips/MoveForward");
        run.Run("MenuBoxUIMachine.QuitToMenu", "frames 60");
        run.NewWorld("Second");
        // A second new save shows it again, for a total of two.
        Assert.Equal(2, run.log.Count(l => l == "[NOTIFICATION] Tips/MoveForward"));
    }

    [Fact]
    public void UpgradesGateBuildingAndPetting()
    {
        var run = new GameRun();
        run.NewWorld();
        FinishChat(run);
        // The starting upgrade (construction) opens the build menu.
        Assert.True(Overlord.main.controller.localPlayerSubscription.TrueKey("playerUpgrade_1"));
        // Z reaches ChoosingItemUI because the starting upgrade is set; Escape leaves that state
        // before the petting check.
        run.Run("wait 0.3", "key Z", "frames 5");
        Assert.Equal("ChoosingItemUI", State());
        run.Run("wait 0.3", "key Escape", "frames 5");

        // Without the petting upgrade a pet takes no petting; with it, it does.
        Assert.Equal(0f, Field<float>(Pet(run), "lastPet"));
        Assert.Equal("1", Overlord.main.save.GetKey("PetPetted"));
        Requests().RequestUpgradeChange(PlayerID(), GameData.Get<PlayerUpgrade>("PettingUpgrade").id, true);
        run.Run("frames 10");
        Assert.True(LocalPlayer().HasUpgrade(GameData.Get<PlayerUpgrade>("PettingUpgrade")));
        Assert.True(Overlord.main.controller.localPlayerSubscription.TrueKey("playerUpgrade_2"));
        Assert.True(Field<float>(Pet(run), "lastPet") > 0f);
    }

    [Fact]
    public void AnUpgradeIsRefusedAtTheSavesCapAndTakenOnce()
    {
        var run = new GameRun();
        run.NewWorld();
        var petting = GameData.Get<PlayerUpgrade>("PettingUpgrade");
        Overlord.main.save.playerUpgradeMax = 1;   // costs must stay under the cap: 0 + 1 is not < 1
        Requests().RequestUpgradeChange(PlayerID(), petting.id, true);
        run.Run("frames 10");
        Assert.False(LocalPlayer().HasUpgrade(petting));
        Overlord.main.save.playerUpgradeMax = 2;
        Requests().RequestUpgradeChange(PlayerID(), petting.id, true);
        // The same request is sent twice; the test expects two entries, the starting upgrade plus
        // petting once, so the repeat adds nothing.
        Requests().RequestUpgradeChange(PlayerID(), petting.id, true);
        run.Run("frames 10");
        Assert.Equal(2, Field<List<int>>(LocalPlayer(), "currentUpgrades").Count);
        // A false request removes the upgrade again.
        Requests().RequestUpgradeChange(PlayerID(), petting.id, false);
        run.Run("frames 10");
        Assert.False(LocalPlayer().HasUpgrade(petting));
    }
}
