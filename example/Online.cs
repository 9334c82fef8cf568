// The in-game menu box's Online page, as the scene holds it: the host's "Make lobby" button
// (LobbyMakerUI: a spinner while Steam makes the lobby, then a "lobby ready" mark) and the
// "Invite friends" button (InviteFriendsButton, which opens Steam's invite dialog). Only the host
// sees the lobby maker (serverOnlyObjects); the invite button shows once the game is in a lobby
// (connectedToServerObjects) and the lobby maker while it is not (notConnectedToServerObjects).
//   GameScene.OnlinePage(menuBox, page)  -- called by GameScene.MenuBox for the "Online" page.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameScene
{
    static void OnlinePage(MenuBoxUIMachine menuBox, GameObject page)
    {
        Button make = Wiring.Child<Image>(page, "MakeLobby").gameObject.AddComponent<Button>();
        Wiring.Child<TextMeshProUGUI>(make, "Label").text = "Make lobby";
        LobbyMakerUI maker = make.gameObject.AddComponent<LobbyMakerUI>();
        maker.statusTransform = Wiring.Child<Image>(make, "Spinner").transform;
        maker.finishedObject = Wiring.Child<TextMeshProUGUI>(page, "LobbyReady").gameObject;
        maker.finishedObject.GetComponent<TextMeshProUGUI>().text = "Lobby ready";
        maker.rotationSpeed = 180f;
        make.onClick.AddPersistentListener(maker, nameof(LobbyMakerUI.MakeLobby));

        Button invite = Wiring.Child<Image>(page, "InviteFriends").gameObject.AddComponent<Button>();
        Wiring.Child<TextMeshProUGUI>(invite, "Label").text = "Invite friends";
        invite.gameObject.AddComponent<InviteFriendsButton>();

        menuBox.topNotOnlineButton = make;
        menuBox.topOnlineButton = invite;
        menuBox.serverOnlyObjects = new[] { make.gameObject };
        menuBox.connectedToServerObjects = new[] { invite.gameObject };
        menuBox.notConnectedToServerObjects = new[] { make.gameObject };
    }
}
