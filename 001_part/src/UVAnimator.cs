/*
 * Scrolls the main texture offset of the renderer's material linearly with time, moving by speed
 * per second.
 */
using UnityEngine;
[RequireComponent(typeof(MeshRenderer))]
public class UVAnimator : MonoBehaviour
{
    private MeshRenderer _renderer;
    public Vector2 speed;
    void Start()
    {
        _renderer = GetComponent<MeshRenderer>();
    }

    void Update()
    {
        _renderer.material.SetTextureOffset("_MainTex", Time.time * speed);
    }
}
