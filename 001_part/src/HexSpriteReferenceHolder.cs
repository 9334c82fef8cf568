/*
 * Inspector-assigned holder for one HexagonSprite and an array of them, with no behaviour of its
 * own.
 */
using UnityEngine;

public class HexSpriteReferenceHolder : MonoBehaviour
{
	public HexagonSprite sprite;

	public HexagonSprite[] sprites;
}
