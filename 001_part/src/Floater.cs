/*
 * Moves an object repeatedly along direction, shaped by movementCurve, and sets the renderer's
 * "_Cutoff" from opacityCurve over each floatInterval cycle.
 */
using UnityEngine;

public class Floater : MonoBehaviour
{
	public GameObject floatingObject;

	public Vector3 offset;

	public Vector3 direction;

	public AnimationCurve movementCurve;

	public AnimationCurve opacityCurve;

	public float floatInterval;

	public MeshRenderer floatingRenderer;

	private float lastFloat;

	private void Start()
	{
		lastFloat = Time.time;
	}

	private void Update()
	{
		float num = (Time.time - lastFloat) / floatInterval;
		// After one full interval the cycle restarts at 0; for example, with floatInterval 2, a
		// time of 2.1 seconds since the last restart wraps to 0.
		if (num > 1f)
		{
			lastFloat = Time.time;
			num = 0f;
		}
		floatingObject.transform.localPosition = offset + direction * movementCurve.Evaluate(num);
		if ((bool)floatingRenderer)
		{
			floatingRenderer.material.SetFloat("_Cutoff", opacityCurve.Evaluate(num));
		}
	}
}
