/*
 * Holds application-level state that lasts across scene loads. Zenject creates it with an
 * OptionsManager, and the static main property exposes it. Initialize reads command-line flags,
 * registers Steam lobby and P2P callbacks, and sets the localization language from Steam. The
 * nextSetup field decides what the next world becomes: TryJoinLobby sets Client and LobbyEntered
 * then loads the game scene, while StartLocal sets Server and loads the scene directly. When a
 * WorldController calls RequestSetup, it is stored and set up either as a client of the stored
 * lobby or as a server from the last save, and failures return to the title screen.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using I2.Loc;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zenject;
using Debug = UnityEngine.Debug;

//overall static controller for application state
public class Overlord : IInitializable, IDisposable, ITickable
{
    private enum NextSetup { Client,  Server, None };
    private static Overlord _singleton;
    public static Overlord main { get { return _singleton; } }
    /// <summary>
    /// Defaults to Server, so a controller that calls RequestSetup without a prior lobby join loads
    /// the last save.
    /// </summary>
    NextSetup nextSetup = NextSetup.Server;

    public CGameID industrialPettingID;
    OptionsManager manager;

    protected Callback<GameLobbyJoinRequested_t> m_GameLobbyJoinRequested;
    protected Callback<LobbyEnter_t> m_LobbyEntered;
    protected Callback<P2PSessionConnectFail_t> m_SessionFail;
    public PlayerSave save = null;
    public WorldController controller = null;
    /// <summary>
    /// Cleared when loading or setting up a save fails, so Dispose skips controller.Save();
    /// RequestSetup sets it back to true on each call.
    /// </summary>
    bool saveOnExit = true;
    public bool isCinematic { get; private set; }
    /// <summary>
    /// Stopped and reset on every Tick; nothing in this class starts it.
    /// </summary>
    public Stopwatch timingStopwatch;
    private CSteamID lobbyID;
    /// <summary>
    /// Passed to PlayerSave.LoadOrNew together with the "LastSave" option when a server world is
    /// set up.
    /// </summary>
    public static string newSaveTitle;
    [Inject]
    public Overlord(OptionsManager manager)
    {
        // The constructor sets the static instance, so main returns the most recently constructed
        // Overlord.
        _singleton = this;
        this.manager = manager;
    }
    
    public void Initialize()
    {
        // Only plain Log messages lose their stack traces; warnings and errors keep theirs.
        Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
        //this thread must be force initialized with cultureinfo for thread safe number formatting later
        PlayerSave.SetThreadSafeStatics();
        //setup crash analytics singleton, eh might as well
        UnityCrashAnalyticsTosser.Setup();
             
        var cmdArgs = Environment.GetCommandLineArgs();
        isCinematic = false;
        for (int i = 0; i < cmdArgs.Length; i++)
        {
            // Any argument that merely contains "cinematic" matches, so both "-cinematic" and
            // "--cinematic=1" turn the mode on.
            if (cmdArgs[i].Contains("cinematic"))
                isCinematic = true;
        }
        
        // Callbacks are registered only when Steam initialized; otherwise lobby invites and P2P
        // failures have no handler.
        if (SteamManager.Initialized)
        {
            m_GameLobbyJoinRequested = new Callback<GameLobbyJoinRequested_t>(GameLobbyJoinRequested);
            m_LobbyEntered = new Callback<LobbyEnter_t>(LobbyEntered);
            m_SessionFail = new Callback<P2PSessionConnectFail_t>(SessionFailed);

            industrialPettingID = new CGameID();
            industrialPettingID.m_GameID = 676510;
        }

        timingStopwatch = new Stopwatch();
        Debug.Log("[OVERLORD] Starting Overlord");

        ThreadPool.GetMaxThreads(out var workerThreads, out var asynchIOThreads);
        Debug.Log("Instancing supported: " + SystemInfo.supportsInstancing);
        Debug.Log($"[THREADING] Max threadpool size: {workerThreads}");
        Time.timeScale = 1;
        if (SteamManager.Initialized)
        {
            for (int i = 0; i < cmdArgs.Length; i++) {
                // The lobby id must be the next argument. For example, "connect_lobby 12345"
                // parses 12345 and joins that lobby, while a missing or non-numeric next argument
                // is skipped. Every matching pair triggers its own join.
                if (cmdArgs[i].Contains("connect_lobby") && i + 1 < cmdArgs.Length && ulong.TryParse(cmdArgs[i+1], NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong lobbyId))
                {
                    TryJoinLobby(new CSteamID(lobbyId));
                }
            }

            string steamLanguageCode = SteamApps.GetCurrentGameLanguage();
            // Steam's language name is mapped to a localization code, and both are passed to the
            // localization manager.
            string lCode = LocalizationManager.GetLanguageCode(steamLanguageCode);
            Console.WriteLine("[OVERLORD] Setting language: "+lCode+":\t"+steamLanguageCode);
            LocalizationManager.SetLanguageAndCode(steamLanguageCode, lCode, true, false);
        }
    }

    public void Dispose()
    {
        Debug.Log("[OVERLORD] Shutting down overlord");
        // Saves only when a controller exists and saveOnExit is still true, then disconnects it.
        if(controller != null)
        {
            if (saveOnExit)
                controller.Save();

            controller.Disconnect();
        }
    }

    public void Tick()
    {
        timingStopwatch.Stop();
        timingStopwatch.Reset();
        
        // Re-applies the thread culture statics on every tick, the same call Initialize makes at
        // startup.
        PlayerSave.SetThreadSafeStatics();
        UnityCrashAnalyticsTosser.BuildTossers();
    }
    private void GameLobbyJoinRequested(GameLobbyJoinRequested_t pCallback)
    {
        // An accepted lobby invite takes the same path as a command-line join.
        TryJoinLobby(pCallback.m_steamIDLobby);
    }

    private void LobbyEntered(LobbyEnter_t pCallback)
    {
        Console.WriteLine("[NETWORKING] Connected to lobby as client "+pCallback.m_ulSteamIDLobby);
        // Acts only after TryJoinLobby has set Client; while nextSetup is Server, the entry is
        // logged and otherwise ignored.
        if (nextSetup == NextSetup.Client)
        {
            // Kept so RequestSetup can pass it to SetupClient once a controller in the loaded
            // scene calls in.
            lobbyID = (CSteamID)pCallback.m_ulSteamIDLobby;
            if(controller != null )
                controller.Disconnect();

            SceneManager.LoadScene("AutomationGame");
        }
    }

    private void SessionFailed(P2PSessionConnectFail_t pCallback)
    {
        // A host ignores P2P connect failures. Only a client, or the state with no controller, is
        // sent to the title screen with the CouldNotConnect error key.
        if (controller != null && controller.isServer)
            return;
        UnityEngine.Debug.Log("[NETWORKING] P2P Session connect failed "+pCallback.m_steamIDRemote);
        if (controller != null)
            controller.Disconnect();

        MainMenu.errorString = "Errors/CouldNotConnect";
        SceneManager.LoadScene("TitleScreen", LoadSceneMode.Single);
    }
    
    public void TryJoinLobby(CSteamID lobby)
    {
        // The current world is saved before leaving it; it is disconnected later, in LobbyEntered.
        if (controller != null)
            controller.Save();
        // The join is reported later through the LobbyEnter_t callback, which checks the nextSetup
        // value set just below.
        SteamMatchmaking.JoinLobby(lobby);
        nextSetup = NextSetup.Client;
        Console.WriteLine("[NETWORKING] Joining lobby "+lobby);
    }

    public void StartLocal()
    {
        Debug.Log("[OVERLORD] Starting Local Game");
        // Overrides any pending Client choice, so the loaded scene sets up a server.
        nextSetup = NextSetup.Server;
        if (controller != null)
            controller.Disconnect();

        SceneManager.LoadScene("AutomationGame", LoadSceneMode.Single);
    }

    public bool isInGame { get { return controller != null; } }

    public void RequestSetup(WorldController caller)
    {
        // The caller is stored as the current controller even if the setup below then fails.
        controller = caller;
        saveOnExit = true;
        switch (nextSetup)
        {
            case NextSetup.Client:
                controller.SetupClient(lobbyID);
                break;
                
            case NextSetup.Server:
                string lastSave = manager.GetString("LastSave");
                try
                {
                    // A thrown load error and a null result (below) both lead to the CorruptSave
                    // error and a return to the menu.
                    save = PlayerSave.LoadOrNew(lastSave, newSaveTitle);
                }
                catch (Exception e)
                {
                    Debug.Log(e.Message+"\n"+e.StackTrace);
                    Debug.Log("[OVERLORD] Corrupted save "+lastSave+", kicking back to menu");
                    MainMenu.errorString = "Errors/CorruptSave";
                    saveOnExit = false;
                    SceneManager.LoadScene("TitleScreen", LoadSceneMode.Single);
                    break;
                }

                if (save == null)
                {
                    Debug.Log("Corrupted save "+lastSave+", kicking back to menu");
                    MainMenu.errorString = "Errors/CorruptSave";
                    saveOnExit = false;
                    SceneManager.LoadScene("TitleScreen", LoadSceneMode.Single);
                    break;
                }

                try
                {
                    // Unlike load failures, exceptions during server setup are also logged as
                    // exceptions and handed to the crash tosser.
                    controller.SetupServer(save, lastSave);
                }
                catch (Exception e)
                {
                    Debug.Log(e.Message+"\n"+e.StackTrace);
                    
                    Debug.Log("[OVERLORD] Corrupted save "+lastSave+", kicking back to menu");
                    Debug.LogException(e);
                    UnityCrashAnalyticsTosser.AddToss(e);
                    saveOnExit = false;
                    MainMenu.errorString = "Errors/CorruptSave";
                    SceneManager.LoadScene("TitleScreen", LoadSceneMode.Single);
                }
                break;
        }
    }

    public void EndClient()
    {
        // Disconnects without saving, unlike QuitToMenu.
        Debug.Log("[NETWORKING] Server requested disconnect");
        if(controller != null)
            controller.Disconnect();
        MainMenu.errorString = "Errors/ServerShutdown";
        SceneManager.LoadScene("TitleScreen", LoadSceneMode.Single);
    }

    public void Save()
    {
        // Requires a controller, so it is only meaningful while isInGame is true.
        controller.Save();
    }

    public void QuitToMenu()
    {
        Save();
        if (controller != null)
            controller.Disconnect();
        // Clearing the controller makes isInGame false and keeps Dispose from saving again.
        controller = null;
        Debug.Log("[OVERLORD] Manual quit to title screen");
        SceneManager.LoadScene("TitleScreen", LoadSceneMode.Single);
    }
}
