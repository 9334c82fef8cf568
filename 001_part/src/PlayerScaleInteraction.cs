/*
 * Snaps a linear slider to one of several fixed player scales and applies the chosen scale behind
 * a short fade to black. While dragging, the inherited value moves freely. DisableDragging picks
 * the nearest step, and Update eases value toward that step. Once clickSetTime has passed, Update
 * fades to black and invokes ScalePlayer 0.1 s later, which rescales and fades back in. Start
 * records the original rigidbody values so each rescale multiplies the originals instead of
 * compounding.
 */
using System.Collections.Generic;
using Valve.VR.InteractionSystem;
using Valve.VR;
using UnityEngine;

public class PlayerScaleInteraction : LinearMapping
{
    public float[] scales;
    private int currentScaleIndex;

    private bool currentlyDragging;
    public Transform[] scaleTargets;
    public Rigidbody[] scaleRigidbodyTargets;
    public float clickSetTime = 0.1f;

    private List<float> initialMasses;
    private List<float> initialDrags;
    private List<float> initialAngular;

    private float clickStartTime;
    private bool initiatingClick;

    /// <summary>
    /// Hides the base Start. It applies the scale at currentScaleIndex (0 at this point) to every
    /// target before DisableDragging runs, then snapshots mass, drag and angular drag in the same
    /// order as scaleRigidbodyTargets.
    /// </summary>
    new void Start() {
        for (int i = 0; i < scaleTargets.Length; i++) {
            scaleTargets[i].transform.localScale = Vector3.one * scales[currentScaleIndex];
        }
        DisableDragging();
        initialMasses = new List<float>();
        initialDrags = new List<float>();
        initialAngular = new List<float>();
        for(int i = 0; i < scaleRigidbodyTargets.Length; i++) {
            initialMasses.Add(scaleRigidbodyTargets[i].mass);
            initialDrags.Add(scaleRigidbodyTargets[i].drag);
            initialAngular.Add(scaleRigidbodyTargets[i].angularDrag);
        }
    }

    public void EnableDragging() {
        currentlyDragging = true;
        initiatingClick = false;
        clickStartTime = 0;
    }

    public void DisableDragging() {
        currentlyDragging = false;
        int minIndex = -1;
        float minValue = float.PositiveInfinity;
        for (int i = 0; i < scales.Length; i++) {
            // Step i sits at i/(n-1) on the slider. For example, with 3 scales and value 0.4, the
            // steps are 0, 0.5 and 1 with distances 0.4, 0.1 and 0.6, so index 1 wins.
            float d = Mathf.Abs((float)i / ((float)scales.Length - 1) - value);
            if (d < minValue) {
                minIndex = i;
                minValue = d;
            }
        }
        // Only landing on a different step starts the delayed fade and rescale; releasing on the
        // current step just lets Update ease value back to it.
        if(currentScaleIndex != minIndex) {
            clickStartTime = Time.time;
            initiatingClick = true;
            currentScaleIndex = minIndex;
        }
    }

    private void Update() {
        // With fewer than two steps the (n-1) divisor below would be zero, so the whole update is
        // skipped.
        if (scales.Length < 2) {
            return;
        }
        if (!currentlyDragging) {
            float goal = (float)currentScaleIndex / ((float)scales.Length - 1);
            // Moves a fraction of the remaining gap each frame, so value approaches the step
            // quickly at first and then slows.
            value = Mathf.Lerp(value, goal, 2.3f * Time.deltaTime);
            if (initiatingClick && Time.time - clickStartTime > clickSetTime) {
                // Snaps the fade to clear first, then fades to black over 0.1 s, matching the
                // Invoke delay so the rescale happens while the view is dark. Clearing
                // initiatingClick makes this fire once per change.
                SteamVR_Fade.Start(Color.clear, 0, false);
                SteamVR_Fade.Start(Color.black, 0.1f, false);
                Invoke("ScalePlayer", 0.1f);
                initiatingClick = false;
            }
        }
    }

    private void ScalePlayer() {
        float scale = scales[currentScaleIndex];
        for (int i = 0; i < scaleTargets.Length; i++) {
            scaleTargets[i].transform.localScale = Vector3.one * scale;
        }
        for(int i = 0; i < scaleRigidbodyTargets.Length; i++) {
            // Multiplying the stored originals means going from scale 2 back to 1 restores the
            // original mass exactly. The lists are indexed in parallel with scaleRigidbodyTargets.
            scaleRigidbodyTargets[i].mass = initialMasses[i] * scale;
            scaleRigidbodyTargets[i].drag = initialDrags[i] * scale;
            scaleRigidbodyTargets[i].angularDrag = initialAngular[i] * scale;
        }
        SteamVR_Fade.Start(Color.clear, 0.1f, false);
    }
}
