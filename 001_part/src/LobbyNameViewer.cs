/*
 * Shows the Steam persona name of the friend that the lobby browser assigns to this row.
 */
using Steamworks;
using TMPro;
using UnityEngine;

public class LobbyNameViewer : MonoBehaviour, MainMenu.ISteamFriendViewer
{
    public TextMeshProUGUI name;

    public void SetFriend(CSteamID friendID)
    {
        string result = SteamFriends.GetFriendPersonaName(friendID);
        name.text = result;
    }
}
