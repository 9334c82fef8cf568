/*
 * Gives a newly placed object a short snap into place: it starts 0.14 units out along the normal
 * and slides back to its position over time seconds, eased by the curve, then removes this
 * component.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlacementAnimation : MonoBehaviour
{
    public const float time = 0.084f; // 84 ms, 5 frames at 60 fps
    public Vector3 normal;
    public AnimationCurve smackCurve;
    private Vector3 targetPos;
    private Vector3 startPos;
    
    private float startTime;
    
    // Start is called before the first frame update
    public void Start()
    {
        targetPos = transform.position;
        startTime = Time.time;
        transform.position = targetPos + normal.normalized * 0.14f;
        startPos = transform.position;
        StartCoroutine(Animate());
    }

    IEnumerator Animate(){
        while(startTime + time > Time.time){
            float t = (Time.time - startTime)/time;
            transform.position = Vector3.Lerp(startPos, targetPos, smackCurve.Evaluate(t));
            yield return new WaitForEndOfFrame();
        }
        // Setting the exact target covers a last frame that ended short of t = 1.
        transform.position = targetPos;
        Destroy(this);
        yield return null;
    }
}
