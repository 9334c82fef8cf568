using UnityEngine;

/// <summary>
/// Holds a reference to a renderer for other code to reach, e.g. the mesh of an item riding a pipe.
/// </summary>
public class RendererReference : MonoBehaviour
{
    public Renderer target;
}
