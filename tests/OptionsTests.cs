/*
 * Each fact sends input lines to a GameRun and then reads the results from Screen,
 * QualitySettings, the audio mixer, OptionsManager and the player's camera. One fact restarts on
 * the same data folder to check that the saved options are loaded again. The others cover the
 * revert when a new resolution is not kept, a remapped movement key that is later reset, and hats
 * limited by research, including a request the server refuses.
 */
using System.IO;
using UnityEngine;
using Xunit;

// The OptionWindow's settings (kept in options.optionssave across runs), key
// remapping, and the cosmetic hats; each through the program's input lines.
public class OptionsTests
{
    /// <summary>
    /// The manager is resolved from the project container anew on every access.
    /// </summary>
    static OptionsManager Options => Start.project.Container.Resolve<OptionsManager>();
    static UnityEngine.Audio.AudioMixer Mixer => Start.project.Container.Resolve<OptionsManager.Settings>().mixer;
    /// <summary>
    /// Maps a linear volume in 0..1 to -80..0 dB through a 0.3 power curve. For example, 0.5 gives
    /// 0.5^0.3 ≈ 0.812, which comes to about -15 dB.
    /// </summary>
    static float Decibels(float volume) => Mathf.Lerp(-80f, 0f, Mathf.Pow(volume, 0.3f));

    static readonly string[] OpenOptions = { "frames 30", "key Space", "frames 2", "MainMenu.ShowOptions", "frames 2" };

    [Fact]
    public void ChangedOptionsApplyAtOnceAndComeBackInTheNextRun()
    {
        // Values are changed on four tabs; only the graphics changes wait for Apply.
        var run = new GameRun().Run(OpenOptions).Run(
            "OptionWindow.SwitchToAudio", "OptionWindow.SetMasterVolume 0.5",
            "OptionWindow.SwitchToControls", "OptionWindow.MouseSensitivityChanged 4.5",
            "OptionWindow.SwitchToGeneral", "click ThirdPerson",
            "OptionWindow.SwitchToGraphics", "frames 2", "OptionWindow.ResolutionChanged 0", "OptionWindow.QualityChanged 2",
            "frames 1", "click Graphics/Apply", "frames 60");

        OptionWindow window = GameRun.Find<OptionWindow>();
        Assert.Equal(OptionWindow.State.Countdown, window.currentState);
        // 60 frames is one second at the rate the revert test assumes (900 frames for 15 s), so
        // the countdown reads 14.
        Assert.Equal("14", window.countdownText.text);
        // Resolution index 0 is 1280×720 on the test display.
        Assert.Equal((1280, 720), (Screen.width, Screen.height));
        Assert.Equal(2, QualitySettings.GetQualityLevel());
        Assert.True(Mixer.GetFloat("MasterVolume", out float db) && Mathf.Approximately(Decibels(0.5f), db));
        Assert.Equal(4.5f, Options.mouseSensitivity);
        Assert.True(Options.thirdPerson);
        run.Run("click Countdown/Keep", "frames 2");
        Assert.Equal(OptionWindow.State.Graphics, window.currentState);
        Assert.Equal(1, QualitySettings.vSyncCount);   // VSync, on by default, was not touched
        // The options file is read only after Shutdown, when the saved options are on disk.
        Engine.Shutdown();
        Assert.Contains("\"MasterVolume\"", File.ReadAllText(Path.Combine(run.dataPath, "options.optionssave")));

        // The second run uses the same data folder, so every setting must come back from the file.
        run = new GameRun(run.dataPath).NewWorld();
        Assert.Equal((1280, 720), (Screen.width, Screen.height));
        Assert.Equal(2, QualitySettings.GetQualityLevel());
        Assert.True(Mixer.GetFloat("MasterVolume", out db) && Mathf.Approximately(Decibels(0.5f), db));
        Assert.Equal(4.5f, Options.mouseSensitivity);
        FPSControl fps = GameRun.Find<FPSControl>();
        // With third person restored, the camera target sits at the third-person anchor. The click
        // below toggles it back to first person.
        Assert.Equal(fps.thirdPersonPos.position, fps.targetCameraTransform.position);

        run.Run("MenuBoxUIMachine.SwitchToOptions", "frames 2", "click ThirdPerson", "frames 1");
        Assert.Equal(fps.firstPersonPos.position, fps.targetCameraTransform.position);
    }

