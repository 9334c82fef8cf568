using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Distributed world generation node.
/// </summary>
public class WorldGenBlock : MonoBehaviour
{
    /// <summary>
    /// Holds a record of added triangles that can be referenced externally.
    /// </summary>
    public Dictionary<int, Vector4i> triangleMap = new Dictionary<int, Vector4i>();
}
