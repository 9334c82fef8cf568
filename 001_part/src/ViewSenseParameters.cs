/*
 * Asset holding the search distance ViewSense uses for nearby-object queries.
 */
using UnityEngine;

public class ViewSenseParameters : ScriptableObject
{
    public float distance;
}
