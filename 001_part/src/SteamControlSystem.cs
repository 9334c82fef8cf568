/*
 * Every query passes through Valid first, which requires the control's disable timer to have run
 * out and the current action set to contain it; only then are the keyboard and, while VR is on,
 * the SteamVR hand actions consulted. The class keeps its own action set and disable timers but
 * passes both changes on to the keyboard system, so the two gate controls the same way. Until
 * Initialize runs, current stays Menu, whatever set the keyboard is in. Buttons combine both
 * sources with OR, while vectors take the keyboard value first.
 */
using System;
using UnityEngine;
using Valve.VR;
using Zenject;

/// <summary>
/// The game's IControlSystem. It answers from the keyboard and mouse bindings
/// (KeyboardControlSystem, whose key map the options window edits) and, while VR is on, also from
/// the SteamVR actions of either hand: InteractUI is Interact/Place/ClickMouse/Confirm, Menu is
/// OpenMenu/CloseMenu/Cancel, GrabGrip is Deconstruct, SmoothMove is Move and ScrollUI is Scroll.
/// Action sets and disabled controls apply to both. Feedback is a haptic pulse in VR and nothing
/// on the keyboard.
/// </summary>
public class SteamControlSystem : IControlSystem, IInitializable
{
    [Serializable]
    public class Settings
    {
        [Header("VR button images")]
        public Sprite interactImage;
        public Sprite menuImage;
        public Sprite grabImage;
        public Sprite moveImage;
        public Sprite scrollImage;

        [Header("Haptics")]
        public float petPetHapticDuration = 0.05f;
        public float placeObjectHapticDuration = 0.1f;
        public float hapticFrequency = 150f;
        public float hapticAmplitude = 0.5f;
    }

    private readonly KeyboardControlSystem keyboard;
    private readonly Settings settings;
    private ActionSet current = ActionSet.Menu;
    private readonly float[] disableTimings;

    public SteamControlSystem(Settings settings, KeyboardControlSystem keyboard)
    {
        // A null Settings falls back to the field defaults, so the images are null and the haptics
        // use their default values.
        this.settings = settings ?? new Settings();
        this.keyboard = keyboard;
        // Indexed by (int)type, so each ControlType value has to lie between 0 and the number of
        // values minus one.
        disableTimings = new float[Enum.GetValues(typeof(ControlType)).Length];
    }

    /// <summary>
    /// Starts in the keyboard's action set, so both agree from the first frame.
    /// </summary>
    public void Initialize()
    {
        current = keyboard.GetActionSet();
    }

    private static bool VROn
    {
        // Both the game's VR switch and SteamVR itself must be on; with either off, only the
        // keyboard is read.
        get { return GlobalVREnabler.enabled && SteamVR.enabled; }
    }

    private bool Valid(ControlType type)
    {
        // A disable deadline equal to the current time already counts as expired.
        return disableTimings[(int)type] <= Time.time && ControlUtility.setMap[current].Contains(type);
    }

    private static SteamVR_Action_Boolean VRButtonFor(ControlType type)
    {
        // Move and Scroll are axes, not buttons, so they fall to default with every other unmapped
        // control and give no VR button.
        switch (type)
        {
            case ControlType.Interact:
            case ControlType.Place:
            case ControlType.ClickMouse:
            case ControlType.Confirm:
                return SteamVR_Actions.default_InteractUI;
            case ControlType.OpenMenu:
            case ControlType.CloseMenu:
            case ControlType.Cancel:
                return SteamVR_Actions.default_Menu;
            case ControlType.Deconstruct:
                return SteamVR_Actions.default_GrabGrip;
            default:
                return null;
        }
    }

    public Vector2 GetVector(ControlType type)
    {
        if (!Valid(type)) { return Vector2.zero; }
        Vector2 value = keyboard.GetVector(type);
        // The stick is read only when the keyboard gives exactly zero, so a keyboard move of (0,
        // 1) is returned even when the stick is also pushed.
        if (VROn && value == Vector2.zero)
        {
            if (type == ControlType.Move)
            {
                value = SteamVR_Actions.default_SmoothMove.GetAxis(SteamVR_Input_Sources.Any);
            }
            else if (type == ControlType.Scroll)
            {
                value = SteamVR_Actions.default_ScrollUI.GetAxis(SteamVR_Input_Sources.Any);
            }
        }
        return value;
    }

