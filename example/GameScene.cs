// The "AutomationGame" scene (what Unity keeps as a scene file): the SceneContext with its
// installers, the player prefabs the installer chooses between (flat screen: TetraConstruct +
// FPSControl + BuildAnim + ErrorViewer...; VR: VRPlayerInteraction), the elevator line prefab, the
// music AudioGroup, the in-game menu box (MenuBoxUIMachine with its panels) and the scene components
// that installers don't bind (exposed with ZenjectBinding as the scene does).
//   GameScene.Build()  -- registered by Start for SceneManager.LoadScene("AutomationGame").
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;

public static partial class GameScene
{
    static GameObject flatPlayer, vrPlayer, elevatorLine;

    public static void Build()
    {
        GameData.LoadDatabase();
        if (flatPlayer == null) flatPlayer = FlatPlayerPrefab();
        if (vrPlayer == null) vrPlayer = VRPlayerPrefab();
        if (elevatorLine == null)
        {
            elevatorLine = Engine.NewPrefab("ElevatorLine");
            Wiring.Fill(elevatorLine.AddComponent<LineRenderer>());
        }

        // In-scene UI the player prefab and the panels are injected with.
        var eventSystem = new GameObject("EventSystem");
        eventSystem.AddComponent<EventSystem>();
        eventSystem.AddComponent<ControlSystemInputModule>();

        var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
        MenuBoxUIMachine menuBox = MenuBox(canvas);
        Tools(canvas, eventSystem);   // before the VR layout, which scales the canvas's panels (the FPS display too)
        if (GlobalVREnabler.enabled) VRSceneParts(canvas, menuBox);
        var chatCamera = Wiring.Child<Camera>(canvas, "ChatCamera");
        chatCamera.gameObject.AddComponent<ChatUICameraHookup>();
        Wiring.Child<ChatUICharacterHookup>(chatCamera, "CharacterParent");

        var bindings = canvas.gameObject.AddComponent<ZenjectBinding>();
        bindings.Components = new Component[] { canvas, menuBox, canvas.GetComponentInChildren<ItemTooltip>(true), canvas.GetComponentInChildren<SelectCountUI>(true) };

        // The SceneContext with its installers. PlayerInstaller sits beside it as in the scene, but
        // is not listed: its `construction` (a plain PlayerConstruction class) can't be set from a
        // scene and AutomationGameInstaller already binds both of its types.
        var sgo = new GameObject("SceneContext");
        var game = sgo.AddComponent<AutomationGameInstaller>();
        game.flatScreenPlayer = flatPlayer;
        game.vrPlayer = vrPlayer;
        game.elevatorLinePrefab = elevatorLine;
        game.music = GameData.Get<AudioGroup>("Music");
        sgo.AddComponent<PlayerInstaller>();
        var context = sgo.AddComponent<SceneContext>();
        context.Installers.Add(game);
    }

