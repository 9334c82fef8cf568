/*
 * Each tick, rasterizes the positions of visible objects into a grid around the camera, with the
 * grid rotated to the camera's yaw, and uploads the grid to a compute buffer for the culling
 * shader. Initialize allocates the CPU array and the GPU buffer at the same XY × XY × Z size and
 * binds the shader properties. Tick clears the array, rebuilds the world-to-grid matrix, paints
 * each visible object into the first free slot of its cell, and pushes the data. Dispose frees
 * both buffers.
 */
using System;

using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;

using UnityEngine;
using Zenject;
using Entities = Unity.Entities;
using Rendering = Unity.Rendering;

public class NearToPlayerComputeRenderer : ITickable, IInitializable, IDisposable
{
    private Camera camera;

    private CullingManager cullingManager;

    private Settings settings;
    private GreebleComputeBuilder.Settings computeBuilderSettings;

    private float lastQuery;
    
    /// <summary>
    /// Flat grid of float4 slots; w = 1 marks a filled slot, and w = 0 a free one.
    /// </summary>
    private NativeArray<float4> positionRender;
    private float4x4 worldToRender;

    private ComputeBuffer pusherBuffer;
    private int worldToPusherID;
    private int fillKernelId;
    private int pusherID;

    /// <summary>
    /// Buffer stride in bytes, one float4.
    /// </summary>
    private const int PUSHER_SIZE = 16;

    [Inject]
    public void Inject(CullingManager cullingManager, Settings settings, Camera camera, GreebleComputeBuilder.Settings computeBuilderSettings)
    {
        this.computeBuilderSettings = computeBuilderSettings;

        this.camera = camera;
        this.settings = settings;

        this.cullingManager = cullingManager;
    }

    public unsafe void Tick()
    {
        // Re-querying visibility is throttled to once per queryInterval.
        if(Time.time - lastQuery > settings.queryInterval)
        {
            cullingManager.RequeryVisible();
            lastQuery = Time.time;
        }
        
        // prepare the render texture for new data
        void* pRender = NativeArrayUnsafeUtility.GetUnsafePtr(positionRender);
        int memSizeRender = positionRender.Length * sizeof(float) * 4;
        // Zeroing the whole array marks every slot free before painting.
        UnsafeUtility.MemClear(pRender, memSizeRender);
        
        quaternion moveBack = quaternion.AxisAngle(new float3(0, 1, 0), math.radians(camera.transform.rotation.eulerAngles.y));

        // Used below as a translation: half the world width in x and a tenth of the width in z, so
        // the camera sits centred horizontally near one edge of the grid.
        float3 scale = new float3(settings.resolutionWorldSize.x * 0.5f, 0, settings.resolutionWorldSize.x * 0.1f);
        
        quaternion undoRot = quaternion.AxisAngle(new float3(0, 1, 0), math.radians(-camera.transform.rotation.eulerAngles.y));
        quaternion id = quaternion.identity;

        float4x4 r0 = float4x4.TRS(-camera.transform.position, id, math.float3(1));
        float4x4 r1 = float4x4.TRS(scale, id, math.float3(1));
        float4x4 r2 = float4x4.TRS(new float3(0), undoRot, new float3(1));
        float4x4 r3 = float4x4.TRS(new float3(0), id, new float3(1f / settings.resolutionWorldSize.x, 1f, 1f / settings.resolutionWorldSize.y));
        // Applied right to left: move the camera to the origin, undo its yaw, offset, then scale
        // to 0..1 over resolutionWorldSize; e.g. with size (100,100), a point at the camera maps
        // to (0.5, 0.1) in xz.
        worldToRender = math.mul(r3, math.mul(r1, math.mul(r2, r0)));
        
        // paint into render texture
        cullingManager.ActionOnVisible(Render);
        
        // since the data is prepared, fill in the buffers for push
        ComputeShader fill = computeBuilderSettings.cullingShader;
        fill.SetMatrix(worldToPusherID, worldToRender);
        fill.SetBuffer(fillKernelId, pusherID, pusherBuffer);
        // Copies the whole CPU array into the GPU buffer.
        pusherBuffer.SetData(positionRender);
    }

    public void Render(GameObject go)
    {
        float3 garbagePos = go.transform.position;
        int2 render = WorldToRenderSpace(garbagePos);

        // Objects outside the grid are skipped.
        if (render.x < 0 || render.y < 0 || render.x >= settings.resolutionXY || render.y >= settings.resolutionXY)
        {
            return;
        }

        int index = RenderIndexFlat(math.int3(render.x, render.y, 0));

        // Fills the first free slot of the cell; once all resolutionZ slots are used, further
        // objects in that cell are dropped.
        for (int i = 0; i < settings.resolutionZ; i++)
        {
            if (positionRender[index + i].w == 0)
            {
                positionRender[index + i] = math.float4(garbagePos.x, garbagePos.y, garbagePos.z, 1);
                return;
            }
        }
        
    }

    private int RenderIndexFlat(int3 index)
    {
        // Slot index is x·Z + y·XY·Z + z; e.g. XY 64 and Z 4 put cell (2,3) at 2·4 + 3·256 = 776.
        return index.x * settings.resolutionZ + index.y * settings.resolutionXY * settings.resolutionZ + index.z;
    }

    public int2 WorldToRenderSpace(float3 worldSpace)
    {
        float3 space = math.mul(worldToRender, math.float4(worldSpace, 1)).xyz;
            
        // Uses only the x and z coordinates, scaled to cells and floored, so points left of or
        // behind the grid's origin get negative cells.
        return math.int2(math.floor(space.xz * math.float2(settings.resolutionXY)));
    }

    public void Initialize()
    {
        // Persistent allocation that lives until Dispose.
        positionRender = new NativeArray<float4>(settings.resolutionXY * settings.resolutionXY * settings.resolutionZ, Allocator.Persistent);

        cullingManager.SetCamera(camera);
        cullingManager.SetReferenceTransform(camera.transform);

        ComputeShader fill = computeBuilderSettings.cullingShader;
        
        fillKernelId = fill.FindKernel("FillGreebles");
        pusherID = Shader.PropertyToID("pusherBuffer");
        worldToPusherID = Shader.PropertyToID("worldToPusherRender");

        pusherBuffer = new ComputeBuffer(settings.resolutionXY * settings.resolutionXY * settings.resolutionZ, PUSHER_SIZE, ComputeBufferType.Structured);

        fill.SetBuffer(fillKernelId, pusherID, pusherBuffer);
        // Gives the shader the grid dimensions that match the flat indexing above.
        fill.SetInts("pusherResolution", new int[] { settings.resolutionXY, settings.resolutionXY, settings.resolutionZ });
    }

    public void Dispose()
    {
        positionRender.Dispose();
        pusherBuffer.Release();
    }

    [Serializable]
    public class Settings
    {
        public float queryInterval;
        
        public Vector2 resolutionWorldSize;
        public int resolutionXY;
        public int resolutionZ;
    }
}
