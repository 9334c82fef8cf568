/*
 * Level data asset holding an id, a display name, arrays of object items, X/Y/Z/W positions and
 * two rotation arrays, four-axis bounds, and a completion function name.
 */
using UnityEngine;

public class DesignedLevel : ScriptableObject
{
    public int id;
    public string displayName;
    public int[] objectItems, objectPositionsX, objectPositionsY, objectPositionsZ, objectPositionsW;
    public GridDirections[] rotXs, rotYs;
    public int lowerBoundX, lowerBoundY, lowerBoundZ, lowerBoundW, upperBoundX, upperBoundY, upperBoundZ, upperBoundW;
    public string completionFunction;
}
