// The TitleScreen scene, built in code as the scene file would hold it: a SceneContext (it injects
// MainMenu, OptionWindow and the input module; the Canvas is exposed by a ZenjectBinding), the EventSystem
// with the game's input module, ItemDatabaseLoader, the menu canvas with MainMenu's screens and the
// OptionWindow (buttons wired to their methods by persistent listeners, as the inspector stores them),
// the menu music, and a camera: in VR the rig with two hands and VRTitleScreenSetup (the part
// BuildOnVRStart would add), else a flat camera.
//
// OptionsUI(parent, backButton) builds the OptionWindow with its pages; the game scene's in-game menu may
// reuse it (cosmetics page included).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valve.VR;
using Valve.VR.InteractionSystem;
using Zenject;

public static partial class TitleScene
{
    /// <summary>
    /// Builds the title scene top-down: the context, event system, database loader and music come
    /// first, then the canvas with each MainMenu screen as a panel under the MainMenu object, then
    /// the option window, and last a camera chosen by GlobalVREnabler.enabled. The buttons reach
    /// MainMenu and OptionWindow through listeners named by method strings, so a renamed method
    /// breaks only the names that do not go through nameof.
    /// </summary>
    public static void Build()
    {
        var context = new GameObject("SceneContext").AddComponent<SceneContext>();

        var events = new GameObject("EventSystem");
        events.AddComponent<EventSystem>();
        events.AddComponent<ControlSystemInputModule>();
        events.AddComponent<EventSystemManualSelectionOverride>();

        // The database is loaded here, while the scene is built, and handed to the loader.
        new GameObject("ItemDatabaseLoader").AddComponent<ItemDatabaseLoader>().databaseToLoad = GameData.LoadDatabase();

        var music = new GameObject("Music").AddComponent<AudioSource>();
        // Wiring.Blank returns an Object, which is cast to AudioClip here.
        music.clip = (AudioClip)Wiring.Blank(typeof(AudioClip), "TitleMusic");
        music.loop = true;
        music.playOnAwake = true;
        // The clip and playOnAwake are set after AddComponent has already added the source, so the
        // explicit Play call is what starts the music in this build; MainMenu later receives the
        // same source as musicPlayer.
        music.Play();

        var canvasGo = new GameObject("Canvas", typeof(RectTransform));
        var canvas = canvasGo.AddComponent<Canvas>();
        canvasGo.AddComponent<GraphicRaycaster>();
        // Only the Canvas is listed in the binding, not the GraphicRaycaster on the same object.
        canvasGo.AddComponent<ZenjectBinding>().Components = new Component[] { canvas };

        MainMenu menu = Wiring.Child<MainMenu>(canvasGo, "MainMenu");
        Transform m = menu.transform;
        menu.musicPlayer = music;
        menu.loadingFadeTime = 1f;
        // The curve is built from loadingFadeTime's value at this moment, rising from 0 to 1 over
        // 1 second, so at 0.5 s it gives 0.5. Changing loadingFadeTime after this line does not
        // stretch the curve.
        menu.fadeCurve = AnimationCurve.Linear(0f, 0f, menu.loadingFadeTime, 1f);

        // AnyKey
        menu.anyKeyParent = Panel(m, "AnyKey");
        Text(menu.anyKeyParent.transform, "PressAnyKey", "Press any key");

        // TopLevel
        GameObject top = menu.topLevelParent = Panel(m, "TopLevel");
        // MainMenu keeps the Play button as a GameObject, not as a Button.
        menu.playButton = Btn(top, "Play", menu, nameof(MainMenu.ShowSaves)).gameObject;
        Btn(top, "JoinFriend", menu, nameof(MainMenu.ShowLobbyBrowser));
        Button optionsButton = Btn(top, "Options", menu, nameof(MainMenu.ShowOptions));
        Btn(top, "Quit", menu, nameof(MainMenu.Quit));
        // The changelog text starts empty.
        menu.changelog = Text(top.transform, "Changelog", "");
        menu.prevNoteButton = Btn(top, "PrevNote", menu, nameof(MainMenu.PrevNote)).gameObject;
        menu.nextNoteButton = Btn(top, "NextNote", menu, nameof(MainMenu.NextNote)).gameObject;
        // The version text starts empty and carries a VersionReader on the same object.
        Text(top.transform, "Version", "").gameObject.AddComponent<VersionReader>();

        // ShowSaves: a scroll list of the saves; its buttons are made from the two prefabs
        GameObject saves = menu.showSavesScreen = Panel(m, "ShowSaves");
        menu.saveScrollView = Wiring.Child<ScrollRect>(saves, "SaveScroll");
        menu.saveScrollView.viewport = Wiring.Child<RectTransform>(menu.saveScrollView, "Viewport");
        // The chain is ScrollRect, then Viewport, then SaveList. saveParent is that same content
        // RectTransform, so save buttons placed under saveParent are the ones that scroll.
        menu.saveScrollView.content = Wiring.Child<RectTransform>(menu.saveScrollView.viewport, "SaveList");
        menu.saveParent = menu.saveScrollView.content;
        Btn(saves, "Back", menu, nameof(MainMenu.ShowTopLevel));
        // The order of the text names sets the order of the holder's texts: texts[0] is Title and
        // texts[1] is PlayTime.
        menu.oldSavePrefab = ButtonPrefab("OldSaveButton", "Title", "PlayTime");
        menu.newSavePrefab = ButtonPrefab("NewSaveButton", "NewSave");

        // NewSave: title field, start, back
        GameObject newSave = menu.newSaveScreen = Panel(m, "NewSave");
        var title = Wiring.Child<InputField>(newSave, "SaveTitle");
        // "set_newSaveName" is the name C# gives a property's setter, so the string from the end
        // of editing goes straight into that property.
        title.onEndEdit.AddPersistentListener(menu, "set_newSaveName");
        menu.newSaveTitle = title;
        Btn(newSave, "Start", menu, nameof(MainMenu.LoadNew));
        Btn(newSave, "Back", menu, nameof(MainMenu.ShowSaves));

        // OldSave: name, play time, load (its listener is set by ShowSave), delete, back
        GameObject oldSave = menu.oldSaveScreen = Panel(m, "OldSave");
        menu.saveName = Text(oldSave.transform, "SaveName", "");
        menu.playTime = Text(oldSave.transform, "PlayTime", "");
        // With a null target, Btn adds no listener and the null method name is never used.
        menu.loadSaveButton = Btn(oldSave, "Load", null, null);
        Btn(oldSave, "Delete", menu, nameof(MainMenu.ShowDeleteConfirmation));
        Btn(oldSave, "Back", menu, nameof(MainMenu.ShowSaves));

        // ActuallyDelete
        GameObject delete = menu.actuallyDeleteScreen = Panel(m, "ActuallyDelete");
        Text(delete.transform, "Question", "Delete this save?");
        Btn(delete, "Delete", menu, nameof(MainMenu.ActuallyDelete));
        // Back on the delete question returns to the save that was last shown, not to the save
        // list.
        menu.actuallyDeleteBackButton = Btn(delete, "Back", menu, nameof(MainMenu.ShowLastSave)).gameObject;

        // ErrorPopup
        menu.errorBox = Panel(m, "ErrorBox");
        menu.errorText = Text(menu.errorBox.transform, "ErrorText", "");
        menu.errorQuitButton = Btn(menu.errorBox, "Ok", menu, nameof(MainMenu.ShowTopLevel)).gameObject;

        // LobbyBrowser
        GameObject lobbies = menu.lobbyUIParent = Panel(m, "LobbyBrowser");
        menu.lobbyList = Wiring.Child<RectTransform>(lobbies, "LobbyList");
        ((RectTransform)menu.lobbyList).anchoredPosition = new Vector2(0f, 200f);   // the list sits above the Back button
        menu.noFriendsView = Text(lobbies.transform, "NoFriends", "No friends are playing").gameObject;
        menu.lobbyBackButton = Btn(lobbies, "Back", menu, nameof(MainMenu.ShowTopLevel)).gameObject;
        GameObject lobbyButton = ButtonPrefab("LobbyButton", "FriendName");
        lobbyButton.AddComponent<LobbyJoinButton>();
        // The lobby prefab has a single text, so texts[0] is its FriendName text, and
        // LobbyNameViewer receives it.
        lobbyButton.AddComponent<LobbyNameViewer>().name = lobbyButton.GetComponent<TMProReferenceHolder>().texts[0];
        menu.lobbyButtonPrefab = lobbyButton;

        // Loading screen: its graphics fade in before the game scene loads
        menu.loadingParent = Panel(m, "Loading");
        menu.loadingParent.AddComponent<Image>();
        Text(menu.loadingParent.transform, "LoadingText", "Loading...");

        // Options
        menu.optionWindow = OptionsUI(m, optionsButton, menu);
        // This takes the sidebar's first child; OptionsUI adds the General button before every
        // other sidebar button.
        menu.firstOptionButtonSelected = menu.optionWindow.sidebarParent.GetChild(0).gameObject;
        // In the title there is no world: no hats to pick
        menu.optionWindow.sidebarParent.Find("Hats").gameObject.SetActive(false);

        // In VR, the rig supplies the MainCamera and VRCanvas moves the canvas into the world.
        // Otherwise a flat camera tagged MainCamera stands 10 m back and 1 m up.
        if (GlobalVREnabler.enabled)
        {
            BuildVRRig();
            VRCanvas(canvas, menu);
        }
        else
        {
            var cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            cam.transform.position = new Vector3(0f, 1f, -10f);
        }
    }

