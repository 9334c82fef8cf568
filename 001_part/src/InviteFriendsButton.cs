/*
 * Opens the Steam friends invite overlay for the current lobby when the attached Button is
 * clicked. If the Confirm control is still held when the click arrives, the overlay waits until it
 * is released.
 */
using System.Collections;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

[RequireComponent(typeof(Button))]
public class InviteFriendsButton : MonoBehaviour
{
    private WorldController controller;
    private IControlSystem control;

    [Inject]
    public void Inject(WorldController controller, IControlSystem control)
    {
        this.controller = controller;
        this.control = control;
    }

    public void Start()
    {
        GetComponent<Button>().onClick.AddListener(Click);
    }

    /// <summary>
    /// When Confirm is still down at click time, opening moves to a coroutine until it is released;
    /// otherwise the overlay opens at once.
    /// </summary>
    private void Click()
    {
        if (control.GetButton(ControlType.Confirm))
        {
            StartCoroutine(WaitForUpstroke());
        } else {
            OpenUI();
        }
    }

    /// <summary>
    /// Checks the button once per frame, at end of frame, until Confirm is no longer held.
    /// </summary>
    private IEnumerator WaitForUpstroke()
    {
        while (control.GetButton(ControlType.Confirm))
        {
            yield return new WaitForEndOfFrame();
        }

        OpenUI();
    }

    private void OpenUI()
    {
        Debug.Log("UI Opened");
        // The dialog opens only when a lobby exists; with CSteamID.Nil only the log line is
        // written.
        if (controller.lobbyID != CSteamID.Nil)
        {
            SteamFriends.ActivateGameOverlayInviteDialog(controller.lobbyID);
        }
    }
}
