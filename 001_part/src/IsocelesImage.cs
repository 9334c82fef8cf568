/*
 * Draws a UI graphic as the largest equilateral triangle that fits its rect, with its base centred
 * on the bottom edge, textured from the middle of its sprite. It also limits raycast hits to that
 * triangle. The mesh and the hit test repeat the same size calculation, so they must change
 * together.
 */
using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;

public class IsocelesImage : MaskableGraphic {
	public Sprite sprite;
	public override Texture mainTexture
	{
		get
		{
			return sprite == null ? null : sprite.texture;  
		}
	}

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		if(sprite == null)
		{
			return;
		}

		vh.Clear();

		Vector3[] quad = new Vector3[3];
		Vector2[] uvs = new Vector2[3];
		var r = rectTransform.rect;

		// offset is 0.75 * width², the squared height of an equilateral triangle spanning the full
		// width; a shorter rect makes height the limit. A 100×50 rect gives 2500 < 7500, so height
		// is 50 and width is 50 / √0.75 ≈ 57.7.
		float offset = (r.width * r.width - (r.width / 2) * (r.width / 2));
		float height, width;
		height = width = 0;

		if(r.height * r.height < offset)
		{
			height = r.height;
			width = Mathf.Sqrt(1 / 0.75f * height*height);
		}
		else
		{
			width = r.width;
			height = Mathf.Sqrt(0.75f * width * width);
		}

		Vector2 right_angle = new Vector2(r.x + 0.5f * r.width, r.y);
		quad[0] = new Vector3(right_angle.x - width * 0.5f, right_angle.y, 0);
		quad[1] = new Vector3(right_angle.x + width * 0.5f, right_angle.y, 0);
		quad[2] = new Vector3(right_angle.x, right_angle.y + height, 0);

		Vector4 outerUV = DataUtility.GetOuterUV(sprite);
		// The base corners sample a quarter and three quarters across the sprite's bottom edge,
		// and the apex samples half width at half height.
		Vector2 extra_uv = new Vector2((outerUV.z - outerUV.x)/ 4.0f, (outerUV.w - outerUV.y) / 2.0f);

		uvs[0] = new Vector2(outerUV.x + extra_uv.x, outerUV.y);
		uvs[1] = new Vector2(outerUV.z - extra_uv.x, outerUV.y);
		uvs[2] = new Vector2(outerUV.x + 2.0f * extra_uv.x, outerUV.y + extra_uv.y);

		vh.AddVert(quad[0], color, uvs[0]);
		vh.AddVert(quad[1], color, uvs[1]);
		vh.AddVert(quad[2], color, uvs[2]);
		vh.AddTriangle(0, 2, 1);
	}

	public override bool Raycast(Vector2 sp, Camera eventCamera)
	{
		RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, sp, this.canvas.worldCamera, out sp);
		var r = rectTransform.rect;
		float offset = (r.width * r.width - (r.width / 2) * (r.width / 2));
		float height, width;
		height = width = 0;

		if(r.height * r.height < offset)
		{
			height = r.height;
			width = Mathf.Sqrt(1 / 0.75f * height*height);
		}
		else
		{
			width = r.width;
			height = Mathf.Sqrt(0.75f * width * width);
		}

		// localpoint = sp - the triangle's bottom-left vertex as we don't want to worry about pivots

		float x = sp.x - (r.x + 0.5f * r.width - width * 0.5f);
		float y = sp.y - r.y;

		if(y > height) return false; // If it's over, no raycast

		if(y/height > x * 2/width) return false; // Left half, check left side

		if(y/height > (2 * width - 2 * x) / width) return false; // right half, check right side

		return true;
	}
}
