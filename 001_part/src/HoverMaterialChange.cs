/*
 * Swaps the shared material on each listed renderer to the hover material when a hand hover
 * begins, and back to the normal material when it ends.
 */
using UnityEngine;

public class HoverMaterialChange : MonoBehaviour
{
	public MeshRenderer[] targetRenderers;

	public Material hoverMaterial;

	public Material normalMaterial;

	private void OnHandHoverBegin()
	{
		for (int i = 0; i < targetRenderers.Length; i++)
		{
			targetRenderers[i].sharedMaterial = hoverMaterial;
		}
	}

	private void OnHandHoverEnd()
	{
		for (int i = 0; i < targetRenderers.Length; i++)
		{
			targetRenderers[i].sharedMaterial = normalMaterial;
		}
	}
}
