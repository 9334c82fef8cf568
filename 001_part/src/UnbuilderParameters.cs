/*
 * Holds the base's connection offset and the item type it spawns as its robot.
 */
using UnityEngine;

public class UnbuilderParameters : ScriptableObject
{
	public UnbuilderParameters()
	{
	}

	public v3 connectionOffset;

	public Item robotItem;
}
