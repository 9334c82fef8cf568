using UnityEngine;

/// <summary>
/// Cuts the part of a mesh between two corners and sets it on this object's mesh filter.
/// </summary>
[RequireComponent(typeof(MeshFilter))]
public class MeshChopper : MonoBehaviour
{
    public Mesh fromMesh;
    public Vector3 bL;
    public Vector3 tR;
    
    public void Chop() {
        // bL and tR are the bottom-left and top-right corners of the cut.
        var subMesh = MeshHelper.GenerateSubmesh(fromMesh, bL, tR);
        GetComponent<MeshFilter>().mesh = subMesh;
    }
}
