/*
 * Publishes this camera statically on enable so ChatUI can toggle it.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class ChatUICameraHookup : MonoBehaviour
{
    public static Camera staticCamera;
    public void OnEnable()
    {
        staticCamera = GetComponent<Camera>();
    }
}
