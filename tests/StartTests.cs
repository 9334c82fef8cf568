/*
 * Drives one run from the title screen to a ticking world and back. The title screen reaches its
 * any-key state with VR off, and a new world gets sectors and advancing time. Quitting to the menu
 * writes save0.save, and loading that file gives a separate save object with the same noise hash
 * and sector keys.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The program from the title screen to a ticking world, saved and loaded back.
public class StartTests
{
    [Fact]
    public void ANewWorldTicksIsSavedOnQuittingAndComesBackFromTheMenu()
    {
        var run = new GameRun();
        run.Run("frames 60");
        Assert.True(run.Logged("[START] MainMenu: AnyKey"));
        Assert.False(GlobalVREnabler.enabled);

        run.NewWorld();
        PlayerSave save = Overlord.main.save;
        Assert.NotNull(save);
        Assert.True(save.nodeSectors.Count > 0);
        Assert.True(save.currentTime.value > 1f);
        // The hash is kept from the first world so it can be compared with the array read back
        // from the file.
        int[] hash = save.worldNoiseHash;

        run.Run("MenuBoxUIMachine.QuitToMenu", "frames 60");
        Assert.True(File.Exists(Path.Combine(run.dataPath, "save0.save")));
        Assert.True(run.Logged("[START] MainMenu: AnyKey"));

        run.LoadFirstSave();
        Assert.False(run.Logged("Corrupted save"));
        PlayerSave loaded = Overlord.main.save;
        // NotSame shows the loaded save is a new object read from disk, not the one kept from the
        // first world.
        Assert.NotSame(save, loaded);
        Assert.Equal(hash, loaded.worldNoiseHash);
        Assert.Equal(save.nodeSectors.Keys.OrderBy(k => k), loaded.nodeSectors.Keys.OrderBy(k => k));
    }
}
