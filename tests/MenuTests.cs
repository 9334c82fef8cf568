using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Xunit.Abstractions;

public class MenuTests
{
    readonly ITestOutputHelper output;
    public MenuTests(ITestOutputHelper output) { this.output = output; }

    void Dump(LibraryFiller lib)
    {
        var t = lib.referenceInfoList;
        for (int i = 0; i < t.childCount; i++)
        {
            var c = t.GetChild(i).gameObject;
            output.WriteLine("  row " + c.activeSelf + " " + c.GetComponent<TMProReferenceHolder>().texts[0].text + (EventSystem.current.currentSelectedGameObject == c ? " *" : ""));
        }
        output.WriteLine("  title " + lib.title.text + " info " + lib.infoParent.activeSelf + " chunks " + lib.chunkParent.childCount + " recipe " + lib.smelterRow.activeSelf
            + " inputs " + lib.smeltIngredientList.childCount + " builders " + lib.builderList.childCount + " sel " + EventSystem.current.currentSelectedGameObject);
    }

    [Fact]
    public void Explore()
    {
        var run = new GameRun();
        run.NewWorld();
        run.Run("key Space", "frames 30", "key Space", "frames 30", "key Space", "frames 30", "key Tab", "frames 30");
        var menu = GameRun.Find<MenuBoxUIMachine>();
        var lib = GameRun.Find<LibraryFiller>();
        output.WriteLine("state " + menu.currentState);
        run.Run("MenuBoxUIMachine.SwitchToLibrary", "frames 2");
        Dump(lib);
        run.Run("key DownArrow", "frames 2"); Dump(lib);
        run.Run("key Space", "frames 2"); Dump(lib);
        run.Run("MenuBoxUIMachine.SwitchToIteminfo", "frames 2"); Dump(lib);
        run.Run("key DownArrow", "frames 2"); Dump(lib);
        run.Run("key Space", "frames 2"); Dump(lib);
        run.Run("key DownArrow", "frames 2"); Dump(lib);
        run.Run("key Space", "frames 2"); Dump(lib);
        run.Run("key DownArrow", "frames 2"); Dump(lib);
        run.Run("key Space", "frames 2"); Dump(lib);
        run.Run("ItemPurchaseUI.Refill", "frames 10");
        var ip = GameRun.Find<ItemPurchaseUI>();
        for (int i = 0; i < ip.itemList.childCount; i++)
        {
            var ii = ip.itemList.GetChild(i).GetComponent<ItemUIInfo>();
            output.WriteLine("item row " + ii.title.text + " " + ii.smeltParent.activeSelf + " " + ii.smeltItem1.title.text + " " + ii.smelterTitle.text + " at " + ii.smelterImage.transform.position);
        }
        foreach (var l in run.log.Where(l => !l.StartsWith("[START]"))) output.WriteLine(l);
    }
}
