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
        GameData.Reload();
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
            "MainMenu.SwitchState NewSave", "MainMenu.set_newSaveName " + title, "MainMenu.LoadNew", "frames " + frames);
    }

    /// <summary>Title screen, any key, the saves list, then loads the first save listed.</summary>
    public GameRun LoadFirstSave(int frames = 300)
    {
        return Run("frames 30", "key Space", "frames 10", "MainMenu.ShowSaves", "wait 0.3",
            "MainMenu.ShowSave 0", "MainMenu.Load 0", "frames " + frames);
    }

    public bool Logged(string text) => log.Any(l => l.Contains(text));

    public static T Find<T>() where T : Component => (T)Start.FindComponent(typeof(T), true);
}