    /// <summary>The VR player rig: a head camera, two hands with pointer roots, and the component that
    /// points the menu canvas and UI lasers at them.</summary>
    static void BuildVRRig()
    {
        var rig = new GameObject("VRRig");
        var setup = rig.AddComponent<VRTitleScreenSetup>();
        setup.vrCamera = Wiring.Child<Camera>(rig, "VRCamera");
        setup.vrCamera.tag = "MainCamera";
        setup.vrCamera.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        // The hands sit 0.25 m either side of centre, 1.2 m up and 0.3 m forward, which puts them
        // below and ahead of the camera at 1.7 m.
        setup.leftHand = Hand(rig, "LeftHand", SteamVR_Input_Sources.LeftHand, new Vector3(-0.25f, 1.2f, 0.3f));
        setup.rightHand = Hand(rig, "RightHand", SteamVR_Input_Sources.RightHand, new Vector3(0.25f, 1.2f, 0.3f));
        // Each pointer root is a child of its hand, so it moves and turns with the hand.
        setup.leftPointerRoot = Wiring.Child(setup.leftHand, "PointerRoot").transform;
        setup.rightPointerRoot = Wiring.Child(setup.rightHand, "PointerRoot").transform;
    }

    /// <summary>
    /// Places the named child at the given local position and sets the hand's handType from source;
    /// the hand has no pointer root here, because BuildVRRig adds one.
    /// </summary>
    static Hand Hand(GameObject rig, string name, SteamVR_Input_Sources source, Vector3 position)
    {
        GameObject go = Wiring.Child(rig, name);
        go.transform.localPosition = position;
        Hand hand = go.AddComponent<Hand>();
        hand.handType = source;
        return hand;
    }

