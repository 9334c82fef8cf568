/*
 * Holds two text fields and a hexagon sprite that show one entry in a build list.
 */
using UnityEngine;
using UnityEngine.UI;

public class BuildListItemInfo : MonoBehaviour
{
    public Text title;
    public Text count;
    public HexagonSprite sprite;
}
