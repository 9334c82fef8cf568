using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A list entry that starts collapsed and, after a delay, grows its LayoutElement to full height
/// along expandCurve, so entries slide open one after another. targetElement is the entry's text.
/// </summary>
[RequireComponent(typeof(LayoutElement))]
public class AnimatedExpandLayout : MonoBehaviour
{
    public TextMeshProUGUI targetElement;
    public float expandedHeight = 40f;
    public float expandTime = 0.3f;
    public AnimationCurve expandCurve;

    private LayoutElement layout;
    private float startTime;
    private bool expanding;

    private void Awake()
    {
        layout = GetComponent<LayoutElement>();
    }

    /// <summary>
    /// Collapses the entry now and expands it once delay seconds have passed.
    /// </summary>
    public void StartExpand(float delay)
    {
        if (layout == null)
        {
            layout = GetComponent<LayoutElement>();
        }
        startTime = Time.time + delay;
        expanding = true;
        layout.preferredHeight = 0;
    }

    private void Update()
    {
        if (!expanding || Time.time < startTime)
        {
            return;
        }
        float t = expandTime > 0 ? Mathf.Clamp01((Time.time - startTime) / expandTime) : 1f;
        // Without a curve the height grows linearly.
        layout.preferredHeight = expandedHeight * (expandCurve != null ? expandCurve.Evaluate(t) : t);
        if (t >= 1f)
        {
            expanding = false;
        }
    }
}
