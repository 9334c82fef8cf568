using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;

/// <summary>
/// The flat-screen UI input module. It reads the game's controls rather than raw devices: the
/// mouse pointer (input.mousePosition) hovers and, with ClickMouse, presses and clicks what is
/// under it, and drags what it pressed once it moves 10 pixels with the button held;
/// MenuUp/Down/Left/Right move the selection along the selected element's navigation
/// links, and Confirm submits the selected element. Without an injected control system it falls
/// back to the left mouse button. In VR the hand lasers (SteamVRInputModule) drive the UI instead.
/// </summary>
public class ControlSystemInputModule : BaseInputModule
{
    private IControlSystem controlSystem;
    private PointerEventData pointerData;
    private readonly List<RaycastResult> raycastResults = new List<RaycastResult>();

    [Inject]
    public void Inject([InjectOptional] IControlSystem controlSystem)
    {
        this.controlSystem = controlSystem;
    }

    public override bool ShouldActivateModule()
    {
        return base.ShouldActivateModule() && !GlobalVREnabler.enabled;
    }

    public override bool IsPointerOverGameObject(int pointerId)
    {
        return pointerData != null && pointerData.pointerEnter != null;
    }

    public override void Process()
    {
        EventSystem system = eventSystem;
        if (system == null)
        {
            return;
        }
        if (pointerData == null)
        {
            pointerData = new PointerEventData(system) { pointerId = -1 };
        }

        // Pointer
        Vector2 mouse = input.mousePosition;
        pointerData.delta = mouse - pointerData.position;
        pointerData.position = mouse;
        system.RaycastAll(pointerData, raycastResults);
        RaycastResult hit = raycastResults.Count > 0 ? raycastResults[0] : default(RaycastResult);
        pointerData.pointerCurrentRaycast = hit;
        UIPointerRouting.HandleEnterExit(pointerData, hit.gameObject);

        bool down = controlSystem != null ? controlSystem.GetButtonDown(ControlType.ClickMouse) : input.GetMouseButtonDown(0);
        bool up = controlSystem != null ? controlSystem.GetButtonUp(ControlType.ClickMouse) : input.GetMouseButtonUp(0);
        if (down)
        {
            UIPointerRouting.Press(system, pointerData, hit.gameObject);
        }
        if (up)
        {
            UIPointerRouting.Release(pointerData, hit.gameObject);
        }
        UIPointerRouting.Drag(pointerData, (pointerData.position - pointerData.pressPosition).sqrMagnitude >= UIPointerRouting.DragThreshold * UIPointerRouting.DragThreshold);

        // Buttons
        if (controlSystem == null)
        {
            return;
        }
        GameObject selected = system.currentSelectedGameObject;
        Selectable selectable = selected != null ? selected.GetComponent<Selectable>() : null;
        if (selectable != null)
        {
            Selectable next = null;
            Navigation nav = selectable.navigation;
            if (controlSystem.GetButtonDown(ControlType.MenuUp)) next = nav.selectOnUp;
            else if (controlSystem.GetButtonDown(ControlType.MenuDown)) next = nav.selectOnDown;
            else if (controlSystem.GetButtonDown(ControlType.MenuLeft)) next = nav.selectOnLeft;
            else if (controlSystem.GetButtonDown(ControlType.MenuRight)) next = nav.selectOnRight;
            if (next != null && next.gameObject.activeInHierarchy && next.IsInteractable())
            {
                system.SetSelectedGameObject(next.gameObject);
            }
        }
        if (selected != null && controlSystem.GetButtonDown(ControlType.Confirm))
        {
            ExecuteEvents.Execute(selected, new BaseEventData(system), ExecuteEvents.submitHandler);
        }
    }
}

/// <summary>
/// The pointer event steps shared by the UI input modules: hover enter and exit, press, drag, and
/// release with a click when it ends on what was pressed and the end of a drag.
/// </summary>
public static class UIPointerRouting
{
    /// <summary>How far, in pixels, a pressed mouse pointer moves before a drag begins (the event system's default).</summary>
    public const float DragThreshold = 10f;

    public static void HandleEnterExit(PointerEventData data, GameObject target)
    {
        if (data.pointerEnter == target)
        {
            return;
        }
        if (data.pointerEnter != null)
        {
            ExecuteEvents.ExecuteHierarchy(data.pointerEnter, data, ExecuteEvents.pointerExitHandler);
        }
        data.pointerEnter = target;
        if (target != null)
        {
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerEnterHandler);
        }
    }

    public static void Press(EventSystem system, PointerEventData data, GameObject target)
    {
        data.pressPosition = data.position;
        data.pointerPressRaycast = data.pointerCurrentRaycast;
        data.eligibleForClick = true;
        data.rawPointerPress = target;
        if (target == null)
        {
            data.pointerPress = null;
            return;
        }
        GameObject pressed = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
        if (pressed == null)
        {
            pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
        }
        data.pointerPress = pressed;
        data.clickTime = Time.unscaledTime;
        data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);

        // Pressing something selectable selects it, as pointing and clicking does in Unity.
        GameObject selectHandler = ExecuteEvents.GetEventHandler<ISelectHandler>(target);
        if (selectHandler != system.currentSelectedGameObject)
        {
            system.SetSelectedGameObject(selectHandler, data);
        }
    }

    public static void Release(PointerEventData data, GameObject target)
    {
        if (data.pointerPress != null)
        {
            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
        }
        GameObject clickHandler = target != null ? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target) : null;
        if (data.pointerPress != null && data.pointerPress == clickHandler && data.eligibleForClick)
        {
            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
        }
        if (data.pointerDrag != null && data.dragging)
        {
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
        }
        data.eligibleForClick = false;
        data.pointerPress = null;
        data.rawPointerPress = null;
        data.pointerDrag = null;
        data.dragging = false;
    }

    /// <summary>
    /// Run each frame after the press and release: while what was pressed can be dragged, the drag
    /// begins once the pointer has moved far enough, and each frame of it is a drag event.
    /// </summary>
    public static void Drag(PointerEventData data, bool pastThreshold)
    {
        if (data.pointerDrag == null)
        {
            return;
        }
        if (!data.dragging && pastThreshold)
        {
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
            data.dragging = true;
        }
        if (data.dragging)
        {
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
        }
    }
}
