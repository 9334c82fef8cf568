/// <summary>
/// The tools a VR hand can hold; each tool class names its own with the ToolType attribute.
/// </summary>
public enum eVRTool
{
    Hammer,
    Placer,
    Inspector,
    Menu
}
