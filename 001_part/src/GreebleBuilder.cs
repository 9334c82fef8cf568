/*
 * Creates ECS entities for one greeble type and keeps the greeble system aware of where the camera
 * is. SetWithGreebleDefinition makes two entities. The first is a render template that carries the
 * greeble's mesh and material in a shared RenderMesh, with shadows on and per-instance culling.
 * The second holds GreebleBuildData copied from the definition, which points back to the template
 * through its prefab field. Each frame, Update writes the target camera's world position into
 * GreebleSystem.playerPos.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using UnityEngine;
using UnityEngine.Rendering;

public class GreebleBuilder : MonoBehaviour
{
    public Mesh individualMesh;
    private Greeble greeble;

    [Range(1, 10)] public AnimationCurve densityFalloff;

    [Header("Wind settings")] public bool useWind;
    public float windSpeed;
    public float windSize;
    public float windPower;

    public Camera targetCamera;

    public static bool globalEnable = true;

    private Vector3 ourPos;
    private Plane[] viewPlanes;

    private const int maxMeshes = 700;

    public static List<GreebleBuilder> builders;

    public void SetWithGreebleDefinition(Greeble greeble)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // The prefab entity only serves as a render template: one shared RenderMesh (submesh 0,
        // layer 0) plus the culling tag.
        var prefab = manager.CreateEntity();
        manager.AddComponents(prefab, new ComponentTypes(ComponentType.ReadWrite<RenderMesh>(), ComponentType.ReadWrite<PerInstanceCullingTag>()));
        manager.SetSharedComponentData(prefab, new RenderMesh
        {
            castShadows = ShadowCastingMode.On,
            layer = 0,
            mesh = greeble.mesh,
            material = greeble.material,
            subMesh = 0,
            receiveShadows = true
        });

        var buildEntity = manager.CreateEntity();
        // Spacing, variance and colour settings come from the definition, but densityfalloff is
        // fixed at 0.5 instead of coming from the curve.
        manager.AddComponentData(buildEntity, new GreebleBuildData
        {
            mindistance = greeble.nearDistance,
            maxdistance = greeble.distance,
            density = greeble.density,
            densityfalloff = 0.5f,
            jitter = greeble.jitter,
            cutoffscalewidth = greeble.cutoffScaleWidth,
            colorvariance = greeble.colorVariance,
            scalevariance = greeble.scaleVariance,
            lastPos = math.float3(10000, 10000, 1000),
            baseColor = math.float3(greeble.baseColor.r, greeble.baseColor.g, greeble.baseColor.b),
            prefab = prefab
        });

        var sys = World.DefaultGameObjectInjectionWorld.GetOrCreateSystem<GreebleSystem>();
    }

    private void Update()
    {
        var sys = World.DefaultGameObjectInjectionWorld.GetOrCreateSystem<GreebleSystem>();
        // GetOrCreateSystem creates the system if it does not exist yet, so this line does not
        // depend on SetWithGreebleDefinition having run first.
        sys.playerPos = math.float3(targetCamera.transform.position);
    }
}