    [Fact]
    public void AResolutionNotKeptIsRevertedWhenTheCountdownEnds()
    {
        var run = new GameRun().Run(OpenOptions);
        // Index 7 is past this display's three resolutions. When the revert loads it, the index is
        // clamped to 2, which is 1920×1080.
        Options.SetInt(OptionsManager.StrResolutionIndex, 7);   // stored on a display with more resolutions
        run.Run("OptionWindow.SwitchToGraphics", "frames 2",
            "OptionWindow.ResolutionChanged 1", "frames 1", "click Graphics/Apply", "frames 2");
        Assert.Equal((1600, 900), (Screen.width, Screen.height));

        // No Keep click is made, so the countdown runs out and the previous resolution is
        // restored.
        run.Run("frames 900");   // 15 s

        Assert.Equal(OptionWindow.State.Graphics, GameRun.Find<OptionWindow>().currentState);
        Assert.Equal((1920, 1080), (Screen.width, Screen.height));
        Assert.Equal(2, Options.GetInt(OptionsManager.StrResolutionIndex));   // the last one this display has
    }

    [Fact]
    public void ARemappedKeyDrivesTheActionInGameUntilTheControlsAreReset()
    {
        // MoveForward is the first row; its first key (W) becomes I.
        var run = new GameRun().Run(OpenOptions).Run("OptionWindow.SwitchToControls", "frames 1",
            "click KeyRows/0/Key0", "frames 1", "key I", "frames 1");
        // The label of row 0's first key slot must now show the key that was pressed.
        var label = GameRun.Find<OptionWindow>().keyMapParent.GetChild(0).Find("Key0").GetComponent<TMProReferenceHolder>().texts[0];
        Assert.Equal("I", label.text);

        // A new world opens with the intro chat: Return (Confirm) reads it through.
        run.Run("MainMenu.ShowTopLevel").NewWorld().Run("key Return", "frames 60", "key Return", "frames 60", "key Return", "frames 60", "key Return", "frames 60");
        FPSControl fps = GameRun.Find<FPSControl>();
        float Walk(string key)
        {
            Vector3 from = fps.transform.position;
            run.Run("hold " + key, "frames 30", "release " + key, "frames 30");
            return Vector3.Distance(from, fps.transform.position);
        }
        Assert.True(Walk("W") < 0.1f);
        Assert.True(Walk("I") > 1f);

        // ResetControls restores the default keys and Escape closes the menu, so W drives movement
        // again.
        run.Run("key Tab", "frames 30", "MenuBoxUIMachine.SwitchToOptions", "frames 1", "OptionWindow.SwitchToControls", "frames 1",
            "OptionWindow.ResetControls", "key Escape", "frames 30");
        Assert.True(Walk("I") < 0.1f);
        Assert.True(Walk("W") > 1f);
    }

    [Fact]
    public void OnlyAResearchedHatCanBeWornAndThePlayerViewerShowsIt()
    {
        var run = new GameRun().NewWorld();
        ItemDatabase db = ItemDatabase.singleton;
        // The fact needs at least one free hat and one hat that requires research; Find returns
        // the first hat matching each condition.
        Item free = db.AllCosmetics.Find(h => h.requiredResearch == null);
        Item locked = db.AllCosmetics.Find(h => h.requiredResearch != null);
        ViewSubscription me = Overlord.main.controller.localPlayerSubscription;

        run.Run("MenuBoxUIMachine.SwitchToOptions", "frames 2", "OptionWindow.SwitchToHats", "frames 2");
        Transform list = GameRun.Find<OptionWindow>().cosmeticListTransform;
        Assert.Equal(1, list.childCount);   // the locked hat gets no button
        // The 30 frames give the change request time to reach the server and return through the
        // subscription.
        run.Run("click HatList/0", "frames 30");

        Assert.True(me.TryGetStructKey(PlayerViewer.SKEY_Cosmetic, out int worn));
        Assert.Equal(free.type, worn);
        LocalPlayerViewer viewer = GameRun.Find<LocalPlayerViewer>();
        Assert.Equal(1, viewer.cosmeticParent.childCount);

        // A request for the locked hat (as a modified client could send) is refused by the server.
        GameRun.Find<Zenject.SceneContext>().Container.Resolve<PlayerRequestDispatcher>().RequestChangeCosmetic(me.objectID, locked.type);
        run.Run("frames 30");
        Assert.True(me.TryGetStructKey(PlayerViewer.SKEY_Cosmetic, out worn));
        // The worn hat is still the free one, so the server refused the request.
        Assert.Equal(free.type, worn);
    }
}
