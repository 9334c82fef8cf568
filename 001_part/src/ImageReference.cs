/*
 * Holds an inspector-assigned UI Image so other code can reach it through this component.
 */
using UnityEngine;
using UnityEngine.UI;

public class ImageReference : MonoBehaviour
{
	public Image image;
}
