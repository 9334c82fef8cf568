/*
 * Before each render, gives this object the watched transform's rotation and a local position
 * equal to the watched world position times scale plus offset; e.g. scale 0.01, watched point
 * (100,0,0) and offset (0,1,0) give (1,1,0).
 */
using UnityEngine;

public class GlobalToLocalPositionMirror : MonoBehaviour
{
    public Transform mirroring;

    public Vector3 offset;
    public float scale;

    void OnPreRender()
    {
        transform.rotation = mirroring.rotation;
        transform.localPosition = (mirroring.position * scale) + offset;
    }
}
