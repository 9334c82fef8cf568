/*
 * Builds and caches, per sector, a grid of generation IDs that picks at each cell the
 * GenerationParameters with the highest Render score. The grid resolution comes from injected
 * Settings. GetGenerationFromPosition renders a sector on first request and then looks up the cell
 * holding the point; a sector is treated as 100 units square.
 */
using System.Collections.Generic;
using UnityEngine;

public class GenerationParametersRenderer
{
    Settings settings;

    [System.Serializable]
    public class Settings
    {
        public int resolutionPerSector;
    }

    [Zenject.Inject]
    public void Inject(Settings settings)
    {
        this.settings = settings;
    }

    Dictionary<Unity.Mathematics.int2, int[]> generationMap = new Dictionary<Unity.Mathematics.int2, int[]>();
    Dictionary<Unity.Mathematics.int2, float[]> ratioValueMap = new Dictionary<Unity.Mathematics.int2, float[]>();
    Dictionary<Unity.Mathematics.int2, int[]> ratioKeyMap = new Dictionary<Unity.Mathematics.int2, int[]>();

    public int GetGenerationFromPosition(Vector3 pos)
    {
        Unity.Mathematics.int2 sector = PlayerSave.SectorPosFromPos(pos);
        
        if(!generationMap.TryGetValue(sector, out int[] generation))
        {
            Render(sector);
            generation = generationMap[sector];
        }

        // Integer division, so a resolution that does not divide 100 leaves part of the sector
        // outside the grid.
        int divisionSize = 100 / settings.resolutionPerSector;

        // Example with resolution 10 and sector (0,1): point (25,0,137) gives relative (25,0,37),
        // cell (2,3) and array index 3*10+2 = 32.
        Vector3 corner = new Vector3(100 * sector.x, 0, 100 * sector.y);

        Vector3 relative = pos - corner;

        Unity.Mathematics.int2 div = new Unity.Mathematics.int2(Mathf.FloorToInt(relative.x / divisionSize), Mathf.FloorToInt(relative.z / divisionSize));
        


        // Rows follow z and columns follow x, matching the i/j layout written in Render.
        return generation[div.y * (settings.resolutionPerSector) + div.x];
    }

    public float[] GetRatiosFromPosition(Vector3 pos)
    {
        return null;
    }

    void Render(Unity.Mathematics.int2 sector)
    {
        int sectorSize = 100;
        List<GenerationParameters> parameters = new List<GenerationParameters>(ItemDatabase.singleton.generationParameters);

        Vector3 corner = new Vector3(sectorSize * sector.x, 0, sectorSize * sector.y);

        float[] ratios = new float[parameters.Count];


        int squaresPerSide = settings.resolutionPerSector;
        int divisionSize = sectorSize / squaresPerSide;
        int[] values = new int[squaresPerSide * squaresPerSide];
        float[] ratioValues = new float[squaresPerSide * squaresPerSide];
        int[] ratioKeys = new int[squaresPerSide * squaresPerSide];

        for (int i = 0; i < squaresPerSide; i++)
        {
            for (int j = 0; j < squaresPerSide; j++)
            {
                // Each cell is sampled at its lower-left corner, not its centre.
                Unity.Mathematics.float3 pos = new Unity.Mathematics.float3(corner.x + divisionSize * j, 0, corner.z + divisionSize * i);
                int generationID = 0;
                float generationValue = -1000;
                for(int k=0;k<parameters.Count;k++)
                {
                    float value = parameters[k].Render(pos);
                    // A strict comparison keeps the earliest parameter on ties; if every score is
                    // at most -1000, the cell falls back to the first parameter.
                    if (value > generationValue)
                    {
                        generationValue = value;
                        generationID = k;
                    }
                }

                // Stores the parameter's own id field rather than its list index.
                values[i * squaresPerSide + j] = parameters[generationID].id;
                ratios[generationID] = ratios[generationID] + 1;
            }
        }

        generationMap[sector] = values;
        ratioValueMap[sector] = ratioValues;
        ratioKeyMap[sector] = ratioKeys;
    }
}
