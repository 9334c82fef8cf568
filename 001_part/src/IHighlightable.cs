/// <summary>
/// An object that draws its own highlight when the player points at it, instead of the standard
/// highlight. Unhighlight is called when the pointer moves on.
/// </summary>
public interface IHighlightable
{
    void Highlight();
    void Unhighlight();
}
