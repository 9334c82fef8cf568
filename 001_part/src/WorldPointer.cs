using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Valve.VR;
using Valve.VR.InteractionSystem;

/// <summary>
/// A VR hand's UI laser. It points along the forward axis of its root (SetRoot; a tool's pointer
/// tip) and, while enabled, SteamVRInputModule routes UI events through it: what the laser hits on
/// a world-space canvas is hovered, and the hand's InteractUI action presses, drags and clicks it. The
/// laser is drawn from the root to the hit, with the hit marker at the end; with nothing hit it is
/// hidden unless alwaysShowLaser, when it runs maxDistance. The UI raycast is made through a small
/// disabled camera put on the root, looking down the laser.
/// </summary>
public class WorldPointer
{
    [Serializable]
    public class Settings
    {
        public GameObject laserPrefab;
        public GameObject hitPrefab;
    }

    /// <summary>On from the start, as a component is; the tools turn it on and off as they are held.</summary>
    public bool enabled = true;
    public bool alwaysShowLaser;
    public float maxDistance = 30f;

    public Hand hand { get; private set; }
    public EventSystem eventSystem { get; private set; }
    public Camera eventCamera { get; private set; }
    public Transform root { get; private set; }
    public PointerEventData eventData { get; private set; }

    /// <summary>The UI object under the laser in the last update, or null.</summary>
    public GameObject currentTarget { get; private set; }

    private GameObject laser;
    private LineRenderer line;
    private GameObject hit;
    private bool waitingOnPointerUp;

    public static WorldPointer BuildFromSettings(Settings settings, EventSystem eventSystem, Hand hand)
    {
        WorldPointer pointer = new WorldPointer();
        pointer.hand = hand;
        pointer.eventSystem = eventSystem;
        pointer.eventData = new PointerEventData(eventSystem);

        GameObject cameraObject = new GameObject("WorldPointer Camera");
        pointer.eventCamera = cameraObject.AddComponent<Camera>();
        pointer.eventCamera.enabled = false;
        pointer.eventCamera.fieldOfView = 1f;
        pointer.eventCamera.nearClipPlane = 0.01f;
        pointer.eventCamera.farClipPlane = pointer.maxDistance;

        if (settings.laserPrefab != null)
        {
            pointer.laser = UnityEngine.Object.Instantiate(settings.laserPrefab);
            pointer.line = pointer.laser.GetComponent<LineRenderer>();
            pointer.laser.SetActive(false);
        }
        if (settings.hitPrefab != null)
        {
            pointer.hit = UnityEngine.Object.Instantiate(settings.hitPrefab);
            pointer.hit.SetActive(false);
        }
        if (hand != null)
        {
            pointer.SetRoot(hand.transform);
        }
        return pointer;
    }

    /// <summary>
    /// The camera is not parented to the root: a root on a tool goes when the tool is let go, and
    /// the camera must outlive it. It is put on the root before each raycast instead.
    /// </summary>
    public void SetRoot(Transform root)
    {
        this.root = root;
        eventCamera.transform.SetPositionAndRotation(root.position, root.rotation);
    }

    /// <summary>
    /// Ignores the InteractUI button until it is next released, so a press that opened a menu does
    /// not also click inside it.
    /// </summary>
    public void WaitOnPointerUp()
    {
        waitingOnPointerUp = true;
    }

    /// <summary>
    /// One frame of the pointer, run by SteamVRInputModule: raycast, hover, press and release, and
    /// the laser. A disabled pointer lets go of its hover and hides its laser.
    /// </summary>
    public void Process(List<RaycastResult> results)
    {
        if (!enabled || root == null || eventSystem == null)
        {
            if (eventData != null)
            {
                UIPointerRouting.HandleEnterExit(eventData, null);
            }
            currentTarget = null;
            ShowLaser(false, Vector3.zero);
            return;
        }

        Ray ray = new Ray(root.position, root.forward);
        float distance;
        currentTarget = Raycast(ray, results, out distance);
        UIPointerRouting.HandleEnterExit(eventData, currentTarget);

        SteamVR_Input_Sources source = hand != null ? hand.handType : SteamVR_Input_Sources.Any;
        bool down = SteamVR_Actions.default_InteractUI.GetStateDown(source);
        bool up = SteamVR_Actions.default_InteractUI.GetStateUp(source);
        if (waitingOnPointerUp)
        {
            if (up || !SteamVR_Actions.default_InteractUI.GetState(source))
            {
                waitingOnPointerUp = false;
            }
        }
        else
        {
            if (down)
            {
                UIPointerRouting.Press(eventSystem, eventData, currentTarget);
            }
            if (up)
            {
                UIPointerRouting.Release(eventData, currentTarget);
            }
            // The laser's event position stays the camera's centre, so a drag begins when the hit point moves.
            UIPointerRouting.Drag(eventData, (eventData.pointerCurrentRaycast.worldPosition - eventData.pointerPressRaycast.worldPosition).sqrMagnitude > 1e-4f);
        }

        if (currentTarget != null)
        {
            ShowLaser(true, ray.GetPoint(distance));
        }
        else
        {
            ShowLaser(alwaysShowLaser, ray.GetPoint(maxDistance), false);
        }
    }

    /// <summary>
    /// Raycasts the UI through the pointer camera. World-space canvases are pointed at that camera
    /// only for the raycast and given their own camera back after.
    /// </summary>
    private GameObject Raycast(Ray ray, List<RaycastResult> results, out float distance)
    {
        distance = maxDistance;
        eventCamera.transform.SetPositionAndRotation(root.position, root.rotation);
        Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
        Camera[] previous = new Camera[canvases.Length];
        for (int i = 0; i < canvases.Length; i++)
        {
            previous[i] = canvases[i].worldCamera;
            if (canvases[i].renderMode == RenderMode.WorldSpace)
            {
                canvases[i].worldCamera = eventCamera;
            }
        }

        eventData.position = new Vector2(eventCamera.pixelWidth * 0.5f, eventCamera.pixelHeight * 0.5f);
        eventSystem.RaycastAll(eventData, results);

        for (int i = 0; i < canvases.Length; i++)
        {
            canvases[i].worldCamera = previous[i];
        }

        // Only hits on world-space canvases count: screen-space UI isn't in the world to point at.
        for (int i = 0; i < results.Count; i++)
        {
            GameObject target = results[i].gameObject;
            Canvas canvas = target != null ? target.GetComponentInParent<Canvas>() : null;
            if (canvas == null || canvas.renderMode != RenderMode.WorldSpace)
            {
                continue;
            }
            Plane plane = new Plane(target.transform.forward, target.transform.position);
            if (plane.Raycast(ray, out float enter) && enter <= maxDistance)
            {
                distance = enter;
            }
            RaycastResult result = results[i];
            result.distance = distance;
            result.worldPosition = ray.GetPoint(distance);
            eventData.pointerCurrentRaycast = result;
            return target;
        }
        eventData.pointerCurrentRaycast = default(RaycastResult);
        return null;
    }

    private void ShowLaser(bool show, Vector3 end, bool showHit = true)
    {
        if (laser != null)
        {
            laser.SetActive(show);
            if (show && line != null)
            {
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.SetPosition(0, root.position);
                line.SetPosition(1, end);
            }
        }
        if (hit != null)
        {
            hit.SetActive(show && showHit);
            if (show && showHit)
            {
                hit.transform.position = end;
            }
        }
    }
}
