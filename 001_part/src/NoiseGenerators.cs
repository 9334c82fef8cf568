/// <summary>
/// Terrain noise generators, imported with "using static" by TerrainGenerationManager. The terrain
/// now samples Noise directly, so nothing is left in here.
/// </summary>
public static class NoiseGenerators
{
}
