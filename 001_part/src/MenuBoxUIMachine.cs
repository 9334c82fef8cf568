/*
 * Drives the in-game menu box as a state machine over State. Awake fills per-state setup, update
 * and cleanup actions plus a panel name for uiStateMachine. SwitchState runs the old state's
 * cleanup, shows the new panel, runs the new setup, then installs the new per-frame action that
 * Update calls. Most setups wire the left navigation buttons to the first and last entries of
 * their panel through SetFirstFromButtons, so controller navigation can enter the list from either
 * end. The save subscription supplies pet export counts and research status, and UpdateView
 * rebuilds the research list when the researched counter changes, while SetHidden, SaveState and
 * Unhide remember which state to return to when the menu is put away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using TMPro;
using Valve.VR.InteractionSystem;
using MothershipMaker.UItilities;
using UnityRandom = UnityEngine.Random;
using static PlayerRequestDispatcher;

public class MenuBoxUIMachine : MonoBehaviour, IViewObject {

    private WorldController controller;
    private PlayerRequestDispatcher requests;
    private PlayerConstruction player;

    // Part of the explicit setter with zenject, not cool.
    [Inject]
    public void Setup(WorldController controller, PlayerConstruction player, PlayerRequestDispatcher requests) {
        // Stores the injected services. Start, OnlineSetup, ResearchPurchaseSetup,
        // TryPurchaseResearch and the pet button handlers all read them, so they must be set
        // before those run.
        this.requests = requests;
        this.controller = controller;
        this.player = player;
    }
    
	/// <summary>
	/// The ten values before NumMenuStates are indexed 0 to 9 and are the slots MenuCategoryMapping
	/// slides between, so their order is their slot order. NumMenuStates equals 10 and serves as
	/// that count. Inventory sits after it, so the slider never picks it and RefreshState treats it
	/// as outside the menu.
	/// </summary>
	public enum State {
		Pets,

		ResearchPurchase,

		Library,
		ItemInfo,

		Options,
		Chat,

		BugReport,

		Quit,
        Online,

        Hidden,
        
        // Add new states above here, in order of their menu position.
        NumMenuStates,
        Inventory
	}
    /// <summary>
    /// Still holds the previous state while a new state's setup runs, because SwitchState assigns
    /// it only after setup. It starts at Pets, the enum's zero value.
    /// </summary>
    public State currentState { get; private set; }

	public UIStateMachine uiStateMachine;
	public Animator uiAnimator;
    public Transform dividerTransform;
    public AudioGroupPlayer audioPlayer;


	public ViewSubscription playerSub;

	public UserReportingScript userReporting;
	public GameObject userReportingHideObject;

    public MovementCurveAnimator movementAnimator;
    public Canvas parentCanvas;
    public GameObject[] standardNavigationButtons;

	/// <summary>
	/// Per-state actions looked up by SwitchState. A state with no entry skips that step; for
	/// example, Library has a setup only, so leaving it runs no cleanup and it has no per-frame
	/// work.
	/// </summary>
	private Dictionary<State, System.Action> setup;
	private Dictionary<State, System.Action> cleanup;
	private Dictionary<State, System.Action> update;

    /// <summary>
    /// Library and ItemInfo share the Library panel. Hidden has no entry, so hiding leaves the last
    /// panel in place while the canvas itself is taken away.
    /// </summary>
    private Dictionary<State, string> uiMap;
    
	/// <summary>
	/// The current state's update action, or null when the state has none.
	/// </summary>
	private System.Action currentUpdate;

    #region Quit Buttons
    [Header("Quit buttons")]
    public Selectable topQuitButton;
	public Transform quitButton;
    #endregion

    #region Library
    public LibraryFiller libraryUI;
	public Transform libraryButton;
	public Transform helpButton;
	public Selectable libraryTopButton;
    #endregion

    #region Online

    [Header("Online")]
    public Transform onlineButton;
	public Selectable topNotOnlineButton;
	public Selectable topOnlineButton;
    
    public GameObject[] serverOnlyObjects;
    public GameObject[] connectedToServerObjects;
    public GameObject[] notConnectedToServerObjects;
    /// <summary>
    /// Lobby status seen on the previous check, used to move focus only when the status flips.
    /// </summary>
    private bool onlineLastFrame;

    #endregion

    #region Pets

    [Header("Pets")]
    public Transform petInfoParent;
    private List<GameObject> petWindowList = new List<GameObject>();
	public Button petButton;
    public Selectable petReferenceButton;
	public GameObject petTrackPrefab;

    [Header("Current Pet")]
    public GameObject emptyPetTrackUI;
    public GameObject currentPetParent;
    public Image currentPetSprite;
    public TextMeshProUGUI currentPetTitle;
    public Image currentRewardSprite;
    public TextMeshProUGUI currentRewardTitle;
    public TextMeshProUGUI currentExportCount;
    public TextMeshProUGUI currentExportGoal;

    /// <summary>
    /// Select buttons of the pets listed by the last PetSetup, in fill order, used to wire
    /// navigation to the first and last pet.
    /// </summary>
    private List<Selectable> currentPetList = new List<Selectable>();

    private Item currentTrackedPet = null;

	/// <summary>
	/// Shows the tracked pet, or the empty panel when pet is null. The next reward is the first
	/// unlock whose threshold the export count has not reached: with unlockNums {10, 50} and 12
	/// exports, index 0 fails because 12 &lt; 10 is false, and index 1 gives a goal of 50. When
	/// every threshold is reached, nextUnlock stays null and the goal and reward are hidden.
	/// unlocks and unlockNums are read as parallel arrays over unlocks.Length.
	/// </summary>
	private void SetTracking(Item pet) {
        currentTrackedPet = pet;
        emptyPetTrackUI.SetActive(pet == null);
        currentPetParent.SetActive(pet != null);
        if(pet != null) {
	        currentPetSprite.sprite = currentTrackedPet.uiTexture;
	        currentPetTitle.text = currentTrackedPet.displayName;
            ProgressionPropertyParameters parameter = pet.GetPropertyParameters<ProgressionPropertyParameters>();

            // Read from saveSub, which SetSubscription or ResearchPurchaseSetup assigns.
            int exports = PlayerSave.GetExportedItemCountFromSubscription(currentTrackedPet, saveSub);
            ResearchNode nextUnlock = null;
            for(int i=0; i<parameter.unlocks.Length; i++) {
                if(exports < parameter.unlockNums[i]) {
                    nextUnlock = parameter.unlocks[i];
                    currentExportGoal.text = string.Format("{0:N0}", parameter.unlockNums[i]);
                    break;
                }
            }
            currentExportCount.text = string.Format("{0:N0}", exports);
            currentExportGoal.gameObject.SetActive(nextUnlock != null);
            currentRewardSprite.gameObject.SetActive(nextUnlock != null);
            currentRewardTitle.gameObject.SetActive(nextUnlock != null);
            if(nextUnlock != null) {
                currentRewardSprite.sprite = nextUnlock.sprite;
                currentRewardTitle.text = nextUnlock.localizedName;
            }
        }
    }
    #endregion

    #region Inventories
    [Header("UI Windows")]
    public UIStateMachine inventoryStates;
    public SmelterUI smelterUI;
    public FactoryUI factoryUI;
    public UnbuilderUI unbuilderUI;
    public MinerUI minerUI;
    public CrateInspector crateUI;

    public SpaceElevatorUI spaceElevatorUI;
    #endregion

    #region Chat

    [Header("ChatWindow")]
    public ChatUI chatWindow;
    private ChatDefinition currentChat;
    #endregion

    #region Bug Report

    [Header("BugReportWindow")]
    public GameObject firstSelectedInBugReport;
    /// <summary>
    /// oneFrameWait records that CreateUserReport has been called, and reportStarted records that
    /// the hidden object was shown again on the following frame.
    /// </summary>
    private bool oneFrameWait = false;
    private bool reportStarted = false;

    #endregion

    #region Options

    [Header("OptionWindow")]
    public OptionWindow optionWindow;

    
    /// <summary>
    /// Set by SetSubscription and replaced with controller.saveSubscription on every
    /// ResearchPurchaseSetup. Pet counts and research checks read it.
    /// </summary>
    private ViewSubscription saveSub;

    #endregion

    #region Research Purchase

    [Header("Research Purchase")]
    public ResearchPicker researchPicker;
    public ResearchDisplay researchDisplay;
    public GameObject noneAvailable;
    
    public Transform researchButton;

    public AudioGroup insufficientFunds;

    public Selectable purchaseButton;
    public GameObject purchaseLine;
	public GlowAnim cantPurchaseGlowAnim;

    #endregion

    /// <summary>
    /// Save_Researched value seen when the research list was last built; UpdateView rebuilds the
    /// list when the value differs.
    /// </summary>
    private int prevResearched;

    public Transform optionsButton;
    public Selectable optionsTopButton;

    public AudioGroup blinkGroup;
    public float blinkVolume;
    public float blinkPitchRandomization;

    /// <summary>
    /// State that Unhide returns to; SaveState updates it from any state except Inventory.
    /// </summary>
    public State beforeHidden = State.ResearchPurchase;

    /// <summary>
    /// Time.time of the last SwitchState, which HiddenUpdate measures its delay from.
    /// </summary>
    private float stateSwitchTime;

	/// <summary>
	/// Builds the lookup tables here so they exist before Start makes the first SwitchState call.
	/// </summary>
	private void Awake() {
		setup = new Dictionary<State, System.Action>();
		cleanup = new Dictionary<State, System.Action>();
		update = new Dictionary<State, System.Action>();
        uiMap = new Dictionary<State, string>();
		setup[State.Pets] = PetSetup;
		update[State.Pets] = PetUpdate;
		cleanup[State.Pets] = PetCleanup;
        uiMap[State.Pets] = "Pets";

		setup[State.ResearchPurchase] = ResearchPurchaseSetup;
		update[State.ResearchPurchase] = ResearchUpdate;
		cleanup[State.ResearchPurchase] = ResearchPurchaseCleanup;
        uiMap[State.ResearchPurchase] = "ResearchPicker";

        setup[State.Online] = OnlineSetup;
        uiMap[State.Online] = "Online";
        update[State.Online] = OnlineUpdate;

		setup[State.Chat] = ChatSetup;
        uiMap[State.Chat] = "Chat";
		cleanup[State.Chat] = ChatCleanup;

		setup[State.Quit] = QuitSetup;
        uiMap[State.Quit] = "QuitButtons";

		setup[State.Library] = LibrarySetup;
        uiMap[State.Library] = "Library";

		setup[State.ItemInfo] = ItemInfoSetup;
        uiMap[State.ItemInfo] = "Library";

		setup[State.BugReport] = BugReportSetup;
		update[State.BugReport] = BugReportUpdate;
		cleanup[State.BugReport] = BugReportCleanup;
        uiMap[State.BugReport] = "UserReporting";

		setup[State.Inventory] = InventorySetup;
        uiMap[State.Inventory] = "GenericInventory";

        setup[State.Options] = OptionSetup;
		cleanup[State.Options] = OptionCleanup;
        uiMap[State.Options] = "Options";

        // Hidden gets actions but no panel name; see uiMap.
        setup[State.Hidden] = HiddenSetup;
        update[State.Hidden] = HiddenUpdate;
        cleanup[State.Hidden] = HiddenCleanup;
    }

    public void SwitchToQuit() {
		SwitchState(State.Quit);
    }

    /// <summary>
    /// last is null, so pressing up from a nav button has no explicit target. select is true, so
    /// the top quit button takes focus unless the mouse seems to be in use.
    /// </summary>
    void QuitSetup() {
        EnableNavButtons();
        SetFirstFromButtons(topQuitButton, null, true);
    }

    public void SwitchToLibrary() {
        SwitchState(State.Library);
    }
    public void SwitchToIteminfo() {
		SwitchState(State.ItemInfo);
    }
    /// <summary>
    /// SwitchState runs LibrarySetup, which already switches to game info. The reference is
    /// selected afterwards, so it lands in that view.
    /// </summary>
    public void OpenReference(ReferenceInfo reference) {
        SwitchState(State.Library);
        libraryUI.SwitchToGameInfo();
        libraryUI.SelectReference(reference);
    }

	void LibrarySetup() {
        libraryUI.SwitchToGameInfo();
        EnableNavButtons();
	}

	void ItemInfoSetup() {
        libraryUI.SwitchToItemInfo();
        EnableNavButtons();
	}

    /// <summary>
    /// Outside VR the box is animated out. In VR, only the delayed canvas shutdown in HiddenUpdate
    /// hides it.
    /// </summary>
    void HiddenSetup() {
        if(!GlobalVREnabler.enabled) {
            movementAnimator.SwitchState("Hide", false);
        }
    }

    void HiddenCleanup() {
        if(!GlobalVREnabler.enabled) {
            movementAnimator.SwitchState("Show", false);
        }
        // Reactivated on every exit, since HiddenUpdate may have turned the canvas off.
        parentCanvas.gameObject.SetActive(true);
    }

    void HiddenUpdate() {
        // The canvas stays on for 0.8 seconds after the switch, which leaves time for the Hide
        // animation. After that, it is set inactive on every frame.
        if(Time.time - stateSwitchTime > 0.8f) {
            parentCanvas.gameObject.SetActive(false);
        }
    }

	public void Quit() {
		Application.Quit();
	}

    public void QuitToMenu() {
        Overlord.main.QuitToMenu();
    }

    public void SwitchToOnline() {
		SwitchState(State.Online);
    }

    void OnlineSetup() {
        // A lobby ID other than Nil counts as online. Seeding onlineLastFrame here keeps the
        // UpdateServerConnections call below from selecting the same top button a second time.
        onlineLastFrame = (controller.lobbyID != Steamworks.CSteamID.Nil);
        bool isServer = controller.isServer;
        SetFirstFromButtons(onlineLastFrame ? topOnlineButton : topNotOnlineButton, null, true);
        // Server-only objects are set once per entry, not every frame.
        for(int i=0; i<serverOnlyObjects.Length; i++) {
            serverOnlyObjects[i].SetActive(isServer);
        }
        UpdateServerConnections();
    }

    void OnlineUpdate() {
        UpdateServerConnections();
    }

    private void UpdateServerConnections() {
        bool isOnline = (controller.lobbyID != Steamworks.CSteamID.Nil);
        // Focus moves only when the lobby status changes while the panel is open, for example
        // after joining a lobby.
        if(isOnline != onlineLastFrame) {
            SetFirstFromButtons(isOnline ? topOnlineButton : topNotOnlineButton, null, true);
        }
        onlineLastFrame = isOnline;
        
        // The connected and not-connected groups are refreshed every frame, so they always show
        // opposite visibility.
        for(int i=0; i<connectedToServerObjects.Length; i++) {
            connectedToServerObjects[i].SetActive(isOnline);
        }
        for(int i=0; i<notConnectedToServerObjects.Length; i++) {
            notConnectedToServerObjects[i].SetActive(!isOnline);
        }
    }

    bool PetSelect(Item item) {
        return item.modelObjectType == "BasicPet" || item.modelObjectType == "PetBrain";
    }

	public void SwitchToPets() {
		SwitchState(State.Pets);
	}

	public void PetSetup () {
        EnableNavButtons();

        // Refreshes the panel for the locally tracked pet with current counts before the
        // subscription value is checked.
        SetTracking(currentTrackedPet);
        
        List<Item> allPets = ItemDatabase.singleton.Pets;

        ScrollRect scrollbar = petInfoParent.GetComponentInParent<ScrollRect>();

        currentPetList.Clear();
        int currentSubscriptionTrackingPet = -1;
        // A positive tracking_pet key on the player subscription overrides the local choice; a
        // value of 0 or a missing key keeps it.
        if(playerSub.TryGetStructKey("tracking_pet", out currentSubscriptionTrackingPet) && currentSubscriptionTrackingPet > 0) {
            SetTracking(ItemDatabase.singleton.ItemFromType(currentSubscriptionTrackingPet));
        }
        
        var IteratableList = allPets.GetEnumerator();
        // Hands both local functions to the shared list filler. FillPetButton adds each filled
        // button to currentPetList, which the branch below reads.
        UIHelper.FillPooledListGeneric(FillPetButton, PreconditionFillPetButton, IteratableList, petWindowList, petTrackPrefab, petInfoParent);

        // With no pets shown, navigation points at petReferenceButton in both directions.
        if(currentPetList.Count > 0) {
            SetFirstFromButtons(currentPetList[0], currentPetList[currentPetList.Count - 1]);
        } else {
            SetFirstFromButtons(petReferenceButton, petReferenceButton);
        }

        void FillPetButton(GameObject petUI, Item petO, int index) {
            Item pet = petO;

            // Making sure the pet window items keep in the scrollview.
            UIHelperStatic.GetOrNewComponent<KeepInScrollView>(petUI).target = scrollbar;

            // Set pet count
        	PetWindowSelection ui = petUI.GetComponent<PetWindowSelection>();
            ui.SetPet(pet);
            int count = PlayerSave.GetExportedItemCountFromSubscription(pet, saveSub);
            ui.SetCount(count);

            // Properly set up the button
            Button selectButton = petUI.GetComponent<Button>();
            // The same button object can be filled again by a later PetSetup. Clearing old
            // listeners keeps one click from sending several requests.
            selectButton.onClick.RemoveAllListeners();
            selectButton.onClick.AddListener(() => {
                // Sends the tracking request and updates the display at once, without waiting for
                // the subscription to change.
                requests.RequestTracking(playerSub.objectID, pet.type);
                SetTracking(pet);
            });

            currentPetList.Add(selectButton);
        }
        
        bool PreconditionFillPetButton(Item pet) {
        	// Only pets exported at least once are listed.
        	return PlayerSave.GetExportedItemCountFromSubscription(pet, saveSub) > 0;
        }
	}

	public void PetCleanup () {
	}

	public void PetUpdate () {
	}

	public void SwitchToInventory() {
        SwitchState(State.Inventory);
	}

	void InventorySetup() {
        // Inventory windows hide the six left navigation buttons.
        DisableNavButtons();
	}

    /// <summary>
    /// The three arrays are parallel: index i maps a model type to an inner panel name and a
    /// GridUI. For example, PetBuilder (index 1) uses the Factory panel and factoryUI, and Builder
    /// (index 3) uses the Crate panel and crateUI. The first match resets the window, gives it the
    /// player and member subscriptions, and switches the inner panel. A null member or an unmatched
    /// type returns null and leaves the menu state alone.
    /// </summary>
    public GridUI OpenInspector(WorldObjectViewer member) {
        string [] modelObjectTypes = {
            "Smelter", 
            "PetBuilder", 
            "ItemFactory", 
            "Builder", 
            "Unbuilder",
            "Miner",
            "Crate",
            "SpaceElevator"
        };
        string [] switchStateNames = {
            "Smelter", 
            "Factory", 
            "Factory", 
            "Crate", 
            "Unbuilder",
            "Miner",
            "Crate",
            "SpaceElevator"
        };
        GridUI [] uiObjects = {
            smelterUI,
            factoryUI,
            factoryUI,
            crateUI,
            unbuilderUI,
            minerUI,
            crateUI,
            spaceElevatorUI
        };
        if(member == null) {
            return null;
        }
        Item item = member.item;
        GridUI ui = null;
        for(int i=0; i<modelObjectTypes.Length; i++) {
            if(item.modelObjectType == modelObjectTypes[i]) {
                ui = uiObjects[i];
                ui.ResetView();
                ui.playerSub = playerSub;
                ui.SetSubscription(member.subscription);
                inventoryStates.SwitchState(switchStateNames[i], true, 0.5f, false);
                break;
            }
        }
        if(ui != null) {
            // The outer menu switches to Inventory only after the window has been prepared.
            SwitchToInventory();
        }
        return ui;
    }
    
	public void SwitchToChat(ChatDefinition chatDefinition) {
        // Must be set before SwitchState, because ChatSetup reads it.
        currentChat = chatDefinition;
        SwitchState(State.Chat);
    }

	void ChatSetup() {
        DisableNavButtons();
        // Also hides the standard navigation objects, which ChatCleanup restores. The six nav
        // buttons stay off until a later setup enables them.
        for(int i=0; i<standardNavigationButtons.Length; i++) {
            standardNavigationButtons[i].SetActive(false);
        }
        chatWindow.FillWindow(currentChat, 0f);
    }

    void ChatCleanup() {
        chatWindow.Close();
        for(int i=0; i<standardNavigationButtons.Length; i++) {
            standardNavigationButtons[i].SetActive(true);
        }
    }

    public void SwitchToBugReport() {
		SwitchState(State.BugReport);
    }

	void BugReportSetup() {
        // Resetting both flags makes each entry create a fresh report. The hide object stays off
        // until one frame after the report is created.
        oneFrameWait = false;
        reportStarted = false;
        userReportingHideObject.SetActive(false);
        
        EventSystemManualSelectionOverride.SetFirstSelection(firstSelectedInBugReport, true);
        DisableNavButtons();
    }

    /// <summary>
    /// The first frame creates the report and the second shows userReportingHideObject again; later
    /// frames do nothing.
    /// </summary>
    void BugReportUpdate() {
        if(!oneFrameWait) {
            userReporting.CreateUserReport();
            oneFrameWait = true;
        } else if(!reportStarted) {
            userReportingHideObject.SetActive(true);
            
            reportStarted = true;
        }
    }

	void BugReportCleanup() {
        // Any exit cancels the report in progress and restores the hidden object.
        userReporting.CancelUserReport();
        userReportingHideObject.SetActive(true);
    }

    void OptionSetup() {
        SetFirstFromButtons(optionsTopButton, optionsTopButton);
        EnableNavButtons();
    }

    void OptionCleanup() {
        // Runs on every exit from Options, whatever state comes next.
        optionWindow.DiscardSettings();
    }

    public void SwitchToOptions() {
        EnableNavButtons();
        SwitchState(State.Options);
    }

    public void ResetView() { }
    public void SetSubscription(ViewSubscription subscription) {
        // saveSub is assigned before the request, so UpdateView can read it.
        saveSub = subscription;
        subscription.RequestViewUpdate(this);
    }

    /// <summary>
    /// When true, ResearchPurchaseSetup moves focus to the refilled list. UpdateView clears it so
    /// that a rebuild after a purchase keeps the player's current selection, and
    /// ResearchPurchaseCleanup sets it again when the state is left.
    /// </summary>
    bool resetSelection = true;

    /// <summary>
    /// Acts only in ResearchPurchase. It rebuilds the list when Save_Researched differs from
    /// prevResearched, for example after a purchase has gone through.
    /// </summary>
    public void UpdateView() {
        if(currentState == State.ResearchPurchase) {
            resetSelection = false;
            int data;
            saveSub.TryGetStructKey("Save_Researched", out data);
            if(data != prevResearched) {
                ResearchPurchaseSetup();
            }
        }
    }

    public void SetHidden() {
        // The state is saved first, because after the switch currentState is Hidden.
        SaveState();
        SwitchState(State.Hidden);
    }

    public void Unhide() {
        SwitchState(beforeHidden);
    }
    public void SaveState() {
        // Inventory is not remembered. Hiding from an inventory window and unhiding therefore
        // returns to the menu state that was active before the window opened.
        if(currentState != State.Inventory) {
            beforeHidden = currentState;
        }
    }

    public void SwitchToResearchPurchase() {
		SwitchState(State.ResearchPurchase);
    }

    void ResearchPurchaseSetup() {
        EnableNavButtons();

        // Always reads the controller's save subscription, replacing whatever SetSubscription
        // stored.
        saveSub = controller.saveSubscription;
        ResearchNode[] researchNodes = ItemDatabase.singleton.research;
        List<ResearchNode> usableNodes = new List<ResearchNode>();
        // Recorded so that UpdateView can detect the next change.
        saveSub.TryGetStructKey("Save_Researched", out prevResearched);
        researchDisplay.gameObject.SetActive(false);
        // A node is offered only when it is not yet researched, its precursors allow it, and it
        // has at least one build item.
        for(int i=0; i<researchNodes.Length; i++) {
            ResearchNode node = researchNodes[i];
            bool notAlreadyResearched = !PlayerSave.ResearchedFromSub(node.id, saveSub);
            bool hasPrecursors = PlayerSave.CanResearch(node, saveSub);
            bool usesBuildItems = node.buildItems.Length > 0;
            if(notAlreadyResearched && hasPrecursors && usesBuildItems) {
                usableNodes.Add(node);
            }
        }
        
        purchaseLine.SetActive(false);

        // Refill reports the top and bottom entries it created. A null top means no node
        // qualified, so the picker is hidden and noneAvailable is shown.
        researchPicker.Refill(usableNodes, (ResearchNode node) => ResearchPicked(node), purchaseButton, out var topSelectable, out var bottomSelectable);
        researchPicker.gameObject.SetActive(topSelectable != null);
        noneAvailable.SetActive(topSelectable == null);
        if(topSelectable != null) {
            // Pressing up from the top entry returns to the research button.
            var nav = topSelectable.navigation;
            nav.selectOnUp = researchButton.GetComponent<Selectable>();
            topSelectable.navigation = nav;
        }

        if(resetSelection && topSelectable != null) {
            SetFirstFromButtons(topSelectable, bottomSelectable);
        } else if(resetSelection) {
            EventSystemManualSelectionOverride.SetFirstSelection(researchButton.gameObject, true);
        }
    }

	void ResearchPicked(ResearchNode research) {
		purchaseLine.SetActive(true);
        researchDisplay.gameObject.SetActive(true);
        // TryPurchaseResearch is passed as the display's callback for this node.
        researchDisplay.SetResearch(research, (node) => TryPurchaseResearch(node));
	}

    void TryPurchaseResearch(ResearchNode node) {
        // Sends the request for the first local player. The list refreshes through UpdateView once
        // Save_Researched changes.
        requests.RequestChangeResearch(controller.GetLocalPlayers()[0], node);
    }

    void ResearchUpdate() { }

    void ResearchPurchaseCleanup() {
        resetSelection = true;
    }

    /// <summary>
    /// Switches the same six buttons that SetFirstFromButtons wires.
    /// </summary>
    void DisableNavButtons() {
        researchButton.gameObject.SetActive(false);
        libraryButton.gameObject.SetActive(false);
        optionsButton.gameObject.SetActive(false);
        helpButton.gameObject.SetActive(false);
        quitButton.gameObject.SetActive(false);
        onlineButton.gameObject.SetActive(false);
    }

    void EnableNavButtons() {
        researchButton.gameObject.SetActive(true);
        libraryButton.gameObject.SetActive(true);
        optionsButton.gameObject.SetActive(true);
        helpButton.gameObject.SetActive(true);
        quitButton.gameObject.SetActive(true);
        onlineButton.gameObject.SetActive(true);
    }

    /// <summary>
    /// Down from the button goes to first and up goes to last, so the list can be entered from
    /// either end.
    /// </summary>
    void SetUpDownSelection(Transform target, Selectable first, Selectable last) {
        var selectable = target.GetComponent<Selectable>();
        var nav = selectable.navigation;
        nav.selectOnDown = first;
        nav.selectOnUp = last;
        selectable.navigation = nav;
    }

    /// <summary>
    /// Points every nav button at first and last, and registers first as the event system's first
    /// selection. It selects first immediately only when select is true and the mouse does not seem
    /// to be in use. A null first leaves all navigation unchanged; a null last leaves up with no
    /// explicit target.
    /// </summary>
    public void SetFirstFromButtons(Selectable first, Selectable last, bool select = false) {
        if(first == null) {
            return;
        }
        SetUpDownSelection(researchButton, first, last);
        SetUpDownSelection(libraryButton, first, last);
        SetUpDownSelection(optionsButton, first, last);
        SetUpDownSelection(quitButton, first, last);
        SetUpDownSelection(onlineButton, first, last);
        SetUpDownSelection(helpButton, first, last);
        
        if(select && !EventSystemManualSelectionOverride.probablyUsingMouse) {
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(first.gameObject);
        }

        UnityEngine.EventSystems.EventSystem.current.firstSelectedGameObject = first.gameObject;
        EventSystemManualSelectionOverride.SetFirstSelection(first.gameObject, select);
    }

	void Start() {
        ViewSubscription WorldSubscription = controller.saveSubscription;
        // Without a save subscription, nothing is subscribed and no state is entered, so
        // currentState stays Pets with no update action.
        if(WorldSubscription == null) { return; }
        SetSubscription(WorldSubscription);
	    SwitchState(State.ResearchPurchase);
	}

    /// <summary>
    /// Re-enters the current state by running its cleanup and then its setup again. 10 is the value
    /// of NumMenuStates, so Inventory (11) falls back to Pets.
    /// </summary>
    public void RefreshState() {
        if((int)currentState < 10) {
            SwitchState(currentState);
        } else {
            SwitchState(State.Pets);
        }
    }

    /// <summary>
    /// Order matters: cleanup runs while currentState is still the old state, the panel switch and
    /// setup run before currentState changes, and then the new update action is installed.
    /// Switching to the current state runs its cleanup followed by its setup, which RefreshState
    /// relies on.
    /// </summary>
    public void SwitchState(State newState) {
        // Stamped before anything else so that HiddenUpdate measures from this switch.
        stateSwitchTime = Time.time;
        // Get the current state's cleanup
        if(cleanup.ContainsKey(currentState)) {
        	cleanup[currentState]();
        }
        
        // Do the switch
        if(uiMap.ContainsKey(newState)) {
            uiStateMachine.SwitchState(uiMap[newState], true, 0.5f, false);
        }
        if(setup.ContainsKey(newState)) {
            setup[newState]();
        }
        currentState = newState;

        // Set update
        if(update.ContainsKey(currentState)) {
        	currentUpdate = update[currentState];
        } else {
        	currentUpdate = null;
        }
    }

    void Update () {
    	if(currentUpdate != null) {
    		currentUpdate();
    	}
    }
}
