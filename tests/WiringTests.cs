/*
 * Checks how the program is put together. Binding GameSettings and OptionsInstaller into a Zenject
 * container yields one Overlord, which is set as Overlord.main and holds the container's
 * OptionsManager. Clicks on the title screen and the music slider reach the menu and the audio
 * mixer. A separate process started in VR mode reports VR enabled, and a new world creates the
 * player's control system and helper components. RunProgram launches the built program and is also
 * used by VRTests.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Zenject;

// How the program is put together: the installers' bindings, the title screen driven through its
// UI components, the VR start and the game's added classes where their callers expect them.
public class WiringTests
{
    /// <summary>
    /// Reads an instance field by name, public or not, from the object's runtime type. A missing
    /// name makes GetField return null, so GetValue throws.
    /// </summary>
    static object Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

    [Fact]
    public void OptionsInstallerAndGameSettingsGiveOverlordItsOptionsManager()
    {
        // Reset comes first so that the Overlord.main check below refers to this container's
        // Overlord.
        Engine.Reset();
        var container = new DiContainer();
        GameSettings settings = GameData.LoadSettings();
        // Inject fills the settings' own dependencies before InstallBindings adds its bindings to
        // the container.
        container.Inject(settings);
        settings.InstallBindings();
        var options = new GameObject("Installers").AddComponent<OptionsInstaller>();
        // The control settings are set by hand on the new component before its bindings are
        // installed.
        options.keyboardSettings = new KeyboardControlSystem.Settings();
        options.steamControlSettings = new SteamControlSystem.Settings();
        container.Inject(options);
        options.InstallBindings();

        Overlord overlord = container.Resolve<Overlord>();

        Assert.Same(overlord, Overlord.main);
        Assert.Same(container.Resolve<OptionsManager>(), Field(overlord, "manager"));
        // A second resolve gives the same Overlord, so it is bound as a single instance.
        Assert.Same(overlord, container.Resolve<Overlord>());
    }

    [Fact]
    public void TheTitleScreensButtonsAndSlidersReachTheMenuAndTheOptions()
    {
        var run = new GameRun().Run("frames 30", "key Space", "frames 10");
        MainMenu menu = GameRun.Find<MainMenu>();
        Assert.Equal(MainMenu.State.TopLevel, menu.currentState);

        // The click goes through the event system's pointer-click handlers, as a mouse click
        // would, rather than calling MainMenu directly.
        Click(menu.topLevelParent.transform.Find("Options").gameObject);
        run.Run("frames 2");
        Assert.Equal(MainMenu.State.Options, menu.currentState);

        OptionWindow window = menu.optionWindow;
        Click(window.sidebarParent.Find("Audio").gameObject);
        run.Run("frames 2");
        // The mixer is read through settings loaded again here, so the check holds only if those
        // settings refer to the mixer the slider changed.
        window.musicSlider.value = 0.5f;
        OptionsManager.Settings audio = GameData.LoadSettings().optionsSettings;
        Assert.True(audio.mixer.GetFloat(audio.musicAudioKey, out float decibels));
        Assert.InRange(decibels, -16f, -14f);

        Click(window.sidebarParent.Find("Back").gameObject);
        run.Run("frames 2");
        Assert.Equal(MainMenu.State.TopLevel, menu.currentState);
    }

    /// <summary>
    /// Sends a pointer click with the current EventSystem to the object's IPointerClickHandler
    /// components.
    /// </summary>
    static void Click(GameObject button) =>
        ExecuteEvents.Execute(button, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);

    [Fact]
    public void StartedInVRModeTheProgramTurnsOpenVROn()
    {
        // A separate process is used because VR is read from the command line only once per
        // process.
        string output = RunProgram("frames 30\n", "vrmode", "vive");
        Assert.Contains("VR enabled: True", output);
        Assert.DoesNotContain("OpenVR setup failed", output);
        Assert.Contains("[START] MainMenu: AnyKey", output);
    }

    /// <summary>Runs the built program with these arguments and input, and returns what it printed.</summary>
    internal static string RunProgram(string input, params string[] args)
    {
        // The streams can be redirected only with UseShellExecute off, and the built program is
        // run through dotnet from the test's output folder.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add("--data");
        // Each run gets a fresh data folder. Callers may add another --data in args, as VRTests
        // does.
        start.ArgumentList.Add(Directory.CreateTempSubdirectory("program").FullName);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process program = Process.Start(start);
        // All input is written and stdin is closed before the output is read, so the program
        // reaches end of input after its last line.
        program.StandardInput.Write(input);
        program.StandardInput.Close();
        // The output is read to the end before waiting, so a full pipe can't stall the program.
        // WaitForExit then allows 60 seconds, and the assert fails a run that takes longer.
        string output = program.StandardOutput.ReadToEnd();
        Assert.True(program.WaitForExit(60000));
        return output;
    }

    [Fact]
    public void TheGamesAddedClassesAreMadeWhereTheirCallersLookForThem()
    {
        // 120 frames let the world start before its components are looked up.
        new GameRun().NewWorld(frames: 120);

        TetraConstruct player = GameRun.Find<TetraConstruct>();
        Assert.IsType<SteamControlSystem>(Field(player, "controlSystem"));
        NotificationManager notifications = GameRun.Find<NotificationManager>();
        // The notification manager shares the player's root object and has shown some text by this
        // point.
        Assert.Same(notifications.transform.root, player.transform.root);
        Assert.NotEmpty(notifications.VisibleTexts);
        Assert.NotNull(GameRun.Find<CrateInspector>());
        Assert.NotNull(GameRun.Find<RecipePicker>());
    }
}
