/*
 * Acts as a spring-back control: its 0..1 value drives a continuous offset change on a
 * SpatialLayout, and once a grip is released the value eases back to the 0.5 centre along
 * movebackCurve over rollbackTime.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class VRSpinnerControl : LinearMapping {
	public float rollbackTime;
	public AnimationCurve movebackCurve;
	public SpatialLayout modifyingLayout;

	public float sensitivity;

    void HandHoverUpdate(Hand hand) {
        if(hand.IsGrabbingWithType(GrabTypes.Grip)) {
            grabbed = true;
        } else {
            if(grabbed) {
                grabbed = false;
                // Recording the release time and value lets Update ease from wherever the hand
                // left the control.
                neutralStartTime = Time.time;
                neutralStartValue = this.value;
            }
        }
    }
    bool grabbed;
    float neutralStartValue;
    float neutralStartTime;

	void Update()
    {
        if(!grabbed) {
            float f = (Time.time - neutralStartTime)/rollbackTime;
            value = Mathf.Lerp(neutralStartValue, 0.5f, movebackCurve.Evaluate(f));
        }

        // Maps 0..1 to -1..1 so the centre gives no movement; e.g. value 0.75 gives 0.5, scaled
        // per second by sensitivity.
        float a = value * 2 - 1;

		modifyingLayout.ModifyOffset(a * sensitivity * Time.deltaTime);
    }
}
