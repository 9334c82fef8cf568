// The VR parts of the start (used when the program runs with `vrmode vive`):
// - GameScene.VRPlayerPrefab(): the VR player prefab the game scene's installer instantiates in VR: the
//   rig (VRPlayerInteraction) with its head camera two levels down (SteamVRObjects/VRCamera, as SteamVR's
//   player rig is laid out), two Hands each with a selection point and a wrist watch, the player scale
//   slider on the left wrist (PlayerScaleInteraction driven by a LinearDrive, its grab and release wired
//   to EnableDragging/DisableDragging), and the post-processing volume with a vignette.
// - GameScene.VRSceneParts(): in VR the game scene's canvas is a world-space canvas (the menu box floats
//   in the world and the UI lasers point at it) and the menu box follows the head (PhysicsTowardsTransform).
// - TitleScene.VRCanvas(): the title menu as a world-space canvas in front of the VR camera.
// - Prefabs kind "VR" (data: "#Prefab:VR/Hammer", VR/Placer, VR/Inspector, VR/MenuTool, VR/BuildBar): the
//   tools VRToolFactory spawns (the tool, PlayerToolInteractable, Interactable, a pointer tip) and the
//   hands' build bar (a canvas with BuildAnim, its VR item buttons touched by the hand, an ErrorViewer).
// - VRInput: input lines that pose the tracked devices (see below), and Watch(): "[START]" lines for what
//   each hand holds, the menu box's page and the player's scale.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Valve.VR;
using Valve.VR.InteractionSystem;
using Object = UnityEngine.Object;

public static partial class GameScene
{
    static GameObject VRPlayerPrefab()
    {
        GameObject p = Engine.NewPrefab("VRPlayer");
        GameObject objects = Wiring.Child(p, "SteamVRObjects");
        GameObject head = Wiring.Child(objects, "VRCamera");
        head.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        head.AddComponent<Camera>();
        head.AddComponent<PlayerHeadTransform>();
        head.AddComponent<CullingCameraHookup>();
        var vr = p.AddComponent<VRPlayerInteraction>();
        vr.vrCamera = head;
        vr.playerHeadTransform = head.transform;
        vr.leftController = VRHand(objects, "LeftHand", SteamVR_Input_Sources.LeftHand, new Vector3(-0.25f, 1.2f, 0.3f), out vr.selectionCollisionPosLeft);
        vr.rightController = VRHand(objects, "RightHand", SteamVR_Input_Sources.RightHand, new Vector3(0.25f, 1.2f, 0.3f), out vr.selectionCollisionPosRight);

        // The size slider on the left wrist: dragged from Start (smallest) to End (largest).
        GameObject slider = Wiring.Child(vr.leftController, "PlayerScale");
        slider.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        slider.AddComponent<Interactable>();
        var scale = slider.AddComponent<PlayerScaleInteraction>();
        scale.scales = new[] { 1f, 2f, 4f };
        scale.scaleTargets = new[] { p.transform };
        scale.scaleRigidbodyTargets = new Rigidbody[0];
        var drive = slider.AddComponent<LinearDrive>();
        drive.linearMapping = scale;
        drive.startPosition = Wiring.Child(slider, "Start").transform;
        drive.endPosition = Wiring.Child(slider, "End").transform;
        drive.endPosition.localPosition = new Vector3(0.2f, 0f, 0f);
        var events = slider.AddComponent<InteractableHoverEvents>();
        events.onAttachedToHand.AddPersistentListener(scale, nameof(PlayerScaleInteraction.EnableDragging));
        events.onDetachedFromHand.AddPersistentListener(scale, nameof(PlayerScaleInteraction.DisableDragging));

        var volume = Wiring.Child<Volume>(p, "PostFX");
        volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        volume.sharedProfile.Add<Vignette>();
        vr.VRPostFXVolume = volume;

        Prefabs.Register(vr);
        p.AddComponent<NotificationManager>();
        foreach (var c in p.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.GetType().Assembly == typeof(Item).Assembly).ToArray())
            Prefabs.Link(c, 2);
        return p;
    }

    static Hand VRHand(GameObject parent, string name, SteamVR_Input_Sources source, Vector3 position, out Transform selection)
    {
        GameObject go = Wiring.Child(parent, name);
        go.transform.localPosition = position;
        Hand hand = go.AddComponent<Hand>();
        hand.handType = source;
        selection = Wiring.Child(go, "SelectionPosition").transform;
        Wiring.Child<WristWatchStatus>(go, "WristWatch");
        return hand;
    }

    /// <summary>VR: the canvas is in the world, the menu box follows the head.</summary>
    static void VRSceneParts(Canvas canvas, MenuBoxUIMachine menuBox)
    {
        canvas.renderMode = RenderMode.WorldSpace;
        // (the canvas's GraphicRaycaster, which the UI lasers' raycasts go through, comes with GameScene.Tools)
        var follow = menuBox.gameObject.AddComponent<PhysicsTowardsTransform>();
        follow.force = 10f; follow.torque = 5f; follow.targetDistance = 0.5f; follow.maxDistance = 2f;
        follow.minRotationTrackDistance = 0.1f; follow.disableDistance = 10f;
        // The canvas's other panels (tooltip, count window) at the menu's scale, not 100 m wide.
        foreach (Transform child in canvas.transform)
            if (child != menuBox.transform) child.localScale = Vector3.one * 0.001f;
        // The navigation buttons side by side (a scene file would lay them out).
        Transform nav = menuBox.transform.Find("Navigation");
        for (int i = 0; i < nav.childCount; i++)
            ((RectTransform)nav.GetChild(i)).anchoredPosition = new Vector2(-300f + 120f * i, 300f);
    }
}

