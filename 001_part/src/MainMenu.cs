/*
 * Runs the main menu as a state machine. Start registers setup, update and cleanup delegates for
 * each State, SwitchState runs the old state's cleanup and then the new one's setup, and Update
 * runs the current state's update every frame. Screens cover the title, top level, save list, save
 * details, new save, delete confirmation, options, an error popup and a browser of Steam friends'
 * lobbies. A worker thread reads save headers from Steam remote storage or local *.save files, and
 * a coroutine turns them into buttons. Picking or creating a save stores its name as LastSave and
 * starts a fade that ends in Overlord.main.StartLocal.
 */
using I2.Loc;
using MothershipMaker.UItilities;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valve.VR;
using Zenject;

public class MainMenu : MonoBehaviour
{
    /// <summary>
    /// Implemented by components on the lobby row prefab; LobbyBrowserSetup hands each such
    /// component under a new row that row's lobby ID.
    /// </summary>
    public interface ILobbyViewer
    {
        void SetLobby(CSteamID lobbyID);
    }

    /// <summary>
    /// Same pattern for the row's friend: each implementer under a row receives the friend who is
    /// in that row's lobby.
    /// </summary>
    public interface ISteamFriendViewer
    {
        void SetFriend(CSteamID friend);
    }

    public GameObject loadingParent;

    /// <summary>
    /// Headers in order that the user has them assigned to indices
    /// </summary>
    List<PlayerSave.Header> loadedHeaders;

    IControlSystem controlSystem;
    OptionsManager optionsManager;

    #region Update/Setup/Cleanup
    /// <summary>
    /// Start fills these with an entry for every State except NumMainMenuStates. SwitchState and
    /// Update index them directly, so Start must have run and the state must be registered.
    /// </summary>
    Dictionary<State, Action> setup;
    Dictionary<State, Action> cleanup;
    Dictionary<State, Action> update;

    #endregion
    #region Main Menu State

    public enum State
    {
        AnyKey,
        TopLevel,
        ShowSaves,
        NewSave,
        OldSave,
        ActuallyDelete,
        Options,
        ErrorPopup,
        LobbyBrowser,
        NumMainMenuStates
    }

    /// <summary>
    /// Before the first switch this holds the enum default, AnyKey. Start's first SwitchState
    /// therefore runs AnyKeyCleanup, which hides the title screen Start just showed, before the
    /// chosen state's setup runs.
    /// </summary>
    public State currentState { get; private set; }

    /// <summary>
    /// Cleanup always runs before setup, so the outgoing screen is hidden before the incoming one
    /// shows itself and claims first selection; switching to the current state rebuilds it.
    /// </summary>
    public void SwitchState(State state)
    {
        cleanup[currentState]();
        currentState = state;
        setup[currentState]();
    }

    /// <summary>
    /// Cached once in Start and read only by GetFiles; ActuallyDelete and LobbyBrowserSetup check
    /// SteamManager.Initialized again when they run.
    /// </summary>
    bool useSteam;
    #endregion
    #region Options

    [Header("Options")]
    public OptionWindow optionWindow;
    public GameObject firstOptionButtonSelected;

    #endregion
    #region Actually Delete

    [Header("ActuallyDeleteScreen")]
    public GameObject actuallyDeleteScreen;
    public GameObject actuallyDeleteBackButton;

    #endregion
    #region Error Popup

    [Header("Error Popup")]
    public TextMeshProUGUI errorText;
    public GameObject errorBox;
    public GameObject errorQuitButton;
    /// <summary>
    /// Save this error string to drawn when the error screen is populated
    /// </summary>
    public static string errorString;

    #endregion
    #region Lobby Browser

    [Header("Lobby Browser")]
    public GameObject lobbyUIParent;

    public GameObject lobbyBackButton;

    public Transform lobbyList;

    public GameObject lobbyButtonPrefab;

    public GameObject noFriendsView;

    /// <summary>
    /// Row objects from the last lobby scan; each scan destroys them and instantiates fresh ones.
    /// </summary>
    List<GameObject> lobbyUIs = new List<GameObject>();

    /// <summary>
    /// Parallel to lobbyFriends: entry i of both lists belongs to the same row, holding a lobby and
    /// the friend found in it.
    /// </summary>
    List<CSteamID> lobbies = new List<CSteamID>();
    List<CSteamID> lobbyFriends = new List<CSteamID>();

