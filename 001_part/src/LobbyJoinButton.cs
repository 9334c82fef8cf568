/*
 * Turns a Button click into a request to join the lobby ID that the lobby browser passes in
 * through SetLobby.
 */
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class LobbyJoinButton : MonoBehaviour, MainMenu.ILobbyViewer
{
    private CSteamID ourLobby;

    public void Start()
    {
        GetComponent<Button>().onClick.AddListener(LobbyClicked);
    }

    private void LobbyClicked()
    {
        Overlord.main.TryJoinLobby(ourLobby);
    }

    public void SetLobby(CSteamID lobbyID)
    {
        this.ourLobby = lobbyID;
    }
}
