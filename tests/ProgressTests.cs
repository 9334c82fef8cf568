using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// Issue 16: the space elevator's exports and research payment (33), choosing research (34),
// tutorials and tips (36), NPC dialogue (37), player upgrades (44).
public class ProgressTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    static WorldManager Manager() => (WorldManager)typeof(WorldController).GetField("manager", Any).GetValue(Overlord.main.controller);
    static Player LocalPlayer() => (Player)Manager().GetWorldObject(Overlord.main.controller.GetLocalPlayers()[0]);
    static T Field<T>(object o, string f) => (T)o.GetType().GetField(f, Any).GetValue(o);
    static void Give(string item, int count) => Manager().GiveItemToAllPlayers(GameData.Get<Item>(item).inventoryItem, count);
    static int Exported(string item) => Overlord.main.save.exportedItemsInventory.ItemCount(GameData.Get<Item>(item).inventoryItem);
    static int Held(string item) => LocalPlayer().inventory.ItemCount(GameData.Get<Item>(item).inventoryItem);

    /// <summary>Presses Confirm until the opening chat has closed.</summary>
    static void FinishChat(GameRun run)
    {
        var tetra = GameRun.Find<TetraConstruct>();
        for (int i = 0; i < 20 && tetra.InChatState(); i++) run.Run("key Return", "frames 60");
    }

    /// <summary>The research menu page, a row clicked by its node, then the detail panel's button.</summary>
    static void ChooseResearch(GameRun run, string node)
    {
        run.Run("MenuBoxUIMachine.SwitchToResearchPurchase", "frames 10");
        var menu = GameRun.Find<MenuBoxUIMachine>();
        menu.researchPicker.researchList.GetComponentsInChildren<ResearchDisplay>().First(d => d.research.name == node).button.onClick.Invoke();
        menu.researchDisplay.button.onClick.Invoke();
        run.Run("frames 10");
    }

    /// <summary>The elevator's inspector (what Interact on it opens), Add, the item, its count, Add.</summary>
    static void Export(GameRun run, string item, int count)
    {
        var menu = GameRun.Find<MenuBoxUIMachine>();
        menu.OpenInspector(GameRun.Find<SpaceElevatorViewer>());
        run.Run("frames 5", "SpaceElevatorUI.Add", "frames 5");
        var offered = Field<List<InventoryItem>>(menu.spaceElevatorUI.recipePicker, "items");
        run.Run("RecipePicker.Pick " + offered.FindIndex(i => i.item == GameData.Get<Item>(item)), "frames 5");
        if (count > 1) run.Run("SelectCountUI.currentCount " + count, "SelectCountUI.OnClick");
        run.Run("frames 30");
    }

    [Fact]
    public void ExportsPayTheChosenResearchGiveItsRewardsAndUpgradeTheElevator()
    {
        var run = new GameRun();
        run.NewWorld();
        PlayerSave save = Overlord.main.save;
        ChooseResearch(run, "Automation");
        Give("MetalBar", 5);
        run.Run("frames 10");

        Export(run, "Stone", 10);
        Assert.Equal(10, Exported("Stone"));
        Assert.False(save.Researched(GameData.Get<ResearchNode>("Automation")));
        Export(run, "MetalBar", 5);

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
        ChooseResearch(run, "ElevatorUpgrade");
        Export(run, "Gear", 10);
        run.Run("frames 30");
        Assert.True(save.Researched(GameData.Get<ResearchNode>("ElevatorUpgrade")));
        var elevators = Object.FindObjectsOfType<SpaceElevatorViewer>();
        Assert.Equal(new[] { GameData.Get<Item>("SpaceElevatorT2") }, elevators.Select(e => e.item));
        Assert.Equal(0, Exported("Gear"));
        Assert.False(run.Logged("Exception"));
    }
}
