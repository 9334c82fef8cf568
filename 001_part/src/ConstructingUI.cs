/*
 * Fills a progress bar by setting its top anchor to val; 0.5 fills the lower half of the parent.
 */
using UnityEngine;

public class ConstructingUI : MonoBehaviour
{

	public GameObject progressTransform;

	public void SetProgress(float val)
	{
		RectTransform rt = progressTransform.GetComponent<RectTransform>();
		rt.anchorMin = Vector2.zero;
		rt.anchorMax = new Vector2(1f, val);
	}
}
