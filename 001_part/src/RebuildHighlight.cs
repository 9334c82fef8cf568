using UnityEngine;

/// <summary>
/// Marks an object whose meshes change while it is looked at (a pipe being built), so its
/// highlight is rebuilt every frame instead of only when the target changes.
/// </summary>
public class RebuildHighlight : MonoBehaviour
{
}
