/*
 * A UI block registers itself under its identifier in Awake so the registrar can route tutorials
 * to it. It shows a tutorial by setting an animator bool and filling its text and image slots.
 * With a positive delay, the bool is set after the end of the frame and content is swapped only
 * after the delay, so the old content stays in place while the block transitions.
 */
using I2.Loc;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TutorialBlockRegistrant : MonoBehaviour
{
    public TextMeshProUGUI[] texts;
    public Image[] images;
    public string identifier;
    public Animator targetAnimator;
    public string animationBoolean;
    [Tooltip("Use this timer to ensure that text/image changes only happen when this element is no longer visible")]
    public float contentUpdateDelayTime;

    private void Awake()
    {
        TutorialRegistrar.RegisterBlock(this);
    }

    public void CloseTutorial()
    {
        targetAnimator.SetBool(animationBoolean, false);
    }

    /// <summary>
    /// With a delay of zero or less, the bool is set and the content switched within this same
    /// call.
    /// </summary>
    public void SetTutorial(Tutorial tutorial)
    {
        if (contentUpdateDelayTime > 0)
        {
            StartCoroutine(DoTutorialDelayed(tutorial));
            return;
        }
        targetAnimator.SetBool(animationBoolean, true);
        DoTutorialSwitch(tutorial);
    }

    private IEnumerator DoTutorialDelayed(Tutorial tutorial)
    {
        yield return new WaitForEndOfFrame();
        targetAnimator.SetBool(animationBoolean, true);
        yield return new WaitForSeconds(contentUpdateDelayTime);
        DoTutorialSwitch(tutorial);
    }

    /// <summary>
    /// Fills slots pairwise up to the shorter of the two arrays and hides the leftover slots. For
    /// example, 3 text slots and 2 terms show two translated texts and hide the third. Tutorial
    /// entries beyond the slot count are ignored.
    /// </summary>
    private void DoTutorialSwitch(Tutorial tutorial)
    {
        int i = Mathf.Min(texts.Length, tutorial.texts.Length);
        for(int j = 0; j < i; j++)
        {
            texts[j].gameObject.SetActive(true);
            // Tutorial texts hold localization terms, which are resolved through the I2
            // LocalizationManager when they are displayed.
            texts[j].text = LocalizationManager.GetTranslation(tutorial.texts[j]);
        }
        for (int j = i; j < texts.Length; j++)
        {
            texts[j].gameObject.SetActive(false);
        }
        int k = Mathf.Min(images.Length, tutorial.images.Length);
        {
            for (int j = 0; j < k; j++)
            {
                images[j].gameObject.SetActive(true);
                images[j].sprite = tutorial.images[j];
            }
            for (int j = k; j < images.Length; j++)
            {
                images[j].gameObject.SetActive(false);
            }
        }
    }
}
