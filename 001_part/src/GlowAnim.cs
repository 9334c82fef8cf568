/*
 * Plays a one-shot colour pulse on a set of UI graphics and then restores their original colours.
 * Start records each graphic's colour and, for buttons, the normal tint, and these recorded values
 * drive both the animation start and the restore. SetGlow restarts the pulse coroutine, and
 * CoolGlow stops it and restores the colours at once. graphics and targetColors are matched by
 * index.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GlowAnim : MonoBehaviour
{
    public Graphic[] graphics;
    private List<Color> initialColors;
    private List<Color> initialButtonColors;
    private List<Color> startingLerpColors;
    public float animTime;
    public AnimationCurve animCurve;
    public Color[] targetColors;
    Coroutine glowRoutine;
    void Start()
    {
        initialColors = new List<Color>();
        initialButtonColors = new List<Color>();
        startingLerpColors = new List<Color>();
        for (int i = 0; i < graphics.Length; i++)
        {
            Button b = graphics[i].GetComponent<Button>();
            initialButtonColors.Add(b == null ? Color.white : b.colors.normalColor);
            initialColors.Add(graphics[i].color);
            // A button's visible colour is its graphic colour times its normal tint, so that
            // product is where the pulse starts.
            startingLerpColors.Add(b == null ? graphics[i].color : graphics[i].color * b.colors.normalColor);
        }
    }

    public void SetGlow()
    {
        if(glowRoutine != null)
        {
            StopCoroutine(glowRoutine);
        }
        glowRoutine = StartCoroutine(GlowRoutine());
    }

    public void CoolGlow()
    {
        if(glowRoutine != null)
        {
            StopCoroutine(glowRoutine);
        }
        // Nothing was recorded yet if Start has not run, so there is nothing to restore.
        if(initialColors == null)
        {
            return;
        }
        for (int i = 0; i < graphics.Length; i++)
        {
            Button b = graphics[i].GetComponent<Button>();
            if(b != null)
            {
                ColorBlock cb = b.colors;
                cb.normalColor = initialButtonColors[i];
                b.colors = cb;
            }
            graphics[i].color = initialColors[i];
        }
    }

    IEnumerator GlowRoutine()
    {
        WaitForEndOfFrame wait = new WaitForEndOfFrame();
        float startTime = Time.time;
        while(Time.time < startTime + animTime)
        {
            // Fraction of animTime elapsed, from 0 to below 1, shaped by animCurve before
            // blending.
            float lerp = (Time.time - startTime) / animTime;
            for(int i=0;i<graphics.Length;i++)
            {
                Color lerped = Color.Lerp(startingLerpColors[i], targetColors[i], animCurve.Evaluate(lerp));
                Button b = graphics[i].GetComponent<Button>();
                if (b != null)
                {
                    ColorBlock cb = b.colors;
                    cb.normalColor = lerped;
                    b.colors = cb;
                    // For buttons the tint carries the blended colour and the graphic is set to
                    // white, so the shown colour equals the blend.
                    graphics[i].color = Color.white;
                }
                else
                {
                    graphics[i].color = lerped;
                }
            }
            yield return wait;
        }
        // Once animTime has passed, the recorded colours and tints are put back.
        for (int i = 0; i < graphics.Length; i++)
        {
            Button b = graphics[i].GetComponent<Button>();
            if (b != null)
            {
                ColorBlock cb = b.colors;
                cb.normalColor = initialButtonColors[i];
                b.colors = cb;
            }
            graphics[i].color = initialColors[i];
        }
    }
}
