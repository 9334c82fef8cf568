/*
 * Holds the hexagon sprite and two text fields that display one build entry.
 */
using UnityEngine;
using UnityEngine.UI;

public class BuildItemUI : MonoBehaviour
{
    public HexagonSprite sprite;
    public Text title;
    public Text count;
}
