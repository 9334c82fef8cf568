/*
 * Moves a set of objects through a repeating cycle: docked, leaving along a curve, waiting
 * offworld, then approaching back to their starting local position. Start records each object's
 * initial local pose, picks a random starting state and builds its curve. Update advances each
 * object's timer. Timed states switch on elapsed seconds, while the moving states follow their
 * curve until Evaluate returns false. Every state change calls BuildCurve so the curve matches the
 * new state.
 */
using System.Collections.Generic;
using UnityEngine;

public class DockManager : MonoBehaviour
{
    public List<GameObject> dockPositionsAndObjects;
    public float dockTime;

    public Vector3 generalDirection;
    public float varianceDegrees;
    public float offworldDistance;
    public float offworldTime;

    public Vector3 avoidPosition;
    public float avoidDistance;

    public float dockedTime;
    public float stayOffworldTime;

    /// <summary>
    /// Holds one entry per object in dockPositionsAndObjects, in the same order. If objects are
    /// added after Start, Update would index past the end of this list.
    /// </summary>
    List<DockInfo> info = new List<DockInfo>();

    public float undockDistance;

    enum DockState
    {
        Docked,
        Approaching,
        Leaving,
        Offworld,
    }

    [System.Serializable]
    class DockInfo
    {
        public DockState state;
        public float stateStartTime;
        public Vector3 initialPos;
        public Quaternion initialRot;
        public MultiPartCurve curve;
    }

    void Start()
    {
        for (int i=0;i<dockPositionsAndObjects.Count;i++)
        {
            var i1 = new DockInfo();
            info.Add(i1);

            i1.initialPos = dockPositionsAndObjects[i].transform.localPosition;
            i1.initialRot = dockPositionsAndObjects[i].transform.localRotation;

            // The int overload of Random.Range excludes its upper bound, giving 0 to 99. The
            // thresholds below therefore split the objects 5, 5, 40 and 50 out of 100.
            var state = Random.Range(0, 100);

            if (state < 5) // 5% leaving
            {
                i1.state = DockState.Leaving;
            }
            else if (state < 10) // 5% approaching
            {
                i1.state = DockState.Approaching;
            }
            else if (state < 50) // 40% docked
            {
                i1.state = DockState.Docked;
            }
            else // 50% offworld
            {
                i1.state = DockState.Offworld;
                // Offworld starters are moved out at once, to generalDirection times
                // offworldDistance rather than to a point offset from initialPos.
                dockPositionsAndObjects[i].transform.localPosition = generalDirection * offworldDistance;

            }

            i1.stateStartTime = Time.time;

            BuildCurve(i1);
        }
        
    }

    void Update()
    {
        for (int i = 0; i < dockPositionsAndObjects.Count; i++)
        {
            var i1 = info[i];
            // Elapsed counts from the last state change, which is why every transition resets
            // stateStartTime.
            var elapsed = Time.time - i1.stateStartTime;

            switch (i1.state)
            {
                case DockState.Docked:
                    {
                        if (elapsed > dockedTime)
                        {
                            i1.state = DockState.Leaving;
                            BuildCurve(i1);
                            i1.stateStartTime = Time.time;
                        }
                    }
                    break;
                case DockState.Approaching:
                    {
                        // Evaluate returns true while the path is still running, and only the
                        // position output is applied. A false result moves the object to the next
                        // state and builds that state's curve.
                        if (i1.curve.Evaluate(elapsed, out var pos, out var rot))
                        {
                            dockPositionsAndObjects[i].transform.localPosition = pos;
                        }
                        else
                        {
                            i1.state = DockState.Docked;
                            BuildCurve(i1);
                            i1.stateStartTime = Time.time;
                        }
                    }
                    break;
                case DockState.Leaving:
                    {
                        if (i1.curve.Evaluate(elapsed, out var pos, out var rot))
                        {
                            dockPositionsAndObjects[i].transform.localPosition = pos;
                        }
                        else
                        {
                            i1.state = DockState.Offworld;
                            BuildCurve(i1);
                            i1.stateStartTime = Time.time;
                        }
                    }
                    break;
                case DockState.Offworld:
                    {
                        if (elapsed > stayOffworldTime)
                        {
                            i1.state = DockState.Approaching;
                            BuildCurve(i1);
                            i1.stateStartTime = Time.time;
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Only the two moving states get a curve; Docked and Offworld clear it. Approaching wraps the
    /// docking path in a MultiPartCurve built with a true flag, while Leaving uses the path as
    /// built.
    /// </summary>
    private void BuildCurve(DockInfo info)
    {
        switch (info.state)
        {
            case DockState.Docked:
                {
                    info.curve = null;
                }
                break;
            case DockState.Approaching:
                {
                    info.curve = new MultiPartCurve(DockingCurve(info.initialPos), true);
                }
                break;
            case DockState.Leaving:
                {
                    info.curve = DockingCurve(info.initialPos);
                }
                break;
            case DockState.Offworld:
                {
                    info.curve = null;
                }
                break;
        }
    }

    /// <summary>
    /// Builds a two-section path from startPos. Example: start (0,0,0), direction (0,1,0) and
    /// undockDistance 10 give a first section from (0,0,0) through (0,5,0) to (0,10,0), and a
    /// second section middle at (0,15,0).
    /// </summary>
    private MultiPartCurve DockingCurve(Vector3 startPos)
    {
        var start = startPos;
        var undockPos = startPos + generalDirection * undockDistance;
        var undockMiddle = (start + undockPos) / 2;

        var part1 = new MultiPartCurve(start, undockMiddle, undockPos, dockTime);

        // Tilts generalDirection randomly by up to varianceDegrees around X and Z. Normalizing
        // makes the final leg exactly offworldDistance long even if generalDirection is not a unit
        // vector.
        var random = Quaternion.Euler(Random.Range(-varianceDegrees, varianceDegrees), 0, Random.Range(-varianceDegrees, varianceDegrees)) * generalDirection;
        random.Normalize();

        // Mirrors the first middle point through undockPos, continuing the same straight line by
        // the same half-distance.
        var offworldMiddle = undockPos + (undockPos - undockMiddle);
        var offworldLerp = undockPos + random * offworldDistance;

        part1.AddSection(offworldMiddle, offworldLerp, offworldTime);
        return part1;
    }
}
