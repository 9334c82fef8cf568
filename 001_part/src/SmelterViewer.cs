/*
 * Spins fan transforms while the smelter reports progress above zero, easing their speed up toward
 * targetFanSpeed and back down to rest at spinUpSpeed per second.
 */
using UnityEngine;

public class SmelterViewer : WorldObjectViewer
{
    [Header("Fans")]
    public float targetFanSpeed;

    private float currentFanSpeed;

    public float spinUpSpeed;

    public Transform[] fans;

    [Header("Noisemakers")]
    public const string MakeNoiseKey = "sm_nm";

    public const string StopNoiseKey = "sm_ns";

    public const string ProgressKey = "sm_p";

    private bool working;

    /// <summary>
    /// Stops the fans at once instead of easing them down.
    /// </summary>
    public override void ResetView()
    {
        currentFanSpeed = 0;
    }

    public override void UpdateView()
    {
        base.UpdateView();

        subscription.TryGetStructKey(ProgressKey, out float progress);
        working = progress > 0;
    }

    public void Update()
    {
        if (working || currentFanSpeed > 0)
        {
            // e.g. a target of 360 with spinUpSpeed 180 reaches full speed in two seconds.
            currentFanSpeed = Mathf.MoveTowards(currentFanSpeed, targetFanSpeed * (working ? 1 : 0), spinUpSpeed * Time.deltaTime);

            var toRotate = Vector3.forward * currentFanSpeed * Time.deltaTime;

            for (int i = 0; i < fans.Length; i++)
            {
                fans[i].Rotate(toRotate, Space.World);
            }
        }
    }
}
