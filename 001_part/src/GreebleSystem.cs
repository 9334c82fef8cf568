/*
 * Spawns scattered decorative entities on a world-aligned XZ grid in a ring around the player,
 * destroys them once they leave that ring, and finishes setting up new ones on a later update.
 * Each update schedules three jobs from the same input dependency, each writing to its own command
 * buffer that the end-of-simulation buffer system plays back. The build job spawns only cells that
 * are in the ring around the current player position but were not in the ring around the last
 * stored position. Spawned entities carry a GreebleBeingSetup tag until the clean-up job swaps it
 * for GreebleInstance, which the cull job requires.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// DisableAutoCreation keeps the world from creating this system on its own, so it has to be
/// created and updated explicitly.
/// </summary>
[DisableAutoCreation]
public class GreebleSystem : JobComponentSystem
{
    /// <summary>
    /// Owns playback of all three command buffers, after the jobs registered with it have finished.
    /// </summary>
    EntityCommandBufferSystem commandBufferSystem;

    /// <summary>
    /// Player position read at every update; the cull job uses only its X and Z.
    /// </summary>
    public float3 playerPos;

    /// <summary>
    /// Runs only on entities still tagged GreebleBeingSetup, so each new entity passes through it
    /// once.
    /// </summary>
    [RequireComponentTag(typeof(GreebleBeingSetup))]
    struct GreebleRemoveTRS : IJobForEachWithEntity<Translation, Rotation, Scale>
    {
        public EntityCommandBuffer.Concurrent commandBuffer;

        public void Execute(Entity e, int jobIndex, [ReadOnly] ref Translation translation, [ReadOnly] ref Rotation rotation, [ReadOnly] ref Scale scale)
        {
            commandBuffer.RemoveComponent<Translation>(jobIndex, e);
            commandBuffer.RemoveComponent<Rotation>(jobIndex, e);
            commandBuffer.RemoveComponent<Scale>(jobIndex, e);
            commandBuffer.RemoveComponent<GreebleBeingSetup>(jobIndex, e);
            commandBuffer.AddComponent(jobIndex, e, new GreebleInstance());
        }
    }

	/// <summary>
	/// Destroys instances whose 2D distance to the player falls outside the squared limits stored
	/// in their GreebleConfig at spawn time.
	/// </summary>
	[RequireComponentTag(typeof(GreebleInstance))]
    struct GreebleCullJob : IJobForEachWithEntity<GreebleConfig>
    {
        public EntityCommandBuffer.Concurrent commandBuffer;
        [ReadOnly]
        public float2 playerPos;

        public void Execute(Entity e, int jobIndex, [ReadOnly] ref GreebleConfig greeble)
        {
            float sqrDist = math.distancesq(greeble.pos, playerPos);

            if (sqrDist < greeble.minDistanceSqr || sqrDist > greeble.maxDistanceSqr)
            {
                commandBuffer.DestroyEntity(jobIndex, e);
            }
        }
    }

    /// <summary>
    /// Spawns entities for every grid cell that has just entered the ring, then moves lastPos to
    /// the player.
    /// </summary>
    struct GreebleBuildJob : IJobForEachWithEntity<GreebleBuildData>
    {
        public EntityCommandBuffer.Concurrent commandBuffer;

        [ReadOnly]
        public float3 playerPos;
        
        public void Execute(Entity e, int jobIndex, ref GreebleBuildData buildData)
        {
            // A density of zero would make both loops step by zero and never end, so nothing is
            // built.
            if (buildData.density == 0)
                return;

            float gridSize = buildData.maxdistance;
            float noBuildDistance = buildData.mindistance;

            float density = buildData.density;
            float jitter = buildData.jitter;

            float cutOffScaleWidth = buildData.cutoffscalewidth;
            float colorvariance = buildData.colorvariance;
            float scalevariance = buildData.scalevariance;

            float3 start = playerPos - new float3(gridSize);
            float3 end = playerPos + new float3(gridSize);

            // Snaps the bounds to multiples of density so the same world cells recur between
            // frames. fmod truncates toward zero: with density 2, a start of -7.5 becomes -6 and
            // an end of 27.5 becomes 26.
            start -= math.fmod(start, density);
            end -= math.fmod(end, density);

            float sqrMaxDist = gridSize * gridSize;
            float sqrNoBuildMaxDist = noBuildDistance * noBuildDistance;

            float colorOffset = 1 - (colorvariance * 0.5f);
            float colorHalfRangeIterator = colorvariance * 0.5f;
            for (float i = start.x; i < end.x; i += density)
            {
                for (float j = start.z; j < end.z; j += density)
                {
                    float xDist = playerPos.x - i;
                    float yDist = playerPos.z - j;

                    float sqrDistToStart = xDist * xDist + yDist * yDist;

                    // Keeps only cells whose squared XZ distance lies between the min and max
                    // radius squared; height is ignored.
                    if (sqrDistToStart > sqrMaxDist || sqrDistToStart < sqrNoBuildMaxDist)
                        continue;

                    xDist = buildData.lastPos.x - i;
                    yDist = buildData.lastPos.z - j;

                    float sqrDistToRef = xDist * xDist + yDist * yDist;
                    // Skips cells that were already inside the ring around lastPos, since an
                    // earlier update spawned them.
                    if (sqrDistToRef <= sqrMaxDist && sqrDistToRef >= sqrNoBuildMaxDist)
                        continue;

                    float3 pos = new float3(i, 0, j);

                    const float scalar = 0.0f;
                    float noiseWidth = noise.snoise(new float2(30) * new float2(pos.x, pos.z));
                    // With a positive cutoff, any cell whose noise is above zero is skipped. For
                    // example, a cutoff of 1 and noise of 0.3 gives 0 < 0.3, so nothing spawns
                    // there.
                    if (scalar < noiseWidth * cutOffScaleWidth)
                        continue;

                    // A second noise sample, at a different frequency with X shifted by one,
                    // drives the X jitter.
                    float noiseJitter = noise.snoise(new float2(10) * new float2(pos.x+1, pos.z));
                    float navgJitter = noiseWidth;
                    float perlinOffsetPosX = jitter * noiseJitter;
                    float perlinOffsetPosZ = jitter * navgJitter;
                    pos.x += perlinOffsetPosX;
                    pos.z += perlinOffsetPosZ;

                    // Height comes from the terrain function at the jittered XZ position, not at
                    // the grid cell.
                    pos.y = TetraConstruct.HeightFuncSafe(new v3(pos.x, pos.y, pos.z));

                    // Maps noise from about -1..1 to 0..1, so the scale below falls between 1 and
                    // 1 + scalevariance.
                    float noisePosRad = (noiseWidth * 0.5f) + 0.5f;
                    float noiseColorRad = (noiseJitter * 0.5f) + 0.5f;
                    Entity newEnt = commandBuffer.Instantiate(jobIndex, buildData.prefab);

                    commandBuffer.AddComponent(jobIndex, newEnt, new Translation() { Value = pos });
                    commandBuffer.AddComponent(jobIndex, newEnt, new Rotation() { Value = quaternion.AxisAngle(math.float3(0, 1, 0), 360 * noiseWidth) });
                    commandBuffer.AddComponent(jobIndex, newEnt, new Scale() { Value = 1 + noisePosRad * scalevariance });
                    commandBuffer.AddComponent(jobIndex, newEnt, new GreebleConfig() { minDistanceSqr = sqrNoBuildMaxDist, maxDistanceSqr = sqrMaxDist, pos = new float2(pos.x, pos.z)});
                    // The tag queues the entity for GreebleRemoveTRS on a later update, once this
                    // buffer has been played back.
                    commandBuffer.AddComponent(jobIndex, newEnt, new GreebleBeingSetup());
                    commandBuffer.AddComponent(jobIndex, newEnt, new LocalToWorld());

                    float colMod1 = math.clamp(colorOffset + noisePosRad * colorHalfRangeIterator, 0, 1);
                    float colMod2 = math.clamp(colorOffset + noiseColorRad * colorHalfRangeIterator, 0, 1);

                    float3 useColor = math.float3(colMod1, colMod2, colMod1) * buildData.colorvariance;
                    useColor = math.mul(useColor, buildData.baseColor);
                }
            }

            // Storing the position makes the next update build only the newly entered part of the
            // ring.
            buildData.lastPos = playerPos;
        }
    }

    protected override void OnCreate() {
        commandBufferSystem = World.GetOrCreateSystem<EndSimulationEntityCommandBufferSystem>();
	}

	protected override JobHandle OnUpdate(JobHandle inputDependencies) 
	{
        // Each job gets its own buffer, and all of them are played back at the end of simulation.
        var commandBuffer = commandBufferSystem.CreateCommandBuffer().ToConcurrent();
        
        var cullJob = new GreebleCullJob()
        {
            commandBuffer = commandBuffer,
            playerPos = new float2(playerPos.x, playerPos.z)

        }.Schedule(this, inputDependencies);

        var buildCommadBuffer = commandBufferSystem.CreateCommandBuffer().ToConcurrent();
        var buildJob = new GreebleBuildJob()
        {
            commandBuffer = buildCommadBuffer,
            playerPos = playerPos
        }.Schedule(this, inputDependencies);

        var cleanUpBuffer = commandBufferSystem.CreateCommandBuffer().ToConcurrent();
        var removeTRSTagJob = new GreebleRemoveTRS()
        {
            commandBuffer = cleanUpBuffer,
        }.Schedule(this, inputDependencies);

        // Registering each handle makes the buffer system wait for that job before it plays back.
        commandBufferSystem.AddJobHandleForProducer(cullJob);
		commandBufferSystem.AddJobHandleForProducer(buildJob);
        commandBufferSystem.AddJobHandleForProducer(removeTRSTagJob);

        // The jobs share only the input dependency, so they can run in parallel.
        return JobHandle.CombineDependencies(cullJob, buildJob, removeTRSTagJob);
	}
}
