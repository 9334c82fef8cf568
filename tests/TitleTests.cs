/*
 * Plays the title screen and the save files through the program's input lines, as a player does.
 * The title screen moves from any key to the changelog pages and then to the save list. Saves can
 * be made, loaded and deleted, including a corrupt one and one under Steam's remote storage. A
 * world is saved on autosave, when the player quits to the menu and when the program shuts down.
 * Saves are either written directly by PlayerSave or made by playing, then read back through
 * PlayerSave.Load and LoadHeader.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

// The title screen, the save list, new/load/delete, saving, quitting; each run
// through the program's input lines as a player does them.
public class TitleTests
{
    /// <summary>
    /// Reaches the WorldController's private manager field by reflection, so it can only be used
    /// once Overlord.main has a controller, that is, after a world has started.
    /// </summary>
    internal static WorldManager Manager =>
        (WorldManager)typeof(WorldController).GetField("manager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Overlord.main.controller);

    /// <summary>
    /// Finds the local player among the world objects by the object id of the controller's local
    /// player subscription.
    /// </summary>
    internal static Player LocalPlayer => (Player)Manager.GetWorldObject(Overlord.main.controller.localPlayerSubscription.objectID);

    /// <summary>A save written by the game's own save code into the run's data folder.</summary>
    static void WriteSave(string name, string title, double secondsPlayed)
    {
        var save = new PlayerSave();
        // InitializeSave and then CheckSave prepare a fresh save before the name and play time
        // keys are set on it.
        save.InitializeSave();
        save.CheckSave();
        save.SetKey(PlayerSave.visibleSaveNameKey, title);
        // Invariant culture writes the seconds, such as 90061, without locale-specific separators.
        save.SetKey(PlayerSave.TotalTimeKey, secondsPlayed.ToString(System.Globalization.CultureInfo.InvariantCulture));
        save.Save(name);
    }

    /// <summary>
    /// One string per child of the save list: the texts of each row's TMProReferenceHolder joined
    /// by spaces, so "Last Farm" and "0:01:05" give "Last Farm 0:01:05".
    /// </summary>
    static string[] Rows(MainMenu menu) => Enumerable.Range(0, menu.saveParent.childCount)
        .Select(i => menu.saveParent.GetChild(i).GetComponent<TMProReferenceHolder>())
        .Select(r => string.Join(" ", r.texts.Select(t => t.text))).ToArray();

    [Fact]
    public void AnyKeyLeavesTheTitleAndThePatchNotesPage()
    {
        // Thirty frames let the title screen reach its any-key state before any input arrives.
        var run = new GameRun().Run("frames 30");
        MainMenu menu = GameRun.Find<MainMenu>();
        Assert.Equal(MainMenu.State.AnyKey, menu.currentState);

        run.Run("key Return", "frames 2");
        var notes = ItemDatabase.singleton.changelogs;
        Assert.Equal(MainMenu.State.TopLevel, menu.currentState);
        // The first changelog shows first, and the previous button is hidden because there is no
        // earlier note.
        Assert.Equal(notes[0], menu.changelog.text);
        Assert.False(menu.prevNoteButton.activeSelf);

        // One PrevNote later returns to notes[0], so the list holds two notes, and the second
        // NextNote presses past the end while the page stays on the last note.
        run.Run("MainMenu.NextNote", "MainMenu.NextNote");   // the last note stays
        Assert.Equal(notes[notes.Count - 1], menu.changelog.text);
        Assert.False(menu.nextNoteButton.activeSelf);
        Assert.True(menu.prevNoteButton.activeSelf);

        run.Run("MainMenu.PrevNote");
        Assert.Equal(notes[0], menu.changelog.text);
    }

    [Fact]
    public void TheSaveListShowsEachSaveWithItsPlayTimeLastPlayedFirst()
    {
        // The last run played save1.
        string dir = Directory.CreateTempSubdirectory("game").FullName;
        // The options file names save1 as LastSave, which is what puts save1 in the first row.
        File.WriteAllText(Path.Combine(dir, "options.optionssave"), "{\"stringStrings\":[\"LastSave\"],\"stringValues\":[\"save1\"]}");
        var run = new GameRun(dir).Run("frames 30");
        // 90061 s is shown as 25:01:01, so hours are not rolled over into days.
        WriteSave("save0", "Old Farm", 90061);     // 25 h 1 min 1 s
        WriteSave("save1", "Last Farm", 65);
        WriteSave("save2", "Other Farm", 0);
        // The expected count of four rows (three saves and the new save button) shows that this
        // file gets no row.
        File.WriteAllText(Path.Combine(dir, "save3.save"), "not a save");

        // Space leaves the title, and the 0.3 s wait lets the save list fill in before its rows
        // are read.
        run.Run("key Space", "frames 2", "MainMenu.ShowSaves", "wait 0.3");

        MainMenu menu = GameRun.Find<MainMenu>();
        Assert.Equal(MainMenu.State.ShowSaves, menu.currentState);
        string[] rows = Rows(menu);
        Assert.Equal(4, rows.Length);
        Assert.Equal("Last Farm 0:01:05", rows[0]);
        // Only save1's place is fixed, so the other two rows are sorted here before they are
        // compared.
        Assert.Equal(new[] { "Old Farm 25:01:01", "Other Farm 0:00:00" }, rows[1..3].OrderBy(r => r));
        Assert.Equal("NewSaveButton(Clone)", menu.saveParent.GetChild(3).name);
    }

    [Fact]
    public void ANewSaveStartsAWorldFromTheUniverseParameters()
    {
        // NewWorld sets the visible name. The options record save0 as the last save at once,
        // though no file is written yet.
        var run = new GameRun().NewWorld("Fresh Start");

        var options = Start.project.Container.Resolve<OptionsManager>();
        Assert.Equal("save0", options.GetString(OptionsManager.StrLastSave));
        PlayerSave save = Overlord.main.save;
        Assert.Equal("Fresh Start", save.GetKey(PlayerSave.visibleSaveNameKey));
        UniverseGenerationParameters ug = ItemDatabase.singleton.standardUniverseGenerationParameters;
        // Each starting research id must be in the save's researched list, and each starting item
        // count must be in the player's inventory.
        Assert.All(ug.startingResearch, r => Assert.Contains(r.id, save.researched));
        Assert.NotNull(save.worldNoiseHash);
        Inventory inventory = LocalPlayer.GetInventory();
        for (int i = 0; i < ug.startingItems.Length; i++)
            Assert.Equal(ug.startingItemCounts[i], inventory.ItemCount(ug.startingItems[i]));
        Assert.False(File.Exists(Path.Combine(run.dataPath, "save0.save")));   // written at the first save

        // A second new world in the same run counts only its own play time.
        run.Run("frames 600", "MenuBoxUIMachine.QuitToMenu", "frames 10");
        // Time.time is taken after the first world's 600 frames, so the bound leaves that world
        // out; if the second save counted it, timePlayed would exceed Time.time - left.
        float left = Time.time;
        run.NewWorld("Second").Run("MenuBoxUIMachine.QuitToMenu", "frames 10");
        // The second world's file is save1, since save0 already belongs to the first world.
        Assert.InRange(PlayerSave.LoadHeader("save1.save", "save1").timePlayed, 1, Time.time - left);
    }

    [Fact]
    public void ALoadedSaveBringsBackTheWorldTheInventoryAndTheObjects()
    {
        var run = new GameRun().NewWorld();
        // The first starting item is pushed, so the five stones add to a count the player already
        // has.
        InventoryItem stone = ItemDatabase.singleton.standardUniverseGenerationParameters.startingItems[0];
        LocalPlayer.GetInventory().PushItem(stone, 5);
        int stones = LocalPlayer.GetInventory().ItemCount(stone);
        run.Run("MenuBoxUIMachine.QuitToMenu", "frames 10");
        // The objects are read after quitting, so they are as written at quit. Tuples of id, item
        // type and position are ordered by id so both arrays compare element by element.
        var objects = Overlord.main.save.freeObjects.Values.Select(o => (o.id, o.item, o.pos)).OrderBy(o => o.id).ToArray();
        Assert.NotEmpty(objects);

        run.LoadFirstSave();

        // The log names save0 as the file LoadFirstSave loaded.
        Assert.True(run.Logged("Loading save: save0"));
        Assert.Equal(stones, LocalPlayer.GetInventory().ItemCount(stone));
        var read = Overlord.main.save.freeObjects.Values.Select(o => (o.id, o.item, o.pos)).OrderBy(o => o.id).ToArray();
        Assert.Equal(objects, read);
        // Every object is back in the world, but seeds: they sprout or wither as time goes on.
        foreach (var o in objects.Where(o => ItemDatabase.singleton.ItemFromType(o.item).modelObjectType != nameof(Seed)))
        {
            // Each object that is kept must be in the world manager under its saved id with its
            // saved item type.
            WorldObject loaded = Manager.GetWorldObject(o.id);
            Assert.NotNull(loaded);
            Assert.Equal(o.item, loaded.GetItemType());
        }
    }

    [Fact]
    public void ACorruptSaveShowsTheErrorAndIsLeftAlone()
    {
        var run = new GameRun().NewWorld();
        run.Run("MenuBoxUIMachine.QuitToMenu", "frames 10");
        string file = Path.Combine(run.dataPath, "save0.save");
        byte[] whole = File.ReadAllBytes(file);
        byte[] broken = whole[..(whole.Length - 100)];   // header intact, sections cut short
        File.WriteAllBytes(file, broken);

        // Loading the truncated file leaves the menu in its error popup, showing the corrupt-save
        // text key.
        run.LoadFirstSave();

        MainMenu menu = GameRun.Find<MainMenu>();
        Assert.Equal(MainMenu.State.ErrorPopup, menu.currentState);
        Assert.Equal("Errors/CorruptSave", menu.errorText.text);
        // A new world started after it is saved when the program ends; the broken file is left alone.
        run.Run("MainMenu.ShowTopLevel").NewWorld("After");
        // Shutdown saves the open world, and comparing the bytes shows nothing was written into
        // save0.
        Engine.Shutdown();
        Assert.Equal(broken, File.ReadAllBytes(file));
        // The world started after the error got save1, since save0 still exists even though it is
        // broken.
        Assert.NotNull(PlayerSave.Load("save1"));
    }

    [Fact]
    public void ADeletedSaveLeavesTheFolderAndTheList()
    {
        // Both saves are written after the title appears, so ShowSaves lists them along with the
        // new save button.
        var run = new GameRun().Run("frames 30");
        WriteSave("save0", "Keep", 10);
        WriteSave("save1", "Remove", 20);

        // ShowSave 1 opens the second row. Which save that is isn't fixed here, so the name shown
        // decides which file must be gone.
        run.Run("key Space", "frames 2", "MainMenu.ShowSaves", "wait 0.3", "MainMenu.ShowSave 1");
        MainMenu menu = GameRun.Find<MainMenu>();
        string shown = menu.saveName.text;
        run.Run("MainMenu.ShowDeleteConfirmation");
        // Deleting first asks for confirmation; only ActuallyDelete removes the file and returns
        // to the list.
        Assert.Equal(MainMenu.State.ActuallyDelete, menu.currentState);
        run.Run("MainMenu.ActuallyDelete", "wait 0.3");

        Assert.Equal(MainMenu.State.ShowSaves, menu.currentState);
        Assert.False(File.Exists(Path.Combine(run.dataPath, shown == "Remove" ? "save1.save" : "save0.save")));
        Assert.Equal(2, menu.saveParent.childCount);   // the other save and the new save button
    }

    [Fact]
    public void UnderSteamTheChosenRowsSaveIsDeleted()
    {
        // Separate temporary folders for Steam's remote storage and the game's data.
        string steam = Directory.CreateTempSubdirectory("steam").FullName, dir = Directory.CreateTempSubdirectory("game").FullName;
        // The variables are set before GameRun starts, so Steam initializes as user 1001 and keeps
        // save files under steam/1001/remote.
        Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "1001");
        Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", steam);
        try
        {
            // The last run played save1: it is the first row, though Steam lists save0 first.
            File.WriteAllText(Path.Combine(dir, "options.optionssave"), "{\"stringStrings\":[\"LastSave\"],\"stringValues\":[\"save1\"]}");
            var run = new GameRun(dir).Run("frames 30");
            Assert.True(SteamManager.Initialized);
            WriteSave("save0", "Keep", 10);
            WriteSave("save1", "Remove", 20);

            // ShowSave 0 opens the first row, which is save1 because it was played last.
            run.Run("key Space", "frames 2", "MainMenu.ShowSaves", "wait 0.3", "MainMenu.ShowSave 0");
            Assert.Equal("Remove", GameRun.Find<MainMenu>().saveName.text);
            run.Run("MainMenu.ShowDeleteConfirmation", "MainMenu.ActuallyDelete", "wait 0.3");
            // The chosen row's file is deleted, not the save Steam lists first.
            Assert.True(File.Exists(Path.Combine(steam, "1001", "remote", "save0.save")));
            Assert.False(File.Exists(Path.Combine(steam, "1001", "remote", "save1.save")));
        }
        finally
        {
            Engine.Shutdown();   // signs the stand-in out
            // The variables are cleared in finally, so later runs in the same process don't see
            // them even when an assertion fails.
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", null);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", null);
        }
    }

    [Fact]
    public void TheWorldIsSavedEveryFiveMinutesAndTheFileLoadsBack()
    {
        var run = new GameRun().NewWorld();
        string file = Path.Combine(run.dataPath, "save0.save");
        Assert.False(File.Exists(file));

        // At one second per frame, 310 frames pass just over the five-minute autosave interval.
        Engine.frameTime = 1f;
        run.Run("frames 310");
        // Set back at once, so the checks and later tests run at 60 frames per second.
        Engine.frameTime = 1f / 60f;

        Assert.True(File.Exists(file));
        PlayerSave.Header header = PlayerSave.LoadHeader("save0.save", "save0");
        Assert.Equal("Test World", header.visibleSaveName);
        Assert.True(header.timePlayed >= 290);   // the clock's five minutes, less the title screen's seconds
        Assert.NotNull(PlayerSave.Load("save0"));
        System.Threading.Thread.Sleep(200);   // VerifyLoadable runs on a task
        // Neither error message may appear in the log once the background check has had time to
        // run.
        Assert.False(run.Logged("Failed to deserialize"));
        Assert.False(run.Logged("Corrupt save file"));
    }

    [Fact]
    public void QuittingFromTheGameSavesItAndQuittingFromTheTitleEndsTheProgram()
    {
        var run = new GameRun().NewWorld();
        // Quitting from the game only requests the quit; the save exists once Shutdown has run.
        run.Run("MenuBoxUIMachine.Quit");
        Assert.True(Engine.quitRequested);
        Engine.Shutdown();     // what the program does when the game asks to quit
        Assert.NotNull(PlayerSave.Load("save0"));

        // Back on the title screen, the world left is not saved again: its deleted save stays deleted.
        run = new GameRun(run.dataPath).LoadFirstSave().Run("MenuBoxUIMachine.QuitToMenu", "frames 10", "key Space", "frames 2",
            "MainMenu.ShowSaves", "wait 0.3", "MainMenu.ShowSave 0", "MainMenu.ShowDeleteConfirmation", "MainMenu.ActuallyDelete", "wait 0.3");
        // Going back to the title does not request a quit.
        Assert.False(Engine.quitRequested);
        // Quitting from the title requests the program's end, and the Shutdown that follows must
        // not write the world that was left back to save0.
        run.Run("MainMenu.Quit");
        Assert.True(Engine.quitRequested);
        Engine.Shutdown();
        Assert.False(File.Exists(Path.Combine(run.dataPath, "save0.save")));
    }
}
