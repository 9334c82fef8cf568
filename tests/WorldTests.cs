/*
 * Drives the game through GameRun scripts of frames, waits and key presses, and checks the world
 * after each step. The tests cover entering a new or loaded world, walking and flying over the
 * terrain, and sector generation and culling in the save. They also cover the copying of server
 * objects into client subscriptions and viewers, client predictions and their timeouts, and
 * whether a noise hash fixes what a sector generates. The static accessors look up Overlord.main's
 * controller on every use, so after a quit and reload they see the new world. Entered and Until
 * poll against a bounded budget instead of a fixed frame count, and WalkingInANewWorld builds on
 * Entered to reach the Moving state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// Entering the world, walking, the world's generation and streaming around the player,
// and the replication of the server's objects to the local client's viewers.
public class WorldTests : System.IDisposable
{
    // GlobalVREnabler reads the command line once per process; the next test's boot (StartTests
    // checks its log line) must find it as a fresh process does.
    public void Dispose() => typeof(GlobalVREnabler).GetField("setup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);

    static WorldController Controller => Overlord.main.controller;
    static WorldManager Manager => Wiring.Get<WorldManager>(Controller, "manager");
    static Dictionary<ulong, ViewSubscription> ClientObjects => Wiring.Get<Dictionary<ulong, ViewSubscription>>(Controller, "clientSubscriptions");
    /// <summary>
    /// States are compared by their string names, such as "Loading", "ChatUI" and "Moving", of the
    /// TetraConstruct found in the scene.
    /// </summary>
    static string State => Wiring.Get<object>(GameRun.Find<TetraConstruct>(), "currentState").ToString();

    /// <summary>Runs until the loading screen is gone: it waits for the sectors generated on worker
    /// threads, which take longer than the frames of NewWorld when the machine is busy.</summary>
    static GameRun Entered(GameRun run) => Until(run, () => State != "Loading").Run("frames 30");

    /// <summary>
    /// Checks done before each wait, for at most 120 waits of 0.25 s, which is 30 s of game time.
    /// It returns the run even when done never became true, leaving the failure to the caller's
    /// assertions.
    /// </summary>
    static GameRun Until(GameRun run, System.Func<bool> done)
    {
        for (int i = 0; i < 120 && !done(); i++) run.Run("wait 0.25");
        return run;
    }

    /// <summary>A new world, with its opening chat read through with the confirm key.</summary>
    static GameRun WalkingInANewWorld()
    {
        var run = Entered(new GameRun().NewWorld());
        // Presses Space at most 12 times, with 30 frames after each, while the chat is open; a
        // longer chat makes the next assertion fail.
        for (int i = 0; i < 12 && State == "ChatUI"; i++) run.Run("key Space", "frames 30");
        Assert.Equal("Moving", State);
        return run;
    }

    [Fact]
    public void EnteringSeedsTheNoiseFromTheSaveClearsTheLoadingScreenAndOpensTheChatUntilAPetIsPetted()
    {
        var run = Entered(new GameRun().NewWorld());
        var tetra = GameRun.Find<TetraConstruct>();
        PlayerSave save = Overlord.main.save;
        // The save subscription's "SNH" key must carry the same hash the save holds, which shows
        // the noise was seeded from the save.
        Assert.True(Controller.saveSubscription.TryGetObjectKey("SNH", out int[] hash));
        Assert.Equal(save.worldNoiseHash, hash);
        Assert.False(tetra.introForeground.activeSelf);
        // An anchorMax.x of 1 to three places means the loading bar reached its end.
        Assert.Equal(1f, tetra.loadingTransform.anchorMax.x, 3);
        Assert.Equal("ChatUI", State);
        Assert.Same(ItemDatabase.singleton.standardUniverseGenerationParameters.startingQuest_Chat0, tetra.nextChat);
        var fps = GameRun.Find<FPSControl>();
        Assert.Same(Controller.localPlayerSubscription, fps.playerSub);
        // The camera starts where the server's subscription puts the local player.
        Assert.Equal(Controller.localPlayerSubscription.pos, (v3)fps.transform.position);

        // With PetPetted set before quitting, the reloaded save skips the chat and goes straight
        // to Moving.
        save.SetKey("PetPetted", "1");
        Entered(run.Run("MenuBoxUIMachine.QuitToMenu", "frames 60").LoadFirstSave());
        Assert.Equal("Moving", State);
        Assert.False(GameRun.Find<TetraConstruct>().introForeground.activeSelf);
    }

    [Fact]
    public void HoldingTheMoveKeysWalksOverTheTerrainAndTheServersPlayerFollowsIntoTheSave()
    {
        var run = WalkingInANewWorld();
        var fps = GameRun.Find<FPSControl>();
        ulong id = Controller.localPlayerSubscription.objectID;
        var player = (Player)Manager.GetWorldObject(id);
        Vector3 start = fps.transform.position;
        // Height above the terrain, found by subtracting HeightFuncSafe at the point's position
        // from its y.
        float Above(Vector3 p) => p.y - TetraConstruct.HeightFuncSafe((v3)p);
        float startHeight = Above(start);

        run.Run("hold W", "frames 120", "release W", "frames 30");   // 2 s at walking speed 8
        Vector3 walked = fps.transform.position;
        // At 8 units per second for 2 s, full speed gives 16; the range leaves room below that.
        Assert.InRange(walked.z - start.z, 12f, 17f);
        Assert.Equal(start.x, walked.x, 2);
        Assert.InRange(Above(walked), startHeight - 0.5f, startHeight + 0.5f);
        // The server's player object must track the camera to within 0.05 units.
        Assert.True(Vector3.Distance(walked, player.GetPos().vector3) < 0.05f);

        run.Run("hold Space", "frames 60", "release Space", "frames 60");   // up
        Assert.InRange(Above(fps.transform.position), startHeight + 3f, startHeight + 7f);
        run.Run("hold LeftControl", "frames 180", "release LeftControl", "frames 60");   // down, to the lowest height (1)
        Assert.InRange(Above(fps.transform.position), 0.8f, 1.3f);
        run.Run("hold LeftShift", "hold D", "frames 60", "release D", "release LeftShift", "frames 60");   // sprint right
        // Sprinting right for 60 frames covers the same 12 to 17 units that walking covers in 120
        // frames.
        Assert.InRange(fps.transform.position.x - walked.x, 12f, 17f);
        Vector3 end = fps.transform.position;
        Assert.True(Vector3.Distance(end, player.GetPos().vector3) < 0.05f);

        run.Run("MenuBoxUIMachine.QuitToMenu", "frames 60");
        PlayerSave saved = PlayerSave.Load("save0");
        // The save file written on quitting keys the player by its object id, and its stored
        // position must match where the walk ended.
        Assert.True(Vector3.Distance(end, saved.freeObjects[id].pos.vector3) < 0.05f);
        Entered(run.LoadFirstSave());
        Assert.True(Vector3.Distance(end, GameRun.Find<FPSControl>().transform.position) < 0.05f);
    }

    [Fact]
    public void SectorsAreGeneratedAroundTheWalkingPlayerKeptInTheSaveAndCulledWhenFar()
    {
        var run = WalkingInANewWorld();
        PlayerSave save = Overlord.main.save;
        // The player starts at (10, -20): sector (0,-1) and its neighbours toward +x and +z.
        Assert.Equal(new[] { "(0, -1)", "(0, 0)", "(1, -1)" }, save.nodeSectors.Keys.OrderBy(k => k));
        // The home sector (0,0) is the one that holds the elevator.
        var home = save.nodeSectors["(0, 0)"];
        Assert.Contains(home.generatedFree, f => f.item == ItemDatabase.singleton.elevatorItem.type);
        Assert.All(save.nodeSectors.Values, s => Assert.NotEmpty(s.generatedFree));
        int[] far = save.nodeSectors["(1, -1)"].generatedFree.Select(f => f.item).ToArray();

        run.Run("hold LeftShift", "hold W", "frames 540", "release W", "release LeftShift", "frames 660");   // ~130 units north
        // Waits until the sector ahead, (1,1), exists and the one behind, (1,-1), is gone from the
        // save.
        Until(run, () => save.nodeSectors.ContainsKey("(1, 1)") && !save.nodeSectors.ContainsKey("(1, -1)"));
        Assert.Equal(1, WorldManager.SectorIndex(Manager.GetWorldObject(Controller.localPlayerSubscription.objectID).GetPos()).y);
        Assert.Contains("(0, 1)", save.nodeSectors.Keys);
        Assert.Contains("(1, 1)", save.nodeSectors.Keys);
        // The player is in sector (0,1), so (1,-1) is 1 step in x plus 2 in z, a total of 3, while
        // (0,-1) is 2.
        Assert.DoesNotContain("(1, -1)", save.nodeSectors.Keys);   // 3 sectors away: culled
        Assert.Contains("(0, -1)", save.nodeSectors.Keys);         // 2 away: kept
        Assert.Contains("(0, 0)", save.nodeSectors.Keys);
        // What the culled sector held is gone; only a wild pet may have wandered in across its border since.
        Assert.All(Manager.GetSectorFreeObjects(new Vector2i(1, -1)), o => Assert.IsType<BasicPet>(o));
        // No subscription the client holds may remain in the culled sector, except for a pet.
        Assert.DoesNotContain(ClientObjects.Values, s => WorldManager.SectorIndex(s.pos) == new Vector2i(1, -1) && !(Manager.GetWorldObject(s.objectID) is BasicPet));

        // The client's terrain meshes follow the player: its sector and the four beside it are
        // loaded, those left more than two sectors behind are unloaded.
        var tetra = GameRun.Find<TetraConstruct>();
        var loaded = Wiring.Get<List<Vector2i>>(Wiring.Get<AsyncSectorLoader>(tetra, "sectorLoader"), "loadedSectors");
        // Assert.Subset requires all five expected sectors to be among the loaded ones.
        Assert.Subset(loaded.ToHashSet(), new[] { new Vector2i(0, 1), new Vector2i(-1, 1), new Vector2i(1, 1), new Vector2i(0, 0), new Vector2i(0, 2) }.ToHashSet());
        Assert.DoesNotContain(new Vector2i(1, -1), loaded);
        // Every loaded sector lies within a radius of 2 of (0,1). For example, (0,-1) gives 0+4=4
        // and is allowed, while (1,-1) gives 1+4=5 and is not.
        Assert.All(loaded, v => Assert.True(v.x * v.x + (v.y - 1) * (v.y - 1) <= 4));
        // So does the biome art: 5x5 chunks of 50 units around it, each its biome's particles.
        var chunks = Wiring.Get<Dictionary<Unity.Mathematics.int2, GameObject>>(Wiring.Get<BiomeArtGenerator>(tetra, "biomeArtGenerator"), "loadedChunks");
        // A 5 by 5 grid gives 25 chunks.
        Assert.Equal(25, chunks.Count);
        Assert.All(chunks.Values, c => Assert.True(c.activeSelf && c.name.Contains("Particles")));
    }

    [Fact]
    public void EveryObjectSentToTheClientHasAViewerFromItsPrefabThatFollowsItAndGoesWithIt()
    {
        var run = Entered(new GameRun().NewWorld());
        var client = ClientObjects;
        ulong player = Controller.localPlayerSubscription.objectID;
        // The first entry of the controller's clients list is the local client.
        var local = Wiring.Get<System.Collections.IList>(Controller, "clients")[0];
        // Recomputed on each call, so it sees sectors sent since the last call.
        List<FreeObject> Sent() => Wiring.Get<HashSet<Vector2i>>(local, "sentSectors").SelectMany(s => Manager.GetSectorFreeObjects(s)).ToList();
        // Waits until the ids of everything sent match the client's subscriptions exactly.
        run.Until(() => Sent().Select(o => o.GetID()).ToHashSet().SetEquals(client.Keys), 60);
        var sent = Sent();
        Assert.Contains(sent, o => o.item == ItemDatabase.singleton.elevatorItem);
        Assert.Equal(sent.Select(o => o.GetID()).OrderBy(i => i), client.Keys.OrderBy(i => i));
        // The local player is skipped.
        foreach (FreeObject obj in sent.Where(o => o.GetID() != player))
        {
            ViewSubscription view = client[obj.GetID()];
            var viewer = view.representing.GetComponent<WorldObjectViewer>();
            Assert.Same(obj.item, viewer.item);
            // Unity names an instantiated prefab after its source, so the viewer's name begins
            // with the prefab's name.
            Assert.StartsWith(obj.item.prefab.name, view.representing.name);
            Assert.True((obj.GetPos() - view.pos).magnitude < 0.5f);   // pets may have taken a step since the last update
        }

        // Deposits show one of their prefab's looks, chosen by the object's id.
        var stone = client.Values.Select(v => v.representing.GetComponent<MeshGroupInstantiater>()).First(v => v != null);
        Assert.Contains(stone.target.sharedMesh, stone.options);
        var ore = client.Values.Select(v => v.representing.GetComponent<PrefabGroupInstantiator>()).First(v => v != null);
        // Unity names each instantiated child after its option with "(Clone)" appended, so a
        // matching child shows which option was built.
        Assert.Contains(ore.options, o => ore.transform.Cast<Transform>().Any(c => c.name == o.name + "(Clone)"));

        // Pets walk about on the server; their viewers' subscriptions follow.
        var pet = sent.OfType<BasicPet>().First();
        v3 before = pet.GetPos();
        // Gives the pet about 5 s at 60 frames per second to move more than 1 unit.
        run.Run("frames 300");
        Assert.True((before - pet.GetPos()).magnitude > 1f);
        Assert.True((pet.GetPos() - client[pet.GetID()].pos).magnitude < 0.5f);
        Assert.True(Vector3.Distance(pet.GetPos().vector3, client[pet.GetID()].representing.transform.position) < 0.5f);

        // A destroyed object's viewer goes.
        GameObject shown = client[pet.GetID()].representing;
        Manager.DestroyObject(pet.GetID());
        run.Run("frames 30");
        Assert.False(client.ContainsKey(pet.GetID()));
        // Unity's overloaded equality makes a destroyed GameObject compare equal to null.
        Assert.True(shown == null);
    }

    [Fact]
    public void APredictionIsClaimedByTheCreateCarryingItsKeyAndAnUnclaimedOneTimesOutAsDoesAnUnconfirmedDestroy()
    {
        var run = Entered(new GameRun().NewWorld());
        var tetra = GameRun.Find<TetraConstruct>();
        var requests = Wiring.Get<PlayerRequestDispatcher>(tetra, "requests");
        ulong player = Controller.localPlayerSubscription.objectID;
        Item box = ItemDatabase.singleton.boxItem;
        // A box spot on the ground at (20, -20), using the same height function as the terrain.
        var at = new Vector3(20f, TetraConstruct.HeightFuncSafe(new v3(20f, 0f, -20f)), -20f);

        // The returned key ties the local prediction to the create the server will send back.
        string key = requests.RequestBuild(player, box.type, at, 0f);
        var predicted = new GameObject("Predicted box");
        Controller.AddPrediction(predicted, key);
        var unclaimed = new GameObject("Never built");
        // No request carries "0-999", so this prediction can never be claimed.
        Controller.AddPrediction(unclaimed, "0-999");
        var unconfirmed = ClientObjects.Values.Select(s => s.representing == null ? null : s.representing.GetComponent<WorldObjectViewer>())
            .First(v => v != null && v.gameObject.activeSelf && v.objectID != player);
        Controller.RequestDestroyPrediction(unconfirmed);   // a destroy the server never confirms
        run.Run("frames 30");
        // The destroy hides the viewer at once, before the server answers.
        Assert.False(unconfirmed.gameObject.activeSelf);

        // Exactly one subscription must carry the prediction key. Its representing object is the
        // predicted GameObject itself, so the prediction was adopted instead of a new viewer being
        // built.
        ViewSubscription built = ClientObjects.Values.Single(s => s.TryGetObjectKey(WorldController.ClientPredictionIDKey, out string k) && k == key);
        Assert.Same(predicted, built.representing);
        // 30 frames plus 330 frames is 360 frames, or 6 s at 60 frames per second.
        run.Run("frames 330");   // past the 5 s timeout
        Assert.True(predicted != null);
        // The claimed prediction lost its timeout component, so it survived, while the unclaimed
        // one was destroyed and logged.
        Assert.Null(predicted.GetComponent<ClientPredictionTimeout>());
        Assert.True(unclaimed == null);
        Assert.True(run.Logged("Client prediction object 0-999 timed out"));
        // The total is now 660 frames, or 11 s, which passes the 10 s limit, so the hidden viewer
        // is shown again.
        run.Run("frames 300");   // past the destroy prediction's 10 s
        Assert.True(unconfirmed.gameObject.activeSelf);
    }

    // The rule world generation rests on: a sector's items come from the noise hash and its place.
    [Fact]
    public void TheSameHashGeneratesTheSameSectorAndAnotherHashAnother()
    {
        // Resets the engine and loads the item database without a GameRun, so generation runs on
        // its own.
        Engine.Reset();
        GameData.Reload();
        ItemDatabase.SetDatabase(GameData.LoadDatabase());
        List<PlayerSave.FreeObjectInfo> Generate(int[] hash, int x, int z)
        {
            // Each call hands Noise its own copy of the hash.
            Noise.SetHash((int[])hash.Clone());
            var info = new PlayerSave.SectorInfo
            {
                nodeRepresented = new Vector2i(x, z).ToString(), generativeSet = true,
                lowerBound = new Vector4i(x * 100, 0, z * 100, 0), upperBound = new Vector4i(x * 100 + 100, 0, z * 100 + 100, 0),
            };
            new TerrainGenerationManager().SetupTerrain(new TerrainGenerationManager.GenerationInfo
            {
                sector = info, useSector = true, terrainResolution = 50, genFunc = TetraConstruct.HeightFuncSafe,
            });
            // SetupTerrain fills the sector's generatedFree list.
            return info.generatedFree;
        }
        // Joins item, position and rotation into one string, so two lists compare by value.
        string Describe(List<PlayerSave.FreeObjectInfo> objs) => string.Join(";", objs.Select(o => o.item + "@" + o.pos + "/" + o.rot));

        int[] a = Noise.RegenerateHash(), b = Noise.RegenerateHash();
        var first = Generate(a, 1, 2);
        Assert.NotEmpty(first);
        Assert.All(first, o => Assert.True(o.pos.x >= 100 && o.pos.x <= 200 && o.pos.z >= 200 && o.pos.z <= 300));
        Assert.Equal(Describe(first), Describe(Generate(a, 1, 2)));
        Assert.NotEqual(Describe(first), Describe(Generate(b, 1, 2)));
        // Swapping the coordinates under the same hash must also change the result.
        Assert.NotEqual(Describe(first), Describe(Generate(a, 2, 1)));
        // Under hash a, sector (0,0) gets the elevator, as the home sector does in a new world.
        Assert.Contains(Generate(a, 0, 0), o => o.item == ItemDatabase.singleton.elevatorItem.type);
    }
}
