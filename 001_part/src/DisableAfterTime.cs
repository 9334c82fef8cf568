/*
 * Deactivates its GameObject disableTime seconds after the last ReEnable call; before any call,
 * the timer counts from time zero.
 */
using UnityEngine;

public class DisableAfterTime : MonoBehaviour
{
    public float disableTime;
    private float lastEnable;

    public void ReEnable()
    {
        gameObject.SetActive(true);
        lastEnable = Time.time;
    }

    private void Update()
    {
        if (Time.time - lastEnable > disableTime)
        {
            gameObject.SetActive(false);
        }
    }
}