    /// <summary>The OptionWindow and its pages: General, Graphics (+ apply countdown), Controls (key
    /// rows from a prefab), VR controls, Cosmetics (hats), Audio; a sidebar of page buttons.
    /// backButton is the menu's button that the sidebar's ends lead to; menu (may be null) gets a Back
    /// button on the sidebar.</summary>
    public static OptionWindow OptionsUI(Transform parent, Selectable backButton, MainMenu menu = null)
    {
        OptionWindow w = Wiring.Child<OptionWindow>(parent, "OptionWindow");
        GameObject root = w.gameObject;
        // The button passed as backButton is stored as the window's optionsButton.
        w.optionsButton = backButton;

        // Sidebar
        w.sidebarParent = Wiring.Child<RectTransform>(root, "Sidebar");
        GameObject side = w.sidebarParent.gameObject;
        Btn(side, "General", w, nameof(OptionWindow.SwitchToGeneral));
        Btn(side, "Graphics", w, nameof(OptionWindow.SwitchToGraphics));
        Button controls = Btn(side, "Controls", w, nameof(OptionWindow.SwitchToControls));
        Btn(side, "Audio", w, nameof(OptionWindow.SwitchToAudio));
        Btn(side, "Hats", w, nameof(OptionWindow.SwitchToHats));
        // When no menu is given, the sidebar has no Back button.
        if (menu != null) Btn(side, "Back", menu, nameof(MainMenu.ShowTopLevel));

        // General
        GameObject general = w.generalParent = Panel(root.transform, "General");
        // Unlike the other toggles, which name setters with "set_" strings, this one names its
        // target member with nameof.
        w.thirdPersonToggle = Toggle(general, "ThirdPerson", w, nameof(OptionWindow.thirdPerson));

        // Graphics
        GameObject graphics = w.graphicsParent = Panel(root.transform, "Graphics");
        w.resolutionDropdown = Wiring.Child<TMP_Dropdown>(graphics, "Resolution");
        w.qualityDropdown = Wiring.Child<TMP_Dropdown>(graphics, "Quality");
        // Each graphics toggle passes its bool to a property setter named by its compiled "set_"
        // name.
        w.fullscreenToggle = Toggle(graphics, "Fullscreen", w, "set_fullscreen");
        w.greeblesToggle = Toggle(graphics, "Greebles", w, "set_greebles");
        w.vsyncToggle = Toggle(graphics, "VSync", w, "set_vsync");
        w.applyButton = Btn(graphics, "Apply", w, nameof(OptionWindow.Apply));
        w.resetButton = Btn(graphics, "Reset", w, nameof(OptionWindow.DiscardSettings));

        // Countdown after Apply
        GameObject countdown = w.countdownParent = Panel(root.transform, "Countdown");
        // The window's keep-settings countdown time is 15, set here next to the countdown panel.
        w.keepSettingsCountdownTime = 15f;
        w.countdownText = Text(countdown.transform, "Seconds", "");
        w.keepSettingsFirstSelected = Btn(countdown, "Keep", w, nameof(OptionWindow.KeepSettings)).gameObject;
        Btn(countdown, "Revert", w, nameof(OptionWindow.DiscardSettings));

        // Controls: sensitivity, one row per control with a button per key slot, reset
        GameObject ctrl = w.controlsParent = Panel(root.transform, "Controls");
        w.controlsButton = controls;
        // The sensitivity slider runs from 0.1 to 10 and gets no listener here.
        w.mouseSensitivitySlider = Slider(ctrl, "MouseSensitivity", 0.1f, 10f, null, null);
        w.firstControlSelected = w.mouseSensitivitySlider;
        // The slider is both the first selected control and the control above the key list, and
        // ResetControls is set as the control below it. These two fields name the controls on
        // either side of the scrolling key rows.
        w.controlAboveControlBox = w.mouseSensitivitySlider;
        w.scroll = Wiring.Child<ScrollRect>(ctrl, "KeyScroll");
        w.scroll.viewport = Wiring.Child<RectTransform>(w.scroll, "Viewport");
        w.scroll.content = Wiring.Child<RectTransform>(w.scroll.viewport, "KeyRows");
        w.keyMapParent = w.scroll.content;
        w.controlBelowControlBox = Btn(ctrl, "ResetControls", w, nameof(OptionWindow.ResetControls));
        // KeyMapRow is a prefab: its own holder has one text, Action, and each key button below
        // gets a holder of its own.
        GameObject row = Engine.NewPrefab("KeyMapRow", typeof(RectTransform));
        row.AddComponent<TMProReferenceHolder>().texts = new[] { Text(row.transform, "Action", "") };
        // The loop makes two key slots, Key0 and Key1.
        for (int slot = 0; slot < 2; slot++)
        {
            Button key = Btn(row, "Key" + slot, null, null);
            // GetComponentInChildren finds the Label text that Btn put under the key button.
            key.gameObject.AddComponent<TMProReferenceHolder>().texts = new[] { key.GetComponentInChildren<TextMeshProUGUI>() };
        }
        w.keyMapPrefab = row;

        // VR controls
        GameObject vr = w.vrControlsParent = Panel(root.transform, "VRControls");
        // A ToggleGroup lets no more than one of its toggles be on, so only one of the three
        // movement types can be chosen. These three toggles get no listeners.
        var typeGroup = Wiring.Child<ToggleGroup>(vr, "ControlTypes");
        w.vrTeleportToggle = Toggle(typeGroup.gameObject, "Teleport", null, null, typeGroup);
        w.vrJoystickToggle = Toggle(typeGroup.gameObject, "Joystick", null, null, typeGroup);
        w.vrGladiatorToggle = Toggle(typeGroup.gameObject, "Gladiator", null, null, typeGroup);
        w.vrTeleportOptions = Panel(vr.transform, "TeleportOptions");
        w.vrJoystickOptions = Panel(vr.transform, "JoystickOptions");
        w.vrGladiatorOptions = Panel(vr.transform, "GladiatorOptions");
        // The vignette slider runs from 0 to 1 and its value goes to set_vignette.
        w.vignetteSlider = Slider(vr, "Vignette", 0f, 1f, w, "set_vignette");
        var localGroup = Wiring.Child<ToggleGroup>(vr, "MovementFrame");
        w.headLocalToggle = Toggle(localGroup.gameObject, "HeadLocal", w, "set_movementHeadLocal", localGroup);
        w.handLocalToggle = Toggle(localGroup.gameObject, "HandLocal", w, "set_movementControllerLocal", localGroup);
        // The strafe toggle is a child of the joystick options panel, so it is shown only while
        // that panel is active.
        w.strafeToggle = Toggle(w.vrJoystickOptions, "Strafe", w, "set_joystickStrafing");
        w.canTurnToggle = Toggle(vr, "AllowTurning", w, "set_turnControls");
        w.turnAmountGroup = Wiring.Child<ToggleGroup>(vr, "TurnAmount");
        // The three turn toggles share turnAmountGroup. Each one sends its bool to its own setter.
        w.turn45Toggle = Toggle(w.turnAmountGroup.gameObject, "Turn45", w, "set_SetTurn45", w.turnAmountGroup);
        w.turn90Toggle = Toggle(w.turnAmountGroup.gameObject, "Turn90", w, "set_SetTurn90", w.turnAmountGroup);
        w.turn180Toggle = Toggle(w.turnAmountGroup.gameObject, "Turn180", w, "set_SetTurn180", w.turnAmountGroup);

        // Cosmetics: a button per researched hat
        GameObject hats = w.cosmeticsParent = Panel(root.transform, "Cosmetics");
        w.cosmeticListTransform = Wiring.Child<RectTransform>(hats, "HatList");
        GameObject hatButton = Engine.NewPrefab("HatButton", typeof(RectTransform));
        // One Image serves as the Button's target graphic and as the ImageReference's image.
        Image hatImage = hatButton.AddComponent<Image>();
        hatButton.AddComponent<Button>().targetGraphic = hatImage;
        hatButton.AddComponent<ImageReference>().image = hatImage;
        w.cosmeticUIPrefab = hatButton;
        w.itemChangedGraphics = new Graphic[] { Text(hats.transform, "HatChanged", "Hat changed") };
        w.itemChangedNotificationAnimationTime = 1f;
        // The alpha curve falls from 1 to 0 over 1 second, the same as the animation time above,
        // so halfway through the "Hat changed" text is at 0.5.
        w.itemChangedAlphaCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

        // Audio
        GameObject audio = w.audioParent = Panel(root.transform, "Audio");
        // The three volume sliders run from 0 to 1 and get no listeners here.
        w.masterSlider = Slider(audio, "MasterVolume", 0f, 1f, null, null);
        w.musicSlider = Slider(audio, "MusicVolume", 0f, 1f, null, null);
        w.fxSlider = Slider(audio, "FXVolume", 0f, 1f, null, null);
        // The master slider is the audio page's first selection.
        w.topAudioSelection = w.masterSlider.gameObject;
        return w;
    }

