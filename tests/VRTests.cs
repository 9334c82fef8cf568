using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// Issue 20: VR play on the SteamVR stand-in (jobs 16 and the VR sides of 20, 24, 30, 31, 42). VR is
// read from the command line once per process, so each test runs the built program with `vrmode vive`
// (WiringTests.RunProgram) and reads what it printed and the save it wrote on exit.
public class VRTests
{
    // Title screen, the trigger for "any key", the options (VR control type), then a new world.
    static readonly string[] NewWorld =
    {
        "frames 60", "vr InteractUI Any press", "frames 10",
        "MainMenu.ShowOptions", "frames 2", "OptionWindow.SwitchToControls", "frames 2",
    };
    static readonly string[] LoadNew =
    {
        "MainMenu.ShowSaves", "wait 0.3", "MainMenu.SwitchState NewSave", "MainMenu.set_newSaveName VR World",
        "MainMenu.LoadNew", "frames 300",
    };

    sealed class Result
    {
        public string output;
        public PlayerSave save;
        public PlayerSave.FreeObjectInfo player;
    }

    /// <summary>Runs the program in VR on these option lines, a new world, then these play lines; reads
    /// the save back.</summary>
    static Result Play(string[] options, params string[] play)
    {
        string dir = Directory.CreateTempSubdirectory("vr").FullName;
        string input = string.Join("\n", NewWorld.Concat(options).Concat(LoadNew).Concat(play)) + "\n";
        var result = new Result { output = WiringTests.RunProgram(input, "--data", dir, "vrmode", "vive") };
        Assert.Contains("[START] Loading scene AutomationGame", result.output);
        Assert.DoesNotContain("Exception", result.output);

        string oldPath = Engine.persistentDataPath;
        try
        {
            Engine.persistentDataPath = dir;
            ItemDatabase.singleton = GameData.LoadDatabase();
            PlayerSave.SetThreadSafeStatics();
            result.save = PlayerSave.Load("save0");
        }
        finally { Engine.persistentDataPath = oldPath; }
        ulong id = result.save.previousClients.Single().playerIDs.Single();
        result.player = result.save.freeObjects[id];
        return result;
    }

    // The new player's head is placed at x 10, z -20 (WorldManager.NewPlayer).
    const float SpawnX = 10f, SpawnZ = -20f;

    [Fact]
    public void TheJoystickMovesThePlayerWhereTheHandPoints()
    {
        Result r = Play(new[] { "OptionWindow.SwitchVRControlType Joystick" },
            "vr SmoothMove RightHand 0,1", "frames 60", "vr SmoothMove RightHand 0,0", "frames 30");

        Assert.InRange(r.player.pos.z - SpawnZ, 2f, 100f);
        Assert.InRange(r.player.pos.x, SpawnX - 0.5f, SpawnX + 0.5f);
    }
}
