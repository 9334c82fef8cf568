using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A class to handle the UI displayed in the bunker during the building of a link
/// </summary>
public class PostCountryUI : MonoBehaviour {

    /// <summary>
    /// GameObject that the camera will look at whenever we activate this.
    /// </summary>
    public GameObject postCountryUIElement;
    public Transform postCountryParent;

    public TetraConstruct construct;
    /// <summary>
    /// The time it takes to do the animations (for filling, also for losing)
    /// </summary>
    public float animTime;

    /// <summary>
    /// The delay on the number counter ticking up
    /// </summary>
    public float animDelay;
    /// <summary>
    /// Curve for making the showcased number move how we want. The y axis should be a value between 0 and 1,
    /// corresponding to 0 and the maximum value to animate_to
    /// </summary>
    public AnimationCurve numberCurve;

    List<Coroutine> animations;

    public void Refill() {
    }

    public void Close() {

    }

    public void CloseAndDontAccept() {
        Close();
        construct.SwitchToMoving();
    }

    public void CloseAndAccept() {
        Close();
    }

    /// <summary>
    /// Counts a text up from 0 to max along numberCurve over animTime seconds after an optional
    /// delay.
    /// </summary>
    IEnumerator LevelUpAnim(float delay, Text text, int max) {
        if (delay > 0) {
            yield return new WaitForSeconds(delay);
        }

        float startTime = Time.time;
        float t = (Time.time - startTime) / animTime;
        // t is checked before it is updated, so the last frame shown can evaluate the curve
        // slightly past 1.
        while (t <= 1) {
            t = (Time.time - startTime) / animTime;
            int n = (int)(numberCurve.Evaluate(t) * max);
            if (text != null) {
                text.text = n.ToString();
            }
            yield return new WaitForEndOfFrame();
        }

        //Finished animation to "end" at 1.f
        yield return null;
    }
}
