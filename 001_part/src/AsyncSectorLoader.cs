/*
 * Keeps a disc of terrain sectors loaded around a Transform. Every sixth frame, Tick queues
 * thread-pool generation for each sector inside the radius that is neither loaded nor loading, and
 * unloads sectors beyond one extra sector of radius. Worker completion is recorded through
 * SetJobComplete. Tick then works under locks and a per-frame millisecond budget, turning finished
 * jobs into pooled meshes under an LODGroup. Setup must run first because it supplies the centre,
 * pool, parent object and material that the other methods use.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Unity.Mathematics;
using UnityEngine;
using Zenject;

public class AsyncSectorLoader : IJobManager, ITickable
{
    [Serializable]
    public class Settings {
        /// <summary>
        /// Radius of the loaded disc, counted in sectors.
        /// </summary>
        public int sectorBufferSize;
        public int terrainResolution;
        /// <summary>
        /// Per-frame budget for processing finished jobs. It is compared against whole elapsed
        /// milliseconds, so a value of 2.5 only stops the loop once 3 ms have passed.
        /// </summary>
        [Tooltip("ms")]
        public float maxLoadingPerFrame;
    }

    Settings settings;

    Transform loadingCenter;

    /// <summary>
    /// A sector goes into loadingSectors when it is queued and moves to loadedSectors once Tick
    /// processes its finished job; the Tick scan checks both lists before queueing.
    /// </summary>
    List<Vector2i> loadedSectors = new List<Vector2i>();

    List<Vector2i> loadingSectors = new List<Vector2i>();

    Material terrainMat;

    [Inject]
    public void Inject(Settings settings) {
        this.settings = settings;
    }

    /// <summary>
    /// Must run before Tick or LoadFromScratch. The base material is copied, so setting the splat
    /// array and its layer count does not change the shared asset.
    /// </summary>
    public void Setup(Transform loadingCenter) {
        this.loadingCenter = loadingCenter;
        backgroundMeshPool = new GameObjectPool();
        backgroundMeshParent = new GameObject("Background Meshes");
        TerrainGenerationManager.SetupTerrainTextureArray();
        terrainMat = new Material(ItemDatabase.singleton.MaterialSearch(4).material);
        terrainMat.SetTexture("_Splats", TerrainGenerationManager.terrainTextureArray);
        terrainMat.SetInt("_SplatCount", TerrainGenerationManager.terrainTextureArray.depth);
    }

    bool loadingFromScratch = false;
    public int sectorsLoadingFromScratch = 0;
    /// <summary>
    /// Queues every sector in the disc around the centre without checking the loaded or loading
    /// lists, and counts them in sectorsLoadingFromScratch.
    /// </summary>
    public void LoadFromScratch() {
        var center = PlayerSave.SectorPosFromPos(loadingCenter.position);
        sectorsLoadingFromScratch = 0;
        for (int x = center.x - settings.sectorBufferSize; x <= center.x + settings.sectorBufferSize; x++) {
            for (int y = center.y - settings.sectorBufferSize; y <= center.y + settings.sectorBufferSize; y++) {
                var sectorIndex = new Vector2i(x, y);
                var diff = new Vector2i(x - center.x, y - center.y);
                // Keeps a disc rather than the full square: with radius 3, offset (2,2) gives 8,
                // which is at most 9, so it loads; offset (3,1) gives 10 and is skipped.
                if (diff.x * diff.x + diff.y * diff.y <= settings.sectorBufferSize * settings.sectorBufferSize) {
                    LoadSectorAsync(sectorIndex, false);
                    sectorsLoadingFromScratch++;
                }
            }
        }
    }

    int jobIndex = 0;

    /// <summary>
    /// completeJobs is filled from worker threads through SetJobComplete and read under its lock in
    /// Tick; incompleteJobs and jobMap hold queued job ids until Tick processes them.
    /// </summary>
    List<int> completeJobs = new List<int>();
    List<int> incompleteJobs = new List<int>();
    Dictionary<int, TerrainGenerationManager.GenerationInfo> jobMap = new Dictionary<int, TerrainGenerationManager.GenerationInfo>();

    int stopwatchResetTick = 0;
    public int loadedSectorCount => loadedSectors.Count;
    public int loadingSectorCount => loadingSectors.Count;

    public void Tick()
    {
        // The scan runs only on every sixth frame, and not while loadingFromScratch is set.
        if (loadingCenter != null && !loadingFromScratch && Time.frameCount % 6 == 0) {
            var center = PlayerSave.SectorPosFromPos(loadingCenter.position);
            for (int x = center.x - settings.sectorBufferSize; x <= center.x + settings.sectorBufferSize; x++) {
                for (int y = center.y - settings.sectorBufferSize; y <= center.y + settings.sectorBufferSize; y++) {
                    var sectorIndex = new Vector2i(x, y);
                    var diff = new Vector2i(x - center.x, y - center.y);
                    if (diff.x * diff.x + diff.y * diff.y <= settings.sectorBufferSize * settings.sectorBufferSize) {
                        if (!loadedSectors.Contains(sectorIndex) && !loadingSectors.Contains(sectorIndex)) {
                            LoadSectorAsync(sectorIndex, true);
                        }
                    }
                }
            }

            int unloaded = 0;
            for (int i = 0; i < loadedSectors.Count; i++) {
                var loadedSector = loadedSectors[i];
                var diff = new Vector2i(loadedSector.x - center.x, loadedSector.y - center.y);
                // The unload radius is one sector wider than the load radius. With radius 3, a
                // loaded sector at (3,1), squared distance 10, stays loaded until it goes above
                // 16, so a sector on the edge is not dropped and requeued as the centre moves back
                // and forth.
                if (diff.x * diff.x + diff.y * diff.y > (settings.sectorBufferSize + 1) * (settings.sectorBufferSize + 1)) {
                    // Sectors whose job produced no meshes have no map entry, so they are only
                    // removed from the list.
                    if (bgMeshMap.TryGetValue(loadedSector, out List<GameObject> mesh)) {
                        // The LOD group object is destroyed, but the meshes are parented under
                        // backgroundMeshParent, so they survive it and go back to the pool.
                        GameObject.Destroy(bgMeshGroup[loadedSector]);
                        bgMeshMap.Remove(loadedSector);
                        bgMeshGroup.Remove(loadedSector);
                        for (int b = 0; b < mesh.Count; b++) {
                            // Each mesh was given its own material and splat texture when it was
                            // loaded, so both are destroyed here instead of being pooled.
                            var usedMat = mesh[b].GetComponent<MeshRenderer>().sharedMaterial;
                            if (usedMat != null) {
                                var usedTex = usedMat.GetTexture("_SplatMap");
                                if (usedTex != null)
                                    GameObject.Destroy(usedTex);
                                GameObject.Destroy(usedMat);
                            }
                            mesh[b].SetActive(false);
                            backgroundMeshPool.GiveBackToPool(mesh[b]);
                        }
                    }
                    unloaded++;
                    // Stepping i back revisits the element that RemoveAt shifted into this
                    // position.
                    loadedSectors.RemoveAt(i);
                    i--;
                }   
            }
            if (unloaded > 0)
                Debug.Log("[TERRAIN] Unloading meshes for " + unloaded + " sectors.");
        }

        // Locks are taken in the order completeJobs, then incompleteJobs; SetJobComplete takes
        // only completeJobs, so workers reporting completion wait while this block runs.
        lock (completeJobs) {
            lock (incompleteJobs) {
                Overlord.main.timingStopwatch.Reset();
                Overlord.main.timingStopwatch.Start();
                for (int i = 0; i < incompleteJobs.Count; i++) {
                    // The budget is checked before each job, and any finished jobs left over are
                    // picked up on the next frame.
                    if (Overlord.main.timingStopwatch.ElapsedMilliseconds >= settings.maxLoadingPerFrame) {
                        break;
                    }
                    // Only jobs already marked complete are processed; unfinished ones are skipped
                    // and stay in the list.
                    if (completeJobs.Contains(incompleteJobs[i])) {
                        var job = jobMap[incompleteJobs[i]];
                        LoadBackgroundMeshesForSector(job);
            
                        jobMap.Remove(incompleteJobs[i]);
                        incompleteJobs.RemoveAt(i);
                        loadingSectors.Remove(job.sectorIndex);
                        loadedSectors.Add(job.sectorIndex);

                        // Steps back after RemoveAt so the next job is not skipped.
                        i--;
                    }
                }
                Overlord.main.timingStopwatch.Stop();

                // Clears loadingFromScratch once every queued job has been processed, so the
                // periodic scan can run again.
                if (incompleteJobs.Count == 0) {
                    loadingFromScratch = false;
                }
            }
        }
    }

    /// <summary>
    /// Queues one sector's generation on the thread pool under a fresh job id. The job is added to
    /// jobMap and incompleteJobs after queueing; a job marked complete before then is still matched
    /// later, because Tick pairs the two lists on each frame.
    /// </summary>
    void LoadSectorAsync(Vector2i sectorIndex, bool useStopwatch) {
        loadingSectors.Add(sectorIndex);

        var genInfo = new TerrainGenerationManager.GenerationInfo();
        genInfo.sector = null;
        // Each sector spans 100 world units on x and z: sector (2,-1) covers x from 200 to 300 and
        // z from -100 to 0.
        genInfo.min = new v3(sectorIndex.x * 100, 0, sectorIndex.y * 100);
        genInfo.max = new v3(genInfo.min.x + 100, 0, genInfo.min.z + 100);
        genInfo.terrainResolution = settings.terrainResolution;
        genInfo.jobIndex = jobIndex;
        jobIndex++;
        genInfo.useSector = false;
        genInfo.sectorIndex = sectorIndex;
        genInfo.terrainTextureScaling = 0.05f;
        genInfo.manager = this;
        genInfo.genFunc = TetraConstruct.HeightFuncSafe;
        genInfo.generateMeshes = true;
        
        ThreadPool.QueueUserWorkItem(new TerrainGenerationManager().SetupTerrain, genInfo);

        jobMap[genInfo.jobIndex] = genInfo;
        incompleteJobs.Add(genInfo.jobIndex);
    }

    public void SetJobComplete(int job) {
        lock(completeJobs) {
            completeJobs.Add(job);
        }
    }

    Dictionary<Vector2i, GameObject> bgMeshGroup = new Dictionary<Vector2i, GameObject>();
    Dictionary<Vector2i, List<GameObject>> bgMeshMap = new Dictionary<Vector2i, List<GameObject>>();
    GameObject backgroundMeshParent;
    GameObjectPool backgroundMeshPool;
    /// <summary>
    /// Factory used by the pool. It creates a mesh object with a filter, renderer and collider,
    /// parented under backgroundMeshParent.
    /// </summary>
    GameObject NewBackgroundMesh() {
        var newMesh = new GameObject("GenMesh");
        newMesh.transform.SetParent(backgroundMeshParent.transform, false);
        newMesh.transform.position = Vector3.zero;
        newMesh.AddComponent<MeshFilter>();
        newMesh.AddComponent<MeshRenderer>();
        newMesh.AddComponent<MeshCollider>();
        return newMesh;
    }
    /// <summary>
    /// Turns a finished job into pooled mesh objects under a new cross-fading LODGroup and records
    /// both per sector for unloading; a job with no bgMesh leaves the sector without meshes.
    /// </summary>
    void LoadBackgroundMeshesForSector(TerrainGenerationManager.GenerationInfo info) {
        if (!(info.bgMesh is null)) {
            var obj = new GameObject("LodManager");
            var group = obj.AddComponent<LODGroup>();
            group.fadeMode = LODFadeMode.CrossFade;
            group.animateCrossFading = true;

            List<LOD> lodList = new List<LOD>();
            var sectorMeshList = new List<GameObject>();
            bgMeshMap[info.sectorIndex] = sectorMeshList;
            bgMeshGroup[info.sectorIndex] = obj;

            for (int i = 0; i < info.bgMesh.Length; i++) {
                var newBGMesh = backgroundMeshPool.TakeOrNew(NewBackgroundMesh);
                newBGMesh.SetActive(true);
                var smesh = info.bgMesh[i];

                var mf = newBGMesh.GetComponent<MeshFilter>();
                var mc = newBGMesh.GetComponent<MeshCollider>();
                
                if (smesh.useCollider) {
                    mc.sharedMesh = smesh.mesh;
                    mc.enabled = true;
                }
                else {
                    mc.enabled = false;
                }
                newBGMesh.layer = 16; // Terrain Layer

                // Only meshes with a positive lodHeight join an LOD level; the others render
                // without LOD switching.
                if (smesh.lodHeight > 0) {
                    lodList.Add(new LOD(smesh.lodHeight, new Renderer[] { newBGMesh.GetComponent<MeshRenderer>() }));
                }

                // Builds a single-channel 16-bit splat map of textureSize by textureSize pixels
                // from the job's pixel array, clamps it at the edges and gives it to a fresh copy
                // of the terrain material.
                var usingTexture = new Texture2D(smesh.textureSize, smesh.textureSize, TextureFormat.R16, false);
                usingTexture.SetPixels(smesh.texture);
                usingTexture.wrapMode = TextureWrapMode.Clamp;
                usingTexture.Apply();
                var usingMat = new Material(terrainMat);
                usingMat.SetTexture("_SplatMap", usingTexture);

                mf.mesh = smesh.mesh;
                newBGMesh.GetComponent<MeshRenderer>().material = usingMat;
                sectorMeshList.Add(newBGMesh);
            }

            // Bounds are recalculated after the LODs are set, so they cover the renderers just
            // assigned.
            group.SetLODs(lodList.ToArray());
            group.RecalculateBounds();
        }
    }
}
