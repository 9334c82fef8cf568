/*
 * Elevator build settings: stack count, launch interval and upgrade item.
 */
using UnityEngine;

public class SpaceElevatorParameters : ScriptableObject
{
    public int inventoryStacks;
    public int launchInterval;

    public Item elevatorUpgrade;
}
