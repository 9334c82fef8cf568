/*
 * Holds a poof prefab reference set in the inspector; it has no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.UI;

public class PoofGenerator : MonoBehaviour
{
    public GameObject poofPrefab;
}