    /// <summary>The in-game menu box: its pages are the children its UIStateMachine switches between by
    /// name (MenuBoxUIMachine.uiMap), the inspectors those of the GenericInventory page's machine.</summary>
    static MenuBoxUIMachine MenuBox(Canvas canvas)
    {
        var menuBox = Wiring.Child<MenuBoxUIMachine>(canvas, "MenuBox");
        menuBox.gameObject.AddComponent<Rigidbody>();
        menuBox.parentCanvas = canvas;
        Prefabs.Register(menuBox);
        Prefabs.Register(Wiring.Child<ItemTooltip>(canvas, "ItemTooltip")).gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;   // shown at the mouse, over the slot
        Prefabs.Register(Wiring.Child<SelectCountUI>(canvas, "SelectCountUI"));

        menuBox.uiStateMachine = Wiring.Child<UIStateMachine>(menuBox, "Pages");
        GameObject Page(string name) => Wiring.Child(menuBox.uiStateMachine, name);
        GameObject pets = Page("Pets");
        menuBox.petInfoParent = pets.transform;
        menuBox.petTrackPrefab = PetTrackPrefab();
        menuBox.researchPicker = Prefabs.Register(Page("ResearchPicker").AddComponent<ResearchPicker>());
        menuBox.researchPicker.researchPrefab = UIPrefab<ResearchDisplay>("ResearchDisplayPrefab", typeof(Button));
        menuBox.researchDisplay = Prefabs.Register(Wiring.Child<ResearchDisplay>(menuBox.researchPicker, "CurrentResearch"));
        // Each research's cost rows: an ItemDisplay per cost item ("have/needed").
        GameObject costRow = UIPrefab<ItemDisplay>("CostRowPrefab");
        menuBox.researchPicker.researchPrefab.GetComponent<ResearchDisplay>().requirementPrefab = costRow;
        menuBox.researchDisplay.requirementPrefab = costRow;
        OnlinePage(menuBox, Page("Online"));
        menuBox.chatWindow = Prefabs.Register(Page("Chat").AddComponent<ChatUI>());
        menuBox.chatWindow.nextButton = Wiring.Child<Image>(menuBox.chatWindow, "NextButton");
        menuBox.chatWindow.textSpeed = 60;   // characters per second
        menuBox.chatWindow.buttonFadeInTime = 0.3f;
        menuBox.chatWindow.buttonBounceInterval = 1f;
        Page("QuitButtons");
        menuBox.libraryUI = Prefabs.Register(Page("Library").AddComponent<LibraryFiller>());
        Page("UserReporting");
        GameObject options = Page("Options");
        menuBox.optionWindow = Prefabs.Register(TitleScene.OptionsUI(options.transform, null));
        GameObject inventory = Page("GenericInventory");
        menuBox.inventoryStates = inventory.AddComponent<UIStateMachine>();
        T Panel<T>(string name) where T : Component => Prefabs.Register(Wiring.Child<T>(inventory, name));
        menuBox.smelterUI = Panel<SmelterUI>("Smelter");
        menuBox.factoryUI = Panel<FactoryUI>("Factory");
        menuBox.crateUI = Panel<CrateInspector>("Crate");
        menuBox.unbuilderUI = Panel<UnbuilderUI>("Unbuilder");
        menuBox.minerUI = Panel<MinerUI>("Miner");
        menuBox.spaceElevatorUI = Panel<SpaceElevatorUI>("SpaceElevator");
        menuBox.spaceElevatorUI.inventorySlotPrefab = UIPrefab<InventoryTotalMonitor>("ElevatorSlotPrefab");   // a slot of the exported grid
        MachinePanels(menuBox);
        menuBox.inventoryStates.uis = Children(inventory);
        menuBox.uiStateMachine.uis = Children(menuBox.uiStateMachine.gameObject);
        foreach (GameObject page in menuBox.uiStateMachine.uis.Concat(menuBox.inventoryStates.uis)) page.SetActive(false);

        // The navigation bar: buttons wired to the menu's methods as the scene's listeners are.
        GameObject nav = Wiring.Child(menuBox, "Navigation");
        Transform NavButton(string name, string method)
        {
            Button b = Wiring.Child<Image>(nav, name).gameObject.AddComponent<Button>();
            b.onClick.AddPersistentListener(menuBox, method);
            return b.transform;
        }
        menuBox.researchButton = NavButton("Research", nameof(MenuBoxUIMachine.SwitchToResearchPurchase));
        menuBox.libraryButton = NavButton("Library", nameof(MenuBoxUIMachine.SwitchToLibrary));
        menuBox.helpButton = NavButton("Help", nameof(MenuBoxUIMachine.SwitchToPets));
        menuBox.optionsButton = NavButton("Options", nameof(MenuBoxUIMachine.SwitchToOptions));
        menuBox.onlineButton = NavButton("Online", nameof(MenuBoxUIMachine.SwitchToOnline));
        menuBox.quitButton = NavButton("Quit", nameof(MenuBoxUIMachine.SwitchToQuit));
        menuBox.topQuitButton = menuBox.quitButton.GetComponent<Button>();
        menuBox.purchaseButton = Wiring.Child<Image>(menuBox.researchPicker, "Purchase").gameObject.AddComponent<Button>();
        MenuPages(menuBox);

        menuBox.movementAnimator = menuBox.gameObject.AddComponent<MovementCurveAnimator>();
        menuBox.movementAnimator.curves = new System.Collections.Generic.List<MovementCurveAnimator.CurveDefinition>
        {
            new MovementCurveAnimator.CurveDefinition { name = "Hide", destination = new Vector3(0, -1000, 0), time = 0.3f, speedCurve = AnimationCurve.Linear(0, 0, 1, 1) },
            new MovementCurveAnimator.CurveDefinition { name = "Show", destination = Vector3.zero, time = 0.3f, speedCurve = AnimationCurve.Linear(0, 0, 1, 1) },
        };
        Prefabs.Link(menuBox, 1);
        foreach (var c in canvas.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.GetType().Assembly == typeof(Item).Assembly).ToArray())
            Prefabs.Link(c, 1);
        return menuBox;
    }

    static GameObject[] Children(GameObject go) => Enumerable.Range(0, go.transform.childCount).Select(i => go.transform.GetChild(i).gameObject).ToArray();

    /// <summary>A UI prefab (RectTransform) holding T and the other given components, Filled.</summary>
    public static GameObject UIPrefab<T>(string name, params System.Type[] more) where T : Component
    {
        GameObject p = Engine.NewPrefab(name, typeof(RectTransform));
        foreach (var t in more) p.AddComponent(t);
        Prefabs.Link(p.AddComponent<T>(), 1);
        return p;
    }

    static GameObject FlatPlayerPrefab()
    {
        GameObject p = Engine.NewPrefab("FlatScreenPlayer");
        // Body (FPSControl, the local player's viewer) with the head camera first, so the Camera and
        // PlayerHeadTransform bindings find the head.
        GameObject body = Wiring.Child(p, "Body");
        GameObject head = Wiring.Child(body, "Head");
        head.transform.localPosition = new Vector3(0, 1.6f, 0);
        var cam = head.AddComponent<Camera>();
        head.AddComponent<PlayerHeadTransform>();
        body.AddComponent<CharacterController>();
        var viewer = body.AddComponent<LocalPlayerViewer>();
        body.AddComponent<FollowObject>();
        var fps = body.AddComponent<FPSControl>();
        fps.viewer = viewer;
        ThirdPersonRig(fps, cam);

        var tetra = p.AddComponent<TetraConstruct>();
        tetra.targetCamera = cam;
        tetra.fps = fps;
        Prefabs.Register(tetra);
        Prefabs.Register(fps);
        Prefabs.Register(viewer);
        p.AddComponent<NotificationManager>();
        p.AddComponent<ErrorViewer>();

        // HUD canvas: loading cover, prompt bar, monitors, build menu.
        var hud = Wiring.Child<Canvas>(p, "HUD");
        tetra.canvasParent = hud;
        tetra.introForeground = Wiring.Child(hud, "IntroForeground");
        tetra.introForeground.AddComponent<Image>();
        tetra.loadingTransform = Wiring.Child<RectTransform>(hud, "LoadingBar");
        var build = Wiring.Child<BuildAnim>(hud, "BuildUI");
        build.canvas = hud;
        tetra.buildUI = build;
        Prefabs.Register(build);
        tetra.fadeCurve = AnimationCurve.Linear(0, 0, 0.5f, 1);
        // HUD pages TetraConstruct switches between by name.
        tetra.uiStates = Wiring.Child<UIStateMachine>(hud, "UIStates");
        tetra.uiStates.uis = new[] { Wiring.Child(tetra.uiStates, "Reticle"), Wiring.Child(tetra.uiStates, "DemoText") };
        tetra.reticle = tetra.uiStates.uis[0];
        // Key prompts: each row a TMProReferenceHolder with the prompt text and a key image.
        tetra.promptBar = Wiring.Child<KeyPromptBar>(hud, "PromptBar");
        GameObject prompt = Engine.NewPrefab("KeyPromptPrefab", typeof(RectTransform));
        prompt.AddComponent<TMProReferenceHolder>().texts = new[] { Wiring.Child<TMPro.TextMeshProUGUI>(prompt, "Text") };
        Wiring.Child<Image>(prompt, "Key").gameObject.AddComponent<ControlTypeImageMapper>();
        tetra.promptBar.prefab = prompt;
        // The prompt rows' layout, on a canvas of its own: it stays active while the bar, or the whole HUD
        // (cinematic mode), is hidden.
        tetra.promptBar.parentTransform = Wiring.Child(Wiring.Child<Canvas>(p, "PromptCanvas"), "PromptLayout").transform;
        // One tutorial block per tutorial identifier that TutorialRegistrar routes to (the "Call"
        // tutorials ring instead).
        foreach (Tutorial t in GameData.All<Tutorial>().Where(t => !t.isTip && !t.identifier.StartsWith("Call")))
        {
            var block = Wiring.Child<TutorialBlockRegistrant>(hud, "Tutorial " + t.identifier);
            block.identifier = t.identifier;
            block.texts = new[] { Wiring.Child<TMPro.TextMeshProUGUI>(block, "Text") };
            block.images = new[] { Wiring.Child<Image>(block, "Image") };
            block.animationBoolean = "Show";
        }
        // The scene's hookup of the shared culling group (CullingGroupRequester) to the player camera.
        head.AddComponent<CullingCameraHookup>();

        foreach (var c in p.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.GetType().Assembly == typeof(Item).Assembly).ToArray())
            Prefabs.Link(c, 2);
        BuildMenu(build);   // example/Building.cs
        return p;
    }
}

/// <summary>Stand-in for the scene's hookup of the static culling group that animated world objects
/// join (CullingGroupRequester.staticGroup) to the player's camera, which the game code leaves unset.</summary>
public class CullingCameraHookup : MonoBehaviour
{
    void Start()
    {
        CullingGroupRequester.SetupGroup();
        CullingGroupRequester.staticGroup.targetCamera = GetComponent<Camera>();
    }
}
