/*
 * A Zenject tickable that shows the elevator line only when the player head is beyond the enable
 * distance from the world origin. While shown, the line is kept between the player and the origin.
 */
using UnityEngine;
using Zenject;

public class ElevatorLinePositioner : ITickable
{
    [System.Serializable]
    public class Settings
    {
        public float elevatorLinePlacementDistance;
        public float elevatorLineEnableDistance;
    }
    Settings settings;
    Transform playerTransform;
    Transform elevatorLineTransform;

    float enableDistSqr;

    [Inject]
    public void Inject(
        PlayerHeadTransform playerTransform, [Inject(Id="ElevatorLine")] LineRenderer elevatorLine,
        ElevatorLinePositioner.Settings settings)
    {
        this.settings = settings;
        this.elevatorLineTransform = elevatorLine.transform;
        this.playerTransform = playerTransform.transform;

        // Squared once here so Tick can compare against sqrMagnitude without a square root. Later
        // changes to the setting are not picked up.
        enableDistSqr = settings.elevatorLineEnableDistance * settings.elevatorLineEnableDistance;
    }

    public void Tick()
    {
        Vector3 playerPosition = playerTransform.position;

        if (playerPosition.sqrMagnitude > enableDistSqr)
        {
            elevatorLineTransform.gameObject.SetActive(true);
            // Example: with placement 5 and the player at (0,150,0), the line sits at (0,145,0).
            elevatorLineTransform.position = playerPosition - (playerPosition.normalized * settings.elevatorLinePlacementDistance);
        }
        else
        {
            elevatorLineTransform.gameObject.SetActive(false);
        }
    }
}
