/*
 * Runs the first-person player's interaction loop as a state machine over InteractionState. Update
 * dispatches per-state logic every frame, and SwitchState runs the old state's cleanup and then
 * the new state's setup. SetSubscription is the entry point once the player's ViewSubscription
 * exists: it builds highlight, ghost and input/output groups and the PlacementSystem through the
 * Zenject container, then starts a coroutine that waits for world data and sector loading before
 * entering Moving or a starting chat. Each frame, camera raycasts find the WorldObjectViewer under
 * the reticle. World changes go out as PlayerRequestDispatcher requests, while immediate local
 * copies are registered with WorldController as predictions. UpdateView reacts to
 * save-subscription keys for tutorials and coin notifications.
 */
using I2.Loc;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Unity;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zenject;

/// <summary>
/// Implementing PlacementSystem.IController and the BuildAnim interfaces lets PlacementSystem and
/// the build UI read input and report completion through this instance. SetSubscription binds this
/// object in the container as PlacementSystem.IController, and passes it to buildUI.SetCallback.
/// </summary>
public class TetraConstruct : MonoBehaviour, IViewObject, PlacementSystem.IController, BuildAnim.IController, BuildAnim.ISelectionCallback, WorldController.IControllablePlayer
{
    private IFactory<Item, GameObject> _viewerFactory;
    private MenuBoxUIMachine _menuBoxUI;
    private ErrorViewer errorViewer;
    private IControlSystem controlSystem;
    private WorldController controller;
    private NotificationManager notifier;
    private InputOutputViewGroup standardInputOutput;
    private DiContainer container;
    private AsyncSectorLoader sectorLoader;
    private BiomeArtGenerator biomeArtGenerator;
    private PlayerRequestDispatcher requests;
    private TutorialTipTracker tipTracker;
    private PlayerConstruction player;
    private GreebleManager greebleManager;
    private Settings settings;

    /// <summary>
    /// Layer numbers used to build raycast masks. DefaultRaycastMask removes layers 5 and 22, and
    /// GridMemberHit also removes layer 20 when ignorePlacementColliders is set, so placement
    /// colliders do not block hover picks.
    /// </summary>
    public const int placementRaycastLayer = 20;
    public const int uiLayer = 5;
    public const int postProcessLayer = 22;
    /// <summary>
    /// Exactly one of these is current at a time. Update switches on it every frame, and
    /// SwitchState is the only place it changes. Entering and leaving a state toggles FPS control,
    /// cursor lock, the prompt bar and UI panels, so states must not be changed by assigning
    /// currentState directly.
    /// </summary>
    private enum InteractionState
    {
        ChoosingItemUI,
        InspectorUI,
        InspectorUI3D,
        ChatUI,
        MenuBox,
        Loading,
        Moving,
        Driving,
        PlacingPipe,
        PlacingFence,
        Placing,
        HoldingPet,
        HoldingStick,
        Deconstructing,
        TutorialInterrupt,
        DemoScreens,
        UsingTool
    }

    /// <summary>
    /// Tuning values supplied through injection in Construct. rotationSpeedTarget is the top
    /// rotation speed CurrentRotation eases toward, and rotationSpeedAdjustment is how much that
    /// speed may change per second. audioSourceCount is passed twice to
    /// AudioGroupSystem.BuildSystem, and destroyedSound plays after each completed deconstruction.
    /// </summary>
    [System.Serializable]
    public class Settings
    {
        [Header("Placement")]
        public float rotationSpeedAdjustment;
        public float rotationSpeedTarget;

        [Header("Fencing")]
        public float fenceSnapDistance;

        [TermsPopup("")]
        [Header("Pipes")]
        public string inputInputError;
        [TermsPopup("")]
        public string outputOutputError;

        [Header("Audio")]
        public AudioMixerGroup fxGroup;
        public int audioSourceCount;
        public AudioGroup destroyedSound;
    }

    /// <summary>
    /// Called by Zenject through [Inject] before SetSubscription, which relies on these references.
    /// It only stores them. greebleManager is optional and may be null, which is why
    /// SetSubscription calls its Setup with the null-conditional operator.
    /// </summary>
    [Inject]
    public void Construct([InjectOptional]GreebleManager greebleManager, TutorialTipTracker tipTracker, Settings settings, IFactory<Item, GameObject> viewerFactory, WorldController controller, MenuBoxUIMachine menuBoxUI, NotificationManager notifier, IControlSystem controlSystem, ErrorViewer errorViewer, DiContainer container, AsyncSectorLoader sectorLoader, BiomeArtGenerator biomeArtGenerator, PlayerConstruction player, PlayerRequestDispatcher requests)
    {
        this.greebleManager = greebleManager;
        this.player = player;
        this.tipTracker = tipTracker;
        this.requests = requests;
        _viewerFactory = viewerFactory;
        _menuBoxUI = menuBoxUI;
        this.settings = settings;
        this.errorViewer = errorViewer;
        this.controlSystem = controlSystem;
        this.controller = controller;
        this.notifier = notifier;
        this.container = container;
        this.sectorLoader = sectorLoader;
        this.biomeArtGenerator = biomeArtGenerator;
    }

    public Camera targetCamera;
    public UIStateMachine uiStates;
    public Canvas canvasParent;
    /// <summary>
    /// Last tutorialIndex string handled by UpdateView, so a tutorial is set or closed only when
    /// the stored value changes. callWaiting holds a chat index queued by a "Call" tutorial, or -1
    /// for none; StandardInputs consumes it on the next OpenMenu press.
    /// </summary>
    private string lastTutorial = "";
    private int callWaiting = -1;

    public bool disableHighlighting;

    public CircleProgressMesh progressMesh;
    public Image deconstructingSprite;
    public Animator reticleAnimator;
    public GameObject reticle;

    public MusicManager musicManager;

    [Header("Player info")]
    public FPSControl fps;
    public GameObject vrParent;

    /// <summary>
    /// Starts as Loading, so the SwitchState(Loading) call at the start of LoadFromScratchAtPos
    /// runs the Loading cleanup case (switching the UI to "Reticle") even though the state does not
    /// change.
    /// </summary>
    InteractionState currentState = InteractionState.Loading;

    [Header("Placement Screenshake")]
    public float placementShakeMag;
    public float placementShakeFreq;
    public float placementShakeDur;

    [Header("Destruction")]
    public float destructionShakeMag;
    public float destructionShakeFreq;
    public float destructionShakeDur;
    public GameObject destructionPoof;
    public float deconstructingGapTime = 0.1f;
    public Animator deconstructingAnimator;
    public InventoryTotalMonitor deconstructingMonitor;
    public Image deconstructingFinishedSprite;
    
    [Space(10)]
    public float cursorRaycastLeeway;

    public Material worldMaterial;

    [Header("UI SFX")]
    public AudioGroup placementSound;
    public AudioGroup destructionSound;
    public AudioGroup rotationSound;
    public AudioGroup itemChoiceOpenSound;
    public AudioGroup windowOpenSound;
    public AudioGroup invalidPlaceSound;
    public AudioGroup deconstructingSound;
    public AudioGroup placingSound;
    public AudioGroup unPlacingSound;
    public AudioGroup ghostRotateSound;
    public AudioGroup inspectFX;
    public float inspectFXVolume;

    [Header("VR SFX")]

    [Header("VR Info")]
    public Transform vrPlayerTransform;
    public Camera vrCamera;
    public GameObject introForeground;
    public HotkeyTuple[] hotkeys;
    [System.Serializable]
    public class HotkeyTuple
    {
        public Item item;
        public KeyCode key;
        public GameObject icon;
    }

    [Header("Loading vars")]
    public RectTransform loadingTransform;
    public AnimationCurve fadeCurve;
    /// <summary>
    /// When true, LoadingScreen sets the foreground fully opaque at once instead of fading it in
    /// along fadeCurve.
    /// </summary>
    bool dontFadeForeground = false;

    GameObject followingPet;

    [HideInInspector]
    public AudioGroupSystem audioSystem;

    int hidingInputOutputIndex = -1;

    ViewSubscription playerSubscription;

    [Header("Tutorial Hookups")]
    public Animator callWaitingAnimator;
    public string callWaitingKey;

    [Header("Coin monitor hookups")]
    public TMPro.TextMeshProUGUI countText;
    /// <summary>
    /// Inventory snapshot taken at the last coin-count change, which UpdateView compares with the
    /// next snapshot to produce per-item notifications. It stays null until the first change, so
    /// that first change only records a baseline. checkItems is a reused set of every item seen in
    /// either snapshot.
    /// </summary>
    UnboundedInventory dummyInventory;
    HashSet<Item> checkItems;
    string lastSaveCoinCount;

    public GameObject moverGhost;

    public Material ghostConnectedToPowerMaterial;
    public Material ghostUnavailableMaterial;
    public Material ghostAvailableMaterial;

    public ItemTooltip tooltipUI;

    IViewObject lastOpened;

    [Header("Helper UIs")]
    public KeyPromptBar promptBar;

    [Header("Bottom left imager")]
    public Animator bottomLeftViewAnimator;
    public string bottomLeftViewKey;
    public InventoryTotalMonitor bottomLeftMonitor;

    public InventoryTotalMonitor screenMiddleMonitor;
    public Color affordableColor;
    public Color unaffordableColor;

    public BuildAnim buildUI;
    public TrackedPetUI trackedPetUI;

    public float tutorialInterruptDelayTiming = 0.5f;

    private InteractionState previousState;

    private PlacementSystem placementSystem;

