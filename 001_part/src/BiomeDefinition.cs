/*
 * Asset describing one biome. BiomeArtGenerator keys its chunk pools by id and instantiates
 * particlePrefab for each chunk.
 */
using UnityEngine;

public class BiomeDefinition : ScriptableObject
{
    public int id;
    public string title;
    public Texture2D groundTexture;
    public bool useFog;
    public Color fogColor;
    public float fogDensity;
    /// <summary>
    /// When unset, BiomeArtGenerator logs an error and uses an empty object.
    /// </summary>
    public GameObject particlePrefab;

    public bool isCity;
    public float perlinFreq;
    public float noBuildProbability;
    public GameObject centerPrefab;
    public Vector3 positionScale = 32f * Vector3.one;

    public Vector4i min;
    public Vector4i max;

    public float vehicleSpeed;
    public float vehicleTurnSpeed;
    public int carsGenerated;
    public GameObject[] cars;
    public bool vehiclesUseGeneratedWorld;
    public int worldPathfindingGranularity;

    public CityBlockDefinition[] includedBlocks;
}
