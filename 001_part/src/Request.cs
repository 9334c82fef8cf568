/// <summary>
/// The first byte of every message PlayerRequestDispatcher sends to the server. The server reads
/// that byte as WorldManager.PlayerCommand (WorldManager.PlayerRequest), so this is the same list
/// under the client's names: each value is defined as its PlayerCommand and cannot drift from it.
/// PlayerCommand.NewPlayer (0) has no entry here, because new players are asked for by
/// WorldController, not through the dispatcher.
/// </summary>
public enum Request : byte
{
    PLAYER_MOVE = (byte)WorldManager.PlayerCommand.PlayerMove,
    TAKE_INVENTORY = (byte)WorldManager.PlayerCommand.PlayerInv,
    BUILD = (byte)WorldManager.PlayerCommand.PlayerBuild,
    SAVE = (byte)WorldManager.PlayerCommand.PlayerRequestSave,
    PIPE_BUILD = (byte)WorldManager.PlayerCommand.PlayerBuildPipe,
    DEPARENT = (byte)WorldManager.PlayerCommand.PlayerDeparent,
    DELETE = (byte)WorldManager.PlayerCommand.PlayerDestroy,
    EMOTE = (byte)WorldManager.PlayerCommand.PlayerEmote,
    FENCE_BUILD = (byte)WorldManager.PlayerCommand.PlayerBuildFence,
    INTERACT = (byte)WorldManager.PlayerCommand.PlayerInteract,
    DRIVE_SOMETHING = (byte)WorldManager.PlayerCommand.PlayerDriveSomething,
    CHANGE_COSMETIC = (byte)WorldManager.PlayerCommand.PlayerSetCosmetic,
    REQUEST_DEBUG = (byte)WorldManager.PlayerCommand.PlayerRequestDebug,
    BUILD_INVENTORY = (byte)WorldManager.PlayerCommand.PlayerInventoryBuild,
    PURCHASE_RESEARCH = (byte)WorldManager.PlayerCommand.PlayerPurchaseResearch,
    BUILD_STACK = (byte)WorldManager.PlayerCommand.PlayerBuildOnStack,
    TRACK_OBJ = (byte)WorldManager.PlayerCommand.PlayerSetTracking,
    ADD_UPGRADE_SLOT_ITEM = (byte)WorldManager.PlayerCommand.PlayerChangeUpgrade,
    CHANGE_RESEARCH = (byte)WorldManager.PlayerCommand.PlayerChangeResearch,
}
