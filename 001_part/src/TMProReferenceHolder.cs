/*
 * Holds an inspector-assigned array of TextMeshPro UI texts for other components.
 */
using TMPro;
using UnityEngine;

public class TMProReferenceHolder : MonoBehaviour
{
    public TextMeshProUGUI[] texts;
}
