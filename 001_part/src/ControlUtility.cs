/*
 * Holds static input lookup tables. setMap lists the control types that belong to each action set
 * and is filled once by the static constructor before any member is used. IsVector picks out the
 * controls that carry a two-axis value rather than a single number.
 */
using System.Collections.Generic;

public class ControlUtility
{
	public static Dictionary<ActionSet, List<ControlType>> setMap;

	static ControlUtility()
	{
		Dictionary<ActionSet, List<ControlType>> dictionary = new Dictionary<ActionSet, List<ControlType>>();
		dictionary.Add(ActionSet.FPS, new List<ControlType>
		{
			ControlType.MoveForward,
			ControlType.MoveBack,
			ControlType.MoveLeft,
			ControlType.MoveRight,
			ControlType.MoveUp,
			ControlType.MoveDown,
			ControlType.Move,
			ControlType.RotateLeft,
			ControlType.RotateRight,
			ControlType.Look,
			ControlType.Interact,
			ControlType.Place,
			ControlType.Deconstruct,
			ControlType.Gesture,
			ControlType.OpenBuild,
			ControlType.OpenMenu,
			ControlType.Sprint
		});
		// OpenBuild is in both sets, so it stays available whether FPS or Menu controls are
		// active.
		dictionary.Add(ActionSet.Menu, new List<ControlType>
		{
			ControlType.MoveMouse,
			ControlType.ClickMouse,
			ControlType.Confirm,
			ControlType.Cancel,
			ControlType.Scroll,
			ControlType.CloseMenu,
			ControlType.OpenBuild,
			ControlType.NextCategory,
			ControlType.PreviousCategory,
			ControlType.MenuUp,
			ControlType.MenuDown,
			ControlType.MenuLeft,
			ControlType.MenuRight,
			ControlType.MenuAction1
		});
		setMap = dictionary;
	}

	public static bool IsVector(ControlType type)
	{
		// Only these four types return true; every other control, including each single-direction
		// move, returns false.
		switch (type)
		{
		case ControlType.Move:
		case ControlType.MoveMouse:
		case ControlType.Look:
		case ControlType.Scroll:
			return true;
		default:
			return false;
		}
	}
}
