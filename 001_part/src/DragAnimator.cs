/*
 * Animates a UI element's size and position toward a target, driven by the state set through
 * SwitchStates. Unzoom and Stable animate, then deactivate the object and call ShowStack on the
 * linked button. Zoom runs the same size animation but moves over snaptoTime and never ends by
 * itself. SetTarget moves the destination without restarting the timer.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DragAnimator : MonoBehaviour {
	public enum States
	{
		Unzoom, Zoom, Stable, Inactive
	}
	States state = States.Stable;

	public AnimationCurve zoomCurve;

	public float zoomTime;



	public AnimationCurve unzoomCurve;

	public float unzoomTime;

	public AnimationCurve snapbackCurve;

	float lastStateStartTime = 0;
	public float snapbackTime;
	public float snaptoTime;

	ItemButton linkedButton;

	private Vector3 target;
	Vector2 stateStartSize;
	Vector2 targetSize;
	Vector3 stateStartPos;

	RectTransform rectTrans;
	private void Awake()
	{
		rectTrans = GetComponent<RectTransform>();
	}

	public void SwitchStates(States newState, Vector3 target, Vector2 targetSize, ItemButton targetButton = null)
	{
		// rectTrans can still be null if this runs before Awake, so it is fetched here.
		if (rectTrans == null)
		{
			rectTrans = GetComponent<RectTransform>();
		}
		SwitchStates(newState, target, transform.position, targetSize, rectTrans.sizeDelta, targetButton);
	}

	/// <summary>
	/// Captures the start pose and resets the timer, so Update's curves restart from t = 0.
	/// </summary>
	public void SwitchStates(States newState, Vector3 target, Vector3 startPos, Vector2 targetSize, Vector2 startSize, ItemButton targetButton = null)
	{
		state = newState;
		lastStateStartTime = Time.time;
		this.target = target;
		this.targetSize = targetSize;
		stateStartPos = startPos;
		stateStartSize = startSize;
		linkedButton = targetButton;
	}

	public void SetTarget(Vector3 target)
	{
		this.target = target;
	}

	void Update() {
		float elapsed = Time.time - lastStateStartTime;
		switch (state)
		{
			case States.Unzoom:
				{
					// Curves are sampled at elapsed over duration. With snapbackTime 0.2 and 0.1 s
					// elapsed, the position curve is read at 0.5.
					rectTrans.sizeDelta = Vector2.Lerp(stateStartSize, targetSize, unzoomCurve.Evaluate(elapsed / unzoomTime));
					transform.position = Vector3.Lerp(stateStartPos, target, snapbackCurve.Evaluate(elapsed / snapbackTime));

					// The end is decided by snapbackTime alone, so a longer unzoomTime is cut off
					// when the object deactivates.
					if (elapsed > snapbackTime)
					{
						gameObject.SetActive(false);
						if (linkedButton)
						{
							linkedButton.ShowStack();
						}
						state = States.Inactive;
					}
					break;
				}
			case States.Zoom:
				{
					rectTrans.sizeDelta = Vector2.Lerp(stateStartSize, targetSize, unzoomCurve.Evaluate(elapsed / unzoomTime));
					transform.position = Vector3.Lerp(stateStartPos, target, snapbackCurve.Evaluate(elapsed / snaptoTime));

					break;
				}
			case States.Stable:
				{
					rectTrans.sizeDelta = Vector2.Lerp(stateStartSize, targetSize, unzoomCurve.Evaluate(elapsed / unzoomTime));
					transform.position = Vector3.Lerp(stateStartPos, target, snapbackCurve.Evaluate(elapsed / snapbackTime));

					if (elapsed > snapbackTime)
					{
						gameObject.SetActive(false);
						if (linkedButton)
						{
							linkedButton.ShowStack();
						}
						state = States.Inactive;
					}
					break;
				}
		}
    }
}
