/*
 * MonoBehaviour that exposes a MeshFilter through a public field.
 */
using UnityEngine;

public class DeconstructingVRProgressMeshReference : MonoBehaviour
{
    public MeshFilter mesh;
}
