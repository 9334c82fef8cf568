/*
 * Drives a Unity VR player rig. SetSubscription positions the rig on the subscribed point and
 * builds a dependency-injection subcontainer with per-hand state: ghost renderers, highlights,
 * build bar, placement system and pointers. It then waits for a world hash key before loading
 * sectors and possibly opening a chat. Each frame, Update does nothing until that setup has
 * finished. It then applies snap turning and one of three locomotion modes picked from the
 * options, keeps the rig height within bounds of the terrain, fades a vignette while moving, and
 * sends throttled head-pose updates to the request dispatcher. Last, it runs the per-hand tool
 * selector, wrist watch, petting and chat logic. HandVRStateInfo holds every mutable per-hand
 * value and adapts that hand's controller input to PlacementSystem and BuildAnim. Inject must run
 * before SetSubscription, since setup reads the injected settings and services.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using Unity.Collections;
using Unity.Mathematics;
using Valve.VR;
using Valve.VR.InteractionSystem;
using UnityEngine;
using EventSystem = UnityEngine.EventSystems.EventSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Zenject;

/// <summary>
/// Acts as both a view object and the controllable player of the world controller; all per-frame
/// work is gated on SetSubscription having completed.
/// </summary>
public class VRPlayerInteraction : MonoBehaviour, IViewObject, WorldController.IControllablePlayer
{
    private DiContainer container;
    private MenuBoxUIMachine menuBoxUI;
    private Settings settings;
    private WorldController controller;
    private AsyncSectorLoader asyncLoader;
    private GreebleManager greebleManager;
    private TetraConstruct.Settings flatScreenSettings;
    private PlayerRequestDispatcher requests;
    private VRToolFactory toolFactory;
    private OptionsManager options;
    private FPSControl.Settings fpsSettings;
    /// <summary>
    /// Seconds the movement button hints stay up after the control type changes, measured from
    /// previousShowTime.
    /// </summary>
    private float showHintTotalTime = 5;
    private float turningMoveSpeed = 360;

    /// <summary>
    /// Tools offered by the hand selector, in the order ToolSelectionSetup lays them out along the
    /// hand's right axis; index i here matches index i of stateSelectors and
    /// stateSelectionStartPositions.
    /// </summary>
    private eVRTool[] availableTools = new eVRTool[] {
        eVRTool.Hammer,
        eVRTool.Placer,
        eVRTool.Inspector,
        eVRTool.Menu
    };
    
    /// <summary>
    /// Zenject method injection that only stores references. GreebleManager is optional and may be
    /// null, which SetSubscription allows for with a null-conditional call.
    /// </summary>
    [Inject]
    public void Inject([InjectOptional] GreebleManager greebleManager, DiContainer container, MenuBoxUIMachine menuBoxUI, AsyncSectorLoader asyncLoader, WorldController controller, Settings settings,TetraConstruct.Settings flatScreenSettings, PlayerRequestDispatcher requests, OptionsManager options,FPSControl.Settings fpsSettings)
    {
        this.fpsSettings = fpsSettings;
        this.greebleManager = greebleManager;
        this.options = options;
        this.requests = requests;
        this.menuBoxUI = menuBoxUI;
        this.container = container;
        this.settings = settings;
        this.flatScreenSettings = flatScreenSettings;
        this.controller = controller;
        this.asyncLoader = asyncLoader;
    }

    /// <summary>
    /// Main setup entry: places and scales the rig, builds the audio system and tool factory, wires
    /// both hands, adds the UI input module, raises the setup flag and starts the deferred world
    /// load.
    /// </summary>
    public void SetSubscription(ViewSubscription subscription)
    {
        playerSubscription = subscription;

        asyncLoader.Setup(transform);
        v3 pos = subscription.pos;

        // Moves the rig so the head, not the rig root, lands on the subscribed position, keeping
        // the head-to-root offset. Example: root (0,0,0), head (0.2,1.7,0), target (10,5,10) gives
        // root (9.8,3.3,10). The offset is measured before the scale change below.
        transform.position = (transform.position - playerHeadTransform.position) + (pos).vector3;
        
        transform.localScale = Vector3.one * settings.scalingFactor;
        menuBoxUI.transform.localScale = Vector3.one * settings.menuScalingFactor;
        menuBoxUI.parentCanvas.worldCamera = vrCamera.GetComponent<Camera>();
        menuBoxUI.playerSub = playerSubscription;
        
        // Audio system for this player, built from the flat-screen settings, with the same source
        // count passed for both count arguments.
        audioSystem = AudioGroupSystem.BuildSystem(flatScreenSettings.audioSourceCount,flatScreenSettings.audioSourceCount,flatScreenSettings.fxGroup).GetComponent<AudioGroupSystem>();
        
        // Child container so tools built by the factory can receive this player's subscription,
        // audio system and this component without those bindings reaching the parent container.
        var playerSubcontainer = container.CreateSubContainer();
        playerSubcontainer.BindInstance(subscription);
        playerSubcontainer.BindInstance(audioSystem);
        playerSubcontainer.BindInstance(this);
        toolFactory = playerSubcontainer.Instantiate<VRToolFactory>();

        GameObject[] stateSelectionPrefabs = settings.stateSelectionPrefabs;

        greebleManager?.Setup();

        // Builds one hand's object graph in its own child container, so AsSingle bindings and the
        // IController bindings resolve to that hand only and never leak to the other hand.
        Action<Valve.VR.InteractionSystem.Hand, HandVRStateInfo> setupHand = (Valve.VR.InteractionSystem.Hand hand, HandVRStateInfo usingInfo) =>
        {
            usingInfo.player = this;
            
            usingInfo.stateSelectionStartPositions = new Vector3[stateSelectionPrefabs.Length + 1];
            usingInfo.stateSelectors = new GameObject[] {};

            var localSubcontainer = playerSubcontainer.CreateSubContainer();
            // The AsSingle ghost is the instance Resolve returns and any other resolver in this
            // container receives. The two extra ghosts come from Instantiate, so they are separate
            // objects.
            localSubcontainer.Bind<GhostRendererGroup>().AsSingle();
            usingInfo.ghost = localSubcontainer.Resolve<GhostRendererGroup>();
            usingInfo.ghost.Setup();
            
            var deconstructGhost = localSubcontainer.Instantiate<GhostRendererGroup>();
            var replacementGhost = localSubcontainer.Instantiate<GhostRendererGroup>();
            deconstructGhost.Setup();
            replacementGhost.Setup();

            GhostRendererGroup[] groups = new GhostRendererGroup[] {
                usingInfo.ghost,
                deconstructGhost,
                replacementGhost
            };
            // The three ghosts reach PlacementSystem only, ordered main, deconstruct, replacement.
            localSubcontainer.BindInstance(groups).WhenInjectedInto<PlacementSystem>();

            localSubcontainer.Bind<HighlightGroup>().AsSingle();
            usingInfo.highlights = localSubcontainer.Resolve<HighlightGroup>();
            usingInfo.highlights.Setup();
            
            localSubcontainer.Bind<InputOutputViewGroup>().AsSingle();
            usingInfo.inputOutput = localSubcontainer.Resolve<InputOutputViewGroup>();
            usingInfo.inputOutput.Initialize();

            // BuildAnim gets the rig transform and this hand's info as its controller, so
            // build-bar input comes from this hand's actions.
            localSubcontainer.Bind<Transform>().FromInstance(this.transform).WhenInjectedInto<BuildAnim>();
            localSubcontainer.Bind<BuildAnim.IController>().To<HandVRStateInfo>().FromInstance(usingInfo);

            // The build bar prefab is instantiated through the hand container so its components
            // get the bindings above.
            var barInstance = localSubcontainer.InstantiatePrefab(settings.buildBarPrefab);
            BuildAnim wheel = barInstance.GetComponentInChildren<BuildAnim>();
            wheel.SetSubscription(playerSubscription);
            usingInfo.buildBar = wheel;
            usingInfo.buildBarCanvas = barInstance.GetComponent<Canvas>();
            // With worldPositionStays false the bar keeps its local pose under the rig, so it
            // inherits the rig scale.
            barInstance.transform.SetParent(transform,false);

            var errorViewer = barInstance.GetComponentInChildren<ErrorViewer>();
            // The error viewer is optional in the prefab; the wheel is only given one when it
            // exists.
            if (errorViewer != null)
            {
                wheel.SetErrorViewer(errorViewer);
            }
            
            var invMonitors = barInstance.GetComponentsInChildren<InventoryTotalMonitor>();
            // These bindings must exist before the PlacementSystem below is instantiated, because
            // Zenject resolves its dependencies at that moment.
            localSubcontainer.BindInstance(invMonitors).AsTransient();
            
            localSubcontainer.Bind<ViewSubscription>().FromInstance(playerSubscription).WhenInjectedInto<PlacementSystem>();
            localSubcontainer.Bind<PlacementSystem.IController>().To<HandVRStateInfo>().FromInstance(usingInfo);

            usingInfo.placementSystem = localSubcontainer.Instantiate<PlacementSystem>();
            usingInfo.placementSystem.OneTimeSetup();
            
            usingInfo.hand = hand;
            usingInfo.source = hand.handType;

            usingInfo.wristWatch = hand.GetComponentInChildren<WristWatchStatus>();
            
            // Each hand gets its own unparented teleport line, which TeleportMovement positions
            // and toggles every frame.
            usingInfo.teleportPointerObject = Instantiate(settings.teleportLaserPrefab.gameObject);

            var uiEventSystem = EventSystem.current;
            
            // The UI laser pointer is tied to the event system current at setup time.
            WorldPointer pointer = WorldPointer.BuildFromSettings(new WorldPointer.Settings() {
                hitPrefab = settings.uiLaserHitPrefab,
                laserPrefab = settings.uiLaserPrefab.gameObject
            },uiEventSystem,hand);
            usingInfo.uiPointer = pointer;
        };

        // selectionPosition is read later by CurrentRotation and PlacementRay, which use it as the
        // placement pose of this hand.
        leftStateInfo = new HandVRStateInfo();
        leftStateInfo.selectionPosition = selectionCollisionPosLeft;
        setupHand(leftController,leftStateInfo);

        rightStateInfo = new HandVRStateInfo();
        rightStateInfo.selectionPosition = selectionCollisionPosRight;
        setupHand(rightController,rightStateInfo);

        // The input module is added to the event system's object and given both hands' UI
        // pointers. The setup flag is raised only after both hands exist, so Update never runs on
        // half-built state.
        SteamVRInputModule steamInput = EventSystem.current.gameObject.AddComponent<SteamVRInputModule>();
        steamInput.m_trackedControllers2 = new [] {leftStateInfo.uiPointer,rightStateInfo.uiPointer};
        setup = true;

        // Loading is deferred to a coroutine because it must wait for the hash key to appear in
        // the save data.
        StartCoroutine(LoadFromScratchAtPos(subscription.pos));
    }

    /// <summary>
    /// Both stay null until SetSubscription runs.
    /// </summary>
    private HandVRStateInfo leftStateInfo;
    private HandVRStateInfo rightStateInfo;
    
    public void ResetView()
    {
        
    }

    public void UpdateView()
    {
    }
    
    /// <summary>
    /// Assigned in SetSubscription; the server move request in Update checks it for null before
    /// use.
    /// </summary>
    public ViewSubscription playerSubscription;

    private AudioGroupSystem audioSystem;

    /// <summary>
    /// Checks the save subscription once per frame, at end of frame, until the "SNH" int array key
    /// exists. It then seeds Noise with it and loads sectors from scratch.
    /// </summary>
    IEnumerator LoadFromScratchAtPos(Vector3 pos)
    {
        int[] snh;
        while (!Overlord.main.controller.saveSubscription.TryGetObjectKey("SNH", out snh))
        {
            yield return new WaitForEndOfFrame();
        }
        Noise.SetHash(snh);
        asyncLoader.LoadFromScratch();
        // The opening chat is shown when the "PetPetted" key is missing or holds any value other
        // than "1".
        if (controller.saveSubscription.TryGetStructKey("PetPetted", out string petpetted))
        {
            if (petpetted != "1")
            {
                SetupChat(ItemDatabase.singleton.standardUniverseGenerationParameters.startingQuest_Chat0);
            }
        }
        else
        {
            SetupChat(ItemDatabase.singleton.standardUniverseGenerationParameters.startingQuest_Chat0);
        }
    }

    /// <summary>
    /// Summons the menu box in front of the head, then switches it to the given chat.
    /// </summary>
    private void SetupChat(ChatDefinition chat)
    {
        SetupMenu(playerHeadTransform,menuBoxUI.GetComponent<PhysicsTowardsTransform>(),settings.menuSummonDistanceForward,settings.menuSummonDistanceVertical);
        menuBoxUI.SwitchToChat(chat);
    }

    bool hintsVisible;
    /// <summary>
    /// Shows the text hint for the movement action that matches previousControlType, so callers
    /// must update that field first.
    /// </summary>
    void ShowMovementHints(Hand hand)
    {
        hintsVisible = true;
        previousShowTime = Time.time; 
        switch (previousControlType)
        {
            case OptionsManager.VRControlType.Gladiator:
                ControllerButtonHints.ShowTextHint(hand,SteamVR_Actions.default_WorldGrab,ScriptLocalization.Actions.GrabWorld,true);
                break;
            case OptionsManager.VRControlType.Teleport:
                ControllerButtonHints.ShowTextHint(hand,SteamVR_Actions.default_Teleport,ScriptLocalization.UI_Options.VRTeleport,true);
                break;
            case OptionsManager.VRControlType.Joystick:
                ControllerButtonHints.ShowTextHint(hand, SteamVR_Actions.default_SmoothMove, ScriptLocalization.Actions.Move, true);
                break;
        }
    }

    private void Update()
    {
        if (!setup)
        {
            return;
        }
        
        // Both hands are re-enabled every frame, so deactivating them from elsewhere lasts at most
        // one frame.
        leftController.gameObject.SetActive(true);
        rightController.gameObject.SetActive(true);

        // previousControlType starts at the enum's zero value, so hints also appear on the first
        // frame whenever the option differs from that default.
        var controlType = options.vrControlType;
        if (controlType != previousControlType)
        {
            previousControlType = controlType;
            ShowMovementHints(leftController);
            ShowMovementHints(rightController);
        }

        if (hintsVisible && Time.time - previousShowTime > showHintTotalTime)
        {
            ControllerButtonHints.HideAllButtonHints(leftController);
            ControllerButtonHints.HideAllTextHints(leftController);
            ControllerButtonHints.HideAllButtonHints(rightController);
            ControllerButtonHints.HideAllTextHints(rightController);
        }

        // Snap turning runs before locomotion, so this frame's movement is applied after the rig
        // has been rotated.
        TurnControls(leftStateInfo);
        TurnControls(rightStateInfo);

        // Only the largest candidate move is kept. In joystick mode both sticks are evaluated and
        // the stronger one wins rather than being summed. Example: left gives magnitude 0.1 and
        // right 0.3, so the right move is used.
        Vector3 playerMove = Vector3.zero;
        Vector3 worldMovement = Vector3.zero;
        if (controlType == OptionsManager.VRControlType.Gladiator)
        {
            worldMovement = DragMovement(leftController, leftStateInfo, rightController, rightStateInfo);
            if (worldMovement.magnitude > playerMove.magnitude)
            {
                playerMove = worldMovement;
            }
        }
        else if (controlType == OptionsManager.VRControlType.Joystick)
        {
            worldMovement = JoystickMovement(leftController, leftStateInfo);
            if (worldMovement.magnitude > playerMove.magnitude)
            {
                playerMove = worldMovement;
            }
            worldMovement = JoystickMovement(rightController, rightStateInfo);
            if (worldMovement.magnitude > playerMove.magnitude)
            {
                playerMove = worldMovement;
            }
        }
        else if (controlType == OptionsManager.VRControlType.Teleport)
        {
            // Teleport moves the rig inside TeleportMovement itself, so playerMove stays zero and
            // the movement vignette does not trigger.
            TeleportMovement(leftController, leftStateInfo);
            TeleportMovement(rightController, rightStateInfo);
        }

        transform.position = transform.position + playerMove;
        // Keeps the rig between 2 units below and maxHeight above the terrain under it. Example:
        // floor 10, maxHeight 3; rig y 15 becomes 13, rig y 7 gives diff -3, clamped to -2, so y
        // becomes 8.
        float floorHeight = TetraConstruct.HeightFuncSafe(transform.position);
        float feetHeightDiff = transform.position.y - floorHeight;
        feetHeightDiff = math.clamp(feetHeightDiff, -2, fpsSettings.maxHeight);
        Vector3 finalPos = transform.position;
        finalPos.y = floorHeight + feetHeightDiff;

        transform.position = finalPos;

        // While moving more than 0.01 units in a frame, the target is Lerp(0.5, 1, amount);
        // otherwise it is 0. The value moves 2.5 per second, so a 0-to-1 fade takes 0.4 s.
        // Intensity and smoothness share the value.
        if (options.vrVignetteAmount > 0)
        {
            float power = playerMove.magnitude;
            if (VRPostFXVolume.profile.TryGet(out Vignette vignette))
            {
                float storedVignettePower = vignette.intensity.value;
                float maxVignette = Mathf.Lerp(0.5f, 1, options.vrVignetteAmount);
                float targetVignette = power > 0.01f ? maxVignette : 0;
                float moveTowardsSpeed = 2.5f;
                storedVignettePower = Mathf.MoveTowards(storedVignettePower, targetVignette, moveTowardsSpeed * Time.deltaTime);
                vignette.intensity.value = storedVignettePower;
                vignette.smoothness.value = storedVignettePower;
            }
        }
        else
        {
            // With the vignette option at zero, any leftover vignette is cleared at once instead
            // of fading.
            if (VRPostFXVolume.profile.TryGet(out Vignette vignette))
            {
                vignette.intensity.value = 0;
                vignette.smoothness.value = 0;
            }
        }
        
        // Sends at most once per 0.1 s. The speed is the rig distance since the last send divided
        // by the elapsed time. Example: 0.3 units in 0.12 s gives 2.5. The first send reports 0,
        // because the zero vector marks no previous position.
        if (playerSubscription != null && lastServerMovementUpdate + movementServerUpdateInterval < Time.time)
        {
            float speed = 0;
            float d = Time.time - lastServerMovementUpdate;
            if (lastServerMovementPos != Vector3.zero)
            {
                speed = (transform.position - lastServerMovementPos).magnitude;
            }
            lastServerMovementPos = transform.position;
            lastServerMovementUpdate = Time.time;
            requests.RequestPlayerMove(playerSubscription.objectID, (v3) playerHeadTransform.position,new quat(playerHeadTransform.rotation),(speed/d));
        }

        // VRUpdate re-derives the hand info from the hand, so the state argument only supplies the
        // value passed in.
        VRUpdate(leftController, leftStateInfo.state);
        VRUpdate(rightController, rightStateInfo.state);
    }

    void VRUpdate(Hand hand, VRInteractionState state)
    {
        // Any hand other than the left controller is treated as the right one.
        HandVRStateInfo info = hand == leftController ? leftStateInfo : rightStateInfo;

        WristWatchUpdate(hand,info);

        ToolSelectionExpand(hand,info);
        
        // An active tool can claim the menu button; while it does, a menu press does not toggle
        // the selector.
        bool capturing = info.currentTool != null && info.currentTool.GetComponent<IVRTool>().CapturingMenuButton();
        
        bool expandingTool = info.expandingTool;
        // A menu press opens the selector when closed, and otherwise destroys the selectors the
        // hand is not holding.
        if (!capturing && info.menuButtonDown)
        {
            if (!expandingTool)
            {
                ToolSelectionSetup(info);
            }
            else
            {
                DestroyTools(info);
            }
        }
        
        // Petting only works once the player's subscription has the petting upgrade key set true.
        if (playerSubscription.TrueKey(ItemDatabase.singleton.pettingUpgrade1.subscriptionID))
        {
            var hits = Physics.OverlapSphere(hand.transform.position, settings.pettingSphereRadius);

            // Per-hand list of (object id, accumulated time). A touched pet gains 2·dt per
            // overlap, then every entry loses dt, so one overlap nets +dt per frame and an
            // untouched entry decays at dt per frame.
            List<(ulong, float)> petToTimePetted = info.petToTimePetted;
            var dt = Time.deltaTime;
            
            for (int i = 0; i < hits.Length; i++)
            {
                PetViewer pv = hits[i].GetComponentInParent<PetViewer>();
                if (pv != null)
                {
                    bool interactible = true;
                    // Pets without the interactable key count as interactable.
                    if (!pv.subscription.TryGetStructKey("wobject_interactable", out interactible))
                    {
                        interactible = true;
                    }
                    
                    if (interactible)
                    {
                        //Check if already has
                        bool found = false;
                        for (int j = 0; j < petToTimePetted.Count; j++)
                        {
                            if (petToTimePetted[j].Item1 == pv.objectID)
                            {
                                // Negative leftovers are clamped to zero before adding, and every
                                // overlapping collider belonging to the same pet adds again.
                                var newVal = Mathf.Max(petToTimePetted[j].Item2,0) + (dt * 2);
                                petToTimePetted[j] = (pv.objectID, newVal);
                                found = true;
                            }
                        }

                        if (!found)
                        {
                            // The haptic pulse fires only when a pet newly enters the list, not on
                            // every frame of contact.
                            hand.TriggerHapticPulse(settings.pettingTriggerHapticPulseTime);
                            petToTimePetted.Add((pv.objectID,2 * dt));
                        }
                    }
                }
            }

            for (int i = 0; i < petToTimePetted.Count; i++)
            {
                var pettingVal = petToTimePetted[i];
                var timeVal = pettingVal.Item2;

                // An entry that would reach zero or below is removed. RemoveAtSwapBack moves the
                // last entry into slot i, so i is decremented to examine that slot next.
                if (timeVal - dt <= 0)
                {
                    petToTimePetted.RemoveAtSwapBack(i);
                    i--;
                }
                else
                {
                    petToTimePetted[i] = (pettingVal.Item1, timeVal - dt);
                }
            }

            // When the accumulated time passes pettingTriggerTime, an interact request is sent and
            // the entry resets to 0 while staying in the list. Example: trigger time 1 at 60 fps
            // nets 1/60 per frame, so it fires after about 61 frames of contact. If contact stops,
            // the zeroed entry is removed the next frame and a new touch pulses again.
            for (int i = 0; i < petToTimePetted.Count; i++)
            {
                var id = petToTimePetted[i].Item1;
                if (petToTimePetted[i].Item2 > settings.pettingTriggerTime)
                {
                    var sub = controller.GetClientSubscription(id);
                    requests.RequestInteract(playerSubscription.objectID, id);

                    petToTimePetted[i] = (id, 0);
                }
            }
        }

        // While the menu shows a chat, a UI interact press advances it; UnsummonMenu is passed as
        // the callback.
        if (menuBoxUI.currentState == MenuBoxUIMachine.State.Chat && hand.uiInteractAction.stateDown)
        {
            menuBoxUI.chatWindow.HitContinue(UnsummonMenu);
        }
    }

    /// <summary>
    /// Lays the selectors out in a row near the hand, in rig-local space, at zero scale so
    /// ToolSelectionExpand can grow them from the start time set below.
    /// </summary>
    void ToolSelectionSetup(HandVRStateInfo info)
    {
        info.stateSelectors = new GameObject[availableTools.Length];

        // selectorOffset is given in hand space; it is converted to world space, then into
        // rig-local space.
        Vector3 localPlayerPos = transform.InverseTransformPoint(info.hand.transform.TransformPoint(settings.selectorOffset));
        Vector3 playerHandright = info.hand.transform.right;
        // Half the row width along the hand's right axis. Example: 4 tools at 0.1 spacing give
        // 0.2, so the offsets are -0.2, -0.1, 0 and 0.1 times right from the anchor point.
        Vector3 centerPoint = availableTools.Length * settings.selectionObjectSpacing * 0.5f * playerHandright;
        
        for (int i = 0; i < availableTools.Length; i++)
        {
            eVRTool tool = availableTools[i];
            GameObject newObj = toolFactory.Create(tool);
            info.stateSelectors[i] = newObj;
            
            newObj.transform.SetParent(transform,false);
            // Each selector is told which hand's info spawned it.
            newObj.GetComponent<PlayerToolInteractable>().SetSpawningHand(info);

            Vector3 posOffset = (localPlayerPos + (i * settings.selectionObjectSpacing * playerHandright)) - centerPoint;
            newObj.transform.rotation = info.hand.transform.rotation;
            info.stateSelectionStartPositions[i] = posOffset;
            newObj.transform.localPosition = posOffset;
            newObj.transform.localScale = Vector3.zero;
        }

        info.toolExpandStartTime = Time.time;
        info.expandingTool = true;
    }

    /// <summary>
    /// Selectors currently held by a hand survive; the array is emptied either way, so held ones
    /// are no longer tracked by this info.
    /// </summary>
    public void DestroyTools(HandVRStateInfo info)
    {
        info.expandingTool = false;
        for (int i = 0; i < info.stateSelectors.Length; i++)
        {
            if (!info.stateSelectors[i].GetComponent<Interactable>().attachedToHand)
            {
                Destroy(info.stateSelectors[i]);
            }
        }
        info.stateSelectors = new GameObject[] { };
    }

    /// <summary>
    /// Runs every frame for each hand. With no selectors it only clears selectorsContracted. The
    /// curve input is elapsed time divided by 0.3 with no upper cap, so after 0.3 s the scale
    /// depends on how the curve extends past its last key. Destroyed selectors compare equal to
    /// null and are skipped. Positions are reset to their start values each frame.
    /// </summary>
    void ToolSelectionExpand(Hand hand,HandVRStateInfo info)
    {
        var timePassed = Time.time - info.toolExpandStartTime;
        float fullExpandTime = 0.3f;
        var time01 = timePassed / fullExpandTime;
        var val =settings.selectionScalingCurve.Evaluate(time01);

        info.selectorsContracted = false;
        
        for (int i = 0; i < info.stateSelectors.Length; i++)
        {
            GameObject selector = info.stateSelectors[i];
            if (selector == null)
            {
                continue;
            }
            selector.transform.localScale = Vector3.one * val;

            selector.transform.localPosition = info.stateSelectionStartPositions[i];
            var holder = selector.GetComponent<VRInteractionStateHolder>();
            if (holder.titleHolder != null)
            {
                holder.titleHolder.transform.localScale = new Vector3(settings.toolTitleExpandCurve.Evaluate(time01),1,1);
            }
        }
    }

    /// <summary>
    /// For 0.3 s after stateSwitchTime, scales the unchosen selectors down by evaluating the curve
    /// on reversed time (1 down to 0). Example: 0.075 s elapsed gives 0.75. After that,
    /// selectorsContracted makes a one-time step run: it deactivates the unchosen selectors,
    /// collapses all titles, and moves currentTool onto the hand at the hand's pose, so currentTool
    /// must be set by then.
    /// </summary>
    void ToolSelectionShrink(Hand hand, HandVRStateInfo info)
    {
        var timePassed = Time.time - info.stateSwitchTime;
        float fullShrinkTime = 0.3f;
        if (timePassed < fullShrinkTime)
        {
            var time01 = (fullShrinkTime - timePassed) / fullShrinkTime;
            var val = settings.selectionScalingCurve.Evaluate(time01);
            for (int i = 0; i < info.stateSelectors.Length; i++)
            {
                if (info.currentTool != info.stateSelectors[i])
                {
                    info.stateSelectors[i].transform.localScale = Vector3.one * val;
                }
                var holder = info.stateSelectors[i].GetComponent<VRInteractionStateHolder>();
                if (holder.titleHolder != null)
                {
                    // The title width here is the title curve evaluated on the scaling curve's
                    // output, not on time.
                    holder.titleHolder.transform.localScale = new Vector3(settings.toolTitleExpandCurve.Evaluate(val),1,1);
                }
            }
        }
        else
        {
            if (!info.selectorsContracted)
            {
                for (int i = 0; i < info.stateSelectors.Length; i++)
                {
                    if (info.currentTool != info.stateSelectors[i])
                    {
                        info.stateSelectors[i].SetActive(false);
                    }
                    var holder = info.stateSelectors[i].GetComponent<VRInteractionStateHolder>();
                    if (holder.titleHolder != null)
                    {
                        holder.titleHolder.transform.localScale = Vector3.zero;
                    }
                }
                info.selectorsContracted = true;
                info.currentTool.transform.SetParent(hand.transform,false);
                info.currentTool.transform.position = hand.transform.position;
                info.currentTool.transform.rotation = hand.transform.rotation;
            }
        }
    }

    /// <summary>
    /// The watch is active only while the dot product of its showVector in world space with the
    /// camera-to-watch vector is positive.
    /// </summary>
    void WristWatchUpdate(Hand hand,HandVRStateInfo info)
    {
        bool inView = Vector3.Dot(info.wristWatch.transform.TransformDirection(info.wristWatch.showVector), (info.wristWatch.transform.position - vrCamera.transform.position)) > 0;
        info.wristWatch.gameObject.SetActive(inView);
    }
    
    /// <summary>
    /// Builds the pointer once per hand and afterwards only re-enables it. The cylinder is scaled
    /// to (0.01, 0.01, 40), tilted 30 degrees about local right, and offset 20 units along that
    /// tilted forward; its collider is removed so physics queries do not hit it.
    /// </summary>
    void SetupPointer(Hand hand, HandVRStateInfo onHand)
    {
        if (onHand.pointer == null)
        {
            //Build pointer
            GameObject tempPointer = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            tempPointer.transform.parent = hand.transform;
            tempPointer.transform.localScale = new Vector3(0.01f,0.01f,40);
            tempPointer.transform.localPosition = (Quaternion.AngleAxis(30,Vector3.right) * 
                                    new Vector3(0, 0, 20));
            tempPointer.transform.localRotation = Quaternion.AngleAxis(30,Vector3.right);
            Material mat = new Material(Shader.Find("Unlit/Color"));
            mat.SetColor("_Color",Color.white);
            tempPointer.GetComponent<MeshRenderer>().material = mat;
            Destroy(tempPointer.GetComponent<Collider>());
            onHand.pointer = tempPointer;
        }
        else
        {
            onHand.pointer.SetActive(true);
        }
    }

    /// <summary>
    /// Hides the pointer and keeps it for reuse by SetupPointer.
    /// </summary>
    void HidePointer(HandVRStateInfo onHand)
    {
        if (onHand.pointer != null)
        {
            onHand.pointer.SetActive(false);
        }
    }

    /// <summary>
    /// Last control type seen by Update; starts at the enum's zero value.
    /// </summary>
    OptionsManager.VRControlType previousControlType;
    
    float previousShowTime = 0;
    
    /// <summary>
    /// Mutable per-hand state, plus an adapter that maps this hand's SteamVR actions to the
    /// controller interfaces PlacementSystem and BuildAnim consume.
    /// </summary>
    public class HandVRStateInfo : PlacementSystem.IController, BuildAnim.IController
    {
        public Hand hand;
        public VRPlayerInteraction player;

        public VRInteractionState state;
        public VRInteractionState prevState;

        /// <summary>
        /// Set from hand.handType in setup; every input property below reads its action through
        /// this source.
        /// </summary>
        public SteamVR_Input_Sources source;
        public float stateSwitchTime;

        public GameObject currentTool;
        public float toolExpandStartTime;
        public bool expandingTool;

        public Item currentItem;
        public Animator buildToolAnimator;

        public PlacementSystem placementSystem;

        public WorldObjectViewer deconstructing;
        public float deconstructingStart;
        public int deconstructingCount;
        public MeshFilter deconstructingProgressMesh;
        public bool deconstructingSetup = false;

        public GameObject selectedGhost;

        public GameObject pointer;
        public Transform selectionPosition;

        /// <summary>
        /// Parallel to stateSelectionStartPositions by index; emptied when the selector is
        /// destroyed.
        /// </summary>
        public GameObject[] stateSelectors;
        public bool selectorsContracted;
        public Vector3[] stateSelectionStartPositions;
        public Vector3 stateSelectionCurrentToolStartPosition;
        
        public BuildAnim buildBar;
        public Canvas buildBarCanvas;
        

        /// <summary>
        /// Grip anchors used by DragMovement: the hand's local position and the rig position when
        /// the grip began.
        /// </summary>
        public Vector3 gripStartPosition;
        public Vector3 playerStartPosition;
        public float gripStartTime;
        public bool gripping;

        /// <summary>
        /// Teleport aim state used by TeleportMovement; the start time sets how far the arc has
        /// grown.
        /// </summary>
        public bool teleportCurrentlyHeld;
        public float teleportMovementStartTime;

        public GameObject teleportPointerObject;

        /// <summary>
        /// Snap-turn latch: set after a turn and cleared once the stick's x returns near the
        /// centre.
        /// </summary>
        public bool waitingForTurnedReset;

        public WristWatchStatus wristWatch;
        
        public ParticleSystem hammerSystem;

        public WorldPointer uiPointer;

        public UIStateMachine uiMachine;
        public SmelterUI smelterUI;
        public MinerUI minerUI;
        public CrateInspector crateUI;
        public FactoryUI factoryUI;
        public UnbuilderUI unbuilderUI;

        public HighlightGroup highlights;
        public InputOutputViewGroup inputOutput;
        public GhostRendererGroup ghost;

        /// <summary>
        /// Input properties query the SteamVR action on each access; the Up and Down variants are
        /// true only in the frame of the change.
        /// </summary>
        public bool menuButton
        {
            get {
                return SteamVR_Actions.default_Menu.GetState(source);
            }
        }

        public bool menuButtonUp
        {
            get {
                return SteamVR_Actions.default_Menu.GetStateUp(source);
            }
        }

        public bool menuButtonDown
        {
            get {
                return SteamVR_Actions.default_Menu.GetStateDown(source);
            }
        }

        public bool interactUIButton
        {
            get
            {
                return SteamVR_Actions.default_InteractUI.GetState(source);
            }
        }

        public bool interactUIButtonDown
        {
            get
            {
                return SteamVR_Actions.default_InteractUI.GetStateDown(source);
            }
        }

        public bool interactUIButtonUp
        {
            get
            {
                return SteamVR_Actions.default_InteractUI.GetStateUp(source);
            }
        }

        public Vector2 joystickData
        {
            get
            {
                return SteamVR_Actions.default_SmoothMove.GetAxis(source);
            }
        }

        public Vector2 scrollDelta
        {
            get
            {
                return SteamVR_Actions.default_ScrollUI.GetAxis(source);
            }
        }

        public bool gripButton
        {
            get { return SteamVR_Actions.default_WorldGrab.GetState(source); }
        }

        public bool FireAction()
        {
            return interactUIButton;
        }

        public bool FireActionUp()
        {
            return interactUIButtonUp;
        }

        public bool FireActionDown()
        {
            return interactUIButtonDown;
        }

        public bool IgnoreFirstFire()
        {
            return true;
        }

        public bool CancelActionDown()
        {
            return menuButtonDown;
        }

        public bool UsesAbsoluteRotation()
        {
            return true;
        }

        public bool BuildAnimSelect()
        {
            return interactUIButtonDown;
        }

        public bool BuildAnimBuild()
        {
            return false;
        }

        /// <summary>
        /// Returns the hand's yaw plus an extra angle from the roll of the selection transform:
        /// DeltaAngle maps z into -180..180, then the multiplier is applied. Example: yaw 90, roll
        /// 350 and multiplier 2 give -20, so the result is 70. Calls more than 1 s apart snap to
        /// the raw target; closer calls smooth toward it with SmoothDampAngle.
        /// </summary>
        public float CurrentRotation()
        {
            Vector3 playerRot = hand.transform.eulerAngles;
            Vector3 selectRot = selectionPosition.transform.eulerAngles;
            float val = playerRot.y;
            float targ = Mathf.DeltaAngle(0, selectRot.z) * player.settings.placementRotationMultiplier;
            
            
            if (Time.time - lastAdditionalRotationTime > 1) {
                lastAdditionalRotation = targ;
                additionalRotationVelocity = 0f;
            } else {
                targ = Mathf.SmoothDampAngle(lastAdditionalRotation, targ, ref additionalRotationVelocity, player.settings.placementRotationSmoothTime, Mathf.Infinity);
                lastAdditionalRotation = targ;
            }
            lastAdditionalRotationTime = Time.time;
            return val + targ;
        }
        
        private float lastAdditionalRotationTime;
        private float lastAdditionalRotation = 0;
        private float additionalRotationVelocity = 0;

        /// <summary>
        /// Same gap rule as CurrentRotation: after more than 1 s without a call the ray snaps to
        /// the selection transform, otherwise position and forward are each smoothed with
        /// SmoothDamp. The Ray constructor normalizes the damped direction.
        /// </summary>
        public Ray PlacementRay()
        {
            if (Time.time - lastPositionSmoothingTime > 1) {
                rayPositionVelocity = Vector3.zero;
                rayDirectionVelocity = Vector3.zero;
                lastRayPosition = selectionPosition.transform.position;
                lastRayDirection = selectionPosition.transform.forward;
            } else {
                lastRayPosition = Vector3.SmoothDamp(lastRayPosition, selectionPosition.transform.position, ref rayPositionVelocity, player.settings.placementPositionSmoothTime, Mathf.Infinity);
                lastRayDirection = Vector3.SmoothDamp(lastRayDirection, selectionPosition.transform.forward, ref rayDirectionVelocity, player.settings.placementPositionSmoothTime, Mathf.Infinity);
            }
            lastPositionSmoothingTime = Time.time;
            return new Ray(lastRayPosition, lastRayDirection);
        }

        private float lastPositionSmoothingTime = 0;
        private Vector3 lastRayPosition;
        private Vector3 rayPositionVelocity;

        private Vector3 lastRayDirection;
        private Vector3 rayDirectionVelocity;

        /// <summary>
        /// Forwarded by method name to components on the current tool object, so currentTool must
        /// be set.
        /// </summary>
        public void PlacementOver()
        {
            currentTool.SendMessage("PlacementOver");
        }

        public void OnPlacementFX(float delay)
        {
            hand.TriggerHapticPulse(800);
        }
        
        public List<(ulong, float)> petToTimePetted = new List<(ulong, float)>();

        /// <summary>
        /// Places the build bar at the hand plus buildBarOffset rotated by the hand's yaw only, so
        /// the bar stays upright whatever the hand's pitch and roll.
        /// </summary>
        public void SetupBuildBar()
        {
            Quaternion handRotationOnlyY = Quaternion.AngleAxis(hand.transform.eulerAngles.y, Vector3.up);
            Vector3 pos = handRotationOnlyY * player.settings.buildBarOffset;
            buildBarCanvas.transform.position = hand.transform.position + pos;
            buildBarCanvas.transform.rotation = handRotationOnlyY;
            buildBar.selectingHand = this.hand;
            buildBar.Show();
        }
    }

    /// <summary>
    /// Minimum seconds between player-move requests sent from Update.
    /// </summary>
    private const float movementServerUpdateInterval = 0.1f;
    private float lastServerMovementUpdate = 0;
    /// <summary>
    /// The zero vector marks no previous send; a real position at the exact origin also yields a
    /// reported speed of 0.
    /// </summary>
    private Vector3 lastServerMovementPos = Vector3.zero;
    
    /// <summary>
    /// Any hand that is not the left info's hand gets the right info.
    /// </summary>
    public HandVRStateInfo GetInfoFromHand(Hand hand)
    {
        if (leftStateInfo.hand == hand)
        {
            return leftStateInfo;
        }

        return rightStateInfo;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    /// <summary>
    /// Snap turn. It fires when the stick's |x| exceeds 0.8 and the latch is clear, then sets the
    /// latch until the stick returns near centre, so holding the stick gives a single turn.
    /// </summary>
    void TurnControls(HandVRStateInfo info)
    {
        if (!options.vrMovementAllowTurning)
        {
            return;
        }
        Vector2 joystickPos = info.joystickData;
        if (info.waitingForTurnedReset)
        {
            info.waitingForTurnedReset = math.abs(joystickPos.x) > movementServerUpdateInterval;
        }
        
        if (!info.waitingForTurnedReset && math.abs(joystickPos.x) > 0.8f)
        {
            //Turn around player head
            var sign = math.sign(joystickPos.x);
            float turningAmount = sign * options.vrMovementTurningAmount;
            // Rotates the head's grandparent (the tracked origin) about the head: the
            // head-to-origin vector is turned about world up and re-applied from the head, then
            // the origin is rotated by the same angle, so the head stays in place.
            Transform playerFeetTransform = playerHeadTransform.parent.parent;
            Vector3 feetToHead = playerFeetTransform.position - playerHeadTransform.position;
            Vector3 rotated = Quaternion.AngleAxis(turningAmount, Vector3.up) * feetToHead;
            playerFeetTransform.position = playerHeadTransform.transform.position + rotated;
            playerFeetTransform.Rotate(Vector3.up,turningAmount);
            info.waitingForTurnedReset = true;
        }
    }

    /// <summary>
    /// Holding the stick forward past 0.8 grows the aim length at sprintSpeed per second, up to
    /// maxTeleportDistance. Releasing it moves the rig so the head ends 1 unit above the aimed
    /// point.
    /// </summary>
    void TeleportMovement(Hand hand,HandVRStateInfo info)
    {
        bool controlActive = info.joystickData.y > 0.8f;

        if (!info.teleportCurrentlyHeld)
        {
            // The grow timer restarts only on the first active frame, because
            // teleportCurrentlyHeld is updated at the end of this method.
            if (controlActive)
            {
                info.teleportMovementStartTime = Time.time;
            }
        }

        // Example: sprintSpeed 10 held for 0.5 s gives 5 units, capped by maxTeleportDistance. The
        // length is computed even when not held, but the pointer is then hidden.
        float currentLength = math.clamp((Time.time - info.teleportMovementStartTime) * fpsSettings.sprintSpeed,0,settings.maxTeleportDistance);
        Ray r = new Ray(hand.transform.position,(hand.transform.rotation * Quaternion.Euler(settings.joystickControllerFacingRotationOffset)) * Vector3.forward);
        Vector3 conPoint;
        RaycastHit hit;
        if (Physics.Raycast(r,out hit,currentLength,TetraConstruct.DefaultRaycastMask))
        {
            // On a hit, the endpoint backs off along the ray by distanceFromTeleportHit.
            conPoint = hit.point - r.direction * settings.distanceFromTeleportHit;
        }
        else
        {
            float rToGroundDiff = r.origin.y - TetraConstruct.HeightFuncSafe(r.origin);
            float maxLength = currentLength;
            if (r.direction.y < -0.02f)
            {
                // When aiming downward, the length is limited to where the ray drops to the
                // terrain height under the origin. Example: 1.5 above ground with direction y -0.5
                // gives 3.
                maxLength = math.abs(rToGroundDiff / r.direction.y);
            }

            currentLength = math.min(currentLength, maxLength);
            
            conPoint = r.GetPoint(currentLength);
            // Terrain under the endpoint can differ from that under the origin, so the endpoint is
            // raised to at least distanceFromTeleportHit above it.
            conPoint.y = math.max(conPoint.y, TetraConstruct.HeightFuncSafe(conPoint) + settings.distanceFromTeleportHit);
        }
        info.teleportPointerObject.transform.position = Vector3.Lerp(r.origin, conPoint, 0.5f);
        var line = info.teleportPointerObject.GetComponent<LineRenderer>();
        var length = line.positionCount;
        // Spreads the line's points evenly from the hand to the endpoint, so the aim line is drawn
        // straight.
        for (int i = 0; i < length; i++)
        {
            float t = (float)i / (length - 1);
            Vector3 p = Vector3.Lerp(r.origin, conPoint, t);
            line.SetPosition(i, p);
        }

        info.teleportPointerObject.SetActive(controlActive);

        if (info.teleportCurrentlyHeld && !controlActive)
        {
            Vector3 playerHeadDiff = playerHeadTransform.position - transform.position;
            var placement = conPoint + Vector3.up * 1 * 1;
            transform.position = placement - playerHeadDiff;
        }

        info.teleportCurrentlyHeld = controlActive;
    }
    
    /// <summary>
    /// Stick x strafes and y moves forward, rotated either by the full head rotation or by the hand
    /// rotation plus the configured offset. It is then scaled per axis and by
    /// sprintSpeed·deltaTime. The head-local branch can add a vertical part when the head pitches,
    /// unless the multiplier's y is zero.
    /// </summary>
    Vector3 JoystickMovement(Hand hand,HandVRStateInfo info)
    {
        Vector2 joystickPos = info.joystickData;
        
        Vector3 playerMovement = new Vector3(joystickPos.x, 0, joystickPos.y);

        if (!options.vrMovementAllowStrafing)
        {
            playerMovement.x = 0;
        }
        Vector3 modifiedMovement;

        if (options.vrMovementHeadLocal)
        {
            modifiedMovement = (playerHeadTransform.rotation * playerMovement);  
        }
        else
        {
            Quaternion flatRotation = Quaternion.Euler(settings.joystickControllerFacingRotationOffset); 
            modifiedMovement = (hand.transform.rotation * flatRotation) * playerMovement;
        }

        return Vector3.Scale(modifiedMovement, settings.joystickMovementMultiplier) * (fpsSettings.sprintSpeed * Time.deltaTime);
    }

    /// <summary>
    /// Gladiator movement: returns the offset from the current rig position to a target derived
    /// from the active grip. Moving the hand back pulls the rig forward. Example: a hand delta of
    /// (0,0,-0.2) with multiplier 5 and scale 1 puts the target at start + (0,0,1).
    /// </summary>
    Vector3 DragMovement(Hand hand1,HandVRStateInfo info1,Hand hand2,HandVRStateInfo info2)
    {
        // Starts a grip by recording the hand's local position and the rig position. When one hand
        // releases while the other still grips, the other's anchors are re-based to now, so the
        // handoff does not jump.
        void Setup(Hand hand, HandVRStateInfo info,Hand otherHand,HandVRStateInfo otherInfo)
        {
            if (info.gripButton)
            {
                if (!info.gripping)
                {
                    info.gripStartPosition = hand.transform.localPosition;
                    info.gripping = true;
                    info.gripStartTime = Time.time;
                    info.playerStartPosition = transform.position;
                }
            }
            else
            {
                if (info.gripping)
                {
                    info.gripping = false;
                    if (otherInfo.gripping)
                    {
                        otherInfo.playerStartPosition = transform.position;
                        otherInfo.gripStartPosition = otherHand.transform.localPosition;
                    }
                }
            }
        }
        
        
        Setup(hand1, info1,hand2,info2);
        Setup(hand2, info2,hand1,info1);


        HandVRStateInfo selected = null;
        Hand closest = null;
        if (info1.gripping)
        {
            closest = hand1;
            selected = info1;
        }

        if (info2.gripping)
        {
            // The hand that started gripping later wins; on equal start times the first hand stays
            // selected.
            if (!info1.gripping || (info1.gripping && info2.gripStartTime > info1.gripStartTime))
            {
                closest = hand2;
                selected = info2;
            }
        }

        if (selected != null)
        {
            Vector3 diff = closest.transform.localPosition - selected.gripStartPosition;
            // The hand delta is local to the hand's parent and is turned into a world direction
            // through the head's grandparent, the same origin snap turning rotates.
            diff = playerHeadTransform.parent.parent.TransformDirection(diff);
            Vector3 originPlayerToNewPos = (selected.playerStartPosition - Vector3.Scale(Vector3.Scale(diff, settings.gripMovementMultiplier), transform.localScale)) - transform.position;
            return originPlayerToNewPos;
        }
        
        return Vector3.zero;
    }

    /// <summary>
    /// Scene references assigned on the component. TurnControls and DragMovement treat the head
    /// transform's grandparent as the tracked origin.
    /// </summary>
    public GameObject vrCamera;
    public Transform selectionCollisionPosLeft;
    public Transform selectionCollisionPosRight;
    public Transform playerHeadTransform;
    public Hand leftController;
    public Hand rightController;
    public Volume VRPostFXVolume;
    
    /// <summary>
    /// Raised at the end of SetSubscription; Update returns early until then.
    /// </summary>
    private bool setup = false;

    /// <summary>
    /// Serializable tuning data for the rig, tools, locomotion, petting and placement smoothing.
    /// </summary>
    [Serializable]
    public class Settings
    {
        [Header("General")]
        public float scalingFactor;
        public float menuScalingFactor;
        
        [Header("Menu summon")]
        public float menuSummonDistanceForward;
        public float menuSummonDistanceVertical;
        
        [Header("Item Selection")]
        public float selectionCollisionSize = 0.05f;
        public float selectionObjectSpacing = 0.1f;
        public AnimationCurve selectionScalingCurve;
        public Vector3 selectorOffset;
        
        [Header("Teleport movement settings")]
        public float maxTeleportDistance;
        public float distanceFromTeleportHit;
        public float teleprotMidPointHeightRatio;
        public LineRenderer teleportLaserPrefab;
        
        [Header("Joystick Movement Defaults")]
        public Vector3 joystickMovementMultiplier;
        public Vector3 joystickControllerFacingRotationOffset;
        
        [Header("Gladiator Movement Defaults")]
        public Vector3 gripMovementMultiplier;
        public Vector3 selectionUnscaledOffset;

        [Header("Petting")]
        public float pettingSphereRadius;
        public float pettingTriggerTime;
        public ushort pettingTriggerHapticPulseTime;
        [Header("Localizations")]
        [TermsPopup] public string petAssemblerInspectHelpText;
        [TermsPopup] public string destroyerTriggerHelpText;

        [Header("UI")]
        public LineRenderer uiLaserPrefab;
        public GameObject uiLaserHitPrefab;
        
        [Header("Tools")]
        public GameObject defaultStatePrefab;
        public GameObject[] stateSelectionPrefabs;
        public AnimationCurve toolTitleExpandCurve;
        public GameObject buildBarPrefab;

        public AudioGroup toolConnect;
        
        [Header("Build bar info")]
        public Vector3 buildBarOffset;
        
        [Header("Placement Smoothing")]
        public float placementRotationMultiplier;
        public float placementRotationSmoothTime;
        public float placementPositionSmoothTime;
        
        [Header("Hammer Movement Info")]
        public float hammerBitAvailableRotation;
        public Vector3 hammerBitAxis;
        public float hammerBitRotationTime;
    }
    
    public enum VRInteractionState
    {
        Default,
        Selecting,
        SelectingTool,
        Placing,
        HammerTool,
        PlacerTool,
        InspectorTool,
        MenuTool,
        PlacingPipe,
        PlacingFence,
    }

    /// <summary>
    /// Places the menu box in front of the head on the horizontal plane at the given distances,
    /// settles it on top of geometry, turns it to face away from the head, and resets its physics.
    /// </summary>
    public static void SetupMenu(Transform playerHead, PhysicsTowardsTransform menuBox, float summonDistanceForward, float summonDistanceVertical)
    {
        Rigidbody menuRb = menuBox.GetComponent<Rigidbody>();
        menuBox.enabled = true;
        PhysicsTowardsTransform target = menuBox;
        Vector3 viewForward = playerHead.transform.forward;
        viewForward.y = 0;
        // Looking straight up or down flattens the forward vector to zero, so world forward is
        // used instead.
        if (viewForward.magnitude == 0)
        {
            //Failsafe
            viewForward = Vector3.forward;
        }
        viewForward = viewForward.normalized;
        Vector3 summonPos = playerHead.transform.position + (viewForward * summonDistanceForward + Vector3.up*summonDistanceVertical);

        float boxCastHeight = 5;
        Vector3 menusBounds = new Vector3(2, 2, 0.2f);
        // Casts a box with half extents 2×2×0.2 downward from 5 units above the summon point. On a
        // hit the menu sits where the box stopped. Example: a hit at distance 3 places it 2 units
        // above the summon point.
        if (Physics.BoxCast(summonPos+Vector3.up*boxCastHeight,menusBounds,-Vector3.up,out var hit,menuBox.transform.rotation,boxCastHeight,TetraConstruct.DefaultRaycastMask))
        {
            menuBox.transform.position = summonPos + Vector3.up * boxCastHeight - hit.distance * Vector3.up;
        }
        else
        {
            menuBox.transform.position = summonPos;
        }
        
        target.ResetY();
        // Forward points from the head toward the menu, so the box faces away from the viewer.
        menuBox.transform.rotation = Quaternion.LookRotation((menuBox.transform.position - playerHead.transform.position));
        target.ResetRotationFlip();

        menuRb.angularVelocity = Vector3.zero;
        menuRb.velocity = Vector3.zero;

        // High drag stops the menu's physics-driven motion soon after it is summoned.
        menuRb.drag = 4;
        menuRb.angularDrag = 5;
    }

    /// <summary>
    /// Hides the menu state and flings its rigidbody directly away from the head at 15 units per
    /// second.
    /// </summary>
    void UnsummonMenu()
    {
        Rigidbody menuRb = menuBoxUI.GetComponent<Rigidbody>();
        menuBoxUI.SwitchState(MenuBoxUIMachine.State.Hidden);
        menuRb.velocity = (menuBoxUI.transform.position - playerHeadTransform.position).normalized*15;
    }
}
