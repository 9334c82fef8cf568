/*
 * Each frame, sets the alpha of every child MeshRenderer's material from fadeCurve over fadeTime
 * seconds, and destroys the object after the fade ends if destroyOnFadeOut is set.
 */
using UnityEngine;

public class FadeItem : MonoBehaviour
{
	public float fadeTime;

	public AnimationCurve fadeCurve;

	public bool destroyOnFadeOut = true;

	private MeshRenderer[] renderers;

	private float startTime;

	private void Start()
	{
		renderers = GetComponentsInChildren<MeshRenderer>();
		startTime = Time.time;
	}

	private void Update()
	{
		float t = (Time.time - startTime) / fadeTime;
		float a = fadeCurve.Evaluate(t);
		for (int i = 0; i < renderers.Length; i++)
		{
			// Reading renderer.material gives each renderer its own material instance, so the fade
			// does not change shared materials.
			Color color = renderers[i].material.color;
			renderers[i].material.color = new Color(color.r, color.g, color.b, a);
		}
		if (t > 1f && destroyOnFadeOut)
		{
			Object.Destroy(base.gameObject);
		}
	}
}
