/*
 * Places biome particle art on streamed chunks. When a chunk loads, it looks up the biome at that
 * chunk's world position and takes an object from that biome's pool, creating one from the biome's
 * particle prefab if the pool is empty. When a chunk unloads, the object goes back to the pool
 * recorded for that chunk. CreateChunk reads currentBiome, so LoadChunk must set it before calling
 * TakeOrNew.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

public class BiomeArtGenerator : ChunkLoader
{
    GenerationParametersRenderer renderer;
    Camera camera;
    Dictionary<int, GameObjectPool> biomePools = new Dictionary<int, GameObjectPool>();
    Dictionary<int2, GameObject> loadedChunks = new Dictionary<int2, GameObject>();
    Dictionary<int2, int> chunkBiomeMap = new Dictionary<int2, int>();
    BiomeDefinition currentBiome;

    [Zenject.Inject]
    public void BiomeArtInject(GenerationParametersRenderer renderer, Camera camera)
    {
        this.renderer = renderer;
        this.camera = camera;
    }

    protected override void LoadChunk(int2 chunkID)
    {
        Vector3 worldPos = WorldPosFromChunkPos(chunkID);
        int generation = renderer.GetGenerationFromPosition(worldPos);
        currentBiome = ItemDatabase.singleton.GenerationParameterSearch(generation).biome;
        int biomeID = currentBiome.id;
        // The biome is recorded so that unloading returns the chunk to the same pool.
        chunkBiomeMap[chunkID] = biomeID;

        if (!biomePools.ContainsKey(biomeID))
        {
            GameObjectPool pool = new GameObjectPool();
            biomePools[biomeID] = pool;
        }
        GameObject chunk = biomePools[biomeID].TakeOrNew(CreateChunk);
        chunk.SetActive(true);
        chunk.transform.position = WorldPosFromChunkPos(chunkID);
        loadedChunks[chunkID] = chunk;
    }

    protected override void UnloadChunk(int2 chunkID)
    {
        GameObject chunk = loadedChunks[chunkID];
        int biomeID = chunkBiomeMap[chunkID];
        biomePools[biomeID].GiveBackToPool(chunk);
        chunk.SetActive(false);
        loadedChunks.Remove(chunkID);
    }

    GameObject CreateChunk()
    {
        // A missing prefab is logged and replaced by an empty object, which is then pooled like
        // any other chunk.
        if(currentBiome.particlePrefab == null)
        {
            Debug.LogError($"{currentBiome.title} missing particle art prefab!");
            return new GameObject("Empty");
        }
        GameObject chunk = GameObject.Instantiate(currentBiome.particlePrefab);
        PAParticleField particleField = chunk.GetComponent<PAParticleField>();
        if(particleField != null)
        {
            // The particle field is pointed at the injected camera.
            particleField.targetCamera = camera;
        }
        return chunk;
    }
}
