/*
 * Writes PlayerSave files into a temporary folder and reads them back, checking that the header
 * and every section come back intact, that truncated or foreign files load as null, and that the
 * main menu picks the first free saveN name. The constructor points Engine.persistentDataPath at
 * the folder before any save is written, and Dispose restores the old path and deletes the folder.
 * xUnit creates a new instance for each test, so every test gets a folder of its own. NewSave
 * fills one save with header keys, lists and a free object whose node dictionary holds numbers, a
 * vector and three inventory kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using Xunit;

// A save (PlayerSave) must read back what was written, refuse a damaged file, and a new save must
// not take the name of an existing one (MainMenu).
public class SaveTests : IDisposable
{
    /// <summary>
    /// Supplies the ore, coal and furnace items the saves refer to.
    /// </summary>
    readonly TestDatabase items = new TestDatabase();
    /// <summary>
    /// Field initialisers run before the constructor body, so this captures the path before
    /// Engine.Reset and lets Dispose restore it.
    /// </summary>
    readonly string oldDataPath = Engine.persistentDataPath;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, a unique folder name per test instance.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "SaveTests-" + Guid.NewGuid().ToString("N"));

    public SaveTests()
    {
        Engine.Reset();
        Directory.CreateDirectory(dir);
        Engine.persistentDataPath = dir;
        PlayerSave.SetThreadSafeStatics();
    }

    public void Dispose()
    {
        Engine.persistentDataPath = oldDataPath;
        // Only an IOException on delete is ignored, so a locked file does not fail the test; other
        // exceptions still propagate.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    PlayerSave NewSave()
    {
        var save = new PlayerSave();
        save.SetKey(PlayerSave.visibleSaveNameKey, "My Farm");
        // Stored as the string "12.5"; the header reads it back as the double 12.5.
        save.SetKey(PlayerSave.TotalTimeKey, "12.5");
        save.coinCount = 42;
        save.researched.AddRange(new[] { 7, 9 });
        save.worldNoiseHash = new[] { 3, 1, 2 };
        save.exportedItemsInventory.PushItem(items.ore.inventoryItem, 5);
        var crate = new CrateInventory(2, 10);
        crate.PushItem(items.coal.inventoryItem, 4);
        var smelter = new SmelterInventory(1, 1, 5, 5);
        smelter.PushItem(items.ore.inventoryItem, 2);
        var pipe = new PipeInventory(4);
        pipe.PushItemTime(items.ore.inventoryItem, 1f);
        pipe.PushItemTime(items.coal.inventoryItem, 2f);
        // The dictionary key 8 matches the id given to FreeObjectInfo, which the read-back test
        // checks as free.id.
        save.freeObjects = new Dictionary<ulong, PlayerSave.FreeObjectInfo>
        {
            [8] = new PlayerSave.FreeObjectInfo(new v3(1f, 2f, 3f), new quat(0f, 0.6f, 0f, 0.8f), items.furnace.type, 8, null,
                new Dictionary<string, object> { ["count"] = 3, ["target"] = new v3(4f, 5f, 6f), ["crate"] = crate, ["smelter"] = smelter, ["pipe"] = pipe }),
        };
        return save;
    }

    [Fact]
    public void ASaveReadsBackItsHeaderAndSections()
    {
        PlayerSave save = NewSave();
        // Writes save0.save in the folder; LoadHeader takes that file name with its extension,
        // while Load takes the bare save name.
        save.Save("save0");

        PlayerSave.Header header = PlayerSave.LoadHeader("save0.save", "save0");
        PlayerSave loaded = PlayerSave.Load("save0");

        Assert.Equal(("save0", "My Farm", 12.5, 42), (header.saveName, header.visibleSaveName, header.timePlayed, header.coins));
        Assert.Equal("My Farm", loaded.GetKey(PlayerSave.visibleSaveNameKey));
        Assert.Equal(42, loaded.coinCount);
        Assert.Equal(new[] { 7, 9 }, loaded.researched);
        Assert.Equal(new[] { 3, 1, 2 }, loaded.worldNoiseHash);
        Assert.Equal(5, loaded.exportedItemsInventory.ItemCount(items.ore.inventoryItem));
        var free = Assert.Single(loaded.freeObjects).Value;
        Assert.Equal((8UL, items.furnace.type, new v3(1f, 2f, 3f), new quat(0f, 0.6f, 0f, 0.8f)), (free.id, free.item, free.pos, free.rot));
        Assert.Equal(3, free.nodeDictionary["count"]);
        Assert.Equal(new v3(4f, 5f, 6f), free.nodeDictionary["target"]);
        Assert.Equal(4, ((CrateInventory)free.nodeDictionary["crate"]).ItemCount(items.coal.inventoryItem));
        Assert.Equal(2, ((SmelterInventory)free.nodeDictionary["smelter"]).ItemCount(items.ore.inventoryItem));
        // A pipe keeps its items in the running world as well as in the file.
        foreach (var info in new[] { save.freeObjects[8], free })
        {
            var pipe = (PipeInventory)info.nodeDictionary["pipe"];
            Assert.Equal((1, 1), (pipe.ItemCount(items.ore.inventoryItem), pipe.ItemCount(items.coal.inventoryItem)));
        }
    }

    /// <summary>An object of another type than the header, which notes whether it was made.</summary>
    [Serializable]
    public class NotAHeader
    {
        /// <summary>
        /// Static so the test can read it after the load; only the OnDeserialized callback sets it,
        /// which runs when BinaryFormatter builds an instance.
        /// </summary>
        public static bool made;
        [System.Runtime.Serialization.OnDeserialized]
        void Made(System.Runtime.Serialization.StreamingContext context) => made = true;
    }

    [Fact]
    public void ADamagedSaveIsRefused()
    {
        NewSave().Save("save0");
        byte[] whole = File.ReadAllBytes(Path.Combine(dir, "save0.save"));
        // Dropping the last 40 bytes leaves the header readable but cuts the sections, so Load
        // must return null while LoadHeader still succeeds.
        File.WriteAllBytes(Path.Combine(dir, "save1.save"), whole[..(whole.Length - 40)]);
        File.WriteAllText(Path.Combine(dir, "save2.save"), "this is not a save at all");

        Assert.NotNull(PlayerSave.LoadHeader("save1.save", "save1")); // the header is intact
        Assert.Null(PlayerSave.Load("save1"));
        Assert.Null(PlayerSave.LoadHeader("save2.save", "save2"));
        Assert.Null(PlayerSave.Load("save2"));
        Assert.Null(PlayerSave.Load("save3")); // missing

        // A file whose header is another type, followed by whole sections, is refused without
        // making that type.
        var rest = new MemoryStream(whole);
        // Reading one object consumes exactly the header and leaves the stream at the sections,
        // which CopyTo then appends after a NotAHeader.
        new BinaryFormatter().Deserialize(rest);
        using (FileStream file = File.Create(Path.Combine(dir, "save4.save")))
        {
            new BinaryFormatter().Serialize(file, new NotAHeader());
            rest.CopyTo(file);
        }
        Assert.Null(PlayerSave.LoadHeader("save4.save", "save4"));
        Assert.Null(PlayerSave.Load("save4"));
        // Still false after both loads, so neither of them built a NotAHeader.
        Assert.False(NotAHeader.made);
    }

    [Fact]
    public void ANewSaveTakesTheFirstUnusedSaveNumber()
    {
        // The files are empty because only their names matter; mysave2 does not take the number 2,
        // so save2 is the expected pick.
        foreach (var name in new[] { "save0", "save1", "save3", "mysave2" })
            File.WriteAllText(Path.Combine(dir, name + ".save"), "");
        var options = new OptionsManager();
        options.Setup(new OptionsManager.Settings());
        var menu = new GameObject("menu").AddComponent<MainMenu>();
        menu.Setup(options, null);
        // The menu reads the folder on its save screen; that screen is a scene of its own.
        typeof(MainMenu).GetField("datapath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(menu, dir);
        menu.loadingParent = new GameObject("loading");
        menu.fadeCurve = new AnimationCurve();
        menu.musicPlayer = menu.gameObject.AddComponent<AudioSource>();
        menu.loadingFadeTime = 1f;

        menu.LoadNew();

        // LoadNew records the chosen name as the last-save option, which is read back here.
        Assert.Equal("save2", options.GetString(OptionsManager.StrLastSave));
    }
}
