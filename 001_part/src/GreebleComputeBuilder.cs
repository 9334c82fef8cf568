/*
 * Scatters instanced greebles over the terrain around the camera and draws them with GPU culling.
 * A chunk loader calls RequestChunk and RequestCull as chunks come into and go out of range. Those
 * methods queue chunk indices and wake a background thread, which removes and builds 64-entry
 * blocks of transform matrices in greebleData under _greebleDataLocker. When that thread is idle,
 * LateTick uploads any changed data and ticks the chunk loader. Every frame it then runs the
 * FillGreebles and CopyPositions kernels and issues one indirect instanced draw. Inject must run
 * before LateTick, and Dispose stops the thread before it frees buffers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using Zenject;
using Vector3 = UnityEngine.Vector3;

public class GreebleComputeBuilder : ILateTickable, IDisposable
{
    [System.Serializable]
    public class Settings
    {
        public ComputeShader cullingShader;
        public float chunkCheckInterval;
        public int greebleBufferSize_B;
    }


    /// <summary>
    /// A chunk is an 8 by 8 grid of greebles, so GREEBLE_CHUNK_TOTAL is 8*8 = 64 greebles per
    /// chunk.
    /// </summary>
    private const int GREEBLE_CHUNK_WIDTH = 8;
    private const int GREEBLE_CHUNK_TOTAL = 64;
    /// <summary>
    /// Byte size of one GreebleGPU: two float4x4 matrices of 64 bytes each.
    /// </summary>
    private const int GREEBLE_DATA_SIZE = 128;
    private const int INTERMEDIATE_DATA_SIZE = 64;
    private Greeble greebleDefinition;

    private ComputeShader greebleComputer;

    private Settings settings;

    private CallbackChunkLoader chunkLoader;

    private Camera targetCamera;

    /// <summary>
    /// Guards the chunk queues, chunkList, greebleData, flushRequired and running, which both the
    /// main thread and the worker thread touch.
    /// </summary>
    private readonly object _greebleDataLocker = new object();
    /// <summary>
    /// Guards only the calculating flag, so LateTick can check whether the worker is busy without
    /// blocking on the data lock.
    /// </summary>
    private readonly object _calculatingLocker = new object();

    private GenerationParametersRenderer renderer;
    private ComputeBuffer cullBuffer;

    private MaterialPropertyBlock propertyBlock;
    
    private string greebleName;
    private int fillKernelId;
    private int copyKernelId;

    private int cullId;
    private int positionId;
    private int inversePositionId;
    private int argsId;

    private int greebleID;

    private float lastChunkCheck;


    private Plane[] viewPlanes;

    private Material usingMaterial;

    private bool running = true;

    private bool calculating = false;

    /// <summary>
    /// An auto-reset event: several Set calls made before the worker wakes collapse into one
    /// wake-up, but the queued indices pile up, so they are all processed in that single pass.
    /// </summary>
    private AutoResetEvent newPositionsNeedCalculating = new AutoResetEvent(false);
    private Thread positionsThread;
    
    private bool flushRequired;

    /// <summary>
    /// The chunk count captured at the last upload. The draw uses it so that it matches the data
    /// already on the GPU, even while the worker is changing chunkList.
    /// </summary>
    private int drawChunkCount;

    [Inject]
    public void Inject(Greeble greebleDefinition, Settings settings, Camera targetCamera,
        GenerationParametersRenderer renderer)
    {
        this.renderer = renderer;
        this.targetCamera = targetCamera;
        this.settings = settings;
        this.greebleDefinition = greebleDefinition;

        // Example: density 2 gives a chunk 8/2 = 4 units wide. With distance 20, chunkRange is
        // ceil(20/4) = 5 chunks on each side of the centre.
        float chunkSize = (float)GREEBLE_CHUNK_WIDTH / (float)greebleDefinition.density;
        int chunkRange = Mathf.CeilToInt((float)greebleDefinition.distance / (float)chunkSize);

        Debug.Log($"Chunk size: {chunkSize}\tChunk Distance: {chunkRange}");
        // Continuing the example: an 11 by 11 square gives 121 chunks and 121*64 = 7744 greebles,
        // at 128 bytes each about 0.95 MB.
        int totalChunks = (2 * chunkRange + 1) * (2 * chunkRange + 1);
        int totalGreeble = totalChunks * GREEBLE_CHUNK_TOTAL;
        float totalSize = totalGreeble * GREEBLE_DATA_SIZE;

        Debug.Log($"Total greebles: {totalGreeble}, using {totalSize / 1024f / 1024f}MB");


        greebleComputer = settings.cullingShader;
        fillKernelId = settings.cullingShader.FindKernel("FillGreebles");
        copyKernelId = settings.cullingShader.FindKernel("CopyPositions");

        cullId = Shader.PropertyToID("cullBuffer");
        // One 4-byte entry for each greeble slot, bound to both kernels at draw time.
        cullBuffer = new ComputeBuffer(totalGreeble, 4, ComputeBufferType.Structured);

        greebleID = Shader.PropertyToID("greebleBuffer");
        greebleBuffer = new ComputeBuffer(totalGreeble, GREEBLE_DATA_SIZE, ComputeBufferType.Structured);
        greebleComputer.SetBuffer(fillKernelId, greebleID, greebleBuffer);

        positionId = Shader.PropertyToID("positionBuffer");
        // The stride is 64 bytes, one float4x4 per greeble. The material reads the same buffers
        // that the kernels write.
        positionsBuffer = new ComputeBuffer(totalGreeble, GREEBLE_CHUNK_TOTAL, ComputeBufferType.Structured);

        inversePositionId = Shader.PropertyToID("inversePositionBuffer");
        inversePositionsBuffer = new ComputeBuffer(totalGreeble, GREEBLE_CHUNK_TOTAL, ComputeBufferType.Structured);

        greebleComputer.SetBuffer(fillKernelId, positionId, positionsBuffer);
        greebleComputer.SetBuffer(fillKernelId, inversePositionId, inversePositionsBuffer);

        usingMaterial = greebleDefinition.material;

        argsId = Shader.PropertyToID("drawArguments");

        Mesh mesh = greebleDefinition.mesh;
        // Indirect draw arguments: index count per instance, instance count, start index, base
        // vertex and start instance. The CopyPositions kernel is given this buffer before each
        // draw.
        uint[] argData = new uint[]
        {
            mesh.GetIndexCount(0),
            (uint) 100,
            mesh.GetIndexStart(0),
            mesh.GetBaseVertex(0),
            0
        };

        argsBuffer = new ComputeBuffer(argData.Length, 4, ComputeBufferType.IndirectArguments);
        argsBuffer.SetData(argData);

        usingMaterial.SetBuffer(positionId, positionsBuffer);
        usingMaterial.SetBuffer(inversePositionId, inversePositionsBuffer);

        // The Persistent allocations must be disposed by hand, which Dispose does after joining
        // the worker.
        chunkList = new NativeList<GreebleChunk>(4, Allocator.Persistent);
        greebleData = new NativeList<GreebleGPU>(64, Allocator.Persistent);

        greebleName = greebleDefinition.name;

        // The worker thread starts here and then sleeps until the first load or cull request sets
        // the event.
        positionsThread = new Thread(CalculatePositions);
        positionsThread.Priority = System.Threading.ThreadPriority.BelowNormal;
        positionsThread.Start();

        viewPlanes = new Plane[6];

        propertyBlock = new MaterialPropertyBlock();
        propertyBlock.SetBuffer(positionId, positionsBuffer);
        propertyBlock.SetBuffer(inversePositionId, inversePositionsBuffer);

        propertyBlock.SetFloat("fadeWidth", greebleDefinition.cutoffScaleWidth);
        propertyBlock.SetFloat("fadeDistance", greebleDefinition.distance);

        ChunkLoader.Settings greebleSettings = new ChunkLoader.Settings
        {
            chunkRenderSize = chunkSize,
            numChunkDistance = chunkRange
        };

        // The loader uses the same chunk size and range as the buffer sizing above. Its load and
        // unload callbacks feed the worker's queues.
        chunkLoader = new CallbackChunkLoader();
        chunkLoader.Inject(greebleSettings);
        chunkLoader.onLoad = RequestChunk;
        chunkLoader.onUnload = RequestCull;
        chunkLoader.Setup(targetCamera.transform);
    }

    public void LateTick()
    {
        bool notCalculating;
        lock (_calculatingLocker)
            notCalculating = !calculating;

        // While the worker is building, this frame skips the upload and the chunk check. It still
        // draws with the previous drawChunkCount and GPU data.
        if (notCalculating)
        {
            lock (_greebleDataLocker)
            {
                FlushData();
                // Taken under the same lock as the upload, so the count always matches the data
                // that was just sent.
                drawChunkCount = chunkList.Length;

                if (Time.time - lastChunkCheck > settings.chunkCheckInterval)
                {
                    // Tick can call RequestChunk and RequestCull. It runs inside the data lock
                    // because those methods change lists that the worker also reads.
                    chunkLoader.Tick();
                    // Pushes the next check back by up to 10% of the interval. With an interval of
                    // 2 seconds, the next check comes 2 to 2.2 seconds later.
                    lastChunkCheck = Time.time + UnityEngine.Random.value * 0.1f * settings.chunkCheckInterval;
                }
            }
        }

        if (drawChunkCount > 0)
        {
            GeometryUtility.CalculateFrustumPlanes(targetCamera, viewPlanes);

            // Only the first four frustum planes are sent, which are left, right, bottom and top
            // in Unity's order. The far side is limited by distanceCutoff instead. Each Vector3
            // becomes a Vector4 with w set to 0.
            Vector4[] cullNormals = new Vector4[]
            {
                viewPlanes[0].normal,
                viewPlanes[1].normal,
                viewPlanes[2].normal,
                viewPlanes[3].normal
            };

            Vector3 cameraPos = targetCamera.transform.position;

            // Each plane is passed to the shader as a normal plus one point on that plane.
            Vector4[] cullPositions = new Vector4[]
            {
                viewPlanes[0].ClosestPointOnPlane(cameraPos),
                viewPlanes[1].ClosestPointOnPlane(cameraPos),
                viewPlanes[2].ClosestPointOnPlane(cameraPos),
                viewPlanes[3].ClosestPointOnPlane(cameraPos)
            };

            greebleComputer.SetVectorArray("cullNormals", cullNormals);
            greebleComputer.SetVectorArray("cullPositions", cullPositions);
            greebleComputer.SetFloat("dotCutoff", greebleDefinition.dotCutoff);
            greebleComputer.SetFloat("distanceCutoff", greebleDefinition.distance);
            greebleComputer.SetVector("cameraPos", cameraPos);

            greebleComputer.SetBuffer(fillKernelId, positionId, positionsBuffer);
            greebleComputer.SetBuffer(fillKernelId, greebleID, greebleBuffer);
            greebleComputer.SetBuffer(fillKernelId, cullId, cullBuffer);
            // One thread group for each loaded chunk, covering the 64 greebles in each.
            greebleComputer.Dispatch(fillKernelId, drawChunkCount, 1, 1);

            greebleComputer.SetBuffer(copyKernelId, positionId, positionsBuffer);
            greebleComputer.SetBuffer(copyKernelId, inversePositionId, inversePositionsBuffer);
            greebleComputer.SetBuffer(copyKernelId, greebleID, greebleBuffer);
            greebleComputer.SetBuffer(copyKernelId, cullId, cullBuffer);
            greebleComputer.SetBuffer(copyKernelId, argsId, argsBuffer);
            // The number of greeble slots currently filled, for example 10 chunks gives 640.
            greebleComputer.SetInt("maxPositionCount", drawChunkCount * GREEBLE_CHUNK_TOTAL);
            greebleComputer.Dispatch(copyKernelId, 1, 1, 1);

            Mesh mesh = greebleDefinition.mesh;
            // The draw bounds come from the chunk loader's loaded area, not from the individual
            // greebles.
            Bounds bounds = chunkLoader.GetBounds();
            Graphics.DrawMeshInstancedIndirect(mesh, 0, usingMaterial, bounds, argsBuffer, 0, propertyBlock);
        }
    }

    //grabs items from greeble def and builds a size width chunk of greebles if the generation is accepted by the defined biome
    private List<int2> chunksToLoad = new List<int2>();
    /// <summary>
    /// Both queues are filled on the main thread during chunkLoader.Tick, while the data lock is
    /// held. The worker drains and clears them under the same lock.
    /// </summary>
    private List<int2> chunksToCull = new List<int2>();

    /// <summary>
    /// Looks up the generation and biome at the chunk's world position. The chunk is queued only if
    /// that biome is in the definition's biome list. A rejected chunk never gets into chunkList, so
    /// a later cull of it finds nothing and returns.
    /// </summary>
    private void RequestChunk(int2 chunkIndex)
    {
        Vector3 wPos = chunkLoader.WorldPosFromChunkPos(chunkIndex);
        int gen = renderer.GetGenerationFromPosition(wPos);
        int biome = ItemDatabase.singleton.GenerationParameterSearch(gen).biome.id;

        bool accepted = false;
        // Each biome is checked with OR, so a match anywhere in the list accepts the chunk. An
        // empty list accepts none.
        for (int b = 0; b < greebleDefinition.biomes.Length; b++)
        {
            accepted |= greebleDefinition.biomes[b].id == biome;
        }

        if (accepted)
        {
            chunksToLoad.Add(chunkIndex);
            newPositionsNeedCalculating.Set();
        }
    }

    private void BuildChunk(int2 chunkIndex)
    {
        // Checks the byte size after adding 64 more greebles. Example: with a limit of 1,048,576
        // bytes, 8192 greebles (128 chunks) fit, and the 129th chunk is refused with a warning.
        int totalSize = (greebleData.Length + GREEBLE_CHUNK_TOTAL) * GREEBLE_DATA_SIZE;
        
        if (totalSize > settings.greebleBufferSize_B)
        {
            Debug.LogWarning($"[GREEBLES] Can't build, new greeble data larger than accepted size!\nPrev size:{greebleData.Length}\tNew Size:{totalSize}");
            return;
        }

        Vector3 wPos = chunkLoader.WorldPosFromChunkPos(chunkIndex);

        // The offset follows chunkList's order: chunk i owns greebleData[i*64 .. i*64+63].
        // CullChunk keeps this rule when it removes a chunk.
        GreebleChunk chunk = new GreebleChunk
        {
            bufferOffset = chunkList.Length * GREEBLE_CHUNK_TOTAL,
            index = chunkIndex,
            worldOffset = wPos,
        };

        chunkList.Add(chunk);
        int prevLength = greebleData.Length;
        // The new tail is left uninitialized. When density > 0, the 8x8 loop below writes every
        // one of the 64 slots.
        greebleData.Resize(greebleData.Length + GREEBLE_CHUNK_TOTAL, NativeArrayOptions.UninitializedMemory);
        //Calculate chunks here

        Greeble greeble = greebleDefinition;
        // Shifts the noise sample by an amount that depends on the greeble id, so different
        // greeble types get different jitter patterns.
        var springOffset = new Vector3(1f, 1f, 0f) * greeble.id * 3400f;
        var greebleJitter = greeble.jitter;
        var maxRange = greeble.distance;
        var minRange = greeble.nearDistance;
        var density = greeble.density;
        var scaleVariance = greeble.scaleVariance;
        var colorVariance = greeble.colorVariance;
        var scaleOffset = greeble.scaleOffset;
        var falloffCurve = greeble.falloffCurve;
        var dotCutoff = greeble.dotCutoff;
        var greebleRotation = quaternion.Euler(math.radians(greeble.eulerRotation), math.RotationOrder.ZXY);

        // The colour factor becomes C + n*R, which runs from 1 - v/2 up to 1. For example,
        // colorVariance 0.4 gives a factor between 0.8 and 1.0.
        var C = 1f - colorVariance * 0.5f;
        var R = colorVariance * 0.5f;

        int index = 0;
        if (density > 0f)
        {
            // Grid spacing in world units. Eight steps of 1/density span exactly one chunk width.
            float stepSize = 1f / density;

            for (int x = 0; x < GREEBLE_CHUNK_WIDTH; x++)
            {
                for (int z = 0; z < GREEBLE_CHUNK_WIDTH; z++)
                {
                    Vector3 point = wPos + new Vector3(
                        x * stepSize,
                        0f,
                        z * stepSize);

                    point.y = TetraConstruct.HeightFuncSafe(point);

                    Vector3 jittered = point;

                    float jitterX = Noise.Simplex2D(springOffset + new Vector3(jittered.x, jittered.z, 0f), 0.3f).value;
                    float jitterY = Noise.Simplex2D(springOffset + new Vector3(jittered.x + 1f, jittered.z), 0.9f).value;

                    float dx = greebleJitter * jitterY;
                    float dz = greebleJitter * jitterX;

                    jittered.x += dx;
                    jittered.z += dz;

                    jittered.y = TetraConstruct.HeightFuncSafe(jittered);

                    // Maps a noise value in -1..1 to 0..1.
                    float nx = jitterX * 0.5f + 0.5f;
                    float cx = jitterY * 0.5f + 0.5f;

                    // Example: scaleOffset -0.2, scaleVariance 0.4 and nx 0.5 give a uniform scale
                    // of 1.0. Abs keeps the scale positive.
                    Vector3 scale = Vector3.one * Mathf.Abs(1 + scaleOffset + nx * scaleVariance);

                    float colorInfluenceX = Mathf.Clamp01(C + nx * R);
                    float colorInfluenceY = Mathf.Clamp01(C + cx * R);

                    Color colorInfluenced = (new Color(colorInfluenceX, colorInfluenceY, colorInfluenceX)) *
                                            greeble.baseColor;

                    uint c = 0;
                    c |= (uint) colorInfluenced.r * 255 << 16;
                    c |= (uint) colorInfluenced.g * 255 << 8;

                    // In math.mul, the definition's fixed rotation is applied first, then a yaw
                    // around Y taken from jitterX.
                    var matrix = float4x4.TRS(jittered,
                        math.mul(quaternion.AxisAngle(new float3(0, 1, 0), jitterX * 360), greebleRotation),
                        scale);

                    // The inverse is stored next to the matrix, filling the 128-byte GreebleGPU
                    // record.
                    var greebleMatrix = new GreebleGPU()
                    {
                        transform = matrix,
                        inverseTransform = math.inverse(matrix)
                    };

                    greebleData[prevLength + index] = greebleMatrix;
                    
                    index++;
                }
            }
        }

        // Marks the data for upload in the next FlushData on the main thread.
        flushRequired = true;
    }

    /// <summary>
    /// The worker loop. Each wake-up drains both queues under the data lock, with calculating set
    /// for the whole pass.
    /// </summary>
    private void CalculatePositions()
    {
        while (true)
        {
            newPositionsNeedCalculating.WaitOne();
            
            lock (_calculatingLocker)
                calculating = true;

            lock (_greebleDataLocker)
            {
                // Checked after every wake-up, so Dispose has to both clear running and set the
                // event for the thread to exit.
                if (!running) break;

                // Culls run before loads. That frees space under the byte limit first, and a chunk
                // that was unloaded and then reloaded in the same batch ends up loaded.
                for (int i = 0; i < chunksToCull.Count; i++)
                {
                    CullChunk(chunksToCull[i]);
                }

                chunksToCull.Clear();

                for (int i = 0; i < chunksToLoad.Count; i++)
                {
                    BuildChunk(chunksToLoad[i]);
                }
                
                chunksToLoad.Clear();
            }

            lock (_calculatingLocker)
                calculating = false;
        }
    }

    /// <summary>
    /// Uploads the whole greebleData list, not just what changed. It is only called from LateTick,
    /// while the data lock is held.
    /// </summary>
    private void FlushData()
    {
        if (flushRequired)
        {
            greebleBuffer.SetData(greebleData.AsArray());
            flushRequired = false;
        }
    }

    /// <summary>
    /// Clears running under the lock, wakes the worker and joins it before releasing anything, so
    /// the thread never touches a freed list or buffer.
    /// </summary>
    public void Dispose()
    {
        if (positionsThread != null)
        {
            lock (_greebleDataLocker)
            {
                running = false;
            }

            newPositionsNeedCalculating.Set();
            positionsThread.Join();
        }

        cullBuffer.Release();
        argsBuffer.Release();
        positionsBuffer.Release();
        inversePositionsBuffer.Release();
        greebleBuffer.Release();
        chunkList.Dispose();
        greebleData.Dispose();
    }

    struct GreebleChunk
    {
        public int2 index;
        public int bufferOffset;
        public float3 worldOffset;
    }

    /// <summary>
    /// The layout must stay 128 bytes, matching GREEBLE_DATA_SIZE and the greebleBuffer stride.
    /// </summary>
    struct GreebleGPU
    {
        public float4x4 transform;
        public float4x4 inverseTransform;
    }

    /// <summary>
    /// chunkList and greebleData run in parallel: the list's length times 64 always equals
    /// greebleData.Length.
    /// </summary>
    private NativeList<GreebleChunk> chunkList;
    private NativeList<GreebleGPU> greebleData;
    private ComputeBuffer greebleBuffer;
    private ComputeBuffer positionsBuffer;
    private ComputeBuffer inversePositionsBuffer;
    private ComputeBuffer argsBuffer;

    /// <summary>
    /// Called by the chunk loader during Tick, inside LateTick's data lock.
    /// </summary>
    private void RequestCull(int2 index)
    {
        chunksToCull.Add(index);
        newPositionsNeedCalculating.Set();
    }

    /// <summary>
    /// Removes a chunk by swapping the last one into its place. Example: chunks A@0, B@64 and
    /// C@128; culling A copies C's block to 0..63, the list becomes [C, B], the data shrinks to 128
    /// entries, and C's offset becomes 0.
    /// </summary>
    private void CullChunk(int2 index)
    {
        var chunkValue = FindChunkWithIndex(index, out var chunkIndex);
        if (!chunkValue.HasValue)
        {
            return;
        }

        int chunkOffset = chunkValue.Value.bufferOffset;
        int lastChunkOffset = greebleData.Length - 64;

        // If the removed chunk is the last one, both slices cover the same block and the copy
        // changes nothing.
        var sliceA = greebleData.AsArray().Slice(lastChunkOffset , GREEBLE_CHUNK_TOTAL);
        var sliceB = greebleData.AsArray().Slice(chunkOffset, GREEBLE_CHUNK_TOTAL);
        sliceB.CopyFrom(sliceA);
        
        chunkList.RemoveAtSwapBack(chunkIndex);
        greebleData.ResizeUninitialized(lastChunkOffset);

        // Only a chunk that was actually moved needs its offset updated. When the last chunk
        // itself was removed, chunkIndex equals the new length.
        if (chunkIndex != chunkList.Length)
        {
            var replacementChunk = chunkList[chunkIndex];
            replacementChunk.bufferOffset = chunkOffset;
            chunkList[chunkIndex] = replacementChunk;
        }

        flushRequired = true;
    }

    /// <summary>
    /// The same formula as chunkSize in Inject: the world width of one chunk.
    /// </summary>
    private float ChunkWidth
    {
        get { return (float) GREEBLE_CHUNK_WIDTH / (float) greebleDefinition.density; }
    }

    /// <summary>
    /// A linear search that returns the first chunk with a matching grid index. When nothing
    /// matches, it gives null and listIndex -1.
    /// </summary>
    private GreebleChunk? FindChunkWithIndex(int2 index, out int listIndex)
    {
        listIndex = -1;
        GreebleChunk? returnVal = null;
        for (int i = 0; i < chunkList.Length; i++)
        {
            var chunk = chunkList[i];
            if (chunk.index.Equals(index))
            {
                listIndex = i;
                returnVal = chunk;
                break;
            }
        }

        return returnVal;
    }

    /// <summary>
    /// A linear search by a block's start offset. It returns null when no chunk starts at that
    /// offset.
    /// </summary>
    private GreebleChunk? FindChunkWithOffset(int offset)
    {
        GreebleChunk? returnVal = null;
        for (int i = 0; i < chunkList.Length; i++)
        {
            var chunk = chunkList[i];
            if (chunk.bufferOffset.Equals(offset))
            {
                returnVal = chunk;
                break;
            }
        }

        return returnVal;
    }

    /// <summary>
    /// A Zenject factory: Create(greeble) builds an instance and passes the Greeble into Inject
    /// together with the bound Settings, Camera and renderer.
    /// </summary>
    public class Factory : PlaceholderFactory<Greeble, GreebleComputeBuilder>
    {
    }
}
