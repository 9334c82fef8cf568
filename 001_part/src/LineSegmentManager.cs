/*
 * Keeps 2D line segments in separate per-layer linked lists and answers collision and
 * nearest-segment queries against one layer at a time. AddSegment hands back the list node so the
 * caller can later remove that exact segment with RemoveSegment. Reset drops every layer at once,
 * and segments on different layers never interact.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class LineSegmentManager
{
    /// <summary>
    /// Keyed by layer. A layer's list is created with its first segment and is not removed when it
    /// empties.
    /// </summary>
    readonly Dictionary<int, LinkedList<LSeg>> segmentLayers = new Dictionary<int, LinkedList<LSeg>>();

    /// <summary>
    /// Returns true when the segment meets any stored segment on its own layer, testing each with a
    /// 0.05 tolerance; a layer with no list returns false.
    /// </summary>
    public bool Collides(LSeg seg)
    {
        LinkedList<LSeg> test;
        if (!segmentLayers.TryGetValue(seg.layer, out test))
        {
            return false;
        }
        foreach (var other in test)
        {
            if (MathHelper.LineSegmentsIntersection(seg.v1, seg.v2, other.v1, other.v2, 0.05f))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// New segments go at the front of their layer's list, and the returned node is the handle
    /// RemoveSegment needs.
    /// </summary>
    public void AddSegment(Vector2 v1, Vector2 v2, out LinkedListNode<LSeg> node, int layer)
    {
        LinkedList<LSeg> currentLayer;
        if (segmentLayers.TryGetValue(layer, out currentLayer))
        {
            node = currentLayer.AddFirst(new LSeg(v1, v2, layer));
        }
        else
        {
            currentLayer = new LinkedList<LSeg>();
            segmentLayers[layer] = currentLayer;
            node = currentLayer.AddFirst(new LSeg(v1, v2, layer));
        }
    }

    /// <summary>
    /// Finds the list through the layer stored in the segment. If the node is not in that list, for
    /// example after a second removal, Remove throws InvalidOperationException, which is logged
    /// rather than passed on. A layer with no list, as after Reset, is logged too.
    /// </summary>
    public void RemoveSegment(LinkedListNode<LSeg> node)
    {
        LinkedList<LSeg> currentLayer;
        if (segmentLayers.TryGetValue(node.Value.layer, out currentLayer))
        {
            try
            {
                currentLayer.Remove(node);
            }
            catch (InvalidOperationException e)
            {
                Debug.LogError("Line segment manager does not contain node on layer! Layer " + node.Value.layer
                    + "\n" + e.StackTrace);
            }
        }
        else
        {
            Debug.LogError("Line segment manager missing layer!" + node.Value.layer + "\n" + Environment.StackTrace);
        }
    }

    /// <summary>
    /// Returns the distance from point to the closest segment on the layer and puts that segment in
    /// segment. segment2 gets the segment that was best just before the last improvement.
    /// Comparisons use squared distances, with one square root at the end.
    /// </summary>
    public float Nearest2Segment(Vector2 point, int layer, ref LSeg? segment, ref LSeg? segment2)
    {
        // An unknown layer returns float.MaxValue and leaves both references unchanged.
        if (!segmentLayers.TryGetValue(layer, out LinkedList<LSeg> currentLayer))
        {
            return float.MaxValue;
        }
        segment = null;
        segment2 = null;
        float t = float.MaxValue;
        foreach (LSeg seg in currentLayer)
        {
            Vector2 closestVector = MathHelper.LineSegmentNearestPoint(seg.v1, seg.v2, point);
            float dist = (point - closestVector).sqrMagnitude;
            if (dist < t)
            {
                t = dist;
                segment2 = segment;
                segment = seg;
            }
        }
        // On an empty layer this is the square root of float.MaxValue, with both references null.
        return Mathf.Sqrt(t);
    }

    List<float> distances;
    /// <summary>
    /// Fills array with the array.Length nearest segments on the layer, in no sorted order, and
    /// unused slots stay null. Each closer segment replaces the slot holding the largest distance,
    /// which is found again by rescanning.
    /// </summary>
    public void NearestSegments(Vector2 point, int layer, LSeg?[] array)
    {
        distances = distances ?? new List<float>();
        distances.Clear();
        for (int i = 0; i < array.Length; i++)
        {
            array[i] = null;
            distances.Add(float.PositiveInfinity);
        }
        if (!segmentLayers.TryGetValue(layer, out LinkedList<LSeg> currentLayer))
        {
            return;
        }
        int indexToChange = 0;
        float greatestDistance = float.PositiveInfinity;
        foreach (LSeg seg in currentLayer)
        {
            Vector2 closestVector = MathHelper.LineSegmentNearestPoint(seg.v1, seg.v2, point);
            float dist = (point - closestVector).sqrMagnitude;
            // With two slots and squared distances 4, 9, 1: 4 fills slot 0 and 9 fills slot 1,
            // then 1 replaces 9 because slot 1 held the largest, leaving the segments at 4 and 1.
            if (dist < greatestDistance)
            {
                array[indexToChange] = seg;
                distances[indexToChange] = dist;
                greatestDistance = 0;
                for (int i = 0; i < distances.Count; i++)
                {
                    if (distances[i] > greatestDistance)
                    {
                        greatestDistance = distances[i];
                        indexToChange = i;
                    }
                }
            }
        }
    }

    public void Reset()
    {
        segmentLayers.Clear();
    }
}


/// <summary>
/// A plain value type that carries its layer, so RemoveSegment can find the right list from the
/// node alone.
/// </summary>
public struct LSeg
{
    public int layer;
    public Vector2 v1, v2;
    public LSeg(Vector2 v1, Vector2 v2, int layer)
    {
        this.v1 = v1;
        this.v2 = v2;
        this.layer = layer;
    }
}