    /// <summary>
    /// Order matters here. Bindings registered with the container have to exist before the
    /// container.Instantiate calls that consume them, and the loading coroutine is started last,
    /// after every group it touches has been built.
    /// </summary>
    public void SetSubscription(ViewSubscription subscription)
    {
        playerSubscription = subscription;

        // Creates the default Unity.Entities world before the sector loader and art generator,
        // which are set up next, start work.
        DefaultWorldInitialization.Initialize("Default", false);

        //Set up the sector loader
        sectorLoader.Setup(fps.transform);
        biomeArtGenerator.Setup(fps.transform);

        // Asks the save subscription to update this view, which is what drives UpdateView for
        // tutorial and coin keys.
        controller.saveSubscription.RequestViewUpdate(this);

        introForeground.gameObject.SetActive(true);
        ChatUICameraHookup.staticCamera.gameObject.SetActive(false);

        trackedPetUI.SetSubscription(playerSubscription);

        // The menu box is parented to the camera with worldPositionStays false, so it keeps its
        // local layout relative to the camera. Its rigidbody is made kinematic so physics does not
        // move it.
        _menuBoxUI.transform.SetParent(targetCamera.transform, false);
        _menuBoxUI.SetHidden();
        _menuBoxUI.playerSub = playerSubscription;
        _menuBoxUI.GetComponent<Rigidbody>().isKinematic = true;

        //Make the fps controller respond to the player subscription
        fps.SetSubscription(playerSubscription);
        // With default arguments this unlocks and shows the cursor and hides the reticle while
        // loading is under way.
        DisableFPS();

        EventSystemManualSelectionOverride.globalEnable = false;

        //Set up our build UI stuff
        InventoryTotalMonitor[] monitors = new InventoryTotalMonitor[] { bottomLeftMonitor, screenMiddleMonitor };
        container.BindInstance(monitors);
        standardInputOutput = container.Instantiate<InputOutputViewGroup>();
        container.BindInstance(standardInputOutput).AsSingle();
        standardInputOutput.Initialize();

        standardHighlightGroup = container.Instantiate<HighlightGroup>();
        standardHighlightGroup.Setup();
        container.BindInstance(standardHighlightGroup).AsSingle();

        container.BindInstance(buildUI);
        buildUI.SetSubscription(playerSubscription);
        buildUI.SetErrorViewer(errorViewer);
        buildUI.SetCallback(this);

        // Three separate ghost groups are created: the default one, plus two more that are only
        // reachable through the array. The array binding is limited to PlacementSystem, and
        // defaultGhost is also bound on its own for any other consumer.
        defaultGhost = container.Instantiate<GhostRendererGroup>();
        defaultGhost.Setup();
        GhostRendererGroup hoveringGhost = container.Instantiate<GhostRendererGroup>();
        hoveringGhost.Setup();
        GhostRendererGroup deconstructGhostGroup = container.Instantiate<GhostRendererGroup>();
        deconstructGhostGroup.Setup();

        GhostRendererGroup[] ghostArray = new GhostRendererGroup[] { defaultGhost, hoveringGhost, deconstructGhostGroup };
        container.BindInstance(defaultGhost);
        container.BindInstance(ghostArray).WhenInjectedInto<PlacementSystem>();
        // The controller interface and the player subscription have to be bound before
        // PlacementSystem is instantiated on the next lines; the subscription binding is limited
        // to PlacementSystem.
        container.Bind<PlacementSystem.IController>().To<TetraConstruct>().FromInstance(this);
        container.Bind<ViewSubscription>().FromInstance(playerSubscription).WhenInjectedInto<PlacementSystem>();
        placementSystem = container.Instantiate<PlacementSystem>();
        placementSystem.OneTimeSetup();

        // StandardClear null-checks both groups, so calling it here is the first point where it
        // actually clears anything.
        StandardClear();

        GameObject audioHolder = AudioGroupSystem.BuildSystem(settings.audioSourceCount, settings.audioSourceCount, settings.fxGroup);
        audioSystem = audioHolder.GetComponent<AudioGroupSystem>();
        
        canvasParent.gameObject.SetActive(true);

        // Replaces the serialized material with a runtime copy, so later edits through
        // ghostMaterial do not change the shared material asset.
        ghostMaterial = new Material(ghostMaterial);

        progressMesh.SetProgress(0f);
        promptBar.gameObject.SetActive(false);

        greebleManager?.Setup();
        // Loading runs as a coroutine so the frame loop keeps going while sectors stream in;
        // currentState stays Loading until it finishes.
        StartCoroutine(LoadFromScratchAtPos((Vector3)playerSubscription.pos));
    }

