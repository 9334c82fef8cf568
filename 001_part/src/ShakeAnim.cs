/*
 * Shakes the object along dir around its starting position for duration seconds, then snaps back
 * and removes this component.
 */
using UnityEngine;

public class ShakeAnim : MonoBehaviour
{
    public float freq;
    public Vector3 dir;
    public AnimationCurve magnitude;
    public float duration;
    
    private float startTime;

    private Vector3 startPos;
    
    void Start()
    {
        startTime = Time.time;
        startPos = transform.position;
    }

    // Update is called once per frame
    void Update()
    {
        if (Time.time > duration + startTime)
        {
            transform.position = startPos;
            Destroy(this);
            return;
        }
        
        // This normalised progress, from 0 to 1, samples the magnitude envelope. The sine uses
        // absolute time, so its phase does not restart at Start.
        float t = (Time.time - startTime) / duration;
        
        Vector3 pos = Mathf.Sin(freq * Time.time) * magnitude.Evaluate(t) * dir;

        transform.position = startPos + pos;
    }
}