public static partial class TitleScene
{
    /// <summary>VR: the title menu is a canvas in the world, 2 m before the camera, its buttons in a column.</summary>
    static void VRCanvas(Canvas canvas, MainMenu menu)
    {
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.transform.position = new Vector3(0f, 1.7f, 2f);
        canvas.transform.localScale = Vector3.one * 0.002f;
        Transform top = menu.topLevelParent.transform;
        for (int i = 0; i < top.childCount; i++)
            ((RectTransform)top.GetChild(i)).anchoredPosition = new Vector2(0f, 200f - 110f * i);
    }
}

public static partial class Prefabs
{
    /// <summary>"VR/Hammer", "VR/Placer", "VR/Inspector", "VR/MenuTool": a tool VRToolFactory spawns;
    /// "VR/BuildBar": the build bar each hand gets.</summary>
    static void VRPrefab(GameObject p)
    {
        string kind = p.name.Substring(3);
        if (kind == "BuildBar") { VRBuildBar(p); return; }
        p.AddComponent<Interactable>();
        p.AddComponent<VRInteractionStateHolder>().titleHolder = Wiring.Child(p, "Title");
        Transform tip = Wiring.Child(p, "PointerRoot").transform;
        MonoBehaviour tool;
        switch (kind)
        {
            case "Hammer":
                var hammer = p.AddComponent<DestructionTool>();
                hammer.pointerRoot = tip;
                tool = hammer;
                break;
            case "Placer": tool = p.AddComponent<PlacingTool>(); break;
            case "Inspector":
                var inspector = p.AddComponent<InspectionTool>();
                inspector.pointerRoot = tip;
                tool = inspector;
                break;
            case "MenuTool":
                var menu = p.AddComponent<MenuTool>();
                menu.pointerRoot = tip;
                tool = menu;
                break;
            default: throw new Exception("Prefabs: no VR prefab " + p.name);
        }
        p.AddComponent<PlayerToolInteractable>();
        Link(tool, 1);
    }

    static void VRBuildBar(GameObject p)
    {
        p.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        var build = Wiring.Child<RectTransform>(p, "BuildAnim").gameObject.AddComponent<BuildAnim>();
        build.canvas = p.GetComponent<Canvas>();
        build.useInspectionUI = false;   // the VR bar shows no inspector panel
        GameObject button = build.buttonPrefab = Engine.NewPrefab("VRBuildButton", typeof(RectTransform));
        ((RectTransform)button.transform).sizeDelta = new Vector2(100, 100);
        var selection = button.AddComponent<VRStructureSelection>();
        selection.sprite = button.AddComponent<Image>();
        selection.title = Wiring.Child<TextMeshProUGUI>(button, "Title");
        Link(button.AddComponent<InventoryTotalMonitor>(), 1);
        button.AddComponent<AnimatedHover>();
        button.AddComponent<HoverMaterialChange>().targetRenderers = new MeshRenderer[0];
        // Touching the button with the hand selects its item.
        button.AddComponent<Interactable>();
        var touch = button.AddComponent<WorldButton>();
        touch.onClick = new UnityEvent();
        touch.onClick.AddPersistentListener(selection, nameof(VRStructureSelection.Select));
        Link(build, 2);
        Link(Wiring.Child<ErrorViewer>(p, "ErrorViewer"), 1);
    }
}

/// <summary>
/// Input lines for the tracked devices (the start's `Type.Method args` lines; HAND is Left or Right):
///   VRInput.Pose HAND X Y Z        the hand's position in the play area (local to the rig)
///   VRInput.Turn HAND PITCH YAW    the hand's rotation in the play area, in degrees
///   VRInput.Hover HAND WHAT        point the hand at (hover) an Interactable: by a component type on it
///                                  (DestructionTool, PlacingTool, InspectionTool, MenuTool,
///                                  PlayerScaleInteraction), the item of a build bar button, or its
///                                  object name; "none" lets go
///   VRInput.AimAt HAND WHAT        turn the hand to point at an active object by name (a UI button), or
///                                  at the nearest world object of an item (logs its object id)
///   VRInput.Touch HAND ITEM        put the hand on the nearest world object of an item (logs its object id)
///   VRInput.Upgrade NAME           the request an upgrade screen sends: the VR player takes the upgrade
/// </summary>
public static class VRInput
{
    static Hand FindHand(string which)
    {
        foreach (Hand h in Object.FindObjectsOfType<Hand>())
            if (h.isActiveAndEnabled && h.handType.ToString().StartsWith(which, StringComparison.OrdinalIgnoreCase)) return h;
        throw new ArgumentException("no active hand " + which);
    }

