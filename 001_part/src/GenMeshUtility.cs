/// <summary>
/// Terrain mesh utilities, imported with "using static" by TerrainGenerationManager. The terrain
/// mesh is now built inside TerrainGenerationManager itself, so nothing is left in here.
/// </summary>
public static class GenMeshUtility
{
}
