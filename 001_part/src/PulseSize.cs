/*
 * Scales the object uniformly back and forth between min and max, one full cycle every two
 * intervals. Each instance starts at a random phase so copies do not pulse together.
 */
using UnityEngine;

public class PulseSize : MonoBehaviour {

    float startTime;

    public float min;
    public float max;
    public float interval;

    void Start() {
        startTime = Time.time + Random.value * interval;
    }

    // Update is called once per frame
    void Update() {
        float time = Time.time - startTime;
        transform.localScale = Vector3.one * Mathf.Lerp(min, max, Mathf.PingPong(time / interval, 1));
    }
}
