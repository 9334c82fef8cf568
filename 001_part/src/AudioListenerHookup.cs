/*
 * Shares one listener transform across instances: the instance flagged isListener stores it, and
 * any other instance moves it under itself with an identity local pose, so the listener instance's
 * Start must run first.
 */
using UnityEngine;

public class AudioListenerHookup : MonoBehaviour
{
    public bool isListener = false;
    static Transform listener;
    void Start()
    {
        if (isListener) {
            listener = transform;
        }
        else {
            listener.SetParent(transform);
            listener.localPosition = Vector3.zero;
            listener.localRotation = Quaternion.identity;
            listener.localScale = Vector3.one;
        }
    }
}