    public bool GetButton(ControlType type)
    {
        if (!Valid(type)) { return false; }
        SteamVR_Action_Boolean action = VROn ? VRButtonFor(type) : null;
        // SteamVR_Input_Sources.Any makes either hand count.
        return keyboard.GetButton(type) || (action != null && action.GetState(SteamVR_Input_Sources.Any));
    }

    public bool GetButtonDown(ControlType type)
    {
        if (!Valid(type)) { return false; }
        SteamVR_Action_Boolean action = VROn ? VRButtonFor(type) : null;
        return keyboard.GetButtonDown(type) || (action != null && action.GetStateDown(SteamVR_Input_Sources.Any));
    }

    public bool GetButtonUp(ControlType type)
    {
        if (!Valid(type)) { return false; }
        SteamVR_Action_Boolean action = VROn ? VRButtonFor(type) : null;
        return keyboard.GetButtonUp(type) || (action != null && action.GetStateUp(SteamVR_Input_Sources.Any));
    }

    public Sprite GetImage(ControlType type)
    {
        if (VROn)
        {
            SteamVR_Action_Boolean action = VRButtonFor(type);
            // Move and Scroll reach the checks below because VRButtonFor returns null for them;
            // any control with no VR image left here uses the keyboard image.
            if (action == SteamVR_Actions.default_InteractUI) return settings.interactImage;
            if (action == SteamVR_Actions.default_Menu) return settings.menuImage;
            if (action == SteamVR_Actions.default_GrabGrip) return settings.grabImage;
            if (type == ControlType.Move) return settings.moveImage;
            if (type == ControlType.Scroll) return settings.scrollImage;
        }
        return keyboard.GetImage(type);
    }

    public void SetActionSet(ActionSet set)
    {
        current = set;
        // The keyboard is switched too, since GetButton and the other queries call it and it
        // applies its own set.
        keyboard.SetActionSet(set);
    }

    public ActionSet GetActionSet()
    {
        return current;
    }

    /// <summary>
    /// Unlike the other queries, this ignores the action set and the disable timers, and it reads
    /// only the three VR button actions, not the axes.
    /// </summary>
    public bool AnyButtonDown()
    {
        if (keyboard.AnyButtonDown())
        {
            return true;
        }
        return VROn && (SteamVR_Actions.default_InteractUI.GetStateDown(SteamVR_Input_Sources.Any)
                     || SteamVR_Actions.default_Menu.GetStateDown(SteamVR_Input_Sources.Any)
                     || SteamVR_Actions.default_GrabGrip.GetStateDown(SteamVR_Input_Sources.Any));
    }

    public void TriggerFeedback(FeedbackType feedback)
    {
        keyboard.TriggerFeedback(feedback);
        if (!VROn)
        {
            return;
        }
        // PlaceObject gets the longer place duration, and every other feedback type gets the
        // petPet duration.
        float duration = feedback == FeedbackType.PlaceObject ? settings.placeObjectHapticDuration : settings.petPetHapticDuration;
        // Runs at once (0 seconds from now), for the chosen duration, on whichever hand Any
        // selects.
        SteamVR_Actions.default_Haptic.Execute(0f, duration, settings.hapticFrequency, settings.hapticAmplitude, SteamVR_Input_Sources.Any);
    }

    /// <summary>
    /// Blocks the control for time seconds on every input; a later call replaces the earlier timer.
    /// </summary>
    public void DisableButton(ControlType type, float time)
    {
        // The deadline is stored as an absolute time: disabling for 0.5 seconds at time 10 blocks
        // the control until Valid sees 10.5 or later.
        disableTimings[(int)type] = Time.time + time;
        // The keyboard gets the same timer, so its own answers stay blocked for as long.
        keyboard.DisableButton(type, time);
    }
}
