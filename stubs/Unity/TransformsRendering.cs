// Stand-in for Unity.Transforms' component structs (Translation, Rotation, Scale, LocalToWorld) and
// Unity.Rendering's RenderMesh / PerInstanceCullingTag: plain component data; nothing draws them.
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    [Serializable] public struct Translation : IComponentData { public float3 Value; }
    [Serializable] public struct Rotation : IComponentData { public quaternion Value; }
    [Serializable] public struct Scale : IComponentData { public float Value; }
    [Serializable] public struct LocalToWorld : IComponentData { public float4x4 Value; }
}

namespace Unity.Rendering
{
    /// <summary>The mesh and material an entity would be drawn with.</summary>
    [Serializable]
    public struct RenderMesh : ISharedComponentData, IEquatable<RenderMesh>
    {
        public UnityEngine.Mesh mesh;
        public UnityEngine.Material material;
        public int subMesh;
        public int layer;
        public UnityEngine.Rendering.ShadowCastingMode castShadows;
        public bool receiveShadows;

        public bool Equals(RenderMesh o) => ReferenceEquals(mesh, o.mesh) && ReferenceEquals(material, o.material) && subMesh == o.subMesh
            && layer == o.layer && castShadows == o.castShadows && receiveShadows == o.receiveShadows;
        public override bool Equals(object o) => o is RenderMesh r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(mesh, material, subMesh, layer, castShadows, receiveShadows);
    }

    public struct PerInstanceCullingTag : IComponentData { }
}
