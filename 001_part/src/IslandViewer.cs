/*
 * Builds an island height field on a fixed grid and turns any rectangle of it into a Unity mesh.
 * IslandGen's constructor seeds the shared Noise hash and sets up several directional fractal
 * fields (SNoise). It then fills per-cell bedrock, sediment, lake and erodibility arrays in one
 * pass. SubMesh later reads bedrock plus sediment through HeightFunc. SNoise rotates and stretches
 * a point, then sums octaves of Noise.Simplex2D divided by their combined amplitude. IslandViewer
 * builds a generator on Start; its context-menu Regen rebuilds it with a new hash and puts a mesh
 * of part of it on its MeshFilter.
 */
using UnityEngine;

public class IslandGen
{
	private Vector2 scale;

	private readonly int width;

	private readonly int height;

	private SNoise twist;

	private SNoise form;

	private SNoise bumps;

	private float[,] bedrock_thickness;

	private float[,] sediment_thickness;

	private float[,] lake_thickness;

	private float[,] erodibility;

	public IslandGen(int[] hash , int width, int height, Vector2 scale) {
		this.scale = scale;
		bedrock_thickness = new float[width, height];
		sediment_thickness = new float[width, height];
		lake_thickness = new float[width, height];
		erodibility = new float[width, height];

		this.width = width;
		this.height = height;

		// The hash is set first because every Simplex1D sample below, including the angles and
		// offsets each SNoise constructor reads, comes from it.
		Noise.SetHash(hash);

		SNoise margins = new SNoise(500, 400, -45 + (Noise.Simplex1D(Vector3.right * 300).value * 90));
		float margins_rolloff = 0.5f;
		float margins_octaves = 6;
		margins.SetOctaves((int)margins_octaves, margins_rolloff, 2.0f);

		SNoise bedrock = new SNoise(500, 300, -45 + (Noise.Simplex1D(Vector3.right * 100).value * 90));
		float bedrock_rolloff = 0.8f;
		float bedrock_octaves = 6;
		bedrock.SetOctaves((int)bedrock_octaves, bedrock_rolloff, 2.0f);

		SNoise bedrock2 = new SNoise(500, 300, -45 + (Noise.Simplex1D(Vector3.right * 500).value * 90));
		float bedrock2_rolloff = 0.6f;
		float bedrock2_octaves = 5;
		bedrock2.SetOctaves((int)bedrock2_octaves, bedrock2_rolloff, 2.0f);

		SNoise margins_bottom = new SNoise(500, -1, 0.0f);
		float margins_bottom_rolloff = 0.6f;
		float margins_bottom_octaves = 2;
		margins_bottom.SetOctaves((int)margins_bottom_octaves, margins_bottom_rolloff, 2.0f);

		SNoise margins_bottom_driver = new SNoise(200, 50, -30 + (Noise.Simplex1D(Vector3.right * 10).value * 60));
		float margins_bottom_driver_rolloff = 0.6f;
		float margins_bottom_driver_octaves = 4;
		margins_bottom_driver.SetOctaves((int)margins_bottom_driver_octaves, margins_bottom_driver_rolloff, 2.0f);

		SNoise twist = new SNoise(4000, 2400, 90.0f);
		float twist_rolloff = 0.6f;
		float twist_octaves = 10;
		twist.SetOctaves((int)twist_octaves, twist_rolloff, 2.0f);

		float twist_xdir= 0.1f * (Noise.Simplex1D(Vector3.right * 80).value-0.5f);
		float twist_ydir = 0.1f * (Noise.Simplex1D(Vector3.right * 30).value-0.5f);

		for (int x = 0; x < width; x++)
		{
			for (int y = 0; y < height; y++)
			{
	
				bedrock_thickness[x, y] = 0;
				sediment_thickness[x, y] = 0;
				lake_thickness[x, y] = 0;

				erodibility[x, y] = 0.5f + Noise.Simplex1D(Vector3.right * x*y).value-0.5f;

				// x and y are scaled to 0..1 by the grid size, so x_ and y_ run from -1 to 1 and
				// x_*x_ + y_*y_ grows away from the grid centre.
				float x_ = 2f * x / width - 1;
				float y_ = 2f * y / height - 1;

				float xx = (float)x / 100.0f;
				float yy = (float)y / 100.0f;

				float bedrock_val = 0.0f;

				// Warps the driver along x by margins_bottom, then maps the result to a value that
				// is never positive. A driver sample of -0.3 gives 2 * 0.1 = 0.2 and then -2,
				// while -0.5 gives -0.2 and then -400. Added at 0.6 weight, that becomes -240
				// bedrock.
				float margins_bottom_driver_val = 2.0f * (margins_bottom_driver.val(xx + (margins_bottom.val(2 * xx, 2 * yy) * 60), yy) + 0.4f);

				if(margins_bottom_driver_val > 0)
					margins_bottom_driver_val *= -10;
				else
					margins_bottom_driver_val *= 2000;

				// Where this pair of fields is positive, the sampling point moves 400 units
				// (40,000 cells), so margins and bedrock noise read an unrelated region there. The
				// driver was already sampled above and is not shifted.
				if( margins_bottom.val(0.5f * xx, 0.5f * yy + 10000000) + 0.1 * margins_bottom.val(3 * xx + 30000, 3 * yy) > 0)
				{
					xx += 400;
					yy -=  400;
				}

				// Radial falloff plus noise is inverted so it is positive near the centre, then
				// capped by the tilted plane x_ * twist_xdir + y_ * twist_ydir, which is near 0 at
				// the centre. With zero noise the centre gives min(0.7, 0) = 0 and 2100 bedrock. A
				// corner gives 0.7 - 2.6 = -1.9, times 5 is -9.5, and 2100 * -8.5 lies far below
				// 600.
				float margins_val = 1.3f* (x_ * x_ + y_ * y_);
				margins_val += 0.8f * margins.val(xx, yy);
				margins_val = 0.7f - margins_val;
				margins_val = Mathf.Min(margins_val, x_ * twist_xdir + y_ * twist_ydir);
				margins_val *= 5;
				bedrock_val += 2100 * (1+ margins_val);
				
				bedrock_val += margins_bottom_driver_val * 0.6f;

				// Only cells at or above 600 get detail layers. The warped bedrock layer can lower
				// a cell by at most 10, since its product is floored at -10. In the third term x /
				// 10 is integer division, so that term is constant over each 10×10 block.
				if(bedrock_val >= 600 )
				{
					bedrock_val += Mathf.Max(bedrock.val(xx + 99999 + margins_bottom.val(xx + 45345.355f, yy + 45.234f) * 200, yy + margins_bottom.val(xx, yy + 20000) * 200) * 1000, -10);
					
					bedrock_val += margins.val(xx * 10, yy * 10) * 100;
					
					bedrock_val +=Noise.Simplex2D(new Vector3(x / 10, y / 10, 0f)).value * 20;
					
					bedrock_val += Noise.Simplex2D(new Vector3(x, y, 0f)).value;
				}

				// Every cell that ends below 600 gets the same flat floor; the margins_zero step
				// can still take it to 500.
				if(bedrock_val < 600)
					bedrock_val = 600;

				bedrock_thickness[x, y] = bedrock_val;		
				sediment_thickness[x, y] += Noise.Simplex2D(new Vector3(x * 100, y*100, 0f)).value;
				// margins_zero samples margins at raw grid indices, a far finer scale than xx, yy.
				// Where it is negative the cell loses 100 bedrock and gains 200 sediment, a net
				// rise of 100 in HeightFunc.
				float margins_zero = margins.val(x, y);

				if (margins_zero < 0)
				{
					bedrock_thickness[x, y] -= 100;
					sediment_thickness[x, y] += 200;
				}
			}
		}
	}

