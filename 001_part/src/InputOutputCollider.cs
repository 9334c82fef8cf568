/*
 * Collider-bearing connection point with an index, an InputOutput kind, a stack offset and a
 * normal; its highlight object starts hidden.
 */
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class InputOutputCollider : MonoBehaviour
{
	public enum InputOutput
	{
		Input,
		Output,
		Both,
		Stack,
		NotConnected
	}

	public int index;

	public InputOutput type;

	public int stackOffset;

	public Vector3 normal;

	public GameObject highlightObject;

	private void Start()
	{
		if (highlightObject != null)
		{
			highlightObject.SetActive(value: false);
		}
	}
}
