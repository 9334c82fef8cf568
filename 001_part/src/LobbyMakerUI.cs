using UnityEngine;
using static Unity.Mathematics.math;
using math = Unity.Mathematics.math;

/// <summary>
/// Shows a spinning status indicator while a lobby is being set up and a finished object once it is
/// ready.
/// </summary>
public class LobbyMakerUI : MonoBehaviour
{
    public Transform statusTransform;

    public GameObject finishedObject;

    public float rotationSpeed;

    public void Start()
    {
        // Both indicators stay hidden until a lobby is requested.
        statusTransform.gameObject.SetActive(false);
        finishedObject.SetActive(false);
    }

    /// <summary>
    /// Called from UI button: make a lobby for multiplayer
    /// </summary>
    public void MakeLobby()
    {
        Overlord.main.controller.SetupLobby(LobbyMade);

        statusTransform.gameObject.SetActive(true);
    }

    /// <summary>
    /// Callback: lobby made, can be clicked
    /// </summary>
    private void LobbyMade()
    {
        statusTransform.gameObject.SetActive(false);
        finishedObject.SetActive(true);
    }

    private void Update()
    {
        // The rotation is applied incrementally each frame, so rotationSpeed is in degrees per
        // second about the local forward axis.
        statusTransform.localRotation = Quaternion.AngleAxis(rotationSpeed * Time.deltaTime, Vector3.forward) * statusTransform.localRotation;
    }
}
