/*
 * Marker component: HighlightGroup skips any renderer whose GameObject carries it.
 */
using UnityEngine;

public class IgnoreHighlight : MonoBehaviour
{
}
