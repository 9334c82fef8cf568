/*
 * Represents a path as a chain of quadratic Bézier sections, each covering its own time range. The
 * first constructor creates one section. AddSection appends sections that start where the last one
 * ended. The copy constructor can rebuild the chain reversed. Evaluate finds the section covering
 * a time and returns the position and derivative there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

[Serializable]
public class MultiPartCurve
{
    // S --- H --- E S --- H --- E ----- S --- H --- E ---- S --- H --- E
    
    // for each bezier:
    //   tStart -> calculateTimeSpace -> tEnd
    
    // need:
    // S, H, E, tStart, tEnd
    [Serializable]
    private class CurveSection
    {
        public Vector3 start;

        public Vector3 handle;

        public Vector3 end;
        
        public float tStart;
        
        public float tEnd;
    }

    /// <summary>
    /// Sections are kept in order, each section's tStart equal to the previous section's tEnd.
    /// </summary>
    private List<CurveSection> sections;

    public MultiPartCurve(Vector3 startPoint, Vector3 firstHandle, Vector3 end, float length)
    {
        sections = new List<CurveSection>();

        CurveSection curveSection = new CurveSection();

        curveSection.start = startPoint;
        curveSection.handle = firstHandle;
        curveSection.end = end;
        curveSection.tStart = 0;
        curveSection.tEnd = length;
        
        sections.Add(curveSection);
    }

    public MultiPartCurve(MultiPartCurve other, bool reverse)
    {
        sections = new List<CurveSection>();
        if (!reverse)
        {
            for (int i = 0; i < other.sections.Count; i++)
            {
                // CurveSection is a class, so a forward copy shares the same section objects with
                // the source.
                sections.Add(other.sections[i]);
            }

            return;
        }

        float tElapsed = 0;
        for (int i = other.sections.Count - 1; i >= 0; i--)
        {
            CurveSection newCurve = new CurveSection();
            CurveSection oldCurve = other.sections[i];

            // Reversing swaps each section's ends, keeps its handle, and re-times sections from 0
            // with their original durations; e.g. [0,2] and [2,5] become [0,3] and [3,5].
            newCurve.start = oldCurve.end;
            newCurve.handle = oldCurve.handle;
            newCurve.end = oldCurve.start;

            newCurve.tStart = tElapsed;
            newCurve.tEnd = tElapsed + (oldCurve.tEnd - oldCurve.tStart);
            tElapsed = newCurve.tEnd;

            sections.Add(newCurve);
        }
    }

    public void AddSection(Vector3 nextHandle, Vector3 nextPoint, float time)
    {
        CurveSection curveSection = new CurveSection();

        int count = sections.Count;
        // Continues from the last section's end point and end time, so at least one section must
        // exist.
        curveSection.start = sections[count-1].end;
        curveSection.handle = nextHandle;
        curveSection.end = nextPoint;
        curveSection.tStart = sections[count-1].tEnd;
        curveSection.tEnd = curveSection.tStart + time;

        sections.Add(curveSection);
    }

    /// <summary>
    /// Get the curve at specified time. Returns null if time is out of bounds.
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    private CurveSection GetCurve(float time)
    {
        for (int i = 0; i < sections.Count; i++)
        {
            // Picks the first section whose end time exceeds the given time. A time equal to a
            // boundary falls into the later section, a time before the first tStart still lands in
            // the first section, and a time at or past the last tEnd gives null.
            if (sections[i].tEnd > time)
            {
                return sections[i];
            }
        }

        return null;
    }

    public bool Evaluate(float time, out Vector3 pos, out Vector3 normal)
    {
        CurveSection section = GetCurve(time);
        if (section == null)
        {
            pos = Vector3.zero;
            normal = Vector3.zero;
            return false;
        }
        // Local parameter within the section; e.g. section [2,5] at time 3.5 gives t = 0.5.
        float t = (time - section.tStart) / (section.tEnd - section.tStart);
        pos = ((1 - t) * (1 - t)) * section.start
            + 2 * (1 - t) * t * section.handle
            + (t * t) * section.end;
        // The derivative of the quadratic Bézier with respect to t, not normalized.
        normal = 2 * (1 - t) * (section.handle - section.start) + 2 * t * (section.end - section.handle);
        return true;
    }
}