    /// <summary>
    /// Time.time of the last completed lobby scan; LobbyBrowserUpdate rescans once more than 2
    /// seconds have passed.
    /// </summary>
    float lastLobbyUpdate;

    #endregion
    #region Old Ui
    [Header("Old Save Screen")]
    public GameObject oldSaveScreen;
    public TextMeshProUGUI saveName;
    public TextMeshProUGUI playTime;
    public Button loadSaveButton;
    /// <summary>
    /// Which index are we editing in the data lists
    /// </summary>
    int currentIndex = 0;

    #endregion
    #region New Ui
    [Header("NewSave Screen")]
    public GameObject newSaveScreen;
    public Selectable newSaveTitle;

    /// <summary>
    /// Nothing in this class assigns it; LoadNew copies its value into Overlord.newSaveTitle.
    /// </summary>
    public string newSaveName { get; set; }

    #endregion
    #region Save Chooser

    [Header("ShowSaves Screen")]
    public GameObject showSavesScreen;

    public Transform saveParent;

    public GameObject oldSavePrefab;

    public GameObject newSavePrefab;

    public ScrollRect saveScrollView;

    /// <summary>
    /// Handle to the running ShowSavesAsync, kept so ShowSavesCleanup can stop it partway.
    /// </summary>
    Coroutine loadingCoroutine;

    /// <summary>
    /// Worker running LoadSaveHeaders; it is joined before being replaced or dropped.
    /// </summary>
    Thread loadingThread;
    /// <summary>
    /// The worker writes this as its last step, and ShowSavesAsync polls it each frame to learn
    /// that loadedHeaders is complete.
    /// </summary>
    bool loadingSaveHeadersFinished;
    /// <summary>
    /// True from the start of ShowSavesAsync until its buttons are built, and cleared again by
    /// ShowSavesCleanup.
    /// </summary>
    bool loadingSaveHeaders;

    /// <summary>
    /// ShowSavesAsync sets this to Application.persistentDataPath on the main thread before the
    /// worker starts; GetFiles reads it and LoadSaveHeaders locks on this string object.
    /// </summary>
    string datapath = "";

    #endregion
    #region AnyKey

    [Header("AnyKey")]
    public GameObject anyKeyParent;

    #endregion
    #region TopLevel

    [Header("TopLevel")]
    public GameObject topLevelParent;

    public GameObject playButton;

    public TextMeshProUGUI changelog;
    
    public GameObject prevNoteButton;
    public GameObject nextNoteButton;

    /// <summary>
    /// Index into ItemDatabase.singleton.changelogs, kept within 0..Count-1 by NextNote and
    /// PrevNote; it starts at the first entry.
    /// </summary>
    int currentPatchNotes;

    #endregion
    #region Loading animation
    /// <summary>
    /// Loading evaluates this with elapsed seconds, not with the 0..1 fraction, so its keys are in
    /// seconds.
    /// </summary>
    public AnimationCurve fadeCurve;
    public float loadingFadeTime;

    public AudioSource musicPlayer;

    /// <summary>
    /// Zenject injection; Start and Update both use these services, so it must have run before
    /// them.
    /// </summary>
    [Inject]
    public void Setup(OptionsManager optionsManager, IControlSystem controlSystem)
    {
        this.controlSystem = controlSystem;
        this.optionsManager = optionsManager;
    }

