using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The in-game menu box and its pages, the library.
public class MenuTests
{
    /// <summary>A new world, through the intro call (three Confirms), then Tab opens the menu.</summary>
    static GameRun OpenMenu()
    {
        var run = new GameRun();
        run.NewWorld();
        run.Run("key Space", "frames 30", "key Space", "frames 30", "key Space", "frames 30", "key Tab", "frames 30");
        return run;
    }

    static GameObject Page(MenuBoxUIMachine menu) => menu.uiStateMachine.uis.Single(p => p.activeSelf);

    static string[] Rows(Transform list) => Enumerable.Range(0, list.childCount).Select(i => list.GetChild(i).gameObject)
        .Where(g => g.activeSelf).Select(g => g.GetComponent<TMProReferenceHolder>().texts[0].text).ToArray();

    [Fact]
    public void TabOpensTheMenuAndItsButtonsSwitchBetweenEveryPage()
    {
        GameRun run = OpenMenu();
        MenuBoxUIMachine menu = GameRun.Find<MenuBoxUIMachine>();
        Assert.Equal(MenuBoxUIMachine.State.ResearchPurchase, menu.currentState);
        Assert.Equal("ResearchPicker", Page(menu).name);

        (string method, MenuBoxUIMachine.State state, string page)[] pages =
        {
            ("SwitchToPets", MenuBoxUIMachine.State.Pets, "Pets"),
            ("SwitchToLibrary", MenuBoxUIMachine.State.Library, "Library"),
            ("SwitchToIteminfo", MenuBoxUIMachine.State.ItemInfo, "Library"),
            ("SwitchToOptions", MenuBoxUIMachine.State.Options, "Options"),
            ("SwitchToBugReport", MenuBoxUIMachine.State.BugReport, "UserReporting"),
            ("SwitchToQuit", MenuBoxUIMachine.State.Quit, "QuitButtons"),
            ("SwitchToOnline", MenuBoxUIMachine.State.Online, "Online"),
        };
        foreach (var p in pages)
        {
            run.Run("MenuBoxUIMachine." + p.method, "frames 2");
            Assert.Equal(p.state, menu.currentState);
            Assert.Equal(p.page, Page(menu).name);
            // The bug report page hides the navigation bar; the others show it.
            Assert.Equal(p.state != MenuBoxUIMachine.State.BugReport, menu.libraryButton.gameObject.activeSelf);
        }
        Assert.True(run.Logged("[START] OptionWindow: General"));

        // Escape closes the box, which hides the canvas after its animation; Tab brings back the last page.
        run.Run("key Escape", "frames 2");
        Assert.Equal(MenuBoxUIMachine.State.Hidden, menu.currentState);
        Assert.True(menu.parentCanvas.gameObject.activeSelf);
        run.Run("frames 60");
        Assert.False(menu.parentCanvas.gameObject.activeSelf);
        run.Run("key Tab", "frames 2");
        Assert.Equal(MenuBoxUIMachine.State.Online, menu.currentState);
        Assert.True(menu.parentCanvas.gameObject.activeSelf);
    }

    [Fact]
    public void TheLibraryListsReferencePagesAndDiscoveredItemsWithRecipesAndTooltips()
    {
        GameRun run = OpenMenu();
        LibraryFiller library = GameRun.Find<LibraryFiller>();

        // Reference pages: notifications and pages whose research isn't done are left out.
        run.Run("MenuBoxUIMachine.SwitchToLibrary", "frames 2");
        Assert.Equal(new[] { "Reference/Controls", "Reference/Building" }, Rows(library.referenceInfoList));
        // Keys: down selects the first row, Confirm opens it: its text and image chunks.
        run.Run("key DownArrow", "frames 2", "key Space", "frames 2");
        Assert.Equal("Reference/Controls", library.title.text);
        Assert.Equal(2, library.chunkParent.childCount);
        Assert.Equal("Reference/ControlsText", library.chunkParent.GetChild(0).GetComponent<TMProReferenceHolder>().texts[0].text);
        Assert.Equal(320f, library.chunkParent.GetChild(1).GetComponent<LayoutElement>().preferredWidth);

        // Discovered items by category (the starting inventory and what it was seen with); Confirm
        // opens a category, down and Confirm show an item with its recipe.
        run.Run("MenuBoxUIMachine.SwitchToIteminfo", "frames 2");
        Assert.Equal(new[] { "UI/ItemCategory/Buildings", "UI/ItemCategory/Resources" }, Rows(library.referenceInfoList));
        run.Run("key Space", "frames 2");
        Assert.Equal(new[] { "UI/ItemCategory/Buildings", "Items/Miner", "Items/Box", "Items/Pipe", "UI/ItemCategory/Resources" }, Rows(library.referenceInfoList));
        run.Run("key DownArrow", "frames 2", "key Space", "frames 2");
        Assert.Equal("Items/Miner", library.title.text);
        Assert.True(library.smelterRow.activeSelf);
        var input = library.smeltIngredientList.GetChild(0).GetComponent<TMProReferenceHolder>().texts;
        Assert.Equal(new[] { "Items/Stone", "5" }, new[] { input[0].text, input[1].text });
        Assert.Equal("Items/Player", library.builderList.GetChild(0).GetComponent<TMProReferenceHolder>().texts[0].text);
        // The player holds 20 stones, so Build makes a miner from 5 of them (in its 2 s build time).
        Assert.Equal("1", library.inventoryCount.count.text);
        run.Run("LibraryFiller.BuildCurrent", "frames 180");
        Assert.Equal("2", library.inventoryCount.count.text);

        // The item list (its button): a row per discovered item whose recipe is met; hovering a row
        // shows the item's name in the shared tooltip.
        run.Run("ItemPurchaseUI.Refill", "frames 5");
        ItemPurchaseUI items = GameRun.Find<ItemPurchaseUI>();
        ItemUIInfo row = items.itemList.GetComponentsInChildren<ItemUIInfo>().Single();
        Assert.Equal("Items/Stone", row.title.text);
        Vector3 at = row.transform.position;
        run.Run(FormattableString.Invariant($"mouse {at.x} {at.y}"), "frames 20");
        TooltipInfo tooltip = GameRun.Find<TooltipInfo>();
        Assert.Equal("Items/Stone", tooltip.GetComponentInChildren<Text>().text);
        Assert.True(tooltip.GetComponent<Animator>().GetBool("Visible"));
        run.Run("mouse -3000 -3000", "frames 2");
        Assert.False(tooltip.GetComponent<Animator>().GetBool("Visible"));
    }
}