	private float HeightFunc(int x, int y)
	{
		return bedrock_thickness[x, y] + sediment_thickness[x, y];
	}

	/// <summary>
	/// min and max are multiplied by scale and clamped to 0..width-1 and 0..height-1. With scale 0.5, a
	/// max of 250 reaches cell 125.
	/// </summary>
	public Mesh SubMesh(Vector2 min, Vector2 max)
	{
		int x_start = Mathf.FloorToInt(min.x * scale.x);
		int y_start = Mathf.FloorToInt(min.y * scale.y);
		int x_end = Mathf.FloorToInt(max.x * scale.x);
		int y_end = Mathf.FloorToInt(max.y * scale.y);
		
		x_start = Mathf.Clamp(x_start, 0, width - 1);
		y_start = Mathf.Clamp(y_start, 0, height - 1);
		x_end = Mathf.Clamp(x_end, 0, width - 1);
		y_end = Mathf.Clamp(y_end, 0, height - 1);
		
		int x_count = x_end - x_start;
		int y_count = y_end - y_start;

		Vector3[] verts = new Vector3[(x_count + 1) * (y_count + 1)];
		int[] indices = new int[6 * x_count * y_count];

		//Generate the verts
		int i = 0;
		// Vertices go column by column with y innermost, so cell (x, y) relative to the start sits
		// at index x * row_stride + y. Positions are the cell index times scale, with unscaled
		// HeightFunc as height.
		for (int x = x_start; x <= x_end; x++)
		{
			for (int y = y_start; y <= y_end; y++)
			{
				verts[i] = new Vector3(x * scale.x, HeightFunc(x, y), y * scale.y);
				i++;
			}
		}

		int row_stride = y_count + 1;

		//Generate the tris
		for (int x = 0; x < x_count; x++)
		{
			for (int y = 0; y < y_count; y++)
			{
				// Each cell owns six indices, forming two triangles. For a single cell (row_stride
				// 2) they are 0, 1, 3 and 0, 3, 2, splitting the quad along a diagonal.
				int vert = 6 * ((x * y_count) + y);

				indices[vert    ] = x * row_stride + y;
				indices[vert + 1] = x * row_stride + (y + 1);
				indices[vert + 2] = (x + 1) * row_stride + (y + 1);
				indices[vert + 3] = x * row_stride + y;
				indices[vert + 4] = (x + 1) * row_stride + (y + 1);
				indices[vert + 5] = (x + 1) * row_stride + y;
			}
		}

		Mesh mesh = new Mesh
		{
			name = "GenMesh",
			vertices = verts,
			triangles = indices
		};
		mesh.RecalculateNormals();
		return mesh;
	}
}