    private void Start()
    {
        setup = new Dictionary<State, Action>();
        cleanup = new Dictionary<State, Action>();
        update = new Dictionary<State, Action>();

        // Delegate setup
        setup[State.AnyKey] = AnyKeySetup;
        update[State.AnyKey] = AnyKeyUpdate;
        cleanup[State.AnyKey] = AnyKeyCleanup;
        setup[State.TopLevel] = TopLevelSetup;
        update[State.TopLevel] = TopLevelUpdate;
        cleanup[State.TopLevel] = TopLevelCleanup;

        // Save start screens
        setup[State.ShowSaves] = ShowSavesSetup;
        update[State.ShowSaves] = ShowSavesUpdate;
        cleanup[State.ShowSaves] = ShowSavesCleanup;
        setup[State.NewSave] = NewSaveSetup;
        update[State.NewSave] = NewSaveUpdate;
        cleanup[State.NewSave] = NewSaveCleanup;
        setup[State.OldSave] = OldSaveSetup;
        update[State.OldSave] = OldSaveUpdate;
        cleanup[State.OldSave] = OldSaveCleanup;

        // Delete screens
        setup[State.ActuallyDelete] = ActuallyDeleteSetup;
        update[State.ActuallyDelete] = ActuallyDeleteUpdate;
        cleanup[State.ActuallyDelete] = ActuallyDeleteCleanup;

        setup[State.LobbyBrowser] = LobbyBrowserSetup;
        update[State.LobbyBrowser] = LobbyBrowserUpdate;
        cleanup[State.LobbyBrowser] = LobbyBrowserCleanup;

        // Error popup section
        setup[State.ErrorPopup] = ErrorPopupSetup;
        update[State.ErrorPopup] = ErrorPopupUpdate;
        cleanup[State.ErrorPopup] = ErrorPopupCleanup;

        // Options
        setup[State.Options] = OptionsSetup;
        update[State.Options] = OptionsUpdate;
        cleanup[State.Options] = OptionsCleanup;

        // Default title screen
        Time.timeScale = 1;
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;

        anyKeyParent.SetActive(true);
        showSavesScreen.SetActive(false);
        newSaveScreen.SetActive(false);
        topLevelParent.SetActive(false);
        oldSaveScreen.SetActive(false);
        loadingParent.gameObject.SetActive(false);

        actuallyDeleteScreen.SetActive(false);

        optionWindow.gameObject.SetActive(false);

        errorBox.SetActive(false);

        lobbyUIParent.SetActive(false);

        // Trust we're set up right
        EventSystemManualSelectionOverride.globalEnable = true;

        // Reapplies the stored volume levels as the menu opens.
        optionsManager.ApplySetting("MasterVolume");
        optionsManager.ApplySetting("MusicVolume");
        optionsManager.ApplySetting("FXVolume");

        // Cache
        useSteam = SteamManager.Initialized;

        // A non-null errorString opens the error popup instead of the title; ErrorPopupSetup then
        // clears it, so the next menu load starts normally.
        if (errorString != null)
        {
            SwitchState(State.ErrorPopup);
        }
        else
        {
            SwitchState(State.AnyKey);
        }
    }

    void OptionsSetup()
    {
        optionWindow.gameObject.SetActive(true);
        EventSystemManualSelectionOverride.SetFirstSelection(firstOptionButtonSelected, true);
    }

    void OptionsCleanup()
    {
        optionWindow.gameObject.SetActive(false);
    }

    void OptionsUpdate()
    {
    }

    public void ShowOptions()
    {
        SwitchState(State.Options);
    }

    void ActuallyDeleteSetup()
    {
        actuallyDeleteScreen.SetActive(true);

        SetFirstSelection(actuallyDeleteBackButton);
    }

    void ActuallyDeleteCleanup()
    {
        actuallyDeleteScreen.SetActive(false);
    }


    void ActuallyDeleteUpdate()
    {

    }

    public void ShowDeleteConfirmation()
    {
        SwitchState(State.ActuallyDelete);
    }

    /// <summary>
    /// Deletes the save last opened by ShowSave, the one at currentIndex, then returns to the save
    /// list, whose setup reads the headers from storage again.
    /// </summary>
    public void ActuallyDelete()
    {
        // The chosen row's header names the file to delete, with Steam as without.
        PlayerSave.Header header = loadedHeaders[currentIndex];
        if (SteamManager.Initialized)
        {
            SteamRemoteStorage.FileDelete(header.saveName + ".save");
        }
        else
        {
            File.Delete(Path.Combine(datapath, header.saveName + ".save"));
        }
        ShowSaves();
    }

    public void ErrorPopupSetup()
    {
        // errorString is used as a localization term and is translated here before being cleared.
        errorText.text = LocalizationManager.GetTranslation(errorString);
        errorString = null;
        errorBox.SetActive(true);
        SetFirstSelection(errorQuitButton);
    }

    public void ErrorPopupCleanup()
    {
        errorBox.SetActive(false);
    }

    public void ErrorPopupUpdate()
    {

    }

