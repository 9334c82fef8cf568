using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine stand-in is one static world: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The game's own MonoBehaviours run through the engine stand-in's player loop as Unity calls them.
public class EngineTests
{
    public EngineTests() { Engine.Reset(); }

    [Fact]
    public void DisableAfterTimeDeactivatesItsObjectOnceItsTimePasses()
    {
        var go = new GameObject("timed");
        var disable = go.AddComponent<DisableAfterTime>();
        disable.disableTime = 0.5f;
        disable.ReEnable();

        Engine.RunFrames(20);
        Assert.True(go.activeSelf);
        Engine.RunFrames(20);
        Assert.False(go.activeSelf);

        disable.ReEnable();
        Assert.True(go.activeSelf);
    }

    [Fact]
    public void LoadSceneOnAwakeAddsItsSceneAfterItsFrameDelay()
    {
        var built = new List<string>();
        Engine.RegisterScene("Extra", () => built.Add("Extra"));
        Engine.BuildScene("First", () =>
        {
            var loader = new GameObject("loader").AddComponent<LoadSceneOnAwake>();
            loader.scene = "Extra";
            loader.frameDelay = 3;
        });

        Engine.RunFrames(3);
        Assert.Empty(built);
        Engine.RunFrames(2);
        Assert.Equal(new[] { "Extra" }, built);
        Assert.True(SceneManager.GetSceneByName("First").isLoaded);
    }
}
