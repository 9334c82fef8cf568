/*
 * Data asset for one terrain generation type, which scores how strongly it applies at a world
 * point. Render fades the score in over distanceWidth past minDistance and out over the last
 * distanceWidth before maxDistance. It then sums each entry of funcs with the matching multipliers
 * and featureSizes entry at the same index.
 */
using UnityEngine;
using Unity.Mathematics;

public class GenerationParameters : ScriptableObject
{
    /// <summary>
    /// Value written into the generation map by GenerationParametersRenderer; it is separate from
    /// the asset's position in the database list.
    /// </summary>
    public int id;
    public string title;
    public Item[] items;
    public int[] minValues;
    public int[] maxValues;
    public bool[] staticGeneration;
    public BiomeDefinition biome;
    public MusicArrangement music;
    public Material skybox;
    public float minDistance;
    public float maxDistance;
    public GenerationFunction[] funcs;
    public float[] multipliers;
    public float[] featureSizes;
    public float distanceWidth = 10f;

    public enum GenerationFunction
    {
        Simplex = 0,
        Constant = 1,
    }

    public float Render(float3 pos)
    {
        float distanceMultiplier = 0;
        float distance = math.length(pos);

        // Points closer to the origin than minDistance score nothing.
        if (distance < minDistance)
        {
            return 0;
        }

        if (minDistance != 0 && distance < minDistance + distanceWidth)
        {
            // Fade-in ramp; e.g. minDistance 50 and width 10 give 0.5 at distance 55. It is
            // skipped when minDistance is 0.
            distanceMultiplier = (distance - minDistance) / distanceWidth;
        }
        else if (maxDistance != 0 && distance < maxDistance - distanceWidth)
        {
            distanceMultiplier = 1;
        }
        else if (maxDistance != 0 && distance < maxDistance)
        {
            // Fade-out ramp; e.g. maxDistance 200 and width 10 give 0.5 at distance 195 and reach
            // 0 at 200.
            distanceMultiplier = (maxDistance - distance) / distanceWidth;
        }
        else
        {
            // Past both ramps the multiplier is 1 when there is no upper bound (maxDistance 0),
            // and 0 beyond a set maximum.
            distanceMultiplier = maxDistance == 0 ? 1 : 0;
        }

        float value = 0;
        for (int i = 0; i < funcs.Length; i++)
        {
            if (funcs[i] == GenerationFunction.Simplex)
            {
                // Samples 2D noise on the x/z plane at frequency 1/featureSize; adding 1 and
                // halving maps a sample of -1..1 to 0..1 before scaling.
                value += multipliers[i] * 0.5f * (1 + Noise.SimplexValue2D(new Vector3(pos.x, pos.z), 1f / featureSizes[i]).value);
            }
            else
            {
                value += multipliers[i];
            }
        }

        return value * distanceMultiplier;
    }
}