    public void ShowLobbyBrowser()
    {
        SwitchState(State.LobbyBrowser);
    }

    /// <summary>
    /// Scans immediate Steam friends and keeps each one whose running game matches
    /// Overlord.main.industrialPettingID and who is in a valid lobby. It then replaces the old rows
    /// with one row per lobby. Without Steam it only shows the panel and returns, leaving the rows,
    /// the selection and lastLobbyUpdate as they were.
    /// </summary>
    public void LobbyBrowserSetup()
    {
        lobbyUIParent.SetActive(true);

        if (!SteamManager.Initialized)
        {
            return;
        }

        lobbies.Clear();
        lobbyFriends.Clear();

        int numFriends = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
        for (int i = 0; i < numFriends; ++i)
        {
            CSteamID friend = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
            if (SteamFriends.GetFriendGamePlayed(friend, out FriendGameInfo_t info))
            {
                if (info.m_gameID == Overlord.main.industrialPettingID
                    && info.m_steamIDLobby.IsValid())
                {
                    lobbies.Add(info.m_steamIDLobby);
                    lobbyFriends.Add(friend);
                }
            }
        }


        for (int i = 0; i < lobbyUIs.Count; i++)
        {
            Destroy(lobbyUIs[i]);
        }
        lobbyUIs.Clear();

        for (int i = 0; i < lobbies.Count; i++)
        {
            var UIInstance = Instantiate(lobbyButtonPrefab, lobbyList);
            lobbyUIs.Add(UIInstance);
            // A row may hold several viewers: every lobby viewer gets the lobby, and every friend
            // viewer gets the friend at the same index.
            var ILobbyViewers = UIInstance.GetComponentsInChildren<ILobbyViewer>();
            foreach (var obj in ILobbyViewers)
            {
                obj.SetLobby(lobbies[i]);
            }
            var iSteamFriendView = UIInstance.GetComponentsInChildren<ISteamFriendViewer>();
            foreach (var obj in iSteamFriendView)
            {
                obj.SetFriend(lobbyFriends[i]);
            }
        }

        // Focus goes to the first row when any lobby was found; otherwise it goes to the back
        // button and the empty notice is shown.
        if (lobbies.Count > 0)
        {
            SetFirstSelection(lobbyUIs[0]);
            noFriendsView.SetActive(false);
        }
        else
        {
            SetFirstSelection(lobbyBackButton);
            noFriendsView.SetActive(true);
        }
        lastLobbyUpdate = Time.time;
    }

    public void LobbyBrowserCleanup()
    {
        lobbyUIParent.SetActive(false);
    }

    public void LobbyBrowserUpdate()
    {
        // Example: a scan at 10.0 s is repeated on the first frame after 12.0 s, which rebuilds
        // all rows and resets focus. Without Steam, lastLobbyUpdate never advances, so once past 2
        // seconds setup runs every frame and returns early.
        if (Time.time - lastLobbyUpdate > 2)
        {
            LobbyBrowserSetup();
        }
    }

    void OldSaveSetup()
    {
        oldSaveScreen.SetActive(true);
        SetFirstSelection(loadSaveButton.gameObject);
    }

    void OldSaveCleanup()
    {
        oldSaveScreen.SetActive(false);
    }

    void OldSaveUpdate()
    {

    }

    /// <summary>
    /// Reopens the details of the save at currentIndex.
    /// </summary>
    public void ShowLastSave()
    {
        ShowSave(currentIndex);
    }

    /// <summary>
    /// Called from button: Expand save display for this save
    /// </summary>
    /// <param name="headerIndex"></param>
    public void ShowSave(int headerIndex)
    {
        PlayerSave.Header header = loadedHeaders[headerIndex];

        saveName.text = header.visibleSaveName;

        // Drops the previous save's listener so the load button loads only the save now shown.
        loadSaveButton.onClick.RemoveAllListeners();

        loadSaveButton.onClick.AddListener(() =>
        {
            Load(headerIndex);
        });

        currentIndex = headerIndex;

        TimeSpan t = TimeSpan.FromSeconds(header.timePlayed);

        // Days are folded into hours: 90061 seconds is 1 day, 1 h, 1 min and 1 s, and shows as
        // 25:01:01.
        int totalHours = t.Days * 24 + t.Hours;

        string answer = string.Format("{0:d}:{1:d2}:{2:d2}",
                        totalHours, t.Minutes, t.Seconds);

        playTime.text = answer;

        SwitchState(State.OldSave);
    }

