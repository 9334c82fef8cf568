using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// VR play on the SteamVR stand-in, and the VR sides of placing, deconstructing, the inspector,
// petting and the menu. VR is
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
    // The world is made from a fixed seed (as GameRun does), so what stands near the spawn is the same.
    static readonly string[] LoadNew =
    {
        "UnityEngine.Random.InitState 3", "MainMenu.ShowSaves", "wait 0.3", "MainMenu.SwitchState NewSave", "MainMenu.set_newSaveName VR World",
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

    [Fact]
    public void TeleportingLandsWhereTheHandPointedWhenTheStickIsLetGo()
    {
        // Teleport is the default control type: the reach grows with the time the stick is held forward.
        Result r = Play(new string[0],
            "vr SmoothMove RightHand 0,1", "frames 30", "vr SmoothMove RightHand 0,0", "frames 10");

        Assert.InRange(r.player.pos.z - SpawnZ, 5f, 20f);
        Assert.InRange(r.player.pos.x, SpawnX - 0.5f, SpawnX + 0.5f);
    }

    [Fact]
    public void GrabbingTheWorldAndPullingDragsThePlayerAlong()
    {
        Result r = Play(new[] { "OptionWindow.SwitchVRControlType Gladiator" },
            "VRInput.Pose Right 0.25 1.2 0.8", "frames 2", "vr WorldGrab RightHand true", "frames 5",
            "VRInput.Pose Right 0.25 1.2 -0.7", "frames 5", "vr WorldGrab RightHand false", "frames 5",
            "VRInput.Pose Right 0.25 1.2 0.8", "frames 2", "vr WorldGrab RightHand true", "frames 5",
            "VRInput.Pose Right 0.25 1.2 -0.7", "frames 5", "vr WorldGrab RightHand false", "frames 10");

        Assert.InRange(r.player.pos.z - SpawnZ, 2.5f, 3.5f);
        Assert.InRange(r.player.pos.x, SpawnX - 0.1f, SpawnX + 0.1f);
    }

    [Fact]
    public void ASnapTurnTurnsTheViewOnceAboutTheHead()
    {
        Result r = Play(new[] { "OptionWindow.set_turnControls true", "OptionWindow.set_SetTurn90 true" },
            "vr SmoothMove RightHand 1,0", "frames 20", "vr SmoothMove RightHand 0,0", "frames 10");

        var rot = new Quaternion(r.player.rot.x, r.player.rot.y, r.player.rot.z, r.player.rot.w);
        Assert.InRange(Mathf.DeltaAngle(0f, rot.eulerAngles.y), 89f, 91f);   // once, though the stick was held
        Assert.InRange(r.player.pos.x, SpawnX - 0.1f, SpawnX + 0.1f);       // the head stays put
        Assert.InRange(r.player.pos.z, SpawnZ - 0.1f, SpawnZ + 0.1f);
    }

    [Fact]
    public void DraggingTheWristSliderScalesThePlayerBehindAFade()
    {
        // The right hand takes the slider on the left wrist and pulls it to its far end (the largest size).
        Result r = Play(new string[0],
            "VRInput.Pose Right -0.25 1.25 0.3", "VRInput.Hover Right PlayerScaleInteraction", "frames 2",
            "vr GrabPinch RightHand true", "frames 2", "VRInput.Pose Right -0.05 1.25 0.3", "frames 5",
            "vr GrabPinch RightHand false", "frames 30");

        Assert.Contains("[START] VR player scale: 4", r.output);
    }

    [Fact]
    public void OnTheVRTitleScreenTheHandsLaserClicksTheMenu()
    {
        string output = WiringTests.RunProgram(string.Join("\n", "frames 60", "vr InteractUI Any press", "frames 10",
            "VRInput.AimAt Right Options", "frames 2", "vr InteractUI RightHand press", "frames 5") + "\n", "vrmode", "vive");

        Assert.Contains("VR enabled: True", output);
        Assert.Contains("[START] MainMenu: TopLevel", output);   // the trigger is "any key"
        Assert.Contains("[START] MainMenu: Options", output);    // the laser's click on the Options button
    }

    // The menu button on a hand lays out the tools; the hand hovering one and gripping takes it.
    static string[] TakeTool(string tool) =>
        new[] { "vr Menu RightHand press", "frames 5", "VRInput.Hover Right " + tool, "frames 2", "vr GrabGrip RightHand true", "frames 5" };

    static readonly string[] LetGo = { "vr GrabGrip RightHand false", "frames 5", "VRInput.Hover Right none", "VRInput.Turn Right 0 0" };

    // The placer takes the Box from the build bar and puts it down ahead, where the hand points.
    static readonly string[] PlaceABox =
    {
        "frames 60", "VRInput.Hover Right Box", "frames 2", "vr InteractUI RightHand press", "frames 5",
        "VRInput.Turn Right 40 0", "frames 30", "vr InteractUI RightHand press", "frames 30",
    };

    [Fact]
    public void TheHammerHeldOnABuildingTakesItDown()
    {
        Item box = GameData.Get<Item>("Box");
        Result r = Play(new string[0], TakeTool("PlacingTool").Concat(PlaceABox).Concat(LetGo).Concat(TakeTool("DestructionTool")).Concat(new[]
        {
            "VRInput.AimAt Right Box", "vr InteractUI RightHand true", "frames 60", "vr InteractUI RightHand false", "frames 30",
        }).ToArray());

        Assert.Contains("[START] VR RightHand holds DestructionTool", r.output);
        ulong id = ulong.Parse(Regex.Match(r.output, @"aims at Box (\d+)").Groups[1].Value);
        Assert.Contains("[MANAGER] Player destroy object: " + id, r.output);
        Assert.DoesNotContain(r.save.freeObjects.Values, o => o.item == box.type);
    }

    [Fact]
    public void ThePlacerBuildsTheItemTouchedOnTheBuildBarWhereTheHandPoints()
    {
        Item box = GameData.Get<Item>("Box");
        Result r = Play(new string[0], TakeTool("PlacingTool").Concat(PlaceABox).ToArray());

        Assert.Contains("[START] VR RightHand holds PlacingTool", r.output);
        PlayerSave.FreeObjectInfo placed = r.save.freeObjects.Values.Single(o => o.item == box.type);
        Assert.InRange(placed.pos.x, SpawnX - 1f, SpawnX + 2f);
        Assert.InRange(placed.pos.z, SpawnZ, SpawnZ + 10f);      // ahead, where the hand points down
    }

    [Fact]
    public void TheInspectorPointedAtAMachineOpensItsPanel()
    {
        Item miner = GameData.Get<Item>("Miner");
        Result r = Play(new string[0], TakeTool("PlacingTool").Concat(new[]
        {
            "frames 60", "VRInput.Hover Right Miner", "frames 2", "vr InteractUI RightHand press", "frames 5",
            "VRInput.Turn Right 40 0", "frames 30", "vr InteractUI RightHand press", "frames 30",
        }).Concat(LetGo).Concat(TakeTool("InspectionTool")).Concat(new[]
        {
            "VRInput.AimAt Right Miner", "frames 2", "vr InteractUI RightHand press", "frames 30",
        }).ToArray());

        ulong id = r.save.freeObjects.Values.Single(o => o.item == miner.type).id;
        Assert.Contains("[START] VR RightHand holds InspectionTool", r.output);
        Assert.Contains("[START] VR RightHand aims at Miner " + id, r.output);
        Assert.Contains("[START] MenuBox: Inventory", r.output);   // the miner's panel
    }

    [Fact]
    public void TheMenuToolSummonsTheMenuAndItsLaserSwitchesPages()
    {
        Result r = Play(new string[0], TakeTool("MenuTool").Concat(new[]
        {
            "frames 30", "VRInput.AimAt Right Library", "frames 2", "vr InteractUI RightHand press", "frames 10",
        }).ToArray());

        Assert.Contains("[START] VR RightHand holds MenuTool", r.output);
        Assert.Contains("[START] MenuBox: Library", r.output);     // the laser's click on the Library tab
    }

    [Fact]
    public void AHandHeldOnABlobPetsIt()
    {
        // With the petting upgrade the hand's overlap with a pet counts up; held on for the trigger time
        // (0.5 s) it asks the server to interact. A Blob takes no petting in a world's first 15 s.
        var touch = Enumerable.Repeat(new[] { "VRInput.Touch Right Blob", "frames 6" }, 10).SelectMany(l => l);
        Result r = Play(new string[0], new[] { "VRInput.Upgrade PettingUpgrade", "frames 720" }.Concat(touch).ToArray());

        Assert.Contains("[START] VR RightHand touches Blob", r.output);
        Assert.Equal("1", r.save.GetKey("PetPetted"));
    }
}
