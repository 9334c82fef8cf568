/// <summary>
/// Namespace of the game's custom UI messages. ItemButton imports it; no message type is left in
/// it, so it is declared empty.
/// </summary>
namespace CustomMessages
{
}
