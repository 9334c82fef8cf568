/*
 * Each test builds objects in a fresh engine world, adds one game MonoBehaviour, sets its public
 * fields and calls its methods, then steps frames with Engine.RunFrames and checks what the
 * component changed. xUnit creates a new instance for each test, so the constructor resets the
 * world every time. The assembly attribute runs tests one at a time because that world is static.
 */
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

        // With 0.5 s to wait, 20 frames are not enough and 40 are.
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
        // The callback records the moment the Extra scene is actually built.
        Engine.RegisterScene("Extra", () => built.Add("Extra"));
        Engine.BuildScene("First", () =>
        {
            var loader = new GameObject("loader").AddComponent<LoadSceneOnAwake>();
            loader.scene = "Extra";
            loader.frameDelay = 3;
        });

        // With a frame delay of 3, nothing is loaded after three frames; by five, Extra is built.
        Engine.RunFrames(3);
        Assert.Empty(built);
        Engine.RunFrames(2);
        Assert.Equal(new[] { "Extra" }, built);
        // First stays loaded, so Extra was added beside it.
        Assert.True(SceneManager.GetSceneByName("First").isLoaded);
    }

    [Fact]
    public void ALooping2DSoundKeepsItsSourceUntilEndedWhileOtherSoundsGoRoundThePool()
    {
        AudioGroup Group(string clip)
        {
            var g = ScriptableObject.CreateInstance<AudioGroup>();
            g.clips = new[] { AudioClip.Create(clip, 1, 1, 44100, false) };
            return g;
        }
        var system = AudioGroupSystem.BuildSystem(3, 0, null).GetComponent<AudioGroupSystem>();
        AudioGroup music = Group("music"), click = Group("click");

        int loop = system.PlayFXGroup2DLooping(music);
        // Five clicks go around the pool without taking the source held by the loop.
        for (int i = 0; i < 5; i++) system.PlayFXGroup2D(click);
        Assert.True(system.fx2D[loop].loop && system.fx2D[loop].isPlaying);
        Assert.Equal("music", system.fx2D[loop].clip.name);
        // While the first loop holds its source, a second loop gets a different one.
        Assert.NotEqual(loop, system.PlayFXGroup2DLooping(music));

        system.End2DFXGroupLooping(loop);
        Assert.False(system.fx2D[loop].isPlaying);
        // Three clicks are enough to come round to the freed source again.
        for (int i = 0; i < 3; i++) system.PlayFXGroup2D(click);
        Assert.Equal("click", system.fx2D[loop].clip.name);   // the ended loop's source is free again
    }

    [Fact]
    public void SkyboxScrollerAdvancesTheOffsetOfTheMaterialItIsGiven()
    {
        var go = new GameObject("sky");
        go.AddComponent<Skybox>().material = new Material(Shader.Find("Sky"));
        var scroller = go.AddComponent<SkyboxScroller>();
        scroller.mat = new Material(Shader.Find("Sky"));
        scroller.speed = 1f;
        scroller.wraparound = 100f;

        Engine.RunFrames(30);

        // Speed 1 over 30 frames gives 30 × deltaTime, checked to 3 decimals, far below the
        // wraparound of 100.
        Assert.Equal(30 * Time.deltaTime, scroller.mat.GetFloat("_Offset"), 3);
    }
}