    public void Load(int headerIndex, bool newSave = false)
    {
        // Records the chosen save as LastSave and writes the options out before the fade;
        // Overlord.main.StartLocal runs only when the fade ends.
        optionsManager.SetString("LastSave", loadedHeaders[headerIndex].saveName);
        optionsManager.Save();

        Debug.Log("Loading save: " + loadedHeaders[headerIndex].saveName);
        StartCoroutine(Loading());
    }

    void NewSaveSetup()
    {
        SetFirstSelection(newSaveTitle.gameObject);
        newSaveScreen.SetActive(true);
    }

    void NewSaveCleanup()
    {
        newSaveScreen.SetActive(false);
    }

    void NewSaveUpdate()
    {

    }

    /// <summary>
    /// Finds the lowest unused name of the form save plus a number: with save0 and save2 present it
    /// picks save1. Names come from GetFiles with path and extension stripped. Without Steam that
    /// listing uses datapath, which ShowSavesAsync fills.
    /// </summary>
    public void LoadNew()
    {
        string[] files = GetFiles();
        for (int i = 0; i < files.Length; i++)
        {
            files[i] = Path.GetFileNameWithoutExtension(files[i]);
        }

        int saveIndex = 0;
        while (files.Contains("save" + saveIndex))
        {
            saveIndex++;
        }

        Overlord.newSaveTitle = newSaveName;

        optionsManager.SetString("LastSave", "save" + saveIndex);
        optionsManager.Save();

        StartCoroutine(Loading());
    }

    void ShowSavesSetup()
    {
        showSavesScreen.SetActive(true);
        if (!loadingSaveHeaders)
        {
            loadingCoroutine = StartCoroutine(ShowSavesAsync());
        }
    }

    void ShowSavesCleanup()
    {
        // Stops the build coroutine, then blocks the main thread until any running header read
        // ends; clearing both flags makes the next visit start a new load.
        if (loadingCoroutine != null)
            StopCoroutine(loadingCoroutine);
        if (loadingThread != null)
        {
            loadingThread.Join(); // .NET has no Thread.Abort (Mono did): wait for the header read instead
            loadingThread = null;
        }

        showSavesScreen.SetActive(false);
        loadingSaveHeaders = false;
        loadingSaveHeadersFinished = false;
    }

    void ShowSavesUpdate()
    {

    }

    public void ShowSaves()
    {
        SwitchState(State.ShowSaves);
    }

    /// <summary>
    /// Called to load the save data and populate the load screens
    /// </summary>
    /// <returns>enum</returns>
    public IEnumerator ShowSavesAsync()
    {
        loadingSaveHeaders = true;
        loadingSaveHeadersFinished = false;

        // Cache static stuff
        PlayerSave.SetThreadSafeStatics();

        // Clear 
        UIHelper.ClearTransform(saveParent);

        OptionsSave.ManualLoad();

        datapath = Application.persistentDataPath;

        // Any leftover worker is joined first, so two threads never fill loadedHeaders at once.
        if (loadingThread != null)
        {
            loadingThread.Join(); // .NET has no Thread.Abort (Mono did): wait for the header read instead
        }

        loadingThread = new Thread(LoadSaveHeaders);
        loadingThread.Start();

        // Waits frame by frame for the worker's finish flag.
        while (loadingSaveHeadersFinished == false)
        {
            yield return new WaitForEndOfFrame();
        }

        // The finish flag is already set, so this join ends promptly; clearing the field leaves
        // cleanup nothing to wait for.
        loadingThread.Join();
        loadingThread = null;

        for (int i = 0; i < loadedHeaders.Count; i++)
        {
            GameObject newSaveButton = Instantiate(oldSavePrefab, saveParent, false);
            TimeSpan t = TimeSpan.FromSeconds(loadedHeaders[i].timePlayed);

            int totalHours = t.Days * 24 + t.Hours;

            string answer = string.Format("{0:d}:{1:d2}:{2:d2}",
                totalHours, t.Minutes, t.Seconds);

            var refHolder = newSaveButton.GetComponent<TMProReferenceHolder>();

            refHolder.texts[0].text = loadedHeaders[i].visibleSaveName;
            refHolder.texts[1].text = answer;

            // LoadAction copies i into its own parameter, so each button opens its own index; a
            // lambda capturing the for-loop variable directly would see only its final value.
            newSaveButton.GetComponent<Button>().onClick.AddListener(LoadAction(i));
            newSaveButton.GetOrNewComponent<KeepInScrollView>().target = saveScrollView;

            // Yields after each row, so the list fills one button per frame.
            yield return new WaitForEndOfFrame();
        }

        // The new-save button always comes after all the save buttons.
        var newSave = Instantiate(newSavePrefab, saveParent, false);

        newSave.GetOrNewComponent<KeepInScrollView>().target = saveScrollView;

        newSave.GetComponent<Button>().onClick.AddListener(() =>
        {
            SwitchState(State.NewSave);
        });

        loadingSaveHeaders = false;

        SetFirstSelection(saveParent.GetChild(0).gameObject);
    }



