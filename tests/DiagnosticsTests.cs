/*
 * Each test drives the game through GameRun's input lines (frame counts, key presses and held
 * keys, menu method calls), then checks components found with GameRun.Find and text caught by
 * GameRun.Logged. The bug-report test follows the report page from creation to cancellation and
 * then reads the FPS display's digit slots. The corrupt-save test cuts a save file short and
 * checks that each exception handed to the crash tosser is logged. The cinematic test starts the
 * built program as a separate dotnet process, pipes in all of its input at once and treats its
 * standard output as the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

// Bug reports, crash tossing, the `cinematic` developer tools, the FPS display.
public class DiagnosticsTests
{
    /// <summary>
    /// Three Space presses with 30 frames after each, played once the new world is entered; the
    /// cinematic test writes the same lines inline because its input goes to another process.
    /// </summary>
    static readonly string[] intro = { "key Space", "frames 30", "key Space", "frames 30", "key Space", "frames 30" };

    [Fact]
    public void TheBugReportPageCreatesAReportAndLeavingItCancelsIt()
    {
        var run = new GameRun();
        run.NewWorld();
        run.Run(intro).Run("key Tab", "frames 30");
        MenuBoxUIMachine menu = GameRun.Find<MenuBoxUIMachine>();

        // The page switch hides the report form; the two frames below show it coming back one step
        // at a time.
        run.Run("MenuBoxUIMachine.SwitchToBugReport");
        Assert.False(menu.userReportingHideObject.activeSelf);
        run.Run("frames 1");   // the report is created on the page's first frame...
        Assert.NotNull(menu.userReporting.CurrentUserReport);
        Assert.False(menu.userReportingHideObject.activeSelf);
        run.Run("frames 1");   // ...and its form shown on the next
        Assert.True(menu.userReportingHideObject.activeSelf);
        Assert.True(run.Logged("[USER REPORT] Report created"));

        run.Run("MenuBoxUIMachine.SwitchToPets", "frames 1");
        Assert.Null(menu.userReporting.CurrentUserReport);
        Assert.True(run.Logged("[USER REPORT] Report cancelled"));

        // The FPS display has averaged the frames: 60 fps (digits of 600) and 16.6 ms (digits of 166).
        FPSDisplay fps = GameRun.Find<FPSDisplay>();
        // The digit slots run from the lowest digit up, with the unused top slot blank: 600 gives
        // "0", "0", "6", "".
        Assert.Equal(new[] { "0", "0", "6", "" }, fps.fps.Select(t => t.text));
        // 166 gives "6", "6", "1" and the same blank top slot.
        Assert.Equal(new[] { "6", "6", "1", "" }, fps.ms.Select(t => t.text));
    }

    [Fact]
    public void F10OverAnObjectShowsItsDebugValuesFromTheServer()
    {
        var run = MachineTests.NewWorld();
        var box = MachineTests.Put<Crate>("Box", MachineTests.Ahead(3));
        // Twenty frames let the crate reach the client before it is aimed at.
        run.Run("frames 20");
        // Aims at a point one unit above the crate's position.
        MachineTests.Aim(run, (Vector3)box.GetPos() + Vector3.up);
        run.Run("key F10", "frames 30");
        TetraConstruct tetra = GameRun.Find<TetraConstruct>();
        Assert.True(tetra.debugPanel.activeSelf);
        // The debug text's first line names the object's type.
        Assert.StartsWith("Crate\n", tetra.debugText.text);
    }

    [Fact]
    public void ACorruptSaveIsTossedToCrashAnalyticsAndLogged()
    {
        var run = new GameRun();
        run.NewWorld();
        // Quitting to the menu and waiting 60 frames puts save0.save on disk before it is cut.
        run.Run("MenuBoxUIMachine.QuitToMenu", "frames 60");
        string file = Path.Combine(run.dataPath, "save0.save");
        // Keeps two thirds of the file using integer arithmetic, so a 3000-byte save becomes 2000
        // bytes.
        using (var fs = new FileStream(file, FileMode.Open)) fs.SetLength(fs.Length * 2 / 3);
        // The tosser's list holds every toss in the process, so only those after this count belong
        // to this load.
        int before = UnityCrashAnalyticsTosser.GetTosses().Length;

        run.LoadFirstSave();
        Exception[] tossed = UnityCrashAnalyticsTosser.GetTosses().Skip(before).ToArray();
        // The reader fails where the cut falls in the (random) world's data: mostly at the end of the
        // stream, sometimes on a count or key read from the cut part first.
        Assert.NotEmpty(tossed);
        foreach (Exception e in tossed) Assert.True(run.Logged("[CRASH] Reported exception: " + e.GetType().Name));
        Assert.True(run.Logged("Corrupted save save0, kicking back to menu"));
    }

    [Fact]
    public void WithoutCinematicTheDeveloperKeysDoNothing()
    {
        var run = new GameRun();
        run.NewWorld();
        // F1, F8, F5 and PageUp are the keys that act in cinematic mode; here none of them may
        // change anything.
        run.Run(intro).Run("key F1", "key F8", "key F5", "hold PageUp", "frames 30", "release PageUp", "frames 2");
        Assert.False(Overlord.main.isCinematic);
        Assert.Null(GameRun.Find<DoFChanger>());
        Assert.True(GameRun.Find<TetraConstruct>().canvasParent.gameObject.activeSelf);
        // The depth of field focus distance must still be 10, its value before PageUp.
        Assert.Equal(10f, GameRun.Find<Volume>().profile.components.OfType<DepthOfField>().Single().focusDistance.value);
        Assert.False(run.Logged("Start Pos Set"));
        Assert.False(run.Logged("[NOTIFICATION] Play"));
    }

    [Fact]
    public void StartedWithCinematicF5HidesTheHudAndTheFKeysDriveTheCameraPathAndDepthOfField()
    {
        string[] input =
        {
            "frames 30", "key Space", "frames 10", "MainMenu.ShowSaves", "wait 0.3", "MainMenu.SwitchState NewSave",
            "MainMenu.set_newSaveName Trailer", "MainMenu.LoadNew", "frames 300",
            "key Space", "frames 30", "key Space", "frames 30", "key Space", "frames 30",
            "key F1", "hold W", "frames 60", "release W", "key F2", "key F9", "key F8", "frames 10",
            "key F5", "frames 2",
            "hold PageUp", "frames 60", "release PageUp", "frames 2",
            "key F5", "frames 2",
        };
        // An empty temporary data folder, so the child process starts with no saves.
        string dir = Directory.CreateTempSubdirectory("cinematic").FullName;
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "cinematic", "--data", dir })
            start.ArgumentList.Add(a);
        using Process p = Process.Start(start);
        // Stderr is drained in the background so that a full error pipe cannot stall the child
        // while stdout is read to its end.
        var stderr = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(string.Join("\n", input) + "\n");
        // Closing stdin marks the end of the input lines for the child.
        p.StandardInput.Close();
        string[] log = p.StandardOutput.ReadToEnd().Split('\n');
        // Gives the child 60 seconds at most to exit, and it must exit with code 0.
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);

        // Returns -1 for a missing line, so each ordering check below also fails when its later
        // line is missing.
        int Line(string text) => Array.FindIndex(log, l => l.Contains(text));
        // F1/F2 store the path's ends, F9 lengthens its playback by 10%, F8 plays it.
        Assert.True(Line("[NOTIFICATION] Start Pos Set") >= 0);
        Assert.True(Line("[NOTIFICATION] End Pos Set") > Line("Start Pos Set"));
        // 3.3 is a 3-second playback lengthened by 10%.
        Assert.True(Line("[NOTIFICATION] Record Time: 3.3") > Line("End Pos Set"));
        Assert.True(Line("[NOTIFICATION] Play") > Line("Record Time"));
        // F5 hides the HUD; PageUp held for a second grows the focus distance by about e (10 -> 27);
        // F5 again shows the HUD.
        Assert.True(Line("[START] HUD hidden") > Line("[NOTIFICATION] Play"));
        string focus = log.Single(l => l.Contains("[NOTIFICATION] Focus Distance: "));
        // The number after ": " is parsed with the invariant culture, because the log writes it
        // with a dot.
        float distance = float.Parse(focus.Substring(focus.IndexOf(": ") + 2), System.Globalization.CultureInfo.InvariantCulture);
        // 10 × e ≈ 27.18, hence the range 26 to 28.
        Assert.InRange(distance, 26f, 28f);
        Assert.True(Line("[START] HUD shown") > Line("Focus Distance"));
        Assert.DoesNotContain(log, l => l.Contains("Exception"));
    }
}
