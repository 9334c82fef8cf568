using UnityEngine;

/// <summary>
/// Property parameters of a tool item. relatedUpgrade is the player upgrade that the tool stands
/// for, so the build bar offers the tool only once that upgrade is owned.
/// </summary>
public class ToolParameterSettings : ScriptableObject
{
    public PlayerUpgrade relatedUpgrade;
}
