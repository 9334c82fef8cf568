/*
 * Activates the UI object whose GameObject name matches the requested state and fades a background
 * image's alpha toward a target over colorChangeSpeed seconds. SwitchState captures the current
 * color as the fade start and resets the timer, and Update interpolates the color each frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIStateMachine : MonoBehaviour
{
    public GameObject[] uis;
    public Image uiBackground;
    private Color startingColor;
    private Color animatedStartingColor;
    private Color endingColor;

    private float colorStartTime;
    public float colorChangeSpeed;

    private void Start()
    {
        if(uiBackground != null)
        {
            startingColor = uiBackground.color;
        }
    }

    /// <summary>
    /// Every entry whose name differs is deactivated, so an unmatched state name hides them all.
    /// When a background is set, the target keeps the RGB captured in Start, and only its alpha
    /// changes.
    /// </summary>
    public void SwitchState(string newState, bool useBackground = true, float backgroundAlpha = 0.5f, bool instant = false)
    {
        if (uiBackground != null)
        {
            // instant moves the start time back by one full duration, so the lerp factor is
            // already 1 on the next Update.
            colorStartTime = instant ? Time.time-colorChangeSpeed : Time.time;
            animatedStartingColor = uiBackground.color;
            endingColor = startingColor;
        }
        if (useBackground)
        {
            endingColor.a = backgroundAlpha;
        }
        else
        {
            endingColor.a = 0;
        }
        for (int i = 0; i < uis.Length; i++)
        {
            uis[i].SetActive(uis[i].name == newState);
        }
    }

    private void Update()
    {
        if(uiBackground != null)
        {
            // The clamp keeps the factor between 0 and 1. For example, colorChangeSpeed 0.5 with
            // 0.25 s elapsed gives 0.5.
            uiBackground.color = Color.Lerp(animatedStartingColor, endingColor, Mathf.Clamp((Time.time-colorStartTime) / colorChangeSpeed,0,1));
        }
    }
}
