/*
 * Keeps a square of chunks loaded around a moving center on the x/z plane, and reports each load
 * and unload through abstract methods. Each Tick converts the center to integer chunk coordinates.
 * It loads every chunk within numChunkDistance on both axes that is not yet loaded, then unloads
 * and forgets the chunks now outside that square. The center is the Setup transform when one is
 * set, else the SetPos position. Inject must supply the settings before the first Tick, and
 * CallbackChunkLoader's delegates must be assigned by then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using Zenject;

public abstract class ChunkLoader: ITickable
{
    [Serializable]
    public class Settings
    {
        public int numChunkDistance;
        public float chunkRenderSize;
	}

    ChunkLoader.Settings settings;
    /// <summary>
    /// Chunks currently reported loaded; prevents any chunk from being loaded twice.
    /// </summary>
    HashSet<int2> loadedChunks = new HashSet<int2>();
    /// <summary>
    /// Reused buffer; removal is deferred because a HashSet can't change during its own foreach.
    /// </summary>
    List<int2> chunksToRemove = new List<int2>();
    Transform loadingCenter;
    Vector3 centerPos;

    [Inject]
    public void Inject(Settings settings)
    {
        this.settings = settings;
	}

    public void Setup(Transform loadingCenter)
    {
        this.loadingCenter = loadingCenter;
	}

    public void Tick()
    {
        Vector3 pos = loadingCenter == null ? centerPos : loadingCenter.position;
        float3 playerCenterRelative = pos / (float)settings.chunkRenderSize;
        // Floor handles negatives correctly: size 16 and x = -1 give -0.0625, which is chunk -1,
        // not 0.
        int2 chunkPos = new int2((int)math.floor(playerCenterRelative.x), (int)math.floor(playerCenterRelative.z));

        // A square of side 2N+1; for example numChunkDistance 2 covers 25 chunks.
        for (int x = chunkPos.x - settings.numChunkDistance; x <= chunkPos.x + settings.numChunkDistance; x++)
        {
            for (int z = chunkPos.y - settings.numChunkDistance; z <= chunkPos.y + settings.numChunkDistance; z++)
            {
                int2 pos_ = new int2(x, z);
                if (!loadedChunks.Contains(pos_))
                {
                    LoadChunk(pos_);
                    loadedChunks.Add(pos_);
                }
            } 
        }

        chunksToRemove.Clear();

        foreach(int2 pos_ in loadedChunks)
        {
            int2 diff = math.abs(pos_ - chunkPos);
            // Chebyshev distance matches the loaded square, so a chunk is unloaded as soon as it
            // leaves that square.
            if(math.max(diff.x, diff.y) > settings.numChunkDistance)
            {
                UnloadChunk(pos_);
                chunksToRemove.Add(pos_);
            }
        }
        
        for(int i = 0; i < chunksToRemove.Count; i++)
        {
            loadedChunks.Remove(chunksToRemove[i]);
        }
    }

    protected abstract void LoadChunk(int2 chunkID);
	protected abstract void UnloadChunk(int2 chunkID);

    public Vector3 WorldPosFromChunkPos(int2 chunkPos)
	{
        // A chunk's origin is its minimum corner; y is then set to the terrain height there.
        float3 pos_ = new float3(chunkPos.x, 0, chunkPos.y);
        pos_ *= settings.chunkRenderSize;
        pos_.y = TetraConstruct.HeightFuncSafe(new Vector3(pos_.x, pos_.y, pos_.z));
        return new Vector3(pos_.x, pos_.y, pos_.z);
	}
    
    public Bounds GetBounds()
    {
        Vector3 pos = loadingCenter == null ? centerPos : loadingCenter.position;
        float3 playerCenterRelative = pos / (float)settings.chunkRenderSize;
        int2 chunkPos = new int2((int)math.floor(playerCenterRelative.x), (int)math.floor(playerCenterRelative.z));
        Bounds b = new Bounds();
        // Example: chunk (2,3), N 1 and size 10 give x 10..30 and z 20..40, with a fixed y span of
        // -500..500.
        float2 min = (chunkPos - math.float2(settings.numChunkDistance)) * settings.chunkRenderSize;
        float2 max = (chunkPos + math.float2(settings.numChunkDistance)) * settings.chunkRenderSize;

        b.min = new Vector3(min.x,-500,min.y);
        b.max = new Vector3(max.x,500,max.y);
         
        return b;
	}

    public void SetPos(Vector3 pos)
    {
        centerPos = pos;
	}

    
}

public class CallbackChunkLoader : ChunkLoader
{
    public Action<int2> onUnload;
    public Action<int2> onLoad;

    protected override void UnloadChunk(int2 chunkID)
    {
        onUnload(chunkID);
    }

    protected override void LoadChunk(int2 chunkID)
    {
        onLoad(chunkID);
    }
}
