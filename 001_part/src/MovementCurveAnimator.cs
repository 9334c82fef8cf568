/*
 * Moves this object along named, inspector-configured paths that run from a start to a destination
 * over a set duration, shaped by a curve. SwitchState selects a path by name and records its start
 * time, and Update then writes the eased position each frame until progress reaches 1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MovementCurveAnimator : MonoBehaviour
{
    [Serializable]
    public class CurveDefinition
    {
        public string name;
        public Vector3 startPos;
        public Vector3 destination;
        public float time;
        public AnimationCurve speedCurve;
    }

    public List<CurveDefinition> curves;
    RectTransform rectTransform;
    CurveDefinition current;
    float startTime;
    public bool local = false;
    [HideInInspector]
    public string lastState;

    void Start()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    public void SwitchState(string state, bool instant = false)
    {
        // Repeating the active state is ignored, so the running motion isn't restarted.
        if (state == lastState) return;
        startTime = Time.time;
        try
        {
            current = curves.Find(c => c.name == state);
            if (instant)
            {
                // Backdating by the full duration makes the next Update reach progress 1 and snap
                // to the destination.
                startTime = Time.time - current.time;
            }
        }
        catch (Exception e)
        {
            current = null;
            Debug.Log(e.Message);
        }
        lastState = state;
    }

    void Update()
    {
        if(current != null)
        {
            // With time 2 and one second elapsed, progress is 0.5, and a zero duration jumps
            // straight to 1.
            float interpolation = current.time != 0 ? (Time.time - startTime) / current.time : 1f;
            // Because the lerp is unclamped, curve values outside 0 to 1 overshoot the endpoints.
            Vector3 evaluation = Vector3.LerpUnclamped(current.startPos, current.destination, current.speedCurve.Evaluate(interpolation));
            if (rectTransform != null)
            {
                rectTransform.anchoredPosition = evaluation;
            }
            else if (local)
            {
                transform.localPosition = evaluation;
            }
            else
            {
                transform.position = evaluation;
            }
            if (interpolation >= 1f)
            {
                current = null;
            }
        }
    }
}
