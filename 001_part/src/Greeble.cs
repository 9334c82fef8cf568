/*
 * Data asset describing one greeble type as serialized fields only: its mesh, material, rotation,
 * noise octave settings, cutoffs, distances, density, scale and colour variation, wind values and
 * the biomes it belongs to, with no behaviour of its own.
 */
using UnityEngine;

[System.Serializable]
public class Greeble : ScriptableObject
{
    public string title = "New greeble";
    public int id;
    public Mesh mesh;
    public Material material;
    public Vector3 eulerRotation;
    public int defaultFrameSkip;
    public float dotCutoff;
    public bool[] octaveOperations;
    public float[] octaveFrequencies;
    public float[] octaveMultipliers;
    public float cutoff;
    public AnimationCurve falloffCurve;
    public float cutoffScaleWidth;
    public float nearDistance;
    public float distance;
    public float jitter;
    public float density;
    public float scaleOffset;
    public float scaleVariance;
    public float colorVariance;
    public Color baseColor;
    public bool useWind;
    public float windSpeed;
    public float windSize;
    public float windPower;
    public BiomeDefinition[] biomes;
}
