/*
 * Draws a UI sprite clipped to a flat-topped hexagon inscribed in the RectTransform, and limits
 * pointer hits to that same shape. OnPopulateMesh builds six vertices and a four-triangle fan,
 * with UVs taken at matching fractions of the sprite's outer UV rectangle. Raycast rebuilds the
 * same geometry in screen space from the rect's world corners.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Sprites;
using UnityEngine.UI;

[AddComponentMenu("UI/Hexagon", -1)]
public class HexagonSprite : MaskableGraphic
{
	[SerializeField]
	private Sprite _sprite;

	/// <summary>
	/// Shared scratch buffer for GetWorldCorners, reused by every instance so no array is allocated
	/// per raycast.
	/// </summary>
	private static Vector3[] corners = new Vector3[4];

	public Sprite sprite
	{
		get
		{
			return _sprite;
		}
		set
		{
			_sprite = value;
			// Marking everything dirty makes the graphic rebuild its mesh and material with the
			// new sprite.
			SetAllDirty();
		}
	}

	public override Texture mainTexture
	{
		get
		{
			if (!(sprite == null))
			{
				return sprite.texture;
			}
			return null;
		}
	}

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		// With no sprite the helper is cleared and no geometry is drawn.
		if (sprite == null)
		{
			vh.Clear();
			return;
		}
		vh.Clear();
		Vector3[] vertices = new Vector3[6];
		Vector2[] uvs = new Vector2[6];
		Rect rect = base.rectTransform.rect;
		Vector3 center = new Vector3(rect.x + rect.width / 2f, rect.y + rect.height / 2f);
		// cos of 60 degrees is 0.5, so the top and bottom edges span half the width; a 100-wide
		// rect puts those corners 25 either side of the centre.
		float cornerX = rect.width / 2f * Mathf.Cos(1.0471976f);
		float halfHeight = rect.height / 2f;
		vertices[0] = center + new Vector3(cornerX, halfHeight, 0f);
		vertices[1] = center + new Vector3(rect.width / 2f, 0f, 0f);
		vertices[2] = center + new Vector3(cornerX, 0f - halfHeight, 0f);
		vertices[3] = center + new Vector3(0f - cornerX, 0f - halfHeight, 0f);
		vertices[4] = center + new Vector3(-rect.width / 2f, 0f, 0f);
		vertices[5] = center + new Vector3(0f - cornerX, halfHeight, 0f);
		Vector4 outerUV = DataUtility.GetOuterUV(sprite);
		// Vertices sit at quarter-width and half-height points of the rect, so each UV uses the
		// same fraction of the sprite's outer UV rectangle.
		Vector2 uvStep = new Vector2((outerUV.z - outerUV.x) / 4f, (outerUV.w - outerUV.y) / 2f);
		uvs[0] = new Vector2(outerUV.z - uvStep.x, outerUV.w);
		uvs[1] = new Vector2(outerUV.z, outerUV.y + uvStep.y);
		uvs[2] = new Vector2(outerUV.z - uvStep.x, outerUV.y);
		uvs[3] = new Vector2(outerUV.x + uvStep.x, outerUV.y);
		uvs[4] = new Vector2(outerUV.x, outerUV.y + uvStep.y);
		uvs[5] = new Vector2(outerUV.x + uvStep.x, outerUV.w);
		vh.AddVert(vertices[0], color, uvs[0]);
		vh.AddVert(vertices[1], color, uvs[1]);
		vh.AddVert(vertices[2], color, uvs[2]);
		vh.AddVert(vertices[3], color, uvs[3]);
		vh.AddVert(vertices[4], color, uvs[4]);
		vh.AddVert(vertices[5], color, uvs[5]);
		// A fan from vertex 0 covers the convex hexagon with four triangles.
		vh.AddTriangle(0, 1, 2);
		vh.AddTriangle(0, 2, 3);
		vh.AddTriangle(0, 3, 4);
		vh.AddTriangle(0, 4, 5);
	}

	public override bool Raycast(Vector2 sp, Camera eventCamera)
	{
		base.rectTransform.GetWorldCorners(corners);
		Vector3 bottomLeft = RectTransformUtility.WorldToScreenPoint(eventCamera, corners[0]);
		Vector3 topRight = RectTransformUtility.WorldToScreenPoint(eventCamera, corners[2]);
		Rect rect = new Rect(bottomLeft.x, bottomLeft.y, topRight.x - bottomLeft.x, topRight.y - bottomLeft.y);
		Vector3 center = new Vector3(rect.x + rect.width / 2f, rect.y + rect.height / 2f);
		float cornerX = rect.width / 2f * Mathf.Cos(1.0471976f);
		float halfHeight = rect.height / 2f;
		// slantWidth is the horizontal run of each slanted edge, a quarter of the width;
		// slantHeight is its vertical rise.
		float slantWidth = center.x - cornerX - rect.x;
		float slantHeight = rect.height / 2f;
		float localX = sp.x - rect.x;
		float localY = sp.y - rect.y;
		// Each test rejects a point beyond one slanted edge. For a 100 by 100 rect and point
		// (0,50), slantWidth is 25 and slantHeight 50; 0/25 is not below 0/50 and 25/25 is not
		// above 50/50, so the left tip is accepted.
		if (localX / slantWidth < (localY - halfHeight) / slantHeight)
		{
			return false;
		}
		if ((slantWidth - localX) / slantWidth > localY / slantHeight)
		{
			return false;
		}
		if ((localX - rect.width + slantWidth) / slantWidth > localY / slantHeight)
		{
			return false;
		}
		if (1f - (localX - rect.width + slantWidth) / slantWidth < (localY - halfHeight) / slantHeight)
		{
			return false;
		}
		return true;
	}
}