    /// <summary>
    /// Runs on the worker thread. Each listed file gets its header read, and files whose header
    /// comes back null are skipped. The header whose name equals the LastSave option is inserted at
    /// index 0 so it is listed first, while the rest keep GetFiles order. Each run assigns a new
    /// list, so ShowSave indices refer to the latest load.
    /// </summary>
    void LoadSaveHeaders()
    {
        loadingSaveHeadersFinished = false;


        lock (datapath)
        {
            string[] files = GetFiles();

            loadedHeaders = new List<PlayerSave.Header>();

            for (int i = 0; i < files.Length; i++)
            {
                string saveName = Path.GetFileNameWithoutExtension(files[i]);
                PlayerSave.Header header = PlayerSave.LoadHeader(files[i], saveName);
                if (header != null)
                {
                    lock (optionsManager)
                    {
                        if (saveName.Equals(optionsManager.GetString("LastSave")))
                        {
                            loadedHeaders.Insert(0, header);
                        }
                        else
                        {
                            loadedHeaders.Add(header);
                        }
                    }
                }
            }
        }


        // Set only after loadedHeaders is complete, because the coroutine starts reading the list
        // as soon as it sees this.
        loadingSaveHeadersFinished = true;
    }

    void AnyKeySetup()
    {
        anyKeyParent.SetActive(true);
    }

    void AnyKeyUpdate()
    {
        // A control-system button advances to the top level, and with VR on so does the SteamVR
        // InteractUI action; if both fire in one frame the top level is set up twice.
        if (controlSystem.AnyButtonDown())
        {
            SwitchState(State.TopLevel);
        }
        if (GlobalVREnabler.enabled && SteamVR_Actions.default_InteractUI.GetState(SteamVR_Input_Sources.Any))
        {
            SwitchState(State.TopLevel);
        }
    }

    void AnyKeyCleanup()
    {
        anyKeyParent.SetActive(false);
    }

    public void ShowTitle()
    {
        SwitchState(State.AnyKey);
    }

    public void ShowTopLevel()
    {
        SwitchState(State.TopLevel);
    }

    public void NextNote()
    {
        currentPatchNotes++;
        // Clamps at the last entry: with 3 changelogs the index stops at 2.
        currentPatchNotes = Mathf.Min(currentPatchNotes, ItemDatabase.singleton.changelogs.Count - 1);
        UpdatePatchNotes();
    }

    public void PrevNote()
    {
        currentPatchNotes--;
        currentPatchNotes = Mathf.Max(currentPatchNotes, 0);
        UpdatePatchNotes();
    }

    /// <summary>
    /// Shows the current changelog and shows each arrow only when an entry exists in that
    /// direction. The fallback focus is the next arrow, else the previous one, else playButton. It
    /// is applied only when nothing is selected or the selection is inactive, for example an arrow
    /// just hidden at either end.
    /// </summary>
    void UpdatePatchNotes()
    {
        changelog.text = ItemDatabase.singleton.changelogs[currentPatchNotes];

        GameObject selectable = playButton;

        // Button selection
        prevNoteButton.SetActive(currentPatchNotes > 0);
        if (prevNoteButton.activeSelf)
        {
            selectable = prevNoteButton;
        }

        nextNoteButton.SetActive(currentPatchNotes < ItemDatabase.singleton.changelogs.Count - 1);
        if (nextNoteButton.activeSelf)
        {
            selectable = nextNoteButton;
        }

        if(EventSystem.current.currentSelectedGameObject == null 
            || !EventSystem.current.currentSelectedGameObject.activeSelf)
        {
            EventSystem.current.SetSelectedGameObject(selectable);
        }
    }

