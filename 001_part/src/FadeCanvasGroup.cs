/*
 * Fades the CanvasGroup's alpha along fadeCurve over fadeTime seconds once StartCanvasFade is
 * called, and then deactivates the GameObject.
 */
using System.Collections;
using UnityEngine;

public class FadeCanvasGroup : MonoBehaviour
{
    public AnimationCurve fadeCurve;

    public float fadeTime;

    private float startTime;

    private CanvasGroup group;

    public void StartCanvasFade()
    {
        group = GetComponent<CanvasGroup>();
        startTime = Time.time;
        StartCoroutine(FadeRoutine());
    }

    private IEnumerator FadeRoutine()
    {
        // t is computed before the loop so the check has a value; the last pass may evaluate the
        // curve slightly past 1 before the loop exits.
        float t = (Time.time - startTime) / fadeTime;
        while (t <= 1f)
        {
            t = (Time.time - startTime) / fadeTime;
            group.alpha = fadeCurve.Evaluate(t);
            yield return new WaitForEndOfFrame();
        }
        base.gameObject.SetActive(value: false);
        yield return null;
    }
}
