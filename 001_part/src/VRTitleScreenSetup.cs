/*
 * Prepares VR input on the title screen. Zenject injects the laser settings and menu canvas. Start
 * then points the canvas at the VR camera and builds a laser pointer for each assigned hand, with
 * lasers always shown. It passes those pointers to a SteamVRInputModule added to the current
 * EventSystem. An unassigned hand is skipped, so the module may receive two, one or no pointers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valve.VR.InteractionSystem;
using Zenject;

public class VRTitleScreenSetup : MonoBehaviour
{
    VRPlayerInteraction.Settings settings;
    Canvas menuCanvas;

    /// <summary>
    /// Inject must run before Start, because Start reads menuCanvas and SetupPointer reads
    /// settings.
    /// </summary>
    [Zenject.Inject]
    public void Inject(VRPlayerInteraction.Settings settings, Canvas menuCanvas)
    {
        this.settings = settings;
        this.menuCanvas = menuCanvas;
    }

    public Hand leftHand;
    public Hand rightHand;

    public Transform leftPointerRoot;
    public Transform rightPointerRoot;

    public Camera vrCamera;

    void Start()
    {
        menuCanvas.worldCamera = vrCamera;

        WorldPointer leftP = SetupPointer(leftHand, leftPointerRoot);
        WorldPointer rightP = SetupPointer(rightHand, rightPointerRoot);

        if(leftP != null)
            leftP.alwaysShowLaser = true;
        if(rightP != null)
            rightP.alwaysShowLaser = true;

        var input = EventSystem.current.gameObject.AddComponent<SteamVRInputModule>();
        List<WorldPointer> pointers = new List<WorldPointer>();
        if(leftP != null)
            pointers.Add(leftP);
        if(rightP != null)
            pointers.Add(rightP);
        input.m_trackedControllers2 = pointers.ToArray();
    }

    /// <summary>
    /// Returns null for a missing hand; otherwise builds a pointer from the injected laser prefabs
    /// and reparents it under root.
    /// </summary>
    WorldPointer SetupPointer(Hand hand, Transform root)
    {
        if (hand == null)
            return null;

        EventSystem system = EventSystem.current;
        var p = WorldPointer.BuildFromSettings(new WorldPointer.Settings
        {
            laserPrefab = settings.uiLaserPrefab.gameObject,
            hitPrefab = settings.uiLaserHitPrefab
        }
        , system, hand);
        p.SetRoot(root);
        return p;
    }
}
