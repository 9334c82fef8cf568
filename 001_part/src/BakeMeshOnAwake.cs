/*
 * On Awake, replaces the mesh with a tree mesh baked from the shared mesh, world pose, wind
 * multiplier and, optionally, local Y. Without a MeshFilter, it does nothing.
 */
using UnityEngine;

public class BakeMeshOnAwake : MonoBehaviour
{
    public bool useLocalY;
    public float windMultiplier = 1;

    private void Awake()
    {
        var meshFilter = GetComponent<MeshFilter>();
        if (meshFilter != null)
        {
            var localY = useLocalY ? transform.localPosition.y : 0;
            meshFilter.mesh = MeshHelper.GetTreeBakedMesh(meshFilter.sharedMesh, transform.position, transform.rotation, windMultiplier, localY);
        }
    }
}
