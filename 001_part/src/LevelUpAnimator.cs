/*
 * Plays a level-up sequence. LevelUp resets the spinning level text and particles, plays the show
 * animation, rebuilds the list of newly unlocked entries with localized text, and starts a delayed
 * fade-in of key graphics. Finished reports when totalTime has passed since LevelUp, and Close
 * plays the hide animation.
 */
using UnityEngine;
using UnityEngine.UI;

public class LevelUpAnimator : MonoBehaviour
{
    public Transform levelTextTransform;
    public ParticleSystem spinParticles;
    public ParticleSystem burstParticles;

    private int nextLevel;
    public GameObject newThingsUIPrefab;
    public float buildListDelay;
    public Transform newThingsParent;
    private float startTime;
    public float totalTime;

    [Header("Post Animation Key graphic")]
    public Graphic[] keyGraphics;
    public AnimationCurve keyGraphicFadeCurve;
    public float keyGraphicFadeTime;

    private Animation _animation;

    public void LevelUp(int level, int nextLevel, string[] texts)
    {
        // Stopping the animation and resetting rotation and spin first lets a repeated call
        // restart from a clean pose. The level number is shown now, and nextLevel is kept for
        // SetSpinTargetTo0.
        animation.Stop();
        levelTextTransform.localRotation = Quaternion.identity;
        levelTextTransform.GetComponent<Spin>().SetTarget(0.0f);
        spinParticles.Stop();
        animation.Play("LevelUpAnimation");
        levelTextTransform.GetComponent<Text>().text = string.Format("{0:N0}", level);
        this.nextLevel = nextLevel;

        // Unity destroys objects at the end of the frame, so childCount stays fixed while this
        // loop runs and every old entry is removed.
        for (int i = 0; i < newThingsParent.childCount; i++)
        {
            Destroy(newThingsParent.GetChild(i).gameObject);
        }

        for (int i = 0; i < texts.Length; ++i)
        {
            GameObject thingUI = Instantiate(newThingsUIPrefab);
            thingUI.transform.SetParent(this.newThingsParent, false);
            AnimatedExpandLayout layout = thingUI.GetComponent<AnimatedExpandLayout>();
            layout.targetElement.text = I2.Loc.LocalizationManager.GetTranslation(texts[i]);
            layout.StartExpand(buildListDelay);
        }

        // Key graphics start fully transparent; only alpha is changed, so their colours are kept.
        for (int i = 0; i < keyGraphics.Length; ++i)
        {
            Color color = keyGraphics[i].color;
            color.a = 0.0f;
            keyGraphics[i].color = color;
        }

        StartCoroutine(LevelUpKeyDelay());
        startTime = Time.time;
    }

    System.Collections.IEnumerator LevelUpKeyDelay()
    {
        // Waits 0.2 seconds past the list delay, then sets every key graphic's alpha from the
        // curve each frame for keyGraphicFadeTime seconds. With a 0.5 second fade, at 0.25 seconds
        // the curve is read at 0.5. The loop ends without a final read at 1, so the last alpha is
        // the last sample taken.
        yield return new WaitForSeconds(buildListDelay + 0.2f);

        float tStart = Time.time;
        while(Time.time - tStart < keyGraphicFadeTime)
        {
            float target = keyGraphicFadeCurve.Evaluate((Time.time - tStart) / keyGraphicFadeTime);
            for (int i = 0; i < keyGraphics.Length; ++i)
            {
                Color color = keyGraphics[i].color;
                color.a = target;
                keyGraphics[i].color = color;
            }
            yield return new WaitForEndOfFrame();
        }
    }

    public void SetSpinTargetTo0()
    {
        // Resets the spin and swaps the displayed number to the stored next level.
        levelTextTransform.localRotation = Quaternion.identity;
        levelTextTransform.GetComponent<Spin>().SetTarget(0.0f);
        levelTextTransform.GetComponent<Text>().text = string.Format("{0:N0}", nextLevel);
    }

    public void ClearSpin()
    {
        levelTextTransform.GetComponent<Spin>().ClearTarget();
    }

    public void PlaySpinParticles()
    {
        spinParticles.Play();
    }
    public void PlayBurstParticles()
    {
        burstParticles.Play();
        spinParticles.Stop();
    }

    public bool Finished()
    {
        // True once totalTime seconds have passed since the last LevelUp call.
        return startTime + totalTime <= Time.time;
    }

    Animation animation
    {
        get
        {
            // Fetches the Animation component on first use and caches it.
            if (_animation == null)
            {
                _animation = GetComponent<Animation>();
            }
            return _animation;
        }
    }

    public void Close()
    {
        animation.Play("LevelUpHideAnimation");
    }
}
