/*
 * Switches UI control between mouse and directional navigation, but only while globalEnable is
 * set. A held menu direction hides the cursor, disables registered raycasters and makes sure
 * something is selected. The next mouse move reverses this, unless ignoreNextMouseMove is set. The
 * static flags are shared by every instance and by SetFirstSelection.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;

[RequireComponent(typeof(ControlSystemInputModule))]
public class EventSystemManualSelectionOverride : MonoBehaviour
{
    IControlSystem controlSystem;

    GameObject lastNonNullObject;
    Vector2 lastMouse;

    /// <summary>
    /// Starts true, so the mouse branch stays idle until a direction press has switched to
    /// navigation once.
    /// </summary>
    public static bool probablyUsingMouse = true;

    /// <summary>
    /// Consumed by a single mouse move, which then leaves navigation mode in place.
    /// </summary>
    public static bool ignoreNextMouseMove = false;

    ControlSystemInputModule module;

    public static bool globalEnable = false;

    [Inject]
    public void Setup(IControlSystem controlSystem)
    {
        this.controlSystem = controlSystem;
    }

    void Start()
    {
        module = GetComponent<ControlSystemInputModule>();
    }

    void Update()
    {
        if (!globalEnable)
            return;

        var eventSystem = EventSystem.current;

        //store it up
        if (eventSystem.currentSelectedGameObject != null)
        {
            // Remembered so a later direction press with nothing selected can return to it, if it
            // is still active in the hierarchy.
            lastNonNullObject = eventSystem.currentSelectedGameObject;
        }

        //if any directional arrows are pressed, we'd better disable the mouse controls
        if (controlSystem.GetButton(ControlType.MenuUp)
            || controlSystem.GetButton(ControlType.MenuDown)
            || controlSystem.GetButton(ControlType.MenuLeft)
            || controlSystem.GetButton(ControlType.MenuRight)
            )
        {
            Cursor.visible = false;

            //just makes it so can hover even when it's not going to stay
            ClearPointerMess();

            probablyUsingMouse = false;

            RaycastRegistrar.DisableRegisteredRaycasters();

            if (eventSystem.currentSelectedGameObject == null)
            {
                // firstSelectedGameObject takes priority over the remembered object.
                if (eventSystem.firstSelectedGameObject != null)
                {
                    eventSystem.SetSelectedGameObject(eventSystem.firstSelectedGameObject);
                }
                else if(lastNonNullObject != null && lastNonNullObject.activeInHierarchy)
                {
                    eventSystem.SetSelectedGameObject(lastNonNullObject);
                }
            }
        }
        //if the mouse moves, let's disable the selected object
        else if (module.input.mousePosition != lastMouse && !probablyUsingMouse)
        {
            if (ignoreNextMouseMove)
            {
                ignoreNextMouseMove = false;
            }
            else
            {
                eventSystem.SetSelectedGameObject(null);

                Cursor.visible = true;

                //do the hover thing
                ClearPointerMess(false);

                probablyUsingMouse = true;

                RaycastRegistrar.EnableRegisteredRaycasters();
            }
        }

        lastMouse = module.input.mousePosition;
    }
    /// <summary>
    /// Raycasts the UI at the mouse position and sends each Selectable hit a pointer exit, or a
    /// pointer enter when setExit is false. This keeps hover highlights in line with the new input
    /// mode.
    /// </summary>
    void ClearPointerMess(bool setExit = true)
    {
        PointerEventData myEvent = new PointerEventData(EventSystem.current) { position = module.input.mousePosition };
        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(myEvent, results);
        if (results.Count > 0)
        {
            foreach (RaycastResult result in results)
            {
                GameObject resultObject = result.gameObject;

                if (resultObject.GetComponent<Selectable>() != null)
                {
                    if (setExit)
                    {
                        resultObject.GetComponent<Selectable>().OnPointerExit(myEvent);
                    }
                    else
                    {
                        resultObject.GetComponent<Selectable>().OnPointerEnter(myEvent);
                    }
                }
            }
        }
    }

    /// <summary>
    /// With forceSelection, selects first in navigation mode but clears the selection in mouse
    /// mode. In every case, first is stored as the fallback Update uses when a direction is pressed
    /// with nothing selected.
    /// </summary>
    public static void SetFirstSelection(GameObject first, bool forceSelection = true)
    {
        if (forceSelection)
        {
            if (!probablyUsingMouse)
            {
                EventSystem.current.SetSelectedGameObject(first);
            }
            else
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }
        EventSystem.current.firstSelectedGameObject = first;
    }
}