    //Loading stuff
    IEnumerator LoadingScreen()
    {
        float startTime = Time.time;
        introForeground.gameObject.SetActive(true);
        Graphic[] loadingChildren = introForeground.transform.GetComponentsInChildren<Graphic>();
        if (!dontFadeForeground)
        {
            float progress = 0f;
            while (progress < 1f)
            {
                progress = fadeCurve.Evaluate(Time.time - startTime);
                foreach (Graphic childImage in loadingChildren)
                {
                    Color foregroundColor = childImage.color;
                    foregroundColor.a = progress;
                    childImage.color = foregroundColor;
                }
                yield return new WaitForEndOfFrame();
            }
            dontFadeForeground = false;
        }
        else
        {
            //Just set the foreground immediately
            foreach (Graphic childImage in loadingChildren)
            {
                Color foregroundColor = childImage.color;
                foregroundColor.a = 1f;
                childImage.color = foregroundColor;
            }
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// Mirror of LoadingScreen: alpha is 1 minus the curve value, and the loop ends once the curve
    /// reaches 1 (alpha 0 or below). Only then is introForeground deactivated, which lets
    /// LoadFromScratchAtPos wait on this coroutine with yield return.
    /// </summary>
    IEnumerator ClearLoadingScreen()
    {
        float startTime = Time.time;
        Graphic[] loadingChildren = introForeground.transform.GetComponentsInChildren<Graphic>();
        float progress = 1f;
        while (progress > 0f)
        {
            progress = 1f - fadeCurve.Evaluate(Time.time - startTime);
            foreach (Graphic childImage in loadingChildren)
            {
                Color foregroundColor = childImage.color;
                foregroundColor.a = progress;
                childImage.color = foregroundColor;
            }
            yield return new WaitForEndOfFrame();
        }
        introForeground.gameObject.SetActive(false);
    }

    /// <summary>
    /// Converts a 4D grid position to world space through WorldManager.WorldPos and samples the
    /// same terrain height as HeightFuncSafe.
    /// </summary>
    float HeightFunc(Vector4i pos4)
    {
        return HeightFuncSafe(new v3(WorldManager.WorldPos(pos4)));
    }

    public static float HeightFuncSafe(v3 pos)
    {
        return HeightFuncSafeFull(pos).value;
    }

    /// <summary>
    /// Terrain height is the sum of three 2D value-noise layers. World x and z feed the noise as
    /// its x and y, so world y has no effect. Frequencies 0.021, 0.2 and 0.001 are scaled by 5, 0.2
    /// and 110, so the 0.001 layer gives broad large-scale relief, the 0.021 layer medium bumps and
    /// the 0.2 layer fine detail. The NoiseSample sum is returned for callers that need more than
    /// the value.
    /// </summary>
    public static NoiseSample HeightFuncSafeFull(v3 pos)
    {
        Vector3 worldPos = new Vector3(pos.x, pos.z, 0);
        NoiseSample test0 = Noise.Value2D(worldPos, 0.021f) * 5f;
        NoiseSample test2 = Noise.Value2D(worldPos, 0.2f) * 0.2f;

        NoiseSample test3 = Noise.Value2D(worldPos, 0.001f) * 110f;
        return test0 + test2 + test3;
    }

    /// <summary>
    /// Required by IViewObject; there is nothing to reset here.
    /// </summary>
    public void ResetView() { }

    /// <summary>
    /// Called for save-subscription updates and handles two independent keys. A new tutorialIndex
    /// value sets, closes or queues a tutorial call. A changed "PS_CC" coin count refreshes the
    /// counter and raises one notification per item whose count changed since the previous
    /// snapshot.
    /// </summary>
    public void UpdateView()
    {
        var sub = controller.saveSubscription;

        if (sub.TryGetObjectKey("tutorialIndex", out string tutorial))
        {
            if (tutorial != lastTutorial)
            {
                lastTutorial = tutorial;
                int tutorialIndex = -1;
                // The string is parsed with surrounding whitespace and a sign allowed, using
                // invariant culture. A value that fails to parse, such as an empty string, closes
                // the current tutorial. A parsed index with no matching Tutorial does nothing.
                if(int.TryParse(tutorial, System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out tutorialIndex))
                {
                    Tutorial tut = ItemDatabase.singleton.TutorialSearch(tutorialIndex);
                    if(tut != null)
                    {
                        //So that tutorials can do this to get a call:
                        // <script load tut:#>
                        // <do tut CloseTutorialUI>
                        // <script continue>
                        //in a tutorial chat
                        if (tut.identifier.StartsWith("Call"))
                        {
                            // An identifier such as "Call12" queues chat 12 instead of showing a
                            // tutorial. TryParse writes 0 into callWaiting on failure, so the
                            // explicit reset to -1 is what keeps a malformed "Call" identifier
                            // from queueing chat 0.
                            if (int.TryParse(tut.identifier.Substring(4), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out callWaiting) == false)
                            {
                                callWaiting = -1;
                            }
                            else
                            {
                                callWaitingAnimator.SetBool(callWaitingKey, true);
                            }
                        }
                        else
                        {
                            TutorialRegistrar.SetTutorial(tut);
                        }
                    }
                }
                else
                {
                    TutorialRegistrar.CloseTutorial();
                }
            }
        }

        //Check if the total has changed
        if (sub.TryGetStructKey("PS_CC", out string coinCount) && coinCount != lastSaveCoinCount)
        {
            lastSaveCoinCount = coinCount; 
            countText.text = string.Format("{0:N0}", int.Parse(coinCount, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture));

            //Go through the changed inventory and generate notifications for all of the changed items
            List<string> keys = UnboundedInventory.StackStringsFromSubscription(sub);
            if (checkItems == null)
                checkItems = new HashSet<Item>();
            checkItems.Clear();
            UnboundedInventory oldInv = dummyInventory;
            dummyInventory = new UnboundedInventory();
            for (int i = 0; i < keys.Count; i++)
            {
                if (sub.TryGetObjectKey(keys[i], out ItemStack stack))
                {
                    dummyInventory.PushItem(stack.item, stack.Count());
                    if (stack.item.set && stack.item.item != null)
                        checkItems.Add(stack.item.item);
                }
            }
            if (oldInv != null)
            {
                for (int i = 0; i < oldInv.stacks.Count; i++)
                {
                    if (oldInv.stacks[i].item.set && oldInv.stacks[i].item.item != null)
                        checkItems.Add(oldInv.stacks[i].item.item);
                }
                // Each notification shows the change in coin value, not in item count. For
                // example, old count 3, new count 5 and coinValue 10 gives "+20" followed by the
                // localized coin word. A drop from 5 to 3 gives "-20", where the minus comes from
                // number formatting because the prefix is empty.
                foreach (var item in checkItems)
                {
                    int count = dummyInventory.ItemCount(item.inventoryItem);
                    int oldCount = oldInv.ItemCount(item.inventoryItem);
                    if (oldCount != count)
                    {
                        notifier.AddNotification
                            (
                            item.uiTexture,
                            string.Format("{0}{1:N0} {2}", count > oldCount ? "+" : "", (count - oldCount) * item.coinValue, LocalizationManager.GetTranslation(ItemDatabase.singleton.coinLocalizedString))
                            , 1.5f
                            );
                    }
                }
            }
        }
    }

    public void Quit() => Application.Quit();

    public void QuitToMenu()
    {
        Overlord.main.QuitToMenu();
    }

    public bool InChatState() => currentState == InteractionState.ChatUI;
    public bool InLoadingState() => currentState == InteractionState.Loading;

    /// <summary>
    /// Sets up a zero-width loading bar, then waits each frame until the "SNH" int array is
    /// present. That array is passed to Noise.SetHash before sectorLoader.LoadFromScratch runs. The
    /// pos argument is not read in this method.
    /// </summary>
    IEnumerator LoadFromScratchAtPos(Vector3 pos)
    {
        SwitchState(InteractionState.Loading);

        loadingTransform.anchorMin = new Vector2(0, 0);
        loadingTransform.anchorMax = new Vector2(0, 1);
        loadingTransform.offsetMin = new Vector2(0, 0);
        loadingTransform.offsetMax = new Vector2(0, 0);

        int[] hash;
        while (!Overlord.main.controller.saveSubscription.TryGetObjectKey("SNH", out hash))
            yield return new WaitForEndOfFrame();
        Noise.SetHash(hash);

        sectorLoader.LoadFromScratch();

        float spawnedFrac = 0f;
        float neededLoadedRatio = 0.6f;
        // Waits until every scratch-loaded sector is in and at least 60% of spawned objects are
        // created. The bar width is the midpoint of the sector fraction and the spawn fraction
        // scaled against 0.6. For example, 30 of 60 sectors and spawnedFrac 0.3 (0.3/0.6 = 0.5)
        // give width 0.5; all sectors plus 0.6 spawned give 1.
        while (sectorLoader.loadedSectorCount < sectorLoader.sectorsLoadingFromScratch || spawnedFrac < neededLoadedRatio)
        {
            yield return new WaitForEndOfFrame();
            loadingTransform.anchorMin = new Vector2(0, 0);
            spawnedFrac = (float)WorldController.create_made / WorldController.create_sum;
            float progress = Mathf.Lerp(sectorLoader.loadedSectorCount / (float)sectorLoader.sectorsLoadingFromScratch, Mathf.Clamp01(spawnedFrac / neededLoadedRatio), 0.5f);
            loadingTransform.anchorMax = new Vector2(progress, 1f);
        }

        yield return ClearLoadingScreen();

        // After the fade-out, a save that stores "1" under "PetPetted" goes straight to Moving. A
        // save with any other value, or without the key, starts the standard opening chat.
        string petPetted = null;
        if (controller.saveSubscription.TryGetStructKey("PetPetted", out petPetted))
        {
            if (petPetted == "1")
                SwitchState(InteractionState.Moving);
            else
                SetupChat(ItemDatabase.singleton.standardUniverseGenerationParameters.startingQuest_Chat0);
        }
        else
        {
            SetupChat(ItemDatabase.singleton.standardUniverseGenerationParameters.startingQuest_Chat0);
        }
    }

    public void SwitchToMoving()
    {
        SwitchState(InteractionState.Moving);
    }

    /// <summary>
    /// The ChatUI setup case in SwitchState reads nextChat, so it is assigned before the switch. A
    /// null chat leaves the state unchanged.
    /// </summary>
    public void SetupChat(ChatDefinition chat)
    {
        if (chat != null)
        {
            nextChat = chat;
            SwitchState(InteractionState.ChatUI);
        }
    }

    /// <summary>
    /// Uses the player's current item, not the button. Items whose modelObjectType is "Fence" use
    /// fence placement, and all others use general placement. Moving the button to last sibling
    /// draws it above its siblings. With no current item nothing changes.
    /// </summary>
    public void SetToBuilding(GameObject button)
    {
        Item item = player.CurrentItem();
        if (item != null)
        {
            if (item.modelObjectType == "Fence")
                SwitchState(InteractionState.PlacingFence);
            else
                SwitchState(InteractionState.Placing);
            if (button != null)
                button.transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// On regaining focus, re-runs EnableFPS (cursor lock, reticle, FPS control) for the listed
    /// first-person states. Menu and chat states keep their free cursor, and states not listed,
    /// such as Driving, HoldingPet or UsingTool, are not touched.
    /// </summary>
    private void OnApplicationFocus(bool focusState)
    {
        if (focusState)
        {
            switch (currentState)
            {
                case InteractionState.Moving:
                case InteractionState.PlacingPipe:
                case InteractionState.PlacingFence:
                case InteractionState.Placing:
                case InteractionState.Deconstructing:
                    EnableFPS();
                    break;
            }
        }
    }
    
    /// <summary>
    /// Per-frame dispatch. Menu-like states switch the control system to the Menu action set and
    /// first-person states to FPS, before reading input for that state.
    /// </summary>
    private void Update()
    {
        RefreshDebug();

        if(Overlord.main.isCinematic && Input.GetKeyDown(KeyCode.F5))
            ToggleCinematicMode();

        switch(currentState)
        {

            case InteractionState.DemoScreens:
                // Confirm is ignored for 0.25 s after entering DemoScreens, because
                // previousDemoScreenTime is set only in SwitchState. Each later Confirm shows the
                // next scene, and Confirm on the last scene returns to Moving.
                if (controlSystem.GetButtonDown(ControlType.Confirm) && previousDemoScreenTime + 0.25f <= Time.time)
                {
                    if(demoSceneIndex + 1 < demoScenes.Length)
                    {
                        demoScenes[demoSceneIndex].SetActive(false);
                        demoSceneIndex += 1;
                        demoScenes[demoSceneIndex].SetActive(true);
                    }
                    else
                    {
                        SwitchState(InteractionState.Moving);
                    }
                }
                break;

            case InteractionState.MenuBox:
                EnsureMenuSet();
                // The 0.2 s guard since stateSwitchTime stops close inputs from acting in the
                // first moments after the menu opens.
                if(Time.time - stateSwitchTime > 0.2f && (controlSystem.GetButtonDown(ControlType.CloseMenu) || controlSystem.GetButtonDown(ControlType.OpenBuild) || controlSystem.GetButtonDown(ControlType.Cancel)))
                {
                    SwitchState(InteractionState.Moving);
                }
                break;

            case InteractionState.ChatUI:
                EnsureMenuSet();
                if(controlSystem.GetButtonDown(ControlType.Confirm))
                {
                    // The chat window decides whether this Confirm only advances the text or ends
                    // the chat; SwitchToMoving is handed over as the callback for ending it.
                    _menuBoxUI.chatWindow.HitContinue(SwitchToMoving);
                }
                break;

            case InteractionState.InspectorUI:
                EnsureMenuSet();
                if (controlSystem.GetButtonDown(ControlType.CloseMenu))
                    SwitchState(InteractionState.Moving);
                else
                    StandardInputs(null);
                break;

            // Unlike InspectorUI, StandardInputs also runs on the frame that switched to Moving,
            // so an OpenBuild or OpenMenu press in the same frame can switch state again.
            case InteractionState.InspectorUI3D:
                EnsureMenuSet();
                if (controlSystem.GetButtonDown(ControlType.CloseMenu))
                    SwitchState(InteractionState.Moving);
                StandardInputs(null);
                break;
            
            case InteractionState.ChoosingItemUI:
                EnsureMenuSet();
                if(controlSystem.GetButtonDown(ControlType.CloseMenu) || controlSystem.GetButtonDown(ControlType.Cancel) || controlSystem.GetButtonDown(ControlType.OpenBuild))
                {
                    SwitchState(InteractionState.Moving);
                }
                break;

            case InteractionState.Moving:
                controlSystem.SetActionSet(ActionSet.FPS);
                MovingUpdate();
                break;

            case InteractionState.Driving:
                controlSystem.SetActionSet(ActionSet.FPS);
                DrivingUpdate();
                break;

            case InteractionState.PlacingFence:
                controlSystem.SetActionSet(ActionSet.FPS);
                placementSystem.PlacingFenceUpdate();
                promptBar.gameObject.SetActive(true);
                promptBar.Clear();
                // The Place prompt reads Build when the player has none of the current item left,
                // and Place otherwise.
                if (player.ItemCount(player.CurrentItem()) <= 0)
                    promptBar.AddPrompt(ControlType.Place, ScriptLocalization.Actions.Build);
                else
                    promptBar.AddPrompt(ControlType.Place, ScriptLocalization.Actions.Place);
                promptBar.AddPrompt(ControlType.Deconstruct, ScriptLocalization.Actions.Cancel);
                promptBar.Resolve();
                StandardInputs(null);
                break;

            case InteractionState.PlacingPipe:
                PlacingPipeUpdate();
                break;

            case InteractionState.HoldingStick:
                controlSystem.SetActionSet(ActionSet.FPS);
                HoldingStickUpdate();
                break;
            
            case InteractionState.UsingTool:
                ToolsUpdate();
                break;

            case InteractionState.HoldingPet:
                controlSystem.SetActionSet(ActionSet.FPS);
                // The held pet's kinematic body is driven to a point in front of the camera, at
                // its size plus 1 unit, and turned 90 degrees about the camera's up axis each
                // frame.
                Rigidbody holdingBody = holding.GetComponent<Rigidbody>();
                holdingBody.MovePosition(targetCamera.transform.position + targetCamera.transform.forward * (holding.size + 1f));
                holdingBody.MoveRotation(targetCamera.transform.rotation * Quaternion.AngleAxis(90, targetCamera.transform.up));

                CustomItemReferenceHolder customRef = holding.GetComponent<CustomItemReferenceHolder>();
                if (customRef != null)
                {                
                    // Petting is rate-limited by pettingInterval. Each accepted press plays the
                    // pet's purr sound with a random value from 0 to 0.1 as its last argument and
                    // spawns a heart emote parented to the pet.
                    if(lastPetTime + pettingInterval <= Time.time && controlSystem.GetButtonDown(ControlType.Interact))
                    {
                        lastPetTime = Time.time;
                        audioSystem.PlayFXGroup(customRef.customItem.purrGroup, holding.transform.position, 0f, 1f, UnityEngine.Random.Range(0f, 0.1f));
                        GameObject heart = GameObject.Instantiate(pettingEmotePrefab);
                        heart.transform.position = holding.transform.position;
                        heart.transform.SetParent(holding.transform);
                        heart.transform.localRotation = Quaternion.AngleAxis(180f, Vector3.up);
                    }
                }
                // SwitchState runs first because its HoldingPet cleanup makes the body
                // non-kinematic and clears holding. Velocity is then set on the cached
                // holdingBody, which throws the pet along the camera's forward direction at 10
                // units per second. Deconstruct drops it without a throw.
                if(controlSystem.GetButtonDown(ControlType.Place))
                {
                    SwitchState(InteractionState.Moving);
                    holdingBody.velocity = targetCamera.transform.forward * 10f;
                }
                if(controlSystem.GetButtonDown(ControlType.Deconstruct))
                {
                    SwitchState(InteractionState.Moving);
                }
                break;

            case InteractionState.Placing:
                controlSystem.SetActionSet(ActionSet.FPS);
                PlacingUpdate();
                break;

            case InteractionState.Deconstructing:
                controlSystem.SetActionSet(ActionSet.FPS);
                if (controlSystem.GetButton(ControlType.Deconstruct))
                {
                    // After each of the first destroys, a gap of deconstructingGapTime must pass
                    // before a new target is accepted; after the third destroy there is no gap.
                    // While the gap is running, the else branch below drops the target and stops
                    // the loop sound.
                    bool discount = deconstructingCount > 2 || Time.time - prevDeconstructingEnd > deconstructingGapTime;
                    WorldObjectViewer newDeconstructing = null;
                    if (discount && CursorGridMemberHit(cursorRaycastLeeway, out newDeconstructing, out Vector3 point, out Vector3 normal, out RaycastHit _))
                    {
                        if(newDeconstructing != null && newDeconstructing.item.gridMember_canDestroy)
                        {
                            // A new target restarts the timer and the loop sound: the previous
                            // loop index is ended before a new one is started at the target, and
                            // highlighting is moved to it.
                            if (currentlyDeconstructing != newDeconstructing)
                            {
                                StandardClear();
                                deconstructingStart = Time.time;
                                currentlyDeconstructing = newDeconstructing;
                                deconstructingSprite.sprite = newDeconstructing.item.uiTexture;
                                audioSystem.EndFXGroupLooping(deconstructingLoopIndex, 0f);
                                deconstructingLoopIndex = audioSystem.PlayFXGroupLooping(deconstructingSound, newDeconstructing.transform.position, 0f, 1f, 0f);
                                
                                SetHighlight(currentlyDeconstructing.gameObject, standardHighlightGroup, standardInputOutput);
                            }
                            // The hold time shrinks as a chain of destroys goes on: max(0.2, (3 -
                            // count) * 0.2) gives 0.6 s for the first destroy, 0.4 s for the
                            // second and 0.2 s from the third on. After more than 10 destroys it
                            // drops to 0.03 s. deconstructingCount resets to 0 each time
                            // Deconstructing is entered.
                            float destroyTime = 0.2f;
                            destroyTime = Mathf.Max(destroyTime, (3 - deconstructingCount) * destroyTime);
                            if (deconstructingCount > 10)
                            {
                                destroyTime = 0.03f;
                            }
                            float progress = (Time.time - deconstructingStart) / destroyTime;
                            if (progressMesh != null)
                                progressMesh.SetProgress(progress);
                            // Completion removes the local object at once through the prediction
                            // and also sends the destroy request. deconstructingStart and
                            // prevDeconstructingEnd restart the hold timer and the gap. Clearing
                            // currentlyDeconstructing means the next object under the cursor is
                            // treated as a new target on the next frame.
                            if (Time.time > deconstructingStart + destroyTime)
                            {
                                controller.RequestDestroyPrediction(currentlyDeconstructing);
                                requests.RequestDestroy(playerSubscription.objectID, currentlyDeconstructing.objectID);

                                progressMesh.SetProgress(0f);
                                deconstructingStart = Time.time;
                                prevDeconstructingEnd = Time.time;
                                deconstructingCount++;
                                audioSystem.PlayFXGroup(settings.destroyedSound, newDeconstructing.transform.position, 0f, 1f, 0f);
                                
                                fps.ScreenShake(destructionShakeMag, destructionShakeFreq, destructionShakeDur, -Vector3.forward);

                                GameObject poofObj = GameObject.Instantiate(destructionPoof);
                                poofObj.transform.position = currentlyDeconstructing.transform.position;
                                poofObj.transform.localScale = Vector3.one * Mathf.Max(currentlyDeconstructing.item.worldRadius, 1f);

                                // For items that return something when destroyed, the grab
                                // animation plays and the deconstructing monitor is set to the
                                // returned inventory item, its sprite and a delta of -1.
                                if(currentlyDeconstructing.item.gridMember_destroyGivesItem)
                                {
                                    deconstructingAnimator.SetBool("Grab", true);
                                    deconstructingMonitor.SetDelta(-1);
                                    deconstructingMonitor.SetSubscription(playerSubscription);
                                    deconstructingMonitor.SetItem(currentlyDeconstructing.item.inventoryItem.item);
                                    deconstructingFinishedSprite.sprite = currentlyDeconstructing.item.inventoryItem.item.uiTexture;
                                }
                                currentlyDeconstructing = null;
                                StandardClear();
                            }
                        }
                    }
                    else
                    {
                        currentlyDeconstructing = null;
                        audioSystem.EndFXGroupLooping(deconstructingLoopIndex, 0f);
                        deconstructingLoopIndex = -1;
                        StandardClear();
                    }
                    StandardInputs(newDeconstructing);
                    if (currentlyDeconstructing != null)
                    {
                        promptBar.gameObject.SetActive(true);
                        promptBar.Clear();
                        promptBar.AddPrompt(ControlType.Deconstruct, LocalizationManager.GetTranslation(currentlyDeconstructing.item.destroyTerm));
                        promptBar.Resolve();
                    }
                    else
                        promptBar.gameObject.SetActive(false);
                }
                else
                {
                    SwitchState(InteractionState.Moving);
                }
                break;
            case InteractionState.Loading:
                break;
                
            case InteractionState.TutorialInterrupt:
                break;
        }
    }

    /// <summary>
    /// Neither argument is read. SetToBuilding(null) picks the state from player.CurrentItem(), so
    /// the chosen item has to be current in PlayerConstruction by the time this runs.
    /// </summary>
    public void SetBuildItem(Item item, GameObject uiElement)
    {
        SetToBuilding(null);
    }

    /// <summary>
    /// F10 toggles hover debugging on the controller. While it is on, MovingUpdate requests debug
    /// data for the hovered object and stores its subscription here, and this method shows the
    /// "debug_vals" text once that key is present.
    /// </summary>
    public void RefreshDebug()
    {
        if (Input.GetKeyDown(KeyCode.F10))
        {
            controller.debugOnHover = !controller.debugOnHover;
        }
        if (controller.debugOnHover)
        {
            if (debugTargetSubscription != null)
            {
                debugPanel.SetActive(true);
                if (debugTargetSubscription.TryGetObjectKey("debug_vals", out string debugVals))
                {
                    debugText.text = debugVals;
                }
            }
        }
        else
        {
            debugPanel.SetActive(false);
        }
    }

    private void HoldingStickUpdate()
    {
        if (controlSystem.GetButtonDown(ControlType.Deconstruct))
        {
            SwitchState(InteractionState.Moving);
        }
        StandardInputs(null);
    }

    private void HoldingStickSetup()
    {
        uiStates.SwitchState("", false, 0.5f);
        EnableFPS();
    }

    /// <summary>
    /// Hides the stick visuals and releases the prediction created in StickBuild. Once the object
    /// has a server-assigned ID above 0, it is deparented from the player and saved; until then a
    /// coroutine waits for the ID. Removing BallAndStringSim stops the object from following the
    /// string.
    /// </summary>
    private void HoldingStickCleanup()
    {
        for (int i = 0; i < stickParents.Length; i++)
            stickParents[i].SetActive(false);
        if (stickPrediction != null)
        {
            var viewer = stickPrediction.GetComponent<WorldObjectViewer>();
            if (viewer.objectID > 0)
            {
                requests.RequestDeparent(playerSubscription.objectID, viewer.objectID);
                requests.RequestSave(playerSubscription.objectID, viewer.objectID);
            }
            else
                StartCoroutine(StickCleanupCheck(viewer));
            Destroy(stickPrediction.GetComponent<BallAndStringSim>());
        }
        stickPrediction = null;
    }

    /// <summary>
    /// Polls once per frame until the viewer gets a non-zero ID, then sends the same deparent and
    /// save requests as the immediate path. It keeps its own reference to the viewer because
    /// stickPrediction is cleared right away.
    /// </summary>
    IEnumerator StickCleanupCheck(WorldObjectViewer viewer)
    {
        while (viewer.objectID == 0)
            yield return new WaitForEndOfFrame();
        requests.RequestDeparent(playerSubscription.objectID, viewer.objectID);
        requests.RequestSave(playerSubscription.objectID, viewer.objectID);
    }

    /// <summary>
    /// Converts the stick end's world position into the local space of the
    /// ParentingPositionOffset's actualParent, because that is where the build request is placed
    /// and parented to the player's object. A local prediction is created at the same local
    /// position and registered under the returned prediction ID. The string sim's length is the
    /// current distance from anchor to end.
    /// </summary>
    public void StickBuild(Item item)
    {
        for (int i = 0; i < stickParents.Length; i++)
            stickParents[i].SetActive(true);
        var parentingPositions = GetComponent<ParentingPositionOffset>();
        var world = parentingPositions.actualParent.InverseTransformPoint(stickEnd.position);
        var predictionID = requests.RequestBuild(playerSubscription.objectID, item.type, world, 0f, playerSubscription.objectID, true);
        stickPrediction = _viewerFactory.Create(item);
        stickPrediction.transform.SetParent(parentingPositions.actualParent.transform, false);
        stickPrediction.transform.localPosition = world;
        controller.AddPrediction(stickPrediction, predictionID);
        var stickSim = stickPrediction.AddComponent<BallAndStringSim>();
        stickSim.length = (stickEnd.position - stickAnchor.position).magnitude;
        stickSim.accelModifier = stringAccelMod;
        stickSim.targetModifier = stringTargetMod;
        stickSim.anchorTransform = stickAnchor;
        stickSim.stringRenderer = stickLine;
        SwitchState(InteractionState.HoldingStick);
    }

    /// <summary>
    /// DisableFPS(false, false, true) keeps the cursor locked but hides the reticle and stops FPS
    /// control, so DrivingUpdate can move the camera rig instead. The panel's "linkedDrivable" key,
    /// if present and resolvable, supplies drivingItem.
    /// </summary>
    private void DrivingSetup()
    {
        currentlyDriving.StartDriving(playerSubscription.objectID);
        DisableFPS(false, false, true);
        if(currentlyDriving.linkedViewer.subscription.TryGetStructKey("linkedDrivable", out ulong linkedDriveableID))
        {
            if(controller.GetClientSubscription(linkedDriveableID) is ViewSubscription linkedSub && linkedSub != null)
            {
                drivingItem = linkedSub.representing.transform;
            }
        }
        
        promptBar.gameObject.SetActive(true);
        var prompts = currentlyDriving.prompts;
        // Panel-specific prompts replace the bar's contents only when the panel defines some. The
        // OpenMenu cancel prompt is added in every case.
        if (prompts != null && prompts.Length > 0)
        {
            promptBar.Clear();
            for (int i = 0; i < prompts.Length; i++)
            {
                promptBar.AddPrompt(prompts[i].type, LocalizationManager.GetTranslation(prompts[i].prompt));
            }
        }
        promptBar.AddPrompt(ControlType.OpenMenu, ScriptLocalization.Actions.Cancel);
        promptBar.Resolve();
    }

    private void DrivingCleanup()
    {
        // DrivingUpdate rotates fps.transform directly, so the controller's stored angles are
        // synced to the current rotation before control returns; then the panel is released and
        // FPS control is re-enabled.
        fps.SetEuler(fps.transform.eulerAngles);
        if (currentlyDriving != null)
            currentlyDriving.StopDriving();
        EnableFPS();
    }

    /// <summary>
    /// SmoothDamp's velocity state has to live between frames, so it is a field rather than a
    /// local.
    /// </summary>
    Vector3 drivingPosVelo = Vector3.zero;
    /// <summary>
    /// Each frame the view turns toward the panel's visual target (slerp factor 3.5 times
    /// deltaTime) and the body eases to a point targetPlayerDistance behind targetPlayerPos along
    /// that look direction. If the panel has disappeared, this returns to Moving.
    /// </summary>
    private void DrivingUpdate()
    {
        if(currentlyDriving == null)
            SwitchState(InteractionState.Moving);
        else
        {
            var targetPlayerPos = currentlyDriving.targetPlayerPos;
            Quaternion targetLookRot = Quaternion.LookRotation(currentlyDriving.GetVisualTarget() - fps.transform.position);
            fps.transform.rotation = Quaternion.Slerp(fps.transform.rotation, targetLookRot, 3.5f * Time.deltaTime);
            Vector3 targetPos = targetPlayerPos.transform.position + targetLookRot * -Vector3.forward * currentlyDriving.targetPlayerDistance;
            fps.transform.position = Vector3.SmoothDamp(fps.transform.position, targetPos, ref drivingPosVelo, currentlyDriving.positionSmoothTime);
        }
        if (controlSystem.GetButtonDown(ControlType.OpenMenu))
            SwitchState(InteractionState.Moving);
    }

    /// <summary>
    /// The target state is collected in nextState and applied once at the end, so later checks in
    /// this method override earlier ones. eHandled marks that the Place press was already used, by
    /// a pipe connection or a world button, so the Place fallback at the end does not start
    /// building.
    /// </summary>
    private void MovingUpdate()
    {
        WorldObjectViewer member;
        placementSystem.ClearPipeHighlight();
        bool eHandled = false;
        var nextState = InteractionState.Moving;
        promptBar.Clear();
        promptBar.AddPrompt(ControlType.OpenBuild, ScriptLocalization.Actions.Build);
        promptBar.Resolve();
        if (CursorGridMemberHit(cursorRaycastLeeway, out member, out Vector3 point, out Vector3 normal, out RaycastHit hit))
        {
            Item item = member.item;
            if(controller.debugOnHover)
            {
                requests.RequestDebug(playerSubscription.objectID, member.objectID);
                debugTargetSubscription = member.subscription;
            }
                
            // Highlighting is rebuilt only when the hovered object changes, or every frame for
            // objects with RebuildHighlight, so that an unchanged hover does not redo the work.
            if ((member.GetComponent<RebuildHighlight>() != null || member.gameObject != standardHighlightGroup.prevHighlight))
            {
                StandardClear();
                SetHighlight(member.gameObject, standardHighlightGroup, standardInputOutput);
            }
            //Allow for custom highlighting type
            if (member.TryGetComponent(out IHighlightable highlightable))
            {
                if(highlightable != lastHighlighted && lastHighlighted != null)
                {
                    lastHighlighted.Unhighlight();
                }
                highlightable.Highlight();
                lastHighlighted = highlightable;
            }
            else if (lastHighlighted != null)
            {
                lastHighlighted.Unhighlight();
                lastHighlighted = null;
            }

            if (controlSystem.GetButtonDown(ControlType.Deconstruct) && item.gridMember_canDestroy)
                nextState = InteractionState.Deconstructing;

            if(item.gridMember_canDestroy)
                promptBar.AddPrompt(ControlType.Deconstruct, LocalizationManager.GetTranslation(item.destroyTerm));

            // Grabbable is looked up on the exact transform that was hit, not on member, so only
            // the object whose collider was hit can be picked up.
            var grabbable = hit.transform.gameObject.GetComponent<Grabbable>();
            if(grabbable != null)
            {
                SetHighlight(grabbable.gameObject, standardHighlightGroup, standardInputOutput);
                if(controlSystem.GetButtonDown(ControlType.Interact))
                {
                    holding = grabbable;
                    nextState = InteractionState.HoldingPet;
                }
            }

            var worldButton = hit.transform.GetComponent<WorldButton>();
            if(worldButton != null)
            {
                eHandled = true;
                standardHighlightGroup.ClearHighlighted();
                SetHighlight(worldButton.gameObject, standardHighlightGroup, standardInputOutput);
                if(controlSystem.GetButtonDown(ControlType.Interact))
                {
                    worldButton.Click();
                }
                promptBar.AddPrompt(ControlType.Interact, ScriptLocalization.Actions.Press);
            }
            bool canInteract = true;
            // A missing "wobject_interactable" key counts as interactable; the value the failed
            // lookup wrote is overwritten with true.
            if(member.subscription.TryGetStructKey("wobject_interactable", out canInteract) == false)
            {
                canInteract = true;
            }

            if(canInteract && member.item.interactTerm != null)
            {
                promptBar.AddPrompt(ControlType.Interact, LocalizationManager.GetTranslation(member.item.interactTerm));

                // Pets are excluded from this local prediction and poke sound. This branch sends
                // no request itself; the server request is sent in the rootParent branch below.
                if(controlSystem.GetButtonDown(ControlType.Interact) && !ItemDatabase.singleton.Pets.Contains(member.item))
                {
                    member.InteractPrediction(playerSubscription);
                    AudioGroupSystem.fxSystem.PlayFXGroup(member.item.pokeAudio, member.transform.position);
                }
            }

            ManualControlPanelViewer manualPanel = hit.transform.GetComponent<ManualControlPanelViewer>();
            // GetComponentInParent checks the object itself first, so for an active member this
            // returns member itself.
            WorldObjectViewer rootParent = member.GetComponentInParent<WorldObjectViewer>();
            //If we don't have a manual control panel and we are interactable, interact with the highlighted object
            if (canInteract && rootParent != null && manualPanel == null && ItemDatabase.singleton.IsInteractable(rootParent.item))
            {
                if (controlSystem.GetButtonDown(ControlType.Interact))
                {
                    if (rootParent is IInteractPrediction inProc)
                        inProc.InteractPrediction(playerSubscription);
                    tipTracker.CheckInteract(rootParent);
                    requests.RequestInteract(playerSubscription.objectID, rootParent.subscription.objectID);
                }
            }
            else if (manualPanel != null)
            {
                standardHighlightGroup.ClearHighlighted();
                promptBar.Clear();
                SetHighlight(manualPanel.gameObject, standardHighlightGroup, null, false);
                if(controlSystem.GetButtonDown(ControlType.Interact))
                {
                    currentlyDriving = manualPanel;
                    // Nulling member keeps StandardInputs from also opening the inspector on the
                    // same Interact press that starts driving. In other branches member stays set,
                    // so the same press can also open an inspector.
                    member = null;
                    nextState = InteractionState.Driving;
                }
                promptBar.AddPrompt(ControlType.Interact, ScriptLocalization.Actions.Drive);
            }

            // A hovered collider that PlacementSystem accepts as a pipe start turns Place into
            // Connect and enters pipe placement.
            if(placementSystem.CheckPipeSetup(hit.collider.gameObject))
            {
                promptBar.AddPrompt(ControlType.Place, ScriptLocalization.Actions.Connect);
                if(controlSystem.GetButtonDown(ControlType.Place))
                {
                    nextState = InteractionState.PlacingPipe;
                    eHandled = true;
                }
            }
        }
        else
        {
            StandardClear();
        }

        // The fallback build only starts when the current item has at least one unit in the
        // inventory.
        if (controlSystem.GetButtonDown(ControlType.Place) && !eHandled)
        {
            if(player.CurrentItem() != null && player.ItemCount(player.CurrentItem()) > 0)
            {
                if (player.CurrentItem().modelObjectType == "Fence")
                    nextState = InteractionState.PlacingFence;
                else
                    nextState = InteractionState.Placing;
            }
        }

        promptBar.Resolve();
        promptBar.gameObject.SetActive(promptBar.Count > 0);
        StandardInputs(member);

        if (nextState != InteractionState.Moving)
            SwitchState(nextState);
    }

    public Item currentTool {get; private set;}

    /// <summary>
    /// Setting the tool and entering UsingTool is the only way the tool prediction is created,
    /// because ToolsSetup runs as that state's setup.
    /// </summary>
    public void EquipTool(Item item)
    {
        currentTool = item;

        SwitchState(InteractionState.UsingTool);
    }

    /// <summary>
    /// With no tool or prefab, this switches away again from inside SwitchState's setup.
    /// currentState is already UsingTool at that point, so the nested call runs the UsingTool
    /// cleanup, which does nothing while toolPrediction is null, and then sets up Moving. Otherwise
    /// it follows the same build-request-plus-prediction pattern as StickBuild, anchored at
    /// toolAnchor.
    /// </summary>
    void ToolsSetup()
    {
        if(currentTool == null || currentTool.prefab == null)
        {
            SwitchState(InteractionState.Moving);
            return;
        }
        var parentingPositions = GetComponent<ParentingPositionOffset>();
        var world = parentingPositions.actualParent.InverseTransformPoint(toolAnchor.position);
        var predictionID = requests.RequestBuild(playerSubscription.objectID, currentTool.type, world, 0f, playerSubscription.objectID, true);
        toolPrediction = _viewerFactory.Create(currentTool);
        toolPrediction.transform.SetParent(parentingPositions.actualParent.transform, false);
        instantiatedPreview = toolPrediction.GetComponent<IToolPreview>();
        controller.AddPrediction(toolPrediction, predictionID);
    }

    GameObject toolPrediction;
    IToolPreview instantiatedPreview;

    /// <summary>
    /// A tool is temporary. The local prediction is removed and a destroy request is sent once the
    /// server ID exists; before that, ToolCleanupCheck waits for the ID.
    /// </summary>
    void ToolsCleanup()
    {
        if (toolPrediction != null)
        {
            var viewer = toolPrediction.GetComponent<WorldObjectViewer>();
            if (viewer.objectID > 0)
            {
                controller.RequestDestroyPrediction(viewer);
                //And request deletion of the true object
                requests.RequestDestroy(playerSubscription.objectID, viewer.objectID);
            }
            else
                StartCoroutine(ToolCleanupCheck(viewer));
            Destroy(toolPrediction.GetComponent<BallAndStringSim>());
        }
        toolPrediction = null;
    }

    IEnumerator ToolCleanupCheck(WorldObjectViewer viewer)
    {
        while (viewer.objectID == 0)
            yield return new WaitForEndOfFrame();
        controller.RequestDestroyPrediction(viewer);
        //And request deletion of the true object
        requests.RequestDestroy(playerSubscription.objectID, viewer.objectID);
    }

    /// <summary>
    /// Pressing and releasing Place each start or stop the local preview and send an interact
    /// request, so the server sees one interact on press and another on release. Requests are sent
    /// only once the tool has an ID above 0, so early presses only affect the preview. Holding
    /// Deconstruct leaves the tool.
    /// </summary>
    private void ToolsUpdate()
    {
        controlSystem.SetActionSet(ActionSet.FPS);
        if (controlSystem.GetButtonDown(ControlType.Place))
        {
            instantiatedPreview.BeginPreviewInteraction();
            //Interact with the tool
            var viewer = toolPrediction.GetComponent<WorldObjectViewer>();
            if (viewer.objectID > 0)
            {
                requests.RequestInteract(playerSubscription.objectID, viewer.objectID);
            }
        }
        else if (controlSystem.GetButtonUp(ControlType.Place))
        {
            instantiatedPreview.StopPreviewInteraction();
            var viewer = toolPrediction.GetComponent<WorldObjectViewer>();
            if (viewer.objectID > 0)
            {
                requests.RequestInteract(playerSubscription.objectID, viewer.objectID);
            }
        }
        else if (controlSystem.GetButton(ControlType.Deconstruct))
        {
            SwitchState(InteractionState.Moving);
        }
        StandardInputs(null);
    }

    /// <summary>
    /// Placement itself is handled by PlacementSystem; this method handles cursor lock, reticle
    /// animation, sound and prompts around it.
    /// </summary>
    private void PlacingSetup()
    {
        promptBar.gameObject.SetActive(true);
        EnableFPS();
        uiStates.SwitchState("Reticle", false, 0.5f);
        reticleAnimator.SetBool("Build", true);
        audioSystem.PlayFXGroup2D(placingSound, 0f, 0.8f);
        placementSystem.PlacingSetup(player.CurrentItem());
    }

    private void PlacingCleanup()
    {
        reticleAnimator.SetBool("Build", false);
        audioSystem.PlayFXGroup2D(unPlacingSound, 0f, 0.7f);
        promptBar.gameObject.SetActive(false);
        bottomLeftViewAnimator.SetBool(bottomLeftViewKey, false);

        placementSystem.PlacingCleanup();
    }

    private void PlacingUpdate()
    {
        promptBar.Clear();
        promptBar.AddPrompt(ControlType.Place, ScriptLocalization.Actions.Place);
        promptBar.AddPrompt(ControlType.RotateLeft, ScriptLocalization.Actions.Rotate);
        promptBar.AddPrompt(ControlType.RotateRight, ScriptLocalization.Actions.Rotate);
        promptBar.AddPrompt(ControlType.Cancel, ScriptLocalization.Actions.Cancel);
        promptBar.Resolve();

        // The rotate hint is shown once; the tip tracker records it and it appears as a 15-second
        // notification.
        if (!tipTracker.TipShown(TutorialTip.RotateBuildings))
        {
            tipTracker.SetTipShown(TutorialTip.RotateBuildings);
            var message = LocalizationManager.GetTranslation("Reference/Tip/RotateBuilding", true, 0, true, true);
            notifier.AddNotification(ItemDatabase.singleton.tutorialTipSprite, message, 15f, ItemDatabase.singleton.tutorialTipNotificationPrefab);
        }

        placementSystem.PlacingUpdate();

        // Returning right after the switch skips StandardInputs for this frame, so no other state
        // change can follow the cancel in the same frame.
        if (controlSystem.GetButtonDown(ControlType.Deconstruct) || controlSystem.GetButtonDown(ControlType.OpenMenu))
        {
            SwitchState(InteractionState.Moving);
            return;
        }

        StandardInputs(null);
    }

    /// <summary>
    /// Starts 1.6 units in front of the camera, so placement rays skip anything nearer than that.
    /// </summary>
    public Ray PlacementRay()
    {
        return new Ray(targetCamera.transform.position + targetCamera.transform.forward * 1.6f, targetCamera.transform.forward);
    }

    public bool FireAction() => controlSystem.GetButton(ControlType.Place);

    public bool FireActionUp() => controlSystem.GetButtonUp(ControlType.Place);

    public bool FireActionDown() => controlSystem.GetButtonDown(ControlType.Place);

    public bool CancelActionDown() => controlSystem.GetButtonDown(ControlType.OpenMenu) || controlSystem.GetButtonDown(ControlType.Deconstruct);

    public bool UsesAbsoluteRotation() => false;

    /// <summary>
    /// Tells the placement side to ignore the first fire it sees, which is the press that started
    /// placement.
    /// </summary>
    public bool IgnoreFirstFire() => true;

    public bool BuildAnimSelect() => controlSystem.GetButtonDown(ControlType.ClickMouse) || controlSystem.GetButtonDown(ControlType.Confirm);

    public bool BuildAnimBuild() => controlSystem.GetButtonDown(ControlType.MenuAction1) || controlSystem.GetButtonDown(ControlType.Cancel);

    /// <summary>
    /// Rotation speed carried across frames so rotation eases in and out rather than jumping.
    /// </summary>
    float placementRotationSpeed = 0f;
    /// <summary>
    /// Returns this frame's rotation delta. Speed moves toward +target (RotateRight), -target
    /// (RotateLeft) or 0 (neither or both), changing by at most rotationSpeedAdjustment per second.
    /// For example, target 180 and adjustment 720 reach full speed after 0.25 s, then give 3 per
    /// frame at 60 fps. Each call advances the speed, so it should be called once per frame.
    /// </summary>
    public float CurrentRotation()
    {
        float usedRotation = 0f;
        usedRotation += controlSystem.GetButton(ControlType.RotateRight) ? 1 : 0;
        usedRotation += controlSystem.GetButton(ControlType.RotateLeft) ? -1 : 0;
        placementRotationSpeed = Mathf.MoveTowards(placementRotationSpeed, usedRotation * settings.rotationSpeedTarget, settings.rotationSpeedAdjustment * Time.deltaTime);
        return placementRotationSpeed * Time.deltaTime;
    }

    public void PlacementOver()
    {
        SwitchState(InteractionState.Moving);
    }

    /// <summary>
    /// The shake starts 0.084 s plus fxDelay after the call.
    /// </summary>
    public void OnPlacementFX(float fxDelay)
    {
        fps.ScreenShake(placementShakeMag, placementShakeFreq, placementShakeDur, Vector3.up, 0.084f + fxDelay);
    }

    private void PlacingPipeSetup()
    {
        placementSystem.PlacingPipeSetup();
    }

    private void PlacingPipeUpdate()
    {
        controlSystem.SetActionSet(ActionSet.FPS);
        placementSystem.PlacingPipeUpdate();

        promptBar.gameObject.SetActive(true);
        promptBar.Clear();
        if (placementSystem.CurrentPipeItemCount() <= 0)
            promptBar.AddPrompt(ControlType.Place, ScriptLocalization.Actions.Build);
        else
            promptBar.AddPrompt(ControlType.Place, ScriptLocalization.Actions.Place);
        promptBar.AddPrompt(ControlType.Deconstruct, ScriptLocalization.Actions.Cancel);
        promptBar.Resolve();

        // Interact also leaves pipe placement here, along with Deconstruct.
        if (controlSystem.GetButtonDown(ControlType.Deconstruct) || controlSystem.GetButtonDown(ControlType.Interact))
            SwitchState(InteractionState.Moving);

        StandardInputs(null);
    }

    private void PlacingPipeCleanup()
    {
        promptBar.gameObject.SetActive(false);
        placementSystem.PlacingPipeCleanup();
    }

    public void Resume()
    {
        SwitchState(InteractionState.Moving);
    }

    /// <summary>
    /// Update has no handling for TutorialInterrupt, so leaving it depends on a call such as
    /// Resume. Its setup keeps the cursor locked while stopping FPS control.
    /// </summary>
    public void TutorialPause()
    {
        SwitchState(InteractionState.TutorialInterrupt);
    }

    /// <summary>
    /// Inputs shared by most gameplay states. The OpenBuild, OpenMenu and Interact checks can each
    /// call SwitchState in the same frame, and the last one applied wins.
    /// </summary>
    void StandardInputs(WorldObjectViewer member)
    {
        // The build menu opens only when the player's subscription has the construction upgrade's
        // key set to true.
        if (controlSystem.GetButtonDown(ControlType.OpenBuild) && playerSubscription.TrueKey(ItemDatabase.singleton.constructionUpgrade.subscriptionID))
        {
            SwitchState(InteractionState.ChoosingItemUI);
        }
        if (Time.time - stateSwitchTime > 0.2f && controlSystem.GetButtonDown(ControlType.OpenMenu))
        {
            // A queued "Call" takes over the next OpenMenu press: that chat opens instead of the
            // menu, and both the queue and the call-waiting animation are cleared.
            if (callWaiting > -1)
            {
                SetupChat(ItemDatabase.singleton.ChatSearch(callWaiting));
                callWaiting = -1;
                callWaitingAnimator.SetBool(callWaitingKey, false);
            }
            else
                SwitchState(InteractionState.MenuBox);
        }
        if (controlSystem.GetButtonDown(ControlType.Gesture))
        {
            fps.ScreenWiggle(0.5f, 15.8f, 0.8f, Vector3.forward);
            audioSystem.PlayFXGroup2D(playerEmoteSound, 0f, 0.3f);
            
            // Sends an emote request with the fixed value 1, alongside the local wiggle and sound.
            requests.RequestEmote(playerSubscription.objectID, 1);
        }
        if(controlSystem.GetButtonDown(ControlType.Interact) && member != null)
        {
            // The inspector state is entered only if _menuBoxUI returns a view for the member, and
            // lastOpened is remembered so the inspector cleanup can reset it.
            lastOpened = _menuBoxUI.OpenInspector(member);

            if(inspectFX != null)
                AudioGroupSystem.fxSystem.PlayFXGroup2D(inspectFX, 0f, inspectFXVolume);

            if (lastOpened != null)
                SwitchState(InteractionState.InspectorUI);
        }
    }

    /// <summary>
    /// stateSwitchTime feeds the 0.2 s input guards. Cleanup for the old state runs before
    /// currentState changes and setup runs after. Switching to the same state still runs both, and
    /// setups that switch again from inside (ToolsSetup) are nested calls that see the new state as
    /// current.
    /// </summary>
    private void SwitchState(InteractionState newState)
    {
        stateSwitchTime = Time.time;
        
        //Cleanup states
        switch(currentState)
        {
            case InteractionState.Loading:
                uiStates.SwitchState("Reticle", false, 0.5f);
                break;
                
            case InteractionState.HoldingPet:
                // Restores physics to the held pet and clears holding; the Place branch in Update
                // relies on this happening before it sets the throw velocity.
                holding.GetComponent<Rigidbody>().isKinematic = false;
                holding = null;
                break;

            case InteractionState.DemoScreens:
                tooltipUI.gameObject.SetActive(false);
                audioSystem.PlayFXGroup2D(windowOpenSound, 0f, 0.8f);
                uiStates.SwitchState("Reticle", false, 0.5f);
                break;

            case InteractionState.HoldingStick:
                HoldingStickCleanup();
                break;

            case InteractionState.UsingTool:
                ToolsCleanup();
                break;

            case InteractionState.MenuBox:
                tooltipUI.gameObject.SetActive(false);
                EventSystem.current.SetSelectedGameObject(null);
                EventSystemManualSelectionOverride.globalEnable = false;
                uiStates.SwitchState("Reticle", false, 0.5f);
                _menuBoxUI.SetHidden();
                break;

            case InteractionState.InspectorUI:
                if (lastOpened != null)
                    lastOpened.ResetView();
                tooltipUI.gameObject.SetActive(false);
                _menuBoxUI.SetHidden();
                uiStates.SwitchState("Reticle", false, 0.5f);
                EventSystemManualSelectionOverride.globalEnable = false;
                break;

            case InteractionState.InspectorUI3D:
                if (lastOpened != null)
                    lastOpened.ResetView();
                tooltipUI.gameObject.SetActive(false);
                uiStates.SwitchState("Reticle", false, 0.5f);
                break;

            case InteractionState.ChoosingItemUI:
                tooltipUI.gameObject.SetActive(false);
                audioSystem.PlayFXGroup2D(itemChoiceOpenSound, 0f, 1f);
                uiStates.SwitchState("Reticle", false, 0.5f);
                buildUI.Hide();
                promptBar.gameObject.SetActive(false);
                EventSystem.current.SetSelectedGameObject(null);
                EventSystemManualSelectionOverride.globalEnable = false;
                break;

            // Leaving Moving clears group highlights, pipe highlights and any custom
            // IHighlightable highlight, so they do not stay visible in menus or placement.
            case InteractionState.Moving:
                promptBar.gameObject.SetActive(false);
                StandardClear();
                placementSystem.ClearPipeHighlight();
                if (lastHighlighted != null)
                {
                    lastHighlighted.Unhighlight();
                }
                break;
            case InteractionState.ChatUI:
                tooltipUI.gameObject.SetActive(false);
                promptBar.gameObject.SetActive(false);
                EventSystem.current.SetSelectedGameObject(null);
                EventSystemManualSelectionOverride.globalEnable = false;
                uiStates.SwitchState("Reticle", false, 0.5f);
                _menuBoxUI.SetHidden();
                // Sets the menu box's beforeHidden value to ResearchPurchase after the chat
                // closes.
                _menuBoxUI.beforeHidden = MenuBoxUIMachine.State.ResearchPurchase;
                break;
            case InteractionState.Driving:
                DrivingCleanup();
                break;
            case InteractionState.Placing:
                PlacingCleanup();
                break;
            case InteractionState.PlacingPipe:
                PlacingPipeCleanup();
                break;

            case InteractionState.PlacingFence:
                placementSystem.PlacingFenceCleanup();
                break;
            // Stops the looping deconstruct sound and resets progress, so an unfinished hold
            // leaves no partial state behind.
            case InteractionState.Deconstructing:
                StandardClear();
                promptBar.gameObject.SetActive(false);
                deconstructingStart = Time.time;
                reticleAnimator.SetBool("Destroy", false);
                audioSystem.EndFXGroupLooping(deconstructingLoopIndex, 0f);
                progressMesh.SetProgress(0f);
                break;
        }

        previousState = currentState;
        currentState = newState;
        
        switch(currentState)
        {
            // Menu-like states stop FPS control and unlock the cursor, then enable manual UI
            // selection; the matching cleanup cases turn that selection off again.
            case InteractionState.MenuBox:
                DisableFPS(hideReticle: true);
                uiStates.SwitchState("", false, 0.5f);
                EventSystemManualSelectionOverride.globalEnable = true;
                _menuBoxUI.Unhide();
                break;

            case InteractionState.InspectorUI:
                DisableFPS(hideHUD: false);
                uiStates.SwitchState("", false, 0.5f);
                EventSystemManualSelectionOverride.globalEnable = true;
                _menuBoxUI.SwitchToInventory();
                break;
            case InteractionState.InspectorUI3D:
                DisableFPS(hideHUD: false);
                uiStates.SwitchState("", false, 0.5f);
                EventSystemManualSelectionOverride.globalEnable = true;
                break;

            case InteractionState.HoldingStick:
                HoldingStickSetup();
                break;

            case InteractionState.ChoosingItemUI:
                DisableFPS(hideReticle: true);
                buildUI.Show();
                promptBar.gameObject.SetActive(true);
                promptBar.Clear();
                promptBar.AddPrompt(ControlType.ClickMouse, ScriptLocalization.Actions.Place);
                promptBar.AddPrompt(ControlType.MenuAction1, ScriptLocalization.Actions.Build);
                promptBar.AddPrompt(ControlType.Cancel, ScriptLocalization.Actions.CloseMenu);
                promptBar.Resolve();
                audioSystem.PlayFXGroup2D(itemChoiceOpenSound, 0f, 1f);
                EventSystem.current.SetSelectedGameObject(null);
                EventSystemManualSelectionOverride.globalEnable = true;
                break;
            case InteractionState.ChatUI:
                DisableFPS(hideReticle: true);
                promptBar.gameObject.SetActive(true);
                promptBar.Clear();
                promptBar.AddPrompt(ControlType.Confirm, ScriptLocalization.Actions.Continue);
                promptBar.Resolve();
                uiStates.SwitchState("", false, 0.5f);
                EventSystemManualSelectionOverride.globalEnable = true;
                _menuBoxUI.Unhide();
                _menuBoxUI.SwitchToChat(nextChat);
                break;

            case InteractionState.TutorialInterrupt:
                DisableFPS(unlockCursor: false);
                break;

            // Shows only the first demo scene and hides the rest, so demoScenes needs at least one
            // element.
            case InteractionState.DemoScreens:
                DisableFPS(hideReticle: true);
                demoSceneIndex = 0;
                demoScenes[0].SetActive(true);
                for (int i = 1; i < demoScenes.Length; i++) demoScenes[i].SetActive(false);
                uiStates.SwitchState("DemoText", true, 0.5f);
                previousDemoScreenTime = Time.time;
                break;

            case InteractionState.UsingTool:
                ToolsSetup();
                break;

            case InteractionState.Moving:
                uiStates.SwitchState("Reticle", false, 0.5f);
                EnableFPS();
                break;

            case InteractionState.Driving:
                DrivingSetup();
                break;
            case InteractionState.HoldingPet:
                holding.GetComponent<Rigidbody>().isKinematic = true;
                StandardClear();
                EnableFPS();
                break;
            case InteractionState.Placing:
                PlacingSetup();
                break;

            case InteractionState.PlacingFence:
                EnableFPS();
                placementSystem.PlacingFenceSetup();
                break;
            case InteractionState.PlacingPipe:
                PlacingPipeSetup();
                break;
            // Resetting deconstructingCount makes the first destroy of each new hold use the
            // slowest timing (0.6 s).
            case InteractionState.Deconstructing:
                uiStates.SwitchState("Reticle", false, 0.5f);
                promptBar.gameObject.SetActive(true);
                reticleAnimator.SetBool("Destroy", true);
                currentlyDeconstructing = null;
                deconstructingCount = 0;
                EnableFPS();
                break;
        }
    }

    /// <summary>
    /// Does nothing when VR is enabled. Otherwise it restores FPS control, shows the reticle,
    /// clears fps's pending move and locks and hides the cursor.
    /// </summary>
    void EnableFPS()
    {
        if(!GlobalVREnabler.enabled)
        {
            fps.enabled = true;
            reticle.SetActive(true);
            fps.ClearNextMove();
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        }
    }

    /// <summary>
    /// Skipped under VR. unlockCursor and hideReticle are applied independently, and FPS control is
    /// always turned off in the non-VR path.
    /// </summary>
    void DisableFPS(bool unlockCursor = true, bool hideHUD = true, bool hideReticle = true)
    {
        if(!GlobalVREnabler.enabled)
        {
            if (hideReticle)
            {
                reticle.SetActive(false);
            }
            if (unlockCursor)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                EventSystemManualSelectionOverride.ignoreNextMouseMove = true;
            }
            fps.enabled = false;
        }
    }

    /// <summary>
    /// Tries five parallel rays along the camera's forward direction, up to 10 units long: from the
    /// camera, then offset right, left, up and down by leeway. The first hit wins, which gives the
    /// reticle some tolerance around thin targets. On a miss all outputs are zero.
    /// </summary>
    bool CursorPosHit(float leeway, out Vector3 point, out Vector3 normal, out Vector4i pos)
    {
        if (WorldposHit(targetCamera.transform.position, out point, out normal, out pos, 10f)) return true;
        if (WorldposHit(targetCamera.transform.position + targetCamera.transform.right * leeway , out point, out normal, out pos, 10f)) return true;
        if (WorldposHit(targetCamera.transform.position - targetCamera.transform.right * leeway, out point, out normal, out pos, 10f)) return true;
        if (WorldposHit(targetCamera.transform.position + targetCamera.transform.up * leeway, out point, out normal, out pos, 10f)) return true;
        if (WorldposHit(targetCamera.transform.position - targetCamera.transform.up * leeway, out point, out normal, out pos, 10f)) return true;
        point = Vector3.zero; normal = Vector3.zero; pos = Vector4i.zero;
        return false;
    }

    Ray CameraRay() => new Ray(targetCamera.transform.position, targetCamera.transform.forward);

    /// <summary>
    /// Estimates where a ray meets the terrain from the height function alone, without physics. A
    /// level or upward ray goes maxDistance horizontally. Otherwise the distance is height times
    /// horizontal length divided by max(-1, dir.y - 0.4), clamped to [0, maxDistance]. For example,
    /// 2 units above ground with direction (0, -0.6, 0.8) gives 2 * 0.8 / 1 = 1.6, shorter than the
    /// 2.67 of an exact flat-plane hit. The result's y is snapped to the terrain height.
    /// </summary>
    public static Vector3 VirtualRaycast(Ray ray, float maxDistance = 8f)
    {
        float height = ray.origin.y - HeightFuncSafe(ray.origin);
        Vector3 dir = ray.direction;
        dir.y = 0;
        float forwardDistance;
        if (ray.direction.y >= 0)
        {
            forwardDistance = maxDistance;
        }
        else
        {
            forwardDistance = -height * dir.magnitude / Mathf.Max(-1, ray.direction.y - 0.4f);
            forwardDistance = Mathf.Clamp(forwardDistance, 0f, maxDistance);
        }
        dir = dir.normalized * forwardDistance;
        Vector3 result = ray.origin + dir;
        result.y = HeightFuncSafe(result);
        return result;
    }

    bool WorldposHit(Vector3 startPos, out Vector3 point, out Vector3 normal, out Vector4i pos, float maxDistance = 10f)
    {
        var r = new Ray(startPos, targetCamera.transform.forward);
        float dist = maxDistance;
        return WorldposHit(r, out point, out normal, out pos, dist);
    }

    /// <summary>
    /// Raycasts only against layer 16. A hit on a WorldGenBlock maps the hit triangle to its grid
    /// cell through triangleMap; Unity reports triangleIndex only for mesh colliders. Any other hit
    /// is pushed 0.2 units into the surface along the negative normal before taking the closest
    /// grid position, so a point on a face maps to the cell behind it.
    /// </summary>
    public bool WorldposHit(Ray r, out Vector3 point, out Vector3 normal, out Vector4i pos, float maxDistance = 5f)
    {
        point = normal = Vector3.zero;
        pos = Vector4i.zero;
        RaycastHit hit;
        int mask = 1 << 16;
        var _p = Physics.Raycast(r, out hit, maxDistance, mask);
        if (_p)
        {
            var gridBlock = hit.transform.GetComponent<WorldGenBlock>();
            if (gridBlock != null)
            {
                point = hit.point;
                normal = hit.normal;
                pos = gridBlock.triangleMap[hit.triangleIndex];
                return true;
            }
            else
            {
                point = hit.point;
                normal = hit.normal;
                pos = WorldManager.ClosestGridPos(new v3(hit.point - hit.normal * 0.2f));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same five-ray pattern as CursorPosHit, with length pipePlacementForwardDistance from the
    /// placement settings. On a miss, member is null and normal is Vector3.one, and hit keeps
    /// whatever the last (downward-offset) raycast wrote.
    /// </summary>
    private bool CursorGridMemberHit(float leeway, out WorldObjectViewer member, out Vector3 point, out Vector3 normal, out RaycastHit hit, bool ignorePlacementColliders = true)
    {
        if (GridMemberHit(targetCamera.transform.position, out member, out point, out normal, out hit, ignorePlacementColliders, placementSystem.settings.pipePlacementForwardDistance))
            return true;
        if (GridMemberHit(targetCamera.transform.position + targetCamera.transform.right * leeway, out member, out point, out normal, out hit, ignorePlacementColliders, placementSystem.settings.pipePlacementForwardDistance))
            return true;
        if (GridMemberHit(targetCamera.transform.position - targetCamera.transform.right * leeway, out member, out point, out normal, out hit, ignorePlacementColliders, placementSystem.settings.pipePlacementForwardDistance))
            return true;
        if (GridMemberHit(targetCamera.transform.position + targetCamera.transform.up * leeway, out member, out point, out normal, out hit, ignorePlacementColliders, placementSystem.settings.pipePlacementForwardDistance))
            return true;
        if (GridMemberHit(targetCamera.transform.position - targetCamera.transform.up * leeway, out member, out point, out normal, out hit, ignorePlacementColliders, placementSystem.settings.pipePlacementForwardDistance))
            return true;
        member = null; point = Vector3.zero; normal = Vector3.one;
        return false;
    }

    private bool GridMemberHit(Vector3 pos, out WorldObjectViewer member, out Vector3 point, out Vector3 normal, out RaycastHit hit, bool ignorePlacementColliders, float maxDistance = 5f)
    {
        var r = new Ray(pos, targetCamera.transform.forward);
        float dist = maxDistance;
        // Passing the hover-debug flag lets objects marked ignoreHighlight be picked while
        // debugging.
        return GridMemberHit(r, out member, out point, out normal, out hit, ignorePlacementColliders, dist, debugEnabled: controller.debugOnHover);
    }

    /// <summary>
    /// All layers except 5 and 22; that is, ~(1 &lt;&lt; 5) &amp; ~(1 &lt;&lt; 22).
    /// </summary>
    public static int DefaultRaycastMask => ~(1 << uiLayer) & ~(1 << postProcessLayer);

    /// <summary>
    /// Physics.Raycast returns only the nearest collider, so an object that is ignored here still
    /// blocks anything behind it. If GetComponentInParent finds no viewer, the loop checks each
    /// ancestor directly. A hit counts only if a viewer with a non-null item is found and that item
    /// is not ignoreHighlight, unless debugEnabled is set.
    /// </summary>
    public static bool GridMemberHit(Ray r, out WorldObjectViewer member, out Vector3 point, out Vector3 normal, out RaycastHit hit, bool ignorePlacementColliders, float maxDistance = 5f, bool debugEnabled = false)
    {
        member = null;
        point = normal = Vector3.zero;
        int mask = DefaultRaycastMask;
        if (ignorePlacementColliders)
            mask &= ~(1 << placementRaycastLayer);
        var hitAnything = Physics.Raycast(r, out hit, maxDistance, mask);
        if (hitAnything)
        {
            var grandParent = hit.collider.transform;
            member = hit.collider.gameObject.GetComponentInParent<WorldObjectViewer>();
            while (member == null && grandParent.parent != null)
            {
                grandParent = grandParent.parent;
                member = grandParent.gameObject.GetComponent<WorldObjectViewer>();
            }
            bool ignore = member != null && member.item != null && member.item.ignoreHighlight && !debugEnabled;
            if (member != null && member.item != null && !ignore)
            {
                point = hit.point;
                normal = hit.normal;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The prefab overload below clears the input/output ghosts at its end, so the item's
    /// input/output ghosts are added only after it returns. This happens only when the prefab has a
    /// WorldObjectViewer.
    /// </summary>
    public static void SetGhost(Vector3 pos, GhostRendererGroup ghostGroup, InputOutputViewGroup inputOutputGhosts, HighlightGroup highlightGroup, Item item, bool additive = false, Material overrideMaterial = null)
    {
        SetGhost(pos, ghostGroup, inputOutputGhosts, highlightGroup, item.prefab, additive, overrideMaterial);
        if (item.prefab.GetComponent<WorldObjectViewer>() != null)
        {
            inputOutputGhosts.SetGhostInputsOutputs(item, ghostGroup.ghostParent, null, -1);
        }
    }

    /// <summary>
    /// Without additive, ghostFilterIndex is reset so AddGhost starts again from the first ghost
    /// slot; additive calls append after ghosts already placed. Every MeshFilter, including ones on
    /// inactive children, gets a ghost shifted by the prefab root's position. HideUnused then hides
    /// slots this call did not fill.
    /// </summary>
    public static void SetGhost(Vector3 pos, GhostRendererGroup ghostGroup, InputOutputViewGroup inputOutputGhosts, HighlightGroup highlightGroup, GameObject prefab, bool additive = false, Material overrideMaterial = null)
    {
        ghostGroup.ghostParent.SetActive(true);

        ghostGroup.ghostParent.transform.position = pos;

        var filters = prefab.GetComponentsInChildren<MeshFilter>(true);

        if (!additive)
            ghostGroup.ghostFilterIndex = -1;

        for (int i = 0; i < filters.Length; i++)
        {
            var g = ghostGroup.AddGhost(filters[i]);
            if(g != null)
                g.transform.localPosition -= prefab.transform.position;
        }
        ghostGroup.HideUnused();
        inputOutputGhosts.Clear(true);
    }

    /// <summary>
    /// Cinematic mode hides the whole HUD canvas and turns highlighting off, because SetHighlight
    /// returns early while disableHighlighting is set.
    /// </summary>
    public void ToggleCinematicMode()
    {
        currentlyCinematicMode = !currentlyCinematicMode;
        disableHighlighting = currentlyCinematicMode;
        StandardClear();
        canvasParent.gameObject.SetActive(!currentlyCinematicMode);
    }

    /// <summary>
    /// With showInputOutput set, this reads the highlighted object's WorldObjectViewer item
    /// directly, so the object needs that component; manual panels pass false. The input/output
    /// ghost parent is added to the same highlight group, so both are cleared together.
    /// </summary>
    private void SetHighlight(GameObject highlighted, HighlightGroup group, InputOutputViewGroup inputOutputGhosts, bool showInputOutput = true)
    {
        if (disableHighlighting)
            return;
        group.SetHighlight(highlighted);
        if(showInputOutput)
        {
            WorldObjectViewer worldObjView = highlighted.GetComponent<WorldObjectViewer>();
            inputOutputGhosts.SetGhostInputsOutputs(worldObjView.item, highlighted, worldObjView, hidingInputOutputIndex);
            group.AddHighlight(inputOutputGhosts.ghostParent);
        }
    }

    /// <summary>
    /// Null-checks make this callable before SetSubscription has built the groups, which happens
    /// through ToggleCinematicMode or focus events. It unhighlights lastHighlighted but does not
    /// clear the reference.
    /// </summary>
    private void StandardClear()
    {
        if(standardHighlightGroup != null)
        {
            standardHighlightGroup.ClearHighlighted();
        }
        if (standardInputOutput != null)
        {
            standardInputOutput.Clear(true);
        }
        if (lastHighlighted != null)
            lastHighlighted.Unhighlight();
    }

    bool currentlyCinematicMode;

    [HideInInspector]
    static public Vector3 xAxis = new Vector3(1f, 0f, 0f);
    [HideInInspector]
    static public Vector3 yAxis = new Vector3(0f, 1f, 0f);
    [HideInInspector]
    static public Vector3 zAxis = new Vector3(0f, 0f, 1f);
    [HideInInspector]
    static public Vector3 wAxis = Vector3.zero;
    LineSegmentManager lineSegments => controller.GetLineManagerForSub(playerSubscription);

    /// <summary>
    /// Called every frame in menu-like states so the Menu action set stays active; the first-person
    /// states set FPS the same way.
    /// </summary>
    void EnsureMenuSet()
    {
        controlSystem.SetActionSet(ActionSet.Menu);
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    int demoSceneIndex;
    public GameObject[] demoScenes;

    float previousDemoScreenTime;
    float previousPowerMaterialOverrideTime;

    [Header("Audio for when placement changes")]
    public AudioGroup placementChange;
    public float placementChangeVolume;

    /// <summary>
    /// Deconstruct chain state: the current target, when its hold started, when the last destroy
    /// finished (for the gap check), how many destroys this hold has done, and the looping sound's
    /// index from PlayFXGroupLooping (-1 after a stop).
    /// </summary>
    WorldObjectViewer currentlyDeconstructing;
    float deconstructingStart;
    float prevDeconstructingEnd;
    int deconstructingCount;
    int deconstructingLoopIndex;

    float lastPetTime;
    [Header("Petting nonsense")]
    public float pettingInterval;
    public float pettingPowerMultiplier;
    public GameObject pettingEmotePrefab;

    [Header("Main Menu Summon Parameters")]
    float lastMenuSummonTime;
    public float summonFlipDistance;

    [Header("Debug Inspector")]
    public GameObject debugPanel;
    public TMPro.TextMeshProUGUI debugText;
    [HideInInspector]
    public ViewSubscription debugTargetSubscription;

    [Header("Stick")]
    public GameObject[] stickParents;
    public Transform stickEnd;
    public Transform stickAnchor;
    public LineRenderer stickLine;
    public float stringAccelMod;
    public float stringTargetMod;
    GameObject stickPrediction;
    Grabbable holding;

    ManualControlPanelViewer currentlyDriving;
    Transform drivingItem;

    [Header("Tool Info")]
    public Transform toolAnchor;

    /// <summary>
    /// Time of the last SwitchState, which the 0.2 s guards in Update and StandardInputs measure
    /// from.
    /// </summary>
    float stateSwitchTime;

    /// <summary>
    /// Chat shown by the next switch into ChatUI; SetupChat writes it just before switching.
    /// </summary>
    public ChatDefinition nextChat;

    GhostRendererGroup defaultGhost;

    public float ghostRotationSpeed;
    public Material ghostMaterial;
    int ghostRotIndex;

    private HighlightGroup standardHighlightGroup;
    private IHighlightable lastHighlighted;

    [Header("Player Emotes")]
    public AudioGroup playerEmoteSound;
}
