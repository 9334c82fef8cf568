/*
 * Regenerates a border mesh around this UI element's rectangle when it starts and whenever its
 * rect changes size. The distance and depth arrays are passed to MeshHelper, and the result is
 * assigned to the target mesh filter.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(RectTransform))]
public class HexagonBorder : UIBehaviour
{
	[Header("The mesh that will be modified")]
	public MeshFilter targetFilter;

	[Header("List of distances from hexborder for mesh generation")]
	public float[] diffs;

	[Header("List of depths from hexborder for mesh generation")]
	[Header("Must be same length as diffs")]
	public float[] depths;

	protected override void Start()
	{
		base.Start();
		Rebuild();
	}

	protected override void OnRectTransformDimensionsChange()
	{
		Rebuild();
	}

	[ContextMenu("Rebuild")]
	private void Rebuild()
	{
		RectTransform rect = GetComponent<RectTransform>();
		if (rect != null)
		{
			Mesh mesh = MeshHelper.BuildHexMeshAroundRectangle(rect, diffs, depths);
			targetFilter.mesh = mesh;
		}
	}
}
