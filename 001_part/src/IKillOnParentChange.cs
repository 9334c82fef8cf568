/// <summary>
/// Marks a component that must be destroyed when its world object is put under a new parent.
/// </summary>
public interface IKillOnParentChange
{
}
