/*
 * Cycles a MeshRenderer's shared material through the array, moving one entry forward every timing
 * seconds in an endless coroutine. It starts at offset wrapped into the array length.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MeshRenderer))]
public class RotatingMaterials : MonoBehaviour
{
    public Material[] materials;

    public float timing;

    public int offset;
    
    MeshRenderer _renderer;

    private int materialIndex;

    void Start()
    {
        _renderer = GetComponent<MeshRenderer>();

        materialIndex += offset;
        // Example: offset 5 with 3 materials starts at index 2. The array needs at least one
        // material, because an integer modulo by zero throws.
        materialIndex %= materials.Length;

        StartCoroutine(RotateMaterials());
    }

    IEnumerator RotateMaterials()
    {
        while (true)
        {
            // sharedMaterial swaps the assigned asset without making a copy for this renderer.
            _renderer.sharedMaterial = materials[materialIndex];
            materialIndex++;
            materialIndex %= materials.Length;

            yield return new WaitForSeconds(timing);
        }
    }
}