    public static void Pose(string hand, float x, float y, float z) => FindHand(hand).transform.localPosition = new Vector3(x, y, z);

    public static void Turn(string hand, float pitch, float yaw) => FindHand(hand).transform.localRotation = Quaternion.Euler(pitch, yaw, 0f);

    public static void Hover(string hand, string what)
    {
        Hand h = FindHand(hand);
        if (what.Equals("none", StringComparison.OrdinalIgnoreCase)) { h.hoveringInteractable = null; return; }
        Interactable found = Object.FindObjectsOfType<Interactable>().FirstOrDefault(i => i.isActiveAndEnabled
            && (i.name == what || i.GetComponents<Component>().Any(c => c.GetType().Name == what)
                || (i.GetComponent<VRStructureSelection>()?.item is Item item && (item.name == what || item.name.EndsWith("/" + what)))));
        if (found == null) throw new ArgumentException("nothing to hover named " + what);
        h.hoveringInteractable = found;
    }

    public static void AimAt(string hand, string what)
    {
        Hand h = FindHand(hand);
        Vector3 target;
        GameObject named = Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.activeInHierarchy && g.name == what);
        if (named != null) target = named.GetComponent<Collider>() is Collider c ? c.bounds.center : named.transform.position;
        else
        {
            WorldObjectViewer viewer = Object.FindObjectsOfType<WorldObjectViewer>()
                .Where(v => v.isActiveAndEnabled && v.item != null && (v.item.name == what || v.item.name.EndsWith("/" + what)) && v.GetComponent<Collider>() != null)
                .OrderBy(v => (v.transform.position - h.transform.position).sqrMagnitude).FirstOrDefault();
            if (viewer == null) throw new ArgumentException("nothing to aim at named " + what);
            target = viewer.GetComponent<Collider>().bounds.center;
            Debug.Log("[START] VR " + h.handType + " aims at " + what + " " + viewer.objectID);
        }
        h.transform.rotation = Quaternion.LookRotation(target - h.transform.position);
    }

    public static void Touch(string hand, string item)
    {
        Hand h = FindHand(hand);
        WorldObjectViewer viewer = Object.FindObjectsOfType<WorldObjectViewer>()
            .Where(v => v.isActiveAndEnabled && v.item != null && (v.item.name == item || v.item.name.EndsWith("/" + item)) && v.GetComponent<Collider>() != null)
            .OrderBy(v => (v.transform.position - h.transform.position).sqrMagnitude).FirstOrDefault();
        if (viewer == null) throw new ArgumentException("nothing to touch named " + item);
        h.transform.position = viewer.GetComponent<Collider>().bounds.center;
        Debug.Log("[START] VR " + h.handType + " touches " + item + " " + viewer.objectID);
    }

    public static void Upgrade(string name)
    {
        var player = Object.FindObjectOfType<VRPlayerInteraction>();
        var requests = Object.FindObjectOfType<Zenject.SceneContext>().Container.Resolve<PlayerRequestDispatcher>();
        requests.RequestUpgradeChange(player.playerSubscription.objectID, GameData.Get<PlayerUpgrade>(name).id, true);
    }

    // ---- [START] lines ---------------------------------------------------------------------------
    static VRPlayerInteraction s_Player;
    static string s_Left, s_Right, s_MenuState;
    static float s_Scale;

    public static void Watch()
    {
        if (!GlobalVREnabler.enabled) return;
        if (s_Player == null)
        {
            s_Player = Object.FindObjectOfType<VRPlayerInteraction>();
            s_Left = s_Right = s_MenuState = null;
            s_Scale = 0f;
            if (s_Player == null || s_Player.playerSubscription == null) { s_Player = null; return; }
        }
        Report("LeftHand", s_Player.GetInfoFromHand(s_Player.leftController), ref s_Left);
        Report("RightHand", s_Player.GetInfoFromHand(s_Player.rightController), ref s_Right);
        MenuBoxUIMachine menu = Object.FindObjectOfType<MenuBoxUIMachine>();
        if (menu != null && menu.currentState.ToString() != s_MenuState)
        {
            s_MenuState = menu.currentState.ToString();
            Debug.Log("[START] MenuBox: " + s_MenuState);
        }
        float scale = s_Player.transform.localScale.x;
        if (scale != s_Scale)
        {
            s_Scale = scale;
            Debug.Log("[START] VR player scale: " + scale.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    static void Report(string hand, VRPlayerInteraction.HandVRStateInfo info, ref string last)
    {
        string now = info?.currentTool != null ? info.currentTool.GetComponent<IVRTool>()?.GetType().Name : "nothing";
        if (now == last) return;
        last = now;
        Debug.Log("[START] VR " + hand + " holds " + now);
    }
}
