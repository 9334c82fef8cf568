/*
 * Stores a Transform reference named actualParent; the class has no behaviour of its own.
 */
using UnityEngine;

public class ParentingPositionOffset : MonoBehaviour
{
    public Transform actualParent;
}
