/*
 * Two serializable ECS component structs: GreebleBuildData holds spawn tuning values, a prefab
 * Entity and a last position, and GreebleConfig holds a squared-distance band and a 2D position.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

[Serializable]
public struct GreebleConfig : IComponentData
{
    public float minDistanceSqr;
    public float maxDistanceSqr;
    public float2 pos;
}

[Serializable]
public struct GreebleBuildData : IComponentData
{
    public float mindistance;
    public float maxdistance;
    public float density;
    public float densityfalloff;
    public float jitter;
    public float cutoffscalewidth;
    public float colorvariance;
    public float scalevariance;

    public float3 lastPos;
    public float3 baseColor;
    public Entity prefab;
}
