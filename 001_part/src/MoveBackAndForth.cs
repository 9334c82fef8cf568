/*
 * Oscillates the local position between two points along a sine wave, moving toward the target at
 * no more than adjustment units per second.
 */
using UnityEngine;

public class MoveBackAndForth : MonoBehaviour
{
    public Vector3 startPos;
    public Vector3 endPos;
    public float adjustment = 4;
    public float frequency;


    void Update()
    {
        transform.localPosition = Vector3.MoveTowards(transform.localPosition, Vector3.Lerp(startPos, endPos, Mathf.Sin(Time.time * frequency) * 0.5f + 0.5f), adjustment * Time.deltaTime);
    }
}
