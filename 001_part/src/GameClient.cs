/// <summary>
/// Empty class with no members or behaviour.
/// </summary>
public class GameClient
{
}
