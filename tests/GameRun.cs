using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Runs the program as the start does (example/Start.cs): boots the project context and the title
// screen, then takes the same input lines as the program's standard input.
sealed class GameRun
{
    public readonly string dataPath;
    public readonly List<string> log = new List<string>();

    public GameRun(string dataPath = null)
    {
        Engine.Reset();
        UnityEngine.Random.InitState(3);   // the same new world in every run
        GameData.Reload();
        // GlobalVREnabler reads the command line once per process: each run boots as a new process.
        typeof(GlobalVREnabler).GetField("setup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        this.dataPath = dataPath ?? Directory.CreateTempSubdirectory("game").FullName;
        Engine.persistentDataPath = this.dataPath;
        Engine.onLog += (type, text) => log.Add(text);
        Start.Boot();
    }

    public GameRun Run(params string[] lines)
    {
        foreach (string line in lines)
        {
            Start.Execute(line);
        }
        return this;
    }

    /// <summary>Title screen, any key, the saves list, then a new save with this title.</summary>
    public GameRun NewWorld(string title = "Test World", int frames = 300)
    {
        return Run("frames 30", "key Space", "frames 10", "MainMenu.ShowSaves", "wait 0.3",
            "MainMenu.SwitchState NewSave", "MainMenu.set_newSaveName " + title, "MainMenu.LoadNew", "frames " + frames).Entered();
    }

    /// <summary>Title screen, any key, the saves list, then loads the first save listed.</summary>
    public GameRun LoadFirstSave(int frames = 300)
    {
        return Run("frames 30", "key Space", "frames 10", "MainMenu.ShowSaves", "wait 0.3",
            "MainMenu.ShowSave 0", "MainMenu.Load 0", "frames " + frames).Entered();
    }

    /// <summary>Waits (in real time, 30 s at most) while the flat player's loading screen is up: the
    /// sectors are generated on worker threads, which a busy machine makes slower than the frames.</summary>
    GameRun Entered()
    {
        for (int i = 0; i < 120 && Find<TetraConstruct>() is TetraConstruct player
            && Wiring.Get<object>(player, "currentState").ToString() == "Loading"; i++)
        {
            Run("wait 0.25");
        }
        return this;
    }

    /// <summary>Runs frames until done holds (at most the given number): what the server changes
    /// reaches the client's views within a time budget per frame, so a busy machine needs more frames.</summary>
    public GameRun Until(Func<bool> done, int frames = 600)
    {
        for (int i = 0; i < frames && !done(); i++) Run("frames 1");
        return this;
    }

    public bool Logged(string text) => log.Any(l => l.Contains(text));

    public static T Find<T>() where T : Component => (T)Start.FindComponent(typeof(T), true);
}
