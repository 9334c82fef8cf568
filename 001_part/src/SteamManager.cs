using System;
using Steamworks;
using UnityEngine;
using Zenject;

/// <summary>
/// Starts the Steam API when its context initializes (execution order -100, before
/// Overlord), pumps Steam's callbacks every frame and shuts Steam down on dispose. Everything else
/// reads Initialized before calling Steam and takes its offline path when it is false.
/// </summary>
public class SteamManager : IInitializable, ITickable, IDisposable
{
    public static bool Initialized { get; private set; }

    public void Initialize()
    {
        // Init fails when no Steam client is running; the game then plays offline (saves as files,
        // player name "local").
        Initialized = SteamAPI.Init();
        if (Initialized)
            Debug.Log("[STEAM] Steam API initialized as " + SteamUser.GetSteamID());
        else
            Debug.Log("[STEAM] Steam API not initialized, running offline");
    }

    /// <summary>
    /// Callbacks (lobby created, lobby entered, P2P session requests...) are only raised here, on
    /// the main thread.
    /// </summary>
    public void Tick()
    {
        if (Initialized)
            SteamAPI.RunCallbacks();
    }

    public void Dispose()
    {
        if (!Initialized)
            return;
        Debug.Log("[STEAM] Shutting down Steam API");
        Initialized = false;
        SteamAPI.Shutdown();
    }
}
