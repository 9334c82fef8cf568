using UnityEngine;

/// <summary>
/// Marks the object a BallAndStringSim hangs from; the string is anchored at this transform.
/// </summary>
public class StringParent : MonoBehaviour
{
}
