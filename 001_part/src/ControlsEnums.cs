/*
 * Defines the input vocabulary. ControlType names each logical action, ControlPacket pairs an
 * action with one float value, ControlPrompt ties an action to a localization term, FeedbackType
 * names feedback events, and ActionSet names the two input modes.
 */
using System;
using UnityEngine;
using I2.Loc;


public enum ControlType
{
    MoveForward,
    MoveBack,
    MoveLeft,
    MoveRight,
    MoveUp,
    MoveDown,
    Move,

    RotateLeft,
    RotateRight,
    Look,

    Interact,
    Place,
    Deconstruct,
    Gesture,
    OpenBuild,
    OpenMenu,
    Sprint,

    MoveMouse,
    ClickMouse,

    Confirm,
    Cancel,
    Scroll,
    CloseMenu,

    NextCategory,
    PreviousCategory,
    MenuUp,
    MenuDown,
    MenuLeft,
    MenuRight,
    MenuAction1
}

public enum FeedbackType
{
    PetPet,
    PlaceObject,
}
[Serializable]
public struct ControlPrompt
{
    public ControlType type;
    /// <summary>
    /// The I2 Localization TermsPopup attribute shows an inspector dropdown of localization terms,
    /// so prompt stores a term key rather than display text.
    /// </summary>
    [TermsPopup("")]
    public string prompt;
}

public struct ControlPacket
{
    public ControlType type;
    public float val;
}
public enum ActionSet
{
    FPS, Menu
}