    // ---- small UI builders -----------------------------------------------------------------------
    static GameObject Panel(Transform parent, string name) => Wiring.Child<RectTransform>(parent, name).gameObject;

    /// <summary>
    /// Puts the child text's string in place and returns it, so callers can keep it or add
    /// components to it.
    /// </summary>
    static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        var t = Wiring.Child<TextMeshProUGUI>(parent, name);
        t.text = text;
        return t;
    }

    /// <summary>A button with an image and a label, its click wired to target.method if given.</summary>
    static Button Btn(GameObject parent, string name, Object target, string method)
    {
        // The Image child is the button object itself, and its Label child shows the button's own
        // name.
        Image image = Wiring.Child<Image>(parent, name);
        Button b = image.gameObject.AddComponent<Button>();
        b.targetGraphic = image;
        Text(b.transform, "Label", name);
        if (target != null) b.onClick.AddPersistentListener(target, method);
        return b;
    }

    /// <summary>
    /// A group is joined only when one is given. The listener, if any, receives the toggle's bool
    /// on each change.
    /// </summary>
    static Toggle Toggle(GameObject parent, string name, Object target, string method, ToggleGroup group = null)
    {
        Image image = Wiring.Child<Image>(parent, name);
        Toggle t = image.gameObject.AddComponent<Toggle>();
        t.targetGraphic = image;
        Text(t.transform, "Label", name);
        if (group != null) t.group = group;
        if (target != null) t.onValueChanged.AddPersistentListener(target, method);
        return t;
    }

    static Slider Slider(GameObject parent, string name, float min, float max, Object target, string method)
    {
        // The range is set, but the value is left as it is. The listener, if any, receives the
        // float value.
        Slider s = Wiring.Child<Slider>(parent, name);
        s.minValue = min;
        s.maxValue = max;
        if (target != null) s.onValueChanged.AddPersistentListener(target, method);
        return s;
    }

    /// <summary>A button prefab (asset) whose TMProReferenceHolder holds one text per given name.</summary>
    static GameObject ButtonPrefab(string name, params string[] texts)
    {
        // Each name becomes an empty child text, in order. If no names are given, the holder gets
        // an empty array.
        GameObject p = Engine.NewPrefab(name, typeof(RectTransform));
        Image image = p.AddComponent<Image>();
        p.AddComponent<Button>().targetGraphic = image;
        var list = new List<TextMeshProUGUI>();
        foreach (string t in texts) list.Add(Text(p.transform, t, ""));
        p.AddComponent<TMProReferenceHolder>().texts = list.ToArray();
        return p;
    }
}
