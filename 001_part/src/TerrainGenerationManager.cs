/*
 * Builds terrain meshes for a square region and, in a separate pass, scatters generated objects
 * over a sector. SetupTerrain takes a GenerationInfo as an untyped context. With generateMeshes
 * set, it samples the height function into a fine grid of quads, then builds a coarser grid that
 * FillSimplifiedMesh merges into large coplanar rectangles. Otherwise, for a sector still flagged
 * generativeSet, it picks a winning GenerationParameters per cell and passes that map to
 * GenerateGeneric, which places objects through PlaceItems and InfoForItem.
 * SetupTerrainTextureArray must run first, because SetupTerrainRes reads the biome-to-slice map it
 * fills.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static NoiseGenerators;
using System.Threading;
using static GenMeshUtility;
using Unity.Mathematics;
using UnityEngine.Profiling;
using Random = Unity.Mathematics.Random;
using u = UnityEngine;

using System.Linq;

public class TerrainGenerationManager
{


    /// <summary>
    /// Per-job inputs and outputs for SetupTerrain. When useSector is true, the bounds come from
    /// sector and the results are written into it; otherwise min and max give the bounds and bgMesh
    /// receives the meshes.
    /// </summary>
    public class GenerationInfo
    {
        public PlayerSave.SectorInfo sector;
        public int terrainResolution;
        public int jobIndex;
        public bool useSector;
        /// <summary>
        /// Only x and z of min and max are read; y is ignored.
        /// </summary>
        public v3 min;
        public v3 max;

        /// <summary>
        /// Filled by SetupTerrain only when useSector is false: the detailed mesh at index 0 and
        /// the background mesh at index 1.
        /// </summary>
        public SerializableMesh[] bgMesh;
        public bool generateMeshes;
        public float terrainTextureScaling;
        /// <summary>
        /// Height for a world position; SetupTerrain and SetupTerrainRes always call it with y set
        /// to 0.
        /// </summary>
        public System.Func<v3, float> genFunc;
        public Vector2i sectorIndex;
        /// <summary>
        /// If set, it is told at the end of SetupTerrain that jobIndex has finished.
        /// </summary>
        public IJobManager manager;
    }


    public float terrainTextureScaling;
    public int bgLayer;

    public static Texture2DArray terrainTextureArray;
    /// <summary>
    /// Maps a biome id to the red-channel value written into terrain colors: the biome's slice
    /// index divided by the slice count.
    /// </summary>
    static Dictionary<int, float> biomeToTextureArrayMap;
    /// <summary>
    /// Copies each biome ground texture into one slice of a 512x512 RGB24 array, skipping biomes
    /// without one, so the slice count equals the number of textured biomes. With four textured
    /// biomes, the slices map to 0, 0.25, 0.5 and 0.75. Graphics.CopyTexture needs each source
    /// texture to match the slice size and use a compatible format. Calling this again replaces
    /// both the array and the map.
    /// </summary>
    public static void SetupTerrainTextureArray()
    {
        var res = 512;
        var height = res;
        biomeToTextureArrayMap = new Dictionary<int, float>();
        var biomes = ItemDatabase.singleton.biomes;
        var count = biomes.Count(b => b.groundTexture != null);
        terrainTextureArray = new Texture2DArray(res, height, count, TextureFormat.RGB24, false);
        int index = 0;
        for (int i = 0; i < biomes.Length; i++)
        {
            if (biomes[i].groundTexture != null)
            {
                Graphics.CopyTexture(biomes[i].groundTexture, 0, 0, terrainTextureArray, index, 0);
                biomeToTextureArrayMap[biomes[i].id] = index / (float)count;
                index++;
            }
        }
    }
    /// <summary>
    /// Worker entry point; the argument must be a GenerationInfo. Results are written into info or
    /// its sector rather than returned.
    /// </summary>
    public void SetupTerrain(System.Object context)
    {
        var threadName = Thread.CurrentThread.Name;


        var info = (GenerationInfo)context;

      

        // The y of both corners stays 0, so the later corner distances and the hash of min are
        // computed with y at 0.
        v3 min = default, max = default;

        // A fresh renderer is built on every call, so concurrent jobs do not share one.
        GenerationParametersRenderer.Settings grenderSettings = new GenerationParametersRenderer.Settings { resolutionPerSector = 100};
        GenerationParametersRenderer parameterRenderer = new GenerationParametersRenderer();

        parameterRenderer.Inject(grenderSettings);

        if (info.useSector)
        {
            min.x = info.sector.lowerBound.x;
            min.z = info.sector.lowerBound.z;
            max.x = info.sector.upperBound.x;
            max.z = info.sector.upperBound.z;
        }
        else
        {
            min.x = info.min.x;
            min.z = info.min.z;
            max.x = info.max.x;
            max.z = info.max.z;
        }

        if (info.generateMeshes)
        {
            // Each cell spans 100 / terrainResolution units, so res cells cover a 100-unit square
            // starting at min; with terrainResolution 50, each cell is 2 units wide.
            var boxSize = new v3(100f / info.terrainResolution, 0, 100f / info.terrainResolution);

            var res = info.terrainResolution;
            // Half a cell in UV space; SetupTerrainRes offsets each quad's UV corners by this
            // amount.
            var texel = 0.5f / res;


            SetupTerrainRes(res, texel, info.terrainTextureScaling, boxSize, min, max, info.genFunc, parameterRenderer,
                out var uncollapsedQueue, out var bufferMap, out var serializableMesh);
            // textureSize matches the res × res color array built by SetupTerrainRes.
            serializableMesh.textureSize = res;
            serializableMesh.useCollider = false;
            serializableMesh.lodHeight = 0.4f;

            // The background grid uses a fifth of the resolution with cells five times as wide, so
            // it still spans 100 units: terrainResolution 50 gives 10 cells of 500/50 = 10 units.
            res = info.terrainResolution / 5;
            texel = 0.5f / res;

            boxSize = new v3(500 / info.terrainResolution, 0, 500 / info.terrainResolution);
            bufferMap.Clear();
            uncollapsedQueue.Clear();

            SetupTerrainRes(res, texel, info.terrainTextureScaling, boxSize, min, max, info.genFunc, parameterRenderer,
                out uncollapsedQueue, out bufferMap, out var serialBackground);
            // Merges coplanar cells of the coarse grid into rectangles and returns a new mesh;
            // uncollapsedQueue is emptied in the process.
            serialBackground = FillSimplifiedMesh(serialBackground, uncollapsedQueue, bufferMap);
            //input to various things done with lists
            var simplifiedVerts = new List<v3>(serialBackground.vertices);
            var simplifiedTris = new List<int>(serialBackground.triangles);

            var simplifiedUVs = new List<v2>(serialBackground.uvs);
            var simplifiedUV2s = new List<v2>(serialBackground.uv2s);

            var lowerBoundEx = min;
            // baseVert is the index the first added corner will take. The four corners sit 10
            // units below the height function at the region's corners and form one base quad under
            // the merged terrain, with UVs spanning 0..1.
            var baseVert = simplifiedVerts.Count;

            //extend the terrain to the bounds of the background by adding verts below the terrain on the corners
            var pos = lowerBoundEx;
            simplifiedVerts.Add(new v3(pos.x, info.genFunc.Invoke(pos) - 10, pos.z));
            pos = new v3(max.x, 0, min.z);
            simplifiedVerts.Add(new v3(pos.x, info.genFunc.Invoke(pos) - 10, pos.z));

            pos = new v3(max.x, 0, max.z);
            simplifiedVerts.Add(new v3(pos.x, info.genFunc.Invoke(pos) - 10, pos.z));
            pos = new v3(min.x, 0, max.z);
            simplifiedVerts.Add(new v3(pos.x, info.genFunc.Invoke(pos) - 10, pos.z));

            // The base quad reuses the grid's index pattern (0,2,1) and (0,3,2), so it faces the
            // same way as the terrain quads.
            simplifiedTris.Add(baseVert);
            simplifiedTris.Add(baseVert + 2);
            simplifiedTris.Add(baseVert + 1);

            simplifiedTris.Add(baseVert);
            simplifiedTris.Add(baseVert + 3);
            simplifiedTris.Add(baseVert + 2);

            simplifiedUVs.Add(new v2(0, 0));
            simplifiedUVs.Add(new v2(1,0));
            simplifiedUVs.Add(new v2(1,1));
            simplifiedUVs.Add(new v2(0,1));

            simplifiedUV2s.Add(new v2(0, 0));
            simplifiedUV2s.Add(new v2(1, 0));
            simplifiedUV2s.Add(new v2(1, 1));
            simplifiedUV2s.Add(new v2(0, 1));

            serialBackground.vertices = simplifiedVerts.ToArray();
            serialBackground.uvs = simplifiedUVs.ToArray();
            serialBackground.uv2s = simplifiedUV2s.ToArray();
            serialBackground.triangles = simplifiedTris.ToArray();
            // The background mesh takes the detailed mesh's color array in place of the copy made
            // by FillSimplifiedMesh.
            serialBackground.texture = serializableMesh.texture;
            serialBackground.textureSize = serializableMesh.textureSize;
            serialBackground.textureSize = info.terrainResolution;
            serialBackground.useCollider = false;
            serialBackground.lodHeight = 0.00001f;

            serializableMesh.BakeUnityStructs();
            serialBackground.BakeUnityStructs();

            if (info.useSector)
            {
                // A new array replaces any meshes the sector already held.
                info.sector.generatedMeshes = new SerializableMesh[2];
                info.sector.generatedMeshes[0] = serializableMesh;
                info.sector.generatedMeshes[1] = serialBackground;
            }
            else
            {
                info.bgMesh = new SerializableMesh[2];
                info.bgMesh[0] = serializableMesh;
                info.bgMesh[1] = serialBackground;
            }
        }

        // Placement runs only for sector jobs that did not ask for meshes and whose sector is
        // still marked generativeSet; that flag is cleared at the end, so a sector is populated
        // once.
        if (info.useSector && info.sector.generativeSet && !info.generateMeshes)
        {
            var sector = info.sector;
            sector.generatedFree = new List<PlayerSave.FreeObjectInfo>();

            //generate foliage
            var res = 100;

            // The list is copied, so the distance filter below removes entries without changing
            // ItemDatabase's list.
            List<GenerationParameters> generation = new List<GenerationParameters>(ItemDatabase.singleton.generationParameters);

            int[] parameterMap = new int[res * res];

            // These are the two remaining corners of the rectangle; together with min and max they
            // give the four corner distances from the world origin.
            var corner_1_lower = new v3(min.x, 0, max.z);
            var corner_2_lower = new v3(max.x, 0, min.z);
            var corner_lower_min = min.sqrMagnitude;


            corner_lower_min = u.Mathf.Min(max.sqrMagnitude, corner_lower_min);
            corner_lower_min = u.Mathf.Min(corner_1_lower.sqrMagnitude, corner_lower_min);
            corner_lower_min = u.Mathf.Min(corner_2_lower.sqrMagnitude, corner_lower_min);
            // corner_lower_min is the distance from the origin to the nearest corner, not to the
            // nearest point of the rectangle. For min (100,0,100) and max (200,0,200), the corners
            // give 141.4 as the nearest distance and 282.8 as the farthest.
            corner_lower_min = u.Mathf.Sqrt(corner_lower_min);

            var corner_upeer_max = min.sqrMagnitude;


            corner_upeer_max = u.Mathf.Max(max.sqrMagnitude, corner_upeer_max);
            corner_upeer_max = u.Mathf.Max(corner_1_lower.sqrMagnitude, corner_upeer_max);
            corner_upeer_max = u.Mathf.Max(corner_2_lower.sqrMagnitude, corner_upeer_max);
            corner_upeer_max = u.Mathf.Sqrt(corner_upeer_max);

            // A parameter set is dropped when it has a positive maxDistance below the nearest
            // corner distance, or a minDistance beyond the farthest corner; a maxDistance of 0 or
            // less sets no upper limit. Stepping i back after RemoveAt keeps the next element from
            // being skipped.
            for (int i = 0; i < generation.Count; i++)
            {

                var element = generation[i];

                if (element.maxDistance > 0 && element.maxDistance < corner_lower_min)
                {
                    generation.RemoveAt(i);
                    i--;
                }
                else if (element.minDistance > corner_upeer_max)
                {
                    generation.RemoveAt(i);
                    i--;
                }
            }

            // Index-aligned with the filtered list; each parameterMap value is an index into it.
            float[] parameterRatios = new float[generation.Count];


            // One sample per world unit over a 100x100 grid. Each cell records the index of the
            // parameter with the highest Render value, and each parameter keeps a count of the
            // cells it wins. If no parameter survives the filter, every cell keeps index 0 and no
            // ratio is counted.
            for (int z = 0; z < res; z++)
            {
                for (int x = 0; x < res; x++)
                {
                    // Samples fall at whole-unit offsets from min, so the map covers a
                    // 100-unit-wide sector.
                    var pos = new float3(min.x + x, 0, min.z + z);

                    int biomeIndex = 0;
                    // A Render value at or below -1000 never wins, so if every value is that low
                    // the cell keeps index 0.
                    float biomeValue = -1000;

                    for (int i = 0; i < generation.Count; i++)
                    {
                        float value = generation[i].Render(pos);
                        if (value > biomeValue)
                        {
                            biomeValue = value;
                            biomeIndex = i;
                        }
                    }



                    parameterMap[z * res + x] = biomeIndex;
                    if (parameterRatios.Length > 0)
                        parameterRatios[biomeIndex] = parameterRatios[biomeIndex] + 1;
                }
            }

            var areaRes = res * res;

            // Turns counts into area fractions: a parameter that wins 2500 of the 10000 cells gets
            // 0.25.
            for (int i = 0; i < parameterRatios.Length; i++)
            {
                parameterRatios[i] = parameterRatios[i] / areaRes;
            }

            // The seed depends only on min: simplex noise at the corner, scaled by min's hash,
            // then made positive and nonzero because Unity.Mathematics.Random needs a nonzero
            // seed. The same sector therefore gets the same placement every time.
            var noise = Noise.Simplex2D(new u.Vector3(min.x, 0, min.z), 1);
            var hashCode = (int)(min.GetHashCode() * noise.value);
            hashCode = hashCode < 0 ? -hashCode : hashCode;
            hashCode = hashCode == 0 ? 1 : hashCode;
            var random = new Random((uint)hashCode);

            // GenerateGeneric's seed is drawn first and the elevator's yaw afterwards, so changing
            // the order of these draws changes both results.
            GenerateGeneric(sector, parameterMap, generation.ToArray(), parameterRatios, random.NextUInt());
            // The sector whose lower bound is the origin also gets two elevators joined by a pipe.
            if (sector.lowerBound == Vector4i.zero)
            {
                try
                {
                    // The elevator at the origin gets a fixed id of 10, which the pipe's
                    // pipe_sideB refers to.
                    var elevatorInfo = InfoForItem(new v3(0, 0, 0), ItemDatabase.singleton.elevatorItem.type, random.NextFloat(math.PI * 2));
                    elevatorInfo.id = 10;
                    sector.generatedFree.Add(elevatorInfo);

                    var item = ItemDatabase.singleton.littleElevatorItem;
                    var itemStartPos = item.movementNode_Positions[0];
                    var itemStartNorm = item.movementNode_Normals[0];


                    v3 targetPos = new v3(10, 0, 10);
                    // The rotation turns the small elevator's first movement-node normal toward
                    // -targetPos, which points back at the origin. Only its yaw is kept, converted
                    // from degrees to the radians InfoForItem expects.
                    var it = u.Quaternion.FromToRotation(itemStartNorm, -targetPos);

                    var elInfo = InfoForItem(targetPos, ItemDatabase.singleton.littleElevatorItem.type, Mathf.Deg2Rad * it.eulerAngles.y);
                    elInfo.id = 20;
                    sector.generatedFree.Add(elInfo);

                    //pipe elevatorInfo to elInfo

                    var elevatorNodePos = ItemDatabase.singleton.elevatorItem.movementNode_Positions;
                    // Picks the elevator movement node whose rotated offset lies closest to
                    // targetPos; its index becomes pipe_connectionB.
                    var closestPosElevator = elevatorNodePos.OrderBy(p => (elevatorInfo.rot * p - targetPos).magnitude).First();
                    int connection_index_elevator = Array.IndexOf(elevatorNodePos, closestPosElevator);

                    var elevatorNodeNormals = ItemDatabase.singleton.elevatorItem.movementNode_Normals;
                    var elevatorNorm = elevatorNodeNormals[connection_index_elevator];

                    var pipePositions = new v3[4];


                    var pA = elInfo.pos + elInfo.rot * itemStartPos;
                    var pB = elInfo.rot * itemStartNorm;

                    var pC = elevatorInfo.pos + elevatorInfo.rot * closestPosElevator;
                    var pD = elevatorInfo.rot * elevatorNorm;

                    // The four pipe points run from the big elevator's chosen node (point 0), one
                    // step out along that node's normal, one step out along the small elevator's
                    // first-node normal, to that node (point 3).
                    pipePositions[3] = pA;
                    pipePositions[2] = pA + pB;
                    pipePositions[1] = pC + pD;
                    pipePositions[0] = pC;

                    var d = new Dictionary<string, object>();
                    d["pipe_positions"] = pipePositions;
                    d["pipe_sideA"] = elInfo.id;
                    d["pipe_sideB"] = elevatorInfo.id;
                    d["pipe_connectionA"] = 0;
                    d["pipe_connectionB"] = connection_index_elevator;

                    var pipeInfo = new PlayerSave.FreeObjectInfo();
                    pipeInfo.pos = elevatorInfo.pos;
                    pipeInfo.rot = quat.identity;
                    pipeInfo.nodeDictionary = d;
                    pipeInfo.item = ItemDatabase.singleton.pipeItem.type;

                    sector.generatedFree.Add(pipeInfo);
                }
                catch (Exception e)
                {
                    // A failure is logged and reported but does not stop the sector from being
                    // finished; objects added before the exception stay in generatedFree.
                    u.Debug.LogException(e);
                    UnityCrashAnalyticsTosser.AddToss(e);
                }

            }


            // Marks the sector as generated and clears generativeSet, so this branch is never
            // entered again for the same sector.
            sector.set = true;

            sector.generativeSet = false;
        }

        // Runs after either branch; an exception thrown outside the elevator block skips this
        // call.
        if (info.manager != null)
            info.manager.SetJobComplete(info.jobIndex);

        Profiler.EndThreadProfiling();
    }

    /// <summary>
    /// Fills sector.generatedFree from a 100x100 map of winning parameter indices. A shared
    /// placementMatrix of item types, where zero means free, limits each cell to one object. Items
    /// flagged staticGeneration are placed first in a pass of their own; the second pass then
    /// places every item, static ones included. Each PlaceItems call gets a generator seeded from
    /// the master one with a nonzero value, so every seed depends on the order and number of calls
    /// before it.
    /// </summary>
    public static void GenerateGeneric(PlayerSave.SectorInfo sector, int[] parameterMap, GenerationParameters[] generation, float[] parameterRatios, uint seed)
    {
        var random = new Random(seed);

        int res = 100;

        //local Placement
        int[] placementMatrix = new int[res * res];
        for (int z = 0; z < res; z++)
        {
            for (int x = 0; x < res; x++)
            {
                placementMatrix[z * res + x] = 0;
            }
        }

        for (int i = 0; i < generation.Length; i++)
        {
            var gen = generation[i];

            for (int j = 0; j < gen.items.Length; j++)
            {
                if (gen.staticGeneration[j])
                    PlaceItems(new Random(random.NextUInt(1, uint.MaxValue)), gen, parameterRatios[i], j, sector, placementMatrix, parameterMap, i);
            }
        }


        for (int i = 0; i < generation.Length; i++)
        {
            var gen = generation[i];

            for (int j = 0; j < gen.items.Length; j++)
            {
                PlaceItems(new Random(random.NextUInt(1, uint.MaxValue)), gen, parameterRatios[i], j, sector, placementMatrix, parameterMap, i);
            }
        }
    }

    /// <summary>
    /// Places up to num objects of item i from one parameter set. Static items take their count and
    /// positions from simplex noise at the sector's lower bound, so only their rotation depends on
    /// random; other items use random throughout. Each object gets up to 10 tries to find a cell
    /// that this parameter set won and no object holds yet; if all 10 fail, the object is skipped.
    /// </summary>
    static void PlaceItems(Random random, GenerationParameters parameters, float ratio, int i, PlayerSave.SectorInfo sector, int[] placementMatrix, int[] biomeMatrix, int biomeIndex)
    {
        bool staticGen = parameters.staticGeneration[i];
        int num;
        if (staticGen)
        {
            var srandom = Noise.Simplex2D(new Vector2(sector.lowerBound.x + i * 0.45f, sector.lowerBound.z), 2f).value;
            srandom = srandom + 1;
            srandom = 0.5f * srandom;
            // Noise is mapped from -1..1 to 0..1, then picks a count between minValues and
            // maxValues inclusive, which is scaled by the area ratio and rounded up. With min 2,
            // max 6 and noise 0 (s = 0.5): 2 + (int)(0.5 × 5) = 4, and a ratio of 0.25 gives
            // ceil(1.0) = 1. Any positive ratio with a positive count yields at least one object.
            num = u.Mathf.CeilToInt(ratio * (parameters.minValues[i] + (int)(srandom * (parameters.maxValues[i] - parameters.minValues[i] + 1))));
        }
        else
        {
            // NextInt's upper bound is exclusive, hence the +1 so that maxValues can be drawn.
            num = u.Mathf.CeilToInt(ratio * (random.NextInt(parameters.minValues[i], parameters.maxValues[i] + 1)));
        }
        for (int t = 0; t < num; t++)
        {
            int maxIterations = 10;

            int j = 0;
            while (j < maxIterations)
            {
                v3 pos;
                if (!staticGen)
                {
                    // A uniform position inside the 100x100 square starting at the sector's lower
                    // bound.
                    pos = new v3((float)(sector.lowerBound.x + random.NextDouble() * 100), 0, (float)(sector.lowerBound.z + random.NextDouble() * 100));
                }
                else
                {
                    // Noise values are scaled by 4 and wrapped into 0..1, giving x and z fractions
                    // that change with the attempt j, the object number t and the item type.
                    var xSR = u.Mathf.Abs(u.Mathf.Repeat(Noise.SimplexValue2D(new Vector3(sector.lowerBound.x + j * 10.3f * parameters.items[i].type, sector.lowerBound.z + t), 0.5f).value * 4, 1));
                    var zSR = u.Mathf.Abs(u.Mathf.Repeat(Noise.SimplexValue2D(new Vector3(sector.lowerBound.x + j * 20.8f * parameters.items[i].type, sector.lowerBound.z + t + j), 0.2f).value * 4, 1));
                    pos = new v3(sector.lowerBound.x + xSR * 100, 0, sector.lowerBound.z + zSR * 100);
                }
                // Whole-unit cell in the 100-wide grid; zp is its row-major index, z row times 100
                // plus x. An offset of (37.6, 12.2) from the bound gives 12 × 100 + 37 = 1237.
                int xp = (int)(pos.x - sector.lowerBound.x);
                int zp = (int)(pos.z - sector.lowerBound.z) * 100 + xp;

                // A cell belongs to this parameter set only if the set won the vote there;
                // biomeIndex is the set's position in the filtered array.
                if (biomeMatrix[zp] != biomeIndex)
                {
                    j++;
                    continue;
                }
                if (placementMatrix[zp] != 0)
                {
                    j++;
                    continue;
                }
                else
                {
                    // The item type marks the cell as taken; a type of 0 would leave the cell
                    // looking free.
                    placementMatrix[zp] = parameters.items[i].type;
                    sector.generatedFree.Add(InfoForItem(pos, parameters.items[i].type, random.NextFloat(math.PI * 2)));
                    break;
                }

            }
        }
    }

    /// <summary>
    /// Builds a free-object record at pos, lifted to terrain height, tilted to the surface and
    /// given a yaw of rotation radians. The sample's derivative x and y are used as slopes along x
    /// and z: tangent × binormal = (-dx, 1, -dz), so flat ground gives straight up and no tilt. The
    /// yaw is applied about local up before the tilt, and the node dictionary starts empty.
    /// </summary>
    static PlayerSave.FreeObjectInfo InfoForItem(v3 pos, int item, float rotation)
    {
        var info = new PlayerSave.FreeObjectInfo();
        info.item = item;
        var sample = TetraConstruct.HeightFuncSafeFull(pos);

        info.pos = new v3(pos.x, sample.value, pos.z);
        var tangent = new v3(1, sample.derivative.x, 0);
        var binormal = new v3(0, -sample.derivative.y, -1);
        var cross = v3.cross(tangent, binormal);
        var up = new quat(u.Quaternion.FromToRotation(u.Vector3.up, cross));
        var rot = quat.AngleAxis(rotation, v3.up);
        info.rot = up * rot;

        var dict = new Dictionary<string, object>();

        info.nodeDictionary = dict;

        return info;
    }

    /// <summary>
    /// Greedy merge of the grid built by SetupTerrainRes into fewer quads. Cells are popped from
    /// the back of uncollapsedQueue, and each unconsumed one seeds a rectangle. The rectangle's max
    /// corner stays fixed while it grows one row toward lower z, then one column toward lower x, as
    /// long as each new strip is unconsumed and coplanar with the seed. Cells outside the grid are
    /// never in yetToConsume, so growth stops at the edges before any bufferMap lookup can miss.
    /// </summary>
    static SerializableMesh FillSimplifiedMesh(SerializableMesh serializableMesh, List<Vector2i> uncollapsedQueue, Dictionary<Vector2i, int> bufferMap)
    {
        var simplifiedVerts = new List<v3>();
        var simplifiedTris = new List<int>();

        var simplifiedUVs = new List<v2>();
        var simplifiedUV2s = new List<v2>();

        HashSet<Vector2i> yetToConsume = new HashSet<Vector2i>(uncollapsedQueue);

        // True when both triangles of the cell starting at vertex index lie within about 2.6
        // degrees of normal (dot product at least 0.999). The per-cell vertex order is corner, +x,
        // +x+z, +z.
        Func<v3, int, bool> checkCoplanar = new Func<v3, int, bool>((v3 normal, int index) =>
        {
            var v1 = (serializableMesh.vertices[index + 2]- serializableMesh.vertices[index]);
            var v2 = (serializableMesh.vertices[index + 1] - serializableMesh.vertices[index]);

            var rn = v3.cross(v1, v2).normalized;


            if (v3.dot(rn, normal) < .999f)
                return false;

            v2 = (serializableMesh.vertices[index + 3] - serializableMesh.vertices[index]);

            rn = v3.cross(v2, v1).normalized;

            if (v3.dot(rn, normal) < .999f)
                return false;

            return true;
        });

        // Cells still in yetToConsume have never been popped, so the queue cannot run out while
        // the set is non-empty.
        while (yetToConsume.Count > 0)
        {
            var vert = uncollapsedQueue.Last();

            uncollapsedQueue.RemoveAt(uncollapsedQueue.Count - 1);

            if (yetToConsume.Contains(vert))
            {
                yetToConsume.Remove(vert);

                var max = new Vector2i(vert.x, vert.y);

                var min = new Vector2i(vert.x, vert.y);


                var currentIndex = bufferMap[vert];


                var v1 = (serializableMesh.vertices[currentIndex + 2] - serializableMesh.vertices[currentIndex]);
                var v2 = (serializableMesh.vertices[currentIndex + 1] - serializableMesh.vertices[currentIndex]);


                // The seed normal averages the normals of the cell's two triangles.
                var originalNormal = v3.cross(v1, v2);


                v2 = (serializableMesh.vertices[currentIndex + 3] - serializableMesh.vertices[currentIndex]);


                originalNormal = originalNormal + v3.cross(v2, v1);
                originalNormal = originalNormal * 0.5f;
                originalNormal = originalNormal.normalized;

                bool wentToNewFit;
                do
                {
                    wentToNewFit = false;

                    //begin iteration 1

                    bool canBoxFit = true;

                    // The strip below the rectangle: cells at z = min.y - 1 across min.x..max.x.
                    var nIterations = max.x - min.x + 1;
                    for (int initx = 0; initx < nIterations; initx++)
                    {
                        var checking = new Vector2i(min.x + initx, min.y - 1);
                        if (!yetToConsume.Contains(checking))
                        {
                            canBoxFit = false;
                            break;
                        }

                        var checkbuf = bufferMap[checking];

                        if (!checkCoplanar.Invoke(originalNormal, checkbuf))
                        {
                            canBoxFit = false;
                            break;
                        }
                    }



                    // The whole strip is consumed at once, so each cell joins at most one
                    // rectangle.
                    if (canBoxFit)
                    {
                        //begin delete1

                        for (int deleteX = 0; deleteX < nIterations; deleteX++)
                        {
                            var delete = new Vector2i(min.x + deleteX, min.y - 1);
                            yetToConsume.Remove(delete);
                        }

                        //end delete1

                        min = new Vector2i(min.x, min.y - 1);

                        wentToNewFit = true;
                    }
                    //end iteration 1

                    //begin iteration 2
                    canBoxFit = true;

                    nIterations = max.y - min.y + 1;
                    for (int inity = 0; inity < (max.y - min.y + 1); inity++)
                    {
                        // The strip to the left of the rectangle: x = min.x - 1 across the
                        // rectangle's current rows.
                        var checking = new Vector2i(min.x - 1, min.y + inity);

                        if (!yetToConsume.Contains(checking))
                        {
                            canBoxFit = false;
                            break;
                        }

                        var checkbuf = bufferMap[checking];

                        if (!checkCoplanar(originalNormal, checkbuf))
                        {
                            canBoxFit = false;
                            break;
                        }
                    }

                    if (canBoxFit)
                    {
                        //begin delete2

                        for (int deleteY = 0; deleteY < nIterations; deleteY++)
                        {
                            var delete = new Vector2i(min.x - 1, min.y + deleteY);
                            yetToConsume.Remove(delete);
                        }

                        //end delete2

                        min = new Vector2i(min.x - 1, +min.y);

                        wentToNewFit = true;
                    }
                    //end iteration 2
                } while (wentToNewFit);

                {
                    // Corners come from four cells: vertex 0 of min, vertex 1 of (max.x, min.y),
                    // vertex 2 of max and vertex 3 of (min.x, max.y). Merging cells x 3..5, z 7..9
                    // yields one quad of 4 vertices in place of 9 quads with 36.
                    var bufferInd = bufferMap[min];

                    simplifiedVerts.Add(serializableMesh.vertices[bufferInd]);
                    simplifiedUVs.Add(serializableMesh.uvs[bufferInd]);
                    simplifiedUV2s.Add(serializableMesh.uv2s[bufferInd]);
                }

                {
                    var bufferInd = bufferMap[new Vector2i(max.x, min.y)];

                    simplifiedVerts.Add(serializableMesh.vertices[bufferInd + 1]);
                    simplifiedUVs.Add(serializableMesh.uvs[bufferInd + 1]);
                    simplifiedUV2s.Add(serializableMesh.uv2s[bufferInd + 1]);
                }
                {
                    var bufferInd = bufferMap[max];

                    simplifiedVerts.Add(serializableMesh.vertices[bufferInd + 2]);
                    simplifiedUVs.Add(serializableMesh.uvs[bufferInd + 2]);
                    simplifiedUV2s.Add(serializableMesh.uv2s[bufferInd + 2]);
                }

                {
                    var bufferInd = bufferMap[new Vector2i(min.x, max.y)];

                    simplifiedVerts.Add(serializableMesh.vertices[bufferInd + 3]);
                    simplifiedUVs.Add(serializableMesh.uvs[bufferInd + 3]);
                    simplifiedUV2s.Add(serializableMesh.uv2s[bufferInd + 3]);
                }

                // Uses the same index pattern as the grid quads, so the winding is unchanged.
                var baseBufferInd = simplifiedVerts.Count - 4;
                simplifiedTris.Add(baseBufferInd);
                simplifiedTris.Add(baseBufferInd + 2);
                simplifiedTris.Add(baseBufferInd + 1);

                simplifiedTris.Add(baseBufferInd);
                simplifiedTris.Add(baseBufferInd + 3);
                simplifiedTris.Add(baseBufferInd + 2);
            }
        }

        var serializableMeshSimplified = new SerializableMesh();
        serializableMeshSimplified.vertices = simplifiedVerts.ToArray();
        serializableMeshSimplified.triangles = simplifiedTris.ToArray();
        serializableMeshSimplified.uvs = simplifiedUVs.ToArray();
        serializableMeshSimplified.uv2s = simplifiedUV2s.ToArray();
        // Cloned so the new mesh has its own color array; textureSize is not copied.
        serializableMeshSimplified.texture = (Color[])serializableMesh.texture.Clone();

        serializableMeshSimplified.materialReferenceID = serializableMesh.materialReferenceID;
        serializableMeshSimplified.decalReceiver = serializableMesh.decalReceiver;
        return serializableMeshSimplified;
    }

    /// <summary>
    /// Builds a res × res grid of independent quads, with four unshared vertices and six indices
    /// per cell, stepping from lowerBound by boxSize. Each cell also gets a color whose red channel
    /// selects its biome's slice in terrainTextureArray. bufferMap maps cell (x, z) to its first
    /// vertex, and uncollapsedQueue lists the cells in x-major order for FillSimplifiedMesh.
    /// </summary>
    static void SetupTerrainRes(int res, float texel, float textureScaling, v3 boxSize, v3 lowerBound, v3 upperBound, System.Func<v3, float> genFunc,
        GenerationParametersRenderer parameterRenderer, out List<Vector2i> uncollapsedQueue, out Dictionary<Vector2i, int> bufferMap,
        out SerializableMesh serializableMesh)
    {

        uncollapsedQueue = new List<Vector2i>();
        bufferMap = new Dictionary<Vector2i, int>();

        var RResTotal = res * res;
        var vertCount = RResTotal * 4;

        serializableMesh = new SerializableMesh();

        serializableMesh.vertices = new v3[vertCount];
        serializableMesh.uvs = new v2[vertCount];
        serializableMesh.uv2s = new v2[vertCount];
        serializableMesh.triangles = new int[RResTotal * 6];
        serializableMesh.texture = new Color[RResTotal];
        serializableMesh.materialReferenceID = 4;
        serializableMesh.decalReceiver = false;


        for (int x = 0; x < res; x++)
        {
            for (int z = 0; z < res; z++)
            {
                // Cell (x, z) starts at vertex (x × res + z) × 4; with res 10, cell (2, 3) starts
                // at 92.
                var index = (x * res + z) * 4;
                var cpos = new v3(lowerBound.x + x * boxSize.x, 0, lowerBound.z + z * boxSize.z);
                serializableMesh.vertices[index] = new v3(cpos.x, genFunc(cpos), cpos.z);
                // uv2 is world x,z times textureScaling, so tiling lines up across neighbouring
                // regions.
                serializableMesh.uv2s[index] = textureScaling * new v2(cpos.x, cpos.z);

                // UV corners sit half a cell on either side of x/res and z/res: with res 100, cell
                // 10 spans 0.095 to 0.105.
                serializableMesh.uvs[index] = new v2(x / (float)res - texel, z / (float)res - texel);
                index++;

                cpos.x += boxSize.x;
                serializableMesh.vertices[index] = new v3(cpos.x, genFunc(cpos), cpos.z);
                serializableMesh.uv2s[index] = textureScaling * new v2(cpos.x,  cpos.z);
                serializableMesh.uvs[index] = new v2(x / (float)res + texel, z / (float)res - texel);
                index++;

                cpos.z += boxSize.z;
                serializableMesh.vertices[index] = new v3(cpos.x, genFunc(cpos), cpos.z);
                serializableMesh.uv2s[index] = textureScaling * new v2(cpos.x, cpos.z);
                serializableMesh.uvs[index] = new v2(x / (float)res + texel, z / (float)res + texel);
                index++;

                cpos.x -= boxSize.x;
                serializableMesh.vertices[index] = new v3(cpos.x, genFunc(cpos), cpos.z);
                serializableMesh.uv2s[index] = textureScaling * new v2(cpos.x, cpos.z);
                serializableMesh.uvs[index] = new v2(x / (float)res - texel, z / (float)res + texel);
                // Steps back to the cell's first vertex, which the triangles and bufferMap use.
                index -= 3;

                var triIndex = (x * res + z) * 6;
                serializableMesh.triangles[triIndex] = index;
                serializableMesh.triangles[triIndex + 1] = index + 2;
                serializableMesh.triangles[triIndex + 2] = index + 1;

                serializableMesh.triangles[triIndex + 3] = index;
                serializableMesh.triangles[triIndex + 4] = index + 3;
                serializableMesh.triangles[triIndex + 5] = index + 2;


                cpos = new v3(lowerBound.x + x * boxSize.x, 0, lowerBound.z + z * boxSize.z);

                int gen = parameterRenderer.GetGenerationFromPosition(cpos);
                var paramForBiome = ItemDatabase.singleton.GenerationParameterSearch(gen);

                if (paramForBiome.biome != null)
                {
                    if (biomeToTextureArrayMap.TryGetValue(paramForBiome.biome.id, out var coordinate))
                    {
                        // Colors are stored row by z (z × res + x), unlike the x-major vertex
                        // order. A cell with no biome, or an unmapped one, gets 0, the same value
                        // as the first textured slice.
                        serializableMesh.texture[z * res + x] = new Color(coordinate, 0, 0, 0);
                    }
                    else
                    {
                        serializableMesh.texture[z * res + x] = new Color(0, 0, 0, 0);
                    }
                }
                else
                {
                    serializableMesh.texture[z * res + x] = new Color(0, 0, 0, 0);

                }

                uncollapsedQueue.Add(new Vector2i(x, z));
                bufferMap[new Vector2i(x, z)] = index;
            }
        }
    }
}
[Serializable]
public class TerrainNode : ScriptableObject
{
    public int id;
    public GameObject prefab;
    public float probability;
    public float frequencyModifier;

}