public class SNoise
{
	private float wavelength_t;

	private float wavelength_s;

	private float offset_s;

	private float offset_t;

	private float theta;

	private float sin_theta;

	private float cos_theta;

	private int octaves_count = 1;

	private float wavenumber_rolloff = 2.0f;

	private float amplitude_rolloff = 0.5f;

	private float rms = 1.0f;

	public SNoise(float wavelength, float cross_wavelength = -1, float angle = 0.0f) {
		wavelength_t = wavelength;
		if(cross_wavelength == -1)
			wavelength_s = wavelength;
		else
			wavelength_s = cross_wavelength;
		offset_s = Noise.Simplex1D(Vector3.right * 100).value * 100;
		offset_t = Noise.Simplex1D(Vector3.right * 200).value * 100;
		theta = 2 * Mathf.PI * angle / 360;
		sin_theta = Mathf.Sin(theta);
		cos_theta = Mathf.Cos(theta);
	}

	public void SetOctaves(int count, float amplitude_rolloff = 0.5f, float wavenumber_rolloff = 2.0f) {
		octaves_count = count;
		this.wavenumber_rolloff = wavenumber_rolloff;
		this.amplitude_rolloff = amplitude_rolloff;
		// rms is the square root of the summed squared amplitudes: 2 octaves with rolloff 0.5 give
		// sqrt(1 + 0.25) ≈ 1.118, and get_basic_noise divides by it. A count of 0 leaves rms at 0.
		float sum = 0;

		for(int n = 0; n < count; n++)
		{
			sum += Mathf.Pow(amplitude_rolloff, 2 * n);
		}

		rms = Mathf.Sqrt(sum);
	}

	public float val(float x, float y) {
		// s runs along the rotated axis and is divided by wavelength_s; t runs across it and is
		// divided by wavelength_t. A zero wavelength_s makes the field constant along s.
		float s = x * cos_theta + y * sin_theta;
		float t = (x * sin_theta - y * cos_theta) / wavelength_t;
		float r;
		if(wavelength_s != 0)
			r = (s) / wavelength_s;
		else
			r = 0;
		return get_basic_noise (r, t);
	}

	public float val(Vector2 pos) {
		return val (pos.x, pos.y);
	}

	public float get_basic_noise(float s, float t)
	{
		float wavenumber = 1.0f;
		float multiplier = 1.0f;
		float val = 0f;

		for(int n = 0; n < octaves_count; n++)
		{
			float gen = Noise.Simplex2D(new Vector3(s * wavenumber + (n+1) * offset_s, t * wavenumber + (n+1) * offset_t, 0f)).value;
			val += gen * multiplier;
			multiplier *= amplitude_rolloff;
			wavenumber *= wavenumber_rolloff;
		}
		return val / rms;
	}
}


public class IslandViewer : MonoBehaviour
{
	IslandGen islandGen;
	public MeshFilter viewMesh;
	public float bedrockWavelength;

	/// <summary>
	/// Start doubles as the reset used by Regen: a fresh hash gives a new island on a 255×255 grid
	/// at scale 0.5.
	/// </summary>
	private void Start()
    {
		int[] hash = Noise.RegenerateHash();
		islandGen = new IslandGen(hash, 255, 255, Vector2.one * 0.5f);
	}

	[ContextMenu("Regen")]
	public void Regen()
	{
		Start();
		viewMesh.mesh = islandGen.SubMesh(Vector2.zero, Vector2.one * 250);
	}
}