    void TopLevelSetup()
    {
        topLevelParent.SetActive(true);

        UpdatePatchNotes();

        // Runs after UpdatePatchNotes, so the play button becomes the first selection whenever the
        // top level opens.
        SetFirstSelection(playButton);
    }


    void TopLevelUpdate()
    {

    }

    void TopLevelCleanup()
    {
        topLevelParent.SetActive(false);
    }

    public void SwitchToTopLevel()
    {
        SwitchState(State.TopLevel);
    }

    public void Quit()
    {
        Application.Quit();
    }

    #endregion

    private void Update()
    {
        // The state's delegate may switch state itself; the Menu action set is selected again
        // every frame after it runs.
        update[currentState]();
        controlSystem.SetActionSet(ActionSet.Menu);
    }

    UnityAction LoadAction(int headerIndex)
    {
        return new UnityAction(() =>
        {
            ShowSave(headerIndex);
        });
    }

    /// <summary>
    /// With Steam, lists every remote storage file name, whatever its extension; without it, lists
    /// only *.save files in datapath, as full paths. Callers strip the path and extension.
    /// </summary>
    string[] GetFiles()
    {
        if (useSteam)
        {
            int numFiles = SteamRemoteStorage.GetFileCount();
            string[] steamFiles = new string[numFiles];
            for (int i = 0; i < numFiles; i++)
            {
                steamFiles[i] = SteamRemoteStorage.GetFileNameAndSize(i, out int size);
            }
            return steamFiles;
        }
        else
        {
            return Directory.GetFiles(datapath, "*.save");
        }
    }

    /// <summary>
    /// Debug function for triggering animations
    /// </summary>
    /// <param name="delay"></param>
    /// <param name="animator"></param>
    /// <returns></returns>
    IEnumerator DelayedTrigger(float delay, Animator animator)
    {
        animator.SetTrigger("Reset");
        yield return new WaitForSeconds(delay);
        animator.SetTrigger("Poof");
        yield return null;
    }

    /// <summary>
    /// Fades the loading overlay in and the music out, then starts the local game. Example: with
    /// loadingFadeTime 2, at 1 s t is 0.5 and the volume is 0.5. The loop stops once t exceeds 1,
    /// alpha is then forced to 1, and Overlord.main.StartLocal runs after one more frame.
    /// </summary>
    IEnumerator Loading()
    {
        Debug.Log("[MENU] Loading screen started");
        float startTime = Time.time;

        SetLoadingAlpha(0);
        loadingParent.gameObject.SetActive(true);

        float t = (Time.time - startTime) / loadingFadeTime;
        while (t <= 1)
        {
            SetLoadingAlpha(fadeCurve.Evaluate(Time.time - startTime));
            t = (Time.time - startTime) / loadingFadeTime;

            musicPlayer.volume = 1 - t;

            yield return new WaitForEndOfFrame();
        }

        SetLoadingAlpha(1);
        yield return new WaitForEndOfFrame();

        Debug.Log("[MENU] Loading screen over, start overlord");
        Overlord.main.StartLocal();

        yield return null;
    }

    /// <summary>
    /// Changes only the alpha of every Graphic under the loading parent, keeping each color's RGB.
    /// </summary>
    void SetLoadingAlpha(float alpha)
    {
        foreach (var graphic in loadingParent.transform.GetComponentsInChildren<Graphic>())
        {
            var col = graphic.color;
            col.a = alpha;
            graphic.color = col;
        }
    }

    /// <summary>
    /// Logs the object's name, then makes it the first selection through
    /// EventSystemManualSelectionOverride.
    /// </summary>
    void SetFirstSelection(GameObject first)
    {
        Debug.Log(first.name);
        EventSystemManualSelectionOverride.SetFirstSelection(first, true);
    }
}
