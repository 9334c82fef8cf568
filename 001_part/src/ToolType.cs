using System;

/// <summary>
/// Names the VR tool a class implements; VRToolFactory finds tool classes by this attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ToolType : Attribute
{
    public eVRTool type;

    public ToolType(eVRTool type)
    {
        this.type = type;
    }
}
