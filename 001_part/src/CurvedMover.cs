using UnityEngine;

public class CurvedMover : MonoBehaviour
{
    public Vector3 dest;
    public AnimationCurve speedCurve;
    public float time;

    Vector3 startPos;
    float startTime;

    // Start is called before the first frame update
    void Start()
    {
        startPos = transform.position;
        startTime = Time.time;
    }

    // Update is called once per frame
    void Update()
    {
        // Curve input runs from 0 to 1 over time seconds; for example, 1.5 s into a 3 s move
        // evaluates the curve at 0.5.
        transform.position = Vector3.Lerp(startPos, dest, speedCurve.Evaluate((Time.time - startTime)/time));
        // The object is destroyed at the end, so the last frame may sit at a curve value slightly
        // past 1.
        if (Time.time - startTime >= time)
        {
            Destroy(gameObject);
        }
    }
}
